// Stand-in for the game's DLC ownership check (assembly_valheim.dll); not the real game.
using UnityEngine;

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public List<string> m_installed = new();

    private void Awake() => instance = this;

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}
