using System.Threading.Tasks;
using UnityEngine;

using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.CloudSave;

namespace Belvavio.Network
{
    /// <summary>Result of downloading the save from Cloud Save.</summary>
    public sealed class CloudDownload
    {
        public bool Ok;
        // null json + Ok == fresh account. Ok false == a transport/auth error.
        public string Json;
        public string Error;
    }

    /// <summary>
    /// Cloud Save sign-in and save transfer.
    ///
    /// Signs the player in anonymously, can attach a Google / Apple identity to
    /// that account, and loads / stores a single save entry in the player's
    /// Cloud Save data.
    /// </summary>
    public static class CloudSync
    {
        public const string SaveKey = "belvavio_save";

        /// <summary>
        /// One shared sign-in task, so concurrent callers await the same attempt instead of each
        /// starting their own.
        /// </summary>
        static Task<bool> initTask;

        public static bool Ready { get; private set; }
        public static string LastError { get; private set; }
        /// <summary>
        /// Empty until sign-in has succeeded.
        /// </summary>
        public static string PlayerId => Ready ? AuthenticationService.Instance.PlayerId : "";

        /// <summary>
        /// SubsystemRegistration runs at the start of every play session even without a domain
        /// reload, so a stale task or Ready flag cannot carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            initTask = null;
            Ready = false;
            LastError = null;
        }

        public static Task<bool> InitAsync()
        {
            // Ready cached from an earlier sign-in can be stale — re-check before
            // reusing it.
            if (Ready && (UnityServices.State != ServicesInitializationState.Initialized ||
                          !AuthenticationService.Instance.IsSignedIn))
            {
                Ready = false;
                initTask = null;
            }
            // An in-flight or successful task is reused; a finished one that left Ready false is
            // replaced, so the next call retries.
            if (initTask == null || (initTask.IsCompleted && !Ready))
                initTask = DoInit();
            return initTask;
        }

        static async Task<bool> DoInit()
        {
            try
            {
                if (UnityServices.State == ServicesInitializationState.Uninitialized)
                    await UnityServices.InitializeAsync();

                if (!AuthenticationService.Instance.IsSignedIn)
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();

                // The session is mirrored into PlayerPrefs, which the browser holds
                // only in memory until saved. Persist now (and on a loop, see
                // WebStorageFlush) so a kill between play sessions keeps the account.
                WebStorageFlush.FlushNow();

                // Set only after the flush, so Ready implies the session was at least offered to
                // storage.
                Ready = true;
                LastError = null;
                return true;
            }
            catch (System.Exception e)
            {
                Ready = false;
                LastError = e.Message;
                Debug.LogWarning("[Belvavio] Cloud sign-in failed: " + e.Message);
                return false;
            }
        }

        public sealed class ConnectResult
        {
            public ConnectOutcome Outcome;
            public string Error;
        }

        public enum ConnectOutcome { Linked, Switched, Failed }

        /// <summary>
        /// Attaches a real identity to the account this device is already playing on,
        /// keeping the same PlayerId. If that Google/Apple account already belongs to
        /// ANOTHER Belvavio account, it is switched to instead — one identity cannot be
        /// attached to two accounts.
        /// </summary>
        public static async Task<ConnectResult> ConnectAsync(IdentityProvider provider, string idToken)
        {
            // An empty token fails here, before any service initialisation or network call.
            if (string.IsNullOrEmpty(idToken))
                return new ConnectResult { Outcome = ConnectOutcome.Failed, Error = Loc.T("ไม่มีโทเคน", "No token") };

            if (!await InitAsync())
                return new ConnectResult { Outcome = ConnectOutcome.Failed, Error = LastError };

            var auth = AuthenticationService.Instance;
            try
            {
                if (provider == IdentityProvider.Google) await auth.LinkWithGoogleAsync(idToken);
                else await auth.LinkWithAppleAsync(idToken);
                WebStorageFlush.FlushNow();
                return new ConnectResult { Outcome = ConnectOutcome.Linked };
            }
            catch (AuthenticationException ex) when (ex.ErrorCode == AuthenticationErrorCodes.AccountAlreadyLinked)
            {
                // Already linked to another player: sign into that account instead.
            }
            catch (System.Exception ex)
            {
                LastError = ex.Message;
                Debug.LogWarning("[Belvavio] Account link failed: " + ex.Message);
                return new ConnectResult { Outcome = ConnectOutcome.Failed, Error = ex.Message };
            }

            // Reached only when the identity already belongs to another account. Clearing
            // credentials drops this device's anonymous session, and signing in with the same
            // token moves to that account, so PlayerId changes.
            try
            {
                auth.SignOut(true);
                if (provider == IdentityProvider.Google) await auth.SignInWithGoogleAsync(idToken);
                else await auth.SignInWithAppleAsync(idToken);
                WebStorageFlush.FlushNow();
                // initTask still holds the earlier successful task, which InitAsync keeps reusing
                // while signed in.
                Ready = true;
                return new ConnectResult { Outcome = ConnectOutcome.Switched };
            }
            catch (System.Exception ex)
            {
                // The old session was already signed out, so both are reset and the next InitAsync
                // does a fresh anonymous sign-in.
                Ready = false;
                initTask = null;
                LastError = ex.Message;
                return new ConnectResult { Outcome = ConnectOutcome.Failed, Error = ex.Message };
            }
        }

        public static async Task<CloudDownload> DownloadAsync()
        {
            if (!await InitAsync())
                return new CloudDownload { Ok = false, Error = LastError };

            try
            {
                var data = await CloudSaveService.Instance.Data.Player
                    .LoadAsync(new System.Collections.Generic.HashSet<string> { SaveKey });
                // A missing key is a fresh account: Ok with null Json, kept distinct from a load
                // error.
                if (data.TryGetValue(SaveKey, out var item))
                    return new CloudDownload { Ok = true, Json = item.Value.GetAs<string>() };
                return new CloudDownload { Ok = true, Json = null };
            }
            catch (System.Exception ex)
            {
                LastError = ex.Message;
                Debug.LogWarning("[Belvavio] Cloud load failed: " + ex.Message);
                return new CloudDownload { Ok = false, Error = ex.Message };
            }
        }

        public static async Task<bool> UploadAsync(string json)
        {
            // Null or empty input is rejected before any upload, so it can never overwrite the
            // stored save.
            if (string.IsNullOrEmpty(json)) return false;
            if (!await InitAsync()) return false;

            try
            {
                // The whole save is one key, so each upload replaces it entirely.
                await CloudSaveService.Instance.Data.Player.SaveAsync(
                    new System.Collections.Generic.Dictionary<string, object> { { SaveKey, json } });
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = ex.Message;
                Debug.LogWarning("[Belvavio] Cloud save failed: " + ex.Message);
                return false;
            }
        }
    }
}
