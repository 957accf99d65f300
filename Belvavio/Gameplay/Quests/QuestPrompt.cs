/*
 * Puts a clickable talk prompt on screen near quest givers. After the first scene loads, the
 * bootstrap hooks every later scene load and creates a QuestPrompt object in any scene that has a
 * QuestGiver and no prompt yet. The prompt builds its own overlay canvas in Start. Each Update
 * then finds the TamerMotor, picks the nearest giver from QuestGiver.All and shows or hides
 * itself, and a click or the Y key calls that giver's Talk. QuestFont supplies the font for this
 * label and for the giver markers.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Save;
using Belvavio.Gameplay.World;

namespace Belvavio.Gameplay.Quests
{
    /// <summary>
    /// Spawns a prompt in every scene that has a quest giver. The prompt offers
    /// to talk to the nearest giver within ShowDistance, which opens the quest
    /// panel.
    /// </summary>
    internal static class QuestPromptBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Removing the handler before adding it leaves exactly one subscription even if Init
            // runs more than once.
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
            // The scene that is already loaded when Init runs is handled directly.
            OnLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        private static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            bool hasGiver = Object.FindAnyObjectByType<QuestGiver>() != null;
            if (!hasGiver) return;
            // Skipped when a QuestPrompt already exists, so a scene gets only one.
            if (Object.FindAnyObjectByType<QuestPrompt>() != null) return;
            new GameObject("~QuestPrompt").AddComponent<QuestPrompt>();
        }
    }

    internal sealed class QuestPrompt : MonoBehaviour
    {
        private GameObject root;
        private Text      label;
        private Transform tamer;
        private QuestGiver target;
        private const float ShowDistance = 5.5f;

        private void Start()
        {
            GameObject cgo = new GameObject("Canvas");
            cgo.transform.SetParent(transform, false);
            Canvas canvas = cgo.AddComponent<Canvas>();
            canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 301;
            CanvasScaler scaler = cgo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode         = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight  = 0.5f;
            cgo.AddComponent<GraphicRaycaster>();

            root = new GameObject("Prompt", typeof(RectTransform), typeof(Image), typeof(Button));
            root.transform.SetParent(cgo.transform, false);
            RectTransform rt = (RectTransform)root.transform;
            // Anchor and pivot sit at bottom-centre, so the bar's bottom edge is 372 reference
            // units up and the bar is 1180 by 104, scaled from a 1920×1080 layout.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot     = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 372f);
            rt.sizeDelta        = new Vector2(1180f, 104f);
            Image bg = root.GetComponent<Image>();
            bg.color = new Color(0.07f, 0.1f, 0.2f, 0.94f);
            Outline glow = root.AddComponent<Outline>();
            glow.effectColor    = new Color(0.55f, 0.85f, 1f, 0.9f);
            glow.effectDistance = new Vector2(3f, -3f);
            root.GetComponent<Button>().targetGraphic = bg;
            root.GetComponent<Button>().onClick.AddListener(Talk);

            GameObject lgo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            lgo.transform.SetParent(root.transform, false);
            label = lgo.GetComponent<Text>();
            label.font      = QuestFont.Get();
            label.fontSize  = 42;
            label.alignment = TextAnchor.MiddleCenter;
            label.color     = new Color(0.8f, 0.95f, 1f, 1f);
            // The label takes no raycasts, so clicks land on the background Image that the Button
            // targets.
            label.raycastTarget       = false;
            label.horizontalOverflow  = HorizontalWrapMode.Overflow;
            RectTransform lrt = (RectTransform)lgo.transform;
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = lrt.offsetMax = Vector2.zero;

            // Stays hidden until Update decides it should show.
            root.SetActive(false);
        }

        /// <summary>
        /// Chooses tap wording on mobile, or when a touchscreen exists and no keyboard does.
        /// </summary>
        private static bool Touch =>
            Application.isMobilePlatform
            || (Touchscreen.current != null && Keyboard.current == null);

        private void Talk()
        {
            // PanelOpen blocks a second conversation while the panel is up.
            if (target != null && !QuestGiver.PanelOpen) target.Talk();
        }

        private void Update()
        {
            if (root == null) return;

            // The tamer is looked up every frame until one exists and is then cached; until then,
            // the prompt keeps its current visibility.
            if (tamer == null)
            {
                TamerMotor t = Object.FindAnyObjectByType<TamerMotor>();
                if (t != null) tamer = t.transform;
                if (tamer == null) return;
            }

            target = null;
            // Distances are squared and measured on the ground plane, starting from 5.5² = 30.25,
            // so only givers strictly closer than 5.5 count. A giver 3 across and 4 deep gives 25
            // and qualifies; one at 5 and 3 gives 34 and does not. On a tie, the giver earlier in
            // the list stays.
            float best = ShowDistance * ShowDistance;
            foreach (QuestGiver g in QuestGiver.All)
            {
                // Destroyed givers compare equal to null and are skipped.
                if (g == null) continue;
                Vector3 d = tamer.position - g.transform.position;
                d.y = 0f;
                float d2 = d.sqrMagnitude;
                if (d2 < best) { best = d2; target = g; }
            }

            // Only once the prologue is done, and never over an open panel.
            SaveSession s = SaveSession.Instance;
            bool show = target != null && !QuestGiver.PanelOpen
                     && !ShopKeeper.PanelOpen && !SceneTravel.Busy
                     && s != null && s.Data.prologueDone;
            if (root.activeSelf != show) root.SetActive(show);
            if (!show) return;

            // A marker state of 2 adds the reward note, 1 adds the quest note, and any other value
            // adds nothing.
            string marker = QuestService.NpcMarker(target.NpcId) == 2
                ? Loc.T("  (มีรางวัลให้รับ)", "  (reward ready)")
                : QuestService.NpcMarker(target.NpcId) == 1 ? Loc.T("  (มีภารกิจ)", "  (quest available)") : "";
            label.text = (Touch ? Loc.T("แตะเพื่อคุยกับ ", "Tap to talk to ")
                                : Loc.T("กด Y หรือคลิกเพื่อคุยกับ ", "Press Y or click to talk to "))
                         + target.DisplayName + marker;

            // Y does the same as clicking the prompt.
            if (Keyboard.current != null && Keyboard.current.yKey.wasPressedThisFrame) Talk();
        }
    }

    /// <summary>Thai-capable font for runtime UI, with scene and built-in fallbacks.</summary>
    public static class QuestFont
    {
        private static Font cached;
        public static Font Get()
        {
            // The first font found is cached, and later calls return it for as long as the cached
            // font still exists.
            if (cached != null) return cached;
            cached = Resources.Load<Font>("Fonts/Mitr-Regular");
            if (cached != null) return cached;
            foreach (Text t in Object.FindObjectsByType<Text>(FindObjectsInactive.Include))
                if (t.font != null && t.font.name != "LegacyRuntime" && t.font.name != "Arial")
                    return cached = t.font;
            return cached = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
    }
}
