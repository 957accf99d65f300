/*
 * Keeps the player's account in PlayerPrefs as four string entries: id, display name, sign-in
 * provider and a terms flag. The login, rename and logout methods write those entries, flush them
 * with Save and then raise Changed so listeners can refresh. The three name-taking methods check
 * the name with NameRules first; on failure they return the error text and store nothing, and on
 * success they return null. A PlayerPrefs read that throws comes back as an empty string, so
 * IsLoggedIn then reads as logged out.
 */
using System;
using UnityEngine;
using Belvavio.Core.Boot;
using Belvavio.Network;

namespace Belvavio.Gameplay.Account
{
    /// <summary>บัญชีผู้เล่น: ชื่อ และการผูก Google/Apple</summary>
    public static class AccountService
    {
        const string IdKey = "belvavio.account.id";
        const string NameKey = "belvavio.account.name";
        const string ProviderKey = "belvavio.account.provider";
        const string TermsKey = "belvavio.account.terms";

        public const string Guest = "guest";
        public const string GoogleId = "google";
        public const string AppleId = "apple";

        public static string PlayerId => Get(IdKey);
        public static string PlayerName => Get(NameKey);
        public static string Provider => Get(ProviderKey);
        /// <summary>
        /// Needs both an id and a name, so Logout, which clears only the name, is enough to log out
        /// while the id stays stored.
        /// </summary>
        public static bool IsLoggedIn => !string.IsNullOrEmpty(PlayerId) && !string.IsNullOrEmpty(PlayerName);
        public static bool TermsAccepted => Get(TermsKey) == "1";

        public static event Action Changed;

        /// <summary>
        /// Declining stores an empty string rather than deleting the key; TermsAccepted only reads
        /// true for exactly "1".
        /// </summary>
        public static void AcceptTerms(bool accepted) => Set(TermsKey, accepted ? "1" : "");

        /// <summary>เข้าเล่นแบบผู้เล่นรับเชิญ เก็บไว้ในเครื่อง</summary>
        public static string LoginGuest(string name)
        {
            string err = NameRules.Validate(name);
            if (err != null) return err;
            // A new id is made only when none is stored or the last one belonged to another
            // provider, so a returning guest keeps the same id; the new id is "guest-" plus the
            // first 12 hex digits of a GUID.
            if (string.IsNullOrEmpty(PlayerId) || Provider != Guest)
                Set(IdKey, "guest-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Set(ProviderKey, Guest);
            Set(NameKey, NameRules.Clean(name));
            Save();
            Changed?.Invoke();
            return null;
        }

        /// <summary>ผูกบัญชีสังคม: ใช้ playerId ของคลาวด์ ทำให้เล่นบนเครื่องใหม่ได้</summary>
        public static string LoginLinked(string name, string provider)
        {
            string err = NameRules.Validate(name);
            if (err != null) return err;
            string cloud = CloudSync.PlayerId;
            // Unlike a guest login, the id is always replaced: by the cloud player id when one
            // exists, otherwise by the provider name, a dash and 12 hex digits of a new GUID.
            Set(IdKey, string.IsNullOrEmpty(cloud) ? provider + "-" + Guid.NewGuid().ToString("N").Substring(0, 12) : cloud);
            Set(ProviderKey, provider);
            Set(NameKey, NameRules.Clean(name));
            Save();
            Changed?.Invoke();
            return null;
        }

        public static string Rename(string name)
        {
            string err = NameRules.Validate(name);
            if (err != null) return err;
            Set(NameKey, NameRules.Clean(name));
            Save();
            Changed?.Invoke();
            return null;
        }

        public static void Logout()
        {
            // Only the name is cleared; id and provider stay, which is what lets LoginGuest reuse
            // a previous guest id.
            Set(NameKey, "");
            Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Any PlayerPrefs failure is swallowed here, reading as "" and writing nothing.
        /// </summary>
        static string Get(string key) { try { return PlayerPrefs.GetString(key, ""); } catch { return ""; } }
        static void Set(string key, string value) { try { PlayerPrefs.SetString(key, value); } catch { } }
        static void Save() { try { PlayerPrefs.Save(); } catch { } }
    }
}
