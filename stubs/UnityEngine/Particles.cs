// Stand-ins for Unity's particle system, written for this project: a holder that keeps its
// settings and counts the particles it was given until their lifetime runs out; it draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
    }

    public enum ParticleSystemSimulationSpace
    {
        World,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        readonly List<float> expiries = new List<float>();
        internal bool playing;
        internal bool playOnAwake = true;
        internal bool loop = true;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal int maxParticles = 1000;
        internal float startSpeed = 5f;
        internal float gravityModifier;

        public MainModule main => new MainModule(this);
        /// <summary>
        /// These four modules are new structs that keep nothing, so a value set on them, such as
        /// enabled, size or color, is lost; Unity's module structs write through to the system.
        /// </summary>
        public EmissionModule emission => new EmissionModule();
        public ShapeModule shape => new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule();

        public int particleCount
        {
            get
            {
                expiries.RemoveAll(t => t <= Time.time);
                return expiries.Count;
            }
        }

        public bool isPlaying => playing;

        public void Play() => playing = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) expiries.Clear();
        }

        /// <summary>
        /// Only startLifetime is used here; the position, velocity, colour and size in the
        /// parameters, which Unity applies to each particle, are dropped.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particleCount < maxParticles; i++) expiries.Add(Time.time + emitParams.startLifetime);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
        }

        public struct MinMaxCurve
        {
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, null);

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public MinMaxCurve startSpeed { get => new MinMaxCurve(system.startSpeed, null); set => system.startSpeed = value.curveMultiplier; }
            public MinMaxCurve gravityModifier { get => new MinMaxCurve(system.gravityModifier, null); set => system.gravityModifier = value.curveMultiplier; }
        }

        public struct EmissionModule
        {
            public bool enabled { get; set; }
        }

        public struct ShapeModule
        {
            public bool enabled { get; set; }
        }

        public struct SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public struct ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public Gradient color { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public class AnimationCurve
    {
        /// <summary>
        /// Returns a curve with no keys, while Unity's Linear gives a curve with a key at each end.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public class Gradient
    {
        /// <summary>
        /// Keeps nothing, unlike Unity, whose Gradient stores the keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
        public Color color;
        public float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
        public float alpha;
        public float time;
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color32(Color c) => new Color32(
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
    }
}
