// Stand-in for the Unity engine: Mesh, MeshFilter, Renderer (world bounds from the mesh), Material
// (properties by id and name, keywords), Shader, Texture2D (pixels), Light and Camera (perspective
// and orthographic projection against Screen). Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Color = 2, Depth = 3, Nothing = 4 }

    public sealed class Mesh : Object
    {
        readonly List<int[]> _indices = new() { Array.Empty<int>() };
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => _indices.Count;
            set
            {
                while (_indices.Count < value) _indices.Add(Array.Empty<int>());
                if (value >= 1 && _indices.Count > value) _indices.RemoveRange(value, _indices.Count - value);
            }
        }
        public uint GetIndexCount(int submesh) => (uint)_indices[submesh].Length;
        /// <summary>
        /// Unity reports an error for a submesh index past subMeshCount and recalculates the mesh
        /// bounds by default; this stub instead grows subMeshCount to fit the index and leaves
        /// bounds as it was.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _indices[submesh] = (int[])(tris ?? Array.Empty<int>()).Clone();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's mesh getter gives the filter its own copy of the mesh on first access; in this
        /// stub it returns and replaces the shared mesh itself.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        bool _instanced;
        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new[] { value };
                else _materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        // The first access gives this renderer its own copies, as Unity does.
        public Material material { get => materials.Length > 0 ? _materials[0] : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _instanced = true;
                    for (var i = 0; i < _materials.Length; i++)
                    {
                        if (_materials[i] != null) _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                    }
                }
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;

        // The world box around the mesh's local bounds carried through the transform.
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds;
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                }
                return b;
            }
        }

        internal override Object Copy()
        {
            var r = (Renderer)base.Copy();
            r._materials = (Material[])_materials.Clone();
            return r;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new();
        static readonly Dictionary<string, Shader> Shaders = new();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        /// <summary>
        /// Unity returns null for a shader name it cannot find; in this stub each unknown name
        /// creates and keeps a new Shader, so Find never returns null.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (Shaders)
            {
                if (!Shaders.TryGetValue(name, out var s)) Shaders[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    // Colours and vectors share one slot per property, as in Unity; HasProperty is true once set.
    public class Material : Object
    {
        Dictionary<int, Vector4> _vectors = new();
        Dictionary<int, float> _floats = new();
        HashSet<string> _keywords = new();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// Unity answers from the properties the shader declares, so a property the shader defines
        /// reads as present before any set, and one it lacks stays absent after a set.
        /// </summary>
        public bool HasProperty(int id) => _vectors.ContainsKey(id) || _floats.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color c) => _vectors[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public Color GetColor(int id) => _vectors.TryGetValue(id, out var v) ? v : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int id, Vector4 v) => _vectors[id] = v;
        public void SetVector(string name, Vector4 v) => SetVector(Shader.PropertyToID(name), v);
        public Vector4 GetVector(int id) => _vectors.TryGetValue(id, out var v) ? v : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetFloat(int id, float f) => _floats[id] = f;
        public void SetFloat(string name, float f) => SetFloat(Shader.PropertyToID(name), f);
        public float GetFloat(int id) => _floats.TryGetValue(id, out var f) ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public string[] shaderKeywords
        {
            get { var a = new string[_keywords.Count]; _keywords.CopyTo(a); return a; }
            set => _keywords = new HashSet<string>(value ?? Array.Empty<string>());
        }

        public void CopyPropertiesFromMaterial(Material m)
        {
            _vectors = new Dictionary<int, Vector4>(m._vectors);
            _floats = new Dictionary<int, float>(m._floats);
            _keywords = new HashSet<string>(m._keywords);
        }

        internal override Object Copy() => new Material(this);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] _pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            format = textureFormat;
            _pixels = new Color[this.width * this.height];
        }

        int Index(int x, int y) => Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1);
        public void SetPixel(int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c;
        }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge pixel here, whereas Unity clamps
        /// or repeats them according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        internal override Object Copy()
        {
            var t = (Texture2D)base.Copy();
            t._pixels = (Color[])_pixels.Clone();
            return t;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Directional;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    // Looks along its transform's +Z; screen space is pixels with the origin bottom-left, z is
    // the distance along the view axis.
    public sealed class Camera : Behaviour
    {
        float? _aspect;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect { get => _aspect ?? (Screen.height > 0 ? (float)Screen.width / Screen.height : 1f); set => _aspect = value; }
        public void ResetAspect() => _aspect = null;

        public static Camera main
        {
            get
            {
                foreach (Camera c in EngineHost.SceneObjectsOf(typeof(Camera), false))
                {
                    if (c.enabled && c.tag == "MainCamera") return c;
                }
                return null;
            }
        }

        // Half the view's height and width at distance z.
        Vector2 Half(float z)
        {
            var h = orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            var half = Half(local.z);
            if (half.y == 0f) return new Vector3(pixelWidth * 0.5f, pixelHeight * 0.5f, local.z);
            return new Vector3((local.x / half.x + 1f) * 0.5f * pixelWidth, (local.y / half.y + 1f) * 0.5f * pixelHeight, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            var half = Half(s.z);
            var local = new Vector3((s.x / pixelWidth * 2f - 1f) * half.x, (s.y / pixelHeight * 2f - 1f) * half.y, s.z);
            return transform.position + transform.rotation * local;
        }

        public Ray ScreenPointToRay(Vector3 s)
        {
            var origin = ScreenToWorldPoint(new Vector3(s.x, s.y, nearClipPlane));
            return new Ray(origin, orthographic ? transform.forward : origin - transform.position);
        }
    }
}
