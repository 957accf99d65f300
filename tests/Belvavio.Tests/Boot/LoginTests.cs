/*
 * Drives the boot scene's login view through clicks and field edits, then checks the texts it
 * shows and the account keys it writes to PlayerPrefs. Boot wires the view through the flow
 * callback, runs an optional prepare step and then advances the engine 0.6 s. Name types into the
 * name input and confirms it. One test follows a new guest through the terms check and name
 * validation to an active server sync. The other starts from a stored guest account, signs out,
 * tries the web-only provider button and logs back in as the same guest.
 */
using Belvavio.Gameplay.Account;
using Belvavio.UI.Boot;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Belvavio.Tests.Boot
{
    public class LoginTests
    {
        /// <summary>
        /// Set by the flow callback during Boot, so each test must call Boot before touching it.
        /// </summary>
        LoginView login;

        /// <summary>
        /// The second test uses prepare to seed account keys that the view is expected to greet on
        /// its first screen.
        /// </summary>
        void Boot(System.Action<string> prepare = null)
        {
            BootScene.Flow(f => login = f.View<LoginView>("login"), prepare);
            // Advances the engine 0.6 s so the view has come up before the first click.
            EngineHost.Run(0.6f);
        }

        void Name(string name)
        {
            login.Ui<InputField>("nameInput").text = name;
            login.Click("nameConfirm");
        }

        [Fact]
        public void GuestAcceptsTermsPicksANameAndReachesTheServer()
        {
            Boot();
            login.Click("tapArea");
            Assert.True(login.Ui<GameObject>("loginBox").activeSelf);
            login.Click("guestButton");
            Assert.Equal("Please accept the Terms of Service first", login.Text("loginError"));
            login.Ui<Toggle>("termsToggle").isOn = true;
            login.Click("guestButton");
            // A one-letter name fails the length rule. The padded name that follows is expected to
            // be stored trimmed.
            Name("M");
            Assert.Equal("Name must be at least 2 characters", login.Text("nameError"));
            Name(" Mira ");
            Assert.True(Play.Until(() => ServerSync.Active));
            Assert.Equal("Online · No character yet", login.Text("welcome"));
            Assert.Equal("Mira", PlayerPrefs.GetString("belvavio.account.name"));
            Assert.StartsWith("guest-", PlayerPrefs.GetString("belvavio.account.id"));
            Assert.True(BootScene.Entered());
            Assert.Empty(Play.Errors);
        }

        [Fact]
        public void SwitchAccountSignsOutKeepsTheGuestAndGoogleAnswersWithItsError()
        {
            Boot(_ =>
            {
                // Writes five keys under the belvavio.account. prefix, the same prefix the first
                // test reads back. The boot then sees a guest who has already accepted the terms.
                foreach (var (k, v) in new[] { ("name", "Mira"), ("id", "guest-1"), ("provider", "guest"), ("terms", "1"), ("lastName", "Mira") })
                    PlayerPrefs.SetString("belvavio.account." + k, v);
                PlayerPrefs.Save();
            });
            Assert.Equal("Welcome back, Mira", login.Text("welcome"));
            login.Click("switchAccount");
            // Signing out is expected to clear the welcome line but keep the stored guest, which
            // the final id check confirms.
            Assert.Equal(("", "Signed out"), (login.Text("welcome"), login.Text("infoTitle")));
            login.Click("tapArea");
            login.Click("googleButton");
            Assert.True(Play.Until(() => login.Text("loginError") == "Google/Apple login only works on the web for now (phones need a native plugin)"));
            login.Click("guestButton");
            // The name field comes prefilled from the stored lastName key.
            Assert.Equal("Mira", login.Ui<InputField>("nameInput").text);
            login.Click("nameConfirm");
            Assert.True(Play.Until(() => ServerSync.Active));
            Assert.Equal("guest-1", PlayerPrefs.GetString("belvavio.account.id"));
        }
    }
}
