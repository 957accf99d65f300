namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// Where an egg is on its way to hatching.
    /// </summary>
    public enum EggState
    {
        /// <summary>
        /// None is 0, so an unassigned EggState reads as None.
        /// </summary>
        None,
        WaitingForNest,
        Incubating,
        Ready,
    }
}
