/*
 * Lets an external type's Prefix and Postfix run only for recipes that Classification does not
 * describe. Prepare turns the patch off when that type cannot be found; otherwise this one Prefix
 * guards both targets. It reads the GUI's pending recipe by reflection and returns false to skip
 * them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Weldero.Items;

namespace Weldero.Compatibility;

[HarmonyPatch]
internal static class CraftingBonusInterop
{
    private static readonly FieldInfo RecipeField =
        AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

    private static Type? BonusType =>
        AccessTools.TypeByName("AzuAntiArthriticCrafting.Patches.SequentialSkillBonus");

    private static bool Prepare()
    {
        return BonusType != null;
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(BonusType!, "Prefix");
        yield return AccessTools.Method(BonusType!, "Postfix");
    }

    internal static bool Allows(Recipe? recipe)
    {
        return !recipe || !recipe.m_item || Classification.Describe(recipe.m_item.m_itemData) is null;
    }

    private static bool Prefix(InventoryGui __0)
    {
        // A null GUI, a null recipe or a recipe without an output item also lets the target run.
        return !__0 || Allows(RecipeField.GetValue(__0) as Recipe);
    }
}
