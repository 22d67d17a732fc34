/*
 * After VisEquipment updates its weapon LOD group, removes renderers owned by ElementalVfx from
 * every LOD level. The group is written back only when something was removed, then passed to
 * WeaponSurfaceGlow.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Weldero.Visuals;

/// <summary>Keeps VisEquipment's weapon-LOD swaps scoped to equipment renderers.</summary>
[HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
internal static class WeaponSurfaceLodIsolation
{
    private static void Postfix(LODGroup ___m_lodGroup)
    {
        if (!___m_lodGroup) return;
        var lods = ___m_lodGroup.GetLODs();
        var changed = false;
        for (var i = 0; i < lods.Length; i++)
        {
            // Destroyed renderers are kept in the list; only live renderers that ElementalVfx owns
            // are dropped.
            var equipment = lods[i].renderers
                .Where(r => !r || !ElementalVfx.IsOwned(r))
                .ToArray();
            if (equipment.Length != lods[i].renderers.Length)
            {
                lods[i].renderers = equipment;
                changed = true;
            }
        }
        if (changed) ___m_lodGroup.SetLODs(lods);
        WeaponSurfaceGlow.RestoreLodOwnership(___m_lodGroup);
    }
}
