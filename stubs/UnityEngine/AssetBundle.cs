// Stand-in for the Unity engine: AssetBundle over a plain text placeholder format.
// One line per object: "<path> [material ...]", path "Root/Child/Grandchild"; '#' lines and blank lines are ignored.
// Each path segment is a GameObject; a line naming materials gives its object a unit-cube mesh (MeshFilter) and a
// MeshRenderer with those materials (shader "Standard", one Material per name in the bundle). Roots are prefab assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private readonly List<Object> m_assets = new List<Object>();
        private readonly List<GameObject> m_roots = new List<GameObject>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) return null;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return Parse(reader.ReadToEnd());
        }

        private static AssetBundle Parse(string text)
        {
            var bundle = new AssetBundle();
            var objects = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            var materials = new Dictionary<string, Material>(StringComparer.Ordinal);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                GameObject go = bundle.Get(words[0], objects);
                if (words.Length == 1) continue;
                var mesh = new Mesh { name = go.name };
                bundle.m_assets.Add(mesh);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = words.Skip(1).Select(n =>
                {
                    if (!materials.TryGetValue(n, out Material m))
                    {
                        materials[n] = m = new Material(Shader.Find("Standard")) { name = n };
                        bundle.m_assets.Add(m);
                    }
                    return m;
                }).ToArray();
            }
            return bundle;
        }

        private GameObject Get(string path, Dictionary<string, GameObject> objects)
        {
            if (objects.TryGetValue(path, out GameObject go)) return go;
            int slash = path.LastIndexOf('/');
            if (slash < 0)
            {
                go = StandIn.Engine.NewPrefab(path);
                m_roots.Add(go);
            }
            else
            {
                go = new GameObject(path.Substring(slash + 1));
                go.transform.SetParent(Get(path.Substring(0, slash), objects).transform, false);
            }
            m_assets.Add(go);
            return objects[path] = go;
        }

        // A root object by name (case-insensitive), or another loaded asset of the type by name.
        public T LoadAsset<T>(string name) where T : Object
        {
            Type type = typeof(T);
            string n = Path.GetFileNameWithoutExtension(name ?? "");
            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                GameObject root = m_roots.FirstOrDefault(r => r && string.Equals(r.name, n, StringComparison.OrdinalIgnoreCase));
                if (root) return (T)(Object)root;
            }
            return (T)m_assets.FirstOrDefault(a => a && type.IsInstanceOfType(a) && string.Equals(a.name, n, StringComparison.OrdinalIgnoreCase));
        }

        // false keeps what was loaded; true destroys it too.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object asset in m_assets) DestroyImmediate(asset);
            m_assets.Clear();
            m_roots.Clear();
            DestroyImmediate(this);
        }
    }
}
