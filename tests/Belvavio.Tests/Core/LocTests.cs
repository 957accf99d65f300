/*
 * Checks that Loc.T follows the current language and falls back to the Thai text when the English
 * one is empty, and that Changed fires only on a real switch. The finally block unhooks the
 * handler and restores the language, because Loc is shared static state.
 */
using System;
using Xunit;

namespace Belvavio.Tests.Core;

public class LocTests
{
    [Fact]
    public void T_FollowsLanguageAndFallsBackToThai()
    {
        var before = Loc.Current;
        int fired = 0;
        Action onChanged = () => fired++;
        Loc.Set(Language.Thai);
        Loc.Changed += onChanged;
        try
        {
            Assert.Equal("ไทย", Loc.T("ไทย", "en"));
            Loc.Set(Language.Thai); // same language: no event
            Assert.Equal(0, fired);
            Loc.Set(Language.English);
            Assert.Equal(1, fired);
            Assert.Equal("en", Loc.T("ไทย", "en"));
            Assert.Equal("ไทย", Loc.T("ไทย", ""));
        }
        finally { Loc.Changed -= onChanged; Loc.Set(before); }
    }
}
