// Stand-in for the Unity engine: shaders, materials, textures, meshes, renderers, lights and render
// settings. It draws nothing: these are plain holders that keep what the game sets. Meshes hold
// real data, because the game reads them back and ray casts hit them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    /// <summary>
    /// Find returns a new holder for any name, unlike Unity, which returns null when no shader of
    /// that name exists.
    /// </summary>
    public class Shader : Object
    {
        /// <summary>Never null: a holder with that name.</summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    /// <summary>Keeps the colours, floats, textures and keywords set on it.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();

        internal readonly Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Texture mainTexture { get { return textures.TryGetValue("_MainTex", out Texture t) ? t : null; } set { SetTexture("_MainTex", value); } }

        /// <summary>Every property counts as present (the stand-in's shaders take anything).</summary>
        public bool HasProperty(string name) { return true; }
        public void SetColor(string name, Color c) { colors[name] = c; }
        public void SetFloat(string name, float v) { floats[name] = v; }
        public void SetTexture(string name, Texture t) { textures[name] = t; }
        public void EnableKeyword(string k) { keywords.Add(k); }
    }

    public class Texture : Object
    {
        internal int width, height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Keeps its pixels (bottom row first), so they can be read back.</summary>
    public class Texture2D : Texture
    {
        readonly Color32[] pixels;
        internal readonly TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and no mip levels are kept, while Unity allocates a mip chain when
        /// it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c;
        }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// Does nothing here; in Unity, Apply uploads pixel changes to the GPU, and they are not
        /// drawn without it.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    /// <summary>Vertices, triangles, normals and uvs; bounds follow the vertices.</summary>
    public class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0];
        internal Vector3[] norms = new Vector3[0];
        internal Vector2[] uvs = new Vector2[0];
        internal int[] tris = new int[0];
        internal Vector3 boundsMin, boundsMax;
        /// <summary>Bumped whenever vertices or triangles change (ray casts rebuild their tree then).</summary>
        internal int version;
        internal TriangleTree tree;

        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;

        /// <summary>A copy of the vertices; setting them also refits the bounds.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { verts = (Vector3[])value.Clone(); version++; RecalculateBounds(); }
        }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvs.Clone(); } set { uvs = (Vector2[])value.Clone(); } }
        /// <summary>
        /// Indices are not checked against the vertex count; Unity rejects a triangle array that
        /// refers to vertices that do not exist and reports an error.
        /// </summary>
        public int[] triangles { get { return (int[])tris.Clone(); } set { tris = (int[])value.Clone(); version++; } }

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { norms = n.ToArray(); }
        /// <summary>
        /// Only channel 0 is kept and other channels are dropped without notice; Unity stores UVs
        /// in several channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uvs = u.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored and all triangles go into one list, while Unity keeps
        /// triangles separately for each submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { tris = t.ToArray(); version++; }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; tris = new int[0];
            version++;
            boundsMin = boundsMax = Vector3.zero;
        }

        /// <summary>Smooth normals: each vertex gets the normalised sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { boundsMin = boundsMax = Vector3.zero; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts)
            {
                if (v.x < lo.x) lo.x = v.x; if (v.y < lo.y) lo.y = v.y; if (v.z < lo.z) lo.z = v.z;
                if (v.x > hi.x) hi.x = v.x; if (v.y > hi.y) hi.y = v.y; if (v.z > hi.z) hi.z = v.z;
            }
            boundsMin = lo; boundsMax = hi;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Ray casts hit the triangles of its mesh.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    /// <summary>The small built-in meshes of CreatePrimitive (shared, as the engine shares them).</summary>
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> cache = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Get(PrimitiveType t)
        {
            if (cache.TryGetValue(t, out Mesh m) && m) return m;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();
            switch (t)
            {
                case PrimitiveType.Cube: Cube(v, uv, tri); break;
                case PrimitiveType.Plane: Grid(v, uv, tri, 10, 10f); break;
                case PrimitiveType.Sphere: Lathe(v, uv, tri, 12, 8, a => new Vector2(0.5f * Mathf.Sin(a * Mathf.PI), -0.5f * Mathf.Cos(a * Mathf.PI))); break;
                case PrimitiveType.Cylinder: Lathe(v, uv, tri, 12, 3, a => a < 0.01f ? new Vector2(0f, -1f) : a > 0.99f ? new Vector2(0f, 1f) : new Vector2(0.5f, a < 0.5f ? -1f : 1f)); break;
                default: Lathe(v, uv, tri, 12, 8, a => Capsule(a)); break;
            }
            m = new Mesh { name = t.ToString() };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            m.RecalculateNormals();
            cache[t] = m;
            return m;
        }

        static Vector2 Capsule(float a)
        {
            // radius 0.5, height 2: a half-sphere cap at each end
            if (a < 0.5f) { float k = a / 0.5f * Mathf.PI / 2f; return new Vector2(0.5f * Mathf.Sin(k), -0.5f - 0.5f * Mathf.Cos(k)); }
            float q = (a - 0.5f) / 0.5f * Mathf.PI / 2f;
            return new Vector2(0.5f * Mathf.Cos(q), 0.5f + 0.5f * Mathf.Sin(q));
        }

        static void Cube(List<Vector3> v, List<Vector2> uv, List<int> tri)
        {
            Vector3[] n = { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward };
            foreach (Vector3 f in n)
            {
                Vector3 a = Math.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 b = Vector3.Cross(a, f);
                int s = v.Count;
                v.Add((f - a - b) * 0.5f); v.Add((f + a - b) * 0.5f); v.Add((f + a + b) * 0.5f); v.Add((f - a + b) * 0.5f);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                // clockwise seen from outside (the engine's front face)
                tri.Add(s); tri.Add(s + 1); tri.Add(s + 2); tri.Add(s); tri.Add(s + 2); tri.Add(s + 3);
            }
        }

        static void Grid(List<Vector3> v, List<Vector2> uv, List<int> tri, int cells, float size)
        {
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                {
                    v.Add(new Vector3((x / (float)cells - 0.5f) * size, 0f, (z / (float)cells - 0.5f) * size));
                    uv.Add(new Vector2(x / (float)cells, z / (float)cells));
                }
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int i = z * (cells + 1) + x, j = i + cells + 1;
                    tri.Add(i); tri.Add(j); tri.Add(j + 1);
                    tri.Add(i); tri.Add(j + 1); tri.Add(i + 1);
                }
        }

        // A surface of revolution about y: profile(a) gives (radius, height) for a in 0..1 bottom to top.
        static void Lathe(List<Vector3> v, List<Vector2> uv, List<int> tri, int seg, int rings, Func<float, Vector2> profile)
        {
            for (int r = 0; r <= rings; r++)
            {
                float a = r / (float)rings;
                Vector2 p = profile(a);
                for (int s = 0; s <= seg; s++)
                {
                    float ang = s / (float)seg * 2f * Mathf.PI;
                    v.Add(new Vector3(p.x * Mathf.Cos(ang), p.y, p.x * Mathf.Sin(ang)));
                    uv.Add(new Vector2(s / (float)seg, a));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < seg; s++)
                {
                    int i = r * (seg + 1) + s, j = i + seg + 1;
                    tri.Add(i); tri.Add(j); tri.Add(j + 1);
                    tri.Add(i); tri.Add(j + 1); tri.Add(i + 1);
                }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum IndexFormat { UInt16, UInt32 }
}
