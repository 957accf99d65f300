/*
 * Tests BossRewards: the ThaiDay day counter, the tiered reward returned by For, and the per-boss
 * Lookup and Record on SaveData. The Tier and Get helpers reduce the results to tuples for compact
 * asserts.
 */
using System;
using Belvavio.Core.Boss;
using Belvavio.Core.Save;
using Xunit;
using static Belvavio.Core.Boss.BossRewards;

namespace Belvavio.Tests.Core;

public class BossRewardsTests
{
    [Fact]
    public void ThaiDay_TurnsAtMidnightUtcPlus7()
    {
        // 17:00 UTC on 1 January 1970 is midnight at UTC+7. So the second before is day 0 and that
        // instant is day 1.
        var t = new DateTime(1970, 1, 1, 17, 0, 0, DateTimeKind.Utc);
        Assert.Equal((0, 1), (ThaiDay(t.AddSeconds(-1)), ThaiDay(t)));
    }

    /// <summary>
    /// Every query uses 9 as the current day.
    /// </summary>
    static (string, int, int) Tier(string boss, int wins, int day) { var r = For(boss, wins, day, 9); return (r.tier, r.gold, r.exp); }

    [Fact]
    public void For_FirstThenDailyThenRepeat()
    {
        // With 0 wins the tier is first. With wins and a last day of 8 it is daily. With a last
        // day equal to 9 it is repeat, which pays no exp. Each boss has its own amounts.
        Assert.Equal(("first", 6000, 3000), Tier(SpermCell, 0, 0));
        Assert.Equal(("daily", 1000, 400), Tier(SpermCell, 3, 8));
        Assert.Equal(("repeat", 100, 0), Tier(SpermCell, 3, 9));
        Assert.Equal(("first", 40000, 8000), Tier(Pyroclast, 0, 0));
        Assert.Equal(("daily", 5000, 1000), Tier(Pyroclast, 1, 8));
        Assert.Equal(("repeat", 400, 0), Tier(Pyroclast, 1, 9));
    }

    static (int, int) Get(SaveData d, string boss) { Lookup(d, boss, out int w, out int day); return (w, day); }

    [Fact]
    public void Record_MigratesLegacyCounterAndRepeatKeepsDay()
    {
        var d = new SaveData { bossDay = 5 };
        d.stats.bosses = 3;
        // With no per-boss record, the legacy stats.bosses of 3 and bossDay of 5 are read as
        // SpermCell's wins and day.
        Assert.Equal((3, 5), Get(d, SpermCell)); // legacy fallback
        Assert.Equal((0, 0), Get(d, Pyroclast)); // only for the first boss
        // A repeat win raises SpermCell's wins to 4 but keeps day 5. Pyroclast's first win records
        // 1 win on day 9, giving two records in total.
        Record(d, Pyroclast, "first", 9);
        Record(d, SpermCell, "repeat", 9);
        Assert.Equal(((4, 5), (1, 9), 2), (Get(d, SpermCell), Get(d, Pyroclast), d.bossRecords.Count));
    }
}
