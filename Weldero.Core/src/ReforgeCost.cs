/*
 * Turns a reforge recipe into a flat, sorted list of base materials, each reduced to three
 * quarters of its total. Calculate starts a recursive walk with multiplier 1. Expand asks the
 * equipmentRecipe callback whether each material is itself equipment. Base materials accumulate
 * into one shared dictionary, while equipment is expanded with its amount multiplied through. A
 * shared path set and a visit counter reject cycles and oversized chains.
 */
namespace Weldero.Core;

using System.Linq;

public sealed class ReforgeCostMaterial
{
    public string Prefab { get; }
    public int Amount { get; }

    public ReforgeCostMaterial(string prefab, int amount)
    {
        Prefab = prefab;
        Amount = amount;
    }
}

public static class ReforgeCost
{
    /// <summary>
    /// Rounds up to the nearest integer. For example, 10 gives (30 + 3) / 4 = 8, which is 7.5
    /// rounded up, and 1 gives 6 / 4 = 1, so a positive amount never drops to zero.
    /// </summary>
    public static int Discount(int amount)
    {
        if (amount <= 0) throw new System.ArgumentOutOfRangeException(nameof(amount));
        // The multiplication is done in long so that amount * 3 cannot overflow before the
        // division.
        return checked((int)(((long)amount * 3L + 3L) / 4L));
    }

    public static System.Collections.Generic.IReadOnlyList<ReforgeCostMaterial> Calculate(
        string equipment,
        System.Collections.Generic.IReadOnlyList<ReforgeCostMaterial> ingredients,
        System.Func<string, System.Collections.Generic.IReadOnlyList<ReforgeCostMaterial>?> equipmentRecipe)
    {
        if (string.IsNullOrWhiteSpace(equipment) || ingredients == null || equipmentRecipe == null)
            throw new System.ArgumentException("Invalid reforge recipe.");
        var totals = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        // The path starts with the equipment being reforged, so a recipe that eventually needs
        // that same item is reported as a cycle.
        var path = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { equipment };
        var visitedMaterials = 0;
        Expand(ingredients, 1, ref path, ref totals, ref visitedMaterials, equipmentRecipe);
        // Discount is applied once per material after all branches are summed, so rounding happens
        // on the total and not per branch. Ordinal ordering makes the output order deterministic.
        return totals.OrderBy(entry => entry.Key, System.StringComparer.Ordinal)
            .Select(entry => new ReforgeCostMaterial(entry.Key, Discount(entry.Value)))
            .ToArray();
    }

    private static void Expand(
        System.Collections.Generic.IReadOnlyList<ReforgeCostMaterial> materials,
        int multiplier,
        ref System.Collections.Generic.HashSet<string> path,
        ref System.Collections.Generic.Dictionary<string, int> totals,
        ref int visitedMaterials,
        System.Func<string, System.Collections.Generic.IReadOnlyList<ReforgeCostMaterial>?> equipmentRecipe)
    {
        // An equipment whose recipe is non-null but empty fails here too, as does a chain more
        // than 32 items deep.
        if (materials.Count == 0 || materials.Count > 256 || path.Count > 32)
            throw new System.InvalidOperationException("The reforge recipe chain is empty or too complex.");
        foreach (var material in materials)
        {
            // The counter is shared through ref across the whole walk, capping the total number of
            // visited entries at 4096 rather than the count per level.
            if (++visitedMaterials > 4096)
                throw new System.InvalidOperationException("The reforge recipe chain is too complex.");
            if (material == null || string.IsNullOrWhiteSpace(material.Prefab) || material.Amount <= 0)
                throw new System.InvalidOperationException("The reforge recipe contains invalid material amounts.");
            // Amounts multiply down the chain. Needing 2 of an item whose recipe uses 3 iron calls
            // Expand with multiplier 2, which yields 6 iron.
            var required = checked(material.Amount * multiplier);
            var nested = equipmentRecipe(material.Prefab);
            if (nested == null)
            {
                totals.TryGetValue(material.Prefab, out var previous);
                totals[material.Prefab] = checked(previous + required);
                continue;
            }
            // The path holds only the current branch. It is removed again after recursion, so the
            // same equipment may still appear in sibling branches without being treated as a
            // cycle.
            if (!path.Add(material.Prefab))
                throw new System.InvalidOperationException("The reforge recipe contains an equipment cycle: " + material.Prefab + ".");
            Expand(nested, required, ref path, ref totals, ref visitedMaterials, equipmentRecipe);
            path.Remove(material.Prefab);
        }
    }
}
