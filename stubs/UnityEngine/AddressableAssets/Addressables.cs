// Stand-in for Unity's Addressables: the resource locators and the shared resource manager.
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly List<IResourceLocator> locators = new List<IResourceLocator>();

        public static ResourceManager ResourceManager { get; } = new ResourceManager();

        /// <summary>
        /// This is always empty here, because nothing adds to the list. Unity lists the locators of
        /// the catalogs it has loaded.
        /// </summary>
        public static IEnumerable<IResourceLocator> ResourceLocators
        {
            get { return locators.ToArray(); }
        }

        public static void Release(AsyncOperationHandle handle)
        {
            ResourceManager.Release(handle);
        }
    }
}
