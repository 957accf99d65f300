/*
 * Builds a purely visual layer around a boss arena (a stone bowl floor, a colonnade with floating
 * crystals, gate arches with braziers, rubble, rotating floor sigils, a sky beam and particle
 * effects) and then animates its glow from the fight state. Build creates the object and Init
 * copies the config, loads materials and, when the four required materials load, bakes the stone
 * and rune-band props into two merged meshes through MeshBuild; sigils, beam and particles are
 * added only when the VfxLibrary instance reports complete. After that, Tick, Ignite, Victory and
 * ResetToIdle set mode and phase2, which Update reads each frame to ease emission, light, UV
 * rotation and particle rates toward per-mode targets. Placement goes through Ground, which
 * returns world heights that callers turn into offsets from the arena centre.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Belvavio.Gameplay.Vfx;

namespace Belvavio.Gameplay.Boss
{
    /// <summary>
    /// The boss arena picture: a sunken-temple dressing laid over the flat arena circle and
    /// its walls, seen from floor level: a stone colonnade just outside the wall, floor
    /// sigils, crystals floating over the tall columns, broken arches and braziers at each
    /// gate, and lighting that reacts to the fight. Kept low and dark so the boss and its
    /// shots stay the brightest things in sight. Everything is cosmetic (no colliders) and
    /// procedural: the stone and the rune bands are each merged into one mesh, particles use
    /// the shared VfxLibrary materials, and OnDestroy releases the material copies made here.
    /// </summary>
    internal sealed class BossArenaDressing : MonoBehaviour
    {
        /// <summary>
        /// Fixed radius the floor UVs are spread over. With a disc radius of 20.9 the rim UVs reach
        /// about 20.9/28 + 0.5 ≈ 1.25 and ≈ -0.25, so a larger arena uses more of the texture
        /// instead of stretching it.
        /// </summary>
        private const float TexRadius = 14f;
        /// <summary>
        /// Shaft radius at the foot of a column; the top radius is lerped toward ShaftR1 by
        /// height/7, so a 7 m shaft tapers fully to ShaftR1.
        /// </summary>
        private const float ShaftR0 = 0.62f;
        private const float ShaftR1 = 0.55f;
        /// <summary>
        /// World position of the arena centre; every built position is a local offset from it, and
        /// Ground expects world x/z, so callers add center back before sampling.
        /// </summary>
        private Vector3 center;
        private float radius;
        /// <summary>
        /// Gate directions in degrees on the same convention as Dir: 0 points along +Z and 90 along
        /// +X.
        /// </summary>
        private float[] gates;
        /// <summary>
        /// Yaw opposite the fight yaw; slots within 80° (columns) or 60° (gates) of it are kept
        /// short so the camera can see across them.
        /// </summary>
        private float cameraDeg;
        /// <summary>
        /// Chosen by scene name; picks the Volcano or Forest resource set, the phase colour, the
        /// beam tint and embers versus leaves.
        /// </summary>
        private bool volcano;
        private Color runeCol, phaseCol, flameCol, curtainCol, lightCol;
        private VfxLibrary L;

        /// <summary>
        /// Per-instance copies of the loaded materials whose emission Update rewrites each frame;
        /// OnDestroy releases them, and a null floorMat also tells Update that nothing was built.
        /// </summary>
        private Material floorMat, bandMat, crystalMat;
        /// <summary>
        /// Any of these may stay null (missing library or sigil material); SetTint returns early on
        /// null.
        /// </summary>
        private Renderer innerSigil, outerSigil, skyBeam;
        private Mesh innerMesh, outerMesh;
        /// <summary>
        /// innerUv0/outerUv0 keep the unrotated UVs that each rotation starts from, so angles never
        /// accumulate drift; the scratch arrays match their lengths.
        /// </summary>
        private Vector2[] innerUv0, outerUv0, uvScratchA, uvScratchB;
        /// <summary>
        /// One property block reused by every SetTint call, read back from each renderer before it
        /// is changed.
        /// </summary>
        private MaterialPropertyBlock mpb;
        /// <summary>
        /// sparks has no emission rate of its own and is fed only through Emit; the other three are
        /// ambient loops that Update retunes.
        /// </summary>
        private ParticleSystem sparks, motes, mist, fall;
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private int mode;         // 0 idle, 1 fighting, 2 victory
        private bool phase2;
        /// <summary>
        /// Counts down to the next single crystal sparkle; reset in Update with an interval that
        /// depends on mode and FxScale.
        /// </summary>
        private float sparkleTimer;
        private float uvTimer;
        /// <summary>
        /// Eased values that Update lerps toward the per-mode targets; the starting numbers sit
        /// close to the idle targets so the first frames do not jump.
        /// </summary>
        private float glow = 0.3f, crystalGlow = 0.5f, beamAlpha = 0.08f;

        /// <summary>
        /// One uniform knob for every FX particle in the arena (embers, mist, sparks,
        /// leaves, motes, flames). Scales rate/count, never lifetime or size: desktop stays
        /// at 1, phones and the browser build get fewer particles. Light sources and
        /// lerp coefficients are deliberately NOT scaled (lit stays lit).
        /// </summary>
        private static float FxScale =>
            Application.platform == RuntimePlatform.WebGLPlayer ? 0.4f :
            Application.isMobilePlatform ? 0.6f : 1f;
        /// <summary>
        /// phaseK blends the rune colour toward phaseCol (0 = none, 1 = full); flareK is set to 1
        /// by ignite, phase surge and victory and drops at 1.2 per second, reaching 0 after about
        /// 0.83 s.
        /// </summary>
        private float phaseK, flareK;
        /// <summary>
        /// Beam colour outside the fight; Victory swaps it to a warm colour and ResetToIdle
        /// restores the per-scene value set in Init.
        /// </summary>
        private Color beamTint;
        /// <summary>
        /// crystals and crystalHome are parallel: index i is the same crystal's transform and its
        /// rest position, both filled together in BuildColumns.
        /// </summary>
        private readonly List<Transform> crystals = new List<Transform>();
        private readonly List<Vector3> crystalHome = new List<Vector3>();
        /// <summary>
        /// Filled by BuildArches, two per gate, and read by BuildParticles for flames, so arches
        /// must be built before particles.
        /// </summary>
        private readonly List<Vector3> brazierTops = new List<Vector3>();
        /// <summary>
        /// One point light per gate, flickered in Update.
        /// </summary>
        private readonly List<Light> fireLights = new List<Light>();
        private readonly List<ParticleSystem> gateMist = new List<ParticleSystem>();
        /// <summary>
        /// Filled by PhaseSurge with one line per crystal in the same order as crystals, so
        /// tethers[i] always starts at crystals[i].
        /// </summary>
        private readonly List<LineRenderer> tethers = new List<LineRenderer>();
        private Transform bossT;
        private float tetherUntil;
        /// <summary>
        /// Parent for every effect made through NewPs; assigned at the top of BuildParticles before
        /// the first NewPs call.
        /// </summary>
        private Transform fxRoot;

        // ---------------- building ----------------

        public static BossArenaDressing Build(Transform parent, Vector3 center, BossArena.Config cfg)
        {
            // Parented with worldPositionStays false and then placed, so the object lands on the
            // arena centre whatever the parent's transform is.
            var go = new GameObject("ArenaDressing");
            go.transform.SetParent(parent, false);
            go.transform.position = center;
            var dressing = go.AddComponent<BossArenaDressing>();
            // Init must run after AddComponent so the component's transform is available for all
            // the children it creates.
            dressing.Init(center, cfg);
            return dressing;
        }

        private void Init(Vector3 c, BossArena.Config cfg)
        {
            center = c;
            radius = cfg.arenaRadius;
            gates = cfg.gateAngles;
            // Example: a fight yaw of 30 gives cameraDeg 210, so columns between 130° and 290°
            // become short stumps.
            cameraDeg = cfg.fightYaw + 180f;
            volcano = cfg.scene.Contains("Volcano");
            runeCol = cfg.runeGlow;
            // The forest phase colour is halfway between the configured rune glow and a hot pink;
            // the volcano uses a fixed gold.
            phaseCol = volcano ? new Color(1f, 0.78f, 0.35f) : Color.Lerp(cfg.runeGlow, new Color(1f, 0.22f, 0.5f), 0.5f);
            flameCol = cfg.accent;
            curtainCol = cfg.curtain;
            lightCol = cfg.light;
            beamTint = volcano ? new Color(1f, 0.6f, 0.35f) : new Color(0.82f, 0.86f, 1f);
            L = VfxLibrary.Instance;
            mpb = new MaterialPropertyBlock();

            string env = volcano ? "Volcano" : "Forest";
            // The floor, stone and rune-band materials come in Volcano and Forest variants under
            // Resources/Boss/Arena; crystal and sigil materials are shared.
            var floorSrc = Resources.Load<Material>("Boss/Arena/ArenaFloor_" + env);
            var stoneSrc = Resources.Load<Material>("Boss/Arena/ArenaStone_" + env);
            var bandSrc = Resources.Load<Material>("Boss/Arena/ArenaRuneBand_" + env);
            var crystalSrc = Resources.Load<Material>("Boss/Arena/ArenaCrystal");
            var sigilSrc = Resources.Load<Material>("Boss/Arena/ArenaSigil");
            // sigilSrc is not required here; BuildSigils builds only the inner disc when it is
            // null.
            if (floorSrc == null || stoneSrc == null || bandSrc == null || crystalSrc == null)
            {
                Debug.LogWarning("[BossArena] arena materials missing under Resources/Boss/Arena; the arena is built without them");
                // Returning here leaves floorMat null, so Update skips all per-frame work and
                // OnDestroy has nothing to release.
                return;
            }
            floorMat = new Material(floorSrc);
            bandMat = new Material(bandSrc);
            crystalMat = new Material(crystalSrc);
            // Base colour is the rune glow pushed 25% toward white and then darkened to 55%,
            // keeping the crystals dim until emission lights them.
            crystalMat.SetColor(BaseColorId, Color.Lerp(runeCol, Color.white, 0.25f) * 0.55f);
            // Live emission is driven from Update.
            floorMat.EnableKeyword("_EMISSION");
            bandMat.EnableKeyword("_EMISSION");
            crystalMat.EnableKeyword("_EMISSION");

            // Props are collected into two builders and turned into exactly two renderers, so all
            // stone shares one draw with the loaded stone material and all bands share bandMat.
            BuildFloor();   // the sunken stone bowl: one continuous dished disc
            var stone = new MeshBuild();
            var band = new MeshBuild();
            BuildColumns(stone, band);   // 14 column slots, crystals on the tall ones
            BuildArches(stone, band);    // arches and braziers at the gates
            BuildDebris(stone);          // rubble spilling onto the rim
            // The stone uses the loaded source material directly rather than a copy, because
            // nothing here ever changes its colour.
            AddRenderer("Stone", stone.ToMesh("ArenaStone"), stoneSrc, ShadowCastingMode.On);
            AddRenderer("RuneBands", band.ToMesh("ArenaRuneBands"), bandMat, ShadowCastingMode.Off);

            // Without a complete library sparks stays null, so Emit returns, and the sigil, beam
            // and particle fields stay null for Update to skip.
            if (L != null && L.IsComplete)
            {
                BuildSigils(sigilSrc);   // inner rune disc + concentric outer ring, scrolling
                BuildSkyBeam();          // cosmetic light pillar over the arena, full height
                BuildParticles();        // ambient, brazier and gate particles
            }
        }

        /// <summary>Ground height under a point. Terrain stands are sampled directly (cheap,
        /// continuous); everywhere else takes the highest downward ray hit that is not a
        /// character, agent or rigidbody. Falls back to the NavMesh, then the disc centre.</summary>
        private float Ground(float x, float z)
        {
            var t = Terrain.activeTerrain;
            if (t != null)
            {
                var p = t.transform.position;
                var s = t.terrainData.size;
                // Bounds check in the terrain's own world rectangle; points outside it fall
                // through to the raycast.
                if (x >= p.x && x <= p.x + s.x && z >= p.z && z <= p.z + s.z)
                    return t.SampleHeight(new Vector3(x, 0f, z)) + p.y;
            }
            float best = float.NegativeInfinity;
            var hits = Physics.RaycastAll(new Vector3(x, center.y + 25f, z), Vector3.down, 60f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var col = hits[i].collider;
                if (col.attachedRigidbody != null || col is CharacterController) continue;
                if (col.GetComponentInParent<UnityEngine.AI.NavMeshAgent>() != null) continue;
                if (hits[i].point.y > best) best = hits[i].point.y;
            }
            // A ray that hit nothing usable leaves best at negative infinity, which is the signal
            // to try the NavMesh.
            if (!float.IsNegativeInfinity(best)) return best;
            // The NavMesh is searched within 6 m of the centre height; failing that the centre
            // height is returned, giving a flat result.
            if (UnityEngine.AI.NavMesh.SamplePosition(new Vector3(x, center.y, z), out var nh, 6f, ~0)) return nh.position.y;
            return center.y;
        }

        /// <summary>
        /// Child renderers use the dressing's local space and skip light and reflection probes;
        /// callers adjust shadows or layer on the returned renderer.
        /// </summary>
        private Renderer AddRenderer(string name, Mesh mesh, Material mat, ShadowCastingMode shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows;
            r.receiveShadows = true;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return r;
        }

        /// <summary>
        /// A local-space disc whose vertices follow the ground. With forTexture the UVs use a
        /// FIXED texture radius (TexRadius) instead of the disc radius, so the texture keeps
        /// its scale whatever the arena size. The optional jagged rim roughens the last ring,
        /// and the optional skirt drops the rim 0.45 m so the edge never shows a gap.
        /// </summary>
        private Mesh DiscMesh(string name, float discR, int rings, int segs, float lift,
                              bool jagged, bool skirt, bool forTexture, out Vector2[] uv0)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var rng = new System.Random(1234);

            verts.Add(new Vector3(0f, Ground(center.x, center.z) - center.y + lift, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));
            // With forTexture false the UVs span exactly 0..1 across the disc, so a rune texture
            // fills the disc whatever its radius.
            float uvR = forTexture ? TexRadius : discR;
            for (int ri = 1; ri <= rings; ri++)
            {
                for (int s = 0; s < segs; s++)
                {
                    float a = s * Mathf.PI * 2f / segs;
                    float r = discR * ri / rings;
                    // Only the outer ring is roughened, shrinking each rim vertex to between 95.5%
                    // and 100% of the radius.
                    if (jagged && ri == rings) r *= 0.955f + 0.045f * (float)rng.NextDouble();
                    // Angle 0 points along +Z, the same convention as Dir, so gate and column
                    // angles line up with the disc.
                    float x = Mathf.Sin(a) * r;
                    float z = Mathf.Cos(a) * r;
                    verts.Add(new Vector3(x, Ground(center.x + x, center.z + z) - center.y + lift, z));
                    uvs.Add(new Vector2(x / (2f * uvR) + 0.5f, z / (2f * uvR) + 0.5f));
                }
            }
            // A fan from the centre to the first ring; ring indices wrap with % segs so the last
            // segment closes the circle.
            for (int s = 0; s < segs; s++)
            {
                tris.Add(0);
                tris.Add(1 + s);
                tris.Add(1 + (s + 1) % segs);
            }
            // Each segment between two adjacent rings becomes two triangles wound the same way as
            // the fan.
            for (int ri = 1; ri < rings; ri++)
            {
                int inner = 1 + (ri - 1) * segs;
                int outer = 1 + ri * segs;
                for (int s = 0; s < segs; s++)
                {
                    int s2 = (s + 1) % segs;
                    tris.Add(inner + s);
                    tris.Add(outer + s);
                    tris.Add(outer + s2);
                    tris.Add(inner + s);
                    tris.Add(outer + s2);
                    tris.Add(inner + s2);
                }
            }
            if (skirt)
            {
                // Index of the first vertex of the outermost ring, whose vertices are copied 0.45
                // m lower to form the skirt wall.
                int lastRing = 1 + (rings - 1) * segs;
                int drop = verts.Count;
                for (int s = 0; s < segs; s++)
                {
                    verts.Add(verts[lastRing + s] + Vector3.down * 0.45f);
                    // Scaling by 0.995 and adding 0.0025 keeps (0.5, 0.5) fixed and pulls every
                    // other UV 0.5% toward the centre.
                    uvs.Add(uvs[lastRing + s] * 0.995f + new Vector2(0.0025f, 0.0025f));
                }
                for (int s = 0; s < segs; s++)
                {
                    int s2 = (s + 1) % segs;
                    tris.Add(lastRing + s);
                    tris.Add(drop + s);
                    tris.Add(drop + s2);
                    tris.Add(lastRing + s);
                    tris.Add(drop + s2);
                    tris.Add(lastRing + s2);
                }
            }
            var m = new Mesh { name = name };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            // The returned UVs are the unrotated originals that RotateUv starts from each time.
            uv0 = uvs.ToArray();
            return m;
        }

        private void BuildFloor()
        {
            // The floor reaches 0.9 m past the arena radius, sits 0.045 m above the ground and
            // uses the texture-scale UVs.
            var m = DiscMesh("ArenaFloor", radius + 0.9f, 16, 72, 0.045f, true, true, true, out var _);
            var r = AddRenderer("Floor", m, floorMat, ShadowCastingMode.Off);
            // The floor takes the dressing's layer, whatever layer AddRenderer's new object would
            // otherwise get.
            r.gameObject.layer = gameObject.layer;
        }

        /// <summary>
        /// Fourteen slots 360/14 ≈ 25.7° apart on a ring 1.5 m outside the radius. Slots within 20°
        /// of a gate are dropped for the arches: a gate at 0° removes only slot 0, while a gate at
        /// 90° removes both neighbours at 77.1° and 102.9°. Tall slots get a crystal; camera-side
        /// slots get a broken stump, a fallen shaft and rubble. The fixed seed repeats the same
        /// layout every build.
        /// </summary>
        private void BuildColumns(MeshBuild stone, MeshBuild band)
        {
            var rng = new System.Random(77);
            var crystalMesh = CrystalMesh();
            for (int i = 0; i < 14; i++)
            {
                float ang = i * 360f / 14f;
                bool nearGate = false;
                foreach (var g in gates) if (Mathf.Abs(Mathf.DeltaAngle(ang, g)) < 20f) nearGate = true;
                if (nearGate) continue;   // the gate arches take these slots

                float a = ang * Mathf.Deg2Rad;
                var outward = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                var pos = outward * (radius + 1.5f);   // just outside the wall
                pos.y = Ground(center.x + pos.x, center.z + pos.z) - center.y;
                // Each column's local forward faces the arena centre, so boxes are aligned with
                // the ring.
                var rot = Quaternion.LookRotation(-outward, Vector3.up);
                bool nearCam = Mathf.Abs(Mathf.DeltaAngle(ang, cameraDeg)) < 80f;   // short broken columns where the camera looks across
                // Camera-side stumps are 1.4 to 2.8 m; other shafts cycle 6.2, 7.0 and 7.8 m by
                // slot index.
                float h = nearCam ? 1.4f + (float)rng.NextDouble() * 1.4f : 6.2f + (i % 3) * 0.8f;

                // Plinth and base moulding, stacked below the shaft, which starts at baseH.
                stone.Box(pos + Vector3.up * 0.15f, rot, new Vector3(2.1f, 0.9f, 2.1f), rng);
                stone.Box(pos + Vector3.up * 0.75f, rot, new Vector3(1.75f, 0.32f, 1.75f), rng);
                float baseH = 0.9f;
                float[] jag = null;
                if (nearCam)
                {
                    jag = new float[8];
                    // Each jag offset falls between -0.315 and 0.585 m, so most stump corners rise
                    // and some dip.
                    for (int k = 0; k < 8; k++) jag[k] = ((float)rng.NextDouble() - 0.35f) * 0.9f;
                }
                // The 22.5° yaw offset is half of 45°, putting a flat face of the octagon toward
                // each slot's own angle rather than a corner.
                stone.Prism(pos + Vector3.up * baseH, 8, ShaftR0, Mathf.Lerp(ShaftR0, ShaftR1, h / 7f), h, ang + 22.5f, jag, rng);
                // Example: a 6.2 m shaft gives bh = min(2.3, 3.41) = 2.3; the band radius is the
                // shaft radius at that height plus 0.025 m so the band stands just proud of the
                // stone.
                float bh = Mathf.Min(2.3f, h * ShaftR1);
                float br = Mathf.Lerp(ShaftR0, ShaftR1, bh / 7f) + 0.025f;
                band.Prism(pos + Vector3.up * (baseH + bh), 8, br, br, 0.55f, ang + 22.5f, null, null, true);

                if (!nearCam)
                {
                    // Top of the shaft, used to stack the capital boxes and place the crystal.
                    float y = baseH + h;
                    stone.Box(pos + Vector3.up * (y + 0.2f), rot, new Vector3(1.5f, 0.4f, 1.5f), rng);
                    stone.Box(pos + Vector3.up * (y + ShaftR1), rot, new Vector3(1.85f, 0.3f, 1.85f), rng);

                    // The crystal: a six-sided spar floating above the capital.
                    var cgo = new GameObject("Crystal");
                    cgo.transform.SetParent(transform, false);
                    // Floats 2 m above the shaft top; this local position is also stored as the
                    // crystal's home for bobbing.
                    var cpos = pos + Vector3.up * (y + 2.0f);
                    cgo.transform.localPosition = cpos;
                    // This is the rest scale Update eases back to after the ignite pop.
                    cgo.transform.localScale = new Vector3(ShaftR1, 1.25f, ShaftR1);
                    cgo.AddComponent<MeshFilter>().sharedMesh = crystalMesh;
                    var cr = cgo.AddComponent<MeshRenderer>();
                    cr.sharedMaterial = crystalMat;
                    cr.shadowCastingMode = ShadowCastingMode.Off;
                    cr.lightProbeUsage = LightProbeUsage.Off;
                    crystals.Add(cgo.transform);
                    crystalHome.Add(cpos);
                }
                else
                {
                    // Camera-facing slots keep a broken stump instead of a crystal, with a
                    // fallen shaft lying outside the ring and rubble around the base.
                    var lean = Quaternion.Euler(0f, (float)rng.NextDouble() * 50f - 25f, 0f) * outward;
                    var mpos = outward * (radius + 4.2f) + lean * 0.6f;
                    mpos.y = Ground(center.x + mpos.x, center.z + mpos.z) - center.y + 0.527f;
                    // The 90° tilt about x turns the prism's up axis onto the look direction,
                    // which is horizontal and perpendicular to lean, so the shaft lies flat on the
                    // ground.
                    var mrot = Quaternion.LookRotation(Vector3.Cross(lean, Vector3.up), Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
                    stone.PrismRotated(mpos, mrot, 8, ShaftR0, ShaftR1, 2.6f, rng);

                    for (int k = 0; k < 4; k++)
                    {
                        var cp = pos + Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward * (1.3f + (float)rng.NextDouble() * 1.1f);
                        // Fragments landing within radius + 0.6 of the centre are skipped, so a
                        // stump may get fewer than four.
                        if (Vector3.Distance(new Vector3(cp.x, 0f, cp.z), Vector3.zero) < radius + 0.6f) continue;   // keep the fragments off the arena floor
                        float s = 0.35f + (float)rng.NextDouble() * 0.45f;
                        cp.y = GroundLow(cp, s) + s * 0.05f;
                        stone.Box(cp, Quaternion.Euler((float)rng.NextDouble() * 20f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 20f), new Vector3(s * 1.4f, s, s * 1.1f), rng);
                    }
                }
            }
        }

        /// <summary>
        /// Each gate gets two legs at ±17.5° on the column ring, a brazier beside each leg and one
        /// point light. Legs are measured against the lower of their two ground heights so a lintel
        /// can span them level. The gate within 60° of the camera gets short stumps and fallen
        /// blocks instead.
        /// </summary>
        private void BuildArches(MeshBuild stone, MeshBuild band)
        {
            var rng = new System.Random(5);
            // Stone arches framing each gate: two legs with a lintel across (short stumps and
            // fallen blocks at the camera-facing gate), and a brazier beside each leg whose
            // flames come from BuildParticles.
            for (int g = 0; g < gates.Length; g++)
            {
                float ga = gates[g];
                var gdir = Dir(ga);
                var slot = gdir * (radius + 1.5f);
                var rot = Quaternion.LookRotation(-gdir, Vector3.up);
                float localMin = float.MaxValue;
                var legtop = new Vector3[2];
                for (int i = 0; i < 2; i++)
                {
                    var leg = Dir(ga + (i == 0 ? -17.5f : 17.5f)) * (radius + 1.5f);
                    leg.y = Ground(center.x + leg.x, center.z + leg.z) - center.y;
                    legtop[i] = leg;
                    // localMin is the lowest leg ground; both arch geometry and the light are
                    // measured from it.
                    localMin = Mathf.Min(localMin, leg.y);
                }
                bool nearCam = Mathf.Abs(Mathf.DeltaAngle(ga, cameraDeg)) < 60f;   // the slot in front of the camera: keep it low and open
                for (int i = 0; i < 2; i++)   // two legs
                {
                    var lv = legtop[i];
                    // Levelled legs: each box spans 0.8 to 0.8 + legH above its ground, so tops
                    // land at localMin + 9.0. Example: grounds of -0.3 and 0.2 give legH 8.2 and
                    // 7.7, both topping out at 8.7.
                    float legH = nearCam ? (i == 0 ? 2.6f : 1.5f) : 8.2f + (localMin - lv.y);   // near-cam: short stumps; else tops levelled for the lintel
                    stone.Box(lv + Vector3.up * 0.25f, rot, new Vector3(2f, 1.1f, 2f), rng);
                    stone.Box(lv + Vector3.up * (0.8f + legH * 0.5f), rot, new Vector3(1.3f, legH, 1.3f), rng);
                    // Glowing rune band on each leg (only the taller stump at the camera-facing gate).
                    if (!nearCam || i == 0)
                        band.Box(lv + Vector3.up * (nearCam ? 1.9f : 2.6f), rot, new Vector3(1.36f, 0.6f, 1.36f), null, true);
                    var side = lv - slot;
                    side.y = 0f;
                    side.Normalize();
                    // The brazier sits 1.9 m further out sideways from the gate centre and 1.4 m
                    // outward, clear of the leg.
                    var braze = lv + side * 1.9f + gdir * 1.4f;
                    braze.y = Ground(center.x + braze.x, center.z + braze.z) - center.y;
                    // A tapered pedestal, then a bowl widening from 0.38 to 0.78 m; the flame
                    // point is 1.5 m up, just above the bowl.
                    stone.Prism(braze, 8, 0.42f, 0.32f, 1.1f, 0f, null, rng);
                    stone.Prism(braze + Vector3.up * 1.1f, 8, 0.38f, 0.78f, 0.42f, 0f, null, rng);
                    brazierTops.Add(braze + Vector3.up * 1.5f);
                }
                var l0 = legtop[0];
                var l1 = legtop[1];

                if (nearCam)
                {
                    // Fallen lintel blocks lying either side of the open gate.
                    for (int i = 0; i < 2; i++)
                    {
                        // Extrapolation past the legs (-0.35 and 1.4 along the leg-to-leg line)
                        // drops the blocks beside the gap, not in it.
                        var rp = Vector3.LerpUnclamped(l0, l1, i == 0 ? -0.35f : 1.4f) + gdir * (1.8f + i * 0.9f);
                        rp.y = GroundLow(rp, 1.2f) + 0.35f;
                        stone.Box(rp, Quaternion.LookRotation(Dir(ga + 70f + i * 35f), Vector3.up) * Quaternion.Euler(0f, 0f, i == 0 ? 6f : -9f), new Vector3(3.6f, 0.9f, 1.5f), rng);
                    }
                }
                else
                {
                    // Matches the levelled leg tops; the lintel centre goes 0.45 m higher, half
                    // its 0.9 m thickness, so it rests on them.
                    float yTop = localMin + 0.8f + 8.2f;   // leg tops above the lowest leg's ground
                    var mid = (l0 + l1) * 0.5f;
                    mid.y = yTop + 0.45f;
                    var span = l1 - l0;
                    span.y = 0f;
                    // Local x runs along the span, so the box's first size axis is the lintel
                    // length.
                    var lrot = Quaternion.LookRotation(Vector3.Cross(span.normalized, Vector3.up), Vector3.up);
                    // The lintel overhangs the leg centres by 1.9 m in total and the cap above by
                    // 2.4 m.
                    stone.Box(mid, lrot, new Vector3(span.magnitude + 1.9f, 0.9f, 1.5f), rng);
                    stone.Box(mid + Vector3.up * 0.65f, lrot, new Vector3(span.magnitude + 2.4f, 0.4f, 1.8f), rng);
                    // A band block set at the lintel's middle, reusing bandMat's glow.
                    band.Box(mid + Vector3.down * 0.05f, lrot, new Vector3(1.1f, 1.05f, 1.56f), null, true);
                }

                var lgo = new GameObject("GateFireLight");
                lgo.transform.SetParent(transform, false);
                // 1.6 m outward from the gate centre and 2.4 m above the lowest leg ground.
                lgo.transform.localPosition = slot + gdir * 1.6f + Vector3.up * (localMin + 2.4f);
                var l = lgo.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = flameCol;
                l.range = 11f;
                l.intensity = 1.4f;
                l.shadows = LightShadows.None;
                fireLights.Add(l);
            }
        }

        /// <summary>
        /// Example: Dir(0) = (0, 0, 1), Dir(90) = (1, 0, 0).
        /// </summary>
        private static Vector3 Dir(float deg) { float a = deg * Mathf.Deg2Rad; return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)); }

        /// <summary>
        /// Up to 80 random angles are tried and placing stops at 16 pieces; angles within 28° of a
        /// gate are skipped, so crowded gates can yield fewer. Pieces lie 3 to 7.5 m outside the
        /// radius and alternate between boxes and the shared rock mesh.
        /// </summary>
        private void BuildDebris(MeshBuild stone)
        {
            var rng = new System.Random(99);
            int placed = 0;
            for (int i = 0; i < 80 && placed < 16; i++)
            {
                float a = (float)rng.NextDouble() * 360f;
                bool nearGate = false;
                foreach (var g in gates) if (Mathf.Abs(Mathf.DeltaAngle(a, g)) < 28f) nearGate = true;
                if (nearGate) continue;
                float dist = radius + 3f + (float)rng.NextDouble() * 4.5f;
                var dir = Dir(a);
                var pos = dir * dist;
                float s = 0.3f + (float)rng.NextDouble() * 0.7f;
                pos.y = GroundLow(pos, s);   // bedded into the lowest ground under it
                var rot = Quaternion.Euler((float)rng.NextDouble() * 20f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 20f);
                if (placed % 2 == 0) stone.Box(pos + Vector3.up * s * 0.2f, rot, new Vector3(s * 1.6f, s, s * 1.2f), rng);
                else stone.AddMesh(VfxMeshes.Rock, pos + Vector3.up * s * 0.25f, rot, new Vector3(s * 1.8f, s * 1.3f, s * 1.5f));
                placed++;
            }
        }

        /// <summary>Lowest Ground() under a small footprint: rubble bedded into the dips stays
        /// buried instead of floating over them (5 Ground calls, only at startup).</summary>
        private float GroundLow(Vector3 local, float size)
        {
            float low = float.MaxValue;
            for (int k = 0; k < 5; k++)
            {
                var o = k == 0 ? Vector3.zero : Dir(k * 90f) * size * 0.7f;
                low = Mathf.Min(low, Ground(center.x + local.x + o.x, center.z + local.z + o.z));
            }
            return low - center.y;
        }

        /// <summary>A six-sided crystal spar with flat triangle facets. Unit size; each
        /// crystal's transform scales it.</summary>
        private static Mesh CrystalMesh()
        {
            var b = new MeshBuild();
            var top = new Vector3(0f, 0.5f, 0f);
            var bot = new Vector3(0f, -0.5f, 0f);
            for (int s = 0; s < 6; s++)
            {
                float a0 = s * Mathf.PI * 2f / 6f, a1 = (s + 1) * Mathf.PI * 2f / 6f;
                var p0 = new Vector3(Mathf.Sin(a0) * 0.5f, 0.08f, Mathf.Cos(a0) * 0.5f);
                var p1 = new Vector3(Mathf.Sin(a1) * 0.5f, 0.08f, Mathf.Cos(a1) * 0.5f);
                b.Tri(top, p0, p1);
                b.Tri(bot, p1, p0);
            }
            return b.ToMesh("ArenaCrystal");
        }

        /// <summary>
        /// Both sigils float 0.12 m above their ground, above the floor's 0.045 m lift, with no jag
        /// or skirt and UVs spread over their own radius. The inner disc has radius 4.7 m and the
        /// outer one radius - 1.2 m.
        /// </summary>
        private void BuildSigils(Material sigilSrc)
        {
            // Inner rune disc from the VFX library, outer ring from the arena sigil material.
            innerMesh = DiscMesh("ArenaSigilInner", 4.7f, 6, 48, 0.12f, false, false, false, out innerUv0);
            // The inner disc uses the library's rune material directly, so Update tints it per
            // renderer through the property block instead of changing the material.
            innerSigil = AddRenderer("SigilInner", innerMesh, L.rune, ShadowCastingMode.Off);
            innerSigil.receiveShadows = false;
            if (sigilSrc != null)
            {
                // Separate mesh so the two rings can spin in opposite directions.
                outerMesh = DiscMesh("ArenaSigilOuter", radius - 1.2f, 12, 72, 0.12f, false, false, false, out outerUv0);
                outerSigil = AddRenderer("SigilOuter", outerMesh, sigilSrc, ShadowCastingMode.Off);
                outerSigil.receiveShadows = false;
            }
            // One scratch array per rotating mesh, reused every tick (no per-frame GC).
            uvScratchA = new Vector2[innerUv0.Length];
            if (outerUv0 != null) uvScratchB = new Vector2[outerUv0.Length];
        }

        private void BuildSkyBeam()
        {
            // A pale shaft straight up through the middle of the arena, taller than the columns.
            skyBeam = AddRenderer("SkyBeam", VfxMeshes.Cylinder, L.beam, ShadowCastingMode.Off);
            skyBeam.receiveShadows = false;
            skyBeam.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            // Scaled to 4.2 across and 30 tall and sunk 0.5 m, so its foot hides below the floor.
            skyBeam.transform.localScale = new Vector3(4.2f, 30f, 4.2f);
        }

        /// <summary>
        /// Passes fxRoot, which is assigned before BuildParticles' first call to this.
        /// </summary>
        private Ps NewPs(string name, Material m) { return new Ps(fxRoot, name, m); }

        private void BuildParticles()
        {
            var root = new GameObject("Fx");
            root.SetActive(false);   // systems stay idle until everything is placed
            root.transform.SetParent(transform, false);
            fxRoot = root.transform;

            // Drifting motes over the bowl.
            float fs = FxScale;
            var paleR = Color.Lerp(runeCol, Color.white, 0.35f);
            // Example rate: 7 per second on desktop, 2.8 on the browser build.
            motes = NewPs("Motes", L.glow)
                .Looping().PlayOnAwake().Duration(5f)
                .Rate(7f * fs).Life(6f, 9f).Size(0.06f, 0.15f)
                .Tint(A(paleR, 0.9f), A(runeCol, 0.6f))
                .Flat(radius, 1f).Orbit(0.06f, 0.32f)
                .FadeOut(0.15f, 0.6f).Max(80).At(0f, 0.3f, 0f).system;

            // The rate set here is replaced each frame by Update from mistTarget, with the same
            // 0.5 floor on the scale.
            mist = NewPs("Mist", L.smoke)
                .Looping().PlayOnAwake().Duration(5f)
                .Rate(1.8f * Mathf.Max(0.5f, fs)).Life(9f, 13f).Size(4f, 7.5f)
                .Tint(A(Color.Lerp(curtainCol, Color.white, 0.4f), volcano ? 0.1f : 0.13f))
                .Flat(radius + 2f, 0.25f).Orbit(0.045f, 0.04f).SizeOver(0.75f, 1.35f)
                .Spin(0f, 360f).SpinRate(-8f, 8f).FadeOut(0.25f, 0.6f)
                .Max(26).At(0f, 0.5f, 0f).system;

            if (volcano)
            {
                fall = NewPs("Embers", L.glow)
                    .Looping().PlayOnAwake().Duration(5f)
                    .Rate(6f * fs).Life(3f, 5f).Size(0.05f, 0.11f)
                    .Tint(new Color(1f, 0.55f, 0.15f), new Color(1f, 0.85f, 0.4f))
                    .Flat(radius + 4f, 1f).Velocity(0f, 1.1f, 0f).Drag(0.2f)
                    .FadeOut(0.1f, 0.5f).Max(60).At(0f, 0.2f, 0f).system;
            }
            else
            {
                // Forest: slow tumbling leaves drifting down over the bowl.
                fall = NewPs("Leaves", L.leaf)
                    .Looping().PlayOnAwake().Duration(5f)
                    .Rate(0.9f * Mathf.Max(0.5f, fs)).Life(11f, 15f).Size(0.16f, 0.28f)
                    .Tint(new Color(0.55f, 0.75f, 0.35f), new Color(0.85f, 0.7f, 0.35f))
                    .Flat(radius + 2f, 1f).Gravity(0.012f).Velocity(0.15f, 0f, 0.05f)
                    .Tumble().TumbleRate(140f).FadeOut(0.05f, 0.85f)
                    .Max(24).At(0f, 13f, 0f).system;
            }

            // Burst stock for Emit(): no rate of its own, particles come only from scripted emits.
            sparks = NewPs("Sparks", L.glow)
                .Looping().Duration(5f)
                .Life(0.6f, 1.2f).Size(0.1f, 0.2f).Tint(Color.white)
                .Gravity(-0.05f).Drag(1.4f).FadeOut(0.05f, 0.4f)
                .Max(160).system;
            // Started right away so the scripted bursts have a running system to emit into.
            sparks.Play();

            // Flames + embers above each brazier.
            for (int i = 0; i < brazierTops.Count; i++)
            {
                var top = brazierTops[i];
                NewPs("Flame" + i, L.glow)
                    .Looping().PlayOnAwake().Duration(2f)
                    .Rate(16f * Mathf.Max(0.6f, fs)).Life(0.45f, 0.8f).Speed(1.2f, 2.2f).Size(0.35f, 0.75f)
                    .Tint(Color.white)
                    .Up(10f, 0.28f).SizePop(0.25f, 1f, 0.2f).Drag(0.8f)
                    .Ramp(A(Color.Lerp(flameCol, Color.white, 0.6f), 0.95f), A(flameCol, 0.75f), A(flameCol * 0.6f, 0f))
                    .Max(24).system.transform.localPosition = top;
                NewPs("Embers" + i, L.glow)
                    .Looping().PlayOnAwake().Duration(2f)
                    .Rate(3f * fs).Life(1f, 1.8f).Speed(1.2f, 2.6f).Size(0.04f, 0.09f)
                    .Tint(Color.Lerp(flameCol, Color.white, 0.5f))
                    .Up(25f, 0.2f).Drag(0.4f).FadeOut(0.05f, 0.5f)
                    .Max(12).system.transform.localPosition = top + Vector3.up * 0.2f;
            }

            // Faint floor mist settling over each gate.
            for (int i = 0; i < gates.Length; i++)
            {
                var p = Dir(gates[i]) * (radius + 1.5f);
                p.y = Ground(center.x + p.x, center.z + p.z) - center.y + 0.3f;
                var ps = NewPs("GateMist" + i, L.smoke)
                    .Looping().PlayOnAwake().Duration(3f)
                    .Rate(1.2f).Life(4f, 6f).Size(2.2f, 3.8f)
                    .Tint(A(curtainCol, 0.15f))
                    .Box(0.6f, 0.3f, 7.5f).Velocity(0f, 0.35f, 0f)
                    .SizeOver(0.7f, 1.4f).Spin(0f, 360f).SpinRate(-10f, 10f)
                    .FadeOut(0.2f, 0.55f).Max(30);
                ps.system.transform.localPosition = p;
                ps.system.transform.localRotation = Quaternion.LookRotation(Dir(gates[i] + 90f), Vector3.up);
                // Kept so Update can set each gate's mist rate per mode.
                gateMist.Add(ps.system);
            }

            root.SetActive(true);
            var systems = root.GetComponentsInChildren<ParticleSystem>();
            // Every child system is started explicitly after the root becomes active.
            for (int i = 0; i < systems.Length; i++) systems[i].Play();
        }

        /// <summary>
        /// Returns a copy of c with its alpha replaced.
        /// </summary>
        private static Color A(Color c, float a) { c.a = a; return c; }

        // ---------------- lifecycle ----------------

        /// <summary>State from the arena: fight running, boss in phase 2, boss dead.</summary>
        public void Tick(bool fighting, bool bossPhase2, bool bossDead, Transform boss)
        {
            bossT = boss;
            if (fighting && mode == 0) mode = 1;
            if (fighting && bossPhase2 && !phase2)
            {
                phase2 = true;
                StartCoroutine(PhaseSurge());
            }
            if (!fighting && mode == 1 && !bossDead) ResetToIdle();
        }

        /// <summary>Fight start: a shockwave crosses the floor, then the crystals light in a
        /// sweep from the start angle, crystal by crystal.</summary>
        public void Ignite(float startAngleDeg)
        {
            // Setting mode here means a later Tick with fighting true does not change mode again.
            mode = 1;
            StartCoroutine(IgniteRoutine(startAngleDeg));
        }

        /// <summary>Victory: warm sparks off every crystal, a burst of rising stars from a
        /// separate short-lived root, and the sky beam flares warm.</summary>
        public void Victory()
        {
            mode = 2;
            phase2 = false;
            StopTethers();
            if (L == null || !L.IsComplete) return;

            var warm = new Color(1f, 0.85f, 0.4f);
            for (int i = 0; i < crystals.Count; i++)
                Emit(crystals[i].position, warm, 14, 3.5f, 0.28f, 1.6f);

            var go = new GameObject("VictoryFx");
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            // Built under an inactive root so the effect is fully configured before it plays, then
            // destroyed with its root after 5 s.
            var victory = new Ps(go.transform, "VictoryMotes", L.star)
                .Burst(0f, Mathf.RoundToInt(70f * Mathf.Max(0.5f, FxScale))).Life(2.5f, 4f).Speed(0.5f, 1.6f)
                .Size(0.30f, 0.6f).Tint(warm, Color.white)
                .Flat(radius - 1f, 1f).Velocity(0f, 1.6f, 0f).Spin(0f, 360f)
                .FadeOut(0.1f, 0.5f).At(0f, 0.3f, 0f);
            go.SetActive(true);
            victory.system.Play();
            Object.Destroy(go, 5f);

            flareK = 1f;
            beamTint = warm;
        }

        /// <summary>Return to the pre-fight look (used when a new attempt starts).</summary>
        public void ResetToIdle()
        {
            mode = 0;
            phase2 = false;
            StopTethers();
            beamTint = volcano ? new Color(1f, 0.6f, 0.35f) : new Color(0.82f, 0.86f, 1f);
        }

        /// <summary>
        /// Ring wave first, then after 0.55 s the crystals light one by one in angle order, each
        /// with a spark burst, a short vertical beam and a scale pop.
        /// </summary>
        private IEnumerator IgniteRoutine(float startDeg)
        {
            if (L == null || !L.IsComplete) yield break;
            BossFx.Play("shock", 0.55f, 0.75f);
            BossFx.Shake(0.22f, 0.5f);

            // Ground shockwave from the centre of the floor out to the wall ring.
            var wave = FxMesh.Create(transform, "IgniteWave", VfxMeshes.QuadFlat, L.ring);
            wave.transform.localPosition = new Vector3(0f, Ground(center.x, center.z) - center.y + 0.2f, 0f);
            float ringBake = 0.82f;
            // The scales are the target sizes divided by ringBake. Example: radius 20 grows the
            // wave from 2.44 to 52.4 units across.
            wave.scaleFrom = new Vector3(2f / ringBake, 1f, 2f / ringBake);
            wave.scaleTo = new Vector3((radius + 1.5f) * 2f / ringBake, 1f, (radius + 1.5f) * 2f / ringBake);
            wave.color = A(Color.Lerp(runeCol, Color.white, 0.4f), 1f);
            wave.life = 0.9f;
            wave.fadeInFrac = 0.05f; wave.fadeOutFrac = 0.55f;
            // Destroyed at 1.2 s, after its 0.9 s life ends.
            Object.Destroy(wave.gameObject, 1.2f);
            flareK = 1f;

            yield return new WaitForSeconds(0.55f);
            // sweep order follows the start angle all the way around
            var order = new List<int>();
            for (int i = 0; i < crystals.Count; i++) order.Add(i);
            // Sorts crystal indices by their angle measured from the start angle, so the sweep
            // runs once around the ring from that point.
            order.Sort((x, y) => AngleFrom(crystalHome[x], startDeg).CompareTo(AngleFrom(crystalHome[y], startDeg)));
            foreach (var i in order)
            {
                var cp = crystals[i].position;
                Emit(cp, Color.Lerp(runeCol, Color.white, 0.5f), 12, 4f, 0.20f, 0.9f);
                var beam = FxMesh.Create(transform, "CrystalBeam", VfxMeshes.Cylinder, L.beam);
                beam.transform.position = cp + Vector3.down * 0.4f;
                beam.scaleFrom = new Vector3(0.25f, 16f, 0.25f);
                beam.scaleTo = new Vector3(0.55f, 16f, 0.55f);
                beam.color = A(Color.Lerp(runeCol, Color.white, 0.3f), 0.9f);
                beam.life = 0.8f; beam.fadeInFrac = 0.1f; beam.fadeOutFrac = 0.35f;
                Object.Destroy(beam.gameObject, 1f);
                crystals[i].localScale = new Vector3(0.8f, 1.7f, 0.8f);   // pop, eased back in Update
                // 0.07 s between crystals: ten crystals light over about 0.7 s.
                yield return new WaitForSeconds(0.07f);
            }
        }

        private float AngleFrom(Vector3 local, float startDeg)
        {
            // Angle of a local position on the Dir convention, relative to startDeg and wrapped to
            // 0..360. Example: start 90 and a crystal on +Z (0°) give 270.
            return Mathf.Repeat(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg - startDeg, 360f);
        }

        /// <summary>Phase transition tell: every crystal tethers a flickering energy line up at
        /// the boss, then the tethers snap with a burst and a shake.</summary>
        private IEnumerator PhaseSurge()
        {
            // Needs the library for tethers and bursts and a boss to aim at; otherwise the surge
            // is skipped but phase2 still stays set.
            if (L == null || !L.IsComplete || bossT == null) yield break;
            flareK = 1f;
            for (int i = 0; i < crystals.Count; i++)
            {
                var go = new GameObject("Tether"); go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = L.glow;
                // Nine points along each tether, in world space so they can follow the moving boss
                // and crystals.
                lr.positionCount = 9; lr.useWorldSpace = true;
                lr.widthMultiplier = 0.35f;
                lr.textureMode = LineTextureMode.Stretch;
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.numCapVertices = 2;
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.Lerp(phaseCol, Color.white, 0.5f), 0f), new GradientColorKey(phaseCol, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 1f) });
                lr.colorGradient = grad;
                tethers.Add(lr);
            }
            tetherUntil = Time.time + 2.4f;
            BossFx.Play("orb", 0.8f, 0.55f);
            // Rebuilds every tether about 20 times a second for 2.4 s, and stops early if the boss
            // disappears or the fight ends.
            while (Time.time < tetherUntil && bossT != null && mode == 1)
            {
                var head = bossT.position + Vector3.up * 2.2f;
                for (int i = 0; i < tethers.Count; i++)
                {
                    var from = crystals[i].position;
                    for (int k = 0; k < 9; k++)
                    {
                        float f = k / 8f;
                        // A sine arch lifts the middle point 1.5 m; the seven inner points jitter
                        // up to 0.45 m while the two ends stay pinned.
                        var p = Vector3.Lerp(from, head, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 1.5f;
                        if (k > 0 && k < 8) p += Random.insideUnitSphere * 0.45f;   // flickering vein
                        tethers[i].SetPosition(k, p);
                    }
                    tethers[i].widthMultiplier = 0.5f + 0.3f * Random.value;
                }
                if (Random.value < 0.35f) Emit(head, phaseCol, 3, 3f, 0.18f, 0.5f);
                yield return new WaitForSeconds(0.05f);
            }
            StopTethers();
            // The closing burst and shake happen only if the surge ran to the end with the fight
            // still going.
            if (bossT != null && mode == 1)
            {
                Emit(bossT.position + Vector3.up * 2f, Color.Lerp(phaseCol, Color.white, 0.5f), 30, 7f, 0.25f, 0.9f);
                BossFx.Shake(0.4f, 0.5f);
            }
        }

        private void StopTethers()
        {
            // Null check covers tethers whose objects were already destroyed elsewhere.
            for (int i = 0; i < tethers.Count; i++)
                if (tethers[i] != null) Destroy(tethers[i].gameObject);
            tethers.Clear();
        }

        /// <summary>
        /// Each particle gets its own random direction, 40–100% of speed, 60–140% of size and
        /// 60–120% of life. Position shaping is turned off so every particle starts exactly at the
        /// given point.
        /// </summary>
        private void Emit(Vector3 at, Color c, int count, float speed, float size, float life)
        {
            if (sparks == null) return;
            var ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                ep.position = at;
                ep.velocity = Random.onUnitSphere * speed * (0.4f + Random.value * 0.6f);
                ep.startColor = c;
                ep.startSize = size * (0.6f + Random.value * 0.8f);
                ep.startLifetime = life * (0.6f + Random.value * 0.6f);
                ep.applyShapeToPosition = false;
                sparks.Emit(ep, 1);
            }
        }

        // ---------------- per-frame life ----------------

        private void Update()
        {
            // Skipped when Init returned early without materials.
            if (floorMat == null) return;   // no materials to drive
            float dt = Time.deltaTime;
            float t = Time.time;

            float glowTarget, crystalTarget, beamTarget, sigilTarget, mistTarget, gateMistTarget;
            switch (mode)
            {
                case 1:   // fighting
                    glowTarget = phase2 ? 1.25f + 0.35f * Mathf.Sin(t * 5f) : 1f + 0.12f * Mathf.Sin(t * 2.2f);
                    crystalTarget = phase2 ? 1.4f + 0.5f * Mathf.Sin(t * 7f) : 1.05f;
                    beamTarget = 0.16f; sigilTarget = phase2 ? 0.85f : 0.65f; mistTarget = 3.2f; gateMistTarget = 4.5f;
                    break;
                case 2:   // victory: settle low
                    glowTarget = 0.12f; crystalTarget = 0.15f; beamTarget = 0.05f; sigilTarget = 0f; mistTarget = 1f; gateMistTarget = 0f;
                    break;
                default:  // idle
                    glowTarget = 0.28f + 0.10f * Mathf.Sin(t * 0.9f);
                    crystalTarget = 0.55f + 0.10f * Mathf.Sin(t * 1.3f);
                    beamTarget = 0.065f; sigilTarget = 0.18f; mistTarget = 1.8f; gateMistTarget = 1.2f;
                    break;
            }
            // Frame-rate independent easing: at 60 fps dt ≈ 0.0167 and k ≈ 0.041, closing about 4%
            // of the gap per frame and about 92% per second.
            float k = 1f - Mathf.Exp(-2.5f * dt);
            glow = Mathf.Lerp(glow, glowTarget, k);
            crystalGlow = Mathf.Lerp(crystalGlow, crystalTarget, k);
            // phaseK moves more slowly (rate 1.5) and returns to 0 outside the fight or phase 2.
            phaseK = Mathf.Lerp(phaseK, phase2 && mode == 1 ? 1f : 0f, 1f - Mathf.Exp(-1.5f * dt));
            flareK = Mathf.Max(0f, flareK - dt * 1.2f);

            // During victory the beam rises toward 0.45 times twice the flare, clamped to 1, on
            // top of its low target, then settles as the flare decays.
            if (mode == 2) beamAlpha = Mathf.Lerp(beamAlpha, 0.45f * Mathf.Clamp01(flareK * 2f) + beamTarget, k);
            else beamAlpha = Mathf.Lerp(beamAlpha, beamTarget + flareK * 0.25f, k);

            // Phase 2 drifts the colour shift into the runes.
            var lineCol = Color.Lerp(runeCol, phaseCol, phaseK);
            // Floor, rune bands and crystals follow the glow plus the ignite/victory flare.
            floorMat.SetColor(EmissionId, lineCol * (glow * 2f + flareK * 1.5f));
            bandMat.SetColor(EmissionId, lineCol * (glow * 2.6f + flareK * 2f));
            crystalMat.SetColor(EmissionId, Color.Lerp(lineCol, Color.white, 0.08f) * (crystalGlow * 1.5f + flareK * 2.5f));

            for (int i = 0; i < crystals.Count; i++)
            {
                var ct = crystals[i];
                // Each crystal bobs 0.18 m, offset by 1.7 rad per index so neighbours do not move
                // together.
                ct.localPosition = crystalHome[i] + Vector3.up * (0.18f * Mathf.Sin(t * 1.1f + i * 1.7f));
                ct.localRotation = Quaternion.Euler(0f, t * (mode == 1 ? 60f : 22f) + i * 40f, 0f);
                // Eases back from the ignite pop toward the rest scale set in BuildColumns.
                ct.localScale = Vector3.Lerp(ct.localScale, new Vector3(ShaftR1, 1.25f, ShaftR1), 1f - Mathf.Exp(-4f * dt));
            }

            sparkleTimer -= dt;
            if (sparkleTimer <= 0f && crystals.Count > 0 && mode != 2)
            {
                // Example: 0.12 s while fighting and 0.35 s when idle on desktop; on the browser
                // build the divisor floors at 0.4, giving 0.3 s and 0.875 s.
                sparkleTimer = (mode == 1 ? 0.12f : 0.35f) / Mathf.Max(0.4f, FxScale);
                var ct = crystals[Random.Range(0, crystals.Count)];
                Emit(ct.position + Random.insideUnitSphere * 0.4f, Color.Lerp(lineCol, Color.white, 0.4f), 1, 0.4f, 0.14f, 1.2f);
            }

            for (int i = 0; i < fireLights.Count; i++)
                fireLights[i].intensity = 1.25f + 0.35f * Mathf.PerlinNoise(t * 3.1f, i * 7.3f) + (mode == 1 ? 0.4f : 0f);

            uvTimer -= dt;
            if (uvTimer <= 0f)   // ~30 Hz UV rotation (sigils)
            {
                uvTimer = 1f / 30f;
                // The inner sigil turns at 7 × spin degrees per second (4.2 idle, 9.8 fighting,
                // 16.8 in phase 2), and the outer one at 3 × spin in the opposite direction.
                float spin = mode == 1 ? (phase2 ? 2.4f : 1.4f) : 0.6f;
                if (innerMesh != null) RotateUv(innerMesh, innerUv0, uvScratchA, t * 7f * spin);
                if (outerMesh != null) RotateUv(outerMesh, outerUv0, uvScratchB, -t * 3f * spin);
            }

            // Sigils brighten with the flare on ignite/victory.
            SetTint(innerSigil, A(lineCol, 1f), sigilTarget * (1f + flareK));
            SetTint(outerSigil, A(Color.Lerp(lineCol, Color.white, 0.2f), 1f), sigilTarget * 0.9f * (1f + flareK));
            // Only during the fight does the beam take on 45% of the rune colour.
            SetTint(skyBeam, Color.Lerp(beamTint, lineCol, mode == 1 ? 0.45f : 0f), beamAlpha);

            if (mist != null)
            {
                var em = mist.emission;
                em.rateOverTime = mistTarget * Mathf.Max(0.5f, FxScale);
            }
            for (int i = 0; i < gateMist.Count; i++)
            {
                var em = gateMist[i].emission;
                // Gate mist rates are not scaled by FxScale.
                em.rateOverTime = gateMistTarget;
            }
            if (motes != null)
            {
                var ve = motes.velocityOverLifetime;
                // Motes orbit faster as the fight intensifies: 0.06 idle, 0.22 fighting, 0.5 in
                // phase 2.
                ve.orbitalY = mode == 1 ? (phase2 ? 0.5f : 0.22f) : 0.06f;
            }
        }

        /// <summary>
        /// Alpha is clamped to 0..1 and renderers below 0.005 are switched off. The stored tint
        /// halves colour and alpha together: alpha 0.65 becomes 0.325.
        /// </summary>
        private void SetTint(Renderer r, Color c, float alpha)
        {
            if (r == null) return;
            alpha = Mathf.Clamp01(alpha);
            r.enabled = alpha > 0.005f;   // skip drawing when invisible
            if (!r.enabled) return;
            r.GetPropertyBlock(mpb);
            mpb.SetColor(TintId, new Color(c.r, c.g, c.b, alpha) * 0.5f);
            r.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Rotates every UV about (0.5, 0.5) by deg into dst and uploads it. Example: at 90° the UV
        /// (1, 0.5) becomes (0.5, 1).
        /// </summary>
        private static void RotateUv(Mesh m, Vector2[] src, Vector2[] dst, float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            float cs = Mathf.Cos(r), sn = Mathf.Sin(r);
            for (int i = 0; i < src.Length; i++)
            {
                float x = src[i].x - 0.5f, y = src[i].y - 0.5f;
                dst[i] = new Vector2(x * cs - y * sn + 0.5f, x * sn + y * cs + 0.5f);
            }
            m.uv = dst;   // setter copies the array into the mesh, no retained reference
        }

        private void OnDestroy()
        {
            // Only the copies made in Init are released; the stone, sigil and library materials
            // are used directly and are not destroyed here.
            if (floorMat != null) Destroy(floorMat);
            if (bandMat != null) Destroy(bandMat);
            if (crystalMat != null) Destroy(crystalMat);
        }

        /// <summary>
        /// Primitive builder for the stone kit: boxes, tapered prisms with per-side yaw and
        /// top jitter, all emitted as independent flat-shaded triangles (unshared vertices)
        /// and baked into arena-local space so one shared material draws whole props as one mesh.
        /// </summary>
        private sealed class MeshBuild
        {
            private const float UvPerMetre = 0.5f;   // one tile per 2 m
            /// <summary>
            /// v, n and uv always grow together, one entry per vertex, and t holds indices into
            /// them.
            /// </summary>
            private readonly List<Vector3> v = new List<Vector3>();
            private readonly List<Vector3> n = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<int> t = new List<int>();

            /// <summary>
            /// Normal comes from the winding, so faces point toward the side from which a, b, c run
            /// counter-clockwise; UVs are a fixed small triangle.
            /// </summary>
            public void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                var nn = Vector3.Cross(b - a, c - a).normalized;
                int i0 = v.Count;
                v.Add(a); v.Add(b); v.Add(c);
                n.Add(nn); n.Add(nn); n.Add(nn);
                uv.Add(new Vector2(0f, 0f));
                uv.Add(new Vector2(UvPerMetre * 1f, UvPerMetre * 2f));
                uv.Add(new Vector2(UvPerMetre * 2f, 0f));
                t.Add(i0); t.Add(i0 + 1); t.Add(i0 + 2);
            }

            /// <summary>
            /// Corners run bottom-left, top-left, top-right, bottom-right. Stone UVs are metres ×
            /// 0.5 from uvOrigin. Band UVs run 0..1 up the face, and u is width/height/4: a 0.5 m
            /// wide, 0.55 m tall face gives u ≈ 0.23.
            /// </summary>
            public void Quad(Vector3 bl, Vector3 tl, Vector3 tr, Vector3 br, Vector2 uvOrigin, bool unitUv = false)
            {
                var nn = Vector3.Cross(tl - bl, br - bl).normalized;
                float u = unitUv ? Vector3.Distance(bl, br) / Mathf.Max(0.01f, Vector3.Distance(bl, tl)) * (1f / 4f) : Vector3.Distance(bl, br) * UvPerMetre;
                float w = unitUv ? 1f : Vector3.Distance(bl, tl) * UvPerMetre;
                var o = unitUv ? Vector2.zero : uvOrigin;
                int i0 = v.Count;
                v.Add(bl); v.Add(tl); v.Add(tr); v.Add(br);
                n.Add(nn); n.Add(nn); n.Add(nn); n.Add(nn);
                uv.Add(o);
                uv.Add(o + new Vector2(0f, w));
                uv.Add(o + new Vector2(u, w));
                uv.Add(o + new Vector2(u, 0f));
                t.Add(i0); t.Add(i0 + 1); t.Add(i0 + 2);
                t.Add(i0); t.Add(i0 + 2); t.Add(i0 + 3);
            }

            /// <summary>
            /// A null random source gives a zero origin, which the band boxes rely on for identical
            /// UVs.
            /// </summary>
            private static Vector2 RandUv(System.Random r) => r != null ? new Vector2((float)r.NextDouble(), (float)r.NextDouble()) : Vector2.zero;

            /// <summary>Centred oriented box, each face at the stone tiling from a random UV
            /// origin (or unit UVs for the rune bands).</summary>
            public void Box(Vector3 c, Quaternion q, Vector3 size, System.Random r, bool unitUv = false)
            {
                var h = size * 0.5f;
                // Maps a corner of the unit cube (±1 per axis) to a point of the scaled, rotated
                // box.
                System.Func<float, float, float, Vector3> w = (x, y, z) => c + q * new Vector3(x * h.x, y * h.y, z * h.z);
                Quad(w(1f, -1f, 1f), w(1f, 1f, 1f), w(-1f, 1f, 1f), w(-1f, -1f, 1f), RandUv(r), unitUv);   // front
                Quad(w(-1f, -1f, -1f), w(-1f, 1f, -1f), w(1f, 1f, -1f), w(1f, -1f, -1f), RandUv(r), unitUv); // back
                Quad(w(1f, -1f, -1f), w(1f, 1f, -1f), w(1f, 1f, 1f), w(1f, -1f, 1f), RandUv(r), unitUv);      // right
                Quad(w(-1f, -1f, 1f), w(-1f, 1f, 1f), w(-1f, 1f, -1f), w(-1f, -1f, -1f), RandUv(r), unitUv);  // left
                Quad(w(-1f, 1f, -1f), w(-1f, 1f, 1f), w(1f, 1f, 1f), w(1f, 1f, -1f), RandUv(r), unitUv);      // top
                Quad(w(-1f, -1f, 1f), w(-1f, -1f, -1f), w(1f, -1f, -1f), w(1f, -1f, 1f), RandUv(r), unitUv);  // bottom
            }

            // Vertical tapered prism: base ring at basePos, top ring h above; jag raises or
            // lowers each top corner so the top reads as a fractured stump.
            public void Prism(Vector3 basePos, int sides, float r0, float r1, float h, float yawDeg, float[] jag, System.Random r, bool bandUv = false)
                => PrismCore(basePos, Quaternion.identity, sides, r0, r1, h, yawDeg, jag, r, bandUv, topCap: true);

            /// <summary>A broken shard laid down, rotated about its own centre with both caps sealed.</summary>
            public void PrismRotated(Vector3 c, Quaternion q, int sides, float r0, float r1, float h, System.Random r)
                => PrismCore(c - q * (Vector3.up * h * 0.5f), q, sides, r0, r1, h, 0f, null, r, false, topCap: true, bottomCap: true);

            /// <summary>Bottom cap only on request: standing prisms sit on the ground.</summary>
            private void PrismCore(Vector3 basePos, Quaternion q, int sides, float r0, float r1, float h, float yawDeg, float[] jag, System.Random r, bool bandUv, bool topCap, bool bottomCap = false)
            {
                var bot = new Vector3[sides]; var topv = new Vector3[sides];
                var mid = Vector3.zero;
                for (int i = 0; i < sides; i++)
                {
                    float a = (yawDeg + i * 360f / sides) * Mathf.Deg2Rad;
                    var dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    bot[i] = basePos + q * (dir * r0);
                    float th = h + (jag != null ? jag[i % jag.Length] : 0f);
                    topv[i] = basePos + q * (dir * r1 + Vector3.up * th);
                    mid += topv[i];
                }
                mid /= sides;
                var uvBase = RandUv(r);
                float dr = 2f * r0 * Mathf.Sin(Mathf.PI / sides) * UvPerMetre;
                for (int i = 0; i < sides; i++)
                {
                    int j = (i + 1) % sides;
                    // Band prisms get unit UVs and no caps at all.
                    if (bandUv) Quad(bot[j], topv[j], topv[i], bot[i], Vector2.zero, true);
                    else Quad(bot[j], topv[j], topv[i], bot[i], uvBase + new Vector2(dr * i, 0f));
                }
                if (topCap && !bandUv)
                {
                    // A jagged top's cap centre is sunk 0.15 m so the broken top reads as dished.
                    if (jag != null) mid += q * Vector3.down * 0.15f;
                    for (int i = 0; i < sides; i++) TriUv(mid, topv[i], topv[(i + 1) % sides], uvBase);
                }
                if (bottomCap && !bandUv)
                {
                    var low = basePos;
                    // Reversed ring order winds the bottom cap to face downward.
                    for (int i = 0; i < sides; i++) TriUv(low, bot[(i + 1) % sides], bot[i], uvBase);
                }
            }

            // Flat-shaded triangle with planar x/z UVs at the stone tiling, so caps continue
            // the side faces' weave.
            private void TriUv(Vector3 a, Vector3 b, Vector3 c, Vector2 o)
            {
                // Cap UVs come from the vertices' x/z positions, so the tiling matches the side
                // faces' 0.5 UV per metre.
                var nn = Vector3.Cross(b - a, c - a).normalized;
                int i0 = v.Count;
                v.Add(a); v.Add(b); v.Add(c);
                n.Add(nn); n.Add(nn); n.Add(nn);
                uv.Add(o + new Vector2(a.x, a.z) * UvPerMetre);
                uv.Add(o + new Vector2(b.x, b.z) * UvPerMetre);
                uv.Add(o + new Vector2(c.x, c.z) * UvPerMetre);
                t.Add(i0); t.Add(i0 + 1); t.Add(i0 + 2);
            }

            /// <summary>Copy of another mesh (the shared rock), scaled, rotated and baked in as
            /// flat-shaded triangles, keeping its UVs when it has them.</summary>
            public void AddMesh(Mesh m, Vector3 pos, Quaternion rot, Vector3 scale)
            {
                // The source mesh's arrays are read once; its UVs are used only when there is one
                // per vertex, otherwise each triangle gets a fixed UV triangle.
                var verts = m.vertices; var uvs = m.uv; var tris = m.triangles;
                for (int i = 0; i < tris.Length; i += 3)
                {
                    var p0 = pos + rot * Vector3.Scale(verts[tris[i]], scale);
                    var p1 = pos + rot * Vector3.Scale(verts[tris[i + 1]], scale);
                    var p2 = pos + rot * Vector3.Scale(verts[tris[i + 2]], scale);
                    var nn = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                    int i0 = v.Count;
                    v.Add(p0); v.Add(p1); v.Add(p2);
                    n.Add(nn); n.Add(nn); n.Add(nn);
                    if (uvs.Length == verts.Length) { uv.Add(uvs[tris[i]]); uv.Add(uvs[tris[i + 1]]); uv.Add(uvs[tris[i + 2]]); }
                    else { uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.up); }
                    t.Add(i0); t.Add(i0 + 1); t.Add(i0 + 2);
                }
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
                // stop at 65535.
                if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(v);
                // Normals come from the builder's per-face lists rather than being recalculated,
                // which keeps every face flat-shaded.
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.RecalculateTangents();
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
