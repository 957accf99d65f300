using System.Collections.Generic;
using UnityEngine;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Vfx;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Night makes a scene go dark, and what is standing in it should not go dark with
    /// it: a character is framed by the camera, so if it is in shadow the player is
    /// staring at the exact spot that has to be readable. Terrain and city lights
    /// already carry the night, so only the party needs lighting.
    ///
    /// This is a key and rim light on the group plus a small element-coloured one
    /// on each nearby party member. The key follows the third-person camera rather
    /// than the sun, so it stays on the faces the player is actually looking at.
    /// </summary>
    public sealed class NightCharacterLight : MonoBehaviour
    {
        const float KeyIntensity = 8f;
        const float KeyRange = 10f;
        const float RimIntensity = 4.5f;
        const float RimRange = 8f;
        const float GlowIntensity = 0.9f;
        const float GlowRange = 5f;
        const int MaxGlows = 3;

        static readonly Color KeyColor = new Color(0.66f, 0.76f, 1f);
        static readonly Color RimColor = new Color(0.62f, 0.52f, 1f);

        Light key;
        Light rim;
        readonly List<Light> glows = new List<Light>();
        readonly List<Combatant> party = new List<Combatant>();
        Transform tamer;
        Vector3 center;
        bool hasCenter;

        /// <summary>
        /// Builds one persistent instance before the first scene loads, so no scene needs to
        /// contain it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            var go = new GameObject("NightCharacterLight");
            DontDestroyOnLoad(go);
            go.AddComponent<NightCharacterLight>();
        }

        void Awake()
        {
            key = MakeLight("Key", KeyColor, KeyRange);
            rim = MakeLight("Rim", RimColor, RimRange);
            // Only three glows exist, so any party member past the third gets none.
            for (int i = 0; i < MaxGlows; i++)
                glows.Add(MakeLight("Glow" + i, Color.white, GlowRange));
        }

        Light MakeLight(string n, Color c, float range)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = 0f;
            l.shadows = LightShadows.None;
            // Forcing per-pixel lighting stops these lights being dropped to vertex lighting when
            // many lights are in view. Shadows are off to keep them cheap.
            l.renderMode = LightRenderMode.ForcePixel;
            l.enabled = false;
            return l;
        }

        void LateUpdate()
        {
            var sky = SkyController.Instance;
            if (sky == null) { SetAll(0f); return; }

            if (tamer == null)
            {
                // The tamer is looked up by name only while none is held. The centre is reset so
                // it snaps to the new tamer instead of gliding across the map.
                var go = GameObject.Find("Tamer");
                tamer = go != null ? go.transform : null;
                hasCenter = false;
            }

            // SmoothStep makes the lights fade in gently at dusk. Below 1% night everything is
            // off.
            float night = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sky.NightFactor));
            if (tamer == null || night < 0.01f) { SetAll(0f); return; }

            // Living player-side combatants close to the tamer, not the tamer itself.
            party.Clear();
            foreach (var c in Combatant.All)
            {
                if (c == null || c.Faction != Core.Combat.Faction.Player || c.IsDead) continue;
                if (!c.isActiveAndEnabled || c.transform == tamer || c.transform.IsChildOf(tamer)) continue;
                // Only members within 14 m count, and the squared distance avoids a square root.
                if ((c.transform.position - tamer.position).sqrMagnitude >= 14f * 14f) continue;
                party.Add(c);
            }

            // One point between them, so a close party shares light instead of each
            // bringing their own.
            Vector3 mid = tamer.position;
            int n = 1;
            for (int i = 0; i < party.Count; i++) { mid += party[i].transform.position; n++; }
            // The easing depends on frame time: about 9.5% of the gap is closed per frame at 60
            // fps. This keeps the light from jumping when a member enters or leaves the group.
            center = hasCenter ? Vector3.Lerp(center, mid / n, 1f - Mathf.Exp(-6f * Time.deltaTime)) : mid / n;
            hasCenter = true;

            var cam = Camera.main;
            var forward = cam != null ? cam.transform.forward : Vector3.forward;
            forward.y = 0f;
            // Flattened to the ground plane, with a fallback when the camera looks straight down.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;

            // The key moves back as the group spreads out: 2.2 m for a tight group, up to 4.0 m at
            // a 6 m spread.
            float spread = Mathf.Clamp(Vector3.Distance(center, tamer.position), 0f, 6f);
            Place(key, center - forward * (2.2f + spread * 0.3f) + Vector3.up * 3.3f,
                  KeyIntensity * night);
            Place(rim, center + forward * 2.6f + Vector3.up * 2.4f, RimIntensity * night);

            for (int i = 0; i < glows.Count; i++)
            {
                if (i < party.Count)
                {
                    var c = party[i];
                    glows[i].color = VfxPalette.Of(c.Element).mid;
                    Place(glows[i], c.transform.position + Vector3.up * 1.3f, GlowIntensity * night);
                }
                else
                {
                    // Unused glows keep their position and only go dark.
                    Place(glows[i], glows[i].transform.position, 0f);
                }
            }
        }

        static void Place(Light l, Vector3 pos, float intensity)
        {
            l.transform.position = pos;
            l.intensity = intensity;
            l.enabled = intensity > 0.01f;
        }

        void SetAll(float v)
        {
            key.enabled = rim.enabled = false;
            foreach (var g in glows) g.enabled = false;
        }
    }
}
