// Stand-in for the Unity engine's particle system (UnityEngine): the modules and values the plugin sets,
// and Emit/Play/Stop over a particle count (each particle lives its start lifetime). No drawing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    public sealed class ParticleSystemRenderer : Component { }

    /// <summary>Modules are handed out by reference, so writing to one writes through to its system.</summary>
    public sealed class ParticleSystem : Component
    {
        private readonly List<float> _births = new List<float>();
        private bool _stopped;
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public TrailModule trails { get; } = new TrailModule();
        public Module forceOverLifetime { get; } = new Module();
        public Module noise { get; } = new Module();
        public Module lights { get; } = new Module();
        public Module subEmitters { get; } = new Module();
        public Module collision { get; } = new Module();
        public Module trigger { get; } = new Module();
        /// <summary>
        /// isPlaying is true from creation until Stop, even when playOnAwake is off. Unity reports
        /// such a system as not playing until Play is called.
        /// </summary>
        public bool isPlaying => !_stopped;
        public bool isEmitting => !_stopped && emission.enabled;
        /// <summary>
        /// Only Emit adds particles, and each one is dropped once the upper start-lifetime constant
        /// has passed since its birth. With startLifetime 5, a particle emitted at time 1 is gone
        /// at time 6. Unlike Unity, a playing system never emits on its own from rateOverTime, and
        /// lifetimes are not picked between the two constants.
        /// </summary>
        public int particleCount
        {
            get
            {
                _births.RemoveAll(born => Time.time - born >= main.startLifetime.constantMax);
                return _births.Count;
            }
        }
        public void Emit(int count)
        {
            for (int i = 0; i < count && particleCount < main.maxParticles; i++)
                _births.Add(Time.time);
        }
        public void Play() => _stopped = false;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                system._stopped = true;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                    system._births.Clear();
            }
        }

        public class Module
        {
            public bool enabled;
        }

        public sealed class MainModule
        {
            public bool loop = true, prewarm, startSize3D, playOnAwake = true;
            public float duration = 5f;
            public int maxParticles = 1000;
            public MinMaxCurve startDelay, startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public ParticleSystemStopAction stopAction;
            public float startLifetimeMultiplier { get => startLifetime.constantMax; set => startLifetime = startLifetime.Scaled(value); }
            public float startSizeMultiplier { get => startSize.constantMax; set => startSize = startSize.Scaled(value); }
        }

        public sealed class EmissionModule : Module
        {
            public MinMaxCurve rateOverTime = 10f, rateOverDistance;
            private Burst[] _bursts = new Burst[0];
            public EmissionModule() { enabled = true; }
            /// <summary>
            /// The bursts are stored but never read, so they emit nothing here, unlike in Unity.
            /// </summary>
            public void SetBursts(Burst[] bursts) => _bursts = (Burst[])bursts.Clone();
        }

        public sealed class ShapeModule : Module
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f;
            public Vector3 position, rotation, scale = Vector3.one;
            public ShapeModule() { enabled = true; }
        }

        public sealed class VelocityOverLifetimeModule : Module
        {
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, radial;
        }

        public sealed class ColorOverLifetimeModule : Module
        {
            public MinMaxGradient color = Color.white;
        }

        public sealed class TrailModule : Module
        {
            public bool inheritParticleColor;
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>The multiplier is the upper constant; setting it scales both.</summary>
            internal MinMaxCurve Scaled(float max) => constantMax == 0f ? new MinMaxCurve(max) : new MinMaxCurve(constantMin * max / constantMax, max);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }
    }
}
