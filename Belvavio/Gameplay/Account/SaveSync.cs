/*
 * Keeps the local save file and its cloud copy in step through a singleton created lazily and kept
 * across scenes. SyncAtLogin must run first: it downloads the cloud save, keeps the newer of the
 * two versions, and only at its end sets loginSyncDone, which MarkDirty requires, so edits made
 * before then are dropped and a new device cannot upload its save over the cloud one. After that
 * MarkDirty notes when edits began, Update pushes the file once PushDelaySeconds have passed, and
 * pause or quit push earlier. Status holds the last outcome in both languages.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Save;
using Belvavio.Network;

namespace Belvavio.Gameplay.Account
{
    /// <summary>
    /// ซิงก์เซฟขึ้นคลาวด์โดยผูกกับ playerId ที่ Google/Apple ให้มา
    /// ทำให้ได้มอนสเตอร์เดิมเมื่อเล่นบนเครื่องใหม่
    /// </summary>
    public sealed class SaveSync : MonoBehaviour
    {
        /// <summary>
        /// Only the first unsent edit sets dirtySince, so edits at 0 s and 15 s are uploaded
        /// together at 20 s.
        /// </summary>
        const float PushDelaySeconds = 20f; // รวมการบันทึกรัว ๆ ให้เหลือครั้งเดียว
        /// <summary>
        /// Applies to both the download and each upload; when it runs out the task is left running
        /// and treated as failed.
        /// </summary>
        const float TimeoutSeconds = 12f;

        static SaveSync instance;
        static string statusTh = "ออฟไลน์";
        static string statusEn = "Offline";

        bool dirty;
        float dirtySince;
        bool pushing;
        bool loginSyncDone;

        /// <summary>สถานะล่าสุด ตามภาษาของเกม</summary>
        public static string Status => Loc.T(statusTh, statusEn);

        static void SetStatus(string th, string en) { statusTh = th; statusEn = en; }

        public static bool Online => CloudSync.Ready;

        /// <summary>
        /// Creates a hidden "~SaveSync" object on first use, so the static methods work without a
        /// scene setup.
        /// </summary>
        static SaveSync Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("~SaveSync");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<SaveSync>();
                }
                return instance;
            }
        }

        /// <summary>ผู้เล่นแก้เซฟในเครื่อง — หน่วงแล้วดันขึ้นคลาวด์</summary>
        public static void MarkDirty()
        {
            // Edits before the login sync finishes, or while the cloud is not ready, are not
            // queued; they only reach the cloud with the next push.
            if (!CloudSync.Ready || !Instance.loginSyncDone) return;
            if (!Instance.dirty) Instance.dirtySince = Time.realtimeSinceStartup;
            Instance.dirty = true;
        }

        /// <summary>
        /// ตอนเข้าเล่น: เลือกเซฟฉบับที่ใหม่กว่าระหว่างในเครื่องกับคลาวด์
        /// และป้องกันไม่ให้เครื่องใหม่เขียนทับคลาวด์ก่อนจะโหลดเสร็จ
        /// </summary>
        public static IEnumerator SyncAtLogin(Action<string> report)
        {
            var self = Instance;
            // Reset so that edits made during this sync are ignored until a version has been
            // chosen.
            self.loginSyncDone = false;
            report?.Invoke(Loc.T("กำลังเชื่อมต่อคลาวด์...", "Connecting to the cloud..."));

            Task<CloudDownload> task = CloudSync.DownloadAsync();
            float start = Time.realtimeSinceStartup;
            while (!task.IsCompleted && Time.realtimeSinceStartup - start < TimeoutSeconds) yield return null;

            // A timeout, fault, null result or failed download all fall back to the local save;
            // loginSyncDone is still set so later edits can be pushed once the cloud is ready.
            if (!task.IsCompleted || task.IsFaulted || task.Result == null || !task.Result.Ok)
            {
                SetStatus("ออฟไลน์ (ใช้เซฟในเครื่อง)", "Offline (using local save)");
                report?.Invoke(Status);
                self.loginSyncDone = true;
                yield break;
            }

            CloudDownload cloud = task.Result;
            SaveData local = SaveStore.Peek();
            SaveData remote = null;

            if (!string.IsNullOrEmpty(cloud.Json))
            {
                // A cloud save that does not parse is treated like no cloud save at all, so the
                // local one is kept and then uploaded over it.
                try { remote = JsonUtility.FromJson<SaveData>(cloud.Json); remote?.Upgrade(); }
                catch (Exception ex)
                {
                    Debug.LogWarning("[Belvavio] Cloud save unreadable, keeping the local one: " + ex.Message);
                    remote = null;
                }
            }

            // Four cases: only local exists, upload it; only cloud exists, write it to disk; both
            // exist, keep the newer; neither exists, nothing to move.
            if (remote == null && local != null)
            {
                // ยังไม่เคยอัปโหลด: ส่งของในเครื่องขึ้นก่อน
                SetStatus("ออนไลน์ · อัปโหลดเซฟแรกแล้ว", "Online · First save uploaded");
                self.StartCoroutine(self.Push());
            }
            else if (remote != null && local == null)
            {
                WriteLocal(cloud.Json);
                SetStatus("ออนไลน์ · ดึงเซฟจากคลาวด์แล้ว", "Online · Save downloaded from the cloud");
            }
            else if (remote != null && local != null)
            {
                if (IsNewer(remote, local))
                {
                    // The local file is copied to a timestamped backup before the cloud version
                    // replaces it; if the copy fails the download is written anyway.
                    try { File.Copy(SaveStore.PathOnDisk, SaveStore.PathOnDisk + ".bak-cloud-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); }
                    catch { }
                    WriteLocal(cloud.Json);
                    SetStatus("ออนไลน์ · ใช้เซฟจากคลาวด์ (ใหม่กว่า)", "Online · Using the cloud save (newer)");
                }
                else if (IsNewer(local, remote))
                {
                    SetStatus("ออนไลน์ · เซฟในเครื่องใหม่กว่า อัปโหลดแล้ว", "Online · Local save was newer, uploaded");
                    self.StartCoroutine(self.Push());
                }
                else
                    SetStatus("ออนไลน์ · เซฟตรงกันแล้ว", "Online · Saves in sync");
            }
            else
                SetStatus("ออนไลน์", "Online");

            report?.Invoke(Status);

            self.loginSyncDone = true;
        }

        /// <summary>ฉบับไหนใหม่กว่าเชื่อได้มากกว่า ดูจาก lastSeen แล้วค่อย tamer level</summary>
        static bool IsNewer(SaveData a, SaveData b)
        {
            // Times within 2 s count as equal: if a is 1 s later than b, the tamer level decides;
            // if a is 3 s later, a wins. With equal levels or a missing tamer both calls return
            // false.
            const long tickSlack = 2 * TimeSpan.TicksPerSecond; // 2 วินาที
            if (a.lastSeenUtcTicks > b.lastSeenUtcTicks + tickSlack) return true;
            if (b.lastSeenUtcTicks > a.lastSeenUtcTicks + tickSlack) return false;
            return a.tamer != null && b.tamer != null && a.tamer.level > b.tamer.level;
        }

        static void WriteLocal(string json)
        {
            try
            {
                // The JSON is written to a temporary file first, so a failed write leaves the
                // existing save in place.
                string tmp = SaveStore.PathOnDisk + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(SaveStore.PathOnDisk)) File.Delete(SaveStore.PathOnDisk);
                File.Move(tmp, SaveStore.PathOnDisk);
            }
            catch (Exception ex) { Debug.LogWarning("[Belvavio] Could not write the downloaded save: " + ex.Message); }
        }

        void Update()
        {
            if (dirty && !pushing && Time.realtimeSinceStartup - dirtySince >= PushDelaySeconds)
                StartCoroutine(Push());
        }

        IEnumerator Push()
        {
            // Update, pause and SyncAtLogin can all start a push, so a second one exits while the
            // first is still running.
            if (pushing) yield break;
            pushing = true;
            // Cleared before uploading, so edits during the upload mark the save dirty again and
            // start a new delay.
            dirty = false;
            string json = null;
            try { if (File.Exists(SaveStore.PathOnDisk)) json = File.ReadAllText(SaveStore.PathOnDisk); }
            catch { }

            // With no file or an empty one nothing is uploaded and dirty stays false.
            if (!string.IsNullOrEmpty(json))
            {
                Task<bool> task = CloudSync.UploadAsync(json);
                float start = Time.realtimeSinceStartup;
                while (!task.IsCompleted && Time.realtimeSinceStartup - start < TimeoutSeconds) yield return null;
                // dirtySince keeps its old value, so Update starts the retry as soon as pushing
                // clears.
                if (!task.IsCompleted || !task.Result) dirty = true; // ลองใหม่ครั้งถัดไป
            }
            pushing = false;
        }

        /// <summary>
        /// Going to the background skips the remaining delay and pushes at once.
        /// </summary>
        void OnApplicationPause(bool paused) { if (paused && dirty && !pushing) StartCoroutine(Push()); }
        void OnApplicationQuit()
        {
            if (!dirty || !CloudSync.Ready) return;
            // The upload is started but not waited for, and any read error is ignored.
            try { if (File.Exists(SaveStore.PathOnDisk)) CloudSync.UploadAsync(File.ReadAllText(SaveStore.PathOnDisk)); }
            catch { }
        }
    }
}
