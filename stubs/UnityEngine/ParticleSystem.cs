// Stand-in for the Unity engine's particle system (not the real UnityEngine): it keeps the settings
// of the modules CyreRa sets and whether it plays; no particle is ever simulated or drawn.
namespace UnityEngine;

public enum ParticleSystemStopBehavior
{
    StopEmittingAndClear,
    StopEmitting
}

public enum ParticleSystemSimulationSpace
{
    Local,
    World
}

public enum ParticleSystemShapeType
{
    Sphere
}

public enum ParticleSystemAnimationType
{
    WholeSheet
}

public enum ParticleSystemRenderMode
{
    Billboard
}

public class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode;
}

[RequireComponent(typeof(ParticleSystemRenderer))]
public class ParticleSystem : Component
{
    // The modules' settings live here, so a module handed out by value still sets this system.
    private bool m_playing = true;
    private bool m_loop = true;
    /// <summary>
    /// This is only stored. The system counts as playing from creation whatever this says, whereas
    /// Unity does not start a system with playOnAwake off until Play is called.
    /// </summary>
    private bool m_playOnAwake = true;
    private ParticleSystemSimulationSpace m_simulationSpace;
    private int m_maxParticles = 1000;
    private MinMaxCurve m_startSpeed = 5f;
    private MinMaxGradient m_startColor = Color.white;
    private MinMaxCurve m_startLifetime = 5f;
    private MinMaxCurve m_startSize = 1f;
    private MinMaxCurve m_gravityModifier;
    private MinMaxCurve m_rateOverTime = 10f;
    private MinMaxCurve m_rateOverDistance;
    /// <summary>
    /// This defaults to Sphere, the only value here. A new Unity system starts with a Cone shape.
    /// </summary>
    private ParticleSystemShapeType m_shapeType;
    private float m_shapeRadius = 1f;
    private bool m_colorOverLifetimeEnabled;
    private MinMaxGradient m_colorOverLifetime = Color.white;
    private bool m_sheetEnabled;
    private int m_tilesX = 1;
    private int m_tilesY = 1;
    private ParticleSystemAnimationType m_sheetAnimation;
    private MinMaxCurve m_frameOverTime;
    private int m_cycleCount = 1;

    /// <summary>
    /// Only Play and Stop change this. With loop off, a system stays playing forever here, whereas
    /// Unity stops it once its duration has passed and its particles have died.
    /// </summary>
    public bool isPlaying => m_playing;

    public MainModule main => new(this);

    public EmissionModule emission => new(this);

    public ShapeModule shape => new(this);

    public ColorOverLifetimeModule colorOverLifetime => new(this);

    public TextureSheetAnimationModule textureSheetAnimation => new(this);

    public void Play() => m_playing = true;

    /// <summary>
    /// Both arguments are ignored. Child systems keep playing and no particles are cleared, whereas
    /// Unity stops children when withChildren is true.
    /// </summary>
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => m_playing = false;

    public struct MinMaxCurve
    {
        public float constantMin;
        public float constantMax;

        public MinMaxCurve(float constant) : this(constant, constant)
        {
        }

        public MinMaxCurve(float min, float max)
        {
            constantMin = min;
            constantMax = max;
        }

        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    public struct MinMaxGradient
    {
        public Color colorMin;
        public Color colorMax;
        public Gradient gradient;

        public MinMaxGradient(Color color) : this(color, color)
        {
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

        public static implicit operator MinMaxGradient(Color color) => new(color);
    }

    public readonly struct MainModule
    {
        private readonly ParticleSystem m_system;

        internal MainModule(ParticleSystem system) => m_system = system;

        public bool loop { get => m_system.m_loop; set => m_system.m_loop = value; }
        public bool playOnAwake { get => m_system.m_playOnAwake; set => m_system.m_playOnAwake = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => m_system.m_simulationSpace; set => m_system.m_simulationSpace = value; }
        public int maxParticles { get => m_system.m_maxParticles; set => m_system.m_maxParticles = value; }
        public MinMaxCurve startSpeed { get => m_system.m_startSpeed; set => m_system.m_startSpeed = value; }
        public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
        public MinMaxCurve startLifetime { get => m_system.m_startLifetime; set => m_system.m_startLifetime = value; }
        public MinMaxCurve startSize { get => m_system.m_startSize; set => m_system.m_startSize = value; }
        public MinMaxCurve gravityModifier { get => m_system.m_gravityModifier; set => m_system.m_gravityModifier = value; }
    }

    public readonly struct EmissionModule
    {
        private readonly ParticleSystem m_system;

        internal EmissionModule(ParticleSystem system) => m_system = system;

        public MinMaxCurve rateOverTime { get => m_system.m_rateOverTime; set => m_system.m_rateOverTime = value; }
        public MinMaxCurve rateOverDistance { get => m_system.m_rateOverDistance; set => m_system.m_rateOverDistance = value; }
    }

    public readonly struct ShapeModule
    {
        private readonly ParticleSystem m_system;

        internal ShapeModule(ParticleSystem system) => m_system = system;

        public ParticleSystemShapeType shapeType { get => m_system.m_shapeType; set => m_system.m_shapeType = value; }
        public float radius { get => m_system.m_shapeRadius; set => m_system.m_shapeRadius = value; }
    }

    public readonly struct ColorOverLifetimeModule
    {
        private readonly ParticleSystem m_system;

        internal ColorOverLifetimeModule(ParticleSystem system) => m_system = system;

        public bool enabled { get => m_system.m_colorOverLifetimeEnabled; set => m_system.m_colorOverLifetimeEnabled = value; }
        public MinMaxGradient color { get => m_system.m_colorOverLifetime; set => m_system.m_colorOverLifetime = value; }
    }

    public readonly struct TextureSheetAnimationModule
    {
        private readonly ParticleSystem m_system;

        internal TextureSheetAnimationModule(ParticleSystem system) => m_system = system;

        public bool enabled { get => m_system.m_sheetEnabled; set => m_system.m_sheetEnabled = value; }
        public int numTilesX { get => m_system.m_tilesX; set => m_system.m_tilesX = value; }
        public int numTilesY { get => m_system.m_tilesY; set => m_system.m_tilesY = value; }
        public ParticleSystemAnimationType animation { get => m_system.m_sheetAnimation; set => m_system.m_sheetAnimation = value; }
        public MinMaxCurve frameOverTime { get => m_system.m_frameOverTime; set => m_system.m_frameOverTime = value; }
        public int cycleCount { get => m_system.m_cycleCount; set => m_system.m_cycleCount = value; }
    }
}
