// Stand-in for the game's Inventory (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public Sprite GetBkg() => m_bkg;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        var room = m_inventory.Where(i => i.IsSameType(item)).Sum(i => Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    private ItemDrop.ItemData FindFreeStackItem(ItemDrop.ItemData item) =>
        m_inventory.FirstOrDefault(i => i.IsSameType(item) && i.m_stack < i.m_shared.m_maxStackSize);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        var added = true;
        while (item.m_stack > 0 && item.m_shared.m_maxStackSize > 1 && FindFreeStackItem(item) is { } stack)
        {
            var moved = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack > 0)
        {
            var slot = FindEmptySlot();
            if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); }
            else added = false;
        }
        Changed();
        return added;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowStacking = true)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        bool complete;
        if (at != null)
        {
            if (!allowStacking || !at.IsSameType(item)) return false;
            var moved = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (moved <= 0) return false;
            at.m_stack += moved;
            item.m_stack -= moved;
            complete = moved == amount;
        }
        else
        {
            var copy = amount == item.m_stack ? item : item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            if (copy != item) item.m_stack -= amount;
            complete = true;
        }
        Changed();
        return complete;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool cheated = false, bool pickedUp = false, bool crafted = false)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return null;
        ItemDrop.ItemData result = null;
        while (stack > 0)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
            stack -= item.m_stack;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = Game.m_worldLevel;
            item.m_cheated = cheated;
            item.m_pickedUp = pickedUp;
            if (!(position.x >= 0 ? AddItem(item, position) : AddItem(item))) return result;
            result = item;
        }
        return result;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount >= item.m_stack) return RemoveItem(item);
        item.m_stack -= amount;
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            var taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool fromLoad = false, bool fromSort = false) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory) item.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        var version = (Version.Item)pkg.ReadInt();
        m_inventory.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            var (hash, item) = ItemDrop.ItemData.Load(pkg, version);
            // Prefabs are looked up here by a stored hash of the prefab name, while the game's
            // inventory data stores and looks up the prefab name itself, so these packages do not
            // follow the game's save layout.
            var prefab = ObjectDB.instance.GetItemPrefab(hash);
            if (!prefab) continue;
            item.m_dropPrefab = prefab;
            item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            m_inventory.Add(item);
        }
        Changed();
    }
}
