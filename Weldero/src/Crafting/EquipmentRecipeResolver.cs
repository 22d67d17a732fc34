/*
 * Finds the single server recipe that matches a client's recipe name and output prefab, throwing
 * InvalidOperationException with a player-facing message whenever they disagree. The name is tried
 * exactly first, then with a trailing "(Clone)" removed and at most one numeric "_var" suffix
 * peeled off as a cosmetic variant. The chosen recipe must be the only one producing the named
 * prefab and must be enabled or in season. It must also allow new crafting unless existing
 * equipment is being resolved, and must accept the parsed variant.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Weldero.Crafting;

internal static class EquipmentRecipeResolver
{
    /// <summary>
    /// Passes false, so upgrade-only recipes throw here; ResolveExistingEquipment accepts them.
    /// </summary>
    internal static Recipe Resolve(string recipeName, string prefab)
    {
        return ResolveIdentity(recipeName, prefab, existingEquipment: false);
    }

    internal static Recipe ResolveExistingEquipment(string recipeName, string prefab)
    {
        return ResolveIdentity(recipeName, prefab, existingEquipment: true);
    }

    private static Recipe ResolveIdentity(
        string recipeName,
        string prefab,
        bool existingEquipment)
    {
        // Checked before the input limits, so a missing or empty recipe table is reported even for
        // malformed requests.
        var all = ObjectDB.instance?.m_recipes;
        if (all is null || all.Count == 0)
        {
            throw new InvalidOperationException(
                "The server's crafting recipes are not ready. Try again in a moment.");
        }
        if (string.IsNullOrWhiteSpace(recipeName) || recipeName.Length > 256
            || string.IsNullOrWhiteSpace(prefab) || prefab.Length > 256)
        {
            throw new InvalidOperationException(
                "The craft request has an invalid recipe or item identifier.");
        }

        var matches = all.Where(r => r != null && r.name == recipeName).ToArray();
        int? variant = null;
        var candidate = recipeName;
        // Example: "Sword_var2(Clone)" has no exact match and becomes "Sword_var2". That still
        // fails, so it splits at the last "_var" into variant 2 and "Sword", which is searched
        // again. NumberStyles.None accepts digits only, a marker at index 0 is ignored, and a
        // second "_var" after a variant has been taken ends the loop.
        while (matches.Length == 0)
        {
            const string cloneSuffix = "(Clone)";
            if (candidate.EndsWith(cloneSuffix, StringComparison.Ordinal))
            {
                candidate = candidate[..^cloneSuffix.Length].TrimEnd();
            }
            else
            {
                const string variantMarker = "_var";
                var marker = candidate.LastIndexOf(variantMarker, StringComparison.Ordinal);
                if (variant != null || marker <= 0
                    || !int.TryParse(candidate[(marker + variantMarker.Length)..],
                        NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
                {
                    break;
                }
                variant = parsed;
                candidate = candidate[..marker];
            }
            matches = all.Where(r => r != null && r.name == candidate).ToArray();
        }
        if (matches.Length == 0)
        {
            throw new InvalidOperationException(
                $"The server is missing recipe '{recipeName}' for '{prefab}'. Check matching game and recipe-mod versions on server and client.");
        }

        // Several recipes may share a name; only those whose output prefab equals the requested
        // one count, and exactly one must remain.
        var produces = matches
            .Where(r => r.m_item != null && r.m_item.gameObject.name == prefab)
            .ToArray();
        if (produces.Length == 0)
        {
            throw new InvalidOperationException(
                $"Recipe '{recipeName}' produces a different item on the server. Check matching recipe mods and configuration.");
        }
        if (produces.Length != 1)
        {
            throw new InvalidOperationException(
                $"The server has conflicting recipes named '{recipeName}' for '{prefab}'. Check duplicate recipe mods.");
        }

        var resolved = produces[0];
        if (!RecipeAvailability.IsEnabled(resolved))
        {
            throw new InvalidOperationException(
                $"Recipe '{resolved.name}' is disabled or out of season on the server.");
        }
        if (resolved.m_noCraftOnlyUpgrade && !existingEquipment)
        {
            throw new InvalidOperationException($"Recipe '{resolved.name}' is upgrade-only on the server; it cannot create new equipment.");
        }
        // A parsed variant must lie in 1..m_variants-1; with 3 variants, _var1 and _var2 pass
        // while _var0 and _var3 throw.
        if (variant is { } value && (value < 1 || value >= resolved.m_item.m_itemData.m_shared.m_variants))
        {
            throw new InvalidOperationException(
                $"The requested cosmetic style is not available for '{prefab}' on the server.");
        }
        return resolved;
    }
}
