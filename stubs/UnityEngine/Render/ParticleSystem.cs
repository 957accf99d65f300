// Stand-in for UnityEngine's ParticleSystem and its modules (Unity is not available here): plain state, nothing is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    /// <summary>
    /// Unity also has Disable, Destroy and Callback; since nothing is simulated here, no stop
    /// action is ever carried out.
    /// </summary>
    public enum ParticleSystemStopAction { None = 0 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, Mesh = 4 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public Mesh mesh { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Every module's settings; modules are views onto this.
        [Serializable]
        internal class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true, useUnscaledTime;
            public MinMaxCurve startDelay = 0f, startLifetime = 5f, startSpeed = 5f, gravityModifier = 0f;
            public MinMaxCurve startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public MinMaxCurve startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f;
            public bool startSize3D, startRotation3D;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction = ParticleSystemStopAction.None;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;

            public bool colorEnabled; public MinMaxGradient colorOverLifetime = Color.white;
            public bool sizeEnabled; public MinMaxCurve sizeX = 1f;
            public bool velocityEnabled; public ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f;
            public bool forceEnabled; public ParticleSystemSimulationSpace forceSpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve forceX = 0f, forceY = 0f, forceZ = 0f;
            public bool limitEnabled;
            public MinMaxCurve limit = 1f, drag = 0f; public float dampen;
            public bool rotationEnabled, rotationSeparate; public MinMaxCurve rotX = 0f, rotY = 0f, rotZ = 0.7853982f;
            public bool noiseEnabled; public MinMaxCurve noiseStrength = 1f, noiseScroll = 0f; public float noiseFrequency = 0.5f;
        }

        internal Settings s = new Settings();
        [NonSerialized] bool controlled, playing;
        [NonSerialized] float playedAt;
        [NonSerialized] readonly float createdAt = Time.time;

        float Now => s.useUnscaledTime ? Time.unscaledTime : Time.time;
        // Until Play/Stop is called, a play-on-awake system plays from its creation.
        bool Running => controlled ? playing : s.playOnAwake && gameObject != null && gameObject.activeInHierarchy;
        float StartedAt => controlled ? playedAt : createdAt;
        bool Emitting => Running && (s.loop || Now - StartedAt < s.startDelay.constantMax + s.duration);

        public bool isPlaying => Emitting;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        IEnumerable<ParticleSystem> Systems(bool withChildren)
            => withChildren && gameObject != null ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (ps.controlled && ps.Emitting) continue;
                ps.controlled = true;
                ps.playing = true;
                ps.playedAt = ps.Now;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored; in Unity StopEmittingAndClear also removes the live particles,
        /// of which there are none here.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.controlled = true;
                ps.playing = false;
            }
        }
        /// <summary>
        /// Empty in this stub; Unity removes every live particle, including those of child systems
        /// when withChildren is true.
        /// </summary>
        public void Clear(bool withChildren) { }
        /// <summary>
        /// Empty in this stub; Unity spawns count particles using the given overrides, so no
        /// particle ever appears here.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }

        public struct MinMaxCurve
        {
            float max;

            public MinMaxCurve(float constant) : this() { max = constant; }
            /// <summary>
            /// min is dropped and only max kept, unlike Unity, which stores it as constantMin in
            /// TwoConstants mode.
            /// </summary>
            public MinMaxCurve(float min, float max) : this() { this.max = max; }
            /// <summary>
            /// Both arguments are discarded, so constantMax reads 0; Unity keeps them as
            /// curveMultiplier and curve in Curve mode.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { }

            public float constantMax { get => max; set => max = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// All three constructors discard their argument, so a colour or gradient set on a
            /// module cannot be read back, unlike Unity, which exposes it as color, colorMin and
            /// colorMax, or gradient.
            /// </summary>
            public MinMaxGradient(Color color) : this() { }
            public MinMaxGradient(Color min, Color max) : this() { }
            public MinMaxGradient(Gradient gradient) : this() { }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count)) { }
            public Burst(float _time, MinMaxCurve _count) : this() { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.s;

            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public MinMaxCurve startDelay { get => S.startDelay; set => S.startDelay = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public bool startSize3D { get => S.startSize3D; set => S.startSize3D = value; }
            public MinMaxCurve startSize { get => S.startSizeX; set => S.startSizeX = value; }
            public MinMaxCurve startSizeX { get => S.startSizeX; set => S.startSizeX = value; }
            public MinMaxCurve startSizeY { get => S.startSizeY; set => S.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => S.startSizeZ; set => S.startSizeZ = value; }
            public bool startRotation3D { get => S.startRotation3D; set => S.startRotation3D = value; }
            public MinMaxCurve startRotation { get => S.startRotationZ; set => S.startRotationZ = value; }
            public MinMaxCurve startRotationX { get => S.startRotationX; set => S.startRotationX = value; }
            public MinMaxCurve startRotationY { get => S.startRotationY; set => S.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => S.startRotationZ; set => S.startRotationZ = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => S.stopAction; set => S.stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.s;

            public bool enabled { get => S.emissionEnabled; set => S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => S.rateOverDistance; set => S.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => S.bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.s;

            public bool enabled { get => S.shapeEnabled; set => S.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float angle { get => S.angle; set => S.angle = value; }
            public float radius { get => S.radius; set => S.radius = value; }
            public float radiusThickness { get => S.radiusThickness; set => S.radiusThickness = value; }
            public Vector3 position { get => S.shapePosition; set => S.shapePosition = value; }
            public Vector3 rotation { get => S.shapeRotation; set => S.shapeRotation = value; }
            public Vector3 scale { get => S.shapeScale; set => S.shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.s.colorEnabled; set => ps.s.colorEnabled = value; }
            public MinMaxGradient color { get => ps.s.colorOverLifetime; set => ps.s.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.s;
            public bool enabled { get => S.sizeEnabled; set => S.sizeEnabled = value; }
            public MinMaxCurve size { get => S.sizeX; set => S.sizeX = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.s;
            public bool enabled { get => S.velocityEnabled; set => S.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => S.velocitySpace; set => S.velocitySpace = value; }
            public MinMaxCurve x { get => S.velX; set => S.velX = value; }
            public MinMaxCurve y { get => S.velY; set => S.velY = value; }
            public MinMaxCurve z { get => S.velZ; set => S.velZ = value; }
            public MinMaxCurve orbitalX { get => S.orbitalX; set => S.orbitalX = value; }
            public MinMaxCurve orbitalY { get => S.orbitalY; set => S.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => S.orbitalZ; set => S.orbitalZ = value; }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ForceOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.s;
            public bool enabled { get => S.forceEnabled; set => S.forceEnabled = value; }
            public ParticleSystemSimulationSpace space { get => S.forceSpace; set => S.forceSpace = value; }
            public MinMaxCurve x { get => S.forceX; set => S.forceX = value; }
            public MinMaxCurve y { get => S.forceY; set => S.forceY = value; }
            public MinMaxCurve z { get => S.forceZ; set => S.forceZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.s;
            public bool enabled { get => S.limitEnabled; set => S.limitEnabled = value; }
            public MinMaxCurve limit { get => S.limit; set => S.limit = value; }
            public float dampen { get => S.dampen; set => S.dampen = value; }
            public MinMaxCurve drag { get => S.drag; set => S.drag = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.s;
            public bool enabled { get => S.rotationEnabled; set => S.rotationEnabled = value; }
            public bool separateAxes { get => S.rotationSeparate; set => S.rotationSeparate = value; }
            public MinMaxCurve x { get => S.rotX; set => S.rotX = value; }
            public MinMaxCurve y { get => S.rotY; set => S.rotY = value; }
            public MinMaxCurve z { get => S.rotZ; set => S.rotZ = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            Settings S => ps.s;
            public bool enabled { get => S.noiseEnabled; set => S.noiseEnabled = value; }
            public MinMaxCurve strength { get => S.noiseStrength; set => S.noiseStrength = value; }
            public float frequency { get => S.noiseFrequency; set => S.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => S.noiseScroll; set => S.noiseScroll = value; }
        }
    }
}
