/*
 * Runs a one-time, step-by-step tutorial overlay on top of the game's HUD. A static hook fires
 * after every scene load and keeps a single guide object alive. Its Run coroutine waits for a save
 * session, a finished prologue and an active HUD canvas, then builds the step list and its own
 * overlay canvas and plays each step in turn through ShowStep. Each step can point a pulsing gold
 * frame at a HUD element found by name, which LateUpdate repositions every frame. A step advances
 * on Next, on Skip or on its own completion check. Finishing or skipping records tutorialDone in
 * the save and destroys the guide, and Restart clears that flag and runs the tour again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.UI.Guide
{
    /// <summary>
    /// Interactive first-time tutorial: spotlight cards walk the player over the REAL in-game
    /// controls (joystick, camera, team, skill, capture, menu...) and advance when they do each thing.
    /// Auto-starts for new players; Settings -> User Manual can replay it any time.
    /// Everything is built at runtime so no scene wiring is needed.
    /// </summary>
    public class TutorialGuide : MonoBehaviour
    {
        /// <summary>
        /// One tutorial card. title, body and next are plain strings set when BuildSteps runs, and
        /// target is the exact GameObject name looked up under the HUD canvas. onEnter runs once
        /// when the step is shown, and autoDone is polled every frame to end the step without Next.
        /// </summary>
        private class Step
        {
            public string title;
            public string body;
            /// <summary>
            /// Initialized per Step instance, so each step gets this default label unless its
            /// initializer sets next.
            /// </summary>
            public string next = Loc.T("ถัดไป", "Next");
            public string target;                         // HUD element to spotlight (null -> wait for Next)
            public System.Func<TutorialGuide, bool> autoDone; // step completes at the player's action
            public System.Action<TutorialGuide> onEnter;
        }

        /// <summary>
        /// Rebuilt wholesale by BuildSteps; ShowStep indexes into it, so list order is display
        /// order.
        /// </summary>
        private readonly List<Step> steps = new List<Step>();
        /// <summary>
        /// Stays -1 until the first step is shown; OnLanguageChanged uses it to tell whether a card
        /// is on screen.
        /// </summary>
        private int index = -1;

        // ----- UI -----
        private Canvas canvas;
        private RectTransform canvasRect;
        private RectTransform panel;
        private RectTransform frame;
        /// <summary>
        /// Slots 0 to 3 are the top, bottom, left and right bars, in the order LateUpdate passes
        /// them to SetEdge.
        /// </summary>
        private Image[] frameEdges = new Image[4];
        private Text titleText, bodyText, counterText, nextLabel, skipLabel;
        private Button nextButton, skipButton;
        private Font font;
        /// <summary>
        /// advance ends the current ShowStep loop and is cleared at the start of each step;
        /// finished also stops the step loop in Run and hides the frame, and it is set by Skip and
        /// by Finish.
        /// </summary>
        private bool advance;
        private bool finished;

        // ----- step state -----
        private Transform tamer;
        /// <summary>
        /// Tamer position captured by the Move step's onEnter and compared against in its autoDone.
        /// </summary>
        private Vector3 tamerStart;
        /// <summary>
        /// Element the frame follows; null hides the frame and makes ShowStep keep searching for
        /// it.
        /// </summary>
        private RectTransform currentTarget;
        /// <summary>
        /// Set by Run's wait loop before BuildUi, because FindFont and FindTarget both read it.
        /// </summary>
        private Canvas hudCanvas;

        /// <summary>
        /// The single live guide; cleared in OnDestroy so a later scene load can create a new one.
        /// </summary>
        private static TutorialGuide instance;

        // ---------------- bootstrap ----------------
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Hook()
        {
            // Removing before adding keeps exactly one subscription even if Hook runs more than
            // once.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoadedEvent;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoadedEvent;
            // AfterSceneLoad runs once the first scene is already loaded, so that scene is handled
            // directly here instead of through the event.
            OnSceneLoaded();
        }

        private static void OnSceneLoadedEvent(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m)
        {
            OnSceneLoaded();
        }

        private static void OnSceneLoaded()
        {
            if (instance != null) return; // already running this play session

            // The new object's Awake registers it as instance, and its Start launches Run without
            // force.
            var go = new GameObject("TutorialGuide");
            instance = go.AddComponent<TutorialGuide>();
        }

        /// <summary>From User Manual: replay the whole tour even if it was completed before.</summary>
        public static void Restart()
        {
            // Clearing the flag first means a freshly created guide, in the branch below, also
            // passes Run's tutorialDone check.
            if (Gameplay.Save.SaveSession.Instance != null) Gameplay.Save.SaveSession.Instance.Data.tutorialDone = false;
            if (instance == null) { OnSceneLoaded(); return; }
            // Stops any running tour or wait loop before the canvas it drives is destroyed.
            instance.StopAllCoroutines();
            if (instance.canvas != null) Destroy(instance.canvas.gameObject);
            // Cleared so the step loop in Run and the frame in LateUpdate work again after a Skip;
            // steps and index are rebuilt and overwritten by the new run.
            instance.finished = false;
            instance.StartCoroutine(instance.Run(force: true));
        }

        private void Awake()
        {
            // A duplicate destroys its own GameObject and leaves the existing guide in place.
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;
            // Paired with the unsubscribe in OnDestroy so a destroyed guide no longer receives
            // Loc.Changed.
            Loc.Changed += OnLanguageChanged;
        }

        private void OnDestroy()
        {
            Loc.Changed -= OnLanguageChanged;
            if (instance == this) instance = null;
        }

        private void OnLanguageChanged()
        {
            // Acts only after BuildUi has created the texts and ShowStep has shown a step.
            if (titleText == null || index < 0) return;
            // Rebuilds every step's strings. The running ShowStep keeps its own Step object, so
            // only the texts set here change on screen. The counter is left alone because the step
            // count does not change.
            BuildSteps();
            if (index >= steps.Count) return;
            var s = steps[index];
            titleText.text = s.title;
            bodyText.text = s.body;
            nextLabel.text = s.next;
            if (skipLabel != null) skipLabel.text = Loc.T("ข้าม", "Skip");
        }

        private void Start()
        {
            StartCoroutine(Run(force: false));
        }

        /// <summary>
        /// Drives the whole tour. Without force it stops quietly when the save says the tutorial is
        /// done; with force, from Restart, it runs regardless. Every exit path destroys the guide
        /// object, through either Cleanup or Finish.
        /// </summary>
        private IEnumerator Run(bool force)
        {
            // Wait a frame for the HUD + save to exist.
            yield return null;
            var save = Gameplay.Save.SaveSession.Instance;
            // With no save session the guide removes itself, and OnDestroy clears instance so a
            // later scene load can create it again.
            if (save == null) { Cleanup(); yield break; }
            if (!force && save.Data.tutorialDone) { Cleanup(); yield break; }

            float wait = 0f;
            while (true)
            {
                // Re-read every frame because the save session may disappear while waiting.
                save = Gameplay.Save.SaveSession.Instance;
                if (save == null) { Cleanup(); yield break; }
                hudCanvas = FindHudCanvas();
                // Start once the prologue is over and the HUD is live, after a short settle time.
                if (save.Data.prologueDone && !StoryRunning() && hudCanvas != null)
                {
                    // Unscaled time lets the countdown run even while timeScale is 0. The total is
                    // not reset when a condition drops, so 2.5 s is the sum over frames where all
                    // three conditions held; at 60 fps that is about 150 qualifying frames.
                    wait += Time.unscaledDeltaTime;
                    if (wait > 2.5f) break;
                }
                yield return null;
            }

            // Order matters: BuildUi's FindFont reads hudCanvas, and step targets are resolved
            // against it later in ShowStep.
            BuildSteps();
            BuildUi();
            // Looked up once; if no active object named Tamer exists, the Move step can only be
            // passed with Next.
            tamer = FindTamer();

            // Skip sets finished, which ends this loop once the current step returns.
            for (int i = 0; i < steps.Count && !finished; i++)
            {
                yield return ShowStep(i);
            }

            // Reached both after the last step and after Skip, so skipping also marks the tutorial
            // done.
            Finish();
        }

        // a running prologue blocks the tutorial
        private static bool StoryRunning()
        {
            // Matches by type name, so no compile-time reference to the prologue type is needed;
            // this overload leaves out inactive objects, so a disabled director does not block.
            var mbs = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            for (int i = 0; i < mbs.Length; i++)
            {
                if (mbs[i] == null) continue;
                string n = mbs[i].GetType().Name;
                if (n == "PrologueDirector") return true;
            }
            return false;
        }

        private static Canvas FindHudCanvas()
        {
            // Only active root canvases named exactly HUD_Canvas count, and the first match is
            // returned.
            var all = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude);
            for (int i = 0; i < all.Length; i++)
                if (all[i].isRootCanvas && all[i].name == "HUD_Canvas") return all[i];
            return null;
        }

        private static Transform FindTamer()
        {
            // GameObject.Find only returns active objects, so an inactive Tamer yields null.
            var go = GameObject.Find("Tamer");
            return go != null ? go.transform : null;
        }

        private void Cleanup()
        {
            // The overlay canvas is a child of this object, and destroying the object also fires
            // OnDestroy, which clears instance.
            if (canvas != null) Destroy(canvas.gameObject);
            Destroy(gameObject);
        }

        private void Finish()
        {
            finished = true;
            // Nothing is saved when no save session exists; otherwise the flag is set and written
            // out at once.
            if (Gameplay.Save.SaveSession.Instance != null)
            {
                Gameplay.Save.SaveSession.Instance.Data.tutorialDone = true;
                Gameplay.Save.SaveSession.Instance.Persist();
            }
            Cleanup();
        }

        // ---------------- steps ----------------
        private void BuildSteps()
        {
            // Cleared first so a call on a language change replaces the steps instead of appending
            // to them; the list ends up holding 14 steps.
            steps.Clear();

            steps.Add(new Step
            {
                title = Loc.T("ยินดีต้อนรับสู่ Belvavio!", "Welcome to Belvavio!"),
                body = Loc.T("นี่คือคู่มือสั้นๆ สำหรับการผจญภัยครั้งแรก\nแตะ \"ถัดไป\" เพื่อไปต่อ หรือ \"ข้าม\" ได้ทุกเมื่อ",
                             "Here's a short guide for your first adventure.\nTap \"Next\" to continue, or \"Skip\" at any time."),
                next = Loc.T("เริ่มเลย", "Start"),
            });

            // Move is the only step with autoDone. A sqrMagnitude above 16 means the tamer has
            // moved more than 4 units from where it stood when the step began; for example, a move
            // of (3, 0, 3) gives 18 and completes the step.
            steps.Add(new Step
            {
                title = Loc.T("เดิน", "Move"),
                body = Loc.T("ลากจอยสติ๊กมุมซ้ายล่างเพื่อเดิน หรือแตะพื้นเพื่อเดินไปยังจุดนั้น\nลองเดินดูสักหน่อย (คู่หูจะเดินตามเอง)",
                             "Drag the joystick at the bottom left to move, or tap the ground to walk there.\nTry walking around a bit (your partner follows you)."),
                target = "Joystick",
                onEnter = g => { if (g.tamer != null) g.tamerStart = g.tamer.position; },
                autoDone = g => g.tamer != null && (g.tamer.position - g.tamerStart).sqrMagnitude > 16f,
            });

            // No target, so the frame stays hidden and the step waits for Next.
            steps.Add(new Step
            {
                title = Loc.T("กล้อง", "Camera"),
                body = Loc.T("ลากนิ้วบนพื้นที่ว่างของจอเพื่อหมุนและเอียงกล้อง\nถ่างหรือหุบสองนิ้วเพื่อซูมเข้า-ออก (บนคอม: ลากเมาส์ขวา / ลูกกลิ้ง)",
                             "Drag on an empty part of the screen to rotate and tilt the camera.\nPinch with two fingers to zoom in and out (PC: right-drag / mouse wheel)."),
            });

            steps.Add(new Step
            {
                title = Loc.T("แผนที่เล็ก", "Minimap"),
                body = Loc.T("มุมขวาบนคือแผนที่ ปุ่ม + / − ซูมแผนที่ และแตะที่แผนที่เพื่อเปิดแผนที่ใหญ่",
                             "The map is at the top right. The + / − buttons zoom it, and tapping it opens the big map."),
                target = "Minimap",
            });

            // Target names must match HUD object names exactly; when several share a name,
            // FindTarget picks the largest active one.
            steps.Add(new Step
            {
                title = Loc.T("ทีมของคุณ", "Your team"),
                body = Loc.T("คู่หูของคุณอยู่ที่ช่องทีมมุมซ้ายบน วงกลมแสดง HP และเลเวล แตะช่องเพื่อสลับตัวที่ออกสนาม (บนคอมกด Tab)\nทีมพกได้สูงสุด 4 ตัว ตัวที่เกินจะอยู่ในตู้เก็บมอนสเตอร์",
                             "Your partners are in the team slots at the top left. The rings show HP and level. Tap a slot to swap who's in the field (PC: Tab).\nYour team holds up to 4 partners. Extras go to the Monster Box."),
                target = "PartySlot_1",
            });

            steps.Add(new Step
            {
                title = Loc.T("ต่อสู้", "Battle"),
                body = Loc.T("แตะมอนสเตอร์ในฉากเพื่อล็อกเป้า แล้วกดปุ่มโจมตี คู่หูจะช่วยสู้ให้เอง\nมอนสเตอร์ในป่าสู้กลับ ระวัง HP!",
                             "Tap a monster to lock on, then press Attack. Your partner joins the fight on its own.\nWild monsters fight back, so watch your HP!"),
                target = "Attack",
            });

            steps.Add(new Step
            {
                title = Loc.T("สกิลของคู่หู", "Partner skills"),
                body = Loc.T("ปุ่มสกิลใช้ SP และมีเวลาคูลดาวน์ ร่าง Baby มี 1 สกิล เมื่อวิวัฒน์เป็น Rookie จะมี 2 สกิลที่ต่างกัน",
                             "Skill buttons use SP and have a cooldown. The Baby form has 1 skill; after it evolves to Rookie it has 2 different skills."),
                target = "Skill1",
            });

            steps.Add(new Step
            {
                title = Loc.T("วิวัฒน์", "Evolve"),
                body = Loc.T("เมื่อคู่หูถึงเลเวล 15 จะวิวัฒน์เป็น Rookie ได้ด้วยปุ่มนี้ ตัวใหญ่ขึ้นและแข็งแกร่งขึ้น",
                             "At level 15 your partner can evolve to Rookie with this button, growing bigger and stronger."),
                target = "Form",
            });

            steps.Add(new Step
            {
                title = Loc.T("สกิลของ Tamer", "Tamer skills"),
                body = Loc.T("เชียร์ ปราการ และสาปเป็นสกิลของคุณ ช่วยเสริมทีมหรือลดพลังศัตรู ปุ่ม Auto ให้ระบบต่อสู้แทนบางส่วน",
                             "Cheer, Guard and Hex are your skills. They boost your team or weaken enemies. The Auto button lets the game fight for you in part."),
                target = "Cheer",
            });

            steps.Add(new Step
            {
                title = Loc.T("จับมอนสเตอร์", "Capture monsters"),
                body = Loc.T("เมื่อมีมอนสเตอร์ธาตุที่จับได้อยู่ใกล้ ปุ่ม \"จับ\" จะเรืองแสง กดเพื่อชวนมันมาเป็นคู่หู",
                             "When a capturable monster is nearby, the \"Capture\" button glows. Press it to invite the monster to be your partner."),
                target = "Capture",
            });

            steps.Add(new Step
            {
                title = Loc.T("ไข่และไอเทม", "Eggs and items"),
                body = Loc.T("ถ้าคู่หูล้ม จะกลายเป็นไข่ในกระเป๋าและฟักเองตามเวลา (ฟักได้ทุกที่)\nใช้แถบไอเทมด้านล่าง (บนคอมกดปุ่ม 1–5) กดค้างที่ช่องเพื่อเลือกไอเทมให้ช่องนั้น Incubator Warmth เร่งฟักไข่ (เริ่มเกมมีให้ 5 ชิ้น)",
                             "If a partner falls, it becomes an egg in your bag and hatches over time (anywhere).\nUse the item bar at the bottom (PC: keys 1–5). Hold a slot to choose its item. Incubator Warmth speeds up hatching (you start with 5)."),
                target = "QuickItemBar",
            });

            // The target must equal the HUD object's name character for character, including its
            // non-Latin part.
            steps.Add(new Step
            {
                title = Loc.T("กระเป๋า", "Bag"),
                body = Loc.T("เปิดกระเป๋าเพื่อดูไอเทมและไข่ที่กำลังฟัก เลือกไข่แล้วกด \"ใช้\" เพื่อเร่งฟัก",
                             "Open the bag to see your items and hatching eggs. Select an egg and press \"Use\" to speed up hatching."),
                target = "Menu_กระเป๋า",
            });

            steps.Add(new Step
            {
                title = Loc.T("เมนูและการตั้งค่า", "Menu and settings"),
                body = Loc.T("ปุ่มเมนูมุมขวาบนเปิดตู้เก็บมอนสเตอร์ ตั้งไอเทมด่วนปุ่ม 1–5 ตั้งค่าจอภาพ (ความละเอียด เฟรมเรต) และเสียง (เพลง / เอฟเฟกต์ แยกกัน)",
                             "The menu button at the top right opens the Monster Box, quick items 1–5, display settings (resolution, frame rate) and sound (music / effects separately)."),
                target = "Menu_เมนู",
            });

            // Last step; its Next ends the loop in Run, which then calls Finish.
            steps.Add(new Step
            {
                title = Loc.T("พร้อมแล้ว!", "You're ready!"),
                body = Loc.T("สำรวจป่า สู้ จับคู่หู และเก็บเลเวล\nเมื่อพร้อม ไปที่ประตูวาร์ปเพื่อเดินทางไปเมืองหลวง ขอให้สนุกกับการผจญภัย!",
                             "Explore the forest, fight, capture partners and level up.\nWhen you're ready, take the warp gate to the Capital. Enjoy your adventure!"),
                next = Loc.T("เริ่มผจญภัย", "Let's go!"),
            });
        }

        // ---------------- step runner ----------------
        private IEnumerator ShowStep(int i)
        {
            // index is set first so a language change during this step refreshes this card.
            index = i;
            var s = steps[i];
            // Cleared per step so one Next press advances only one card.
            advance = false;

            titleText.text = s.title;
            bodyText.text = s.body;
            // Counter is 1-based; for example, the fifth of 14 steps shows 5 / 14.
            counterText.text = (i + 1) + " / " + steps.Count;
            nextLabel.text = s.next;

            currentTarget = FindTarget(s.target);
            // Runs after FindTarget and before the polling loop, so the Move step's start position
            // is taken as the card appears.
            s.onEnter?.Invoke(this);

            float t = 0f;
            while (!advance && !finished)
            {
                t += Time.unscaledDeltaTime;
                // autoDone is not checked during the first 0.5 s. Once it passes, a 0.4 s
                // real-time pause lets the player see the action register before the next card.
                if (s.autoDone != null && t > 0.5f && s.autoDone(this)) { yield return new WaitForSecondsRealtime(0.4f); break; }
                // re-find the element until it resolves
                if (currentTarget == null && s.target != null) currentTarget = FindTarget(s.target);
                yield return null;
            }
        }

        private RectTransform FindTarget(string name)
        {
            // No name, as on the steps that wait for Next, or no HUD returns null, which hides the
            // frame.
            if (string.IsNullOrEmpty(name) || hudCanvas == null) return null;
            // Includes inactive children so the whole HUD is searched, but inactive matches are
            // skipped below.
            var all = hudCanvas.GetComponentsInChildren<RectTransform>(true);
            RectTransform best = null; // LARGEST active matching element wins
            for (int i = 0; i < all.Length; i++)
            {
                var rt = all[i];
                if (rt.name != name || !rt.gameObject.activeInHierarchy) continue;
                // Only a strictly larger area replaces best, so ties keep the earlier element. For
                // example, matches of 100x60 and 80x80 have areas 6000 and 6400, so the second
                // wins.
                if (best != null && rt.rect.width * rt.rect.height <= best.rect.width * best.rect.height) continue;
                best = rt;
            }
            return best;
        }

        // ---------------- UI build ----------------
        private void BuildUi()
        {
            font = FindFont();

            // The overlay canvas is parented under the guide, so destroying the guide removes it
            // too.
            var go = new GameObject("TutorialGuideCanvas");
            go.transform.SetParent(transform, false);
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvas with sort order 600, so it draws above overlay canvases with a lower
            // order.
            canvas.sortingOrder = 600;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout values below are in 1920x1080 reference units, scaled to the screen with
            // width and height weighted equally.
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            canvasRect = go.GetComponent<RectTransform>();

            // spotlight frame (4 edge bars, shown around the target element)
            frame = NewRect("Frame", canvasRect);
            for (int i = 0; i < 4; i++)
            {
                var img = NewRect("Edge" + i, frame).gameObject.AddComponent<Image>();
                img.color = new Color(1f, 0.85f, 0.25f, 1f); // gold
                // Edges ignore raycasts so taps inside the frame reach the real HUD control
                // underneath.
                img.raycastTarget = false;
                frameEdges[i] = img;
            }

            // ---------- instruction card ----------
            panel = NewRect("Card", canvasRect);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            panel.sizeDelta = new Vector2(1180, 300);
            // Anchored and pivoted at top center, so the card hangs 22 units below the top edge.
            panel.anchoredPosition = new Vector2(0, -22);        // top-center
            // The card's Image keeps the default raycast target, so taps on the card itself do not
            // reach the HUD beneath it.
            var bg = panel.gameObject.AddComponent<Image>();
            bg.color = new Color(0.05f, 0.08f, 0.16f, 0.92f);
            var outline = panel.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 0.85f, 0.25f, 0.9f);
            outline.effectDistance = new Vector2(3, -3);

            titleText = NewText("Title", panel, 44, FontStyle.Bold, TextAnchor.UpperLeft, new Color(1f, 0.88f, 0.35f));
            // The right margin of 150 leaves room for the 140-wide counter placed 24 units from
            // the right edge.
            Stretch(titleText.rectTransform, 28, 150, 20, 68);

            bodyText = NewText("Body", panel, 32, FontStyle.Normal, TextAnchor.UpperLeft, Color.white);
            // The bottom margin of 104 keeps the body above the buttons, whose tops sit at 18 + 74
            // = 92.
            Stretch(bodyText.rectTransform, 28, 28, 74, 104);

            counterText = NewText("Counter", panel, 28, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.7f, 0.78f, 0.9f));
            counterText.rectTransform.anchorMin = counterText.rectTransform.anchorMax = new Vector2(1, 1);
            counterText.rectTransform.pivot = new Vector2(1, 1);
            counterText.rectTransform.sizeDelta = new Vector2(140, 44);
            counterText.rectTransform.anchoredPosition = new Vector2(-24, -20);

            nextButton = NewButton("Next", panel, Loc.T("ถัดไป", "Next"), new Color(0.95f, 0.72f, 0.18f), new Color(0.12f, 0.1f, 0.05f), out nextLabel);
            var nr = (RectTransform)nextButton.transform;
            nr.anchorMin = nr.anchorMax = new Vector2(1, 0);
            nr.pivot = new Vector2(1, 0);
            nr.sizeDelta = new Vector2(250, 74);
            nr.anchoredPosition = new Vector2(-24, 18);
            // Next only ends the current step; the next iteration of Run's loop shows the
            // following one.
            nextButton.onClick.AddListener(() => advance = true);

            skipButton = NewButton("Skip", panel, Loc.T("ข้าม", "Skip"), new Color(0.22f, 0.27f, 0.38f), Color.white, out skipLabel);
            var sr = (RectTransform)skipButton.transform;
            sr.anchorMin = sr.anchorMax = new Vector2(0, 0);
            sr.pivot = new Vector2(0, 0);
            sr.sizeDelta = new Vector2(170, 62);
            sr.anchoredPosition = new Vector2(24, 18);
            // Skip sets both flags: advance leaves ShowStep right away, and finished stops Run's
            // loop, which then calls Finish.
            skipButton.onClick.AddListener(() => { finished = true; advance = true; });
        }

        // ---------------- spotlight follow (LateUpdate: screen is fully laid out) ----------------
        private void LateUpdate()
        {
            // Nothing to place until BuildUi has created the frame.
            if (frame == null) return;
            // The frame hides when there is no target, when the target has been deactivated, or
            // when the tour is done.
            bool show = currentTarget != null && currentTarget.gameObject.activeInHierarchy && !finished;
            frame.gameObject.SetActive(show);
            if (!show) return;

            // world corners -> canvas-local rect
            var corners = new Vector3[4];
            currentTarget.GetWorldCorners(corners); // bottom-left, top-left, top-right, bottom-right
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                // With a null camera the corner is taken as an overlay position in screen pixels.
                // It is then mapped into this canvas's local space, so the frame uses the same
                // scaled units as the card.
                Vector2 sp = RectTransformUtility.WorldToScreenPoint(null, corners[i]);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, sp, null, out Vector2 lp);
                // Min and max over all four corners give an axis-aligned box even if the target is
                // rotated.
                min = Vector2.Min(min, lp);
                max = Vector2.Max(max, lp);
            }
            // Scale factor oscillating between 0.94 and 1.06, one cycle about every 1.05 s (2π /
            // 6).
            float pulse = 1f + 0.06f * Mathf.Sin(Time.unscaledTime * 6f);
            Vector2 center = (min + max) * 0.5f;
            // The half size is scaled by the pulse, then padded by 14 units per side. For example,
            // a 100x60 target at pulse 1 gives half (64, 44) and a 128x88 frame.
            Vector2 half = (max - min) * 0.5f * pulse + new Vector2(14, 14);

            frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
            frame.pivot = new Vector2(0.5f, 0.5f);
            frame.anchoredPosition = center;
            frame.sizeDelta = half * 2f;

            // 4 bars: top, bottom, left, right
            SetEdge(0, new Vector2(0, half.y - 4), new Vector2(half.x * 2, 8));
            SetEdge(1, new Vector2(0, -half.y + 4), new Vector2(half.x * 2, 8));
            SetEdge(2, new Vector2(-half.x + 4, 0), new Vector2(8, half.y * 2));
            SetEdge(3, new Vector2(half.x - 4, 0), new Vector2(8, half.y * 2));

            // Alpha runs between 0.55 and 1.0 at a different rate from the size pulse.
            float a = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3.4f));
            foreach (var e in frameEdges) { var c = e.color; c.a = a; e.color = c; }
        }

        /// <summary>
        /// Positions are relative to the frame's centre because both anchors and the pivot are at
        /// 0.5.
        /// </summary>
        private void SetEdge(int i, Vector2 pos, Vector2 size)
        {
            var rt = frameEdges[i].rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        // ---------------- helpers ----------------
        private Font FindFont()
        {
            // reuse an existing non-default UI font from the HUD so Thai glyphs render
            if (hudCanvas != null)
            {
                var existing = hudCanvas.GetComponentsInChildren<Text>(true);
                for (int i = 0; i < existing.Length; i++)
                {
                    var f = existing[i].font;
                    // The first HUD font not named LegacyRuntime or Arial wins.
                    if (f != null && f.name != "LegacyRuntime" && f.name != "Arial") return f;
                }
            }
            // Fallback: any Text in the scene, inactive ones included, with any font, even a
            // default one.
            var any = Object.FindObjectsByType<Text>(FindObjectsInactive.Include);
            for (int i = 0; i < any.Length; i++) if (any[i].font != null) return any[i].font;
            // Last resort when no Text with a font exists at all.
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            // Created with a RectTransform up front so the cast below is valid.
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps local values, so the new rect starts at the parent's origin
            // instead of keeping a world placement.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private Text NewText(string name, Transform parent, int size, FontStyle style, TextAnchor anchor, Color color)
        {
            var rt = NewRect(name, parent);
            var t = rt.gameObject.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.fontStyle = style;
            t.alignment = anchor;
            t.color = color;
            // Wraps lines to the box width and lets extra lines run past the bottom instead of
            // cutting them off.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels ignore raycasts; buttons receive clicks through their Image.
            t.raycastTarget = false;
            return t;
        }

        private static void Stretch(RectTransform rt, float left, float right, float top, float bottom)
        {
            // Stretches to the parent and insets each side. For example, on the 1180x300 card,
            // margins of 28, 28, 74 and 104 leave a 1124x122 box.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        private Button NewButton(string name, Transform parent, string label, Color bg, Color fg, out Text labelText)
        {
            var rt = NewRect(name, parent);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = bg;
            var btn = rt.gameObject.AddComponent<Button>();
            // Using the Image as target graphic gives the button its press tint and its click
            // area.
            btn.targetGraphic = img;
            labelText = NewText("Label", rt, 34, FontStyle.Bold, TextAnchor.MiddleCenter, fg);
            labelText.text = label;
            // The label fills the button with a 4-unit inset on every side.
            Stretch(labelText.rectTransform, 4, 4, 4, 4);
            return btn;
        }
    }
}
