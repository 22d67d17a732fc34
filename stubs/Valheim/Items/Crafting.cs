// Stand-in for the game's item database, recipes, pieces and crafting stations (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new();
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) =>
        m_items.FirstOrDefault(i => i && i.GetComponent<ItemDrop>() is { } drop && drop.m_itemData.m_shared == shared);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.name.GetStableHashCode() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        var amount = m_amount;
        if (m_requireOnlyOneIngredient && Player.m_localPlayer)
        {
            foreach (var resource in m_resources)
            {
                if (!resource.m_resItem) continue;
                var have = Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i =>
                    i.m_shared.m_name == resource.m_resItem.m_itemData.m_shared.m_name && i.m_stack >= resource.GetAmount(quality));
                if (have == null) continue;
                singleReqItem = have;
                need = resource.GetAmount(quality);
                amount += Mathf.CeilToInt((have.m_quality - 1) * m_amount * m_qualityResultAmountMultiplier) + resource.m_extraAmountOnlyOneIngredient;
                break;
            }
        }
        return amount * craftMultiplier;
    }

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;

    public CraftingStation GetRequiredStation(int quality) => quality > 1 && m_repairStation ? m_repairStation : m_craftingStation;
}

public class SeasonalItemGroup : ScriptableObject
{
    public int m_startMonth = 1, m_startDay = 1, m_endMonth = 12, m_endDay = 31;
    public List<Recipe> Recipes = new();

    public bool IsInSeason()
    {
        var today = DateTime.Today;
        var start = new DateTime(today.Year, m_startMonth, m_startDay);
        var end = new DateTime(today.Year, m_endMonth, m_endDay);
        return start <= end ? today >= start && today <= end : today >= start || today <= end;
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;
        public int m_extraAmountOnlyOneIngredient;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_repairPiece;
    public bool m_removePiece;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
}

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new();
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_useDistance = 2f;
    public bool m_upgrader;
    public int m_level = 1;
    public Skills.SkillType m_craftingSkill;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>
    /// checkExtensions is ignored and m_level is returned as it is. The game's station adds a level
    /// for each station extension built nearby.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;

    /// <summary>
    /// Only the distance is checked and showMessage is ignored. The game's station also requires
    /// conditions such as a roof overhead and shows a message when it can't be used.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => player && Vector3.Distance(player.transform.position, transform.position) <= m_useDistance;

    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Any(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}
