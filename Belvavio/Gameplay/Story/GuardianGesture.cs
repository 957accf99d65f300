namespace Belvavio.Gameplay.Story
{
    /// <summary>
    /// The guardian's gesture while the guide page stands.
    /// </summary>
    public enum GuardianGesture { Idle, Welcome, Present }
}
