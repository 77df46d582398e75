// Stand-in for Unity's textures, sprites, materials, meshes and renderers: textures hold real pixels that
// SetPixels/GetPixels/ReadPixels/Graphics.Blit copy; materials keep their properties; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
public enum RenderTextureReadWrite { Default, Linear, sRGB }
public enum SpriteMeshType { FullRect, Tight }

public class Texture : Object {
    [NonSerialized] internal Color[] m_pixels = new Color[0];
    protected int m_width, m_height;
    public virtual int width { get => m_width; set => m_width = value; }
    public virtual int height { get => m_height; set => m_height = value; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int mipmapCount { get; protected set; } = 1;
    internal Color Pixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
}

public sealed class Texture2D : Texture {
    public TextureFormat format { get; }
    public bool isReadable { get; private set; } = true;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) {
        m_width = width; m_height = height; format = textureFormat;
        m_pixels = new Color[width * height];
        // A new texture starts a flat grey, as Unity's does.
        for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color(205f / 255f, 205f / 255f, 205f / 255f, 205f / 255f);
        mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
    }
    private void CheckReadable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable."); }
    public Color[] GetPixels() { CheckReadable(); return (Color[])m_pixels.Clone(); }
    public void SetPixels(Color[] colors) { CheckReadable(); if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, m_pixels, colors.Length); }
    public void SetPixels32(Color32[] colors) { CheckReadable(); if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height"); for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i]; }
    /// <summary>
    /// GetPixel always clamps out-of-range coordinates and skips the readable check in this stub,
    /// unlike Unity, which clamps or repeats them by the texture's wrap mode and throws for a
    /// texture that is not readable.
    /// </summary>
    public Color GetPixel(int x, int y) => Pixel(x, y);
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color; }
    public void Apply() => Apply(true, false);
    public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
    /// <summary>
    /// Apply only clears isReadable when asked and otherwise does nothing here, unlike Unity, which
    /// uploads the pixels and rebuilds the mip levels when updateMipmaps is true.
    /// </summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    /// <summary>Copies a rectangle of the active render texture into this texture at (destX, destY).</summary>
    public void ReadPixels(Rect source, int destX, int destY) {
        // With no active render texture this stub throws, whereas Unity then reads from the
        // screen.
        RenderTexture rt = RenderTexture.active ?? throw new UnityException("ReadPixels needs an active render texture");
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
                SetPixel(destX + x, destY + y, rt.Pixel((int)source.x + x, (int)source.y + y));
    }
}

public sealed class RenderTexture : Texture {
    public static RenderTexture active { get; set; }
    public RenderTexture(int width, int height, int depth) { m_width = width; m_height = height; m_pixels = new Color[width * height]; }
    /// <summary>
    /// Each call makes a fresh texture and ignores depth, format and readWrite, unlike Unity, which
    /// hands out pooled textures that ReleaseTemporary returns for reuse.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);
    public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
    public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.m_destroyed = true; }
    /// <summary>
    /// Release does nothing in this stub and keeps the pixels, unlike Unity, which frees the
    /// texture's GPU memory.
    /// </summary>
    public void Release() { }
}

public static class Graphics {
    /// <summary>Copies the source into the target, scaled to its size by nearest sampling.</summary>
    public static void Blit(Texture source, RenderTexture dest) {
        // This stub leaves RenderTexture.active as it was, unlike Unity, where dest becomes the
        // active render target after Blit.
        for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
                dest.m_pixels[y * dest.width + x] = source.Pixel(x * source.width / Math.Max(1, dest.width), y * source.height / Math.Max(1, dest.height));
    }
}

public class UnityException : Exception { public UnityException(string message) : base(message) { } }

public sealed class Sprite : Object {
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    /// <summary>
    /// The box is always centred on the origin here, whereas Unity offsets a sprite's bounds by its
    /// pivot, so only a centred pivot matches.
    /// </summary>
    public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
    /// <summary>
    /// Every overload ends in the last one, which drops extrude and meshType, unlike Unity, which
    /// uses them to build the sprite's mesh.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
        new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
}

public sealed class Shader : Object {
    private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
    /// <summary>
    /// An unknown name makes and caches a new shader here, so Find never gives null, unlike Unity,
    /// which returns null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name) { if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { name = name }; return s; }
}

/// <summary>A material keeps its shader and named properties.</summary>
public class Material : Object {
    private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
    private readonly HashSet<string> m_keywords = new HashSet<string>();
    public Shader shader { get; set; }
    public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
    public Material(Material source) {
        shader = source.shader; name = source.name;
        foreach (KeyValuePair<string, object> kv in source.m_props) m_props[kv.Key] = kv.Value;
        m_keywords.UnionWith(source.m_keywords);
    }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    /// <summary>
    /// Only properties that have been set count here, unlike Unity, where the shader defines which
    /// properties a material has.
    /// </summary>
    public bool HasProperty(string name) => m_props.ContainsKey(name) || m_props.ContainsKey(name + "_ST");
    public void SetColor(string name, Color value) => m_props[name] = value;
    public Color GetColor(string name) => m_props.TryGetValue(name, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
    public float GetFloat(string name) => m_props.TryGetValue(name, out object v) && v is float f ? f : 0f;
    public void SetTexture(string name, Texture value) { m_props[name] = value; if (!m_props.ContainsKey(name + "_ST")) m_props[name + "_ST"] = Vector2.one; }
    public Texture GetTexture(string name) => m_props.TryGetValue(name, out object v) ? v as Texture : null;
    /// <summary>The names of the material's texture properties.</summary>
    public string[] GetTexturePropertyNames() { var l = new List<string>(); foreach (KeyValuePair<string, object> kv in m_props) if (kv.Value is Texture || m_props.ContainsKey(kv.Key + "_ST")) l.Add(kv.Key); return l.ToArray(); }
    public void SetTextureScale(string name, Vector2 value) => m_props[name + "_ST"] = value;
    public Vector2 GetTextureScale(string name) => m_props.TryGetValue(name + "_ST", out object v) && v is Vector2 s ? s : Vector2.one;
    public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
}

public class Renderer : Component {
    public bool enabled = true;
    public Material[] m_materials = new Material[0];
    public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
    public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }
    /// <summary>As in Unity, reading the instance materials gives this renderer its own copies.</summary>
    public Material material { get { Material[] m = materials; return m.Length > 0 ? m[0] : null; } set => sharedMaterial = value; }
    public Material[] materials {
        get {
            if (!m_ownMaterials) { for (int i = 0; i < m_materials.Length; i++) if (m_materials[i] != null) m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" }; m_ownMaterials = true; }
            return (Material[])m_materials.Clone();
        }
        set => sharedMaterials = value;
    }
    [NonSerialized] private bool m_ownMaterials;
    public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
}

public class MeshRenderer : Renderer {
    public override Bounds bounds { get { MeshFilter f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? Mesh.WorldBounds(f.sharedMesh.bounds, transform) : base.bounds; } }
}

public class MeshFilter : Component {
    public Mesh sharedMesh;
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public sealed class Mesh : Object {
    private Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
    private Vector4[] m_tangents = new Vector4[0];
    private Vector2[] m_uv = new Vector2[0];
    private int[][] m_submeshes = { new int[0] };
    public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
    public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
    /// <summary>Every submesh's triangles, one after another.</summary>
    public int[] triangles { get { var all = new List<int>(); foreach (int[] s in m_submeshes) all.AddRange(s); return all.ToArray(); } set { m_submeshes = new[] { (int[])value.Clone() }; } }
    public bool isReadable => true;
    public Rendering.IndexFormat indexFormat { get; set; }
    public int subMeshCount { get => m_submeshes.Length; set { var s = new int[value][]; for (int i = 0; i < value; i++) s[i] = i < m_submeshes.Length ? m_submeshes[i] : new int[0]; m_submeshes = s; } }
    public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
    public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();
    /// <summary>
    /// Only channel 0 is kept and other channels are ignored here, unlike Unity, which stores UVs
    /// in up to eight channels.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }
    public void SetTriangles(List<int> triangles, int submesh) {
        if (submesh < 0 || submesh >= m_submeshes.Length) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
        foreach (int i in triangles) if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
        if (m_vertices.Length > 65535 && indexFormat == Rendering.IndexFormat.UInt16) throw new ArgumentException("Too many vertices for 16-bit indices.");
        m_submeshes[submesh] = triangles.ToArray();
    }
    /// <summary>Tangents along each triangle's u direction, averaged per vertex, w = 1.</summary>
    public void RecalculateTangents() {
        var acc = new Vector3[m_vertices.Length];
        int[] tris = triangles;
        for (int t = 0; t + 2 < tris.Length && m_uv.Length == m_vertices.Length; t += 3) {
            int a = tris[t], b = tris[t + 1], c = tris[t + 2];
            Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
            Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
            float det = d1.x * d2.y - d2.x * d1.y;
            if (Mathf.Abs(det) < 1e-12f) continue;
            Vector3 u = (e1 * d2.y - e2 * d1.y) / det;
            acc[a] += u; acc[b] += u; acc[c] += u;
        }
        m_tangents = new Vector4[m_vertices.Length];
        for (int i = 0; i < acc.Length; i++) { Vector3 u = acc[i].normalized; m_tangents[i] = new Vector4(u.x, u.y, u.z, 1f); }
    }
    public Bounds bounds { get; set; }
    public void RecalculateBounds() {
        if (m_vertices.Length == 0) { bounds = new Bounds(); return; }
        var b = new Bounds(m_vertices[0], Vector3.zero);
        foreach (Vector3 v in m_vertices) b.Encapsulate(v);
        bounds = b;
    }
    /// <summary>The axis-aligned world box around a local box.</summary>
    internal static Bounds WorldBounds(Bounds local, Transform t) {
        Matrix4x4 m = t.localToWorldMatrix;
        Vector3 min = local.min, max = local.max;
        var b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
        for (int i = 1; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
        return b;
    }
}
