/*
 * Drives the prologue's screen layer through coroutines that a caller yields on: fades of a black
 * overlay, a white flash with a callback at full white, sliding letterbox bars, typed dialogue,
 * fading narration and title cards, and a yes/no dialog. The button listeners wired in Awake never
 * act directly. They only set fields (advance, confirmAnswer, tagTapped, Skipping), which the
 * running coroutines or PollTag read and reset. Once the skip button sets Skipping, it stays on
 * until EndSkip and makes Say and Narrate finish almost at once. Egg tags are cloned from a hidden
 * template by SetupTags, positioned by PlaceTag and read through PollTag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Belvavio.Gameplay.Story
{
    /// <summary>Интерфейс пролога: полноэкранные затемнения, вспышки, полосы кино,
    /// нарратив, реплики персонажей, метки над яйцами и подтверждение выбора.</summary>
    public class StoryUI : MonoBehaviour
    {
        [Header("Layers")]
        [SerializeField] private Image blackout;      // чёрный слой поверх всего
        [SerializeField] private Image flash;         // белая вспышка выбора
        /// <summary>
        /// Moved only along y by SetBars. At k = 0 it sits barHeight above its anchor, at k = 1
        /// exactly on it, and x is always forced to 0.
        /// </summary>
        [SerializeField] private RectTransform barTop;
        [SerializeField] private RectTransform barBottom;

        [Header("Dialogue")]
        [SerializeField] private GameObject dialogueRoot;
        [SerializeField] private GameObject speakerPlate;
        [SerializeField] private Text speakerText;
        /// <summary>
        /// Must be assigned whenever dialogueRoot is, because Say writes to it without a check.
        /// </summary>
        [SerializeField] private Text bodyText;
        [SerializeField] private GameObject nextArrow;
        /// <summary>
        /// Its click only sets advance, and the waits in Say and Narrate consume it through
        /// Pressed.
        /// </summary>
        [SerializeField] private Button advanceButton; // весь экран: тап дальше
        [SerializeField] private Button skipButton;

        [Header("Narration and title")]
        [SerializeField] private CanvasGroup narration;   // мысль без имени
        /// <summary>
        /// Required whenever narration is assigned, because Narrate writes to it without a check.
        /// </summary>
        [SerializeField] private Text narrationText;
        [SerializeField] private CanvasGroup titleCard;
        [SerializeField] private Text titleBig;
        [SerializeField] private Text titleSmall;

        [Header("Choosing")]
        [SerializeField] private Text hintText;
        [SerializeField] private RectTransform tagRoot;
        /// <summary>
        /// SetupTags clones it under tagRoot and activates each clone, leaving the template itself
        /// inactive.
        /// </summary>
        [SerializeField] private Button tagTemplate;  // неактивный образец, метки клонируются
        /// <summary>
        /// If this is left empty, Confirm answers yes at once. If it is assigned, confirmTitle and
        /// confirmBody must be assigned too.
        /// </summary>
        [SerializeField] private GameObject confirmRoot; // подтверждение выбора
        [SerializeField] private Text confirmTitle;
        [SerializeField] private Text confirmBody;
        [SerializeField] private Button confirmYes;
        [SerializeField] private Button confirmNo;
        [SerializeField] private Text confirmYesLabel;
        [SerializeField] private Text confirmNoLabel;

        /// <summary>Высота полосы, полностью убранная полоса уходит за край на столько</summary>
        [SerializeField] private float barHeight = 130f;

        /// <summary>Игрок нажал пропуск: реплики показываются сразу, без ожидания</summary>
        public bool Skipping { get; private set; }

        /// <summary>Скорость печати</summary>
        [SerializeField] private float charsPerSecond = 38f;

        /// <summary>
        /// Cleared at the start of Say and Narrate so that a tap made before a line does not count
        /// for it. Pressed consumes it.
        /// </summary>
        private bool advance;             // попросили перейти к следующей строке
        /// <summary>
        /// Holds -1 while waiting; the yes and no buttons set it to 1 or 0, and Confirm loops until
        /// it is no longer negative.
        /// </summary>
        private int confirmAnswer = -1;
        /// <summary>
        /// Holds the index of the last tapped tag, or -1. It is reset by SetupTags, by ShowTags and
        /// by every PollTag.
        /// </summary>
        private int tagTapped = -1;
        /// <summary>
        /// Current letterbox amount from 0 to 1, kept so Letterbox can start its lerp from wherever
        /// the bars are.
        /// </summary>
        private float bars;
        /// <summary>
        /// Clones of tagTemplate, indexed in the same order as the labels given to SetupTags.
        /// </summary>
        private readonly List<RectTransform> tags = new List<RectTransform>();

        private void Awake()
        {
            if (advanceButton != null) advanceButton.onClick.AddListener(() => advance = true);
            // Skip also sets advance, so a Say that is waiting for input ends on the next check.
            // The button then hides itself, and ShowSkip will not bring it back while Skipping is
            // true.
            if (skipButton != null) skipButton.onClick.AddListener(() =>
            {
                Skipping = true;
                advance = true;
                skipButton.gameObject.SetActive(false);
            });

            if (confirmYes != null) confirmYes.onClick.AddListener(() => confirmAnswer = 1);
            if (confirmNo != null) confirmNo.onClick.AddListener(() => confirmAnswer = 0);

            // Hidden so that only the clones are ever visible.
            if (tagTemplate != null) tagTemplate.gameObject.SetActive(false);

            if (dialogueRoot != null) dialogueRoot.SetActive(false);
            if (confirmRoot != null) confirmRoot.SetActive(false);
            if (hintText != null) hintText.gameObject.SetActive(false);
            if (narration != null) narration.alpha = 0f;
            if (titleCard != null) titleCard.alpha = 0f;
            if (skipButton != null) skipButton.gameObject.SetActive(false);

            // Starts with no overlay and no flash, and with the bars pushed a full barHeight off
            // their anchors.
            SetBlackout(0f);
            SetFlash(0f);
            SetBars(0f);
        }

        // ------------------------------------------------------------ слои

        public void SetBlackout(float a)
        {
            if (blackout != null) blackout.color = new Color(0, 0, 0, a);
        }

        public void SetFlash(float a)
        {
            if (flash != null) flash.color = new Color(1, 1, 1, a);
        }

        /// <summary>Плавно довести затемнение до заданной прозрачности</summary>
        public IEnumerator FadeBlack(float to, float seconds)
        {
            // Fading from the current alpha lets one fade continue where another stopped. Without
            // an overlay, the fade runs from 0 but draws nothing.
            float from = blackout != null ? blackout.color.a : 0f;
            // If seconds is 0 or less, the loop never runs and the alpha jumps straight to the
            // target.
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                // Halfway through, t / seconds = 0.5 and SmoothStep returns 0.5, so a fade from 0
                // to 1 reads 0.5; the curve flattens near both ends.
                SetBlackout(Mathf.Lerp(from, to, Mathf.SmoothStep(0, 1, t / seconds)));
                yield return null;
            }
            // The loop stops before t reaches seconds, so the exact target is set here.
            SetBlackout(to);
        }

        /// <summary>Вспышка выбора: быстро в полный свет и плавно спадает. В пике
        /// вызывается atPeak, чтобы переложить состояние сцены, пока экран белый</summary>
        public IEnumerator Flash(float up, float down, Action atPeak = null)
        {
            for (float t = 0; t < up; t += Time.deltaTime)
            {
                // The rise is linear, while the fall below is eased; an up of 0 skips straight to
                // full white.
                SetFlash(Mathf.Clamp01(t / up));
                yield return null;
            }
            SetFlash(1f);
            // Runs on the frame the screen is fully white, so scene changes made here are covered.
            atPeak?.Invoke();
            // Full white holds for at least one more frame before the fade-out begins.
            yield return null;
            for (float t = 0; t < down; t += Time.deltaTime)
            {
                SetFlash(1f - Mathf.SmoothStep(0, 1, t / down));
                yield return null;
            }
            SetFlash(0f);
        }

        // ------------------------------------------------------------ полоски кино

        private void SetBars(float k)
        {
            bars = k;
            // Example with barHeight 130: k = 0 puts the top bar at y 130 and the bottom bar at
            // -130, k = 0.5 at 65 and -65, and k = 1 at 0.
            if (barTop != null) barTop.anchoredPosition = new Vector2(0, barHeight * (1f - k));
            if (barBottom != null) barBottom.anchoredPosition = new Vector2(0, -barHeight * (1f - k));
        }

        public IEnumerator Letterbox(bool on, float seconds = 0.8f)
        {
            // Starting from bars lets a reversal halfway through continue from the bars' current
            // position.
            float from = bars;
            float to = on ? 1f : 0f;
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                SetBars(Mathf.Lerp(from, to, Mathf.SmoothStep(0, 1, t / seconds)));
                yield return null;
            }
            SetBars(to);
        }

        // ------------------------------------------------------------ диалог

        /// <summary>Тап по экрану, пробел или Enter</summary>
        private bool Pressed()
        {
            // A button tap counts once and is then cleared, so one tap cannot satisfy two waits.
            if (advance) { advance = false; return true; }
            // Keyboard.current is null when no keyboard is present; then only the button path can
            // advance.
            var k = Keyboard.current;
            return k != null && (k.spaceKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame);
        }

        /// <summary>Показать или спрятать кнопку пропуска (после пропуска она не возвращается)</summary>
        public void ShowSkip(bool on)
        {
            // The !Skipping term keeps the button hidden for the rest of a skip, even when on is
            // true.
            if (skipButton != null) skipButton.gameObject.SetActive(on && !Skipping);
        }

        /// <summary>Снять режим пропуска</summary>
        public void EndSkip() { Skipping = false; }

        public IEnumerator Say(string speaker, string line)
        {
            // Without a dialogue root, the line is dropped and the coroutine ends immediately.
            if (dialogueRoot == null) yield break;
            dialogueRoot.SetActive(true);
            bool named = !string.IsNullOrEmpty(speaker);
            if (speakerPlate != null) speakerPlate.SetActive(named);
            // A null or empty speaker hides the name plate and shows empty name text.
            if (speakerText != null) speakerText.text = speaker ?? string.Empty;
            bodyText.text = string.Empty;
            if (nextArrow != null) nextArrow.SetActive(false);
            // Clears any earlier tap, so the new line types out instead of completing at once.
            advance = false;

            if (Skipping)
            {
                // при пропуске строка сразу целиком и короткая пауза
                bodyText.text = line;
                // While skipping, the whole line is shown for 0.12 s and the coroutine returns
                // without waiting for input.
                yield return new WaitForSeconds(0.12f);
                yield break;
            }

            // печатаем, но по касанию сразу целиком
            float shown = 0f;
            // shown accumulates fractional characters. At 38 per second and 60 fps, each frame
            // adds about 0.63, so a new character appears roughly every other frame.
            while (shown < line.Length)
            {
                shown += charsPerSecond * Time.deltaTime;
                // The cast floors the count, and Min keeps Substring inside the line when shown
                // overshoots on the last frame.
                bodyText.text = line.Substring(0, Mathf.Min(line.Length, (int)shown));
                // A press jumps shown to the full length, so the loop ends after this frame.
                if (Pressed()) shown = line.Length;
                yield return null;
            }
            bodyText.text = line;
            if (nextArrow != null) nextArrow.SetActive(true);
            yield return null; // один кадр, чтобы тот же тап не пролистал дальше

            // ждём нажатия
            while (!Pressed() && !Skipping)
            {
                // The wait also ends when skipping starts, because the skip click sets advance.
                // Meanwhile the arrow pulses between 0.85 and 1.15 scale, about once per second (6
                // rad/s).
                if (nextArrow != null) nextArrow.transform.localScale = Vector3.one * (1f + 0.15f * Mathf.Sin(Time.time * 6f));
                yield return null;
            }
            // Only the arrow is hidden; dialogueRoot stays active until HideDialogue.
            if (nextArrow != null) nextArrow.SetActive(false);
        }

        public void HideDialogue()
        {
            if (dialogueRoot != null) dialogueRoot.SetActive(false);
        }

        /// <summary>Мысль без имени: проявляется, ждёт нажатия (не раньше чем через
        /// полсекунды, не дольше семи секунд) и гаснет</summary>
        public IEnumerator Narrate(string text)
        {
            if (narration == null) yield break;
            narrationText.text = text;
            advance = false;

            // при пропуске проявление почти мгновенное
            float fade = Skipping ? 0.05f : 0.6f;
            float t;
            for (t = 0; t < fade; t += Time.deltaTime)
            {
                // Linear fade-in. The same fade length is reused for the fade-out, so skipping
                // shortens both.
                narration.alpha = t / fade;
                yield return null;
            }
            narration.alpha = 1f;

            if (Skipping)
            {
                yield return new WaitForSeconds(0.1f);
            }
            else
            {
                // The loop continues while no press is seen or while 0.5 s have not yet passed,
                // and it stops at 7 s regardless. Pressed is evaluated first, so a press inside
                // the first half second is consumed and lost. Example: a tap at 0.3 s does
                // nothing, and a tap at 0.8 s ends the wait.
                for (t = 0f; (!Pressed() || t <= 0.5f) && t < 7f;)
                {
                    t += Time.deltaTime;
                    yield return null;
                }
            }
            // Uses the fade length chosen at the start, even if skipping began during the wait.
            for (t = 0; t < fade; t += Time.deltaTime)
            {
                narration.alpha = 1f - t / fade;
                yield return null;
            }
            narration.alpha = 0f;
        }

        // ------------------------------------------------------------ титр

        public IEnumerator Title(string big, string small, float hold)
        {
            // titleBig and titleSmall must be assigned whenever titleCard is.
            if (titleCard == null) yield break;
            titleBig.text = big;
            titleSmall.text = small;
            float t;
            // Fixed 1.2 s fade-in, then hold seconds, then a 1 s fade-out. Neither taps nor
            // skipping shorten any of it.
            for (t = 0; t < 1.2f; t += Time.deltaTime)
            {
                titleCard.alpha = t / 1.2f;
                yield return null;
            }
            titleCard.alpha = 1f;
            yield return new WaitForSeconds(hold);
            for (t = 0; t < 1f; t += Time.deltaTime)
            {
                titleCard.alpha = 1f - t;
                yield return null;
            }
            titleCard.alpha = 0f;
        }

        // ------------------------------------------------------------ выбор

        /// <summary>Подсказка на экран выбора (пустая строка = убрать)</summary>
        public void ShowHint(string text)
        {
            if (hintText == null) return;
            // Hidden for null or empty text, and the text is replaced anyway so no stale hint
            // remains.
            hintText.gameObject.SetActive(!string.IsNullOrEmpty(text));
            hintText.text = text ?? string.Empty;
        }

        /// <summary>Создать по метке-кнопке на каждое яйцо из образца, с подписью и
        /// оттенком его цвета. Старые метки удаляются</summary>
        public void SetupTags(string[] labels, Color[] colors)
        {
            // Destroy is deferred to the end of the frame, but the list is cleared now, so old
            // tags are never addressed again.
            foreach (RectTransform t in tags)
                if (t != null) Destroy(t.gameObject);
            tags.Clear();

            // One tag per label. colors may be shorter than labels or null, and those tags keep
            // the template's color.
            for (int i = 0; i < labels.Length; i++)
            {
                // Copied on each iteration so each listener captures its own index instead of the
                // shared loop variable.
                int index = i;
                Button b = Instantiate(tagTemplate, tagRoot);
                b.gameObject.SetActive(true);
                b.name = "Tag_" + i;
                b.onClick.AddListener(() => tagTapped = index);
                var label = b.GetComponentInChildren<Text>();
                if (label != null) label.text = labels[i];
                var img = b.GetComponent<Image>();
                if (img != null && colors != null && i < colors.Length)
                    img.color = Color.Lerp(Color.white, colors[i], 0.55f);
                tags.Add((RectTransform)b.transform);
            }
            // Drops a tap left over from the old tags, whose index could match a new tag.
            tagTapped = -1;
        }

        /// <summary>Поставить метку в экранную точку или спрятать её</summary>
        public void PlaceTag(int index, Vector2 screenPoint, bool visible)
        {
            // Out-of-range indexes and destroyed tags are ignored silently.
            if (index < 0 || index >= tags.Count || tags[index] == null) return;
            tags[index].gameObject.SetActive(visible);
            if (!visible) return;
            // A null camera matches a screen-space overlay canvas, and the point comes back in
            // tagRoot's local space.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(tagRoot, screenPoint, null, out Vector2 local);
            tags[index].anchoredPosition = local;
        }

        public void ShowTags(bool on)
        {
            // Also drops any pending tap, so a tap made before the tags were shown or hidden is
            // not reported.
            tagTapped = -1;
            foreach (RectTransform t in tags)
                if (t != null) t.gameObject.SetActive(on);
        }

        public bool TagsVisible
        {
            get
            {
                // Checks activeSelf, so a tag counts as visible even when tagRoot itself is
                // inactive.
                foreach (RectTransform t in tags)
                    if (t != null && t.gameObject.activeSelf) return true;
                return false;
            }
        }

        /// <summary>Какой метки коснулись с прошлой проверки (-1, если ничего не было)</summary>
        public int PollTag()
        {
            // Reading clears the value, so each tap is returned by at most one call, and only the
            // latest tap since the previous poll survives.
            int tapped = tagTapped;
            tagTapped = -1;
            return tapped;
        }

        /// <summary>Окно подтверждения: ждёт «да» или «нет» и отдаёт ответ в result.
        /// Без окна сразу отвечает «да»</summary>
        public IEnumerator Confirm(string title, string body, string yes, string no, Action<bool> result)
        {
            // Without a dialog, the choice is accepted at once; result may be null.
            if (confirmRoot == null) { result?.Invoke(true); yield break; }
            confirmTitle.text = title;
            confirmBody.text = body;
            if (confirmYesLabel != null) confirmYesLabel.text = yes;
            if (confirmNoLabel != null) confirmNoLabel.text = no;
            // Reset before showing, so a click left over from an earlier dialog cannot answer this
            // one.
            confirmAnswer = -1;
            confirmRoot.SetActive(true);
            while (confirmAnswer < 0) yield return null;
            confirmRoot.SetActive(false);
            // 1 from the yes button gives true; 0 from the no button gives false.
            result?.Invoke(confirmAnswer == 1);
        }
    }
}
