// Stand-in for the game's building piece health and wear (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public float m_support = 1f;
    public string m_requiredPersistentEvent = "";
    public Heightmap.Biome m_requiredBiome;
    ZNetView m_nview;
    float m_lastRepair = -10f, m_rainTimer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Repair", RPC_Repair);
    }
    void Update() { if (m_nview && m_nview.IsValid()) UpdateWear(Time.time); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced() { if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    /// <summary>
    /// Support is just the stored m_support, which nothing in this stub changes. The game
    /// recomputes support from the pieces a building piece rests on.
    /// </summary>
    public bool HaveSupport() => m_support > 0f;
    bool IsUnderWater() => ZoneSystem.instance && transform.position.y < ZoneSystem.instance.m_waterLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (!m_nview.IsOwner()) return;
        // This stub has no roof or weather check and uses the water level instead. The game wears
        // unroofed pieces in rain.
        if (m_noRoofWear && IsUnderWater())
        {
            if (m_rainTimer == 0f) m_rainTimer = time;
            else if (time - m_rainTimer > 60f) { m_rainTimer = time; ApplyDamage(m_health * 0.05f); }
        }
        else m_rainTimer = 0f;
        if (m_noSupportWear && !HaveSupport()) ApplyDamage(m_health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair()
    {
        if (!m_nview || !m_nview.IsValid() || GetHealth() >= m_health || Time.time - m_lastRepair < 1f) return false;
        m_lastRepair = Time.time;
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }
    void RPC_Repair(long sender) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }

    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }
    void RPC_Damage(long sender, HitData hit) { if (m_nview.IsOwner()) ApplyDamage(hit.GetTotalDamage(), hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}
