using System.Threading.Tasks;

namespace Belvavio.Network
{
    /// <summary>
    /// Gets a provider id-token (Google / Apple). No platform currently produces
    /// one, so a request reports why instead of showing a dialog.
    /// </summary>
    public static class IdTokenProvider
    {
        public sealed class Result
        {
            public string Token;          // null when not produced
            public string Error;          // human-readable reason when Token is null
            public bool   Cancelled;       // player closed the account chooser
        }

        /// <summary>
        /// Asks for a provider id-token. Places without a usable identity
        /// SDK get an honest "not available here" instead of a fake dialog.
        /// </summary>
        public static async Task<Result> RequestAsync(IdentityProvider provider)
        {
            // Configuration is checked first, so an unset client ID is reported instead of the
            // platform message.
            if (!AuthConfig.Configured(provider))
                return new Result { Error = Loc.T("ยังไม่ได้ตั้งค่าล็อกอิน ", "Login not set up for ") + provider.ToString() };

            // No native account UI on this platform yet. Say so plainly rather than
            // render a dialog that cannot return a token.
            await Task.Yield();
            // Every configured request ends here with no token and Cancelled left false. Callers
            // show Error as the reason.
            return new Result { Error = Loc.T("ล็อกอิน Google/Apple ใช้ได้บนเว็บเท่านั้นในตอนนี้ (มือถือต้องเพิ่มปลั๊กอินเนทีฟ)", "Google/Apple login only works on the web for now (phones need a native plugin)") };
        }
    }
}
