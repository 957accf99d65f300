using UnityEngine;

namespace Belvavio.Gameplay.Audio
{
    /// <summary>
    /// The game's audio switchboard: one looping music track crossfaded between two
    /// AudioSources, plus fire-and-forget sound effects.
    ///
    /// Lives across scenes (DontDestroyOnLoad). Scenes request music by handing over a
    /// clip - `GameAudio.PlayMusic(clip)` - and the board crossfades to it; requesting
    /// the clip that is already playing is a no-op, so re-entering a zone's scene never
    /// restarts its theme.
    ///
    /// Nothing here assigns audio: clips stay inspector-driven (see MusicLibrary for the
    /// project's music slots).
    /// </summary>
    public sealed class GameAudio : MonoBehaviour
    {
        const string MusicKey = "belvavio_vol_music";
        const string SfxKey = "belvavio_vol_sfx";

        static GameAudio instance;
        public static GameAudio Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("~GameAudio");
                    Object.DontDestroyOnLoad(go);
                    instance = go.AddComponent<GameAudio>();
                }
                return instance;
            }
        }

        float musicVolume = 0.8f;
        float sfxVolume = 1f;
        AudioSource[] musicSources;
        AudioSource sfxSource;
        int active;
        AudioClip current;
        Coroutine fading;

        // Extra music attenuation on top of the music volume.
        float duck = 1f;

        void Awake()
        {
            // A second instance destroys itself. The Instance getter creates one on demand if none
            // exists yet.
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;

            musicVolume = PlayerPrefs.GetFloat(MusicKey, 0.8f);
            sfxVolume = PlayerPrefs.GetFloat(SfxKey, 1f);

            musicSources = new AudioSource[2];
            for (int i = 0; i < 2; i++)
            {
                var s = gameObject.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.loop = true;
                s.spatialBlend = 0f;
                s.volume = 0f;
                musicSources[i] = s;
            }
            sfxSource = gameObject.AddComponent<AudioSource>();
            sfxSource.playOnAwake = false;
            sfxSource.spatialBlend = 0f;
        }

        /// <summary>Crossfade to `clip`. Same clip already playing = no-op; null = ignored.</summary>
        public static void PlayMusic(AudioClip clip, float fade = 1.5f, bool loop = true)
        {
            if (clip == null) return;
            var a = Instance;
            // This is a no-op only while the active source is still playing. A same clip that has
            // stopped is crossfaded in again.
            if (a.current == clip && a.musicSources[a.active].isPlaying) return;
            a.StartFade(clip, fade, loop);
        }

        public static void StopMusic(float fade = 1.5f)
        {
            // StopMusic never creates the board; with no instance there is nothing to stop.
            if (instance == null) return;
            instance.StartFade(null, fade, true);
        }

        public static void SetDuck(float amount)
        {
            Instance.duck = Mathf.Clamp01(amount);
            Instance.Apply();
        }

        public static float MusicVolume
        {
            get => Instance.musicVolume;
            set
            {
                Instance.musicVolume = Mathf.Clamp01(value);
                PlayerPrefs.SetFloat(MusicKey, Instance.musicVolume);
                Instance.Apply();
            }
        }

        public static float SfxVolume
        {
            get => Instance.sfxVolume;
            set
            {
                Instance.sfxVolume = Mathf.Clamp01(value);
                // Effects volume is applied per call in PlaySfx, so no Apply is needed here.
                PlayerPrefs.SetFloat(SfxKey, Instance.sfxVolume);
            }
        }

        public static AudioClip CurrentMusic => instance ? instance.current : null;

        public static void PlaySfx(AudioClip clip, float volume = 1f, float pitch = 1f)
        {
            if (clip == null) return;
            var a = Instance;
            // pitch stays set on the shared effects source until the next PlaySfx call.
            a.sfxSource.pitch = pitch;
            a.sfxSource.PlayOneShot(clip, volume * a.sfxVolume);
        }

        void Apply()
        {
            if (musicSources == null) return;
            var a = musicSources[active];
            // While no fade is running the active source holds the full fade level.
            if (fading == null && a.isPlaying) a.volume = musicVolume * duck;
        }

        void StartFade(AudioClip clip, float fade, bool loop)
        {
            // Cutting a fade short stops the other source at once. The new fade then starts from
            // the active source's current volume, so no more than two sources are ever sounding.
            if (fading != null) { StopCoroutine(fading); musicSources[1 - active].Stop(); }
            fading = StartCoroutine(Fade(clip, fade, loop));
        }

        System.Collections.IEnumerator Fade(AudioClip clip, float fade, bool loop)
        {
            var from = musicSources[active];
            AudioSource to = null;

            if (clip != null)
            {
                active = 1 - active;
                to = musicSources[active];
                to.clip = clip;
                to.loop = loop;
                to.volume = 0f;
                to.Play();
            }
            current = clip;

            float fromStart = from.volume;
            float t = 0f;
            // The floor of 0.01 s keeps t / fade finite when a fade of 0 is requested.
            fade = Mathf.Max(0.01f, fade);
            while (t < fade)
            {
                // Unscaled time keeps fades moving while timeScale is 0 or slowed.
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / fade);
                from.volume = Mathf.Lerp(fromStart, 0f, k);
                if (to != null) to.volume = Mathf.Lerp(0f, musicVolume * duck, k);
                yield return null;
            }
            from.volume = 0f;
            if (from != to) from.Stop();
            if (to != null) to.volume = musicVolume * duck;
            fading = null;
        }
    }
}
