// Stand-in for the Unity engine's cameras, renderers, lights, materials and textures. Nothing is
// drawn: each keeps the values set on it, the camera projects points as a perspective camera does,
// and a texture reads a PNG's size.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView = 60f;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        /// <summary>Screen pixels (y up) and, in z, the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = Screen.height / 2f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(Screen.width / 2f + local.x * focal / local.z, Screen.height / 2f + local.y * focal / local.z, local.z);
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        /// <summary>The mesh's box in the object's own space.</summary>
        public Bounds localBounds;

        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        /// <summary>The box in world space (rotation ignored).</summary>
        public Bounds bounds => new Bounds(transform.TransformPoint(localBounds.center), localBounds.size);
    }

    public class MeshRenderer : Renderer { }

    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace = true;
        public bool generateLightingData;
        public LineAlignment alignment;
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1f, endWidth = 1f;

        public int positionCount
        {
            get => m_positions.Length;
            set => System.Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class Shader : Object
    {
        // The shaders a build of the game ships; any other name is not found.
        private static readonly string[] s_builtIn = { "Standard", "Sprites/Default", "UI/Default" };
        private static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (System.Array.IndexOf(s_builtIn, name) < 0) return null;
            if (!s_loaded.TryGetValue(name, out Shader shader)) s_loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Takes a PNG's size from its header; any other data is refused.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}
