// Stand-in for glTFast's GltfImport and IDeferAgent (Unity's glTF importer): reads a glTF or GLB file with
// SharpGLTF, makes one Material per glTF material and one GameObject per node of the main scene (with a MeshRenderer
// holding its mesh's materials). Load(url) finishes on a later frame, as the real download does; Dispose destroys
// the materials it made.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GLTFast.Logging;
using SharpGLTF.Schema2;
using UnityEngine;
using Material = UnityEngine.Material;

namespace GLTFast
{
    public interface IDeferAgent
    {
        Task BreakPoint();
    }

    public class GltfImport : IDisposable
    {
        readonly IDeferAgent deferAgent;
        readonly ConsoleLogger logger;
        ModelRoot model;
        Material[] materials = Array.Empty<Material>();

        public GltfImport() { }

        public GltfImport(object downloadProvider, IDeferAgent deferAgent, object materialGenerator, ConsoleLogger logger)
        {
            this.deferAgent = deferAgent;
            this.logger = logger;
        }

        public int MaterialCount => materials.Length;

        public Material GetMaterial(int index) => index >= 0 && index < materials.Length ? materials[index] : null;

        /// <summary>A plain path or a file: URL.</summary>
        public async Task<bool> Load(string url)
        {
            var path = url;
            if (url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                path = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : url.Substring(5);
            await Task.Yield();
            return Read(() => ModelRoot.Load(path), url);
        }

        public void Dispose()
        {
            foreach (var m in materials) UnityEngine.Object.DestroyImmediate(m);
            materials = Array.Empty<Material>();
            model = null;
        }

        /// <summary>GLB bytes; uri tells where files the GLB refers to are found.</summary>
        public Task<bool> LoadGltfBinary(byte[] data, Uri uri)
        {
            return Task.FromResult(Read(() =>
            {
                var context = uri != null && uri.IsFile
                    ? ReadContext.CreateFromDirectory(new DirectoryInfo(Path.GetDirectoryName(uri.LocalPath)))
                    : ReadContext.Create(name => throw new FileNotFoundException(name));
                return context.ReadBinarySchema2(new MemoryStream(data ?? Array.Empty<byte>()));
            }, uri?.ToString()));
        }

        bool Read(Func<ModelRoot> read, string source)
        {
            try
            {
                model = read();
            }
            catch (Exception e)
            {
                model = null;
                materials = Array.Empty<Material>();
                logger?.Error($"glTF load failed: {source}: {e.Message}");
                return false;
            }
            materials = new Material[model.LogicalMaterials.Count];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = new Material(Shader.Find("Standard")) { name = model.LogicalMaterials[i].Name ?? "material" + i };
            }
            return true;
        }

        /// <summary>Builds the default scene (else the first) under parent; false when nothing is loaded.</summary>
        public async Task<bool> InstantiateMainSceneAsync(Transform parent)
        {
            var scene = model?.DefaultScene ?? (model?.LogicalScenes.Count > 0 ? model.LogicalScenes[0] : null);
            if (scene == null) return false;
            foreach (var node in scene.VisualChildren) await Instantiate(node, parent);
            return true;
        }

        async Task Instantiate(Node node, Transform parent)
        {
            if (deferAgent != null) await deferAgent.BreakPoint();
            var go = new GameObject(node.Name ?? "Node" + node.LogicalIndex);
            var t = go.transform;
            t.SetParent(parent, false);
            System.Numerics.Matrix4x4.Decompose(node.LocalMatrix, out var s, out var r, out var p);
            // glTF is right-handed and Unity left-handed: the X axis is mirrored.
            t.localPosition = new Vector3(-p.X, p.Y, p.Z);
            t.localRotation = new Quaternion(r.X, -r.Y, -r.Z, r.W);
            t.localScale = new Vector3(s.X, s.Y, s.Z);
            if (node.Mesh != null)
                go.AddComponent<MeshRenderer>().sharedMaterials = node.Mesh.Primitives.Where(pr => pr.Material != null)
                    .Select(pr => materials[pr.Material.LogicalIndex]).ToArray();
            foreach (var child in node.VisualChildren) await Instantiate(child, t);
        }
    }
}
