// Stand-in for the Unity engine's rendering: shaders, materials, renderers, particles and lights keep
// the values the code sets; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f);
        public Material(Shader shader) => name = shader?.name ?? "";
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// A plain stored value here, unlike Unity, where reading material makes and returns a copy
        /// of the shared material owned by the renderer.
        /// </summary>
        public Material material { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Count;
            set { while (_positions.Count < value) _positions.Add(Vector3.zero); if (_positions.Count > value) _positions.RemoveRange(value, _positions.Count - value); }
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere, Donut }
    public enum LightType { Spot, Directional, Point }

    public class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
        }

        public sealed class MainModule
        {
            public bool loop { get; set; }
            public float duration { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; }
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; }
            public float donutRadius { get; set; }
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
        public Color color { get; set; }
    }
}
