/*
 * Shows a full-screen travel veil while another scene loads. Create builds it from a Resources
 * prefab, keeps it alive across the scene change and calls Prepare. Prepare picks the map's
 * background art and tip list, resets the bar, and leaves the screen invisible but already
 * blocking input. The caller then drives the FadeIn, Load and FadeOut coroutines, all timed in
 * unscaled time. FadeOut destroys the object, so it has to come last. Load keeps the bar at or
 * below both the real load progress and a time floor, and only lets the scene activate once the
 * bar is full.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// The travel screen shown while a map streams in: the map's background art,
    /// a rotating hint for that map, a progress bar with percentage and a loading
    /// ring. Built from Resources at runtime so the whole scene→scene loading
    /// stays inside Gameplay.
    /// </summary>
    public sealed class TravelLoadingScreen : MonoBehaviour
    {
        /// <summary>
        /// Resources path that Create loads the prefab from.
        /// </summary>
        public const string PrefabName = "TravelLoading";

        /// <summary>
        /// Prepare and both fades use group without a null check, so it must be assigned in the
        /// prefab; every other reference below is checked before each use and may be left empty.
        /// </summary>
        [SerializeField] private CanvasGroup group;
        [SerializeField] private Image background, bar;
        [SerializeField] private Text percent, status, tip;
        [SerializeField] private RectTransform spinner;

        /// <summary>
        /// Lower bound on how long the bar takes to fill: the time floor in Load reaches 1 only
        /// after this many unscaled seconds, even when loading is already done.
        /// </summary>
        [SerializeField] private float minSeconds = 2.4f;
        [SerializeField] private float tipSeconds = 3.2f;

        /// <summary>
        /// Starts empty so Tips does nothing until Prepare has filled it.
        /// </summary>
        private string[] tips = new string[0];
        private int tipIndex;
        private float tipTimer;
        private float spinAngle;

        /// <summary>
        /// A getter rather than a field: each access builds a fresh array and calls Loc.T again, so
        /// the tips follow the language in effect when Prepare runs.
        /// </summary>
        private static string[] ForestTips => new[]
        {
            Loc.T("ป่าแห่งความลับมีมอนสเตอร์ธาตุพืช ดิน และแสง ลองพาคู่หูธาตุไฟหรือธาตุลมไปสู้กับ Mossling และ Sporecap",
                  "The Forest of Secrets is home to plant, earth and light monsters. Try fire or wind partners against Mossling and Sporecap"),
            Loc.T("Wisp ตัวเล็กและเลือดน้อย แต่โจมตีแรงมาก รีบล้มมันก่อนที่จะโดนรุมจากหลายตัว",
                  "Wisps are small and frail but hit very hard. Take them down fast before several gang up on you"),
            Loc.T("Thornback วิ่งไล่เร็วและทนมาก อย่าเข้าใกล้ถ้าคู่หูยังเหนื่อยอยู่",
                  "Thornbacks are fast chasers and very tough. Keep away while your partner is still worn out"),
            Loc.T("เห็ดยักษ์และเส้นพลังของต้นไม้โลกจะเรืองแสงสว่างขึ้นตอนกลางคืน",
                  "The giant mushrooms and the World Tree's ley lines glow brighter at night"),
            Loc.T("ที่ค่ายพักข้างทางเข้ามีที่ฟักไข่ ใช้พักและฟื้นฟูคู่หูได้เหมือนในเมือง",
                  "The camp by the entrance has an incubator. Rest and heal your partners there, just like in town"),
            Loc.T("ประตูวาปที่ปากทางป่าพากลับเมืองหลวงได้ทุกเมื่อ",
                  "The warp gate at the forest entrance takes you back to the Capital anytime"),
            Loc.T("ในป่ามีคู่หูที่จับได้: Ripplet, Zephyl, Pebbur และ Floret ธาตุพืชที่เติบโตเป็นนางฟ้าบินได้",
                  "Partners you can capture in the forest: Ripplet, Zephyl, Pebbur, and Floret, a plant type that grows into a flying fairy"),
        };

        private static string[] VolcanoTips => new[]
        {
            Loc.T("ภูเขาไฟอันตรายกว่าป่ามาก มอนสเตอร์เลเวล 40–60 เหมาะกับ Tamer เลเวล 30 ขึ้นไป",
                  "The Volcano is far more dangerous than the forest. Monsters are level 40–60, best for Tamers level 30+"),
            Loc.T("ลาวาเดินข้ามไม่ได้ ใช้ทางเดินเถ้าเสมอ",
                  "You can't walk across lava. Always stick to the ash paths"),
            Loc.T("มอนสเตอร์ภูเขาไฟจับเป็นคู่หูได้ทุกตัว ทำให้เลือดเหลือน้อยก่อนแล้วค่อยจับ Ruby Beetle เปลือกแข็งมาก ใช้ธาตุน้ำช่วยได้",
                  "Every volcano monster can be captured: wear its HP down first. Ruby Beetles have very hard shells, so Water partners help"),
            Loc.T("ปากปล่องทางเหนือมีมินิบอส Pyroclast เลเวล 99 มีท่าวงดำฆ่าทันที และลาวาปะทุ ต้องกลิ้งหลบให้ทัน",
                  "The northern crater holds the level 99 mini-boss Pyroclast, with an instant-kill dark ring and lava eruptions. Dodge roll in time"),
            Loc.T("ค่ายพักข้างประตูวาปมีที่ฟักไข่ ใช้พักและฟื้นฟูคู่หูได้",
                  "The camp by the warp gate has an incubator. Rest and heal your partners there"),
        };

        private static string[] CapitalTips => new[]
        {
            Loc.T("เมืองหลวงเป็นเขตปลอดภัย ไม่มีมอนสเตอร์ป่าเข้ามา",
                  "The Capital is a safe zone. No wild monsters get in"),
            Loc.T("ร้านคู่หูในย่านตลาดมีคู่หูใหม่ขาย ใช้เหรียญที่ได้จากการต่อสู้",
                  "The Partner Shop in the market sells new partners for coins earned in battle"),
            Loc.T("ประตูวาปทางตะวันออกพาไปป่าแห่งความลับ มีมอนสเตอร์ให้จับเป็นคู่หู",
                  "The east warp gate leads to the Forest of Secrets, where you can capture monsters as partners"),
            Loc.T("แตะมินิแมพมุมขวาบนเพื่อเปิดแผนที่ใหญ่ แตะบนแผนที่เพื่อเดินไปยังจุดนั้น",
                  "Tap the minimap at the top right to open the full map. Tap the map to walk to that spot"),
            Loc.T("กลางคืน น้ำพุกลางเมืองหลวงจะเรืองแสงด้วยพลังมานา",
                  "At night, the fountain in the heart of the Capital glows with mana"),
        };

        /// <summary>
        /// Returns null when the prefab is missing or lacks this component. In the second case the
        /// instance is destroyed first, so nothing is left behind.
        /// </summary>
        public static TravelLoadingScreen Create(string scene)
        {
            var prefab = Resources.Load<GameObject>(PrefabName);
            if (prefab == null) return null;

            var go = Instantiate(prefab);
            go.name = "~TravelLoading";
            // Without this the screen would be unloaded along with the scene it is covering.
            DontDestroyOnLoad(go);

            var screen = go.GetComponent<TravelLoadingScreen>();
            if (screen == null) { Destroy(go); return null; }
            screen.Prepare(scene);
            return screen;
        }

        private void Prepare(string scene)
        {
            // Art is looked up by scene name under TravelBg; if none exists, the prefab's own
            // background stays as it is.
            var art = Resources.Load<Sprite>("TravelBg/" + scene);
            if (art != null && background != null)
            {
                background.sprite = art;
                background.color = Color.white;

                // The sprite isn't square, so hand its aspect to the background's
                // AspectRatioFitter to keep the picture undistorted.
                var fitter = background.GetComponent<AspectRatioFitter>();
                // For example, a 1920×1080 sprite gives an aspect of about 1.78.
                if (fitter != null) fitter.aspectRatio = art.rect.width / art.rect.height;
            }

            // Any scene name not listed falls back to the forest tips.
            tips = scene == "Belvavio_SecretForest" ? ForestTips
                 : scene == "Belvavio_Capital" ? CapitalTips
                 : scene == "Belvavio_Volcano" ? VolcanoTips
                 : ForestTips;
            // Random.Range with ints excludes the upper bound, so the index is always valid for a
            // non-empty list.
            tipIndex = Random.Range(0, tips.Length);
            if (tip != null) tip.text = tips[tipIndex];

            if (bar != null) bar.fillAmount = 0f;
            if (percent != null) percent.text = "0%";

            // Start invisible and fade in, so entering the map doesn't hard-cut either.
            group.alpha = 0f;
            // Input is blocked from the first frame, even while alpha is still 0.
            group.blocksRaycasts = true;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// A seconds value of 0 or less skips the loop and sets alpha to 1 at once.
        /// </summary>
        public IEnumerator FadeIn(float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                group.alpha = Mathf.SmoothStep(0f, 1f, t / seconds);
                Spin(Time.unscaledDeltaTime);
                yield return null;
            }
            group.alpha = 1f;
        }

        public IEnumerator FadeOut(float seconds)
        {
            // Fading from the current alpha rather than from 1 avoids a jump if the screen was not
            // fully shown.
            float from = group.alpha;
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                float a = Mathf.SmoothStep(0f, 1f, t / seconds);
                group.alpha = Mathf.Lerp(from, 0f, a);
                Spin(Time.unscaledDeltaTime);
                yield return null;
            }
            group.alpha = 0f;
            group.blocksRaycasts = false;
            // The object is gone after this, so no call may follow FadeOut.
            Destroy(gameObject);
        }

        public System.Collections.IEnumerator Load(string scene, string title)
        {
            if (status != null) status.text = string.IsNullOrEmpty(title)
                ? Loc.T("กำลังเดินทาง...", "Traveling...")
                : Loc.T("กำลังเดินทางสู่ " + title + "...", "Traveling to " + title + "...");

            var op = SceneLoader.LoadAsync(scene);
            // Activation is held back so the new scene cannot appear before the bar completes.
            op.allowSceneActivation = false;

            float shown = 0f, time = 0f;
            while (true)
            {
                float dt = Time.unscaledDeltaTime;
                time += dt;

                // Unity reports 0.9 the moment the data is in; ease toward that and hold
                // there until the minimum time is up, so the bar reads as real loading.
                float real = Mathf.Clamp01(op.progress / 0.9f);
                // Worked case with minSeconds 2.4: at 1.2 s the floor is 0.5. Even if real is
                // already 1, target is 0.5, and shown moves toward it by at most 0.9 per second.
                // The floor rises only about 0.42 per second, so a fast load fills the bar in
                // about 2.4 s.
                float floor = Mathf.Clamp01(time / minSeconds);
                float target = Mathf.Min(real, floor);
                shown = Mathf.MoveTowards(shown, target, dt * 0.9f);

                if (bar != null) bar.fillAmount = shown;
                // Example: shown 0.637 prints "64%".
                if (percent != null) percent.text = Mathf.RoundToInt(shown * 100f) + "%";
                Spin(dt);
                Tips(dt);

                // A failed activation at 90% would otherwise spin forever.
                if (op.Failed)
                {
                    if (status != null) status.text = Loc.T("โหลดแผนที่ไม่สำเร็จ ตรวจสอบอินเทอร์เน็ตแล้วลองใหม่",
                                                             "Couldn't load the map. Check your internet connection and try again");
                    // On failure it waits 2.5 real seconds so the message can be read, then ends
                    // without activating the scene.
                    yield return new WaitForSecondsRealtime(2.5f);
                    yield break;
                }

                // The map is in; let Unity drop the last fraction itself, never early.
                if (op.progress >= 0.9f && shown >= 0.999f) break;
                yield return null;
            }

            // Activation: the scene is complete but not yet shown — hold one frame
            // on a "ready" status behind the veil, with the bar at 100%, before we
            // let the world in.
            if (status != null) status.text = Loc.T("กำลังเข้าสู่โลก...", "Entering the world...");
            yield return null;

            op.allowSceneActivation = true;
            // Keeps the ring turning while activation finishes.
            while (!op.isDone)
            {
                Spin(Time.unscaledDeltaTime);
                yield return null;
            }
        }

        // Unscaled time on purpose — the ring keeps turning even when time scale is paused.
        public void Spin(float dt)
        {
            if (spinner != null)
            {
                spinAngle -= 180f * dt;                 // one turn every 2 seconds
                spinner.localRotation = Quaternion.Euler(0f, 0f, spinAngle);
            }
        }

        /// <summary>
        /// The timer keeps counting even with no tip text or only one tip, and resets only when it
        /// moves to the next tip.
        /// </summary>
        private void Tips(float dt)
        {
            tipTimer += dt;
            if (tip == null || tips.Length < 2 || tipTimer < tipSeconds) return;

            tipTimer = 0f;
            // Wraps to the start, so with 5 tips index 4 goes to 0.
            tipIndex = (tipIndex + 1) % tips.Length;
            tip.text = tips[tipIndex];
        }
    }
}
