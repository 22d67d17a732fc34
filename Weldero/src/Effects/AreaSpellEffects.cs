/*
 * Records which local player and item spawned each area-of-effect object, so that its later damage
 * and hits credit that attacker. When an Aoe is set up while the local owning player's action
 * context is current, the Setup postfix stores a Source for it in a weak table keyed by the Aoe.
 * The GetDamage postfix applies item damage stats only to areas that do not inherit attack damage.
 * The OnHit prefix swaps in a fresh action context built from that Source for each hit, and the
 * finalizer restores the previous context afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using Weldero.Core;
using Weldero.Items;
using UnityEngine;

namespace Weldero.Effects
{
    static class AreaSpellEffects
    {
        /// <summary>
        /// Snapshot of the casting context for one Aoe; DirectTargets holds the instance IDs of
        /// characters this area has already hit.
        /// </summary>
        internal sealed class Source
        {
            public Player Player;
            public ItemDrop.ItemData Item;
            public bool Echo;
            public string WorkToken = "";
            public bool InheritedDamage;
            public readonly HashSet<int> DirectTargets = new();
            public List<DamageContribution> Parts;
        }

        /// <summary>
        /// Entries are keyed by Aoe reference and do not keep the Aoe alive, so a record disappears
        /// with its area.
        /// </summary>
        internal static readonly ConditionalWeakTable<Aoe, Source> Sources = new();
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    static class AreaSpellSource
    {
        static void Postfix(Aoe __instance, Character owner, HitData hitData, ItemDrop.ItemData item)
        {
            var context = CombatRuntime.Current;
            // With no matching local owner in the current context the Aoe gets no Source, and the
            // damage and hit patches then leave it alone.
            if (owner is not Player player || !player.IsOwner() || context?.Player != player) return;
            var weapon = item ?? context.Item;
            if (weapon == null) return;
            // Areas spawned by a hit stamped as a proc are not tracked, so procs cannot spawn
            // further tracked areas.
            if (hitData != null &&
                CombatRuntime.Stamps.TryGetValue(hitData, out var stamp) && stamp.Proc) return;
            // ConditionalWeakTable.Add throws on an existing key, so a repeated Setup first drops
            // the old record and then replaces it.
            AreaSpellEffects.Sources.Remove(__instance);
            var source = new AreaSpellEffects.Source
            {
                Player = player, Item = weapon, Echo = context.Echo, WorkToken = context.WorkToken,
                InheritedDamage = hitData != null && __instance.m_useAttackSettings
            };
            // An area using attack settings takes its damage from hitData; the stamp parts are
            // copied so later edits to that hit's list do not alter this snapshot.
            if (source.InheritedDamage)
            {
                DamageTelemetry.Attach(hitData, weapon);
                source.Parts = CombatRuntime.Stamps.GetOrCreateValue(hitData).Parts
                    .Select(x => x.Copy()).ToList();
            }
            AreaSpellEffects.Sources.Add(__instance, source);
        }
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.GetDamage), typeof(int))]
    static class AreaSpellDamage
    {
        static void Postfix(Aoe __instance, ref HitData.DamageTypes __result)
        {
            // Inherited areas are skipped because their damage already came from the attack; Parts
            // is taken from the result before item stats are applied.
            if (!AreaSpellEffects.Sources.TryGetValue(__instance, out var source) ||
                source.InheritedDamage) return;
            source.Parts = DamageTelemetry.ItemParts(source.Item, __result);
            __result = ItemDamageStats.Apply(source.Item, __result);
            // Attribution is published only when the running action uses the same item object.
            if (CombatRuntime.Current?.Item == source.Item)
                CombatRuntime.Current.Attribution = source.Parts;
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    static class AreaSpellDirectHit
    {
        static void Prefix(Aoe __instance, Collider collider, out CombatRuntime.ActionContext __state)
        {
            // Current is cleared before the lookup, so hits from untracked areas run with no
            // context; the finalizer puts the saved one back.
            __state = CombatRuntime.Current;
            CombatRuntime.Current = null;
            if (!AreaSpellEffects.Sources.TryGetValue(__instance, out var source) ||
                !source.Player || !source.Player.IsOwner()) return;
            var character = collider ? collider.GetComponentInParent<Character>() : null;
            if (!character) return;
            // HashSet.Add is true only on the first hit per character, so if one spell touches the
            // same target twice, the second hit gets SuppressProcs set.
            bool first = source.DirectTargets.Add(character.GetInstanceID());
            CombatRuntime.Current = new CombatRuntime.ActionContext
            {
                Player = source.Player, Item = source.Item, Echo = source.Echo,
                WorkToken = source.WorkToken, Attribution = source.Parts,
                // Later blades and pulses still spend and watch the spell, but do not
                // duplicate its flat/proc output onto the same target.
                SuppressProcs = !first
            };
        }

        /// <summary>
        /// A Harmony finalizer runs even if OnHit throws, so the outer context is always restored.
        /// </summary>
        static void Finalizer(CombatRuntime.ActionContext __state) =>
            CombatRuntime.Current = __state;
    }
}
