// Stand-in for Unity's AssetBundle. The art is missing, so a bundle here is a text file naming its
// assets, one "Type Name" a line; loading an asset makes a new blank object of that type and name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly string[] AssetTypes = { nameof(GameObject), nameof(Material) };
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private string _path;
        private string[][] _assets;

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (Loaded.Any(b => b._path == full))
            {
                Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            string[][] assets;
            try
            {
                assets = File.ReadAllLines(full).Where(l => l.Trim().Length > 0).Select(l => l.Trim().Split(' ', 2)).ToArray();
            }
            catch (IOException)
            {
                return null;
            }
            if (assets.Length == 0 || assets.Any(a => a.Length != 2 || !AssetTypes.Contains(a[0]))) return null;
            var bundle = new AssetBundle { _path = full, _assets = assets, name = Path.GetFileName(full) };
            Loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.ToArray();

        public bool Contains(string name) => _assets.Any(a => a[1] == name);

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_assets.Any(a => a[0] == typeof(T).Name && a[1] == name)) return null;
            if (typeof(T) == typeof(Material)) return (T)(Object)new Material(Shader.Find("Standard")) { name = name };

            // A model: a root with one child drawn by a SkinnedMeshRenderer on an empty mesh.
            var root = new GameObject(name);
            var mesh = new GameObject(name + "Mesh");
            mesh.transform.SetParentSilently(root.transform);
            var skin = mesh.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = new Mesh { name = name };
            foreach (GameObject go in new[] { root, mesh })
            {
                go.isAsset = true;
                GameObject.All.Remove(go);
                GameObject.Assets.Add(go);
            }
            return (T)(Object)root;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            Loaded.Remove(this);
            destroyed = true;
        }
    }
}
