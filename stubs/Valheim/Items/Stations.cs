// Stand-in for the game's processing stations, containers and item/armor stands (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status { NotDone, Done, Burnt }

    public List<ItemConversion> m_conversion = new();
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    public bool m_recordCrafter;
    public bool m_spawnFullDurability;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        }
    }

    /// <summary>
    /// This stub cooks without needing a lit fire and never moves a slot to Burnt. In the game,
    /// cooking requires fire, and an item left too long past its cook time burns.
    /// </summary>
    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var name, out var time, out var status);
            if (name == "" || status != Status.NotDone) continue;
            var conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == name);
            if (conversion == null) continue;
            time += Time.deltaTime;
            if (time >= conversion.m_cookTime) SetSlot(i, conversion.m_to.name, 0f, Status.Done);
            else SetSlot(i, name, time, status);
        }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!item.m_dropPrefab || !m_conversion.Any(c => c.m_from && c.m_from.name == item.m_dropPrefab.name)) return false;
        if (GetFreeSlot() < 0) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        m_nview.InvokeRPC("RPC_RemoveDoneItem");
        return true;
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        var slot = GetFreeSlot();
        if (m_nview.IsOwner() && slot >= 0) SetSlot(slot, itemName, 0f, Status.NotDone);
    }

    private void RPC_RemoveDoneItem(long sender)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var name, out _, out var status);
            if (name == "" || status != Status.Done) continue;
            SpawnItem(name, i, transform.position);
            SetSlot(i, "", 0f, Status.NotDone);
            return;
        }
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var name, out _, out _);
            if (name == "") return i;
        }
        return -1;
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        var zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot, 0f);
        status = (Status)zdo.GetInt("slotstatus" + slot, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItem(string name, int slot, Vector3 userPoint)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return;
        var point = m_spawnPoint ? m_spawnPoint.position : slot < m_slots.Length && m_slots[slot] ? m_slots[slot].position : transform.position;
        var drop = Instantiate(prefab, point, Quaternion.identity).GetComponent<ItemDrop>();
        if (m_recordCrafter && Player.m_localPlayer)
        {
            drop.m_itemData.m_crafterID = Player.m_localPlayer.GetPlayerID();
            drop.m_itemData.m_crafterName = Player.m_localPlayer.GetPlayerName();
        }
        ItemDrop.OnCreateNew(drop, m_spawnFullDurability);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out var name, out _, out var status);
            if (name == "") continue;
            if (status == Status.Done) SpawnItem(name, i, transform.position);
            else if (ObjectDB.instance.GetItemPrefab(name) is { } raw)
                ItemDrop.OnCreateNew(Instantiate(raw, transform.position, Quaternion.identity));
            SetSlot(i, "", 0f, Status.NotDone);
        }
    }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new();
}

public class Vagon : MonoBehaviour
{
    /// <summary>
    /// Always returns false in this stub, so a wagon never blocks a container; in the game, this
    /// reports whether the cart is currently in use.
    /// </summary>
    public bool InUse() => false;
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public Inventory m_inventory;
    public bool m_inUse;
    public bool m_loading;
    public uint m_lastRevision = uint.MaxValue;
    public float m_lastTakeAllTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_wagon = GetComponentInParent<Vagon>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
        m_nview.Register<long>("RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("StackResponse", RPC_StackResponse);
        // This stub reads the stored items only once, here in Awake, so later changes to the
        // stored data are not picked up. The game keeps checking the data revision while the
        // container exists and reloads when it changes.
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    /// <summary>
    /// Always grants access in this stub; in the game, access depends on the container's privacy
    /// setting and on ward permissions.
    /// </summary>
    private bool CheckAccess(long playerID) => true;

    private void UpdateRows() => m_inventory.m_height = m_height;

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    private void Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        var items = zdo.GetString("items", "");
        if (items == "") return;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        m_nview.InvokeRPC("RequestOpen", Game.instance.GetPlayerProfile().GetPlayerID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID) => Grant(uid, playerID, "OpenRespons");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestStack(long uid, long playerID) => Grant(uid, playerID, "StackResponse");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        m_lastTakeAllTime = Time.time;
        Grant(uid, playerID, "TakeAllRespons");
    }

    private void Grant(long uid, long playerID, string response)
    {
        if (!m_nview.IsOwner()) return;
        var granted = (!IsInUse() && !(m_wagon && m_wagon.InUse()) || uid == ZNet.GetUID()) && CheckAccess(playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, response, granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_StackResponse(long uid, bool granted)
    {
        if (!granted || !Player.m_localPlayer) return;
        foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems().ToList())
            if (!item.m_equipped && m_inventory.CountItems(item.m_shared.m_name) > 0 && m_inventory.AddItem(item))
                Player.m_localPlayer.GetInventory().RemoveItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!granted || !Player.m_localPlayer) return;
        foreach (var item in m_inventory.GetAllItems().ToList())
            if (Player.m_localPlayer.GetInventory().AddItem(item.Clone())) m_inventory.RemoveItem(item);
    }
}

public class ItemStand : MonoBehaviour
{
    public ZNetView m_nview;
    public Transform m_attachOther;
    public GameObject m_visualItem;
    public string m_visualName = "";
    public int m_visualVariant;
    public int m_visualHash;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetItem(ItemDrop.ItemData item)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_item, item.m_dropPrefab.name.GetStableHashCode());
        ItemDrop.SaveToZDO(item, zdo);
        SetVisualItem(item.m_dropPrefab.name, item.m_variant, item.m_quality);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(string itemName, int variant, int quality)
    {
        if (m_visualName == itemName && m_visualVariant == variant) return;
        m_visualName = itemName;
        m_visualVariant = variant;
        m_visualHash = itemName == "" ? 0 : itemName.GetStableHashCode();
        if (m_visualItem) Destroy(m_visualItem);
        m_visualItem = null;
        var prefab = itemName == "" ? null : ObjectDB.instance.GetItemPrefab(itemName);
        // As the game does, the stand shows a copy of the item's "attach" model, not the whole item.
        var attach = prefab ? prefab.transform.Find("attach") : null;
        if (prefab) m_visualItem = Instantiate(attach ? attach.gameObject : prefab, m_attachOther ? m_attachOther : transform);
    }
}

public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public VisSlot m_slot;
        public int m_visualHash;
        public string m_visualName = "";
    }

    public ZNetView m_netViewOverride;
    public ZNetView m_nview;
    public VisEquipment m_visEquipment;
    public List<ArmorStandSlot> m_slots = new();

    private void Awake() => m_nview = m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>();

    public void SetItem(int index, ItemDrop.ItemData item)
    {
        m_nview.GetZDO().Set(index + "_item", item.m_dropPrefab.name.GetStableHashCode());
        ItemDrop.SaveToZDO(item, m_nview.GetZDO(), index);
        SetVisualItem(index, item.m_dropPrefab.name, item.m_variant);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(int index, string itemName, int variant)
    {
        var slot = m_slots[index];
        slot.m_visualName = itemName;
        slot.m_visualHash = itemName == "" ? 0 : itemName.GetStableHashCode();
        if (m_visEquipment) m_visEquipment.SetItem(slot.m_slot, itemName, variant);
    }
}
