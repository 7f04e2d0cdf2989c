// Stand-in for the Unity engine: AudioClip, AudioSource and AudioListener keep what is set; no sound is played.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        private float[] m_Data = Array.Empty<float>();
        private AudioClip() { }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        /// <summary>
        /// loadState is always Loaded, and LoadAudioData and UnloadAudioData only return true;
        /// Unity tracks the real loading state of the clip data.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
        public bool SetData(float[] data, int offsetSamples) { if (data != null) Array.Copy(data, 0, m_Data, offsetSamples, Math.Min(data.Length, m_Data.Length - offsetSamples)); return true; }
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(m_Data, offsetSamples, data, 0, Math.Min(data.Length, m_Data.Length - offsetSamples)); return true; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { m_Name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
    }

    public sealed class AudioSource : Behaviour
    {
        [NonSerialized] private float m_StartedAt = -1f;
        [NonSerialized] private bool m_Paused;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool bypassEffects { get; set; }
        /// <summary>True from Play until Stop, or until a non-looping clip's length has passed.</summary>
        public bool isPlaying => m_StartedAt >= 0f && !m_Paused && clip != null && Time.time >= m_StartedAt && (loop || Time.time - m_StartedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        public float time { get => m_StartedAt >= 0f ? Time.time - m_StartedAt : 0f; set => m_StartedAt = Time.time - value; }
        public void Play() { m_StartedAt = Time.time; m_Paused = false; }
        /// <summary>
        /// The sample delay here, and the DSP time given to PlayScheduled, are ignored, so playback
        /// starts at once; Unity waits before starting.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { m_StartedAt = Time.time + delay; m_Paused = false; }
        public void PlayScheduled(double time) => Play();
        /// <summary>
        /// PlayOneShot and PlayClipAtPoint do nothing in this stub, while Unity plays the clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { m_StartedAt = -1f; m_Paused = false; }
        public void Pause() { m_Paused = true; }
        public void UnPause() { m_Paused = false; }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
