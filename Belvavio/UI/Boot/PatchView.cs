// Patch overlay: checking → download → patch notes → retry/offline.
// Thai with English always available; the server's URLs and notes aren't hardcoded.
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Core.Boot;
using Belvavio.Gameplay.Boot;
namespace Belvavio.UI.Boot
{
    /// <summary>
    /// Drives the boot overlay as one coroutine. Run loops over update checks and branches on the
    /// service's stage, and each prompt waits for a button press through Choose.
    /// </summary>
    public class PatchView : MonoBehaviour
    {
        [SerializeField] private CanvasGroup group;
        [SerializeField] private Text title, status, notes;
        [SerializeField] private GameObject notesBox;
        [SerializeField] private Image bar;
        [SerializeField] private Text percent;
        [SerializeField] private Button primary, secondary;
        [SerializeField] private Text primaryLabel, secondaryLabel;
        [SerializeField] private Text versionText;
        /// <summary>
        /// The button listeners set these flags, and only Choose clears them when it opens a new
        /// prompt. After Choose returns they still show the caller which button ended it.
        /// </summary>
        private bool primaryPressed, secondaryPressed;

        private void Awake()
        {
            // The click callbacks only raise flags and run no other logic. The coroutines poll the
            // flags instead.
            if (primary != null) primary.onClick.AddListener(() => primaryPressed = true);
            if (secondary != null) secondary.onClick.AddListener(() => secondaryPressed = true);
        }

        /// <summary>
        /// Shows the overlay, runs the check and any download, then hides itself again. Callers
        /// should yield on it so boot goes on only after the overlay has faded out and been
        /// deactivated.
        /// </summary>
        public IEnumerator Run(PatchConfig config)
        {
            gameObject.SetActive(true);
            if (versionText != null) versionText.text = Loc.T($"v{Application.version}  ·  ข้อมูลเกม #{PatchService.InstalledContentVersion}", $"v{Application.version}  ·  Game data #{PatchService.InstalledContentVersion}");
            yield return Fade(0, 1);
            var svc = new PatchService(config);
            // Each pass starts a fresh check. A continue restarts from checking, and the break
            // after the switch leaves the loop once a stage ends without a retry.
            while (true)
            {
                Show(Loc.T("ตรวจสอบอัพเดท", "Checking for updates"), Loc.T("กำลังตรวจสอบเวอร์ชันเกม...", "Checking game version..."));
                Buttons(null);
                // The pulse stops by itself once the stage leaves Checking, so no handle to it is
                // kept.
                StartCoroutine(Indeterminate(svc)); // bar pulses while the (small) check runs
                yield return svc.Check();
                switch (svc.Current)
                {
                    case PatchService.Stage.Maintenance:
                        Show(Loc.T("ปิดปรับปรุงชั่วคราว", "Under maintenance"), Or(svc.Manifest.maintenanceMessage, Loc.T("เซิร์ฟเวอร์กำลังปรับปรุง กรุณาลองใหม่อีกครั้งภายหลัง", "The server is under maintenance. Please try again later.")));
                        yield return Choose(Loc.T("ลองใหม่", "Retry"));
                        continue;
                    case PatchService.Stage.AppUpdateRequired:
                        Show(Loc.T("ต้องอัพเดทเกม", "Update required"), Loc.T($"เวอร์ชันของคุณ ({Application.version}) เก่าเกินไป\nกรุณาอัพเดทเป็นเวอร์ชัน {svc.Manifest.latestVersion} จากสโตร์", $"Your version ({Application.version}) is too old.\nPlease update to version {svc.Manifest.latestVersion} from the store."), svc.Manifest.notes);
                        // This loop never exits, so an outdated app stays on this screen. Each
                        // press opens the store, and the button is shown again.
                        for (; ; )
                        {
                            yield return Choose(Loc.T("ไปที่สโตร์", "Go to store"));
                            // The manifest's store URL is used first and the config's is the
                            // fallback. If both are empty, the press does nothing.
                            var url = Or(svc.Manifest.storeUrl, config != null ? config.StoreUrl : "");
                            if (!string.IsNullOrEmpty(url)) Application.OpenURL(url);
                        }
                    case PatchService.Stage.Error:
                        Show(Loc.T("ตรวจสอบอัพเดทไม่สำเร็จ", "Update check failed"), Loc.T("ไม่สามารถเชื่อมต่อเซิร์ฟเวอร์ได้\n", "Couldn't connect to the server.\n") + svc.Error);
                        yield return Choose(Loc.T("ลองใหม่", "Retry"), Loc.T("เล่นแบบออฟไลน์", "Play offline"));
                        // Retry restarts the check. Play offline leaves the switch and then the
                        // loop, so boot goes on without new content.
                        if (primaryPressed) continue;
                        break;
                    case PatchService.Stage.AskDownload:
                        var size = ByteFormat.Size(svc.DownloadBytes);
                        var wifi = svc.ShouldAskBeforeDownload ? Loc.T("\nคุณกำลังใช้อินเทอร์เน็ตมือถือ แนะนำให้เชื่อมต่อ Wi-Fi", "\nYou're on mobile data. Wi-Fi is recommended.") : "";
                        Show(Loc.T("มีอัพเดทใหม่", "New update"), Loc.T("ต้องดาวน์โหลดข้อมูลเพิ่ม " + size + wifi, "Additional download: " + size + wifi), svc.Manifest?.notes);
                        yield return Choose(Loc.T("ดาวน์โหลด", "Download"));
                        Buttons(null);
                        // DownloadProgress loops forever, so it must be stopped here once the
                        // download returns, before anything else writes to the bar.
                        var downloading = StartCoroutine(DownloadProgress(svc, size));
                        yield return svc.Download();
                        StopCoroutine(downloading);
                        // A failed download offers only Retry, which goes back through the full
                        // check rather than straight to the download.
                        if (svc.Current == PatchService.Stage.Error)
                        {
                            Show(Loc.T("ดาวน์โหลดไม่สำเร็จ", "Download failed"), svc.Error);
                            yield return Choose(Loc.T("ลองใหม่", "Retry"));
                            continue;
                        }
                        break;
                }
                break;
            }
            // Reached whenever the loop exits. The newer-version prompt is offered once, and
            // either answer lets boot continue.
            if (svc.AppUpdateAvailable)
            {
                // Soft suggestion only: never blocks play, never hijacks.
                Show(Loc.T("มีเวอร์ชันใหม่", "New version"), Loc.T("เวอร์ชัน " + svc.Manifest.latestVersion + " พร้อมให้อัพเดทแล้ว", "Version " + svc.Manifest.latestVersion + " is available."), svc.Manifest.notes);
                yield return Choose(Loc.T("อัพเดท", "Update"), Loc.T("ภายหลัง", "Later"));
                if (primaryPressed)
                {
                    var url = Or(svc.Manifest.storeUrl, config != null ? config.StoreUrl : "");
                    if (!string.IsNullOrEmpty(url)) Application.OpenURL(url);
                }
            }
            Show(Loc.T("ตรวจสอบอัพเดท", "Checking for updates"), svc.Current == PatchService.Stage.Offline ? Loc.T("เล่นแบบออฟไลน์ (ไม่ได้เชื่อมต่อเซิร์ฟเวอร์แพทช์)", "Playing offline (not connected to the patch server)") : Loc.T("เกมเป็นเวอร์ชันล่าสุดแล้ว", "The game is up to date"));
            Buttons(null);
            // Show the bar finishing.
            for (float t = 0; t < 1f; t += Time.unscaledDeltaTime / 0.9f)
            {
                SetBar(t);
                if (t > 0.45f && status != null) status.text = Loc.T("กำลังเตรียมข้อมูลเกม...", "Preparing game data...");
                yield return null;
            }
            SetBar(1);
            // Holds at 100% briefly before fading, so the full bar is seen.
            yield return new WaitForSecondsRealtime(0.25f);
            yield return Fade(1, 0);
            gameObject.SetActive(false);
        }

        // Pulse the bar while the small check runs (it has no milestones to report).
        private IEnumerator Indeterminate(PatchService svc)
        {
            var t = 0f;
            // The fill swings between 0.05 and 0.25 (0.15 ± 0.1), one cycle every 2π/4 ≈ 1.57 s.
            // The percent label is blank because there is no real figure to show.
            while (svc.Current == PatchService.Stage.Checking) { t += Time.unscaledDeltaTime; SetBar(0.15f + 0.1f * Mathf.Sin(t * 4f), false); yield return null; }
        }

        /// <summary>
        /// Mirrors svc.Progress every frame until stopped. For example, 0.374 shows as 37% in both
        /// the label and the bar's percent text.
        /// </summary>
        private IEnumerator DownloadProgress(PatchService svc, string size)
        {
            while (true)
            {
                SetBar(svc.Progress);
                if (status != null) status.text = Loc.T($"กำลังดาวน์โหลด {Mathf.RoundToInt(svc.Progress * 100)}% จาก {size}", $"Downloading {Mathf.RoundToInt(svc.Progress * 100)}% of {size}");
                yield return null;
            }
        }

        private void Show(string head, string body, string patchNotes = null)
        {
            if (title != null) title.text = head;
            if (status != null) status.text = body;
            // Null or empty notes hide the whole box and clear the text, so notes from an earlier
            // screen never linger.
            var hasNotes = !string.IsNullOrEmpty(patchNotes);
            if (notesBox != null) notesBox.SetActive(hasNotes);
            if (notes != null) notes.text = hasNotes ? patchNotes : "";
        }

        // text == null → hide that button.
        private void Buttons(string a, string b = null)
        {
            if (primary != null) primary.gameObject.SetActive(a != null);
            if (primaryLabel != null && a != null) primaryLabel.text = a;
            if (secondary != null) secondary.gameObject.SetActive(b != null);
            if (secondaryLabel != null && b != null) secondaryLabel.text = b;
        }

        private IEnumerator Choose(string a, string b = null)
        {
            Buttons(a, b);
            // The flags are cleared after the buttons appear, so a press left over from an earlier
            // prompt can't end this one.
            primaryPressed = secondaryPressed = false;
            while (!primaryPressed && !secondaryPressed) yield return null;
            // Both buttons are hidden again as soon as either one is pressed.
            Buttons(null);
        }

        private void SetBar(float v, bool showPercent = true)
        {
            if (bar != null) bar.fillAmount = Mathf.Clamp01(v);
            // The value is clamped first, so 1.2 fills the bar fully and reads 100%, and -0.1
            // reads 0%.
            if (percent != null) percent.text = showPercent ? Mathf.RoundToInt(Mathf.Clamp01(v) * 100) + "%" : "";
        }

        private IEnumerator Fade(float from, float to)
        {
            // Unscaled time keeps the 0.3 s fade running even when timeScale is zero. The final
            // assignment lands exactly on the target, because the loop stops short of t = 1.
            for (float t = 0; t < 1f; t += Time.unscaledDeltaTime / 0.3f) { if (group != null) group.alpha = Mathf.Lerp(from, to, t); yield return null; }
            if (group != null) group.alpha = to;
        }

        /// <summary>
        /// Returns the first string unless it is null or empty, in which case it returns the
        /// second.
        /// </summary>
        private static string Or(string a, string b) => string.IsNullOrEmpty(a) ? b : a;
    }
}
