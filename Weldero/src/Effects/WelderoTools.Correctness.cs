/*
 * Applies perks from an item's signed record (a Fateprint) to building, terrain shaping, planting,
 * repair and fishing through Harmony patches. While the local player's PlacePiece runs with a held
 * tool, TailoredPlacement sets the thread-static ToolPerks.Current scope. Patches that run inside
 * that call use the scope to stamp a proof string onto new objects' ZDOs and to widen terrain
 * brushes. Later patches read the stamped proof back through ReadProof, which verifies and caches
 * it, to scale damage, grow time and grow space. Terrain settings carry the proof through
 * serialization, and ToolPerks.Kind tags each player's current action for the frame.
 */
using BepInEx;
using HarmonyLib;
using Weldero.Core;
using Weldero.Items;
using Weldero.Networking;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Weldero.Effects;

/// <summary>
/// Shared scope, proof parsing and action tagging used by every patch below.
/// </summary>
static class ToolPerks
{
    /// <summary>
    /// Context of one PlacePiece call. Proof stays empty when the tool has no fate record, and
    /// Stamp then writes nothing. ManualBrushDelta and HasManualBrush are read by
    /// TailoredTerrainRadius.
    /// </summary>
    internal sealed class Placement { internal Player Player; internal ItemDrop.ItemData Tool; internal Piece Piece; internal Vector3 Position; internal float ManualBrushDelta; internal bool HasManualBrush; internal string Proof = ""; }
    /// <summary>
    /// Frame starts at -1, so it matches no real frame until Kind writes it.
    /// </summary>
    internal sealed class ActionKind { internal int Frame = -1; internal string Kind = ""; }
    /// <summary>
    /// Each thread has its own copy of these fields. The patches that set them save the previous
    /// value and put it back in a Finalizer, so nested or throwing calls unwind to the outer value.
    /// </summary>
    [ThreadStatic] internal static Placement Current; [ThreadStatic] internal static float StruggleReduction; [ThreadStatic] internal static WearNTear WeatherTarget;
    internal const string WorldProof = "weldero.work.proof", Planter = "weldero.work.planter";
    /// <summary>
    /// ConditionalWeakTable does not keep a player alive, so entries go away with their player.
    /// </summary>
    internal static readonly ConditionalWeakTable<Player, ActionKind> Kinds = new();
    /// <summary>
    /// Maps a proof string to its verified result. Failed proofs are stored as null too, so they
    /// are not verified again.
    /// </summary>
    static readonly Dictionary<string, Fateprint> Proofs = new(System.StringComparer.Ordinal);
    internal static readonly MethodInfo Memberwise = AccessTools.Method(typeof(object), "MemberwiseClone");
    /// <summary>
    /// Trust fingerprint that the cached verdicts were checked against.
    /// </summary>
    static string Trust = "";
    /// <summary>
    /// Joins prefab name, issuer, signature and fate with the 0x1F separator. The fate goes last
    /// because ReadProof splits into at most four parts, so any separators inside it stay in the
    /// fourth part.
    /// </summary>
    internal static string Proof(ItemDrop.ItemData item) => ItemFate.Read(item) == null ? "" : Classification.PrefabName(item) + "\x1f" + item.m_customData["weldero.issuer"] + "\x1f" + item.m_customData["weldero.signature"] + "\x1f" + item.m_customData["weldero.fate"];
    internal static Fateprint ReadProof(string proof)
    {
        // Oversized or empty input is rejected before splitting or verifying.
        if (string.IsNullOrEmpty(proof) || proof.Length > 22000) return null;
        // When the authority's trust fingerprint changes, earlier verdicts may no longer hold, so
        // the whole cache is dropped.
        if (Trust != NetworkAuthority.TrustFingerprint) { Proofs.Clear(); Trust = NetworkAuthority.TrustFingerprint; }
        if (Proofs.TryGetValue(proof, out var cached)) return cached;
        var parts = proof.Split('\x1f', 4); Fateprint parsed = null;
        // The proof is accepted only if the name, issuer and signature fit their length limits,
        // NetworkAuthority.Verify accepts the fate with them, and the deserialized fate is valid.
        if (parts.Length == 4 && parts[0].Length <= 128 && parts[1].Length <= 128 && parts[2].Length <= 1024 && NetworkAuthority.Verify(parts[3], parts[0], parts[2], parts[1]) && FateprintSerializer.Deserialize(parts[3]) is var read && read.IsValid) parsed = read.Value;
        // The cache is bounded by emptying it completely at 512 entries rather than evicting
        // single entries.
        if (Proofs.Count >= 512) Proofs.Clear(); Proofs[proof] = parsed; return parsed;
    }
    /// <summary>
    /// Takes the first perk with a matching id, and only if EffectRuntime reports it as
    /// implemented. A null fate gives null.
    /// </summary>
    internal static RolledPerk Perk(Fateprint fate, string id) => fate?.Perks.FirstOrDefault(x => x.Id == id) is { } p && EffectRuntime.IsImplemented(p) ? p : null;
    /// <summary>
    /// Passes null to EffectRuntime.Value when no implemented perk matches.
    /// </summary>
    internal static float Value(Fateprint fate, string id) => EffectRuntime.Value(Perk(fate, id), "amount");
    /// <summary>
    /// Reads the proof stamped on the object's ZDO. It gives null if the object has no valid
    /// network view.
    /// </summary>
    internal static Fateprint World(Component component) => component.GetComponent<ZNetView>() is { } view && view && view.IsValid() ? ReadProof(view.GetZDO().GetString(WorldProof, "")) : null;
    /// <summary>
    /// Records the kind together with the current frame. One box per player is reused.
    /// </summary>
    internal static void Kind(Player p, string kind) { var box = Kinds.GetValue(p, _ => new ActionKind()); box.Frame = Time.frameCount; box.Kind = kind; }
    /// <summary>
    /// A kind counts only during the frame it was set. A tag written in frame 100 reads as "" in
    /// frame 101.
    /// </summary>
    internal static string KindOf(Player p) => Kinds.TryGetValue(p, out var box) && box.Frame == Time.frameCount ? box.Kind : "";
    /// <summary>
    /// Checks run in this order: repair, remove, plant, build (no TerrainOp), then terrain. For
    /// terrain, raise wins; otherwise level gives "level" and neither gives "cultivate".
    /// </summary>
    internal static string PieceKind(Piece piece) { if (!piece) return ""; if (piece.m_repairPiece) return "repair"; if (piece.m_removePiece) return "remove"; if (piece.GetComponent<Plant>()) return "plant"; if (!(piece.GetComponent<TerrainOp>() is { } terrain) || !terrain) return "build"; if (!terrain.m_settings.m_raise) return terrain.m_settings.m_level ? "level" : "cultivate"; return "raise"; }
    internal static float PlantingCost(Player p, ItemDrop.ItemData item) => KindOf(p) == "plant" ? EffectRuntime.Item(item, "green_hands") : 0f;
    /// <summary>
    /// Maps the current-frame kind to its cost perk. Build, repair or no tag map to no perk and
    /// cost 0.
    /// </summary>
    internal static float ActionCost(Player p, ItemDrop.ItemData item) { if (item == null) return 0f; var id = KindOf(p) == "remove" ? "careful_demolition" : KindOf(p) == "level" ? "leveling_focus" : KindOf(p) == "raise" ? "raising_focus" : KindOf(p) == "plant" ? "seed_focus" : KindOf(p) == "cultivate" ? "cultivation_focus" : ""; return id.Length > 0 ? EffectRuntime.Item(item, id) : 0f; }
    internal static Player FloatOwner(FishingFloat f) => FishingActions.Owner.Invoke(f, null) as Player;
    /// <summary>
    /// True only for the live local player whose object this client owns.
    /// </summary>
    internal static bool Local(Player p) => p && p == Player.m_localPlayer && p.IsOwner();
    /// <summary>
    /// Called from the Plant.Awake and WearNTear.OnPlaced postfixes, so it writes only for objects
    /// spawned inside a placement scope that carries a proof.
    /// </summary>
    internal static void Stamp(Component component)
    {
        var scope = Current; var view = component.GetComponent<ZNetView>();
        if (scope == null || scope.Proof.Length == 0 || !view || !view.IsValid() || !view.IsOwner()) return;
        // The planter's player id lets HarvestMoon later find only this player's plants.
        view.GetZDO().Set(WorldProof, scope.Proof); view.GetZDO().Set(Planter, scope.Player.GetPlayerID());
    }
    internal static void HarvestMoon(Placement scope)
    {
        var harvest = EffectRuntime.Find(scope.Tool, "harvest_moon"); if (harvest == null) return;
        // Collects plants within 6 m, removes duplicates from plants with several colliders, and
        // keeps the 64 nearest.
        var nearby = Physics.OverlapSphere(scope.Position, 6f, LayerMask.GetMask("piece", "Default", "Default_small")).Select(c => c.GetComponentInParent<Plant>()).Where(p => p).Distinct().OrderBy(p => (p.transform.position - scope.Position).sqrMagnitude).Take(64).ToArray();
        var selected = new List<Plant>();
        foreach (var plant in nearby)
        {
            var view = plant.GetComponent<ZNetView>();
            // A plant qualifies only if this client owns it, this player planted it, and the
            // player has access to the spot.
            if (!view || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetLong(Planter, 0L) != scope.Player.GetPlayerID() || !PrivateArea.CheckAccess(plant.transform.position)) continue;
            // UpdateHealth is called before GetStatus, so the status that is read is current.
            plant.UpdateHealth(11d);
            if (plant.GetStatus() == Plant.Status.Healthy) selected.Add(plant);
            // At most six healthy plants are affected.
            if (selected.Count == 6) break;
        }
        // If no plant qualified or Activate returns false, nothing changes.
        if (selected.Count == 0 || !EffectRuntime.Activate(scope.Player, harvest)) return;
        foreach (var plant in selected)
        {
            var zdo = plant.GetComponent<ZNetView>().GetZDO();
            var planted = zdo.GetLong(ZDOVars.s_plantTime, 0L); if (planted <= 0) continue;
            // Rebuilds the plant's grow time from its stored seed. The global Random state is
            // saved and restored so other random draws are not disturbed.
            var state = UnityEngine.Random.state;
            float required;
            try { UnityEngine.Random.InitState(zdo.GetInt(ZDOVars.s_seed)); required = Mathf.Lerp(plant.m_growTime, plant.m_growTimeMax, UnityEngine.Random.value); }
            finally { UnityEngine.Random.state = state; }
            // Reduction in seconds is the grow time times the amount clamped to 0–80 percent. For
            // example, 4000 s at 25 gives 1000 s.
            var reduction = System.Math.Max(0f, required) * Mathf.Clamp(EffectRuntime.Value(harvest, "amount"), 0f, 80f) / 100.0;
            // Moves the plant time earlier by that many ticks (1000 s is 10,000,000,000 ticks),
            // never below 1.
            zdo.Set(ZDOVars.s_plantTime, System.Math.Max(1L, planted - (long)(reduction * TimeSpan.TicksPerSecond)));
        }
    }
}

[HarmonyPatch(typeof(Player), "PlacePiece")]
static class TailoredPlacement
{
    /// <summary>
    /// Keeps the outer scope so the Finalizer can restore it.
    /// </summary>
    internal sealed class State { internal ToolPerks.Placement Previous; }
    static void Prefix(Player __instance, Piece piece, Vector3 pos, out State __state)
    {
        // State is always created, so the Finalizer restores even when no new scope is set.
        __state = new State { Previous = ToolPerks.Current };
        var tool = ToolEffects.Held(__instance);
        // For remote players or with no held tool, the outer scope stays in effect.
        if (!ToolPerks.Local(__instance) || tool == null) return;
        ToolPerks.Current = new() { Player = __instance, Tool = tool, Piece = piece, Position = pos, Proof = ToolPerks.Proof(tool) };
        ToolPerks.Kind(__instance, ToolPerks.PieceKind(piece));
    }
    static void Postfix(bool __runOriginal, bool __result)
    {
        // Runs only after a successful original call for a plant piece, and not while
        // ToolEffects.GardenRunning is set.
        if (__runOriginal && __result && ToolPerks.Current is { Piece: { } piece } placement && piece.GetComponent<Plant>() && !ToolEffects.GardenRunning) ToolPerks.HarvestMoon(placement);
    }
    /// <summary>
    /// Restores the outer scope even if PlacePiece throws, and returns the exception so it still
    /// propagates.
    /// </summary>
    static Exception Finalizer(Exception __exception, State __state) { if (__state != null) ToolPerks.Current = __state.Previous; return __exception; }
}
[HarmonyPatch(typeof(Player), "TryPlacePiece")]
static class TailoredPlacementCostPreview
{
    /// <summary>
    /// Runs before other prefixes so it can veto placement first.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (!ToolPerks.Local(__instance)) return true;
        var terrain = piece.GetComponent<TerrainOp>();
        // The kind is tagged before any early return, so every local TryPlacePiece records it.
        ToolPerks.Kind(__instance, ToolPerks.PieceKind(piece));
        var tool = ToolEffects.Held(__instance); var fate = ItemFate.Read(tool);
        // Only terrain pieces placed with a brush perk and a live ghost are checked further.
        if (!terrain || tool == null || !TerrainToolStyle.HasBrush(fate) || ToolModInterop.ResettingTerrain || ToolEffects.Ghost.GetValue(__instance) is not GameObject ghost || !ghost) return true;
        var settings = terrain.m_settings;
        if (ToolModInterop.HoeAvailable)
        {
            var delta = ToolModInterop.HoeDelta;
            // A manual delta that is not finite or exceeds 64 m cancels placement. The original
            // method is skipped and the result is false.
            if (float.IsNaN(delta) || float.IsInfinity(delta) || Mathf.Abs(delta) > 64f) { __instance.Message(MessageHud.MessageType.Center, "Weldero supports a manual brush adjustment within 64 metres."); __result = false; return false; }
            settings = ToolModInterop.AddManualBrush(settings, delta);
        }
        var styled = TerrainToolStyle.Apply(settings, fate);
        // Square is forced whenever the hoe mod is present, so the footprint check below uses the
        // square's wider reach.
        if (ToolModInterop.HoeAvailable) styled.m_square = true;
        // Checks the protected area against the full widened footprint at the ghost's position,
        // not just the native brush.
        if (!PrivateArea.CheckAccess(ghost.transform.position, TerrainToolStyle.FootprintRadius(styled), false, false))
        { __instance.Message(MessageHud.MessageType.Center, "The full terrain brush must be outside protected areas."); __result = false; return false; }
        return true;
    }
}
[HarmonyPatch(typeof(Player), "RemovePiece")] static class TailoredDemolitionKind { static void Prefix(Player __instance) { if (ToolPerks.Local(__instance)) ToolPerks.Kind(__instance, "remove"); } }
[HarmonyPatch(typeof(Player), "Repair")] static class TailoredRepairKind { static void Prefix(Player __instance) { if (ToolPerks.Local(__instance)) ToolPerks.Kind(__instance, "repair"); } }
[HarmonyPatch(typeof(Character), nameof(Character.AddNoise))]
static class QuietConstruction
{
    static void Prefix(Character __instance, ref float range)
    {
        // Acts only while the local player has a kind tagged this frame and is the player in
        // PlacementWork's current work.
        if (__instance is not Player p || !ToolPerks.Local(p) || ToolPerks.KindOf(p).Length == 0 || PlacementWork.Current?.Player != p) return;
        // Mitigation is capped at 80 percent. An amount of 30 gives a range of 0.7 times the
        // original.
        var mitigation = Mathf.Clamp(EffectRuntime.Item(ToolEffects.Held(p), "quiet_construction"), 0f, 80f) / 100f;
        range *= 1f - mitigation;
    }
}
[HarmonyPatch(typeof(WearNTear), "OnPlaced")] static class CraftedStructureProof { static void Postfix(WearNTear __instance) => ToolPerks.Stamp(__instance); }
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
static class CraftedStructureWard
{
    static readonly MethodInfo HaveSupport = AccessTools.Method(typeof(WearNTear), "HaveSupport");
    static void Prefix(WearNTear __instance, ref float damage, HitData hitData)
    {
        var view = __instance.GetComponent<ZNetView>();
        // Only the owner of a proof-stamped structure adjusts the damage.
        if (!view || !view.IsValid() || !view.IsOwner() || ToolPerks.World(__instance) is not { } fate) return;
        // Hits that have HitData get fortress_oath, capped at 75 percent, and return early so
        // weatherseal cannot also apply.
        if (hitData != null) { damage *= 1f - Mathf.Clamp(ToolPerks.Value(fate, "fortress_oath"), 0f, 75f) / 100f; return; }
        // Weatherseal applies only inside UpdateWear for this same piece, when the piece is
        // supported or not subject to no-support wear, and has no required event or biome. It is
        // capped at 95 percent, so 40 gives 0.6 times the damage.
        if (ToolPerks.WeatherTarget == __instance && (!__instance.m_noSupportWear || (bool)HaveSupport.Invoke(__instance, null)) && string.IsNullOrEmpty(__instance.m_requiredPersistentEvent) && __instance.m_requiredBiome == Heightmap.Biome.None) damage *= 1f - Mathf.Clamp(ToolPerks.Value(fate, "weatherseal"), 0f, 95f) / 100f;
    }
}
[HarmonyPatch(typeof(WearNTear), "UpdateWear")]
static class WeathersealScope
{
    /// <summary>
    /// Marks which piece is currently wearing, so ApplyDamage can tell weather wear from other
    /// damage without HitData.
    /// </summary>
    static void Prefix(WearNTear __instance, out WearNTear __state) { __state = ToolPerks.WeatherTarget; ToolPerks.WeatherTarget = __instance; }
    static Exception Finalizer(Exception __exception, WearNTear __state) { ToolPerks.WeatherTarget = __state; return __exception; }
}
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Repair))]
static class ArtisanRepair
{
    static void Postfix(bool __result)
    {
        // Repairs that come from a pulse, from remote players or without a recorded tool are
        // skipped.
        if (!__result || ToolEffects.RepairPulse || !ToolPerks.Local(ToolEffects.RepairPlayer) || ToolEffects.RepairTool == null) return;
        var p = ToolEffects.RepairPlayer; var tool = ToolEffects.RepairTool;
        var artisan = EffectRuntime.Find(tool, "artisan_renewal");
        // Restores a share of the missing durability. With a maximum of 200, a current 120 and an
        // amount of 50, durability becomes 160.
        if (tool.m_shared.m_useDurability && tool.m_durability < tool.GetMaxDurability() && EffectRuntime.Activate(p, artisan))
            tool.m_durability = Mathf.Min(tool.GetMaxDurability(), tool.m_durability + (tool.GetMaxDurability() - tool.m_durability) * Mathf.Clamp(EffectRuntime.Value(artisan, "amount"), 0f, 100f) / 100f);
        var restore = EffectRuntime.Find(tool, "restoration_reserve");
        // Stamina is restored as a percentage of maximum stamina.
        if (p.GetStamina() < p.GetMaxStamina() && EffectRuntime.Activate(p, restore))
            p.AddStamina(p.GetMaxStamina() * Mathf.Clamp(EffectRuntime.Value(restore, "amount"), 0f, 100f) / 100f);
    }
}
[HarmonyPatch(typeof(Plant), "Awake")] static class PlantedToolProof { static void Postfix(Plant __instance) => ToolPerks.Stamp(__instance); }
/// <summary>
/// Scales the grow time down by up to 85 percent. An amount of 20 gives 0.8 times the grow time.
/// </summary>
[HarmonyPatch(typeof(Plant), "GetGrowTime")] static class VerdantClock { static void Postfix(Plant __instance, ref float __result) => __result *= 1f - Mathf.Clamp(ToolPerks.Value(ToolPerks.World(__instance), "verdant_clock"), 0f, 85f) / 100f; }
[HarmonyPatch(typeof(Plant), "HaveGrowSpace")]
static class DeepRoots
{
    internal sealed class State { internal Vector2 Radius; }
    [HarmonyBefore("advize.PlantEverything")] static void Prefix(Plant __instance, out State __state)
    {
        // Saves both radii before shrinking so the Finalizer can put them back.
        __state = new() { Radius = new(__instance.m_growRadius, __instance.m_growRadiusVines) };
        var fate = ToolPerks.World(__instance); var scale = 1f - Mathf.Clamp(ToolPerks.Value(fate, "deep_roots"), 0f, 35f) / 100f;
        // The stored fields are shrunk only for this call. A 35 percent cap turns a radius of 0.5
        // into 0.325.
        __instance.m_growRadius *= scale; __instance.m_growRadiusVines *= scale;
    }
    /// <summary>
    /// Restoring after every call keeps repeated checks from shrinking the radii again and again.
    /// </summary>
    static Exception Finalizer(Plant __instance, Exception __exception, State __state) { if (__state != null) { __instance.m_growRadius = __state.Radius.x; __instance.m_growRadiusVines = __state.Radius.y; } return __exception; }
}
static class TerrainToolStyle
{
    /// <summary>
    /// Approval record for one settings instance. Native holds the game's own settings on the
    /// sending side, and is unset for settings rebuilt by TerrainProofRead.
    /// </summary>
    internal sealed class Approved { internal string Proof = ""; internal bool Manual; internal float Delta; internal bool Square; internal TerrainOp.Settings Native; }
    /// <summary>
    /// Fixed int written after the settings to signal that proof data follows.
    /// </summary>
    internal const int Marker = 0x4E465447;
    internal static readonly ConditionalWeakTable<TerrainOp.Settings, Approved> ApprovedSettings = new();
    internal static TerrainOp.Settings Apply(TerrainOp.Settings original, Fateprint fate)
    {
        // Works on a shallow copy so the prefab's settings are untouched. A null fate returns the
        // copy unchanged.
        var value = (TerrainOp.Settings)ToolPerks.Memberwise.Invoke(original, null); if (fate == null) return value;
        var shape = ToolPerks.Value(fate, "earthshaper"); var structure = ToolPerks.Value(fate, "stoneweaver"); var road = ToolPerks.Value(fate, "pathfinder"); var block = ToolPerks.Value(fate, "terraced_wisdom");
        // The radius never shrinks and grows only up to 8 m unless already larger. A radius of 2
        // at 100 becomes 4; a radius of 5 at 100 becomes 8.
        if (shape > 0f) value.m_levelRadius = Mathf.Max(value.m_levelRadius, Mathf.Min(8f, value.m_levelRadius * (1f + Mathf.Clamp(shape, 0f, 180f) / 100f)));
        // Only a positive raise delta is scaled, by up to 250 percent.
        if (structure > 0f && value.m_raiseDelta > 0f) value.m_raiseDelta *= 1f + Mathf.Clamp(structure, 0f, 250f) / 100f;
        if (road > 0f) value.m_paintRadius = Mathf.Max(value.m_paintRadius, Mathf.Min(8f, value.m_paintRadius * (1f + Mathf.Clamp(road, 0f, 250f) / 100f)));
        if (block > 0f) value.m_smoothRadius = Mathf.Max(value.m_smoothRadius, Mathf.Min(8f, value.m_smoothRadius * (1f + Mathf.Clamp(block, 0f, 180f) / 100f)));
        return value;
    }
    internal static bool HasBrush(Fateprint f) => new[] { "earthshaper", "stoneweaver", "pathfinder", "terraced_wisdom" }.Any(id => ToolPerks.Value(f, id) > 0f);
    /// <summary>
    /// Square brushes reach their corners, so the radius is multiplied by about 1.414. A square
    /// level brush with radius 4 covers about 5.66 m.
    /// </summary>
    internal static float FootprintRadius(TerrainOp.Settings settings) => settings.GetRadius() * (settings.m_square && (settings.m_level || settings.m_raise || settings.m_smooth) ? 1.414214f : 1f);
}
[HarmonyPatch(typeof(TerrainOp), "Awake")]
static class TailoredTerrainRadius
{
    [HarmonyAfter("MagicMike.MyDirtyHoe")]
    static void Prefix(TerrainOp __instance)
    {
        // Only terrain ops created inside a placement scope are restyled.
        if (TerrainOp.m_forceDisableTerrainOps || ToolPerks.Current is not { } scope) return;
        var fate = ItemFate.Read(scope.Tool); if (!TerrainToolStyle.HasBrush(fate)) return;
        if (ToolModInterop.ResettingTerrain) return;
        var settings = TerrainToolStyle.Apply(scope.HasManualBrush ? ToolModInterop.AddManualBrush(__instance.m_settings, scope.ManualBrushDelta) : __instance.m_settings, fate);
        // If the widened footprint reaches a protected area, the native settings stay in place.
        if (!PrivateArea.CheckAccess(__instance.transform.position, TerrainToolStyle.FootprintRadius(settings), false, false)) return;
        var native = __instance.m_settings;
        __instance.m_settings = settings;
        // Approval is keyed by this settings instance, so only settings built here get proof data
        // added when serialized; the game's own settings are kept to be sent in their place.
        TerrainToolStyle.ApprovedSettings.Add(settings, new() { Proof = scope.Proof, Manual = scope.HasManualBrush, Delta = scope.ManualBrushDelta, Square = settings.m_square, Native = native });
    }
}
[HarmonyPatch(typeof(TerrainOp.Settings), nameof(TerrainOp.Settings.Serialize))]
static class TerrainProofWrite
{
    /// <summary>
    /// The receiver rebuilds the brush from the game's own settings and the proof (TerrainProofRead),
    /// so those are sent rather than the widened copy, which would be widened a second time.
    /// </summary>
    static bool Prefix(TerrainOp.Settings __instance, ZPackage pkg)
    {
        // Settings with no approval, or with no native copy, serialize normally.
        if (!TerrainToolStyle.ApprovedSettings.TryGetValue(__instance, out var approved) || approved.Native == null) return true;
        // Returning false skips the original, so the native settings are written in the widened
        // copy's place.
        approved.Native.Serialize(pkg); return false;
    }
    static void Postfix(TerrainOp.Settings __instance, ZPackage pkg)
    {
        // Harmony runs this postfix even when the prefix skipped the original, so the proof
        // follows either form.
        if (!TerrainToolStyle.ApprovedSettings.TryGetValue(__instance, out var approved)) return;
        // Delta and square are written only for manual brushes, which matches what
        // TerrainProofRead reads.
        pkg.Write(TerrainToolStyle.Marker); pkg.Write(approved.Proof); pkg.Write(approved.Manual); if (approved.Manual) { pkg.Write(approved.Delta); pkg.Write(approved.Square); }
    }
}
[HarmonyPatch(typeof(TerrainOp.Settings), nameof(TerrainOp.Settings.Deserialize))]
static class TerrainProofRead
{
    static void Postfix(ZPackage pkg, ref TerrainOp.Settings __result)
    {
        // At least four bytes must remain for the marker.
        if (__result == null || pkg.Size() - pkg.GetPos() < 4 || pkg.Size() > 24000) return;
        // The start position is kept so that any failure can rewind to it.
        var start = pkg.GetPos();
        try
        {
            // Without the marker, the package is rewound and the data is left for the next reader.
            if (pkg.ReadInt() != TerrainToolStyle.Marker) { pkg.SetPos(start); return; }
            var proof = pkg.ReadString(); var fate = ToolPerks.ReadProof(proof); if (fate == null) return;
            // The manual flag is read only if bytes remain.
            var manual = pkg.Size() > pkg.GetPos() && pkg.ReadBool(); var delta = 0f; var square = __result.m_square;
            if (manual) { delta = pkg.ReadSingle(); square = pkg.ReadBool(); if (float.IsNaN(delta) || float.IsInfinity(delta) || Mathf.Abs(delta) > 64f) return; }
            // Rebuilds the brush from the received native settings the same way the sender did.
            var manualSettings = manual ? ToolModInterop.AddManualBrush(__result, delta) : __result;
            __result = TerrainToolStyle.Apply(manualSettings, fate); __result.m_square = square;
            TerrainToolStyle.ApprovedSettings.Add(__result, new() { Proof = proof, Manual = manual, Delta = delta, Square = square });
        }
        catch (Exception) { pkg.SetPos(start); }
    }
}
static class TailoredFishing
{
    /// <summary>
    /// Claimed ensures Commit grants its rewards once per cast.
    /// </summary>
    internal sealed class Cast { internal ItemDrop.ItemData Tool; internal Player Player; internal string Bait = ""; internal bool Claimed; }
    internal static readonly ConditionalWeakTable<FishingFloat, Cast> Casts = new();
    internal static readonly Dictionary<int, (Cast Cast, float Expires)> CatchReceipts = [];
    internal static readonly FieldInfo Nibbler = AccessTools.Field(typeof(FishingFloat), "m_nibbler");
    internal static readonly FieldInfo NibbleAt = AccessTools.Field(typeof(FishingFloat), "m_nibbleTime");
    internal static readonly MethodInfo TryHook = AccessTools.Method(typeof(FishingFloat), "TryToHook");
    internal static void Commit(Cast cast)
    {
        // Later calls for the same cast, or calls for a non-local player, do nothing.
        if (cast.Claimed || !ToolPerks.Local(cast.Player)) return;
        cast.Claimed = true;
        var tide = EffectRuntime.Find(cast.Tool, "tidal_memory"); if (EffectRuntime.Activate(cast.Player, tide)) cast.Player.AddStamina(cast.Player.GetMaxStamina() * Mathf.Clamp(EffectRuntime.Value(tide, "amount"), 0f, 100f) / 100f);
        var keeper = EffectRuntime.Find(cast.Tool, "bait_keeper");
        if (keeper != null && EffectRuntime.Chance(EffectRuntime.Value(keeper, "amount")) && ObjectDB.instance)
        {
            // The bait is looked up by the prefab name recorded when the rod was set up.
            var prefab = ObjectDB.instance.GetItemPrefab(cast.Bait); var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) return;
            var restored = drop.m_itemData.Clone(); restored.m_dropPrefab = prefab; restored.m_stack = 1;
            // If the inventory cannot take it, the single bait is dropped just above the player.
            if (!cast.Player.GetInventory().AddItem(restored)) ItemDrop.DropItem(restored, 1, cast.Player.transform.position + Vector3.up, Quaternion.identity);
            EffectRuntime.Activated?.Invoke(cast.Player, keeper.Id);
        }
    }
}
[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
static class TailoredRodSetup
{
    static void Postfix(FishingFloat __instance, Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (owner is not Player p || !ToolPerks.Local(p)) return;
        var tool = item ?? ToolEffects.Held(p); if (tool == null) return;
        // ConditionalWeakTable.Add throws on an existing key, so any earlier entry for a reused
        // float is removed first.
        TailoredFishing.Casts.Remove(__instance);
        TailoredFishing.Casts.Add(__instance, new() { Player = p, Tool = tool, Bait = ammo?.m_dropPrefab ? ammo.m_dropPrefab.name : "" });
        // For example, an unbroken_line amount of 100 doubles the break distance (capped at 250
        // percent).
        __instance.m_breakDistance *= 1f + Mathf.Clamp(EffectRuntime.Item(tool, "unbroken_line"), 0f, 250f) / 100f;
        __instance.m_range *= 1f + Mathf.Clamp(EffectRuntime.Item(tool, "luring_glimmer"), 0f, 150f) / 100f;
        // Records the tool's proof on the float's ZDO under the same key as placed objects.
        if (__instance.GetComponent<ZNetView>() is { } view && view && view.IsValid() && view.IsOwner()) view.GetZDO().Set("weldero.work.proof", ToolPerks.Proof(tool));
    }
}
[HarmonyPatch(typeof(FishingFloat), "TryToHook")]
static class ExtendedHookWindow
{
    static void Prefix(FishingFloat __instance, out float __state)
    {
        // Saves the real nibble time so the Finalizer can restore it.
        __state = (float)TailoredFishing.NibbleAt.GetValue(__instance);
        if (!TailoredFishing.Casts.TryGetValue(__instance, out var cast) || !ToolPerks.Local(cast.Player)) return;
        // The base window of 0.5 s grows by up to 200 percent. An amount of 100 gives 1 s.
        var seconds = 0.5f * (1f + Mathf.Clamp(EffectRuntime.Item(cast.Tool, "hook_window"), 0f, 200f) / 100f);
        // A hook inside the extended window is treated as if the nibble had just happened.
        if (Time.time - __state < seconds) TailoredFishing.NibbleAt.SetValue(__instance, Time.time - 0.001f);
    }
    /// <summary>
    /// Restores the nibble time even if TryToHook throws.
    /// </summary>
    static Exception Finalizer(FishingFloat __instance, Exception __exception, float __state) { TailoredFishing.NibbleAt.SetValue(__instance, __state); return __exception; }
}
