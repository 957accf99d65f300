namespace Belvavio.Network
{
    /// <summary>
    /// The OAuth 2.0 *Client IDs* used to link a Google / Apple account to the
    /// anonymous player. These are client identifiers, not secrets.
    /// </summary>
    public static class AuthConfig
    {
        // Public OAuth 2.0 Client ID. No client secret ships in the build.
        public const string GoogleWebClientId = "YOUR_GOOGLE_WEB_CLIENT_ID";

        public const string AppleServicesId = "YOUR_APPLE_SERVICES_ID";
        public const string AppleRedirectUri = "https://play.example";

        /// <summary>
        /// Any value other than Apple falls through to the Google client ID, so a new provider
        /// added to the enum would silently use Google's.
        /// </summary>
        public static string ClientIdFor(IdentityProvider p)
        {
            return p == IdentityProvider.Apple ? AppleServicesId : GoogleWebClientId;
        }

        // A provider counts as configured only when its client identifier is set;
        // Apple also needs its redirect URI.
        public static bool Configured(IdentityProvider p)
        {
            return p == IdentityProvider.Apple
                ? AppleServicesId.Length > 0 && AppleRedirectUri.Length > 0
                : GoogleWebClientId.Length > 0;
        }
    }
}
