// Stand-ins for Unity's rendering types, written for this project. They are holders: they keep
// what they are given and draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>Every shader the game asks for is there: a holder carries no code.</summary>
        public static Shader Find(string shaderName) => new Shader { name = shaderName };

        public static int PropertyToID(string propertyName)
        {
            if (!ids.TryGetValue(propertyName, out int id))
            {
                id = ids.Count + 1;
                ids[propertyName] = id;
            }
            return id;
        }
    }

    /// <summary>Keeps named colours and numbers, as the game's shaders would read them.</summary>
    public class PropertyHolder
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();

        public void SetColor(string propertyName, Color value) => SetColor(Shader.PropertyToID(propertyName), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string propertyName) => GetColor(Shader.PropertyToID(propertyName));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : Color.clear;
        public void SetFloat(string propertyName, float value) => SetFloat(Shader.PropertyToID(propertyName), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(string propertyName) => GetFloat(Shader.PropertyToID(propertyName));
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : 0f;
        public void SetVector(string propertyName, Vector4 value) => SetVector(Shader.PropertyToID(propertyName), value);
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;

        internal bool Has(int nameID) => colors.ContainsKey(nameID) || floats.ContainsKey(nameID) || vectors.ContainsKey(nameID);

        internal void CopyFrom(PropertyHolder other)
        {
            foreach (var pair in other.colors) colors[pair.Key] = pair.Value;
            foreach (var pair in other.floats) floats[pair.Key] = pair.Value;
            foreach (var pair in other.vectors) vectors[pair.Key] = pair.Value;
        }
    }

    [System.Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
    }

    public class Material : Object
    {
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int MainColor = Shader.PropertyToID("_Color");
        readonly PropertyHolder properties = new PropertyHolder();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties.CopyFrom(source.properties);
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        /// <summary>The main colour: _BaseColor in the render pipeline, _Color in the built-in one.</summary>
        public Color color
        {
            get => properties.GetColor(properties.colors.ContainsKey(BaseColor) ? BaseColor : MainColor);
            set
            {
                // Both names are written; Unity writes only the shader's main colour property, so
                // here HasProperty turns true for both after one assignment.
                properties.SetColor(BaseColor, value);
                properties.SetColor(MainColor, value);
            }
        }

        /// <summary>
        /// True only once a value for the ID has been set on this material; Unity answers from the
        /// properties its shader declares, and unset ones read 0 or clear here instead of the
        /// shader's defaults.
        /// </summary>
        public bool HasProperty(int nameID) => properties.Has(nameID);
        public bool HasProperty(string propertyName) => HasProperty(Shader.PropertyToID(propertyName));
        public Color GetColor(int nameID) => properties.GetColor(nameID);
        public Color GetColor(string propertyName) => properties.GetColor(propertyName);
        public void SetColor(int nameID, Color value) => properties.SetColor(nameID, value);
        public void SetColor(string propertyName, Color value) => properties.SetColor(propertyName, value);
        public float GetFloat(int nameID) => properties.GetFloat(nameID);
        public float GetFloat(string propertyName) => properties.GetFloat(propertyName);
        public void SetFloat(int nameID, float value) => properties.SetFloat(nameID, value);
        public void SetFloat(string propertyName, float value) => properties.SetFloat(propertyName, value);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class MaterialPropertyBlock : PropertyHolder
    {
        public void Clear()
        {
            colors.Clear();
            floats.Clear();
            vectors.Clear();
        }

        public bool isEmpty => colors.Count == 0 && floats.Count == 0 && vectors.Count == 0;
    }

    public class Renderer : Component
    {
        [SerializeField] bool enabledValue = true;
        [SerializeField] Material[] materials = new Material[0];
        MaterialPropertyBlock block;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (materials.Length == 0 || materials[0] == null) return null;
                if (!ownCopy)
                {
                    // Unity names this instance after the source with " (Instance)" appended; here
                    // the copy keeps the source's name.
                    materials[0] = new Material(materials[0]);
                    ownCopy = true;
                }
                return materials[0];
            }
            set => sharedMaterial = value;
        }
        bool ownCopy;

        public void GetSharedMaterials(List<Material> result)
        {
            result.Clear();
            result.AddRange(materials);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                block = null;
                return;
            }
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) dest.CopyFrom(block);
        }

        public bool HasPropertyBlock() => block != null && !block.isEmpty;

        /// <summary>World bounds of the mesh beside it.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || mesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3[] points = mesh.vertices;
                Vector3 min = transform.TransformPoint(points[0]), max = min;
                foreach (Vector3 p in points)
                {
                    Vector3 w = transform.TransformPoint(p);
                    min = new Vector3(Mathf.Min(min.x, w.x), Mathf.Min(min.y, w.y), Mathf.Min(min.z, w.z));
                    max = new Vector3(Mathf.Max(max.x, w.x), Mathf.Max(max.y, w.y), Mathf.Max(max.z, w.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh meshValue;

        public Mesh sharedMesh { get => meshValue; set => meshValue = value; }
        /// <summary>
        /// Same mesh as sharedMesh; Unity's mesh getter gives the filter its own copy of the shared
        /// mesh on first use.
        /// </summary>
        public Mesh mesh { get => meshValue; set => meshValue = value; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
    }

    public enum TextureWrapMode
    {
        Clamp,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    /// <summary>A holder of pixels: kept as given, drawn nowhere.</summary>
    public class Texture2D : Texture
    {
        Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mip chain arguments are ignored; the pixels are always kept as Color32
        /// values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture { get; } = White();

        static Texture2D White()
        {
            var white = new Texture2D(4, 4) { name = "UnityWhite" };
            for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
            return white;
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length && i < pixels.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>
        /// Does nothing; Unity uploads the pixels here, and with makeNoLongerReadable set, later
        /// pixel reads fail, while here they go on working.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    /// <summary>What a draw call is handed; the holder renderer keeps nothing of it.</summary>
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            layer = 0;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            matProps = null;
        }

        public Material material { get; set; }
        public int layer { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Draws nothing: there is no renderer here.</summary>
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld) { }
    }

    public static class Resources
    {
        /// <summary>The built-in meshes, as empty holders named after the asset.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// First Camera found, of any tag; Unity's Camera.main is the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindFirstObjectByType<Camera>();

        /// <summary>
        /// Defaults differ from a new Unity camera, which is perspective with a blue-grey
        /// background and an aspect taken from the screen and rect; here aspect stays 16:9 until
        /// set.
        /// </summary>
        public bool orthographic { get; set; } = true;
        /// <summary>The part of the screen it draws into, in 0..1 screen units.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 16f / 9f;
        public Color backgroundColor { get; set; } = Color.black;
    }
}
