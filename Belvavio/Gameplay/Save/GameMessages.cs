using System;

namespace Belvavio.Gameplay.Save
{
    /// <summary>
    /// A line for the tamer, handed to whoever listens to Posted. Empty lines
    /// are dropped.
    /// </summary>
    public static class GameMessages
    {
        public static event Action<string> Posted;
        public static void Post(string text)
        {
            // With no listener the line is simply lost; nothing is queued.
            if (!string.IsNullOrEmpty(text)) Posted?.Invoke(text);
        }
    }
}
