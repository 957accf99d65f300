/*
 * Drives party handling through the HUD. Slot buttons swap the active partner, and a Bond Tonic
 * rescues a partner near exhaustion. A second faint passes control to the next member and costs
 * the tamer HP. The Control button hands the movement stick between the tamer and the partner.
 * Tests add members through the save callback, act by clicking or pressing keys, and poll with
 * Play.Until.
 */
using Belvavio.Gameplay.Party;
using UnityEngine;
using Xunit;

namespace Belvavio.Tests.Combat
{
    public class PartyTests
    {
        [Fact]
        public void SlotButtonsSwapOnCooldownATonicRescuesAndAFaintGoesToTheNextAndGrievesTheTamer()
        {
            // Owning aquapup alongside Embit gives Slot1 a member to swap in.
            using var f = new Field(save: d => d.ownedMembers.Add("aquapup"), wildAt: 30f);
            f.Click("Slot1");
            Assert.True(Play.Until(() => f.Text("PartnerName") == "Aquapup" && !f.Party.IsSwapping, 2f));
            // Slot0 pressed straight after a swap does nothing. The partner stays Aquapup, and
            // Slot0's chip shows a one-decimal cooldown such as 1.4.
            f.Click("Slot0");
            EngineHost.Step();
            Assert.Equal("Aquapup", f.Text("PartnerName"));
            Assert.Matches(@"^1\.\d$", f.Text("Slot0Chip"));

            var aquapup = f.Partner;
            // Damage equal to full HP leaves Aquapup in a rescue window. Slot1's chip reads "Help!
            // 5s" and a message asks for a Bond Tonic.
            aquapup.ApplyDamage(f.Wild, aquapup.Hp);
            EngineHost.Step();
            Assert.Equal("Help! 5s", f.Text("Slot1Chip"));
            Assert.Contains("Aquapup is near exhaustion! Use a Bond Tonic", f.Messages);
            Assert.True(ItemUseService.Instance.Use("bond_tonic"));
            EngineHost.Step();
            // The tonic brings Aquapup back at 41 of 100 HP.
            Assert.Equal("41 / 100", f.Text("PartnerHp"));

            // A second faint cannot be rescued, and the tonic is refused. Within 6 s Embit takes
            // over and an uncaptured aquapup egg appears in the save. The tamer drops from 200 to
            // 160 HP, and Slot1 stays disabled, so clicking it changes nothing.
            aquapup.ApplyDamage(f.Wild, aquapup.Hp);
            Assert.False(ItemUseService.Instance.Use("bond_tonic"));
            Assert.True(Play.Until(() => f.Text("PartnerName") == "Embit", 6f));
            Assert.Contains(f.Save.eggs, e => e.memberId == "aquapup" && !e.captured);
            EngineHost.Step();
            Assert.Equal("160 / 200", f.Text("TamerHp"));
            Assert.Contains("The Tamer grieves as Aquapup falls  HP -40", f.Messages);
            Assert.False(f.Button("Slot1").interactable);
            f.Click("Slot1");
            EngineHost.Run(1f);
            Assert.Equal("Embit", f.Text("PartnerName"));
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }

        [Fact]
        public void ControlButtonHandsTheStickToThePartnerAndBackWhileTheOtherFollows()
        {
            using var f = new Field(wildAt: 40f);
            var partner = f.Partner;
            EngineHost.Step();
            Assert.Equal("Control partner", f.Text("ControlLabel"));
            f.Click("Control");
            EngineHost.Step();
            Assert.Equal("Control Tamer", f.Text("ControlLabel"));
            // After the switch, Switcher.Mover drives the partner. The tamer follows and must end
            // within 3.5 units of it.
            Assert.True(f.Switcher.Mover.MoveTo(new Vector3(10f, 0f, 0f), out _));
            Assert.True(Play.Until(() => Vector3.Distance(partner.transform.position, new Vector3(10f, 0f, 0f)) < 0.5f
                && Vector3.Distance(f.TamerBody.transform.position, partner.transform.position) < 3.5f, 6f));

            // Q gives control back to the tamer. The mover now drives the tamer, and the partner
            // follows to within 2.5 units.
            new UnityEngine.InputSystem.InputTestFixture().Press(UnityEngine.InputSystem.Keyboard.current.qKey);
            EngineHost.Step();
            Assert.Equal("Control partner", f.Text("ControlLabel"));
            Assert.True(f.Switcher.Mover.MoveTo(new Vector3(-10f, 0f, 0f), out _));
            Assert.True(Play.Until(() => Vector3.Distance(f.TamerBody.transform.position, new Vector3(-10f, 0f, 0f)) < 0.5f
                && Vector3.Distance(f.TamerBody.transform.position, partner.transform.position) < 2.5f, 8f));

            f.Click("Control");
            // Exhausting the controlled partner returns the stick to the tamer with a message. A
            // further Control click is then refused.
            partner.ApplyDamage(f.Wild, partner.Hp);
            EngineHost.Step();
            Assert.Equal("Control partner", f.Text("ControlLabel"));
            Assert.Contains("Your partner is exhausted. Back to controlling the Tamer", f.Messages);
            f.Click("Control");
            Assert.Contains("You can't control your partner right now", f.Messages);
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }
    }
}
