// Stand-in for Unity.Services.Authentication (Unity Services are not available here): anonymous sign-in with a player id kept in PlayerPrefs; no Google/Apple provider.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Authentication
{
    public static class AuthenticationErrorCodes
    {
        public const int ClientInvalidUserState = 10000;
        public const int AccountAlreadyLinked = 10003;
        public const int InvalidProvider = 10008;
    }

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message) : base(errorCode, message) { }
    }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
        Task SignInWithGoogleAsync(string idToken);
        Task SignInWithAppleAsync(string idToken);
        Task LinkWithGoogleAsync(string idToken);
        Task LinkWithAppleAsync(string idToken);
        void SignOut(bool clearCredentials = false);
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new LocalAuthentication();

        // A new play session starts signed out; the player id stays in PlayerPrefs.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void NewSession() => Instance.SignOut();

        sealed class LocalAuthentication : IAuthenticationService
        {
            const string PlayerIdKey = "unity.services.playerId";

            public bool IsSignedIn { get; private set; }
            public string PlayerId { get; private set; }

            public Task SignInAnonymouslyAsync()
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                    return Task.FromException(new AuthenticationException(AuthenticationErrorCodes.ClientInvalidUserState,
                        "Unity Services are not initialized: call UnityServices.InitializeAsync() first"));
                if (IsSignedIn)
                    return Task.FromException(new AuthenticationException(AuthenticationErrorCodes.ClientInvalidUserState,
                        "The player is already signed in"));
                string id = PlayerPrefs.GetString(PlayerIdKey, "");
                if (string.IsNullOrEmpty(id))
                {
                    // The id is made locally as a 32-digit hex GUID, whereas the real service gets
                    // the player id from its server.
                    id = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString(PlayerIdKey, id);
                    PlayerPrefs.Save();
                }
                PlayerId = id;
                IsSignedIn = true;
                // The task comes back already complete with no network call, unlike the real
                // service, whose sign-in finishes only after a server request.
                return Task.CompletedTask;
            }

            public Task SignInWithGoogleAsync(string idToken) => NoProvider("Google");
            public Task SignInWithAppleAsync(string idToken) => NoProvider("Apple");
            public Task LinkWithGoogleAsync(string idToken) => NoProvider("Google");
            public Task LinkWithAppleAsync(string idToken) => NoProvider("Apple");

            static Task NoProvider(string provider)
                => Task.FromException(new AuthenticationException(AuthenticationErrorCodes.InvalidProvider,
                    provider + " sign-in is not available: no identity provider is connected here"));

            public void SignOut(bool clearCredentials = false)
            {
                IsSignedIn = false;
                PlayerId = null;
                if (clearCredentials)
                {
                    PlayerPrefs.DeleteKey(PlayerIdKey);
                    PlayerPrefs.Save();
                }
            }
        }
    }
}
