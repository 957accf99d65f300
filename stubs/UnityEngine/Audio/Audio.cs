// Stand-in for UnityEngine's AudioSource and AudioClip (Unity is not available here): plain state, no sound; play time follows the clock.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        internal AudioClip() { name = ""; }

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            int start = offsetSamples * channels;
            if (start < 0 || start >= data.Length) return false;
            Array.Copy(values, 0, data, start, Math.Min(values.Length, data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        [NonSerialized] bool playing;
        [NonSerialized] float position;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool isPlaying => playing && isActiveAndEnabled;

        void OnEnable() { if (playOnAwake && clip != null && !playing) Play(); }
        void OnDisable() { playing = false; }

        public void Play()
        {
            if (clip == null) return;
            position = 0f;
            playing = true;
        }
        public void Stop() { playing = false; position = 0f; }
        /// <summary>
        /// Only the null warning is kept here, so no sound plays and isPlaying does not change.
        /// Unity plays the clip on top of the source's own clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
        }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        void Update()
        {
            if (!playing || clip == null) return;
            position += Time.unscaledDeltaTime * Mathf.Abs(pitch);
            float len = clip.length;
            if (position < len) return;
            if (loop) position = len > 0f ? position % len : 0f;
            else { playing = false; position = 0f; }
        }
    }
}
