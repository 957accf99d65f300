// Stand-in for UnityEngine.Video's VideoPlayer and VideoClip (Unity is not available here): plain state, nothing decodes.
using System;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoSource { VideoClip = 0, Url = 1 }

    public sealed class VideoClip : Object
    {
        internal VideoClip() { name = ""; }
        public string originalPath { get; internal set; } = "";
        public double length { get; internal set; }
        public uint width { get; internal set; }
        public uint height { get; internal set; }
        public double frameRate { get; internal set; } = 30.0;
        public ulong frameCount => (ulong)(length * frameRate);
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void TimeEventHandler(VideoPlayer source, double seconds);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        [NonSerialized] bool prepared, playing, paused;
        [NonSerialized] double position;
        [NonSerialized] float directVolume = 1f;

        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public VideoClip clip { get => clipValue; set { clipValue = value; source = VideoSource.VideoClip; prepared = false; } }
        VideoClip clipValue;
        public string url { get => urlValue; set { urlValue = value; source = VideoSource.Url; prepared = false; } }
        string urlValue = "";
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public float playbackSpeed { get; set; } = 1f;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public RenderTexture targetTexture { get; set; }
        public Camera targetCamera { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort audioTrackCount => 0;

        public bool isPrepared => prepared;
        public bool isPlaying => playing && !paused;
        public bool isPaused => paused;
        public double time { get => position; set => position = Math.Max(0.0, value); }
        public double length => source == VideoSource.VideoClip && clipValue != null ? clipValue.length : 0.0;
        public uint width => source == VideoSource.VideoClip && clipValue != null ? clipValue.width : 0u;
        public uint height => source == VideoSource.VideoClip && clipValue != null ? clipValue.height : 0u;
        public ulong frameCount => source == VideoSource.VideoClip && clipValue != null ? clipValue.frameCount : 0ul;
        public double frameRate => source == VideoSource.VideoClip && clipValue != null ? clipValue.frameRate : 0.0;
        public long frame => (long)(position * frameRate);

        bool HasSource => source == VideoSource.VideoClip ? clipValue != null : !string.IsNullOrEmpty(urlValue);

        // With a clip or URL the player is ready at once; without one it reports an error, as Unity does.
        public void Prepare()
        {
            if (prepared) return;
            if (!HasSource)
            {
                errorReceived?.Invoke(this, source == VideoSource.Url ? "No URL specified." : "No video clip specified.");
                return;
            }
            prepared = true;
            prepareCompleted?.Invoke(this);
        }

        public void Play()
        {
            if (!prepared) Prepare();
            if (!prepared) return;
            if (paused) { paused = false; return; }
            if (playing) return;
            playing = true;
        }
        public void Pause() { if (playing) paused = true; }
        public void Stop()
        {
            playing = false;
            paused = false;
            prepared = false;
            position = 0.0;
        }

        public void SetDirectAudioVolume(ushort trackIndex, float volume) => directVolume = Mathf.Clamp01(volume);
        public float GetDirectAudioVolume(ushort trackIndex) => directVolume;
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }

        void Start() { if (playOnAwake && HasSource) Play(); }
        void OnDisable() { playing = false; paused = false; }

        // Nothing decodes: the playback position never moves, so a video never reaches its loop point by itself.
    }
}
