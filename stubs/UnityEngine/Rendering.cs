// Stand-in for the Unity engine (UnityEngine): shaders, materials, textures, meshes, renderers and lights.
// Nothing is drawn: these hold what a renderer would draw, and compute the bounds the engine computes.
// PNG decoding is handed to the StbImageSharp package.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum CullMode
    {
        Off = 0
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    /// <summary>Only the built-in render pipeline's shaders exist, each with the properties it declares.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Standard", new[] { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "Legacy Shaders/Particles/Additive", new[] { "_TintColor", "_MainTex" } },
            { "Particles/Standard Unlit", new[] { "_MainTex", "_Color", "_EmissionColor", "_Cull" } }
        };

        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>(StringComparer.Ordinal);
        internal string[] Properties = new string[0];

        /// <summary>
        /// Only the six names in BuiltIn are found here, each created once and then reused; Unity's
        /// Shader.Find also finds any other shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            string[] properties;
            if (name == null || !BuiltIn.TryGetValue(name, out properties)) { return null; }

            Shader shader;
            if (!Loaded.TryGetValue(name, out shader) || shader == null)
            {
                shader = new Shader { name = name, Properties = properties };
                Loaded[name] = shader;
            }
            return shader;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly HashSet<string> _keywords = new HashSet<string>(StringComparer.Ordinal);

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<string, object> value in source._values) { _values[value.Key] = value.Value; }
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }

        public Color color
        {
            get { object value; return _values.TryGetValue("_Color", out value) ? (Color)value : Color.white; }
            set { _values["_Color"] = value; }
        }

        public bool HasProperty(string propertyName)
        {
            return shader != null && shader.Properties.Contains(propertyName);
        }

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void SetColor(string propertyName, Color value) { _values[propertyName] = value; }
        public void SetTexture(string propertyName, Texture2D value) { _values[propertyName] = value; }
        public void SetInt(string propertyName, int value) { _values[propertyName] = value; }

        public Texture2D GetTexture(string propertyName)
        {
            object value;
            return _values.TryGetValue(propertyName, out value) ? value as Texture2D : null;
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    /// <summary>Pixels are kept bottom row first, as the engine keeps them.</summary>
    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;
        private bool _readable = true;

        /// <summary>
        /// The format and mipChain arguments are ignored here; Unity creates the texture in the
        /// given format, with a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            _pixels = new Color32[newWidth * newHeight];
        }

        public Color32[] GetPixels32()
        {
            if (!_readable) { throw new InvalidOperationException("Texture '" + name + "' is not readable."); }
            return (Color32[])_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
            {
                throw new ArgumentException("SetPixels32 needs " + _pixels.Length + " pixels for a " + width + "x" + height + " texture.");
            }
            _pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// Here Apply only records makeNoLongerReadable; Unity also uploads the pixels to the GPU
        /// and, with updateMipmaps, rebuilds the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) { _readable = false; }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes an image file into the texture, resizing it; false when the data is not an image.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            ImageResult image;
            try
            {
                // StbImageSharp decodes more formats than the PNG and JPG data that Unity's
                // LoadImage accepts, so this stub loads some files that Unity would reject.
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Width <= 0 || image.Height <= 0) { return false; }

            Color32[] pixels = new Color32[image.Width * image.Height];
            for (int row = 0; row < image.Height; row++)
            {
                int source = (image.Height - 1 - row) * image.Width * 4;
                for (int column = 0; column < image.Width; column++, source += 4)
                {
                    pixels[row * image.Width + column] = new Color32(image.Data[source], image.Data[source + 1], image.Data[source + 2], image.Data[source + 3]);
                }
            }
            texture.Resize(image.Width, image.Height);
            texture.SetPixels32(pixels);
            return true;
        }
    }

    public sealed class Mesh : Object
    {
        private List<Vector3> _vertices = new List<Vector3>();
        private List<Vector3> _normals = new List<Vector3>();
        private List<Vector2> _uvs = new List<Vector2>();
        private List<int> _triangles = new List<int>();

        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here; in Unity a mesh imported without Read/Write enabled reports false.
        /// </summary>
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return _vertices.Count; } }

        public void SetVertices(List<Vector3> inVertices) { _vertices = new List<Vector3>(inVertices); }
        public void SetNormals(List<Vector3> inNormals) { _normals = new List<Vector3>(inNormals); }
        /// <summary>
        /// The channel is ignored, so every call replaces the one UV set; Unity stores each channel
        /// separately.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { _uvs = new List<Vector2>(uvs); }

        /// <summary>
        /// The submesh is ignored, so every call replaces the whole index list, where Unity sets
        /// only that submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            if (triangles.Count % 3 != 0 || triangles.Any(i => i < 0 || i >= _vertices.Count))
            {
                throw new ArgumentException("Mesh triangles must come in threes and index existing vertices.");
            }
            _triangles = new List<int>(triangles);
            if (calculateBounds) { RecalculateBounds(); }
        }

        public void RecalculateBounds()
        {
            if (_vertices.Count == 0) { bounds = default(Bounds); return; }
            Bounds result = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 vertex in _vertices) { result.Encapsulate(vertex); }
            bounds = result;
        }

        /// <summary>Each vertex gets the normalized sum of the face normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[_vertices.Count];
            for (int i = 0; i + 2 < _triangles.Count; i += 3)
            {
                Vector3 a = _vertices[_triangles[i]];
                Vector3 face = Vector3.Cross(_vertices[_triangles[i + 1]] - a, _vertices[_triangles[i + 2]] - a);
                for (int corner = 0; corner < 3; corner++) { sums[_triangles[i + corner]] += face; }
            }
            _normals = sums.Select(n => n.normalized).ToList();
        }

        internal static Mesh CreateUnitCube()
        {
            Mesh cube = new Mesh { name = "Cube" };
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward, Vector3.right * -1f, Vector3.down, Vector3.back };
            foreach (Vector3 normal in axes)
            {
                Vector3 u = Math.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(normal, u);
                int start = vertices.Count;
                vertices.Add((normal - u - v) * 0.5f);
                vertices.Add((normal + u - v) * 0.5f);
                vertices.Add((normal + u + v) * 0.5f);
                vertices.Add((normal - u + v) * 0.5f);
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            cube.SetVertices(vertices);
            cube.SetTriangles(triangles, 0, true);
            cube.RecalculateNormals();
            return cube;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private bool _enabled = true;

        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }

        /// <summary>The mesh's own box, in the renderer's local space.</summary>
        public virtual Bounds localBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default(Bounds);
            }
        }

        /// <summary>The world-aligned box around the local box taken into world space.</summary>
        public virtual Bounds bounds
        {
            get { return Bounds.Transformed(localBounds, transform); }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public enum LineAlignment
    {
        View = 0
    }

    public enum LineTextureMode
    {
        Stretch = 0
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get { return _positions.Length; }
            set { Array.Resize(ref _positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            _positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return _positions[index];
        }

        public override Bounds bounds
        {
            get
            {
                if (_positions.Length == 0) { return new Bounds(transform.position, Vector3.zero); }
                Bounds result = new Bounds(Point(0), Vector3.zero);
                for (int i = 1; i < _positions.Length; i++) { result.Encapsulate(Point(i)); }
                return result;
            }
        }

        private Vector3 Point(int index)
        {
            return useWorldSpace ? _positions[index] : transform.TransformPoint(_positions[index]);
        }
    }

    public enum LightType
    {
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
        public LightShadows shadows { get; set; }
    }
}
