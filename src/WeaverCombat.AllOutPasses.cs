/*
 * Runs the all-out execution sequence and the asset plumbing it depends on. Asset bundles are
 * found or loaded into a static cache, and bundles this code opened from disk are tracked so they
 * can be unloaded before a scene change. The intro rushes every attacker (the hero or assist
 * silhouettes) in from an offscreen ring toward the target, and each pass slides one body across
 * the target with a single impact at its midpoint. The finisher hides the assists, stages a
 * blackout, drops the hornet assist in and sends it across the screen. It ends with the freeze,
 * flash and a closing line of dialogue. All motion uses unscaled time, so it keeps running while
 * the game's time scale is slowed or frozen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// A null clip or one with an empty name counts as excluded. Otherwise the lowercased name
        /// is checked for each token as an ordinal substring, and the first hit excludes the clip.
        /// </summary>
        private static bool IsExcludedAllOutVoiceClip(AudioClip clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.name))
            {
                return true;
            }

            var name = clip.name.ToLowerInvariant();
            for (var i = 0; i < AllOutExcludedVoiceTokens.Length; i++)
            {
                if (name.IndexOf(AllOutExcludedVoiceTokens[i], StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when any entry of names appears inside value once both have been passed
        /// through CompactAllOutName. A null or empty value, or a null array, gives false.
        /// </summary>
        private static bool MatchesAnyAllOutVoiceName(string value, string[] names)
        {
            if (string.IsNullOrEmpty(value) || names == null)
            {
                return false;
            }

            var compactValue = CompactAllOutName(value);
            for (var i = 0; i < names.Length; i++)
            {
                var compactName = CompactAllOutName(names[i]);
                // Entries that compact to an empty string are skipped, because IndexOf with an
                // empty needle returns 0 and would match every value.
                if (!string.IsNullOrEmpty(compactName) && compactValue.IndexOf(compactName, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads each listed bundle into the cache ahead of use, with failure logging turned on.
        /// The returned handles are discarded, because later lookups go through
        /// AllOutLoadedBundles.
        /// </summary>
        private static void LoadAllOutBundles(string[] bundleFiles)
        {
            if (bundleFiles == null)
            {
                return;
            }

            for (var i = 0; i < bundleFiles.Length; i++)
            {
                GetAllOutBundle(bundleFiles[i], true);
            }
        }

        /// <summary>
        /// Searches the bundles cached by this code first and then every bundle loaded in the
        /// process. The first non-null asset found is returned.
        /// </summary>
        private static UnityEngine.Object LoadAllOutAsset(string assetPath)
        {
            foreach (var pair in AllOutLoadedBundles)
            {
                var bundle = pair.Value;
                if (bundle == null)
                {
                    continue;
                }

                var asset = TryLoadAllOutAsset(bundle, assetPath);
                if (asset != null)
                {
                    return asset;
                }
            }

            foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null)
                {
                    continue;
                }

                var asset = TryLoadAllOutAsset(bundle, assetPath);
                if (asset != null)
                {
                    return asset;
                }
            }

            // The miss is logged only when Add reports a path not seen before, so a path that
            // keeps failing writes one line instead of one per frame or per pass.
            if (AllOutLoggedAssetFailures.Add(assetPath))
            {
                WeaverCrestPlugin.ModLog.LogInfo("All-out execution: asset path was not present in loaded local bundles: " + assetPath);
            }

            return null;
        }

        /// <summary>
        /// Tries four lookups, from cheapest to most expensive. For "Assets/FX/Slash.prefab" it
        /// tries the path as given, then "assets/fx/slash.prefab", then the bare stem "Slash".
        /// Last, it scans every asset name for a case-insensitive match on the full path or on the
        /// stem.
        /// </summary>
        private static UnityEngine.Object TryLoadAllOutAsset(AssetBundle bundle, string assetPath)
        {
            try
            {
                var asset = bundle.LoadAsset(assetPath);
                if (asset != null)
                {
                    return asset;
                }

                asset = bundle.LoadAsset(assetPath.ToLowerInvariant());
                if (asset != null)
                {
                    return asset;
                }

                var fileName = System.IO.Path.GetFileNameWithoutExtension(assetPath);
                if (!string.IsNullOrEmpty(fileName))
                {
                    asset = bundle.LoadAsset(fileName);
                    if (asset != null)
                    {
                        return asset;
                    }
                }

                // The full-name scan runs only after the direct loads fail, because
                // GetAllAssetNames builds an array of every name in the bundle.
                var names = bundle.GetAllAssetNames();
                for (var i = 0; i < names.Length; i++)
                {
                    if (string.Equals(names[i], assetPath, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrEmpty(fileName) && System.IO.Path.GetFileNameWithoutExtension(names[i]).Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        return bundle.LoadAsset(names[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                WeaverCrestPlugin.ModLog.LogInfo("All-out execution: failed loading local asset '" + assetPath + "': " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Resolves a bundle in three steps: the cache, a bundle the game already has open with a
        /// matching name, and finally a load from the streaming-assets directory. Only the third
        /// case marks the bundle as disk-owned.
        /// </summary>
        private static AssetBundle GetAllOutBundle(string bundleFile, bool logFailure)
        {
            if (string.IsNullOrEmpty(bundleFile))
            {
                return null;
            }

            AssetBundle cached;
            // A cached AssetBundle that has been unloaded elsewhere compares equal to null under
            // Unity's object equality. The stale entry is removed so a fresh lookup can take its
            // place.
            if (AllOutLoadedBundles.TryGetValue(bundleFile, out cached))
            {
                if (cached != null)
                {
                    return cached;
                }

                AllOutLoadedBundles.Remove(bundleFile);
            }

            // The game's own bundles may be named with or without the extension, so both forms are
            // compared. A bundle found here is cached but not added to AllOutDiskOwnedBundles, so
            // the release path leaves it for the game to manage.
            var bundleName = System.IO.Path.GetFileNameWithoutExtension(bundleFile);
            foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle != null && (string.Equals(bundle.name, bundleFile, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bundle.name, bundleName, StringComparison.OrdinalIgnoreCase)))
                {
                    AllOutLoadedBundles[bundleFile] = bundle;
                    return bundle;
                }
            }

            var path = System.IO.Path.Combine(GetAllOutBundleDirectory(), bundleFile);
            if (!System.IO.File.Exists(path))
            {
                // Missing files and load errors are reported once per bundle name, and only when
                // the caller asked for logging.
                if (logFailure && AllOutLoggedBundleFailures.Add(bundleFile))
                {
                    WeaverCrestPlugin.ModLog.LogWarning("All-out execution: local bundle not found: " + path);
                }

                return null;
            }

            try
            {
                var loaded = AssetBundle.LoadFromFile(path);
                if (loaded != null)
                {
                    AllOutLoadedBundles[bundleFile] = loaded;
                    // Recording the name here is what lets ReleaseAllOutDiskBundles unload it
                    // later. A handle that is cached but not recorded is never unloaded by this
                    // code.
                    AllOutDiskOwnedBundles.Add(bundleFile);
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                if (logFailure && AllOutLoggedBundleFailures.Add(bundleFile))
                {
                    WeaverCrestPlugin.ModLog.LogWarning("All-out execution: could not load local bundle '" + path + "': " + ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the streaming-assets path with the "aa" and "StandaloneWindows64" segments, which
        /// is where the disk loads in GetAllOutBundle look for bundle files.
        /// </summary>
        private static string GetAllOutBundleDirectory()
        {
            return System.IO.Path.Combine(Application.streamingAssetsPath, System.IO.Path.Combine("aa", "StandaloneWindows64"));
        }

        /// <summary>
        /// Unloads every bundle this code opened from disk before a scene transition. It does
        /// nothing when none are held.
        /// </summary>
        private static void ReleaseAllModOwnedDiskBundles()
        {
            if (AllOutDiskOwnedBundles.Count == 0)
            {
                return;
            }

            // The names are copied into an array first, because ReleaseAllOutDiskBundles removes
            // entries from AllOutDiskOwnedBundles and the set cannot be modified while it is being
            // enumerated.
            var names = new string[AllOutDiskOwnedBundles.Count];
            AllOutDiskOwnedBundles.CopyTo(names);
            ReleaseAllOutDiskBundles(names);
            WeaverCrestPlugin.ModLog.LogInfo("Released " + names.Length + " game bundle handle(s) still held by Weaver before the scene transition: "
                + string.Join(", ", names) + ".");
        }

        /// <summary>
        /// A name is processed only if it was removed from the disk-owned set. Bundles borrowed
        /// from the game, and names released twice, are skipped.
        /// </summary>
        private static void ReleaseAllOutDiskBundles(string[] bundleFiles)
        {
            if (bundleFiles == null)
            {
                return;
            }

            for (var i = 0; i < bundleFiles.Length; i++)
            {
                var bundleFile = bundleFiles[i];
                if (string.IsNullOrEmpty(bundleFile) || !AllOutDiskOwnedBundles.Remove(bundleFile))
                {
                    continue;
                }

                AssetBundle bundle;
                if (!AllOutLoadedBundles.TryGetValue(bundleFile, out bundle))
                {
                    continue;
                }

                AllOutLoadedBundles.Remove(bundleFile);
                if (bundle != null)
                {
                    try
                    {
                        // Unload(false) frees the bundle's own data but keeps objects already
                        // loaded from it alive. Sprites and clips in use by the silhouettes
                        // therefore stay valid.
                        bundle.Unload(false);
                    }
                    catch (Exception ex)
                    {
                        WeaverCrestPlugin.ModLog.LogWarning("Could not release bundle '" + bundleFile + "': " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Places, rotates and mirrors an assist. While the final stage exists, the shared shake
        /// offset is added, so every body shakes together with the stage.
        /// </summary>
        private void SetAllOutAssistPosition(FinalAssistSilhouette assist, Vector2 position, bool faceRight, float angleDegrees)
        {
            if (assist == null || assist.Root == null)
            {
                return;
            }

            var displayPosition = finalStageCreated ? position + finalStageShakeOffset : position;
            // Assists whose art faces the other way set InvertFacing, which flips the requested
            // direction before it is turned into the sign of the X scale.
            var displayFaceRight = assist.InvertFacing ? !faceRight : faceRight;
            assist.Root.transform.position = displayPosition;
            assist.Root.transform.localRotation = Quaternion.Euler(0f, 0f, GetAllOutVisualAngle(angleDegrees, faceRight));
            // Mirroring is done with a negative X scale. For example, Scale 1.2 facing left gives
            // (-1.2, 1.2, 1).
            assist.Root.transform.localScale = new Vector3(displayFaceRight ? assist.Scale : -assist.Scale, assist.Scale, 1f);
        }

        private void SetAllOutHeroRotation(float angleDegrees, bool faceRight)
        {
            if (hero == null)
            {
                return;
            }

            hero.transform.localRotation = Quaternion.Euler(0f, 0f, GetAllOutVisualAngle(angleDegrees, faceRight));
        }

        private void ResetAllOutHeroRotation()
        {
            if (hero != null)
            {
                hero.transform.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// When facing right, the angle is wrapped to the range -180..180 around 0, so 350 becomes
        /// -10. When facing left it is measured from CounterThrowArcDegrees instead, so the
        /// mirrored sprite tilts the matching way.
        /// </summary>
        private static float GetAllOutVisualAngle(float angleDegrees, bool faceRight)
        {
            return faceRight ? Mathf.DeltaAngle(0f, angleDegrees) : Mathf.DeltaAngle(CounterThrowArcDegrees, angleDegrees);
        }

        /// <summary>
        /// Does nothing unless the assist has VisibleBody set. SetActive is called only when the
        /// state actually changes.
        /// </summary>
        private void SetAllOutAssistVisible(FinalAssistSilhouette assist, bool visible)
        {
            if (assist == null || assist.Root == null || !assist.VisibleBody)
            {
                return;
            }

            if (assist.Root.activeSelf != visible)
            {
                assist.Root.SetActive(visible);
            }
        }

        /// <summary>
        /// Blends an assist from normal colour (amount 0) to the flat silhouette colour (amount 1).
        /// Each renderer gets the flash shader properties, and sprite and tk2d colours are tinted
        /// as well, because they ignore the property block.
        /// </summary>
        private void SetAllOutAssistSilhouetteAmount(FinalAssistSilhouette assist, float amount)
        {
            if (assist == null || assist.Root == null)
            {
                return;
            }

            // The amount is clamped first, so values outside 0..1 cannot overshoot the lerp. The
            // tint is white at 0 and finalStageSilhouetteColor at 1.
            amount = Mathf.Clamp01(amount);
            var tint = Color.Lerp(Color.white, finalStageSilhouetteColor, amount);
            var renderers = assist.Root.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }

                var block = new MaterialPropertyBlock();
                // Reading the existing block before writing keeps any other per-renderer
                // properties already set on it.
                renderers[i].GetPropertyBlock(block);
                block.SetFloat(Shader.PropertyToID("_FlashAmount"), amount);
                block.SetColor(Shader.PropertyToID("_FlashColor"), finalStageSilhouetteColor);
                block.SetColor(Shader.PropertyToID("_Color"), tint);
                block.SetColor(Shader.PropertyToID("_TintColor"), tint);
                renderers[i].SetPropertyBlock(block);
                var spriteRenderer = renderers[i] as SpriteRenderer;
                if (spriteRenderer != null)
                {
                    spriteRenderer.color = tint;
                }
            }

            var sprites = assist.Root.GetComponentsInChildren<tk2dSprite>(true);
            for (var i = 0; i < sprites.Length; i++)
            {
                if (sprites[i] != null)
                {
                    sprites[i].color = tint;
                }
            }
        }

        /// <summary>
        /// true means full colour (amount 0), and false means full silhouette (amount 1).
        /// </summary>
        private void SetAllOutAssistColored(FinalAssistSilhouette assist, bool colored)
        {
            SetAllOutAssistSilhouetteAmount(assist, colored ? 0f : 1f);
        }

        /// <summary>
        /// Fades the hero and every assist from colour to a near-black silhouette over duration.
        /// The hero is handled through the shared finalStageSilhouetteColor, which
        /// ApplyFinalStageColor reads each frame.
        /// </summary>
        private IEnumerator PlayAllOutColorToSilhouette(List<AllOutAttacker> attackers, float duration)
        {
            // The floor of 0.01 keeps the elapsed / duration division defined when a caller passes
            // zero.
            duration = Mathf.Max(0.01f, duration);
            var silhouette = new Color(0.018f, 0.02f, 0.026f, 1f);
            for (var i = 0; i < attackers.Count; i++)
            {
                var attacker = attackers[i];
                if (attacker.IsHero)
                {
                    finalStageSilhouetteColor = silhouette;
                    finalStageForceEffectSilhouette = true;
                    continue;
                }

                if (attacker.Assist == null)
                {
                    continue;
                }

                // VisibleBody is forced on first, because SetAllOutAssistVisible ignores assists
                // without it.
                attacker.Assist.VisibleBody = true;
                SetAllOutAssistVisible(attacker.Assist, true);
            }

            finalHitEffectsBehindHero = true;
            var elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                var amount = Mathf.Clamp01(elapsed / duration);
                // The fourth power keeps the colour near white for most of the fade. At the
                // halfway point 0.5 becomes 0.0625, and the darkening is packed into the last
                // part.
                amount = amount * amount * amount * amount;
                finalStageSilhouetteColor = Color.Lerp(Color.white, silhouette, amount);
                for (var i = 0; i < attackers.Count; i++)
                {
                    var attacker = attackers[i];
                    if (attacker.IsHero)
                    {
                        ApplyFinalStageColor();
                        continue;
                    }

                    SetAllOutAssistSilhouetteAmount(attacker.Assist, amount);
                }

                yield return null;
            }

            // The exact silhouette colour is written at the end, so the final state does not
            // depend on the last frame's rounding.
            finalStageSilhouetteColor = silhouette;
        }

        /// <summary>
        /// Turns off every enabled renderer under root whose lowercased hierarchy path
        /// IsFinalNamedGlowEffect accepts. Nothing here turns them back on.
        /// </summary>
        private void HideAllOutAssistHaloEffects(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                var path = GetRendererPath(renderer.transform).ToLowerInvariant();
                if (!IsFinalNamedGlowEffect(path))
                {
                    continue;
                }

                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Hides the enemy's body and records exactly which renderers were switched off. Renderers
        /// that were already disabled are left out, so ShowAllOutEnemyBody will not turn them on.
        /// </summary>
        private void HideAllOutEnemyBody()
        {
            allOutHiddenEnemyRenderers.Clear();
            if (executionEnemyRoot == null)
            {
                return;
            }

            var renderers = executionEnemyRoot.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null || !renderers[i].enabled)
                {
                    continue;
                }

                allOutHiddenEnemyRenderers.Add(renderers[i]);
                renderers[i].enabled = false;
            }
        }

        /// <summary>
        /// Re-enables only the renderers recorded by HideAllOutEnemyBody, skipping any that have
        /// since been destroyed, and then empties the list.
        /// </summary>
        private void ShowAllOutEnemyBody()
        {
            for (var i = 0; i < allOutHiddenEnemyRenderers.Count; i++)
            {
                if (allOutHiddenEnemyRenderers[i] != null)
                {
                    allOutHiddenEnemyRenderers[i].enabled = true;
                }
            }

            allOutHiddenEnemyRenderers.Clear();
        }

        private void HideAllOutAssists(List<FinalAssistSilhouette> assists)
        {
            if (assists == null)
            {
                return;
            }

            for (var i = 0; i < assists.Count; i++)
            {
                SetAllOutAssistVisible(assists[i], false);
            }
        }

        /// <summary>
        /// Runs one pass for the hero, using the hornet assist silhouette as its visible body while
        /// the real hero body is hidden. Without a visible hornet assist the pass is skipped
        /// entirely.
        /// </summary>
        private IEnumerator PlayAllOutHeroPass(HealthManager target, FinalAssistSilhouette hornetAssist, int pass, AllOutPassTrajectory trajectory)
        {
            if (hornetAssist == null || hornetAssist.Root == null || !hornetAssist.VisibleBody)
            {
                yield break;
            }

            EnsureAllOutHeroSlashVisualReady();
            SetFinalHeroStageVisible(false);
            SetAllOutAssistVisible(hornetAssist, true);
            SetAllOutAssistPosition(hornetAssist, trajectory.From, trajectory.FaceRight, trajectory.AngleDegrees);
            PlayAllOutAssistClip(hornetAssist.Root, hornetAssist.SelectedClip);

            var elapsed = 0f;
            var struck = false;
            // The loop also stops as soon as the target becomes unavailable. The code after it
            // still snaps the body to the end point and hides it.
            while (elapsed < trajectory.Duration && IsExecutionTargetAvailable(target))
            {
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / trajectory.Duration);
                // SmoothStep eases in and out, so the body starts and ends slowly and crosses the
                // target fastest around the midpoint.
                var eased = Mathf.SmoothStep(0f, 1f, t);
                var pos = Vector2.Lerp(trajectory.From, trajectory.To, eased);
                SetAllOutAssistPosition(hornetAssist, pos, trajectory.FaceRight, trajectory.AngleDegrees);
                // The strike fires once, on the first frame where t reaches 0.5.
                // StartExecutionVisual receives the pass number plus one.
                if (!struck && t >= 0.5f)
                {
                    struck = true;
                    StartExecutionVisual(pass + 1, false);
                    PlayAllOutImpact(target, pass, trajectory.FaceRight);
                }

                yield return null;
            }

            SetAllOutAssistPosition(hornetAssist, trajectory.To, trajectory.FaceRight, trajectory.AngleDegrees);
            SetAllOutAssistVisible(hornetAssist, false);
        }

        /// <summary>
        /// Runs one pass for an assist. It matches the hero pass, except that the assist's own
        /// voice plays and the impact skips the hornet voice.
        /// </summary>
        private IEnumerator PlayAllOutAssistPass(HealthManager target, FinalAssistSilhouette assist, int pass, AllOutPassTrajectory trajectory)
        {
            SetAllOutAssistVisible(assist, true);
            SetAllOutAssistPosition(assist, trajectory.From, trajectory.FaceRight, trajectory.AngleDegrees);
            // The clip is started only for assists with a root and a visible body. Positioning
            // still runs for the others, because those calls guard against a missing root
            // themselves.
            if (assist != null && assist.Root != null && assist.VisibleBody)
            {
                PlayAllOutAssistClip(assist.Root, assist.SelectedClip);
            }

            var elapsed = 0f;
            var struck = false;
            while (elapsed < trajectory.Duration && IsExecutionTargetAvailable(target))
            {
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / trajectory.Duration);
                var eased = Mathf.SmoothStep(0f, 1f, t);
                var pos = Vector2.Lerp(trajectory.From, trajectory.To, eased);
                SetAllOutAssistPosition(assist, pos, trajectory.FaceRight, trajectory.AngleDegrees);

                if (!struck && t >= 0.5f)
                {
                    struck = true;
                    PlayAllOutAssistVoice(assist);
                    PlayAllOutImpact(target, pass, trajectory.FaceRight, false);
                }

                yield return null;
            }

            SetAllOutAssistPosition(assist, trajectory.To, trajectory.FaceRight, trajectory.AngleDegrees);
            SetAllOutAssistVisible(assist, false);
        }

        /// <summary>
        /// Picks a slash for the hero's visual from the normal slash field, falling back to the
        /// alternate one. Damage is then disabled on both fields and on the chosen slash, so the
        /// visual swing cannot hit anything.
        /// </summary>
        private void EnsureAllOutHeroSlashVisualReady()
        {
            if (flurrySlash == null)
            {
                flurrySlash = NormalSlashField.GetValue(hero) as NailSlash;
                if (flurrySlash == null)
                {
                    flurrySlash = AlternateSlashField.GetValue(hero) as NailSlash;
                }
            }

            DisableSlashDamage(NormalSlashField.GetValue(hero) as NailSlash);
            DisableSlashDamage(AlternateSlashField.GetValue(hero) as NailSlash);
            DisableSlashDamage(flurrySlash);
        }

        /// <summary>
        /// Plays the hit feedback for one pass. Shake strength grows with the pass number.
        /// </summary>
        private void PlayAllOutImpact(HealthManager target, int pass, bool leftToRight, bool playHornetVoice = true)
        {
            if (playHornetVoice)
            {
                PlayCounterSlashVoice();
            }
            PlayFinalEnemyHitFeedback(target, leftToRight);
            // The integer pass divided by 17f gives 0 at pass 0 and 1 from pass 17 on. For
            // example, pass 8 gives t of about 0.47 and a camera shake of about 0.31.
            var t = Mathf.Clamp01(pass / 17f);
            PlayFinalCameraShake(Mathf.Lerp(0.06f, 0.6f, t), 0.12f);
            StartCoroutine(PlayFinalStageShake(Mathf.Lerp(0.12f, SprintBodyVisualStretch, t), Mathf.Lerp(0.1f, 0.18f, t)));
        }

        /// <summary>
        /// The finisher. It hides the assists and runs the blackout and platform, then drops the
        /// hornet assist in, lets it rise, and sends it across the screen. The impact then triggers
        /// the freeze, flash and dialogue.
        /// </summary>
        private IEnumerator PlayAllOutFinisher(HealthManager target, List<FinalAssistSilhouette> assists, FinalAssistSilhouette hornetAssist)
        {
            if (!IsExecutionTargetAvailable(target))
            {
                yield break;
            }

            var centre = (Vector2)target.TargetPoint;
            SetFinalHeroStageVisible(false);

            ResetAllOutHeroRotation();

            HideAllOutAssists(assists);
            // The victim spot starts 3 units left of and 1.3 units above the target point.
            var victimPos = new Vector2(centre.x - 3f, centre.y + 1.3f);
            // Darken the scene, then drop a dark platform that the captured victim falls onto.
            yield return PlayAllOutBlackoutAndPlatform(victimPos);
            if (target != null)
            {
                victimPos = (Vector2)target.TargetPoint; // platform may pop the boss up on top of the ledge
            }

            // Effect silhouetting is turned off so the finisher's effects show in colour.
            finalStageForceEffectSilhouette = false;
            // These defaults are used when there is no visible hornet assist. In that case the
            // code only waits slapFreezeDelay before the impact.
            var slapDuration = 0.3f;
            var slapWindupDelay = 0.07f;
            var slapWindupHold = 0.12f;
            var slapFreezeDelay = 0.24f;
            var slapMovePlayed = false;
            var chargedVoicePlayed = false;
            if (hornetAssist != null && hornetAssist.VisibleBody)
            {
                var heroLib = FindTk2dAnimation(hornetAssist.Root);
                // Each lookup passes its candidate clip names in order. When none is found the
                // variable stays null, and every later Play call checks for null.
                var fallClip = FindAllOutClip(heroLib, new[] { "Dash Down", "Down Spike", "Dive", "Fall", "Airborne", "Jump" }, false);
                var landClip = FindAllOutClip(heroLib, new[] { "Dash Down Land", "Hard Land", "Land Hard", "Dash Down End", "Land" }, false);
                var riseClip = FindAllOutClip(heroLib, new[] { "Stand", "Idle" }, false);
                if (ClipNameContainsAny(riseClip, new[] { "parry", "cross stitch", "crossstitch", "recover", "counter" }))
                {
                    riseClip = FindAllOutClip(heroLib, new[] { "Stand", "Idle" }, false);
                }
                // One backhand across the screen: "Slap" when the atlas has it, with fallbacks to
                // the other single-pass left-to-right swipes the hero already uses.
                var slapClip = FindAllOutClip(heroLib, new[] { "Slap", "Backhand", "Taunt", "Great Slash", "Wall Slash", "Slash" }, false);
                if (slapClip == null)
                {
                    slapClip = hornetAssist.SelectedClip;
                }
                if (slapClip != null && slapClip.fps > 0.01f && slapClip.frames != null && slapClip.frames.Length > 0)
                {
                    // The slap length comes from the clip: frame count divided by fps, clamped to
                    // 0.2..0.6 seconds. For example, 12 frames at 24 fps gives 0.5.
                    slapDuration = Mathf.Clamp(slapClip.frames.Length / slapClip.fps, 0.2f, 0.6f);
                }
                // The windup, hold and freeze timings scale with the slap length and are then
                // clamped, so very short or very long clips still give usable timing.
                slapWindupDelay = Mathf.Clamp(slapDuration * DownDiveEnemyExitDuration, 0.08f, 0.18f);
                slapWindupHold = Mathf.Clamp(slapDuration * DownDiveEnemyExitDuration, 0.1f, 0.18f);
                slapFreezeDelay = Mathf.Clamp(slapDuration * CocoonWeaveEndFraction, 0.22f, 0.5f);
                WeaverCrestPlugin.ModLog.LogInfo("All-out finisher: Hornet clips fall='" + (fallClip != null ? fallClip.name : "?")
                    + "' land='" + (landClip != null ? landClip.name : "?")
                    + "' rise='" + (riseClip != null ? riseClip.name : "?")
                    + "' slap='" + (slapClip != null ? slapClip.name : "?") + "'.");

                hornetAssist.Scale = DownDiveBladeHeight;
                var heroLand = new Vector2(centre.x + 1.4f, centre.y - 1.2f);

                SetAllOutAssistVisible(hornetAssist, true);
                SetAllOutAssistColored(hornetAssist, true);
                if (fallClip != null)
                {
                    PlayAllOutAssistClip(hornetAssist.Root, fallClip);
                }

                // The drop starts above the landing point at 0.85 times the offscreen radius. It
                // uses t squared, so the body accelerates like a fall over 0.24 seconds.
                var heroFrom = new Vector2(heroLand.x, centre.y + GetAllOutOffscreenRadius() * 0.85f);
                var elapsed = 0f;
                while (elapsed < 0.24f && IsExecutionTargetAvailable(target))
                {
                    elapsed += Time.unscaledDeltaTime;
                    var t = Mathf.Clamp01(elapsed / 0.24f);
                    SetAllOutAssistPosition(hornetAssist, Vector2.Lerp(heroFrom, heroLand, t * t), true, 0f);
                    yield return null;
                }

                SetAllOutAssistPosition(hornetAssist, heroLand, true, 0f);
                if (landClip != null)
                {
                    PlayAllOutAssistClip(hornetAssist.Root, landClip);
                }

                StartCoroutine(PlayFinalStageShake(0.85f, 0.18f));

                // Hornet raises herself from the landing first.
                yield return new WaitForSecondsRealtime(0.42f);
                if (riseClip != null)
                {
                    PlayAllOutAssistClip(hornetAssist.Root, riseClip);
                }

                yield return new WaitForSecondsRealtime(0.22f);

                // Without an orthographic main camera, a half-height of 5 and an aspect of 1.78
                // are assumed. The slap target sits 60% of a half-width to the right of the camera
                // and 80% of a half-height below it.
                var camera = Camera.main;
                var halfHeight = camera != null && camera.orthographic ? camera.orthographicSize : 5f;
                var halfWidth = halfHeight * (camera != null ? camera.aspect : 1.78f);
                var camPos = camera != null ? camera.transform.position : (Vector3)centre;
                var slapFrom = (Vector2)hornetAssist.Root.transform.position;
                var slapStartScale = hornetAssist.Scale;
                var slapPos = new Vector2(camPos.x + halfWidth * 0.6f, camPos.y - halfHeight * 0.8f);
                SetAllOutAssistColored(hornetAssist, true);
                if (slapClip != null)
                {
                    PlayAllOutAssistClip(hornetAssist.Root, slapClip);
                }

                StartCoroutine(PlayFinalExecutionTaunt());

                PlayChargedSlashVoice();
                chargedVoicePlayed = true;
                // The slap clip plays for the windup delay and is then paused for the hold, a
                // short freeze before the body moves.
                yield return new WaitForSecondsRealtime(slapWindupDelay);

                PauseAllOutAssist(hornetAssist);
                StartCoroutine(PlayFinalStageShake(AirSpinCooldown, 0.16f));
                yield return new WaitForSecondsRealtime(slapWindupHold);
                ResumeAllOutAssist(hornetAssist);
                // The move lasts slapFreezeDelay minus slapWindupDelay, and it grows the body from
                // its landing scale to 4.15 as it crosses. For example, 0.3 − 0.1 leaves 0.2
                // seconds.
                yield return PlayAllOutFinisherSlapMove(
                    hornetAssist,
                    slapFrom,
                    slapStartScale,
                    slapPos,
                    4.15f,
                    slapFreezeDelay - slapWindupDelay);
                slapMovePlayed = true;
            }

            // These fallbacks cover a missing hornet assist, so the charged voice and the timing
            // before the impact still happen.
            if (!chargedVoicePlayed)
            {
                PlayChargedSlashVoice();
            }
            if (!slapMovePlayed)
            {
                yield return new WaitForSecondsRealtime(slapFreezeDelay);
            }
            PauseAllOutAssist(hornetAssist);

            // finalHitEffectsBehindHero is set only while the finisher effects and feedback spawn,
            // then restored, so later effects keep the earlier layering.
            var previousBehindHero = finalHitEffectsBehindHero;
            finalHitEffectsBehindHero = true;
            SpawnAllOutFinisherVfx(victimPos);
            PlayBossFinalHitSfx();
            PlayFinalEnemyHitFeedback(target, true);
            finalHitEffectsBehindHero = previousBehindHero;
            StartCoroutine(PlayFinalStageShake(1.7f, 0.5f));
            StartCoroutine(GameManager.instance.FreezeMoment(
                CounterRiposteAnticFrameSeconds,
                1.25f,
                0.08f,
                HeartGrabTumbleFrameSeconds));
            yield return FlashFinalOverlay();
            yield return PlayFinalDialogueLine(GetAllOutFinalDialogueLine());
        }

        /// <summary>
        /// Moves the assist and scales it together with one shared SmoothStep value. A duration of
        /// 0.01 seconds or less snaps straight to the end state.
        /// </summary>
        private IEnumerator PlayAllOutFinisherSlapMove(
            FinalAssistSilhouette assist,
            Vector2 from,
            float fromScale,
            Vector2 to,
            float toScale,
            float duration)
        {
            if (assist == null || assist.Root == null)
            {
                yield break;
            }

            if (duration <= 0.01f)
            {
                assist.Scale = toScale;
                SetAllOutAssistPosition(assist, to, true, 0f);
                yield break;
            }

            var elapsed = 0f;
            // The root is rechecked every frame, because the object can be destroyed while the
            // coroutine is suspended.
            while (elapsed < duration && assist.Root != null)
            {
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                var eased = Mathf.SmoothStep(0f, 1f, t);
                assist.Scale = Mathf.Lerp(fromScale, toScale, eased);
                SetAllOutAssistPosition(assist, Vector2.Lerp(from, to, eased), true, 0f);
                yield return null;
            }

            if (assist.Root != null)
            {
                assist.Scale = toScale;
                SetAllOutAssistPosition(assist, to, true, 0f);
            }
        }

        /// <summary>
        /// Picks the closing line by language. Any language whose enum name starts with "ZH" gets
        /// the Chinese string, and every other language gets the English one.
        /// </summary>
        private static string GetAllOutFinalDialogueLine()
        {
            var language = TeamCherry.Localization.Language.CurrentLanguage().ToString();
            return !string.IsNullOrEmpty(language) && language.StartsWith("ZH", StringComparison.OrdinalIgnoreCase)
                ? "到此为止。"
                : "This ends here.";
        }

        private void SpawnAllOutFinisherVfx(Vector2 position)
        {
            SpawnPhantomSilkStream(position, true, true);
        }

        /// <summary>
        /// Marks the final stage as created and places each attacker on a ring outside the view.
        /// Each one waits a random delay, then the attackers rush toward the target one at a time.
        /// </summary>
        private IEnumerator PlayAllOutIntro(List<AllOutAttacker> attackers, Vector2 centre)
        {
            finalStageCreated = true;
            finalStageSilhouetteColor = new Color(0.018f, 0.02f, 0.026f, 1f);
            EnableFinalCameraOverlayBlocker(true);
            StartCoroutine(PlayFinalStageShake(1.25f, 0.42f));

            // Bigger groups use a smaller body height, which pulls the end points closer to the
            // centre. Eight or more use 3.15, five to seven use 3.45, and fewer use 3.75. Each
            // rush ends at half of this from the centre.
            var bodyHeight = attackers.Count >= 8 ? 3.15f : attackers.Count >= 5 ? 3.45f : 3.75f;
            var travelRadius = GetAllOutOffscreenRadius();
            var positions = new Vector2[attackers.Count];
            var startPositions = new Vector2[attackers.Count];
            var start = Time.unscaledTime;
            var maxDelay = 0f;

            for (var i = 0; i < attackers.Count; i++)
            {
                var q = GetAllOutOrbitUnit(i, attackers.Count);
                // The orbit direction becomes an angle in 0..360. Facing is right for angles up to
                // 90 and above 270; the 0.0001 margin means exactly 90 faces right and exactly 270
                // faces left.
                attackers[i].Angle = Mathf.Repeat(Mathf.Atan2(q.y, q.x) * Mathf.Rad2Deg, 360f);
                var delay = UnityEngine.Random.Range(0.025f, 0.22f);
                attackers[i].ApproachDelay = delay;
                maxDelay = Mathf.Max(maxDelay, delay);
                startPositions[i] = centre + q * travelRadius;
                positions[i] = startPositions[i];

                if (attackers[i].IsHero)
                {
                    hero.transform.position = startPositions[i];
                    SetAllOutHeroRotation(-120f, attackers[i].Angle < 90.0001f || attackers[i].Angle > 270.0001f);
                }
                else
                {
                    var assist = attackers[i].Assist;
                    SetAllOutAssistVisible(assist, true);
                    SetAllOutAssistPosition(assist, positions[i], attackers[i].Angle < 90.0001f || attackers[i].Angle > 270.0001f, -120f);
                }
            }

            // This waits until the longest random delay has passed. Attackers whose delay has not
            // yet run out are held at their start pose each frame.
            while (Time.unscaledTime < start + maxDelay)
            {
                // Keep positions/rotations updated in case they spawn late
                for (var i = 0; i < attackers.Count; i++)
                {
                    if (Time.unscaledTime >= start + attackers[i].ApproachDelay)
                    {
                        continue;
                    }

                    if (attackers[i].IsHero)
                    {
                        hero.transform.position = startPositions[i];
                        SetAllOutHeroRotation(-120f, attackers[i].Angle < 90.0001f || attackers[i].Angle > 270.0001f);
                    }
                    else
                    {
                        // Keep delayed attackers visible from the instant they spawn.
                        SetAllOutAssistVisible(attackers[i].Assist, true);
                        SetAllOutAssistPosition(attackers[i].Assist, startPositions[i], attackers[i].Angle < 90.0001f || attackers[i].Angle > 270.0001f, -120f);
                    }
                }

                yield return null;
            }

            for (var i = 0; i < attackers.Count; i++)
            {
                var pass = i + 1;
                // Odd pass numbers use the first form, and even passes start with the other form
                // and switch partway through the rush.
                var usePastForm = pass % 2 == 1;
                var faceRight = attackers[i].Angle < 90.0001f || attackers[i].Angle > 270.0001f;
                var rushAngle = faceRight ? 0f : CounterThrowArcDegrees;
                WeaverCrestPlugin.ModLog.LogInfo("All-out form selection: pass=" + pass
                    + " skill=" + (usePastForm ? "Descent" : "SilkBoss")
                    + " faceRight=" + faceRight + ".");
                var from = positions[i];
                var to = centre + GetAllOutOrbitUnit(i, attackers.Count) * (bodyHeight * 0.5f);
                var duration = 0.2f;
                var enemyTravel = Vector2.Distance(from, to);
                // With a duration of 0.2 this age is -0.02. The elapsed check is therefore already
                // met on the first frame of the rush.
                var silkDashInvocationAge = duration - 0.22f;
                if (attackers[i].IsHero)
                {
                    SetFinalHeroStageVisible(true);
                    hero.transform.position = from;
                    SetAllOutHeroRotation(rushAngle, faceRight);
                    PlayAllOutAttackerVoice(attackers[i]);
                }
                else
                {
                    SetAllOutAssistVisible(attackers[i].Assist, true);
                    SetAllOutAssistPosition(attackers[i].Assist, from, faceRight, rushAngle);
                    PlayAllOutAssistClip(attackers[i].Assist.Root, attackers[i].Assist.SelectedClip);
                    PlayAllOutAttackerVoice(attackers[i]);
                }

                var elapsed = 0f;
                while (elapsed < duration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    var t = Mathf.Clamp01(elapsed / duration);
                    var eased = Mathf.SmoothStep(0f, 1f, t);
                    var p = Vector2.Lerp(from, to, eased);
                    if (attackers[i].IsHero)
                    {
                        hero.transform.position = p;
                        if (usePastForm || elapsed >= silkDashInvocationAge)
                        {
                            SetAllOutHeroRotation(rushAngle, faceRight);
                        }
                    }
                    else
                    {
                        SetAllOutAssistPosition(attackers[i].Assist, p, faceRight, rushAngle);
                    }

                    // On even passes an assist triggers the transformation and needle once.
                    // Setting usePastForm afterwards stops it from firing again on later frames.
                    if (!usePastForm && !attackers[i].IsHero && elapsed >= silkDashInvocationAge)
                    {
                        StartAllOutExecutionTransformation(to, attackers[i].Assist, faceRight, rushAngle);
                        StartExecutionNeedle(to, true, false);
                        usePastForm = true;
                    }

                    yield return null;
                }

                WeaverCrestPlugin.ModLog.LogInfo("All out: pass " + pass + "/18 skill=" + (usePastForm ? "Descent" : "SilkBoss") + " enemy travel=" + enemyTravel.ToString("F2") + " duration=" + duration.ToString("F2"));
            }
        }

        /// <summary>
        /// Moves an assist up or down so the lowest edge of its enabled renderers sits on groundY.
        /// For example, a minimum of -2.3 with a ground of -1.0 raises it by 1.3. With no enabled
        /// renderers it is not moved.
        /// </summary>
        private void AlignAllOutAssistBottom(FinalAssistSilhouette assist, float groundY)
        {
            if (assist == null || assist.Root == null)
            {
                return;
            }

            var renderers = assist.Root.GetComponentsInChildren<Renderer>(true);
            var found = false;
            var minY = 0f;
            for (var i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null || !renderers[i].enabled)
                {
                    continue;
                }

                var boundsMinY = renderers[i].bounds.min.y;
                if (!found || boundsMinY < minY)
                {
                    minY = boundsMinY;
                    found = true;
                }
            }

            if (!found)
            {
                return;
            }

            var p = assist.Root.transform.position;
            assist.Root.transform.position = new Vector3(p.x, p.y + (groundY - minY), p.z);
        }

        /// <summary>
        /// The hero speaks through the counter-slash voice, and any other attacker through its
        /// assist's voice. A null attacker is ignored.
        /// </summary>
        private void PlayAllOutAttackerVoice(AllOutAttacker attacker)
        {
            if (attacker == null)
            {
                return;
            }

            if (attacker.IsHero)
            {
                PlayCounterSlashVoice();
                return;
            }

            PlayAllOutAssistVoice(attacker.Assist);
        }

        /// <summary>
        /// Pauses the first tk2d animator found under the assist, including inactive children.
        /// ResumeAllOutAssist finds the same animator to restart it.
        /// </summary>
        private void PauseAllOutAssist(FinalAssistSilhouette assist)
        {
            if (assist == null || assist.Root == null)
            {
                return;
            }

            var anim = assist.Root.GetComponentInChildren<tk2dSpriteAnimator>(true);
            if (anim != null)
            {
                anim.Pause();
            }
        }

        private void ResumeAllOutAssist(FinalAssistSilhouette assist)
        {
            if (assist == null || assist.Root == null)
            {
                return;
            }

            var anim = assist.Root.GetComponentInChildren<tk2dSpriteAnimator>(true);
            if (anim != null)
            {
                anim.Resume();
            }
        }

        /// <summary>
        /// Sends an assist from one point to another with a t squared ease, so it speeds up as it
        /// leaves, then hides it. With a duration of zero or less the loop is skipped, and the
        /// assist is hidden without being moved.
        /// </summary>
        private IEnumerator PlayAllOutLeapOut(FinalAssistSilhouette assist, Vector2 from, Vector2 to, float duration)
        {
            if (assist == null || assist.Root == null)
            {
                yield break;
            }

            var elapsed = 0f;
            while (elapsed < duration && assist.Root != null)
            {
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                var eased = t * t;
                SetAllOutAssistPosition(assist, Vector2.Lerp(from, to, eased), true, 0f);
                yield return null;
            }

            SetAllOutAssistVisible(assist, false);
        }
    }
}
