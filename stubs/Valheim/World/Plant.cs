// Stand-in for the game's growing plant (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public float m_attachDistance;
    public Heightmap.Biome m_biome = (Heightmap.Biome)~0;
    ZNetView m_nview;
    Status m_status;
    float m_updateTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_updateTime = Time.time;
        if (!m_nview || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
            m_nview.GetZDO().Set(ZDOVars.s_seed, UnityEngine.Random.Range(1, int.MaxValue));
        }
    }

    void Update()
    {
        if (!m_nview || !m_nview.IsOwner() || Time.time - m_updateTime < 10f) return;
        m_updateTime = Time.time;
        double planted = TimeSincePlanted();
        UpdateHealth(planted);
        if (planted > GetGrowTime()) Grow();
    }

    double TimeSincePlanted() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;
    public Status GetStatus() => m_status;

    public void UpdateHealth(double timeSincePlanted)
    {
        var biome = Heightmap.FindBiome(transform.position);
        if (timeSincePlanted < 10.0) m_status = Status.Healthy;
        else if (biome != Heightmap.Biome.None && (biome & m_biome) == 0) m_status = Status.WrongBiome;
        else if (HaveRoof()) m_status = Status.NoSun;
        else if (!HaveGrowSpace()) m_status = Status.NotEnoughSpace;
        else m_status = Status.Healthy;
    }

    bool HaveRoof() => Physics.RaycastAll(transform.position, Vector3.up, 100f, LayerMask.GetMask("Default", "static_solid", "piece"))
        .Any(hit => hit.collider && !hit.collider.transform.IsChildOf(transform));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveGrowSpace()
    {
        foreach (var collider in Physics.OverlapSphere(transform.position, m_growRadius, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid")))
        {
            if (collider.transform.IsChildOf(transform)) continue;
            var other = collider.GetComponentInParent<Plant>();
            // Vines only crowd each other within their own, shorter radius.
            if (other && m_growRadiusVines > 0f && other.m_growRadiusVines > 0f && Vector3.Distance(other.transform.position, transform.position) >= m_growRadiusVines) continue;
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        var state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(m_nview.GetZDO().GetInt(ZDOVars.s_seed));
        float value = UnityEngine.Random.value;
        UnityEngine.Random.state = state;
        return Mathf.Lerp(m_growTime, m_growTimeMax, value);
    }

    public void Grow()
    {
        if (m_status != Status.Healthy || m_grownPrefabs.Length == 0) return;
        var prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        Instantiate(prefab, transform.position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ZNetScene.instance.Destroy(gameObject);
    }
}
