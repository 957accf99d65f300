/*
 * Checks that lines passed to GameMessages.Post reach ToastView. The view shows them one at a time
 * on its label and disables the label once nothing is left.
 */
using Belvavio.Gameplay.Save;
using Belvavio.UI.HUD;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Belvavio.Tests.World.Build;

namespace Belvavio.Tests.World
{
    public class ToastTests
    {
        [Fact]
        public void PostedLinesShowOneAtATimeThenTheToastHides()
        {
            Text label = null;
            Play.Boot("Belvavio_Capital", () => Add<ToastView>("Toast", "label", label = Add<Text>("Label"), "background", Add<Image>("Bg")));
            EngineHost.Step();
            Assert.False(label.enabled);
            // Six posts arrive in one frame. The view should open on the second, advance to the
            // fifth, and then hide, so the empty post never keeps the label up.
            foreach (var line in new[] { "1", "2", "3", "4", "5", "" }) GameMessages.Post(line);
            EngineHost.Step();
            Assert.Equal((true, "2"), (label.enabled, label.text));
            EngineHost.Run(2.6f);
            Assert.Equal("3", label.text);
            EngineHost.Run(5.1f);
            Assert.Equal("5", label.text);
            EngineHost.Run(2.6f);
            Assert.False(label.enabled);
            Assert.Empty(Play.Errors);
        }
    }
}
