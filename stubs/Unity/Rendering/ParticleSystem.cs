// Stand-in for UnityEngine's ParticleSystem and ParticleSystemRenderer (the engine is not available here): plain —
// the modules hold their values, Play/Stop/Emit record state and Emit puts particles in a list that
// GetParticles/SetParticles read and write; nothing simulates or draws them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, ConeVolume = 8, Circle = 10 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    public sealed class ParticleSystem : Component
    {
        // module values
        float m_Duration = 5f;
        bool m_Loop = true;
        bool m_PlayOnAwake = true;
        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_GravityModifier = 0f;
        MinMaxGradient m_StartColor = Color.white;
        ParticleSystemSimulationSpace m_SimulationSpace;
        int m_MaxParticles = 1000;
        bool m_EmissionEnabled = true;
        MinMaxCurve m_RateOverTime = 10f;
        bool m_ShapeEnabled = true;
        ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        float m_ShapeRadius = 1f, m_ShapeAngle = 25f, m_ShapeLength = 5f;
        Vector3 m_ShapeRotation;
        bool m_SizeOverLifetimeEnabled;
        MinMaxCurve m_SizeOverLifetime = 1f;
        bool m_ColorOverLifetimeEnabled;
        MinMaxGradient m_ColorOverLifetime = Color.white;

        List<Particle> m_Particles = new List<Particle>();
        bool m_Playing;
        bool m_Emitting;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public bool isPlaying => m_Playing;

        void Awake()
        {
            // The engine adds a ParticleSystemRenderer together with the ParticleSystem.
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (m_PlayOnAwake) Play();
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            m_Playing = true;
            // In Unity, Play also plays child systems and then spawns particles over time at
            // emission.rateOverTime; here withChildren is ignored and only the flags change, so no
            // particle appears until Emit is called.
            m_Emitting = true;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // withChildren is ignored, and nothing ages particles here, so after StopEmitting they
            // stay, and isPlaying stays true, until Clear, SetParticles or a StopEmittingAndClear;
            // in Unity they live out their lifetime.
            m_Emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                m_Particles.Clear();
                m_Playing = false;
            }
            else if (m_Particles.Count == 0)
            {
                m_Playing = false;
            }
        }

        public void Clear() => m_Particles.Clear();

        public void Emit(int count)
        {
            // Unlike Unity, which places each particle on the shape module and sends it off at
            // startSpeed, every particle here starts at the transform's position with zero
            // velocity, whatever the shape, speed or simulation space.
            Vector3 origin = transform.position;
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
            {
                float life = m_StartLifetime.Pick();
                m_Particles.Add(new Particle
                {
                    position = origin,
                    velocity = Vector3.zero,
                    startLifetime = life,
                    remainingLifetime = life,
                    startSize = m_StartSize.Pick(),
                    startColor = m_StartColor.Pick()
                });
            }
            m_Playing = true;
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_Particles.Count);
            for (int i = 0; i < n; i++) particles[i] = m_Particles[i];
            return n;
        }

        /// <summary>Replaces the live particles; those with no lifetime left are gone.</summary>
        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
                if (particles[i].remainingLifetime > 0f) m_Particles.Add(particles[i]);
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float remainingLifetime;
            public float startLifetime;
            public float startSize;
            public Color32 startColor;
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                constantMin = constantMax = constant;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public float constant => constantMax;

            /// <summary>
            /// Curve mode always reads the curve at time 0, where Unity samples it at the system's
            /// current point in its duration; the random two-constant case matches Unity.
            /// </summary>
            internal float Pick() => curve != null ? curveMultiplier * curve.Evaluate(0f) : constantMin + (constantMax - constantMin) * Random.value;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                colorMin = colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                colorMin = colorMax = Color.white;
                this.gradient = gradient;
            }

            public Color color => colorMax;

            /// <summary>
            /// As with MinMaxCurve.Pick, a gradient is always read at time 0 rather than at the
            /// system's current point in its duration.
            /// </summary>
            internal Color Pick() => gradient != null ? gradient.Evaluate(0f) : Color.Lerp(colorMin, colorMax, Random.value);

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system) { m_System = system; }

            public float duration { get => m_System.m_Duration; set => m_System.m_Duration = value; }
            public bool loop { get => m_System.m_Loop; set => m_System.m_Loop = value; }
            public bool playOnAwake { get => m_System.m_PlayOnAwake; set => m_System.m_PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => m_System.m_StartLifetime; set => m_System.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => m_System.m_StartSpeed; set => m_System.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => m_System.m_StartSize; set => m_System.m_StartSize = value; }
            public MinMaxCurve gravityModifier { get => m_System.m_GravityModifier; set => m_System.m_GravityModifier = value; }
            public MinMaxGradient startColor { get => m_System.m_StartColor; set => m_System.m_StartColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_SimulationSpace; set => m_System.m_SimulationSpace = value; }
            public int maxParticles { get => m_System.m_MaxParticles; set => m_System.m_MaxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get => m_System.m_EmissionEnabled; set => m_System.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_System.m_RateOverTime; set => m_System.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get => m_System.m_ShapeEnabled; set => m_System.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_System.m_ShapeType; set => m_System.m_ShapeType = value; }
            public float radius { get => m_System.m_ShapeRadius; set => m_System.m_ShapeRadius = value; }
            public float angle { get => m_System.m_ShapeAngle; set => m_System.m_ShapeAngle = value; }
            public float length { get => m_System.m_ShapeLength; set => m_System.m_ShapeLength = value; }
            public Vector3 rotation { get => m_System.m_ShapeRotation; set => m_System.m_ShapeRotation = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_System;

            internal SizeOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get => m_System.m_SizeOverLifetimeEnabled; set => m_System.m_SizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => m_System.m_SizeOverLifetime; set => m_System.m_SizeOverLifetime = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_System;

            internal ColorOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get => m_System.m_ColorOverLifetimeEnabled; set => m_System.m_ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_System.m_ColorOverLifetime; set => m_System.m_ColorOverLifetime = value; }
        }

        internal override Component CloneComponent()
        {
            var c = (ParticleSystem)base.CloneComponent();
            c.m_Particles = new List<Particle>(m_Particles);
            return c;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }
}
