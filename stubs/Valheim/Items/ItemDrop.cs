// Stand-in for the game's ItemDrop and its item data (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public ZNetView m_nview;
    public float m_spawnTime;
    private uint m_loadedRevision = uint.MaxValue;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab && prefab != gameObject)
        {
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            m_itemData.m_dropPrefab = prefab;
        }
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("RequestOwn", RPC_RequestOwn);
        Load();
        InvokeRepeating(nameof(SlowUpdate), UnityEngine.Random.Range(1f, 2f), 10f);
    }

    private void OnDestroy() => s_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        Load();
        if (m_autoDestroy) TimedDestruction();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TimedDestruction()
    {
        // The stub counts an hour from this object's Awake and destroys with no further checks,
        // whereas the game reads the spawn time from the synced data and spares drops near players
        // or inside a player base.
        if (m_nview.IsOwner() && Time.time - m_spawnTime > 3600f) ZNetScene.instance.Destroy(gameObject);
    }

    public bool IsPiece() => GetComponent<Piece>();

    /// <summary>
    /// Always false in this stub; the game reports whether the dropped item is floating in tar.
    /// </summary>
    public bool InTar() => false;

    public void RequestOwn()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("RequestOwn");
    }

    private void RPC_RequestOwn(long uid)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (!m_nview || !m_nview.IsValid()) return true;
        return !autoPickupDelay || Time.time - m_spawnTime >= 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        Load();
        var text = m_itemData.m_shared.m_name;
        if (m_itemData.m_quality > 1) text += "[" + m_itemData.m_quality + "] ";
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_itemData.m_shared.m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        SaveToZDO(m_itemData, m_nview.GetZDO());
        m_loadedRevision = m_nview.GetZDO().DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (!m_nview || !m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_loadedRevision) return;
        m_loadedRevision = m_nview.GetZDO().DataRevision;
        LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    private static int Key(int index) => index < 0 ? ZDOVars.s_itemData : (index + "_itemData").GetStableHashCode();

    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        // The whole item is packed into one byte array under a single key here, while the game
        // stores each item field under its own ZDO key.
        var pkg = new ZPackage();
        pkg.Write((int)Version.Item.Current);
        itemData.Save(pkg);
        zdo.Set(Key(index), pkg.GetArray());
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        var data = zdo.GetByteArray(Key(index), null);
        if (data == null) return;
        var pkg = new ZPackage(data);
        var version = (Version.Item)pkg.ReadInt();
        pkg.ReadInt();
        itemData.Read(pkg, version);
    }

    public static void OnCreateNew(GameObject go)
    {
        var item = go.GetComponent<ItemDrop>();
        if (item) OnCreateNew(item, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool fullDurability)
    {
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
        if (fullDurability) item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
        item.Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes, Feaster, Scythe }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new();
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_cheated;
        public bool m_pickedUp;
        public GameObject m_dropPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_worldLevel == other.m_worldLevel &&
            (m_shared.m_maxQuality <= 1 || m_quality == other.m_quality);

        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.Shield
            or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Ammo or ItemType.Torch
            or ItemType.Utility or ItemType.Tool or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Trinket;

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch;

        public bool IsTwoHanded() => m_shared.m_itemType is ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1)
        {
            var weight = m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
            return weight + weight * (m_quality - 1) * m_shared.m_scaleWeightByQuality;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetNonStackedWeight() => m_shared.m_weight;

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) =>
            m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel + worldLevel * Game.instance.m_worldLevelGearBaseAC;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var damage = m_shared.m_damages.Clone();
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            if (worldLevel > 0f) damage.IncreaseEqually(worldLevel * Game.instance.m_worldLevelGearBaseDamage, true);
            return damage;
        }

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float skillFactor)
        {
            var power = GetBaseBlockPower(quality);
            return power + power * skillFactor * 0.5f;
        }

        public float GetBlockPowerTooltip(int quality) =>
            Player.m_localPlayer ? GetBlockPower(quality, Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Blocking)) : GetBaseBlockPower(quality);

        public float GetDeflectionForce() => GetDeflectionForce(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawStaminaDrain() => m_shared.m_attack.m_drawStaminaDrain;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawEitrDrain() => m_shared.m_attack.m_drawEitrDrain;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime() => m_shared.m_attack.m_reloadTime;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            // Only crafter, quality, durability, weight, armor and block lines are built here,
            // whereas the game's tooltip also lists damage, effects and further stats.
            var text = new System.Text.StringBuilder(item.m_shared.m_description);
            text.Append("\n");
            if (item.m_crafterID != 0) text.Append("\n$item_crafter: <color=orange>" + item.m_crafterName + "</color>");
            if (item.m_shared.m_maxQuality > 1 && !crafting) text.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            if (item.m_shared.m_useDurability)
                text.Append("\n$item_durability: <color=orange>" + Mathf.RoundToInt(crafting ? item.GetMaxDurability(qualityLevel) : item.m_durability) + "/" + Mathf.RoundToInt(item.GetMaxDurability(qualityLevel)) + "</color>");
            text.Append("\n$item_weight: <color=orange>" + item.GetWeight(stackOverride).ToString("0.0") + "</color>");
            if (item.m_shared.m_armor > 0f) text.Append("\n$item_armor: <color=orange>" + item.GetArmor(qualityLevel, worldLevel) + "</color>");
            if (item.m_shared.m_blockPower > 0f) text.Append("\n$item_blockarmor: <color=orange>" + item.GetBlockPower(qualityLevel, 0f) + "</color>");
            if (item.m_shared.m_appendToolTip && !appending)
                text.Append("\n\n" + GetTooltip(item.m_shared.m_appendToolTip.m_itemData, qualityLevel, crafting, worldLevel, stackOverride, true));
            return Localization.instance.Localize(text.ToString());
        }

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            var hash = pkg.ReadInt();
            var item = new ItemData();
            item.Read(pkg, version);
            return (hash, item);
        }

        internal void Read(ZPackage pkg, Version.Item version)
        {
            m_stack = pkg.ReadInt();
            m_durability = pkg.ReadSingle();
            m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            m_equipped = pkg.ReadBool();
            m_quality = pkg.ReadInt();
            m_variant = pkg.ReadInt();
            m_crafterID = pkg.ReadLong();
            m_crafterName = pkg.ReadString();
            m_customData = new Dictionary<string, string>();
            for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
            m_worldLevel = pkg.ReadInt();
            m_pickedUp = version >= Version.Item.Current && pkg.ReadBool();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public float m_equipDuration = 1f;
            public float m_armor = 10f;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_perfectBlockAdrenaline;
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public float m_movementModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public float m_eitrRegenModifier;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_tamedOnly;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public PieceTable m_buildPieces;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public int m_toolTier;
            public GameObject m_spawnOnHit;
            public EffectList m_hitEffect = new();
            public EffectList m_hitTerrainEffect = new();
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public ItemDrop m_appendToolTip;
        }
    }
}

public static class Version
{
    public enum Item { Current = 109 }
}
