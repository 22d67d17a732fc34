// Stand-in for the game's sound effect player (assembly_valheim.dll); not the real game.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f;
    public float m_minVol = 1f, m_maxVol = 1f;

    void Awake() { if (m_playOnAwake) Play(); }

    public void Play()
    {
        var source = GetComponent<AudioSource>();
        if (!source || m_audioClips.Length == 0) return;
        source.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        source.pitch = UnityEngine.Random.Range(m_minPitch, m_maxPitch);
        source.volume = UnityEngine.Random.Range(m_minVol, m_maxVol);
        source.Play();
    }
}
