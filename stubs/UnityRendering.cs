// Stand-in for the Unity engine rendering types (meshes, renderers, materials, textures, cameras, lights, lines, particles): plain data holders, not the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public class CommandBuffer : IDisposable
    {
        public string name = "";
        public readonly List<(object what, Material material)> stubDraws = new List<(object, Material)>();
        /// <summary>
        /// Each recorded draw counts as a fixed 64 bytes here, unlike Unity, where sizeInBytes
        /// reports the real size of the buffer's commands.
        /// </summary>
        public int sizeInBytes => stubDraws.Count * 64;
        /// <summary>
        /// The matrix, submesh index and shader pass are ignored in both draw calls here; only the
        /// drawn object and its material are recorded, whereas Unity queues the full draw.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => stubDraws.Add((renderer, material));
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1) => stubDraws.Add((mesh, material));
        public void Clear() => stubDraws.Clear();
        public void Release() => stubDraws.Clear();
        public void Dispose() => Release();
    }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Component { public virtual void StubAfterClone(Component copy) { } }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0]; public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0], uv2 = new Vector2[0]; public Color[] colors = new Color[0]; public Color32[] colors32 = new Color32[0];
        public BoneWeight[] boneWeights = new BoneWeight[0]; public Matrix4x4[] bindposes = new Matrix4x4[0];
        public int[] stubTriangles = new int[0]; public List<int[]> stubSubMeshes = new List<int[]> { new int[0] };
        public Bounds bounds; public IndexFormat indexFormat; public bool isReadable = true; public PrimitiveType? stubPrimitive;
        public Mesh() { }
        public int[] triangles { get => stubSubMeshes.SelectMany(s => s).ToArray(); set { stubSubMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; } }
        public int vertexCount => vertices.Length;
        public int subMeshCount { get => stubSubMeshes.Count; set { while (stubSubMeshes.Count < value) stubSubMeshes.Add(new int[0]); if (value >= 1 && stubSubMeshes.Count > value) stubSubMeshes.RemoveRange(value, stubSubMeshes.Count - value); } }
        public List<string> stubBlendShapes = new List<string>();
        public int blendShapeCount => stubBlendShapes.Count;
        /// <summary>
        /// Only the shape name is kept here, and its weight and delta arrays are dropped, unlike
        /// Unity, which stores each frame's deltas for blending.
        /// </summary>
        public void AddBlendShapeFrame(string name, float weight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) { if (!stubBlendShapes.Contains(name)) stubBlendShapes.Add(name); }
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true) { subMeshCount = Mathf.Max(subMeshCount, submesh + 1); stubSubMeshes[submesh] = (int[])tris.Clone(); if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => (int[])stubSubMeshes[submesh].Clone();
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Every channel other than 0 writes uv2 in this stub, whereas in Unity channels 2 and up
        /// fill uv3 through uv8.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); else uv2 = u.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// The topology is ignored here and the indices are stored as triangles, unlike Unity,
        /// which keeps lines, quads or points as given.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Tangents, uv2, colors32, bone bind poses and blend shapes survive this Clear, unlike
        /// Unity, where Clear drops all vertex data and indices.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; boneWeights = new BoneWeight[0]; stubSubMeshes = new List<int[]> { new int[0] }; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0]; foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length]; var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3) { var f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]); n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f; }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized; normals = n;
        }
        /// <summary>
        /// Tangents become all zero vectors here, unlike Unity, which computes them from the
        /// normals and UVs.
        /// </summary>
        public void RecalculateTangents() { tangents = new Vector4[vertices.Length]; }
        /// <summary>
        /// The returned mesh has bounds only, with no vertices or triangles, unlike Unity's
        /// built-in primitive meshes.
        /// </summary>
        public static Mesh StubPrimitive(PrimitiveType t)
        {
            var b = t == PrimitiveType.Plane ? new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f)) : t == PrimitiveType.Quad ? new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f))
                : t == PrimitiveType.Capsule || t == PrimitiveType.Cylinder ? new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f)) : new Bounds(Vector3.zero, Vector3.one);
            return new Mesh { stubName = t.ToString(), stubPrimitive = t, bounds = b };
        }
    }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true, forceRenderingOff, allowOcclusionWhenDynamic = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public int sortingOrder, sortingLayerID; public string sortingLayerName = "Default"; public uint renderingLayerMask = 1;
        public Material[] stubMaterials = new Material[0];
        public Material sharedMaterial { get => stubMaterials.Length > 0 ? stubMaterials[0] : null; set { if (stubMaterials.Length == 0) stubMaterials = new Material[1]; stubMaterials[0] = value; } }
        /// <summary>
        /// The shared material comes back here, unlike Unity, where reading material makes and
        /// assigns a copy unique to this renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])stubMaterials.Clone(); set => stubMaterials = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>
        /// Copies of the array are returned, but the Material objects are shared, unlike Unity,
        /// where reading materials instantiates a unique copy of each.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// Visibility here means enabled and active in the hierarchy, whereas in Unity it means
        /// some camera is rendering this renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public virtual Bounds StubLocalBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
        // World bounds: the local bounds' corners through the transform.
        public Bounds bounds
        {
            get
            {
                var lb = StubLocalBounds(); var m = transform.localToWorldMatrix; var c = m.MultiplyPoint3x4(lb.center); var b = new Bounds(c, Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        /// <summary>
        /// On renderers other than SkinnedMeshRenderer, the value set here is not read back, since
        /// the base StubLocalBounds ignores stubLocalBounds; Unity returns the assigned bounds.
        /// </summary>
        public Bounds localBounds { get => StubLocalBounds(); set => stubLocalBounds = value; }
        public Bounds? stubLocalBounds;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh; public Transform[] bones = new Transform[0]; public Transform rootBone;
        public bool updateWhenOffscreen, skinnedMotionVectors = true; public SkinQuality quality;
        public readonly Dictionary<int, float> stubBlendShapes = new Dictionary<int, float>();
        public override Bounds StubLocalBounds() => stubLocalBounds ?? sharedMesh?.bounds ?? default;
        public void SetBlendShapeWeight(int index, float value) => stubBlendShapes[index] = value;
        public float GetBlendShapeWeight(int index) => stubBlendShapes.TryGetValue(index, out var v) ? v : 0f;
        /// <summary>
        /// Only the rest-pose vertices, triangles and bounds are copied here, with no bone skinning
        /// or blend-shape weights applied, unlike Unity's baked pose.
        /// </summary>
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) { mesh.vertices = (Vector3[])sharedMesh.vertices.Clone(); mesh.triangles = sharedMesh.triangles; mesh.bounds = sharedMesh.bounds; } }
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite; public Color color = Color.white; public bool flipX, flipY; public Vector2 size = Vector2.one;
        // As in Unity, a new sprite renderer draws with the default sprite material.
        static Material defaultMaterial;
        public SpriteRenderer() { sharedMaterial = defaultMaterial ?? (defaultMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }); }
        public override Bounds StubLocalBounds() => sprite == null ? default : new Bounds(Vector3.zero, new Vector3(sprite.rect.width / sprite.pixelsPerUnit, sprite.rect.height / sprite.pixelsPerUnit, 0f));
    }
    public class LineRenderer : Renderer
    {
        public Vector3[] stubPositions = new Vector3[0];
        public bool useWorldSpace = true, loop, generateLightingData;
        public float widthMultiplier = 1f; public AnimationCurve widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient = new Gradient(); public int numCapVertices, numCornerVertices; public LineAlignment alignment; public LineTextureMode textureMode;
        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => widthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidth)); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => widthCurve = new AnimationCurve(new Keyframe(0f, startWidth), new Keyframe(1f, value)); }
        public Color startColor { get => colorGradient.Evaluate(0f); set => colorGradient.SetKeys(new[] { new GradientColorKey(value, 0f), new GradientColorKey(endColor, 1f) }, new[] { new GradientAlphaKey(value.a, 0f), new GradientAlphaKey(endColor.a, 1f) }); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => colorGradient.SetKeys(new[] { new GradientColorKey(startColor, 0f), new GradientColorKey(value, 1f) }, new[] { new GradientAlphaKey(startColor.a, 0f), new GradientAlphaKey(value.a, 1f) }); }
        public int positionCount { get => stubPositions.Length; set => Array.Resize(ref stubPositions, Mathf.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) => stubPositions[i] = p;
        public Vector3 GetPosition(int i) => stubPositions[i];
        public void SetPositions(Vector3[] p) { if (p.Length > stubPositions.Length) positionCount = p.Length; Array.Copy(p, stubPositions, Mathf.Min(p.Length, stubPositions.Length)); }
        public int GetPositions(Vector3[] p) { int n = Mathf.Min(p.Length, stubPositions.Length); Array.Copy(stubPositions, p, n); return n; }
    }
    // A trail records its transform's positions each frame (spaced by minVertexDistance) and drops points older than time.
    public class TrailRenderer : Renderer
    {
        public float time = 5f, minVertexDistance = 0.1f, widthMultiplier = 1f; public bool emitting = true, autodestruct;
        public AnimationCurve widthCurve = AnimationCurve.Constant(0f, 1f, 1f); public Gradient colorGradient = new Gradient();
        public int numCapVertices, numCornerVertices; public LineAlignment alignment; public LineTextureMode textureMode;
        public readonly List<(Vector3 p, float t)> stubPoints = new List<(Vector3, float)>();
        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => widthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidth)); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => widthCurve = new AnimationCurve(new Keyframe(0f, startWidth), new Keyframe(1f, value)); }
        public Color startColor { get => colorGradient.Evaluate(0f); set => colorGradient.SetKeys(new[] { new GradientColorKey(value, 0f), new GradientColorKey(endColor, 1f) }, new[] { new GradientAlphaKey(value.a, 0f), new GradientAlphaKey(endColor.a, 1f) }); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => colorGradient.SetKeys(new[] { new GradientColorKey(startColor, 0f), new GradientColorKey(value, 1f) }, new[] { new GradientAlphaKey(startColor.a, 0f), new GradientAlphaKey(value.a, 1f) }); }
        public int positionCount => stubPoints.Count;
        public Vector3 GetPosition(int i) => stubPoints[i].p;
        public void Clear() => stubPoints.Clear();
        public void AddPosition(Vector3 p) => stubPoints.Add((p, Time.time));
        public void StubAdvance()
        {
            stubPoints.RemoveAll(x => Time.time - x.t > time);
            if (emitting && enabled && (stubPoints.Count == 0 || (stubPoints[stubPoints.Count - 1].p - transform.position).magnitude >= minVertexDistance)) stubPoints.Add((transform.position, Time.time));
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public int renderQueue = 2000; public bool isSupported = true;
        // Every name is found (a shader of that name is made once), like a build that ships them all.
        public static Shader Find(string name) { if (string.IsNullOrEmpty(name)) return null; if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { stubName = name }; return s; }
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int i)) ids[name] = i = ids.Count + 1; return i; }
        public static string StubPropertyName(int id) => ids.FirstOrDefault(k => k.Value == id).Key ?? ("#" + id);
    }
    public class Material : Object
    {
        public Shader shader; public int stubRenderQueue = -1; public bool enableInstancing; public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? new string[0]); }
        public Dictionary<string, object> stubProps = new Dictionary<string, object>(); public HashSet<string> keywords = new HashSet<string>(); public Dictionary<string, string> stubTags = new Dictionary<string, string>();
        public Material(Shader shader) { this.shader = shader; stubName = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; stubName = source.name; stubProps = new Dictionary<string, object>(source.stubProps); keywords = new HashSet<string>(source.keywords); stubTags = new Dictionary<string, string>(source.stubTags); stubRenderQueue = source.stubRenderQueue; }
        public override Object StubCloneObject() => new Material(this);
        public int renderQueue { get => stubRenderQueue >= 0 ? stubRenderQueue : shader?.renderQueue ?? 2000; set => stubRenderQueue = value; }
        T Get<T>(string n, T def) => stubProps.TryGetValue(n, out var v) && v is T t ? t : def;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => Get("_MainTex_ST_scale", Vector2.one); set => stubProps["_MainTex_ST_scale"] = value; }
        public Vector2 mainTextureOffset { get => Get("_MainTex_ST_offset", Vector2.zero); set => stubProps["_MainTex_ST_offset"] = value; }
        // Known property names: any set before, plus the common ones of the standard shaders.
        static readonly HashSet<string> common = new HashSet<string> { "_Color", "_MainTex", "_EmissionColor", "_TintColor", "_BumpMap", "_Glossiness", "_Metallic", "_Cutoff", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_ZTest", "_Mode", "_EmissionMap" };
        public bool HasProperty(string n) => stubProps.ContainsKey(n) || common.Contains(n);
        public bool HasProperty(int id) => HasProperty(Shader.StubPropertyName(id));
        public void SetFloat(string n, float v) => stubProps[n] = v; public float GetFloat(string n) => Get(n, 0f);
        public void SetFloat(int id, float v) => SetFloat(Shader.StubPropertyName(id), v); public float GetFloat(int id) => GetFloat(Shader.StubPropertyName(id));
        public void SetInt(string n, int v) => stubProps[n] = (float)v; public int GetInt(string n) => (int)Get(n, 0f);
        public void SetInteger(string n, int v) => SetInt(n, v); public int GetInteger(string n) => GetInt(n);
        public void SetColor(string n, Color v) => stubProps[n] = v; public Color GetColor(string n) => Get(n, n == "_Color" ? Color.white : new Color(0, 0, 0, 0));
        public void SetColor(int id, Color v) => SetColor(Shader.StubPropertyName(id), v); public Color GetColor(int id) => GetColor(Shader.StubPropertyName(id));
        public void SetVector(string n, Vector4 v) => stubProps[n] = v; public Vector4 GetVector(string n) => Get(n, Vector4.zero);
        public void SetTexture(string n, Texture v) => stubProps[n] = v; public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void SetTexture(int id, Texture v) => SetTexture(Shader.StubPropertyName(id), v);
        public void SetTextureScale(string n, Vector2 v) => stubProps[n + "_ST_scale"] = v; public void SetTextureOffset(string n, Vector2 v) => stubProps[n + "_ST_offset"] = v;
        public void EnableKeyword(string k) => keywords.Add(k); public void DisableKeyword(string k) => keywords.Remove(k); public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => stubTags[tag] = value; public string GetTag(string tag, bool searchFallbacks, string def = "") => stubTags.TryGetValue(tag, out var v) ? v : def;
        public void CopyPropertiesFromMaterial(Material m) { stubProps = new Dictionary<string, object>(m.stubProps); keywords = new HashSet<string>(m.keywords); }
    }

    public class Texture : Object
    {
        public int stubWidth, stubHeight;
        public virtual int width { get => stubWidth; set => stubWidth = value; }
        public virtual int height { get => stubHeight; set => stubHeight = value; }
        public TextureWrapMode wrapMode; public FilterMode filterMode = FilterMode.Bilinear; public int anisoLevel = 1, mipmapCount = 1; public float mipMapBias;
        /// <summary>
        /// The U and V modes share one field in this stub, so setting one changes the other, unlike
        /// Unity, where they are independent.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
    }
    public class Texture2D : Texture
    {
        public TextureFormat format; public bool stubMipChain, isReadable = true, stubLinear; public Color32[] stubPixels; public int stubApplied;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Reinitialize(width, height); format = textureFormat; stubMipChain = mipChain; stubLinear = linear; }
        public bool Reinitialize(int w, int h) { stubWidth = w; stubHeight = h; stubPixels = new Color32[Math.Max(0, w * h)]; return true; }
        public bool Resize(int w, int h) => Reinitialize(w, h);
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < stubWidth && y < stubHeight) stubPixels[y * stubWidth + x] = c; }
        /// <summary>
        /// Coordinates are always clamped here, whatever wrapMode says, whereas Unity repeats or
        /// mirrors coordinates according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => stubPixels[Mathf.Clamp(y, 0, stubHeight - 1) * stubWidth + Mathf.Clamp(x, 0, stubWidth - 1)];
        /// <summary>
        /// A single nearest pixel is returned here, unlike Unity, which blends the four surrounding
        /// pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel(Mathf.FloorToInt(u * stubWidth), Mathf.FloorToInt(v * stubHeight));
        public void SetPixels(Color[] colors) { for (int i = 0; i < stubPixels.Length && i < colors.Length; i++) stubPixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int w, int h, Color[] colors) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < stubPixels.Length && i < colors.Length; i++) stubPixels[i] = colors[i]; }
        public Color[] GetPixels() => stubPixels.Select(c => (Color)c).ToArray();
        public Color32[] GetPixels32() => (Color32[])stubPixels.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { stubApplied++; if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// The format and pixels are left unchanged here, unlike Unity, which compresses the
        /// texture to a DXT format.
        /// </summary>
        public void Compress(bool highQuality) { }
        /// <summary>
        /// Each read builds a new 4 by 4 texture here, unlike Unity, which returns one shared
        /// built-in texture.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(4, 4) { stubPixels = Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray() };
    }

    // PNG decoding for LoadImage (non-interlaced 8/16-bit gray, RGB, palette, gray+alpha, RGBA; interlaced images keep size only).
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!LoadImage(tex, data)) return false;
            if (markNonReadable) tex.isReadable = false; return true;
        }
        /// <summary>
        /// Only PNG data is decoded here; JPG data fails the signature check and returns false,
        /// though Unity loads it.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 33) return false;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            int pos = 8, w = 0, h = 0, depth = 8, ctype = 6, interlace = 0; byte[] pal = null, trns = null; var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3]; string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4); int d = pos + 8;
                if (len < 0 || d + len > data.Length) return false;
                if (type == "IHDR") { w = Be(data, d); h = Be(data, d + 4); depth = data[d + 8]; ctype = data[d + 9]; interlace = data[d + 12]; }
                else if (type == "PLTE") pal = data.Skip(d).Take(len).ToArray();
                else if (type == "tRNS") trns = data.Skip(d).Take(len).ToArray();
                else if (type == "IDAT") idat.Write(data, d, len);
                else if (type == "IEND") break;
                pos = d + len + 4;
            }
            if (w <= 0 || h <= 0) return false;
            tex.Reinitialize(w, h); tex.format = ctype == 2 && trns == null ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            if (interlace != 0) return true;
            byte[] raw;
            try { idat.Position = 0; using (var z = new ZLibStream(idat, CompressionMode.Decompress)) using (var o = new MemoryStream()) { z.CopyTo(o); raw = o.ToArray(); } }
            catch (InvalidDataException) { return false; }
            int channels = ctype == 0 ? 1 : ctype == 2 ? 3 : ctype == 3 ? 1 : ctype == 4 ? 2 : 4;
            int bpp = Math.Max(1, channels * depth / 8), stride = (w * channels * depth + 7) / 8;
            if (raw.Length < h * (stride + 1)) return false;
            var prev = new byte[stride]; var cur = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)]; Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? Paeth(a, b, c) : 0;
                    cur[i] = (byte)(cur[i] + add);
                }
                for (int x = 0; x < w; x++)
                {
                    byte S(int ch) { if (depth == 16) return cur[(x * channels + ch) * 2]; if (depth == 8) return cur[x * channels + ch]; int bit = x * depth, v = (cur[bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1); return ctype == 3 ? (byte)v : (byte)(v * 255 / ((1 << depth) - 1)); }
                    Color32 px;
                    switch (ctype)
                    {
                        case 0: { byte g = S(0); px = new Color32(g, g, g, 255); break; }
                        case 2: px = new Color32(S(0), S(1), S(2), 255); break;
                        case 3: { int i = S(0); px = pal != null && i * 3 + 2 < pal.Length ? new Color32(pal[i * 3], pal[i * 3 + 1], pal[i * 3 + 2], trns != null && i < trns.Length ? trns[i] : (byte)255) : new Color32(0, 0, 0, 255); break; }
                        case 4: { byte g = S(0); px = new Color32(g, g, g, S(1)); break; }
                        default: px = new Color32(S(0), S(1), S(2), S(3)); break;
                    }
                    tex.stubPixels[(h - 1 - y) * w + x] = px; // Unity rows go bottom-up
                }
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }
        static int Be(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
        static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
    }

    public class Sprite : Object
    {
        public Texture2D texture; public Rect rect; public Vector2 pivot; public float pixelsPerUnit = 100f;
        /// <summary>
        /// The box is always centred on zero and ignores the pivot, unlike Unity, where the
        /// sprite's bounds are offset by its pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, stubName = texture?.name ?? "" };
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray(); this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray(); }
        public Color Evaluate(float t)
        {
            Color c = Color.white; float a = 1f;
            if (colorKeys.Length > 0) c = Sample(colorKeys.Select(k => (k.time, k.color)).ToArray(), t, Color.Lerp);
            if (alphaKeys.Length > 0) a = Sample(alphaKeys.Select(k => (k.time, k.alpha)).ToArray(), t, Mathf.Lerp);
            c.a = a; return c;
        }
        T Sample<T>((float time, T v)[] k, float t, Func<T, T, float, T> lerp)
        {
            if (t <= k[0].time) return k[0].v;
            for (int i = 1; i < k.Length; i++) if (t <= k[i].time) return mode == GradientMode.Fixed ? k[i].v : lerp(k[i - 1].v, k[i].v, (t - k[i - 1].time) / Mathf.Max(1E-6f, k[i].time - k[i - 1].time));
            return k[k.Length - 1].v;
        }
    }
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    // Hermite curve through keys (tangents as given), clamped outside the key range.
    public class AnimationCurve
    {
        /// <summary>
        /// The wrap modes are stored but Evaluate ignores them here, unlike Unity, which loops or
        /// ping-pongs outside the key range when asked.
        /// </summary>
        public Keyframe[] keys; public WrapMode preWrapMode, postWrapMode;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public int length => keys.Length;
        public Keyframe this[int i] => keys[i];
        public int AddKey(float time, float value) { var l = keys.ToList(); l.Add(new Keyframe(time, value)); keys = l.OrderBy(k => k.time).ToArray(); return Array.FindIndex(keys, k => k.time == time); }
        public int AddKey(Keyframe k) { var l = keys.ToList(); l.Add(k); keys = l.OrderBy(x => x.time).ToArray(); return Array.IndexOf(keys, k); }
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f; if (t <= keys[0].time) return keys[0].value; if (t >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            int i = 1; while (keys[i].time < t) i++;
            var a = keys[i - 1]; var b = keys[i]; float dt = b.time - a.time; if (dt <= 0f) return b.value; float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * a.outTangent * dt + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) { float k = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart); return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, k), new Keyframe(timeEnd, valueEnd, k, 0f)); }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
    }

    public class Font : Object { public Font() { } public Font(string name) { stubName = name; } }

    public class Camera : Behaviour
    {
        public static readonly List<Camera> allCamerasList = new List<Camera>();
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, aspect = 16f / 9f, orthographicSize = 5f;
        public bool orthographic; public int cullingMask = -1; public CameraClearFlags clearFlags = CameraClearFlags.Skybox; public Color backgroundColor = Color.black;
        public int pixelWidth => Screen.width; public int pixelHeight => Screen.height;
        public readonly Dictionary<CameraEvent, List<CommandBuffer>> stubBuffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        public Camera() { allCamerasList.Add(this); }
        public override void StubOnDestroyed() { base.StubOnDestroyed(); allCamerasList.Remove(this); }
        /// <summary>
        /// When no active camera is tagged MainCamera, the stub falls back to any active camera,
        /// whereas Unity returns null.
        /// </summary>
        public static Camera main => allCamerasList.FirstOrDefault(c => c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) ?? allCamerasList.FirstOrDefault(c => c && c.isActiveAndEnabled);
        public static Camera current;
        public static Camera[] allCameras => allCamerasList.Where(c => c && c.isActiveAndEnabled).ToArray();
        public static event Action<Camera> onPreCull, onPreRender, onPostRender;
        public static void StubPreCull(Camera c) { current = c; onPreCull?.Invoke(c); onPreRender?.Invoke(c); onPostRender?.Invoke(c); current = null; }
        public void AddCommandBuffer(CameraEvent e, CommandBuffer b) { if (!stubBuffers.TryGetValue(e, out var l)) stubBuffers[e] = l = new List<CommandBuffer>(); l.Add(b); }
        public void RemoveCommandBuffer(CameraEvent e, CommandBuffer b) { if (stubBuffers.TryGetValue(e, out var l)) l.Remove(b); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent e) => stubBuffers.TryGetValue(e, out var l) ? l.ToArray() : new CommandBuffer[0];
        // Perspective projection of the camera (looking along +z of its transform); z of a screen point is the view depth.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = transform.InverseTransformPoint(p); var s = transform.lossyScale; v = Vector3.Scale(v, s);
            // This projection is always perspective, as is ViewportToWorldPoint, even when
            // orthographic is set; Unity uses orthographicSize for orthographic cameras and also
            // honours the viewport rect.
            float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = Mathf.Abs(v.z) < 1E-6f ? 1E-6f : v.z;
            return new Vector3((v.x * f / aspect / z * 0.5f + 0.5f) * pixelWidth, (v.y * f / z * 0.5f + 0.5f) * pixelHeight, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v) { float f = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); return transform.TransformPoint(new Vector3((v.x * 2f - 1f) * f * aspect * v.z, (v.y * 2f - 1f) * f * v.z, v.z)); }
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));
        /// <summary>
        /// The ray starts at the camera position here, unlike Unity, whose ray starts on the near
        /// clip plane.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 v) { var far = ViewportToWorldPoint(new Vector3(v.x, v.y, 1f)); return new Ray(transform.position, far - transform.position); }
        public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(new Vector3(s.x / pixelWidth, s.y / pixelHeight, 0f));
    }
    public static class Screen { public static int width = 1920, height = 1080; public static float dpi = 96f; public static bool fullScreen; }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point; public Color color = Color.white; public float intensity = 1f, range = 10f, spotAngle = 30f, bounceIntensity = 1f, shadowStrength = 1f;
        public LightShadows shadows; public LightRenderMode renderMode; public int cullingMask = -1; public Flare flare;
    }
    public class Flare : Object { }
    public class LensFlare : Behaviour { public float brightness = 1f; public Color color = Color.white; }

    public class LODGroup : Component
    {
        public LOD[] stubLods = new LOD[0]; public bool enabled = true; public int lodCount => stubLods.Length; public float size = 1f;
        /// <summary>
        /// RecalculateBounds does nothing here, unlike Unity, which recomputes the group's size and
        /// local reference point from its renderers.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])stubLods.Clone(); public void SetLODs(LOD[] lods) => stubLods = (LOD[])lods.Clone(); public void RecalculateBounds() { }
    }
    public struct LOD { public float screenRelativeTransitionHeight, fadeTransitionWidth; public Renderer[] renderers; public LOD(float h, Renderer[] r) { screenRelativeTransitionHeight = h; renderers = r; fadeTransitionWidth = 0f; } }
}
