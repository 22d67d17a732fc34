// Stand-in for the Unity engine's audio clips and sources (UnityEngine.dll); not the real engine. Nothing is played; sources record what they were asked to play.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioClipLoadType { DecompressOnLoad }
    public enum AudioDataLoadState { Loaded = 2 }

    public sealed class AudioClip : Object
    {
        float[] m_data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; set; } = AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || channels == 0) return false;
            var start = offsetSamples * channels; Array.Copy(data, 0, m_data, start, Math.Min(data.Length, m_data.Length - start));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || channels == 0) return false;
            var start = offsetSamples * channels; Array.Copy(m_data, start, data, 0, Math.Min(data.Length, m_data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float m_startedAt = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip lastPlayedClip { get; private set; }
        public float lastPlayedVolume { get; private set; }
        public int playCount { get; private set; }
        public bool isPlaying => m_startedAt >= 0f && clip && (loop || time < clip.length);
        /// <summary>
        /// With loop set, this time keeps rising past the clip's length, unlike Unity, where a
        /// looping source's time wraps back within the clip.
        /// </summary>
        public float time => m_startedAt < 0f ? 0f : (Time.unscaledTime - m_startedAt) * Mathf.Abs(pitch);
        void Record(AudioClip c, float v) { lastPlayedClip = c; lastPlayedVolume = v; playCount++; }
        public void Play() { m_startedAt = Time.unscaledTime; Record(clip, volume); }
        /// <summary>
        /// This only records the call and leaves isPlaying and time unchanged, unlike Unity, where
        /// a one-shot sound makes the source report that it is playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => Record(clip, volume * volumeScale);
        public void Stop() => m_startedAt = -1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
