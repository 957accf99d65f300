/*
 * Builds the game's visual effects from a text key. Build splits the key at its first colon into a
 * kind and an argument, reads the argument as an Element where it can, and dispatches to one
 * private builder per kind. Each builder creates an inactive root GameObject, passes the root's
 * transform to a set of particle layers (Ps) and animated mesh layers (FxMesh), and returns the
 * root without activating it. Disc, Ring, Column and Flash wrap the layer setups that recur, and
 * Al replaces a colour's alpha. Materials come from VfxLibrary.Instance, read again through L on
 * every use, and colours come from VfxPalette.
 */
using UnityEngine;
using Belvavio.Core.Combat;

namespace Belvavio.Gameplay.Vfx
{
    /// <summary>
    /// <b>Composed VFX</b> — each effect is several simultaneous layers (flash + rings + burst +
    /// rising column + a slow glow), in the element's colour, timed together. <br/>
    /// (Built in code, not prefabs: the timing/size/fade of the layers is authored as one.)
    /// </summary>
    internal static class VfxEffects
    {
        /// <summary>
        /// Expression-bodied, so each use reads VfxLibrary.Instance again. Every material in the
        /// builders (L.glow, L.ring, L.rune and so on) goes through this property, so the instance
        /// has to exist before any builder runs, or the first material access throws.
        /// </summary>
        private static VfxLibrary L => VfxLibrary.Instance;

        /// <summary>
        /// Returns a fresh inactive root for a recognised kind and null for any other kind, so
        /// callers must handle null. Example: "hit:fire" gives kind "hit" and arg "fire", and the
        /// effect is built in the Fire palette. "heal" has no colon, so kind is "heal" and arg is
        /// "".
        /// </summary>
        public static GameObject Build(string key)
        {
            // Only the first colon splits the key. For "line:ember:x", kind is "line" and arg is
            // "ember:x", and that arg matches no style case.
            int colon = key.IndexOf(':');
            string kind = colon < 0 ? key : key.Substring(0, colon);
            string arg = colon < 0 ? "" : key.Substring(colon + 1);
            // The parse ignores case and its bool result is discarded. If arg names no Element
            // member (for example "" or a style word), TryParse leaves e at default(Element).
            // Numeric text such as "2" also parses, even when no named member has that value.
            System.Enum.TryParse(arg, true, out Element e);

            // Kind matching is case-sensitive because it is a plain string switch. The element
            // parse and the style matching are not, so "Hit:fire" falls to default and returns
            // null.
            switch (kind)
            {
                case "hit": return Hit(e);
                case "death": return Death(e);
                // Heal, LevelUp, Cheer, Guard, Hex and the three plain capture kinds ignore the
                // parsed element, so "heal:fire" and "heal" build the same effect.
                case "heal": return Heal();
                case "levelup": return LevelUp();
                case "evolve": return Evolve(e);
                case "cheer": return Cheer();
                case "guard": return Guard();
                case "hex": return Hex();
                case "capthrow": return CaptureThrow();
                case "capok": return CaptureOk();
                case "capfail": return CaptureFail();
                // The capture-variant designs.
                case "caprune": return CapRune(e);
                case "caphand": return CapHand(e);
                case "capbeam": return CapBeam(e);
                case "capegg": return CapEgg(e);
                case "capbarrier": return CapBarrier(e);
                case "capshatter": return CapShatter(e);
                // Skill-attack VFX, styled by augment (args: head:<style>, imp:<style>, line:<style>,
                // vortex:<style>) — the style carries a distinct vocabulary per augment.
                // Element carries the colour.
                case "head": return Head(arg, e);
                // Impact receives no element, so an "imp:" key is coloured entirely by its style.
                // An unknown style returns a non-null root with no layers.
                case "imp": return Impact(arg);
                case "line": return Line(arg, e);
                case "vortex": return Vortex(arg, e);
                // The element-keyed centre impact (melee / multi-strike / generic projectile fallback).
                case "gimp": return GenericImpact(e);
                default: return null;
            }
        }

        // ============================================================ attacks / status / progression

        /// <summary>Root GameObject. Inactive so `SetActive(true)` plays the particles.</summary>
        private static GameObject Root(string name)
        {
            var go = new GameObject(name);
            // The root is deactivated before any layer is added, so every Ps and FxMesh built
            // under it stays dormant until the caller activates it. Nothing in this class
            // activates, reparents or destroys the root.
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Color is a struct, so c is a copy and the caller's colour keeps its alpha. Only the
        /// alpha changes and RGB is untouched. For example, Al(p.core, 0.9f) is the palette core at
        /// 90% alpha.
        /// </summary>
        private static Color Al(Color c, float a) { c.a = a; return c; }

        /// <summary>A flat mesh disc that grows from fromR to toR over <paramref name="life"/>,
        /// fading in and out, spinning at <paramref name="spin"/>°/s.</summary>
        static FxMesh Disc(Transform parent, string name, Material mat, Color c, float fromR, float toR,
            float life, float delay, float y, Vector3 spin, float fadeOut, float edge = 0.95f)
        {
            // The FxMesh is returned so a caller can adjust it further. CapHand uses this to set
            // baseEuler on each disc.
            var m = FxMesh.Create(parent, name, VfxMeshes.QuadFlat, mat);
            m.transform.localPosition = new Vector3(0, y, 0);
            // Each radius is doubled to a diameter and divided by edge, so a smaller edge gives a
            // larger quad for the same radius. With Ring's edge of 0.82, fromR 0.3 and toR 1.2
            // become scales of 0.6/0.82 ≈ 0.73 and 2.4/0.82 ≈ 2.93. With edge 1 they would be 0.6
            // and 2.4.
            float f0 = fromR * 2f / edge, f1 = toR * 2f / edge;
            // The Y scale stays at 1 at both ends, so only X and Z change. The disc grows or
            // shrinks flat in its own plane.
            m.scaleFrom = new Vector3(f0, 1, f0); m.scaleTo = new Vector3(f1, 1, f1);
            // fadeInFrac is fixed at 0.06 for every disc. Only the fade-out fraction, delay and
            // spin vary by caller.
            m.color = c; m.life = life; m.delay = delay; m.spin = spin; m.fadeInFrac = 0.06f; m.fadeOutFrac = fadeOut;
            return m;
        }
        /// <summary>
        /// Ring always uses L.ring, the name "ring", edge 0.82 and zero spin, so several rings
        /// under one root share the same name. The optional arguments are delay, y and fadeOut in
        /// that order. For example, LevelUp's second ring passes delay 0.22 to pulse after the
        /// first.
        /// </summary>
        static FxMesh Ring(Transform p, Color c, float fromR, float toR, float life, float delay = 0, float y = 0.07f, float fadeOut = 0.3f) =>
            Disc(p, "ring", L.ring, c, fromR, toR, life, delay, y, Vector3.zero, fadeOut, 0.82f);

        static FxMesh Column(Transform p, Material mat, Color c, float radiusFrom, float radiusTo, float height,
            float life, float y = 0, float spinY = 0, float fadeOut = 0.45f)
        {
            // Column sets no delay, so every column starts together with its root. Unlike Disc,
            // the radii go straight into the X and Z scale with no doubling or edge division.
            var m = FxMesh.Create(p, "column", VfxMeshes.Cylinder, mat);
            m.transform.localPosition = new Vector3(0, y, 0);
            // The height is the constant Y scale, so a column widens over its life but never grows
            // taller.
            m.scaleFrom = new Vector3(radiusFrom, height, radiusFrom); m.scaleTo = new Vector3(radiusTo, height, radiusTo);
            // fadeInFrac is fixed at 0.15, longer than Disc's 0.06. Spin is applied only about the
            // vertical axis.
            m.color = c; m.life = life; m.spin = new Vector3(0, spinY, 0); m.fadeInFrac = 0.15f; m.fadeOutFrac = fadeOut;
            return m;
        }

        static Ps Flash(Transform t, string name, Color c, float size, float life, float delay = 0, float y = 0)
        {
            // Flash emits one particle at time 0 on L.glow and lifts it y along the local up axis.
            // The caller's colour, size and lifetime drive it, and SizeOver(0.5, 1.25) and FadeOut
            // are the same for every flash.
            var ps = new Ps(t, name, L.glow).Burst(0, 1).Life(life).Size(size).Tint(c).SizeOver(0.5f, 1.25f).FadeOut(0.04f, 0.3f).At(0, y, 0);
            // Delay is only called for a positive value, so a zero or negative delay leaves the Ps
            // default untouched.
            if (delay > 0) ps.Delay(delay);
            return ps;
        }

        static GameObject Hit(Element e)
        {
            // Each builder fetches its palette once and draws on its three tones: core, mid and
            // dark. Hit adds no mesh layers; all three of its layers are bursts at time 0.
            var p = VfxPalette.Of(e); var go = Root("Hit"); var t = go.transform;
            // 1 impact flash + 12 radial sparks (velocity scatters outward) + 2 star bursts.
            new Ps(t, "flash", L.glow).Burst(0, 1).Life(0.18f).Size(1.9f).Tint(Al(p.core, 0.95f)).SizeOver(1f, 0.35f).FadeOut(0.02f, 0.3f);
            // The sparks use Stretch and light Drag, unlike the flash and star layers.
            new Ps(t, "sparks", L.glow).Burst(0, 12).Life(0.25f, 0.45f).Speed(3.5f, 8)
                .Size(0.15f, 0.27f).Tint(p.mid, p.core).Sphere(0.08f, false).Stretch(1.2f, 0.08f).Gravity(0.5f).Drag(1.2f).FadeOut(0.02f, 0.25f);
            // The two stars use the star material rather than glow, with a random start spin of 0
            // to 360.
            new Ps(t, "star", L.star).Burst(0, 2).Life(0.28f).Size(0.85f, 1.15f).Tint(p.core).Spin(0, 360).SizeOver(0.6f, 1.2f).FadeOut(0.08f, 0.3f);
            return go;
        }

        static GameObject Death(Element e)
        {
            // Death is coloured by the key's element. All its layers fire within the first 0.02 s.
            var p = VfxPalette.Of(e); var go = Root("Death"); var t = go.transform;
            // A flash in the element colour, then a dark smoke puff (the body leaving), a drift of
            // motes and a soft ring in the element colour.
            Flash(t, "flash", Al(p.core, 0.85f), 3.2f, 0.3f);
            // Tinting with the palette's dark tone at half alpha, plus slight negative gravity,
            // sets the smoke apart from the bright motes.
            new Ps(t, "puff", L.smoke).Burst(0, 5).Life(0.6f, 0.95f).Speed(0.3f, 1)
                .Size(1f, 1.5f).Tint(Al(p.dark, 0.5f)).Sphere(0.3f, false).SizeOver(0.6f, 1.5f).Gravity(-0.05f).Spin(0, 360).FadeOut(0.1f, 0.25f);
            // The motes burst at 0.02 s, just after the flash and the puff at time 0.
            new Ps(t, "motes", L.glow).Burst(0.02f, 18).Life(0.8f, 1.3f).Speed(0.8f, 2.6f)
                .Size(0.18f, 0.34f).Tint(p.mid, p.core).Sphere(0.25f, false).Gravity(-0.4f).Drag(1.4f).FadeOut(0.05f, 0.4f);
            // This ring sits at y -0.62, below the root origin, while most rings in this class sit
            // at 0.07.
            Ring(t, Al(p.mid, 0.9f), 0.3f, 1.2f, 0.5f, 0, -0.62f, 0.3f);
            return go;
        }

        static GameObject Heal()
        {
            // WHITE/green: the Heal is held to a white-and-green colour, never the element hues.
            var green = new Color(0.45f, 1f, 0.6f); var pale = new Color(0.92f, 1f, 0.94f);
            var go = Root("Heal"); var t = go.transform;
            // Plus-particles drift up, a sparkle trail, an expanding ring and a core glow.
            new Ps(t, "plus", L.plus).Duration(0.7f).Rate(14).Life(0.9f, 1.2f).Speed(0.8f, 1.4f)
                .Size(0.46f, 0.64f).Tint(green, pale).Up(8, 0.5f).FadeOut(0.1f, 0.45f);
            // The sparkle layer swaps the Tint order of the plus layer, pale then green, and emits
            // nearly twice as often.
            new Ps(t, "sparkle", L.star).Duration(0.7f).Rate(26).Life(0.7f, 1).Speed(0.4f, 1.2f)
                .Size(0.22f, 0.36f).Tint(pale, green).Up(25, 0.6f).Spin(0, 360).FadeOut(0.08f, 0.45f);
            Ring(t, Al(green, 0.9f), 0.3f, 1.3f, 0.6f, 0, 0.07f, 0.3f);
            // The glow flash is lifted to y 0.6, so it sits above the ring at ground height.
            Flash(t, "glow", Al(green, 0.6f), 2.6f, 0.45f, 0, 0.6f);
            return go;
        }

        static GameObject LevelUp()
        {
            // LevelUp always uses the Light palette, whatever the key's argument.
            var p = VfxPalette.Of(Element.Light);
            var go = Root("LevelUp"); var t = go.transform;
            // The beam is 5.5 tall and widens from radius 0.45 to 1.05 over 1.3 s, with no spin.
            Column(t, L.beam, Al(p.mid, 0.9f), 0.45f, 1.05f, 5.5f, 1.3f, 0, 0, 0.45f);
            // A slow-spinning rune disc under the beam, two gold rings, and a shower of rising motes.
            Disc(t, "rune", L.rune, Al(p.mid, 0.9f), 0.8f, 2.3f, 1.5f, 0, 0.07f, new Vector3(0, 70, 0), 0.5f, 0.94f);
            Ring(t, Al(p.core, 0.9f), 0.4f, 2.8f, 0.7f, 0, 0.07f, 0.3f);
            // The second ring starts 0.22 s after the first and peaks at a smaller radius (2.2
            // versus 2.8), giving a staggered double pulse.
            Ring(t, Al(p.mid, 0.8f), 0.3f, 2.2f, 0.7f, 0.22f, 0.07f, 0.3f);
            // Max(60) caps the live rising stars. At rate 34 over 1 s with lives up to 1.4 s, the
            // count stays under that cap.
            new Ps(t, "rise", L.star).Duration(1.0f).Rate(34).Life(0.9f, 1.4f).Speed(1.2f, 2.8f)
                .Size(0.18f, 0.34f).Tint(p.core, p.mid).Up(6, 0.95f).Spin(0, 360).FadeOut(0.08f, 0.45f).Max(60);
            // The flash is delayed 0.1 s and raised to y 1.4, up the beam rather than at its base.
            Flash(t, "flash", Al(p.core, 0.7f), 3.2f, 0.5f, 0.1f, 1.4f);
            return go;
        }

        static GameObject Evolve(Element e)
        {
            // The element's colour, blended with the radiant gold.
            var p = VfxPalette.Of(e); var arc = VfxPalette.Of(Element.Light);
            var go = Root("Evolve"); var t = go.transform;
            // Lerp at 0.5 is the midpoint between the element core and the Light core.
            Flash(t, "flash", Al(Color.Lerp(p.core, arc.core, 0.5f), 0.85f), 5f, 0.55f, 0, 1f);
            // The column is taller (7) and wider than LevelUp's, and it spins 90 degrees per
            // second.
            Column(t, L.beam, Al(p.mid, 0.9f), 0.7f, 1.4f, 7f, 1.5f, 0, 90, 0.45f);
            // A fast-spinning rune disc, a 3-ring resonance swelling out, a tight spiral of
            // motes, then a star burst at the peak.
            Disc(t, "rune", L.rune, Al(p.mid, 0.95f), 1.0f, 3.2f, 1.6f, 0, 0.07f, new Vector3(0, 120, 0), 0.5f, 0.94f);
            // The three rings start at delays 0, 0.2 and 0.4 and peak at radii 3.6, 3.0 and 2.4.
            // The last ring is tinted with Light's mid tone.
            Ring(t, Al(p.core, 0.9f), 0.5f, 3.6f, 0.75f, 0, 0.07f, 0.3f);
            Ring(t, Al(p.mid, 0.85f), 0.4f, 3.0f, 0.75f, 0.2f, 0.07f, 0.3f);
            Ring(t, Al(arc.mid, 0.8f), 0.3f, 2.4f, 0.75f, 0.4f, 0.07f, 0.3f);
            // The spiral's Max(110) equals its rate, and Flat with Orbit keeps the motes circling
            // in a flattened spread rather than scattering.
            new Ps(t, "spiral", L.glow).Duration(0.9f).Rate(110).Life(0.7f, 1f).Size(0.14f, 0.26f)
                .Tint(p.core, p.mid).Flat(1.2f, 0).Orbit(5.5f, 3.2f).FadeOut(0.06f, 0.4f).Max(110);
            // The star burst fires at 0.25 s, lifted to y 1, and mixes the element core with the
            // Light core.
            new Ps(t, "stars", L.star).Burst(0.25f, 26).Life(0.8f, 1.2f).Speed(2.5f, 6)
                .Size(0.3f, 0.5f).Tint(p.core, arc.core).Sphere(0.3f, false).Gravity(-0.1f).Drag(1.5f).Spin(0, 360).FadeOut(0.05f, 0.4f).At(0, 1f, 0);
            return go;
        }

        static GameObject Cheer()
        {
            // GOLD: a forward cheer — a gold star burst, a few gold arrows and a ring. The arrows
            // are slow and long-lived (they're the signature shape, not background confetti).
            var gold = VfxPalette.Gold; var pale = new Color(1f, 0.97f, 0.85f);
            var go = Root("Cheer"); var t = go.transform;
            Ring(t, Al(gold, 0.9f), 0.3f, 1.7f, 0.6f, 0, 0.07f, 0.3f);
            new Ps(t, "sparks", L.star).Duration(0.8f).Rate(30).Life(0.8f, 1.2f).Speed(1f, 2.4f).Size(0.28f, 0.46f)
                .Tint(gold, pale).Up(10, 0.7f).Spin(0, 360).FadeOut(0.06f, 0.45f);
            // Only 7 arrows per unit time over 0.7 s. Their Speed and Up spread are narrower than
            // the sparks' (2 versus 10).
            new Ps(t, "arrows", L.arrow).Duration(0.7f).Rate(7).Life(1.0f, 1.3f).Speed(0.9f, 1.4f)
                .Size(0.52f, 0.68f).Tint(gold).Up(2, 0.5f).FadeOut(0.1f, 0.5f);
            Flash(t, "flash", Al(gold, 0.65f), 3f, 0.35f, 0, 0.9f);
            return go;
        }

        static GameObject Guard()
        {
            // BLUE: a shield dome, a ring, a flat spark burst and a flash.
            var blue = new Color(0.45f, 0.82f, 1f); var pale = new Color(0.9f, 0.98f, 1f);
            var go = Root("Guard"); var t = go.transform;
            // The dome is set field by field rather than through Disc or Column. It is centred
            // 0.85 up and grows uniformly from 1.3 to 2.4 over 1 s.
            var dome = FxMesh.Create(t, "dome", VfxMeshes.Sphere, L.shield);
            dome.transform.localPosition = new Vector3(0, 0.85f, 0);
            dome.scaleFrom = Vector3.one * 1.3f; dome.scaleTo = Vector3.one * 2.4f;
            dome.color = Al(blue, 1f); dome.life = 1.0f; dome.fadeInFrac = 0.12f; dome.fadeOutFrac = 0.35f;
            dome.spin = new Vector3(0, 50, 0); // slight turn so the shield reads as living, not a sphere
            Ring(t, Al(blue, 0.9f), 0.3f, 1.4f, 0.6f, 0, 0.07f, 0.3f);
            // Flat plus strong Drag(2) keeps the sparks in a low spread, starting at y 0.2.
            new Ps(t, "sparks", L.glow).Burst(0, 16).Life(0.4f, 0.6f).Speed(1.5f, 3f).Size(0.15f, 0.25f)
                .Tint(pale, blue).Flat(0.9f, 0).Stretch(1.2f, 0.06f).Drag(2f).FadeOut(0.02f, 0.3f).At(0, 0.2f, 0);
            // The flash is raised to y 0.85, level with the dome centre.
            Flash(t, "flash", Al(blue, 0.5f), 2f, 0.3f, 0, 0.85f);
            return go;
        }

        static GameObject Hex()
        {
            // PURPLE: smoke, swirl motes and a downward hex-arrow tell (no upward reaching).
            var purple = VfxPalette.Of(Element.Shadow);
            var go = Root("Hex"); var t = go.transform;
            // A slow-spinning violet "curse" circle on the ground, smoke rising slowly through it,
            // descending hex-arrows as the verb signature, and swirl motes around the core.
            Disc(t, "rune", L.rune, Al(purple.mid, 0.95f), 0.6f, 2.2f, 1.5f, 0, 0.07f, new Vector3(0, -80, 0), 0.5f, 0.94f);
            new Ps(t, "smoke", L.smoke).Duration(0.8f).Rate(16).Life(0.9f, 1.3f).Speed(0.4f, 1)
                .Size(0.9f, 1.3f).Tint(Al(purple.dark, 0.65f)).Up(15, 0.6f).SizeOver(0.7f, 1.5f).Spin(0, 360).FadeOut(0.12f, 0.3f);
            // Spin(180, 180) gives every arrow the same 180-degree start rather than a random one.
            // The arrows spawn at y 1.9 with positive gravity, while the smoke uses Up and rises.
            new Ps(t, "arrows", L.arrow).Duration(0.7f).Rate(7).Life(1.0f, 1.2f).Size(0.52f, 0.68f)
                .Tint(purple.mid).Spin(180, 180).Flat(0.45f, 1).Gravity(0.2f).FadeOut(0.1f, 0.5f).At(0, 1.9f, 0);
            // The motes burst once at time 0, centred 0.9 up, while the smoke and arrows emit
            // continuously.
            new Ps(t, "motes", L.glow).Burst(0, 16).Life(0.7f, 1.1f).Speed(0.5f, 1.5f)
                .Size(0.16f, 0.28f).Tint(purple.mid, purple.core).Sphere(0.5f, false).Gravity(0.15f).Drag(1f).FadeOut(0.05f, 0.4f).At(0, 0.9f, 0);
            Flash(t, "flash", Al(purple.mid, 0.6f), 3f, 0.35f, 0, 0.9f);
            return go;
        }

        static GameObject CaptureThrow()
        {
            // This is the smallest effect in the class: one flash and seven stars, both at time 0.
            var gold = VfxPalette.Gold;
            var go = Root("CaptureThrow"); var t = go.transform;
            Flash(t, "flash", Al(gold, 0.85f), 2.4f, 0.3f);
            new Ps(t, "stars", L.star).Burst(0, 7).Life(0.4f, 0.6f).Speed(1.5f, 3.5f)
                .Size(0.32f, 0.52f).Tint(gold, Color.white).Sphere(0.1f, false).Drag(2).Spin(0, 360).FadeOut(0.05f, 0.4f);
            return go;
        }

        static GameObject CaptureOk()
        {
            // GOLD: the win — a column, twin rings, a spiral of motes and a burst.
            var gold = VfxPalette.Gold; var pale = new Color(1f, 0.98f, 0.9f);
            var go = Root("CaptureOk"); var t = go.transform;
            // The flash is given y 0 explicitly, so it sits at the root origin.
            Flash(t, "flash", Al(pale, 0.9f), 3.6f, 0.5f, 0, 0f);
            // Both rings sit at y -0.55, below the origin. The gold ring follows 0.15 s later with
            // a smaller peak (1.8 versus 2.4).
            Ring(t, Al(pale, 0.9f), 0.3f, 2.4f, 0.6f, 0, -0.55f, 0.3f);
            Ring(t, Al(gold, 0.9f), 0.3f, 1.8f, 0.6f, 0.15f, -0.55f, 0.3f);
            // The column base is at -0.6, close to the rings. Its colour is 40% of the way from
            // pale to gold.
            Column(t, L.beam, Al(Color.Lerp(pale, gold, 0.4f), 0.85f), 0.4f, 0.85f, 4.5f, 1f, -0.6f, 0, 0.45f);
            new Ps(t, "spiral", L.star).Duration(0.6f).Rate(60).Life(0.7f, 1f).Size(0.2f, 0.34f)
                .Tint(gold, pale).Flat(0.9f, 0).Orbit(6, 2.6f).Spin(0, 360).FadeOut(0.06f, 0.4f).Max(60).At(0, -0.5f, 0);
            // The burst fires at 0.05 s, just after the flash, rings and spiral begin.
            new Ps(t, "burst", L.star).Burst(0.05f, 20).Life(0.9f).Speed(2f, 5).Size(0.2f, 0.38f)
                .Tint(gold, pale).Sphere(0.2f, false).Drag(1.4f).Spin(0, 360).FadeOut(0.05f, 0.4f);
            return go;
        }

        static GameObject CaptureFail()
        {
            // Quick, soft and warm (no stutter): a small dark puff + orange sparks + one faint ring.
            var p = VfxPalette.Of(Element.None);
            var go = Root("CaptureFail"); var t = go.transform;
            new Ps(t, "puff", L.smoke).Burst(0, 6).Life(0.5f, 0.8f).Speed(0.8f, 1.8f).Size(0.6f, 1f)
                .Tint(Al(p.dark, 0.55f)).Sphere(0.25f, false).SizeOver(0.6f, 1.4f).Spin(0, 360).FadeOut(0.1f, 0.3f);
            // The spark tint is a literal colour blended toward white, not a palette tone.
            new Ps(t, "sparks", L.glow).Burst(0, 10).Life(0.25f, 0.45f).Speed(2f, 5)
                .Size(0.08f, 0.15f).Tint(new Color(1f, 0.7f, 0.5f), Color.white).Sphere(0.1f, false).Stretch(1.1f, 0.06f).Gravity(0.8f).FadeOut(0.02f, 0.3f);
            // The ring sits below the origin at -0.55, like CaptureOk's rings, with a shorter life
            // (0.4) and lower alpha.
            Ring(t, Al(p.core, 0.7f), 0.2f, 1.1f, 0.4f, 0, -0.55f, 0.3f);
            return go;
        }

        // ============================================================ augment-styled attacks

        /// <summary>
        /// The skill's charge at the caster — overriding element <paramref name="e"/> when an
        /// augment style is set: Ember = white-hot flame core, Tide = a dripping water charge,
        /// Gust = a slash crescent with a trail of leaves, Rock = a tumbling stone in dust.
        /// The default is the element charge.
        /// </summary>
        private static GameObject Head(string style, Element e)
        {
            // The root is named from the raw style, so an empty style gives "Head:".
            var go = Root("Head:" + style); var t = go.transform;
            // Styles are matched without regard to case. Build never passes null here, but a null
            // style would throw on ToLowerInvariant.
            switch (style.ToLowerInvariant())
            {
                case "ember":
                {
                    var p = VfxPalette.Of(Element.Fire);
                    // Every Head layer is marked Looping, unlike the one-shot builders, and the
                    // two core layers use LocalSpace. Nothing in this class stops them.
                    new Ps(t, "core", L.glow).Duration(1f).Looping().Rate(40).Life(0.07f).Size(1.35f)
                        .Tint(Al(p.mid, 0.9f)).LocalSpace().Max(10);
                    new Ps(t, "core2", L.glow).Duration(1f).Looping().Rate(40).Life(0.07f).Size(0.7f)
                        .Tint(p.core).LocalSpace().Max(10);
                    // The flame's Tint is white and its colour comes from a three-stop Ramp ending
                    // at zero alpha. SizeOver(1, 0.15) shrinks each flame as it ages.
                    new Ps(t, "flame", L.glow).Duration(1f).Looping().Rate(80).Life(0.22f, 0.4f).Speed(0, 0.4f)
                        .Size(0.6f, 0.85f).Tint(Color.white).Ramp(Al(p.core, 0.95f), Al(p.mid, 0.8f), Al(p.dark, 0f))
                        .SizeOver(1f, 0.15f).Sphere(0.1f, false).Max(60);
                    // The embers use slight negative gravity and a small sphere spawn, so they
                    // drift away from the core.
                    new Ps(t, "embers", L.glow).Duration(1f).Looping().Rate(26).Life(0.4f, 0.7f).Speed(0.3f, 1)
                        .Size(0.05f, 0.1f).Tint(p.core).Sphere(0.18f, false).Gravity(-0.25f).FadeOut(0.05f, 0.4f).Max(30);
                    break;
                }
                case "tide":
                {
                    var p = VfxPalette.Of(Element.Water);
                    new Ps(t, "core", L.glow).Duration(1f).Looping().Rate(40).Life(0.07f).Size(1.25f)
                        .Tint(Al(p.mid, 0.9f)).LocalSpace().Max(10);
                    new Ps(t, "core2", L.glow).Duration(1f).Looping().Rate(30).Life(0.07f).Size(0.6f)
                        .Tint(p.core).LocalSpace().Max(10);
                    // The drops use positive gravity (0.8) and the Tide palette. The foam layer
                    // adds white specks around them.
                    new Ps(t, "drops", L.drop).Duration(1f).Looping().Rate(45).Life(0.3f, 0.5f).Speed(0.2f, 0.9f)
                        .Size(0.18f, 0.3f).Tint(p.mid, p.core).Sphere(0.12f, false).Gravity(0.8f).FadeOut(0.05f, 0.5f).Max(40);
                    new Ps(t, "foam", L.glow).Duration(1f).Looping().Rate(25).Life(0.3f, 0.5f).Speed(0.1f, 0.5f)
                        .Size(0.05f, 0.09f).Tint(Color.white).Sphere(0.15f, false).FadeOut(0.05f, 0.4f).Max(24);
                    break;
                }
                case "gust":
                {
                    var p = VfxPalette.Of(Element.Wind);
                    // Slash crescent: a flat mesh tilted toward the travel.
                    var s1 = FxMesh.Create(t, "slash", VfxMeshes.QuadFlat, L.slash);
                    // The chained assignment gives scaleFrom and scaleTo the same vector, so the
                    // slash keeps a constant size.
                    s1.scaleFrom = s1.scaleTo = new Vector3(1.7f, 1f, 1.5f);
                    // The slash is tilted -35 degrees about X and tinted with the Wind core.
                    s1.baseEuler = new Vector3(-35, 0, 0); s1.color = Al(p.core, 0.95f);
                    // long-lived, no scale ease-out
                    s1.life = 4f; s1.fadeInFrac = 0.01f; s1.fadeOutFrac = 1f; s1.easeOutScale = false;
                    new Ps(t, "trail", L.glow).Duration(1f).Looping().Rate(70).Life(0.25f, 0.35f).Speed(0, 0.3f)
                        .Size(0.18f, 0.26f).Tint(p.core, p.mid).Sphere(0.35f, false).SizeOver(1f, 0.1f).FadeOut(0.04f, 0.3f).Max(40);
                    new Ps(t, "leaves", L.leaf).Duration(1f).Looping().Rate(14).Life(0.6f, 0.9f).Speed(0.3f, 0.9f)
                        .Size(0.15f, 0.24f).Tint(p.mid, p.core).Sphere(0.25f, false).Gravity(0.15f).Spin(0, 360).SpinRate(-300, 300).FadeOut(0.05f, 0.5f).Max(24);
                    break;
                }
                case "rock":
                {
                    var p = VfxPalette.Of(Element.Earth);
                    var rock = FxMesh.Create(t, "rock", VfxMeshes.Rock, L.rock);
                    // The rock keeps a constant 0.55 uniform scale and spins on all three axes at
                    // 520, 330 and 120.
                    rock.scaleFrom = rock.scaleTo = Vector3.one * 0.55f;
                    // The colour sits 25% of the way from the Earth mid tone toward dark, at full
                    // alpha.
                    rock.spin = new Vector3(520, 330, 120); rock.color = Al(Color.Lerp(p.mid, p.dark, 0.25f), 1f);
                    // long-lived tumbling rock, no scale ease-out, in a cloud of dust
                    rock.life = 4f; rock.fadeInFrac = 0.01f; rock.fadeOutFrac = 1f; rock.easeOutScale = false;
                    // The dust is a lightened Earth tone at 45% alpha, growing from 0.6 to 1.4 in
                    // size over its life.
                    new Ps(t, "dust", L.smoke).Duration(1f).Looping().Rate(28).Life(0.35f, 0.55f).Speed(0.2f, 0.6f)
                        .Size(0.22f, 0.34f).Tint(Al(Color.Lerp(p.mid, Color.white, 0.2f), 0.45f)).Sphere(0.15f, false)
                        .SizeOver(0.6f, 1.4f).Spin(0, 360).FadeOut(0.05f, 0.3f).Max(30);
                    new Ps(t, "chips", L.glow).Duration(1f).Looping().Rate(20).Life(0.25f, 0.4f).Speed(0.2f, 0.8f)
                        .Size(0.05f, 0.09f).Tint(p.core).Sphere(0.2f, false).Gravity(0.6f).FadeOut(0.05f, 0.4f).Max(20);
                    break;
                }
                default: // "" or unknown — the plain element charge
                {
                    // The default branch is the only Head case that uses the parsed element. It
                    // repeats the two-core pattern at sizes 1.2 and 0.6.
                    var p = VfxPalette.Of(e);
                    new Ps(t, "core", L.glow).Duration(1f).Looping().Rate(40).Life(0.07f).Size(1.2f)
                        .Tint(Al(p.mid, 0.9f)).LocalSpace().Max(10);
                    new Ps(t, "core2", L.glow).Duration(1f).Looping().Rate(40).Life(0.07f).Size(0.6f)
                        .Tint(p.core).LocalSpace().Max(10);
                    // The trail reuses the ember flame's white Tint and Ramp, but in the element
                    // palette.
                    new Ps(t, "trail", L.glow).Duration(1f).Looping().Rate(70).Life(0.22f, 0.38f).Speed(0, 0.4f)
                        .Size(0.5f, 0.7f).Tint(Color.white).Ramp(Al(p.core, 0.95f), Al(p.mid, 0.8f), Al(p.dark, 0f))
                        .SizeOver(1f, 0.15f).Sphere(0.1f, false).Max(50);
                    new Ps(t, "sparks", L.star).Duration(1f).Looping().Rate(20).Life(0.3f, 0.5f).Speed(0.3f, 1)
                        .Size(0.1f, 0.18f).Tint(p.core, p.mid).Sphere(0.2f, false).Spin(0, 360).FadeOut(0.05f, 0.4f).Max(20);
                    break;
                }
            }
            return go;
        }

        /// <summary>
        /// The skill's hit — per-augment burst at the hit point, the augment giving the colour.
        /// Ember = forward flame licks; Cinder = a searing shaft; Tide = a splash of drops;
        /// Gust / Gale = a swirl of wind and leaves; Rock / Quake = a stone punch; Vine = leaves.
        /// An unknown style leaves the effect empty.
        /// </summary>
        private static GameObject Impact(string style)
        {
            // Impact has no element parameter, so every branch picks its own palette.
            var go = Root("Impact:" + style); var t = go.transform;
            // The switch has no default, so an unknown or empty style returns a root with no
            // layers.
            switch (style.ToLowerInvariant())
            {
                case "ember":
                {
                    var p = VfxPalette.Of(Element.Fire);
                    // The flash is at y 0, lower than most impact flashes here (0.3 to 0.7).
                    Flash(t, "flash", Al(p.core, 0.9f), 3.2f, 0.28f, 0, 0f);
                    // flame licks fan up and out through the hit
                    new Ps(t, "flames", L.glow).Burst(0, 14).Life(0.4f, 0.75f).Speed(0.8f, 2.2f).Size(0.55f, 0.95f)
                        .Tint(Color.white).Ramp(Al(p.core, 0.95f), Al(p.mid, 0.85f), Al(p.dark, 0f)).Up(30, 0.45f).SizeOver(0.7f, 1.25f).Gravity(-0.15f).Max(24);
                    new Ps(t, "embers", L.glow).Burst(0, 16).Life(0.5f, 0.95f).Speed(2f, 5).Size(0.06f, 0.12f)
                        .Tint(p.core, p.mid).Sphere(0.15f, false).Stretch(1f, 0.06f).Gravity(0.7f).FadeOut(0.02f, 0.4f);
                    // The smoke bursts 0.05 s late and uses a fixed colour, not the palette.
                    new Ps(t, "smoke", L.smoke).Burst(0.05f, 4).Life(0.8f, 1.1f).Speed(0.3f, 0.9f).Size(0.8f, 1.2f)
                        .Tint(Al(new Color(0.28f, 0.22f, 0.2f), 0.4f)).Up(20, 0.4f).SizeOver(0.6f, 1.5f).Spin(0, 360).FadeOut(0.15f, 0.3f);
                    Ring(t, Al(p.mid, 0.9f), 0.25f, 1.5f, 0.45f, 0, 0.07f, 0.3f);
                    break;
                }
                case "cinder":
                {
                    var p = VfxPalette.Of(Element.Fire);
                    // Each tick of the ray re-plays this: a searing shaft with embers fanning along
                    // the beam. Colour = the cinder hue.
                    Column(t, L.beam, Al(p.mid, 0.9f), 0.5f, 1f, 3.6f, 0.6f, 0, 0, 0.35f);
                    Flash(t, "flash", Al(p.core, 0.95f), 4f, 0.3f, 0, 0.5f);
                    // The cinder flames are 26 per burst, almost double Ember's 14, with higher
                    // speed (3 to 6).
                    new Ps(t, "flames", L.glow).Burst(0, 26).Life(0.45f, 0.8f).Speed(3f, 6)
                        .Size(0.6f, 1.0f).Tint(Color.white).Ramp(Al(p.core, 0.95f), Al(p.mid, 0.85f), Al(p.dark, 0f)).Up(18, 0.6f).Drag(1.5f).SizeOver(0.8f, 1.3f).Max(34);
                    new Ps(t, "embers", L.glow).Burst(0, 24).Life(0.6f, 1.1f).Speed(3f, 7).Size(0.06f, 0.13f)
                        .Tint(p.core, p.mid).Up(60, 0.5f).Stretch(1f, 0.06f).Gravity(0.8f).FadeOut(0.02f, 0.4f).Max(30);
                    new Ps(t, "smoke", L.smoke).Burst(0.05f, 5).Life(0.9f, 1.2f).Speed(0.4f, 1.1f).Size(0.9f, 1.4f)
                        .Tint(Al(new Color(0.28f, 0.22f, 0.2f), 0.4f)).Up(25, 0.5f).SizeOver(0.6f, 1.6f).Spin(0, 360).FadeOut(0.15f, 0.3f);
                    // The scorch disc uses L.crack with edge 1 at y 0.06, just under the rings at
                    // 0.07.
                    Disc(t, "scorch", L.crack, Al(p.mid, 0.95f), 0.4f, 1.8f, 0.85f, 0, 0.06f, Vector3.zero, 0.35f, 1f);
                    Ring(t, Al(p.core, 0.9f), 0.25f, 1.8f, 0.5f, 0, 0.07f, 0.3f);
                    // The second ring is delayed 0.15 s and reaches 1.4 rather than 1.8.
                    Ring(t, Al(p.mid, 0.8f), 0.2f, 1.4f, 0.5f, 0.15f, 0.07f, 0.3f);
                    break;
                }
                case "tide":
                {
                    var p = VfxPalette.Of(Element.Water);
                    // The Tide flash is raised to y 0.3, above the ground rings.
                    Flash(t, "flash", Al(p.core, 0.8f), 3.2f, 0.28f, 0, 0.3f);
                    // a splash: drops arc up and fall, with foam and a lingering mist
                    new Ps(t, "crown", L.drop).Burst(0, 24).Life(0.55f, 0.85f).Speed(2.5f, 5.2f).Size(0.14f, 0.24f)
                        .Tint(Al(p.mid, 0.95f), Al(p.core, 0.95f)).Up(50, 0.6f).Gravity(1.3f).FadeOut(0.02f, 0.55f).Max(30);
                    // Flat(0.5, 0.5) and Drag(2) keep the white foam low and short-travelled next
                    // to the crown drops.
                    new Ps(t, "foam", L.glow).Burst(0, 14).Life(0.3f, 0.5f).Speed(1.5f, 3.5f).Size(0.07f, 0.12f)
                        .Tint(Color.white, p.core).Flat(0.5f, 0.5f).Drag(2f).FadeOut(0.02f, 0.4f);
                    new Ps(t, "mist", L.smoke).Burst(0, 6).Life(0.6f, 0.9f).Speed(0.3f, 1f).Size(1f, 1.6f)
                        .Tint(Al(p.core, 0.3f)).Flat(0.7f, 1f).SizeOver(0.6f, 1.4f).Spin(0, 360).FadeOut(0.1f, 0.3f);
                    Ring(t, Al(p.mid, 0.95f), 0.3f, 2.2f, 0.5f, 0, 0.07f, 0.3f);
                    // The second Tide ring is delayed 0.12 s and uses the core tone at a smaller
                    // peak radius.
                    Ring(t, Al(p.core, 0.85f), 0.2f, 1.6f, 0.5f, 0.12f, 0.07f, 0.3f);
                    break;
                }
                case "gust":
                {
                    var p = VfxPalette.Of(Element.Wind);
                    // a fast swirl of wind with flat streaks and orbiting leaves
                    Disc(t, "swirl", L.swirl, Al(p.mid, 0.9f), 0.5f, 2.5f, 0.6f, 0, 0.12f, new Vector3(0, 380, 0), 0.35f, 1f);
                    Ring(t, Al(p.core, 0.8f), 0.3f, 2.5f, 0.4f, 0, 0.07f, 0.3f);
                    // Stretch(2.4) with speeds of 4 to 8.5 gives long, fast streaks.
                    new Ps(t, "streaks", L.glow).Burst(0, 20).Life(0.28f, 0.45f).Speed(4f, 8.5f).Size(0.08f, 0.13f)
                        .Tint(p.core, p.mid).Flat(0.3f, 1f).Stretch(2.4f, 0.1f).Drag(2f).FadeOut(0.02f, 0.3f);
                    // The leaves orbit as they fly, with random turn rates in both directions.
                    new Ps(t, "leaves", L.leaf).Burst(0, 9).Life(0.7f, 1.1f).Speed(1.5f, 3.2f).Size(0.16f, 0.26f)
                        .Tint(p.mid, p.core).Flat(0.4f, 1f).Orbit(5f, 1.2f).Spin(0, 360).SpinRate(-360, 360).Gravity(0.1f).FadeOut(0.05f, 0.5f);
                    Flash(t, "flash", Al(p.core, 0.7f), 2.8f, 0.26f, 0, 0.4f);
                    break;
                }
                case "gale":
                {
                    var p = VfxPalette.Of(Element.Wind);
                    // Each tick: a spinning wind column and a swirl (Gust's own motif), with streaks and leaves.
                    Column(t, L.beam, Al(p.mid, 0.75f), 0.7f, 1.5f, 2.9f, 0.5f, 0, 520, 0.40f);
                    Disc(t, "swirl", L.swirl, Al(p.core, 0.9f), 0.4f, 1.8f, 0.5f, 0, 0.12f, new Vector3(0, 520, 0), 0.35f, 1f);
                    // Gale streaks use Up(25) rather than Gust's Flat, so they angle upward along
                    // the column.
                    new Ps(t, "streaks", L.glow).Burst(0, 22).Life(0.3f, 0.45f).Speed(4f, 8f).Size(0.08f, 0.13f)
                        .Tint(p.core, p.mid).Up(25, 0.5f).Stretch(2.4f, 0.1f).Drag(1.5f).FadeOut(0.02f, 0.3f);
                    new Ps(t, "leaves", L.leaf).Burst(0, 8).Life(0.7f, 1.0f).Speed(1.5f, 3).Size(0.16f, 0.24f)
                        .Tint(p.mid, p.core).Flat(0.4f, 1f).Orbit(6f, 2f).Spin(0, 360).SpinRate(-360, 360).FadeOut(0.05f, 0.5f);
                    // The ring and flash add a quick pulse to each Gale tick.
                    Ring(t, Al(p.core, 0.85f), 0.2f, 1.7f, 0.4f, 0, 0.07f, 0.3f);
                    Flash(t, "flash", Al(p.core, 0.75f), 3.2f, 0.26f, 0, 0.7f);
                    break;
                }
                case "rock":
                {
                    var p = VfxPalette.Of(Element.Earth);
                    Flash(t, "flash", Al(p.core, 0.8f), 2.6f, 0.24f, 0, 0.3f);
                    // The debris uses the rock mesh via UseMesh and tumbles at rate 520. Strong
                    // gravity (1.7) brings the chunks back down.
                    new Ps(t, "debris", L.rock).Burst(0, 9).Life(0.8f, 1.2f).Speed(2.2f, 4.6f).Size(0.12f, 0.26f)
                        .Tint(p.mid, p.dark).UseMesh(VfxMeshes.Rock).Tumble().TumbleRate(520).Up(50, 0.35f).Gravity(1.7f).FadeOut(0.01f, 0.75f);
                    new Ps(t, "dust", L.smoke).Burst(0, 7).Life(0.6f, 0.95f).Speed(0.6f, 1.6f).Size(0.7f, 1.1f)
                        .Tint(Al(Color.Lerp(p.mid, Color.white, 0.25f), 0.5f)).Flat(0.5f, 1f).SizeOver(0.6f, 1.5f).Spin(0, 360).FadeOut(0.1f, 0.3f);
                    new Ps(t, "chips", L.glow).Burst(0, 12).Life(0.3f, 0.5f).Speed(2f, 5)
                        .Size(0.05f, 0.1f).Tint(p.core, p.mid).Sphere(0.1f, false).Stretch(1f, 0.05f).Gravity(1f).FadeOut(0.02f, 0.4f);
                    // The dust ring uses edge 0.82 like Ring, but with L.dustRing and a lightened
                    // Earth tint.
                    Disc(t, "dustring", L.dustRing, Al(Color.Lerp(p.mid, Color.white, 0.3f), 0.6f), 0.2f, 1.6f, 0.45f, 0, 0.07f, Vector3.zero, 0.3f, 0.82f);
                    break;
                }
                case "quake":
                {
                    var p = VfxPalette.Of(Element.Earth);
                    // The crack disc grows to radius 3.5, the widest impact here apart from
                    // dustring1's 3.6.
                    Disc(t, "cracks", L.crack, Al(p.mid, 0.95f), 0.6f, 3.5f, 0.95f, 0, 0.06f, Vector3.zero, 0.4f, 1f);
                    Disc(t, "dustring1", L.dustRing, Al(Color.Lerp(p.mid, Color.white, 0.3f), 0.65f), 0.3f, 3.6f, 0.6f, 0f, 0.08f, Vector3.zero, 0.3f, 0.82f);
                    // The second dust ring follows 0.12 s after the first and peaks at 2.6 rather
                    // than 3.6.
                    Disc(t, "dustring2", L.dustRing, Al(Color.Lerp(p.mid, Color.white, 0.3f), 0.5f), 0.2f, 2.6f, 0.55f, 0.12f, 0.08f, Vector3.zero, 0.3f, 0.82f);
                    Flash(t, "flash", Al(p.core, 0.8f), 4f, 0.3f, 0, 0.4f);
                    // The debris bursts at 0.02 s: 18 chunks with Up(70), tumbling at 480 and
                    // capped at 24.
                    new Ps(t, "debris", L.rock).Burst(0.02f, 18).Life(0.9f, 1.4f).Speed(3f, 7).Size(0.14f, 0.32f)
                        .Tint(p.mid, p.dark).UseMesh(VfxMeshes.Rock).Tumble().TumbleRate(480).Up(70, 1.2f).Gravity(1.9f).FadeOut(0.01f, 0.75f).Max(24);
                    // Flat(2, 0.2) spreads the dust wide and low, and Velocity adds a constant
                    // upward drift of 0.8.
                    new Ps(t, "dust", L.smoke).Burst(0, 14).Life(0.8f, 1.2f).Speed(0.8f, 2.2f).Size(0.9f, 1.5f)
                        .Tint(Al(Color.Lerp(p.mid, Color.white, 0.25f), 0.5f)).Flat(2f, 0.2f).Velocity(0, 0.8f, 0).SizeOver(0.6f, 1.6f).Spin(0, 360).FadeOut(0.1f, 0.3f).Max(20);
                    new Ps(t, "chips", L.glow).Burst(0, 20).Life(0.4f, 0.7f).Speed(3f, 7).Size(0.06f, 0.12f)
                        .Tint(p.core, p.mid).Up(60, 0.8f).Stretch(1f, 0.05f).Gravity(1.2f).FadeOut(0.02f, 0.4f);
                    break;
                }
                case "vine":
                {
                    // Vine uses the Flora palette.
                    var p = VfxPalette.Of(Element.Flora);
                    Flash(t, "flash", Al(p.core, 0.8f), 3f, 0.26f, 0, 0.3f);
                    new Ps(t, "leaves", L.leaf).Burst(0, 16).Life(0.6f, 1.0f).Speed(2f, 5).Size(0.18f, 0.3f)
                        .Tint(p.mid, p.core).Sphere(0.2f, false).Gravity(0.5f).Drag(1.2f).Spin(0, 360).SpinRate(-400, 400).FadeOut(0.03f, 0.55f).Max(24);
                    new Ps(t, "sparks", L.glow).Burst(0, 14).Life(0.3f, 0.55f).Speed(2f, 5)
                        .Size(0.08f, 0.14f).Tint(p.core, p.mid).Sphere(0.1f, false).Stretch(1.1f, 0.06f).Gravity(0.6f).FadeOut(0.02f, 0.35f);
                    Ring(t, Al(p.mid, 0.9f), 0.25f, 2f, 0.45f, 0, 0.07f, 0.3f);
                    // The swirl spins at -300, the opposite sense from Gust's 380.
                    Disc(t, "swirl", L.swirl, Al(p.core, 0.7f), 0.4f, 1.8f, 0.5f, 0, 0.1f, new Vector3(0, -300, 0), 0.35f, 1f);
                    break;
                }
            }
            return go;
        }

        /// <summary>The element-keyed centre impact: flash, sparks, stars, a puff and a ring.</summary>
        private static GameObject GenericImpact(Element e)
        {
            // GenericImpact depends on e alone, so "gimp" with an unparsable arg uses the default
            // element's palette.
            var p = VfxPalette.Of(e);
            var go = Root("GenericImpact"); var t = go.transform;
            // The flash is raised to y 0.3 and the ring sits at ground height (0.07).
            Flash(t, "flash", Al(p.core, 0.9f), 3f, 0.28f, 0, 0.3f);
            new Ps(t, "sparks", L.glow).Burst(0, 16).Life(0.3f, 0.6f).Speed(2.5f, 6)
                .Size(0.08f, 0.15f).Tint(p.mid, p.core).Sphere(0.12f, false).Stretch(1.1f, 0.06f).Gravity(0.6f).Drag(1).FadeOut(0.02f, 0.35f);
            new Ps(t, "stars", L.star).Burst(0, 4).Life(0.35f).Speed(0.5f, 1.5f).Size(0.5f, 0.8f)
                .Tint(p.core).Sphere(0.3f, false).Spin(0, 360).SizeOver(0.5f, 1.2f).FadeOut(0.08f, 0.3f);
            // The puff fires at 0.02 s, just after the flash, sparks and stars.
            new Ps(t, "puff", L.smoke).Burst(0.02f, 4).Life(0.5f, 0.8f).Speed(0.3f, 0.9f).Size(0.7f, 1.1f)
                .Tint(Al(p.dark, 0.4f)).Up(25, 0.4f).SizeOver(0.6f, 1.4f).FadeOut(0.1f, 0.3f);
            Ring(t, Al(p.mid, 0.9f), 0.25f, 1.5f, 0.45f, 0, 0.07f, 0.3f);
            return go;
        }

        /// <summary>
        /// A line attack's body, spread along a box: Ember = embers, flames and smoke;
        /// Gale = fast streaks, leaves and a puff; Vine = leaves and sparks. The default is
        /// element sparks.
        /// </summary>
        private static GameObject Line(string style, Element e)
        {
            // Every Line layer spawns from a Box whose last size is 1. Only the first two sizes
            // vary between styles.
            var go = Root("Line:" + style); var t = go.transform;
            switch (style.ToLowerInvariant())
            {
                case "ember":
                {
                    var p = VfxPalette.Of(Element.Fire);
                    // Ember embers: 32 per burst with slight negative gravity, so they lift off
                    // the line.
                    new Ps(t, "line_embers", L.glow).Burst(0, 32).Life(0.4f, 0.7f).Speed(0.1f, 0.8f).Size(0.1f, 0.2f)
                        .Tint(p.core, p.mid).Box(0.5f, 0.4f, 1f).Gravity(-0.3f).FadeOut(0.03f, 0.4f).Max(40);
                    // The flames reuse the white Tint and fading Ramp, shrinking to 0.2 of their
                    // size.
                    new Ps(t, "line_flames", L.glow).Burst(0, 16).Life(0.3f, 0.55f).Speed(0, 0.5f).Size(0.5f, 0.8f)
                        .Tint(Color.white).Ramp(Al(p.core, 0.9f), Al(p.mid, 0.8f), Al(p.dark, 0f)).Box(0.3f, 0.2f, 1f).SizeOver(1f, 0.2f).Max(24);
                    new Ps(t, "line_smoke", L.smoke).Burst(0, 7).Life(0.5f, 0.8f).Speed(0.2f, 0.6f).Size(0.6f, 0.9f)
                        .Tint(Al(new Color(0.3f, 0.24f, 0.2f), 0.35f)).Box(0.3f, 0.2f, 1f).SizeOver(0.6f, 1.4f).Spin(0, 360).FadeOut(0.1f, 0.3f);
                    break;
                }
                case "gale":
                {
                    var p = VfxPalette.Of(Element.Wind);
                    // Gale streaks have the highest speeds in this class (9 to 13) and the longest
                    // Stretch (3).
                    new Ps(t, "line_streaks", L.glow).Burst(0, 30).Life(0.22f, 0.32f).Speed(9f, 13f).Size(0.08f, 0.14f)
                        .Tint(p.core, p.mid).Box(0.7f, 0.5f, 1f).Stretch(3f, 0.1f).FadeOut(0.02f, 0.3f).Max(36);
                    new Ps(t, "line_leaves", L.leaf).Burst(0, 10).Life(0.5f, 0.8f).Speed(1f, 3f).Size(0.15f, 0.24f)
                        .Tint(p.mid, p.core).Box(0.5f, 0.4f, 1f).Spin(0, 360).SpinRate(-360, 360).FadeOut(0.05f, 0.5f);
                    // The puff is white at 20% alpha, not a palette tone.
                    new Ps(t, "line_puff", L.smoke).Burst(0, 6).Life(0.4f, 0.6f).Speed(0.2f, 0.6f).Size(0.5f, 0.8f)
                        .Tint(Al(Color.white, 0.2f)).Box(0.4f, 0.3f, 1f).SizeOver(0.6f, 1.4f).FadeOut(0.1f, 0.3f);
                    break;
                }
                case "vine":
                {
                    var p = VfxPalette.Of(Element.Flora);
                    // Vine leaves fall gently (gravity 0.2) and turn both ways. Max caps them at
                    // 24.
                    new Ps(t, "line_leaves", L.leaf).Burst(0, 18).Life(0.5f, 0.8f).Speed(0.3f, 1.2f).Size(0.18f, 0.28f)
                        .Tint(p.mid, p.core).Box(0.3f, 0.3f, 1f).Gravity(0.2f).Spin(0, 360).SpinRate(-300, 300).FadeOut(0.05f, 0.5f).Max(24);
                    new Ps(t, "line_sparks", L.glow).Burst(0, 26).Life(0.25f, 0.45f).Speed(0.2f, 1.2f).Size(0.07f, 0.13f)
                        .Tint(p.core, p.mid).Box(0.2f, 0.2f, 1f).FadeOut(0.03f, 0.4f).Max(30);
                    break;
                }
                default: // "" or unknown — element sparks along the line
                {
                    var p = VfxPalette.Of(e);
                    // The default is the only Line branch that uses the parsed element: a single
                    // spark layer.
                    new Ps(t, "line_sparks", L.glow).Burst(0, 28).Life(0.3f, 0.55f).Speed(0.2f, 1.2f).Size(0.1f, 0.2f)
                        .Tint(p.core, p.mid).Box(0.4f, 0.3f, 1f).FadeOut(0.03f, 0.4f).Max(32);
                    break;
                }
            }
            return go;
        }

        /// <summary>
        /// A vortex attack: Undertow = a water whirl with contracting rings and a closing splash;
        /// Petal = a pink swirl of petals and leaves. The default is an element swirl of motes.
        /// </summary>
        private static GameObject Vortex(string style, Element e)
        {
            // Each vortex style is timed to close with an end flash near the end of its emission
            // window.
            var go = Root("Vortex:" + style); var t = go.transform;
            switch (style.ToLowerInvariant())
            {
                case "undertow":
                {
                    var p = VfxPalette.Of(Element.Water);
                    // The Undertow swirl spins at -240 and fades out over 55% of its 1.3 s life.
                    Disc(t, "swirl", L.swirl, Al(p.mid, 0.85f), 0.6f, 2.5f, 1.3f, 0, 0.1f, new Vector3(0, -240, 0), 0.55f, 1f);
                    // rings pulling inward
                    Ring(t, Al(p.core, 0.85f), 2.5f, 0.4f, 0.5f, 0, 0.07f, 0.3f);
                    // The same ring repeats at delays 0, 0.3 and 0.6. Each shrinks from 2.5·2/0.82
                    // ≈ 6.10 to 0.4·2/0.82 ≈ 0.98 over 0.5 s, so the last ends at 1.1 s.
                    Ring(t, Al(p.mid, 0.8f), 2.5f, 0.4f, 0.5f, 0.3f, 0.07f, 0.3f);
                    Ring(t, Al(p.core, 0.75f), 2.5f, 0.4f, 0.5f, 0.6f, 0.07f, 0.3f);
                    // The drops emit for 1 s at rate 70, flattened and orbiting, capped at 80.
                    new Ps(t, "drops", L.drop).Duration(1f).Rate(70).Life(0.7f, 1f).Size(0.14f, 0.24f)
                        .Tint(Al(p.mid, 0.95f), Al(p.core, 0.95f)).Flat(1.875f, 0.35f).Orbit(4.5f, 1.4f).FadeOut(0.08f, 0.5f).Max(80);
                    new Ps(t, "mist", L.smoke).Duration(1f).Rate(10).Life(0.8f, 1.1f).Size(1f, 1.5f)
                        .Tint(Al(p.core, 0.25f)).Flat(2f, 0.4f).Orbit(3f, 0.4f).SizeOver(0.7f, 1.3f).FadeOut(0.15f, 0.3f);
                    // The closing splash bursts at 0.95 s, and the end flash uses the same 0.95 s
                    // delay, so both land as the 1 s drop emission runs out.
                    new Ps(t, "end", L.drop).Burst(0.95f, 20).Life(0.5f, 0.8f).Speed(2f, 4.5f).Size(0.14f, 0.22f)
                        .Tint(Al(p.mid, 0.95f), Al(p.core, 0.95f)).Up(45, 0.5f).Gravity(1.3f).FadeOut(0.02f, 0.55f).Max(24);
                    Flash(t, "endflash", Al(p.core, 0.6f), 2.6f, 0.3f, 0.95f, 0.3f);
                    break;
                }
                case "petal":
                {
                    var p = VfxPalette.Of(Element.Flora);
                    // Petal blends the Flora palette with VfxPalette.Pink.
                    var pink = VfxPalette.Pink;
                    // The swirl colour is the midpoint between Flora mid and pink. It spins at 200
                    // over 1.6 s.
                    Disc(t, "swirl", L.swirl, Al(Color.Lerp(p.mid, pink, 0.5f), 0.75f), 0.6f, 2.5f, 1.6f, 0, 0.1f, new Vector3(0, 200, 0), 0.55f, 1f);
                    Ring(t, Al(pink, 0.8f), 0.3f, 2.5f, 0.6f, 0, 0.07f, 0.3f);
                    new Ps(t, "petals", L.petal).Duration(1.2f).Rate(60).Life(0.9f, 1.4f).Size(0.2f, 0.34f)
                        .Tint(pink, Color.white).Flat(1.75f, 0.4f).Orbit(4.2f, 1.6f).Spin(0, 360).SpinRate(-300, 300).FadeOut(0.08f, 0.55f).Max(90);
                    // The leaves orbit at -3.6, the opposite sign from the petals' 4.2, with fewer
                    // particles (26 versus 60).
                    new Ps(t, "leaves", L.leaf).Duration(1.2f).Rate(26).Life(0.9f, 1.3f).Size(0.18f, 0.3f)
                        .Tint(p.mid, p.core).Flat(1.5f, 0.4f).Orbit(-3.6f, 1.2f).Spin(0, 360).SpinRate(-360, 360).FadeOut(0.08f, 0.55f).Max(40);
                    new Ps(t, "glints", L.star).Duration(1.2f).Rate(24).Life(0.5f, 0.8f).Size(0.1f, 0.2f)
                        .Tint(p.core, pink).Flat(2f, 0.5f).Orbit(3f, 0.8f).Spin(0, 360).FadeOut(0.08f, 0.5f).Max(40);
                    // The end flash waits 1.1 s, just before the 1.2 s petal and leaf emission
                    // stops.
                    Flash(t, "endflash", Al(pink, 0.5f), 3f, 0.35f, 1.1f, 0.4f);
                    break;
                }
                default: // "" or unknown — an element swirl of motes
                {
                    var p = VfxPalette.Of(e);
                    // The default branch uses the parsed element: a swirl at 260, a ring and
                    // orbiting motes.
                    Disc(t, "swirl", L.swirl, Al(p.mid, 0.8f), 0.6f, 2.5f, 1.2f, 0, 0.1f, new Vector3(0, 260, 0), 0.55f, 1f);
                    Ring(t, Al(p.core, 0.85f), 0.3f, 2.5f, 0.55f, 0, 0.07f, 0.3f);
                    new Ps(t, "motes", L.glow).Duration(0.9f).Rate(70).Life(0.6f, 0.9f).Size(0.12f, 0.22f)
                        .Tint(p.core, p.mid).Flat(1.875f, 0.35f).Orbit(4.5f, 1.4f).FadeOut(0.08f, 0.5f).Max(70);
                    // The end flash is delayed 0.85 s, just before the 0.9 s mote emission ends.
                    Flash(t, "endflash", Al(p.core, 0.55f), 2.6f, 0.3f, 0.85f, 0.3f);
                    break;
                }
            }
            return go;
        }

        // ============================================================ capture variants

        // Rune: element rune discs turning in opposite directions, gold-blended, with rings,
        // orbiting motes, a dust burst and a flash.
        private static GameObject CapRune(Element e)
        {
            // The capture variants name their palette C and mix it with gold or pale tones.
            var C = VfxPalette.Of(e);
            var gold = VfxPalette.Gold;
            var go = Root("CapRune"); var t = go.transform;
            // The three discs share a 3.4 s life. They start at delays 0, 0.12 and 0.25, spin at
            // 55, -95 and 160, and sit at heights 0.06, 0.075 and 0.09, so each lies in its own
            // plane.
            Disc(t, "outer", L.rune, Al(C.mid, 0.95f), 0.5f, 3.3f, 3.4f, 0f, 0.06f, new Vector3(0, 55, 0), 0.9f, 0.94f);
            Disc(t, "mid", L.rune, Al(Color.Lerp(C.mid, gold, 0.5f), 0.9f), 0.35f, 2.3f, 3.4f, 0.12f, 0.075f, new Vector3(0, -95, 0), 0.9f, 0.94f);
            Disc(t, "inner", L.swirl, Al(C.core, 0.8f), 0.25f, 1.3f, 3.4f, 0.25f, 0.09f, new Vector3(0, 160, 0), 0.9f, 1f);
            // The gold ring is delayed 0.2 s and peaks at 3.0 rather than 3.6.
            Ring(t, Al(C.core, 0.9f), 0.4f, 3.6f, 0.7f, 0f, 0.08f, 0.5f);
            Ring(t, Al(gold, 0.7f), 0.3f, 3f, 0.8f, 0.2f, 0.08f, 0.5f);
            // The motes emit for 3.2 s, matching the discs' 3.4 s life, and are lifted 0.1.
            new Ps(t, "motes", L.star).Duration(3.2f).Rate(26).Life(0.9f, 1.4f)
                .Size(0.14f, 0.3f).Tint(C.mid, gold).Flat(2.2f, 0f).Orbit(2.2f, 1.2f).Spin(0, 360)
                .FadeOut(0.06f, 0.5f).Max(90).At(0f, 0.1f, 0f);
            // The dust bursts once at 0.05 s in a lightened element tone.
            new Ps(t, "dust", L.smoke).Burst(0.05f, 10).Life(0.6f, 0.9f).Speed(2f, 4f).Size(0.5f, 0.9f)
                .Tint(Al(Color.Lerp(C.mid, Color.white, 0.5f), 0.35f)).Sphere(0.25f, false).SizeOver(0.6f, 1.4f)
                .Spin(0, 360).FadeOut(0.1f, 0.3f);
            Flash(t, "flash", Al(C.core, 0.7f), 3f, 0.4f, 0f, 0.3f);
            return go;
        }
        // Hand: three small upright rune discs turning in alternate directions, a flash and motes.
        private static GameObject CapHand(Element e)
        {
            var C = VfxPalette.Of(e);
            var gold = VfxPalette.Gold;
            var go = Root("CapHand"); var t = go.transform;
            // Disc's return value lets each rune take baseEuler (90, 0, 0), a 90-degree turn about
            // X. The three discs sit at heights 0, 0.01 and 0.02 and spin at 120, -170 and 260.
            Disc(t, "r1", L.rune, Al(C.mid, 0.95f), 0.10f, 0.62f, 3.0f, 0f, 0f, new Vector3(0, 120, 0), 0.88f, 0.94f).baseEuler = new Vector3(90, 0, 0);
            Disc(t, "r2", L.rune, Al(Color.Lerp(C.mid, gold, 0.6f), 0.9f), 0.08f, 0.42f, 3.0f, 0.1f, 0.010f, new Vector3(0, -170, 0), 0.88f, 0.94f).baseEuler = new Vector3(90, 0, 0);
            Disc(t, "r3", L.swirl, Al(C.core, 0.8f), 0.06f, 0.26f, 3.0f, 0.20f, 0.020f, new Vector3(0, 260, 0), 0.88f, 1f).baseEuler = new Vector3(90, 0, 0);
            // This flash is small (1.3) to fit the discs, whose largest radius is 0.62.
            Flash(t, "flash", Al(C.core, 0.85f), 1.3f, 0.35f);
            // The motes emit for 2.8 s, close to the discs' 3 s life.
            new Ps(t, "motes", L.glow).Duration(2.8f).Rate(24).Life(0.5f, 0.9f).Speed(0.2f, 0.8f)
                .Size(0.08f, 0.17f).Tint(C.core, gold).Sphere(0.35f, false)
                .Gravity(-0.1f).Drag(1f).FadeOut(0.06f, 0.4f).Max(60);
            return go;
        }
        // Beam: two tall counter-spinning columns, four alternating pulse rings, a flash,
        // rising motes and drifting stars.
        private static GameObject CapBeam(Element e)
        {
            var C = VfxPalette.Of(e);
            var gold = VfxPalette.Gold; var pale = new Color(1f, 0.98f, 0.9f);
            var go = Root("CapBeam"); var t = go.transform;
            // Both columns are 11 tall and last 2.2 s, spinning in opposite directions (90 and
            // -60). The outer one is wider and fainter.
            Column(t, L.beam, Al(Color.Lerp(pale, gold, 0.4f), 0.9f), 0.25f, 1.1f, 11f, 2.2f, 0, 90, 0.75f);
            Column(t, L.beam, Al(C.mid, 0.55f), 0.5f, 1.7f, 11f, 2.2f, 0, -60, 0.75f);
            // The loop runs i = 0 to 3, alternating core, gold, core, gold at delays 0, 0.28, 0.56
            // and 0.84 s.
            for (int i = 0; i < 4; i++)
                Ring(t, Al(i % 2 == 0 ? C.core : gold, 0.85f), 0.5f, 2.6f, 0.55f, i * 0.28f, 0.1f, 0.4f);
            Flash(t, "flash", Al(pale, 0.95f), 5f, 0.55f, 0f, 0.8f);
            // The rise layer has the highest Max in the class (140). At rate 80 over 2 s with
            // lives up to 1.2 s, it can approach that cap.
            new Ps(t, "rise", L.glow).Duration(2f).Rate(80).Life(0.8f, 1.2f).Speed(2f, 5f)
                .Size(0.12f, 0.26f).Tint(C.core, gold).Flat(0.9f, 0f).Up(5f, 0.8f).FadeOut(0.05f, 0.5f).Max(140);
            new Ps(t, "stars", L.star).Duration(2f).Rate(18).Life(0.9f, 1.3f).Speed(0.3f, 1.2f)
                .Size(0.25f, 0.45f).Tint(pale, gold).Sphere(0.8f, false).Spin(0, 360).FadeOut(0.06f, 0.5f).Max(40).At(0f, 1f, 0f);
            return go;
        }
        // Egg: a glowing egg with a bright core, a thin spinning column, three rings, a flash,
        // a spiral of stars and a star burst.
        private static GameObject CapEgg(Element e)
        {
            var C = VfxPalette.Of(e);
            var gold = VfxPalette.Gold; var pale = new Color(1f, 0.98f, 0.9f);
            var go = Root("CapEgg"); var t = go.transform;
            // The egg is a glow-material sphere 0.45 up. Its Y scale exceeds X and Z (0.16 versus
            // 0.12, growing to 0.58 versus 0.44), which gives an oval.
            var egg = FxMesh.Create(t, "egg", VfxMeshes.Sphere, L.glow);
            egg.transform.localPosition = new Vector3(0, 0.45f, 0);
            egg.scaleFrom = new Vector3(0.12f, 0.16f, 0.12f); egg.scaleTo = new Vector3(0.44f, 0.58f, 0.44f);
            egg.color = Al(Color.Lerp(pale, gold, 0.5f), 1f); egg.life = 2.4f; egg.fadeInFrac = 0.1f; egg.fadeOutFrac = 0.75f;
            // The core shares the egg's position, life and fades but is smaller, so it stays
            // inside the egg.
            var core = FxMesh.Create(t, "eggcore", VfxMeshes.Sphere, L.glow);
            core.transform.localPosition = new Vector3(0, 0.45f, 0);
            core.scaleFrom = new Vector3(0.05f, 0.07f, 0.05f); core.scaleTo = new Vector3(0.26f, 0.34f, 0.26f);
            core.color = Al(pale, 1f); core.life = 2.4f; core.fadeInFrac = 0.1f; core.fadeOutFrac = 0.75f;
            // The thin column widens from 0.12 to 0.32 and spins at 70.
            Column(t, L.beam, Al(Color.Lerp(pale, C.mid, 0.3f), 0.8f), 0.12f, 0.32f, 7f, 1.8f, 0, 70, 0.6f);
            // The loop runs i = 0 to 2: gold, element core, gold, at delays 0, 0.2 and 0.4 s.
            for (int i = 0; i < 3; i++)
                Ring(t, Al(i == 1 ? C.core : gold, 0.9f), 0.25f, 2.2f, 0.7f, i * 0.2f, 0.1f, 0.4f);
            Flash(t, "flash", Al(pale, 0.95f), 4f, 0.6f, 0f, 0.5f);
            new Ps(t, "spiral", L.star).Duration(1.4f).Rate(60).Life(0.8f, 1.2f).Size(0.18f, 0.34f)
                .Tint(gold, pale).Flat(1.1f, 0f).Orbit(5f, 2.2f).Spin(0, 360).FadeOut(0.06f, 0.4f).Max(90).At(0f, 0f, 0f);
            // The burst fires at 0.1 s from y 0.5, near the egg centre.
            new Ps(t, "burst", L.star).Burst(0.1f, 26).Life(1f).Speed(2f, 5.5f).Size(0.2f, 0.4f)
                .Tint(gold, pale).Sphere(0.2f, false).Drag(1.4f).Spin(0, 360).FadeOut(0.05f, 0.4f).At(0f, 0.5f, 0f);
            return go;
        }
        // Barrier: a shield dome in the element colour, ground cracks and zaps over the dome.
        private static GameObject CapBarrier(Element e)
        {
            var C = VfxPalette.Of(e);
            var go = Root("CapBarrier"); var t = go.transform;
            // The dome is centred 0.9 up and swells only slightly (1.9 to 2.3) over 0.95 s, fading
            // across 85% of that time.
            var dome = FxMesh.Create(t, "dome", VfxMeshes.Sphere, L.shield);
            dome.transform.localPosition = new Vector3(0, 0.9f, 0);
            dome.scaleFrom = Vector3.one * 1.9f; dome.scaleTo = Vector3.one * 2.3f;
            dome.color = Al(Color.Lerp(C.mid, Color.white, 0.25f), 1f); dome.life = 0.95f; dome.fadeInFrac = 0.15f; dome.fadeOutFrac = 0.85f;
            dome.spin = new Vector3(0, 90, 0);
            // The crack disc uses edge 1 at y 0.07 and fades out over 70% of its 0.9 s life.
            Disc(t, "cracks", L.crack, Al(C.core, 0.95f), 0.5f, 2.2f, 0.9f, 0f, 0.07f, Vector3.zero, 0.7f, 1f);
            // The zaps centre at y 0.9 to match the dome. Sphere's second argument is true here
            // and on the Shatter shards, and false on every other Sphere call in the class.
            new Ps(t, "zap", L.glow).Duration(0.9f).Rate(40).Life(0.15f, 0.3f).Speed(1f, 3f).Size(0.1f, 0.2f)
                .Tint(Color.white, C.core).Sphere(1.1f, true).Stretch(1.2f, 0.06f).FadeOut(0.02f, 0.3f).At(0f, 0.9f, 0f).Max(40);
            return go;
        }
        // Shatter: a white flash, tumbling shards, sparks, a dark puff, a ring and a dust ring.
        private static GameObject CapShatter(Element e)
        {
            var C = VfxPalette.Of(e);
            var go = Root("CapShatter"); var t = go.transform;
            // The white flash at y 0.9 is the largest flash after Evolve's and CapBeam's 5.
            Flash(t, "flash", Al(Color.white, 0.95f), 4.2f, 0.3f, 0f, 0.9f);
            // At 46 particles, the shards are the biggest single burst in the class. They fly fast
            // (4 to 10) under gravity 1.3 and tumble.
            new Ps(t, "shards", L.star).Burst(0f, 46).Life(0.5f, 0.95f).Speed(4f, 10f).Size(0.18f, 0.42f)
                .Tint(Color.white, C.mid).Sphere(1f, true).Gravity(1.3f).Drag(0.6f)
                .Tumble().FadeOut(0.02f, 0.5f).At(0, 0.9f, 0);
            new Ps(t, "sparks", L.glow).Burst(0f, 24).Life(0.3f, 0.6f).Speed(3f, 8f).Size(0.08f, 0.16f)
                .Tint(C.core, Color.white).Sphere(0.4f, false).Stretch(1.1f, 0.06f).Gravity(0.8f).FadeOut(0.02f, 0.3f).At(0, 0.9f, 0);
            // The dark element puff sits at y 0.6, a little lower than the shards and sparks at
            // 0.9.
            new Ps(t, "puff", L.smoke).Burst(0f, 8).Life(0.6f, 0.9f).Speed(1f, 2.4f).Size(0.7f, 1.2f)
                .Tint(Al(C.dark, 0.5f)).Sphere(0.3f, false).SizeOver(0.6f, 1.5f).Spin(0, 360)
                .FadeOut(0.1f, 0.3f).At(0, 0.6f, 0);
            // The ring and the dust ring both sit at y 0.08 with edge 0.82, peaking at 3.4 and
            // 2.6.
            Ring(t, Al(C.core, 0.9f), 0.4f, 3.4f, 0.5f, 0f, 0.08f, 0.35f);
            Disc(t, "dustring", L.dustRing, Al(Color.Lerp(C.mid, Color.white, 0.3f), 0.6f), 0.3f, 2.6f, 0.5f, 0f, 0.08f, Vector3.zero, 0.3f, 0.82f);
            return go;
        }
    }
}
