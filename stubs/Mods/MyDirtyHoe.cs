// Stand-in for the MyDirtyHoe mod (MagicMike.MyDirtyHoe); not the real mod.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MyDirtyHoe
{
    // The mouse wheel, with the radius key held, grows or shrinks terrain tool brushes; with the tool mod key held a brush resets the ground instead.
    [BepInPlugin("MagicMike.MyDirtyHoe", "MyDirtyHoe", "2.1.1")]
    public class MyDirtyHoePlugin : BaseUnityPlugin
    {
        public static float lastTotalDelta;
        public static ConfigEntry<KeyCode> radiusKey, toolModKey;
        Harmony _harmony;

        void Awake()
        {
            radiusKey = Config.Bind("General", "RadiusKey", KeyCode.LeftControl, "Hold to change the brush radius with the mouse wheel.");
            toolModKey = Config.Bind("General", "ToolModKey", KeyCode.LeftAlt, "Hold to reset the ground under the brush.");
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.CreateClassProcessor(typeof(Radius_Patches)).Patch();
        }

        void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);

        void Update()
        {
            if (Input.GetKey(radiusKey.Value) && Input.mouseScrollDelta.y != 0f)
                lastTotalDelta = Mathf.Clamp(lastTotalDelta + Input.mouseScrollDelta.y * 0.5f, -10f, 10f);
        }

        public static KeyCode GetToolModKey() => toolModKey?.Value ?? KeyCode.None;
    }

    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    public static class Radius_Patches
    {
        static readonly MethodInfo Copy = AccessTools.Method(typeof(object), "MemberwiseClone");

        static void Prefix(TerrainOp __instance)
        {
            if (TerrainOp.m_forceDisableTerrainOps) return;
            var settings = (TerrainOp.Settings)Copy.Invoke(__instance.m_settings, null);
            float delta = DeltaOf(__instance);
            if (Input.GetKey(MyDirtyHoePlugin.GetToolModKey()))
            {
                Reset(__instance.transform.position, settings.GetRadius() + delta);
                settings.m_level = settings.m_raise = settings.m_smooth = settings.m_paintCleared = false;
            }
            else if (delta != 0f)
            {
                settings.m_levelRadius = Mathf.Max(0.05f, settings.m_levelRadius + delta);
                settings.m_raiseRadius = Mathf.Max(0.05f, settings.m_raiseRadius + delta);
                settings.m_smoothRadius = Mathf.Max(0.05f, settings.m_smoothRadius + delta);
                settings.m_paintRadius = Mathf.Max(0.05f, settings.m_paintRadius + delta);
            }
            else return;
            __instance.m_settings = settings;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float DeltaOf(TerrainOp placed) => MyDirtyHoePlugin.lastTotalDelta;

        static void Reset(Vector3 position, float radius)
        {
            var comp = TerrainComp.FindTerrainCompiler(position);
            if (!comp) return;
            float left = comp.transform.position.x - comp.m_width / 2f, bottom = comp.transform.position.z - comp.m_width / 2f;
            for (int z = 0; z <= comp.m_width; z++)
                for (int x = 0; x <= comp.m_width; x++)
                    if (Mathf.Max(Mathf.Abs(left + x - position.x), Mathf.Abs(bottom + z - position.z)) <= radius)
                    {
                        comp.m_levelDelta[z * (comp.m_width + 1) + x] = 0f;
                        comp.m_modifiedPaint[z * (comp.m_width + 1) + x] = false;
                    }
        }
    }
}
