/*
 * Turns a combat cast into effects by asking the shared VfxHub to spawn keyed prefabs, fly
 * projectiles and schedule delayed spawns. Play and Preview both check that the hub is ready and
 * then call Run. Run lowers the skill name into a match key, works out the launch and landing
 * points, facing and flight time, mutes the caster's hit flashes, and then picks a scripted
 * sequence. Unmatched names go to Generic, which builds keys from the element. Impact sizes come
 * from Scale, which relates the skill radius to a base radius set in each case.
 */
using UnityEngine;
using Belvavio.Gameplay.Combat;

namespace Belvavio.Gameplay.Vfx
{
    /// <summary>
    /// Presentation of a combat cast: known skills play their own sequence of projectiles, dash lines,
    /// impacts and vortices; other skills fall back to an effect chosen by element. Hit flashes on the
    /// caster are suppressed while the effect travels.
    /// </summary>
    public static class SkillVfx
    {
        /// <summary>Production entry point. False when the hub has no prefabs (skip silently).</summary>
        public static bool Play(Combatant caster, string skillName, Vector3 from, Vector3 center, float radius, bool dash)
        {
            var hub = VfxHub.Instance;
            if (hub == null || !hub.Ready) return false;
            // With no caster the element falls back to the enum's default value, so generic
            // effects still find a key.
            Core.Combat.Element e = caster != null ? caster.Element : default(Core.Combat.Element);
            Run(hub, caster, skillName, e, from, center, radius, dash);
            return true;
        }

        /// <summary>Editor preview: play a skill's effect for the given element with no caster.</summary>
        public static void Preview(string skillName, Core.Combat.Element element, Vector3 from, Vector3 center, float radius, bool dash)
        {
            var hub = VfxHub.Instance;
            if (hub == null || !hub.Ready) return;
            Run(hub, null, skillName, element, from, center, radius, dash);
        }

        private static void Run(VfxHub hub, Combatant caster, string skillName, Core.Combat.Element e, Vector3 from, Vector3 center, float radius, bool dash)
        {
            // Names match ignoring case and surrounding spaces; a null name becomes empty and
            // reaches the default element branch.
            var sig = (skillName ?? "").Trim().ToLowerInvariant();
            // Projectiles leave 0.9 above the caster and land 0.8 above the target, so they fly at
            // roughly body height.
            Vector3 start = from + Vector3.up * 0.9f;
            Vector3 end = center + Vector3.up * 0.8f;

            // The facing uses only the horizontal direction, so dash lines stay level. When caster
            // and target nearly coincide, with squared distance at most 0.001, it falls back to
            // identity to avoid a zero-length LookRotation.
            Vector3 flat = center - from; flat.y = 0f;
            Quaternion look = flat.sqrMagnitude > 0.001f ? Quaternion.LookRotation(flat.normalized, Vector3.up) : Quaternion.identity;
            float dist = Vector3.Distance(start, end);
            // Flight time is the distance divided by 24, kept between 0.14 and 0.3 s. A distance
            // of 6 gives 0.25, 2 gives 0.14 and 12 gives 0.3.
            float travel = Mathf.Clamp(dist / 24f, 0.14f, 0.3f);

            // The quiet window is the flight time plus 0.4 s, so it also covers the impact spawned
            // on arrival.
            hub.QuietHits(caster, travel + 0.4f);

            switch (sig)
            {
                case "ember spit":
                    hub.Fly("head:ember", start, end, travel, 0.25f, () => hub.Spawn("imp:ember", center, Quaternion.identity, Scale(radius, 1.5f)));
                    break;
                case "cinder dash":
                    Line(hub, "line:ember", from, center, look);
                    hub.Spawn("gimp:Fire", from, Quaternion.identity, 0.7f);
                    hub.After(0.1f, () => hub.Spawn("imp:cinder", center, Quaternion.identity, Scale(radius, 1.8f)));
                    break;
                case "tide splash":
                    hub.Fly("head:tide", start, end, travel, 0.35f, () => hub.Spawn("imp:tide", center, Quaternion.identity, Scale(radius, 2.2f)));
                    break;
                case "undertow":
                    hub.Spawn("vortex:undertow", center, Quaternion.identity, Scale(radius, 2.5f));
                    break;
                case "gust":
                    hub.Fly("head:gust", start, end, travel, 0f, () => hub.Spawn("imp:gust", center, Quaternion.identity, Scale(radius, 2.5f)));
                    break;
                case "gale dive":
                    Line(hub, "line:gale", from, center, look);
                    hub.After(0.1f, () => hub.Spawn("imp:gale", center, Quaternion.identity, Scale(radius, 1.5f)));
                    break;
                case "rock toss":
                    // The 1.4 multiplier makes the rock fly 40% longer than the standard flight.
                    hub.Fly("head:rock", start, end, travel * 1.4f, 1.3f, () => hub.Spawn("imp:rock", center, Quaternion.identity, Scale(radius, 1.5f)));
                    break;
                case "quake":
                    hub.Spawn("gimp:Earth", from, Quaternion.identity, 0.6f);
                    hub.After(0.12f, () => hub.Spawn("imp:quake", center, Quaternion.identity, Scale(radius, 3.5f)));
                    break;
                case "vine lash":
                    Line(hub, "line:vine", from, center, look);
                    hub.After(0.1f, () => hub.Spawn("imp:vine", center, Quaternion.identity, Scale(radius, 2f)));
                    break;
                case "petal storm":
                    hub.Spawn("vortex:petal", center, Quaternion.identity, Scale(radius, 3.2f));
                    break;

                case "inferno breath":
                    hub.Fly("head:ember", start, end, travel, 0.1f, () => hub.Spawn("imp:cinder", center, Quaternion.identity, Scale(radius, 1.6f)));
                    // A second projectile follows 0.12 s behind the first with a different fourth
                    // argument and a smaller-scaled impact, giving a double hit.
                    hub.After(0.12f, () => hub.Fly("head:ember", start, end, travel, 0.4f, () => hub.Spawn("imp:ember", center, Quaternion.identity, Scale(radius, 1.4f))));
                    break;
                case "razor cyclone":
                    hub.Spawn("vortex:Wind", center, Quaternion.identity, Scale(radius, 2.5f));
                    hub.After(0.15f, () => hub.Spawn("imp:gust", center, Quaternion.identity, Scale(radius, 2.2f)));
                    break;
                case "tidal lance":
                    Line(hub, "line:gale", from, center, look);
                    hub.Fly("head:tide", start, end, travel * 0.8f, 0f, () => hub.Spawn("imp:tide", center, Quaternion.identity, Scale(radius, 2f)));
                    break;
                case "boulder crash":
                    // The boulder starts 1.5 units higher than other projectiles and takes 1.6
                    // times the standard flight. On arrival it spawns two impacts.
                    hub.Fly("head:rock", start + Vector3.up * 1.5f, end, travel * 1.6f, 2.2f, () =>
                    {
                        hub.Spawn("imp:rock", center, Quaternion.identity, Scale(radius, 1.8f));
                        hub.Spawn("imp:quake", center, Quaternion.identity, Scale(radius, 4f));
                    });
                    break;
                case "thorn barrage":
                    Line(hub, "line:vine", from, center, look);
                    hub.After(0.08f, () => hub.Spawn("imp:vine", center, Quaternion.identity, Scale(radius, 2.2f)));
                    // look * Vector3.right is the caster's right-hand side on the ground, so the
                    // second thorn impact lands 0.6 to that side of the first.
                    hub.After(0.22f, () => hub.Spawn("imp:vine", center + look * Vector3.right * 0.6f, Quaternion.identity, Scale(radius, 2.2f)));
                    break;
                default:
                    Generic(hub, e, start, end, from, center, look, radius, dash, travel);
                    break;
            }
        }

        /// <summary>
        /// Keys are built by appending the element's name, so a prefab must exist for each element
        /// under each prefix. Dash is checked first, so a dashing skill draws a line even when its
        /// radius is large.
        /// </summary>
        private static void Generic(VfxHub hub, Core.Combat.Element e, Vector3 start, Vector3 end,
                                    Vector3 from, Vector3 center, Quaternion look, float radius, bool dash, float travel)
        {
            if (dash)
            {
                Line(hub, "line:" + e, from, center, look);
                hub.After(0.1f, () => hub.Spawn("gimp:" + e, center, Quaternion.identity, Scale(radius, 1.5f)));
                return;
            }
            // A radius of 2.4 or more counts as an area skill and gets a vortex with no
            // projectile.
            if (radius >= 2.4f)
            {
                hub.Spawn("vortex:" + e, center, Quaternion.identity, Scale(radius, 2.5f));
                return;
            }
            hub.Fly("head:" + e, start, end, travel, 0.3f, () => hub.Spawn("gimp:" + e, center, Quaternion.identity, Scale(radius, 1.5f)));
        }

        /// <summary>
        /// The line starts 0.5 above the caster's feet. Its length is the horizontal distance to
        /// the target, at least 0.5: going from (0,0,0) to (3,0,4) gives 5.
        /// </summary>
        private static void Line(VfxHub hub, string key, Vector3 from, Vector3 to, Quaternion look)
        {
            Vector3 s = from + Vector3.up * 0.5f;
            Vector3 d = to - from; d.y = 0f;
            var inst = hub.Spawn(key, s, look, 1f);
            // A spawn that returns null gets no length and is skipped without error.
            if (inst != null) inst.SetLine(Mathf.Max(0.5f, d.magnitude));
        }

        /// <summary>
        /// Scale is the skill radius relative to the effect's base radius, kept between 0.5 and 2.
        /// A radius of 3 on a base of 1.5 gives 2, and a radius of 0.5 on a base of 1.5 gives 0.5
        /// rather than 0.33.
        /// </summary>
        private static float Scale(float radius, float baseRadius) => Mathf.Clamp(radius / baseRadius, 0.5f, 2f);
    }
}
