/*
 * Builds the rich text for items that carry a Fateprint (rarity and rolled perks) and hooks item
 * tooltips, ground hover names and text, and the inventory grid through Harmony patches. FateUi
 * holds the shared helpers: gear-score number formatting, rarity and perk-definition lookups, and
 * Describe, which builds a compact or expanded perk listing from EffectText, QualityLabel and
 * CapNotice. TooltipTopicPatch wraps InventoryGrid.CreateItemTooltip and raises
 * TooltipPatch.InventoryScope so the GetTooltip postfix adds nothing during that call. It also
 * records in a weak table which item each UITooltip shows. HoveredFatePatch and InspectionItem
 * read that table to link the active tooltip back to its item, and the results are kept in
 * FateUi's static Hovered, HoverTime and Expanded fields.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Weldero.Audio;
using Weldero.Core;
using Weldero.Effects;
using Weldero.Items;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace Weldero.UI;

/// <summary>
/// Static state here is shared by the patches below and by any caller; none of it is synchronized,
/// so it is meant to be read and written from the game's update thread.
/// </summary>
public static class FateUi
{
    // Item whose fate tooltip was most recently hovered.
    public static ItemDrop.ItemData Hovered;
    /// <summary>
    /// Set from Time.unscaledTime together with Hovered, so the timestamp keeps advancing while the
    /// time scale is zero.
    /// </summary>
    public static float HoverTime;
    /// <summary>
    /// While true, HoveredFatePatch stops updating Hovered and HoverTime, so the recorded item
    /// stays fixed.
    /// </summary>
    public static bool Expanded;
    /// <summary>
    /// Registry instance that _definitions was built from; Definition compares it by reference to
    /// notice a replaced registry.
    /// </summary>
    private static IReadOnlyList<PerkDefinition> _definitionSource;

    /// <summary>
    /// Reflection handles to UITooltip fields that InspectionItem reads with GetValue(null), so
    /// they are static.
    /// </summary>
    private static readonly FieldInfo CurrentInspectionTooltip = AccessTools.Field(typeof(UITooltip), "m_current");
    private static readonly FieldInfo NativeInspectionTooltip = AccessTools.Field(typeof(UITooltip), "m_tooltip");
    /// <summary>
    /// Yields an item only when the forge is closed, the inventory is visible, the current tooltip
    /// component and its displayed object are both active, and the tooltip has a topic or text;
    /// otherwise null. The item comes from the table that TooltipTopicPatch fills, so a tooltip not
    /// created through InventoryGrid.CreateItemTooltip also gives null.
    /// </summary>
    public static ItemDrop.ItemData InspectionItem => CurrentInspectionTooltip.GetValue(null) is UITooltip Tooltip
        && NativeInspectionTooltip.GetValue(null) is GameObject DisplayedTooltip
        && !ForgeController.IsOpen && InventoryGui.IsVisible() && Tooltip && Tooltip.isActiveAndEnabled
        && DisplayedTooltip && DisplayedTooltip.activeInHierarchy
        && (!string.IsNullOrEmpty(Tooltip.m_topic) || !string.IsNullOrEmpty(Tooltip.m_text))
        && TooltipTopicPatch.Items.TryGetValue(Tooltip, out TooltipTopicPatch.ItemReference Reference) ? Reference.Item : null;
    /// <summary>
    /// Keyed by rank; ToDictionary throws during type initialization if two default rarities share
    /// a rank, and Builtins below does the same for duplicate perk ids.
    /// </summary>
    private static readonly Dictionary<int, RarityDefinition> Rarities = Defaults.Rarities().ToDictionary(X => X.Rank);
    private static readonly Dictionary<string, PerkDefinition> Builtins = Registry.CreateDefault().ToDictionary(X => X.Id);
    /// <summary>
    /// Starts empty; the first Definition call fills it because _definitionSource starts out null.
    /// </summary>
    private static Dictionary<string, PerkDefinition> _definitions = [];
    public static bool ShowCrafter = true;
    /// <summary>
    /// Resolved once when the type initializes: the first loaded assembly that defines that API
    /// type supplies a static GetItemDisplayName(ItemData). The handle stays null when no such
    /// assembly is loaded, and Title then keeps the native name. An assembly loaded later is not
    /// picked up.
    /// </summary>
    private static readonly MethodInfo ExternalDisplayName = AppDomain.CurrentDomain.GetAssemblies().Select(A => A.GetType("EpicLoot.API")).FirstOrDefault(T => T != null)?.GetMethod("GetItemDisplayName", BindingFlags.Public | BindingFlags.Static, null, [typeof(ItemDrop.ItemData)], null);


    /// <summary>
    /// Swaps angle brackets for look-alike characters so names, ids and epithets cannot open or
    /// close rich-text tags.
    /// </summary>
    public static string Escape(string value) => value.Replace("<", "‹").Replace(">", "›");
    public static string GearScoreNumber(double value)
    {
        // NaN and infinities display as 0.00; rounding is away from zero, so 0.125 becomes 0.13.
        var Rounded = double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Round(value, 2, MidpointRounding.AwayFromZero);
        // A negative zero also compares equal to 0. Reassigning it stops a value such as −0.001
        // from printing as "-0.00".
        if (Rounded == 0) Rounded = 0;
        return Rounded.ToString("0.00", CultureInfo.InvariantCulture);
    }
    public static string GearScoreDelta(double value)
    {
        // Formats the magnitude, then prefixes a typographic minus or a plus. For example, −1.234
        // gives "−1.23", and 0.004 gives "0.00" with no sign.
        var Number = GearScoreNumber(Math.Abs(value));
        return Number == "0.00" ? Number : (value < 0 ? "−" : "+") + Number;
    }
    /// <summary>
    /// Monospaced digits keep scores of different values the same width.
    /// </summary>
    public static string GearScoreDigits(string number) => $"<mspace=0.55em>{number}</mspace>";
    /// <summary>
    /// The role is lowercased before matching, and several aliases share one label; an unrecognized
    /// role is shown escaped as given.
    /// </summary>
    public static string GearScoreRole(string role, bool german = false) => role.ToLowerInvariant() switch
    {
        "melee" or "weapon" => german ? "Nahkampf" : "Melee",
        "ranged" or "bow" => german ? "Bogen" : "Bow",
        "crossbow" => german ? "Armbrust" : "Crossbow",
        "offensive_staff" => german ? "Angriffsmagie" : "Offensive staff",
        "support_staff" => german ? "Unterstützungsmagie" : "Support staff",
        "shield" => german ? "Schild" : "Shield",
        "helmet" => german ? "Helm" : "Helmet",
        "chest" => german ? "Brust" : "Chest armor",
        "legs" => german ? "Beine" : "Leg armor",
        "cape" => german ? "Umhang" : "Cape",
        "pickaxe" => german ? "Spitzhacke" : "Pickaxe",
        "axe" => german ? "Axt" : "Axe",
        "hammer" => "Hammer",
        "hoe" => german ? "Hacke" : "Hoe",
        "cultivator" => german ? "Kultivator" : "Cultivator",
        "fishing" => german ? "Angeln" : "Fishing",
        "utility" or "accessory" => german ? "Zubehör" : "Accessory",
        "loadout" or "equipment" => german ? "Gesamte Ausrüstung" : "Equipment",
        _ => Escape(role)
    };
    public static string GearScoreExplanation(bool german = false) =>
        german ? "Grundwert aus Item-Fortschritt und Ausbaustufe, ergänzt um native Eigenschaften und den tatsächlichen Perk-Nutzen. Seltenheit und PQS vergeben keine eigenen Punkte. Kein universeller DPS-Wert: Gegner und Spielstil verändern den Nutzen."
            : "Base rating follows item progression and upgrade quality, plus native traits and practical perk contributions. Rarity and PQS grant no automatic points. Not universal DPS: enemies and play style change its value.";
    public static void ConfigurePosition(ConfigFile config)
    {
        EquipmentComparisonController.Configure(config);
    }
    /// <summary>
    /// Null for a null fateprint or for a rank with no default rarity.
    /// </summary>
    public static RarityDefinition Rarity(Fateprint fate)
    {
        if (fate is null || !Rarities.TryGetValue(fate.Rank, out var Definition)) return null;
        return Definition;
    }
    /// <summary>
    /// Falls back to white when the rank is unknown or its colour string fails to parse.
    /// </summary>
    public static Color ColorOf(int rank) => Rarities.TryGetValue(rank, out var Definition) && ColorUtility.TryParseHtmlString(Definition.Color, out var Color) ? Color : Color.white;
    public static string Title(ItemDrop.ItemData item)
    {
        var Name = item.m_shared.m_name;
        // EpicLoot's public API is the canonical augmented-name provider;
        // reflection keeps this optional integration loosely coupled.
        try { if (ExternalDisplayName?.Invoke(null, [item]) is string External && External.Length > 0) Name = External; } catch (Exception) { }
        // Localization runs on the external name too, so a returned token is still translated.
        if (Localization.instance != null) Name = Localization.instance.Localize(Name);
        return DecorateTitle(item, Escape(Name));
    }
    /// <summary>
    /// Adds colour only for a known, non-zero rank; the incoming name is not escaped here, so
    /// callers pass text that is already safe or native.
    /// </summary>
    public static string DecorateTitle(ItemDrop.ItemData item, string existingName)
    {
        var Fate = ItemFate.Read(item);
        var Rarity = FateUi.Rarity(Fate);
        return Rarity is not null && Rarity.Rank != 0 ? $"<color={Rarity.Color}>{existingName}</color>" : existingName;
    }
    /// <summary>
    /// Does nothing for rank 0, unknown ranks, or when no local player exists; otherwise plays the
    /// fate sound at the player, tries the craft celebration, and posts a top-left message with
    /// title, rarity and perk count.
    /// </summary>
    public static void Reveal(ItemDrop.ItemData item)
    {
        var Fate = ItemFate.Read(item);
        var Rarity = FateUi.Rarity(Fate);
        if (Rarity is null || Rarity.Rank == 0 || !Player.m_localPlayer) return;
        FateAudio.Play(Fate, Player.m_localPlayer.transform.position);
        ForgeCraftCelebration.TryPlay(Fate);
        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"{Title(item)} — <color={Rarity.Color}>{Rarity.Name}</color> · {Fate.Perks.Count} perks", 0, item.GetIcon());
    }
    public static PerkDefinition Definition(string id)
    {
        // The configured registry can be replaced; drop cached
        // definitions when that source changes.
        if (!ReferenceEquals(_definitionSource, Plugin.Registry))
        {
            _definitionSource = Plugin.Registry;
            // A registry with duplicate ids makes ToDictionary throw here, leaving
            // _definitionSource already updated.
            _definitions = _definitionSource.ToDictionary(P => P.Id);
        }

        // The configured registry wins over a built-in with the same id; an id found in neither
        // gives null, which Describe lists as unsupported.
        return _definitions.TryGetValue(id, out var Parameterized) ? Parameterized
            : Builtins.TryGetValue(id, out var Builtin) ? Builtin
            : null;
    }
    public static string EffectText(PerkDefinition definition, RolledPerk rolled, bool expanded)
    {
        // Expanded text uses the definition's Trigger string, compact text its template; both are
        // then filled from the rolled values.
        var Text = expanded ? definition.Trigger : CompactPerkDescriptions.Template(definition);
        foreach (var Parameter in definition.Parameters)
        {
            // Expanded text, or precision 0, uses fixed decimals; compact text drops trailing
            // zeros. With precision 2 and value 1.5, expanded shows "1.50" and compact shows
            // "1.5".
            var DisplayPrecision = expanded || Parameter.Precision == 0 ? $"F{Parameter.Precision}" : "0." + new string('#', Parameter.Precision);
            // Percent parameters go through PercentageText.Number; a parameter missing from the
            // rolled values is replaced by the literal "invalid".
            Text = Text.Replace("{" + Parameter.Id + "}", rolled.Values.TryGetValue(Parameter.Id, out var Value) ? Parameter.Unit == "%" ? PercentageText.Number(Value) : Value.ToString(DisplayPrecision, CultureInfo.InvariantCulture) : "invalid");
        }
        return PercentageText.Normalize(Text);
    }
    public static string Describe(Fateprint fate, bool expanded)
    {
        var Rarity = FateUi.Rarity(fate);
        var Builder = new StringBuilder();
        // The grey default header appears only for rank 0 with no perks; any other fate shows its
        // rarity, or a white "Unknown fate" when the rank has no definition.
        if (fate.Rank == 0 && fate.Perks.Count == 0)
        {
            Builder.Append("<color=#ADB5BD>Default · no perks</color>");
            if (expanded) Builder.Append("\nNormal equipment. Upgrading keeps this result.");
        }
        else Builder.Append($"<color={Rarity?.Color ?? "#FFFFFF"}><b>{Rarity?.Name ?? "Unknown fate"}</b></color> · {fate.Perks.Count} {(fate.Perks.Count == 1 ? "perk" : "perks")}");
        if (expanded && !string.IsNullOrEmpty(fate.Epithet)) Builder.Append(" · ").Append(Escape(fate.Epithet));
        if (expanded) Builder.Append("\n").Append(Escape(ProbabilityText.RarityLabel(fate)));

        foreach (var Rolled in fate.Perks)
        {
            var Definition = FateUi.Definition(Rolled.Id);
            // A perk whose id has no definition, or whose effect the runtime does not implement,
            // is listed by id as disabled instead of described.
            if (Definition is null || !EffectRuntime.IsImplemented(Rolled))
                Builder.Append("\n<color=#F0AA77>Unsupported effect disabled: ").Append(Escape(Rolled.Id)).Append("</color>");
            else
            {
                var ClassSuffix = PerkTextStyle.ClassSuffix(Definition.Class, 12);
                Builder.Append("\n<color=").Append(PerkColor(Definition, Rolled)).Append("><b>").Append(Escape(Definition.Name));
                // Without a class suffix the colon stays inside the bold name; with one, it
                // follows the suffix.
                Builder.Append(ClassSuffix.Length == 0 ? ":</b></color>" : "</b></color>" + ClassSuffix + ":").Append(" <color=#E4DFD0>");
                Builder.Append(Escape(EffectText(Definition, Rolled, expanded))).Append("</color> <color=#91A0AD>[").Append(QualityLabel(Rolled)).Append("]</color>");
                if (expanded) Builder.Append("\n  <color=#91A0AD>").Append(Escape(ProbabilityText.Compact(Rolled))).Append("</color>");
                var Note = CapNotice(fate, Rolled);
                // Compact view shows only a short cap hint; expanded view shows the full notice
                // from CapNotice.
                if (Note.Length > 0) Builder.Append(" <color=#F0AA77>").Append(expanded ? Note : "[cap: F6]").Append("</color>");
                if (expanded)
                {
                    // Ranges show this perk's effective bounds at the item's rank.
                    foreach (var Parameter in Definition.Parameters)
                    {
                        // Bounds are recomputed for the item's rank, while the quality score is
                        // the stored one.
                        var EffectiveParameter = EffectiveRange.ForRank(Parameter, fate.Rank);
                        // A missing score, or one outside 0–10000, reads "unavailable"; a valid
                        // 7350 is shown as 73.5 after dividing by 100.
                        var Quality = Rolled.QualityScores.TryGetValue(Parameter.Id, out var Score) && Score is >= 0 and <= 10000
                            ? PercentageText.Format(Score / 100d)
                            : "unavailable";
                        Builder.Append("\n  ").Append(Escape(Parameter.Id)).Append(": ").Append(Parameter.Unit == "%" ? PercentageText.Number(EffectiveParameter.Min) : EffectiveParameter.Min.ToString("F" + Parameter.Precision, System.Globalization.CultureInfo.InvariantCulture)).Append('–').Append(Parameter.Unit == "%" ? PercentageText.Number(EffectiveParameter.Max) : EffectiveParameter.Max.ToString("F" + Parameter.Precision, System.Globalization.CultureInfo.InvariantCulture)).Append(Escape(Parameter.Unit)).Append("; ").Append(Definition.Class == PerkClass.Negative ? "severity" : "quality score").Append(" ").Append(Quality);
                        // The per-parameter chance appears only when odds were saved with the
                        // roll.
                        if (Rolled.Odds is not null && Rolled.Odds.ParameterQualityOrBetterProbabilities.TryGetValue(Parameter.Id, out var ParameterProbability))
                            Builder.Append("; this parameter quality or higher: ").Append(ProbabilityText.Percentage(ParameterProbability));
                    }
                    Builder.Append("\n  ").Append(Escape(Definition.Stacking));
                    if (Definition.SafetyLimits.Length > 0) Builder.Append("\n  ").Append(Escape(Definition.SafetyLimits));
                }
            }
        }
        if (expanded)
        {
            if (ShowCrafter && fate.CrafterName.Length > 0)
                Builder.Append("\nCrafted by ").Append(Escape(fate.CrafterName));
            Builder.Append("\n\nItem: ").Append(Escape(fate.ItemId));
            Builder.Append("\nTransaction: ").Append(Escape(fate.TransactionId));
            Builder.Append("\nPQS = Perk Quality Score: the arithmetic mean of this perk's saved parameter scores, shown to two decimal places. Each parameter rolls independently; higher scores mean stronger benefits (shorter cooldowns), or greater severity for penalties. PQS is not a statistical percentile or an item's overall power.");
            Builder.Append("\n").Append(Escape(ProbabilityText.Explanation()));
            Builder.Append("\nHP = health; CD = cooldown. Ranges are current definitions; saved values and scores remain permanent, including after upgrades or configuration changes.");
        }
        else
        {
            Builder.Append("\n<color=#BEF6FF>");
            // The compact footer warns when any perk was rolled without saved odds.
            if (fate.Perks.Any(P => P.Odds is null)) Builder.Append("Roll odds not saved · ");
            Builder.Append("F6: roll odds, details & limits</color>");
        }
        return PercentageText.Normalize(Builder.ToString());
    }
    /// <summary>
    /// QualityPercent only decides validity; the shown value is recomputed in decimal. Scores 3335
    /// and 3334 give 6669 / 200 = 33.345 exactly, which rounds away from zero to 33.35.
    /// </summary>
    public static string QualityLabel(RolledPerk rolled) => QualityPercent(rolled) is null
        ? "PQS: unavailable"
        : "PQS: " + PercentageText.Format((double)Math.Round(rolled.QualityScores.Values.Sum(Score => (decimal)Score) / (100m * rolled.Values.Count), 2, MidpointRounding.AwayFromZero));
    public static string QualityWithOdds(RolledPerk rolled, bool german = false) => $"{QualityLabel(rolled)} · {ProbabilityText.Compact(rolled, german)}";
    /// <summary>
    /// An em dash replaces missing odds or an unavailable percentage; German output swaps the
    /// decimal point for a comma.
    /// </summary>
    public static string DropChance(RolledPerk rolled, bool german = false) => rolled.Odds is null ? "—" :
        ProbabilityText.Percentage(rolled.Odds.QualityOrBetterProbability) is var Chance && Chance != "unavailable" ? (german ? Chance.Replace('.', ',') : Chance) : "—";
    public static double? QualityPercent(RolledPerk rolled)
    {
        // Perk Quality Score: arithmetic mean of the saved worst-to-best score
        // (0-10000) of every rolled parameter. This is intentionally not named
        // as a percentile; higher values mean stronger beneficial results.
        if (rolled.Values is null || rolled.QualityScores is null || rolled.Values.Count == 0 || rolled.Values.Count != rolled.QualityScores.Count) return null;
        long Total = 0;
        foreach (var Name in rolled.Values.Keys)
        {
            // A missing or out-of-range score invalidates the whole perk rather than being
            // skipped.
            if (!rolled.QualityScores.TryGetValue(Name, out var Score) || Score is < 0 or > 10000) return null;
            Total += Score;
        }
        // Mean of the scores divided by 100: scores 8000 and 9000 give 17000 / 200 = 85.
        return Total / (100d * rolled.Values.Count);
    }
    /// <summary>
    /// This overload derives the colour from PerkTextStyle for the specific roll; the overload
    /// below uses a fixed colour per class, with one shared colour for every other class.
    /// </summary>
    public static string PerkColor(PerkDefinition definition, RolledPerk rolled, bool active = true) => "#" + ColorUtility.ToHtmlStringRGB(PerkTextStyle.For(definition, rolled, active).NameColor);
    public static string PerkColor(PerkClass kind) => kind switch { PerkClass.Special => "#C5B7F2", PerkClass.Ultra => "#E8CB85", PerkClass.Negative => "#E7A098", _ => "#9ADDD2" };
    public static void Tick()
    {
        EquipmentComparisonController.Tick();
    }
    public static void Close()
    {
        EquipmentComparisonController.Close();
    }
    internal static string CapNotice(Fateprint fate, RolledPerk rolled)
    {
        // Shared-effect families have a cumulative cap. Show a notice when
        // the current combined total exceeds that cap.
        double V(string perk) => EffectRuntime.Value(fate.Perks.FirstOrDefault(x => x.Id == perk), "amount");
        var LocalPlayer = Player.m_localPlayer;
        // No local player means no runtime totals, so no notice.
        if (!LocalPlayer) return "";
        var Id = rolled.Id;
        // Cap starts at double.MaxValue, so an id that matches no branch never produces a notice.
        double Current = 0, Cap = double.MaxValue;
        var Limits = Plugin.Settings.Limits;
        var State = EffectRuntime.Get(LocalPlayer);
        if (Id is "fleetfoot" or "windstep" or "bifrost_stride")
        {
            // A timed speed bonus counts only until its expiry time passes. Fleetfoot 10,
            // restrictive 3 and an active speed of 5 give 12, compared with the movement cap.
            Current = EffectRuntime.Sum(LocalPlayer, "fleetfoot") - EffectRuntime.Sum(LocalPlayer, "restrictive") + (State.SpeedUntil > Time.time ? State.Speed : 0);
            Cap = Limits.MovementSpeedPercent;
        }
        else if (Id.StartsWith("ward_", StringComparison.Ordinal))
        {
            Current = EffectRuntime.Sum(LocalPlayer, Id);
            Cap = Limits.DamageReductionPercent;
        }
        else if (new[] { "tireless", "nimble", "springstep", "riverstride", "quiet_steps", "efficient_guard" }.Contains(Id))
        {
            // Only nimble adds the pending dodge reduction; every member subtracts the exhausting
            // penalty.
            Current = EffectRuntime.Sum(LocalPlayer, Id) - EffectRuntime.Sum(LocalPlayer, "exhausting") + (Id == "nimble" ? State.NextDodgeReduction : 0);
            Cap = Limits.CostReductionPercent;
        }
        else if (Id is "efficient_labor" or "efficient_strikes")
        {
            Current = EffectRuntime.Sum(LocalPlayer, "efficient_labor") + EffectRuntime.Sum(LocalPlayer, "efficient_strikes") - EffectRuntime.Sum(LocalPlayer, "exhausting");
            Cap = Limits.CostReductionPercent;
        }
        else if (Id is "quickstrike" or "swift_labor" or "runic_momentum")
        {
            // Momentum counts only while its expiry is later than Time.time.
            Current = V("quickstrike") + V("swift_labor") - V("sluggish") + (State.MomentumUntil > Time.time ? State.Momentum : 0);
            Cap = Limits.AttackSpeedPercent;
        }
        else if (Id == "quick_draw")
        {
            Current = V("quick_draw") - V("sluggish");
            Cap = Limits.AttackSpeedPercent;
        }
        else if (Id is "natures_favor" or "earths_bounty")
        {
            Current = V("natures_favor") + V("earths_bounty");
            Cap = Limits.ResourceBonusPercent;
        }
        else if (Id == "eitr_efficiency")
        {
            Current = V(Id) - V("runic_leak");
            Cap = Limits.CostReductionPercent;
        }
        else if (Id == "steady_aim")
        {
            Current = V(Id) - V("exhausting");
            Cap = Limits.CostReductionPercent;
        }
        else if (Id == "patient_angler")
        {
            Current = V(Id) + V("efficient_labor") - EffectRuntime.Sum(LocalPlayer, "exhausting");
            Cap = Limits.CostReductionPercent;
        }
        else if (Id is "green_hands" or "freyrs_garden")
        {
            Current = V("green_hands") + V("efficient_labor") + V("freyrs_garden") - EffectRuntime.Sum(LocalPlayer, "exhausting");
            Cap = Limits.CostReductionPercent;
        }
        else if (Id is "fenrirs_hunger" or "travelers_mercy")
        {
            // The healing cap is the smaller of 3 and the configured percentage. These two perks
            // always get a notice, and "currently reached" is added once the healing logged within
            // the last real-time second meets max health × cap / 100, minus a small tolerance. At
            // 200 max health and cap 3, that threshold is 6 HP.
            var HealingCap = Math.Min(3, Limits.HealingMaxHealthPerSecondPercent);
            var HealingTotal = State.Healing.Where(H => H.Item1 > Time.realtimeSinceStartup - 1).Sum(H => H.Item2);
            return "[shared healing cap " + PercentageText.Format(HealingCap) + " max health/s" + (HealingTotal >= LocalPlayer.GetMaxHealth() * HealingCap / 100d - 0.001 ? "; currently reached]" : "]");
        }
        // Only a total strictly above the cap produces text; equal to the cap shows nothing.
        return Current > Cap ? $"[current combined bonus {PercentageText.Format(Current)}; capped at {PercentageText.Format(Cap)}]" : "";
    }
}

/// <summary>
/// Postfix on the full GetTooltip overload that appends gear score, fate summary or diagnostics to
/// the native text.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)])]
internal static class TooltipPatch
{
    /// <summary>
    /// Per-thread counter that is non-zero while InventoryGrid.CreateItemTooltip builds a tooltip
    /// for a fate or classified item; this postfix adds nothing during that call.
    /// </summary>
    [ThreadStatic] internal static int InventoryScope;
    private static void Postfix(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
    {
        // Appending calls are skipped so text is added once to the outermost tooltip.
        if (appending || item is null || InventoryScope > 0) return;
        if (Classification.Describe(item) is not null)
            __result += "\n\n<color=#E6B257><b>Gear Score " + FateUi.GearScoreDigits(FateUi.GearScoreNumber(GearScoreService.ForItem(item).Score)) + "</b></color>";
        var Fate = ItemFate.Read(item);
        if (Fate is not null)
        {
            var Rarity = FateUi.Rarity(Fate);
            // A negative rank counts its entries as penalties instead of perks.
            __result += $"\n\n<color={Rarity?.Color ?? "#FFFFFF"}>{Rarity?.Name ?? "Unknown fate"}</color> · {Fate.Perks.Count}{(Fate.Rank < 0 ? " penalties" : " perks")}";
            __result += "\n<color=#BEF6FF>" + Controls() + "</color>";
        }
        else if (ItemFate.HasMetadata(item))
        {
            __result += "\n\n<color=#F3C879>" + FateUi.Escape(ItemFate.Diagnose(item).Message) + "</color>\n<color=#BEF6FF>" + Controls() + "</color>";
        }
        else if (Classification.Describe(item) is not null)
        {
            // A plain equippable item has no Fateprint; while crafting,
            // explain when one is rolled.
            __result += crafting
                ? "\n\n<b>Weldero</b>\nA permanent Fateprint is rolled only after a successful new craft."
                : "\n\n<b>Unrated</b> — no Fateprint\n<color=#BEF6FF>" + Controls() + "</color>";
        }
        // Normalization runs only when something here may have added percentages; a metadata-only
        // diagnostic is left as is.
        if (Fate is not null || Classification.Describe(item) is not null)
            __result = PercentageText.Normalize(__result, EquipmentComparisonController.German);
    }
    private static string Controls() => EquipmentComparisonController.German ? "Shift halten: Unterschiede · F6: Details" : "Hold Shift: differences · F6: details";
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
internal static class TooltipTopicPatch
{
    /// <summary>
    /// Weak keys let destroyed tooltips be collected without manual removal.
    /// </summary>
    internal static readonly ConditionalWeakTable<UITooltip, ItemReference> Items = new();
    internal sealed class ItemReference { internal ItemDrop.ItemData Item; internal string NativeBody = ""; }

    [HarmonyPriority(Priority.First)]
    private static void Prefix(ItemDrop.ItemData item, out bool __state)
    {
        // The flag passes to Finalizer, so the counter is decremented only when this Prefix
        // incremented it.
        __state = item is not null && (ItemFate.Read(item) is not null || Classification.Describe(item) is not null);
        if (__state) TooltipPatch.InventoryScope++;
    }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (item is null || !tooltip) return;
        // Remember which item a tooltip shows, along with its native body.
        var Reference = Items.GetValue(tooltip, _ => new());
        Reference.Item = item;
        Reference.NativeBody = tooltip.m_text;
    }
    [HarmonyPriority(Priority.Last)]
    private static void Finalizer(bool __state) { if (__state) TooltipPatch.InventoryScope--; }
}
[HarmonyPatch(typeof(UITooltip), "LateUpdate")]
internal static class HoveredFatePatch
{
    private static void Postfix(UITooltip __instance, UITooltip ___m_current)
    {
        FateHoverController.Observe(__instance, ___m_current);
        // Only the currently active tooltip counts, only while not expanded, and only if it shows
        // a topic or text.
        if (__instance == ___m_current && !FateUi.Expanded && !string.IsNullOrEmpty(__instance.m_topic) || __instance == ___m_current && !FateUi.Expanded && !string.IsNullOrEmpty(__instance.m_text))
        {
            // Items without a Fateprint leave the previous Hovered value unchanged.
            if (TooltipTopicPatch.Items.TryGetValue(__instance, out var Reference) && ItemFate.Read(Reference.Item) is not null)
            {
                FateUi.Hovered = Reference.Item;
                FateUi.HoverTime = Time.unscaledTime;
            }
        }
    }
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
internal static class InventoryAccentPatch
{
    private static void Postfix(Inventory ___m_inventory, List<InventoryElement> ___m_elements)
    {
        if (___m_inventory is null) return;
        foreach (var Element in ___m_elements)
        {
            // Looks up by grid position; an empty slot passes a null item and a null fate to both
            // icon helpers.
            var Item = ___m_inventory.GetItemAt(Element.Position.x, Element.Position.y);
            var Fate = Item is null ? null : ItemFate.Read(Item);
            FateIcon.Show(Element, Fate);
            GearScoreIcon.ShowInventory(Element.gameObject, Element.m_icon, Item);
        }
    }
}
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverName))]
internal static class GroundNamePatch
{
    private static void Postfix(ItemDrop __instance, ref string __result)
    {
        // The game's hover name passes through unescaped and gets rarity colour only for a known,
        // non-zero rank.
        __result = FateUi.DecorateTitle(__instance.m_itemData, __result);
    }
}
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
internal static class GroundTextPatch
{
    private static void Postfix(ItemDrop __instance, ref string __result)
    {
        var Fate = ItemFate.Read(__instance.m_itemData);
        var Rarity = FateUi.Rarity(Fate);
        if (Rarity is null || Rarity.Rank == 0) return;
        // Preserve Valheim's display-name line (potions include count/quality).
        var Break = __result.IndexOf('\n'); if (Break < 0) Break = __result.Length;
        __result = $"<color={Rarity.Color}>{__result[..Break]}</color>{__result[Break..]}";
    }
}
