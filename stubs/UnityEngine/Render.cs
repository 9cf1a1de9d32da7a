// Stand-in for Unity's renderers, MeshFilter and ParticleSystem (plain: nothing is drawn; particles are held in a list).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set { mats = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // The same as the shared ones here.
        public Material material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get { return sharedMaterials; }
            set { sharedMaterials = value; }
        }

        // The world box of the mesh it draws.
        public Bounds bounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                return WorldBox(f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // The same as sharedMesh here.
        public Mesh mesh
        {
            get { return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public partial class ParticleSystem : Component
    {
        readonly List<Particle> particles = new List<Particle>();
        ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;

        public partial struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
        }

        public partial struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return system.space; }
                set { system.space = value; }
            }
        }

        public partial struct EmitParams
        {
            bool lifetimeSet;
            float lifetime;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }

            public float startLifetime
            {
                get { return lifetime; }
                set { lifetime = value; lifetimeSet = true; }
            }

            /// <summary>
            /// An unset startLifetime gives 1 here, whereas Unity falls back to the system's
            /// main-module start lifetime.
            /// </summary>
            internal float Lifetime { get { return lifetimeSet ? lifetime : 1f; } }
        }

        public MainModule main { get { return new MainModule(this); } }

        public int particleCount { get { return particles.Count; } }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, this.particles.Count);
            this.particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles) { SetParticles(particles, particles.Length); }

        // Keeps only those still alive.
        public void SetParticles(Particle[] particles, int size)
        {
            this.particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
                if (particles[i].remainingLifetime > 0f) this.particles.Add(particles[i]);
        }

        /// <summary>
        /// Empty, so no particles are added, unlike Unity, which emits count particles from the
        /// system's settings.
        /// </summary>
        public void Emit(int count) { }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var p = new Particle();
                p.position = emitParams.position;
                p.velocity = emitParams.velocity;
                p.startSize = emitParams.startSize;
                p.startLifetime = emitParams.Lifetime;
                p.remainingLifetime = emitParams.Lifetime;
                particles.Add(p);
            }
        }

        public void Clear() { particles.Clear(); }

        // The frame loop ages them; the dead ones go.
        internal void Age(float dt)
        {
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                // Only lifetime runs down here; position is never advanced by velocity, unlike
                // Unity's simulation, which moves each particle.
                p.remainingLifetime -= dt;
                if (p.remainingLifetime > 0f) particles[i] = p;
                else particles.RemoveAt(i);
            }
        }
    }
}
