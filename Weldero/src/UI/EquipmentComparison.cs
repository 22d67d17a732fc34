/*
 * Builds a read-only comparison model between an inspected equipment item and a baseline. The
 * baseline is either a caller-supplied reference or an item the player currently holds in the
 * matching role. Build first maps the candidate to a role string and picks the baseline: through
 * an external slot API found by reflection, through fixed native armor fields, or through hand
 * fields using swap-displacement rules. Every later step works on Preview copies of the items.
 * Perks are paired by id and definition version. Stat rows come from Stats, and NativeStats then
 * overrides or adds rows. Helpers append to one shared notes list, and player equipment fields are
 * read through a reflected FieldInfo table built once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Weldero.Core;
using Weldero.Effects;
using Weldero.Items;
using UnityEngine;

namespace Weldero.UI;

/// <summary>Non-mutating comparison between one equipment item and its compatible reference.</summary>
public static class EquipmentComparison
{
    /// <summary>
    /// Throws only when the candidate or its shared data is null. The status is chosen in order:
    /// Unsupported when there is no role, IncompatibleReference when the roles differ, and
    /// otherwise baseline selection. Everything after that branch runs for every status, so an
    /// Unsupported or incompatible model still gets candidate diagnostics, stat rows against a null
    /// baseline, and notes. Example: a helmet compared against a sword reference gets "helmet"
    /// against the sword's classification category, so it is IncompatibleReference and Baseline
    /// stays null.
    /// </summary>
    public static EquipmentComparisonModel Build(ItemDrop.ItemData candidate, Player player, ItemDrop.ItemData reference = null,
        bool german = false, bool includeNativeInfo = true)
    {
        if (candidate?.m_shared == null)
            throw new ArgumentException("An equipment item is required.", nameof(candidate));
        // IsAutomatic is true only when no reference was passed; sheathed detection below depends
        // on it.
        EquipmentComparisonModel model = new()
        {
            Candidate = candidate,
            IsAutomatic = reference == null,
        };
        // This list is handed to SelectBaseline, Stats and AddEquipmentNotes, which all append to
        // it. The append order here is the order the notes keep.
        List<string> notes = [];
        string role = Role(candidate);
        model.SlotLabel = SlotName(role, german);
        // An empty role means the item type is none of the fixed slots and Classification gave no
        // category.
        if (role.Length == 0)
        {
            model.Status = ComparisonStatus.Unsupported;
            model.Summary = german ? "Für diesen Gegenstand ist kein Ausrüstungsplatz bekannt." : "This item has no supported equipment slot.";
        }
        else if (reference != null && !Compatible(candidate, reference))
        {
            model.Status = ComparisonStatus.IncompatibleReference;
            model.Summary = german ? "Wähle eine Referenz für denselben Platz oder Ausrüstungszweck." : "Choose a reference for the same slot or equipment role.";
        }
        else
        {
            bool resolved = false;
            // A given reference is used as is and leaves resolved false. The automatic path may
            // return null (nothing comparable) or the candidate itself when it is already held.
            model.Baseline = reference ?? SelectBaseline(candidate, player, notes, german, out resolved);
            // This is true only for automatic selection that reached a definite answer; it gates
            // RemovedItems below.
            model.AutomaticSwapResolved = reference == null && resolved;
            // SameItem is decided by reference equality, so a saved reference that is the very
            // same object also counts.
            model.Status = model.Baseline == null ? ComparisonStatus.NoBaseline
                : candidate == model.Baseline ? ComparisonStatus.SameItem
                : ComparisonStatus.Compared;
            model.Summary = model.Status == ComparisonStatus.NoBaseline
                ? (german ? "Nichts Vergleichbares ausgerüstet. Angezeigt werden die Werte dieses Gegenstands."
                          : "Nothing comparable equipped. Showing this item's values.")
                : model.Status == ComparisonStatus.SameItem
                ? (reference != null ? (german ? "Dies ist der gespeicherte Referenzgegenstand selbst." : "This is the saved reference item itself.")
                                     : (german ? "Diesen Gegenstand hast du bereits ausgerüstet." : "This is already your equipped item."))
                : (reference != null ? (german ? "Gespeicherte Referenz → betrachteter Gegenstand" : "Saved reference → inspected item")
                                     : (german ? "Aktuelle Ausrüstung → betrachteter Gegenstand" : "Current equipment → inspected item"));
        }
        // The label depends only on whether a reference was passed, even when the status is
        // Unsupported.
        model.BaselineLabel = reference != null
            ? (german ? "Gespeicherte Referenz" : "Saved reference")
            : (german ? "Aktuell ausgerüstet" : "Currently equipped");
        // Unity object truthiness is used for player, so a destroyed player counts as absent. The
        // baseline is flagged as sheathed when it is the item in either hidden hand field.
        model.BaselineSheathed = model.IsAutomatic && player && model.Baseline != null
            && (model.Baseline == Field(player, "m_hiddenRightItem") || model.Baseline == Field(player, "m_hiddenLeftItem"));
        // Diagnostics, fate reads, stat reads and tooltips below all use these copies instead of
        // the live items.
        ItemDrop.ItemData candidatePreview = Preview(candidate);
        ItemDrop.ItemData baselinePreview = model.Baseline == null ? null : Preview(model.Baseline);
        model.CandidateDiagnostic = ItemFate.Diagnose(candidatePreview);
        // With no baseline the diagnostic is Unrated with empty text, so beforeActive ends up
        // false.
        model.BaselineDiagnostic = baselinePreview == null
            ? new FateDiagnostic(FateStatus.Unrated, "")
            : ItemFate.Diagnose(baselinePreview);
        model.CandidateFate = StoredFate(candidatePreview);
        model.BaselineFate = baselinePreview == null ? null : StoredFate(baselinePreview);
        bool afterActive = Active(model.CandidateDiagnostic);
        bool beforeActive = Active(model.BaselineDiagnostic);
        // The activity flags decide whether each side's perk is marked as actually running in the
        // perk rows.
        model.Perks = Perks(model.BaselineFate, model.CandidateFate, beforeActive, afterActive);
        model.Stats = Stats(baselinePreview, candidatePreview, player, notes, german);
        // NativeStats starts from the Stats rows and swaps selected ids for native getter values.
        // Both lists are kept on the model.
        model.NativeStats = NativeStats(baselinePreview, candidatePreview, model.Stats);
        // This only runs for an automatic, resolved swap to a different item. It lists the other
        // hand items that equipping the candidate would push out, excluding the baseline.
        if (model.AutomaticSwapResolved && model.Status != ComparisonStatus.SameItem && player)
            model.AdditionalRemovedItems = RemovedItems(candidate, model.Baseline, player, german);
        // Callers can skip this, because building tooltip text instantiates and destroys cloned
        // status effects.
        if (includeNativeInfo)
        {
            model.CandidateNativeInfo = NativeInfo(candidatePreview, german);
            model.BaselineNativeInfo = baselinePreview == null ? "" : NativeInfo(baselinePreview, german);
        }
        // The item has stored perk data that is not active, so its rolls are shown only for
        // information.
        if (ItemFate.HasMetadata(candidatePreview) && !afterActive)
            notes.Add(german ? "Betrachteter Gegenstand: Perks sind ausstehend oder inaktiv. Gespeicherte Werte sind keine aktiven Boni."
                              : "Inspected item: perks are pending or inactive. Stored rolls are shown for reference; they are not active bonuses.");
        if (baselinePreview != null && ItemFate.HasMetadata(baselinePreview) && !beforeActive)
            notes.Add(german ? "Referenzgegenstand: Perks sind ausstehend oder inaktiv."
                              : "Reference item: perks are pending or inactive.");
        // && binds tighter than ||. The test is therefore: a perk is present on an item that is
        // active overall, yet that perk does not run because EffectRuntime does not implement it.
        // The check is made separately for each side.
        if (model.Perks.Any(p => p.After != null && !p.AfterActive && afterActive || p.Before != null && !p.BeforeActive && beforeActive))
            notes.Add(german ? "Ein unbekannter Perk oder eine nicht unterstützte Version bleibt gespeichert, wirkt aber nicht."
                              : "An unknown or unsupported perk version is preserved but does not take effect.");
        // The manual flag is true exactly when a saved reference was passed.
        AddEquipmentNotes(candidate, player, reference != null, notes, german);
        notes.Add(german
            ? "Gegenstandswerte enthalten seine aktiven direkten Werte-Perks. Schaden gilt vor Fertigkeitswürfen, Munition, Resistenzen und bedingten Effekten. Andere Ausrüstung, Setboni und gemeinsame Grenzen können das Ergebnis im Spiel verändern."
            : "Item values include its active direct stat perks. Damage is before skill rolls, ammunition, resistances and conditional effects. Other equipment, set bonuses and shared limits can change the result in play.");
        notes.Add(german
            ? "Perks werden anhand ihrer gespeicherten Werte verglichen, nicht über eine Gesamtstärke. Höherer PQS ist keine Auslösechance und macht nicht jeden Gegenstand für jede Spielweise besser."
            : "Perks compare their saved values, not an overall power score. Higher PQS is not a trigger chance and does not make every item better for every build.");
        // Identical strings are collapsed, since several helpers can append the same note.
        model.Notes = notes.Distinct().ToArray();
        return model;
    }

    /// <summary>
    /// Object.MemberwiseClone is protected, so it is invoked by reflection with no arguments. The
    /// item and its shared data are shallow copies. Only m_customData gets a new dictionary, so
    /// metadata writes on the copy stay off the original. Other references, such as status effects
    /// and attack objects, are still shared, which is why NativeInfo clones its status effects.
    /// </summary>
    private static ItemDrop.ItemData Preview(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData copy = (ItemDrop.ItemData)Memberwise.Invoke(item, null);
        copy.m_customData = new(item.m_customData);
        copy.m_shared = (ItemDrop.ItemData.SharedData)Memberwise.Invoke(item.m_shared, null);
        return copy;
    }

    /// <summary>
    /// Produces the localized native tooltip for an item, then appends the tooltip of any attached
    /// item by recursing with depth + 1. Status effects on the preview are replaced by instantiated
    /// clones, so tooltip code works on throwaway objects. Both the clones and the InventoryScope
    /// change are undone in finally, so they are reverted on success, early return and exception
    /// alike.
    /// </summary>
    private static string NativeInfo(ItemDrop.ItemData item, bool german, int depth = 0)
    {
        List<StatusEffect> temporary = [];
        // A Unity-null effect is returned unchanged. Any other effect is instantiated, hidden from
        // scene and save, and recorded so the finally block can destroy it.
        StatusEffect Clone(StatusEffect effect)
        {
            if (!effect) return effect;
            StatusEffect clone = UnityEngine.Object.Instantiate(effect);
            clone.hideFlags = HideFlags.HideAndDontSave;
            temporary.Add(clone);
            return clone;
        }
        // The previous value is saved before the try, so finally restores it exactly instead of
        // decrementing, even if the increment was never reached.
        int scope = TooltipPatch.InventoryScope;
        try
        {
            // The depth limit of 8 bounds recursion through chains of appended tooltip items,
            // including a chain that loops back on itself.
            if (!Player.m_localPlayer || depth >= 8)
                return german ? "Normale Gegenstandsinformation derzeit nicht verfügbar." : "Native item information is currently unavailable.";
            ItemDrop.ItemData preview = Preview(item);
            preview.m_shared.m_attackStatusEffect = Clone(preview.m_shared.m_attackStatusEffect);
            preview.m_shared.m_consumeStatusEffect = Clone(preview.m_shared.m_consumeStatusEffect);
            preview.m_shared.m_equipStatusEffect = Clone(preview.m_shared.m_equipStatusEffect);
            preview.m_shared.m_setStatusEffect = Clone(preview.m_shared.m_setStatusEffect);
            preview.m_shared.m_fullAdrenalineSE = Clone(preview.m_shared.m_fullAdrenalineSE);
            // The attachment is detached so GetTooltip leaves it out. It is rendered separately
            // below, after a blank line.
            ItemDrop attachment = preview.m_shared.m_appendToolTip;
            preview.m_shared.m_appendToolTip = null;
            TooltipPatch.InventoryScope++;
            string info = preview.GetTooltip(-1);
            if (Localization.instance != null) info = Localization.instance.Localize(info);
            if (attachment && attachment.m_itemData?.m_shared != null)
                info += "\n\n" + NativeInfo(attachment.m_itemData, german, depth + 1);
            return info;
        }
        catch (Exception) { return german ? "Normale Gegenstandsinformation derzeit nicht verfügbar." : "Native item information is currently unavailable."; }
        finally
        {
            TooltipPatch.InventoryScope = scope;
            foreach (StatusEffect effect in temporary)
                if (effect) UnityEngine.Object.Destroy(effect);
        }
    }

    /// <summary>
    /// Default counts as active, so items rated Default compare their perks as running.
    /// </summary>
    private static bool Active(FateDiagnostic diagnostic) => diagnostic.Status is FateStatus.Active or FateStatus.Default;

    /// <summary>
    /// Returns null when the item has no "weldero.fate" entry or the stored text does not
    /// deserialize as valid.
    /// </summary>
    private static Fateprint StoredFate(ItemDrop.ItemData item)
    {
        if (!item.m_customData.TryGetValue("weldero.fate", out string raw)) return null;
        FateprintReadResult result = FateprintSerializer.Deserialize(raw);
        return result.IsValid ? result.Value : null;
    }

    /// <summary>
    /// Armor, utility, trinket, shield and torch types map to fixed strings; Shoulder becomes
    /// "cape". Weapons and tools take their Classification category, and a missing classification
    /// or item gives "".
    /// </summary>
    private static string Role(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return "";
        return item.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Helmet => "helmet",
            ItemDrop.ItemData.ItemType.Chest => "chest",
            ItemDrop.ItemData.ItemType.Legs => "legs",
            ItemDrop.ItemData.ItemType.Shoulder => "cape",
            ItemDrop.ItemData.ItemType.Utility => "utility",
            ItemDrop.ItemData.ItemType.Trinket => "trinket",
            ItemDrop.ItemData.ItemType.Shield => "shield",
            ItemDrop.ItemData.ItemType.Torch => "torch",
            _ => Classification.Describe(item)?.Category ?? "",
        };
    }

    /// <summary>
    /// Only the four body armor types report the armor row, so shields and weapons show no armor
    /// value.
    /// </summary>
    static bool IsArmor(ItemDrop.ItemData i) => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet
        || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
        || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
        || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;

    /// <summary>
    /// True when the classification lists a "block" capability. A missing classification counts as
    /// false.
    /// </summary>
    static bool Defence(ItemDrop.ItemData i)
        => Classification.Describe(i)?.Capabilities.Contains("block") ?? false;

    /// <summary>
    /// Both unknown roles and the empty role fall back to the generic "Item" label.
    /// </summary>
    private static string SlotName(string role, bool german) => role switch
    {
        "helmet" => german ? "Kopf" : "Head",
        "chest" => german ? "Brust" : "Chest",
        "legs" => german ? "Beine" : "Legs",
        "cape" => german ? "Umhang" : "Cape",
        "utility" => german ? "Zubehör" : "Utility",
        "trinket" => german ? "Schmuck" : "Trinket",
        "shield" => german ? "Schild" : "Shield",
        "torch" => german ? "Fackel" : "Torch",
        "melee" => german ? "Nahkampfwaffe" : "Melee weapon",
        "axe" => german ? "Axt" : "Axe",
        "pickaxe" => german ? "Spitzhacke" : "Pickaxe",
        "bow" => german ? "Bogen" : "Bow",
        "crossbow" => german ? "Armbrust" : "Crossbow",
        "offensive_staff" => german ? "Angriffsstab" : "Offensive staff",
        "support_staff" => german ? "Unterstützungsstab" : "Support staff",
        "hammer" => german ? "Bauhammer" : "Building hammer",
        "hoe" => german ? "Hacke" : "Hoe",
        "cultivator" => german ? "Kultivator" : "Cultivator",
        "fishing" => german ? "Angel" : "Fishing rod",
        _ => german ? "Gegenstand" : "Item",
    };

    /// <summary>True when two inspected items can occupy the same equipment role.</summary>
    public static bool Compatible(ItemDrop.ItemData first, ItemDrop.ItemData second)
    {
        string role = Role(first);
        return role.Length > 0 && role == Role(second);
    }

    /// <summary>
    /// The first four entries are the hand fields; the code selects them with Take(4), so this
    /// order matters. The order also sets hand lookup priority: right, left, hidden right, hidden
    /// left.
    /// </summary>
    private static readonly string[] FieldNames =
    {
        "m_rightItem", "m_leftItem", "m_hiddenRightItem", "m_hiddenLeftItem",
        "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem",
    };
    /// <summary>
    /// Lookups are resolved once per name on Humanoid. A field that cannot be found is stored as
    /// null and handled in Field.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> Fields = FieldNames.ToDictionary(n => n, n => HarmonyLib.AccessTools.Field(typeof(Humanoid), n));
    private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Returns null for an unknown name, a missing field, or a value that is not an item.
    /// </summary>
    static ItemDrop.ItemData Field(Player player, string name) => Fields.TryGetValue(name, out FieldInfo field) ? field?.GetValue(player) as ItemDrop.ItemData : null;

    /// <summary>Normal item-to-item replacement: two-handed swaps sheath both hands, one-hand weapons keep a shield.</summary>
    static IReadOnlyList<ItemDrop.ItemData> DisplacedHandItems(ItemDrop.ItemData candidate, Player player, out bool resolved)
    {
        resolved = true;
        ItemDrop.ItemData right = Field(player, "m_rightItem");
        ItemDrop.ItemData left = Field(player, "m_leftItem");
        if (candidate == right || candidate == left) return Array.Empty<ItemDrop.ItemData>();
        List<ItemDrop.ItemData> removed = [];
        // Skips nulls and the candidate itself, and keeps each item once.
        void Add(ItemDrop.ItemData item)
        {
            if (item != null && item != candidate && !removed.Contains(item)) removed.Add(item);
        }
        switch (candidate.m_shared.m_itemType)
        {
            // Two-handed weapons, bows and tools take both hands.
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Tool:
                Add(right); Add(left); break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                // The right item is displaced unless it is a torch and the left hand is empty.
                // Example: torch in the right hand and nothing in the left keeps the torch, while
                // a sword in the right hand is displaced. A null right item reaches Add and is
                // ignored. The left item is displaced unless it is a shield or a torch.
                if (right?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch || left is not null)
                    Add(right);
                if (left != null && left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
                    Add(left);
                break;
            // A shield always replaces the left item. It keeps a one-handed weapon or torch in the
            // right hand and displaces anything else there.
            case ItemDrop.ItemData.ItemType.Shield:
                Add(left);
                if (right != null && right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon && right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
                    Add(right);
                break;
            case ItemDrop.ItemData.ItemType.Torch:
                // If a one-handed weapon is in the right hand and the left hand is empty, the
                // torch displaces nothing active. Otherwise the right item goes, and the left item
                // goes unless it is a shield.
                if (right?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon || left is not null)
                {
                    Add(right);
                    if (left?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
                        Add(left);
                }
                break;
            default:
                resolved = false; return Array.Empty<ItemDrop.ItemData>();
        }
        Add(Field(player, "m_hiddenRightItem"));
        Add(Field(player, "m_hiddenLeftItem"));
        return removed;
    }

    /// <summary>
    /// Extended roles first try the external slot API. If that does not apply, the fixed native
    /// field is read, and if that field is empty the equipped items are scanned for a single
    /// compatible match. Hand roles return the candidate when it is held in any hand field.
    /// Otherwise they return the first hand field, in FieldNames order, whose item would be
    /// displaced and is compatible.
    /// </summary>
    private static ItemDrop.ItemData SelectBaseline(ItemDrop.ItemData candidate, Player player, List<string> notes, bool german, out bool resolved)
    {
        resolved = false;
        if (!player) return null;
        string role = Role(candidate);
        bool extended = role is "helmet" or "chest" or "legs" or "cape" or "utility" or "trinket";
        if (extended && TryExtendedSlot(candidate, player, out ItemDrop.ItemData extendedItem, out bool ambiguous))
        {
            // An ambiguous slot leaves resolved false, which later suppresses RemovedItems; a note
            // asks for a manual reference.
            resolved = !ambiguous;
            if (ambiguous) notes.Add(german ? "Der Zusatzplatz ist nicht eindeutig bestimmbar. Wähle eine Referenz, um zu vergleichen."
                                            : "The extra equipment slot cannot be resolved. Choose a reference to compare.");
            return extendedItem;
        }
        if (extended)
        {
            // The name is derived from the role, for example "helmet" gives "m_helmetItem" and
            // "trinket" gives "m_trinketItem". The legs and cape field names do not follow that
            // pattern, so they are mapped explicitly.
            string field = role == "legs" ? "m_legItem" : role == "cape" ? "m_shoulderItem" : $"m_{role}Item";
            ItemDrop.ItemData slotted = Field(player, field);
            if (slotted != null)
            {
                // An occupied slot holding an incompatible item gives no baseline and an
                // unresolved result, rather than a misleading comparison.
                resolved = Compatible(candidate, slotted);
                return resolved ? slotted : null;
            }
            // Native bodywork and cape slots are fixed. Do not turn a different
            // equipped helmet or symbol into a misleading upgrade comparison.
            Inventory inventory = player.GetInventory();
            if (inventory == null) return null;
            ItemDrop.ItemData[] matches = inventory.GetEquippedItems().Where(i => Compatible(candidate, i)).Distinct().ToArray();
            // No match still counts as resolved, because the slot is simply empty. Two or more
            // matches are unresolved and add a note.
            resolved = matches.Length <= 1;
            if (matches.Length == 1) return matches[0];
            if (matches.Length > 1) notes.Add(german ? "Mehrere ausgerüstete Gegenstände passen. Wähle eine Referenz."
                                                    : "Multiple equipped items match. Choose a reference.");
            return null;
        }
        ItemDrop.ItemData[] hands = FieldNames.Take(4).Select(n => Field(player, n)).OfType<ItemDrop.ItemData>().ToArray();
        // An already-held candidate becomes its own baseline, which Build reports as SameItem.
        if (hands.Any(n => n == candidate)) { resolved = true; return candidate; }
        // For unhandled item types resolved is false and the list is empty, so the loop below
        // finds nothing and returns null.
        IReadOnlyList<ItemDrop.ItemData> displaced = DisplacedHandItems(candidate, player, out resolved);
        foreach (string name in FieldNames.Take(4))
        {
            ItemDrop.ItemData match = Field(player, name);
            if (match != null && displaced.Contains(match) && Compatible(candidate, match))
            {
                // A match taken from a hidden hand field gets a note that the weapon is sheathed.
                if (name.StartsWith("m_hidden", StringComparison.Ordinal))
                    notes.Add(german ? "Die Vergleichswaffe steckt am Rücken." : "The reference weapon is sheathed on your back.");
                return match;
            }
        }
        return null;
    }

    /// <summary>Boundary to full-slot-system only. The comparison remains native without it.</summary>
    private static bool TryExtendedSlot(ItemDrop.ItemData candidate, Player player, out ItemDrop.ItemData item, out bool ambiguous)
    {
        item = null;
        ambiguous = false;
        bool supported = false;
        try
        {
            // Searches every loaded assembly for the type by name without throwing when it is
            // absent.
            Type api = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("AzuEPI.API", false)).FirstOrDefault(t => t != null);
            if (api == null) return false;
            supported = true;
            object resolver = api?.GetMethod("GetEquipmentSlots", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
            // A null resolver is treated as ambiguous rather than as absent, so native fallback is
            // not used.
            if (resolver == null) { ambiguous = true; return true; }
            var getters = resolver.GetType().GetProperty("GetItemFuncs")?.GetValue(resolver) as Func<Player, ItemDrop.ItemData>[];
            var validators = resolver.GetType().GetProperty("IsValidFuncs")?.GetValue(resolver) as Func<ItemDrop.ItemData, bool>[];
            const int cap = 128;
            // A malformed third-party resolver must not freeze the item browser.
            if (getters == null || validators == null || getters.Length != validators.Length || getters.Length > cap) { ambiguous = true; return true; }
            List<ItemDrop.ItemData> matches = [];
            // Bounding by both lengths and the cap keeps the index valid for both arrays.
            for (int i = 0; i < Math.Min(cap, Math.Min(getters.Length, validators.Length)); i++)
                if (getters[i] != null && validators[i] != null && validators[i](candidate))
                {
                    ItemDrop.ItemData equipped = getters[i](player); // null is a valid opening
                    // If the candidate is already in an accepting slot, it is returned at once as
                    // a definite, unambiguous answer.
                    if (equipped == candidate) { item = equipped; return true; }
                    matches.Add(equipped);
                }
            if (matches.Count == 0) return false;
            // A single accepting slot that is empty or holds a compatible item is definite.
            // Example: one empty slot gives item null with ambiguous false, so Build reports
            // NoBaseline while resolved is true.
            if (matches.Count == 1 && (matches[0] == null || Compatible(candidate, matches[0]))) { item = matches[0]; return true; }
            ambiguous = true;
            return true;
        }
        catch (Exception) { ambiguous = supported; return supported; }
    }

    /// <summary>
    /// Each after perk takes the first unused before perk with the same Id and DefinitionVersion,
    /// so duplicates pair in order. Before perks left unmatched are appended at the end. Example:
    /// before [A1, B1] and after [A1, C1] give rows A (paired), C (gained), B (lost). The same id
    /// with a different version appears as one gained row and one lost row.
    /// </summary>
    private static IReadOnlyList<ComparisonPerk> Perks(Fateprint before, Fateprint after, bool beforeActive, bool afterActive)
    {
        var remaining = new List<RolledPerk>(before?.Perks ?? new List<RolledPerk>());
        List<ComparisonPerk> result = [];
        foreach (RolledPerk next in after?.Perks ?? Enumerable.Empty<RolledPerk>())
        {
            int index = remaining.FindIndex(p => p.Id == next.Id && p.DefinitionVersion == next.DefinitionVersion);
            RolledPerk previous = index < 0 ? null : remaining[index];
            if (index >= 0) remaining.RemoveAt(index);
            result.Add(Perk(previous, next, beforeActive, afterActive));
        }
        foreach (RolledPerk previous in remaining) result.Add(Perk(previous, null, beforeActive, afterActive));
        return result;
    }

    /// <summary>
    /// A perk counts as running only when it is present, its item is active, and EffectRuntime
    /// implements it. Unchanged requires the same number of values, every before key present in
    /// after with an exactly equal double, and the same running state. Example: chance 0.1 on both
    /// sides, but with the after item inactive, is Changed.
    /// </summary>
    private static ComparisonPerk Perk(RolledPerk before, RolledPerk after, bool beforeActive, bool afterActive)
    {
        // Id, version and name come from the after perk when there is one, otherwise from the
        // before perk.
        RolledPerk reference = after ?? before;
        bool oldRuns = before != null && beforeActive && EffectRuntime.IsImplemented(before);
        bool newRuns = after != null && afterActive && EffectRuntime.IsImplemented(after);
        bool same = before != null && after != null
            && before.Values.Count == after.Values.Count
            && before.Values.All(p => after.Values.TryGetValue(p.Key, out double v) && v.Equals(p.Value))
            && oldRuns == newRuns;
        // Perk names are a definition field. When an older definition is orphaned
        // the item keeps its values, but comparison still uses the stable identity.
        var definition = FateUi.Definition(reference.Id);
        return new()
        {
            Id = reference.Id,
            DefinitionVersion = reference.DefinitionVersion,
            Name = definition?.Name ?? reference.Id,
            Before = before,
            After = after,
            BeforeActive = oldRuns,
            AfterActive = newRuns,
            Change = before == null ? PerkChange.Gained : after == null ? PerkChange.Lost : same ? PerkChange.Unchanged : PerkChange.Changed,
        };
    }

    /// <summary>Readable label for a perk parameter.</summary>
    public static string ParameterLabel(string id, bool german = false) => id switch
    {
        "amount" => german ? "Effektstärke" : "Effect strength",
        "chance" => german ? "Auslösechance" : "Trigger chance",
        "cooldown" => german ? "Wartezeit bis zur nächsten Auslösung" : "Time until it can trigger again",
        "duration" => german ? "Wirkungsdauer" : "Effect duration",
        "radius" => german ? "Wirkungsradius" : "Effect radius",
        "range" => german ? "Reichweite" : "Reach",
        "reduction" => german ? "Reduktion" : "Reduction",
        "boss" => german ? "Effektstärke gegen Bosse" : "Effect strength against bosses",
        "stacks" => german ? "Maximale Stapel" : "Maximum stacks",
        "hits" => german ? "Benötigte Treffer" : "Hits required",
        _ => id.Replace('_', ' '),
    };

    /// <summary>Positive values are better unless the parameter is an intentional debuff.</summary>
    public static int ParameterDirection(PerkDefinition definition, PerkParameter parameter, double before, double after)
    {
        double delta = after - before;
        if (double.IsNaN(delta) || double.IsInfinity(delta) || Math.Abs(delta) < 0.0000001) return 0;
        int raw = Math.Sign(delta) * (parameter.HigherIsBetter ? 1 : -1);
        return raw * (definition.Class == PerkClass.Negative ? -1 : 1);
    }

    /// <summary>
    /// Adds no note at all without a player, not even the manual-reference note.
    /// </summary>
    private static void AddEquipmentNotes(ItemDrop.ItemData candidate, Player player, bool manual, List<string> notes, bool german)
    {
        if (!player) return;
        bool twoHanded = candidate.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        // Collects the distinct items in the four hand fields, visible and sheathed.
        ItemDrop.ItemData[] equipped = FieldNames.Take(4).Select(n => Field(player, n)).OfType<ItemDrop.ItemData>().Distinct().ToArray();
        if (twoHanded && equipped.Any(i => i != candidate && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield))
            notes.Add(german ? "Belegt beide Hände: Dein Schild wird beim Anlegen abgelegt. Seine Werte und Perks sind in diesen Einzelgegenstand-Differenzen nicht abgezogen."
                              : "Uses both hands: equipping it removes your shield. These item-to-item differences do not subtract the shield's stats or perks.");
        if (candidate.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
            && equipped.Any(i => i.IsTwoHanded() || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow))
            notes.Add(german ? "Beim Anlegen des Schilds wird die Zweihandwaffe abgelegt; deren verlorene Werte und Perks sind hier nicht verrechnet."
                              : "Equipping this shield removes the two-handed weapon; its lost stats and perks are not included here.");
        if (manual) notes.Add(german ? "Die gespeicherte Referenz ist ein Gegenstandsvergleich und muss nicht ausgerüstet sein."
                                      : "A saved reference compares two items and need not be equipped.");
    }

    /// <summary>
    /// Each displaced hand item other than the baseline gets its own preview, diagnostic, stored
    /// fate and stat rows against a null baseline. A throwaway notes list keeps their read failures
    /// out of the main notes. IsEquipped is true only for an item flagged equipped in an active
    /// hand field, so sheathed items report false.
    /// </summary>
    private static IReadOnlyList<RemovedComparisonItem> RemovedItems(ItemDrop.ItemData candidate, ItemDrop.ItemData baseline, Player player, bool german)
    {
        ItemDrop.ItemData rightItem = Field(player, "m_rightItem");
        ItemDrop.ItemData leftItem = Field(player, "m_leftItem");
        return DisplacedHandItems(candidate, player, out _)
            .Where(item => item != baseline)
            .Select(item =>
            {
                ItemDrop.ItemData preview = Preview(item);
                return new RemovedComparisonItem
                {
                    Item = item,
                    Diagnostic = ItemFate.Diagnose(preview),
                    Fate = StoredFate(preview),
                    IsEquipped = item.m_equipped && (item == rightItem || item == leftItem),
                    Stats = Stats(null, preview, player, [], german),
                };
            }).ToArray();
    }

    /// <summary>
    /// Each row reads the after item and, when present, the before item through its delegate. A row
    /// is dropped when both values are below 0.0005, unless it is marked always, which only weight
    /// is. A non-finite or throwing read adds a "Value unavailable" note instead of a row.
    /// </summary>
    private static IReadOnlyList<ComparisonStat> Stats(ItemDrop.ItemData before, ItemDrop.ItemData after, Player player, List<string> notes, bool german)
    {
        List<ComparisonStat> rows = [];
        // Caches GetDamage per item, so the many damage rows compute it once per item.
        Dictionary<ItemDrop.ItemData, HitData.DamageTypes> damage = [];
        string weaponNote = Tr("Before skills, ammunition, resistances and conditional effects.", "Vor Fertigkeiten, Munition, Resistenzen und bedingten Effekten.");
        // Total damage excludes chop and pickaxe. Example: slash 20, chop 10 and pickaxe 0 give a
        // total of 30, minus 10, which is 20.
        Add("damage", Tr("Weapon damage", "Waffenschaden"), i => DamageTypes(i).GetTotalDamage() - DamageTypes(i).m_chop - DamageTypes(i).m_pickaxe, note: weaponNote);
        Add("blunt", Tr("Blunt damage", "Stumpfschaden"), i => DamageTypes(i).m_blunt, note: weaponNote);
        Add("slash", Tr("Slash damage", "Hiebschaden"), i => DamageTypes(i).m_slash, note: weaponNote);
        Add("pierce", Tr("Pierce damage", "Stichschaden"), i => DamageTypes(i).m_pierce, note: weaponNote);
        Add("fire", Tr("Fire damage", "Feuerschaden"), i => DamageTypes(i).m_fire, note: weaponNote);
        Add("frost", Tr("Frost damage", "Frostschaden"), i => DamageTypes(i).m_frost, note: weaponNote);
        Add("lightning", Tr("Lightning damage", "Blitzschaden"), i => DamageTypes(i).m_lightning, note: weaponNote);
        Add("poison", Tr("Poison damage", "Giftschaden"), i => DamageTypes(i).m_poison, note: weaponNote);
        Add("spirit", Tr("Spirit damage", "Geistschaden"), i => DamageTypes(i).m_spirit, note: weaponNote);
        Add("chop", Tr("Woodcutting damage", "Holzfällschaden"), i => DamageTypes(i).m_chop);
        Add("pickaxe", Tr("Mining damage", "Bergbauschaden"), i => DamageTypes(i).m_pickaxe);
        Add("armor", Tr("Item armor", "Rüstung des Gegenstands"), i => IsArmor(i) ? i.GetArmor(i.m_quality, i.m_worldLevel) : 0f);
        // Block power is read with a skill factor of 0, giving the base value.
        Add("block", Tr("Block armor (base)", "Blockrüstung (Basis)"), i => Defence(i) ? i.GetBlockPower(i.m_quality, 0f) : 0f, note: Tr("Includes this item's perks; before the Blocking skill and parry multiplier.", "Mit Perks dieses Gegenstands; vor Blockfertigkeit und Pariermultiplikator."));
        Add("parry", Tr("Parry multiplier (base)", "Pariermultiplikator (Basis)"), i => Defence(i) ? i.m_shared.m_timedBlockBonus : 0f, unit: "×", note: Tr("Native item multiplier; equipped parry bonuses are listed as perks, not included here.", "Normaler Gegenstandsmultiplikator; ausgerüstete Parierboni stehen bei den Perks und sind hier nicht enthalten."));
        Add("durability", Tr("Maximum durability", "Maximale Haltbarkeit"), i => i.m_shared.m_useDurability ? i.GetMaxDurability(i.m_quality) : 0f);
        Add("weight", Tr("Weight per item", "Gewicht pro Gegenstand"), i => i.GetNonStackedWeight(), higher: false, always: true);
        // The fraction is scaled to percent, for example -0.05 becomes -5.
        Add("movement", Tr("Native movement modifier", "Grundwert Bewegung"), i => i.m_shared.m_movementModifier * 100f, unit: "%",
            note: Tr("The item's native movement penalty or bonus; conditional movement perks are listed separately.", "Eigener Bewegungsmalus oder -bonus; bedingte Bewegungs-Perks stehen separat."));
        Add("attack_stamina_base", Tr("Attack stamina (base)", "Angriffsausdauer (Basis)"), i => i.IsWeapon() && Role(i) != "fishing" && i.m_shared.m_attack is { } a ? a.m_attackStamina : 0f, higher: false, note: Tr("Base cost only. Skills, status effects, other equipment and cost-reduction perks change the actual cost.", "Nur Grundkosten. Fertigkeiten, Statuseffekte, andere Ausrüstung und Kosten-Perks verändern den tatsächlichen Verbrauch."));
        string attackNote = Tr("Primary attack base cost; skills, status effects and cost-reduction perks change actual use.", "Grundkosten des Hauptangriffs; Fertigkeiten, Statuseffekte und Kosten-Perks verändern den tatsächlichen Verbrauch.");
        Add("attack_eitr_base", Tr("Attack Eitr (base)", "Angriffs-Eitr (Basis)"), i => i.IsWeapon() && Role(i) != "fishing" && i.m_shared.m_attack is { } a ? a.m_attackEitr : 0f, higher: false, note: attackNote);
        Add("attack_health_base", Tr("Attack health (base)", "Angriffs-Lebenspunkte (Basis)"), i => i.IsWeapon() && Role(i) != "fishing" && i.m_shared.m_attack is { } a ? a.m_attackHealth : 0f, higher: false, note: attackNote);
        Add("attack_health_percent_base", Tr("Attack current-health cost (base)", "Angriffskosten der aktuellen Lebenspunkte (Basis)"), i => i.IsWeapon() && Role(i) != "fishing" && i.m_shared.m_attack is { } a ? a.m_attackHealthPercentage : 0f, higher: false, unit: "%", note: attackNote);
        // The aiming and reload rows are added only when the given player is the local player;
        // otherwise they are absent.
        if (player && Player.m_localPlayer == player)
        {
            Add("draw_stamina", Tr("Aiming stamina", "Zielausdauer"), i => i.IsWeapon() && i.m_shared.m_attack != null ? i.GetDrawStaminaDrain() : 0f, higher: false, unit: Tr("/s", "/s"));
            Add("draw_eitr", Tr("Aiming Eitr", "Ziel-Eitr"), i => i.IsWeapon() && i.m_shared.m_attack != null ? i.GetDrawEitrDrain() : 0f, higher: false, unit: Tr("/s", "/s"));
            Add("reload", Tr("Reload time", "Nachladezeit"), i => i.IsWeapon() && i.m_shared.m_attack?.m_requiresReload == true ? i.GetWeaponLoadingTime() : 0f, higher: false, unit: "s");
        }
        return rows;

        string Tr(string en, string de) => german ? de : en;
        HitData.DamageTypes DamageTypes(ItemDrop.ItemData item)
        {
            // Non-weapons and the fishing role read as zero damage, so all their damage rows are
            // dropped.
            if (!item.IsWeapon() || Role(item) == "fishing") return new();
            if (!damage.TryGetValue(item, out HitData.DamageTypes value)) damage[item] = value = item.GetDamage(item.m_quality, item.m_worldLevel);
            return value;
        }
        void Add(string id, string label, Func<ItemDrop.ItemData, double> read, bool higher = true, string unit = "", string note = "", bool always = false)
        {
            try
            {
                double value = read(after);
                double? previous = before == null ? null : read(before);
                // Throwing here sends non-finite values down the same catch path, which adds the
                // unavailable note.
                if (double.IsNaN(value) || double.IsInfinity(value) || previous.HasValue && (double.IsNaN(previous.Value) || double.IsInfinity(previous.Value))) throw new InvalidOperationException();
                // Example: after 0.0003 with no before value is skipped, while after 0 with before
                // 5 is kept so the loss is shown.
                if (!always && Math.Abs(value) < 0.0005 && (previous == null || Math.Abs(previous.Value) < 0.0005)) return;
                rows.Add(new() { Id = id, Label = label, Before = previous, After = value, HigherIsBetter = higher, Unit = unit, Note = note });
            }
            catch (Exception) { notes.Add(Tr("Value unavailable: ", "Wert nicht verfügbar: ") + label); }
        }
    }


    /// <summary>
    /// Replace first removes any existing row with the id, then adds a row with native getter
    /// values and no label or note. Ids not present in Stats are simply added, and zero values are
    /// kept. A non-finite or throwing read leaves the id with no row in this list.
    /// </summary>
    private static IReadOnlyList<ComparisonStat> NativeStats(
        ItemDrop.ItemData before,
        ItemDrop.ItemData after,
        IReadOnlyList<ComparisonStat> stats)
    {
        List<ComparisonStat> result = [.. stats];
        void Replace(string id, Func<ItemDrop.ItemData, double> read, bool higher = true, string unit = "")
        {
            result.RemoveAll(s => s.Id == id);
            try
            {
                double value = read(after);
                double? original = before == null ? null : read(before);
                if (double.IsNaN(value) || double.IsInfinity(value) || original.HasValue &&
                    (double.IsNaN(original.Value) || double.IsInfinity(original.Value)))
                {
                    return;
                }
                result.Add(new()
                {
                    Id = id,
                    After = value,
                    Before = original,
                    HigherIsBetter = higher,
                    Unit = unit
                });
            }
            catch (Exception) { }
        }
        // Reads only the m_damage component of GetDamage, unlike the total that Stats computes
        // under the same id.
        Replace("damage", i => i.IsWeapon() ? i.GetDamage(i.m_quality, i.m_worldLevel).m_damage : 0f);
        Replace("quality", i => i.m_quality);
        Replace("block", i => i.GetBaseBlockPower(i.m_quality));
        // The effective block row is included only while a local player exists.
        if (Player.m_localPlayer)
            Replace("block_effective", i => i.GetBlockPowerTooltip(i.m_quality));
        Replace("block_force", i => i.GetDeflectionForce(i.m_quality));
        Replace("knockback", i => i.m_shared.m_attackForce);
        Replace("backstab", i => i.m_shared.m_backstabBonus, true, "×");
        Replace("parry_adrenaline", i => i.m_shared.m_perfectBlockAdrenaline);
        Replace("draw_stamina", i => i.m_shared.m_attack?.m_drawStaminaDrain ?? 0f, false, "/s");
        Replace("health_hit_return", i => i.m_shared.m_attack?.m_attackHealthReturnHit ?? 0f);
        Replace("eitr_hit_return", i => i.m_shared.m_attack?.m_attackEitrAdd ?? 0f);
        // The multipliers are scaled by 100 to display as percent.
        Replace("missing_total_health_damage", i => (i.m_shared.m_attack?.m_damageMultiplierByTotalHealthMissing ?? 0f) * 100f, true, "%");
        Replace("missing_health_damage", i => (i.m_shared.m_attack?.m_damageMultiplierPerMissingHP ?? 0f) * 100f, true, "%");
        Replace("eitr_regeneration", i => i.m_shared.m_eitrRegenModifier * 100f, true, "%");
        Replace("home_stamina", i => i.m_shared.m_homeItemsStaminaModifier * 100f, false, "%");
        Replace("heat_resistance", i => i.m_shared.m_heatResistanceModifier * 100f, true, "%");
        Replace("jump_stamina", i => i.m_shared.m_jumpStaminaModifier * 100f, false, "%");
        Replace("attack_stamina_modifier", i => i.m_shared.m_attackStaminaModifier * 100f, false, "%");
        Replace("block_stamina", i => i.m_shared.m_blockStaminaModifier * 100f, false, "%");
        Replace("dodge_stamina", i => i.m_shared.m_dodgeStaminaModifier * 100f, false, "%");
        Replace("swim_stamina", i => i.m_shared.m_swimStaminaModifier * 100f, false, "%");
        Replace("sneak_stamina", i => i.m_shared.m_sneakStaminaModifier * 100f, false, "%");
        Replace("run_stamina", i => i.m_shared.m_runStaminaModifier * 100f, false, "%");
        Replace("max_adrenaline", i => i.m_shared.m_maxAdrenaline);
        return result;
    }
}
