// Stand-in for the game's equipment visuals (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum VisSlot { HandLeft, HandRight, BackLeft, BackRight, Chest, Legs, Helmet, Shoulder, Utility, Beard, Hair, Trinket }

public class VisEquipment : MonoBehaviour
{
    public bool m_isArmorStand;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backMelee;
    public LODGroup m_lodGroup;

    public string m_leftItem = "", m_rightItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "", m_shoulderItem = "",
        m_utilityItem = "", m_trinketItem = "", m_leftBackItem = "", m_rightBackItem = "";
    public int m_leftItemVariant, m_shoulderItemVariant, m_leftBackItemVariant, m_rightItemQuality = 1, m_leftItemQuality = 1,
        m_leftBackItemQuality = 1, m_rightBackItemQuality = 1;

    public GameObject m_leftItemInstance, m_rightItemInstance, m_helmetItemInstance, m_leftBackItemInstance, m_rightBackItemInstance;
    public List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances, m_utilityItemInstances, m_trinketItemInstances;

    public int m_currentLeftItemHash, m_currentRightItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash,
        m_currentShoulderItemHash, m_currentUtilityItemHash, m_currentTrinketItemHash, m_currentLeftBackItemHash, m_currentRightBackItemHash;
    public int m_currentLeftItemVariant, m_currentLeftItemQuality, m_currentRightItemQuality, m_currentShoulderItemVariant,
        m_currentLeftBackItemVariant, m_currentLeftBackItemQuality, m_currentRightBackItemQuality;

    public void SetLeftItem(string name, int variant, int quality = 1) { m_leftItem = name; m_leftItemVariant = variant; m_leftItemQuality = quality; }
    public void SetRightItem(string name, int quality = 1) { m_rightItem = name; m_rightItemQuality = quality; }
    public void SetLeftBackItem(string name, int variant, int quality = 1) { m_leftBackItem = name; m_leftBackItemVariant = variant; m_leftBackItemQuality = quality; }
    public void SetRightBackItem(string name, int quality = 1) { m_rightBackItem = name; m_rightBackItemQuality = quality; }
    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;
    public void SetHelmetItem(string name) => m_helmetItem = name;
    public void SetShoulderItem(string name, int variant) { m_shoulderItem = name; m_shoulderItemVariant = variant; }
    public void SetUtilityItem(string name) => m_utilityItem = name;
    public void SetTrinketItem(string name) => m_trinketItem = name;

    public void SetItem(VisSlot slot, string name, int variant = 0)
    {
        switch (slot)
        {
            case VisSlot.HandLeft: SetLeftItem(name, variant); break;
            case VisSlot.HandRight: SetRightItem(name); break;
            case VisSlot.BackLeft: SetLeftBackItem(name, variant); break;
            case VisSlot.BackRight: SetRightBackItem(name); break;
            case VisSlot.Chest: SetChestItem(name); break;
            case VisSlot.Legs: SetLegItem(name); break;
            case VisSlot.Helmet: SetHelmetItem(name); break;
            case VisSlot.Shoulder: SetShoulderItem(name, variant); break;
            case VisSlot.Utility: SetUtilityItem(name); break;
            case VisSlot.Trinket: SetTrinketItem(name); break;
        }
    }

    private void Update() => UpdateEquipmentVisuals();

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        var changed = SetRightHandEquipped(Hash(m_rightItem), m_rightItemQuality);
        changed |= SetLeftHandEquipped(Hash(m_leftItem), m_leftItemVariant, m_leftItemQuality);
        changed |= SetChestEquipped(Hash(m_chestItem));
        changed |= SetLegEquipped(Hash(m_legItem));
        changed |= SetHelmetEquipped(Hash(m_helmetItem), 0);
        changed |= SetShoulderEquipped(Hash(m_shoulderItem), m_shoulderItemVariant);
        changed |= SetUtilityEquipped(Hash(m_utilityItem));
        changed |= SetTrinketEquipped(Hash(m_trinketItem));
        changed |= SetBackEquipped(Hash(m_leftBackItem), Hash(m_rightBackItem), m_leftBackItemVariant, m_leftBackItemQuality, m_rightBackItemQuality);
        if (changed) UpdateLodgroup();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetRightHandEquipped(int hash, int quality)
    {
        if (m_currentRightItemHash == hash && m_currentRightItemQuality == quality) return false;
        Replace(ref m_rightItemInstance, hash == 0 ? null : AttachItem(hash, 0, m_rightHand, true, false, quality));
        m_currentRightItemHash = hash;
        m_currentRightItemQuality = quality;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetLeftHandEquipped(int hash, int variant, int quality)
    {
        if (m_currentLeftItemHash == hash && m_currentLeftItemVariant == variant && m_currentLeftItemQuality == quality) return false;
        Replace(ref m_leftItemInstance, hash == 0 ? null : AttachItem(hash, variant, m_leftHand, true, false, quality));
        m_currentLeftItemHash = hash;
        m_currentLeftItemVariant = variant;
        m_currentLeftItemQuality = quality;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetBackEquipped(int leftItem, int rightItem, int leftVariant, int leftQuality, int rightQuality)
    {
        if (m_currentLeftBackItemHash == leftItem && m_currentRightBackItemHash == rightItem && m_currentLeftBackItemVariant == leftVariant &&
            m_currentLeftBackItemQuality == leftQuality && m_currentRightBackItemQuality == rightQuality) return false;
        Replace(ref m_leftBackItemInstance, leftItem == 0 ? null : AttachItem(leftItem, leftVariant, m_backMelee, false, true, leftQuality));
        Replace(ref m_rightBackItemInstance, rightItem == 0 ? null : AttachItem(rightItem, 0, m_backMelee, false, true, rightQuality));
        m_currentLeftBackItemHash = leftItem;
        m_currentRightBackItemHash = rightItem;
        m_currentLeftBackItemVariant = leftVariant;
        m_currentLeftBackItemQuality = leftQuality;
        m_currentRightBackItemQuality = rightQuality;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetHelmetEquipped(int hash, int hairHash)
    {
        if (m_currentHelmetItemHash == hash) return false;
        Replace(ref m_helmetItemInstance, hash == 0 ? null : AttachItem(hash, 0, m_helmet));
        m_currentHelmetItemHash = hash;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetChestEquipped(int hash) => SetArmor(ref m_currentChestItemHash, ref m_chestItemInstances, hash, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetLegEquipped(int hash) => SetArmor(ref m_currentLegItemHash, ref m_legItemInstances, hash, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetShoulderEquipped(int hash, int variant)
    {
        if (m_currentShoulderItemHash == hash && m_currentShoulderItemVariant == variant) return false;
        m_currentShoulderItemVariant = variant;
        ReplaceArmor(ref m_currentShoulderItemHash, ref m_shoulderItemInstances, hash, variant);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetUtilityEquipped(int hash) => SetArmor(ref m_currentUtilityItemHash, ref m_utilityItemInstances, hash, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetTrinketEquipped(int hash) => SetArmor(ref m_currentTrinketItemHash, ref m_trinketItemInstances, hash, 0);

    private bool SetArmor(ref int current, ref List<GameObject> instances, int hash, int variant)
    {
        if (current == hash) return false;
        ReplaceArmor(ref current, ref instances, hash, variant);
        return true;
    }

    private void ReplaceArmor(ref int current, ref List<GameObject> instances, int hash, int variant)
    {
        if (instances != null) foreach (var go in instances) Destroy(go);
        instances = null;
        current = hash;
        if (hash != 0 && AttachItem(hash, variant, transform) is { } model) instances = new List<GameObject> { model };
    }

    private static void Replace(ref GameObject instance, GameObject model)
    {
        if (instance) Destroy(instance);
        instance = model;
    }

    /// <summary>
    /// This stub ignores the variant and enableEquipEffects arguments, while the game passes the
    /// variant to the model's equipment visual and turns off the model's equip effects when
    /// enableEquipEffects is false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int quality = 1)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (!prefab) return null;
        var attach = (backAttach ? prefab.transform.Find("attach_back") : null) ?? prefab.transform.Find("attach");
        var model = attach ? Instantiate(attach.gameObject) : new GameObject(prefab.name);
        model.transform.SetParent(joint ? joint : transform, false);
        return model;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLodgroup()
    {
        if (!m_lodGroup) return;
        var lods = m_lodGroup.GetLODs();
        if (lods.Length == 0) return;
        lods[0].renderers = GetComponentsInChildren<Renderer>();
        m_lodGroup.SetLODs(lods);
    }
}
