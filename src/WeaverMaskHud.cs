/*
 * Draws extra mask sprites beside the game's native health masks while Weaver is equipped, one for
 * each unit of WeaverMaskArmor.Count. A hidden host object that survives scene loads runs the
 * frame-animation coroutines, and Tick keeps the WovenMasks list matched to the armor. Tick
 * resyncs when the armor version changes or the live mask count drifts. It then places each entry
 * by stepping outward from the highest native mask, using the spacing measured between the two
 * highest native masks. PlayConverted and PlayConsumed add or remove masks with the transform
 * frames, played forward to build a mask and backward to break one. DestroyForSceneChange clears
 * the cached template so the next scene's HUD is found again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>Hidden host for the multi-mask scene indicators.</summary>
    internal static class WeaverMaskHud
    {
        /// <summary>
        /// Created lazily by EnsureHost and used to run coroutines; it survives scene changes and
        /// is cleared only by Shutdown.
        /// </summary>
        private static WeaverMaskHudHost host;
        /// <summary>
        /// Cached transform sprites in index order; null until resolved, and shorter than
        /// TransformFrameCount when some frames could not be found.
        /// </summary>
        private static Sprite[] transformFrames;
        /// <summary>
        /// Set before the search starts, so a failed lookup is not repeated on every add;
        /// PrewarmTransformFrames clears it again when the result was incomplete.
        /// </summary>
        private static bool transformFrameLookupDone;
        private static Sprite fallbackSprite;
        /// <summary>
        /// Highest-numbered native mask that was found; woven masks share its parent, layer,
        /// rotation and scale and are offset from its position.
        /// </summary>
        private static Transform nativeMaskTemplate;
        private static Renderer nativeMaskRenderer;
        /// <summary>
        /// Local-space offset from one native mask number to the next.
        /// </summary>
        private static Vector3 nativeMaskSpacing;
        /// <summary>
        /// Unscaled time before which a failed template search is not retried, which limits the
        /// FindObjectsByType scan to once per TemplateLookupRetrySeconds.
        /// </summary>
        private static float nextTemplateLookupAt;
        /// <summary>
        /// Maximum health seen at the last template check; any change forces the template to be
        /// found again.
        /// </summary>
        private static int nativeMaskHealthCap;

        /// <summary>
        /// Retiring marks an entry whose break animation is playing: it keeps its list slot and
        /// position until the coroutine destroys it, but it no longer counts as live.
        /// </summary>
        private sealed class WovenMaskEntry
        {
            internal GameObject Root;
            internal SpriteRenderer Renderer;
            internal Coroutine Animation;
            internal bool Retiring;
        }

        /// <summary>
        /// List order is display order: entry i is placed i + 1 spacings beyond the template, and
        /// new masks are appended.
        /// </summary>
        private static readonly List<WovenMaskEntry> WovenMasks =
            new List<WovenMaskEntry>();

        /// <summary>
        /// Armor version the list was last matched to; reset to -1 so the next Tick compares it
        /// against the current version again.
        /// </summary>
        private static int lastSyncedVersion = -1;

        private const string WovenMaskName = "Weaver Woven Mask Independent";
        private const string TransformSpritePrefix = "HUD_health_evolve_transform";
        private const int TransformFrameCount = 5;
        /// <summary>
        /// 0.055 s per frame, so a five-frame build takes about 0.275 s of real time; the break
        /// animation uses 0.6 of this.
        /// </summary>
        private const float TransformFrameTime = 0.055f;
        private const float TemplateLookupRetrySeconds = 0.5f;

        /// <summary>
        /// HideAndDontSave keeps the host out of the hierarchy and out of saved scenes, and
        /// DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        private static WeaverMaskHudHost EnsureHost()
        {
            if (host != null)
            {
                return host;
            }

            var obj = new GameObject("Weaver Mask HUD");
            UnityEngine.Object.DontDestroyOnLoad(obj);
            obj.hideFlags = HideFlags.HideAndDontSave;
            host = obj.AddComponent<WeaverMaskHudHost>();
            return host;
        }

        /// <summary>Called by the plugin on a scene change.</summary>
        internal static void DestroyForSceneChange()
        {
            // Woven masks are children of the vanilla HUD, which the game
            // re-instantiates per scene, so drop the extras here; the host
            // survives, and each combat scene rebuilds on arrival.
            DestroyAllWovenMasks();
            // A zero lookup time lets the next EnsureNativeMaskTemplate search the new scene at
            // once instead of waiting out a retry delay.
            nativeMaskTemplate = null;
            nativeMaskRenderer = null;
            nativeMaskSpacing = Vector3.zero;
            nextTemplateLookupAt = 0f;
            lastSyncedVersion = -1;
        }

        /// <summary>Called by the plugin on its own destruction; removes the
        /// woven masks and the persistent host as well.</summary>
        internal static void Shutdown()
        {
            DestroyForSceneChange();
            if (host != null)
            {
                UnityEngine.Object.Destroy(host.gameObject);
                host = null;
            }
        }

        /// <summary>
        /// Walks the list backward and stops each build coroutine before its root is destroyed, so
        /// no animation keeps writing to a destroyed renderer.
        /// </summary>
        private static void DestroyAllWovenMasks()
        {
            for (int i = WovenMasks.Count - 1; i >= 0; i--)
            {
                var entry = WovenMasks[i];
                if (entry != null)
                {
                    if (entry.Animation != null && host != null)
                    {
                        host.StopCoroutine(entry.Animation);
                    }

                    if (entry.Root != null)
                    {
                        UnityEngine.Object.Destroy(entry.Root);
                    }
                }
            }

            WovenMasks.Clear();
        }

        /// <summary>Called by the host each frame to keep masks synchronized.</summary>
        internal static void Tick()
        {
            // Unequipping drops every mask but leaves lastSyncedVersion alone; on re-equip
            // NeedsRefresh sees zero live masks against the armor count and rebuilds them.
            if (!WeaverCombat.IsWeaverEquipped())
            {
                if (WovenMasks.Count > 0)
                {
                    DestroyAllWovenMasks();
                }

                return;
            }

            // NeedsRefresh catches masks lost without a version change, such as roots destroyed
            // together with their HUD parent.
            if (WeaverMaskArmor.Version != lastSyncedVersion || NeedsRefresh())
            {
                Sync();
            }

            // Positioning runs every frame the template is available, so masks follow the native
            // HUD if it moves.
            if (EnsureNativeMaskTemplate())
            {
                PositionWovenMasks();
            }
        }

        /// <summary>
        /// Live means the root still exists and the entry is not retiring; this matches the count
        /// Sync uses.
        /// </summary>
        private static bool NeedsRefresh()
        {
            int liveCount = 0;
            for (int i = 0; i < WovenMasks.Count; i++)
            {
                if (WovenMasks[i] != null && WovenMasks[i].Root != null && !WovenMasks[i].Retiring)
                {
                    liveCount++;
                }
            }

            return liveCount != WeaverMaskArmor.Count;
        }

        /// <summary>
        /// Example: with 2 live masks and a Count of 4, it makes two AddWovenMask(false) calls;
        /// with 3 live and a Count of 1, it removes the two newest without animation. If an add
        /// bails out for lack of a template, the counter still advances, and the gap is picked up
        /// by NeedsRefresh on a later Tick.
        /// </summary>
        private static void Sync()
        {
            lastSyncedVersion = WeaverMaskArmor.Version;
            int target = WeaverMaskArmor.Count;
            int existing = 0;
            for (int i = 0; i < WovenMasks.Count; i++)
            {
                if (WovenMasks[i] != null && WovenMasks[i].Root != null && !WovenMasks[i].Retiring)
                {
                    existing++;
                }
            }

            while (existing > target)
            {
                RemoveLastWovenMask(false);
                existing--;
            }

            while (existing < target)
            {
                AddWovenMask(false);
                existing++;
            }
        }

        /// <summary>
        /// Storing the version first stops the next Tick from also syncing the same change; any
        /// leftover count mismatch is fixed by NeedsRefresh afterward.
        /// </summary>
        internal static void PlayConverted(int addedCount)
        {
            if (addedCount <= 0)
            {
                return;
            }

            lastSyncedVersion = WeaverMaskArmor.Version;
            for (int i = 0; i < addedCount; i++)
            {
                AddWovenMask(true);
            }
        }

        /// <summary>
        /// Does not store the version, so the next Tick's Sync counts only non-retiring masks and
        /// will not remove a second one for the same change.
        /// </summary>
        internal static void PlayConsumed()
        {
            RemoveLastWovenMask(true);
        }

        private static void AddWovenMask(bool animate)
        {
            Sprite[] frames = GetTransformFrames();
            // The last frame is the finished mask, so a mask added without animation appears
            // complete; with no frames the generated ring sprite is used.
            Sprite first = frames != null && frames.Length > 0 ? frames[frames.Length - 1] : GetFallbackSprite();
            if (first == null)
            {
                return;
            }

            if (!EnsureNativeMaskTemplate())
            {
                return;
            }

            var obj = new GameObject(WovenMaskName);
            obj.layer = nativeMaskTemplate.gameObject.layer;
            // worldPositionStays false makes the later localPosition writes relative to the native
            // HUD container.
            obj.transform.SetParent(nativeMaskTemplate.parent, false);

            var sr = obj.AddComponent<SpriteRenderer>();
            sr.sprite = first;
            sr.color = Color.white;
            sr.sortingLayerID = nativeMaskRenderer.sortingLayerID;
            // One sorting order above the native mask so the woven mask draws on top of it.
            sr.sortingOrder = nativeMaskRenderer.sortingOrder + 1;

            var entry = new WovenMaskEntry
            {
                Root = obj,
                Renderer = sr
            };
            WovenMasks.Add(entry);

            // Animation needs at least two frames; a single frame leaves the static sprite in
            // place.
            if (animate && frames != null && frames.Length > 1)
            {
                entry.Animation = EnsureHost().StartCoroutine(PlayTransform(entry, frames));
            }

            // Placing the new mask right away avoids showing it for a frame at the parent's
            // origin.
            PositionWovenMasks();
        }

        /// <summary>
        /// Scans from the end for the newest live, non-retiring entry and prunes entries whose root
        /// is already gone; scanning backward keeps the lower indices valid after RemoveAt.
        /// </summary>
        private static void RemoveLastWovenMask(bool animate)
        {
            for (int i = WovenMasks.Count - 1; i >= 0; i--)
            {
                var entry = WovenMasks[i];
                if (entry == null || entry.Root == null || entry.Retiring)
                {
                    if (entry != null && entry.Root == null)
                    {
                        WovenMasks.RemoveAt(i);
                    }

                    continue;
                }

                // A build animation still running on this mask is stopped so it does not overwrite
                // the break frames.
                if (entry.Animation != null && host != null)
                {
                    host.StopCoroutine(entry.Animation);
                    entry.Animation = null;
                }

                // Destroys at once when there is no animation, no host, or the frame cache was
                // never filled.
                if (!animate || host == null || transformFrames == null)
                {
                    UnityEngine.Object.Destroy(entry.Root);
                    WovenMasks.RemoveAt(i);
                    return;
                }

                // The retiring entry stays in the list, so the masks after it keep their positions
                // until the break animation finishes.
                entry.Retiring = true;
                EnsureHost().StartCoroutine(PlayBreakThenDestroy(entry, i));
                return;
            }
        }

        /// <summary>
        /// Steps through the frames forward on real time, so it keeps going while time scale is
        /// zero, and stops early if the renderer has been destroyed.
        /// </summary>
        private static IEnumerator PlayTransform(WovenMaskEntry entry, Sprite[] frames)
        {
            for (int i = 0; i < frames.Length; i++)
            {
                if (entry.Renderer == null)
                {
                    yield break;
                }

                entry.Renderer.sprite = frames[i];
                yield return new WaitForSecondsRealtime(TransformFrameTime);
            }

            if (entry.Renderer != null)
            {
                entry.Renderer.sprite = frames[frames.Length - 1];
            }

            // Clearing the handle tells later removals that there is no coroutine left to stop.
            entry.Animation = null;
        }

        /// <summary>
        /// Plays the frames in reverse at 0.6 of the build time, about 0.033 s each, then destroys
        /// the root. Removal uses the entry reference because the list may have shifted since the
        /// coroutine started.
        /// </summary>
        private static IEnumerator PlayBreakThenDestroy(WovenMaskEntry entry, int listIndex)
        {
            Sprite[] frames = GetTransformFrames();
            if (frames != null)
            {
                for (int i = frames.Length - 1; i >= 0; i--)
                {
                    if (entry.Renderer == null)
                    {
                        break;
                    }

                    entry.Renderer.sprite = frames[i];
                    yield return new WaitForSecondsRealtime(TransformFrameTime * 0.6f);
                }
            }

            if (entry.Root != null)
            {
                UnityEngine.Object.Destroy(entry.Root);
            }

            WovenMasks.Remove(entry);
        }

        /// <summary>
        /// Finds native masks through their PlayMaker FSMs named "health_display" and their "Health
        /// Number" variable, keeps the two highest numbers within max health, and caches the higher
        /// one with the spacing between them.
        /// </summary>
        private static bool EnsureNativeMaskTemplate()
        {
            // The native HUD can be rebuilt across scenes; rediscover it whenever
            // the player's maximum health changes.
            int healthCap = PlayerData.instance != null ? PlayerData.instance.CurrentMaxHealth : 0;
            // Example: max health rising from 5 to 6 adds a native mask, so the cached top mask is
            // no longer the highest and is dropped.
            if (nativeMaskHealthCap != healthCap)
            {
                nativeMaskTemplate = null;
                nativeMaskRenderer = null;
                nextTemplateLookupAt = 0f;
                nativeMaskHealthCap = healthCap;
            }

            if (nativeMaskTemplate != null && nativeMaskRenderer != null)
            {
                return true;
            }

            if (Time.unscaledTime < nextTemplateLookupAt)
            {
                return false;
            }

            // The retry time is set before scanning, so a failed search waits
            // TemplateLookupRetrySeconds before the next attempt.
            nextTemplateLookupAt = Time.unscaledTime + TemplateLookupRetrySeconds;
            var fsms = UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None);
            PlayMakerFSM highest = null, below = null;
            int highestNumber = 0, belowNumber = 0;
            for (int i = 0; i < fsms.Length; i++)
            {
                PlayMakerFSM fsm = fsms[i];
                if (fsm == null || fsm.FsmName != "health_display")
                {
                    continue;
                }

                FsmInt value = fsm.FsmVariables.FindFsmInt("Health Number");
                // Only numbers from 1 to the current max health are considered.
                if (value == null || value.Value <= 0 || value.Value > healthCap)
                {
                    continue;
                }

                // Keeps a running top two: numbers 1 to 5 leave highest at 5 and below at 4.
                if (value.Value > highestNumber)
                {
                    below = highest;
                    belowNumber = highestNumber;
                    highest = fsm;
                    highestNumber = value.Value;
                }
                else if (value.Value > belowNumber)
                {
                    below = fsm;
                    belowNumber = value.Value;
                }
            }

            // Both masks must share a parent so their local positions can be compared.
            if (highest == null || below == null || highest.transform.parent != below.transform.parent)
            {
                return false;
            }

            Renderer renderer = highest.GetComponent<Renderer>();
            if (renderer == null)
            {
                renderer = highest.GetComponentInChildren<Renderer>();
            }

            if (renderer == null)
            {
                return false;
            }

            nativeMaskTemplate = highest.transform;
            nativeMaskRenderer = renderer;
            // Dividing by the number gap turns the pair into an offset per mask: mask 5 at x = 4.0
            // and mask 3 at x = 3.0 give (1.0) / 2 = 0.5 per mask.
            nativeMaskSpacing = (highest.transform.localPosition - below.transform.localPosition)
                / (highestNumber - belowNumber);
            return true;
        }

        /// <summary>
        /// Entry i goes to template + spacing × (i + 1); with a spacing of 0.5 the first woven mask
        /// sits 0.5 past the top native mask and the second sits 1.0 past it. Entries with a
        /// destroyed root are skipped but still hold their index.
        /// </summary>
        private static void PositionWovenMasks()
        {
            if (nativeMaskTemplate == null)
            {
                return;
            }

            for (int i = 0; i < WovenMasks.Count; i++)
            {
                var entry = WovenMasks[i];
                if (entry == null || entry.Root == null)
                {
                    continue;
                }

                Transform t = entry.Root.transform;
                // Reparents masks whose original parent was replaced by a rebuilt HUD.
                if (t.parent != nativeMaskTemplate.parent)
                {
                    t.SetParent(nativeMaskTemplate.parent, false);
                }

                t.localPosition = nativeMaskTemplate.localPosition + nativeMaskSpacing * (i + 1);
                t.localRotation = nativeMaskTemplate.localRotation;
                t.localScale = nativeMaskTemplate.localScale;
            }
        }

        /// <summary>Resolve the transform animation sprites ahead of time so
        /// the first conversion does not do asset work mid-gesture. If not all
        /// frames are resident yet, the lookup is allowed to run again later.</summary>
        internal static void PrewarmTransformFrames()
        {
            // A complete earlier lookup leaves the flag set, so later calls return at once.
            if (transformFrameLookupDone)
            {
                return;
            }

            Sprite[] found = GetTransformFrames();
            if (found == null || found.Length < TransformFrameCount)
            {
                transformFrames = null;
                transformFrameLookupDone = false;
                WeaverCrestPlugin.ModLog.LogInfo("Weaver mask HUD warm-up: transform frames not all resident yet; the first bind will look them up again.");
            }
        }

        /// <summary>
        /// Returns the cache if present. After a lookup has run, it returns the possibly null cache
        /// without searching again, until PrewarmTransformFrames clears the flag.
        /// </summary>
        private static Sprite[] GetTransformFrames()
        {
            if (transformFrames != null)
            {
                return transformFrames;
            }

            if (transformFrameLookupDone)
            {
                return transformFrames;
            }

            transformFrameLookupDone = true;
            // Search the loaded sprite assets by name, then fall back to the
            // loaded asset bundles for any frames still missing.
            var found = new Sprite[TransformFrameCount];
            int count = 0;
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite == null || string.IsNullOrEmpty(sprite.name))
                {
                    continue;
                }

                if (!sprite.name.StartsWith(TransformSpritePrefix))
                {
                    continue;
                }

                // The suffix after the prefix must parse as the frame index, so a name ending in
                // "3" fills slot 3; the first sprite found for each slot wins.
                if (!int.TryParse(sprite.name.Substring(TransformSpritePrefix.Length), out int index))
                {
                    continue;
                }

                if (index < 0 || index >= TransformFrameCount || found[index] != null)
                {
                    continue;
                }

                found[index] = sprite;
                count++;
            }

            // The bundle search only fills slots that are still empty and returns how many it
            // added.
            if (count < TransformFrameCount)
            {
                count += ResolveTransformFramesFromLoadedBundles(found);
            }

            // A null result makes AddWovenMask fall back to the generated sprite and skip
            // animation.
            if (count == 0)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Weaver mask HUD: HUD_health_evolve_transform sprites were not resident; falling back to a generated silk overlay.");
                return null;
            }

            // Missing frames are dropped while index order is kept: frames 0, 2 and 4 give a
            // three-frame array.
            if (count < TransformFrameCount)
            {
                var compact = new List<Sprite>();
                for (int i = 0; i < found.Length; i++)
                {
                    if (found[i] != null)
                    {
                        compact.Add(found[i]);
                    }
                }

                transformFrames = compact.ToArray();
                WeaverCrestPlugin.ModLog.LogInfo("Weaver mask HUD: resolved " + count + "/" + TransformFrameCount + " transform frames.");
                return transformFrames;
            }

            transformFrames = found;
            WeaverCrestPlugin.ModLog.LogInfo("Weaver mask HUD: resolved all " + TransformFrameCount + " HUD_health_evolve_transform frames.");
            return transformFrames;
        }

        /// <summary>
        /// Checks non-scene bundles for asset names that contain "hud_evolve", ignoring case, loads
        /// their Sprite subassets and fills empty slots using the same name rule; any exception
        /// skips that bundle or asset. Returns the number of slots newly filled.
        /// </summary>
        private static int ResolveTransformFramesFromLoadedBundles(Sprite[] found)
        {
            int resolved = 0;
            AssetBundle[] bundles = AssetBundle.GetAllLoadedAssetBundles();
            for (int b = 0; b < bundles.Length; b++)
            {
                AssetBundle bundle = bundles[b];
                if (bundle == null)
                {
                    continue;
                }

                string[] names;
                try
                {
                    // Streamed scene bundles can contain prefab/text assets; asking
                    // them for Sprite subassets is both noisy and unnecessary.
                    if (bundle.isStreamedSceneAssetBundle)
                    {
                        continue;
                    }

                    names = bundle.GetAllAssetNames();
                }
                catch
                {
                    continue;
                }

                if (names == null)
                {
                    continue;
                }

                for (int n = 0; n < names.Length; n++)
                {
                    string assetName = names[n];
                    if (string.IsNullOrEmpty(assetName)
                        || assetName.IndexOf("hud_evolve", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    Sprite[] loaded;
                    try
                    {
                        loaded = bundle.LoadAssetWithSubAssets<Sprite>(assetName);
                    }
                    catch
                    {
                        continue;
                    }

                    if (loaded == null)
                    {
                        continue;
                    }

                    for (int i = 0; i < loaded.Length; i++)
                    {
                        Sprite sprite = loaded[i];
                        if (sprite == null || string.IsNullOrEmpty(sprite.name) || !sprite.name.StartsWith(TransformSpritePrefix))
                        {
                            continue;
                        }

                        if (!int.TryParse(sprite.name.Substring(TransformSpritePrefix.Length), out int index))
                        {
                            continue;
                        }

                        if (index < 0 || index >= TransformFrameCount || found[index] != null)
                        {
                            continue;
                        }

                        found[index] = sprite;
                        resolved++;
                    }
                }
            }

            return resolved;
        }

        /// <summary>
        /// Builds and caches a 64×64 pale ring at 100 pixels per unit. The centre is 31.5, the
        /// outer radius about 29.6 and the inner radius about 19.5.
        /// </summary>
        private static Sprite GetFallbackSprite()
        {
            if (fallbackSprite != null)
            {
                return fallbackSprite;
            }
        
            const int size = 64;
            const float center = (size - 1) * 0.5f;
            var tex = new Texture2D(size, size, TextureFormat.ARGB32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp
            };
        
            float outer = center * 0.94f;
            float inner = center * 0.62f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha;
                    if (radius > outer)
                    {
                        // Beyond the outer radius, alpha fades from 1 to 0 over 2.5 pixels.
                        alpha = Mathf.Clamp01(1f - ((radius - outer) / 2.5f));
                    }
                    else if (radius < inner)
                    {
                        // Inside the inner radius, alpha is 0.175 at the edge and drops to 0 three
                        // pixels further in.
                        alpha = Mathf.Clamp01((radius - inner + 3f) / 6f) * 0.35f;
                    }
                    else
                    {
                        alpha = 1f;
                    }

                    // Every alpha is scaled by 0.85, so the solid band draws at 0.85.
                    tex.SetPixel(x, y, new Color(0.92f, 0.96f, 1f, alpha * 0.85f));
                }
            }

            tex.Apply();
            fallbackSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            fallbackSprite.hideFlags = HideFlags.HideAndDontSave;
            return fallbackSprite;
        }
    }
}
