// Stand-in for UnityEngine.Video's VideoPlayer and VideoClip (Unity is not available here): plain state, nothing decodes.
using System;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane = 0, RenderTexture = 2 }
    public enum VideoAudioOutputMode { Direct = 2 }
    public enum VideoSource { VideoClip = 0, Url = 1 }

    public sealed class VideoClip : Object
    {
        internal VideoClip() { name = ""; }
        public uint width { get; internal set; }
        public uint height { get; internal set; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        [NonSerialized] bool prepared;
        [NonSerialized] double position;

        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public VideoClip clip { get => clipValue; set { clipValue = value; source = VideoSource.VideoClip; prepared = false; } }
        VideoClip clipValue;
        public string url { get => urlValue; set { urlValue = value; source = VideoSource.Url; prepared = false; } }
        string urlValue = "";
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;

        public bool isPrepared => prepared;
        public double time { get => position; set => position = Math.Max(0.0, value); }
        public uint width => source == VideoSource.VideoClip && clipValue != null ? clipValue.width : 0u;
        public uint height => source == VideoSource.VideoClip && clipValue != null ? clipValue.height : 0u;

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
        }
        public void Stop()
        {
            prepared = false;
            position = 0.0;
        }

        /// <summary>
        /// The track index and volume are ignored here, unlike Unity, which sets that audio track's
        /// volume when the output mode is Direct.
        /// </summary>
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }

        void Start() { if (playOnAwake && HasSource) Play(); }

        // Nothing decodes: the playback position never moves, so a video never reaches its loop point by itself.
    }
}
