// Stand-in for the ItemDrawers mod (com.rossdwest.itemdrawers); not the real mod.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ItemDrawers
{
    [BepInPlugin("com.rossdwest.itemdrawers", "ItemDrawers", "1.0.0")]
    public class ItemDrawersPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> pickupRange;
        float _nextPickup;

        void Awake() => pickupRange = Config.Bind("General", "AutoPickupRange", 5f, "Drawers pick up their item kind lying within this range.");

        void Update()
        {
            if (Time.time < _nextPickup) return;
            _nextPickup = Time.time + 1f;
            Game.DrawerManager.RunAutoPickup();
        }
    }
}

namespace ItemDrawers.Game
{
    public static class ItemFacts
    {
        public static string PrefabNameOf(ItemDrop.ItemData item) => item?.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : null;
    }

    // A drawer holds any amount of one item kind, kept in its ZDO as prefab name and amount.
    public class DrawerComponent : MonoBehaviour
    {
        public ZNetView m_nview;

        void Awake() { m_nview = GetComponent<ZNetView>(); DrawerManager.Drawers.Add(this); }
        void OnDestroy() => DrawerManager.Drawers.Remove(this);

        public string Prefab => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("Prefab", "") : "";
        public int Amount => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt("Amount") : 0;

        internal bool Accept(ItemDrop.ItemData item)
        {
            var prefab = ItemFacts.PrefabNameOf(item);
            if (prefab == null || !m_nview || !m_nview.IsValid() || Prefab != "" && Prefab != prefab) return false;
            m_nview.GetZDO().Set("Prefab", prefab);
            m_nview.GetZDO().Set("Amount", Amount + item.m_stack);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!Accept(item)) return false;
            user.GetInventory().RemoveItem(item);
            return true;
        }
    }

    public static class DrawerManager
    {
        internal static readonly List<DrawerComponent> Drawers = new();

        public static void RunAutoPickup()
        {
            if (ItemDrawersPlugin.pickupRange == null) return;
            float range = ItemDrawersPlugin.pickupRange.Value;
            foreach (var drawer in Drawers.ToList())
                foreach (var drop in ItemDrop.s_instances.ToList())
                    if (drop && drawer && drawer.Prefab != "" && drop.m_nview && drop.m_nview.IsValid() && drop.m_nview.IsOwner()
                        && (drop.transform.position - drawer.transform.position).sqrMagnitude <= range * range && drawer.Accept(drop.m_itemData))
                        ZNetScene.instance.Destroy(drop.gameObject);
        }
    }
}
