namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Facial expressions a character can show.
    /// </summary>
    public enum FaceExpression { Neutral, Blink, Happy, Angry, Sad, Surprised, Hurt, Determined }
}
