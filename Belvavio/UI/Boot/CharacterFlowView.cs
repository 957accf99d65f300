/*
 * Runs character select and creation as coroutines. Run loops between a select page, a replace
 * warning and a create page; each waits on flags set by the button listeners from Awake and
 * reports back through a callback. A save with characterCreated opens the select page, where
 * Continue ends the flow and New asks for confirmation first. The create page checks the name
 * through AccountService and, once it is accepted, calls SaveStore.StartNewCharacter with the
 * chosen gender. Gender choices drive the shared CharacterPreviewStage with the catalog's default
 * costume.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Appearance;
using Belvavio.Gameplay.Save;

namespace Belvavio.UI.Boot
{
    /// <summary>
    /// The first screen after login: either character select (the saved tamer,
    /// continue or start over) or character creation (the first time, or when
    /// replacing the saved character; needs a nickname and a gender).
    ///
    /// All text shown here is bilingual.
    /// </summary>
    public class CharacterFlowView : MonoBehaviour
    {
        [SerializeField] private CanvasGroup group;
        [SerializeField] private CharacterPreviewStage stage;
        [SerializeField] private CostumeCatalog catalog;

        [Header("Select page")]
        [SerializeField] private GameObject selectPage;
        [SerializeField] private RawImage selectPreview;
        [SerializeField] private Text selectName;
        [SerializeField] private Text selectInfo;
        [SerializeField] private Text selectNote;
        [SerializeField] private Button continueButton;
        [SerializeField] private Button newButton;

        [Header("Create page")]
        [SerializeField] private GameObject createPage;
        [SerializeField] private RawImage createPreview;
        [SerializeField] private Button femaleCard;
        [SerializeField] private Button maleCard;
        [SerializeField] private Image femaleFrame;
        [SerializeField] private Image maleFrame;
        [SerializeField] private InputField nameInput;
        [SerializeField] private Text nameError;

        [SerializeField] private Button createConfirm;
        [SerializeField] private Button createBack;

        [Header("Warning when replacing a saved character")]
        [SerializeField] private GameObject warnBox;
        [SerializeField] private Button warnYes;
        [SerializeField] private Button warnNo;

        /// <summary>
        /// Each flag is set by one button listener and cleared by the waiting coroutine just before
        /// it waits, so a press made on an earlier page is not counted.
        /// </summary>
        private bool continuePressed, newPressed, backPressed, confirmPressed, warnYesPressed, warnNoPressed;
        /// <summary>
        /// The gender picked on the create page; this is the value StartNewCharacter receives.
        /// </summary>
        private string gender = "female";
        /// <summary>
        /// Reset to false at each Run and true only when the flow ended through a successful create
        /// page; it stays false when the player chose Continue.
        /// </summary>
        public bool CreatedNew { get; private set; }

        /// <summary>
        /// Any value other than male, null included, reads as female.
        /// </summary>
        public static string GenderName(string g) => g == "male" ? Loc.T("ชาย", "Male") : Loc.T("หญิง", "Female");

        private void Awake()
        {
            if (continueButton != null) continueButton.onClick.AddListener(() => continuePressed = true);
            if (newButton != null) newButton.onClick.AddListener(() => newPressed = true);
            if (createBack != null) createBack.onClick.AddListener(() => backPressed = true);
            if (createConfirm != null) createConfirm.onClick.AddListener(() => confirmPressed = true);
            if (warnYes != null) warnYes.onClick.AddListener(() => warnYesPressed = true);
            if (warnNo != null) warnNo.onClick.AddListener(() => warnNoPressed = true);
            if (femaleCard != null) femaleCard.onClick.AddListener(() => ChooseGender("female"));
            if (maleCard != null) maleCard.onClick.AddListener(() => ChooseGender("male"));
            if (nameInput != null) nameInput.characterLimit = 12;
        }

        public IEnumerator Run()
        {
            CreatedNew = false;
            gameObject.SetActive(true);
            if (selectPage != null) selectPage.SetActive(false);
            if (createPage != null) createPage.SetActive(false);
            if (warnBox != null) warnBox.SetActive(false);
            if (stage != null) stage.SetActive(true);
            // Both pages show the same RenderTexture from the stage, so one camera serves both.
            if (selectPreview != null && stage != null) selectPreview.texture = stage.Texture;
            if (createPreview != null && stage != null) createPreview.texture = stage.Texture;
            if (group != null) group.alpha = 0;
            yield return Fade(0, 1, 0.4f);

            var existing = SaveStore.Peek();
            var has = existing != null && existing.characterCreated;
            // With a saved character, New then No returns to the select page, while New then Yes
            // opens the create page with Back, and Back loops to the select page again. Without a
            // saved character the create page has no Back button, and the loop ends only when
            // creation succeeds.
            while (true)
            {
                if (has)
                {
                    var pick = 0;
                    yield return SelectPage(existing, r => pick = r);
                    if (pick == 1) break;
                    var sure = false;
                    yield return Warn(r => sure = r);
                    if (!sure) continue;
                }
                var made = false;
                yield return CreatePage(canGoBack: has, r => made = r);
                if (made)
                {
                    CreatedNew = true;
                    break;
                }
            }

            yield return Fade(1, 0, 0.35f);
            if (stage != null) stage.SetActive(false);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Reports 1 for Continue and 2 for New; if both are pressed in the same frame, Continue
        /// wins.
        /// </summary>
        private IEnumerator SelectPage(SaveData save, System.Action<int> result)
        {
            gameObject.SetActive(true);
            createPage.SetActive(false);
            selectPage.SetActive(true);

            // Any saved gender other than male shows the female preview.
            var g = save.gender == "male" ? "male" : "female";
            ShowGender(g);
            selectName.text = AccountService.IsLoggedIn ? AccountService.PlayerName : Loc.T("เทมเมอร์", "Tamer");
            // A save without members or tamer data shows 0 partners and level 1.
            var members = save.ownedMembers != null ? save.ownedMembers.Count : 0;
            var level = save.tamer != null ? save.tamer.level : 1;
            selectInfo.text = Loc.T($"เลเวล {level}   ·   เพศ{GenderName(g)}   ·   คู่หู {members} ตัว",
                $"Level {level}   ·   {GenderName(g)}   ·   {members} partners");
            // The note stays empty once the prologue is done.
            if (selectNote != null) selectNote.text = save.prologueDone ? "" : Loc.T("บทนำของตัวละครนี้ยังไม่จบ จะเริ่มฉากเปิดเรื่องอีกครั้ง", "This character's prologue isn't finished. The opening scene will play again.");

            continuePressed = newPressed = false;
            while (!continuePressed && !newPressed) yield return null;
            selectPage.SetActive(false);
            result(continuePressed ? 1 : 2);
        }

        /// <summary>
        /// Yes is reported as true and wins if both are pressed in one frame; SetAsLastSibling
        /// draws the box above its sibling UI.
        /// </summary>
        private IEnumerator Warn(System.Action<bool> result)
        {
            warnYesPressed = warnNoPressed = false;
            warnBox.SetActive(true);
            warnBox.transform.SetAsLastSibling();
            while (!warnYesPressed && !warnNoPressed) yield return null;
            warnBox.SetActive(false);
            result(warnYesPressed);
        }

        /// <summary>
        /// Each visit resets the gender to female and prefills the name with the account name when
        /// logged in. A non-null string from Rename or LoginGuest is shown as the error and the
        /// input shakes, then the page waits again; null accepts the name.
        /// </summary>
        private System.Collections.IEnumerator CreatePage(bool canGoBack, System.Action<bool> result)
        {
            selectPage.SetActive(false);
            createPage.SetActive(true);
            createBack.gameObject.SetActive(canGoBack);
            nameError.text = string.Empty;
            nameInput.text = AccountService.IsLoggedIn ? AccountService.PlayerName : string.Empty;
            // Setting the field first makes ChooseGender see no change, so opening the page does
            // not trigger Cheer.
            gender = "female";
            ChooseGender(gender);

            while (true)
            {
                backPressed = confirmPressed = false;
                while (!backPressed && !confirmPressed) yield return null;
                if (backPressed)
                {
                    createPage.SetActive(false);
                    result(false);
                    yield break;
                }
                var error = AccountService.IsLoggedIn
                    ? AccountService.Rename(nameInput.text)
                    : AccountService.LoginGuest(nameInput.text);
                if (error == null) break;
                nameError.text = error;
                StartCoroutine(Shake(nameInput.transform as RectTransform));
            }

            // Any exception from storing the name preference is swallowed, so it cannot stop
            // character creation.
            try { PlayerPrefs.SetString("belvavio.account.lastName", AccountService.PlayerName); } catch { }
            SaveStore.StartNewCharacter(gender);
            createPage.SetActive(false);
            result(true);
        }

        private static readonly Color Selected = new Color(1f, 0.86f, 0.42f, 1);
        private static readonly Color Idle = new Color(0.62f, 0.66f, 0.8f, 0.85f);

        /// <summary>
        /// Cheer plays only when the gender actually changes, so tapping the selected card again
        /// does not replay it.
        /// </summary>
        private void ChooseGender(string g)
        {
            var changed = gender != g;
            gender = g;
            if (femaleFrame != null) femaleFrame.color = g == "female" ? Selected : Idle;
            if (maleFrame != null) maleFrame.color = g == "male" ? Selected : Idle;
            ShowGender(g);
            if (changed && stage != null) stage.Cheer();
        }

        private void ShowGender(string g)
        {
            if (stage == null || catalog == null) return;
            stage.Show(catalog.DefaultFor(g));
        }

        /// <summary>
        /// Steps on unscaled time, so it runs even with Time.timeScale at 0, and finishes on the
        /// exact target alpha; with no CanvasGroup it ends at once.
        /// </summary>
        private IEnumerator Fade(float from, float to, float seconds)
        {
            if (group == null) yield break;
            for (var t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                group.alpha = Mathf.Lerp(from, to, t / seconds);
                yield return null;
            }
            group.alpha = to;
        }

        /// <summary>
        /// Moves the input sideways by sin(t·60)·10 units, damped linearly to zero over 0.35 s. At
        /// t = 0.175 s the amplitude is 5. The start position is restored at the end.
        /// </summary>
        private static IEnumerator Shake(RectTransform rt)
        {
            if (rt == null) yield break;
            var origin = rt.anchoredPosition;
            for (var t = 0f; t < 0.35f; t += Time.unscaledDeltaTime)
            {
                rt.anchoredPosition = origin + new Vector2(Mathf.Sin(t * 60) * 10 * (1 - t / 0.35f), 0);
                yield return null;
            }
            rt.anchoredPosition = origin;
        }
    }
}
