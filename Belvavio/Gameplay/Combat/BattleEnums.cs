namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// How a battle is driven: by the player, partly automatic or fully automatic.
    /// </summary>
    public enum AutoMode
    {
        Manual,
        SemiAuto,
        FullAuto,
    }

    /// <summary>
    /// Values follow declaration order, so Cheer is 0 and Hex 2.
    /// </summary>
    public enum TamerSkill
    {
        Cheer,
        Guard,
        Hex,
    }
}
