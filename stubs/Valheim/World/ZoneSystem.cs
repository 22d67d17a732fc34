// Stand-in for the game's zone system and world keys (assembly_valheim.dll); not the real game.
using UnityEngine;

public enum GlobalKeys { NoBuildCost = 25, NoCraftCost = 26, NoWorkbench = 27 }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    public HashSet<GlobalKeys> m_globalKeysEnums = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Add(key);
}
