/*
 * Decides whether a recipe may be crafted: an enabled recipe always may, and a disabled one only
 * through the player's private seasonal item groups, read by reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Weldero.Crafting;

internal static class RecipeAvailability
{
    private static readonly FieldInfo SeasonalGroups =
        AccessTools.Field(typeof(Player), "m_seasonalItemGroups");

    internal static bool IsEnabled(Recipe recipe)
    {
        if (!recipe)
        {
            return false;
        }
        if (recipe.m_enabled)
        {
            return true;
        }
        var player = Player.m_localPlayer;
        // Without a local player, the player prefab's component supplies the seasonal groups.
        if (!player && Game.instance && Game.instance.m_playerPrefab)
        {
            player = Game.instance.m_playerPrefab.GetComponent<Player>();
        }
        if (!player || SeasonalGroups?.GetValue(player) is not List<SeasonalItemGroup> groups)
        {
            return false;
        }
        // Only the first in-season group is consulted; the recipe counts only if that group lists
        // it.
        foreach (var group in groups)
        {
            if (group && group.IsInSeason())
            {
                return group.Recipes != null && group.Recipes.Contains(recipe);
            }
        }
        return false;
    }
}
