/*
 * Builds the game menu in two columns: party and quick items on the left, settings on the right.
 * Team moves go through the scene's PartyFieldController. Quick item slots cycle through
 * QuickItemBar.Assignable and are written to the save. Frame rate is stored in PlayerPrefs under
 * FpsKey, and volumes are set on GameAudio. Most handlers end by calling Refresh, so the rows are
 * rebuilt with the values just stored.
 */
using Belvavio.Gameplay.Audio;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;
using Belvavio.UI.Guide;
using Belvavio.UI.HUD;
using UnityEngine;

namespace Belvavio.UI.Menus
{
    /// <summary>
    /// The map menu: the Monster Box, quick items 1–5, frame rate, music and effects volume,
    /// language, and the user manual that replays the tutorial.
    /// </summary>
    public sealed class GameMenuPanel : MenuPanel<GameMenuPanel>
    {
        const string FpsKey = "belvavio.fps";

        protected override int Columns => 2;
        protected override string Title => Loc.T("เมนู", "Menu");

        protected override void Fill()
        {
            // The Monster Box section appears only when a PartyFieldController exists in the
            // scene.
            var party = Object.FindAnyObjectByType<PartyFieldController>();
            if (party != null)
            {
                Line(0, Loc.T("ตู้เก็บมอนสเตอร์", "Monster Box"), true);
                for (int i = 0; i < party.SlotCount; i++)
                {
                    string id = party.GetMemberId(i);
                    // Empty team slots get no row.
                    if (id == null) continue;
                    // Copies the index so each button's lambda keeps its own slot. Capturing i
                    // would give every button the value left after the loop.
                    int slot = i;
                    Btn(Line(0, party.SpeciesName(id)), Loc.T("เก็บเข้าตู้", "To Box"), () => ShowMoveResult(party.MoveToBox(slot, out string why), why));
                }
                foreach (string id in party.StoredMembers)
                    Btn(Line(0, party.SpeciesName(id) + Loc.T("  (ในตู้)", "  (in the Box)")), Loc.T("เข้าทีม", "To Team"),
                        () => ShowMoveResult(party.MoveToTeam(id, out string why), why));
            }
            var session = SaveSession.Instance;
            if (session != null)
            {
                Line(0, Loc.T("ไอเทมด่วน", "Quick items"), true);
                var quick = session.Data.quickItems;
                // Stops at whichever is shorter: the bar's slot count or the saved list.
                for (int i = 0; i < QuickItemBar.SlotCount && i < quick.Count; i++)
                {
                    int slot = i;
                    Btn(Line(0, (i + 1) + "   " + QuickItemBar.NameOf(quick[i])), Loc.T("เปลี่ยน", "Change"), () => NextQuick(slot));
                }
            }

            Line(1, Loc.T("ตั้งค่า", "Settings"), true);
            // With nothing stored, the label shows 30 on mobile and 60 elsewhere. Only SetFps
            // actually applies a rate.
            var fps = Line(1, Loc.T("เฟรมเรต ", "Frame rate ") + PlayerPrefs.GetInt(FpsKey, Application.isMobilePlatform ? 30 : 60));
            Btn(fps, "60", () => SetFps(60));
            // Slot 1 places the 30 button just left of the 60 button.
            Btn(fps, "30", () => SetFps(30), 1);
            Volume(Loc.T("เพลง ", "Music "), GameAudio.MusicVolume, v => GameAudio.MusicVolume = v);
            Volume(Loc.T("เอฟเฟกต์ ", "Effects "), GameAudio.SfxVolume, v => GameAudio.SfxVolume = v);
            var lang = Line(1, Loc.T("ภาษา", "Language"));
            Btn(lang, "English", () => Loc.Set(Language.English));
            Btn(lang, "ไทย", () => Loc.Set(Language.Thai), 1);
            Btn(Line(1, Loc.T("คู่มือผู้เล่น", "User manual")), Loc.T("เปิด", "Open"), () =>
            {
                SetOpen(false);
                TutorialGuide.Restart();
            });
        }

        void ShowMoveResult(bool ok, string why)
        {
            Refresh();
            Say(ok ? "" : why);
        }

        void NextQuick(int slot)
        {
            var quick = SaveSession.Instance.Data.quickItems;
            // IndexOf gives -1 for an empty or unknown entry, so the next press picks the first
            // assignable item. After the last item the slot becomes empty. With three assignable
            // ids: index 2 gives at 3, which is past the end, so the slot becomes "".
            int at = System.Array.IndexOf(QuickItemBar.Assignable, quick[slot]) + 1;
            quick[slot] = at < QuickItemBar.Assignable.Length ? QuickItemBar.Assignable[at] : "";
            // Keeps the live bar in step with the save when one exists.
            if (QuickItemBar.Instance != null) QuickItemBar.Instance.SetItem(slot, quick[slot]);
            SaveSession.Instance.Persist();
            Refresh();
        }

        void SetFps(int fps)
        {
            PlayerPrefs.SetInt(FpsKey, fps);
            PlayerPrefs.Save();
            Application.targetFrameRate = fps;
            Refresh();
        }

        void Volume(string name, float value, System.Action<float> set)
        {
            var line = Line(1, name + Mathf.RoundToInt(value * 100f) + "%");
            // Steps move by a tenth; for example 0.7 becomes round(7+1)/10 = 0.8. The value was
            // captured when the row was built, so Refresh must rebuild the row before the next
            // press.
            Btn(line, "+", () => { set(Mathf.Round(value * 10f + 1f) / 10f); PlayerPrefs.Save(); Refresh(); });
            Btn(line, "−", () => { set(Mathf.Round(value * 10f - 1f) / 10f); PlayerPrefs.Save(); Refresh(); }, 1);
        }
    }
}
