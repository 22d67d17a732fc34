// Stand-in for the game's trees, logs and mineable rocks (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f || hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f) return;
        // Chop damage is subtracted exactly as it arrives here, while the game first scales a hit
        // by the tree's damage modifiers, which this stub does not have.
        health -= hit.m_damage.m_chop;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_stubPrefab) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab) Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
        DropTable.DropItems(m_dropWhenDestroyed.GetDropList(), transform.position, 0.5f);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new();
    public GameObject m_subLogPrefab;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f || hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f) return;
        // As in TreeBase, raw chop damage is used here with no damage modifiers applied, unlike
        // the game.
        health -= hit.m_damage.m_chop;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_subLogPrefab) Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        DropTable.DropItems(m_dropWhenDestroyed.GetDropList(), transform.position, 0.5f);
        ZNetScene.instance.Destroy(gameObject);
    }
}

// A rock whose child colliders are separate hit areas, each with health stored under "Health" + index.
public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public int m_minToolTier;
    public GameObject m_areaRoot;
    public DropTable m_dropItems = new();
    Collider[] m_hitAreas;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = (m_areaRoot ? m_areaRoot.transform : transform).GetComponentsInChildren<Collider>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData, int>("Hit", RPC_Hit);
    }

    public float GetHealth() => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        int index = Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (m_nview && m_nview.IsValid() && index >= 0) m_nview.InvokeRPC("Hit", hit, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsOwner() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length) return;
        var zdo = m_nview.GetZDO();
        string key = "Health" + hitAreaIndex;
        float health = zdo.GetFloat(key, m_health);
        if (health <= 0f || hit.m_toolTier < m_minToolTier || hit.m_damage.m_pickaxe <= 0f) return;
        health -= hit.m_damage.m_pickaxe;
        zdo.Set(key, health);
        if (health > 0f) return;
        var area = m_hitAreas[hitAreaIndex];
        DropTable.DropItems(m_dropItems.GetDropList(), area.bounds.center, 0.3f);
        area.gameObject.SetActive(false);
        if (Enumerable.Range(0, m_hitAreas.Length).All(i => zdo.GetFloat("Health" + i, m_health) <= 0f)) ZNetScene.instance.Destroy(gameObject);
    }
}

// A large rock whose child colliders are hit areas; all area healths are stored together as one package.
public class MineRock5 : MonoBehaviour, IDestructible
{
    public class HitArea { public Collider m_collider; public float m_health; }

    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new();
    List<HitArea> m_hitAreas;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>().Select(c => new HitArea { m_collider = c, m_health = m_health }).ToList();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData, int>("Damage", RPC_Damage);
        LoadHealth();
    }

    public void LoadHealth()
    {
        var data = m_nview.GetZDO().GetByteArray(ZDOVars.s_health);
        if (data == null) return;
        var pkg = new ZPackage(data);
        int count = pkg.ReadInt();
        for (int i = 0; i < count && i < m_hitAreas.Count; i++) m_hitAreas[i].m_health = pkg.ReadSingle();
    }

    void SaveHealth()
    {
        var pkg = new ZPackage();
        pkg.Write(m_hitAreas.Count);
        foreach (var area in m_hitAreas) pkg.Write(area.m_health);
        m_nview.GetZDO().Set(ZDOVars.s_health, pkg.GetArray());
    }

    public HitArea GetHitArea(int index) => index >= 0 && index < m_hitAreas.Count ? m_hitAreas[index] : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        int index = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (m_nview && m_nview.IsValid() && index >= 0) m_nview.InvokeRPC("Damage", hit, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsOwner()) return;
        LoadHealth();
        var area = GetHitArea(hitAreaIndex);
        if (area == null || area.m_health <= 0f || hit.m_toolTier < m_minToolTier || hit.m_damage.m_pickaxe <= 0f) return;
        area.m_health -= hit.m_damage.m_pickaxe;
        SaveHealth();
        if (area.m_health > 0f) return;
        DropTable.DropItems(m_dropItems.GetDropList(), area.m_collider.bounds.center, 0.3f);
        area.m_collider.gameObject.SetActive(false);
        if (m_hitAreas.All(a => a.m_health <= 0f)) ZNetScene.instance.Destroy(gameObject);
    }
}
