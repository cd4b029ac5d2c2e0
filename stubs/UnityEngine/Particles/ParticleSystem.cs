// Stand-in for the game engine (UnityEngine particle module): particle systems holding their module settings, play state and the particles set on them (no simulation).
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemStopAction
    {
        None = 0,
        Disable = 1,
        Destroy = 2,
        Callback = 3
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5
    }

    public class ParticleSystem : Component
    {
        private bool emissionEnabled = true;
        private Transform customSpace;
        private bool playOnAwake = true;
        private ParticleSystemSimulationSpace space;
        private ParticleSystemStopAction stopAction;
        private bool loop = true;
        private int maxParticles = 1000;
        /// <summary>
        /// Particles stay exactly as set: unlike Unity, nothing here ever moves them, ages them or
        /// removes dead ones.
        /// </summary>
        private Particle[] particles = Array.Empty<Particle>();

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public uint randomSeed { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }

            /// <summary>
            /// Both getters return the start values and ignore the system, while Unity applies the
            /// system's size and color modules, over lifetime and by speed.
            /// </summary>
            public Vector3 GetCurrentSize3D(ParticleSystem system) => startSize3D;
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system) => this.system = system;

            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            public Transform customSimulationSpace { get => system.customSpace; set => system.customSpace = value; }
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.space; set => system.space = value; }
            public ParticleSystemStopAction stopAction { get => system.stopAction; set => system.stopAction = value; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }

        /// <summary>
        /// withChildren is ignored here and in Pause, Stop and Clear, while Unity applies these
        /// calls to child systems as well.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            isPlaying = true;
            isPaused = false;
        }

        public void Pause(bool withChildren = true)
        {
            isPlaying = false;
            isPaused = true;
        }

        /// <summary>
        /// stopAction is only stored, while Unity disables, destroys or calls back once a stopped
        /// system's particles are all gone.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            isPaused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                Clear(withChildren);
            }
        }

        public bool IsAlive() => isPlaying || particles.Length > 0;

        public void Clear(bool withChildren = true)
        {
            particles = Array.Empty<Particle>();
        }

        public void SetParticles(Particle[] source, int size)
        {
            particles = new Particle[Math.Max(0, Math.Min(Math.Min(size, source.Length), maxParticles))];
            Array.Copy(source, particles, particles.Length);
        }

        public int GetParticles(Particle[] result)
        {
            int count = Math.Min(result.Length, particles.Length);
            Array.Copy(particles, result, count);
            return count;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
    }
}
