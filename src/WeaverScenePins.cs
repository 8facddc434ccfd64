/*
 * Keeps reference-counted pins on Addressables resources, keyed by string. An "asset:" key holds a
 * managed asset's handle plus any dependencies added later. Any other key is treated as a scene
 * name, whose asset bundle dependencies are located and requested directly. Each Acquire or Retain
 * must be matched by a Release, and when the count reaches zero every held handle is released. An
 * "asset:" key can only be created by RetainAsset; Acquire refuses to recreate one.
 */
using System;
using System.Collections.Generic;
using Silksong.AssetHelper.ManagedAssets;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;


namespace WeaverCrestMod
{
    internal static class WeaverScenePins
    {
        /// <summary>
        /// Retired is set when the pin is dropped, so late bundle completions do not log errors for
        /// a scene that is no longer wanted.
        /// </summary>
        private sealed class Pin
        {
            internal int Count;
            internal bool Retired;
            internal readonly List<AsyncOperationHandle> Handles = new List<AsyncOperationHandle>();
        }

        private static readonly Dictionary<string, Pin> Pins =
            new Dictionary<string, Pin>();

        /// <summary>
        /// Only the first retain acquires an extra reference on the asset's handle; later ones just
        /// raise the count.
        /// </summary>
        internal static string RetainAsset(ManagedAsset<GameObject> asset)
        {
            string key = "asset:" + asset.Key;
            if (Pins.TryGetValue(key, out Pin pin))
            {
                pin.Count++;
            }
            else
            {
                pin = new Pin { Count = 1 };
                pin.Handles.Add(Addressables.ResourceManager.Acquire(asset.Handle));
                Pins.Add(key, pin);
            }
            return key;
        }

        /// <summary>
        /// The key must already be pinned; the dictionary indexer throws for an unknown key. A
        /// handle already held by the pin is not acquired again.
        /// </summary>
        internal static void RetainDependency(
            string key,
            AsyncOperationHandle dependency)
        {
            Pin pin = Pins[key];
            if (!pin.Handles.Contains(dependency))
            {
                Addressables.ResourceManager.Acquire(dependency);
                pin.Handles.Add(dependency);
            }
        }

        internal static void Acquire(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            if (Pins.TryGetValue(key, out Pin existing))
            {
                existing.Count++;
                return;
            }

            // An asset pin that has been fully released cannot be restored here, because only
            // RetainAsset has the handle to rebuild it.
            if (key.StartsWith("asset:", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Recruit asset lease has expired: " + key);
            }
            // The pin is added before any lookup so that the catch block's Release finds it, takes
            // the count from 1 to 0, and releases whatever handles were gathered.
            var pin = new Pin { Count = 1 };
            Pins.Add(key, pin);
            try
            {
                IList<IResourceLocation> locations = null;
                // The first locator that returns a non-empty location list for "Scenes/" plus the
                // key is used.
                foreach (IResourceLocator locator in Addressables.ResourceLocators)
                {
                    if (locator.Locate("Scenes/" + key, typeof(SceneInstance),
                            out locations) &&
                        locations != null && locations.Count > 0)
                    {
                        break;
                    }
                }

                if (locations == null || locations.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Recruit source scene has no resource location: " + key);
                }

                // Request the scene's bundle dependencies directly and hold
                // every handle until the pin is released.
                var retained = new HashSet<IResourceLocation>();
                for (int i = 0; i < locations.Count; i++)
                {
                    RetainSceneBundles(
                        locations[i],
                        pin,
                        key,
                        retained);
                }

                // A scene whose dependency graph contains no asset bundle location counts as a
                // failure and is released again.
                if (pin.Handles.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Recruit source scene has no loaded bundle dependencies: " + key);
                }
            }
            catch
            {
                Release(key);
                throw;
            }
        }

        /// <summary>
        /// Walks the dependency graph depth first, using visited to skip repeated or cyclic
        /// locations. It requests only locations whose resource type is an asset bundle. Each
        /// handle is stored at once, before it completes, so that Release can free it even if
        /// loading fails.
        /// </summary>
        private static void RetainSceneBundles(
            IResourceLocation location,
            Pin pin,
            string scene,
            HashSet<IResourceLocation> visited)
        {
            if (location == null || !visited.Add(location))
            {
                return;
            }
            if (location.HasDependencies)
            {
                for (int i = 0; i < location.Dependencies.Count; i++)
                {
                    RetainSceneBundles(
                        location.Dependencies[i],
                        pin,
                        scene,
                        visited);
                }
            }

            if (location.ResourceType !=
                typeof(IAssetBundleResource))
            {
                return;
            }

            AsyncOperationHandle<IAssetBundleResource> handle =
                Addressables.ResourceManager
                    .ProvideResource<IAssetBundleResource>(
                        location);
            pin.Handles.Add(handle);
            handle.Completed += op =>
            {
                if (!pin.Retired &&
                    op.Status !=
                        AsyncOperationStatus.Succeeded)
                {
                    WeaverCrestPlugin.ModLog.LogError(
                        "Recruit scene bundle unavailable for '" +
                        scene + "': " +
                        op.OperationException);
                }
            };
        }

        /// <summary>
        /// A null or unknown key does nothing, so extra releases are ignored. Handles are released
        /// in reverse order of acquisition, and invalid ones are skipped.
        /// </summary>
        internal static void Release(string key)
        {
            if (key == null ||
                !Pins.TryGetValue(key, out Pin pin))
            {
                return;
            }
            if (--pin.Count > 0)
            {
                return;
            }
            Pins.Remove(key);
            pin.Retired = true;
            for (int i = pin.Handles.Count - 1; i >= 0; i--)
            {
                if (pin.Handles[i].IsValid())
                {
                    Addressables.Release(pin.Handles[i]);
                }
            }
        }
    }
}
