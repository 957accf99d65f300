/*
 * Checks the world clock helpers on a 24-hour float day: wrapping, advancing by real time,
 * formatting, the day phases, and the sun and light curves. It also checks WeatherSchedule, which
 * picks a new weather and its duration from weights that depend on the phase.
 */
using System;
using Belvavio.Core.World;
using Xunit;
using static Belvavio.Core.World.WorldTime;

namespace Belvavio.Tests.Core;

public class WorldTests
{
    [Fact]
    public void Wrap_AdvanceAndFormat_RollOver()
    {
        // Hours wrap into 0 to 24, so 25 becomes 1 and -1 becomes 23.
        Assert.Equal((1f, 23f), (Wrap(25f), Wrap(-1f)));
        Assert.Equal(0.5f, Advance(23.5f, 60f, 24f), 4); // 24-min day: 1 real min = 1 h
        Assert.Equal(2f, Advance(26f, 999f, 0f)); // no day length: only wraps
        // The fraction becomes minutes; -0.25 wraps to 23.75, which is 23:45.
        Assert.Equal(("13:30", "23:45"), (Format(13.5f), Format(-0.25f)));
    }

    [Fact]
    public void PhaseOf_Boundaries()
    {
        // The hours test each boundary, from just before 5 through to 20.5; -19 wraps to 5 and
        // lands on Dawn.
        var at = new[] { 4.99f, 5f, 7f, 11f, 14f, 17f, 19f, 20.5f, -19f };
        Assert.Equal("Night Dawn Morning Noon Afternoon Evening Dusk Night Dawn",
            string.Join(" ", Array.ConvertAll(at, h => PhaseOf(h))));
    }

    [Fact]
    public void Sun_RisesAtSixPeaksAtNoon()
    {
        Assert.Equal(0f, SunHeight(6f), 4);
        Assert.Equal(1f, SunHeight(12f), 4);
        Assert.Equal((0f, 1f, true), (Daylight(0f), Daylight(12f), Daylight(6f) > 0f)); // light just before sunrise
        Assert.Equal((0f, true), (GoldenHour(12f), GoldenHour(6.5f) > 0.9f));
    }

    [Fact]
    public void Weather_NextNeverRepeatsAndReachesEveryOther()
    {
        // A fixed seed makes the sequence repeatable.
        var s = new WeatherSchedule(7);
        foreach (DayPhase phase in Enum.GetValues(typeof(DayPhase)))
        {
            var seen = new bool[6];
            for (int i = 0; i < 600; i++) seen[(int)s.Next(Weather.Rain, phase)] = true;
            // Index 2 is the current weather, Rain; it never comes back from 600 draws, while the
            // five other kinds all appear.
            Assert.Equal(new[] { true, true, false, true, true, true }, seen);
        }
        // Each weather is expected to last between 2 and 6 hours.
        Assert.InRange(s.NextDurationHours(), 2f, 6f);
    }

    [Fact]
    public void Weather_WeightsShiftByPhaseAndAreFreshCopies()
    {
        Assert.Equal(new float[] { 40, 22, 14, 5, 22, 13 }, WeatherSchedule.Weights(DayPhase.Dawn));
        WeatherSchedule.Weights(DayPhase.Noon)[0] = 0;
        // Weights hands back a new array each time, so writing to one leaves later calls
        // unchanged.
        Assert.Equal(40, WeatherSchedule.Weights(DayPhase.Noon)[0]);
    }
}
