/*
 * Runs the title screen and sign-in before play. Awake wires each button to a flag, and the Run
 * and LoginFlow coroutines poll those flags frame by frame and clear them before each wait. Run
 * fades in and waits for a tap; if nobody is signed in it runs LoginFlow, and a closed login box
 * sends it back to waiting for a tap. It then retries the cloud login, one tap per attempt, until
 * the connection is active, and fades out. LoginFlow first picks a way in (guest or a linked
 * provider, both gated on accepting the terms) and then a display name. Language changes and
 * Update refresh texts and animate the logo and tap hint alongside the coroutines.
 */
using System;
using System.Collections;
using Belvavio.Core.Boot;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Boot;
using Belvavio.Network;
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.UI.Boot
{
    /// <summary>
    /// Tap-to-start title with version + server status, and the identity prompt: a new player
    /// picks a display name; a returning player skips it. "Switch account" signs out.
    /// </summary>
    public class LoginView : MonoBehaviour
    {
        [Header("Title")]
        [SerializeField] private CanvasGroup group;
        [SerializeField] private RectTransform logo;
        [SerializeField] private Button tapArea;
        [SerializeField] private CanvasGroup tapHint;
        [SerializeField] private Text welcome;
        [SerializeField] private Text versionText;
        [SerializeField] private Button switchAccount;
        [SerializeField] private Button termsLink;
        [SerializeField] private Button privacyLink;

        [Header("Login box")]
        [SerializeField] private GameObject loginBox;
        [SerializeField] private Button guestButton;
        [SerializeField] private Button googleButton;
        [SerializeField] private Button appleButton;
        [SerializeField] private Toggle termsToggle;
        [SerializeField] private Text loginError;
        [SerializeField] private Button loginClose;

        [Header("Name box")]
        [SerializeField] private GameObject nameBox;
        [SerializeField] private InputField nameInput;
        [SerializeField] private Button nameConfirm;
        [SerializeField] private Text nameError;

        [Header("Info box (terms / privacy / coming soon)")]
        [SerializeField] private GameObject infoBox;
        [SerializeField] private Text infoTitle;
        [SerializeField] private Text infoBody;
        [SerializeField] private Button infoClose;

        private PatchConfig config;
        /// <summary>
        /// Set only by button listeners and read by the coroutines; each wait clears its flag
        /// first, so presses made before that point are ignored.
        /// </summary>
        private bool tapped, guestPressed, googlePressed, applePressed, nameConfirmed, closePressed;
        private Vector2 logoBase;
        /// <summary>
        /// Holds "guest", "google" or "apple"; the name step uses it to choose between guest and
        /// linked sign-in.
        /// </summary>
        private string chosenProvider = "guest";

        private void Awake()
        {
            if (tapArea != null) tapArea.onClick.AddListener(() => tapped = true);
            if (guestButton != null) guestButton.onClick.AddListener(() => guestPressed = true);
            if (googleButton != null) googleButton.onClick.AddListener(() => googlePressed = true);
            if (appleButton != null) appleButton.onClick.AddListener(() => applePressed = true);
            if (nameConfirm != null) nameConfirm.onClick.AddListener(() => nameConfirmed = true);
            if (loginClose != null) loginClose.onClick.AddListener(() => closePressed = true);
            if (infoClose != null) infoClose.onClick.AddListener(() => { if (infoBox != null) infoBox.SetActive(false); });
            if (switchAccount != null) switchAccount.onClick.AddListener(OnSwitchAccount);
            if (termsLink != null) termsLink.onClick.AddListener(() => Legal(true));
            if (privacyLink != null) privacyLink.onClick.AddListener(() => Legal(false));
            // Records acceptance through AccountService on each change and clears any stale
            // "accept the terms" error.
            if (termsToggle != null)
                termsToggle.onValueChanged.AddListener(v => { AccountService.AcceptTerms(v); if (loginError != null) loginError.text = ""; });
            // Caps typing at the name rule's maximum so overlong names can't be entered.
            if (nameInput != null) nameInput.characterLimit = NameRules.MaxLength;
            // Captures the resting position that Update bobs the logo around.
            if (logo != null) logoBase = logo.anchoredPosition;
            Loc.Changed += OnLanguageChanged;
        }

        private void OnDestroy() => Loc.Changed -= OnLanguageChanged;

        /// <summary>Language toggled on the title screen: refresh the texts in place.</summary>
        private void OnLanguageChanged()
        {
            ApplyVersion();
            // Once connecting has started, the welcome line carries the cloud status, and
            // overwriting it would hide that progress.
            if (!connecting) RefreshWelcome(); // keep the cloud-connect status line otherwise
        }

        /// <summary>Re-apply the version and server status line in the current language.</summary>
        private void ApplyVersion()
        {
            if (versionText == null) return;
            // Reads serverOnline, so the line stays "offline" until Run confirms an active
            // connection.
            var status = serverOnline ? Loc.T("ออนไลน์", "online") : Loc.T("ออฟไลน์", "offline");
            versionText.text = Loc.T("v" + Application.version + "  ·  เซิร์ฟเวอร์: เวลดารา-1 (" + status + ")",
                                     "v" + Application.version + "  ·  Server: Belvavio-1 (" + status + ")");
        }

        /// <summary>Returns once the player is signed in and connected to the cloud.</summary>
        public IEnumerator Run(PatchConfig cfg)
        {
            config = cfg;
            gameObject.SetActive(true);
            if (loginBox != null) loginBox.SetActive(false);
            if (nameBox != null) nameBox.SetActive(false);
            if (infoBox != null) infoBox.SetActive(false);
            serverOnline = false; // offline until ServerSync.Login succeeds
            ApplyVersion();
            // Shows the stored acceptance without firing onValueChanged, so AcceptTerms isn't
            // called again here.
            if (termsToggle != null) termsToggle.SetIsOnWithoutNotify(AccountService.TermsAccepted);
            RefreshWelcome();

            // Fades in over about 0.5 real seconds.
            for (var t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.5f)
            {
                if (group != null) group.alpha = t;
                yield return null;
            }
            if (group != null) group.alpha = 1f;

            for (;;)
            {
                // If a player is already signed in, a single tap goes straight past the login
                // boxes; after "Switch account" the next tap opens them.
                tapped = false;
                while (!tapped) yield return null;

                if (!AccountService.IsLoggedIn)
                {
                    bool done = false;
                    // The callback sets done only on a completed sign-in; closing the box leaves
                    // it false and loops back to waiting for a tap.
                    yield return LoginFlow(ok => done = ok);
                    if (!done) continue;
                }
                break;
            }

            connecting = true;
            // Prove this device can reach the cloud; the welcome line shows the progress.
            if (welcome != null) welcome.text = Loc.T("กำลังเชื่อมต่อคลาวด์...", "Connecting to the cloud...");
            for (;;)
            {
                // Each status string the cloud login reports replaces the welcome line.
                yield return ServerSync.Login(s => { if (welcome != null) welcome.text = s; });

                // There is no offline exit: the loop repeats, one tap per attempt, until
                // ServerSync is active.
                if (ServerSync.Active) break; // online: play
                // Offline — no progress can be trusted, so nobody plays on their own copy.
                if (welcome != null)
                    welcome.text = Loc.T("ต้องออนไลน์เพื่อเล่น · แตะหน้าจอเพื่อลองเชื่อมต่อใหม่", "You must be online to play · Tap the screen to reconnect");
                tapped = false;
                while (!tapped) yield return null;
            }

            // The loop above only exits when ServerSync is active, so this sets the version line
            // to online.
            serverOnline = ServerSync.Active;
            ApplyVersion();

            // Brief beat so the player registers they're in, then fade out.
            yield return new WaitForSecondsRealtime(0.8f);
            if (tapHint != null) tapHint.alpha = 0f;
            // Fades out over about 0.4 real seconds, then hides the whole view.
            for (var t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.4f)
            {
                if (group != null) group.alpha = 1f - t;
                yield return null;
            }
            gameObject.SetActive(false);
        }

        private bool serverOnline, connecting;

        /// <summary>Login box → identity pick → name box, with per-step errors.</summary>
        private IEnumerator LoginFlow(Action<bool> result)
        {
            loginBox.SetActive(true);
            if (loginError != null) loginError.text = "";
            // Clears presses left over from an earlier opening of the box, and resets the provider
            // so a previous link attempt doesn't carry over.
            guestPressed = googlePressed = applePressed = closePressed = false;
            chosenProvider = "guest";

            // 1) Pick a way in: guest, or one provider account.
            for (;;)
            {
                if (closePressed) { loginBox.SetActive(false); result.Invoke(false); yield break; }

                if (googlePressed || applePressed)
                {
                    var provider = googlePressed ? IdentityProvider.Google : IdentityProvider.Apple;
                    googlePressed = applePressed = false;
                    // When the terms aren't accepted, this branch shows the error without yielding
                    // and falls through to the guest check and the frame wait below.
                    if (termsToggle != null && !termsToggle.isOn)
                    {
                        if (loginError != null) loginError.text = Loc.T("กรุณายอมรับข้อตกลงการใช้งานก่อน", "Please accept the Terms of Service first");
                        StartCoroutine(Shake(termsToggle.transform as RectTransform));
                    }
                    else if (!AuthConfig.Configured(provider))
                    {
                        if (loginError != null) loginError.text = provider + Loc.T(" ยังไม่ได้ตั้งค่า (ใส่ค่าใน AuthConfig)", " is not set up (fill in AuthConfig)");
                    }
                    else
                    {
                        if (loginError != null) loginError.text = Loc.T("กำลังเปิดหน้าล็อกอิน ", "Opening sign-in for ") + provider + "...";
                        // Awaits the task by polling IsCompleted once per frame, so the coroutine
                        // never blocks the main thread.
                        var ask = IdTokenProvider.RequestAsync(provider);
                        while (!ask.IsCompleted) yield return null;
                        if (ask.IsFaulted || ask.Result == null || string.IsNullOrEmpty(ask.Result.Token))
                        {
                            // A fault, missing result or cancellation clears the message without
                            // an error; any other token failure shows the provider's own error
                            // text.
                            if (loginError != null)
                                loginError.text = ask.IsFaulted || ask.Result == null || ask.Result.Cancelled
                                    ? "" : ask.Result.Error;
                        }
                        else
                        {
                            if (loginError != null) loginError.text = Loc.T("กำลังเชื่อมบัญชี...", "Linking account...");
                            var connect = CloudSync.ConnectAsync(provider, ask.Result.Token);
                            while (!connect.IsCompleted) yield return null;
                            // Any fault, missing result or Failed outcome keeps the player in the
                            // box; with no result to read, a generic "Error" is shown.
                            if (connect.IsFaulted || connect.Result == null
                                || connect.Result.Outcome == CloudSync.ConnectOutcome.Failed)
                            {
                                if (loginError != null)
                                    loginError.text = Loc.T("เชื่อมบัญชีไม่สำเร็จ: ", "Couldn't link account: ") +
                                        (!connect.IsFaulted && connect.Result != null ? connect.Result.Error : Loc.T("ข้อผิดพลาด", "Error"));
                            }
                            else
                            {
                                // Passed to LoginLinked once the display name is chosen.
                                chosenProvider = provider == IdentityProvider.Google ? "google" : "apple";
                                // Switched means the provider account already had a character. The
                                // info panel explains that its save replaces this device's save,
                                // which is backed up.
                                if (connect.Result.Outcome == CloudSync.ConnectOutcome.Switched)
                                    Info(Loc.T("พบบัญชีเดิม", "Existing account found"), Loc.T("บัญชีนี้มีตัวละครอยู่แล้ว เกมจะใช้เซฟของบัญชีนั้น (เซฟเดิมในเครื่องสำรองไว้ให้)", "This account already has a character. The game will use that account's save (your old save on this device is backed up)."));
                                if (loginError != null) loginError.text = "";
                                // Leaves the pick loop with chosenProvider set; the account
                                // session itself is created in the name step.
                                break;
                            }
                        }
                    }
                }

                // Guest sign-in needs the same terms acceptance as the providers.
                if (guestPressed)
                {
                    guestPressed = false;
                    if (termsToggle != null && !termsToggle.isOn)
                    {
                        if (loginError != null) loginError.text = Loc.T("กรุณายอมรับข้อตกลงการใช้งานก่อน", "Please accept the Terms of Service first");
                        StartCoroutine(Shake(termsToggle.transform as RectTransform));
                        yield return null;
                        continue;
                    }
                    break;
                }
                yield return null;
            }
            loginBox.SetActive(false);

            // 2) Pick the display name (prefilled from last time).
            nameBox.SetActive(true);
            if (nameError != null) nameError.text = "";
            if (nameInput != null)
            {
                // Prefills the name saved under this PlayerPrefs key by an earlier successful
                // sign-in; it is empty on first run.
                nameInput.text = PlayerPrefs.GetString("belvavio.account.lastName", "");
                nameInput.ActivateInputField();
            }
            for (;;)
            {
                nameConfirmed = false;
                while (!nameConfirmed) yield return null;
                var typed = nameInput != null ? nameInput.text : "";
                // A null return means success. Any other value is an error message shown under the
                // field, and the player retries with another confirm.
                var error = chosenProvider == "guest" ? AccountService.LoginGuest(typed)
                                                      : AccountService.LoginLinked(typed, chosenProvider);
                if (error == null) break;
                if (nameError != null) nameError.text = error;
                StartCoroutine(Shake(nameInput.transform as RectTransform));
            }
            // Any exception while saving the name is swallowed, so a PlayerPrefs failure doesn't
            // block sign-in.
            try { PlayerPrefs.SetString("belvavio.account.lastName", AccountService.PlayerName); } catch { }
            nameBox.SetActive(false);
            RefreshWelcome();
            result.Invoke(true);
        }

        private void OnSwitchAccount()
        {
            // Does nothing when nobody is signed in; the button is hidden in that state anyway.
            if (!AccountService.IsLoggedIn) return;
            AccountService.Logout();
            // Clears the welcome line and hides this button, so the next tap in Run finds no
            // signed-in player and opens the login box.
            RefreshWelcome();
            // Come back to the login boxes on the next tap by showing a hint.
            Info(Loc.T("ออกจากระบบแล้ว", "Signed out"), Loc.T("แตะหน้าจอเพื่อเข้าสู่ระบบใหม่\nบัญชี Guest เก็บความคืบหน้าไว้ในเครื่องนี้ เข้าแบบ Guest อีกครั้งเพื่อเล่นต่อได้", "Tap the screen to sign in again.\nGuest progress is kept on this device. Sign in as Guest again to continue."));
        }

        private void RefreshWelcome()
        {
            bool loggedIn = AccountService.IsLoggedIn;
            if (welcome != null) welcome.text = loggedIn ? Loc.T("ยินดีต้อนรับกลับ, " + AccountService.PlayerName, "Welcome back, " + AccountService.PlayerName) : "";
            // Shows the switch button only while someone is signed in.
            if (switchAccount != null) switchAccount.gameObject.SetActive(loggedIn);
        }

        /// <summary>Open the configured web document, else show an explanatory panel.</summary>
        private void Legal(bool terms)
        {
            // With no config, or an empty link for the chosen document, the info panel explains
            // where to set the link instead.
            var url = config == null ? "" : terms ? config.termsUrl : config.privacyUrl;
            if (!string.IsNullOrEmpty(url)) { Application.OpenURL(url); return; }
            Info(terms ? Loc.T("ข้อตกลงการใช้งาน", "Terms of Service") : Loc.T("นโยบายความเป็นส่วนตัว", "Privacy Policy"),
                Loc.T("ยังไม่ได้ใส่เนื้อหา\nใส่ลิงก์หน้าเว็บของเอกสารนี้ได้ที่ PatchConfig (termsUrl / privacyUrl)",
                      "No content yet.\nSet this document's web link in PatchConfig (termsUrl / privacyUrl)."));
        }

        private void Info(string head, string body)
        {
            if (infoBox == null) return;
            infoBox.SetActive(true);
            // Above the login box, which may still be open.
            infoBox.transform.SetAsLastSibling();
            if (infoTitle != null) infoTitle.text = head;
            if (infoBody != null) infoBody.text = body;
        }

        private static IEnumerator Shake(RectTransform rt)
        {
            if (rt == null) yield break;
            var p = rt.anchoredPosition;
            for (var t = 0f; t < 0.35f; t += Time.unscaledDeltaTime)
            {
                // The horizontal wobble starts at 10 units and fades linearly to 0 over 0.35 s; at
                // t = 0.175 its amplitude is 5.
                rt.anchoredPosition = p + new Vector2(Mathf.Sin(t * 60f) * 10f * (1f - t / 0.35f), 0f);
                yield return null;
            }
            // Puts the element back at its starting position.
            rt.anchoredPosition = p;
        }

        private void Update()
        {
            var t = Time.unscaledTime;
            // Bobs the logo up to 8 units above and below its resting position.
            if (logo != null) logo.anchoredPosition = logoBase + new Vector2(0f, Mathf.Sin(t * 1.3f) * 8f);
            // Hint only while neither the login box nor the name box is showing.
            bool tapping = (loginBox == null || !loginBox.activeSelf) && (nameBox == null || !nameBox.activeSelf);
            // abs(sin) ranges from 0 to 1, so the hint pulses between alpha 0.45 and 1.0 while
            // neither box is open.
            if (tapHint != null) tapHint.alpha = tapping ? 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(t * 2.2f)) : 0f;
        }
    }
}
