/*
 * Sends three Container response RPCs through ForgeChestLease.HandleNativeResponse, passing the
 * container, which RPC fired and its first two arguments; a false result from that call skips the
 * game's own handler.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Weldero.Forging
{
    [HarmonyPatch]
    internal static class ForgeChestLeaseNativeResponsePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Container), "RPC_OpenResponse");
            yield return AccessTools.Method(typeof(Container), "RPC_StackResponse");
            yield return AccessTools.Method(typeof(Container), "RPC_TakeAllResponse");
        }

        private static bool Prefix(Container __instance, MethodBase __originalMethod, long __0, bool __1)
        { return ForgeChestLease.HandleNativeResponse(__instance, __originalMethod, __0, __1); }
    }
}
