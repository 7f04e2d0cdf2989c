// Stand-in for the Unity engine: UnityEngine.Video (VideoPlayer keeps its state and raises its events; a placeholder clip prepares at once).
using System;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }

    public sealed class VideoClip : Object
    {
        public uint width { get; internal set; } = 1920;
        public uint height { get; internal set; } = 1080;
        public double length => frameRate > 0 ? frameCount / frameRate : 0;
        public ulong frameCount { get; internal set; }
        public double frameRate { get; internal set; } = 30;
        public string originalPath => name;
    }

    public sealed class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void TimeEventHandler(VideoPlayer source, double seconds);

        public event EventHandler prepareCompleted, started, loopPointReached, seekCompleted, frameDropped;
        public event ErrorEventHandler errorReceived;
        /// <summary>
        /// frameReady is never raised in this stub, even with sendFrameReadyEvents set, unlike
        /// Unity, which raises it for each decoded frame.
        /// </summary>
        public event FrameReadyEventHandler frameReady;
        public event TimeEventHandler clockResyncOccurred;

        private VideoClip m_Clip;
        private string m_Url = "";
        [NonSerialized] private bool m_Preparing, m_Prepared, m_Playing, m_Paused, m_PlayWhenPrepared, m_StartedRaised;
        [NonSerialized] private double m_Time;

        public VideoSource source { get; set; }
        public VideoClip clip { get => m_Clip; set { m_Clip = value; Unprepare(); } }
        public string url { get => m_Url; set { m_Url = value ?? ""; Unprepare(); } }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public float playbackSpeed { get; set; } = 1f;
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Camera targetCamera { get; set; }
        public Renderer targetMaterialRenderer { get; set; }
        public string targetMaterialProperty { get; set; } = "_MainTex";
        public bool sendFrameReadyEvents { get; set; }
        public Texture texture => m_Prepared ? targetTexture : null;
        public bool isPrepared => m_Prepared;
        public bool isPlaying => m_Playing && !m_Paused;
        public bool isPaused => m_Paused;
        public bool canSetTime => true;
        public double time { get => m_Time; set => m_Time = value; }
        public long frame { get => (long)(m_Time * frameRate); set => m_Time = value / Math.Max(1.0, frameRate); }
        public ulong frameCount => m_Clip != null ? m_Clip.frameCount : 0;
        public float frameRate => m_Clip != null ? (float)m_Clip.frameRate : 0f;
        public double length => m_Clip != null ? m_Clip.length : 0;
        public uint width => m_Clip != null ? m_Clip.width : 0;
        public uint height => m_Clip != null ? m_Clip.height : 0;
        /// <summary>
        /// Always 0 in this stub, unlike Unity, which reports the audio tracks of the current
        /// source.
        /// </summary>
        public ushort audioTrackCount => 0;

        private void Unprepare() { m_Prepared = false; m_Preparing = false; }

        public void Prepare()
        {
            if (m_Prepared || m_Preparing) return;
            m_Preparing = true;
        }
        public void Play()
        {
            m_Paused = false;
            if (m_Prepared) { m_Playing = true; return; }
            m_PlayWhenPrepared = true;
            Prepare();
        }
        public void Pause() { m_Paused = true; }
        public void Stop() { m_Playing = false; m_Paused = false; m_PlayWhenPrepared = false; m_Time = 0; m_Prepared = false; m_Preparing = false; m_StartedRaised = false; }
        public void StepForward() { m_Time += 1.0 / Math.Max(1.0, frameRate); }

        private void Start() { if (playOnAwake) Play(); }

        private void Update()
        {
            if (m_Preparing)
            {
                m_Preparing = false;
                bool hasSource = source == VideoSource.VideoClip ? m_Clip != null : !string.IsNullOrEmpty(m_Url);
                if (!hasSource) { errorReceived?.Invoke(this, "No video clip or URL to play."); return; }
                m_Prepared = true;
                prepareCompleted?.Invoke(this);
                if (m_PlayWhenPrepared) { m_PlayWhenPrepared = false; m_Playing = true; }
                return;
            }
            if (!m_Playing || m_Paused) return;
            if (!m_StartedRaised) { m_StartedRaised = true; started?.Invoke(this); }
            m_Time += Time.deltaTime * playbackSpeed;
            if (length > 0 && m_Time >= length)
            {
                loopPointReached?.Invoke(this);
                if (isLooping) m_Time = 0; else { m_Playing = false; m_Time = length; }
            }
        }
    }
}
