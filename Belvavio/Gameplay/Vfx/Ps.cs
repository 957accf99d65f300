/*
 * Builds one Unity particle system on a new child object and configures it through chained calls
 * that each return the same builder. The constructor sets one-shot defaults: no loop, a 0.05 s
 * duration, world-space simulation, no continuous emission and the shape module off, so particles
 * start at the object's own position. Each later call changes one module or the renderer. The
 * module structs from ParticleSystem write through to the system, so assigning a field on a local
 * copy takes effect. Calls that touch the same module overwrite each other, so whichever call
 * comes last wins.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Belvavio.Gameplay.Vfx
{
    /// <summary>Fluent particle-system builder.</summary>
    internal sealed class Ps
    {
        /// <summary>
        /// Exposed so callers can play, stop or parent the finished system; the builder keeps no
        /// other handle to it.
        /// </summary>
        public readonly ParticleSystem system;
        /// <summary>
        /// Cached once in the constructor because the render-mode, mesh and sorting calls all set
        /// renderer fields.
        /// </summary>
        private readonly ParticleSystemRenderer rend;
        /// <summary>
        /// Every burst added so far; Burst re-sends the whole list because SetBursts replaces the
        /// system's burst array rather than appending to it.
        /// </summary>
        private readonly List<ParticleSystem.Burst> bursts = new();

        /// <summary>
        /// The material goes on sharedMaterial, so the renderer uses the given instance and does
        /// not create its own copy.
        /// </summary>
        public Ps(Transform parent, string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            system = go.AddComponent<ParticleSystem>();
            rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            // Shadows and light and reflection probes are all turned off, so particles are lit
            // only by their material.
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            rend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            var main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            // 0.05 s is the shortest duration the builder allows; Duration clamps to the same
            // floor and Burst extends it as needed.
            main.duration = 0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.stopAction = ParticleSystemStopAction.None;
            main.maxParticles = 64;
            main.startLifetime = 0.6f;
            main.startSpeed = 0;
            main.startSize = 0.3f;
            main.startColor = Color.white;

            var em = system.emission;
            em.enabled = true;
            // Rate zero means nothing emits until Burst, Rate or RateByDistance is called.
            em.rateOverTime = 0;

            var sh = system.shape;
            // With the shape module disabled, every particle spawns at the object's origin until
            // Sphere, Up, Flat or Box enables a shape.
            sh.enabled = false;
        }

        public Ps At(float x, float y, float z) { system.transform.localPosition = new Vector3(x, y, z); return this; }
        /// <summary>
        /// Seconds below 0.05 are raised to 0.05; calling this after Burst can cut the duration
        /// back below a burst's time.
        /// </summary>
        public Ps Duration(float seconds) { var m = system.main; m.duration = Mathf.Max(0.05f, seconds); return this; }
        public Ps Looping() { var m = system.main; m.loop = true; return this; }
        public Ps PlayOnAwake() { var m = system.main; m.playOnAwake = true; return this; }
        public Ps Delay(float seconds) { var m = system.main; m.startDelay = seconds; return this; }

        public Ps Life(float a, float b) { var m = system.main; m.startLifetime = new ParticleSystem.MinMaxCurve(a, b); return this; }
        public Ps Life(float a) => Life(a, a);

        /// <summary>
        /// Speed has no single-value overload, so pass the same number twice for a fixed speed.
        /// </summary>
        public Ps Speed(float a, float b) { var m = system.main; m.startSpeed = new ParticleSystem.MinMaxCurve(a, b); return this; }

        public Ps Size(float a, float b) { var m = system.main; m.startSize = new ParticleSystem.MinMaxCurve(a, b); return this; }
        public Ps Size(float a) => Size(a, a);
        /// <summary>
        /// Turns on per-axis start size, so the X, Y and Z values are used in place of the uniform
        /// startSize.
        /// </summary>
        public Ps Size3(float x, float y, float z)
        {
            var m = system.main;
            m.startSize3D = true;
            m.startSizeX = x; m.startSizeY = y; m.startSizeZ = z;
            return this;
        }

        public Ps Tint(Color a, Color b) { var m = system.main; m.startColor = new ParticleSystem.MinMaxGradient(a, b); return this; }
        public Ps Tint(Color a) => Tint(a, a);

        public Ps Gravity(float g) { var m = system.main; m.gravityModifier = g; return this; }
        /// <summary>
        /// Angles are given in degrees and converted, since startRotation is in radians; for
        /// example 90 becomes about 1.571.
        /// </summary>
        public Ps Spin(float minDeg, float maxDeg)
        {
            var m = system.main;
            m.startRotation = new ParticleSystem.MinMaxCurve(minDeg * Mathf.Deg2Rad, maxDeg * Mathf.Deg2Rad);
            return this;
        }
        /// <summary>
        /// Each axis gets an independent random start angle between 0 and 2π, which gives each
        /// particle a random 3D orientation.
        /// </summary>
        public Ps Tumble()
        {
            var m = system.main;
            m.startRotation3D = true;
            var full = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startRotationX = full; m.startRotationY = full; m.startRotationZ = full;
            return this;
        }
        public Ps Max(int n) { var m = system.main; m.maxParticles = n; return this; }
        public Ps LocalSpace() { var m = system.main; m.simulationSpace = ParticleSystemSimulationSpace.Local; return this; }

        /// <summary>
        /// Duration grows to cover the latest burst: Burst(0.3, 20) on the default 0.05 s sets it
        /// to 0.35 s. The particle cap also rises when count exceeds it: 100 against the default 64
        /// sets it to 104, leaving four spare. The count is cast to short to fit the Burst
        /// constructor.
        /// </summary>
        public Ps Burst(float time, int count)
        {
            bursts.Add(new ParticleSystem.Burst(time, (short)count));
            var em = system.emission;
            em.SetBursts(bursts.ToArray());
            var m = system.main;
            if (m.duration < time + 0.05f) m.duration = time + 0.05f;
            if (m.maxParticles < count) m.maxParticles = count + 4;
            return this;
        }

        public Ps Rate(float perSecond) { var em = system.emission; em.rateOverTime = perSecond; return this; }
        public Ps RateByDistance(float perUnit) { var em = system.emission; em.rateOverDistance = perUnit; return this; }

        /// <summary>
        /// A shellOnly sphere uses radiusThickness 0, so particles emit from the surface only;
        /// otherwise 1 fills the whole volume.
        /// </summary>
        public Ps Sphere(float radius, bool shellOnly = false)
        {
            var sh = system.shape;
            sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius; sh.radiusThickness = shellOnly ? 0f : 1f;
            return this;
        }
        /// <summary>
        /// A cone emits along its local Z by default, and the -90° X rotation turns that axis to
        /// local +Y, so angleDeg is the spread around straight up.
        /// </summary>
        public Ps Up(float angleDeg, float radius)
        {
            var sh = system.shape;
            sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = angleDeg; sh.radius = radius; sh.radiusThickness = 1f;
            sh.rotation = new Vector3(-90f, 0f, 0f);
            return this;
        }
        /// <summary>
        /// The -90° X rotation lays the circle, which normally sits in the XY plane, flat in XZ. A
        /// thickness of 1 fills the disc, and 0 emits from the rim only.
        /// </summary>
        public Ps Flat(float radius, float thickness = 1f)
        {
            var sh = system.shape;
            sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = radius; sh.radiusThickness = thickness;
            sh.rotation = new Vector3(-90f, 0f, 0f);
            return this;
        }
        public Ps Box(float x, float y, float z)
        {
            var sh = system.shape;
            sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(x, y, z);
            return this;
        }

        /// <summary>
        /// Alpha rises from 0 to 1 by fadeIn, holds until outStart and falls to 0 at death. With
        /// the defaults that is 0 → 1 at 0.06, held until 0.5, then 0 at 1. outStart is clamped to
        /// at least fadeIn + 0.01 and at most 0.99 so the keys stay in order. The colour keys are
        /// white, so only alpha changes.
        /// </summary>
        public Ps FadeOut(float fadeIn = 0.06f, float outStart = 0.5f)
        {
            var col = system.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, Mathf.Max(0.001f, fadeIn)),
                    new GradientAlphaKey(1f, Mathf.Clamp(outStart, fadeIn + 0.01f, 0.99f)),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = new ParticleSystem.MinMaxGradient(g);
            return this;
        }

        /// <summary>
        /// The middle key sits at 45% of the lifetime. Each colour's own alpha is used as the alpha
        /// key, so fades come from the colours passed in.
        /// </summary>
        public Ps Ramp(Color c0, Color c1, Color c2)
        {
            var col = system.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(c0, 0f), new GradientColorKey(c1, 0.45f), new GradientColorKey(c2, 1f) },
                new[] { new GradientAlphaKey(c0.a, 0f), new GradientAlphaKey(c1.a, 0.45f), new GradientAlphaKey(c2.a, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            return this;
        }

        /// <summary>Ease the size multiplier from <paramref name="from"/> to <paramref name="to"/> over the lifetime.</summary>
        public Ps SizeOver(float from, float to)
        {
            var sol = system.sizeOverLifetime;
            sol.enabled = true;
            // The curve is multiplied by 1, so from and to act directly as size multipliers on the
            // start size.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, from, 1f, to));
            return this;
        }
        /// <summary>Inflate to a peak, then settle to the end size — impact rings and bursts.</summary>
        public Ps SizePop(float peakAt, float peak, float end)
        {
            var sol = system.sizeOverLifetime;
            sol.enabled = true;
            // peakAt is a fraction of the lifetime; the size starts at zero, reaches peak at that
            // fraction and ends at end. Each key's tangents are then smoothed with weight 0.3.
            var c = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(peakAt, peak), new Keyframe(1f, end));
            for (int i = 0; i < c.length; i++) c.SmoothTangents(i, 0.3f);
            sol.size = new ParticleSystem.MinMaxCurve(1f, c);
            return this;
        }

        /// <summary>
        /// The orbital speeds are reset here because Orbit shares this module, so only the later of
        /// the two calls holds.
        /// </summary>
        public Ps Velocity(float x, float y, float z)
        {
            var v = system.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.Local;
            v.x = x; v.y = y; v.z = z;
            v.orbitalX = 0; v.orbitalY = 0; v.orbitalZ = 0;
            return this;
        }

        /// <summary>Spiral motion around local Y with an optional rise.</summary>
        public Ps Orbit(float radiansPerSecond, float riseSpeed = 0f)
        {
            var v = system.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.Local;
            // Linear X and Z are zeroed so a previous Velocity call does not add drift to the
            // spiral.
            v.x = 0; v.y = riseSpeed; v.z = 0;
            v.orbitalX = 0; v.orbitalY = radiansPerSecond; v.orbitalZ = 0;
            return this;
        }

        /// <summary>
        /// The limit is set high at 1000 with dampen 0, so in practice only the drag value slows
        /// the particles.
        /// </summary>
        public Ps Drag(float d) { var l = system.limitVelocityOverLifetime; l.enabled = true; l.limit = 1000f; l.dampen = 0f; l.drag = d; return this; }

        /// <summary>
        /// With separateAxes off only Z is used, which is the 2D billboard spin; degrees per second
        /// become radians per second.
        /// </summary>
        public Ps SpinRate(float minDegPerSec, float maxDegPerSec)
        {
            var r = system.rotationOverLifetime;
            r.enabled = true;
            r.separateAxes = false;
            r.z = new ParticleSystem.MinMaxCurve(minDegPerSec * Mathf.Deg2Rad, maxDegPerSec * Mathf.Deg2Rad);
            return this;
        }
        /// <summary>
        /// Each axis gets its own random rate in ±maxDegPerSec, converted to radians.
        /// </summary>
        public Ps TumbleRate(float maxDegPerSec)
        {
            var r = system.rotationOverLifetime;
            r.enabled = true;
            r.separateAxes = true;
            var c = new ParticleSystem.MinMaxCurve(-maxDegPerSec * Mathf.Deg2Rad, maxDegPerSec * Mathf.Deg2Rad);
            r.x = c; r.y = c; r.z = c;
            return this;
        }

        /// <summary>
        /// Stretched particles draw longer along their velocity: lengthScale is a fixed stretch and
        /// velocityScale adds stretch in proportion to speed.
        /// </summary>
        public Ps Stretch(float length, float velocityScale)
        {
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.lengthScale = length;
            rend.velocityScale = velocityScale;
            return this;
        }
        /// <summary>
        /// Horizontal billboards lie flat facing up, which suits ground rings and decals.
        /// </summary>
        public Ps Horizontal() { rend.renderMode = ParticleSystemRenderMode.HorizontalBillboard; return this; }

        public Ps UseMesh(Mesh mesh)
        {
            rend.renderMode = ParticleSystemRenderMode.Mesh;
            rend.mesh = mesh;
            return this;
        }

        public Ps Order(int sortingOrder) { rend.sortingOrder = sortingOrder; return this; }
    }
}
