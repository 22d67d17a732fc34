// Stand-in for the EpicLoot mod (randyknapp.mods.epicloot); not the real mod. Magic effects are read from item custom data "EpicLoot.<effect>".
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.11.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        Harmony _harmony;

        void Awake()
        {
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.CreateClassProcessor(typeof(src.Magic.MagicItemEffects.Helpers.SharedCharacterDamagePatch)).Patch();
            _harmony.CreateClassProcessor(typeof(src.Magic.MagicItemEffects.Helpers.SharedCharacterRpcDamagePatch)).Patch();
        }

        void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }

    public static class API
    {
        public static string GetItemDisplayName(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue("EpicLoot.Name", out var name) ? name : null;
    }

    public static class MagicItem
    {
        public static float Value(ItemDrop.ItemData item, string effect) =>
            item?.m_customData != null && item.m_customData.TryGetValue("EpicLoot." + effect, out var text)
            && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0f;

        public static float Total(Character character, string effect) =>
            character is Humanoid humanoid ? humanoid.GetInventory().GetEquippedItems().Sum(item => Value(item, effect)) : 0f;
    }
}

namespace EpicLoot.MagicItemEffects
{
    public static class ModifyDamage
    {
        // The tooltip's damage: the item's own damage, its AddFireDamage percentage of that added as
        // fire, all raised by its ModifyDamage percentage.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HitData.DamageTypes GetDamageWithMagicEffects(ItemDrop.ItemData item)
        {
            var damage = item.GetDamage();
            damage.m_fire += damage.GetTotalDamage() * MagicItem.Value(item, "AddFireDamage") / 100f;
            damage.Modify(1f + MagicItem.Value(item, "ModifyDamage") / 100f);
            return damage;
        }
    }
}

namespace EpicLoot.MagicItemEffects.Shards
{
    public static class IncomingPhysicalConversion
    {
        // Moves the percentage of incoming blunt, slash and pierce damage into lightning.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ModifyIncoming(HitData hit, float percent)
        {
            float share = Mathf.Clamp01(percent / 100f), moved = (hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce) * share;
            if (moved <= 0f) return;
            hit.m_damage.m_blunt -= hit.m_damage.m_blunt * share;
            hit.m_damage.m_slash -= hit.m_damage.m_slash * share;
            hit.m_damage.m_pierce -= hit.m_damage.m_pierce * share;
            hit.m_damage.m_lightning += moved;
        }
    }

    public static class PoisonToTrueDamage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ModifyOutgoingHit(HitData hit, float percent)
        {
            float moved = hit.m_damage.m_poison * Mathf.Clamp01(percent / 100f);
            hit.m_damage.m_poison -= moved;
            hit.m_damage.m_damage += moved;
        }
    }
}

namespace EpicLoot.src.Magic.MagicItemEffects.Helpers
{
    using global::EpicLoot.MagicItemEffects.Shards;

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class SharedCharacterDamagePatch
    {
        [ThreadStatic] internal static bool Applying;

        static void Prefix(HitData hit)
        {
            float percent = MagicItem.Total(hit.GetAttacker(), "PoisonToTrueDamage");
            if (percent > 0f) PoisonToTrueDamage.ModifyOutgoingHit(hit, percent);
        }

        // SpiritStrike: the attacker's magic deals its value again as a separate spirit hit of EpicLoot's own.
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PostDamagePatch(Character __instance, HitData hit)
        {
            var attacker = hit.GetAttacker();
            float spirit = MagicItem.Total(attacker, "SpiritStrike");
            if (Applying || spirit <= 0f || !__instance) return;
            var extra = new HitData { m_point = hit.m_point, m_dir = hit.m_dir };
            extra.m_damage.m_spirit = spirit;
            extra.SetAttacker(attacker);
            Applying = true;
            try { __instance.Damage(extra); }
            finally { Applying = false; }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class SharedCharacterRpcDamagePatch
    {
        // On the target's owner: its magic converts incoming physical damage and reflects part of the hit to the attacker.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(Character __instance, HitData hit)
        {
            if (!__instance.IsOwner()) return;
            float percent = MagicItem.Total(__instance, "IncomingPhysicalConversion");
            if (percent > 0f) IncomingPhysicalConversion.ModifyIncoming(hit, percent);
            var attacker = hit.GetAttacker();
            float reflect = MagicItem.Total(__instance, "ReflectDamage");
            if (SharedCharacterDamagePatch.Applying || reflect <= 0f || !attacker || attacker == __instance) return;
            var back = new HitData { m_point = attacker.transform.position };
            back.m_damage.m_damage = hit.GetTotalDamage() * reflect / 100f;
            back.SetAttacker(__instance);
            SharedCharacterDamagePatch.Applying = true;
            try { attacker.Damage(back); }
            finally { SharedCharacterDamagePatch.Applying = false; }
        }
    }
}
