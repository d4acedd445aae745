// Stand-in for the Unity engine's rendering state (UnityEngine.Shader, Material, Mesh, Texture2D,
// renderers, Camera, RenderSettings, LightProbes, QualitySettings and UnityEngine.Rendering's
// enums). It keeps what is set on it, so results can be read back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Never = 1, Equal = 3, LessEqual = 4, Always = 8 }
    public enum StencilOp { Keep = 0, Zero = 1, Replace = 2, Invert = 5 }
    public enum ColorWriteMask { All = 15 }
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public unsafe struct SphericalHarmonicsL2
    {
        private fixed float _coefficients[27];

        /// <summary>Colour channel rgb (0 red, 1 green, 2 blue), coefficient 0 to 8.</summary>
        public float this[int rgb, int coefficient]
        {
            get => _coefficients[rgb * 9 + coefficient];
            set => _coefficients[rgb * 9 + coefficient] = value;
        }
    }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bones2 = 2 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum StereoTargetEyeMask { None = 0, Both = 3 }
    public enum ColorSpace { Gamma = 0, Linear = 1 }

    public sealed class Shader : Object
    {
        /// <summary>The shaders the game build has: their properties and render queue.</summary>
        private static readonly Dictionary<string, (string[] Properties, int Queue)> Known = new()
        {
            ["Universal Render Pipeline/Particles/Unlit"] =
                (new[] { "_BaseMap", "_BaseColor", "_Surface", "_BlendOp", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" }, 3000),
            ["Universal Render Pipeline/Lit"] =
                (new[] { "_BaseMap", "_BaseColor", "_Surface", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" }, 2000),
            ["UI/Default"] =
                (new[] { "_MainTex", "_Color", "_Stencil", "_StencilComp", "_StencilOp", "_StencilReadMask",
                    "_StencilWriteMask", "_ColorMask", "unity_GUIZTestMode" }, 3000),
        };
        private static readonly Dictionary<string, Shader> Loaded = new();

        internal HashSet<string> Properties { get; private init; }
        internal int Queue { get; private init; }

        public static Shader Find(string name)
        {
            if (Loaded.TryGetValue(name, out Shader shader)) return shader;
            if (!Known.TryGetValue(name, out var known)) return null;
            return Loaded[name] = new Shader { name = name, Properties = new(known.Properties), Queue = known.Queue };
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();
        private readonly Dictionary<string, Color> _colors = new();
        private readonly Dictionary<string, Texture> _textures = new();
        private readonly Dictionary<string, Vector2> _offsets = new(), _scales = new();
        private readonly HashSet<string> _keywords = new();

        public Material(Shader shader)
        {
            this.shader = shader;
            renderQueue = shader.Queue;
        }

        public Shader shader { get; }
        public int renderQueue { get; set; }
        public bool HasProperty(string property) => shader.Properties.Contains(property);

        public void SetFloat(string property, float value) => _floats[property] = value;
        public void SetColor(string property, Color value) => _colors[property] = value;
        public Color GetColor(string property) => _colors.GetValueOrDefault(property);
        public void SetTexture(string property, Texture value) => _textures[property] = value;
        public Texture GetTexture(string property) => _textures.GetValueOrDefault(property);
        public void SetTextureOffset(string property, Vector2 value) => _offsets[property] = value;
        public Vector2 GetTextureOffset(string property) => _offsets.GetValueOrDefault(property);
        public void SetTextureScale(string property, Vector2 value) => _scales[property] = value;
        public Vector2 GetTextureScale(string property) => _scales.GetValueOrDefault(property, new Vector2(1, 1));
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected init; }
        public int height { get; protected init; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class RenderTexture : Texture { }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The format and mipChain arguments are not kept here: every texture holds one level
            // of Color32 pixels, while Unity stores the given format and, with mipChain, a mip
            // chain.
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                _white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                _white.Apply(false, true);
                return _white;
            }
        }

        /// <summary>False once Apply has been told to drop the CPU copy.</summary>
        public bool isReadable { get; private set; } = true;

        /// <summary>Rows run from the bottom up, as in Unity.</summary>
        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            _pixels = colors.ToArray();
        }

        public Color32[] GetPixels32()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            return (Color32[])_pixels.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Only the readable flag changes in this stub; updateMipmaps is not read and nothing
            // is uploaded, while Unity copies the pixels to the GPU.
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Color32[] _colors = Array.Empty<Color32>();
        private int[] _triangles = Array.Empty<int>();

        public int vertexCount => _vertices.Length;
        public int subMeshCount => 1;
        public Bounds bounds { get; set; }

        /// <summary>Refused while the triangles point past the new count, as Unity refuses it.</summary>
        public Il2CppStructArray<Vector3> vertices
        {
            get => _vertices;
            set
            {
                if (_triangles.Any(i => i >= value.Length))
                    throw new ArgumentException("Mesh.vertices is too small: the triangles refer to more vertices.");
                _vertices = value.ToArray();
            }
        }

        public Il2CppStructArray<Color32> colors32
        {
            get => _colors;
            set => _colors = Sized(value.ToArray(), "colors");
        }

        public Il2CppStructArray<Color> colors
        {
            set => colors32 = value.Select(c => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a))).ToArray();
        }

        public Il2CppStructArray<Vector2> uv
        {
            // The uv values are checked against the vertex count and then dropped, and there is no
            // getter, while Unity keeps them on the mesh.
            set => Sized(value.ToArray(), "uv");
        }

        public Il2CppStructArray<int> triangles
        {
            get => _triangles;
            set
            {
                int[] t = value.ToArray();
                if (t.Length % 3 != 0 || t.Any(i => i < 0 || i >= _vertices.Length))
                    throw new ArgumentException("Failed setting triangles: some indices reference out of bounds vertices.");
                _triangles = t;
            }
        }

        private T[] Sized<T>(T[] values, string what) =>
            values.Length == _vertices.Length ? values
                : throw new ArgumentException($"Mesh.{what} is out of bounds: it needs as many entries as the vertices.");

        private static byte Byte(float v) => (byte)(Mathf.Clamp01(v) * 255f + 0.5f);

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _colors = Array.Empty<Color32>();
            _triangles = Array.Empty<int>();
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.FirstOrDefault(), Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Normals are not kept here: nothing reads them without a renderer.</summary>
        public void RecalculateNormals() { }

        /// <summary>A hint to the renderer in Unity; nothing to do here.</summary>
        public void MarkDynamic() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public abstract class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.FirstOrDefault();
            set => _materials = new[] { value };
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => _materials;
            set => _materials = value.ToArray();
        }

        /// <summary>The world box round the mesh's own bounds.</summary>
        public abstract Bounds bounds { get; }

        internal static Bounds World(Bounds local, Transform t)
        {
            Bounds world = new(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return world;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? World(mesh.bounds, transform) : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new(0);
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        public override Bounds bounds => World(localBounds, rootBone != null ? rootBone : transform);
    }

    public sealed class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        /// <summary>The first enabled, active camera tagged MainCamera.</summary>
        public static Camera main => Live.Values.OfType<Camera>()
            .FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public static class LightProbes
    {
        /// <summary>With no baked probes, Unity gives the ambient probe.</summary>
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe) =>
            probe = RenderSettings.ambientProbe;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Fixed at Linear in this stub; Unity reports the project's colour space setting, which
        /// may be Gamma.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }
}
