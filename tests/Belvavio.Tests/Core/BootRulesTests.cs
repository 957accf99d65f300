/*
 * Boot-time rules that need no engine: version comparison, patch manifest gates, player name
 * validation and byte size formatting. Tests that touch global state set the language or culture
 * and restore it in finally, so other tests still see the previous value.
 */
using System.Globalization;
using Belvavio.Core.Boot;
using Xunit;

namespace Belvavio.Tests.Core;

public class BootRulesTests
{
    [Fact]
    public void VersionCompare_IsNumericPerPart()
    {
        Assert.Equal(1, VersionCompare.Compare("1.10.0", "1.9.0")); // not a string sort
        Assert.Equal(0, VersionCompare.Compare("1.2", "1.2.0"));    // missing part = 0
        Assert.Equal(0, VersionCompare.Compare("4-rc2.1", "4.1"));  // leading digits only
        // A null version ranks below 0.0.1.
        Assert.Equal(-1, VersionCompare.Compare(null, "0.0.1"));
    }

    [Fact]
    public void PatchManifest_GatesOnMinLatestAndContent()
    {
        var m = new PatchManifest { minVersion = "1.2.0", latestVersion = "1.5.0", contentVersion = 3 };
        // Each gate is checked on both sides of its boundary. Below minVersion requires an update,
        // while an equal version does not. Below latestVersion offers one. Only content versions
        // under 3 count as new.
        Assert.Equal((true, false), (m.RequiresAppUpdate("1.1.9"), m.RequiresAppUpdate("1.2.0")));
        Assert.Equal((true, false), (m.AppUpdateAvailable("1.4.0"), m.AppUpdateAvailable("1.5.0")));
        Assert.Equal((true, false), (m.HasNewContent(2), m.HasNewContent(3)));
    }

    [Theory]
    [InlineData("  Mali_2  ", null)]
    [InlineData("น้ำใจ", null)] // Thai tone marks are not letters but are allowed
    [InlineData(" a ", "Name must be at least 2 characters")]
    [InlineData("abcdefghijklm", "Name can be at most 12 characters")]
    [InlineData("ab-c", "Only letters, numbers, spaces and _ are allowed")]
    [InlineData("ab  c", "No double spaces")]
    public void NameRules_Validate(string name, string error)
    {
        var before = Loc.Current;
        // Errors are compared as English text, so the language is forced and put back even when
        // the assert fails.
        Loc.Set(Language.English);
        try { Assert.Equal(error, NameRules.Validate(name)); }
        finally { Loc.Set(before); }
    }

    [Fact]
    public void ByteFormat_PicksUnit()
    {
        var before = CultureInfo.CurrentCulture;
        // The invariant culture fixes the decimal point, so strings like "1.5 KB" match.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("1023 B", ByteFormat.Size(1023));
            Assert.Equal("1.5 KB", ByteFormat.Size(1536));
            Assert.Equal("1 MB", ByteFormat.Size(1024 * 1024));
            // 9L << 28 is 2,415,919,104 bytes, which is 2.25 × 1024³. Likewise 1536 is 1.5 × 1024,
            // and 1023 stays in bytes.
            Assert.Equal("2.25 GB", ByteFormat.Size(9L << 28));
        }
        finally { CultureInfo.CurrentCulture = before; }
    }
}
