/*
 * Harmony patches that hook the game's attack, projectile, damage and reload methods and hand the
 * work to RangedExpansionEffects. The burst and noise patches change Attack fields in a Prefix and
 * put them back in a Finalizer. The Finalizer runs even when the original method throws, and it
 * returns that exception unchanged. RangedLaunchScope also publishes the attack being fired in the
 * thread-static Launching field, so SetupProjectile, reached through Projectile.Setup during the
 * burst, can see which attack and draw launched it.
 */
namespace Weldero.Effects;

using HarmonyLib;
using System;

[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
internal static class RangedLaunchScope
{
	internal sealed class Frame
	{
		/// <summary>
		/// The outer attack's value is kept so a nested burst unwinds to it rather than to null.
		/// </summary>
		internal Attack? Previous;
		internal float Accuracy;
		internal float AccuracyMin;
		/// <summary>
		/// The Finalizer restores the accuracy fields only when this flag is set, so an unchanged
		/// burst never has its fields written back.
		/// </summary>
		internal bool Changed;
	}

	static void Prefix(Attack __instance, Humanoid ___m_character, out Frame __state)
	{
		__state = new Frame { Previous = RangedExpansionEffects.Launching,
			Accuracy = __instance.m_projectileAccuracy,
			AccuracyMin = __instance.m_projectileAccuracyMin };
		RangedExpansionEffects.Launching = __instance;
		if (___m_character is Player p && p.IsOwner() &&
			RangedExpansionEffects.Category(__instance.GetWeapon(), "offensive_staff"))
		{
			// Only multi-projectile bursts tighten their spread.
			float tight = 1f - RangedExpansionEffects.Value(__instance.GetWeapon(), "focused_burst", 45f) / 100f;
			// With focused_burst at 45, tight is 0.55, and an accuracy of 10 becomes 5.5 for this
			// burst only. A single projectile in a single burst keeps its native spread.
			if ((__instance.m_projectiles > 1 || __instance.m_projectileBursts > 1) && tight < 1f)
			{
				__instance.m_projectileAccuracy *= tight;
				__instance.m_projectileAccuracyMin *= tight;
				__state.Changed = true;
			}
		}
	}

	static Exception? Finalizer(Exception? __exception, Attack __instance, Frame __state)
	{
		// Restored first and unconditionally, so the thread-static never points at a finished
		// attack.
		RangedExpansionEffects.Launching = __state.Previous;
		if (__state.Changed)
		{
			__instance.m_projectileAccuracy = __state.Accuracy;
			__instance.m_projectileAccuracyMin = __state.AccuracyMin;
		}
		return __exception;
	}
}

[HarmonyPatch(typeof(Projectile), "Setup")]
internal static class RangedProjectileSetup
{
	static void Prefix(Projectile __instance, Character owner, ref UnityEngine.Vector3 velocity,
		ref float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
	{
		if (owner is Player player && item is not null)
		{
			RangedExpansionEffects.SetupProjectile(__instance, player, item, ammo,
				ref velocity, ref hitNoise, hitData);
		}
	}
}

[HarmonyPatch(typeof(Attack), "ModifyDamage")]
internal static class RangedSkillRecovery
{
	static void Postfix(Attack __instance, Humanoid ___m_character, HitData hitData, float damageFactor)
	{
		if (___m_character is Player player)
		{
			RangedExpansionEffects.RecoverSkillDamage(__instance, player, hitData, damageFactor);
		}
	}
}

[HarmonyPatch(typeof(Attack), "Update")]
internal static class RangedNoiseScope
{
	internal sealed class Frame
	{
		internal float Native;
		internal bool Changed;
	}

	static void Prefix(Attack __instance, Humanoid ___m_character, out Frame __state)
	{
		// Update runs every frame, so the native noise is saved each time and scaling never
		// compounds.
		__state = new Frame { Native = __instance.m_attackStartNoise };
		if (___m_character is Player p && p.IsOwner() &&
			RangedExpansionEffects.Category(__instance.GetWeapon(), "bow"))
		{
			float quiet = RangedExpansionEffects.Value(__instance.GetWeapon(), "silent_string", 75f);
			if (quiet > 0f)
			{
				// With silent_string at 75, a start noise of 100 becomes 25 while Update runs.
				__instance.m_attackStartNoise *= 1f - quiet / 100f;
				__state.Changed = true;
			}
		}
	}

	static Exception? Finalizer(Exception? __exception, Attack __instance, Frame __state)
	{
		if (__state.Changed)
		{
			__instance.m_attackStartNoise = __state.Native;
		}
		return __exception;
	}
}

[HarmonyPatch(typeof(Player), "QueueReloadAction")]
internal static class RangedReloadCost
{
	static void Postfix(Player __instance,
		System.Collections.Generic.List<Player.MinorActionData> ___m_actionQueue)
	{
		// The whole queue is passed, and ApplyReload skips actions it has already adjusted.
		RangedExpansionEffects.ApplyReload(__instance, ___m_actionQueue);
	}
}
