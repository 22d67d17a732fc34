/*
 * Sorts ranged items into bow, crossbow and staff categories and derived traits, and applies
 * per-item effect strengths to projectiles, area effects, reload stamina, health and eitr costs,
 * and shields, only for the owning player. Each strength comes from EffectRuntime.Item and is
 * clamped by Value to between zero and a per-effect cap. The native values of projectiles, areas
 * and shields are saved in weak tables keyed by the object, so repeated setup scales from those
 * values instead of compounding. Thread-static fields carry context between calls: Launching comes
 * from the burst patch, and the area item and owner are recorded by SetupArea, published by
 * EnterArea and read by StampShield. Confirmed crossbow hits can pass part of their damage to an
 * enemy found behind the target by ThroughTarget.
 */
namespace Weldero.Effects;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Weldero.Core;
using Weldero.Items;

/// <summary>
/// Small extensions of the ranged weapon track.
///
/// Ownership model:
///   • Effects execute only on the owning client.
///   • Projectile scatter is computed by the owning client.
///   • A confirmed crossbow hit may pass on to one enemy behind its target.
/// </summary>
public static class RangedExpansionEffects
{
	/// <summary>
	/// Set only for the length of a projectile burst. ThreadStatic gives each thread its own value.
	/// </summary>
	[ThreadStatic] internal static Attack? Launching;
	/// <summary>
	/// Set by EnterArea from the area's saved baseline; StampShield prefers it over the current
	/// combat context.
	/// </summary>
	[ThreadStatic] internal static ItemDrop.ItemData? AreaItem;
	[ThreadStatic] internal static Player? AreaOwner;
	/// <summary>
	/// AfterShieldLevel prefers this item over the current combat item.
	/// </summary>
	[ThreadStatic] internal static ItemDrop.ItemData? ShieldItem;
	/// <summary>
	/// Traits are cached per shared item data; a weak table does not keep its keys alive.
	/// </summary>
	static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, Traits> CachedTraits = new();
	static readonly ConditionalWeakTable<Projectile, ProjectileBaseline> Projectiles = new();
	static readonly ConditionalWeakTable<Aoe, AreaBaseline> Areas = new();
	static readonly ConditionalWeakTable<Player.MinorActionData, object?> Reloads = new();
	static readonly ConditionalWeakTable<SE_Shield, ShieldBaseline> Shields = new();
	static readonly EffectEventDeduplicator ThroughReceipts = new(8192);
	/// <summary>
	/// The total absorb amount is set through reflection because AfterShieldLevel reads and scales
	/// it that way.
	/// </summary>
	static readonly FieldInfo TotalAbsorption = AccessTools.Field(typeof(SE_Shield), "m_totalAbsorbDamage");

	sealed class Traits
	{
		internal readonly HashSet<string> Values = new();
	}

	/// <summary>
	/// Native projectile values, captured the first time SetupProjectile sees the projectile.
	/// </summary>
	sealed class ProjectileBaseline
	{
		internal float Gravity;
		internal float Area;
		internal float Noise;
	}

	sealed class AreaBaseline
	{
		internal float Radius;
		internal Vector3 Size;
		internal float SphereRadius;
		internal ItemDrop.ItemData? Item;
		internal Player? Owner;
	}

	/// <summary>
	/// AppliedDuration holds the lengthened ttl, so BeforeShieldLevel can tell whether the ttl
	/// still carries this code's change.
	/// </summary>
	sealed class ShieldBaseline
	{
		internal float Duration;
		internal float AppliedDuration;
		internal bool Modified;
	}

	static bool IsProjectile(Attack? attack) =>
		attack is { m_attackType: Attack.AttackType.Projectile or Attack.AttackType.TriggerProjectile };
	/// <summary>
	/// An area counts as damaging when it hits characters and has its own damage, or uses the
	/// attack's settings and the weapon deals damage.
	/// </summary>
	static bool DamageArea(Aoe area, ItemDrop.ItemData.SharedData s) =>
		area.m_hitCharacters && (area.m_damage.GetTotalDamage() > 0f ||
			area.m_useAttackSettings && s.m_damages.GetTotalDamage() > 0f);
	/// <summary>
	/// An area is scalable when it uses a collider, relies on a radius without triggers, or has a
	/// trigger sphere collider.
	/// </summary>
	static bool ScalableArea(Aoe area)
	{
		if (area.m_useCollider || !area.m_useTriggers && area.m_radius > 0f)
		{
			return true;
		}
		var sphere = area.GetComponent<SphereCollider>();
		return sphere != null && sphere.isTrigger;
	}

	/// <summary>
	/// Builds traits from the primary and secondary attacks, then walks the prefabs they spawn
	/// breadth-first. Flag only adds entries, so a later false never clears a trait.
	/// </summary>
	static Traits Inspect(ItemDrop.ItemData.SharedData s)
	{
		var result = new Traits();
		var attacks = new[] { s.m_attack, s.m_secondaryAttack }.Where(a => a != null).ToArray();
		static void Flag(string value, bool enabled, Traits result)
		{
			if (enabled)
			{
				result.Values.Add("r045_" + value);
			}
		}

		Flag("ballistic", attacks.Any(a => IsProjectile(a) && a.m_bowDraw && a.m_projectileVel > 0f), result);
		// A projectile that spawns a GrapplingPoint on hit is not a crossbow bolt.
		bool grapplingPoint = attacks.Any(a =>
			a.m_attackProjectile != null &&
			a.m_attackProjectile.GetComponentsInChildren<Projectile>(true).Any(p =>
				p.m_spawnOnHit != null &&
				p.m_spawnOnHit.GetComponentInChildren<GrapplingPoint>(true) != null));
		// Bolts whose hit spawns a GrapplingPoint are excluded even when the attack reloads.
		Flag("crossbow_projectile", !grapplingPoint && attacks.Any(a => IsProjectile(a) && a.m_requiresReload && a.m_projectileVel > 0f), result);
		Flag("reload_stamina", attacks.Any(a => a.m_requiresReload && a.m_reloadTime > 0f && a.m_reloadStaminaDrain > 0f), result);
		Flag("staff_cast", attacks.Any(a => !string.IsNullOrEmpty(a.m_attackAnimation) &&
			(IsProjectile(a) || a.m_attackType == Attack.AttackType.Area)), result);
		Flag("burst_spread", attacks.Any(a => IsProjectile(a) && (a.m_projectiles > 1 || a.m_projectileBursts > 1) &&
			(a.m_projectileAccuracy > 0f || a.m_projectileAccuracyMin > 0f)), result);
		Flag("health_sacrifice", attacks.Any(a => a.m_attackHealth > 0f || a.m_attackHealthPercentage > 0f), result);
		Flag("cast_shield", s.m_consumeStatusEffect is SE_Shield, result);

		// The walk stops at depth 8 and at 64 distinct prefabs. The seen set queues each prefab
		// once, so a chain that loops back to itself ends.
		var todo = new Queue<(GameObject Prefab, int Depth)>();
		var seen = new HashSet<GameObject>();

		void Queue(GameObject? prefab, int depth)
		{
			// The Unity bool check skips missing or destroyed prefabs.
			if (prefab && depth <= 8 && seen.Count < 64 && seen.Add(prefab))
			{
				todo.Enqueue((prefab, depth));
			}
		}
		foreach (var a in attacks)
		{
			Queue(a.m_attackProjectile, 0);
			Queue(a.m_spawnOnTrigger, 0);
			Queue(a.m_spawnOnHit, 0);
		}
		Queue(s.m_spawnOnHit, 0);

		// Looks up a status effect by the hash of its name; this is false while ObjectDB is
		// absent.
		static bool ShieldEffect(string? name) =>
			!string.IsNullOrEmpty(name) && ObjectDB.instance &&
			ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) is SE_Shield;

		while (todo.Count > 0)
		{
			var current = todo.Dequeue();
			foreach (var p in current.Prefab.GetComponentsInChildren<Projectile>(true))
			{
				// A projectile area counts only if its radius is positive, it is not limited to
				// spawned projectiles, and the weapon has damage.
				Flag("damaging_aoe", p.m_aoe > 0f && !p.m_onlySpawnedProjectilesDealDamage &&
					s.m_damages.GetTotalDamage() > 0f, result);
				Queue(p.m_spawnOnHit, current.Depth + 1);
				foreach (var extra in p.m_randomSpawnOnHit) Queue(extra, current.Depth + 1);
			}
			foreach (var area in current.Prefab.GetComponentsInChildren<Aoe>(true))
			{
				Flag("damaging_aoe", DamageArea(area, s) && ScalableArea(area), result);
				Flag("cast_shield", ShieldEffect(area.m_statusEffect) || ShieldEffect(area.m_statusEffectIfPlayer), result);
				Queue(area.m_chainObj, current.Depth + 1);
			}
		}

		return result;
	}

	public static void AddCapabilities(ItemDrop.ItemData item, ItemProfile profile)
	{
		if (profile.Category is "bow" or "crossbow" or "offensive_staff" or "support_staff")
		{
			// Results are cached only while ObjectDB exists. An inspection without it cannot find
			// shield status effects, and caching it would keep that result for good.
			var traits = ObjectDB.instance
				? CachedTraits.GetValue(item.m_shared, Inspect)
				: Inspect(item.m_shared);
			foreach (var trait in traits.Values) profile.Capabilities.Add(trait);
		}
	}

	/// <summary>
	/// Classifies by item data: the first override for the prefab decides, a disabled override
	/// returns false, and an empty override category falls through to the rules below.
	/// </summary>
	internal static bool Category(ItemDrop.ItemData? item, string expected)
	{
		var shared = item?.m_shared;
		if (shared is null)
		{
			return false;
		}
		// An explicit override supersedes the heuristics below.
		var overrides = Classification.ConfigProvider?.Invoke().ItemOverrides;
		if (overrides is { Count: > 0 })
		{
			var prefab = Classification.PrefabName(item!);
			for (var i = 0; i < overrides.Count; i++)
			{
				if (overrides[i].Prefab != prefab)
				{
					continue;
				}
				if (!overrides[i].Enabled)
				{
					return false;
				}
				if (string.IsNullOrEmpty(overrides[i].Category))
				{
					break;
				}
				return overrides[i].Category == expected;
			}
		}
		bool rangedItem = shared.m_itemType is ItemDrop.ItemData.ItemType.Bow or
			ItemDrop.ItemData.ItemType.OneHandedWeapon or
			ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Torch or
			ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
		if (!rangedItem || shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod)
		{
			return false;
		}
		// The rules are checked in order. Elemental magic is offensive. Blood magic or any eitr
		// cost is offensive if the weapon deals damage and support if not. Then reload or crossbow
		// animation means crossbow, and bow type or bow draw means bow.
		string category;
		if (shared.m_skillType == Skills.SkillType.ElementalMagic)
		{
			category = "offensive_staff";
		}
		else if (shared.m_skillType == Skills.SkillType.BloodMagic ||
			shared.m_attack?.m_attackEitr > 0f || shared.m_secondaryAttack?.m_attackEitr > 0f)
		{
			category = shared.m_damages.GetTotalDamage() > 0f ? "offensive_staff" : "support_staff";
		}
		else if (shared.m_animationState == ItemDrop.ItemData.AnimationState.Crossbow ||
			shared.m_attack?.m_requiresReload == true)
		{
			category = "crossbow";
		}
		else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
			shared.m_attack?.m_bowDraw == true)
		{
			category = "bow";
		}
		else
		{
			return false;
		}
		return category == expected;
	}

	/// <summary>
	/// With a cap of 45, a value of 80 gives 45 and a value of -10 gives 0.
	/// </summary>
	internal static float Value(ItemDrop.ItemData item, string id, float cap) =>
		Mathf.Clamp(EffectRuntime.Item(item, id), 0f, cap);
	internal static float AnimationSpeedBonus(Player p, ItemDrop.ItemData item) =>
		p.IsOwner() && Category(item, "offensive_staff") ?
			Value(item, "spellweaver", 15f) : 0f;
	// A percentage of the missing charge scales the hit without changing a full charge.
	internal static float PartialDrawMultiplier(float draw, float percent)
	{
		if (!(draw > 0f && draw < 1f && percent > 0f))
		{
			return 1f;
		}
		double multiplier = 1d + (1d - draw) / draw * Math.Min(percent, 60f) / 100d;
		// A tiny draw can make the ratio enormous; results above this bound fall back to 1.
		return multiplier <= 3.4028234663852885e36 ? (float)multiplier : 1f;
	}
	/// <summary>
	/// Range 0.4 to 1.0, rolled 0.5 and percent 50 gives 1 + 0.5 / 0.5 × 0.5 = 1.5. The 0.0001
	/// tolerance accepts a roll that lands just under the minimum by float rounding.
	/// </summary>
	internal static float SkillRecoveryMultiplier(float rolled, float minimum, float maximum, float percent) =>
		rolled > 0f && rolled >= minimum - 0.0001f && rolled <= maximum
			? 1f + (maximum - rolled) / rolled * Mathf.Clamp(percent, 0f, 50f) / 100f : 1f;

	/// <summary>
	/// Compares the damage factor from ModifyDamage with the player's random skill range for the
	/// weapon's skill, and raises a low roll toward the top of that range.
	/// </summary>
	internal static void RecoverSkillDamage(Attack attack, Player player, HitData hit, float factor)
	{
		var weapon = attack.GetWeapon();
		if (!player.IsOwner() || !Category(weapon, "offensive_staff") ||
			!IsProjectile(attack) && attack.m_attackType != Attack.AttackType.Area)
		{
			return;
		}
		float percent = Value(weapon, "steady_formula", 50f);
		if (percent <= 0f)
		{
			return;
		}
		player.GetSkills().GetRandomSkillRange(out float minimum, out float maximum, weapon.m_shared.m_skillType);
		float multiplier = SkillRecoveryMultiplier(factor, minimum, maximum, percent);
		if (multiplier <= 1f)
		{
			return;
		}
		// Telemetry is attached only when damage actually rises.
		DamageTelemetry.Attach(hit, weapon);
		DamageTelemetry.AddConditional(hit, "steady_formula", (multiplier - 1f) * 100f);
		hit.m_damage.Modify(multiplier);
	}

	/// <summary>
	/// Tilts velocity by up to 3 degrees, scaled by the disc sample's length. For example, a disc
	/// of (0.5, 0) with degrees 3 gives 1.5 degrees. A zero sample gives a zero angle and leaves
	/// velocity unchanged.
	/// </summary>
	internal static Vector3 Deviate(Vector3 velocity, float degrees, Vector2 unitDisc)
	{
		if (velocity.sqrMagnitude < .0001f || degrees <= 0f)
		{
			return velocity;
		}
		var forward = velocity.normalized;
		// A nearly vertical shot switches the reference axis, so the cross product does not
		// collapse to zero.
		var reference = Mathf.Abs(forward.y) > .98f ? Vector3.right : Vector3.up;
		var side = Vector3.Cross(forward, reference).normalized;
		var up = Vector3.Cross(forward, side).normalized;
		var disc = Vector2.ClampMagnitude(unitDisc, 1f);
		var offset = (side * disc.x + up * disc.y).normalized;
		var angle = Mathf.Clamp(degrees, 0f, 3f) * disc.magnitude;
		return Quaternion.AngleAxis(angle, offset) * velocity;
	}

	internal static void SetupProjectile(Projectile projectile, Player p, ItemDrop.ItemData item,
		ItemDrop.ItemData ammo, ref Vector3 velocity, ref float noise, HitData hit)
	{
		if (!p.IsOwner())
		{
			return;
		}
		bool bow = Category(item, "bow");
		bool crossbow = Category(item, "crossbow");
		bool staff = Category(item, "offensive_staff");
		if (!bow && !crossbow && !staff)
		{
			return;
		}
		// Gravity, area and noise are scaled from these saved values, so repeated setup of the
		// same projectile never compounds.
		var baseline = Projectiles.GetValue(projectile, p => new ProjectileBaseline
		{
			Gravity = p.m_gravity,
			Area = p.m_aoe,
			Noise = p.m_hitNoise
		});
		if (bow)
		{
			// With trueflight at 20, velocity is multiplied by 1.2.
			velocity *= 1f + Value(item, "trueflight", 35f) / 100f;
			projectile.m_gravity = baseline.Gravity * (1f + Value(item, "warped_limbs", 45f) / 100f);
			float quiet = 1f - Value(item, "silent_string", 75f) / 100f;
			// A negative noise falls back to the projectile's native hit noise before scaling.
			noise = (noise >= 0f ? noise : baseline.Noise) * quiet;
			// Snap shot applies only when the attack in flight fired this very item with a bow
			// draw. The draw percentage is read from a private field by reflection.
			if (hit is not null && ReferenceEquals(Launching?.GetWeapon(), item) &&
				Launching.m_bowDraw)
			{
				var draw = (float)AccessTools.Field(typeof(Attack), "m_attackDrawPercentage")
					.GetValue(Launching)!;
				float multiplier = PartialDrawMultiplier(draw, Value(item, "snap_shot", 60f));
				if (multiplier > 1f)
				{
					DamageTelemetry.Attach(hit, item, ammo);
					DamageTelemetry.AddConditional(hit, "snap_shot", (multiplier - 1f) * 100f);
					hit.m_damage.Modify(multiplier);
				}
			}
		}
		if (crossbow)
		{
			// The crossbow scatter is capped at 3 degrees and uses a fresh random disc sample for
			// each projectile.
			velocity = Deviate(velocity, Value(item, "loose_stock", 3f), UnityEngine.Random.insideUnitCircle);
		}
		if (staff)
		{
			projectile.m_aoe = baseline.Area * (1f + Value(item, "wide_sigil", 25f) / 100f);
		}
	}

	internal static void SetupArea(Aoe area, Character owner, ItemDrop.ItemData? item)
	{
		if (owner is not Player p || !p.IsOwner())
		{
			return;
		}
		// Falls back to the current combat item only when that context belongs to the same player.
		item ??= ReferenceEquals(CombatRuntime.Current?.Player, p) ? CombatRuntime.Current?.Item : null;
		if (item is null)
		{
			return;
		}
		var baseline = Areas.GetValue(area, a => new AreaBaseline
		{
			Radius = a.m_radius,
			Size = a.m_useCollider ? a.m_useCollider.size : Vector3.zero,
			SphereRadius = a.GetComponent<SphereCollider>()?.radius ?? 0f
		});
		// The item and owner are saved so EnterArea can publish them later.
		baseline.Item = item.Clone();
		baseline.Owner = p;
		// The native size is restored before scaling, so an area reused by a non-staff item or a
		// non-damaging area keeps its native size.
		area.m_radius = baseline.Radius;
		if (area.m_useCollider)
		{
			area.m_useCollider.size = baseline.Size;
		}
		var sphere = area.GetComponent<SphereCollider>();
		if (sphere && sphere.isTrigger)
		{
			sphere.radius = baseline.SphereRadius;
		}
		if (!Category(item, "offensive_staff") || !DamageArea(area, item.m_shared))
		{
			return;
		}
		// A radius of 4 with wide_sigil at 25 becomes 5.
		float scale = ScalableArea(area) ? 1f + Value(item, "wide_sigil", 25f) / 100f : 1f;
		area.m_radius = baseline.Radius * scale;
		if (area.m_useCollider)
		{
			area.m_useCollider.size = baseline.Size * scale;
		}
		if (sphere && sphere.isTrigger)
		{
			sphere.radius = baseline.SphereRadius * scale;
		}
	}

	/// <summary>
	/// Clears the context for areas with no baseline, so a previous area's item does not leak into
	/// this one.
	/// </summary>
	internal static void EnterArea(Aoe area)
	{
		if (Areas.TryGetValue(area, out var baseline))
		{
			AreaItem = baseline.Item;
			AreaOwner = baseline.Owner;
		}
		else
		{
			AreaItem = null;
			AreaOwner = null;
		}
	}

	/// <summary>
	/// The net percent is reserve_crank minus crank_friction, so it ranges from -35 to 35.
	/// </summary>
	internal static void ApplyReload(Player p, IEnumerable<Player.MinorActionData> queue)
	{
		if (!p.IsOwner())
		{
			return;
		}
		// The conditional table marks each action so its cost is adjusted once.
		foreach (var action in queue)
		{
			if (action.m_type == Player.MinorActionData.ActionType.Reload &&
				action.m_staminaDrain > 0f && !Reloads.TryGetValue(action, out _) &&
				Category(action.m_item, "crossbow"))
			{
				// The action is marked before its cost changes, so a later scan of the same queue
				// skips it.
				Reloads.Add(action, new object());
				action.m_staminaDrain = EffectRuntime.Cost(
					action.m_staminaDrain,
					Value(action.m_item, "reserve_crank", 35f) - Value(action.m_item, "crank_friction", 35f));
			}
		}
	}

	/// <summary>
	/// A native cost of 10 with blood_debt at 25 and bloodcraft at 0 gives 12.5. A cost of zero or
	/// below is returned unchanged.
	/// </summary>
	internal static float HealthCost(ItemDrop.ItemData item, float native) =>
		native > 0f && Category(item, "support_staff")
			? native * (1f + (Value(item, "blood_debt", 25f) -
				Value(item, "bloodcraft", 25f)) / 100f) : native;
	/// <summary>
	/// Same net-percent form as HealthCost, but it is applied whatever the sign of native.
	/// </summary>
	internal static float EitrDelay(ItemDrop.ItemData item, float native) =>
		Category(item, "offensive_staff")
			? native * (1f + (Value(item, "runic_drag", 35f) -
				Value(item, "runic_afterglow", 35f)) / 100f) : native;

	/// <summary>
	/// Copies the fate, signature and issuer from the support staff's custom data onto a stamp for
	/// this shield hit, with the item's prefab name. The area context is preferred over the current
	/// combat context.
	/// </summary>
	internal static void StampShield(HitData hit)
	{
		if (hit.m_statusEffectHash == 0 || !ObjectDB.instance ||
			ObjectDB.instance.GetStatusEffect(hit.m_statusEffectHash) is not SE_Shield)
		{
			return;
		}
		var item = AreaItem ?? CombatRuntime.Current?.Item;
		var player = AreaOwner ?? CombatRuntime.Current?.Player;
		if (!player || !player.IsOwner() || !Category(item, "support_staff") ||
			ItemFate.Read(item) is null)
		{
			return;
		}
		var documents = item!.m_customData;
		var stamp = CombatRuntime.Stamps.GetOrCreateValue(hit);
		stamp.FateJson = documents["weldero.fate"];
		stamp.Signature = documents["weldero.signature"];
		stamp.Issuer = documents["weldero.issuer"];
		stamp.Prefab = Classification.PrefabName(item);
	}

	/// <summary>
	/// Reconstruct the support-staff item stamped on a shield hit.
	/// </summary>
	internal static ItemDrop.ItemData? ReadShieldProof(HitData hit)
	{
		if (hit.m_statusEffectHash == 0 || !ObjectDB.instance ||
			ObjectDB.instance.GetStatusEffect(hit.m_statusEffectHash) is not SE_Shield ||
			!CombatRuntime.Stamps.TryGetValue(hit, out var stamp) || stamp.FateJson.Length == 0)
		{
			return null;
		}
		var prefab = ObjectDB.instance.GetItemPrefab(stamp.Prefab);
		if (!prefab || !prefab!.GetComponent<ItemDrop>())
		{
			return null;
		}
		var proof = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
		proof.m_dropPrefab = prefab;
		var documents = proof.m_customData;
		documents["weldero.fate"] = stamp.FateJson;
		documents["weldero.signature"] = stamp.Signature;
		documents["weldero.issuer"] = stamp.Issuer;
		return Category(proof, "support_staff") && ItemFate.Read(proof) is not null ? proof : null;
	}

	internal static void BeforeShieldLevel(SE_Shield shield)
	{
		// Restore the unmodified duration before native levelling runs again.
		if (Shields.TryGetValue(shield, out var baseline) && baseline.Modified &&
			shield.m_ttlPerItemLevel == 0 &&
			Math.Abs(shield.m_ttl - baseline.AppliedDuration) < 0.001f)
		{
			shield.m_ttl = baseline.Duration;
		}
	}

	internal static void AfterShieldLevel(SE_Shield shield)
	{
		// Called after native levelling; it records that result as the new baseline. For example,
		// a ttl of 20 with lingering_ward at 35 becomes 27, and the next BeforeShieldLevel
		// restores 20.
		var baseline = Shields.GetOrCreateValue(shield);
		baseline.Duration = shield.m_ttl;
		baseline.Modified = false;
		var item = ShieldItem ?? CombatRuntime.Current?.Item;
		if (!Category(item, "support_staff"))
		{
			return;
		}
		float absorb = Value(item, "wardweave", 35f);
		float duration = Value(item, "lingering_ward", 35f);
		if (absorb > 0f)
		{
			TotalAbsorption.SetValue(shield, (float)TotalAbsorption.GetValue(shield)! * (1f + absorb / 100f));
		}
		if (duration > 0f)
		{
			shield.m_ttl *= 1f + duration / 100f;
			baseline.Modified = true;
			baseline.AppliedDuration = shield.m_ttl;
		}
	}

	/// <summary>
	/// Casts up to 8 units beyond the impact, starting slightly past it, and checks hits nearest
	/// first. The first target and the shooter are skipped. The next character is returned only if
	/// it is an enemy, so a friendly one stops the pass.
	/// </summary>
	internal static Character? ThroughTarget(Player p, Character first, Vector3 origin, Vector3 direction)
	{
		int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
			"piece_nonsolid", "terrain", "character", "character_net", "character_ghost",
			"hitbox", "character_noenv", "vehicle");
		var hits = Physics.RaycastAll(origin + direction * .05f, direction, 8f, mask,
			QueryTriggerInteraction.Collide);
		foreach (var hit in hits.OrderBy(h => h.distance))
		{
			var source = Projectile.FindHitObject(hit.collider);
			var character = source ? source.GetComponent<Character>() : null;
			if (character && (character == first || character == p))
			{
				continue;
			}
			if (character)
			{
				return CombatRuntime.Enemy(p, character!) ? character : null;
			}
			// Solid cover blocks the pass; triggers are looked through.
			if (!hit.collider.isTrigger)
			{
				return null;
			}
		}
		return null;
	}

	/// <summary>
	/// Needs a non-echo ranged crossbow hit with a launch position, a cast token and real damage.
	/// Deduplication is keyed on the player id and cast token. For example, 40 damage with
	/// through_shot at 55 sends 22 pierce damage.
	/// </summary>
	internal static void Confirmed(Player p, CombatRuntime.Pending pending, float actualDamage, bool killed)
	{
		if (!p.IsOwner() || !pending.Ranged || pending.Echo || !pending.LaunchPosition.HasValue ||
			pending.CastToken.Length == 0 || actualDamage <= 0f || !Category(pending.Item, "crossbow"))
		{
			return;
		}
		float percent = Value(pending.Item, "through_shot", 55f);
		if (percent <= 0f ||
			!ThroughReceipts.TryAccept(p.GetPlayerID().ToString(), "through_shot", pending.CastToken))
		{
			return;
		}
		var origin = pending.ImpactPosition;
		var direction = pending.ImpactDirection.normalized;
		// A zero impact direction normalizes to zero and is rejected here.
		if (direction.sqrMagnitude < .5f)
		{
			return;
		}
		var pierced = ThroughTarget(p, pending.Target, origin, direction);
		CombatRuntime.SendProc(p, pierced, actualDamage * percent / 100f,
			HitData.DamageType.Pierce, pending.Composition, "through_shot");
	}
}
