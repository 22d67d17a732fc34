/*
 * Decides, through reflection on two optional assemblies, whether a recipe's ingredients fall
 * under both an ingredient-quality rule and a container-pulling rule, and turns that into a
 * player-facing refusal message. The types and members are resolved once, in static initializers.
 * Present checks only the two types, so RequireContract must succeed before any member is invoked.
 * BlockReason is the entry point: it skips free-craft cases and the pulling opt-out, then asks
 * ConflictingRecipe whether any requirement is both quality-tracked and spent at the station.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Weldero.Compatibility;

public static class CraftingMaterialInterop
{
    private static readonly System.Type Quality = Find("ImpactfulSkills.IngredientQuality");
    private static readonly System.Type Boxes = Find("AzuCraftyBoxes.Util.Functions.MiscFunctions");
    private static readonly PropertyInfo Enabled = Quality?.GetProperty("AnyFeatureEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    private static readonly MethodInfo ShouldPrevent = Boxes?.GetMethod("ShouldPrevent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    private static readonly MethodInfo HasQuality = Quality?.GetMethod("HasQuality", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    private static readonly MethodInfo IsSpentAt = Quality?.GetMethod("IsSpentAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Scans the assemblies loaded when the type initializes; one loaded later is not seen, and
    /// Quality and Boxes stay as first resolved.
    /// </summary>
    private static System.Type Find(string name) => System.AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);
    public static bool Present => Quality != null && Boxes != null;

    public static bool ConflictingRecipe(Recipe recipe, CraftingStation station)
    {
        // Recipes flagged m_requireOnlyOneIngredient are never reported, nor is a null recipe or
        // the case where either type is absent.
        if (!Present || recipe == null || recipe.m_requireOnlyOneIngredient) return false;
        // Throws InvalidOperationException if any member is missing; called directly, outside
        // BlockReason, that exception reaches the caller unguarded.
        RequireContract();
        // The casts assume bool results; a null or non-bool return throws.
        if (!(bool)Enabled.GetValue(null)) return false;
        // True when at least one requirement is both quality-tracked and spent at this station; a
        // null or empty resources array gives false.
        return recipe.m_resources != null && recipe.m_resources.Any(requirement =>
            (bool)HasQuality.Invoke(null, new object[] { requirement }) &&
            (bool)IsSpentAt.Invoke(null, new object[] { requirement, station }));
    }

    public static string BlockReason(Recipe recipe, Player player)
    {
        if (!Present || recipe == null || player == null || recipe.m_requireOnlyOneIngredient) return "";
        // With the no-cost cheat or the global no-craft-cost key, the empty string is returned,
        // which means no block reason.
        if (player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))) return "";
        // Any failure inside, from a missing member or from an invoked method, becomes a block
        // message instead of an exception; GetBaseException unwraps the reflection wrapper to show
        // the inner message.
        try
        {
            RequireContract();
            // A true result from ShouldPrevent suppresses the message, so the conflict check runs
            // only when it returns false.
            if ((bool)ShouldPrevent.Invoke(null, null)) return "";
            return ConflictingRecipe(recipe, player.GetCurrentCraftingStation())
                ? "This equipment recipe has conflicting ingredient-quality and container-pulling rules. Turn off CraftyBoxes pulling for your character and carry the ingredients, then craft again. No materials were consumed."
                : "";
        }
        catch (System.Exception ex) { return "Weldero could not verify the installed ingredient-quality/container adapter: " + ex.GetBaseException().Message + ". No materials were consumed."; }
    }

    private static void RequireContract()
    {
        // Checks the four members rather than the types, since a type can load while one of its
        // members cannot be found.
        if (Enabled == null || ShouldPrevent == null || HasQuality == null || IsSpentAt == null)
            throw new System.InvalidOperationException("ImpactfulSkills or AzuCraftyBoxes ingredient API changed");
    }
}
