/*
 * Play is a coroutine that shows the intro movie and returns once it is over. It leaves at once
 * without a source, prepares the player with a timeout, and renders into a RenderTexture sized to
 * the video. It then plays until the end, an error, a stall or a skip press, fades the view and
 * the direct audio out, and calls Cleanup. Cleanup unhooks the player events, stops the player and
 * frees the texture. The finished flag is shared with the OnEnd and OnError handlers.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Belvavio.UI.Boot
{
    /// <summary>
    /// Intro movie before the title menu: the VideoPlayer (clip or URL set in the
    /// inspector) renders into a RawImage whose aspect follows the movie.
    /// A touch, click or key press skips it after a short delay. Without a clip or URL,
    /// or when the video cannot be prepared, it is skipped automatically.
    /// The screen stays black while the video is loading.
    /// </summary>
    public class IntroVideoView : MonoBehaviour
    {
        [SerializeField] private VideoPlayer player;
        [SerializeField] private RawImage screen;
        [SerializeField] private AspectRatioFitter fitter;
        [SerializeField] private CanvasGroup group;
        [SerializeField] private CanvasGroup skipHint;
        [SerializeField] private float skipDelay = 1f;
        [SerializeField] private float prepareTimeout = 6f;
        [Tooltip("Skip automatically if the video stops advancing this long (decoder stall)")]
        [SerializeField] private float stallTimeout = 2.5f;
        private bool finished;
        private RenderTexture target;

        /// <summary>Whether a touch, left click or key was pressed this frame.</summary>
        public static bool AnyPress()
        {
            // Each device is checked for null because a device that is not present has no current
            // instance.
            if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame) return true;
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) return true;
            return Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame;
        }

        public IEnumerator Play()
        {
            if (player == null || (player.clip == null && string.IsNullOrEmpty(player.url)))
            {
                gameObject.SetActive(false);
                yield break;
            }
            gameObject.SetActive(true);
            if (group != null) group.alpha = 1;
            if (skipHint != null) skipHint.alpha = 0;
            if (screen != null) screen.color = Color.black;

            player.playOnAwake = false;
            player.isLooping = false;
            player.loopPointReached += OnEnd;
            player.errorReceived += OnError;
            player.Prepare();
            var waited = 0f;
            // Waits until the player is prepared, an error sets finished, or prepareTimeout
            // seconds pass; waited grows after each yield.
            while (!player.isPrepared && !finished && waited < prepareTimeout)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            // Covers both the timeout and an error before preparation.
            if (!player.isPrepared)
            {
                Cleanup();
                gameObject.SetActive(false);
                yield break;
            }

            // Render into a texture sized to the video.
            var w = (int)Mathf.Max(16, player.width);
            var h = (int)Mathf.Max(16, player.height);
            target = new RenderTexture(w, h, 0) { name = "IntroVideo" };
            player.renderMode = VideoRenderMode.RenderTexture;
            player.targetTexture = target;
            if (screen != null)
            {
                screen.texture = target;
                screen.color = Color.white;
            }
            // For example, a 1920×1080 video gives an aspect of about 1.78.
            if (fitter != null) fitter.aspectRatio = (float)w / h;

            player.Play();
            var time = 0f;
            // Watchdog: skip if the video time stops advancing
            var stalled = 0f;
            // Starting at -1 makes the first reading of player.time count as progress. The time
            // must rise by more than 0.0001 s to reset stalled; otherwise stalled grows until it
            // passes stallTimeout, and playback is abandoned.
            var lastVideoTime = -1d;
            while (!finished)
            {
                time += Time.unscaledDeltaTime;
                if (player.time > lastVideoTime + 0.0001)
                {
                    lastVideoTime = player.time;
                    stalled = 0f;
                }
                else if ((stalled += Time.unscaledDeltaTime) > stallTimeout)
                {
                    Debug.LogWarning("Intro video did not advance; skipped.");
                    break;
                }
                if (time > skipDelay)
                {
                    // The hint alpha chases a target that swings between 0.2 and 0.9, moving at
                    // most 2 per second.
                    if (skipHint != null) skipHint.alpha = Mathf.MoveTowards(skipHint.alpha, 0.55f + 0.35f * Mathf.Sin(time * 3), Time.unscaledDeltaTime * 2);
                    if (AnyPress()) break;
                }
                yield return null;
            }

            // Fades out over 0.4 s: t gains deltaTime / 0.4 each frame, and the group alpha and
            // the volume of direct audio track 0 follow 1 − t.
            var t = 0f;
            while (t < 1f)
            {
                if (group != null) group.alpha = 1f - t;
                if (player.audioOutputMode == VideoAudioOutputMode.Direct)
                    player.SetDirectAudioVolume(0, 1f - t);
                yield return null;
                t += Time.unscaledDeltaTime / 0.4f;
            }

            Cleanup();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// With isLooping false, loopPointReached marks the end of the clip.
        /// </summary>
        private void OnEnd(VideoPlayer source) => finished = true;

        private void OnError(VideoPlayer source, string message)
        {
            Debug.LogWarning("Intro video: " + message);
            finished = true;
        }

        /// <summary>
        /// Sets target to null after destroying it, so a later call leaves the texture alone.
        /// </summary>
        private void Cleanup()
        {
            if (player != null)
            {
                player.loopPointReached -= OnEnd;
                player.errorReceived -= OnError;
                player.Stop();
                player.targetTexture = null;
            }
            if (target != null)
            {
                target.Release();
                Destroy(target);
                target = null;
            }
        }
    }
}
