/*
 * Validates equipment for the forge and works out its material costs. Describe builds a ForgeItem
 * from an inventory item using the first single-output recipe that ForgeRecipeCost accepts. Recipe
 * re-resolves and re-checks that model before Ingredients turns it into a reforge cost or a
 * percentage salvage return. Eligible gates an item on readiness, ownership, equip, favorite, lock
 * and fate-signature state, recipe knowledge and the current crafting station, throwing
 * InvalidOperationException with a localized message at the first failure. Display and
 * MaterialItems count only inventory stacks that are unequipped, unfavorited, unlocked and free of
 * fate metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using Weldero.Items;
using Weldero.Networking;
using UnityEngine;

namespace Weldero.Forging;

internal static class ForgeRules
{
    internal const string ItemKey = "weldero.forge.item";
    /// <summary>
    /// The lock key's presence keeps an item out of MaterialItems and makes Eligible refuse it
    /// unless allowLocked is set.
    /// </summary>
    internal const string LockKey = "weldero.forge.lock";
    internal const string FavoriteKey = "weldero.forge.favorite";

    /// <summary>
    /// Returns the German text when the comparison UI's German flag is set, else the English one;
    /// every error message in this class goes through it.
    /// </summary>
    internal static string T(string en, string de) =>
        Weldero.UI.EquipmentComparisonController.German ? de : en;
    /// <summary>
    /// Falls back to the raw name token when no Localization instance exists yet.
    /// </summary>
    internal static string Name(ItemDrop.ItemData item) =>
        Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name);
    /// <summary>
    /// Produces the SHA-256 of the UTF-8 text as 64 lowercase hex digits, with BitConverter's
    /// dashes removed.
    /// </summary>
    internal static string Hash(string text)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Re-resolves the recipe named by a ForgeItem and rejects it unless it yields one item, is
    /// classified equipment, carries a 32-character key (the length of a GUID in "N" format) and
    /// has a quality from 1 to ForgeNetwork.MaximumItemQuality.
    /// </summary>
    internal static Recipe Recipe(ForgeItem item)
    {
        var recipe = Weldero.Crafting.EquipmentRecipeResolver.ResolveExistingEquipment(item.Recipe, item.Prefab);
        if (recipe == null || recipe.m_amount != 1)
        {
            throw new InvalidOperationException(T("No supported single-item crafting recipe.", "Kein unterstütztes Rezept für ein einzelnes Item."));
        }
        if (Weldero.Items.Classification.Describe(recipe.m_item.m_itemData) == null)
        {
            throw new InvalidOperationException(T("This item is not eligible equipment.", "Dieses Item ist keine geeignete Ausrüstung."));
        }
        if (item.Key == null || item.Key.Length != 32)
        {
            throw new InvalidOperationException(T("Invalid forge item identity.", "Ungültige Item-Identität für die Schmiede."));
        }
        if (item.Quality < 1 || item.Quality > ForgeNetwork.MaximumItemQuality)
        {
            throw new InvalidOperationException(T("Unsupported item quality (supported: 1–1000).", "Nicht unterstützte Item-Stufe (unterstützt: 1–1000)."));
        }
        // Called for its validation only: it throws if ForgeRecipeCost does not support the
        // recipe, and its result is discarded here.
        ForgeRecipeCost.CraftingRecipe(recipe);
        return recipe;
    }
    internal static Recipe FindRecipe(ItemDrop.ItemData item)
    {
        var prefab = Weldero.Items.Classification.PrefabName(item);
        // OrderBy on a bool puts false first, so recipes not restricted to upgrades are tried
        // before upgrade-only ones; the null-conditional makes candidates null when ObjectDB is
        // not loaded.
        var candidates = ObjectDB.instance?.m_recipes.Where(r => r && r.m_item &&
            r.m_item.gameObject.name == prefab && r.m_amount == 1 && Weldero.Crafting.RecipeAvailability.IsEnabled(r))
            .OrderBy(r => r.m_noCraftOnlyUpgrade);
        if (candidates == null) return null;
        foreach (var candidate in candidates)
        {
            // A recipe that CraftingRecipe rejects is skipped rather than failing the lookup; the
            // method returns null when none pass.
            try { ForgeRecipeCost.CraftingRecipe(candidate); return candidate; }
            catch (InvalidOperationException) { }
        }
        return null;
    }
    internal static ForgeItem Describe(ItemDrop.ItemData item, bool assignKey)
    {
        var recipe = FindRecipe(item)
            ?? throw new InvalidOperationException(T("No crafting recipe for this equipment.", "Kein Herstellungsrezept für diese Ausrüstung."));
        // Key priority is a stored forge key, then the ItemFate item id, then a fresh GUID when
        // assignKey is set; with assignKey the chosen key is written back so later calls return
        // the same key, otherwise the item's data is left untouched.
        if (!item.m_customData.TryGetValue(ItemKey, out var key))
        {
            var fateItemId = Weldero.Items.ItemFate.Read(item)?.ItemId;
            key = fateItemId ?? (assignKey ? Guid.NewGuid().ToString("N") : new string('0', 32));
            if (assignKey) item.m_customData[ItemKey] = key;
        }
        var model = new ForgeItem
        {
            Key = key, Prefab = Classification.PrefabName(item), Recipe = recipe.name, Quality = item.m_quality,
            Variant = item.m_variant, WorldLevel = item.m_worldLevel
        };
        // Missing fate, signature or issuer values become empty strings, so the model never holds
        // null for them.
        item.m_customData.TryGetValue("weldero.fate", out var fate);
        item.m_customData.TryGetValue("weldero.signature", out var signature);
        item.m_customData.TryGetValue("weldero.issuer", out var issuer);
        model.Original = new SignedFate { Json = fate ?? "", Signature = signature ?? "", Issuer = issuer ?? "" };
        if (recipe.m_requireOnlyOneIngredient)
        {
            // For recipes needing one of several ingredients, ForgeRecipeCost picks the
            // alternative using the local player's available counts.
            model.Ingredient = ForgeRecipeCost.ChooseAlternative(recipe, Available);
        }
        return model;
    }
    internal static List<ForgeIngredient> Ingredients(ForgeItem item, bool salvage, int returnPercent)
    {
        var recipe = Recipe(item);
        // Reforging takes its cost straight from ForgeRecipeCost; salvage keeps only recoverable,
        // non-upgrade resources with a positive quality-1 amount.
        if (!salvage) return ForgeRecipeCost.Reforge(recipe, item.Ingredient);
        var craftRecipe = ForgeRecipeCost.CraftingRecipe(recipe);
        var resources = craftRecipe.m_resources.Where(r => r.m_resItem && !r.m_upgraderResource && (!salvage || r.m_recover) && r.GetAmount(1) > 0).ToArray();
        if (craftRecipe.m_requireOnlyOneIngredient)
        {
            // Salvage of alternative-ingredient recipes is refused because the model does not
            // record which ingredient was paid.
            if (salvage) throw new InvalidOperationException(T("Alternative-ingredient recipes cannot be salvaged: the paid ingredient was not recorded.", "Rezepte mit alternativen Zutaten sind nicht verwertbar: Die verwendete Zutat wurde nicht gespeichert."));
            resources = resources.Where(r => r.m_resItem.gameObject.name == item.Ingredient).Take(1).ToArray();
        }
        if (resources.Length == 0) throw new InvalidOperationException(T("This recipe has no supported material cost.", "Dieses Rezept hat keine unterstützten Materialkosten."));
        // Resources naming the same prefab are merged by summing their quality-1 amounts.
        var ingredients = resources.GroupBy(r => r.m_resItem.gameObject.name)
            .Select(g => new ForgeIngredient { Prefab = g.Key, Amount = g.Sum(r => r.GetAmount(1)) }).ToList();
        if (salvage)
        {
            // checked turns an overflowing multiplication into an OverflowException; the division
            // truncates, so 5 at 50 percent returns 250 / 100 = 2 and 1 at 50 percent returns 0,
            // which the filter below drops.
            foreach (var ingredient in ingredients) ingredient.Amount = checked(ingredient.Amount * returnPercent) / 100;
        }
        return ingredients.Where(r => r.Amount > 0).ToList();
    }
    /// <summary>
    /// Merges duplicate prefabs and sorts by ordinal name, so the result does not depend on input
    /// order.
    /// </summary>
    internal static List<ForgeIngredient> Combine(IEnumerable<ForgeIngredient> source) =>
        source.GroupBy(m => m.Prefab).Select(g => new ForgeIngredient { Prefab = g.Key, Amount = g.Sum(m => m.Amount) })
            .OrderBy(m => m.Prefab, StringComparer.Ordinal).ToList();
    /// <summary>
    /// Hashes the JSON of the whole model, so a change in any serialized field yields a different
    /// identity.
    /// </summary>
    internal static string Identity(ForgeItem item) => Hash(JsonConvert.SerializeObject(item));
    /// <summary>
    /// Zero when there is no local player; otherwise the count comes from ForgeMaterials built with
    /// a null second argument.
    /// </summary>
    internal static int Available(string prefab) => Player.m_localPlayer == null ? 0 :
        new ForgeMaterials(Player.m_localPlayer, null).Available(prefab);
    /// <summary>
    /// Stacks equipped by flag or through EquipmentInterop, favorited, locked or carrying fate
    /// metadata are excluded, so forge costs never consume them.
    /// </summary>
    internal static IEnumerable<ItemDrop.ItemData> MaterialItems(Inventory inventory, string prefab)
    {
        var equipped = Player.m_localPlayer == null ? new HashSet<ItemDrop.ItemData>() :
            new HashSet<ItemDrop.ItemData>(Compatibility.EquipmentInterop.Equipped(Player.m_localPlayer));
        return inventory.GetAllItems().Where(i => Weldero.Items.Classification.PrefabName(i) == prefab && !i.m_equipped
            && !equipped.Contains(i)
            && !ForgeService.IsFavorite(i) && !i.m_customData.ContainsKey(LockKey) && !Weldero.Items.ItemFate.HasMetadata(i));
    }
    internal static List<ForgeMaterial> Display(IEnumerable<ForgeIngredient> ingredients, ForgeMaterials materials = null) =>
        ingredients.Select(m =>
        {
            // Falls back to the prefab name, with a null icon, when the prefab or its ItemDrop
            // cannot be found.
            var prefab = ObjectDB.instance.GetItemPrefab(m.Prefab);
            var item = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            // Sums stack sizes over the items MaterialItems allows; Available shows the
            // ForgeMaterials count when one is passed and this inventory count otherwise.
            var inventoryCount = Player.m_localPlayer == null ? 0 : MaterialItems(Player.m_localPlayer.GetInventory(), m.Prefab).Sum(i => i.m_stack);
            return new ForgeMaterial { Name = item == null ? m.Prefab : Name(item), Amount = m.Amount,
                Available = materials?.Available(m.Prefab) ?? inventoryCount, InventoryAvailable = inventoryCount, Icon = item?.GetIcon() };
        }).ToList();
    /// <summary>
    /// Returns normally only when every check passes; checks run in order and the first failure
    /// throws, so the order decides which reason the player sees.
    /// </summary>
    internal static void Eligible(ItemDrop.ItemData item, bool allowLocked = false)
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !NetworkAuthority.Ready || !string.IsNullOrEmpty(Plugin.ConfigurationProblem))
        {
            throw new InvalidOperationException(T("Wait for the player and server to be ready.", "Warte, bis Spieler und Server bereit sind."));
        }
        // The item must be in the inventory or held by ForgeItemEscrow, be a single unstacked
        // piece and classify as equipment.
        if (((!player.GetInventory().GetAllItems().Contains(item) && !ForgeItemEscrow.Owns(item)) || item.m_stack != 1 || Weldero.Items.Classification.Describe(item) == null))
        {
            throw new InvalidOperationException(T("Select individual equipment from your inventory or the reforge slot.", "Wähle ein einzelnes Ausrüstungsteil aus deinem Inventar oder dem Umschmiede-Slot."));
        }
        if (item.m_equipped || Compatibility.EquipmentInterop.ReferencedEquipment(player).Contains(item))
        {
            throw new InvalidOperationException(T("Unequip the item first.", "Lege das Item zuerst ab."));
        }
        if (ForgeService.IsFavorite(item))
        {
            throw new InvalidOperationException(T("This item is protected as a favorite.", "Dieses Item ist als Favorit geschützt."));
        }
        if (!allowLocked && item.m_customData.ContainsKey(LockKey))
        {
            throw new InvalidOperationException(T("Finish the pending forge operation first.", "Schließe zuerst den offenen Schmiedevorgang ab."));
        }
        // Any custom-data key beginning with weldero.test, compared case-insensitively, or fate
        // metadata that ItemFate cannot read, blocks the item.
        if (item.m_customData.Keys.Any(k => k.StartsWith("weldero.test", StringComparison.OrdinalIgnoreCase)) || (ItemFate.HasMetadata(item) && ItemFate.Read(item) == null))
        {
            throw new InvalidOperationException(T("Test, pending or unverified items cannot be forged.", "Testitems, ausstehende oder ungeprüfte Items können nicht geschmiedet werden."));
        }
        // Items with fate metadata must carry all three values and pass NetworkAuthority.Verify
        // against their prefab; items without metadata skip this check.
        if (ItemFate.HasMetadata(item) && (!item.m_customData.TryGetValue("weldero.fate", out var fate) ||
            !item.m_customData.TryGetValue("weldero.signature", out var signature) ||
            !item.m_customData.TryGetValue("weldero.issuer", out var issuer) ||
            !NetworkAuthority.Verify(fate, Classification.PrefabName(item), signature, issuer)))
        {
            throw new InvalidOperationException(T("Only this server's verified equipment can be reforged.", "Nur von diesem Server verifizierte Ausrüstung kann umgeschmiedet werden."));
        }
        // Uses the same recipe choice as Describe, then revalidates it through CraftingRecipe.
        var recipe = ForgeRecipeCost.CraftingRecipe(FindRecipe(item)
            ?? throw new InvalidOperationException(T("No supported crafting recipe.", "Kein unterstütztes Herstellungsrezept.")));
        if (!player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
        {
            throw new InvalidOperationException(T("Learn this equipment recipe first.", "Lerne zuerst das Herstellungsrezept für dieses Item."));
        }
        // The player must stand at a non-upgrader station matching the required one (any station
        // if the recipe names none), at the quality-1 required level or higher, and usable by the
        // player.
        var station = player.GetCurrentCraftingStation();
        var required = recipe.GetRequiredStation(1);
        if (station == null || station.m_upgrader || (required != null && station.m_name != required.m_name)
            || station.GetLevel(true) < recipe.GetRequiredStationLevel(1) || !station.CheckUsable(player, false))
        {
            throw new InvalidOperationException(T("Use the matching, usable crafting station at its required level.", "Benutze die passende, nutzbare Werkstation mit der nötigen Stufe."));
        }
    }
}
