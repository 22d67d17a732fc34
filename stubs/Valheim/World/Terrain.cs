// Stand-in for the game's terrain operations and terrain modification store (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_levelOffset); pkg.Write(m_level); pkg.Write(m_levelRadius); pkg.Write(m_square);
            pkg.Write(m_raise); pkg.Write(m_raiseRadius); pkg.Write(m_raisePower); pkg.Write(m_raiseDelta);
            pkg.Write(m_smooth); pkg.Write(m_smoothRadius); pkg.Write(m_smoothPower);
            pkg.Write(m_paintCleared); pkg.Write(m_paintRadius);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Settings Deserialize(ZPackage pkg) => new()
        {
            m_levelOffset = pkg.ReadSingle(), m_level = pkg.ReadBool(), m_levelRadius = pkg.ReadSingle(), m_square = pkg.ReadBool(),
            m_raise = pkg.ReadBool(), m_raiseRadius = pkg.ReadSingle(), m_raisePower = pkg.ReadSingle(), m_raiseDelta = pkg.ReadSingle(),
            m_smooth = pkg.ReadBool(), m_smoothRadius = pkg.ReadSingle(), m_smoothPower = pkg.ReadSingle(),
            m_paintCleared = pkg.ReadBool(), m_paintRadius = pkg.ReadSingle()
        };

        public float GetRadius()
        {
            float radius = 0f;
            if (m_level) radius = Mathf.Max(radius, m_levelRadius);
            if (m_raise) radius = Mathf.Max(radius, m_raiseRadius);
            if (m_smooth) radius = Mathf.Max(radius, m_smoothRadius);
            if (m_paintCleared) radius = Mathf.Max(radius, m_paintRadius);
            return radius;
        }
    }

    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        // Only the one compiler whose zone holds the centre is changed, so near a zone edge the
        // operation stops at that edge. The game applies it to every heightmap that its radius
        // reaches.
        TerrainComp.FindOrCreate(transform.position).ApplyOperation(this);
        Destroy(gameObject);
    }
}

// One compiler per 64 m zone, holding a 1 m grid of height changes and cleared ground.
public class TerrainComp : MonoBehaviour
{
    static readonly List<TerrainComp> s_instances = new();
    public int m_width = 64;
    public float[] m_levelDelta;
    public bool[] m_modifiedPaint;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_levelDelta = new float[(m_width + 1) * (m_width + 1)];
        m_modifiedPaint = new bool[m_levelDelta.Length];
        s_instances.Add(this);
        m_nview.Register<ZPackage>("ApplyOperation", RPC_ApplyOperation);
    }
    void OnDestroy() => s_instances.Remove(this);

    public static TerrainComp FindTerrainCompiler(Vector3 point) => s_instances.FirstOrDefault(c => c &&
        Mathf.Abs(point.x - c.transform.position.x) <= c.m_width / 2f && Mathf.Abs(point.z - c.transform.position.z) <= c.m_width / 2f);

    public static TerrainComp FindOrCreate(Vector3 point)
    {
        var comp = FindTerrainCompiler(point);
        if (comp) return comp;
        float zone = ZoneSystem.instance ? ZoneSystem.instance.m_zoneSize : 64f;
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = new Vector3(Mathf.Round(point.x / zone) * zone, 0f, Mathf.Round(point.z / zone) * zone);
        go.AddComponent<ZNetView>();
        return go.AddComponent<TerrainComp>();
    }

    public void ApplyOperation(TerrainOp modifier)
    {
        var pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        modifier.m_settings.Serialize(pkg);
        m_nview.InvokeRPC("ApplyOperation", pkg);
    }

    void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        if (!m_nview.IsOwner()) return;
        var pos = pkg.ReadVector3();
        InternalDoOperation(pos, TerrainOp.Settings.Deserialize(pkg));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        float height = pos.y - transform.position.y;
        // Nothing here reshapes a heightmap, and the results stay only in m_levelDelta and
        // m_modifiedPaint. The game rebuilds the terrain from its compiler data.
        if (modifier.m_level) Brush(pos, modifier.m_levelRadius, modifier.m_square, (i, d) => m_levelDelta[i] = height + modifier.m_levelOffset);
        if (modifier.m_raise) Brush(pos, modifier.m_raiseRadius, modifier.m_square, (i, d) => m_levelDelta[i] = Mathf.Max(m_levelDelta[i], height + modifier.m_raiseDelta - d * modifier.m_raisePower));
        if (modifier.m_smooth) Brush(pos, modifier.m_smoothRadius, modifier.m_square, (i, d) => m_levelDelta[i] = Mathf.Lerp(m_levelDelta[i], height, 1f - d / modifier.m_smoothRadius));
        if (modifier.m_paintCleared) Brush(pos, modifier.m_paintRadius, false, (i, d) => m_modifiedPaint[i] = true);
    }

    void Brush(Vector3 pos, float radius, bool square, Action<int, float> apply)
    {
        float left = transform.position.x - m_width / 2f, bottom = transform.position.z - m_width / 2f;
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                float dx = Mathf.Abs(left + x - pos.x), dz = Mathf.Abs(bottom + z - pos.z);
                float d = square ? Mathf.Max(dx, dz) : Mathf.Sqrt(dx * dx + dz * dz);
                if (d <= radius) apply(z * (m_width + 1) + x, d);
            }
    }
}
