/*
 * Builds the FinalAssistSilhouette figures for the all-out execution sequence and gathers the
 * voice clips each figure can use. A figure is made in one of two ways. Either a prefab that
 * passes IsUsableAllOutAssistTemplate is cloned and stripped, or a bare tk2dSprite and
 * tk2dSpriteAnimator are built around a found tk2dSpriteAnimation library. Both routes register
 * the root in finalOwnedEffectRoots and end in BuildAllOutAssist, which fills idle, jump and voice
 * data and places the figure 12 units left of the centre. Candidates come from loaded bundles
 * whose asset names contain an alias, from bundles named in the spec, or from all loaded
 * GameObjects. Name filters drop UI, effect and projectile objects. Bundle scans catch and log
 * exceptions and return null when nothing fits, so the caller can try another source.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Makes two passes over bundles that are already loaded and whose asset paths contain an
        /// alias token. The first pass loads each manifest path in spec.AssetPaths. The second
        /// loads every GameObject and keeps those whose names match an alias. Each candidate is
        /// tried as a full prefab, then as a bare animation library. The first success is returned;
        /// otherwise the result is null.
        /// </summary>
        private FinalAssistSilhouette CreateAssistFromResidentBundles(AllOutAssistSpec spec, Vector2 centre)
        {
            // The list is empty when no alias is at least four characters long. In that case both
            // passes do nothing and the method returns null.
            List<AssetBundle> bundles = FindLoadedAllOutBundlesByAssetToken(spec.Aliases);

            for (int bundleIndex = 0; bundleIndex < bundles.Count; bundleIndex++)
            {
                AssetBundle bundle = bundles[bundleIndex];
                if (bundle == null)
                {
                    continue;
                }

                for (int pathIndex = 0; pathIndex < spec.AssetPaths.Length; pathIndex++)
                {
                    // The "as" cast turns a missing asset, or one that is not a GameObject, into
                    // null, which moves on to the next manifest path.
                    GameObject prefab = TryLoadAllOutAsset(bundle, spec.AssetPaths[pathIndex]) as GameObject;
                    if (prefab == null)
                    {
                        continue;
                    }

                    // A prefab rejected here yields null rather than throwing, so the same prefab
                    // still gets a second chance as a bare animation library. Rejection can come
                    // from its name, its lack of renderers or animator clips, or a missing active
                    // clip.
                    FinalAssistSilhouette asGameObject = CreateAssistFromTemplate(spec, prefab, centre, "resident bundle prefab");
                    if (asGameObject != null)
                    {
                        return asGameObject;
                    }

                    // When the prefab holds no animator library and no tk2dSpriteAnimation
                    // component, FindTk2dAnimation returns null and CreateAssistFromTk2dAnimation
                    // returns null at once.
                    FinalAssistSilhouette asAnimation = CreateAssistFromTk2dAnimation(spec, FindTk2dAnimation(prefab), centre, "resident bundle animation prefab");
                    if (asAnimation != null)
                    {
                        return asAnimation;
                    }
                }
            }

            // Some bundle entries are animation-only or expose the prefab under an asset name that
            // does not match the manifest path, so scan every prefab by alias as well.
            for (int bundleIndex = 0; bundleIndex < bundles.Count; bundleIndex++)
            {
                AssetBundle bundle = bundles[bundleIndex];
                if (bundle == null)
                {
                    continue;
                }

                // The try covers the whole bundle. An exception from LoadAllAssets, or from
                // building one prefab, abandons that bundle's remaining prefabs, logs the failure
                // and moves to the next bundle.
                try
                {
                    GameObject[] allPrefabs = bundle.LoadAllAssets<GameObject>();
                    for (int assetIndex = 0; assetIndex < allPrefabs.Length; assetIndex++)
                    {
                        GameObject prefab = allPrefabs[assetIndex];
                        // Alias matching ignores case, spaces, underscores and hyphens. For
                        // example, alias "Big Beetle" compacts to "bigbeetle", which is found in
                        // "big_beetle-02" compacted to "bigbeetle02". The up-front name rejection
                        // also stops a rejected prefab from reaching the animation-only attempt
                        // below.
                        if (prefab == null || !MatchesAnyAllOutAlias(prefab.name, spec.Aliases) || IsRejectedAllOutAssistTemplateName(prefab.name))
                        {
                            continue;
                        }

                        FinalAssistSilhouette asGameObject = CreateAssistFromTemplate(spec, prefab, centre, "resident bundle scan prefab");
                        if (asGameObject != null)
                        {
                            return asGameObject;
                        }

                        FinalAssistSilhouette asAnimation = CreateAssistFromTk2dAnimation(spec, FindTk2dAnimation(prefab), centre, "resident bundle scan animation");
                        if (asAnimation != null)
                        {
                            return asAnimation;
                        }
                    }
                }
                catch (Exception ex)
                {
                    WeaverCrestPlugin.ModLog.LogInfo("All-out execution: resident prefab scan failed for " + spec.Name + ": " + ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only in the bundles listed in spec.BundleFiles and searches their standalone
        /// tk2dSpriteAnimation assets, not prefabs. A library is used only when its name matches an
        /// alias and it yields a suitable clip. The first one that builds successfully is returned.
        /// </summary>
        private FinalAssistSilhouette CreateAssistFromBundleAnimationScan(AllOutAssistSpec spec, Vector2 centre)
        {
            for (int bundleIndex = 0; bundleIndex < spec.BundleFiles.Length; bundleIndex++)
            {
                // The false argument is passed unchanged for each declared bundle file. A null
                // result skips that file.
                AssetBundle bundle = GetAllOutBundle(spec.BundleFiles[bundleIndex], false);
                if (bundle == null)
                {
                    continue;
                }

                try
                {
                    tk2dSpriteAnimation[] libraries = bundle.LoadAllAssets<tk2dSpriteAnimation>();
                    for (int libraryIndex = 0; libraryIndex < libraries.Length; libraryIndex++)
                    {
                        if (!MatchesAnyAllOutAlias(libraries[libraryIndex].name, spec.Aliases))
                        {
                            continue;
                        }

                        // When RequireActiveClip is false, fallback to any clip with frames is
                        // allowed, so almost every library with frames passes. When it is true,
                        // only a clip matched by preferred name counts, and its name must pass
                        // IsActiveAllOutClip. CreateAssistFromTk2dAnimation repeats this same
                        // selection, so this check only saves the build attempt.
                        tk2dSpriteAnimationClip preferred = FindAllOutClip(libraries[libraryIndex], spec.PreferredClips, !spec.RequireActiveClip);
                        if (preferred == null || (spec.RequireActiveClip && !IsActiveAllOutClip(preferred)))
                        {
                            continue;
                        }

                        FinalAssistSilhouette assist = CreateAssistFromTk2dAnimation(spec, libraries[libraryIndex], centre, "scanned bundle animation");
                        if (assist != null)
                        {
                            return assist;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged against the bundle file name, and the loop continues
                    // with the next declared file.
                    WeaverCrestPlugin.ModLog.LogInfo("All-out execution: animation scan failed for '" + spec.BundleFiles[bundleIndex] + "': " + ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Does the same prefab search as the resident scan's second pass, but over the spec's own
        /// bundle files and without the up-front name rejection. CreateAssistFromTemplate still
        /// rejects by name. A prefab with a rejected name can therefore still supply its animation
        /// library to the bare-sprite attempt.
        /// </summary>
        private FinalAssistSilhouette CreateAssistFromBundleObjectScan(AllOutAssistSpec spec, Vector2 centre)
        {
            for (int bundleIndex = 0; bundleIndex < spec.BundleFiles.Length; bundleIndex++)
            {
                AssetBundle bundle = GetAllOutBundle(spec.BundleFiles[bundleIndex], false);
                if (bundle == null)
                {
                    continue;
                }

                try
                {
                    GameObject[] allPrefabs = bundle.LoadAllAssets<GameObject>();
                    for (int assetIndex = 0; assetIndex < allPrefabs.Length; assetIndex++)
                    {
                        GameObject prefab = allPrefabs[assetIndex];
                        if (prefab == null || !MatchesAnyAllOutAlias(prefab.name, spec.Aliases))
                        {
                            continue;
                        }

                        FinalAssistSilhouette asGameObject = CreateAssistFromTemplate(spec, prefab, centre, "scanned bundle prefab");
                        if (asGameObject != null)
                        {
                            return asGameObject;
                        }

                        // Tried only after the template attempt returned null for this prefab.
                        // This path builds a new sprite object, so none of the prefab's own
                        // components are carried over.
                        FinalAssistSilhouette asAnimation = CreateAssistFromTk2dAnimation(spec, FindTk2dAnimation(prefab), centre, "scanned bundle prefab animation");
                        if (asAnimation != null)
                        {
                            return asAnimation;
                        }
                    }
                }
                catch (Exception ex)
                {
                    WeaverCrestPlugin.ModLog.LogInfo("All-out execution: prefab scan failed for '" + spec.BundleFiles[bundleIndex] + "': " + ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Usability is checked on the template and again on the activated clone. A clone that
        /// fails the second check is destroyed before it is registered. Once registered in
        /// finalOwnedEffectRoots, any later rejection must also remove it there, as the active-clip
        /// branch below does.
        /// </summary>
        private FinalAssistSilhouette CreateAssistFromTemplate(AllOutAssistSpec spec, GameObject template, Vector2 centre, string source)
        {
            if (template == null || !IsUsableAllOutAssistTemplate(template))
            {
                return null;
            }

            GameObject root = Object.Instantiate(template);
            root.name = "Weaver All-Out " + spec.Name;
            // The clone is activated before its components are disabled. By Unity's lifecycle, its
            // enabled behaviours have therefore already run Awake and OnEnable by the time
            // PrepareRuntimeAllOutAssist disables them.
            root.SetActive(true);
            if (!IsUsableAllOutAssistTemplate(root))
            {
                Object.Destroy(root);
                return null;
            }

            finalOwnedEffectRoots.Add(root);
            PrepareRuntimeAllOutAssist(root);
            // Keep the final stage readable: do not spawn the original halo/orbit/effect array.
            HideAllOutAssistHaloEffects(root);
            // The sorting order steps by 60 per archetype. Archetype 0 gets 30080, and archetype 2
            // gets 30200. Archetype 3 gets 30260, the same value the hero figure uses.
            RaiseFinalRenderers(root, finalStageSortingLayer, 30080 + spec.Archetype * 60, true, true);
            ConfigureFinalHitEffectRealtime(root);

            tk2dSpriteAnimation spriteLibrary = FindTk2dAnimation(root);
            // The clip is taken from the clone's own library. With RequireActiveClip false, it
            // falls back to the first clip with frames. If no clip is found at all,
            // PlayAllOutAssistClip does nothing and the log shows "?" as the clip name.
            tk2dSpriteAnimationClip clip = FindAllOutClip(spriteLibrary, spec.PreferredClips, !spec.RequireActiveClip);
            // IsActiveAllOutClip returns false for null, so a required active clip that is missing
            // also discards the clone.
            if (spec.RequireActiveClip && !IsActiveAllOutClip(clip))
            {
                finalOwnedEffectRoots.Remove(root);
                Object.Destroy(root);
                WeaverCrestPlugin.ModLog.LogWarning("All-out execution: '" + template.name + "' for " + spec.Name + " only exposed a non-attack clip; hiding that assist.");
                return null;
            }

            PlayAllOutAssistClip(root, clip);

            FinalAssistSilhouette result = BuildAllOutAssist(spec, root, centre, true, clip);
            WeaverCrestPlugin.ModLog.LogInfo("All-out execution: using " + source + " '" + template.name + "' for " + spec.Name + " with clip '" + (clip != null ? clip.name : "?") + "'.");
            return result;
        }

        /// <summary>
        /// Builds a fresh GameObject holding only a tk2dSprite and a tk2dSpriteAnimator that share
        /// the given library. Unlike the template route, this one has no prefab components to
        /// strip, and it tints the sprite with finalStageSilhouetteColor. It passes false instead
        /// of true as the last flag to RaiseFinalRenderers.
        /// </summary>
        private FinalAssistSilhouette CreateAssistFromTk2dAnimation(AllOutAssistSpec spec, tk2dSpriteAnimation library, Vector2 centre, string source)
        {
            if (library == null || library.clips == null || library.clips.Length == 0)
            {
                return null;
            }

            tk2dSpriteAnimationClip clip = FindAllOutClip(library, spec.PreferredClips, !spec.RequireActiveClip);
            // SetSprite below reads clip.frames[0], so the first frame and its sprite collection
            // must exist. Without them the assist is not built.
            if (clip == null || clip.frames == null || clip.frames.Length == 0 || clip.frames[0] == null || clip.frames[0].spriteCollection == null)
            {
                return null;
            }

            if (spec.RequireActiveClip && !IsActiveAllOutClip(clip))
            {
                WeaverCrestPlugin.ModLog.LogWarning("All-out execution: animation library '" + library.name + "' for " + spec.Name + " resolved to non-attack clip '" + clip.name + "'; hiding that assist.");
                return null;
            }

            GameObject root = new GameObject("Weaver All-Out " + spec.Name + " Tk2D Assist");
            tk2dSprite sprite = root.AddComponent<tk2dSprite>();
            tk2dSpriteAnimator animator = root.AddComponent<tk2dSpriteAnimator>();
            animator.Library = library;
            // With automatic play off, the clip starts only from the explicit Play call at the
            // end, after SetAnimatorRealtime has run.
            animator.playAutomatically = false;
            sprite.SetSprite(clip.frames[0].spriteCollection, clip.frames[0].spriteId);
            sprite.color = finalStageSilhouetteColor;
            finalOwnedEffectRoots.Add(root);
            RaiseFinalRenderers(root, finalStageSortingLayer, 30080 + spec.Archetype * 60, true, false);
            ConfigureFinalHitEffectRealtime(root);
            SetAnimatorRealtime(animator);
            animator.Play(clip);

            FinalAssistSilhouette result = BuildAllOutAssist(spec, root, centre, true, clip);
            WeaverCrestPlugin.ModLog.LogInfo("All-out execution: built tk2d silhouette from " + source + " '" + library.name + "' for " + spec.Name + " using clip '" + clip.name + "'.");
            return result;
        }

        /// <summary>
        /// Builds an invisible assist: an empty root with no sprite, VisibleBody false and no
        /// selected clip. FindTk2dAnimation on this empty root returns null, so IdleClip and
        /// JumpClip stay null. Voices are still collected for the spec.
        /// </summary>
        private FinalAssistSilhouette CreateSilentAllOutAssist(AllOutAssistSpec spec, Vector2 centre)
        {
            GameObject root = new GameObject("Weaver All-Out " + spec.Name + " Hidden Assist");
            root.transform.position = new Vector3(centre.x - 12f, centre.y, 0f);
            finalOwnedEffectRoots.Add(root);
            return BuildAllOutAssist(spec, root, centre, false, null);
        }

        /// <summary>
        /// Copies the spec fields onto a new FindTk2dAnimation-based silhouette record. Idle and
        /// jump clips are looked up by name with fallback disabled. When none is found they fall
        /// back to selectedClip, so both are non-null whenever selectedClip is non-null. The start
        /// position is 12 units left of the centre; for example, centre (40, 5) gives (28, 5).
        /// </summary>
        private FinalAssistSilhouette BuildAllOutAssist(AllOutAssistSpec spec, GameObject root, Vector2 centre, bool visibleBody, tk2dSpriteAnimationClip selectedClip)
        {
            FinalAssistSilhouette assist = new FinalAssistSilhouette();
            assist.Name = spec.Name;
            assist.Root = root;
            assist.Scale = spec.Scale;
            assist.VisibleBody = visibleBody;
            assist.PreferredClips = spec.PreferredClips;
            assist.RequireActiveClip = spec.RequireActiveClip;
            assist.SelectedClip = selectedClip;
            tk2dSpriteAnimation spriteLibrary = FindTk2dAnimation(root);
            assist.IdleClip = FindAllOutClip(spriteLibrary, AllOutIdleClipNames, false);
            if (assist.IdleClip == null)
            {
                assist.IdleClip = selectedClip;
            }
            assist.JumpClip = FindAllOutClip(spriteLibrary, AllOutJumpClipNames, false);
            if (assist.JumpClip == null)
            {
                assist.JumpClip = selectedClip;
            }
            assist.InvertFacing = spec.InvertFacing;
            // Each call runs FindObjectsOfTypeAll and loads bundle assets. Voice lookup is
            // therefore repeated for every assist that is built.
            assist.Voices = FindAllOutAssistVoices(spec);
            SetAllOutAssistPosition(assist, new Vector2(centre.x - 12f, centre.y), true, 0f);
            return assist;
        }

        /// <summary>
        /// Builds a display-only copy of the hero from the library of the first tk2dSpriteAnimator
        /// under hero. It returns null when there is no hero or no usable rush clip. Unlike
        /// BuildAllOutAssist, it sets no voices, preferred clips or active-clip requirement. It
        /// always inverts facing. The root is left inactive, so the caller must activate it.
        /// </summary>
        private FinalAssistSilhouette CreateAllOutHeroSilhouette(Vector2 centre)
        {
            if (hero == null)
            {
                return null;
            }

            tk2dSpriteAnimator heroAnimator = hero.GetComponentInChildren<tk2dSpriteAnimator>(true);
            tk2dSpriteAnimation heroLibrary = heroAnimator != null ? heroAnimator.Library : null;
            // The order matters, because FindAllOutClip tries an exact match and then a substring
            // match for each name before moving to the next. A library with "Air Dash" and "Run"
            // but no "Dash" returns "Air Dash" from the substring pass for "dash", before "Sprint"
            // or "Run" are tried.
            string[] heroRushClips = new string[] { "Dash", "Sprint", "Run", "Air Dash", "Slash" };
            tk2dSpriteAnimationClip heroClip = FindAllOutClip(heroLibrary, heroRushClips, true);

            // Fallback is allowed, so heroClip is null only when there is no library or no clip
            // has frames. The first frame's sprite collection still has to be checked, because
            // SetSprite uses it.
            if (heroClip == null || heroClip.frames == null || heroClip.frames.Length == 0 || heroClip.frames[0] == null || heroClip.frames[0].spriteCollection == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning("All-out execution: could not build Hornet visual clone, so Hornet rush passes will be skipped to keep the camera stable.");
                return null;
            }

            GameObject root = new GameObject("Weaver All-Out Hornet Tk2D Assist");
            // The root copies the hero's layer, which the bare sprite would not otherwise have.
            root.layer = hero.gameObject.layer;
            tk2dSprite sprite = root.AddComponent<tk2dSprite>();
            tk2dSpriteAnimator animator = root.AddComponent<tk2dSpriteAnimator>();
            animator.Library = heroLibrary;
            animator.playAutomatically = false;
            sprite.SetSprite(heroClip.frames[0].spriteCollection, heroClip.frames[0].spriteId);
            sprite.color = finalStageSilhouetteColor;
            finalOwnedEffectRoots.Add(root);
            RaiseFinalRenderers(root, finalStageSortingLayer, 30260, true, false);
            ConfigureFinalHitEffectRealtime(root);
            SetAnimatorRealtime(animator);
            animator.Play(heroClip);

            FinalAssistSilhouette assist = new FinalAssistSilhouette();
            assist.Name = "Hornet";
            assist.Root = root;
            assist.Scale = 1.0f;
            assist.VisibleBody = true;
            assist.SelectedClip = heroClip;
            assist.IdleClip = FindAllOutClip(heroLibrary, new string[] { "Idle", "Idle Wait", "Roar Lock", "Wait" }, false);
            if (assist.IdleClip == null)
            {
                assist.IdleClip = heroClip;
            }
            assist.JumpClip = FindAllOutClip(heroLibrary, new string[] { "Jump", "Jump Double", "Airborne", "Fall" }, false);
            if (assist.JumpClip == null)
            {
                assist.JumpClip = heroClip;
            }
            assist.InvertFacing = true;
            SetAllOutAssistPosition(assist, new Vector2(centre.x - 12f, centre.y), true, 0f);
            // Deactivated after positioning. The root stays in finalOwnedEffectRoots while
            // inactive.
            root.SetActive(false);
            WeaverCrestPlugin.ModLog.LogInfo("All-out execution: built visual-only Hornet silhouette from hero library using clip '" + heroClip.name + "'.");
            return assist;
        }

        /// <summary>
        /// Searches every loaded GameObject, including inactive ones, alias by alias in list order.
        /// A usable object whose name equals the alias, ignoring case, is returned at once. The
        /// first usable object whose name only contains an alias is kept as a fallback. An exact
        /// match for a later alias therefore still beats a substring fallback found earlier.
        /// Objects whose names contain "Weaver All-Out" are skipped so that existing clones are not
        /// picked.
        /// </summary>
        private GameObject FindLoadedAllOutAssistTemplate(string[] aliases)
        {
            GameObject[] loaded = Resources.FindObjectsOfTypeAll<GameObject>();
            GameObject fallback = null;
            for (int aliasIndex = 0; aliasIndex < aliases.Length; aliasIndex++)
            {
                string alias = aliases[aliasIndex].ToLowerInvariant();
                for (int loadedIndex = 0; loadedIndex < loaded.Length; loadedIndex++)
                {
                    GameObject candidate = loaded[loadedIndex];
                    if (candidate == null || string.IsNullOrEmpty(candidate.name) || candidate.name.IndexOf("Weaver All-Out", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    if (IsRejectedAllOutAssistTemplateName(candidate.name))
                    {
                        continue;
                    }

                    string lower = candidate.name.ToLowerInvariant();
                    if (lower == alias)
                    {
                        if (IsUsableAllOutAssistTemplate(candidate))
                        {
                            return candidate;
                        }
                    }
                    else if (fallback == null && lower.IndexOf(alias, StringComparison.Ordinal) >= 0 && IsUsableAllOutAssistTemplate(candidate))
                    {
                        fallback = candidate;
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// Returns true for a null or empty name, and for any name that contains one of the listed
        /// tokens, ignoring case. The tokens are plain substrings, so "ui" also rejects a name such
        /// as "Squid", and "map" rejects any name containing those letters.
        /// </summary>
        private static bool IsRejectedAllOutAssistTemplateName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return true;
            }

            string lower = name.ToLowerInvariant();
            return lower.Contains("journal") ||
                lower.Contains("entry") ||
                lower.Contains("icon") ||
                lower.Contains("ui") ||
                lower.Contains("hud") ||
                lower.Contains("inventory") ||
                lower.Contains("menu") ||
                lower.Contains("map") ||
                lower.Contains("record") ||
                lower.Contains("collectable") ||
                lower.Contains("memento") ||
                lower.Contains("projectile") ||
                lower.Contains("ring friendly") ||
                lower.Contains("crossslash") ||
                lower.Contains("cross slash") ||
                lower.Contains("friendly") ||
                lower.Contains("effect") ||
                lower.Contains("burst") ||
                lower.Contains("splash") ||
                lower.Contains("slash effect");
        }

        /// <summary>
        /// Compares names after CompactAllOutName, so case, spaces, underscores and hyphens are
        /// ignored. An alias that compacts to empty is skipped; without that skip, it would match
        /// every value. A null value or a null alias array returns false.
        /// </summary>
        private static bool MatchesAnyAllOutAlias(string value, string[] aliases)
        {
            if (string.IsNullOrEmpty(value) || aliases == null)
            {
                return false;
            }

            string compactValue = CompactAllOutName(value);
            for (int i = 0; i < aliases.Length; i++)
            {
                string alias = CompactAllOutName(aliases[i]);
                if (!string.IsNullOrEmpty(alias) && compactValue.IndexOf(alias, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static string CompactAllOutName(string value)
        {
            // For example, "Big_Beetle - 02" becomes "bigbeetle02". A null or empty input gives
            // the empty string.
            return string.IsNullOrEmpty(value) ? "" : value.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
        }

        /// <summary>
        /// A template counts as usable only if its name passes the rejection filter and its
        /// hierarchy, inactive children included, has at least one Renderer. The first
        /// tk2dSpriteAnimator found in the hierarchy must also have a library with one or more
        /// clips.
        /// </summary>
        private static bool IsUsableAllOutAssistTemplate(GameObject template)
        {
            if (template == null || IsRejectedAllOutAssistTemplateName(template.name))
            {
                return false;
            }

            // Usable assists need a sprite animator with clips and at least one renderer.
            tk2dSpriteAnimator animator = template.GetComponentInChildren<tk2dSpriteAnimator>(true);
            if (animator == null || animator.Library == null || animator.Library.clips == null || animator.Library.clips.Length == 0)
            {
                return false;
            }

            Renderer[] renderers = template.GetComponentsInChildren<Renderer>(true);
            return renderers != null && renderers.Length > 0;
        }

        /// <summary>
        /// Prefers the library of the first tk2dSpriteAnimator in the hierarchy. If that animator
        /// is missing or has no library, it falls back to a tk2dSpriteAnimation component anywhere
        /// under the root. It returns null for a null root or when neither exists.
        /// </summary>
        private static tk2dSpriteAnimation FindTk2dAnimation(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            tk2dSpriteAnimator animator = root.GetComponentInChildren<tk2dSpriteAnimator>(true);
            if (animator != null && animator.Library != null)
            {
                return animator.Library;
            }

            return root.GetComponentInChildren<tk2dSpriteAnimation>(true);
        }

        /// <summary>
        /// Preferred names take priority in list order, not in clip order. For each name, an exact
        /// case-insensitive match is tried across all clips, then a substring match. For example,
        /// with preferred {"Attack", "Slash"} and clips {"Slash", "Attack Antic"}, there is no
        /// exact "attack", so the substring pass returns "Attack Antic" before "Slash" is
        /// considered. Matches by name are not checked for frames. With allowFallback, the first
        /// clip that has frames is returned.
        /// </summary>
        private static tk2dSpriteAnimationClip FindAllOutClip(tk2dSpriteAnimation library, string[] preferredNames, bool allowFallback)
        {
            if (library == null || library.clips == null)
            {
                return null;
            }

            if (preferredNames != null)
            {
                for (int preferred = 0; preferred < preferredNames.Length; preferred++)
                {
                    string wanted = preferredNames[preferred].ToLowerInvariant();
                    for (int exactClipIndex = 0; exactClipIndex < library.clips.Length; exactClipIndex++)
                    {
                        tk2dSpriteAnimationClip exactClip = library.clips[exactClipIndex];
                        if (exactClip != null && !string.IsNullOrEmpty(exactClip.name) && string.Equals(exactClip.name, wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            return exactClip;
                        }
                    }

                    for (int preferredClipIndex = 0; preferredClipIndex < library.clips.Length; preferredClipIndex++)
                    {
                        tk2dSpriteAnimationClip candidate = library.clips[preferredClipIndex];
                        if (candidate != null && !string.IsNullOrEmpty(candidate.name) && candidate.name.ToLowerInvariant().IndexOf(wanted, StringComparison.Ordinal) >= 0)
                        {
                            return candidate;
                        }
                    }
                }
            }

            if (!allowFallback)
            {
                return null;
            }

            for (int index = 0; index < library.clips.Length; index++)
            {
                tk2dSpriteAnimationClip clip = library.clips[index];
                if (clip != null && clip.frames != null && clip.frames.Length > 0)
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when the clip name contains any non-empty token, ignoring case. It returns
        /// false for a null clip, an empty name or a null token array.
        /// </summary>
        private static bool ClipNameContainsAny(tk2dSpriteAnimationClip clip, string[] tokens)
        {
            if (clip == null || string.IsNullOrEmpty(clip.name) || tokens == null)
            {
                return false;
            }

            string lower = clip.name.ToLowerInvariant();
            for (int index = 0; index < tokens.Length; index++)
            {
                string token = tokens[index];
                if (!string.IsNullOrEmpty(token) && lower.IndexOf(token.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Treats a clip as active when its name contains any listed token, ignoring case. Because
        /// these are substrings, "Slash Recover" and "Air Idle" both count. A null clip or an empty
        /// name counts as inactive.
        /// </summary>
        private static bool IsActiveAllOutClip(tk2dSpriteAnimationClip clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.name))
            {
                return false;
            }

            string lower = clip.name.ToLowerInvariant();
            return lower.Contains("attack") ||
                lower.Contains("slash") ||
                lower.Contains("stab") ||
                lower.Contains("charge") ||
                lower.Contains("dash") ||
                lower.Contains("stun") ||
                lower.Contains("antic") ||
                lower.Contains("wild") ||
                lower.Contains("jump") ||
                lower.Contains("air") ||
                lower.Contains("punch") ||
                lower.Contains("throw") ||
                lower.Contains("strike") ||
                lower.Contains("hit") ||
                lower.Contains("run") ||
                lower.Contains("sprint") ||
                lower.Contains("rush") ||
                lower.Contains("ring") ||
                lower.Contains("projectile");
        }

        /// <summary>
        /// Strips a cloned prefab for display use. It turns off Rigidbody2D simulation, disables
        /// every Collider2D, and stops and disables each AudioSource. It also disables every
        /// MonoBehaviour except those whose type name starts with "tk2d" or contains "Sprite". The
        /// tk2d sprite and animator components therefore stay active and can still play clips.
        /// </summary>
        private void PrepareRuntimeAllOutAssist(GameObject root)
        {
            Rigidbody2D[] rigidbodies = root.GetComponentsInChildren<Rigidbody2D>(true);
            for (int index = 0; index < rigidbodies.Length; index++)
            {
                rigidbodies[index].simulated = false;
            }

            Collider2D[] colliders = root.GetComponentsInChildren<Collider2D>(true);
            for (int index = 0; index < colliders.Length; index++)
            {
                colliders[index].enabled = false;
            }

            AudioSource[] sources = root.GetComponentsInChildren<AudioSource>(true);
            for (int index = 0; index < sources.Length; index++)
            {
                if (sources[index] != null)
                {
                    // Stop silences any sound already started when the clone was activated.
                    // Clearing playOnAwake and disabling the source keeps it from playing again.
                    sources[index].Stop();
                    sources[index].playOnAwake = false;
                    sources[index].enabled = false;
                }
            }

            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int index = 0; index < behaviours.Length; index++)
            {
                MonoBehaviour behaviour = behaviours[index];
                if (behaviour == null)
                {
                    continue;
                }

                string typeName = behaviour.GetType().Name;
                if (typeName.StartsWith("tk2d", StringComparison.OrdinalIgnoreCase) || typeName.IndexOf("Sprite", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                behaviour.enabled = false;
            }
        }

        /// <summary>
        /// Plays the clip on the first tk2dSpriteAnimator in the hierarchy. That is the same
        /// animator whose library FindTk2dAnimation reads first. The call does nothing when there
        /// is no root, no clip or no animator.
        /// </summary>
        private void PlayAllOutAssistClip(GameObject root, tk2dSpriteAnimationClip clip)
        {
            if (root == null || clip == null)
            {
                return;
            }

            tk2dSpriteAnimator animator = root.GetComponentInChildren<tk2dSpriteAnimator>(true);
            if (animator != null)
            {
                SetAnimatorRealtime(animator);
                animator.Play(clip);
            }
        }

        /// <summary>
        /// Collects voice clips whose names, or whose tables' names, match spec.VoiceNames. It
        /// checks loaded tables and clips first, then a set of bundles. That set holds the declared
        /// voice bundles plus loaded bundles that contain a voice alias. The HashSet scans a bundle
        /// only once even when it belongs to both groups. The aliases only choose which bundles to
        /// scan; names decide which clips are kept. The result may be an empty array.
        /// </summary>
        private AudioClip[] FindAllOutAssistVoices(AllOutAssistSpec spec)
        {
            List<AudioClip> matches = new List<AudioClip>();
            // When VoiceAliases is null or empty, the spec's ordinary aliases are used to find
            // bundles.
            string[] voiceAliases = spec.VoiceAliases != null && spec.VoiceAliases.Length > 0 ? spec.VoiceAliases : spec.Aliases;

            AddNamedAllOutVoiceTables(matches, Resources.FindObjectsOfTypeAll<RandomAudioClipTable>(), spec.VoiceNames);
            AddNamedAllOutVoiceClips(matches, Resources.FindObjectsOfTypeAll<AudioClip>(), spec.VoiceNames);

            HashSet<AssetBundle> candidateBundles = new HashSet<AssetBundle>();
            // The declared voice bundles are passed to LoadAllOutBundles first. Each one is then
            // fetched individually with the false flag, and any null result is skipped.
            LoadAllOutBundles(spec.VoiceBundleFiles);
            for (int bundleIndex = 0; spec.VoiceBundleFiles != null && bundleIndex < spec.VoiceBundleFiles.Length; bundleIndex++)
            {
                AssetBundle declaredBundle = GetAllOutBundle(spec.VoiceBundleFiles[bundleIndex], false);
                if (declaredBundle != null)
                {
                    candidateBundles.Add(declaredBundle);
                }
            }

            List<AssetBundle> residentBundles = FindLoadedAllOutBundlesByAssetToken(voiceAliases);
            for (int bundleIndex = 0; bundleIndex < residentBundles.Count; bundleIndex++)
            {
                candidateBundles.Add(residentBundles[bundleIndex]);
            }

            foreach (AssetBundle bundle in candidateBundles)
            {
                if (bundle == null)
                {
                    continue;
                }

                try
                {
                    // Each bundle gets four passes: typed tables, typed clips, all assets sorted
                    // by type, and asset paths matched by name. Because every add checks
                    // matches.Contains, a clip found by several passes appears once. A failure in
                    // one pass skips that bundle's remaining passes.
                    AddNamedAllOutVoiceTables(matches, bundle.LoadAllAssets<RandomAudioClipTable>(), spec.VoiceNames);
                    AddNamedAllOutVoiceClips(matches, bundle.LoadAllAssets<AudioClip>(), spec.VoiceNames);
                    AddNamedAllOutVoiceObjects(matches, bundle.LoadAllAssets(), spec.VoiceNames);
                    AddNamedAllOutVoiceAssetsByName(matches, bundle, spec.VoiceNames);
                }
                catch (Exception ex)
                {
                    WeaverCrestPlugin.ModLog.LogInfo("All-out execution: voice scan failed for " + spec.Name + ": " + ex.Message);
                }
            }

            if (matches.Count > 0)
            {
                WeaverCrestPlugin.ModLog.LogInfo("All-out execution: collected " + matches.Count + " voice clips for " + spec.Name + ".");
            }
            else
            {
                WeaverCrestPlugin.ModLog.LogWarning("All-out execution: collected no voice clips for " + spec.Name + ".");
            }

            return matches.ToArray();
        }

        /// <summary>
        /// Returns each loaded bundle that has at least one asset path containing a token, ignoring
        /// case. Tokens shorter than four characters and repeated tokens are dropped first. For
        /// example, {"Bee", "Big Beetle"} keeps only "big beetle", which matches
        /// "assets/enemies/big beetle.prefab". A null or empty token list, or one left empty by
        /// filtering, returns an empty list.
        /// </summary>
        private static List<AssetBundle> FindLoadedAllOutBundlesByAssetToken(string[] tokens)
        {
            List<AssetBundle> matches = new List<AssetBundle>();
            if (tokens == null || tokens.Length == 0)
            {
                return matches;
            }

            List<string> lowerTokens = new List<string>();
            for (int i = 0; i < tokens.Length; i++)
            {
                if (!string.IsNullOrEmpty(tokens[i]))
                {
                    string lower = tokens[i].ToLowerInvariant();
                    if (lower.Length >= 4 && !lowerTokens.Contains(lower))
                    {
                        lowerTokens.Add(lower);
                    }
                }
            }

            if (lowerTokens.Count == 0)
            {
                return matches;
            }

            IEnumerable<AssetBundle> loadedBundles = AssetBundle.GetAllLoadedAssetBundles();
            foreach (AssetBundle bundle in loadedBundles)
            {
                if (bundle == null)
                {
                    continue;
                }

                string[] assetNames = null;
                try
                {
                    // A bundle whose asset names cannot be read is skipped rather than ending the
                    // whole search.
                    assetNames = bundle.GetAllAssetNames();
                }
                catch
                {
                    continue;
                }

                if (assetNames == null)
                {
                    continue;
                }

                bool bundleMatches = false;
                // The loop stops at the first matching asset, so each bundle is added at most
                // once.
                for (int assetIndex = 0; assetIndex < assetNames.Length && !bundleMatches; assetIndex++)
                {
                    string assetName = assetNames[assetIndex];
                    if (string.IsNullOrEmpty(assetName))
                    {
                        continue;
                    }

                    string lowerAssetName = assetName.ToLowerInvariant();
                    for (int tokenIndex = 0; tokenIndex < lowerTokens.Count; tokenIndex++)
                    {
                        if (lowerAssetName.IndexOf(lowerTokens[tokenIndex], StringComparison.Ordinal) >= 0)
                        {
                            bundleMatches = true;
                            break;
                        }
                    }
                }

                if (bundleMatches)
                {
                    matches.Add(bundle);
                }
            }

            return matches;
        }

        /// <summary>
        /// Picks asset paths in the bundle that match a voice name and loads each one as an
        /// AudioClip, or as a RandomAudioClipTable if that fails. A load that throws is treated as
        /// "not that type". The loaded clip or table is then filtered again by its own name, so a
        /// matching path alone does not add it.
        /// </summary>
        private static void AddNamedAllOutVoiceAssetsByName(List<AudioClip> matches, AssetBundle bundle, string[] names)
        {
            if (bundle == null)
            {
                return;
            }

            string[] assetNames = null;
            try
            {
                assetNames = bundle.GetAllAssetNames();
            }
            catch
            {
                return;
            }

            if (assetNames == null)
            {
                return;
            }

            for (int index = 0; index < assetNames.Length; index++)
            {
                string assetName = assetNames[index];
                if (string.IsNullOrEmpty(assetName) || !MatchesAnyAllOutVoiceName(assetName, names))
                {
                    continue;
                }

                AudioClip clip = null;
                try
                {
                    clip = bundle.LoadAsset<AudioClip>(assetName);
                }
                catch
                {
                    clip = null;
                }

                if (clip != null)
                {
                    AddNamedAllOutVoiceClip(matches, clip, names);
                    continue;
                }

                RandomAudioClipTable table = null;
                try
                {
                    table = bundle.LoadAsset<RandomAudioClipTable>(assetName);
                }
                catch
                {
                    table = null;
                }

                if (table != null)
                {
                    AddNamedAllOutVoiceTable(matches, table, names);
                }
            }
        }

        /// <summary>
        /// Handles an untyped asset array. Each item is added as a clip or expanded as a table, and
        /// anything else is ignored.
        /// </summary>
        private static void AddNamedAllOutVoiceObjects(List<AudioClip> matches, UnityEngine.Object[] assets, string[] names)
        {
            if (assets == null)
            {
                return;
            }

            for (int index = 0; index < assets.Length; index++)
            {
                AudioClip clip = assets[index] as AudioClip;
                if (clip != null)
                {
                    AddNamedAllOutVoiceClip(matches, clip, names);
                    continue;
                }

                RandomAudioClipTable table = assets[index] as RandomAudioClipTable;
                if (table != null)
                {
                    AddNamedAllOutVoiceTable(matches, table, names);
                }
            }
        }

        private static void AddNamedAllOutVoiceClips(List<AudioClip> matches, AudioClip[] clips, string[] names)
        {
            if (clips == null)
            {
                return;
            }

            for (int index = 0; index < clips.Length; index++)
            {
                AddNamedAllOutVoiceClip(matches, clips[index], names);
            }
        }

        /// <summary>
        /// Adds a clip only when its name is non-empty, it is not already in the list,
        /// IsExcludedAllOutVoiceClip rejects it not, and its lowercased name matches a voice name.
        /// The duplicate check is a linear search of the list.
        /// </summary>
        private static void AddNamedAllOutVoiceClip(List<AudioClip> matches, AudioClip clip, string[] names)
        {
            if (clip == null || string.IsNullOrEmpty(clip.name) || matches.Contains(clip) || IsExcludedAllOutVoiceClip(clip))
            {
                return;
            }

            string lower = clip.name.ToLowerInvariant();
            if (MatchesAnyAllOutVoiceName(lower, names))
            {
                matches.Add(clip);
            }
        }

        private static void AddNamedAllOutVoiceTables(List<AudioClip> matches, RandomAudioClipTable[] tables, string[] names)
        {
            if (tables == null)
            {
                return;
            }

            for (int index = 0; index < tables.Length; index++)
            {
                AddNamedAllOutVoiceTable(matches, tables[index], names);
            }
        }

        /// <summary>
        /// Only the table's own name is matched against the voice names. Once it matches, every
        /// clip drawn from it is added without a per-clip name check, though excluded clips are
        /// still skipped.
        /// </summary>
        private static void AddNamedAllOutVoiceTable(List<AudioClip> matches, RandomAudioClipTable table, string[] names)
        {
            if (table == null || string.IsNullOrEmpty(table.name))
            {
                return;
            }

            string lower = table.name.ToLowerInvariant();
            if (!MatchesAnyAllOutVoiceName(lower, names))
            {
                return;
            }

            AddAllOutVoiceTableClips(matches, table);
        }

        /// <summary>
        /// Gathers clips by calling SelectClipIgnoreProbability 48 times and keeping each new,
        /// non-excluded result. The clips collected are whichever distinct ones those calls return.
        /// An exception stops sampling for this table but keeps any clips already added.
        /// </summary>
        private static void AddAllOutVoiceTableClips(List<AudioClip> matches, RandomAudioClipTable table)
        {
            if (table == null)
            {
                return;
            }

            for (int attempt = 0; attempt < 48; attempt++)
            {
                AudioClip selected = null;
                try
                {
                    selected = table.SelectClipIgnoreProbability(true);
                }
                catch
                {
                    break;
                }

                if (selected != null && !matches.Contains(selected) && !IsExcludedAllOutVoiceClip(selected))
                {
                    matches.Add(selected);
                }
            }
        }
    }
}
