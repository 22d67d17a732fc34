/*
 * Prices a reforge from the base crafting recipe of an item and refuses anything it cannot price
 * unambiguously. Reforge first resolves the recipe that actually makes the item: an upgrade-only
 * recipe is traced back through smelter and cooking-station conversions to a single enabled cast
 * recipe. The base materials of that recipe go to ReforgeCost.Calculate together with
 * ExpandEquipment, which returns null for plain materials and otherwise the base recipe materials
 * of an equipment ingredient. ChooseAlternative tries each alternative ingredient of a one-of
 * recipe in turn. Conversion inputs come from station prefabs that are cached per scene and prefab
 * count.
 */
using Weldero.Core;
using Weldero.Items;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weldero.Forging;

internal static class ForgeRecipeCost
{
    /// <summary>
    /// Cache of the Smelter and CookingStation components found on scene prefabs. It is rebuilt
    /// when the scene instance or its prefab count changes, and the count of -1 forces the first
    /// build.
    /// </summary>
    private static ZNetScene? _conversionScene;
    private static int _conversionPrefabCount = -1;
    private static Smelter[] _smelters = Array.Empty<Smelter>();
    private static CookingStation[] _cookingStations = Array.Empty<CookingStation>();

    /// <summary>
    /// Returns the recipe whose base materials price the item. That is the recipe itself, unless it
    /// is upgrade-only; then ConversionRecipe walks back to the cast recipe that feeds the
    /// conversion.
    /// </summary>
    internal static Recipe CraftingRecipe(Recipe recipe)
    {
        // A disabled or stale public recipe must not be resolved via its NoCraft cast chain.
        if (!recipe || !recipe.m_item || !Crafting.RecipeAvailability.IsEnabled(recipe))
            throw new InvalidOperationException("The original equipment recipe is unavailable or disabled.");
        if (!recipe.m_noCraftOnlyUpgrade)
            return recipe;
        return ConversionRecipe(recipe.m_item!.gameObject.name,
            new HashSet<string>(StringComparer.Ordinal));
    }
    /// <summary>
    /// Recursive walk from an output prefab to the single station conversion that produces it. Path
    /// holds every prefab visited, so a repeat or more than 32 steps aborts. When the input has no
    /// non-upgrade recipe, the walk continues from that input: if A comes from B, B has no recipe,
    /// B comes from C and C has one, the result is the recipe of C.
    /// </summary>
    private static Recipe ConversionRecipe(string output, HashSet<string> path)
    {
        if (!path.Add(output) || path.Count > 32)
            throw new InvalidOperationException("The original equipment production route is cyclic or too complex: " + output + ".");
        var inputs = ConversionInputs(output);
        if (inputs.Length != 1)
            throw new InvalidOperationException("Cannot safely reforge '" + output + "': expected one original equipment production route.");
        string input = inputs[0];
        if (path.Contains(input))
            throw new InvalidOperationException("The original equipment production route contains a cycle: " + input + ".");
        // Disabled recipes are still collected here, so a disabled cast stops the walk with an
        // error instead of being treated as missing and followed further.
        var sources = ObjectDB.instance.m_recipes.Where(candidate =>
            candidate && candidate.m_item && candidate.m_item!.gameObject.name == input
            && !candidate.m_noCraftOnlyUpgrade).Distinct().ToArray();
        if (sources.Length == 0)
            return ConversionRecipe(input, path);
        var enabled = sources.Where(Crafting.RecipeAvailability.IsEnabled).ToArray();
        // Exactly one enabled cast is required, it must output a single item and it must not use
        // one-of ingredients.
        if (enabled.Length != 1 || enabled[0].m_amount != 1 || enabled[0].m_requireOnlyOneIngredient)
            throw new InvalidOperationException("Cannot safely reforge '" + output + "': its original cast recipe is disabled, ambiguous, alternative-based or produces a batch.");
        var source = enabled[0];
        var materials = BaseMaterials(source);
        // Rejects a cast that costs nothing, or one that consumes its own input or any prefab
        // already on the path.
        if (materials.Length == 0 || materials.Any(material =>
                path.Contains(material.Prefab) || material.Prefab == input))
            throw new InvalidOperationException("The original equipment cast has empty or cyclic material costs: " + input + ".");
        return source;
    }
    /// <summary>
    /// Tries the distinct material prefabs in recipe order and returns the first one whose whole
    /// reforge cost the available callback covers. If none is affordable, it returns the first that
    /// could be priced at all. Prefabs whose pricing throws an invalid-operation or overflow error
    /// are skipped, and only when every prefab fails is the first such message thrown again.
    /// </summary>
    internal static string ChooseAlternative(Recipe recipe, Func<string, int> available)
    {
        string? first = null;
        string? lastError = null;
        foreach (string prefab in BaseMaterials(recipe).Select(material => material.Prefab).Distinct(StringComparer.Ordinal))
        {
            List<ForgeIngredient> cost;
            try { cost = Reforge(recipe, prefab); }
            catch (Exception exception) when (exception is InvalidOperationException || exception is OverflowException)
            { lastError ??= exception.Message; continue; }
            first ??= prefab;
            if (cost.All(material => available(material.Prefab) >= material.Amount)) return prefab;
        }
        return first ?? throw new InvalidOperationException(
            lastError ?? "This recipe has no supported alternative material cost.");
    }
    /// <summary>
    /// For a one-of recipe, only the entries of the chosen ingredient are kept, so the cost covers
    /// that alternative alone. For other recipes the ingredient argument has no effect.
    /// </summary>
    internal static List<ForgeIngredient> Reforge(Recipe recipe, string ingredient)
    {
        var original = CraftingRecipe(recipe);
        var resources = BaseMaterials(original);
        if (original.m_requireOnlyOneIngredient)
        {
            resources = resources.Where(resource => resource.Prefab == ingredient).ToArray();
            if (resources.Length == 0)
                throw new InvalidOperationException("Choose a supported alternative ingredient for this reforge recipe.");
        }
        // The cost is keyed by the requested recipe's item name, not by the cast's, and then
        // mapped to ForgeIngredient rows.
        return ReforgeCost.Calculate(recipe.m_item!.gameObject.name, resources, ExpandEquipment)
            .Select(material => new ForgeIngredient { Prefab = material.Prefab, Amount = material.Amount }).ToList();
    }
    /// <summary>
    /// Callback for the cost calculator. Null marks a material that needs no expansion; equipable
    /// or classified items are replaced by their own base materials, each with a fresh conversion
    /// path. A prefab unknown to ObjectDB throws.
    /// </summary>
    private static IReadOnlyList<ReforgeCostMaterial>? ExpandEquipment(string prefab)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab);
        var data = item ? item!.GetComponent<ItemDrop>()?.m_itemData : null;
        if (data is null) throw new InvalidOperationException("A reforge material is missing from this game session: " + prefab + ".");
        if (!data.IsEquipable() && Classification.Describe(data) is null) return null;
        return EquipmentMaterials(prefab, new HashSet<string>(StringComparer.Ordinal));
    }
    /// <summary>
    /// Prices an equipment ingredient by its one enabled non-upgrade recipe. When only upgrade-only
    /// recipes exist, or none at all, it follows a single conversion input instead and prices that.
    /// </summary>
    private static ReforgeCostMaterial[] EquipmentMaterials(string prefab, HashSet<string> conversionPath)
    {
        if (!conversionPath.Add(prefab) || conversionPath.Count > 32)
            throw new InvalidOperationException("The reforge recipe contains an equipment conversion cycle or is too complex: " + prefab + ".");
        var recipes = ObjectDB.instance.m_recipes
            .Where(recipe => recipe && recipe.m_item && recipe.m_item!.gameObject.name == prefab
                && Crafting.RecipeAvailability.IsEnabled(recipe)).Distinct().ToArray();
        var materialRecipes = recipes.Where(recipe => !recipe.m_noCraftOnlyUpgrade).ToArray();
        Recipe recipe;
        if (materialRecipes.Length != 0)
        {
            recipes = materialRecipes;
        }
        else
        {
            // More than one input would give more than one possible base cost, so only zero or one
            // input is accepted.
            var inputs = ConversionInputs(prefab);
            if (inputs.Length > 1)
                throw new InvalidOperationException("Cannot safely price equipment ingredient '" + prefab + "': it has multiple conversion inputs.");
            // With no conversion input, the upgrade-only recipes carry no base cost of their own,
            // so the item is rejected.
            if (inputs.Length == 1) return EquipmentMaterials(inputs[0], conversionPath);
            throw new InvalidOperationException("Cannot safely price equipment ingredient '" + prefab + "': expected one enabled base material recipe.");
        }
        // Two enabled base recipes would give two different prices, so any count other than one is
        // refused.
        if (recipes.Length != 1) throw new InvalidOperationException("Cannot safely price equipment ingredient '" + prefab + "': expected one enabled base material recipe.");
        recipe = recipes[0];
        if (recipe.m_amount != 1 || recipe.m_requireOnlyOneIngredient)
            throw new InvalidOperationException("Cannot safely price equipment ingredient '" + prefab + "': its recipe has alternative ingredients or a batch output.");
        var materials = BaseMaterials(recipe);
        // A material already on the conversion path would make the item part of its own cost.
        if (materials.Any(material => conversionPath.Contains(material.Prefab)))
            throw new InvalidOperationException("The reforge recipe contains an equipment conversion cycle: " + prefab + ".");
        return materials;
    }
    /// <summary>
    /// Returns the distinct names of every source prefab that a smelter or cooking-station
    /// conversion turns into the given output. The names are sorted ordinally, so the result does
    /// not depend on prefab order. Throws when no ZNetScene exists.
    /// </summary>
    private static string[] ConversionInputs(string output)
    {
        var scene = ZNetScene.instance;
        if (!scene) throw new InvalidOperationException("Equipment conversion recipes are not ready in this game session.");
        // The reference and count checks catch a new scene or prefabs registered after the last
        // scan.
        if (!ReferenceEquals(_conversionScene, scene) || _conversionPrefabCount != scene.m_prefabs.Count)
        {
            var prefabs = scene.m_prefabs.Where(prefab => prefab).ToArray();
            // Passing true to GetComponentsInChildren includes inactive children.
            _smelters = prefabs.SelectMany(prefab => prefab.GetComponentsInChildren<Smelter>(true)).Distinct().ToArray();
            _cookingStations = prefabs.SelectMany(prefab => prefab.GetComponentsInChildren<CookingStation>(true)).Distinct().ToArray();
            _conversionScene = scene;
            _conversionPrefabCount = scene.m_prefabs.Count;
        }
        // Destroyed stations, and conversions with a missing source or result, are filtered out
        // with Unity's implicit bool before names are compared.
        return _smelters.Where(station => station).SelectMany(station => station.m_conversion)
            .Where(conversion => conversion.m_from && conversion.m_to && conversion.m_to!.gameObject.name == output)
            .Select(conversion => conversion.m_from!.gameObject.name)
            .Concat(_cookingStations.Where(station => station).SelectMany(station => station.m_conversion)
                .Where(conversion => conversion.m_from && conversion.m_to && conversion.m_to!.gameObject.name == output)
                .Select(conversion => conversion.m_from!.gameObject.name))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(input => input, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Base materials are the resources that have an item, are not upgrade-only and cost more than
    /// zero at quality 1. Repeated entries for the same prefab are not merged here.
    /// </summary>
    private static ReforgeCostMaterial[] BaseMaterials(Recipe recipe)
    {
        return recipe.m_resources.Where(resource => resource.m_resItem && !resource.m_upgraderResource && resource.GetAmount(1) > 0)
            .Select(resource => new ReforgeCostMaterial(resource.m_resItem!.gameObject.name, resource.GetAmount(1))).ToArray();
    }
}
