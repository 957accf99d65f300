/*
 * Phases of the day from Night to Dusk, and weather states.
 */
namespace Belvavio.Core.World
{
    public enum DayPhase { Night, Dawn, Morning, Noon, Afternoon, Evening, Dusk }

    public enum Weather { Clear, Cloudy, Rain, Storm, Fog, PetalBreeze }
}
