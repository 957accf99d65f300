/*
 * Builds four procedural meshes (a flat quad, an open tube, a UV sphere and a lumpy rock) the
 * first time each property is read, then returns the same cached instance on later reads.
 * ResetStatics empties the cache when a play session starts, so each session builds fresh meshes.
 * Pal bundles three shades of one colour, and VfxPalette.Of picks a Pal per combat element,
 * falling back to a grey-white set for any element it does not list.
 */
#nullable enable

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Belvavio.Gameplay.Vfx
{
    /// <summary>
    /// Tiny meshes shared by all skill VFX.
    /// Everything is built in code and cached, so the look ships with the scripts.
    /// </summary>
    public static class VfxMeshes
    {
        /// <summary>
        /// Each field stays null until its property is first read, and is never rebuilt while it
        /// holds a mesh.
        /// </summary>
        static Mesh quad;
        static Mesh cylinder;
        static Mesh sphere;
        static Mesh rock;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads on entering play mode, so static
        /// meshes kept across sessions are dropped and rebuilt on demand.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            rock = null;
            sphere = null;
            cylinder = null;
            quad = null;
        }


        public static Mesh QuadFlat
        {
            get
            {
                if (quad != null) return quad;
                // A unit square in the XZ plane, centred on the origin, with its normal pointing
                // up.
                quad = new Mesh { name = "VfxQuad" };
                quad.vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(.5f, 0, -.5f), new Vector3(-.5f, 0, .5f), new Vector3(.5f, 0, .5f) };
                quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
                // Seen from above, 0→2→1 runs bottom-left, top-left, bottom-right, which is
                // clockwise, so the face is visible from +Y as the normals say.
                quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                quad.RecalculateBounds();
                return quad;
            }
        }

        public static Mesh Cylinder
        {
            get
            {
                if (cylinder != null) return cylinder;
                // The side wall of a radius-1 tube from y=0 to y=1; it has no caps.
                const int seg = 24;
                var v = new List<Vector3>();
                var uv = new List<Vector2>();
                var t = new List<int>();
                // The loop runs seg+1 times so the seam column is duplicated: i=0 and i=24 sit at
                // the same angle but carry u=0 and u=1, so the texture does not wrap back across
                // the last strip.
                for (int i = 0; i <= seg; i++)
                {
                    var a = i / (float)seg * Mathf.PI * 2f;
                    var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    v.Add(dir); uv.Add(new Vector2(i / (float)seg, 0));
                    v.Add(dir + Vector3.up); uv.Add(new Vector2(i / (float)seg, 1));
                }
                for (int i = 0; i < seg; i++)
                {
                    // Vertices come in pairs (even bottom, odd top), so column i starts at 2i and
                    // each quad joins column i to column i+1.
                    var a = i * 2;
                    t.Add(a); t.Add(a + 1); t.Add(a + 2);
                    t.Add(a + 2); t.Add(a + 1); t.Add(a + 3);
                }
                cylinder = new Mesh { name = "VfxCylinder" };
                cylinder.SetVertices(v);
                cylinder.SetUVs(0, uv);
                cylinder.SetTriangles(t, 0);
                cylinder.RecalculateNormals();
                cylinder.RecalculateBounds();
                return cylinder;
            }
        }

        public static Mesh Sphere
        {
            get
            {
                if (sphere != null) return sphere;
                // A radius-0.5 sphere (diameter 1, like the quad's width) with 11 rows of 19
                // vertices, including a duplicated seam column.
                int lat = 10, lon = 18;
                var v = new List<Vector3>();
                var uv = new List<Vector2>();
                var t = new List<int>();
                for (int j = 0; j <= lat; j++)
                {
                    // b is the angle from +Y, so row 0 collapses to the top pole at (0, .5, 0)
                    // with v=1, and row 10 to the bottom pole.
                    var b = j / (float)lat * Mathf.PI;
                    for (int i = 0; i <= lon; i++)
                    {
                        var a = i / (float)lon * Mathf.PI * 2f;
                        v.Add(new Vector3(Mathf.Sin(b) * Mathf.Cos(a), Mathf.Cos(b), Mathf.Sin(b) * Mathf.Sin(a)) * .5f);
                        uv.Add(new Vector2(i / (float)lon, 1 - j / (float)lat));
                    }
                }
                for (int j = 0; j < lat; j++)
                    for (int i = 0; i < lon; i++)
                    {
                        // Rows are lon+1 wide, so b is the same column one row down; for example,
                        // j=1 and i=2 give a=21 and b=40.
                        int a = j * (lon + 1) + i, b = a + lon + 1;
                        t.Add(a); t.Add(a + 1); t.Add(b);
                        t.Add(a + 1); t.Add(b + 1); t.Add(b);
                    }
                sphere = new Mesh { name = "VfxSphere" };
                sphere.SetVertices(v);
                sphere.SetUVs(0, uv);
                sphere.SetTriangles(t, 0);
                sphere.RecalculateNormals();
                sphere.RecalculateBounds();
                return sphere;
            }
        }

        /// <summary>
        /// A knobby, slightly squashed icosphere with noise-jittered vertices, so
        /// boulders read as faceted rock rather than smooth spheres.
        /// Generated once and cached.
        /// </summary>
        public static Mesh Rock
        {
            get
            {
                if (rock != null) return rock;
                // The golden ratio, about 1.618, places the 12 corners of an icosahedron.
                var t = (1f + Mathf.Sqrt(5f)) * 0.5f;
                var verts = new List<Vector3>
                {
                    new Vector3(-1,  t, 0), new Vector3( 1,  t, 0), new Vector3(-1, -t, 0), new Vector3( 1, -t, 0),
                    new Vector3( 0, -1, t), new Vector3( 0,  1, t), new Vector3( 0, -1,-t), new Vector3( 0,  1,-t),
                    new Vector3( t,  0,-1), new Vector3( t,  0, 1), new Vector3(-t,  0,-1), new Vector3(-t,  0, 1),
                };
                var tris = new List<int[]>
                {
                    new[]{0,11,5},new[]{0,5,1},new[]{0,1,7},new[]{0,7,10},new[]{0,10,11},
                    new[]{1,5,9},new[]{5,11,4},new[]{11,10,2},new[]{10,7,6},new[]{7,1,8},
                    new[]{3,9,4},new[]{3,4,2},new[]{3,2,6},new[]{3,6,8},new[]{3,8,9},
                    new[]{4,9,5},new[]{2,4,11},new[]{6,2,10},new[]{8,6,7},new[]{9,8,1},
                };
                // Maps an edge to its midpoint vertex, so two faces sharing an edge reuse one
                // midpoint instead of each adding their own.
                var cache = new Dictionary<long, int>();

                // One subdivision pass turns the 20-sided blob into a rounder, chunkier stone.
                int Mid(int a, int b)
                {
                    // The key puts the smaller index in the high 32 bits, so (5,0) and (0,5) both
                    // pack to 5 and find the same entry.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (cache.TryGetValue(key, out var idx)) return idx;
                    var m = (verts[a] + verts[b]) * 0.5f;
                    verts.Add(m);
                    cache[key] = verts.Count - 1;
                    return verts.Count - 1;
                }
                // Each face splits into three corner triangles plus a middle one: 20 faces become
                // 80, and the 30 edges add 30 vertices for a total of 42.
                var sub = new List<int[]>();
                foreach (var f in tris)
                {
                    int ab = Mid(f[0], f[1]), bc = Mid(f[1], f[2]), ca = Mid(f[2], f[0]);
                    sub.Add(new[] { f[0], ab, ca }); sub.Add(new[] { f[1], bc, ab });
                    sub.Add(new[] { f[2], ca, bc }); sub.Add(new[] { ab, bc, ca });
                }

                var vl = new List<Vector3>();
                var uvl = new List<Vector2>();
                var il = new List<int>();
                for (int i = 0; i < verts.Count; i++)
                {
                    // Normalising pushes the flat midpoints out onto the unit sphere before the
                    // radius is varied.
                    var n = verts[i].normalized;
                    // deterministic radius wobble so the stone looks bumpy, not spherical
                    float wob = 0.72f + 0.28f * Mathf.Abs(Mathf.Sin(i * 12.9898f) * 43758.5453f % 1f);
                    vl.Add(Vector3.Scale(n * (0.5f * wob), new Vector3(1f, 0.82f, 0.94f))); // squash/stretch for a craggy, wider-than-tall stone; Scale keeps the axis types right
                    // u is the longitude mapped to 0..1 and v is the latitude mapped to 0..1, both
                    // taken from the unsquashed direction.
                    uvl.Add(new Vector2(0.5f + Mathf.Atan2(n.z, n.x) / (2f * Mathf.PI), 0.5f + Mathf.Asin(n.y) / Mathf.PI));
                }
                // Flattens the face arrays into the single index list that SetTriangles expects.
                foreach (var f in sub) { il.Add(f[0]); il.Add(f[1]); il.Add(f[2]); }

                rock = new Mesh { name = "VfxRock" };
                rock.SetVertices(vl);
                rock.SetUVs(0, uvl);
                rock.SetTriangles(il, 0);
                rock.RecalculateNormals();
                rock.RecalculateBounds();
                return rock;
            }
        }

    }

    /// <summary>
    /// Three shades of one colour; in every palette below, core is the brightest and dark the
    /// deepest.
    /// </summary>
    public readonly struct Pal
    {
        public readonly Color core, mid, dark;
        public Pal(Color core, Color mid, Color dark) { this.core = core; this.mid = mid; this.dark = dark; }
    }

    /// <summary>
    /// One colour language per element, shared by everything that draws something for a skill.
    /// </summary>
    public static class VfxPalette
    {
        public static readonly Color Pink = new(1f, .58f, .78f, 1f);
        public static readonly Color Gold = new(1f, .82f, .32f, 1f);

        /// <summary>
        /// Elements not matched here, including any added later, get the default neutral palette.
        /// </summary>
        public static Pal Of(Core.Combat.Element e) => e switch
        {
            Core.Combat.Element.Fire => new(new(1f, .96f, .62f), new(1f, .52f, .12f), new(.78f, .12f, .04f)),
            Core.Combat.Element.Ice => new(new(.86f, 1f, 1f), new(.28f, .74f, 1f), new(.08f, .32f, .85f)),
            Core.Combat.Element.Wind => new(new(.96f, 1f, .98f), new(.55f, 1f, .80f), new(.22f, .68f, .58f)),
            Core.Combat.Element.Earth => new(new(1f, .90f, .6f), new(.86f, .60f, .28f), new(.42f, .28f, .14f)),
            Core.Combat.Element.Lightning => new(new(1f, 1f, 1f), new(.64f, .9f, 1f), new(.28f, .58f, .95f)),
            Core.Combat.Element.Light => new(new(1f, 1f, .82f), new(1f, .9f, .2f), new(.58f, .38f, 1f)),
            Core.Combat.Element.Flora => new(new(.92f, 1f, .72f), new(.45f, .9f, .34f), new(.14f, .52f, .2f)),
            Core.Combat.Element.Shadow => new(new(.86f, .62f, 1f), new(.56f, .22f, .86f), new(.20f, .05f, .36f)),
            Core.Combat.Element.Aether => new(new(1f, .82f, 1f), new(.9f, .42f, 1f), new(.3f, .7f, 1f)),
            _ => new(Color.white, new(.92f, .92f, .98f), new(.62f, .62f, .72f)), // Physical
        };
    }
}
