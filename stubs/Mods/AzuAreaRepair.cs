// Stand-in for the AzuAreaRepair mod (Azumatt.AzuAreaRepair); not the real mod.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AzuAreaRepair
{
    [BepInPlugin("Azumatt.AzuAreaRepair", "AzuAreaRepair", "1.1.7")]
    public class AzuAreaRepairPlugin : BaseUnityPlugin
    {
        public enum Toggle { On = 1, Off = 0 }
        public static ConfigEntry<Toggle> EnableAreaRepair;
        public static ConfigEntry<float> AreaRepairRadius, DurabilityPerPiece;
        Harmony _harmony;

        void Awake()
        {
            EnableAreaRepair = Config.Bind("1 - General", "Enable Area Repair", Toggle.On, "Repairing one piece repairs every damaged piece around the player.");
            AreaRepairRadius = Config.Bind("1 - General", "Area Repair Radius", 7.5f, "Radius in metres of the area repair.");
            DurabilityPerPiece = Config.Bind("1 - General", "Durability Per Piece", 1f, "Tool durability used for each piece the area repair mends.");
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.CreateClassProcessor(typeof(PlayerRepairPatch)).Patch();
        }

        void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }

    [HarmonyPatch(typeof(Player), "Repair")]
    public static class PlayerRepairPatch
    {
        static void Postfix(Player __instance, ItemDrop.ItemData toolItem)
        {
            if (AzuAreaRepairPlugin.EnableAreaRepair.Value != AzuAreaRepairPlugin.Toggle.On || !__instance.InRepairMode() || toolItem == null) return;
            float radius = AzuAreaRepairPlugin.AreaRepairRadius.Value;
            foreach (var wear in UnityEngine.Object.FindObjectsOfType<WearNTear>())
                if ((wear.transform.position - __instance.transform.position).sqrMagnitude <= radius * radius) RepairEach(__instance, toolItem, wear);
        }

        // Each mended piece costs what a single repair does: build stamina and some tool durability.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RepairEach(Player player, ItemDrop.ItemData toolItem, WearNTear wear)
        {
            if (!wear.Repair()) return;
            player.UseStamina(player.GetBuildStamina());
            if (toolItem.m_shared.m_useDurability)
                toolItem.m_durability = Mathf.Max(0f, toolItem.m_durability - AzuAreaRepairPlugin.DurabilityPerPiece.Value);
        }
    }
}
