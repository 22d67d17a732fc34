/*
 * Scores a single item or a set of equipped items as offense, defense and utility points, and
 * their sum, clamped to 0..Bound, is the GearScore. EvaluateCore filters and orders the items and
 * checks each rolled perk against the built-in definitions, the rule table and the installed
 * catalog. It then scores the equipment with no perks and adds the accepted perks back one at a
 * time, recording each perk's marginal change. Calculate turns items plus perk rows into points:
 * Apply folds every row into shared or per-item Buckets keyed by effect target, and timing, cost,
 * damage-type and logarithmic formulas turn those buckets into points. When any item carries a
 * BaseRating, Foundation and Budgets anchor the totals to that rating, and only the deviation from
 * a perkless, native-free reference is added to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weldero.Core
{
    /// <summary>Deterministic logarithmic GearScore v3.1.</summary>
    public static class GearScoreEngine
    {
        public const string ModelVersion = "3.1";
        /// <summary>
        /// Upper bound for a total score, for every Bucket entry and for raw stat inputs; a third
        /// of it caps each point group.
        /// </summary>
        private const double Bound = 1000000d;
        /// <summary>
        /// Built-in perk definitions indexed by id with ordinal comparison, built once when the
        /// class is first used; a rolled perk is scored only if its id appears both here and in
        /// GearScoreRules.All.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, PerkDefinition> Known = Registry.CreateDefault(false).ToDictionary(p => p.Id, StringComparer.Ordinal);
        /// <summary>
        /// Builds a new array from the rule table on every read.
        /// </summary>
        public static IReadOnlyCollection<string> SupportedPerkIds { get { return GearScoreRules.All.Keys.ToArray(); } }

        /// <summary>
        /// Scores one item; visiblePerkCount, when given, limits scoring to that many leading
        /// perks. Role is the item's category, or "unknown" if the item was excluded.
        /// </summary>
        public static GearScoreResult Evaluate(GearScoreItem item, GameplayConfig config, int? visiblePerkCount = null)
        {
            if (item == null) throw new ArgumentNullException("item");
            return EvaluateCore(new[] { item }, config, visiblePerkCount, false);
        }

        /// <summary>
        /// Takes a snapshot of the sequence, so it is enumerated once; null entries are dropped
        /// later, and Role is always "equipment".
        /// </summary>
        public static GearScoreResult EvaluateEquipment(IEnumerable<GearScoreItem> items, GameplayConfig config)
        {
            if (items == null) throw new ArgumentNullException("items");
            return EvaluateCore(items.ToArray(), config, null, true);
        }

        private static GearScoreResult EvaluateCore(IReadOnlyList<GearScoreItem> source, GameplayConfig config, int? prefix, bool equipment)
        {
            if (config == null) throw new ArgumentNullException("config");
            List<string> warnings = new List<string>();
            List<GearScoreItem> items = new List<GearScoreItem>();
            // The reference set catches the same object passed twice, while the ordinal set
            // catches distinct objects that share a non-empty Identity; null or empty identities
            // are only checked by reference.
            HashSet<string> identities = new HashSet<string>(StringComparer.Ordinal); HashSet<GearScoreItem> itemIdentities = new HashSet<GearScoreItem>();
            // Sorting by Identity and then Prefab fixes the item order, and with it which of two
            // duplicates survives and the index each Row stores, whatever order the caller used.
            foreach (GearScoreItem item in source.Where(x => x != null).OrderBy(x => x.Identity, StringComparer.Ordinal).ThenBy(x => x.Profile == null ? null : x.Profile.Prefab, StringComparer.Ordinal))
            {
                // The duplicate test runs first, so a duplicate with a bad profile reports as a
                // duplicate. Accepted items forward their own non-blank warnings, and a missing or
                // non-positive AttackSeconds only warns, because Seconds later substitutes one
                // second.
                if (!itemIdentities.Add(item) || !string.IsNullOrEmpty(item.Identity) && !identities.Add(item.Identity)) warnings.Add("Duplicate equipment identity was counted once.");
                else if (item.Profile == null || item.Stats == null || !Registry.Categories.Contains(item.Profile.Category)) warnings.Add("Unsupported equipment profile was excluded.");
                else { items.Add(item); if (item.Warnings != null) warnings.AddRange(item.Warnings.Where(w => !string.IsNullOrWhiteSpace(w))); if (!Finite(item.Stats.AttackSeconds) || item.Stats.AttackSeconds <= 0) warnings.Add("Missing attack timing uses a one-second benchmark interval."); }
            }
            // combat holds the rows currently being scored and starts empty, so the first
            // Calculate scores the bare items; situational collects every accepted perk row in
            // item, then perk, order.
            List<Row> combat = new List<Row>(), situational = new List<Row>();
            // The first installed definition per id wins, and no catalog means an empty one. It is
            // only used to reject perks whose installed version or effect disagrees with the
            // built-in definition.
            var catalog = config.Perks == null ? null : config.Perks.Where(p => p != null && !string.IsNullOrEmpty(p.Id)).GroupBy(p => p.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal); if (catalog == null) catalog = new Dictionary<string, PerkDefinition>();
            for (int i = 0; i < items.Count; i++)
            {
                // The prefix is clamped to 0..perks.Count: with prefix 2 on five perks only perks
                // 0 and 1 are scored, and a negative prefix scores none. A null id is tracked as
                // "", so a second null-id perk reports as a duplicate.
                GearScoreItem item = items[i]; IReadOnlyList<RolledPerk> perks = item.Perks ?? Array.Empty<RolledPerk>(); int n = prefix.HasValue ? Math.Min(perks.Count, Math.Max(0, prefix.Value)) : perks.Count; HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                for (int j = 0; j < n; j++)
                {
                    RolledPerk perk = perks[j]; if (perk == null) { warnings.Add("Missing perk metadata was excluded."); continue; }
                    // Within one item the first occurrence of an id is kept; the same id on
                    // another item is still a separate row.
                    if (!seen.Add(perk.Id ?? "")) { warnings.Add("Duplicate perk metadata on one item was counted once."); continue; }
                    PerkDefinition def; GearScoreRule rule; PerkDefinition installed;
                    // A perk is rejected unless its id is known to both tables and its version
                    // matches. It must also have exactly as many values as the definition has
                    // parameters, with every parameter present, finite and nonnegative. If the
                    // catalog holds the id, that entry must match both version and effect.
                    if (perk.Id == null || !Known.TryGetValue(perk.Id, out def) || !GearScoreRules.All.TryGetValue(perk.Id, out rule) || perk.DefinitionVersion != def.DefinitionVersion ||
                        perk.Values == null || perk.Values.Count != def.Parameters.Count || def.Parameters.Any(parameter => { double parameterValue; return !perk.Values.TryGetValue(parameter.Id, out parameterValue) || !Finite(parameterValue) || parameterValue < 0; }) ||
                        (catalog.TryGetValue(perk.Id, out installed) && (installed.DefinitionVersion != def.DefinitionVersion || installed.Effect != def.Effect))) { warnings.Add("Unsupported or invalid perk was excluded: " + perk.Id + "."); continue; }
                    // An empty Categories list allows any category; every required capability must
                    // be on the profile, and any excluded native effect on the profile
                    // disqualifies the perk.
                    if (def.Categories.Count != 0 && !def.Categories.Contains(item.Profile.Category) || def.RequiredCapabilities.Any(cap => !item.Profile.Capabilities.Contains(cap)) || def.ExcludedNativeEffects.Any(item.Profile.NativeEffects.Contains)) { warnings.Add("A perk with no supported effect on this equipment was excluded: " + perk.Id + "."); continue; }
                    // Index is the position in the sorted, accepted item list, which is the same
                    // index Calculate uses for its per-item buckets.
                    situational.Add(new Row { Index = i, PerkIndex = j, Item = item, Perk = perk, Definition = def, Rule = rule });
                }
            }
            BalanceLimits limits = config.Limits ?? new BalanceLimits();
            // combat is still empty here, so raw is the perkless score including native stats.
            Points raw = Calculate(items, combat, limits);
            // Calibration turns on if any item has a BaseRating at all, even an invalid one;
            // Foundation then warns and resolves a fallback for it.
            bool calibrated = items.Any(item => item.BaseRating.HasValue);
            // The reference is the perkless score without native bonuses, so native stats as well
            // as perks show up as deviations from it.
            Points reference = calibrated ? Calculate(items, combat, limits, false) : raw;
            Points foundation = calibrated ? Foundation(items, warnings) : raw;
            Points points = calibrated ? Budgets(items, foundation) : foundation;
            // Converts deterministic defense and utility changes into budget units. With a budget
            // Defense of 70 and a reference Defense of 20, the divisor floors at 35 and each
            // deterministic defense point counts as 2. Offense is not scaled here.
            Points scale = calibrated ? new Points { Defense = points.Defense / Math.Max(35d, reference.Defense), Utility = points.Utility / Math.Max(25d, reference.Utility) } : new Points { Offense = 1d, Defense = 1d, Utility = 1d };
            // Offense moves with the relative change in AttackOutput: with foundation and budget
            // offense both 80, and AttackOutput 12 against a reference of 10, Offense becomes 80 +
            // 80·2/10 = 96. Uncalibrated points pass through, and both cases are bounded by
            // Reconcile.
            Points Calibrate(Points deterministic) => Reconcile(calibrated ? new Points
            {
                Offense = foundation.Offense + points.Offense * (deterministic.AttackOutput - reference.AttackOutput) / Math.Max(0.01, reference.AttackOutput),
                Defense = foundation.Defense + (deterministic.Defense - reference.Defense) * scale.Defense,
                Utility = foundation.Utility + (deterministic.Utility - reference.Utility) * scale.Utility
            } : deterministic);
            // The calibrated perkless score becomes BaseScore and the starting point for
            // contributions.
            raw = Calibrate(raw); Points running = raw;
            List<GearScoreContribution> contributions = new List<GearScoreContribution>();
            // Each accepted row is added cumulatively and the whole set is recalculated, so a
            // contribution is the change from the previous total. The contributions therefore
            // depend on order and sum to Score minus BaseScore. A shared perk that loses to a
            // larger roll of the same id can contribute zero.
            foreach (Row entry in situational) { combat.Add(entry); Points next = Calibrate(Calculate(items, combat, limits)); contributions.Add(new GearScoreContribution { ItemIdentity = entry.Item.Identity, PerkId = entry.Perk.Id, PerkIndex = entry.PerkIndex, Name = entry.Definition.Name, Score = next.Score - running.Score, Offense = next.Offense - running.Offense, Defense = next.Defense - running.Defense, Utility = next.Utility - running.Utility, Explanation = entry.Rule.Explanation }); running = next; }
            return new GearScoreResult { Role = equipment ? "equipment" : items.Count == 0 ? "unknown" : items[0].Profile.Category, Score = running.Score, BaseScore = raw.Score, Offense = running.Offense, Defense = running.Defense, Utility = running.Utility, Contributions = contributions, Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray() };
        }
        /// <summary>
        /// Forces a non-positive total to all zeros, even when one group is positive; above Bound
        /// all three shrink proportionally, so 600000, 600000 and 0 become 500000, 500000 and 0.
        /// </summary>
        private static Points Reconcile(Points points)
        {
            double sum = points.Offense + points.Defense + points.Utility; if (sum <= 0) return new Points();
            if (sum <= Bound) return points;
            double scale = Bound / sum; return new Points { Offense = points.Offense * scale, Defense = points.Defense * scale, Utility = points.Utility * scale };
        }
        /// <summary>
        /// Splits each item's base rating across the groups. An attack-capable bow rated 100 gives
        /// 80 offense, 15 defense and 5 utility; a helmet gives 90 and 10; categories not listed
        /// put everything into utility.
        /// </summary>
        private static Points Foundation(IReadOnlyList<GearScoreItem> items, List<string> warnings)
        {
            Points points = new Points();
            foreach (GearScoreItem item in items)
            {
                double total; string basisReason;
                // Only a finite, positive rating is used as given; anything else is resolved from
                // the profile and stats at quality 1 with a warning.
                if (item.BaseRating.HasValue && Finite(item.BaseRating.Value) && item.BaseRating.Value > 0) total = item.BaseRating.Value;
                else { total = GearScoreBaseRatings.Resolve(item.Profile, item.Stats, 1, out basisReason); warnings.Add((item.BaseRating.HasValue ? "Invalid" : "Missing") + " progression base rating for " + item.Profile.Prefab + "; " + basisReason + " used at quality 1."); }
                // Capping each item at Bound divided by the item count keeps the summed foundation
                // within Bound.
                total = Clamp(total, 0, Bound / Math.Max(1, items.Count));
                string category = item.Profile.Category; double weaponSplit = 0, defensiveSplit = 0;
                // A weapon category without the "attack" capability matches no later branch, so
                // its whole rating becomes utility.
                if ((category == "melee" || category == "axe" || category == "bow" || category == "crossbow" || category == "offensive_staff") && item.Profile.Capabilities.Contains("attack")) { weaponSplit = .8; defensiveSplit = .15; }
                else if (category == "shield") defensiveSplit = .95;
                else if (category == "helmet" || category == "chest" || category == "legs") defensiveSplit = .9;
                else if (category == "cape") defensiveSplit = .55;
                else if (category == "support_staff") defensiveSplit = .6;
                else if (category == "accessory") defensiveSplit = .25;
                points.Offense += total * weaponSplit; points.Defense += total * defensiveSplit; points.Utility += total * (1 - weaponSplit - defensiveSplit);
            }
            return points;
        }
        /// <summary>
        /// Offense keeps the total foundation offense, while defense and utility give each item at
        /// least 35% of its rating. A melee weapon rated 100 thus budgets 35 defense and 35 utility
        /// instead of 15 and 5. The throwaway warning list avoids repeating Foundation's warnings.
        /// </summary>
        private static Points Budgets(IReadOnlyList<GearScoreItem> items, Points foundation)
        {
            Points points = new Points { Offense = foundation.Offense };
            foreach (GearScoreItem item in items)
            {
                Points one = Foundation(new[] { item }, new List<string>());
                double rating = one.Offense + one.Defense + one.Utility;
                points.Defense += Math.Max(one.Defense, rating * .35); points.Utility += Math.Max(one.Utility, rating * .35);
                // A pickaxe adds a fifth of its rating as offense, and a shield scored alone adds
                // 35%.
                if (item.Profile.Category == "pickaxe") points.Offense += rating * .2;
                if (items.Count == 1 && item.Profile.Category == "shield") points.Offense += rating * .35;
            }
            return points;
        }
        /// <summary>
        /// With includeNative false, native movement, regeneration, carry, fall, damage reduction
        /// and native damage multipliers are all left out.
        /// </summary>
        private static Points Calculate(IReadOnlyList<GearScoreItem> items, IReadOnlyList<Row> source, BalanceLimits limits, bool includeNative = true)
        {
            Bucket shared = new Bucket(); Bucket[] local = items.Select(item => new Bucket()).ToArray();
            // Local, standard and negative rows are all kept. Any other shared perk counts once per
            // id: the highest amount wins, and ties go to the lowest item identity in ordinal
            // order.
            List<Row> rows = source.Where(row => row.Rule.Local || row.Definition.Class == PerkClass.Standard || row.Definition.Class == PerkClass.Negative).Concat(source.Where(row => !row.Rule.Local && row.Definition.Class != PerkClass.Standard && row.Definition.Class != PerkClass.Negative).GroupBy(row => row.Perk.Id, StringComparer.Ordinal).Select(group => group.OrderByDescending(row => row.Amount).ThenBy(row => row.Item.Identity, StringComparer.Ordinal).First())).ToList();
            // When the first id of a pair is selected, every row of the second id is dropped,
            // whatever their amounts.
            foreach (string[] family in new[] { new[] { "yggdrasils_shelter", "emergency_ward" }, new[] { "bifrost_stride", "windstep" }, new[] { "fates_renewal", "second_breath" }, new[] { "worldsmith", "master_repair" }, new[] { "heimdalls_bastion", "runic_guard" } })
                if (rows.Any(row => row.Perk.Id == family[0])) rows.RemoveAll(row => row.Perk.Id == family[1]);
            // Rows run in a fixed order: burning and frozen last, then by id and item identity.
            // Local rules write into the row's item bucket and all others into the shared one.
            foreach (Row row in rows.OrderBy(row => row.Rule.Mode == "burning" || row.Rule.Mode == "frozen" ? 1 : 0).ThenBy(row => row.Perk.Id, StringComparer.Ordinal).ThenBy(row => row.Item.Identity, StringComparer.Ordinal)) Apply(row, row.Rule.Local ? local[row.Index] : shared, local[row.Index], rows, limits);

            Points points = new Points(); double attack = 0, armor = 0, block = 0, weight = 0, movementModifier = 0, healthRegen = 0, staminaRegen = 0, eitrRegen = 0, carry = 0, fall = 0, reduction = 0, support = 0, equipmentEitrRegen = 0;
            // An item counts as using eitr if any eitr cost is positive or it is a staff;
            // loneShield changes how offense is computed.
            bool usesRune = items.Any(item => Raw(item.Stats.EitrCost) + Raw(item.Stats.AimEitrCost) + Raw(item.Stats.ReloadEitrCost) > 0 || item.Profile.Category == "support_staff" || item.Profile.Category == "offensive_staff"), usesTool = items.Any(item => IsTool(item.Profile.Category)), loneShield = items.Count == 1 && items[0].Profile.Category == "shield";
            double life = 0, utility = 0;
            for (int i = 0; i < items.Count; i++)
            {
                GearScoreItem item = items[i]; GearScoreStats stats = item.Stats; Bucket values = local[i]; string category = item.Profile.Category;
                // The speed multiplier cannot exceed the configured attack-speed limit, itself
                // clamped to 0..300%.
                double speed = Mult(values["speed"], limits, Clamp(limits.AttackSpeedPercent, 0, 300));
                // Draw is clamped into the attack time and reload into what remains, so draw plus
                // reload never exceeds seconds.
                double seconds = Seconds(stats.AttackSeconds); double draw = Clamp(stats.DrawSeconds, 0, seconds); double reload = Clamp(stats.ReloadSeconds, 0, seconds - draw); double rCost = Cost(values["reload"], limits);
                // Only the draw part speeds up and reload scales with its cost factor. For a 2 s
                // attack with 1 s draw and speed 1.25, the interval is 2 − 1 + 1/1.25 = 1.8 s.
                // Otherwise the whole attack divides by speed, and a crossbow also multiplies by
                // the reload factor.
                double interval = draw + reload > 0 ? seconds - draw - reload + draw / speed + reload * rCost : seconds / speed * (category == "crossbow" ? rCost : 1);
                // Added fire and frost are percentages of total base damage, not of the boosted
                // values.
                double physical = Raw(stats.PhysicalDamage) * Mult(values["physical"], limits), elemental = Raw(stats.ElementalDamage) * Mult(values["elemental"], limits), totalDamage = Raw(stats.GenericDamage) + Raw(stats.PhysicalDamage) + Raw(stats.ElementalDamage), addedElemental = totalDamage * (values["addedFire"] + values["addedFrost"]) / 100;
                // Base for the percentage bonuses in rawDamage: generic plus boosted physical,
                // plus the direct elemental share clamped to the item's elemental damage, plus
                // added frost.
                double nonphysical = Raw(stats.GenericDamage) + physical + Clamp(stats.DirectElementalDamage == null ? stats.ElementalDamage : stats.DirectElementalDamage.Value, 0, Raw(stats.ElementalDamage)) * Mult(values["elemental"], limits) + totalDamage * values["addedFrost"] / 100;
                // A next-melee-hit bonus applies fully only if attacks are at least 3 s apart;
                // every 1.5 s gives half.
                bool melee = category == "melee" || category == "axe" || category == "pickaxe"; double nextHitBonus = melee ? shared["nextMeleeHit"] * Math.Min(1, interval / 3) : 0;
                double rawDamage = ((Raw(stats.GenericDamage) + physical + elemental + addedElemental) * Mult(values["conditionalDamage"], limits) + nonphysical * (values["arsenalDamage"] + nextHitBonus + (melee ? shared["meleeBuff"] : 0)) / 100) * Mult(values["procDamage"], limits);
                double attackCost = Cost(shared["attackCost"] + shared["allCost"] + values["secondaryCost"], limits), aim = Cost(values["aimCost"] + values["aimPenalty"], limits) * attackCost / speed, eitrCost = Cost(values["eitrCost"], limits);
                // At most 35% of damage depends on stamina cost; see ResourceFactor for the
                // weighting.
                double loadFactor = ResourceFactor(stats.StaminaCost, stats.AimStaminaCost, stats.ReloadStaminaCost, attackCost * (1 - Clamp(values["attackRefund"], 0, 100) / 100), aim, rCost * Cost(values["reloadCost"], limits), .35);
                double rune = ResourceFactor(stats.EitrCost, stats.AimEitrCost, stats.ReloadEitrCost, eitrCost * (1 - Clamp(values["eitrRefund"], 0, 100) / 100), eitrCost / speed, rCost, .45);
                // Damage per second, scaled by the stamina and eitr factors.
                double damageFactor = rawDamage / interval * loadFactor * rune;
                // Tools without combat, shields, armor, accessories and support staffs deal no
                // benchmark damage; a pickaxe keeps a fifth.
                if (IsNonCombatTool(category) || category == "shield" || IsArmor(category) || category == "accessory" || category == "support_staff") damageFactor = 0; if (category == "pickaxe") damageFactor *= .2;
                // Life steal turns into healing per second, which later shares the healing cap.
                attack += damageFactor; life += damageFactor * values["lifeSteal"] / 100;
                armor += Raw(stats.Armor) * Mult(values["armor"], limits);
                double parry = Clamp(stats.ParryMultiplier, 1, 10) * (1 + Clamp(values["parry"], 0, 80) / 100);
                // Parry is clamped to 1..10 and gains at most 80%; block takes the best single
                // item rather than a sum.
                block = Math.Max(block, Raw(stats.BlockPower) * Mult(values["block"], limits) * (.8 + .2 * parry));
                weight += Raw(stats.Weight) * Mult(values["weight"], limits); movementModifier += Clamp(stats.MovementModifierPercent, -100, 100) + values["shieldMovement"] + (includeNative ? Clamp(stats.NativeMovementModifierPercent, -100, 100) : 0);
                // Native regeneration and carry add across items, while fall and damage reduction
                // take the best single item.
                if (includeNative) { healthRegen += Clamp(stats.NativeHealthRegenPercent, -100, Bound); staminaRegen += Clamp(stats.NativeStaminaRegenPercent, -100, Bound); eitrRegen += Clamp(stats.NativeEitrRegenPercent, -100, Bound); equipmentEitrRegen += Clamp(stats.NativeEquipmentEitrRegenPercent, -100, Bound); carry += Raw(stats.NativeCarryBonus); fall = Math.Max(fall, Clamp(stats.NativeFallReductionPercent, 0, 100)); reduction = Math.Max(reduction, Clamp(stats.NativeDamageReductionPercent, 0, 95)); }
                if (category == "accessory") utility += 5;
                // Support power grows logarithmically and is weighted by the eitr factor and
                // partly by attack speed.
                if (Raw(stats.SupportPower) > 0) support += 15 * Math.Log(1 + Raw(stats.SupportPower) * Mult(values["supportCapacity"], limits) / 20) * rune * (.75 + .25 * speed) * Mult(values["supportDuration"], limits);
                points.Utility += 7 * HandlingGain(values["attackMobility"]) + 4 * HandlingGain(values["attackTurning"]) + 8 * HandlingGain(values["meleeReach"]) + 8 * HandlingGain(values["combatArea"])
                       + 3 * HandlingGain(values["verticalReach"]) + 3 * HandlingGain(values["closeControl"]) + 4 * HandlingGain(values["projectileSpeed"]) + 4 * HandlingGain(values["accuracy"])
                       + 3 * HandlingGain(values["projectileGravity"]) + 6 * HandlingGain(values["effectDuration"]) + 3 * HandlingGain(values["harpoonSlack"]);
                // Each reduction counts as log(1/cost): a 20% reduction gives cost 0.8 and log
                // 1.25 ≈ 0.22 before weighting.
                points.Utility += 2 * Math.Log(1 / Cost(values["combatNoise"], limits)) + 4 * Math.Log(1 / Cost(values["eitrDelay"], limits)) + 6 * Math.Log(1 / Cost(values["healthCost"], limits)) + 3 * Math.Log(1 / Cost(values["harpoonCost"], limits));
                points.Defense += 3 * HandlingGain(values["staggerHold"]);
                // Only items whose sole stamina use is a secondary cost earn this; it is full at a
                // secondary cost of 10.
                if (Raw(stats.StaminaCost) + Raw(stats.AimStaminaCost) == 0 && Raw(stats.SecondaryStaminaCost) > 0) points.Utility += 4 * Math.Min(1, Raw(stats.SecondaryStaminaCost) / 10) * Math.Log(1 / Cost(shared["attackCost"] + shared["allCost"], limits));
                if (Raw(stats.Durability) > 0) { double beneficial = Mult(values["durability"], limits) / Math.Max(.01, (1 - Clamp(values["durabilityAvoidance"], 0, 99) / 100) * Clamp(1 - values["durabilityLoss"] / 100, .2, 3)); points.Utility += .4 * Math.Log(1 + Raw(stats.Durability) / 100) + 1.5 * Math.Log(Math.Max(.2, beneficial)) + 2 * Math.Log(1 + values["durabilityRepair"] / 10); }
                points.Defense += 2 * Math.Log(1 + values["stagger"] / 100) + Math.Log(1 + values["knockback"] / 100);
                if (IsTool(category))
                {
                    // Gathering rate per second. Non-combat tools use a fixed weight of 25, while
                    // axe and pickaxe weights grow with the square root of that rate and with tool
                    // tier.
                    double gather = Raw(stats.GatheringDamage) * Mult(values["gather"], limits) / interval, exponent = IsNonCombatTool(category) ? 25 : 5 * Math.Sqrt(gather) + 5 * Clamp(stats.ToolTier, 0, 20);
                    // Cheaper work raises load toward 0.7 + 0.3/0.15 = 2.7. Yield cannot exceed
                    // the configured resource bonus, and only non-combat tools use move.
                    double workCost = Cost(values["workCost"] + shared["allCost"], limits) * (1 - Clamp(values["workRefund"], 0, 100) / 100), load = Raw(stats.StaminaCost) > 0 || IsNonCombatTool(category) ? .7 + .3 / Math.Max(.15, workCost) : 1, yield = 1 + Clamp(values["yield"], 0, Clamp(limits.ResourceBonusPercent, 0, 1000)) / 100, move = .5 + .5 * speed;
                    points.Utility += exponent * Math.Sqrt(load * yield * (IsNonCombatTool(category) ? move : 1));
                    points.Utility += 8 * Math.Log(Math.Max(.2, 1 + values["reach"] / 100)) + 3 * Math.Log(1 + Math.Min(700, values["pickup"]) / 100) + 2 * Math.Log(1 + values["courier"] / 5) + 6 * Math.Log(1 / Math.Max(.2, 1 - values["materialWeight"] / 100));
                    points.Utility += Math.Log(1 / Cost(values["equipCost"], limits)) + 2 * Math.Log(1 + values["staminaDelay"] / 100);
                    points.Utility += 10 * Math.Log(1 + values["repairArea"]) + 10 * Math.Log(1 + values["groupPlant"]) + 12 * Math.Log(1 / Math.Max(.25, 1 - values["structureProtection"] / 100)) + 4 * Math.Log(1 / Math.Max(.05, 1 - values["weatherProtection"] / 100));
                    points.Utility += 10 * Math.Log(1 / Math.Max(.15, 1 - Clamp(values["plantGrowth"], 0, 85) / 100)) + 8 * Math.Log(1 / Math.Max(.65, 1 - values["plantSpacing"] / 100));
                    points.Utility += 8 * Math.Log(1 + values["brush"] / 100) + 6 * Math.Log(1 + values["raise"] / 100) + 6 * Math.Log(1 + values["cast"] / 100) + 4 * Math.Log(1 + values["fishAttraction"] / 100) + 3 * Math.Log(1 + values["hookWindow"] / 100) + 2 * Math.Log(1 + values["bait"] / 100) + 15 * Math.Log(1 + values["fishYield"] / 100) + 3 * Math.Log(1 + values["line"] / 100) + 5 * Math.Log(1 + values["autoHook"] / 100) + .75 * Math.Log(1 + values["noise"] / 100);
                }
            }
            // A stamina-restore point counts ten times a stamina-regen percent.
            double staminaFactor = Mult(shared["stamina"], limits), staminaRegenFactor = Mult(staminaRegen, limits) * Mult(shared["staminaRegen"] + shared["staminaRestore"] * 10, limits);
            // The eitr regeneration factor never falls below the stat floor.
            double eitrFactor = Mult(shared["eitr"], limits), eitrRegenFactor = Math.Max(Clamp(limits.StatFloorMultiplier, .05, 1), Mult(eitrRegen, limits) * Mult(shared["eitrRegen"], limits) + equipmentEitrRegen / 100);
            // Attack is scaled to between 80% and a bit more by stamina, and eitr users also by
            // eitr. A lone shield adds 40 times its melee buffs, and retaliation is added flat.
            double result = attack * (.8 + .1 * Math.Sqrt(staminaFactor) + .1 * Math.Sqrt(staminaRegenFactor)); if (usesRune) result *= .8 + .1 * Math.Sqrt(eitrFactor) + .1 * Math.Sqrt(eitrRegenFactor); if (loneShield) result += 40 * Mult(shared["meleeBuff"] + shared["nextMeleeHit"] / 3, limits); result += shared["retaliation"];
            points.AttackOutput = Math.Max(0, result);
            // For a lone shield with no buffs, result is 40 and offense is 10√40 − 10√40 = 0, so
            // only buffs raise it.
            points.Offense = 10 * Math.Sqrt(Math.Max(0, result)) - (loneShield ? 10 * Math.Sqrt(40) : 0);

            double armorScore = 40 * Math.Log(1 + armor / 20), blockCost = Cost(shared["blockCost"] + shared["allCost"], limits) * (1 - Clamp(shared["blockRefund"], 0, 100) / 100);
            double blockScore = 15 * Math.Log(1 + block / 20) * (.85 + .15 / Math.Max(.15, blockCost));
            // Reductions stop where Mult would hit the stat floor: with a floor of 0.2 the limit
            // is at most 80%.
            double reductionLimit = Math.Min(Clamp(limits.DamageReductionPercent, 0, 95), (1 - Clamp(limits.StatFloorMultiplier, .05, 1)) * 100), weightedDamage = 0;
            // Incoming damage mix; the weights sum to 1.
            var damageTypes = new[] { ("blunt", .24), ("slash", .24), ("pierce", .22), ("fire", .09), ("frost", .08), ("lightning", .05), ("poison", .06), ("spirit", .02) };
            foreach (var pair in damageTypes)
            {
                double vulnerable = pair.Item1 == "blunt" || pair.Item1 == "slash" || pair.Item1 == "pierce" ? shared["vulnerable"] : 0;
                // Vulnerability only raises physical types, and wards plus general reduction are
                // capped together by reductionLimit.
                double receive = Mult(vulnerable - Clamp(shared["ward_" + pair.Item1] + shared["damageReduction"], 0, reductionLimit), limits);
                double[] natives = items.Where(item => item.Stats.NativeDamageMultipliers != null && item.Stats.NativeDamageMultipliers.ContainsKey(pair.Item1)).Select(item => Clamp(item.Stats.NativeDamageMultipliers[pair.Item1], 0, 10)).ToArray();
                // If any item resists a type, the strongest resistance applies; otherwise the
                // largest weakness does.
                if (includeNative && natives.Length != 0) receive *= natives.Any(value => value < 1) ? natives.Min() : natives.Max();
                weightedDamage += pair.Item2 * receive;
            }
            weightedDamage *= 1 - reduction / 100;
            // Perk healing plus life steal is capped by the configured limit, itself clamped to
            // 0..3.
            double hp = Mult(shared["health"], limits), healingPerSecond = Math.Min(Clamp(limits.HealingMaxHealthPerSecondPercent, 0, 3), shared["heal"] + life);
            double hpRegenFactor = Mult(healthRegen, limits) * Mult(shared["healthRegen"], limits);
            double buffer = shared["barrier"], rescue = shared["rescue"];
            // Survivability compares health against weighted incoming damage: equal values add 0,
            // and halving the damage adds 35·log 2 ≈ 24.
            points.Defense += armorScore + blockScore + 35 * Math.Log(Math.Max(.05, hp / Math.Max(.01, weightedDamage))) + 8 * Math.Log(Math.Max(.2, hpRegenFactor)) + 8 * Math.Log(1 + healingPerSecond) + 15 * Math.Log(1 + buffer / 100) + 12 * Math.Log(1 + rescue) + 3 * Math.Log(1 + Clamp(shared["staggerReduction"], 0, reductionLimit) / 100) + 2 * Math.Log(Math.Max(.2, 1 + shared["receivedKnockback"] / 100));
            // Summed movement modifiers are clamped to −80..100% before becoming a multiplier.
            double moveFactor = Mult(Clamp(movementModifier, -80, 100), limits) * Mult(shared["move"], limits, Clamp(limits.MovementSpeedPercent, 0, 300));
            points.Utility = points.Utility + utility + support + 12 * Math.Log(moveFactor) + 5 * Math.Log(staminaFactor) + (usesTool ? 8 : 4) * Math.Log(staminaRegenFactor);
            // Eitr bonuses count fully for eitr users, at 35% for mage-capable or
            // eitr-regenerating gear, and otherwise not at all.
            double situationalEitrWeight = usesRune ? 1 : items.Any(item => item.Profile.Capabilities.Contains("mage") || item.Stats.NativeEitrRegenPercent != 0 || item.Stats.NativeEquipmentEitrRegenPercent != 0) ? .35 : 0;
            points.Utility += situationalEitrWeight * (6 * Math.Log(eitrFactor) + 6 * Math.Log(eitrRegenFactor));
            // Weight subtracts 0.08 per unit, at most 20, which is reached at weight 250.
            points.Utility += 8 * Math.Log(Math.Max(.2, (1 + carry / 300) * Mult(shared["carry"], limits))) - Math.Min(20, weight * .08);
            foreach (var cost in new[] { ("runCost", 3d), ("dodgeCost", 2d), ("jumpCost", 1d), ("swimCost", .5), ("sneakCost", .35) }) points.Utility += cost.Item2 * Math.Log(1 / Cost(shared[cost.Item1] + shared["allCost"], limits));
            // Native fall reduction and the fall cost multiplier combine into a resistance share
            // that is never negative.
            double fallResistance = 1 - (1 - fall / 100) * Cost(shared["fall"], limits); points.Utility += 3 * Math.Log(1 + Math.Max(0, fallResistance));
            points.Utility += Math.Log(1 + Clamp(shared["noise"], 0, 80) / 100) + 1.5 * Math.Log(1 + Clamp(shared["stealth"], 0, 75) / 100);
            points.Utility += 3 * Math.Log(1 + Clamp(shared["jumpHeight"], 0, 150) / 100) + 2 * Math.Log(1 + shared["airjump"]);
            points.Utility += 3 * Math.Log(1 + Clamp(shared["foodDuration"], 0, 100) / 100) + 4 * Math.Log(1 + Clamp(shared["restedDuration"], 0, 100) / 100) + 2 * Math.Log(1 + Clamp(shared["wetDuration"], 0, 85) / 100) + Math.Log(1 + shared["staminaDelay"] / 100);
            // Offense stays in 0..Bound/3 while defense and utility may go negative down to
            // −Bound/3.
            points.Offense = Clamp(points.Offense, 0, Bound / 3); points.Defense = Clamp(points.Defense, -Bound / 3, Bound / 3); points.Utility = Clamp(points.Utility, -Bound / 3, Bound / 3); return points;
        }
        /// <summary>
        /// Value reads a perk parameter clamped to 0..Bound, with 0 when absent; Amount is the
        /// "amount" parameter.
        /// </summary>
        private sealed class Row { internal int Index, PerkIndex; internal GearScoreItem Item; internal RolledPerk Perk; internal PerkDefinition Definition; internal GearScoreRule Rule; internal double Amount { get { return Value("amount"); } } internal double Value(string key) { double value; return Perk.Values.TryGetValue(key, out value) ? Clamp(value, 0, Bound) : 0; } }
        /// <summary>
        /// Missing keys read as 0; Add sums and clamps to ±Bound, while Max keeps the larger of the
        /// current value and a nonnegative new one.
        /// </summary>
        private sealed class Bucket { internal double this[string key] { get { double value; return values.TryGetValue(key, out value) ? value : 0; } } internal void Add(string key, double value) { values[key] = Clamp(this[key] + value, -Bound, Bound); } internal void Max(string key, double value) { values[key] = Math.Max(this[key], Clamp(value, 0, Bound)); } private readonly Dictionary<string, double> values = new Dictionary<string, double>(StringComparer.Ordinal); }
        /// <summary>
        /// Score clamps the group sum to 0..Bound; AttackOutput is only used by Calibrate.
        /// </summary>
        private sealed class Points { internal double Offense, Defense, Utility, AttackOutput; internal double Score { get { return Clamp(Offense + Defense + Utility, 0, Bound); } } }
        /// <summary>
        /// Turns one row into a bucket entry. With an attack interval of 2 s, Every 3 and chance
        /// 50, the event takes 12 s on average; with a 4 s cooldown, triggerRate is 1/16 per
        /// second.
        /// </summary>
        private static void Apply(Row row, Bucket output, Bucket local, IReadOnlyList<Row> selected, BalanceLimits limits)
        {
            GearScoreRule rule = row.Rule;
            // The "exhausting" perk also lowers its own item's aim, whatever its mode.
            double amount = Math.Min(row.Amount, rule.Cap); if (row.Perk.Id == "exhausting") local.Add("aimPenalty", -amount);
            // Buff-like or partial-uptime rules cannot exceed the configured limit for their
            // target.
            if (rule.Mode == "buff" || rule.Mode == "bifrost" || rule.Uptime < 1)
            {
                if (rule.Target == "speed") amount = Math.Min(amount, Clamp(limits.AttackSpeedPercent, 0, 300));
                if (rule.Target == "move") amount = Math.Min(amount, Clamp(limits.MovementSpeedPercent, 0, 300));
                if (rule.Target == "damageReduction" || rule.Target == "staggerReduction") amount = Math.Min(amount, Clamp(limits.DamageReductionPercent, 0, 95));
                if (rule.Target.EndsWith("Cost", StringComparison.Ordinal)) amount = Math.Min(amount, Clamp(limits.CostReductionPercent, 0, 95));
            }
            if (rule.Mode == "repair" || rule.Mode == "restore" || rule.Mode == "rescue") amount = Math.Min(amount, 100);
            // Tools use a 2 s benchmark event unless the rule sets EventSeconds.
            double seconds = rule.EventSeconds > 0 ? rule.EventSeconds : IsTool(row.Item.Profile.Category) ? 2 : Seconds(row.Item.Stats.AttackSeconds);
            seconds *= rule.Every; double hitChance = row.Perk.Values.ContainsKey("chance") ? Clamp(row.Value("chance"), 0, 100) / 100 : 1;
            // A zero chance gives triggerRate 0, so any mode scaled by triggerRate scores nothing.
            double duration = hitChance > 0 ? seconds / hitChance : Bound, cooldown = row.Value("cooldown"), triggerRate = hitChance > 0 ? 1 / Math.Max(.15, cooldown + duration) : 0;
            double score = amount * rule.Weight * rule.Uptime;
            switch (rule.Mode)
            {
                // Offsets only the item's own movement penalty: −20% with amount 50 gives +10; it
                // writes to the item bucket and skips the final Add.
                case "shieldMovement": local.Add("shieldMovement", Math.Max(0, -row.Item.Stats.MovementModifierPercent) * Math.Min(amount, 75) / 100); return;
                case "opening": score = amount * GearScoreCombatBenchmark.OpeningHitShare(row.Item.Stats); break;
                case "execution": score = amount * GearScoreCombatBenchmark.ExecutionHitShare(row.Item.Stats); break;
                case "proc": score *= triggerRate * Seconds(row.Item.Stats.AttackSeconds); break;
                // Mixes normal and boss amounts 90/10 and triggers at the low-health hit share
                // below 30%.
                case "fatebreaker": score = (amount * .9 + row.Value("boss") * .1) / Math.Max(.15, cooldown + seconds / Math.Max(.001, GearScoreCombatBenchmark.LowHealthHitShare(row.Item.Stats, 30))) * Seconds(row.Item.Stats.AttackSeconds); break;
                case "tyr": score *= triggerRate * Seconds(row.Item.Stats.AttackSeconds); break;
                case "nextHit": score = amount * Math.Min(1, 3 * triggerRate) * .8; break;
                case "delayRecovery": score = amount / Math.Max(.15, cooldown + seconds / rule.Uptime); break; case "buff": score *= Math.Min(1, rule.Duration * triggerRate); break; case "refund": score *= triggerRate * seconds / rule.Every; break;
                case "runesurge": score = Math.Min(amount, Raw(row.Item.Stats.EitrCost) > 0 ? 2000 / Raw(row.Item.Stats.EitrCost) : 0) * triggerRate * seconds; break;
                // A barrier keeps only the strongest value instead of summing, then returns.
                case "restore": case "heal": score *= triggerRate; break; case "barrier": score *= Math.Min(1, rule.Duration * triggerRate); output.Max(rule.Target, score); return;
                case "repair": score *= triggerRate * .5; break; case "retaliation": score *= 40 * triggerRate / 100; break; case "rescue": score = (1 + amount / 100) * 60 * triggerRate; break; case "oath": score = Math.Min(15, row.Amount * .4) * triggerRate; break;
                case "bifrost": score *= Math.Min(1, rule.Duration * triggerRate); output.Add("dodgeCost", row.Value("reduction") * Math.Min(1, seconds * triggerRate)); break;
                case "airjump": score *= Math.Min(1, seconds * triggerRate); output.Add("airjump", Math.Min(1, seconds * triggerRate)); break;
                case "poise": output.Add("staminaRestore", Math.Min(20, amount * .12) * triggerRate); break;
                case "repairArea3": score = 2 * Math.Min(1, amount / 4) * seconds * triggerRate; break; case "repairArea10": score = 9 * Math.Min(1, amount / 6) * seconds * triggerRate; break;
                case "courier": score = amount * seconds * triggerRate; break; case "garden": output.Add("groupPlant", 2); break; case "harvest": score *= Math.Min(1, 6 * seconds * triggerRate); break; case "hook": score *= seconds * triggerRate; break;
                // A non-crossbow "sluggish" row falls through to the final Add.
                case "dulled": local.Add("gather", score); break; case "sluggish": if (row.Item.Profile.Category != "crossbow") break; local.Add("reload", score); return;
                case "burning":
                    // Burning scores 55% of amount only when the item deals native fire or carries
                    // a positive emberbound perk; otherwise the generic score stays.
                    if (!(row.Item.Stats.NativeFireDamage > 0) && !selected.Any(r => r.Index == row.Index && r.Perk.Id == "emberbound" && r.Amount > 0)) break; score = amount * .55; break;
                case "frozen":
                    if (row.Item.Stats.NativeFrostDamage > 0 || selected.Any(r => r.Index == row.Index && r.Perk.Id == "frostbound" && r.Amount > 0)) score = amount * .55; break;
            }
            // Every mode that does not return writes its score to the rule's target in the chosen
            // bucket.
            output.Add(rule.Target, score);
        }
        private static bool IsArmor(string category) { return category == "helmet" || category == "chest" || category == "legs" || category == "cape"; }
        /// <summary>
        /// Converts a percent change into a log gain: −80% or lower floors at log 0.2, and +100%
        /// gives log 2.
        /// </summary>
        private static double HandlingGain(double percent) { return Math.Log(Math.Max(.2, 1 + Clamp(percent, -80, 1000) / 100)); }
        private static bool IsNonCombatTool(string category) { return category == "hammer" || category == "hoe" || category == "cultivator" || category == "fishing"; }
        private static bool IsTool(string category) { return IsNonCombatTool(category) || category == "axe" || category == "pickaxe"; }
        /// <summary>
        /// Any non-positive or non-finite time becomes 1 s; others are clamped to 0.15..30 s.
        /// </summary>
        private static double Seconds(double value) { return Finite(value) && value > 0 ? Clamp(value, .15, 30) : 1; }
        /// <summary>
        /// Averages the cost factors weighted by each phase's raw cost; only limitedShare of the
        /// output depends on it. A shot cost of 10 with factor 0.5 and a share of 0.35 gives 0.65 +
        /// 0.35/0.5 = 1.35. With no cost the factor is 1.
        /// </summary>
        private static double ResourceFactor(double shot, double draw, double reload, double shotFactor, double drawFactor, double reloadFactor, double limitedShare) { shot = Raw(shot); draw = Raw(draw); reload = Raw(reload); double total = shot + draw + reload; if (total <= 0) return 1; double average = (shot * shotFactor + draw * drawFactor + reload * reloadFactor) / total; return 1 - limitedShare + limitedShare / Math.Max(.15, average); }
        /// <summary>Raw nonnegative weapon input.</summary>
        private static double Raw(double value) { return Clamp(value, 0, Bound); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// A non-finite value becomes 0 if the range includes 0, otherwise min.
        /// </summary>
        private static double Clamp(double value, double min, double max) { return Finite(value) ? Math.Max(min, Math.Min(max, value)) : min <= 0 && max >= 0 ? 0 : min; }
        /// <summary>
        /// 25% becomes 1.25; −90% with a floor of 0.2 becomes 0.2, and percent above cap counts as
        /// cap.
        /// </summary>
        private static double Mult(double percent, BalanceLimits limits, double cap = Bound) { return Math.Max(Clamp(limits.StatFloorMultiplier, .05, 1), 1 + Math.Min(percent, cap) / 100); }
        /// <summary>
        /// A 30% reduction gives 0.7 unless the reduction limit is lower; negative reductions raise
        /// cost up to MaximumCostMultiplier.
        /// </summary>
        private static double Cost(double reduction, BalanceLimits limits) { return Clamp(1 - reduction / 100, 1 - Clamp(limits.CostReductionPercent, 0, 95) / 100, Clamp(limits.MaximumCostMultiplier, 1, 10)); }
    }
}
