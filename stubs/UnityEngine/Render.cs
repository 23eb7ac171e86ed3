// Stand-in for Unity's meshes, renderers, materials, textures, lights, colliders, text and resources; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private readonly List<int[]> m_triangles = new List<int[]>();
        private Bounds m_bounds;

        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public Bounds bounds { get { return m_bounds; } }
        public int subMeshCount
        {
            get { return m_triangles.Count; }
            set { while (m_triangles.Count < value) m_triangles.Add(new int[0]); while (m_triangles.Count > value) m_triangles.RemoveAt(m_triangles.Count - 1); }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        /// <summary>
        /// Channels other than 0 are dropped in this stub, unlike Unity, which stores them as
        /// further UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(int[] triangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); m_triangles[submesh] = (int[])triangles.Clone(); }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }

        /// Face normals averaged per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_triangles)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_vertices[tris[i]], b = m_vertices[tris[i + 1]], c = m_vertices[tris[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }

        /// Unity's unit primitives: a cube and a sphere of size 1, a cylinder 2 tall.
        internal static Mesh Primitive(PrimitiveType type)
        {
            // Every primitive is the same eight-corner box here, twice as tall for a cylinder or
            // capsule; in Unity the sphere, capsule and cylinder are round and the plane and quad
            // are flat.
            float h = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? 1f : 0.5f;
            var mesh = new Mesh { name = type.ToString() };
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                corners.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -h : h, (i & 4) == 0 ? -0.5f : 0.5f));
            mesh.SetVertices(corners);
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private bool m_instanced;
        private MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { m_materials = new[] { value }; m_instanced = false; }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = value != null ? (Material[])value.Clone() : new Material[0]; m_instanced = false; }
        }

        /// The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                if (!m_instanced)
                {
                    Material shared = sharedMaterial;
                    Material own = shared != null ? new Material(shared) : new Material(Shader.Find("Standard"));
                    if (m_materials.Length == 0) m_materials = new[] { own };
                    else m_materials[0] = own;
                    m_instanced = true;
                }
                return m_materials[0];
            }
            set { sharedMaterial = value; m_instanced = true; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_block = properties; }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_colors.Clear();
            if (m_block != null) foreach (var kv in m_block.m_colors) dest.m_colors[kv.Key] = kv.Value;
        }

        /// The world box around the mesh.
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = f.sharedMesh.bounds;
                var box = new Bounds(transform.TransformPoint(b.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    box.Encapsulate(transform.TransformPoint(b.center + new Vector3(
                        (i & 1) == 0 ? -b.extents.x : b.extents.x, (i & 2) == 0 ? -b.extents.y : b.extents.y, (i & 4) == 0 ? -b.extents.z : b.extents.z)));
                return box;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly string[] Known =
        {
            "Standard", "Custom/Piece", "Custom/Creature", "Custom/StaticObject", "Sprites/Default",
            "Unlit/Color", "Unlit/Texture", "UI/Default", "Diffuse",
        };

        /// The built-in and game shaders by name; any other name is null.
        public static Shader Find(string name)
        {
            if (Array.IndexOf(Known, name) < 0) return null;
            Shader s;
            if (!s_shaders.TryGetValue(name, out s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; color = Color.white; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_values) m_values[kv.Key] = kv.Value;
            foreach (string k in source.m_keywords) m_keywords.Add(k);
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return m_values.TryGetValue("_MainTex", out object t) ? t as Texture : null; } set { m_values["_MainTex"] = value; } }
        /// Nothing is drawn, so any shader reports every property as present.
        public bool HasProperty(string name) { return shader != null; }
        public void SetColor(string name, Color value) { m_values[name] = value; }
        public Color GetColor(string name) { return m_values.TryGetValue(name, out object c) ? (Color)c : Color.black; }
        public void SetTexture(string name, Texture value) { m_values[name] = value; }
        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { m_colors[name] = value; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// This stub discards the colours, while Unity keeps them as the texture's pixels.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            if (!m_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_readable = false; }

        internal void Resize(int w, int h) { width = w; height = h; }
    }

    public static class ImageConversion
    {
        /// Reads a PNG's size from its header; the pixels are not decoded, as nothing is drawn.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG data is accepted here; Unity's LoadImage also reads JPG.
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Camera : Behaviour
    {
        /// The first enabled camera on an active object, or null.
        public static Camera main
        {
            // This stub ignores tags, unlike Unity, which returns only a camera tagged MainCamera.
            get { return FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(c => c.enabled); }
        }
    }

    public class Font : Object { }

    public class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        /// The engine's own fonts, by file name.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font) || (path != "LegacyRuntime.ttf" && path != "Arial.ttf")) return null;
            Object o;
            if (!s_builtin.TryGetValue(path, out o)) s_builtin[path] = o = new Font { name = path.Replace(".ttf", "") };
            return (T)o;
        }

        /// Loaded objects of a type, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only live scene objects are returned here, unlike Unity, which also returns assets
            // and hidden objects.
            return Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        }
    }

    /// No asset bundles are loaded here: a bundle holds nothing.
    public class AssetBundle : Object
    {
        public T LoadAsset<T>(string name) where T : Object { return null; }
        public string[] GetAllAssetNames() { return new string[0]; }
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum IndexFormat { UInt32 = 1 }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public enum HorizontalWrapMode { Wrap = 0 }
    public enum VerticalWrapMode { Overflow = 1 }
}
