// Stand-in for the ImpactfulSkills mod (MidnightsFX.ImpactfulSkills); not the real mod.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ImpactfulSkills
{
    [BepInPlugin("MidnightsFX.ImpactfulSkills", "ImpactfulSkills", "0.5.0")]
    public class ImpactfulSkillsPlugin : BaseUnityPlugin
    {
        Harmony _harmony;

        void Awake()
        {
            ValConfig.Bind(Config, true);
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.CreateClassProcessor(typeof(CraftingBonus)).Patch();
            _harmony.CreateClassProcessor(typeof(CraftingBonusOutput)).Patch();
        }

        void OnDestroy()
        {
            _harmony?.UnpatchAll(_harmony.Id);
            ValConfig.Bind(ValConfig.Unloaded(), false);
        }
    }

    public static class ValConfig
    {
        public static ConfigEntry<bool> EnableCrafting, EnableCookingBonusItems, EnableBonusItemCrafting, EnableCraftBonusAsFraction, EnableQualityIngredientScaling;
        public static ConfigEntry<float> CraftBonusFractionOfCraftNumber, QualityIngredientOutputMultiplier;
        public static ConfigEntry<int> CookingBonusItemMaxAmount, CraftingMaxBonus;

        // Until the plug-in loads, every feature reads as off from a detached config that is never saved.
        static ValConfig() => Bind(Unloaded(), false);

        internal static ConfigFile Unloaded() => new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cfg"), false) { SaveOnConfigSet = false };

        internal static void Bind(ConfigFile config, bool on)
        {
            EnableCrafting = config.Bind("Crafting", "EnableCrafting", on, "Crafting skill gives bonus output.");
            EnableCookingBonusItems = config.Bind("Crafting", "EnableCookingBonusItems", on, "Cooking skill gives bonus output at cooking stations.");
            EnableBonusItemCrafting = config.Bind("Crafting", "EnableBonusItemCrafting", on, "Crafting skill gives bonus output at crafting stations.");
            EnableCraftBonusAsFraction = config.Bind("Crafting", "EnableCraftBonusAsFraction", false, "Bonus per batch is a fraction of the recipe amount.");
            CraftBonusFractionOfCraftNumber = config.Bind("Crafting", "CraftBonusFractionOfCraftNumber", 0.5f, "Fraction of the recipe amount given per bonus step.");
            CraftingMaxBonus = config.Bind("Crafting", "CraftingMaxBonus", 2, "Bonus steps at crafting skill 100.");
            CookingBonusItemMaxAmount = config.Bind("Crafting", "CookingBonusItemMaxAmount", 2, "Bonus steps at cooking skill 100.");
            EnableQualityIngredientScaling = config.Bind("Crafting", "EnableQualityIngredientScaling", on, "A single quality ingredient scales the output.");
            QualityIngredientOutputMultiplier = config.Bind("Crafting", "QualityIngredientOutputMultiplier", 0.5f, "Extra output per ingredient quality level above 1.");
        }
    }

    public static class IngredientQuality
    {
        public enum Kind { None, Single, Several }

        internal static bool AnyFeatureEnabled => ValConfig.EnableQualityIngredientScaling.Value;

        internal static bool HasQuality(Piece.Requirement requirement) =>
            requirement != null && requirement.m_resItem && requirement.m_resItem.m_itemData.m_shared.m_maxQuality > 1;

        internal static bool IsSpentAt(Piece.Requirement requirement, CraftingStation station) =>
            requirement != null && station && requirement.GetAmount(1) > 0;

        // One spent quality ingredient drives the output scaling; index tells which resource it is.
        internal static Kind Classify(Recipe recipe, CraftingStation station, out int index)
        {
            index = -1;
            var found = Enumerable.Range(0, recipe.m_resources.Length).Where(i => HasQuality(recipe.m_resources[i]) && IsSpentAt(recipe.m_resources[i], station)).ToList();
            if (found.Count == 1) index = found[0];
            return found.Count == 0 ? Kind.None : found.Count == 1 ? Kind.Single : Kind.Several;
        }
    }

    // The crafting skill adds output: skill factor times the configured maximum, per batch.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    public static class CraftingBonus
    {
        internal static Recipe Recipe;
        internal static Player Crafter;

        static void Prefix(InventoryGui __instance, Player player) { Recipe = __instance.m_craftUpgradeItem == null ? __instance.m_craftRecipe : null; Crafter = player; }
        static void Finalizer() { Recipe = null; Crafter = null; }

        internal static int Bonus(Recipe recipe, Player player)
        {
            var station = recipe.m_craftingStation;
            if (!station || !ValConfig.EnableCrafting.Value) return 0;
            bool cooking = station.m_craftingSkill == Skills.SkillType.Cooking;
            if (cooking ? !ValConfig.EnableCookingBonusItems.Value : station.m_craftingSkill == Skills.SkillType.Crafting && !ValConfig.EnableBonusItemCrafting.Value) return 0;
            int batch = !cooking && recipe.m_amount > 1 && ValConfig.EnableCraftBonusAsFraction.Value
                ? Mathf.RoundToInt(recipe.m_amount * ValConfig.CraftBonusFractionOfCraftNumber.Value) : 1;
            int steps = Mathf.FloorToInt(player.GetSkills().GetSkillFactor(station.m_craftingSkill) * (cooking ? ValConfig.CookingBonusItemMaxAmount.Value : ValConfig.CraftingMaxBonus.Value));
            return Mathf.Max(0, batch) * Mathf.Max(0, steps);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
    public static class CraftingBonusOutput
    {
        static void Prefix(Inventory __instance, string name, ref int stack)
        {
            var recipe = CraftingBonus.Recipe;
            if (!recipe || !recipe.m_item || recipe.m_item.gameObject.name != name || __instance != CraftingBonus.Crafter.GetInventory()) return;
            // Only the first output call of a craft gets the bonus.
            CraftingBonus.Recipe = null;
            stack += CraftingBonus.Bonus(recipe, CraftingBonus.Crafter);
        }
    }
}
