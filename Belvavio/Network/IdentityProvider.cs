namespace Belvavio.Network
{
    /// <summary>External identity a player can attach to their account.</summary>
    public enum IdentityProvider
    {
        /// <summary>
        /// Values are explicit. AuthConfig treats anything other than Apple as Google.
        /// </summary>
        Google = 0,
        Apple = 1,
    }
}
