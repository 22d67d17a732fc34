// Stand-in for the game's player camera controller (assembly_valheim.dll); not the real game.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // Follows the local player from behind and above, as the game's third-person camera does.
    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        transform.position = player.transform.position - player.transform.forward * 4f + Vector3.up * 2f;
        transform.rotation = Quaternion.LookRotation(player.transform.forward);
    }
}
