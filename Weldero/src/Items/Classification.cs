/*
 * Builds an ItemProfile for a game item: a category string plus capability tags and native effect
 * tags. Describe reads the item's shared data and looks up a per-prefab override through
 * ConfigProvider. The override can suppress the item, replace its category or add tags. A category
 * is then picked from the item type and attack traits, and tags are added in a fixed order,
 * because later checks read tags set earlier. Melee weapons get extra prefixed tags through
 * MeleeFamily and AddMeleeCapabilities, and RangedExpansionEffects gets the finished profile last.
 */
using System;
using System.Linq;
using Weldero.Core;

namespace Weldero.Items;

public static class Classification {
    /// <summary>
    /// Invoked on every Describe call. When it is unset, no override is looked up and
    /// classification relies on item data alone.
    /// </summary>
    public static Func<GameplayConfig> ConfigProvider { get; set; }

    /// <summary>
    /// Returns null when the item or its shared data is missing, when an override disables it, or
    /// when no category can be derived. Otherwise it returns a profile whose tags reflect the final
    /// category.
    /// </summary>
    public static ItemProfile Describe(this ItemDrop.ItemData item) {
        var shared = item?.m_shared;
        if (shared == null) {
            return null;
        }

        // An attack only counts when it names an animation. This is the same test HasAttack
        // applies, and the eitr and stamina checks below rely on it before touching m_attack or
        // m_secondaryAttack.
        var hasPrimaryAttack = shared.m_attack != null && !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation);
        var hasSecondaryAttack = shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation);
        var prefab = PrefabName(item);
        // Matches the prefab name exactly and case-sensitively. If several overrides share a
        // prefab, the first one wins.
        var itemOverride = ConfigProvider?.Invoke().ItemOverrides.FirstOrDefault(x => x.Prefab == prefab);
        // A disabled override suppresses the item before any classification work is done.
        if (itemOverride != null && !itemOverride.Enabled) {
            return null;
        }

        string classification;
        switch (shared.m_itemType) {
            case ItemDrop.ItemData.ItemType.Helmet:
                classification = "helmet";
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                classification = "chest";
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                classification = "legs";
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                classification = "cape";
                break;
            // Utility and Trinket slots both collapse into the single accessory category.
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                classification = "accessory";
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                classification = "shield";
                break;
            case ItemDrop.ItemData.ItemType.Tool:
                // The first match wins. For a prefab named "MyHoeCultivator", the cultivator test
                // fires before the hoe test. A name match also beats the build-piece test, so a
                // hoe that carries build pieces stays "hoe" rather than "hammer".
                if (shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod) {
                    classification = "fishing";
                } else if (prefab.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0) {
                    classification = "cultivator";
                } else if (prefab.IndexOf("hoe", StringComparison.OrdinalIgnoreCase) >= 0) {
                    classification = "hoe";
                } else if (shared.m_buildPieces != null) {
                    classification = "hammer";
                } else if (itemOverride != null && !string.IsNullOrEmpty(itemOverride.Category)) {
                    classification = itemOverride.Category;
                } else {
                    return null;
                }
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                // The order decides overlaps. A Bow-type item with an eitr cost becomes a staff
                // before the bow test is reached. ElementalMagic is always offensive. Blood magic
                // or any eitr cost splits on total damage, so zero damage gives support_staff.
                if (shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod) {
                    classification = "fishing";
                } else if (shared.m_skillType == Skills.SkillType.ElementalMagic) {
                    classification = "offensive_staff";
                } else if (shared.m_skillType == Skills.SkillType.BloodMagic || ((hasPrimaryAttack && shared.m_attack.m_attackEitr > 0f) || (hasSecondaryAttack && shared.m_secondaryAttack.m_attackEitr > 0f))) {
                    classification = shared.m_damages.GetTotalDamage() > 0f ? "offensive_staff" : "support_staff";
                } else if (shared.m_animationState == ItemDrop.ItemData.AnimationState.Crossbow || (shared.m_attack?.m_requiresReload ?? false)) {
                    classification = "crossbow";
                } else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || (shared.m_attack?.m_bowDraw ?? false)) {
                    classification = "bow";
                } else if (shared.m_skillType == Skills.SkillType.Pickaxes || (shared.m_attack?.m_pickaxeSpecial ?? false)) {
                    classification = "pickaxe";
                } else if (shared.m_damages.m_chop > 0f) {
                    classification = "axe";
                } else {
                    classification = "melee";
                }
                break;
            default:
                // Other item types, such as consumables, only get a category when an override
                // supplies one.
                if (itemOverride == null || string.IsNullOrEmpty(itemOverride.Category)) {
                    return null;
                }
                classification = itemOverride.Category;
                break;
        }

        // The override category beats the derived one for every item type. All category-based tags
        // below use this final value.
        if (itemOverride != null && !string.IsNullOrEmpty(itemOverride.Category)) {
            classification = itemOverride.Category;
        }

        var result = new ItemProfile { Prefab = prefab, Category = classification };
        // Only flags that are true add a tag.
        void Add(string capability, bool enabled) { if (enabled) result.Capabilities.Add(capability); }
        Add("durability", shared.m_useDurability && shared.m_maxDurability > 0f);
        Add("weight", shared.m_weight > 0f);
        Add("equip_duration", shared.m_equipDuration > 0f);
        // Armor is tagged only for worn slots, so a shield with an armor value gets no armor tag.
        Add("armor", shared.m_armor > 0f && (classification == "helmet" || classification == "chest" || classification == "legs" || classification == "cape"));
        Add("physical", shared.m_damages.m_blunt + shared.m_damages.m_slash + shared.m_damages.m_pierce > 0f);
        Add("elemental", shared.m_damages.m_fire + shared.m_damages.m_frost + shared.m_damages.m_lightning + shared.m_damages.m_poison + shared.m_damages.m_spirit > 0f);
        // Fire, poison, spirit, chop and pickaxe are left out of direct damage. A weapon with only
        // fire 10 therefore gets elemental and combat_damage, but not direct_damage or
        // stagger_damage.
        var directDamage = shared.m_damages.m_damage + shared.m_damages.m_blunt + shared.m_damages.m_slash + shared.m_damages.m_pierce + shared.m_damages.m_frost + shared.m_damages.m_lightning + shared.m_damages.m_nonPlayer;
        var staggerDamage = shared.m_damages.m_blunt + shared.m_damages.m_slash + shared.m_damages.m_pierce + shared.m_damages.m_lightning;
        Add("direct_damage", directDamage > 0f);
        Add("stagger_damage", staggerDamage > 0f);
        // combat_damage adds the elements that directDamage leaves out.
        Add("combat_damage", directDamage + shared.m_damages.m_fire + shared.m_damages.m_poison + shared.m_damages.m_spirit > 0f);
        Add("physical_or_gathering", shared.m_damages.m_blunt + shared.m_damages.m_slash + shared.m_damages.m_pierce + shared.m_damages.m_chop + shared.m_damages.m_pickaxe > 0f);
        // Support staffs, shields, armor and tools never get attack.
        Add("attack", classification == "melee" || classification == "bow" || classification == "crossbow" || classification == "offensive_staff" || classification == "axe" || classification == "pickaxe");
        var attackUsesStamina = (hasPrimaryAttack && shared.m_attack.m_attackStamina > 0f) || (hasSecondaryAttack && shared.m_secondaryAttack.m_attackStamina > 0f);
        // Draw stamina is read from the primary attack only.
        var drawUsesStamina = hasPrimaryAttack && shared.m_attack.m_bowDraw && shared.m_attack.m_drawStaminaDrain > 0f;
        // Build tools and fishing rods are treated as stamina users even when their attacks cost
        // nothing.
        Add("stamina", attackUsesStamina || drawUsesStamina || shared.m_buildPieces != null || classification == "fishing");
        Add("attack_stamina", attackUsesStamina || drawUsesStamina);
        Add("aim_stamina", drawUsesStamina);
        // The null-conditional short-circuits, so m_attack is known to be non-null when the draw
        // duration is read.
        Add("bow_draw", (shared.m_attack?.m_bowDraw ?? false) && shared.m_attack.m_drawDurationMin > 0f);
        Add("reload", (shared.m_attack?.m_requiresReload ?? false) && shared.m_attack.m_reloadTime > 0f);
        Add("projectile", Projectile(shared.m_attack) || Projectile(shared.m_secondaryAttack));
        Add("knockback", shared.m_attackForce > 0f);
        Add("eitr", (hasPrimaryAttack && (shared.m_attack.m_attackEitr > 0f || shared.m_attack.m_drawEitrDrain > 0f)) || (hasSecondaryAttack && shared.m_secondaryAttack.m_attackEitr > 0f));
        // Reads the attack tag added above. Moving this line before the attack line would drop
        // block from every weapon that is not a shield.
        Add("block", shared.m_blockPower > 0f && (result.Capabilities.Contains("attack") || classification == "shield" || classification == "support_staff"));
        // Needs block first. A timed block bonus of 1.5 gives parry, while 1.0 does not.
        Add("parry", result.Capabilities.Contains("block") && shared.m_timedBlockBonus > 1f);
        Add("worn", classification == "helmet" || classification == "chest" || classification == "legs" || classification == "cape" || classification == "accessory");
        Add("gathering", (classification == "pickaxe" || classification == "axe") && shared.m_damages.m_chop + shared.m_damages.m_pickaxe > 0f);
        // Gathering tools need chop or pickaxe damage. Build tools need a piece table. Fishing
        // needs both the category and the rod animation.
        Add("working", (((classification == "pickaxe" || classification == "axe") && shared.m_damages.m_chop + shared.m_damages.m_pickaxe > 0f)) || ((classification == "hammer" || classification == "hoe" || classification == "cultivator") && shared.m_buildPieces != null) || (classification == "fishing" && shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod));
        Add("fishing", shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod);
        // Each non-null prefab in the piece table can add tags. The tags a table yields are the
        // union across its pieces.
        if (shared.m_buildPieces != null) {
            Add("removing", shared.m_buildPieces.m_canRemovePieces || shared.m_buildPieces.m_canRemoveFeasts);
            foreach (var prefabHandle in shared.m_buildPieces.m_pieces) {
                if (prefabHandle == null) {
                    continue;
                }

                var piece = prefabHandle.GetComponent<Piece>();
                Add("repairing", piece != null && piece.m_repairPiece);
                Add("removing", piece != null && piece.m_removePiece);
                Add("placing_structure", prefabHandle.GetComponent<WearNTear>() != null);
                Add("planting", prefabHandle.GetComponent<Plant>() != null);
                // Each terrain tag needs its mode flag and a positive radius. Raising also needs a
                // positive delta.
                var terrain = prefabHandle.GetComponent<TerrainOp>();
                if (terrain != null) {
                    var settings = terrain.m_settings;
                    Add("terrain_level", settings.m_level && settings.m_levelRadius > 0f);
                    Add("terrain_raise", settings.m_raise && settings.m_raiseRadius > 0f && settings.m_raiseDelta > 0f);
                    Add("terrain_smooth", settings.m_smooth && settings.m_smoothRadius > 0f);
                    Add("terrain_paint", settings.m_paintCleared && settings.m_paintRadius > 0f);
                }
            }
        }

        // Placed after the eitr tag because it reads that tag.
        Add("mage", result.Capabilities.Contains("eitr") || shared.m_eitrRegenModifier > 0f);

        // Each Immune modifier yields the lowercased damage type name plus "_immunity". For
        // example, Fire gives "fire_immunity".
        foreach (var mod in shared.m_damageModifiers) {
            if (mod.m_modifier == HitData.DamageModifier.Immune) {
                result.NativeEffects.Add($"{mod.m_type.ToString().ToLowerInvariant()}_immunity");
            }
        }

        if (shared.m_equipStatusEffect is SE_Stats stats) {
            // A fall damage modifier of -1 or lower is treated as full fall immunity.
            if (stats.m_fallDamageModifier <= -1f) {
                result.NativeEffects.Add("fall_immunity");
            }

            foreach (var mod in stats.m_mods) {
                if (mod.m_modifier == HitData.DamageModifier.Immune) {
                    result.NativeEffects.Add($"{mod.m_type.ToString().ToLowerInvariant()}_immunity");
                }
            }
        }

        // Override tags are only added after the derived ones. They can never remove a tag.
        if (itemOverride != null) {
            foreach (var capability in itemOverride.Capabilities) {
                result.Capabilities.Add(capability);
            }

            foreach (var effect in itemOverride.NativeEffects) {
                result.NativeEffects.Add(effect);
            }
        }

        // Melee tags come after the override merge, so overrides cannot affect them.
        AddMeleeCapabilities(item, result);
        Add("shield_deflection", classification == "shield" && (shared.m_deflectionForce > 0f || shared.m_deflectionForcePerLevel > 0f));
        Add("shield_movement_penalty", classification == "shield" && shared.m_movementModifier < 0f);
        Add("harpoon", shared.m_attackStatusEffect is SE_Harpooned);
        Effects.RangedExpansionEffects.AddCapabilities(item, result);

        return result;
    }

    /// <summary>
    /// Returns an empty string for anything that is not a physical melee weapon. That covers bows
    /// and torches by type, tamed-only items, harpoons, draw weapons and items without blunt, slash
    /// or pierce damage. Axes split three ways: a DualAxes animation gives "dual_axes", one-handed
    /// gives "axe", and a two-handed TwoHandedAxe animation gives "battleaxe". Any other two-handed
    /// axe gets "".
    /// </summary>
    public static string MeleeFamily(ItemDrop.ItemData item) {
        var shared = item?.m_shared;
        if (shared == null || (shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon && shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon && shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) || shared.m_tamedOnly || shared.m_attackStatusEffect is SE_Harpooned || shared.m_attack?.m_bowDraw == true || shared.m_damages.m_blunt + shared.m_damages.m_slash + shared.m_damages.m_pierce <= 0f) {
            return "";
        }

        var oneHanded = shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        // The Unarmed skill counts as a fist weapon, except for the prefab literally named
        // "Unarmed".
        return shared.m_skillType switch {
            Skills.SkillType.Swords => oneHanded ? "sword" : "greatsword",
            Skills.SkillType.Knives => "knife",
            Skills.SkillType.Axes => shared.m_animationState == ItemDrop.ItemData.AnimationState.DualAxes ? "dual_axes" : oneHanded ? "axe" : shared.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedAxe ? "battleaxe" : "",
            Skills.SkillType.Clubs => oneHanded ? "mace" : shared.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedClub ? "sledge" : "",
            Skills.SkillType.Spears => "spear",
            Skills.SkillType.Polearms => shared.m_animationState == ItemDrop.ItemData.AnimationState.Atgeir ? "atgeir" : "",
            Skills.SkillType.Unarmed => PrefabName(item) != "Unarmed" ? "fist" : "",
            _ => ""
        };
    }

    /// <summary>
    /// Adds tags only when MeleeFamily returns a family. Every tag gets the "m045_" prefix,
    /// starting with the family itself, for example "m045_sword".
    /// </summary>
    private static void AddMeleeCapabilities(ItemDrop.ItemData item, ItemProfile profile) {
        var family = MeleeFamily(item);
        if (family.Length == 0) {
            return;
        }

        var shared = item.m_shared;
        var primary = shared.m_attack;
        var secondary = shared.m_secondaryAttack;
        void Add(string name, bool enabled) { if (enabled) profile.Capabilities.Add($"m045_{name}"); }
        Add(family, true);
        Add("primary_melee", MeleeAttack(primary) && primary.m_attackRange > 0f);
        // Vertical aim requires a maximum pitch from 0 up to, but not including, 60.
        Add("vertical_aim", MeleeAttack(primary) && primary.m_maxYAngle >= 0f && primary.m_maxYAngle < 60f);
        Add("secondary_melee", MeleeAttack(secondary) && secondary.m_attackRange > 0f);
        Add("secondary_stagger", MeleeAttack(secondary) && StaggerAttack(secondary, shared));
        Add("secondary_cost", HasAttack(secondary) && secondary.m_attackStamina > 0f);
        // A speed factor in [0, 1) means the attack slows movement. This is checked on either
        // attack; the turn check below works the same way for rotation.
        Add("attack_slow", new[] { primary, secondary }.Any(a => HasAttack(a) && a.m_speedFactor >= 0f && a.m_speedFactor < 1f));
        Add("turn_slow", new[] { primary, secondary }.Any(a => HasAttack(a) && a.m_speedFactorRotation >= 0f && a.m_speedFactorRotation < 1f));
        Add("horizontal_arc", new[] { primary, secondary }.Any(a => HasAttack(a) && a.m_attackType == Attack.AttackType.Horizontal && a.m_attackAngle > 0f && a.m_attackAngle < 180f));
        Add("attack_noise", new[] { primary, secondary }.Any(a => HasAttack(a) && (a.m_attackStartNoise > 0f || a.m_attackHitNoise > 0f)));
        Add("backstab", shared.m_backstabBonus > 1f);
        // Multi-hit attacks that lower damage per extra target.
        Add("cleave_penalty", new[] { primary, secondary }.Any(a => MeleeAttack(a) && a.m_multiHit && a.m_lowerDamagePerHit));
        // Combo means more than one chain level on the primary attack.
        Add("combo", HasAttack(primary) && primary.m_attackChainLevels > 1);
        Add("combo_stagger", HasAttack(primary) && primary.m_attackChainLevels > 1 && StaggerAttack(primary, shared));
        Add("area", CircularAttack(primary) || CircularAttack(secondary));
        // A spear throw is a secondary projectile attack that consumes the item and has a positive
        // launch velocity.
        Add("spear_throw", HasAttack(secondary) && secondary.m_attackType == Attack.AttackType.Projectile && secondary.m_consumeItem && secondary.m_projectileVel > 0f);
    }

    /// <summary>
    /// Covers both projectile attack types. A null attack yields false.
    /// </summary>
    private static bool Projectile(Attack attack) => attack != null && (attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile);

    /// <summary>
    /// Falls back from the drop prefab to an ObjectDB lookup, when that instance exists, and then
    /// to the shared display name. A prefab name such as "Axe(Clone)" becomes "Axe", which keeps
    /// override matching and tool name checks stable for spawned copies.
    /// </summary>
    public static string PrefabName(this ItemDrop.ItemData item) {
        var prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null) {
            prefab = ObjectDB.instance.GetItemPrefab(item.m_shared);
        }

        return prefab != null ? prefab.name.Replace("(Clone)", "").Trim() : item.m_shared.m_name;
    }

    internal static bool HasAttack(Attack attack) => attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation);

    /// <summary>
    /// Only horizontal and vertical swings count as melee. Area and projectile attacks do not.
    /// </summary>
    internal static bool MeleeAttack(Attack attack) => HasAttack(attack) && (attack.m_attackType == Attack.AttackType.Horizontal || attack.m_attackType == Attack.AttackType.Vertical);

    /// <summary>
    /// An area attack counts only with a positive ray width.
    /// </summary>
    internal static bool CircularAttack(Attack attack) => HasAttack(attack) && attack.m_attackType == Attack.AttackType.Area && attack.m_attackRayWidth > 0f;

    /// <summary>
    /// The stagger test uses the weapon's blunt, slash, pierce and lightning damage, not values
    /// from the attack itself.
    /// </summary>
    private static bool StaggerAttack(Attack attack, ItemDrop.ItemData.SharedData shared) => attack != null && attack.m_staggerMultiplier > 0f && shared.m_damages.m_blunt + shared.m_damages.m_slash + shared.m_damages.m_pierce + shared.m_damages.m_lightning > 0f;
}
