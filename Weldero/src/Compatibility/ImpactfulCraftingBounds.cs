/*
 * Computes upper limits on the extra items ImpactfulSkills can add to a craft, reading its
 * settings and calling its ingredient classifier through reflection. MaximumSkillBonus returns
 * null when the plugin is absent and 0 when no bonus applies; MaximumIngredientBonus returns 0 in
 * both cases. Each limit is for one batch scaled by multiplier under checked arithmetic, so
 * overflow throws.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Weldero.Compatibility;

/// <summary>Calculates ImpactfulSkills admission bounds from its authored recipe and quality metadata.</summary>
internal static class ImpactfulCraftingBounds
{
    /// <summary>
    /// Scans all loaded assemblies on every access; null when none defines the type.
    /// </summary>
    private static Type Config { get { return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ImpactfulSkills.ValConfig", false)).FirstOrDefault(t => t != null); } }
    private static T Read<T>(Type type, string name)
    {
        object setting = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
        // A missing field, missing Value property or value not of type T throws.
        return setting?.GetType().GetProperty("Value")?.GetValue(setting) is T value ? value : throw new InvalidOperationException("ImpactfulSkills crafting configuration is unavailable: " + name);
    }
    internal static int? MaximumSkillBonus(Recipe recipe, int multiplier)
    {
        Type config = Config;
        if (config is null) return null;
        if (recipe.m_craftingStation == null || !Read<bool>(config, "EnableCrafting")) return 0;
        var skill = recipe.m_craftingStation.m_craftingSkill;
        bool cooking = skill == Skills.SkillType.Cooking;
        // Cooking and the generic crafting skill each have their own enable flag.
        if (cooking && !Read<bool>(config, "EnableCookingBonusItems") || skill == Skills.SkillType.Crafting && !Read<bool>(config, "EnableBonusItemCrafting")) return 0;
        int oneBatch = 1;
        // Amount 5 with fraction 0.5 gives 2.5, rounded to even as 2; amount 7 gives 3.5, rounded
        // to 4.
        if (!cooking && recipe.m_amount > 1 && Read<bool>(config, "EnableCraftBonusAsFraction")) oneBatch = checked((int)Math.Round(recipe.m_amount * Read<float>(config, "CraftBonusFractionOfCraftNumber"), MidpointRounding.ToEven));
        int oneBatchMaximum = Read<int>(config, cooking ? "CookingBonusItemMaxAmount" : "CraftingMaxBonus");
        // Negative settings clamp to 0 before scaling.
        return checked(Math.Max(0, oneBatch) * Math.Max(0, oneBatchMaximum) * multiplier);
    }
    internal static int MaximumIngredientBonus(Recipe recipe, int multiplier)
    {
        Type config = Config;
        if (config is null || !Read<bool>(config, "EnableQualityIngredientScaling")) return 0;
        Type calculator = config.Assembly.GetType("ImpactfulSkills.IngredientQuality", true);
        object[] arguments = [recipe, recipe.m_craftingStation, 0];
        // Classify writes its third argument by reference back into arguments; only a result
        // converting to 1 continues.
        if (Convert.ToInt32(calculator.GetMethod("Classify", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments)) != 1) return 0;
        int index = (int)arguments[2];
        if (index < 0 || index >= recipe.m_resources.Length) return 0;
        ItemDrop item = recipe.m_resources[index].m_resItem;
        if (item == null) return 0;
        // Max quality 4, amount 1, quality multiplier 1 and output multiplier 0.5 give
        // (4-1)*1*1*0.5 = 1.5.
        float extraPerBatch = (Math.Max(1, item.m_itemData.m_shared.m_maxQuality) - 1) * recipe.m_amount * recipe.m_qualityResultAmountMultiplier * Read<float>(config, "QualityIngredientOutputMultiplier");
        // 1.5 is ceilinged to 2 and then multiplied by the batch count.
        return checked((int)Math.Ceiling(Math.Max(0, extraPerBatch)) * multiplier);
    }
}
