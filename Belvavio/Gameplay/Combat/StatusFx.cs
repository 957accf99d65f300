/*
 * Keeps one pooled ring per combatant and status kind: OnApplied finds or reuses an Aura and
 * restarts its age, LateUpdate positions, scales and tints every live ring each frame and returns
 * it to the pool once its status ends. Awake builds the shared ring mesh and the chime clips that
 * all rings and events reuse.
 */
using System.Collections.Generic;
using UnityEngine;
using Belvavio.Core.Combat;
using Belvavio.Gameplay.Audio;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// Whenever any <see cref="Combatant"/> gains a status (Cheered/Guarded/Hexed,
    /// <see cref="Combatant.AnyStatusApplied"/>) this spawns a status-coloured ground ring around
    /// that combatant that pulses for as long as the status lasts and retires itself once it
    /// expires, plus a short procedural chime per kind. One instance on the scene listens for every
    /// combatant's status; rings and per-kind clips are pooled/shared, not allocated per event.
    /// </summary>
    public class StatusFx : MonoBehaviour
    {
        /// <summary>
        /// Looked up once so each frame's SetColor call uses the integer id instead of the property
        /// name.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        [SerializeField] private Color cheerColor = new Color(1f, 0.78f, 0.25f, 1f);
        [SerializeField] private Color guardColor = new Color(0.40f, 0.80f, 1.00f, 1f);
        [SerializeField] private Color hexColor = new Color(0.72f, 0.35f, 1.00f, 1f);
        [Tooltip("Additive unlit material (vertex colours) for the rings")]
        [SerializeField] private Material ringMaterial;
        [SerializeField] private float volume = 0.55f;

        private class Aura
        {
            public Combatant who;
            public StatusKind kind;
            public Transform ring;
            public MeshRenderer renderer;
            public float age;
        }

        private readonly List<Aura> live = new List<Aura>();
        private readonly Stack<Aura> pool = new Stack<Aura>();
        /// <summary>
        /// One property block is reused for every ring; it is filled and assigned per renderer, so
        /// the shared material is never modified or instanced.
        /// </summary>
        private MaterialPropertyBlock mpb;
        private Mesh ringMesh;
        private AudioClip[] chimes;

        private void Awake()
        {
            // OnApplied indexes this chime array by the integer value of StatusKind, so its order
            // has to follow that enum's values.
            mpb = new MaterialPropertyBlock();
            ringMesh = BuildRing(48);
            // One short note phrase per status kind.
            chimes = new[]
            {
                Chime(new[] { 523.25f, 659.25f, 783.99f, 1046.50f }, 0.09f, 0.9f),   // Cheer
                Chime(new[] { 392.00f, 587.33f }, 0.16f, 0.8f),                       // Guard
                Chime(new[] { 466.16f, 369.99f, 277.18f }, 0.12f, 0.75f),             // Hex
            };
        }

        /// <summary>
        /// Unsubscribing in OnDisable keeps the static event from calling into a disabled or
        /// destroyed instance.
        /// </summary>
        private void OnEnable() => Combatant.AnyStatusApplied += OnApplied;
        private void OnDisable() => Combatant.AnyStatusApplied -= OnApplied;

        private void OnApplied(Combatant who, StatusKind kind)
        {
            if (who == null) return;
            // A status already shown on the same combatant reuses its ring rather than stacking a
            // second one.
            var aura = live.Find(x => x.who == who && x.kind == kind);
            if (aura == null)
            {
                aura = pool.Count > 0 ? pool.Pop() : CreateAura();
                aura.who = who;
                aura.kind = kind;
                aura.ring.gameObject.SetActive(true);
                live.Add(aura);
            }
            // Resetting age replays the grow-and-flare intro each time the status is reapplied;
            // the chime below also plays every time.
            aura.age = 0f;
            var chime = chimes[Mathf.Clamp((int)kind, 0, chimes.Length - 1)];
            if (chime != null) AudioSource.PlayClipAtPoint(chime, who.transform.position + Vector3.up, volume * GameAudio.SfxVolume);
        }

        private Aura CreateAura()
        {
            var go = new GameObject("StatusRing", typeof(MeshFilter), typeof(MeshRenderer));
            // Parented without keeping world position; LateUpdate then sets the world position
            // each frame.
            go.transform.SetParent(transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = ringMesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = ringMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return new Aura { ring = go.transform, renderer = mr };
        }

        private void LateUpdate()
        {
            float now = Time.time;
            // Iterates backwards so RemoveAt does not skip the next aura.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var a = live[i];
                // Retires the ring when the combatant is destroyed or disabled, or when it no
                // longer has the status, and clears who so the pooled aura holds no reference.
                if (a.who == null || !a.who.isActiveAndEnabled || !a.who.HasStatus(a.kind))
                {
                    a.ring.gameObject.SetActive(false);
                    a.who = null;
                    live.RemoveAt(i);
                    pool.Push(a);
                    continue;
                }
                a.age += Time.deltaTime;
                // grow reaches 1 after 0.25 s; the ease-out 1-(1-g)^2 maps into 0.3 to 1, so at
                // age 0.125 it gives 0.825 of full size.
                float grow = Mathf.Clamp01(a.age / 0.25f);
                float pulse = 1f + 0.06f * Mathf.Sin(now * 4f + (int)a.kind);
                // Each step in the kind's enum value adds 0.22 to the size and 0.012 to the
                // height, so several statuses on one combatant nest instead of overlapping; pulse
                // varies size by up to 6%.
                float scale = (1.25f + 0.22f * (int)a.kind) * pulse * Mathf.Lerp(0.3f, 1f, 1f - (1f - grow) * (1f - grow));
                // Fades over the last 1.5 s of the status: 0.75 s left gives 0.5.
                float life = Mathf.Clamp01(a.who.StatusRemaining(a.kind) / 1.5f);
                a.ring.position = a.who.transform.position + Vector3.up * (0.05f + 0.012f * (int)a.kind);
                // Spins 70 degrees per second, with Hex turning the opposite way.
                a.ring.rotation = Quaternion.Euler(0f, (a.kind == StatusKind.Hex ? -70f : 70f) * now, 0f);
                a.ring.localScale = new Vector3(scale, 1f, scale);
                Color c = ColorOf(a.kind);
                // Brightness flickers between 0.5 and 1, scaled by life, and starts 2.5 times
                // brighter, settling to normal as grow reaches 1.
                c *= (0.75f + 0.25f * Mathf.Sin(now * 6f)) * life * (1f + (1f - grow) * 1.5f);
                c.a = life;
                mpb.SetColor(BaseColorId, c);
                a.renderer.SetPropertyBlock(mpb);
            }
        }

        private Color ColorOf(StatusKind k) => k == StatusKind.Hex ? hexColor : k == StatusKind.Guard ? guardColor : cheerColor;

        // Three concentric, vertex-faded rings (transparent at the inner and outer edge, opaque in
        // the middle) — a soft glow band, not a hard circle outline.
        private static Mesh BuildRing(int segs)
        {
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Triangles are built only between neighbouring rings, so the middle radius is the
            // opaque part and its alpha fades to zero at 0.36 and 0.50.
            float[] radii = { 0.36f, 0.45f, 0.50f };
            float[] ringAlpha = { 0f, 1f, 0f };   // [0]=inner fade, [1]=solid, [2]=outer fade
            for (int r = 0; r < radii.Length; r++)
                for (int i = 0; i <= segs; i++)
                {
                    float ang = (i / (float)segs) * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Sin(ang) * radii[r], 0f, Mathf.Cos(ang) * radii[r]));
                    // Slight 4-fold shimmer on the band's alpha.
                    float beads = 0.55f + 0.45f * Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 2f)), 8f);
                    // beads peaks where the cosine term reaches 1 at four angles, keeping alpha
                    // between 0.55 and 1.
                    cols.Add(new Color(1f, 1f, 1f, ringAlpha[r] * beads));
                    uvs.Add(new Vector2(0.5f, 0.5f));
                }
            int stride = segs + 1;
            for (int r = 0; r < radii.Length - 1; r++)
                for (int i = 0; i < segs; i++)
                {
                    // a and b lie on the inner ring, c2 and d on the next ring out; both triangles
                    // share the b–c2 edge.
                    int a = r * stride + i, b = a + 1, c2 = a + stride, d = c2 + 1;
                    tris.Add(a); tris.Add(c2); tris.Add(b);
                    tris.Add(b); tris.Add(c2); tris.Add(d);
                }
            var mesh = new Mesh { name = "StatusRing" };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // A few soft sine notes under a fast exponential decay, generated procedurally — no asset.
        private static AudioClip Chime(float[] notes, float step, float length)
        {
            const int rate = 22050;
            // Mono samples at 22050 Hz; a 0.9 s phrase gives 19845 samples.
            int n = Mathf.CeilToInt(rate * length);
            var data = new float[n];
            for (int ni = 0; ni < notes.Length; ni++)
            {
                // Notes start step seconds apart and sum into the buffer, overlapping as each one
                // decays.
                int start = Mathf.RoundToInt(ni * step * rate);
                for (int i = start; i < n; i++)
                {
                    float tsec = (i - start) / (float)rate;
                    // Decays by a factor e every 1/7 s, with a 5 ms linear attack so the note does
                    // not start with a click.
                    float env = Mathf.Exp(-tsec * 7f) * Mathf.Clamp01(tsec * 200f);
                    float f = notes[ni];
                    // Adds a quieter partial at 2.01 times the note's frequency over the
                    // fundamental, and scales the sum by 0.35.
                    data[i] += (Mathf.Sin(2f * Mathf.PI * f * tsec) * 0.6f + Mathf.Sin(2f * Mathf.PI * f * 2.01f * tsec) * 0.25f) * env * 0.35f;
                }
            }
            var clip = AudioClip.Create("Chime", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
