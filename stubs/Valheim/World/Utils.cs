// Stand-in for the game's small helpers (assembly_utils.dll); not the real game.
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) { int end = name.IndexOfAny(new[] { '(', ' ' }); return end >= 0 ? name.Substring(0, end) : name; }
    public static Camera GetMainCamera() => Camera.main;
    public static long GenerateUID() => System.Random.Shared.NextInt64(1, long.MaxValue);
}
