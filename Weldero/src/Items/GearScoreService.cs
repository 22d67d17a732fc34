/*
 * Computes gear scores for single items and for a player's worn and held loadout by turning game
 * item data into descriptors that the scoring engine evaluates. ForItem caches one result per item
 * instance for each requested perk count, and drops the cached results when the settings object
 * changes, when the item's fingerprint changes, or 0.35 seconds of unscaled time after they were
 * stored. Describe reads shared data, quality and world level into stats, capabilities and
 * warnings. ForEquipment collects items through EquippedItems, strips hand-only stats from items
 * that are not acting in a hand, and folds equipment effects, set effects and armor resistances
 * into the first descriptor before evaluating them together. Humanoid slot and hand fields are
 * read by reflection using their names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Weldero.Items;

public static class GearScoreService
{
    /// <summary>
    /// Until is an expiry time in unscaled seconds. Settings is the config reference the results
    /// were computed with. Results maps a clamped perk count to its evaluation.
    /// </summary>
    private sealed class Cache { internal float Until; internal Weldero.Core.GameplayConfig? Settings; internal string Fingerprint = ""; internal readonly Dictionary<int, Weldero.Core.GearScoreResult> Results = []; }
    /// <summary>
    /// Gives each item instance a random 32-character hex GUID, which Describe uses as the identity
    /// when the item has no usable Fateprint id.
    /// </summary>
    private sealed class Identity { internal readonly string Value = System.Guid.NewGuid().ToString("N"); }
    /// <summary>
    /// Both tables are keyed by object reference, and their entries do not keep the items alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cache> Cached = [];
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, Identity> Identities = [];
    private static readonly string[] SlotNames = ["m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem"];
    /// <summary>
    /// Any names that Humanoid does not declare are filtered out, so those slots are skipped rather
    /// than read.
    /// </summary>
    private static readonly System.Reflection.FieldInfo[] Slots = SlotNames.Select(name => HarmonyLib.AccessTools.Field(typeof(Humanoid), name)).Where(f => f != null).ToArray()!;
    /// <summary>
    /// A negative visiblePerks is treated as 0, and the default int.MaxValue asks for every perk.
    /// An item with no shared data gets the score of an empty loadout.
    /// </summary>
    public static Weldero.Core.GearScoreResult ForItem(ItemDrop.ItemData? item, int visiblePerks = int.MaxValue)
    {
        if (item?.m_shared == null)
            return Weldero.Core.GearScoreEngine.EvaluateEquipment([], Plugin.Settings);
        var cache = Cached.GetValue(item, _ => new());
        string fingerprint = Fingerprint(item);
        // Settings are compared by reference, so a reloaded config object invalidates the cache
        // even when its values are unchanged.
        if (cache.Settings != Plugin.Settings || cache.Fingerprint != fingerprint || UnityEngine.Time.unscaledTime >= cache.Until)
        {
            cache.Settings = Plugin.Settings;
            cache.Fingerprint = fingerprint;
            // For example, a refresh at unscaledTime 10.0 keeps the results valid until 10.35. The
            // Results dictionary is cleared at the same time, so no result computed under the old
            // state can be returned.
            cache.Until = UnityEngine.Time.unscaledTime + .35f;
            cache.Results.Clear();
        }
        int count = System.Math.Max(0, visiblePerks);
        if (!cache.Results.TryGetValue(count, out var result))
        {
            var descriptor = Describe(item);
            // Describe returns null for items that Classification does not recognise, and those
            // items are scored as an empty loadout.
            result = descriptor == null ? Weldero.Core.GearScoreEngine.EvaluateEquipment([], Plugin.Settings) : Weldero.Core.GearScoreEngine.Evaluate(descriptor, Plugin.Settings, count);
            cache.Results[count] = result;
            cache.Fingerprint = Fingerprint(item);
        }
        return result;
    }
    private static string Fingerprint(ItemDrop.ItemData item)
    {
        // A missing key maps to an empty string, so an absent value and an empty value produce the
        // same fingerprint.
        string Value(string key) => item.m_customData.TryGetValue(key, out var value) ? value : "";
        // The identity hash of m_shared makes swapping the shared-data object a change, even when
        // the two objects hold equal values. The network trust state is included so that scores
        // are recomputed when authority changes.
        return item.m_quality + "|" + item.m_worldLevel + "|" + RuntimeHelpers.GetHashCode(item.m_shared) + "|" + Weldero.Networking.NetworkAuthority.TrustFingerprint + "|" + Weldero.Networking.NetworkAuthority.Ready + "|" + Value("weldero.fate") + "|" + Value("weldero.signature") + "|" + Value("weldero.issuer") + "|" + Value("weldero.pending") + "|" + Value("weldero.craftAborted");
    }
    /// <summary>
    /// Returns running totals: index 0 is the base score and index k is the base plus the first k
    /// perks. count is clamped to the range 0 to 12. Example: base 100 with perk 0 worth 10 and
    /// perk 1 worth 5 at count 2 gives [100, 110, 115].
    /// </summary>
    public static double[] RevealScores(ItemDrop.ItemData? item, int count)
    {
        count = System.Math.Max(0, System.Math.Min(12, count));
        var result = ForItem(item, count);
        var values = new double[count + 1]; values[0] = result.BaseScore;
        // Contributions whose perk index is outside the requested range are ignored. Several
        // contributions to the same perk are summed before the prefix pass.
        foreach (var contribution in result.Contributions)
            if (contribution.PerkIndex >= 0 && contribution.PerkIndex < count) values[contribution.PerkIndex + 1] += contribution.Score;
        for (int i = 1; i < values.Length; i++) values[i] += values[i - 1];
        return values;
    }
    public static Weldero.Core.GearScoreResult ForEquipment(Player? player)
    {
        var items = EquippedItems(player);
        // Native effects are left out of each descriptor here, so that every equip or set effect
        // can be counted once for the whole loadout below.
        var paired = items.Select(i => new { Item = i, Score = Describe(i, false) }).Where(p => p.Score != null).ToList();
        if (paired.Count == 0) return Weldero.Core.GearScoreEngine.EvaluateEquipment([], Plugin.Settings);
        var primary = Match(Hand(player, "m_rightItem", "m_hiddenRightItem"), items);
        var shield = Match(Hand(player, "m_leftItem", "m_hiddenLeftItem"), items);
        // When the right hand is empty, the left-hand item becomes the primary weapon, unless it
        // is a torch.
        primary ??= shield?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? null : shield;
        // The left-hand item is preferred as the blocker, and the primary weapon is used only when
        // the left hand is empty.
        var blocking = shield ?? primary;
        foreach (var p in paired)
        {
            // Items that are neither worn nor the primary weapon, and are not shields, lose all
            // attack, gathering, support and attack-cost stats, along with their attack
            // capabilities. This keeps a second or hidden weapon from adding offense.
            if (!IsWorn(p.Item) && p.Item != primary && p.Score!.Profile.Category != "shield")
            {
                var s = p.Score.Stats;
                s.PhysicalDamage = s.GenericDamage = s.ElementalDamage = s.GatheringDamage = s.SupportPower = s.StaminaCost = s.SecondaryStaminaCost = s.AimStaminaCost = s.ReloadStaminaCost = s.EitrCost = s.AimEitrCost = s.ReloadEitrCost = 0;
                foreach (var c in new[] { "attack", "physical", "elemental", "combat_damage", "direct_damage", "stagger_damage", "physical_or_gathering", "attack_stamina", "aim_stamina", "bow_draw", "reload", "projectile", "knockback", "gathering", "working", "eitr" })
                    p.Score.Profile.Capabilities.Remove(c);
                p.Score.Profile.Capabilities.RemoveWhere(capability => capability.StartsWith("m045_", System.StringComparison.Ordinal) || capability.StartsWith("r045_", System.StringComparison.Ordinal));
            }
            // Only the one blocking item keeps block power and its block and parry capabilities.
            if (p.Item != blocking)
            {
                p.Score!.Stats.BlockPower = 0; p.Score.Profile.Capabilities.Remove("block"); p.Score.Profile.Capabilities.Remove("parry");
            }
        }
        var effects = new List<StatusEffect>();
        // Effects are deduplicated by name hash across both equip effects and set effects, so two
        // pieces sharing one effect apply it once.
        var seen = new HashSet<int>();
        foreach (var p in paired)
            if (p.Item.m_shared.m_equipStatusEffect && seen.Add(p.Item.m_shared.m_equipStatusEffect.NameHash()))
                effects.Add(p.Item.m_shared.m_equipStatusEffect);
        foreach (var set in paired.Where(p => !string.IsNullOrEmpty(p.Item.m_shared.m_setName)).GroupBy(p => p.Item.m_shared.m_setName, System.StringComparer.Ordinal))
        {
            // A set counts as active when the equipped pieces sharing its name number at least the
            // set size of a member that carries a set effect. Example: three pieces of a size-3
            // set are enough. The first member that qualifies supplies the effect.
            var active = set.FirstOrDefault(p => p.Item.m_shared.m_setSize > 0 && set.Count() >= p.Item.m_shared.m_setSize && p.Item.m_shared.m_setStatusEffect);
            if (active != null && seen.Add(active.Item.m_shared.m_setStatusEffect.NameHash())) effects.Add(active.Item.m_shared.m_setStatusEffect);
        }
        // All loadout-wide data, including warnings, effects and resistances, is placed on the
        // first descriptor only, so the engine counts it once.
        var warnings = new List<string>(paired[0].Score!.Warnings);
        foreach (var effect in effects) ApplyNative(paired[0].Score!.Stats, effect, warnings);
        if (paired[0].Score!.Stats.NativeEitrRegenPercent > 0) paired[0].Score!.Profile.Capabilities.Add("mage");
        // Reached when a hand item that is not worn is present in the list without being flagged
        // as equipped.
        if (items.Any(item => !item.m_equipped && !IsWorn(item))) warnings.Add("Sheathed weapons are rated as the readied loadout; temporarily hidden equipment is not extra equipment.");
        var damage = new HitData.DamageModifiers();
        // Armor modifiers are applied in a fixed chest, legs, helmet, cape order, so the combined
        // result does not depend on the order in which items were collected.
        foreach (var p in paired.Where(p => ArmorSlotOrder(p.Score!.Profile.Category) >= 0).OrderBy(p => ArmorSlotOrder(p.Score!.Profile.Category)))
            if (p.Item.m_shared.m_damageModifiers != null) damage.Apply(p.Item.m_shared.m_damageModifiers);
        foreach (var effect in effects.OfType<SE_Stats>()) damage.Apply(effect.m_mods);
        // Clears the per-item multipliers that Describe set, so that only the combined multipliers
        // on the first descriptor remain.
        foreach (var p in paired) p.Score!.Stats.NativeDamageMultipliers = new Dictionary<string, double>();
        paired[0].Score!.Stats.NativeDamageMultipliers = WithBlocking(DamageMultipliers(damage), blocking, warnings);
        paired[0].Score!.Warnings = warnings;
        return Weldero.Core.GearScoreEngine.EvaluateEquipment(paired.Select(p => p.Score!), Plugin.Settings);
    }
    /// <summary>
    /// Reads the active hand field and falls back to the hidden field when the active one is empty.
    /// </summary>
    private static ItemDrop.ItemData? Hand(Player? player, string active, string hidden) => (HarmonyLib.AccessTools.Field(typeof(Humanoid), active)?.GetValue(player) as ItemDrop.ItemData) ?? HarmonyLib.AccessTools.Field(typeof(Humanoid), hidden)?.GetValue(player) as ItemDrop.ItemData;
    /// <summary>
    /// If the hand item is not the same reference as an entry in the list, it is matched by
    /// Fateprint ItemId instead. Without an id there is no match.
    /// </summary>
    private static ItemDrop.ItemData? Match(ItemDrop.ItemData? hand, IReadOnlyList<ItemDrop.ItemData> items)
    {
        if (hand == null || items.Contains(hand)) return hand;
        var identity = ItemFate.Read(hand)?.ItemId;
        return identity == null ? null : items.FirstOrDefault(item => ItemFate.Read(item)?.ItemId == identity);
    }
    /// <summary>
    /// Candidates come in a fixed order: both hands, then the reflected slots, then worn inventory
    /// items, then worn items reported by the compatibility layer. The first occurrence of each
    /// item is kept.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ItemDrop.ItemData> EquippedItems(Player? player)
    {
        // Unity's object truthiness is used, so a destroyed player also yields an empty list.
        if (!player) return [];
        var active = new[] { HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_rightItem")?.GetValue(player) as ItemDrop.ItemData ?? HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem")?.GetValue(player) as ItemDrop.ItemData, HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_leftItem")?.GetValue(player) as ItemDrop.ItemData ?? HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem")?.GetValue(player) as ItemDrop.ItemData }.Where(item => item != null).ToArray()!;
        var stored = player!.GetInventory().GetAllItems();
        var all = active.Concat(Slots.Select(f => f.GetValue(player) as ItemDrop.ItemData).Where(i => i != null)!).Concat(player.GetInventory().GetEquippedItems().Where(i => IsWorn(i))).Concat(Weldero.Compatibility.EquipmentInterop.Equipped(player).Where(i => IsWorn(i)));
        var identities = new HashSet<string>(System.StringComparer.Ordinal);
        var references = new HashSet<ItemDrop.ItemData>();
        var ordered = new List<ItemDrop.ItemData>();
        foreach (var item in all)
        {
            // Skips repeated references, items that are neither in the inventory nor flagged
            // equipped, and items that Classification cannot describe.
            if (!references.Add(item!) || (!stored.Contains(item!) && !item!.m_equipped) || Classification.Describe(item) == null) continue;
            var metadata = ItemFate.Read(item);
            // A second item with an already seen Fateprint ItemId is dropped. Items without
            // metadata are never deduplicated by id.
            if (metadata == null || identities.Add(metadata.ItemId)) ordered.Add(item!);
        }
        return ordered;
    }
    /// <summary>
    /// Gives the order in which armor resistances are applied. -1 marks categories that contribute
    /// no armor damage modifiers.
    /// </summary>
    private static int ArmorSlotOrder(string category) => category switch { "chest" => 0, "legs" => 1, "helmet" => 2, "cape" => 3, _ => -1 };
    public static Weldero.Core.GearScoreItem? Describe(ItemDrop.ItemData? item) => Describe(item, true);
    private static bool IsWorn(ItemDrop.ItemData item) => Classification.Describe(item) is { Category: "helmet" or "chest" or "legs" or "cape" or "accessory" };
    /// <summary>
    /// Returns null for items that Classification does not recognise. includeNativeEffects controls
    /// whether the item's own equip status effect is folded into its stats and resistances.
    /// </summary>
    private static Weldero.Core.GearScoreItem? Describe(ItemDrop.ItemData? item, bool includeNativeEffects)
    {
        var profile = Classification.Describe(item);
        if (profile == null) return null;
        var shared = item!.m_shared;
        // Upgrade levels above the first: quality 1 gives 0 and quality 3 gives 2. A quality below
        // 1 is clamped to 0.
        int level = System.Math.Max(0, item.m_quality - 1);
        var baseDamage = shared.m_damages;
        baseDamage.Add(shared.m_damagesPerLevel, level);
        // A world level adds a flat bonus spread evenly over the damage types, and only while a
        // Game instance exists.
        if (item.m_worldLevel > 0 && Game.instance)
            baseDamage.IncreaseEqually(item.m_worldLevel * Game.instance.m_worldLevelGearBaseDamage, true);
        var warnings = new List<string>();
        // Draw and reload times count only when the attack is flagged as a bow draw or as
        // requiring a reload. Negative times are clamped to 0.
        double drawSeconds = shared.m_attack?.m_bowDraw == true ? System.Math.Max(0, shared.m_attack.m_drawDurationMin) : 0;
        double reloadSeconds = shared.m_attack?.m_requiresReload == true ? System.Math.Max(0, shared.m_attack.m_reloadTime) : 0;
        var stats = new Weldero.Core.GearScoreStats
        {
            GenericDamage = baseDamage.m_damage,
            PhysicalDamage = baseDamage.m_blunt + baseDamage.m_slash + baseDamage.m_pierce,
            ElementalDamage = baseDamage.m_fire + baseDamage.m_frost + baseDamage.m_lightning + baseDamage.m_poison + baseDamage.m_spirit,
            DirectElementalDamage = baseDamage.m_frost + baseDamage.m_lightning,
            NativeFireDamage = baseDamage.m_fire, NativeFrostDamage = baseDamage.m_frost,
            GatheringDamage = baseDamage.m_chop + baseDamage.m_pickaxe,
            AttackSeconds = Cadence(shared, profile.Category),
            DrawSeconds = drawSeconds, ReloadSeconds = reloadSeconds,
            Armor = profile.Capabilities.Contains("armor") ? shared.m_armor + level * shared.m_armorPerLevel + (Game.instance ? item.m_worldLevel * Game.instance.m_worldLevelGearBaseAC : 0) : 0,
            BlockPower = profile.Capabilities.Contains("block") ? shared.m_blockPower + level * shared.m_blockPowerPerLevel : 0,
            ParryMultiplier = System.Math.Max(1, shared.m_timedBlockBonus),
            StaminaCost = shared.m_attack?.m_attackStamina ?? 0,
            SecondaryStaminaCost = string.IsNullOrEmpty(shared.m_secondaryAttack?.m_attackAnimation) ? 0 : shared.m_secondaryAttack?.m_attackStamina ?? 0,
            AimStaminaCost = (shared.m_attack?.m_drawStaminaDrain ?? 0) * drawSeconds,
            ReloadStaminaCost = (shared.m_attack?.m_reloadStaminaDrain ?? 0) * reloadSeconds,
            EitrCost = shared.m_attack?.m_attackEitr ?? 0,
            AimEitrCost = (shared.m_attack?.m_drawEitrDrain ?? 0) * drawSeconds,
            ReloadEitrCost = (shared.m_attack?.m_reloadEitrDrain ?? 0) * reloadSeconds,
            Weight = shared.m_weight * (1 + level * shared.m_scaleWeightByQuality),
            Durability = shared.m_useDurability ? shared.m_maxDurability + level * shared.m_durabilityPerLevel : 0,
            MovementModifierPercent = shared.m_movementModifier * 100,
            NativeEquipmentEitrRegenPercent = shared.m_eitrRegenModifier * 100,
            ToolTier = shared.m_toolTier
        };
        // Weapons with an aim stamina drain are marked as stamina-costing attacks, even when their
        // swing costs no stamina.
        if (stats.AimStaminaCost > 0) profile.Capabilities.Add("attack_stamina");
        if (includeNativeEffects) ApplyNative(stats, shared.m_equipStatusEffect, warnings);
        HitData.DamageModifiers damage = default;
        // Damage modifiers from the item's shared data are taken only for armor categories. A hand
        // item's modifiers enter solely through WithBlocking as a blocker.
        if (ArmorSlotOrder(profile.Category) >= 0 && shared.m_damageModifiers != null) damage.Apply(shared.m_damageModifiers);
        if (includeNativeEffects && shared.m_equipStatusEffect is SE_Stats equipped) damage.Apply(equipped.m_mods);
        stats.NativeDamageMultipliers = WithBlocking(DamageMultipliers(damage), profile.Capabilities.Contains("block") ? item : null, warnings);
        // Any eitr regeneration, whether from the stats or from an equip effect multiplier above
        // 1, marks the item as a mage item.
        if (stats.NativeEitrRegenPercent > 0 || stats.NativeEquipmentEitrRegenPercent > 0 || shared.m_equipStatusEffect is SE_Stats regen && regen.m_eitrRegenMultiplier > 1) profile.Capabilities.Add("mage");
        if (profile.Category == "support_staff") stats.SupportPower = SupportPower(item, warnings);
        if (profile.Capabilities.Contains("attack")) warnings.Add("Standardized attack cadence; skills, ammunition, enemy resistance and player execution can change actual combat results.");
        if (drawSeconds > 0) warnings.Add("Draw costs use one full native charge, without extra time holding the shot; shot and reload costs remain separate.");
        if (profile.Category == "support_staff") warnings.Add("Support staff uses a role benchmark; summons, shields and their current skill scaling are not simulated.");
        if (!string.IsNullOrEmpty(shared.m_setName)) warnings.Add("Set effects count in the equipped total only when enough set pieces are equipped.");
        // Perks are read only when the Fateprint status is Active or Default. Otherwise the item
        // is rated as its base and receives the warning below.
        var metadata = ItemFate.Diagnose(item).Status is FateStatus.Active or FateStatus.Default ? ItemFate.Read(item) : null;
        if (ItemFate.HasMetadata(item) && metadata == null) warnings.Add("Pending or inactive Fateprint: only the base item is rated. Saved perks are preserved.");
        var baseRating = Weldero.Core.GearScoreBaseRatings.Resolve(profile, stats, item.m_quality, out var source);
        // Scales the base rating by the square root of how much the world level raised armor, or
        // raised damage for attack items, and never scales it down. Example: armor 20 raised to 25
        // gives a ratio of 1.25 and a factor of about 1.118.
        if (item.m_worldLevel > 0 && Game.instance && Weldero.Core.GearScoreCatalog.TryGet(profile.Prefab, out var catalogEntry))
        {
            var baseDamageForScale = shared.m_damages;
            baseDamageForScale.Add(shared.m_damagesPerLevel, level);
            double baseDamageTotal = baseDamageForScale.m_damage + baseDamageForScale.m_blunt + baseDamageForScale.m_slash + baseDamageForScale.m_pierce + baseDamageForScale.m_fire + baseDamageForScale.m_frost + baseDamageForScale.m_lightning + baseDamageForScale.m_poison + baseDamageForScale.m_spirit;
            // The armor ratio takes precedence over the damage ratio. If neither base total is
            // positive, the ratio is 1 and the rating is unchanged.
            double ratio = profile.Capabilities.Contains("armor") && shared.m_armor + level * shared.m_armorPerLevel > 0 ? stats.Armor / (shared.m_armor + level * shared.m_armorPerLevel) : profile.Capabilities.Contains("attack") && baseDamageTotal > 0 ? (stats.GenericDamage + stats.PhysicalDamage + stats.ElementalDamage) / baseDamageTotal : 1.0;
            baseRating *= System.Math.Sqrt(System.Math.Max(1.0, ratio));
        }
        if (source.StartsWith("Native role", System.StringComparison.Ordinal)) warnings.Add($"{source}: {profile.Prefab}.");
        // Uses the Fateprint ItemId when it is non-empty, and otherwise the per-instance GUID,
        // which stays stable while the item object lives.
        return new Weldero.Core.GearScoreItem { Identity = metadata is { ItemId: { Length: > 0 } id } ? id : Identities.GetValue(item, _ => new()).Value, Profile = profile, Stats = stats, BaseRating = baseRating, BaseRatingSource = source, Perks = metadata?.Perks ?? [], Warnings = warnings };
    }
    /// <summary>
    /// Returns the standardised seconds per attack. Reload is checked before bow draw, then the
    /// role, then the skill, then two-handed types. Example: a reload time of 2 gives 2.55, and a
    /// draw of 0.3 gives max(0.5, 0.75) = 0.75.
    /// </summary>
    private static double Cadence(ItemDrop.ItemData.SharedData shared, string role)
    {
        var attack = shared.m_attack;
        if (attack?.m_requiresReload == true) return System.Math.Max(.5, attack.m_reloadTime + .55);
        if (attack?.m_bowDraw == true) return System.Math.Max(.5, attack.m_drawDurationMin + .45);
        if (role is "offensive_staff" or "support_staff") return 1.65;
        if (role == "pickaxe") return 1.3;
        if (shared.m_skillType == Skills.SkillType.Knives) return .7;
        if (shared.m_skillType == Skills.SkillType.Spears) return .85;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return 1.5;
        return 1.05;
    }
    private static void ApplyNative(Weldero.Core.GearScoreStats stats, StatusEffect? effect, List<string> warnings)
    {
        // Multipliers above 1 add (m - 1) * 100 points. Others compound with the current value.
        // Example: a current value of 20 with a multiplier of 0.5 gives (1.2 * 0.5 - 1) * 100 =
        // -40.
        static double Regen(double current, float multiplier) => multiplier > 1f ? current + (multiplier - 1f) * 100f : ((1 + current / 100) * multiplier - 1) * 100;
        // Unity null check. A missing effect adds nothing and produces no warning.
        if (!effect) return;
        // Status effects other than SE_Stats are not modeled, and only a warning naming them is
        // added.
        if (effect is not SE_Stats s) { warnings.Add($"A native status effect is not included in this benchmark: {effect!.name}."); return; }
        stats.NativeHealthRegenPercent = Regen(stats.NativeHealthRegenPercent, s.m_healthRegenMultiplier);
        stats.NativeStaminaRegenPercent = Regen(stats.NativeStaminaRegenPercent, s.m_staminaRegenMultiplier);
        stats.NativeEitrRegenPercent = Regen(stats.NativeEitrRegenPercent, s.m_eitrRegenMultiplier);
        stats.NativeCarryBonus += s.m_addMaxCarryWeight;
        // A negative fall damage modifier means less fall damage. Example: -0.2 becomes a 20
        // percent reduction.
        stats.NativeFallReductionPercent += -s.m_fallDamageModifier * 100;
        stats.NativeMovementModifierPercent += s.m_speedModifier * 100;
        // Warns when the effect changes fields this method does not convert into stats.
        if (s.m_addArmor != 0 || s.m_armorMultiplier != 0 || s.m_skillLevelModifier != 0 || s.m_skillLevelModifier2 != 0 || s.m_damageModifier != 1 || s.m_attackStaminaUseModifier != 0 || s.m_jumpModifier != UnityEngine.Vector3.zero || s.m_timedBlockBonus != 0)
            warnings.Add($"Some native skill, attack, armor or movement bonuses are not included: {effect.name}.");
    }
    /// <summary>
    /// Maps the nine damage types to lowercase keys such as "blunt" or "fire". The value is the
    /// incoming damage factor: 0 for Immune or Ignore, down to 0.25 for VeryResistant, up to 2 for
    /// VeryWeak, and 1 otherwise.
    /// </summary>
    private static IReadOnlyDictionary<string, double> DamageMultipliers(HitData.DamageModifiers modifiers)
    {
        var result = new Dictionary<string, double>(System.StringComparer.Ordinal);
        foreach (var type in new[] { HitData.DamageType.Damage, HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit })
        {
            var modifier = modifiers.GetModifier(type);
            result[type.ToString().ToLowerInvariant()] = modifier switch
            {
                HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore => 0, HitData.DamageModifier.VeryResistant => .25, HitData.DamageModifier.SlightlyWeak => 1.25, HitData.DamageModifier.SlightlyResistant => .75, HitData.DamageModifier.Resistant => .5, HitData.DamageModifier.VeryWeak => 2, HitData.DamageModifier.Weak => 1.5, _ => 1
            };
        }
        return result;
    }
    /// <summary>
    /// Blends the blocker's resistance in for 25 percent of the time. Example: a passive fire value
    /// of 1.0 with a blocker at Resistant (0.5) gives 1.0 * (0.75 + 0.125) = 0.875. Both
    /// dictionaries come from DamageMultipliers, so their keys match.
    /// </summary>
    private static IReadOnlyDictionary<string, double> WithBlocking(IReadOnlyDictionary<string, double> passive, ItemDrop.ItemData? blocker, List<string> warnings)
    {
        // With no blocker, or a blocker without modifiers, the passive multipliers are returned
        // unchanged and no warning is added.
        if (blocker?.m_shared.m_damageModifiers == null || blocker.m_shared.m_damageModifiers.Count == 0) return passive;
        HitData.DamageModifiers modifiers = default;
        modifiers.Apply(blocker.m_shared.m_damageModifiers);
        var blocking = DamageMultipliers(modifiers);
        warnings.Add("Native hand-item resistance uses 25.00% guarding time; it is not permanent armor resistance.");
        return passive.ToDictionary(pair => pair.Key, pair => pair.Value * (.75 + .25 * blocking[pair.Key]), System.StringComparer.Ordinal);
    }
    /// <summary>
    /// Takes the largest barrier absorb value, including its world-level bonus, or the largest
    /// summon health multiplied by the instance cap, across the weapon's attack effect and spawned
    /// prefabs.
    /// </summary>
    private static double SupportPower(ItemDrop.ItemData item, List<string> warnings)
    {
        double power = 0;
        void Shield(StatusEffect? effect)
        {
            if (effect is SE_Shield shield) power = System.Math.Max(power, shield.m_absorbDamage + (Game.m_worldLevel > 0 ? shield.m_absorbDamageWorldLevel * Game.m_worldLevel : 0));
        }
        var shared = item.m_shared;
        Shield(shared.m_attackStatusEffect);
        // Prefabs are deduplicated, so one prefab referenced by several attack fields is scanned
        // only once.
        foreach (var prefab in new[] { shared.m_spawnOnHit, shared.m_attack?.m_attackProjectile, shared.m_attack?.m_spawnOnTrigger, shared.m_attack?.m_spawnOnHit, shared.m_secondaryAttack?.m_attackProjectile, shared.m_secondaryAttack?.m_spawnOnTrigger, shared.m_secondaryAttack?.m_spawnOnHit }.Where(p => p != null).Distinct())
        {
            foreach (var aoe in prefab!.GetComponentsInChildren<Aoe>(true))
                foreach (var name in new[] { aoe.m_statusEffect, aoe.m_statusEffectIfPlayer }.Where(name => !string.IsNullOrEmpty(name)))
                    if (ObjectDB.instance) Shield(ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(name!)));
            foreach (var spawn in prefab.GetComponentsInChildren<SpawnAbility>(true))
            {
                // The cap follows item quality when the spawner ties it to weapon level, and
                // otherwise its max spawn count, at least 1. It is limited to 10 below. Example:
                // quality 3 and a summon with 100 health give 300.
                int cap = spawn.m_setMaxInstancesFromWeaponLevel ? System.Math.Max(1, item.m_quality) : System.Math.Max(1, spawn.m_maxSpawned);
                if (spawn.m_spawnPrefab != null)
                    foreach (var summon in spawn.m_spawnPrefab.Where(p => p != null))
                    {
                        var character = summon.GetComponent<Character>();
                        if (character) power = System.Math.Max(power, character.m_health * System.Math.Min(cap, 10));
                    }
            }
        }
        // A zero result is returned as is, with a warning that no estimate was substituted.
        if (power <= 0) warnings.Add("The native support magnitude could not be resolved; no support-power value was invented.");
        else warnings.Add("Support value uses base barrier capacity or summon health; skill scaling, duration, behavior and target count are not simulated.");
        return power;
    }
}
