// Stand-in for the Unity engine's logging, application, screen, randomness and resources (UnityEngine.dll); not the real engine.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Console.Error.WriteLine(message?.ToString() ?? "Null");
        public static void LogError(object message) => Console.Error.WriteLine(message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public static class Application
    {
        public static event Action quitting;
        public static bool isBatchMode { get; set; }
        public static RuntimePlatform platform { get; set; } = OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "0.221.4";
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "IronGate", "Valheim");
        /// <summary>
        /// Only raises quitting and the process keeps running, unlike Unity's Quit, which shuts the
        /// player down.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Random
    {
        [Serializable] public struct State { internal int s0; }
        static System.Random s_rng = new(Environment.TickCount);
        static int s_seed;
        public static void InitState(int seed) { s_seed = seed; s_rng = new System.Random(seed); }
        /// <summary>
        /// Holds just the last seed, so assigning a saved state reseeds and restarts the sequence
        /// from its beginning instead of resuming where it was, as Unity's full generator state
        /// does.
        /// </summary>
        public static State state { get => new State { s0 = s_seed }; set => InitState(value.s0); }
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : s_rng.Next(min, max);
        public static Vector2 insideUnitCircle { get { var a = value * Mathf.PI * 2f; var r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
        public static Vector3 insideUnitSphere { get { var z = Range(-1f, 1f); var a = value * Mathf.PI * 2f; var r = Mathf.Sqrt(1f - z * z); return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z) * Mathf.Pow(value, 1f / 3f); } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live(typeof(T), true).Cast<T>().ToArray();
    }

    // Layer names follow the game's fixed layer table.
    public struct LayerMask
    {
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "character_noenv", "vehicle", "", "viewblock", "character_net", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "", "smoke" };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames) { var m = 0; foreach (var n in layerNames) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }
}
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}
