// Stand-in for the Unity engine: ParticleSystem (modules as plain data; emitted particles age and move each frame).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; mode = ParticleSystemCurveMode.Constant; } }
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(time) * curveMultiplier : mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, 0.5f) : constantMax;
            internal float Sample() => mode == ParticleSystemCurveMode.TwoConstants ? Random.Range(constantMin, constantMax) : Evaluate(0f);
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Color Evaluate(float time) => gradient != null ? gradient.Evaluate(time) : colorMax;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position, velocity, angularVelocity3D, rotation3D;
            public float remainingLifetime, startLifetime, rotation, angularVelocity;
            public Color32 startColor;
            public float startSize;
            /// <summary>
            /// Setting startSize3D keeps only the x component, and reading it repeats startSize on
            /// all three axes. Unity instead keeps a separate size for each axis.
            /// </summary>
            public Vector3 startSize3D { get => new Vector3(startSize, startSize, startSize); set => startSize = value.x; }
            public uint randomSeed;
            /// <summary>
            /// Returns the start color unchanged. Unity applies color over lifetime and the other
            /// color modules for the particle's current age.
            /// </summary>
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
            /// <summary>
            /// Returns the start size unchanged, with no size over lifetime applied as Unity would.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasColor, hasLifetime;
            private Vector3 m_Position, m_Velocity; private float m_Size, m_Lifetime; private Color32 m_Color;
            public Vector3 position { get => m_Position; set { m_Position = value; hasPosition = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; hasVelocity = true; } }
            public float startSize { get => m_Size; set { m_Size = value; hasSize = true; } }
            public Color32 startColor { get => m_Color; set { m_Color = value; hasColor = true; } }
            public float startLifetime { get => m_Lifetime; set { m_Lifetime = value; hasLifetime = true; } }
            public float rotation { get; set; }
            /// <summary>
            /// Stored only and never read by Emit. Unity places the particle through the shape
            /// module when this is true.
            /// </summary>
            public bool applyShapeToPosition { get; set; }
            public void ResetPosition() { hasPosition = false; }
            public void ResetVelocity() { hasVelocity = false; }
        }

        [Serializable]
        internal sealed class MainData
        {
            public bool loop = true, playOnAwake = true, prewarm;
            public float duration = 5f, simulationSpeed = 1f, gravityModifierMultiplier = 1f, startLifetimeMultiplier = 1f, startSpeedMultiplier = 1f, startSizeMultiplier = 1f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f, startDelay = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public bool useUnscaledTime;
        }

        public struct MainModule
        {
            internal MainData d;
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public bool prewarm { get => d.prewarm; set => d.prewarm = value; }
            public float duration { get => d.duration; set => d.duration = value; }
            public float simulationSpeed { get => d.simulationSpeed; set => d.simulationSpeed = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public float startLifetimeMultiplier { get => d.startLifetimeMultiplier; set => d.startLifetimeMultiplier = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public float startSpeedMultiplier { get => d.startSpeedMultiplier; set => d.startSpeedMultiplier = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public float startSizeMultiplier { get => d.startSizeMultiplier; set => d.startSizeMultiplier = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxCurve startDelay { get => d.startDelay; set => d.startDelay = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public float gravityModifierMultiplier { get => d.gravityModifierMultiplier; set => d.gravityModifierMultiplier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public bool useUnscaledTime { get => d.useUnscaledTime; set => d.useUnscaledTime = value; }
        }

        [Serializable]
        internal sealed class ModuleData
        {
            public bool enabled;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f, x, y, z, speedModifier = 1f, limit = 1f, size = 1f, strength = 1f, frequency = 0.5f;
            public MinMaxGradient color = Color.white;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, dampen, radiusThickness = 1f, arc = 360f, multiplier = 1f;
            public Vector3 scale = Vector3.one, position, rotation;
            public ParticleSystemSimulationSpace space;
            public int octaveCount = 1;
        }

        public struct EmissionModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => d.multiplier; set => d.multiplier = value; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value; }
            /// <summary>
            /// Always 0 in this stub, and no bursts can be set here. Unity reports the number of
            /// bursts that are configured.
            /// </summary>
            public int burstCount => 0;
        }
        public struct ShapeModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float arc { get => d.arc; set => d.arc = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
            public Vector3 position { get => d.position; set => d.position = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
            public MinMaxCurve speedModifier { get => d.speedModifier; set => d.speedModifier = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        }
        public struct ForceOverLifetimeModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve limit { get => d.limit; set => d.limit = value; }
            public float dampen { get => d.dampen; set => d.dampen = value; }
        }
        public struct InheritVelocityModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve curve { get => d.x; set => d.x = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
            public float sizeMultiplier { get => d.multiplier; set => d.multiplier = value; }
        }
        public struct RotationOverLifetimeModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }
        public struct NoiseModule
        {
            internal ModuleData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve strength { get => d.strength; set => d.strength = value; }
            public float frequency { get => d.frequency.constant; set => d.frequency = value; }
            public int octaveCount { get => d.octaveCount; set => d.octaveCount = value; }
        }

        private MainData m_Main = new MainData();
        private ModuleData m_Emission = new ModuleData { enabled = true }, m_Shape = new ModuleData { enabled = true }, m_Velocity = new ModuleData(),
            m_Force = new ModuleData(), m_Limit = new ModuleData(), m_Inherit = new ModuleData(), m_Color = new ModuleData(),
            m_Size = new ModuleData(), m_Rotation = new ModuleData(), m_Noise = new ModuleData();
        [NonSerialized] private readonly List<Particle> m_Particles = new List<Particle>();
        [NonSerialized] private bool m_Playing, m_Paused, m_AutoStarted;
        [NonSerialized] private float m_Time;
        private static readonly List<ParticleSystem> s_Live = new List<ParticleSystem>();

        public MainModule main => new MainModule { d = m_Main };
        public EmissionModule emission => new EmissionModule { d = m_Emission };
        public ShapeModule shape => new ShapeModule { d = m_Shape };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { d = m_Velocity };
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule { d = m_Force };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { d = m_Limit };
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule { d = m_Inherit };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = m_Color };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { d = m_Size };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { d = m_Rotation };
        public NoiseModule noise => new NoiseModule { d = m_Noise };

        public bool isPlaying => m_Playing && !m_Paused;
        public bool isPaused => m_Paused;
        public bool isStopped => !m_Playing && m_Particles.Count == 0;
        public bool isEmitting => m_Playing;
        public bool IsAlive() => m_Playing || m_Particles.Count > 0;
        /// <summary>
        /// withChildren is ignored here. Unity also counts child systems that are still alive.
        /// </summary>
        public bool IsAlive(bool withChildren) => IsAlive();
        public int particleCount => m_Particles.Count;
        public float time { get => m_Time; set => m_Time = value; }

        internal override void EngineAttached() { s_Live.Add(this); }
        internal override void EngineDetached() { s_Live.Remove(this); }

        private IEnumerable<ParticleSystem> Self(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Self(withChildren)) { p.m_Playing = true; p.m_Paused = false; } }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in Self(withChildren)) p.m_Paused = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Self(withChildren))
            {
                p.m_Playing = false; p.m_Paused = false; p.m_Time = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_Particles.Clear();
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Self(withChildren)) p.m_Particles.Clear(); }
        public void Simulate(float t) => Simulate(t, true, true);
        /// <summary>
        /// restart is ignored, so the stub advances each system from its current state by t. Unity
        /// with restart true starts the simulation over from the beginning before simulating t
        /// seconds.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart) { foreach (var p in Self(withChildren)) p.Advance(t); }

        public void Emit(int count)
        {
            // Each particle gets default EmitParams, so it starts with zero velocity at the
            // origin, or at the transform position in world space. Unity emits from the shape
            // module with the configured start speed.
            for (int i = 0; i < count; i++) Emit(new EmitParams(), 1);
        }
        public void Emit(EmitParams p, int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_Main.maxParticles; i++)
            {
                float life = p.hasLifetime ? p.startLifetime : m_Main.startLifetime.Sample() * m_Main.startLifetimeMultiplier;
                var origin = m_Main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
                m_Particles.Add(new Particle
                {
                    position = p.hasPosition ? p.position : origin,
                    velocity = p.hasVelocity ? p.velocity : Vector3.zero,
                    startLifetime = life,
                    remainingLifetime = life,
                    startSize = p.hasSize ? p.startSize : m_Main.startSize.Sample() * m_Main.startSizeMultiplier,
                    startColor = p.hasColor ? p.startColor : (Color32)m_Main.startColor.color,
                    rotation = p.rotation,
                    randomSeed = (uint)Random.Range(0, int.MaxValue)
                });
            }
        }
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);
        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(size, Math.Min(particles.Length, m_Particles.Count));
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length); i++)
                if (particles[i].remainingLifetime > 0f) m_Particles.Add(particles[i]);
        }

        /// <summary>
        /// Only ages particles and moves them along their velocity. Unlike Unity, it applies no
        /// gravity, forces, limits, noise or other module, and it emits nothing from the emission
        /// rate or bursts, so particles appear only through Emit or SetParticles.
        /// </summary>
        private void Advance(float dt)
        {
            dt *= m_Main.simulationSpeed;
            if (m_Playing && !m_Paused) m_Time += dt;
            if (m_Paused) return;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                var p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_Particles.RemoveAt(i); continue; }
                p.position += p.velocity * dt;
                m_Particles[i] = p;
            }
            if (m_Playing && !m_Main.loop && m_Time >= m_Main.duration) m_Playing = false;
        }

        internal static void StepAll(float dt)
        {
            foreach (var ps in s_Live.ToArray())
            {
                if (ps.m_Destroyed || !ps.gameObject.activeInHierarchy) continue;
                if (!ps.m_AutoStarted) { ps.m_AutoStarted = true; if (ps.m_Main.playOnAwake) ps.m_Playing = true; }
                ps.Advance(ps.m_Main.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float sortingFudge { get; set; }
    }
}
