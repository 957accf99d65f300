/*
 * Gives each subclass T a single panel object, created on its first Toggle and built in Awake from
 * code. The build makes an overlay canvas scaled from 1920×1080, a scrim over the whole screen,
 * and a framed page with a title plate, close button and notice line. Subclasses supply Title and
 * Fill. Refresh discards the previous list node, makes a fresh one, resets the row cursors and
 * calls Fill, which adds rows with Line and buttons with Btn. Refresh does nothing while the panel
 * is hidden, so event handlers may call it at any time.
 */
using Belvavio.Gameplay.Quests;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Belvavio.UI.Menus
{
    /// <summary>
    /// The wood-card pop-up the HUD menus share, built in code like GachaPanel: a scrim, a
    /// framed page with its title plate and close button, rows of text with buttons, and a
    /// notice line. The rows are rebuilt on open, on every change and on a language switch.
    /// </summary>
    public abstract class MenuPanel<T> : MonoBehaviour where T : MenuPanel<T>
    {
        /// <summary>
        /// False before the first Toggle and after the panel object is destroyed.
        /// </summary>
        public static bool IsOpen => instance != null && instance.root != null && instance.root.activeSelf;

        public static void Toggle()
        {
            // Adding the component runs Awake, which builds the panel and hides it. IsOpen is then
            // false, so this first call opens it.
            if (instance == null) instance = new GameObject("~" + typeof(T).Name).AddComponent<T>();
            instance.SetOpen(!IsOpen);
        }

        /// <summary>
        /// Static per closed generic type, so each panel subclass keeps its own instance.
        /// </summary>
        static T instance;

        /// <summary>
        /// Sizes are in reference pixels of the 1920×1080 scaler.
        /// </summary>
        const float FrameW = 1560f, FrameH = 900f, RowH = 58f;

        Font font;
        GameObject root;
        RectTransform list;
        Text title, notice;
        /// <summary>
        /// The next free y offset down each of the two columns, reset to zero by Refresh.
        /// </summary>
        readonly float[] rowY = new float[2];
        protected RectTransform frame;
        protected virtual int Columns => 1;
        protected abstract string Title { get; }
        protected abstract void Fill();

        protected virtual void Awake()
        {
            font = QuestFont.Get();
            Build();
            root.SetActive(false);
            Loc.Changed += Refresh;
        }

        protected virtual void OnDestroy()
        {
            Loc.Changed -= Refresh;
            // Clearing the instance lets the next Toggle create a new panel.
            if (instance == this) instance = null;
        }

        protected virtual void SetOpen(bool open)
        {
            root.SetActive(open);
            if (!open) return;
            Say("");
            Refresh();
        }

        void Update()
        {
            var key = Keyboard.current;
            // Escape closes the panel. Keyboard.current is null when no keyboard exists.
            if (root.activeSelf && key != null && key.escapeKey.wasPressedThisFrame) SetOpen(false);
        }

        protected RectTransform Node(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            // The anchor also serves as pivot, so pos runs from that point of the parent to the
            // same point of the node.
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        Image Pic(string name, Transform parent, string art, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var img = Node(name, parent, anchor, pos, size).gameObject.AddComponent<Image>();
            img.sprite = BagTheme.Art(art);
            // Art with nine-slice borders is drawn sliced, so a stretched frame keeps its corners
            // intact.
            img.type = img.sprite != null && img.sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
            // Images let clicks through unless a caller turns raycastTarget back on, as the
            // buttons, scrim and page do.
            img.raycastTarget = false;
            return img;
        }

        Text Label(string name, Transform parent, int size, Color color, TextAnchor align, Vector2 anchor, Vector2 pos, Vector2 box)
        {
            var t = Node(name, parent, anchor, pos, box).gameObject.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.resizeTextForBestFit = true;
            // Best fit may shrink text to half its size but never below 10; for example 26 can
            // shrink to 13 and 32 to 16.
            t.resizeTextMinSize = Mathf.Max(10, size / 2);
            t.resizeTextMaxSize = size;
            return t;
        }

        Button WoodButton(Transform parent, string art, Vector2 anchor, Vector2 pos, Vector2 size, string text, UnityAction onClick)
        {
            var img = Pic("Button", parent, art, anchor, pos, size);
            img.raycastTarget = true;
            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            var label = Label("Label", img.transform, 26, BagTheme.Cream, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), Vector2.zero, size);
            label.text = text;
            var o = label.gameObject.AddComponent<Outline>();
            o.effectColor = BagTheme.Outline;
            o.effectDistance = new Vector2(1.6f, -1.6f);
            b.onClick.AddListener(onClick);
            return b;
        }

        void Build()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.transform.SetParent(transform, false);
            var cv = canvas.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = 320;
            var scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weights the width and height ratios equally when scaling.
            scaler.matchWidthOrHeight = 0.5f;
            canvas.AddComponent<GraphicRaycaster>();

            root = new GameObject("Root", typeof(RectTransform));
            var rootRt = (RectTransform)root.transform;
            rootRt.SetParent(canvas.transform, false);
            rootRt.anchorMin = Vector2.zero; rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = rootRt.offsetMax = Vector2.zero;
            var dim = root.AddComponent<Image>();
            dim.color = BagTheme.Scrim;
            // The scrim catches clicks so they do not reach the game behind it. It has no handler,
            // so a click outside the page does not close the panel.
            dim.raycastTarget = true;

            var centre = new Vector2(0.5f, 0.5f);
            var top = new Vector2(0.5f, 1f);
            var page = Pic("Frame", root.transform, "bag_panel", centre, Vector2.zero, new Vector2(FrameW, FrameH));
            page.raycastTarget = true;
            frame = page.rectTransform;
            var plate = Pic("TitlePlate", frame, "bag_btn_brown", top, new Vector2(0f, 40f), new Vector2(640f, 104f));
            title = Label("Title", plate.transform, 44, BagTheme.Cream, TextAnchor.MiddleCenter, centre, Vector2.zero, new Vector2(420f, 90f));
            WoodButton(frame, "bag_btn_small", Vector2.one, new Vector2(-20f, -18f), new Vector2(76f, 70f), "X", () => SetOpen(false));
            notice = Label("Notice", frame, 26, HudTheme.Ember, TextAnchor.MiddleCenter, new Vector2(0.5f, 0f),
                new Vector2(0f, 24f), new Vector2(FrameW - 120f, 56f));
        }

        protected void Refresh()
        {
            if (root == null || !root.activeSelf) return;
            title.text = Title;
            // Destroy only happens at the end of the frame, so the old list is hidden first. This
            // keeps its rows from showing or taking clicks alongside the new list.
            if (list != null) { list.gameObject.SetActive(false); Destroy(list.gameObject); }
            // The list is inset 50 on each side and starts 110 below the top edge, leaving room
            // for the title plate.
            list = Node("List", frame, new Vector2(0.5f, 1f), new Vector2(0f, -110f), new Vector2(FrameW - 100f, FrameH - 200f));
            rowY[0] = rowY[1] = 0f;
            Fill();
        }

        protected void Say(string text) { notice.text = text ?? ""; }

        /// A line of text in the next row of column <paramref name="col"/>; a heading stands out.
        protected Text Line(int col, string text, bool heading = false)
        {
            // With two columns the width is (1560 − 100) / 2 = 730, so column 1 starts at x = 730.
            float w = list.sizeDelta.x / Columns;
            var t = Label("Row", list, heading ? 32 : 26, heading ? BagTheme.Accent : BagTheme.Text, TextAnchor.MiddleLeft,
                new Vector2(0f, 1f), new Vector2(col * w, -rowY[col]), new Vector2(w - 24f, RowH - 6f));
            t.text = text;
            rowY[col] += RowH;
            return t;
        }

        /// A button at the right end of a line; <paramref name="slot"/> counts leftwards.
        protected Button Btn(Text line, string text, UnityAction onClick, int slot = 0)
        {
            // Anchored and pivoted at the line's top-right corner, each slot shifts 180 left. The
            // 170-wide buttons therefore sit 10 apart, with slot 0 flush right.
            return WoodButton(line.transform, "bag_btn_green", Vector2.one, new Vector2(-slot * 180f, 0f), new Vector2(170f, RowH - 8f), text, onClick);
        }
    }
}
