// Stand-in for the game's sound effect player (assembly_valheim.dll); not the real game.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f, m_maxVol = 1f;

    void Awake() => Play();

    public void Play()
    {
        var source = GetComponent<AudioSource>();
        if (!source || m_audioClips.Length == 0) return;
        source.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        source.volume = UnityEngine.Random.Range(m_minVol, m_maxVol);
        source.Play();
    }
}
