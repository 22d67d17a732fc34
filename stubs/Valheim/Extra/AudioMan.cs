// Stand-in for the game's audio manager (assembly_valheim.dll); not the real game.
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_guiMixer;
    public float m_sfxVolume = 1f;

    private void Awake() => instance = this;

    public static float GetSFXVolume() => instance ? instance.m_sfxVolume : 1f;
}
