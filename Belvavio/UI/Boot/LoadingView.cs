/*
 * Shows a full-screen loading overlay while a scene loads in the background, then lets that scene
 * activate. Load is a coroutine: it picks music and a starting tip, fades the overlay in, and
 * checks that the scene name is known. It then starts the async load with activation held back
 * and, each frame, advances a progress bar, percentage, spinner and rotating tip. A failed load is
 * retried after a short wait. Activation is released only once the load has reached its hold point
 * and the bar has visibly filled.
 */
using System.Collections;
using Belvavio.Gameplay.Audio;
using Belvavio.Gameplay.World;
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.UI.Boot
{
    /// <summary>
    /// Full-screen loading view with real progress from async scene loading, a spinner and
    /// rotating tips.
    /// </summary>
    public class LoadingView : MonoBehaviour
    {
        [SerializeField] private CanvasGroup group;
        [SerializeField] private Image bar;
        [SerializeField] private Text percent;
        [SerializeField] private Text status;
        [SerializeField] private Text tip;
        [SerializeField] private RectTransform spinner;
        [SerializeField] private AudioClip loadingMusic;
        /// <summary>
        /// Lower bound on how long the bar takes to fill, in real seconds; it caps shown progress
        /// even when the load finishes sooner.
        /// </summary>
        [SerializeField] private float minSeconds = 2.2f;
        [SerializeField] private float tipSeconds = 3.5f;
        [SerializeField] [TextArea] private string[] tips =
        {
            "แตะปุ่ม \"คุมคู่หู\" เพื่อสลับไปบังคับคู่หูโดยตรง แตะอีกครั้งเพื่อกลับมาคุมเทมเมอร์",
            "เทมเมอร์ไม่โจมตีเอง แต่ช่วยคู่หูด้วยสกิล เชียร์ ปราการ และสาปอ่อน",
            "ทำให้มอนสเตอร์อ่อนแรงก่อน แล้วค่อยใช้สกิล \"จับ\" โอกาสสำเร็จจะสูงขึ้นมาก",
            "ร้านคู่หูในย่านตลาดมีคู่หูใหม่ขาย ใช้เหรียญที่ได้จากการต่อสู้",
            "แตะมินิแมพมุมขวาบนเพื่อเปิดแผนที่ใหญ่ แตะบนแผนที่เพื่อเดินไปยังจุดนั้น",
            "กลางคืน น้ำพุกลางเมืองหลวงจะเรืองแสงด้วยพลังมานา",
            "เทมเมอร์วิ่งตลอดเวลา คู่หูที่มีปีกจะบินตามไปด้วย",
            "ทุ่งหญ้านอกประตูตะวันออกมีมอนสเตอร์ป่าให้จับเป็นคู่หู",
        };

        // English companions for the tips above (by index).
        private static readonly string[] EnglishTips =
        {
            "Tap \"Control partner\" to steer your partner directly. Tap again to control the Tamer.",
            "The Tamer doesn't attack, but helps partners with the Cheer, Guard and Hex skills.",
            "Weaken a monster first, then use \"Capture\" for a much better chance of success.",
            "The partner shop in the market sells new partners for coins earned in battle.",
            "Tap the minimap (top right) to open the big map. Tap the map to walk there.",
            "At night, the fountain in the Capital glows with mana.",
            "The Tamer always runs. Winged partners fly along.",
            "The meadow outside the east gate has wild monsters to capture as partners.",
        };

        /// <summary>Tip text in the current language; tips without an English version stay in Thai.</summary>
        private string Tip(int i) => i < EnglishTips.Length ? Loc.T(tips[i], EnglishTips[i]) : tips[i];

        public IEnumerator Load(string scene)
        {
            gameObject.SetActive(true);
            // Uses the clip set on this component first, then the library's loading track, and
            // otherwise plays no music.
            var track = loadingMusic != null ? loadingMusic
                : Gameplay.Audio.MusicLibrary.Get() != null ? Gameplay.Audio.MusicLibrary.Get().loading : null;
            if (track != null) GameAudio.PlayMusic(track, 1.5f, true);
            if (group != null) group.alpha = 0f;
            int tipIndex = Random.Range(0, tips.Length);
            if (tip != null && tips.Length > 0) tip.text = Tip(tipIndex);
            if (status != null) status.text = Loc.T("กำลังโหลดโลกแห่งเวลดารา...", "Loading the world of Belvavio...");
            if (bar != null) bar.fillAmount = 0f;

            // Fade in.
            for (var t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.3f)
            {
                if (group != null) group.alpha = t;
                yield return null;
            }
            if (group != null) group.alpha = 1f;

            if (!SceneLoader.Known(scene))
            {
                if (status != null) status.text = Loc.T("ไม่พบฉาก ", "Scene not found: ") + scene;
                // Leaves the overlay up with the error text and starts no load.
                yield break;
            }

            // Start loading and hold at 90% until scene activation.
            var op = SceneLoader.LoadAsync(scene);
            op.allowSceneActivation = false;

            var shown = 0f;
            float time = 0f, tipTimer = 0f;
            while (true)
            {
                float dt = Time.unscaledDeltaTime;
                time += dt;
                tipTimer += dt;
                // Shown progress is capped by both the real load and the minimum display time.
                var loaded = Mathf.Clamp01(op.progress / 0.9f);
                var timed = Mathf.Clamp01(time / minSeconds);
                var target = Mathf.Min(loaded, timed);
                // Example: with op.progress at 0.45 and time 1.1 of minSeconds 2.2, both caps are
                // 0.5, so target is 0.5. The bar then moves toward it at no more than 0.9 per
                // second, which is about 0.0144 in a 0.016 s frame.
                shown = Mathf.MoveTowards(shown, target, dt * 0.9f);
                if (bar != null) bar.fillAmount = shown;
                if (percent != null) percent.text = Mathf.RoundToInt(shown * 100f) + "%";
                // Half a turn per second, scaled by frame time.
                if (spinner != null) spinner.Rotate(0f, 0f, -180f * dt);
                if (tip != null && tips.Length > 1 && tipTimer > tipSeconds)
                {
                    tipTimer = 0f;
                    // The modulo wraps back to the first tip after the last one.
                    tipIndex = (tipIndex + 1) % tips.Length;
                    tip.text = Tip(tipIndex);
                }
                if (op.Failed)
                {
                    if (status != null) status.text = Loc.T("โหลดโลกไม่สำเร็จ ตรวจสอบอินเทอร์เน็ต กำลังลองใหม่...", "Couldn't load the world. Check your internet. Retrying...");
                    yield return new WaitForSecondsRealtime(2f);
                    op = SceneLoader.LoadAsync(scene);
                    op.allowSceneActivation = false;
                    // The bar restarts from empty for the new attempt. time is not reset, so the
                    // minimum-duration cap may already be satisfied.
                    shown = 0f;
                    continue;
                }
                // shown never exceeds the time cap, so this exit needs both a finished load and at
                // least minSeconds of display.
                if (op.progress >= 0.9f && shown >= 0.999f) break;
                yield return null;
            }

            if (status != null) status.text = Loc.T("กำลังเข้าสู่โลก...", "Entering the world...");
            // Waits one frame so the "entering" text is drawn before the scene is allowed to
            // activate.
            yield return null;
            op.allowSceneActivation = true;
        }
    }
}
