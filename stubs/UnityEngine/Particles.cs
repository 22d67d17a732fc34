// Stand-in for the Unity engine's particle system, curves and gradients (UnityEngine.dll); not the real engine. Particles are simulated plainly; nothing is drawn.
using System.Runtime.CompilerServices;
namespace UnityEngine
{
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_keys;
        public AnimationCurve(params Keyframe[] keys) { m_keys = keys.OrderBy(k => k.time).ToArray(); }
        public float Evaluate(float t)
        {
            if (m_keys.Length == 0) return 0f;
            if (t <= m_keys[0].time) return m_keys[0].value;
            var last = m_keys[^1]; if (t >= last.time) return last.value;
            var i = 1; while (m_keys[i].time < t) i++;
            Keyframe a = m_keys[i - 1], b = m_keys[i]; float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public enum GradientMode { Blend, Fixed }
    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_colors = { new(Color.white, 0f), new(Color.white, 1f) };
        GradientAlphaKey[] m_alphas = { new(1f, 0f), new(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colors.Clone(); set => m_colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphas.Clone(); set => m_alphas = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float t)
        {
            var c = Sample(m_colors.Select(k => (k.time, (Vector4)k.color)).ToArray(), t);
            var a = Sample(m_alphas.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), t);
            return new Color(c.x, c.y, c.z, a.x);
        }
        Vector4 Sample((float time, Vector4 v)[] keys, float t)
        {
            if (keys.Length == 0) return Vector4.one;
            if (t <= keys[0].time) return keys[0].v;
            for (var i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return mode == GradientMode.Fixed ? keys[i].v : Vector4.Lerp(keys[i - 1].v, keys[i].v, (t - keys[i - 1].time) / Mathf.Max(keys[i].time - keys[i - 1].time, 1e-6f));
            return keys[^1].v;
        }
    }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Local = 1, Shape }
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate = 3 }
    public enum ParticleSystemStopAction { None }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Mesh = 6 }
    public enum ParticleSystemMeshShapeType { Triangle = 2 }
    public enum ParticleSystemShapeMultiModeValue { Random }
    public enum ParticleSystemNoiseQuality { Low, High = 2 }
    public enum ParticleSystemAnimationMode { Grid }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemAnimationTimeMode { Lifetime, FPS = 2 }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemRenderSpace { View }
    public enum ParticleSystemVertexStream { Position, Normal, Color = 3, UV }
    public enum MotionVectorGenerationMode { Camera, ForceNoMotion = 2 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        List<ParticleSystemVertexStream> m_streams = new() { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Material trailMaterial { get; set; }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => m_streams = new(streams);
        internal override Bounds LocalMeshBounds() { var s = GetComponent<ParticleSystem>(); return s != null ? s.LocalBounds() : default; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;
            public MinMaxCurve(float constant) { this = default; this.constant = constant; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { this = default; mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public MinMaxCurve(float min, float max) { this = default; mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public float Evaluate(float time, float lerpFactor = 0f) => mode switch
            {
                ParticleSystemCurveMode.Curve => (curve?.Evaluate(time) ?? 0f) * curveMultiplier,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.TwoCurves => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier,
                _ => constant,
            };
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this = default; this.color = color; }
            public MinMaxGradient(Gradient gradient) { this = default; mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public Color Evaluate(float time, float lerpFactor = 0f) => mode switch
            {
                ParticleSystemGradientMode.Gradient => gradient?.Evaluate(time) ?? Color.white,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                _ => color,
            };
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }
        public struct Particle
        {
            public Vector3 position, velocity, startSize3D;
            public float remainingLifetime, startLifetime, rotation, angularVelocity;
            public Color32 startColor;
            public uint randomSeed;
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
        }
        public struct EmitParams
        {
            internal Vector3? m_position, m_velocity; internal float? m_startSize, m_startLifetime, m_rotation; internal Color32? m_startColor; internal uint? m_randomSeed;
            public Vector3 position { get => m_position ?? default; set => m_position = value; }
            public Vector3 velocity { get => m_velocity ?? default; set => m_velocity = value; }
            public float startSize { get => m_startSize ?? 0f; set => m_startSize = value; }
            public float startLifetime { get => m_startLifetime ?? 0f; set => m_startLifetime = value; }
            public float rotation { get => m_rotation ?? 0f; set => m_rotation = value; }
            public Color32 startColor { get => m_startColor ?? default; set => m_startColor = value; }
            public uint randomSeed { get => m_randomSeed ?? 0u; set => m_randomSeed = value; }
            public bool applyShapeToPosition { get; set; }
        }

        // Module data is kept on the system; the module structs read and write it by property name.
        public sealed class ModuleData
        {
            readonly Dictionary<string, object> m_values = new();
            internal T G<T>(T fallback = default, [CallerMemberName] string n = null) => m_values.TryGetValue(n, out var o) ? (T)o : fallback;
            internal void S<T>(T value, [CallerMemberName] string n = null) => m_values[n] = value;
        }
        public struct MainModule
        {
            readonly ModuleData d; internal MainModule(ModuleData d) { this.d = d; }
            public float duration { get => d.G(5f); set => d.S(value); }
            public bool loop { get => d.G(true); set => d.S(value); }
            public bool prewarm { get => d.G(false); set => d.S(value); }
            public MinMaxCurve startDelay { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public bool playOnAwake { get => d.G(true); set => d.S(value); }
            public int maxParticles { get => d.G(1000); set => d.S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => d.G(ParticleSystemSimulationSpace.Local); set => d.S(value); }
            public ParticleSystemScalingMode scalingMode { get => d.G(ParticleSystemScalingMode.Local); set => d.S(value); }
            public float simulationSpeed { get => d.G(1f); set => d.S(value); }
            public ParticleSystemCullingMode cullingMode { get => d.G(ParticleSystemCullingMode.Automatic); set => d.S(value); }
            public ParticleSystemStopAction stopAction { get => d.G(ParticleSystemStopAction.None); set => d.S(value); }
            public MinMaxCurve startSpeed { get => d.G<MinMaxCurve>(5f); set => d.S(value); }
            public MinMaxCurve startLifetime { get => d.G<MinMaxCurve>(5f); set => d.S(value); }
            public MinMaxCurve startSize { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public MinMaxCurve startRotation { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public MinMaxGradient startColor { get => d.G<MinMaxGradient>(Color.white); set => d.S(value); }
            public MinMaxCurve gravityModifier { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public bool startSize3D { get => d.G(false); set => d.S(value); }
            public bool startRotation3D { get => d.G(false); set => d.S(value); }
        }
        public struct EmissionModule
        {
            readonly ModuleData d; internal EmissionModule(ModuleData d) { this.d = d; }
            public bool enabled { get => d.G(true); set => d.S(value); }
            public MinMaxCurve rateOverTime { get => d.G<MinMaxCurve>(10f); set => d.S(value); }
        }
        public struct ShapeModule
        {
            readonly ModuleData d; internal ShapeModule(ModuleData d) { this.d = d; }
            public bool enabled { get => d.G(true); set => d.S(value); }
            public ParticleSystemShapeType shapeType { get => d.G(ParticleSystemShapeType.Cone); set => d.S(value); }
            public Mesh mesh { get => d.G<Mesh>(); set => d.S(value); }
            public ParticleSystemMeshShapeType meshShapeType { get => d.G(ParticleSystemMeshShapeType.Triangle); set => d.S(value); }
            public ParticleSystemShapeMultiModeValue meshSpawnMode { get => d.G(ParticleSystemShapeMultiModeValue.Random); set => d.S(value); }
            public float normalOffset { get => d.G(0f); set => d.S(value); }
            public float radius { get => d.G(1f); set => d.S(value); }
            public float randomDirectionAmount { get => d.G(0f); set => d.S(value); }
            public float sphericalDirectionAmount { get => d.G(0f); set => d.S(value); }
        }
        public struct ToggleModule
        {
            readonly ModuleData d; internal ToggleModule(ModuleData d) { this.d = d; }
            public bool enabled { get => d.G(false); set => d.S(value); }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ModuleData d; internal ColorOverLifetimeModule(ModuleData d) { this.d = d; }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public MinMaxGradient color { get => d.G<MinMaxGradient>(Color.white); set => d.S(value); }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ModuleData d; internal SizeOverLifetimeModule(ModuleData d) { this.d = d; }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public MinMaxCurve size { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
        }
        public struct NoiseModule
        {
            readonly ModuleData d; internal NoiseModule(ModuleData d) { this.d = d; }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public MinMaxCurve strength { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public float frequency { get => d.G(0.5f); set => d.S(value); }
            public MinMaxCurve scrollSpeed { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public bool damping { get => d.G(true); set => d.S(value); }
            public ParticleSystemNoiseQuality quality { get => d.G(ParticleSystemNoiseQuality.High); set => d.S(value); }
        }
        public struct TextureSheetAnimationModule
        {
            readonly ModuleData d; internal TextureSheetAnimationModule(ModuleData d) { this.d = d; }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public ParticleSystemAnimationMode mode { get => d.G(ParticleSystemAnimationMode.Grid); set => d.S(value); }
            public int numTilesX { get => d.G(1); set => d.S(value); }
            public int numTilesY { get => d.G(1); set => d.S(value); }
            public ParticleSystemAnimationType animation { get => d.G(ParticleSystemAnimationType.WholeSheet); set => d.S(value); }
            public ParticleSystemAnimationTimeMode timeMode { get => d.G(ParticleSystemAnimationTimeMode.Lifetime); set => d.S(value); }
            public float fps { get => d.G(30f); set => d.S(value); }
            public MinMaxCurve startFrame { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
        }

        readonly Dictionary<string, ModuleData> m_modules = new();
        readonly List<Particle> m_particles = new();
        System.Random m_rng;
        float m_emitCarry;
        /// <summary>
        /// Systems start out playing whatever playOnAwake says, unlike Unity, which starts one on
        /// awake only when playOnAwake is true.
        /// </summary>
        bool m_playing = true, m_paused, m_emitting = true;
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        public float time { get; set; }
        ModuleData D([CallerMemberName] string n = null) { if (!m_modules.TryGetValue(n, out var d)) m_modules[n] = d = new ModuleData(); return d; }
        public MainModule main => new(D());
        public EmissionModule emission => new(D());
        public ShapeModule shape => new(D());
        public ColorOverLifetimeModule colorOverLifetime => new(D());
        public SizeOverLifetimeModule sizeOverLifetime => new(D());
        public NoiseModule noise => new(D());
        public TextureSheetAnimationModule textureSheetAnimation => new(D());
        public ToggleModule velocityOverLifetime => new(D());
        public ToggleModule forceOverLifetime => new(D());
        public ToggleModule inheritVelocity => new(D());
        public ToggleModule limitVelocityOverLifetime => new(D());
        public ToggleModule lights => new(D());
        public ToggleModule trails => new(D());
        public ToggleModule collision => new(D());
        public ToggleModule trigger => new(D());
        public ToggleModule subEmitters => new(D());
        public ToggleModule externalForces => new(D());

        public ParticleSystem() { s_systems.Add(this); }
        internal static readonly List<ParticleSystem> s_systems = new();
        /// <summary>
        /// Particles move only when this is called; Unity steps every playing system itself each
        /// frame. Systems whose object is inactive in the hierarchy, stopped or paused are skipped,
        /// and each step is scaled by main.simulationSpeed.
        /// </summary>
        internal static void Tick(float dt)
        {
            s_systems.RemoveAll(s => s.m_destroyed);
            foreach (var s in s_systems.ToArray()) if (s.gameObject.activeInHierarchy && s.m_playing && !s.m_paused) s.Advance(dt * s.main.simulationSpeed);
        }

        /// <summary>
        /// Created on first use and kept until Simulate restarts, so changing randomSeed or
        /// useAutoRandomSeed later has no effect until then, unlike Unity, which reseeds on each
        /// play.
        /// </summary>
        System.Random Rng => m_rng ??= useAutoRandomSeed ? new System.Random() : new System.Random((int)randomSeed);

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Pause(bool withChildren) { foreach (var s in Family(withChildren)) { s.m_paused = true; s.m_playing = true; } }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Family(withChildren))
            {
                s.m_emitting = false; s.m_paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.m_particles.Clear(); s.m_playing = false; }
                else if (s.m_particles.Count == 0) s.m_playing = false;
            }
        }
        public void Clear(bool withChildren) { foreach (var s in Family(withChildren)) s.m_particles.Clear(); }
        /// <summary>
        /// fixedTimeStep is ignored and t is applied as one Advance step, so emission and gravity
        /// over t happen in a single jump; Unity splits the time into fixed steps when it is true.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var s in Family(withChildren))
            {
                if (restart) { s.m_particles.Clear(); s.time = 0f; s.m_rng = null; s.m_emitCarry = 0f; s.m_emitting = true; }
                s.m_playing = true; s.Advance(t); s.m_paused = true;
            }
        }

        void Advance(float dt)
        {
            // Gravity is evaluated once per step with a 0.5 lerp (the midpoint for two constants)
            // instead of per particle, and the world gravity vector is added directly even in
            // Local simulation space, where Unity first converts it into the system's local frame.
            var m = main; var g = Physics.gravity * m.gravityModifier.Evaluate(0f, 0.5f) * dt;
            for (var i = m_particles.Count - 1; i >= 0; i--)
            {
                var p = m_particles[i]; p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_particles.RemoveAt(i); continue; }
                p.velocity += g; p.position += p.velocity * dt; p.rotation += p.angularVelocity * dt;
                m_particles[i] = p;
            }
            // time keeps growing past duration while looping, unlike Unity, where it wraps back to
            // zero each loop; the rate curve below then sees values above 1. startDelay, prewarm
            // and the modules other than main, emission and shape are never read here.
            time += dt;
            if (!m.loop && time >= m.duration) { m_emitting = false; time = m.duration; }
            var em = emission;
            if (m_emitting && em.enabled)
            {
                m_emitCarry += em.rateOverTime.Evaluate(time / Mathf.Max(m.duration, 1e-6f), 0.5f) * dt;
                var n = (int)m_emitCarry; m_emitCarry -= n; if (n > 0) Emit(n);
            }
            if (!m_emitting && m_particles.Count == 0) m_playing = false;
        }

        public void Emit(int count)
        {
            var m = main; var sh = shape; var rng = Rng; var world = m.simulationSpace == ParticleSystemSimulationSpace.World;
            // Only Mesh, Sphere and Hemisphere shapes are used: the default Cone, like a disabled
            // shape, spawns at the origin heading forward with its angle and radius ignored, and
            // Hemisphere spreads over a full sphere, unlike Unity's half sphere. Direction
            // randomness settings are ignored.
            var tris = sh.enabled && sh.shapeType == ParticleSystemShapeType.Mesh && sh.mesh ? sh.mesh.triangles : null;
            var verts = tris != null ? sh.mesh.vertices : null;
            for (var i = 0; i < count && m_particles.Count < m.maxParticles; i++)
            {
                Vector3 pos = Vector3.zero, dir = Vector3.forward;
                float F() => (float)rng.NextDouble();
                if (tris != null && tris.Length >= 3 && verts.Length > 0)
                {
                    var t = rng.Next(tris.Length / 3) * 3; Vector3 a = verts[tris[t]], b = verts[tris[t + 1]], c = verts[tris[t + 2]];
                    float u = F(), v = F(); if (u + v > 1f) { u = 1f - u; v = 1f - v; }
                    dir = Vector3.Cross(b - a, c - a).normalized; pos = a + (b - a) * u + (c - a) * v + dir * sh.normalOffset;
                }
                else if (sh.enabled && sh.shapeType is ParticleSystemShapeType.Sphere or ParticleSystemShapeType.Hemisphere)
                {
                    dir = new Vector3(F() * 2f - 1f, F() * 2f - 1f, F() * 2f - 1f).normalized; pos = dir * sh.radius * F();
                }
                var life = m.startLifetime.Evaluate(0f, F());
                var p = new Particle
                {
                    position = world ? transform.TransformPoint(pos) : pos,
                    velocity = (world ? transform.TransformDirection(dir) : dir) * m.startSpeed.Evaluate(0f, F()),
                    startLifetime = life, remainingLifetime = life, startSize = m.startSize.Evaluate(0f, F()),
                    startColor = m.startColor.Evaluate(0f, F()), rotation = m.startRotation.Evaluate(0f, F()) * Mathf.Rad2Deg, randomSeed = (uint)rng.Next(),
                };
                m_particles.Add(p);
            }
        }
        public void Emit(EmitParams e, int count)
        {
            var before = m_particles.Count; Emit(count);
            for (var i = before; i < m_particles.Count; i++)
            {
                var p = m_particles[i];
                if (e.m_position.HasValue) p.position = e.applyShapeToPosition ? p.position + e.position : e.position;
                if (e.m_velocity.HasValue) p.velocity = e.velocity;
                if (e.m_startSize.HasValue) p.startSize = e.startSize;
                if (e.m_startLifetime.HasValue) p.startLifetime = p.remainingLifetime = e.startLifetime;
                if (e.m_startColor.HasValue) p.startColor = e.startColor;
                if (e.m_rotation.HasValue) p.rotation = e.rotation;
                if (e.m_randomSeed.HasValue) p.randomSeed = e.randomSeed;
                m_particles[i] = p;
            }
        }
        public int GetParticles(Particle[] particles) { var n = Math.Min(particles.Length, m_particles.Count); m_particles.CopyTo(0, particles, 0, n); return n; }
        /// <summary>
        /// Like Unity, the number of particles kept is capped at main.maxParticles; any beyond it
        /// are dropped.
        /// </summary>
        public void SetParticles(Particle[] particles, int size) { m_particles.Clear(); m_particles.AddRange(particles.Take(Math.Min(size, main.maxParticles))); }
        internal Bounds LocalBounds()
        {
            if (m_particles.Count == 0) return default;
            var world = main.simulationSpace == ParticleSystemSimulationSpace.World;
            Vector3 P(Particle p) => world ? transform.InverseTransformPoint(p.position) : p.position;
            var b = new Bounds(P(m_particles[0]), Vector3.zero);
            foreach (var p in m_particles) b.Encapsulate(new Bounds(P(p), Vector3.one * p.startSize));
            return b;
        }
    }
}
