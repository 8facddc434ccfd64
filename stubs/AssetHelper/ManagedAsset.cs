// Stand-in for the asset-helper plug-in's ManagedAsset<T>: a named asset, from a scene or a bundle, loaded through Addressables on demand.
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace Silksong.AssetHelper.ManagedAssets
{
    public class ManagedAsset<T>
    {
        private ManagedAsset(string sceneName, string bundleName, string assetPath)
        {
            SceneName = sceneName;
            BundleName = bundleName;
            AssetPath = assetPath;
        }

        public string SceneName { get; }
        public string BundleName { get; }
        public string AssetPath { get; }
        public AsyncOperationHandle<T> Handle { get; private set; }

        public string Key
        {
            get { return (SceneName ?? BundleName) + "/" + AssetPath; }
        }

        public static ManagedAsset<T> FromSceneAsset(string sceneName, string assetPath)
        {
            return new ManagedAsset<T>(sceneName, null, assetPath);
        }

        public static ManagedAsset<T> FromNonSceneAsset(string assetPath, string bundleName)
        {
            return new ManagedAsset<T>(null, bundleName, assetPath);
        }

        public AsyncOperationHandle<T> Load()
        {
            if (Handle.IsValid())
            {
                Addressables.ResourceManager.Acquire(Handle);
                return Handle;
            }
            foreach (IResourceLocator locator in Addressables.ResourceLocators)
            {
                if (locator.Locate(Key, typeof(T), out IList<IResourceLocation> locations) && locations.Count > 0)
                {
                    Handle = Addressables.ResourceManager.ProvideResource<T>(locations[0]);
                    return Handle;
                }
            }
            Handle = Addressables.ResourceManager.CreateCompletedOperation(default(T), "No resource locator knows the asset '" + Key + "'.");
            return Handle;
        }

        public void Unload()
        {
            if (Handle.IsValid())
            {
                Addressables.Release(Handle);
            }
        }
    }
}
