namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// Which avatar directional/click input currently drives.
    /// </summary>
    public enum ControlTarget
    {
        /// <summary>
        /// Tamer is 0, so an unset ControlTarget field defaults to Tamer.
        /// </summary>
        Tamer,
        Partner,
    }
}
