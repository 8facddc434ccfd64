// Stand-in for Unity's AssetBundle: a loaded bundle file and the named assets it holds.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private string path;

        /// <summary>
        /// Nothing in this stub sets this, so it stays false. Unity sets it for bundles built from
        /// scenes.
        /// </summary>
        public bool isStreamedSceneAssetBundle { get; private set; }

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            string full = Path.GetFullPath(path);
            foreach (AssetBundle other in loaded)
            {
                if (string.Equals(other.path, full, StringComparison.Ordinal))
                {
                    return null;
                }
            }
            // The file is never read here, so the bundle holds no assets and every LoadAsset call
            // finds nothing. Unity loads the bundle's contents from the file.
            AssetBundle bundle = new AssetBundle();
            bundle.path = full;
            bundle.name = Path.GetFileName(path);
            loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundle[] GetAllLoadedAssetBundles()
        {
            return loaded.ToArray();
        }

        public string[] GetAllAssetNames()
        {
            return new List<string>(assets.Keys).ToArray();
        }

        public Object LoadAsset(string name)
        {
            return LoadAsset(name, typeof(Object));
        }

        public Object LoadAsset(string name, Type type)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            foreach (KeyValuePair<string, Object> pair in assets)
            {
                if (type.IsInstanceOfType(pair.Value) && Matches(pair.Key, name))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return (T)LoadAsset(name, typeof(T));
        }

        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object
        {
            List<T> found = new List<T>();
            foreach (KeyValuePair<string, Object> pair in assets)
            {
                if (pair.Value is T asset && Matches(pair.Key, name))
                {
                    found.Add(asset);
                }
            }
            return found.ToArray();
        }

        public Object[] LoadAllAssets()
        {
            return LoadAllAssets<Object>();
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object value in assets.Values)
            {
                if (value is T asset)
                {
                    found.Add(asset);
                }
            }
            return found.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object value in assets.Values)
                {
                    Object.Destroy(value);
                }
            }
            assets.Clear();
            loaded.Remove(this);
        }

        private static bool Matches(string assetPath, string name)
        {
            if (string.Equals(assetPath, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return string.Equals(Path.GetFileNameWithoutExtension(assetPath), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(assetPath), name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
