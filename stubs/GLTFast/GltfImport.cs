// Stand-in for the glTF importer glTFast: parses .glb bytes with SharpGLTF.Core and builds GameObjects
// from the main scene: nodes with names and local transforms, a MeshFilter and MeshRenderer per mesh
// node (mesh bounds from the POSITION accessor, a submesh per primitive), a Material per glTF material
// with its PBR factors, and with AnimationMethod.Legacy a legacy AnimationClip per glTF animation
// (name and length) on an Animation component of the scene root. glTF is right-handed, Unity
// left-handed: positions get X negated, rotations (x, y, z, w) become (x, -y, -z, w).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Schema = SharpGLTF.Schema2;

namespace GLTFast
{
    public enum AnimationMethod { None, Legacy, Mecanim }

    public class ImportSettings
    {
        public AnimationMethod AnimationMethod = AnimationMethod.Legacy;
    }

    public class GameObjectInstantiator
    {
        internal readonly Transform Parent;

        public GameObjectInstantiator(GltfImport gltf, Transform parent)
        {
            Parent = parent;
        }

        /// <summary>The scene root made by the last instantiation.</summary>
        public Transform SceneTransform { get; internal set; }
    }

    public class GltfImport : IDisposable
    {
        Schema.ModelRoot _model;
        ImportSettings _settings;
        readonly Dictionary<Schema.Material, Material> _materials = new();
        readonly Dictionary<Schema.Mesh, Mesh> _meshes = new();
        Material _defaultMaterial;

        public Task<bool> LoadGltfBinary(byte[] data, Uri uri = null, ImportSettings settings = null)
        {
            _settings = settings ?? new ImportSettings();
            try
            {
                _model = Schema.ModelRoot.ParseGLB(new ArraySegment<byte>(data), null);
            }
            catch (Exception e)
            {
                Debug.LogError("[glTFast] could not load the glb: " + e.Message);
                _model = null;
            }
            return Task.FromResult(_model != null);
        }

        public Task<bool> InstantiateMainSceneAsync(GameObjectInstantiator instantiator)
        {
            var scene = _model?.DefaultScene;
            if (scene == null && _model != null && _model.LogicalScenes.Count > 0)
                scene = _model.LogicalScenes[0];
            if (scene == null)
                return Task.FromResult(false);

            var root = new GameObject(string.IsNullOrEmpty(scene.Name) ? "Scene" : scene.Name);
            root.transform.SetParent(instantiator.Parent, false);
            foreach (var node in scene.VisualChildren)
                Build(node, root.transform);

            if (_settings.AnimationMethod == AnimationMethod.Legacy && _model.LogicalAnimations.Count > 0)
            {
                var anim = root.AddComponent<Animation>();
                foreach (var a in _model.LogicalAnimations)
                {
                    // The clip is as long as the latest key of any of its channels.
                    var name = string.IsNullOrEmpty(a.Name) ? "animation_" + a.LogicalIndex : a.Name;
                    anim.AddClip(new AnimationClip { name = name, legacy = true, length = a.Duration }, name);
                }
            }
            instantiator.SceneTransform = root.transform;
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            _model = null;
            _materials.Clear();
            _meshes.Clear();
        }

        /// <summary>Stand-in only, for the engine host: imports a .glb synchronously into a new root
        /// named after the resource and marks it as an asset (what Resources.Load hands out).</summary>
        public static GameObject ImportPrefab(byte[] bytes, string name)
        {
            var root = new GameObject(name);
            var gltf = new GltfImport();
            var inst = new GameObjectInstantiator(gltf, root.transform);
            var settings = new ImportSettings { AnimationMethod = AnimationMethod.Legacy };
            if (!gltf.LoadGltfBinary(bytes, null, settings).Result || !gltf.InstantiateMainSceneAsync(inst).Result)
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }
            EngineHost.MarkAsset(root);
            return root;
        }

        void Build(Schema.Node node, Transform parent)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node-" + node.LogicalIndex : node.Name);
            var t = go.transform;
            t.SetParent(parent, false);
            var local = node.LocalTransform;
            var p = local.Translation;
            var r = local.Rotation;
            var s = local.Scale;
            t.localPosition = new Vector3(0f - p.X, p.Y, p.Z); // 0f - v keeps a zero positive
            t.localRotation = new Quaternion(r.X, 0f - r.Y, 0f - r.Z, r.W);
            t.localScale = new Vector3(s.X, s.Y, s.Z);

            if (node.Mesh != null)
            {
                var prims = node.Mesh.Primitives;
                var materials = new Material[prims.Count];
                for (var i = 0; i < prims.Count; i++)
                    materials[i] = MaterialOf(prims[i].Material);
                go.AddComponent<MeshFilter>().sharedMesh = MeshOf(node.Mesh);
                go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            }
            foreach (var child in node.VisualChildren)
                Build(child, t);
        }

        Mesh MeshOf(Schema.Mesh source)
        {
            if (_meshes.TryGetValue(source, out var done))
                return done;
            var mesh = new Mesh { name = source.Name ?? "Mesh" };
            var prims = source.Primitives;
            mesh.subMeshCount = prims.Count;
            var first = true;
            var bounds = new Bounds();
            for (var i = 0; i < prims.Count; i++)
            {
                var indices = prims[i].GetIndices();
                var tris = new int[indices.Count];
                for (var k = 0; k < tris.Length; k++)
                    tris[k] = (int)indices[k];
                mesh.SetTriangles(tris, i);
                var (min, max) = prims[i].GetVertexAccessor("POSITION")?.Bounds ?? default;
                if (min == null || min.Count < 3 || max.Count < 3)
                    continue;
                var b = new Bounds();
                b.SetMinMax(new Vector3(-(float)max[0], (float)min[1], (float)min[2]),
                            new Vector3(-(float)min[0], (float)max[1], (float)max[2]));
                if (first)
                    bounds = b;
                else
                    bounds.Encapsulate(b);
                first = false;
            }
            mesh.bounds = bounds;
            _meshes[source] = mesh;
            return mesh;
        }

        Material MaterialOf(Schema.Material source)
        {
            if (source == null)
                return _defaultMaterial ??= NewMaterial(null);
            if (!_materials.TryGetValue(source, out var mat))
                _materials[source] = mat = NewMaterial(source);
            return mat;
        }

        // A material without a channel keeps the glTF defaults: white, no emission, metallic and
        // roughness 1.
        static Material NewMaterial(Schema.Material source)
        {
            var mat = new Material(Shader.Find("glTF/PbrMetallicRoughness"))
            {
                name = source?.Name ?? "glTF-Default-Material"
            };
            var baseColor = source?.FindChannel("BaseColor")?.Color ?? System.Numerics.Vector4.One;
            var emissive = source?.FindChannel("Emissive")?.Color ?? System.Numerics.Vector4.Zero;
            var mr = source?.FindChannel("MetallicRoughness");
            mat.SetColor("baseColorFactor", new Color(baseColor.X, baseColor.Y, baseColor.Z, baseColor.W));
            mat.SetColor("emissiveFactor", new Color(emissive.X, emissive.Y, emissive.Z, 1f));
            mat.SetFloat("metallicFactor", mr?.GetFactor("MetallicFactor") ?? 1f);
            mat.SetFloat("roughnessFactor", mr?.GetFactor("RoughnessFactor") ?? 1f);
            return mat;
        }
    }
}
