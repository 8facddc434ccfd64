// Stand-in for Unity's ParticleSystem: its modules hold their values; nothing is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Circle = 10
    }

    public enum ParticleSystemAnimationType
    {
        WholeSheet = 0,
        SingleRow = 1
    }

    public enum ParticleSystemAnimationRowMode
    {
        Custom = 0,
        Random = 1
    }

    internal enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoConstants = 3
    }

    internal enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal sealed class State
        {
            public float duration = 5f;
            public bool loop = true;
            public bool prewarm;
            public bool playOnAwake = true;
            public MinMaxCurve startDelay = new MinMaxCurve(0f);
            public MinMaxCurve startLifetime = new MinMaxCurve(5f);
            public MinMaxCurve startSpeed = new MinMaxCurve(5f);
            public MinMaxCurve startSize = new MinMaxCurve(1f);
            public MinMaxCurve startRotation = new MinMaxCurve(0f);
            public MinMaxCurve gravityModifier = new MinMaxCurve(0f);
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public int maxParticles = 1000;
            public float simulationSpeed = 1f;
            public bool useUnscaledTime;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = new MinMaxCurve(10f);

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float radiusThickness = 1f;
            public float arc = 360f;
            public Vector3 scale = new Vector3(1f, 1f, 1f);

            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve velocityX;
            public MinMaxCurve velocityY;
            public MinMaxCurve velocityZ;

            public bool limitEnabled;
            public MinMaxCurve limit = new MinMaxCurve(1f);
            public float dampen;

            public bool forceEnabled;
            public ParticleSystemSimulationSpace forceSpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve forceX;
            public MinMaxCurve forceY;
            public MinMaxCurve forceZ;

            public bool rotationEnabled;
            public MinMaxCurve rotationZ;

            public bool sizeEnabled;
            public MinMaxCurve size = new MinMaxCurve(1f);

            public bool colorEnabled;
            public MinMaxGradient color = new MinMaxGradient(Color.white);

            public bool sheetEnabled;
            public int numTilesX = 1;
            public int numTilesY = 1;
            public ParticleSystemAnimationType animation = ParticleSystemAnimationType.WholeSheet;
            public ParticleSystemAnimationRowMode rowMode = ParticleSystemAnimationRowMode.Custom;
            public int cycleCount = 1;
        }

        internal readonly State state = new State();
        /// <summary>
        /// This starts true even when playOnAwake is false, so isPlaying reads true before any Play
        /// call, whereas Unity leaves such a system stopped until Play is called.
        /// </summary>
        private bool playing = true;
        private int emitted;

        public bool isPlaying { get { return playing; } }

        public MainModule main { get { return new MainModule(state); } }
        public EmissionModule emission { get { return new EmissionModule(state); } }
        public ShapeModule shape { get { return new ShapeModule(state); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(state); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(state); } }
        public ForceOverLifetimeModule forceOverLifetime { get { return new ForceOverLifetimeModule(state); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { return new RotationOverLifetimeModule(state); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(state); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(state); } }
        public TextureSheetAnimationModule textureSheetAnimation { get { return new TextureSheetAnimationModule(state); } }

        public void Play(bool withChildren = true)
        {
            playing = true;
            if (withChildren)
            {
                foreach (ParticleSystem child in Children())
                {
                    child.Play(false);
                }
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                emitted = 0;
            }
            if (withChildren)
            {
                foreach (ParticleSystem child in Children())
                {
                    child.Stop(false, stopBehavior);
                }
            }
        }

        public void Clear(bool withChildren = true)
        {
            emitted = 0;
            if (withChildren)
            {
                foreach (ParticleSystem child in Children())
                {
                    child.Clear(false);
                }
            }
        }

        public void Emit(int count)
        {
            // Only a private count moves here, clamped to 0..maxParticles (emitted 990 with
            // maxParticles 1000 and Emit(25) gives 1000; Emit(-5) adds 0); unlike Unity's Emit, no
            // particles are created.
            emitted = System.Math.Min(state.maxParticles, emitted + System.Math.Max(0, count));
        }

        private ParticleSystem[] Children()
        {
            if (gameObject == null)
            {
                return new ParticleSystem[0];
            }
            System.Collections.Generic.List<ParticleSystem> children = new System.Collections.Generic.List<ParticleSystem>();
            foreach (ParticleSystem system in gameObject.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (system != this)
                {
                    children.Add(system);
                }
            }
            return children.ToArray();
        }

        public struct MinMaxCurve
        {
            /// <summary>
            /// These fields and ParticleSystemCurveMode are internal here, while Unity exposes
            /// mode, constant, constantMin, constantMax, curveMultiplier and curve as public
            /// properties, so outside code cannot read a curve's values back from this stub.
            /// </summary>
            internal ParticleSystemCurveMode mode;
            internal float constant;
            internal float constantMin;
            internal float constantMax;
            internal float curveMultiplier;
            internal AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMin = constant;
                constantMax = constant;
                curveMultiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constant = max;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constant = multiplier;
                constantMin = multiplier;
                constantMax = multiplier;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// As with MinMaxCurve, Unity makes mode, color, colorMin, colorMax and gradient public
            /// properties, but here they are internal and cannot be read outside this assembly.
            /// </summary>
            internal ParticleSystemGradientMode mode;
            internal Color color;
            internal Color colorMin;
            internal Color colorMax;
            internal Gradient gradient;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                colorMin = color;
                colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                color = Color.white;
                colorMin = Color.white;
                colorMax = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        public struct MainModule
        {
            private readonly State s;

            internal MainModule(State s)
            {
                this.s = s;
            }

            public float duration { get { return s.duration; } set { s.duration = value; } }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public bool prewarm { get { return s.prewarm; } set { s.prewarm = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public MinMaxCurve startDelay { get { return s.startDelay; } set { s.startDelay = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return s.startSpeed; } set { s.startSpeed = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            public MinMaxCurve startRotation { get { return s.startRotation; } set { s.startRotation = value; } }
            public MinMaxCurve gravityModifier { get { return s.gravityModifier; } set { s.gravityModifier = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
            public float simulationSpeed { get { return s.simulationSpeed; } set { s.simulationSpeed = value; } }
            public bool useUnscaledTime { get { return s.useUnscaledTime; } set { s.useUnscaledTime = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.simulationSpace; } set { s.simulationSpace = value; } }
            public ParticleSystemScalingMode scalingMode { get { return s.scalingMode; } set { s.scalingMode = value; } }
        }

        public struct EmissionModule
        {
            private readonly State s;

            internal EmissionModule(State s)
            {
                this.s = s;
            }

            public bool enabled { get { return s.emissionEnabled; } set { s.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return s.rateOverTime; } set { s.rateOverTime = value; } }
        }

        public struct ShapeModule
        {
            private readonly State s;

            internal ShapeModule(State s)
            {
                this.s = s;
            }

            public bool enabled { get { return s.shapeEnabled; } set { s.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return s.shapeType; } set { s.shapeType = value; } }
            public float radius { get { return s.radius; } set { s.radius = value; } }
            public float radiusThickness { get { return s.radiusThickness; } set { s.radiusThickness = value; } }
            public float arc { get { return s.arc; } set { s.arc = value; } }
            public Vector3 scale { get { return s.scale; } set { s.scale = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly State s;

            internal VelocityOverLifetimeModule(State s)
            {
                this.s = s;
            }

            public bool enabled { get { return s.velocityEnabled; } set { s.velocityEnabled = value; } }
            public ParticleSystemSimulationSpace space { get { return s.velocitySpace; } set { s.velocitySpace = value; } }
            public MinMaxCurve x { get { return s.velocityX; } set { s.velocityX = value; } }
            public MinMaxCurve y { get { return s.velocityY; } set { s.velocityY = value; } }
            public MinMaxCurve z { get { return s.velocityZ; } set { s.velocityZ = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly State s;

            internal LimitVelocityOverLifetimeModule(State s)
            {
                this.s = s;
            }

            public bool enabled { get { return s.limitEnabled; } set { s.limitEnabled = value; } }
            public MinMaxCurve limit { get { return s.limit; } set { s.limit = value; } }
            public float dampen { get { return s.dampen; } set { s.dampen = value; } }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly State s;

            internal ForceOverLifetimeModule(State s)
            {
                this.s = s;
            }

            public bool enabled { get { return s.forceEnabled; } set { s.forceEnabled = value; } }
            public ParticleSystemSimulationSpace space { get { return s.forceSpace; } set { s.forceSpace = value; } }
            public MinMaxCurve x { get { return s.forceX; } set { s.forceX = value; } }
            public MinMaxCurve y { get { return s.forceY; } set { s.forceY = value; } }
            public MinMaxCurve z { get { return s.forceZ; } set { s.forceZ = value; } }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly State s;

            internal RotationOverLifetimeModule(State s)
            {
                this.s = s;
            }

            public bool enabled { get { return s.rotationEnabled; } set { s.rotationEnabled = value; } }
            public MinMaxCurve z { get { return s.rotationZ; } set { s.rotationZ = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly State s;

            internal SizeOverLifetimeModule(State s)
            {
                this.s = s;
            }

            public bool enabled { get { return s.sizeEnabled; } set { s.sizeEnabled = value; } }
            public MinMaxCurve size { get { return s.size; } set { s.size = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly State s;

            internal ColorOverLifetimeModule(State s)
            {
                this.s = s;
            }

            public bool enabled { get { return s.colorEnabled; } set { s.colorEnabled = value; } }
            public MinMaxGradient color { get { return s.color; } set { s.color = value; } }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly State s;

            internal TextureSheetAnimationModule(State s)
            {
                this.s = s;
            }

            public bool enabled { get { return s.sheetEnabled; } set { s.sheetEnabled = value; } }
            public int numTilesX { get { return s.numTilesX; } set { s.numTilesX = value; } }
            public int numTilesY { get { return s.numTilesY; } set { s.numTilesY = value; } }
            public ParticleSystemAnimationType animation { get { return s.animation; } set { s.animation = value; } }
            public ParticleSystemAnimationRowMode rowMode { get { return s.rowMode; } set { s.rowMode = value; } }
            public int cycleCount { get { return s.cycleCount; } set { s.cycleCount = value; } }
        }
    }
}
