/*
 * Produces English or German help text for rolled perks from a catalogue that is built once from
 * fixed rows keyed by perk id. CreateEntries fills the catalogue through local helpers that share
 * trigger, example and note wording, then replaces or extends some rows, and finally adds the
 * expansion perks. Describe checks that a definition and its rolled values match, picks the fields
 * for the language, and sends each one through Expand. Expand swaps {token} placeholders for
 * numbers derived from the rolled values and from the cap that Effective picks for the row's Mode.
 * LimitNote, cooldown, penalty and disclaimer sentences are then appended to the notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Weldero.Core
{
    /// <summary>
    /// Turns a rolled perk into player-facing help text in English or German. Only perks with a
    /// catalogue entry and definition version 1 get a real explanation. Anything else gets an empty
    /// summary or a generic "unknown" guide.
    /// </summary>
    public static class PerkGuidance
    {
        /// <summary>
        /// One catalogue row per perk id. There is no English summary field because the English
        /// summary always comes from CompactPerkDescriptions.Template. Mode picks the cap used by
        /// Effective and LimitNote. An empty Mode means no cap and no limit note.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// German summary line with its {tokens} still in place. SummaryTemplate returns it
            /// normalised but not expanded, while Describe expands it against the rolled values.
            /// </summary>
            internal string GermanSummary = "";
            /// <summary>
            /// English trigger sentence, shown as the guide's Trigger. Rows made by addStat start
            /// with a generic equipped/held sentence, which later assignments in CreateEntries
            /// replace for some ids.
            /// </summary>
            internal string When = "";
            /// <summary>
            /// German counterpart of When. The overrides in CreateEntries always set it together
            /// with When, so the two languages stay in step.
            /// </summary>
            internal string GermanWhen = "";
            /// <summary>
            /// English worked example. It is usually built on a round baseline such as 2, 20 or 100
            /// and a token like {plus100}, so the reader sees the effect on that baseline.
            /// </summary>
            internal string Example = "";
            /// <summary>
            /// German worked example. It uses the same tokens as Example, so both languages show
            /// the same computed numbers.
            /// </summary>
            internal string GermanExample = "";
            /// <summary>
            /// Optional English notes. An empty string means the row adds no perk-specific sentence
            /// before the generic limit, cooldown and disclaimer notes.
            /// </summary>
            internal string Notes = "";
            /// <summary>
            /// German notes. CreateEntries sets, appends or replaces it in the same step as Notes.
            /// </summary>
            internal string GermanNotes = "";
            /// <summary>
            /// Key passed to Category. Keys that Category does not list, such as "equipment", get
            /// the Equipment/Ausrüstung label.
            /// </summary>
            internal string Category = "";
            /// <summary>
            /// Recognised values are cost, costUp, statDown, movement, speed, reduction, yield and
            /// any "fixed" followed by a number. Any other text behaves like an empty mode.
            /// </summary>
            internal string Mode = "";
        }

        /// <summary>
        /// Built once, when the class is first used. Any duplicate or missing id in CreateEntries
        /// throws there, and then every member of this class fails.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Entry> Entries = CreateEntries();
        /// <summary>
        /// Matches placeholders like {amount}, {plus100} or {part0_5}. Only ASCII letters, digits
        /// and underscore may appear inside the braces, so a decimal point in a placeholder has to
        /// be written as '_'.
        /// </summary>
        private static readonly Regex Tokens = new Regex(@"\{([A-Za-z0-9_]+)\}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the summary line with its placeholders still in it. Returns an empty string when
        /// the definition version is not 1 or the id has no catalogue entry, even in English.
        /// </summary>
        public static string SummaryTemplate(PerkDefinition definition, bool german = false)
        {
            // Only the definition is needed here. No rolled values are read, so the returned text
            // keeps raw placeholders such as {amount}.
            if (definition == null) throw new ArgumentNullException("definition");
            // Filled by TryGetValue below and read only in the German branch.
            Entry entry;
            // The version and catalogue checks come before the language branch, so English also
            // returns "" for unknown perks.
            if (definition.DefinitionVersion != 1 || !Entries.TryGetValue(definition.Id, out entry)) return "";
            // English text comes from the shared compact description. The German text comes from
            // this catalogue.
            if (!german) return CompactPerkDescriptions.Template(definition);
            // The German row text is normalised in German mode but its tokens are left as they
            // are. Describe is the member that expands them.
            return PercentageText.Normalize(entry.GermanSummary, true);
        }

        /// <summary>
        /// The quality-score explanation, followed by the probability explanation from
        /// ProbabilityText in the same language. The whole string is then normalised by
        /// PercentageText.
        /// </summary>
        public static string QualityExplanation(bool german = false)
        {
            // No perk or limits are involved, so the text is the same for every perk and only the
            // language changes. The fixed paragraph and ProbabilityText's text are joined with one
            // space before normalising, so the combined string is normalised in a single pass.
            return PercentageText.Normalize((german
                ? "PQS = Perk Quality Score: 0,00–100% beschreibt die gespeicherte Würfelqualität. 100% liegt am starken Ende der damaligen Spannweite; bei Abklingzeiten bedeutet das kürzer. Betrag, Chance und Abklingzeit werden einzeln gewürfelt. Der PQS neben dem Perk-Namen ist ihr arithmetischer Mittelwert, nicht die Qualität jedes einzelnen Werts. Bei Nachteilen zeigt PQS die Stärke des Nachteils. PQS ist weder Dropchance noch zusätzlicher Schaden; Obergrenzen können die Wirkung begrenzen."
                : "PQS = Perk Quality Score: 0.00–100% describes the saved roll quality. 100% is the strong end of the original range; for cooldowns this means shorter. Amount, chance and cooldown are rolled independently. PQS beside the perk name is their arithmetic mean, not the quality of every individual value. For penalties, PQS describes the penalty's strength. PQS is neither drop chance nor extra damage; caps can limit the effect.") + " " + ProbabilityText.Explanation(german), german);
        }

        /// <summary>
        /// Builds the full guide: summary, trigger, worked example, notes and category. A null
        /// limits argument falls back to a default BalanceLimits, so the caps quoted are that
        /// object's values rather than a server's.
        /// </summary>
        public static PerkGuide Describe(PerkDefinition definition, RolledPerk rolled, bool german = false, BalanceLimits limits = null)
        {
            // A null argument throws at once. A definition and rolled pair that do not match
            // returns the fallback guide below instead.
            if (definition == null) throw new ArgumentNullException("definition");
            // Rolled values are required here, unlike in SummaryTemplate, because every example
            // number is derived from them.
            if (rolled == null) throw new ArgumentNullException("rolled");
            // Set by TryGetValue inside the condition. It is read only after every check has
            // passed, so the expand lambda always sees the matching row.
            Entry entry;
            // Every one of these checks must pass before any number is computed. Ids and both
            // versions must match, the value map must exist, and it must have exactly as many
            // values as the definition has parameters. Each parameter must also be present and
            // finite. Together, the equal count and the per-parameter lookup rule out both extra
            // and missing keys.
            if (definition.Id != rolled.Id || definition.DefinitionVersion != 1
                || rolled.DefinitionVersion != 1 || rolled.Values == null
                || rolled.Values.Count != definition.Parameters.Count || !Entries.TryGetValue(definition.Id, out entry)
                || definition.Parameters.Any(p => {
                    // NaN or infinity would spread through every derived example number, so such
                    // saved data counts as unknown.
                    double v; return !rolled.Values.TryGetValue(p.Id, out v) || double.IsNaN(v) || double.IsInfinity(v);
                }))
            {
                // Fallback guide for data that does not fit. IsKnown is left at its default, and
                // no rolled value is read or changed.
                return new PerkGuide
                {
                    Summary = german ? "Keine verlässliche Erklärung für diese gespeicherte Perk-Version verfügbar." : "No reliable explanation is available for this saved perk version.",
                    Trigger = german ? "Gespeicherte Daten werden unverändert beibehalten." : "The saved data is preserved unchanged.",
                    Example = german ? "Für unbekannte Werte wird keine Wirkung berechnet." : "No effect is calculated from unknown values.",
                    Notes = german ? "Definition und gespeicherte Werte müssen zusammenpassen." : "The definition and saved values must match.",
                    Category = german ? "Unbekannt" : "Unknown"
                };
            }
            // When no limits are passed, a new BalanceLimits is created for each call. The same
            // instance feeds both Expand and LimitNote, so the example numbers and the cap
            // sentence use the same caps.
            var balance = limits ?? new BalanceLimits();
            // Every text field goes through the same placeholder expansion, using the rolled
            // values, this entry's cap mode and the active limits.
            Func<string, string> expand = text => PerkGuidance.Expand(text, rolled, entry.Mode, balance, german);
            // Collected sentences, joined at the end with one space between them. Each piece must
            // therefore carry its own closing punctuation.
            var notes = new List<string>();
            // The Length test is on the English notes, but the German notes are what gets added
            // for German. German notes are therefore only shown when the English notes are not
            // empty.
            if (entry.Notes.Length > 0) notes.Add(expand(german ? entry.GermanNotes : entry.Notes));
            // Added after the entry's own notes, so the perk-specific wording comes before the
            // generic server-cap sentence.
            var limitNote = PerkGuidance.LimitNote(entry.Mode, balance, german);
            // Skipped when the row's mode has no cap, for example an empty mode, so those perks
            // get no cap sentence.
            if (limitNote.Length > 0) notes.Add(limitNote);
            // Read from the same map Expand uses. A rolled "cooldown" can therefore also appear
            // inline as {cooldown}, as in stormspark's German summary.
            double cooldown;
            // Only perks that roll a "cooldown" value get this sentence, and the rolled seconds
            // are printed as they are. Example: 12.5 prints as "12.5" in English and "12,5" in
            // German.
            if (rolled.Values.TryGetValue("cooldown", out cooldown))
                notes.Add(german
                    ? "Nach Auslösung: " + Number(cooldown, true) + " s Abklingzeit. Ausrüstungswechsel setzt diese nicht zurück."
                    : "After activation: " + Number(cooldown, false) + " s cooldown. Changing equipment does not reset it.");
            // Negative perks get an extra sentence saying that a higher amount means a stronger
            // drawback.
            if (definition.Class == PerkClass.Negative)
                notes.Add(german ? "Nachteil: Ein höherer Betrag macht diesen Malus stärker." : "Penalty: a larger amount makes this drawback stronger.");
            // Always the last note, so the disclaimer comes after all limits and cooldown text.
            notes.Add(german
                ? "Rechenbeispiel für diesen Perk allein. Andere Perks, Spielregeln und Gegnerabwehr können das Ergebnis ändern."
                : "Worked example for this perk alone. Other perks, game rules and enemy defenses can change the result.");
            // Unlike SummaryTemplate, the English summary is expanded here, so it shows numbers
            // rather than placeholders. Category is a fixed label and is not expanded.
            return new PerkGuide
            {
                IsKnown = true,
                Summary = expand(german ? entry.GermanSummary : CompactPerkDescriptions.Template(definition)),
                Trigger = expand(german ? entry.GermanWhen : entry.When),
                Example = expand(german ? entry.GermanExample : entry.Example),
                Notes = string.Join(" ", notes),
                Category = Category(entry.Category, german)
            };
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, in the culture's own format. Example:
        /// 1.25 prints as "1.25" in en-US and "1,25" in de-DE, and 2.0 prints as "2".
        /// </summary>
        private static string Number(double value, bool german) { return value.ToString("0.###", CultureInfo.GetCultureInfo(german ? "de-DE" : "en-US")); }
        /// <summary>
        /// Replaces each {token} in the text with a number. An unrecognised token becomes "?". The
        /// result is then normalised by PercentageText.
        /// </summary>
        private static string Expand(string text, RolledPerk rolled, string mode, BalanceLimits limits, bool german)
        {
            // A missing "amount" counts as 0, so every derived example then shows the unchanged
            // baseline.
            double amount; var value = rolled.Values.TryGetValue("amount", out amount) ? amount : 0;
            // The capped amount: clamped to the range from 0 to the mode's cap. Most derived
            // tokens use this value. healing100, oath100 and eitr20 use the raw amount instead.
            var effective = Effective(value, mode, limits);
            // Tokens.Replace calls the lambda once for each placeholder, left to right, and copies
            // the text outside the braces unchanged. The '%' look-ahead reads the original text,
            // so an earlier replacement cannot change how a later token is formatted.
            return PercentageText.Normalize(Tokens.Replace(text, m =>
            {
                // Looks past the closing brace and any whitespace. If a '%' follows, the number is
                // formatted as a percentage; otherwise as a plain number.
                var suffixIndex = m.Index + m.Length;
                while (suffixIndex < text.Length && char.IsWhiteSpace(text[suffixIndex])) suffixIndex++;
                // Example: "{amount}%" and "{amount} %" both count as percentages. "{amount} m"
                // and "{amount} s" do not.
                var percentage = suffixIndex < text.Length && text[suffixIndex] == '%';
                // Chosen once per token, so every branch below formats its result the same way for
                // that position: PercentageText.Number for percentages, the local Number helper
                // otherwise.
                Func<double, string> number = x => percentage ? PercentageText.Number(x, german) : Number(x, german);
                // A rolled value whose id matches the token name wins over every computed token
                // below. A parameter named, for example, "effective" would therefore show its raw
                // value.
                double named; if (rolled.Values.TryGetValue(m.Groups[1].Value, out named)) return number(named);
                // Shows the clamped amount. Example: amount 120 with mode "cost" and a
                // cost-reduction cap of 50 shows 50. A negative amount shows 0.
                if (m.Groups[1].Value == "effective") return number(effective);
                // Healing per second is limited by both the amount and the smaller of 3 and the
                // server's per-second healing percent. Example: amount 8, server limit 5 gives
                // min(8, 3) = 3.
                if (m.Groups[1].Value == "healing100") return number(Math.Min(amount, Math.Min(3d, limits.HealingMaxHealthPerSecondPercent)));
                // One block refund is limited to 15. Example: amount 20 shows 15, and amount 10
                // shows 10.
                if (m.Groups[1].Value == "oath100") return number(Math.Min(amount, 15d));
                // The refund from a 20-Eitr cast, limited to 20. Example: amount 50 gives 20 × 50
                // / 100 = 10.
                if (m.Groups[1].Value == "eitr20") return number(Math.Min((20d * amount) / 100d, 20d));
                // 30% of the damage prevented from a 100-damage fall, at most 20. Example:
                // effective 50 gives 15, and effective 80 gives 24, which is shown as 20.
                if (m.Groups[1].Value == "poise100") return number(Math.Min(effective * .30, 20d));
                // A tool at 60/100 gets back effective% of the 40 missing points, at most up to
                // 100. Example: effective 50 gives 60 + 20 = 80.
                if (m.Groups[1].Value == "repair60_100") return number(Math.Min(100d, 60d + 40d * effective / 100d));
                // The boss bonus replaces the normal bonus. It is added to 100 and is not capped
                // here. Example: boss 40 gives 140. A missing boss value shows 100.
                if (m.Groups[1].Value == "boss100") { double boss; return number(100d + (rolled.Values.TryGetValue("boss", out boss) ? boss : 0d)); }
                // The next-dodge discount is the rolled reduction, but never more than the
                // server's cost-reduction cap. The larger remaining fraction wins. Example: cap 50
                // and reduction 30 give 20 × max(0.5, 0.7) = 14.
                if (m.Groups[1].Value == "nextDodge20") { double prior; return number(20d * Math.Max(1d - limits.CostReductionPercent / 100d, 1d - (rolled.Values.TryGetValue("reduction", out prior) ? prior : 0d) / 100d)); }
                // Prefix tokens carry their baseline after the prefix, with '_' standing for the
                // decimal point. Example: "plus0_5" means baseline 0.5 and "minus100" means
                // baseline 100. Prefixes are tried in this order, and the first one that matches
                // and parses is used.
                foreach (var prefix in new[] { "plus", "minus", "part", "faster", "slower", "radius", "pickup" })
                {
                    // Baseline parsed from the token's tail. Worked values for effective 25 and
                    // baseline 2: plus gives 2.5, minus 1.5, part 0.5, faster 1.6, slower about
                    // 2.667, radius 2.5 (kept between the baseline and 8), pickup 2.5 (at most
                    // 32).
                    double scale;
                    // If the text after the prefix is not a number, this prefix is skipped and the
                    // loop moves on, ending at "?".
                    if (m.Groups[1].Value.StartsWith(prefix, StringComparison.Ordinal) && double.TryParse(m.Groups[1].Value.Substring(prefix.Length).Replace('_', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out scale))
                        return number(prefix == "plus" ? scale * (1d + effective / 100d)
                            : prefix == "minus" ? scale * (1d - effective / 100d)
                            : prefix == "part" ? scale * effective / 100d
                            : prefix == "radius" ? Math.Max(scale, Math.Min(8d, scale * (1d + effective / 100d)))
                            : prefix == "pickup" ? Math.Min(32d, scale * (1d + effective / 100d))
                            : prefix == "slower" ? scale / (1d - effective / 100d) : scale / (1d + effective / 100d));
                }
                // Unknown tokens show "?" rather than throwing, so a typo in catalogue text shows
                // up in the game text.
                return "?";
            }), german);
        }

        /// <summary>
        /// Clamps a rolled amount to the range from 0 to the cap chosen by mode. Modes without a
        /// cap and unrecognised modes get an infinite cap, so only the lower bound of 0 applies.
        /// </summary>
        private static double Effective(double amount, string mode, BalanceLimits limits)
        {
            // Assigned in every switch branch. The default branch also covers an empty mode.
            double cap;
            // Modes are compared exactly, so "Cost" is not "cost". It falls to the default branch
            // and gets no cap there.
            switch (mode)
            {
                // The shared cost-reduction percent is used as the cap directly. Example: a limit
                // of 60 clamps an amount of 75 to 60 and leaves 40 at 40.
                case "cost": cap = limits.CostReductionPercent; break;
                // The cap is the allowed increase above the baseline. Example: a maximum cost
                // multiplier of 1.5 gives a cap of 50.
                case "costUp": cap = (limits.MaximumCostMultiplier - 1d) * 100d; break;
                // The cap is how far a stat may drop before reaching its floor. Example: a floor
                // multiplier of 0.25 gives a cap of 75.
                case "statDown": cap = (1d - limits.StatFloorMultiplier) * 100d; break;
                // Example: a movement limit of 20 clamps an amount of 30 to 20, so {plus5} then
                // shows 6.
                case "movement": cap = limits.MovementSpeedPercent; break;
                // Attack-speed limit as the cap. Example: a limit of 50 leaves amount 25
                // unchanged, and {faster2} shows 1.6.
                case "speed": cap = limits.AttackSpeedPercent; break;
                // Damage reduction respects both the reduction cap and the stat floor, whichever
                // is lower. Example: cap 80 with floor 0.3 gives 70.
                case "reduction": cap = Math.Min(limits.DamageReductionPercent, (1d - limits.StatFloorMultiplier) * 100d); break;
                // Shared resource-bonus limit. Example: a limit of 40 turns amount 55 into 40, and
                // {plus100} then shows 140.
                case "yield": cap = limits.ResourceBonusPercent; break;
                // "fixedNN" modes put the cap in the mode name itself. Example: "fixed85" gives 85
                // and "fixed0_5" does not parse. An empty mode or any other text gives no cap.
                default: double explicitCap; cap = mode.StartsWith("fixed", StringComparison.Ordinal) && double.TryParse(mode.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out explicitCap) ? explicitCap : double.PositiveInfinity; break;
            }
            // Negative rolls show as 0, so examples never turn a bonus into a penalty.
            return Math.Max(0, Math.Min(amount, cap));
        }

        /// <summary>
        /// One sentence about the shared or fixed cap for this mode. Returns an empty string for
        /// modes without a cap.
        /// </summary>
        private static string LimitNote(string mode, BalanceLimits limits, bool german)
        {
            // Passing double.MaxValue through Effective yields the cap itself. Example: mode
            // "fixed80" gives 80.
            var cap = PercentageText.Number(Effective(double.MaxValue, mode, limits), german);
            // The cap is formatted once, in the chosen language, before the switch. costUp and
            // statDown format their own multiplier instead, and the default branch uses the cap
            // only for "fixed" modes.
            switch (mode)
            {
                // Quotes the same cost-reduction percent that Effective uses, so the sentence
                // matches the cap applied to {minus…} tokens in the example.
                case "cost": return german ? "Gemeinsame Kostenreduktion: höchstens " + cap + "% laut Servereinstellung." : "Combined cost reduction: at most " + cap + "% with the server's settings.";
                // costUp and statDown sentences quote the multiplier as a percentage of the
                // baseline rather than the cap. Example: multiplier 1.5 shows as 150%.
                case "costUp": return german ? "Kosten steigen insgesamt höchstens auf " + PercentageText.Number(limits.MaximumCostMultiplier * 100d, true) + "% des Ausgangswerts." : "Total costs cannot exceed " + PercentageText.Number(limits.MaximumCostMultiplier * 100d, false) + "% of the baseline.";
                // A floor multiplier of 0.25 is quoted as 25% of the baseline, while Effective's
                // cap for the same limits is 75.
                case "statDown": return german ? "Der Wert bleibt mindestens bei " + PercentageText.Number(limits.StatFloorMultiplier * 100d, true) + "% des Ausgangswerts." : "The value stays at least at " + PercentageText.Number(limits.StatFloorMultiplier * 100d, false) + "% of the baseline.";
                // Movement and speed sentences put a '+' before the number because these caps
                // limit bonuses.
                case "movement": return german ? "Alle Bewegungsboni teilen sich die Servergrenze von +" + cap + "%." : "Movement bonuses share the server cap of +" + cap + "%.";
                // Uses the attack-speed limit for every "speed" row, including work and bow-draw
                // perks, because those rows share this mode.
                case "speed": return german ? "Alle entsprechenden Geschwindigkeitsboni teilen sich die Servergrenze von +" + cap + "%." : "Relevant speed bonuses share the server cap of +" + cap + "%.";
                // The quoted number is the smaller of the damage-reduction percent and the
                // stat-floor headroom, so it can be below the server's damage-reduction setting.
                case "reduction": return german ? "Gleichartige Reduktionen werden gemeinsam begrenzt: effektiv höchstens " + cap + "%." : "Reductions of the same type are capped together: effectively at most " + cap + "%.";
                // Resource-bonus limit, as used by the yield rows natures_favor and earths_bounty.
                case "yield": return german ? "Gemeinsamer Ressourcenbonus: höchstens +" + cap + "% laut Servereinstellung." : "Combined resource bonus: at most +" + cap + "% with the server's settings.";
                // Only "fixed" modes get a fixed-limit sentence. Other modes with no case here get
                // no note at all.
                default: if (!mode.StartsWith("fixed", StringComparison.Ordinal)) return ""; return german ? "Für diese Wirkung gilt eine feste Grenze von " + cap + "%." : "This effect has a fixed limit of " + cap + "%.";
            }
        }

        /// <summary>
        /// Maps a catalogue category key to a display label. Keys are case-sensitive. Any key not
        /// listed, including "equipment" and an empty key, falls through to the Equipment label.
        /// </summary>
        private static string Category(string key, bool german)
        {
            // Every case returns directly, so the German flag is the only other input.
            switch (key)
            {
                // The catalogue key is "damage", but the label reads Offense/Angriff.
                case "damage": return german ? "Angriff" : "Offense";
                case "defense": return german ? "Schutz" : "Defense";
                case "stamina": return german ? "Ausdauer" : "Stamina";
                case "magic": return german ? "Magie" : "Magic";
                case "movement": return german ? "Bewegung" : "Movement";
                // "work" covers tool actions such as building and reach, and "gather" covers
                // harvesting and pickup. They get separate labels.
                case "work": return german ? "Handwerk" : "Work";
                case "gather": return german ? "Ressourcen" : "Gathering";
                case "fishing": return german ? "Angeln" : "Fishing";
                case "farming": return german ? "Pflanzen" : "Farming";
                case "survival": return german ? "Überleben" : "Survival";
                // Also reached by expansion perks whose GuideCategory key is not in this list.
                default: return german ? "Ausrüstung" : "Equipment";
            }
        }

        /// <summary>
        /// Builds the catalogue. Order matters: base entries come first, then overrides by indexer
        /// or +=, then the expansion perks. Add throws on a duplicate id. The indexer throws if an
        /// overridden id was never added.
        /// </summary>
        private static IReadOnlyDictionary<string, Entry> CreateEntries()
        {
            // Ordinal comparer: ids match case-sensitively, character by character, in the lookups
            // from SummaryTemplate and Describe.
            var result = new Dictionary<string, Entry>(StringComparer.Ordinal);
            // Central insert. Dictionary.Add throws on a repeated id, so each id may be added only
            // once, including the expansion ids.
            void add(string id, string category, string germanSummary, string when, string germanWhen, string example, string germanExample, string mode = "", string notes = "", string germanNotes = "")
            {
                // Fields without an argument keep their empty defaults. The optional mode and
                // notes parameters also default to empty, which means no cap and no perk-specific
                // notes.
                result.Add(id, new Entry {
                    Category = category, GermanSummary = germanSummary, When = when, GermanWhen = germanWhen, Example = example, GermanExample = germanExample,
                    Mode = mode, Notes = notes, GermanNotes = germanNotes });
            }
            // For flat stat perks. The example reads "<baseline> <unit> <subject> becomes
            // {plusN|minusN} <unit>". Example: baseline 10, unit kg, reduce true gives "10 kg item
            // weight becomes {minus10} kg.".
            void addStat(string id, string category, string summary, string subject, string germanSubject, string mode = "", double baseline = 100d, bool reduce = false, string unit = "", string germanUnit = "")
            {
                // The baseline is written with invariant formatting. Its '.' becomes '_' so the
                // token fits the Tokens pattern. Example: 0.5 becomes {plus0_5}.
                var baseText = baseline.ToString("0.###", CultureInfo.InvariantCulture);
                // Example: baseline 300 with reduce false gives "{plus300}", and baseline 2 with
                // reduce true gives "{minus2}".
                var replacement = "{" + (reduce ? "minus" : "plus") + baseText.Replace('.', '_') + "}";
                // Every stat entry starts with the same equipped/held trigger sentence. Some ids
                // get a more specific trigger later in CreateEntries.
                add(id, category, summary, "While this item is equipped; a tool must be held.", "Solange dieser Gegenstand ausgerüstet ist; ein Werkzeug muss in der Hand sein.",
                    baseText + " " + (unit.Length > 0 ? unit + " " : "") + subject + " becomes " + replacement + (unit.Length > 0 ? " " + unit : "") + ".",
                    baseText + " " + (germanUnit.Length > 0 ? germanUnit + " " : "") + germanSubject + " werden zu " + replacement + (germanUnit.Length > 0 ? " " + germanUnit : "") + ".", mode, "", "");
            }
            // For conditional direct-hit bonuses. These use no cap mode, so the example shows the
            // full rolled bonus on a 100-damage hit.
            void addDirect(string id, string summary, string when, string germanWhen, string category = "damage")
            {
                // There is no cap mode, so with amount 35 the example reads that a 100-damage hit
                // becomes 135. Every addDirect row shares the same note about direct hits.
                add(id, category, summary, when, germanWhen, "If the condition is met, a 100-damage direct hit becomes {plus100} before enemy defenses.", "Ist die Bedingung erfüllt, werden aus einem direkten Treffer mit 100 Schaden {plus100} vor der Gegnerabwehr.", "", "Direct hits are hits from your own attack. Ongoing burning/poison and secondary perk hits do not activate this bonus.", "Direkte Treffer stammen aus deinem eigenen Angriff. Laufender Feuer-/Giftschaden und zusätzliche Perk-Treffer lösen diesen Bonus nicht aus.");
            }
            // For cost reductions. Mode "cost" applies the shared cost-reduction cap. A resource
            // given as "Eitr" files the entry under magic; anything else goes under stamina.
            void addCost(string id, string summary, string when, string germanWhen, string resource = "stamina", string germanResource = "Ausdauer")
            {
                // Example: effective 30 gives {minus20} = 14.
                add(id, resource == "Eitr" ? "magic" : "stamina", summary, when, germanWhen, "An action costing 20 " + resource + " costs {minus20} with this perk alone.", "Eine Aktion für 20 " + germanResource + " kostet mit diesem Perk allein {minus20}.", "cost", "", "");
            }
            // For recovery-rate perks. Penalties use statDown so the stat floor limits them.
            // Bonuses have no cap. The resource text picks the category: Eitr goes to magic,
            // health to survival, anything else to stamina.
            void addRegen(string id, string summary, string when, string germanWhen, string resource, string germanResource, bool reduce = false)
            {
                // Example: amount 40 without reduce makes {plus10} show 14. With reduce and a
                // floor multiplier of 0.25 (cap 75), amount 40 makes {minus10} show 6.
                add(id, resource == "Eitr" ? "magic" : resource == "health" ? "survival" : "stamina", summary, when, germanWhen, "If you normally recover 10 " + resource + " in an interval, you recover {" + (reduce ? "minus" : "plus") + "10} in that same interval.", "Erholst du in einem Zeitraum normalerweise 10 " + germanResource + ", sind es im selben Zeitraum {" + (reduce ? "minus" : "plus") + "10}.", reduce ? "statDown" : "", "Changes recovery speed, not your maximum pool. Existing food/status effects remain; this does not remove the normal delay before recovery starts.", "Ändert die Erholungsgeschwindigkeit, nicht deinen Maximalwert. Nahrung und Statuseffekte bleiben erhalten; die normale Wartezeit vor der Erholung entfällt dadurch nicht.");
            }
            // For barrier perks. The example uses a 100 HP baseline and the given duration in
            // seconds. No cap mode is used.
            void addBarrier(string id, string summary, string when, string germanWhen, int duration)
            {
                // {part100} is effective% of 100, so amount 15 shows 15. The duration is an
                // integer written straight into the text, not a token.
                add(id, "defense", summary, when, germanWhen, "With 100 maximum HP, the shield absorbs up to {part100} damage and lasts " + duration + " s.", "Bei 100 maximalen LP absorbiert der Schutz bis zu {part100} Schaden und hält " + duration + " s.", "", "A barrier absorbs damage; it does not heal. Multiple barriers keep the strongest remaining amount instead of adding together.", "Eine Barriere fängt Schaden ab; sie heilt nicht. Mehrere Barrieren behalten den stärksten verbleibenden Schutz, statt sich zu addieren.");
            }
            // For stamina-restore perks. Mode fixed100 keeps the example at or below a full
            // 100-stamina pool.
            void addStamina(string id, string summary, string when, string germanWhen)
            {
                // fixed100 clamps the amount to at most 100, so {part100} never goes past a full
                // 100-stamina pool. Example: amount 25 shows 25.
                add(id, "stamina", summary, when, germanWhen, "With 100 maximum stamina, activation restores {part100} stamina, up to your maximum.", "Bei 100 maximaler Ausdauer stellt die Auslösung {part100} Ausdauer wieder her, höchstens bis zu deinem Maximum.", "fixed100", "", "");
            }
            // For repair perks. The percentage applies to missing durability, and fixed100 limits
            // the example so it never goes past full durability.
            void addRepairRate(string id, string summary, string when, string germanWhen)
            {
                // Example: amount 50 makes {part40} show 20 and {repair60_100} show 80. Amount 150
                // is clamped to 100, giving 40 and 100.
                add(id, "equipment", summary, when, germanWhen, "At 60/100 durability, 40 is missing: restore {part40}, reaching {repair60_100}/100.", "Bei 60/100 Haltbarkeit fehlen 40: Du erhältst {part40} zurück und erreichst {repair60_100}/100.", "fixed100", "The percentage applies to missing durability, not maximum durability.", "Der Prozentsatz gilt für fehlende Haltbarkeit, nicht für die maximale Haltbarkeit.");
            }

            // No mode, so there is no cap and no limit note. The example reads "100 physical
            // damage becomes {plus100}.", and amount 20 shows 120. Its trigger is replaced later.
            addStat("razor_edge", "damage", "+{amount}% physischer Waffenschaden", "physical damage", "physischer Schaden", "", 100d, false, "", "");
            // Both its trigger and its notes are replaced further down in CreateEntries.
            addStat("runic_potency", "magic", "+{amount}% vorhandener Elementarschaden", "existing elemental damage", "vorhandener Elementarschaden", "", 100d, false, "", "");
            // addCost files this under stamina because the category comes from the resource, not
            // from the weapon.
            addCost("efficient_strikes", "-{amount}% Ausdauerkosten für Angriffe", "When attacking with the weapon.", "Beim Angriff mit der Waffe.", "stamina");
            // "speed" mode: {faster2} divides 2 s by 1 + effective/100. Example: with a speed cap
            // of 50, amount 25 shows 1.6.
            add("quickstrike", "damage", "+{amount}% Nahkampf-Animationstempo", "During this weapon's melee attack animation.", "Während der Nahkampf-Angriffsanimation dieser Waffe.", "A 2 s attack animation takes {faster2} s. This is not a promise of the same DPS increase.", "Eine 2-s-Angriffsanimation dauert {faster2} s. Das ist keine Zusage für denselben DPS-Zuwachs.", "speed", "", "");
            // Same speed-mode token as quickstrike. Amount 60 with a speed cap of 50 is clamped to
            // 50, so {faster2} shows about 1.333.
            add("quick_draw", "damage", "+{amount}% Bogenspann-Tempo", "When drawing this bow.", "Beim Spannen dieses Bogens.", "A 2 s full draw takes about {faster2} s; arrow damage itself is unchanged.", "Vollständiges Spannen über 2 s dauert etwa {faster2} s; der Pfeilschaden selbst bleibt gleich.", "speed", "", "");
            // Mode "cost" clamps the reload reduction with the shared cost-reduction cap and adds
            // the cost sentence. Example: effective 25 makes {minus4} show 3.
            add("rapid_reload", "damage", "-{amount}% Armbrust-Nachladezeit", "When reloading this crossbow.", "Beim Nachladen dieser Armbrust.", "A 4 s reload takes {minus4} s.", "Nachladen über 4 s dauert {minus4} s.", "cost", "", "");
            // Standard addCost row. Effective 20 turns the 20-stamina example into 16.
            addCost("steady_aim", "-{amount}% Ausdauer beim Zielen", "While holding an aimed shot.", "Während du einen gezielten Schuss hältst.", "stamina");
            // Passing "Eitr" as the resource files this row under magic, and the 20-point example
            // names Eitr in both languages.
            addCost("eitr_efficiency", "-{amount}% Eitr-Kosten", "When using this item's Eitr-consuming action.", "Bei einer Aktion dieses Gegenstands, die Eitr verbraucht.", "Eitr", "Eitr");
            // Uses addDirect's default-style damage category and its uncapped 100-damage example.
            addDirect("punishing_blows", "+{amount}% Direktschaden gegen taumelnde Gegner", "The enemy is staggered when your hit arrives.", "Der Gegner taumelt beim Eintreffen deines Treffers.", "damage");
            // No mode, so any rolled amount is shown in full. Its notes are set later in
            // CreateEntries.
            addStat("crushing_force", "damage", "+{amount}% Taumelaufbau pro direktem Treffer", "stagger buildup", "Taumelaufbau", "", 100d, false, "", "");
            // Baseline 20: "20 block armor becomes {plus20}.", so amount 50 shows 30. Its trigger
            // is replaced later.
            addStat("duelists_guard", "defense", "+{amount}% Blockrüstung dieses Gegenstands", "block armor", "Blockrüstung", "", 20d, false, "", "");
            // Its trigger is replaced later by the item-property sentence.
            addStat("reinforced", "equipment", "+{amount}% maximale Haltbarkeit", "maximum durability", "maximale Haltbarkeit", "", 100d, false, "", "");
            // statDown: with a floor multiplier of 0.25 the amount is clamped at 75, so {minus10}
            // shows at least 2.5 kg.
            addStat("lightweight", "equipment", "-{amount}% Gewicht dieses Gegenstands", "item weight", "Gegenstandsgewicht", "statDown", 10d, true, "kg", "kg");
            // No mode: {part100} shows the rolled amount, so amount 30 shows 30 Frost damage.
            add("frostbound", "magic", "+{amount}% Grundschaden zusätzlich als Frost", "On attacks with this weapon, based on its attack damage before Weldero bonuses.", "Bei Angriffen mit dieser Waffe, ausgehend vom Angriffsschaden vor Weldero-Boni.", "A 100-damage baseline adds {part100} Frost damage before resistance. It does not multiply other added elements.", "100 Grundschaden erzeugen zusätzlich {part100} Frostschaden vor Resistenzen. Andere zusätzliche Elemente werden nicht mitmultipliziert.", "", "", "");
            // Same structure as frostbound, with Fire in place of Frost.
            add("emberbound", "magic", "+{amount}% Grundschaden zusätzlich als Feuer", "On attacks with this weapon, based on its attack damage before Weldero bonuses.", "Bei Angriffen mit dieser Waffe, ausgehend vom Angriffsschaden vor Weldero-Boni.", "A 100-damage baseline adds {part100} Fire damage before resistance. Valheim applies fire damage through its burning system.", "100 Grundschaden erzeugen zusätzlich {part100} Feuerschaden vor Resistenzen. Valheim verarbeitet Feuerschaden über sein Brennsystem.", "", "", "");
            // Both its trigger and its notes are replaced later in CreateEntries.
            addStat("resource_breaker", "gather", "+{amount}% Abbauschaden", "damage to a compatible tree or deposit", "Schaden an einem passenden Baum oder Vorkommen", "", 100d, false, "", "");
            // Standard stamina addCost row for tools.
            addCost("efficient_labor", "-{amount}% Ausdauer bei Werkzeugaktionen", "When this tool performs work.", "Wenn dieses Werkzeug arbeitet.", "stamina");
            // Speed mode again, so the work interval is limited by the attack-speed cap.
            add("swift_labor", "work", "+{amount}% Arbeits-, Bau- und Einholtempo", "When this tool performs work, builds or reels in a fish.", "Beim Arbeiten, Bauen oder Einholen eines Fisches mit diesem Werkzeug.", "A 2 s work interval takes about {faster2} s; material costs remain unchanged.", "Ein Arbeitsintervall von 2 s dauert etwa {faster2} s; Materialkosten bleiben gleich.", "speed", "", "");
            // Baseline 2 m with no cap: amount 50 makes {plus2} show 3 m. Its notes are set later.
            addStat("resource_magnet", "gather", "+{amount}% Aufsammelradius für Holz, Stein und Erz", "pickup radius for wood, stone or ore", "Aufsammelradius für Holz, Stein oder Erz", "", 2d, false, "m", "m");
            // Baseline 4 m with no mode. Amount 25 shows 5 m.
            addStat("extended_reach", "work", "+{amount}% Werkzeugreichweite", "working reach", "Arbeitsreichweite", "", 4d, false, "m", "m");
            // Baseline 300 kg with no mode. Amount 10 makes {plus300} show 330 kg.
            addStat("haulers_strength", "equipment", "+{amount}% Tragkraft", "carry capacity before this perk", "Tragkraft vor diesem Perk", "", 300d, false, "kg", "kg");
            // Same 4 m baseline as extended_reach, in the work category.
            addStat("builders_reach", "work", "+{amount}% Bau- und Reparaturreichweite", "building/repair reach", "Bau-/Reparaturreichweite", "", 4d, false, "m", "m");
            // addCost with the default stamina resource, filed under stamina.
            addCost("green_hands", "-{amount}% Ausdauer beim Pflanzen", "When placing a valid plant; all seeds are still required.", "Beim Setzen einer gültigen Pflanze; alle Samen werden weiterhin benötigt.", "stamina");
            // Category stamina, not fishing, because addCost picks it from the resource.
            addCost("patient_angler", "-{amount}% Ausdauer beim Einholen", "While reeling with this fishing rod.", "Beim Einholen mit dieser Angel.", "stamina");
            // Baseline 10 m in the fishing category. Amount 40 shows 14 m.
            addStat("long_cast", "fishing", "+{amount}% Wurfweite und maximale Schnurlänge", "horizontal cast distance", "horizontale Wurfweite", "", 10d, false, "m", "m");
            // Baseline 20 armor. Its trigger is replaced later together with thin_plating.
            addStat("fortified", "defense", "+{amount}% Rüstung dieses Gegenstands", "armor on this item", "Rüstung auf diesem Gegenstand", "", 20d, false, "", "");
            // Baseline 100 with no cap. Amount 12 shows 112.
            addStat("vitality", "survival", "+{amount}% maximale LP aus Basis und Nahrung", "maximum HP before this perk", "maximale LP vor diesem Perk", "", 100d, false, "", "");
            // Same shape as vitality, for stamina.
            addStat("endurance", "stamina", "+{amount}% maximale Ausdauer aus Basis und Nahrung", "maximum stamina before this perk", "maximale Ausdauer vor diesem Perk", "", 100d, false, "", "");
            // Its notes are set later with the sentence about food granting no Eitr.
            addStat("runic_reservoir", "magic", "+{amount}% vorhandenes Eitr aus Nahrung", "food Eitr", "Eitr aus Nahrung", "", 100d, false, "", "");
            // Resource "health" files this row under survival.
            addRegen("recovery", "+{amount}% LP-Erholung", "While equipped and health regeneration is active.", "Solange ausgerüstet und die LP-Erholung aktiv ist.", "health", "LP", false);
            // Resource "stamina" files this row under stamina.
            addRegen("second_wind", "+{amount}% Ausdauer-Erholung", "While equipped and stamina regeneration is active.", "Solange ausgerüstet und die Ausdauer-Erholung aktiv ist.", "stamina", "Ausdauer", false);
            // Resource "Eitr" files this row under magic.
            addRegen("runic_flow", "+{amount}% Eitr-Erholung", "While equipped with an existing Eitr pool.", "Solange ausgerüstet und ein Eitr-Vorrat vorhanden ist.", "Eitr", "Eitr", false);
            // Movement mode with a 5 m/s baseline. Example: a movement cap of 20 clamps amount 30
            // to 20, so {plus5} shows 6.
            addStat("fleetfoot", "movement", "+{amount}% Geh- und Lauftempo", "walking/running speed", "Geh-/Lauftempo", "movement", 5d, false, "m/s", "m/s");
            // Standard stamina addCost row.
            addCost("tireless", "-{amount}% Ausdauer beim Sprinten", "While sprinting.", "Beim Sprinten.", "stamina");
            // Standard stamina addCost row.
            addCost("nimble", "-{amount}% Ausdauer beim Ausweichen", "When performing a dodge roll.", "Beim Ausführen einer Ausweichrolle.", "stamina");
            // Standard stamina addCost row.
            addCost("springstep", "-{amount}% Ausdauer beim Springen", "When jumping; jump height is unchanged.", "Beim Springen; die Sprunghöhe bleibt gleich.", "stamina");
            // Standard stamina addCost row.
            addCost("riverstride", "-{amount}% Ausdauer beim Schwimmen", "While swimming.", "Beim Schwimmen.", "stamina");
            // Standard stamina addCost row. The trigger text carries the extra sentence about
            // noise and visibility.
            addCost("quiet_steps", "-{amount}% Ausdauer beim Schleichen", "While sneaking; this perk does not change noise or visibility.", "Beim Schleichen; dieser Perk ändert weder Geräusche noch Sichtbarkeit.", "stamina");
            // Each row is id suffix, English name and German prefix. The German prefix is joined
            // straight onto "schaden", for example "Feuerschaden". All wards share the "reduction"
            // cap.
            foreach (var ward in new[] { new[] { "fire", "Fire", "Feuer" }, new[] { "frost", "Frost", "Frost" }, new[] { "lightning", "Lightning", "Blitz" },
                new[] { "poison", "Poison", "Gift" }, new[] { "spirit", "Spirit", "Geist" }, new[] { "blunt", "Blunt", "Stumpf" },
                new[] { "slash", "Slash", "Hieb" }, new[] { "pierce", "Pierce", "Stich" } })
                add("ward_" + ward[0], "defense", "-{amount}% eingehender " + ward[2] + "schaden", "When you take " + ward[1] + " damage, after native resistance.", "Wenn du " + ward[2] + "schaden erleidest, nach der normalen Resistenz.", "If 100 " + ward[1] + " damage remains after resistance, this perk reduces it to {minus100} before later defenses.", "Bleiben nach Resistenz 100 " + ward[2] + "schaden übrig, reduziert dieser Perk sie auf {minus100} vor weiterer Abwehr.", "reduction", "", "");
            // Written directly with mode "cost", so the shared cost-reduction cap limits the
            // fall-damage example. Amount 40 shows 60.
            add("soft_landing", "defense", "-{amount}% Fallschaden", "When taking damage from a fall.", "Wenn ein Sturz Fallschaden verursacht.", "A fall that would deal 100 damage deals {minus100} with this perk alone.", "Ein Sturz mit 100 Fallschaden verursacht mit diesem Perk allein {minus100}.", "cost", "", "");
            // Standard stamina addCost row for blocking.
            addCost("efficient_guard", "-{amount}% Ausdauer beim Blocken", "When blocking an incoming attack.", "Beim Blocken eines eingehenden Angriffs.", "stamina");
            // statDown: the stat floor, not the reduction cap, limits the knockback example. A
            // floor of 0.25 keeps {minus100} at 25 or more.
            add("firm_grip", "defense", "-{amount}% Rückstoß beim Blocken", "While blocking an incoming attack.", "Beim Blocken eines eingehenden Angriffs.", "A knockback force of 100 becomes {minus100}; this is not damage reduction.", "Eine Rückstoßkraft von 100 wird zu {minus100}; das ist keine Schadensreduktion.", "statDown", "", "");
            // The German summary holds {cooldown}, which Expand fills from the rolled "cooldown"
            // value. Describe also adds its own cooldown sentence.
            add("stormspark", "magic", "Direkter Treffer: {amount}% Schaden als Kettenblitz; {cooldown} s Abklingzeit", "After a direct hit deals health damage, a lightning hit seeks one other enemy within 8 m of the impact.", "Nachdem ein direkter Treffer LP-Schaden verursacht hat, sucht ein Blitz einen weiteren Gegner innerhalb von 8 m um den Einschlag.", "A hit that actually dealt 100 damage sends {part100} Lightning damage to one nearby enemy, before that enemy's resistance.", "Ein Treffer mit tatsächlich 100 Schaden sendet {part100} Blitzschaden an einen nahen Gegner, vor dessen Resistenz.", "", "", "");
            // Standard addDirect row with a health-threshold condition.
            addDirect("executioner", "+{amount}% Direktschaden gegen Gegner unter 20% LP", "The enemy has less than 20% of its maximum HP before the hit.", "Der Gegner hat vor dem Treffer weniger als 20% seiner maximalen LP.", "damage");
            // {part20} shows effective% of 20, so amount 40 shows 8 Eitr.
            add("runic_reserve", "magic", "Jeder 5. manuelle Zauber: {amount}% ausgegebenes Eitr zurück", "Every fifth manually cast spell with this item. Attacks by summoned creatures and automatic perk effects do not add casts.", "Bei jedem fünften manuell gewirkten Zauber mit diesem Gegenstand. Angriffe beschworener Wesen und automatische Perk-Effekte zählen nicht als weitere Zauber.", "If that cast actually spent 20 Eitr, it refunds {part20} Eitr, up to your maximum.", "Hat dieser Zauber tatsächlich 20 Eitr verbraucht, erhältst du {part20} Eitr zurück, höchstens bis zum Maximum.", "", "", "");
            // Notes are given directly here, unlike the addStat rows that get theirs through later
            // assignments.
            add("veinbreaker", "gather", "Jeder 6. erfolgreiche Abbau-Treffer: +{amount}% Abbauschaden", "Every sixth successful gathering strike with this tool.", "Bei jedem sechsten erfolgreichen Abbau-Treffer mit diesem Werkzeug.", "On the sixth strike, 100 gathering damage becomes {plus100}; the other five strikes do not gain this bonus.", "Beim sechsten Treffer werden aus 100 Abbauschaden {plus100}; die anderen fünf Treffer erhalten diesen Bonus nicht.", "", "Tool tier is unchanged: this cannot mine materials your tool cannot normally mine.", "Die Werkzeugstufe bleibt gleich: Damit kannst du keine Rohstoffe abbauen, für die dein Werkzeug zu schwach ist.");
            // Two ids with identical text. Both use the shared resource-bonus cap.
            foreach (var nature in new[] { "natures_favor", "earths_bounty" })
                add(nature, "gather", "+{amount}% durchschnittlicher Ertrag natürlicher Ressourcen", "When eligible natural resource drops are first created by gathering.", "Wenn beim Abbauen erstmals passende natürliche Ressourcen entstehen.", "Over many equivalent drops totaling 100 baseline resources, expect about {plus100} resources; a single drop can differ.", "Über viele gleichartige Drops mit insgesamt 100 Grundressourcen sind etwa {plus100} Ressourcen zu erwarten; ein einzelner Drop kann abweichen.", "yield", "Dropped or stored items cannot be picked up repeatedly to multiply them.", "Abgelegte oder gelagerte Gegenstände lassen sich durch erneutes Aufheben nicht vervielfachen.");
            // {amount} is followed by " m", so it is printed as a plain number of metres rather
            // than as a percentage.
            add("master_repair", "work", "Reparatur: bis zu 3 eigene Bauteile innerhalb von {amount} m", "After a successful manual repair, including the original repaired piece in the limit of three.", "Nach einer erfolgreichen manuellen Reparatur; das zuerst reparierte Teil zählt zu den maximal drei Teilen.", "Repair one damaged wall: eligible owned pieces within {amount} m can also be repaired, up to 3 pieces total.", "Repariere eine beschädigte Wand: Passende eigene Bauteile innerhalb von {amount} m werden mitrepariert, höchstens 3 Teile insgesamt.", "", "", "");
            // Four-second barrier. Its notes are extended later with the Yggdrasil's Shelter
            // sentence.
            addBarrier("emergency_ward", "Treffer lässt dich unter 30% LP: {amount}% Maximal-LP als Barriere für 4 s", "A damaging hit leaves you alive with less than 30% HP.", "Ein Schadenstreffer lässt dich mit weniger als 30% LP am Leben.", 4);
            // Movement mode. add gives empty notes, and they are set later with the Bifrost Stride
            // sentence.
            add("windstep", "movement", "Ausweichen: +{amount}% Tempo für 2 s", "After a successful dodge; the short boost starts immediately.", "Nach einer erfolgreichen Ausweichrolle; der kurze Schub beginnt sofort.", "After rolling, 5 m/s movement becomes {plus5} m/s for 2 s.", "Nach der Rolle werden aus 5 m/s Bewegungstempo für 2 s {plus5} m/s.", "movement", "", "");
            // Its notes are extended later with the Heimdall's Bastion sentence.
            addBarrier("runic_guard", "Blocken: {amount}% Maximal-LP als Barriere für 4 s", "After a successful block with this shield.", "Nach einem erfolgreichen Block mit diesem Schild.", 4);
            // fixed100 restore row. Amount 30 makes {part100} show 30.
            addStamina("second_breath", "Unter 20% Ausdauer: {amount}% maximale Ausdauer zurück", "After spending stamina leaves you below 20% of your maximum.", "Wenn Ausdauerverbrauch dich unter 20% deines Maximums bringt.");
            // health resource, so the category is survival.
            addRegen("calm_heart", "8 s unversehrt: +{amount}% LP-Erholung", "You have taken no health damage for at least 8 s.", "Du hast seit mindestens 8 s keinen LP-Schaden erlitten.", "health", "LP", false);
            // health resource, so the category is survival.
            addRegen("patient_recovery", "Unter 50% LP: +{amount}% LP-Erholung", "Your health is below half of your maximum.", "Deine LP liegen unter der Hälfte deines Maximums.", "health", "LP", false);
            // stamina resource, so the category is stamina.
            addRegen("deep_breath", "Unter 40% Ausdauer: +{amount}% Ausdauer-Erholung", "Your current stamina is below 40% of your maximum.", "Deine aktuelle Ausdauer liegt unter 40% deines Maximums.", "stamina", "Ausdauer", false);
            // Reduction mode: the smaller of the reduction cap and the floor headroom clamps the
            // stagger example.
            add("steady_foothold", "defense", "Nach erlittenem Schaden: -{amount}% Taumelaufbau für 4 s", "After you take health damage; protects against subsequent stagger buildup for 4 s.", "Nachdem du LP-Schaden erlitten hast; schützt 4 s lang gegen folgenden Taumelaufbau.", "During the buff, an incoming hit with 100 stagger buildup causes {minus100}. Its HP damage is unchanged by this perk.", "Während des Effekts verursacht ein Treffer mit 100 Taumelaufbau nur {minus100}. Sein LP-Schaden bleibt durch diesen Perk unverändert.", "reduction", "", "");
            // A stamina recovery bonus whose condition depends on health.
            addRegen("travelers_vigor", "Über 80% LP: +{amount}% Ausdauer-Erholung", "Your current health is above 80% of your maximum.", "Deine aktuellen LP liegen über 80% deines Maximums.", "stamina", "Ausdauer", false);
            // No mode: {part100} shows the full rolled amount for each of the up to three targets.
            add("thors_judgment", "magic", "Jeder 6. direkte Treffer: {amount}% Blitzschaden gegen bis zu 3 Gegner", "Every sixth acknowledged direct hit; targets must be within 8 m of the impact, and cooldown must be ready.", "Bei jedem sechsten bestätigten direkten Treffer; Ziele müssen innerhalb von 8 m um den Einschlag sein und die Abklingzeit muss bereit sein.", "A sixth hit that actually dealt 100 damage sends {part100} Lightning damage to each of up to 3 nearby enemies before resistance.", "Ein sechster Treffer mit tatsächlich 100 Schaden sendet vor Resistenzen je {part100} Blitzschaden an bis zu 3 nahe Gegner.", "", "", "");
            // Example: amount 10 with a server healing limit of 5 makes {part100} show 10 and
            // {healing100} show min(10, 3) = 3.
            add("fenrirs_hunger", "survival", "Heilung: {amount}% des tatsächlich verursachten Direktschadens", "After your direct hit damages an enemy.", "Nachdem dein direkter Treffer einem Gegner Schaden zugefügt hat.", "At 100 maximum HP, a 100-damage hit requests {part100} healing. If the shared budget is unused, at most {healing100} HP is healed in that second.", "Bei 100 maximalen LP fordert ein Treffer mit 100 Schaden {part100} Heilung an. Bei ungenutztem gemeinsamem Budget werden in dieser Sekunde höchstens {healing100} LP geheilt.", "", "This shares a healing budget with other capped perk healing: the server limit applies, never more than 3% maximum HP per second.", "Teilt ein Heilungsbudget mit anderen begrenzten Perk-Heilungen: Es gilt die Servergrenze, niemals mehr als 3% der maximalen LP pro Sekunde.");
            // {boss} in the summary is the raw rolled boss value. Example: amount 50 and boss 80
            // make {plus100} show 150 and {boss100} show 180.
            add("fatebreaker", "damage", "Gegner unter 30% LP: +{amount}% Direktschaden; gegen Bosse +{boss}%", "An enemy is below 30% HP before the hit and the cooldown is ready.", "Ein Gegner hat vor dem Treffer unter 30% LP und die Abklingzeit ist bereit.", "A qualifying 100-damage hit becomes {plus100} against a normal enemy, or {boss100} against a boss, before defenses.", "Ein passender Treffer mit 100 Schaden wird vor der Abwehr zu {plus100} gegen normale Gegner oder {boss100} gegen einen Boss.", "", "The boss value replaces the ordinary bonus; the two values do not add together.", "Der Bosswert ersetzt den normalen Bonus; beide Werte werden nicht addiert.");
            // {chance} is read straight from the rolled "chance" value, because named rolled
            // values are matched before computed tokens.
            add("phantom_strike", "damage", "Direkter Treffer: {chance}% Chance auf Zusatztreffer mit {amount}% Schaden", "A direct hit deals health damage, passes its independent chance roll and has a ready cooldown.", "Ein direkter Treffer verursacht LP-Schaden, besteht seinen eigenen Chancenwurf und hat eine bereite Abklingzeit.", "A hit that actually dealt 100 damage has a {chance}% chance to create another {part100}-damage hit before defenses.", "Ein Treffer mit tatsächlich 100 Schaden hat {chance}% Chance auf einen weiteren Treffer mit {part100} Schaden vor der Abwehr.", "", "The chance shown here is activation chance, not PQS or the item's drop chance. Extra hits cannot start a chain of more perk effects.", "Die hier gezeigte Chance ist die Auslösechance, nicht PQS oder die Dropchance des Items. Zusatztreffer lösen keine endlose Kette weiterer Perk-Effekte aus.");
            // No mode, so the radius and the hit count are fixed text and only {part100} varies.
            add("winter_sovereign", "magic", "Jeder 8. direkte Treffer: {amount}% Frostschaden im Umkreis von 5 m", "Every eighth acknowledged direct hit when the cooldown is ready.", "Bei jedem achten bestätigten direkten Treffer, wenn die Abklingzeit bereit ist.", "An eighth hit that actually dealt 100 damage releases {part100} Frost damage to nearby enemies within 5 m, before resistance.", "Ein achter Treffer mit tatsächlich 100 Schaden setzt vor Resistenzen {part100} Frostschaden gegen Gegner innerhalb von 5 m frei.", "", "", "");
            // Notes are given directly. The rule against repeated echoes is text only, not
            // computed.
            add("runic_echo", "magic", "Jeder 4. manuelle Angriffszauber: {amount}% Direktschaden erneut", "Every fourth manually cast offensive spell, when that cast's direct damage is confirmed and cooldown is ready.", "Bei jedem vierten manuell gewirkten Angriffszauber, wenn dessen Direktschaden bestätigt und die Abklingzeit bereit ist.", "If that spell hit actually dealt 100 damage, its echo deals {part100} before the enemy's defenses.", "Hat dieser Zaubertreffer tatsächlich 100 Schaden verursacht, verursacht sein Echo {part100} vor der Gegnerabwehr.", "", "Summons, healing and barriers are not repeated. Echo hits cannot trigger more echoes.", "Beschwörungen, Heilung und Barrieren werden nicht wiederholt. Echotreffer lösen keine weiteren Echos aus.");
            // No mode: {part100} shows the rolled amount of the 100 baseline.
            add("ymirs_awakening", "gather", "Jeder 8. Abbau-Treffer: {amount}% Abbauschaden im Umkreis von 3 m", "Every eighth successful gathering strike, if cooldown is ready and targets are eligible natural resources.", "Bei jedem achten erfolgreichen Abbau-Treffer, wenn die Abklingzeit bereit ist und passende natürliche Ressourcen vorhanden sind.", "With 100 native gathering damage, the pulse deals {part100} gathering damage within 3 m.", "Bei 100 normalem Abbauschaden verursacht der Impuls innerhalb von 3 m {part100} Abbauschaden.", "", "The pulse keeps the tool's normal tier and does not bypass protected or ineligible objects.", "Der Impuls behält die normale Werkzeugstufe und umgeht keine geschützten oder ungeeigneten Objekte.");
            // {amount} is followed by '%', so it is formatted as a percentage through
            // PercentageText.
            add("eternal_temper", "equipment", "{amount}% Chance, Haltbarkeitsverlust zu vermeiden", "Each normal event that would consume this item's durability rolls separately.", "Jeder normale Vorgang, der Haltbarkeit verbrauchen würde, würfelt separat.", "A use that normally costs 1 durability costs 0 with {amount}% probability; otherwise its normal wear rules apply.", "Eine Nutzung, die normalerweise 1 Haltbarkeit kostet, kostet mit {amount}% Wahrscheinlichkeit 0; sonst gelten die normalen Verschleißregeln.", "", "This prevents wear; it does not repair damage already present.", "Verhindert Verschleiß; repariert keine bereits fehlende Haltbarkeit.");
            // Uses both {chance} and {part20}. Amount 50 makes the refund show 10.
            add("tireless_creator", "stamina", "Erfolgreiche Arbeit: {chance}% Chance auf {amount}% Ausdauer-Rückerstattung", "After a successful tool action that actually consumed stamina.", "Nach einer erfolgreichen Werkzeugaktion, die tatsächlich Ausdauer verbraucht hat.", "A successful action costing 20 stamina has a {chance}% chance to return {part20} stamina, up to your maximum.", "Eine erfolgreiche Aktion für 20 Ausdauer hat {chance}% Chance, {part20} Ausdauer zurückzugeben, höchstens bis zum Maximum.", "", "", "");
            // Speed mode: the 6 s boost is limited by the attack-speed cap.
            add("runic_momentum", "work", "Jede 5. erfolgreiche Arbeit: +{amount}% Arbeitstempo für 6 s", "Every fifth successful work action, when cooldown is ready; use a tool with this perk to benefit.", "Bei jeder fünften erfolgreichen Arbeitsaktion mit bereiter Abklingzeit; nutze ein Werkzeug mit diesem Perk, um zu profitieren.", "During the 6 s boost, a 2 s work animation takes about {faster2} s.", "Während des 6-s-Schubs dauert eine 2-s-Arbeitsanimation etwa {faster2} s.", "speed", "", "");
            // Same shape as master_repair, with a ten-piece limit in the text.
            add("worldsmith", "work", "Reparatur: bis zu 10 eigene Bauteile innerhalb von {amount} m", "After a successful manual repair, counting the original piece in the ten-piece limit.", "Nach einer erfolgreichen manuellen Reparatur; das zuerst reparierte Teil zählt zum Limit von zehn Teilen.", "Repair one wall: eligible owned pieces within {amount} m are repaired too, up to 10 pieces total.", "Repariere eine Wand: Passende eigene Bauteile innerhalb von {amount} m werden mitrepariert, höchstens 10 Teile insgesamt.", "", "", "");
            // Mode "cost": amount 20 makes {minus90} show 72.
            add("freyrs_garden", "farming", "Linke Umschalttaste: 3×3 pflanzen, -{amount}% Gesamtausdauer", "Hold Left Shift when placing a plant. All nine positions and required seeds must be valid.", "Halte beim Pflanzen die linke Umschalttaste. Alle neun Positionen und die benötigten Samen müssen gültig sein.", "If nine plants would cost 90 stamina, the group costs {minus90}. Each plant still consumes its seeds.", "Würden neun Pflanzen 90 Ausdauer kosten, kostet die Gruppe {minus90}. Jede Pflanze verbraucht weiterhin ihre Samen.", "cost", "", "");
            // {amount} is followed by '%', so it shows as a percentage.
            add("aegirs_favor", "fishing", "Fang: {amount}% Chance auf einen zusätzlichen gleichen Fisch", "After a fish is successfully caught.", "Nachdem ein Fisch erfolgreich gefangen wurde.", "Catch one fish: with {amount}% probability, receive one additional fish of the same kind.", "Fange einen Fisch: Mit {amount}% Wahrscheinlichkeit erhältst du einen weiteren Fisch derselben Art.", "", "", "");
            // Six-second barrier. Its trigger states priority over Emergency Ward.
            addBarrier("yggdrasils_shelter", "Treffer lässt dich unter 35% LP: {amount}% Maximal-LP als Barriere für 6 s", "A damaging hit leaves you alive below 35% HP. This takes precedence over Emergency Ward.", "Ein Schadenstreffer lässt dich mit weniger als 35% LP am Leben. Hat Vorrang vor Emergency Ward.", 6);
            // Example: a cost-reduction cap of 25 and a rolled reduction of 10 give {nextDodge20}
            // = 20 × max(0.75, 0.9) = 18. {plus5} uses the movement cap.
            add("bifrost_stride", "movement", "Ausweichen: +{amount}% Tempo für 3 s, nächste Rolle -{reduction}% Ausdauer", "After a dodge with a ready cooldown; the cost reduction is consumed by the next dodge.", "Nach einer Ausweichrolle bei bereiter Abklingzeit; die Kostenreduktion wird mit der nächsten Rolle verbraucht.", "For 3 s, 5 m/s becomes {plus5} m/s. A next dodge normally costing 20 stamina costs {nextDodge20}.", "Für 3 s werden aus 5 m/s {plus5} m/s. Die nächste Rolle für normalerweise 20 Ausdauer kostet {nextDodge20}.", "movement", "The next-dodge discount shares the configured cost-reduction cap.", "Der Rabatt für die nächste Rolle teilt sich die eingestellte Grenze für Kostenreduktion.");
            // No mode. {part100} shows the HP the rescue sets.
            add("einherjars_return", "survival", "Tödlichen Treffer überleben: {amount}% Maximal-LP und 2 s Schutz", "An incoming lethal hit is detected while the character-wide cooldown is ready.", "Ein eingehender tödlicher Treffer wird erkannt, während die charakterweite Abklingzeit bereit ist.", "With 100 maximum HP, the rescue sets you to {part100} HP and protects you for 2 s.", "Bei 100 maximalen LP setzt die Rettung dich auf {part100} LP und schützt dich 2 s lang.", "", "Multiple copies do not grant extra rescues. This is protection from a lethal hit, not a universal recovery from every possible death source.", "Mehrere Exemplare geben keine zusätzlichen Rettungen. Schützt vor einem tödlichen Treffer, ist aber keine universelle Rettung vor jeder denkbaren Todesursache.");
            // Six-second barrier with a three-block window.
            addBarrier("heimdalls_bastion", "3 Blocks in 5 s: {amount}% Maximal-LP als Barriere für 6 s", "Three successful blocks must occur within a 5 s window, with cooldown ready.", "Drei erfolgreiche Blocks müssen innerhalb eines 5-s-Fensters erfolgen, bei bereiter Abklingzeit.", 6);
            // Uses addDirect's shared direct-hit example and notes.
            addDirect("guardians_wrath", "Blocken: nächster direkter Nahkampftreffer in 3 s +{amount}% Schaden", "After a successful block and ready cooldown, land a direct melee hit within 3 s; that hit consumes the bonus.", "Nach erfolgreichem Block und bereiter Abklingzeit: Lande innerhalb von 3 s einen direkten Nahkampftreffer; dieser verbraucht den Bonus.", "damage");
            // Its notes are extended later with the Blunt damage sentence.
            add("runic_rebound", "defense", "Geschoss blocken: {amount}% eingehenden Schaden zurückwerfen", "After successfully blocking an enemy projectile, when cooldown is ready.", "Nach erfolgreichem Block eines gegnerischen Geschosses bei bereiter Abklingzeit.", "A blocked projectile with 100 incoming damage sends {part100} back toward its attacker, before the attacker's defenses.", "Ein geblocktes Geschoss mit 100 eingehendem Schaden sendet {part100} zurück an den Angreifer, vor dessen Abwehr.", "", "Reflected damage cannot activate further perk attacks.", "Reflektierter Schaden löst keine weiteren Perk-Angriffe aus.");
            // fixed100 restore row that shares its cooldown family with second_breath, as stated
            // in the text.
            addStamina("fates_renewal", "Unter 15% Ausdauer: {amount}% maximale Ausdauer zurück", "After stamina use leaves you below 15%. Takes precedence over Second Breath and shares its cooldown family.", "Wenn Ausdauerverbrauch dich unter 15% bringt. Hat Vorrang vor Second Breath und teilt sich dessen Abklingzeitgruppe.");
            // Reduction mode: amount 30 under a higher cap makes {minus100} show 70.
            add("ancient_resolve", "defense", "Nach erlittenem Schaden: -{amount}% Folgeschaden für 4 s", "A hit deals health damage; the reduction protects against subsequent hits for 4 s.", "Ein Treffer verursacht LP-Schaden; die Reduktion schützt 4 s lang vor folgenden Treffern.", "During the buff, 100 incoming damage after resistance becomes {minus100} before later defenses.", "Während des Effekts werden aus 100 eingehendem Schaden nach Resistenz {minus100} vor weiterer Abwehr.", "reduction", "", "");
            // Same {healing100} computation as fenrirs_hunger, from the raw amount.
            add("travelers_mercy", "survival", "Ausweichen: {amount}% maximale LP heilen", "After a dodge, when cooldown is ready.", "Nach einer Ausweichrolle bei bereiter Abklingzeit.", "At 100 maximum HP, the roll requests {part100} healing. With an unused shared budget, at most {healing100} HP is healed in that second.", "Bei 100 maximalen LP fordert die Rolle {part100} Heilung an. Bei ungenutztem gemeinsamem Budget werden in dieser Sekunde höchstens {healing100} LP geheilt.", "", "Shares the capped healing budget with Fenrir's Hunger: the server setting applies, never more than 3% maximum HP per second.", "Teilt das Heilungsbudget mit Fenrir's Hunger: Es gilt die Servereinstellung, niemals mehr als 3% der maximalen LP pro Sekunde.");
            // Longer 12 s variant of calm_heart.
            addRegen("norns_respite", "12 s unversehrt: +{amount}% LP-Erholung", "You have taken no health damage for at least 12 s.", "Du hast seit mindestens 12 s keinen LP-Schaden erlitten.", "health", "LP", false);
            // Reduction mode, applied to stagger buildup.
            add("undying_tenacity", "defense", "Unter 30% LP: -{amount}% eingehender Taumelaufbau", "While your current health is below 30% of your maximum.", "Solange deine aktuellen LP unter 30% deines Maximums liegen.", "A hit with 100 stagger buildup causes {minus100}; HP damage is not reduced by this perk.", "Ein Treffer mit 100 Taumelaufbau verursacht {minus100}; LP-Schaden wird durch diesen Perk nicht reduziert.", "reduction", "", "");
            // statDown with baseline 100 and reduce true. With a floor of 0.25, amount 90 is
            // clamped to 75, so {minus100} shows 25.
            addStat("dulled", "damage", "-{amount}% physischer Schaden und Abbauschaden", "physical or gathering damage", "physischer Schaden oder Abbauschaden", "statDown", 100d, true, "", "");
            // Same statDown penalty shape as dulled. Its trigger is replaced later.
            addStat("faded_runes", "magic", "-{amount}% vorhandener Elementar-Zauberschaden", "existing elemental spell damage", "vorhandener Elementar-Zauberschaden", "statDown", 100d, true, "", "");
            // costUp: a maximum cost multiplier of 1.5 gives cap 50, so amount 70 is clamped to 50
            // and {plus20} shows 30.
            addStat("exhausting", "stamina", "+{amount}% Ausdauerkosten", "stamina cost", "Ausdauerkosten", "costUp", 20d, false, "", "");
            // {slower2} divides 2 s by 1 − effective/100, so amount 20 shows 2.5 s.
            add("sluggish", "damage", "-{amount}% Angriffs-/Arbeitstempo", "During compatible attack and work animations; also slows bow drawing and increases crossbow reload time.", "Bei passenden Angriffs- und Arbeitsanimationen; verlangsamt auch Bogenspannen und verlängert Armbrust-Nachladen.", "A 2 s attack animation takes {slower2} s. Crossbow reload time increases by the penalty percentage instead.", "Eine 2-s-Angriffsanimation dauert {slower2} s. Armbrust-Nachladezeit steigt stattdessen um den Malus-Prozentsatz.", "statDown", "", "");
            // statDown penalty. Its trigger is replaced later.
            addStat("brittle", "equipment", "-{amount}% maximale Haltbarkeit", "maximum durability", "maximale Haltbarkeit", "statDown", 100d, true, "", "");
            // No mode, so the weight increase is uncapped. Amount 50 makes {plus10} show 15 kg.
            addStat("heavy", "equipment", "+{amount}% Gewicht dieses Gegenstands", "item weight", "Gegenstandsgewicht", "", 10d, false, "kg", "kg");
            // statDown with a 5 m/s baseline. Amount 20 shows 4 m/s.
            addStat("restrictive", "movement", "-{amount}% Bewegungstempo", "movement speed", "Bewegungstempo", "statDown", 5d, true, "m/s", "m/s");
            // Block-armor penalty on a 20 baseline. Its trigger is replaced later.
            addStat("poor_guard", "defense", "-{amount}% Blockrüstung dieses Gegenstands", "block armor", "Blockrüstung", "statDown", 20d, true, "", "");
            // Armor penalty on a 20 baseline. Its trigger is replaced later together with
            // fortified.
            addStat("thin_plating", "defense", "-{amount}% Rüstung dieses Gegenstands", "armor on this item", "Rüstung auf diesem Gegenstand", "statDown", 20d, true, "", "");
            // statDown penalty on maximum stamina.
            addStat("draining", "stamina", "-{amount}% maximale Ausdauer", "maximum stamina", "maximale Ausdauer", "statDown", 100d, true, "", "");
            // statDown penalty on maximum HP.
            addStat("frail", "survival", "-{amount}% maximale LP", "maximum HP", "maximale LP", "statDown", 100d, true, "", "");
            // reduce true makes addRegen use statDown and {minus10}.
            addRegen("tiring", "-{amount}% Ausdauer-Erholung", "While this item is equipped.", "Solange dieser Gegenstand ausgerüstet ist.", "stamina", "Ausdauer", true);
            // No mode, so the knockback increase is uncapped.
            addStat("unbalanced", "defense", "+{amount}% erlittener Rückstoß", "incoming knockback force", "erlittene Rückstoßkraft", "", 100d, false, "", "");
            // statDown penalty on a 4 m reach baseline.
            addStat("short_reach", "work", "-{amount}% Werkzeugreichweite", "working reach", "Arbeitsreichweite", "statDown", 4d, true, "m", "m");
            // Penalty addRegen under survival, because the resource is health.
            addRegen("slow_mending", "-{amount}% LP-Erholung", "While this item is equipped.", "Solange dieser Gegenstand ausgerüstet ist.", "health", "LP", true);
            // statDown on a 300 kg baseline. Amount 10 shows 270 kg.
            addStat("burdened", "equipment", "-{amount}% Tragkraft", "carry capacity before this perk", "Tragkraft vor diesem Perk", "statDown", 300d, true, "kg", "kg");
            // No mode, so the damage penalty is shown in full.
            add("vulnerable", "defense", "+{amount}% physischer Schaden nach Resistenz", "When physical damage reaches you, after native resistance.", "Wenn physischer Schaden dich trifft, nach der normalen Resistenz.", "100 remaining physical damage becomes {plus100} before later defenses.", "100 verbleibender physischer Schaden wird zu {plus100} vor weiterer Abwehr.", "", "", "");
            // costUp penalty, clamped by the maximum cost multiplier like exhausting.
            addStat("runic_leak", "magic", "+{amount}% Eitr-Kosten", "Eitr cost", "Eitr-Kosten", "costUp", 20d, false, "", "");
            // Movement mode with the 5 m/s baseline.
            add("work_stride", "movement", "Nach erfolgreicher Arbeit: +{amount}% Tempo für 8 s", "For 8 s after successful work, only while the same tool remains held.", "Für 8 s nach erfolgreicher Arbeit, nur solange dasselbe Werkzeug in der Hand bleibt.", "While carrying that tool after working, 5 m/s becomes {plus5} m/s for 8 s.", "Mit diesem Werkzeug in der Hand werden nach der Arbeit aus 5 m/s für 8 s {plus5} m/s.", "movement", "", "");
            // Bonus addRegen that triggers after work.
            addRegen("work_breath", "Nach erfolgreicher Arbeit: +{amount}% Ausdauer-Erholung für 8 s", "For 8 s after successful work, while the same tool is held.", "Für 8 s nach erfolgreicher Arbeit, solange dasselbe Werkzeug in der Hand bleibt.", "stamina", "Ausdauer", false);
            // Uncapped stamina bonus while the tool is held.
            addStat("work_reserve", "stamina", "+{amount}% maximale Ausdauer mit diesem Werkzeug in der Hand", "maximum stamina before this perk", "maximale Ausdauer vor diesem Perk", "", 100d, false, "", "");
            // statDown on a 10 kg baseline.
            addStat("pack_frame", "equipment", "-{amount}% Gewicht von Materialien, Samen, Ködern und Fischen", "carried materials' weight (equipment unchanged)", "getragenes Materialgewicht (Ausrüstung unverändert)", "statDown", 10d, true, "kg", "kg");
            // fixed85: amount 90 is clamped to 85, so {minus2} shows 0.3 s.
            add("work_recovery", "stamina", "Erfolgreiche Arbeit: -{amount}% verbleibende Ausdauer-Wartezeit", "After successful work, shortens the time still left before stamina recovery starts.", "Nach erfolgreicher Arbeit wird die noch verbleibende Wartezeit bis zur Ausdauer-Erholung verkürzt.", "If 2 s of recovery delay remains, it becomes {minus2} s. The amount recovered per second does not change.", "Bleiben 2 s Erholungspause übrig, werden daraus {minus2} s. Die Erholung pro Sekunde ändert sich nicht.", "fixed85", "", "");
            // Mode "cost" clamps the animation reduction with the cost-reduction cap.
            add("tool_grace", "work", "-{amount}% Zeit zum Ziehen/Wegstecken dieses Werkzeugs", "When equipping or sheathing this tool.", "Beim Ziehen oder Wegstecken dieses Werkzeugs.", "A 2 s equip or sheathe animation takes {minus2} s.", "Eine 2-s-Animation zum Ziehen oder Wegstecken dauert {minus2} s.", "cost", "", "");
            // fixed80: amount 50 makes {minus10} show 5.
            add("tool_care", "equipment", "-{amount}% Haltbarkeitsverbrauch dieses Werkzeugs", "When the tool actually loses durability, after Eternal Temper's avoidance check.", "Wenn das Werkzeug tatsächlich Haltbarkeit verliert, nach der Vermeidungsprüfung von Eternal Temper.", "A work action consuming 10 durability consumes {minus10} instead.", "Eine Arbeitsaktion, die 10 Haltbarkeit verbraucht, verbraucht stattdessen {minus10}.", "fixed80", "", "");
            // Its example is replaced later with a {pickup2} version and its notes are set and
            // extended later.
            addStat("supply_sense", "gather", "+{amount}% Aufsammelradius für Materialien, Samen, Köder und Fische", "eligible supply pickup radius", "Aufsammelradius passender Vorräte", "", 2d, false, "m", "m");
            // addCost with its defaulted stamina resource and category.
            addCost("measured_work", "Nach 3 Arbeitserfolgen: -{amount}% Arbeitsausdauer", "After 3 successful work actions no more than 10 s apart. A tool swap or 10 s idle ends the chain.", "Nach 3 erfolgreichen Arbeitsaktionen mit höchstens 10 s Abstand. Werkzeugwechsel oder 10 s Leerlauf beenden die Serie.");
            // No mode. {part20} shows effective% of 20.
            add("rhythmic_work", "stamina", "Jede 3. erfolgreiche Arbeit: {amount}% Ausdauer zurück", "Every third successful work action; only stamina actually spent by that action counts.", "Bei jeder dritten erfolgreichen Arbeitsaktion; nur die tatsächlich von dieser Aktion verbrauchte Ausdauer zählt.", "If the third action spent 20 stamina, it returns {part20}, up to your maximum.", "Hat die dritte Aktion 20 Ausdauer verbraucht, gibt sie {part20} zurück, höchstens bis zum Maximum.", "", "", "");
            // Standard stamina addCost row.
            addCost("craftsman_trance", "Jede 6. Arbeit: nächste 3 Arbeitskosten -{amount}%", "Every sixth successful action starts three discounted actions if cooldown is ready. Swapping tools or 10 s idle ends the chain.", "Jede sechste erfolgreiche Aktion startet bei bereiter Abklingzeit drei verbilligte Aktionen. Werkzeugwechsel oder 10 s Leerlauf beenden die Serie.", "stamina");
            // fixed100 restore row triggered by work.
            addStamina("field_second_wind", "Jede 8. erfolgreiche Arbeit: {amount}% maximale Ausdauer zurück", "Every eighth successful work action, with cooldown ready.", "Bei jeder achten erfolgreichen Arbeitsaktion mit bereiter Abklingzeit.");
            // No mode: amount 10 makes {plus300} show 330 kg.
            add("steady_supplies", "equipment", "Jede 8. Arbeit: +{amount}% Tragkraft für 12 s", "Every eighth successful work action with cooldown ready; keep holding the same tool.", "Bei jeder achten erfolgreichen Arbeitsaktion mit bereiter Abklingzeit; halte weiterhin dasselbe Werkzeug.", "300 kg carry capacity becomes {plus300} kg for 12 s while that tool remains held.", "300 kg Tragkraft werden für 12 s zu {plus300} kg, solange dasselbe Werkzeug in der Hand bleibt.", "", "", "");
            // fixed100 repair row using the 60/100 durability example.
            addRepairRate("repairing_touch", "Jede 10. Arbeit: {amount}% fehlende Werkzeug-Haltbarkeit reparieren", "Every tenth successful work action, when cooldown is ready.", "Bei jeder zehnten erfolgreichen Arbeitsaktion mit bereiter Abklingzeit.");
            // {amount} is followed by " m", so it shows as plain metres. The 32 m limit is stated
            // only in the notes.
            add("tool_courier", "gather", "Jede 8. Arbeit: bis zu 24 Vorräte aus {amount} m heranziehen", "Every eighth successful work action, with cooldown ready; eligible materials, seeds, bait and fish only.", "Bei jeder achten erfolgreichen Arbeitsaktion mit bereiter Abklingzeit; nur passende Materialien, Samen, Köder und Fische.", "Nearby eligible drops within {amount} m move into normal pickup reach, up to 24 drops per activation.", "Nahe passende Drops innerhalb von {amount} m gelangen in den normalen Aufsammelbereich, höchstens 24 Drops je Auslösung.", "", "Search radius is limited to 32 m. Inventory space, weight, ownership and automatic-pickup rules still apply.", "Suchradius höchstens 32 m. Inventarplatz, Gewicht, Besitz und Regeln für automatisches Aufheben gelten weiterhin.");
            // fixed200 on a 10 baseline: amount 250 is clamped to 200, so {plus10} shows 30.
            addStat("rough_care", "equipment", "+{amount}% Werkzeug-Haltbarkeitsverbrauch", "durability consumed per work action", "Haltbarkeitsverbrauch pro Arbeitsaktion", "fixed200", 10d, false, "", "");
            // costUp: a cost multiplier of 1.5 caps the amount at 50, so {plus2} shows at most 3
            // s.
            add("fumbling", "work", "+{amount}% Zeit zum Ziehen/Wegstecken des Werkzeugs", "When equipping or sheathing this tool.", "Beim Ziehen oder Wegstecken dieses Werkzeugs.", "A 2 s equip or sheathe animation takes {plus2} s.", "Eine 2-s-Animation zum Ziehen oder Wegstecken dauert {plus2} s.", "costUp", "", "");
            // reduce true, so the row uses statDown and the {minus10} example.
            addRegen("short_breath", "Nach Arbeit: -{amount}% Ausdauer-Erholung für 8 s", "For 8 s after successful work, only while the same tool remains held.", "Für 8 s nach erfolgreicher Arbeit, nur solange dasselbe Werkzeug in der Hand bleibt.", "stamina", "Ausdauer", true);
            // No mode, so the weight increase is uncapped.
            addStat("overpacked", "equipment", "+{amount}% Material-, Samen-, Köder- und Fischgewicht", "carried materials' weight (equipment unchanged)", "getragenes Materialgewicht (Ausrüstung unverändert)", "", 10d, false, "kg", "kg");
            // fixed80: amount 90 is clamped to 80, so {minus10} shows 2 m.
            add("muffled_steps", "survival", "-{amount}% Geräuschradius; Grenze 80%", "While worn; enemies can hear your actions over a smaller area.", "Solange getragen; Gegner können deine Aktionen aus einem kleineren Bereich hören.", "A 10 m noise radius becomes {minus10} m. This does not make you invisible.", "Ein Geräuschradius von 10 m wird zu {minus10} m. Das macht dich nicht unsichtbar.", "fixed80", "", "");
            // fixed75: amount 50 makes {minus1} show 0.5. The 0.05 floor appears only in the text.
            add("shadowweave", "survival", "Beim Schleichen: -{amount}% Sichtbarkeit; Grenze 75%", "Only while sneaking; changes the game's visibility factor.", "Nur beim Schleichen; ändert den Sichtbarkeitsfaktor des Spiels.", "A visibility factor of 1 becomes {minus1}, but never less than the game's 0.05 floor. Enemies can still detect you.", "Ein Sichtbarkeitsfaktor von 1 wird zu {minus1}, jedoch nie niedriger als die Spielgrenze 0,05. Gegner können dich weiterhin entdecken.", "fixed75", "", "");
            // fixed150: amount 200 is clamped to 150, so {plus2} shows 5 m.
            add("featherbound", "movement", "+{amount}% Sprunghöhe; gemeinsame Grenze +150%", "On a normal jump while this item is worn.", "Bei einem normalen Sprung, solange dieser Gegenstand getragen wird.", "A 2 m native jump rises about {plus2} m. This increases height, not jump stamina cost.", "Ein normaler 2-m-Sprung steigt etwa {plus2} m hoch. Das erhöht die Höhe, nicht die Ausdauerkosten.", "fixed150", "", "");
            // fixed100: amount 100 makes {plus20} show 40 minutes.
            add("slow_feast", "survival", "+{amount}% Nahrungsdauer; Grenze +100%", "While worn, slows the normal decay of food time.", "Solange getragen, läuft die normale Nahrungszeit langsamer ab.", "A food lasting 20 minutes lasts {plus20} minutes if this bonus stays equipped throughout.", "Nahrung für 20 Minuten hält {plus20} Minuten, wenn dieser Bonus währenddessen durchgehend ausgerüstet bleibt.", "fixed100", "", "");
            // fixed85 on a 100 s baseline.
            add("rain_shedding", "survival", "-{amount}% Nass-Dauer; Grenze 85%", "While worn and Wet; the effect expires faster when it is no longer being refreshed by water or rain.", "Solange getragen und Nass aktiv ist; der Effekt endet schneller, wenn Wasser oder Regen ihn nicht mehr erneuern.", "After leaving the water, a remaining 100 s Wet effect expires in about {minus100} s under unchanged conditions.", "Nach Verlassen des Wassers enden verbleibende 100 s Nass unter gleichbleibenden Bedingungen nach etwa {minus100} s.", "fixed85", "", "");
            // fixed100 on a 10-minute baseline.
            add("camp_memory", "survival", "+{amount}% nächste Ausgeruht-Dauer; Grenze +100%", "At the next application or refresh of Rested while this item is worn.", "Beim nächsten Erhalten oder Erneuern von Ausgeruht, solange der Gegenstand getragen wird.", "A 10-minute Rested duration becomes {plus10} minutes on that application.", "Eine Ausgeruht-Dauer von 10 Minuten wird bei dieser Anwendung zu {plus10} Minuten.", "fixed100", "Extends the duration, not the strength of Rested's health or stamina regeneration bonus.", "Verlängert die Dauer, nicht die Stärke der LP- oder Ausdauer-Erholung von Ausgeruht.");
            // fixed80: amount 80 makes {plus2} show 3.6.
            add("measured_parry", "defense", "+{amount}% Schild-Parierbonus; Grenze +80%", "On a correctly timed block with a shield that supports parrying.", "Bei einem rechtzeitig ausgeführten Block mit einem Schild, der Parieren unterstützt.", "A native ×2 parry bonus becomes ×{plus2}. It does not increase the time window for parrying.", "Ein normaler Parierbonus von ×2 wird zu ×{plus2}. Das Zeitfenster zum Parieren wird nicht länger.", "fixed80", "", "");
            // Standard stamina addCost row.
            addCost("longstride", "Nach 4 s Laufen: -{amount}% Sprungausdauer", "Run continuously for at least 4 s before the jump.", "Laufe vor dem Sprung mindestens 4 s ohne Unterbrechung.", "stamina");
            // Movement mode with the 5 m/s baseline.
            add("rainwalker", "movement", "Während Nass: +{amount}% Bewegungstempo", "Only while the native Wet status is active.", "Nur solange der normale Status Nass aktiv ist.", "While Wet, 5 m/s becomes {plus5} m/s. When Wet ends, this extra speed ends too.", "Während Nass werden aus 5 m/s {plus5} m/s. Endet Nass, endet auch dieses zusätzliche Tempo.", "movement", "", "");
            // Standard stamina addCost row.
            addCost("anchor_stance", "1,5 s still blocken: -{amount}% Block-Ausdauer", "Remain grounded and stationary while blocking for at least 1.5 s.", "Bleibe auf dem Boden mindestens 1,5 s lang beim Blocken stehen.", "stamina");
            // Bonus addRegen under survival.
            addRegen("breath_of_hearth", "Beim Ausruhen: +{amount}% LP-Erholung", "Only while the native Resting condition is active, not simply while the longer Rested buff is active.", "Nur während des normalen Zustands Ausruhen, nicht allein durch den länger anhaltenden Bonus Ausgeruht.", "health", "LP", false);
            // Bonus addRegen under stamina.
            addRegen("guard_focus", "Blocken: +{amount}% Ausdauer-Erholung für 6 s", "For 6 s after a successful block, if cooldown was ready.", "Für 6 s nach erfolgreichem Block, wenn die Abklingzeit bereit war.", "stamina", "Ausdauer", false);
            // fixed150, the same cap as featherbound.
            add("skyward_leap", "movement", "Ein Extrasprung pro Landung mit +{amount}% Höhe", "Press jump while airborne, with enough stamina and a ready cooldown. Landing or swimming resets the extra-jump allowance.", "Drücke in der Luft Springen, bei genügend Ausdauer und bereiter Abklingzeit. Landen oder Schwimmen erneuert die Erlaubnis für einen Extrasprung.", "If a normal jump rises 2 m, this extra jump can add about {plus2} m from its takeoff point, within the shared height cap.", "Steigt ein normaler Sprung 2 m hoch, kann dieser Extrasprung ab seinem Absprungpunkt etwa {plus2} m hinzufügen, innerhalb der gemeinsamen Höhengrenze.", "fixed150", "Requires the normal affordable jump stamina cost. It does not grant unlimited flight; Featherbound and this bonus share a +150% height cap.", "Erfordert die normalen, bezahlbaren Sprung-Ausdauerkosten. Kein unbegrenzter Flug; Featherbound und dieser Bonus teilen sich eine Höhengrenze von +150%.");
            // {oath100} uses the raw amount: amount 20 shows 15 and amount 10 shows 10.
            add("oathkeepers_reserve", "stamina", "Blocken: {amount}% geblockter Schaden als Ausdauer", "A successful block prevents physical or elemental damage, with cooldown ready.", "Ein erfolgreicher Block verhindert physischen oder Elementarschaden, bei bereiter Abklingzeit.", "With 100 maximum stamina and 100 damage actually blocked, restore at most {oath100} stamina.", "Bei 100 maximaler Ausdauer und tatsächlich 100 geblocktem Schaden erhältst du höchstens {oath100} Ausdauer zurück.", "", "One activation is limited to 15% maximum stamina. Blocked damage is not the same as stamina spent blocking.", "Eine Auslösung ist auf 15% der maximalen Ausdauer begrenzt. Geblockter Schaden ist nicht dasselbe wie beim Blocken verbrauchte Ausdauer.");
            // Bonus addRegen under stamina.
            addRegen("storm_step", "Ausweichen: +{amount}% Ausdauer-Erholung für 4 s", "For 4 s after a dodge with ready cooldown.", "Für 4 s nach einer Ausweichrolle bei bereiter Abklingzeit.", "stamina", "Ausdauer", false);
            // Mode "cost": with cap 50, amount 60 is clamped to 50, so {minus100} shows 50 and
            // {poise100} shows 15.
            add("valkyrie_poise", "defense", "-{amount}% Fallschaden; Landen kann Ausdauer erstatten", "Fall-damage reduction is always available while equipped. Only the stamina refund needs a ready cooldown.", "Die Fallschadenreduktion gilt immer, solange ausgerüstet. Nur die Ausdauer-Rückerstattung benötigt eine bereite Abklingzeit.", "With 100 maximum stamina, a 100-damage fall becomes {minus100}; 30% of prevented damage refunds up to {poise100} stamina if ready.", "Bei 100 maximaler Ausdauer werden aus 100 Fallschaden {minus100}; 30% des verhinderten Schadens erstatten bei Bereitschaft bis zu {poise100} Ausdauer.", "cost", "Refund is at most 20% maximum stamina. Other fall-damage protection may also affect the damage prevented.", "Rückerstattung höchstens 20% der maximalen Ausdauer. Weiterer Fallschutz kann den verhinderten Schaden ebenfalls beeinflussen.");
            // Standard addDirect row.
            addDirect("opening_cut", "Gegner über 90% LP: +{amount}% Direktschaden", "The enemy has more than 90% HP immediately before the hit.", "Der Gegner hat unmittelbar vor dem Treffer mehr als 90% LP.", "damage");
            // Standard addDirect row.
            addDirect("desperate_edge", "Eigene Ausdauer unter 25%: +{amount}% Direktschaden", "Your stamina is below 25% when the attack hits.", "Deine Ausdauer liegt beim Treffer unter 25%.", "damage");
            // Standard addDirect row.
            addDirect("farshot", "Schuss ab 15 m: +{amount}% Direktschaden", "The projectile travels at least 15 m from its launch point to the impact point.", "Das Geschoss legt vom Abschusspunkt bis zum Einschlag mindestens 15 m zurück.", "damage");
            // Standard addDirect row.
            addDirect("point_blank", "Schuss bis 5 m: +{amount}% Direktschaden", "The impact is at most 5 m from the projectile's launch point.", "Der Einschlag ist höchstens 5 m vom Abschusspunkt des Geschosses entfernt.", "damage");
            // Standard addDirect row.
            addDirect("ambushers_edge", "Unalarmierter Gegner: +{amount}% Direktschaden", "The enemy's AI is not alerted before the hit.", "Der Gegner ist vor dem Treffer noch nicht alarmiert.", "damage");
            // Standard addDirect row.
            addDirect("retaliation_edge", "Nach erlittenem LP-Schaden: +{amount}% Direktschaden für 4 s", "You actually lost health to damage within the last 4 s; a fully absorbed hit does not qualify.", "Du hast in den letzten 4 s tatsächlich LP durch Schaden verloren; vollständig abgefangener Schaden zählt nicht.", "damage");
            // Standard addDirect row.
            addDirect("guardbreaker", "Blockender Gegner: +{amount}% Direktschaden", "The target is a humanoid currently blocking. Its ordinary block still resolves.", "Das Ziel ist ein Humanoider, der gerade blockt. Sein normaler Block wird weiterhin ausgewertet.", "damage");
            // Passes "magic" as the category, so the label is Magic/Magie.
            addDirect("spellbattery", "Über 80% Eitr: +{amount}% direkter Zauberschaden", "Your Eitr is above 80% of its maximum when the spell hits.", "Dein Eitr liegt beim Zaubertreffer über 80% seines Maximums.", "magic");
            // Standard addDirect row.
            addDirect("followthrough", "Zielwechsel innerhalb von 3 s: nächster Direkttreffer +{amount}%", "After confirmed direct damage, hit a different enemy within 3 s. That next hit consumes the bonus.", "Nach bestätigtem Direktschaden: Triff innerhalb von 3 s einen anderen Gegner. Dieser nächste Treffer verbraucht den Bonus.", "damage");
            // Standard addDirect row.
            addDirect("tyrs_measure", "Unter 50% eigenen LP: +{amount}% direkter Bossschaden", "Your HP is below 50%, the target is a boss, and cooldown is ready.", "Deine LP liegen unter 50%, das Ziel ist ein Boss und die Abklingzeit ist bereit.", "damage");
            // Standard addDirect row.
            addDirect("bloodstar", "Direkter Kill: +{amount}% Direktschaden für 6 s", "Kill an enemy with a direct hit, with cooldown ready. Kills made during this buff and secondary-effect kills cannot refresh it.", "Besiege einen Gegner mit einem direkten Treffer bei bereiter Abklingzeit. Kills während dieses Effekts sowie Kills durch Zusatzeffekte erneuern ihn nicht.", "damage");
            // {eitr20} uses the raw amount: amount 30 shows 6, and amount 150 gives 30, which is
            // limited to 20.
            add("runesurge", "magic", "Direkter Zaubertreffer: {amount}% verbrauchtes Eitr zurück", "A manually cast offensive spell deals confirmed direct damage, and cooldown is ready.", "Ein manuell gewirkter Angriffszauber verursacht bestätigten Direktschaden und die Abklingzeit ist bereit.", "At 100 maximum Eitr, a successful cast that spent 20 Eitr refunds at most {eitr20} Eitr.", "Bei 100 maximalem Eitr erstattet ein erfolgreicher Zauber mit 20 Eitr Verbrauch höchstens {eitr20} Eitr.", "", "Total refund is limited to 20% maximum Eitr per manual cast. Multiple hits from that cast do not duplicate its expenditure.", "Gesamtrückerstattung höchstens 20% des maximalen Eitr je manuellem Zauber. Mehrere Treffer desselben Zaubers vervielfachen seinen Verbrauch nicht.");
            // fixed80 on a 10 m baseline.
            add("quiet_construction", "work", "-{amount}% Geräuschradius beim Bauen, Reparieren und Abreißen", "During the hammer's successful placement, repair or removal actions.", "Bei erfolgreichen Bau-, Reparatur- oder Abrissaktionen des Hammers.", "A construction action heard over 10 m is heard over {minus10} m instead.", "Eine Bauaktion, die über 10 m hörbar ist, ist stattdessen über {minus10} m hörbar.", "fixed80", "", "");
            // Standard stamina addCost row.
            addCost("careful_demolition", "-{amount}% Ausdauer beim erfolgreichen Abreißen", "When a building piece is successfully removed with this hammer.", "Wenn mit diesem Hammer erfolgreich ein Bauteil entfernt wird.", "stamina");
            // Standard stamina addCost row.
            addCost("leveling_focus", "-{amount}% Ausdauer beim Einebnen", "When the hoe's level-ground action succeeds.", "Wenn die Einebnen-Aktion der Hacke gelingt.", "stamina");
            // Standard stamina addCost row.
            addCost("raising_focus", "-{amount}% Ausdauer beim Bodenanheben", "When the hoe raises ground; stone costs remain unchanged.", "Wenn die Hacke Boden anhebt; Steinkosten bleiben unverändert.", "stamina");
            // Standard stamina addCost row.
            addCost("seed_focus", "-{amount}% Ausdauer beim Pflanzen", "When planting an actual plant; all seeds are still consumed normally.", "Beim Setzen einer tatsächlichen Pflanze; alle Samen werden weiterhin normal verbraucht.", "stamina");
            // Standard stamina addCost row.
            addCost("cultivation_focus", "-{amount}% Ausdauer beim Kultivieren", "When the cultivator performs a native soil-cultivation action.", "Wenn der Kultivator eine normale Boden-Kultivierungsaktion ausführt.", "stamina");
            // fixed150 on a 5 m baseline.
            add("luring_glimmer", "fishing", "+{amount}% Fisch-Anlockradius", "Around this rod's float, with bait appropriate for the fish.", "Rund um den Schwimmer dieser Angel, mit zum Fisch passendem Köder.", "A 5 m native attraction radius becomes {plus5} m. An incompatible bait still does not work.", "Ein normaler Anlockradius von 5 m wird zu {plus5} m. Unpassender Köder funktioniert weiterhin nicht.", "fixed150", "", "");
            // {plus0_5} parses as 0.5. Amount 100 under fixed200 shows 1 s.
            add("hook_window", "fishing", "+{amount}% Zeitfenster zum Anhaken", "When a fish nibbles with compatible bait; manually react inside the enlarged window.", "Wenn ein Fisch bei passendem Köder anbeißt; reagiere manuell innerhalb des vergrößerten Zeitfensters.", "The native 0.5 s hook window becomes {plus0_5} s.", "Das normale Zeitfenster von 0,5 s zum Anhaken wird zu {plus0_5} s.", "fixed200", "", "");
            // {amount} is followed by '%', so it shows as a percentage.
            add("bait_keeper", "fishing", "Fang: {amount}% Chance, einen Köder zurückzuerhalten", "After a successful catch, if that cast consumed a bait item.", "Nach einem erfolgreichen Fang, wenn dieser Wurf einen Köder verbraucht hat.", "Catch a fish using one bait: with {amount}% probability, receive that one bait back.", "Fange einen Fisch mit einem Köder: Mit {amount}% Wahrscheinlichkeit erhältst du diesen einen Köder zurück.", "", "A failed cast or released fish does not refund bait.", "Ein fehlgeschlagener Wurf oder freigelassener Fisch erstattet keinen Köder.");
            // fixed100 restore row.
            addStamina("restoration_reserve", "Manuell reparieren: {amount}% maximale Ausdauer zurück", "After a successful manual repair, while below maximum stamina and cooldown is ready.", "Nach einer erfolgreichen manuellen Reparatur, unter maximaler Ausdauer und bei bereiter Abklingzeit.");
            // fixed75: amount 40 makes {minus100} show 60.
            add("fortress_oath", "work", "Neue eigene Bauteile: -{amount}% Trefferschaden", "New owned building pieces placed with this hammer keep this protection.", "Neue eigene Bauteile, die mit diesem Hammer gesetzt werden, behalten diesen Schutz.", "A protected new wall hit for 100 damage takes {minus100}; older walls do not gain it just because you equip this hammer.", "Eine geschützte neue Wand erleidet bei 100 Trefferschaden nur {minus100}; ältere Wände erhalten den Schutz nicht allein durch Ausrüsten des Hammers.", "fixed75", "", "");
            // fixed95: amount 100 is clamped to 95, so {minus100} shows 5.
            add("weatherseal", "work", "Neue eigene Bauteile: -{amount}% Wetterschaden", "New owned pieces placed with this hammer keep reduced weather wear.", "Neue eigene Teile, die mit diesem Hammer gesetzt werden, behalten verringerten Wetterverschleiß.", "100 weather damage to a protected piece becomes {minus100}. Unsupported pieces can still collapse.", "100 Wetterschaden an einem geschützten Teil werden zu {minus100}. Ungestützte Teile können weiterhin einstürzen.", "fixed95", "", "");
            // fixed100 repair row.
            addRepairRate("artisan_renewal", "Manuell reparieren: {amount}% fehlende Hammer-Haltbarkeit zurück", "After a successful manual building repair, when the hammer is damaged and cooldown is ready.", "Nach erfolgreicher manueller Baureparatur, wenn der Hammer beschädigt und die Abklingzeit bereit ist.");
            // fixed85 on a 100-minute baseline.
            add("verdant_clock", "farming", "Neue Pflanzen: -{amount}% Wachstumszeit", "Plants placed with this cultivator retain the bonus; climate, soil, space and health requirements still apply.", "Mit diesem Kultivator gesetzte Pflanzen behalten den Bonus; Klima-, Boden-, Platz- und Gesundheitsanforderungen gelten weiterhin.", "A new crop with 100 minutes of normal growth needs {minus100} minutes if growing conditions stay valid.", "Eine neue Pflanze mit 100 Minuten normaler Wachstumszeit benötigt bei gültigen Wachstumsbedingungen {minus100} Minuten.", "fixed85", "", "");
            // fixed35: amount 50 is clamped to 35, so {minus2} shows 1.3 m.
            add("deep_roots", "farming", "Neue Pflanzen: -{amount}% benötigter Wachstumsradius", "Plants placed with this cultivator retain a smaller required grow radius.", "Mit diesem Kultivator gesetzte Pflanzen behalten einen kleineren benötigten Wachstumsradius.", "A plant requiring a 2 m grow radius needs {minus2} m; this is radius, not a guaranteed center-to-center planting distance.", "Eine Pflanze mit 2 m benötigtem Wachstumsradius benötigt {minus2} m; das ist der Radius, keine garantierte Pflanzdistanz von Mitte zu Mitte.", "fixed35", "Other plants, sunlight, soil and biome requirements can still prevent growth.", "Andere Pflanzen, Sonnenlicht, Boden und Biom können Wachstum weiterhin verhindern.");
            // fixed80: {part100} shows at most 80 minutes.
            add("harvest_moon", "farming", "Pflanzen: bis zu 6 nahe Pflanzen um {amount}% Wachstum voranbringen", "After planting with cooldown ready; only nearby owned healthy plants qualify, once each per activation.", "Nach dem Pflanzen bei bereiter Abklingzeit; nur nahe eigene gesunde Pflanzen zählen, jede einmal je Auslösung.", "A nearby plant with 100 minutes of baseline growth time is advanced by {part100} minutes, up to 6 plants.", "Eine nahe Pflanze mit 100 Minuten Grundwachstumszeit wird um {part100} Minuten vorangebracht, bis zu 6 Pflanzen.", "fixed80", "", "");
            // fixed250: amount 300 is clamped to 250, so {plus2} shows 7 m.
            add("unbroken_line", "fishing", "+{amount}% Dehnweg der Angelschnur vor dem Reißen", "While a fish pulls on this rod's line.", "Wenn ein Fisch an der Schnur dieser Angel zieht.", "A native break-distance tolerance of 2 m becomes {plus2} m. This does not remove the need to reel the fish in.", "Eine normale Reißdistanz-Toleranz von 2 m wird zu {plus2} m. Du musst den Fisch weiterhin einholen.", "fixed250", "", "");
            addCost("stillwater_pact", "Kämpfender Fisch: -{amount}% Angel-Ausdauer", "Only while a hooked fish is struggling.", "Nur solange ein angehakter Fisch sich wehrt.");
            addStamina("tidal_memory", "Fang: {amount}% maximale Ausdauer zurück", "After a successful fish catch, with cooldown ready.", "Nach einem erfolgreichen Fischfang mit bereiter Abklingzeit.");
            add("hooked_fortune", "fishing", "Passendes Anbeißen: {amount}% Chance auf automatisches Anhaken", "A compatible-bait fish nibbles and the cooldown is ready.", "Ein Fisch beißt bei passendem Köder an und die Abklingzeit ist bereit.", "Each eligible nibble has {amount}% chance to hook the fish for you; you still reel and land it yourself.", "Jedes passende Anbeißen hat {amount}% Chance, den Fisch für dich anzuhaken; du holst ihn weiterhin selbst ein und fängst ihn.", "", "", "");
            // Each row is id, English action, German action and fixed cap. The radius token also
            // limits the example to 8 m, so a high cap can still show at most 8.
            foreach (var hoe in new[] { new[] { "earthshaper", "level-ground", "Einebnen", "180" }, new[] { "pathfinder", "paint-ground", "Bodenbemalen", "250" }, new[] { "terraced_wisdom", "smoothing", "Glätten", "180" } })
                add(hoe[0], "work", "+{amount}% Radius beim " + hoe[2] + "; höchstens 8 m", "When performing a " + hoe[1] + " action with this hoe.", "Bei einer Aktion zum " + hoe[2] + " mit dieser Hacke.", "A native 2 m brush radius becomes {radius2} m. The chosen center must still be within normal tool reach.", "Ein normaler Pinselradius von 2 m wird zu {radius2} m. Die gewählte Mitte muss weiterhin in normaler Werkzeugreichweite liegen.", "fixed" + hoe[3], "You must have building permission across the entire expanded area.", "Du benötigst Bauberechtigung für die gesamte vergrößerte Fläche.");
            // fixed250 on a 1 m baseline. Unlike the hoe loop's {radius2}, {plus1} has no 8 m
            // limit.
            add("stoneweaver", "work", "+{amount}% Bodenhöhe je bezahlter Anheben-Aktion", "When raising ground with this hoe; native terrain limits still apply.", "Beim Bodenanheben mit dieser Hacke; normale Geländegrenzen gelten weiterhin.", "A paid action normally raising the ground 1 m raises it by up to {plus1} m, subject to terrain limits.", "Eine bezahlte Aktion, die normalerweise 1 m anhebt, hebt bis zu {plus1} m an, abhängig von Geländegrenzen.", "fixed250", "Stone costs remain; this does not grant free terrain changes.", "Steinkosten bleiben bestehen; Geländeänderungen werden dadurch nicht kostenlos.");
            // Standard addDirect row.
            addDirect("flanking_edge", "Von hinten: +{amount}% direkter Nahkampfschaden", "You strike from the enemy's rear 120-degree arc.", "Du triffst aus dem hinteren 120-Grad-Bereich des Gegners.", "damage");
            // Standard addDirect row.
            addDirect("dueling_edge", "Einzelgegner: +{amount}% direkter Nahkampfschaden", "Your target is the only living hostile enemy within 6 m of you.", "Dein Ziel ist der einzige lebende feindliche Gegner innerhalb von 6 m um dich.", "damage");
            // Standard addDirect row.
            addDirect("surrounded_edge", "3+ Gegner in 8 m: +{amount}% direkter Nahkampfschaden", "At least three living hostile enemies are within 8 m of you.", "Mindestens drei lebende feindliche Gegner sind innerhalb von 8 m um dich.", "damage");
            // Standard addDirect row.
            addDirect("relentless_edge", "Gleicher Gegner in 3 s: +{amount}% direkter Nahkampfschaden", "Hit the same enemy you last dealt confirmed direct damage to, within 3 s. Repeated hits do not stack this bonus higher.", "Triff innerhalb von 3 s denselben Gegner, dem du zuletzt bestätigten Direktschaden zugefügt hast. Wiederholte Treffer stapeln diesen Bonus nicht höher.", "damage");
            // No mode or notes are passed, so the defaults leave it uncapped with no extra notes.
            add("grounded_impact", "damage", "+{amount}% Nahkampf-Rückstoß gegen Gegner am Boden", "Your melee attack hits an enemy that is on the ground.", "Dein Nahkampfangriff trifft einen Gegner, der auf dem Boden steht.", "A knockback force of 20 becomes {plus20}. Actual displacement still depends on the enemy's mass and resistance.", "Eine Rückstoßkraft von 20 wird zu {plus20}. Die tatsächliche Verschiebung hängt weiterhin von Masse und Resistenz des Gegners ab.");
            // fixed85: {part20} shows at most 17.
            add("martial_rhythm", "stamina", "Jeder 3. bezahlte Nahkampfangriff mit Treffer: {amount}% Ausdauer zurück", "Every third manual melee attack that costs stamina and deals confirmed direct enemy damage.", "Bei jedem dritten manuellen Nahkampfangriff, der Ausdauer kostet und bestätigten direkten Gegnerschaden verursacht.", "If the third qualifying attack spent 20 stamina, recover {part20}. Hitting several enemies still counts as one attack.", "Hat der dritte passende Angriff 20 Ausdauer verbraucht, erhältst du {part20} zurück. Mehrere getroffene Gegner zählen weiterhin als ein Angriff.", "fixed85", "", "");
            // Standard addDirect row.
            addDirect("highground", "Schuss von mindestens 3 m höher: +{amount}% Direktschaden", "The projectile's launch point is at least 3 m above its impact point.", "Der Abschusspunkt des Geschosses liegt mindestens 3 m über seinem Einschlagspunkt.", "damage");
            // Standard addDirect row.
            addDirect("giant_hunter", "Gegner mit 3× deinen Maximal-LP: +{amount}% direkter Geschossschaden", "The enemy's maximum HP is at least three times your maximum HP; current missing health is irrelevant.", "Die maximalen LP des Gegners sind mindestens dreimal so hoch wie deine maximalen LP; aktuell fehlende LP sind unerheblich.", "damage");
            // Standard addDirect row.
            addDirect("airborne_hunter", "Gegner in der Luft: +{amount}% direkter Geschossschaden", "The projectile hits an enemy that is neither grounded nor swimming.", "Das Geschoss trifft einen Gegner, der weder am Boden steht noch schwimmt.", "damage");
            // Standard addDirect row.
            addDirect("steady_release", "Über 50% Ausdauer und 8 s unversehrt: +{amount}% Geschossschaden", "At impact, your stamina exceeds 50% and you have taken no health damage for at least 8 s.", "Beim Einschlag hast du mehr als 50% Ausdauer und seit mindestens 8 s keinen LP-Schaden erlitten.", "damage");
            // No mode, so the stagger bonus is shown in full.
            add("pinning_shot", "damage", "Schuss ab 15 m: +{amount}% Taumelaufbau", "The projectile hits at least 15 m from its launch point.", "Das Geschoss trifft mindestens 15 m von seinem Abschusspunkt entfernt.", "At the required distance, 100 stagger buildup becomes {plus100}. The enemy loses no extra HP from this perk.", "Bei erforderlicher Distanz werden aus 100 Taumelaufbau {plus100}. Der Gegner verliert durch diesen Perk keine zusätzlichen LP.", "", "", "");
            // fixed85: {part20} shows at most 17.
            add("shield_breath", "stamina", "Gegner blocken: {amount}% verbrauchte Block-Ausdauer zurück", "After a successful enemy block with cooldown ready. The game decides block success before the refund.", "Nach erfolgreichem Gegnerblock bei bereiter Abklingzeit. Das Spiel entscheidet den Blockerfolg vor der Rückerstattung.", "If a successful block spent 20 stamina, recover {part20}, up to your maximum.", "Hat ein erfolgreicher Block 20 Ausdauer verbraucht, erhältst du {part20} zurück, höchstens bis zum Maximum.", "fixed85", "", "");
            // fixed100 repair row.
            addRepairRate("shield_mending", "Gegner blocken: {amount}% fehlende Schild-Haltbarkeit zurück", "After successfully blocking an enemy with this shield, with cooldown ready.", "Nach erfolgreichem Block eines Gegners mit diesem Schild bei bereiter Abklingzeit.");
            // No mode. {part100} shows the full rolled amount.
            add("shield_rebuke", "magic", "Nahkampf blocken: {amount}% geblockter Schaden als Frost zurück", "Successfully block an enemy melee attack with cooldown ready; uses damage actually stopped by the block.", "Blocke erfolgreich einen gegnerischen Nahkampfangriff bei bereiter Abklingzeit; nutzt tatsächlich vom Block verhinderten Schaden.", "Blocking 100 damage sends {part100} Frost damage to the attacker before frost resistance.", "100 geblockter Schaden senden {part100} Frostschaden an den Angreifer, vor Frostresistenz.", "", "This return hit cannot activate further perk attacks.", "Dieser Gegentreffer löst keine weiteren Perk-Angriffe aus.");
            // fixed85 with the notes parameters left at their defaults.
            add("shield_composure", "stamina", "Geschoss blocken: -{amount}% verbleibende Ausdauer-Wartezeit", "After successfully blocking an enemy projectile with cooldown ready.", "Nach erfolgreichem Block eines gegnerischen Geschosses bei bereiter Abklingzeit.", "If 2 s remains before stamina starts recovering, the block reduces it to {minus2} s.", "Verbleiben 2 s bis zum Beginn der Ausdauer-Erholung, verkürzt der Block sie auf {minus2} s.", "fixed85");
            // Standard addDirect row.
            addDirect("parry_riposte", "Parieren: +{amount}% direkter Nahkampfschaden für 4 s", "Successfully time an enemy shield block with cooldown ready. Keep the same shield equipped during the 4 s bonus.", "Pariere erfolgreich einen Gegner mit dem Schild bei bereiter Abklingzeit. Behalte während des 4-s-Bonus denselben Schild ausgerüstet.", "damage");
            // magic category addDirect row.
            addDirect("wet_conduit", "Nasser Gegner: +{amount}% direkter Zauberschaden", "The enemy already has the game's Wet status before impact.", "Der Gegner hat vor dem Einschlag bereits den normalen Status Nass.", "magic");
            // magic category addDirect row.
            addDirect("cinder_hunter", "Brennender Gegner: +{amount}% direkter Zauberschaden", "The enemy already has the game's Burning status before impact.", "Der Gegner hat vor dem Einschlag bereits den normalen Status Brennen.", "magic");
            // magic category addDirect row.
            addDirect("frozen_focus", "Frostverlangsamter Gegner: +{amount}% direkter Zauberschaden", "The enemy already has the game's Frost slow before impact; simply dealing Frost damage on this hit is not enough.", "Der Gegner ist vor dem Einschlag bereits durch den normalen Frosteffekt verlangsamt; Frostschaden erst mit diesem Treffer reicht nicht aus.", "magic");
            // magic category addDirect row.
            addDirect("arcane_precision", "Über 75% LP und 50% Eitr: +{amount}% direkter Zauberschaden", "At impact, your HP exceeds 75% and your Eitr exceeds 50% of their maxima.", "Beim Einschlag liegen deine LP über 75% und dein Eitr über 50% ihrer Maximalwerte.", "magic");
            // fixed100 repair row.
            addRepairRate("spell_repair", "Direkter Zaubertreffer: {amount}% fehlende Stab-Haltbarkeit zurück", "This staff deals confirmed direct damage to an enemy, with cooldown ready.", "Dieser Stab verursacht bestätigten direkten Gegnerschaden bei bereiter Abklingzeit.");
            // fixed100 restore row.
            addStamina("sorcerers_breath", "Direkter Zauber-Kill: {amount}% maximale Ausdauer zurück", "An offensive spell's direct hit kills an enemy. Ongoing burning/poison and secondary-effect kills do not count.", "Der direkte Treffer eines Angriffszaubers besiegt einen Gegner. Laufender Feuer-/Giftschaden und Kills durch Zusatzeffekte zählen nicht.");
            // Six-second barrier.
            addBarrier("soul_shelter", "Direkter Zauber-Kill: {amount}% Maximal-LP als Barriere für 6 s", "An offensive spell's direct hit kills an enemy with cooldown ready. Ongoing damage and secondary-effect kills do not count.", "Der direkte Treffer eines Angriffszaubers besiegt einen Gegner bei bereiter Abklingzeit. Laufender Schaden und Kills durch Zusatzeffekte zählen nicht.", 6);
            // The overrides below need their ids to exist already. Setting replaces the text; +=
            // appends to notes set by a helper, with a leading space.
            result["runic_reservoir"].Notes = "No Eitr is created if food currently grants none.";
            // Plain assignment replaces the empty notes that addStat gave this row.
            result["runic_reservoir"].GermanNotes = "Erzeugt kein Eitr, wenn die aktuelle Nahrung keines gewährt.";
            // The notes replacement goes with the trigger replacement applied in the loop below.
            result["runic_potency"].Notes = "Only existing elemental damage is amplified; Frostbound and Emberbound additions are excluded from this baseline.";
            result["runic_potency"].GermanNotes = "Nur bereits vorhandener Elementarschaden wird verstärkt; Zusätze durch Frostbound und Emberbound zählen nicht zu dieser Basis.";
            // Replaces addStat's empty notes for crushing_force.
            result["crushing_force"].Notes = "Stagger means making an enemy reel; this does not add health damage.";
            result["crushing_force"].GermanNotes = "Taumeln bedeutet, einen Gegner aus dem Gleichgewicht zu bringen; dieser Perk fügt keinen LP-Schaden hinzu.";
            // Replaces the empty notes. The trigger is replaced again in the loop below.
            result["resource_breaker"].Notes = "Tool tier is unchanged: higher damage does not unlock materials requiring a better tool.";
            result["resource_breaker"].GermanNotes = "Die Werkzeugstufe bleibt gleich: Mehr Schaden schaltet keine Materialien frei, die ein besseres Werkzeug benötigen.";
            // These four change the item itself, so their trigger text replaces the generic
            // "equipped" sentence from addStat.
            foreach (var property in new[] { "reinforced", "brittle", "lightweight", "heavy" })
            {
                // Only the trigger changes. The addStat examples for these four rows stay as they
                // were.
                result[property].When = "Changes this item's own property, including while it is carried in your inventory.";
                // German trigger set in the same iteration as the English one.
                result[property].GermanWhen = "Ändert die Eigenschaft dieses Gegenstands, auch wenn du ihn im Inventar trägst.";
            }
            foreach (var item in new[] { "razor_edge", "runic_potency", "dulled", "faded_runes", "resource_breaker" })
            {
                // Replaces the trigger of the damage bonuses together with their penalty
                // counterparts dulled and faded_runes.
                result[item].When = "When this item supplies the attack or gathering damage; does not improve another weapon in your bag.";
                // German trigger set in the same iteration as the English one.
                result[item].GermanWhen = "Wenn dieser Gegenstand den Angriffs- oder Abbauschaden liefert; verbessert keine andere Waffe in deiner Tasche.";
            }
            // Chained assignment gives the bonus and its penalty counterpart the same trigger
            // text.
            result["fortified"].When = result["thin_plating"].When = "Changes only this armor piece's armor value; protects you when the piece is worn.";
            // German counterpart of the chained assignment above.
            result["fortified"].GermanWhen = result["thin_plating"].GermanWhen = "Ändert nur den Rüstungswert dieses Rüstungsteils; schützt dich, wenn du das Teil trägst.";
            // Chained assignment for the block-armor bonus and its penalty.
            result["duelists_guard"].When = result["poor_guard"].When = "When this item supplies the successful block; does not improve a different blocking item.";
            // German counterpart of the chained assignment above.
            result["duelists_guard"].GermanWhen = result["poor_guard"].GermanWhen = "Wenn dieser Gegenstand den erfolgreichen Block liefert; verbessert keinen anderen blockenden Gegenstand.";
            // Appended to the addBarrier or add notes, so the base sentence stays first.
            result["runic_rebound"].Notes += " The returned hit deals Blunt damage.";
            // Appended after the base note, with the same leading-space rule.
            result["runic_rebound"].GermanNotes += " Der zurückgesandte Treffer verursacht Stumpfschaden.";
            // += keeps addBarrier's shared barrier note in front.
            result["emergency_ward"].Notes += " Yggdrasil's Shelter takes priority if both are equipped; they share one cooldown family.";
            // Appended to the German barrier note in the same way.
            result["emergency_ward"].GermanNotes += " Sind beide ausgerüstet, hat Yggdrasil's Shelter Vorrang; sie teilen eine Abklingzeitgruppe.";
            // += keeps addBarrier's shared note in front, as for emergency_ward.
            result["runic_guard"].Notes += " Heimdall's Bastion takes priority if both are equipped; they share one cooldown family.";
            // German counterpart of the appended sentence above.
            result["runic_guard"].GermanNotes += " Sind beide ausgerüstet, hat Heimdall's Bastion Vorrang; sie teilen eine Abklingzeitgruppe.";
            // Plain assignment is enough here, because add left windstep's notes empty.
            result["windstep"].Notes = "Bifrost Stride takes priority if both are equipped; they share one cooldown family.";
            // German counterpart of the assignment above.
            result["windstep"].GermanNotes = "Sind beide ausgerüstet, hat Bifrost Stride Vorrang; sie teilen eine Abklingzeitgruppe.";
            foreach (var supply in new[] { "resource_magnet", "supply_sense" })
            {
                // This must run before the supply_sense += below. Doing it afterwards would
                // overwrite the batch sentence.
                result[supply].Notes = "Requires the tool in your hand. Native automatic-pickup settings, inventory space, weight and ownership still apply.";
                // German counterpart of the assignment above.
                result[supply].GermanNotes = "Erfordert das Werkzeug in deiner Hand. Normale Aufsammel-Einstellungen, Inventarplatz, Gewicht und Besitz gelten weiterhin.";
            }
            // This replaces the addStat example. The pickup token caps the result at 32 m,
            // matching the stated search limit.
            result["supply_sense"].Example = "A native 2 m supply pickup radius becomes {pickup2} m, with a 32 m search limit.";
            // German example uses the same {pickup2} token, so both languages show the same capped
            // number.
            result["supply_sense"].GermanExample = "Ein normaler Vorrats-Aufsammlungsradius von 2 m wird zu {pickup2} m, bei höchstens 32 m Suchradius.";
            // Appends to the notes set in the loop above, so the pickup rules come first.
            result["supply_sense"].Notes += " Supplies move toward you in small batches, up to 8 drops per check every 0.25 s; they do not all teleport into your inventory.";
            // German counterpart of the appended sentence above.
            result["supply_sense"].GermanNotes += " Vorräte bewegen sich in kleinen Gruppen auf dich zu, bis zu 8 Drops je Prüfung alle 0,25 s; sie werden nicht alle sofort ins Inventar teleportiert.";
            // Expansion perks come last. Their German fields reuse the English text. When they
            // have no notes of their own, the definition's SafetyLimits text is shown instead. A
            // duplicate id here makes the whole catalogue fail.
            foreach (ExpansionPerk p in Expansion045.Details.Values)
                result.Add(p.Definition.Id, new Entry {
                    GermanSummary = p.Compact, When = p.When, GermanWhen = p.When, Example = p.Example, GermanExample = p.Example,
                    Notes = p.Notes.Length > 0 ? p.Notes : p.Definition.SafetyLimits,
                    GermanNotes = p.Notes.Length > 0 ? p.Notes : p.Definition.SafetyLimits,
                    Category = p.GuideCategory, Mode = p.GuideMode });
            // Returned as a read-only dictionary interface. The Entry objects themselves stay the
            // mutable instances built here.
            return result;
        }
    }
}
