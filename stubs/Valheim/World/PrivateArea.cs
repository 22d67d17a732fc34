// Stand-in for the game's ward (assembly_valheim.dll); not the real game.
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_allAreas.Add(this); }
    void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", true);
    public bool IsInside(Vector3 point, float radius) { var d = point - transform.position; d.y = 0f; return d.magnitude < m_radius + radius; }
    public bool IsPermitted(long playerID)
    {
        var zdo = m_nview.GetZDO();
        for (int i = 0, count = zdo.GetInt("permitted"); i < count; i++) if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }
    bool HaveLocalAccess()
    {
        var player = Player.m_localPlayer;
        var piece = GetComponent<Piece>();
        return player && ((piece && piece.GetCreator() == player.GetPlayerID()) || IsPermitted(player.GetPlayerID()));
    }

    // Outside any enabled ward access is free; inside, one ward granting access is enough unless wardCheck asks for all of them.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool granted = false, denied = false;
        foreach (var area in m_allAreas)
            if (area && area.IsEnabled() && area.IsInside(point, radius)) { if (area.HaveLocalAccess()) granted = true; else denied = true; }
        return !denied || (granted && !wardCheck);
    }
}
