/*
 * Plays combat through the HUD in a live scene. Each test builds a disposable Field, clicks named
 * buttons or presses keys, advances the engine with EngineHost.Step, Run or Play.Until, and then
 * reads statuses, HP, popups, messages and button labels. Every test ends by asserting that
 * Play.Errors is empty, so any error logged during the run fails the test, with the errors joined
 * as the failure message.
 */
using System;
using Belvavio.Core.Combat;
using Belvavio.Gameplay.Combat;
using UnityEngine;
using Xunit;

namespace Belvavio.Tests.Combat
{
    public class FightTests
    {
        [Fact]
        public void HudSkillsHitThroughDamageMathSpendSpAndApplySupport()
        {
            using var f = new Field();
            var wild = f.Wild;
            f.Click("Hex");
            Assert.True(wild.HasStatus(StatusKind.Hex));
            Assert.Contains("Weakened!", f.Popups);

            // Hex goes on first so that the Skill1 hit below lands on a weakened target; the 1.3
            // factor in the expected range accounts for it.
            int before = wild.Hp;
            f.Click("Skill1");
            int hit = before - wild.Hp;
            int atk = f.Partner.EffectiveAttack;
            // The range runs from the lowest roll (0) to the highest roll (1) of
            // DamageMath.Compute, using the partner's effective attack, the wild's defense and a
            // multiplier of 2, with each end scaled by 1.3 and rounded. The core tests show a roll
            // of 0 giving 95% of base damage and a roll of 1 giving 105%.
            Assert.InRange(hit, (int)Math.Round(DamageMath.Compute(atk, wild.Defense, 2, 1, 0) * 1.3f), (int)Math.Round(DamageMath.Compute(atk, wild.Defense, 2, 1, 1) * 1.3f));
            Assert.Contains(hit.ToString(), f.Popups);

            f.Click("Cheer");
            Assert.True(f.Partner.HasStatus(StatusKind.Cheer));
            Assert.Contains("Fired up!", f.Popups);
            // Two steps let the HUD refresh after Hex, Skill1 and Cheer. By then Guard reads "No
            // SP", Cheer shows a 14 second cooldown and Skill1 is disabled.
            EngineHost.Step(2);
            Assert.Equal("Wild Mossling", f.Text("TargetName"));
            Assert.Equal("Lv 3", f.Text("TargetLevel"));
            Assert.Equal("No SP", f.Text("GuardName"));
            Assert.False(f.Button("Cheer").interactable);
            Assert.Equal("14", f.Text("CheerCd"));
            Assert.False(f.Button("Skill1").interactable);

            // With no SP left, Guard must be refused with a message, and the status must not be
            // applied.
            f.Click("Guard");
            Assert.False(f.Partner.HasStatus(StatusKind.Guard));
            Assert.Contains("Not enough SP for Guard", f.Messages);
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }

        [Fact]
        public void AutoButtonCyclesModesAndFullAutoEngagesEvolvesAndCastsAlone()
        {
            using var f = new Field(wildAt: 8f, wildHp: 3000);
            // Local helper that makes one click on Auto and one engine step so the label updates,
            // then returns the label text.
            string Cycle() { f.Click("Auto"); EngineHost.Step(); return f.Text("AutoLabel"); }
            Assert.Equal("AUTO : Full", Cycle());
            Assert.Equal("AUTO : Manual", Cycle());
            // The T key also advances the mode. The observed order is Full, then Manual, then Semi
            // by key, then Full again.
            new UnityEngine.InputSystem.InputTestFixture().Press(UnityEngine.InputSystem.Keyboard.current.tKey);
            EngineHost.Step();
            Assert.Equal("AUTO : Semi", f.Text("AutoLabel"));
            Assert.Equal("AUTO : Full", Cycle());
            // In Full mode, with no more input, the partner must evolve on its own (the form
            // button shows Revert) and use Skill1 (its cooldown text appears) within 20 seconds. A
            // wild HP of 3000 keeps the target alive that long.
            Assert.True(Play.Until(() => f.Text("FormLabel") == "Revert" && f.Text("Skill1Cd") != "", 20f));
            Assert.Equal("Embit Bloom", f.Text("PartnerName"));
            Assert.True(f.Wild.Hp < f.Wild.MaxHp);
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }

        [Fact]
        public void FormButtonEvolvesForTamerSpRevertsOnCooldownAndRefusesWithoutSp()
        {
            using var f = new Field(wildAt: 30f);
            EngineHost.Step();
            Assert.Equal("Embit Bloom", f.Text("FormLabel"));
            f.Click("Form");
            EngineHost.Step();
            Assert.Equal("Embit Bloom", f.Text("PartnerName"));
            Assert.Equal("Revert", f.Text("FormLabel"));
            // Evolving spends Tamer SP, leaving 20 of 60; the refusal further down names a need of
            // 40.
            Assert.Equal("20 / 60", f.Text("TamerSp"));
            f.Click("Form");
            EngineHost.Step();
            Assert.Equal("Embit", f.Text("PartnerName"));
            // After a revert, the form button shows the remaining cooldown (3.5) instead of a
            // name. It then reads "No SP" while Tamer SP is still short, and shows the form name
            // again once enough has come back.
            Assert.Equal("3.5", f.Text("FormLabel"));
            Assert.True(Play.Until(() => f.Text("FormLabel") == "No SP", 4f));
            f.Click("Form");
            Assert.Contains("Not enough Tamer SP (need 40)", f.Messages);
            Assert.True(Play.Until(() => f.Text("FormLabel") == "Embit Bloom", 5f));
            Assert.Equal("Embit", f.Text("PartnerName"));
            Assert.True(Play.Errors.Count == 0, string.Join("\n", Play.Errors));
        }
    }
}
