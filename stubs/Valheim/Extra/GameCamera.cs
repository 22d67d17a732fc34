// Stand-in for the game's player camera controller (assembly_valheim.dll); not the real game.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}
