/*
 * Drives the visuals and parry checks for the Weaver one-hit counter. On the enemy side, it either
 * leaves a target's own stun-like clip alone or holds the target in a death-like clip, then puts
 * back the saved clip afterwards. On the hero side, it hides the hero renderer and shows a
 * SpriteRenderer body that steps through a frame sequence, and it loads those frames and a slash
 * prefab at most once per scene load. The expected order is Begin, then Maintain each frame, then
 * Restore for the pose, and Create, then Update or UpdateLoop, then Cleanup for the body. Parry
 * code tests enemy attack colliders against whichever Weaver attack volumes are live.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Reflection.Emit;
using HarmonyLib;
using TeamCherry.Localization;
using TeamCherry.NestedFadeGroup;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;
using UObject = UnityEngine.Object;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        #region Weaver One-Hit Counter thread-body visual

        /// <summary>
        /// Only one victim is held at a time. The search root is chosen in this order:
        /// executionEnemyRoot, then the object carrying the target's own or parent Rigidbody2D,
        /// then the target itself. Animators are visited in hierarchy order. The first one that has
        /// a stun-like clip ends the search with nothing saved, because the native stun behaviour
        /// handles the pose. Otherwise the first one with a death-like clip is recorded and played.
        /// An earlier animator with only a death clip therefore wins over a later animator that has
        /// a stun clip.
        /// </summary>
        private void BeginOneHitCounterVictimPose(HealthManager target)
        {
            // Running this first returns any earlier victim to its saved clip before a new one is
            // chosen, so the single set of saved fields is never overwritten while still in use.
            RestoreOneHitCounterVictimPose();
            Rigidbody2D rigidbody = target != null ? target.GetComponent<Rigidbody2D>() : null;
            if (rigidbody == null && target != null)
            {
                rigidbody = target.GetComponentInParent<Rigidbody2D>();
            }
            GameObject enemyRoot = executionEnemyRoot != null ? executionEnemyRoot
                : rigidbody != null ? rigidbody.gameObject
                : target != null ? target.gameObject
                : null;
            if (enemyRoot == null || executionTargetBlacklisted)
            {
                return;
            }
            // Passing false skips inactive children, and the loop below also skips disabled
            // animators and any without a Renderer, so hidden sprite parts are never posed.
            tk2dSpriteAnimator[] animators = enemyRoot.GetComponentsInChildren<tk2dSpriteAnimator>(false);
            for (int i = 0; i < animators.Length; i++)
            {
                tk2dSpriteAnimator animator = animators[i];
                if (animator == null || !animator.isActiveAndEnabled || animator.GetComponent<Renderer>() == null)
                {
                    continue;
                }
                tk2dSpriteAnimationClip stunClip = FindOneHitCounterVictimClip(animator, false);
                if (stunClip != null)
                {
                    WeaverCrestPlugin.ModLog.LogInfo($"One-hit counter victim pose delegated to native Stun Control: target='{target.gameObject.name}', clip='{stunClip.name}'.");
                    return;
                }
                tk2dSpriteAnimationClip deathClip = FindOneHitCounterVictimClip(animator, true);
                if (deathClip == null)
                {
                    continue;
                }
                // The clip, playing state and fps are saved here so RestoreOneHitCounterVictimPose
                // can undo both the Play call and any fps change.
                oneHitCounterVictimAnimator = animator;
                oneHitCounterVictimOriginalClip = animator.CurrentClip;
                oneHitCounterVictimHoldClip = deathClip;
                oneHitCounterVictimWasPlaying = animator.Playing;
                oneHitCounterVictimOriginalFps = animator.ClipFps;
                animator.Play(deathClip);
                WeaverCrestPlugin.ModLog.LogInfo($"One-hit counter victim pose: target='{target.gameObject.name}', clip='{deathClip.name}', deathFallback=True.");
                return;
            }
        }

        /// <summary>
        /// Scans the library in order and returns the first clip with a non-empty name and at least
        /// one frame whose lowercased name contains a keyword. For example, "HitFlinch" becomes
        /// "hitflinch", which contains "hit", so it matches the stun list. "Die Air" matches the
        /// death list. The match is a plain substring test, so any name containing "hit" or "die"
        /// anywhere counts. Returns null when the animator, the library or its clip array is
        /// missing, or when nothing matches.
        /// </summary>
        private static tk2dSpriteAnimationClip FindOneHitCounterVictimClip(tk2dSpriteAnimator animator, bool deathOnly)
        {
            tk2dSpriteAnimation library = animator != null ? animator.Library : null;
            if (library == null || library.clips == null)
            {
                return null;
            }
            for (int i = 0; i < library.clips.Length; i++)
            {
                tk2dSpriteAnimationClip clip = library.clips[i];
                if (clip == null || string.IsNullOrEmpty(clip.name) || clip.frames == null || clip.frames.Length == 0)
                {
                    continue;
                }
                string name = clip.name.ToLowerInvariant();
                bool deathClip = name.Contains("death") || name.Contains("die");
                bool stunClip = name.Contains("stun") || name.Contains("stagger") || name.Contains("daze")
                                || name.Contains("recoil") || name.Contains("hurt") || name.Contains("flinch") || name.Contains("hit");
                // A name can satisfy both lists, for example "DeathHit". Such a clip counts as a
                // stun clip when deathOnly is false and as a death clip when it is true.
                bool match = deathOnly ? deathClip : stunClip;
                if (match)
                {
                    return clip;
                }
            }
            return null;
        }

        private void MaintainOneHitCounterVictimPose()
        {
            // Keep the counted target in its held death clip if something restarts
            // another clip on its animator.
            if (oneHitCounterVictimAnimator != null
                && oneHitCounterVictimHoldClip != null
                && oneHitCounterVictimAnimator.CurrentClip != oneHitCounterVictimHoldClip)
            {
                oneHitCounterVictimAnimator.Play(oneHitCounterVictimHoldClip);
            }
        }

        /// <summary>
        /// Puts the animator back the way BeginOneHitCounterVictimPose found it, then clears every
        /// saved field even if the animator is gone, so repeated calls do nothing after the first.
        /// </summary>
        private void RestoreOneHitCounterVictimPose()
        {
            if (oneHitCounterVictimAnimator != null)
            {
                if (oneHitCounterVictimOriginalClip != null)
                {
                    oneHitCounterVictimAnimator.Play(oneHitCounterVictimOriginalClip);
                }
                // An fps of 0 is the cleared value, so the clip speed is only written back when a
                // positive value was saved.
                if (oneHitCounterVictimOriginalFps > 0f)
                {
                    oneHitCounterVictimAnimator.ClipFps = oneHitCounterVictimOriginalFps;
                }
                // Play above starts playback, so an animator that was stopped when it was captured
                // has to be paused again to match.
                if (!oneHitCounterVictimWasPlaying)
                {
                    oneHitCounterVictimAnimator.Pause();
                }
            }
            oneHitCounterVictimAnimator = null;
            oneHitCounterVictimOriginalClip = null;
            oneHitCounterVictimHoldClip = null;
            oneHitCounterVictimWasPlaying = false;
            oneHitCounterVictimOriginalFps = 0f;
        }

        /// <summary>
        /// Requires the complete frame set. The hero renderer is hidden and its previous enabled
        /// state recorded, Weaver animation control is taken once, and a SpriteRenderer is built
        /// that copies the hero's sorting layer, sorting order, colour and material. Cleanup runs
        /// first, so calling this twice never leaves two bodies or two hidden-renderer records
        /// behind.
        /// </summary>
        private void CreateOneHitCounterBodyVisual(float direction)
        {
            CleanupOneHitCounterBodyVisual();
            // A partial frame set is not enough: the length must equal the name list, because
            // UpdateOneHitCounterBodyLoopVisual indexes up to the last frame.
            if (oneHitBodySprites == null || oneHitBodySprites.Length != OneHitBodySpriteNames.Length)
            {
                WeaverCrestPlugin.ModLog.LogWarning("One-hit counter body skipped: native heart_death_hornet sequence is unavailable.");
                return;
            }

            oneHitCounterSourceSprite = hero != null ? hero.GetComponent<tk2dSprite>() : null;
            if (oneHitCounterSourceSprite == null && hero != null)
            {
                oneHitCounterSourceSprite = hero.GetComponentInChildren<tk2dSprite>(true);
            }
            oneHitCounterSourceRenderer = oneHitCounterSourceSprite != null
                ? oneHitCounterSourceSprite.GetComponent<Renderer>()
                : hero != null ? hero.GetComponent<Renderer>() : null;
            int sortingLayerId = oneHitCounterSourceRenderer != null ? oneHitCounterSourceRenderer.sortingLayerID : 0;
            int sortingOrder = oneHitCounterSourceRenderer != null ? oneHitCounterSourceRenderer.sortingOrder : 0;
            // The ContainsKey check keeps the first recorded enabled value. Without it, a second
            // call would record false and Cleanup would leave the hero hidden.
            if (oneHitCounterSourceRenderer != null && !oneHitCounterHiddenHeroRenderers.ContainsKey(oneHitCounterSourceRenderer))
            {
                oneHitCounterHiddenHeroRenderers.Add(oneHitCounterSourceRenderer, oneHitCounterSourceRenderer.enabled);
                oneHitCounterSourceRenderer.enabled = false;
            }
            // The flag ensures control is acquired only once. The returned version is kept so that
            // exactly this acquisition is released in CleanupOneHitCounterBodyVisual.
            if (!oneHitCounterAnimationControlStopped)
            {
                oneHitCounterAnimationControlVersion = AcquireWeaverAnimationControl();
                oneHitCounterAnimationControlStopped = true;
            }
            oneHitCounterBodyVisual = new GameObject("Weaver One-Hit Counter heart_death_hornet");
            oneHitCounterBodyRenderer = oneHitCounterBodyVisual.AddComponent<SpriteRenderer>();
            oneHitCounterBodyRenderer.sortingLayerID = sortingLayerId;
            oneHitCounterBodyRenderer.sortingOrder = sortingOrder;
            oneHitCounterBodyRenderer.color = oneHitCounterSourceSprite != null ? oneHitCounterSourceSprite.color : Color.white;
            if (oneHitCounterSourceRenderer != null && oneHitCounterSourceRenderer.sharedMaterial != null)
            {
                // The material is copied so that the per-frame SetTexture calls change only this
                // body and not the hero's shared material. The copy is destroyed in
                // CleanupOneHitCounterBodyVisual.
                oneHitCounterBodyMaterial = new Material(oneHitCounterSourceRenderer.sharedMaterial);
                oneHitCounterBodyRenderer.sharedMaterial = oneHitCounterBodyMaterial;
                oneHitCounterBodyProperties = new MaterialPropertyBlock();
            }
            SetOneHitCounterBodySprite(oneHitBodySprites[0]);
            // The x scale is the negated direction: a direction of 1 gives a scale of -1, which
            // mirrors the frames to face the same way as the counter.
            oneHitCounterBodyVisual.transform.localScale = new Vector3(-direction, 1f, 1f);
        }

        /// <summary>
        /// Moves the body to the given position at the hero renderer's depth and chooses one of the
        /// first three frames. Once impactPlayed is true it shows frame 2, whatever the progress.
        /// Before that it shows frame 0 up to OneHitBodyOpeningFrameTravelFraction and frame 1
        /// after. For example, with a fraction of 0.3, a progress of 0.2 gives frame 0 and a
        /// progress of 0.5 gives frame 1.
        /// </summary>
        private void UpdateOneHitCounterBodyVisual(Vector2 position, float direction, float progress, bool impactPlayed)
        {
            if (oneHitCounterBodyVisual == null || oneHitCounterBodyRenderer == null || oneHitBodySprites == null || oneHitBodySprites.Length == 0)
            {
                return;
            }
            float bodyZ = oneHitCounterSourceRenderer != null ? oneHitCounterSourceRenderer.transform.position.z : hero.transform.position.z;
            oneHitCounterBodyVisual.transform.position = new Vector3(position.x, position.y, bodyZ);
            oneHitCounterBodyVisual.transform.localScale = new Vector3(-direction, 1f, 1f);
            int sequenceIndex = impactPlayed ? 2 : (progress <= OneHitBodyOpeningFrameTravelFraction ? 0 : 1);
            SetOneHitCounterBodySprite(oneHitBodySprites[sequenceIndex]);
        }

        /// <summary>
        /// Cycles the frames from OneHitBodyLoopFirstFrame to the end using unscaled time, so the
        /// loop keeps running when the time scale changes. The Length guard ensures the frame count
        /// used for the modulo is at least 1.
        /// </summary>
        private void UpdateOneHitCounterBodyLoopVisual(float direction)
        {
            if (oneHitCounterBodyVisual == null || oneHitCounterBodyRenderer == null || oneHitBodySprites == null || oneHitBodySprites.Length <= OneHitBodyLoopFirstFrame || hero == null)
            {
                return;
            }
            int idleFrameCount = oneHitBodySprites.Length - OneHitBodyLoopFirstFrame;
            // For example, with four loop frames at 10 fps and an unscaled time of 1.25,
            // FloorToInt(12.5) is 12 and 12 % 4 is 0, so the first loop frame is shown.
            int sequenceIndex = OneHitBodyLoopFirstFrame + (Mathf.FloorToInt(Time.unscaledTime * OneHitBodyLoopFps) % idleFrameCount);
            // The body follows the physics body when there is one, and falls back to the hero
            // transform otherwise.
            Vector2 bodyPosition = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            float bodyZ = oneHitCounterSourceRenderer != null ? oneHitCounterSourceRenderer.transform.position.z : hero.transform.position.z;
            oneHitCounterBodyVisual.transform.position = new Vector3(bodyPosition.x, bodyPosition.y, bodyZ);
            oneHitCounterBodyVisual.transform.localScale = new Vector3(-direction, 1f, 1f);
            SetOneHitCounterBodySprite(oneHitBodySprites[sequenceIndex]);
        }

        /// <summary>
        /// Sets the sprite and copies the hero sprite's current colour again, so tints applied to
        /// the hero after creation still show on the body. The texture is written both into the
        /// material copy and into the property block.
        /// </summary>
        private void SetOneHitCounterBodySprite(Sprite sprite)
        {
            if (oneHitCounterBodyRenderer == null || sprite == null)
            {
                return;
            }
            oneHitCounterBodyRenderer.sprite = sprite;
            if (oneHitCounterSourceSprite != null)
            {
                oneHitCounterBodyRenderer.color = oneHitCounterSourceSprite.color;
            }
            if (oneHitCounterBodyMaterial != null && oneHitCounterBodyMaterial.HasProperty("_MainTex"))
            {
                oneHitCounterBodyMaterial.SetTexture("_MainTex", sprite.texture);
            }
            if (oneHitCounterBodyProperties != null)
            {
                // The block is cleared and then refilled from the hero renderer so per-renderer
                // overrides on the hero carry over. The copied block may carry the hero's own
                // _MainTex, which would take precedence over the material, so the frame texture is
                // set again on the block afterwards.
                oneHitCounterBodyProperties.Clear();
                if (oneHitCounterSourceRenderer != null)
                {
                    oneHitCounterSourceRenderer.GetPropertyBlock(oneHitCounterBodyProperties);
                }
                if (oneHitCounterBodyMaterial != null && oneHitCounterBodyMaterial.HasProperty("_MainTex"))
                {
                    oneHitCounterBodyProperties.SetTexture("_MainTex", sprite.texture);
                }
                oneHitCounterBodyRenderer.SetPropertyBlock(oneHitCounterBodyProperties);
            }
        }

        /// <summary>
        /// Does nothing when the prefab or the spawned object is null. Otherwise it renames the
        /// spawned slash and forces it active.
        /// </summary>
        private void SpawnOneHitCounterSlash(Vector2 anchor)
        {
            if (oneHitSlashPrefab == null)
            {
                return;
            }
            GameObject slash = oneHitSlashPrefab.Spawn(anchor);
            if (slash == null)
            {
                return;
            }
            slash.name = "Weaver One-Hit Counter Thread Sphere Slash";
            slash.SetActive(true);
        }

        /// <summary>
        /// Loads the body frames and the slash prefab. It returns at once when all three are
        /// already resolved, and otherwise tries at most once per SceneLoadGeneration. Embedded PNG
        /// frames are tried before the bundle sprites. The disk bundles are released in finally, so
        /// they are freed even when loading throws. The resolved flag is set only when the full
        /// frame set and the prefab are both present, so a partial load is retried after the next
        /// scene load.
        /// </summary>
        private static void ResolveOneHitCounterAssets()
        {
            if (oneHitCounterAssetsResolved && oneHitBodySprites != null && oneHitSlashPrefab != null)
            {
                return;
            }
            // Retry an unresolved counter asset only once per scene load instead of
            // loading it from disk every frame.
            if (oneHitCounterAssetsLoadGeneration == SceneLoadGeneration)
            {
                return;
            }
            oneHitCounterAssetsLoadGeneration = SceneLoadGeneration;
            // The flag is cleared before the attempt, so an exception part-way through leaves the
            // state unresolved.
            oneHitCounterAssetsResolved = false;

            try
            {
                LoadAllOutBundles(OneHitCounterBundleFiles);

                oneHitBodySprites = LoadEmbeddedOneHitBodySprites(OneHitBodySpriteNames);
                if (oneHitBodySprites == null)
                {
                    oneHitBodySprites = LoadNamedOneHitSprites(OneHitBodyBundle, OneHitBodySpriteNames);
                }
                oneHitSlashPrefab = LoadAllOutAsset(OneHitSlashPrefabAsset) as GameObject;
            }
            catch (Exception ex)
            {
                WeaverCrestPlugin.ModLog.LogWarning($"One-hit counter native asset load failed: {ex.Message}");
            }
            finally
            {
                ReleaseAllOutDiskBundles(OneHitCounterBundleFiles);
            }
            WeaverCrestPlugin.ModLog.LogInfo($"One-hit counter native assets: body={(oneHitBodySprites != null ? oneHitBodySprites.Length : 0)}/7, Silk Charge effect='Thread Sphere Slash' loaded={oneHitSlashPrefab != null}.");
            oneHitCounterAssetsResolved = oneHitBodySprites != null
                && oneHitBodySprites.Length == OneHitBodySpriteNames.Length
                && oneHitSlashPrefab != null;
        }

        /// <summary>
        /// Builds each resource name as OneHitBodyEmbeddedResourcePrefix plus the name plus ".png".
        /// If any frame is missing, short or fails to decode, the whole result is null, which sends
        /// ResolveOneHitCounterAssets on to the bundle fallback. Each sprite uses its full texture,
        /// a centred pivot and SilkBulletPixelsPerUnit.
        /// </summary>
        private static Sprite[] LoadEmbeddedOneHitBodySprites(string[] names)
        {
            Assembly assembly = typeof(WeaverCombat).Assembly;
            Sprite[] sprites = new Sprite[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                string resourceName = OneHitBodyEmbeddedResourcePrefix + names[i] + ".png";
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        WeaverCrestPlugin.ModLog.LogWarning($"One-hit counter embedded frame is missing: {resourceName}");
                        return null;
                    }
                    byte[] data = new byte[stream.Length];
                    int total = 0;
                    // Stream.Read can return fewer bytes than asked for, so reads repeat until the
                    // buffer is full. A return of 0 ends the loop early, and the length check
                    // after the loop then rejects the frame.
                    while (total < data.Length)
                    {
                        int read = stream.Read(data, total, data.Length - total);
                        if (read <= 0)
                        {
                            break;
                        }
                        total += read;
                    }
                    if (total != data.Length)
                    {
                        return null;
                    }
                    // The 2x2 size is only a placeholder. LoadImage replaces the size and pixel
                    // data with those of the decoded PNG.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, data, false))
                    {
                        Destroy(texture);
                        return null;
                    }
                    texture.name = names[i] + " embedded texture";
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    Sprite sprite = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        SilkBulletPixelsPerUnit,
                        0u,
                        SpriteMeshType.FullRect);
                    sprite.name = names[i];
                    sprites[i] = sprite;
                }
            }
            return sprites;
        }

        /// <summary>
        /// Gathers candidate sprites into a case-insensitive map, where later writes override
        /// earlier ones. Loose bundle sprites go in first, then atlas lookups by the requested
        /// names, then every atlas sprite under its normalized name. Sprites already in memory only
        /// fill names that are still missing. Any requested name that is still absent makes the
        /// whole result null.
        /// </summary>
        private static Sprite[] LoadNamedOneHitSprites(string bundleFile, string[] names)
        {
            Dictionary<string, Sprite> spritesByName = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
            AssetBundle bundle = GetAllOutBundle(bundleFile, true);
            if (bundle != null)
            {
                Sprite[] bundleSprites = bundle.LoadAllAssets<Sprite>();
                for (int i = 0; i < bundleSprites.Length; i++)
                {
                    if (bundleSprites[i] != null)
                    {
                        spritesByName[bundleSprites[i].name] = bundleSprites[i];
                    }
                }
                // If the configured atlas asset is absent, a second atlas name is tried before
                // giving up on atlas sprites.
                SpriteAtlas atlas = bundle.LoadAsset<SpriteAtlas>(OneHitBodyAtlasAsset);
                if (atlas == null)
                {
                    atlas = bundle.LoadAsset<SpriteAtlas>("Heart_Deaths");
                }
                if (atlas != null && atlas.spriteCount > 0)
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        Sprite atlasSprite = atlas.GetSprite(names[i]);
                        if (atlasSprite != null)
                        {
                            spritesByName[names[i]] = atlasSprite;
                        }
                    }
                    Sprite[] atlasSprites = new Sprite[atlas.spriteCount];
                    // Sprites copied out of a SpriteAtlas carry a "(Clone)" suffix. Normalizing
                    // the name lets them match the requested frame names.
                    int atlasCount = atlas.GetSprites(atlasSprites);
                    for (int i = 0; i < atlasCount; i++)
                    {
                        if (atlasSprites[i] != null)
                        {
                            spritesByName[NormalizeOneHitSpriteName(atlasSprites[i].name)] = atlasSprites[i];
                        }
                    }
                }
            }
            // FindObjectsOfTypeAll also returns sprites that are loaded but not in the scene. The
            // ContainsKey check stops them from replacing a bundle or atlas match.
            Sprite[] loadedSprites = Resources.FindObjectsOfTypeAll<Sprite>();
            for (int i = 0; i < loadedSprites.Length; i++)
            {
                if (loadedSprites[i] != null && !spritesByName.ContainsKey(loadedSprites[i].name))
                {
                    spritesByName[loadedSprites[i].name] = loadedSprites[i];
                }
            }
            Sprite[] result = new Sprite[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                Sprite sprite;
                if (!spritesByName.TryGetValue(names[i], out sprite))
                {
                    return null;
                }
                result[i] = sprite;
            }
            return result;
        }

        /// <summary>
        /// Removes one trailing "(Clone)", compared case-insensitively: "frame(Clone)" becomes
        /// "frame", and "frame" is returned unchanged. A null or empty name gives an empty string.
        /// </summary>
        private static string NormalizeOneHitSpriteName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            const string CloneSuffix = "(Clone)";
            return name.EndsWith(CloneSuffix, StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - CloneSuffix.Length)
                : name;
        }

        /// <summary>
        /// Destroys the body object and its material copy, clears every reference, and sets each
        /// hidden hero renderer back to the enabled value recorded when it was hidden. It also
        /// releases animation control if it was taken. The flag and the version are reset even when
        /// the hero is gone, so a later Create acquires control again.
        /// </summary>
        private void CleanupOneHitCounterBodyVisual()
        {
            if (oneHitCounterBodyVisual != null)
            {
                Destroy(oneHitCounterBodyVisual);
            }
            if (oneHitCounterBodyMaterial != null)
            {
                Destroy(oneHitCounterBodyMaterial);
            }
            oneHitCounterBodyVisual = null;
            oneHitCounterBodyRenderer = null;
            oneHitCounterSourceRenderer = null;
            oneHitCounterSourceSprite = null;
            oneHitCounterBodyMaterial = null;
            oneHitCounterBodyProperties = null;
            foreach (KeyValuePair<Renderer, bool> hiddenRenderer in oneHitCounterHiddenHeroRenderers)
            {
                if (hiddenRenderer.Key != null)
                {
                    hiddenRenderer.Key.enabled = hiddenRenderer.Value;
                }
            }
            oneHitCounterHiddenHeroRenderers.Clear();
            if (oneHitCounterAnimationControlStopped && hero != null)
            {
                ReleaseWeaverAnimationControl(oneHitCounterAnimationControlVersion);
            }
            oneHitCounterAnimationControlStopped = false;
            oneHitCounterAnimationControlVersion = -1;
        }

        /// <summary>
        /// Full teardown of the counter: it clears the facing lock, restores the victim's clip,
        /// removes the body and brings back the hero renderers, then destroys every tracked slash
        /// effect and empties the list.
        /// </summary>
        private void CleanupOneHitCounterVisuals()
        {
            oneHitCounterFacingLockUntil = 0f;
            RestoreOneHitCounterVictimPose();
            CleanupOneHitCounterBodyVisual();
            for (int i = 0; i < oneHitCounterSlashEffects.Count; i++)
            {
                if (oneHitCounterSlashEffects[i] != null)
                {
                    Destroy(oneHitCounterSlashEffects[i]);
                }
            }
            oneHitCounterSlashEffects.Clear();
        }

        /// <summary>
        /// Opens a parry window only for the Light, Heavy, Up and DownFirst profiles. Any other
        /// profile, or a null slash, closes whatever window was open.
        /// </summary>
        private void BeginWeaverSlashParryWindow(NailSlash slash, WeaverAttackProfile profile)
        {
            if (slash == null || (profile != WeaverAttackProfile.Light && profile != WeaverAttackProfile.Heavy
                && profile != WeaverAttackProfile.Up && profile != WeaverAttackProfile.DownFirst))
            {
                weaverParrySlash = null;
                weaverParryProfile = WeaverAttackProfile.None;
                return;
            }
            weaverParrySlash = slash;
            weaverParryProfile = profile;
        }

        /// <summary>
        /// Only the slash that opened the window, or a null argument, can close it, so a late end
        /// call from an older slash cannot cancel the window of a newer one.
        /// </summary>
        private void EndWeaverSlashParryWindow(NailSlash slash)
        {
            if (slash == null || slash == weaverParrySlash)
            {
                weaverParrySlash = null;
                weaverParryProfile = WeaverAttackProfile.None;
            }
        }

        /// <summary>
        /// Runs the per-frame probe for the open slash window. It queries colliders in the blade's
        /// bounds, grown by HeartGrabLeapAnticFrameSeconds, skips the hero's own colliders, and
        /// passes each exactly overlapping one to TryParryWeaverAttack. Several attacks can
        /// therefore be parried in one tick.
        /// </summary>
        internal void TickWeaverSlashParryWindow()
        {
            NailSlash slash = weaverParrySlash;
            if (!IsWeaverEquipped() || hero == null || slash == null || !slash.IsSlashOut || weaverParryProfile == WeaverAttackProfile.None)
            {
                return;
            }
            DamageEnemies damager = slash.EnemyDamager;
            if (damager == null)
            {
                return;
            }
            Collider2D blade = WeaverHitboxStore.GetActiveCollider(slash);
            // Guard before reading collider geometry: the active collider may be
            // missing, disabled or inactive.
            if (blade == null || !blade.enabled || !blade.gameObject.activeInHierarchy)
            {
                return;
            }
            // Broad-phase query on the collider bounds, then an exact overlap test.
            Bounds bounds = blade.bounds;
            // The box keeps the blade's centre and each dimension grows by the standoff. For
            // example, a 2 by 1 bounds with a standoff of s becomes (2 + s) by (1 + s), so each
            // side moves out by s/2.
            float standoff = HeartGrabLeapAnticFrameSeconds;
            Collider2D[] hits = WeaverAttackQueries.OverlapBoxAll(
                (Vector2)bounds.center,
                (Vector2)bounds.size + new Vector2(standoff, standoff),
                0f,
                -5,
                float.NegativeInfinity,
                float.PositiveInfinity,
                "TickWeaverSlashParryWindow");
            for (int i = 0; i < hits.Length; i++)
            {
                Collider2D enemyAttack = hits[i];
                if (enemyAttack == null || enemyAttack.transform.IsChildOf(hero.transform))
                {
                    continue;
                }
                bool overlapping;
                // If Distance throws for a collider pair, that pair is treated as not overlapping
                // and the loop moves on.
                try { overlapping = blade.Distance(enemyAttack).isOverlapped; }
                catch (Exception) { overlapping = false; }
                if (overlapping)
                {
                    TryParryWeaverAttack(enemyAttack, (Vector2)bounds.center);
                }
            }
        }

        /// <summary>
        /// Called with an incoming DamageHero. It only acts on attacks that can clash and are
        /// active. Each active child collider is tested against the six Weaver volumes, and the
        /// first one that overlaps decides the result. Its parry result is returned without
        /// checking the remaining colliders, so a failed parry there still returns false.
        /// </summary>
        internal bool TryParryIncomingAttack(DamageHero damage)
        {
            if (!IsWeaverEquipped() || hero == null || damage == null
                || !damage.canClashTink || !damage.isActiveAndEnabled)
            {
                return false;
            }

            // Resolve the incoming attack against every active Weaver attack volume
            // before damage is applied.
            Collider2D[] damageColliders = damage.GetComponentsInChildren<Collider2D>(false);
            for (int i = 0; i < damageColliders.Length; i++)
            {
                Collider2D enemyAttack = damageColliders[i];
                if (enemyAttack == null || !enemyAttack.enabled || !enemyAttack.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // The checks short-circuit in this order, so the cheaper slash test runs first and
                // the sampled whip test runs only when every earlier one misses.
                bool overlapsWeaver = DoesNativeSlashOverlap(enemyAttack)
                    || DoesAirSpinOverlap(enemyAttack)
                    || DoesDashSlashOverlap(enemyAttack)
                    || DoesSustainedSprintSlashOverlap(enemyAttack)
                    || DoesDownDiveSlashOverlap(enemyAttack)
                    || DoesChargedWhipOverlap(enemyAttack);
                if (!overlapsWeaver)
                {
                    continue;
                }
                return TryParryWeaverAttack(enemyAttack, (Vector2)hero.transform.position);
            }
            return false;
        }

        /// <summary>
        /// Uses the same gates as TickWeaverSlashParryWindow but tests only the exact collider
        /// overlap, without the grown query box. A thrown Distance call counts as a miss.
        /// </summary>
        private bool DoesNativeSlashOverlap(Collider2D enemyAttack)
        {
            NailSlash slash = weaverParrySlash;
            if (slash == null || !slash.IsSlashOut || weaverParryProfile == WeaverAttackProfile.None
                || slash.EnemyDamager == null)
            {
                return false;
            }
            Collider2D blade = WeaverHitboxStore.GetActiveCollider(slash);
            if (blade == null || !blade.enabled)
            {
                return false;
            }
            bool overlapping;
            try
            {
                // The active collider may change per frame, so test the exact
                // overlap against the current one.
                overlapping = blade.Distance(enemyAttack).isOverlapped;
            }
            catch (Exception)
            {
                overlapping = false;
            }
            return overlapping;
        }

        /// <summary>
        /// Counts only while the air spin and both of its damage objects are live. The final
        /// argument to the blade test is passed as true.
        /// </summary>
        private bool DoesAirSpinOverlap(Collider2D enemyAttack)
        {
            return airSpinActive && airSpinDamageBackend != null && airSpinDamageSlash != null
                && IsColliderInsideAirSpinBlade(enemyAttack, (Vector2)hero.transform.position, true);
        }

        /// <summary>
        /// Counts only in the WeaverDashAttackState sprint state while the imported dash body is
        /// live. The reach is kept at least 0.1 beyond the rear offset, so the triangle never
        /// collapses to zero length.
        /// </summary>
        private bool DoesDashSlashOverlap(Collider2D enemyAttack)
        {
            if (!dashCollisionActive || dashCollisionImportedBody == null || !dashCollisionImportedBody.IsLive
                || hero.sprintFSM == null || hero.sprintFSM.ActiveStateName != WeaverDashAttackState)
            {
                return false;
            }
            float direction = ResolveSustainedSprintDirection();
            return IsColliderInsideDashCollisionTriangle(
                enemyAttack,
                (Vector2)hero.transform.position,
                direction,
                DashCollisionTriangleRearOffsetValue,
                Mathf.Max(DashCollisionTriangleRearOffsetValue + 0.1f, DashCollisionTriangleReachValue),
                DashCollisionTriangleHalfHeightValue,
                out _);
        }

        /// <summary>
        /// Tests a box centred half the hit range ahead of the hero and 0.25 up against the
        /// collider's closest point. For example, with direction 1 and a range of 4, the centre is
        /// at x + 2. The last condition rejects points more than 0.15 behind the hero along the
        /// sprint direction.
        /// </summary>
        private bool DoesSustainedSprintSlashOverlap(Collider2D enemyAttack)
        {
            if (!sprintExecActive || !sprintSustainMode || sprintSustainExiting)
            {
                return false;
            }
            Vector2 origin = (Vector2)hero.transform.position;
            Vector2 targetPoint = origin + new Vector2(
                sprintSustainDirection * SustainedSprintHitRange * 0.5f,
                0.25f);
            Vector2 closest = enemyAttack.ClosestPoint(targetPoint);
            Vector2 tolerance = new Vector2(SustainedSprintStandOff, 1.6f);
            Vector2 delta = closest - targetPoint;
            return Mathf.Abs(delta.x) <= tolerance.x
                && Mathf.Abs(delta.y) <= tolerance.y
                && (closest.x - origin.x) * sprintSustainDirection >= -0.15f;
        }

        /// <summary>
        /// A box around a point offset vertically by DownDiveBladeOffsetY, 1.75 wide on each side
        /// and CounterThrustVerticalOffset tall on each side, is compared with the collider's
        /// closest point.
        /// </summary>
        private bool DoesDownDiveSlashOverlap(Collider2D enemyAttack)
        {
            if (!downDiveActive || !downDiveSwingMotionActive || downDiveVisualRoot == null)
            {
                return false;
            }
            Vector2 origin = (Vector2)hero.transform.position + new Vector2(0f, DownDiveBladeOffsetY);
            Vector2 closest = enemyAttack.ClosestPoint(origin);
            Vector2 delta = closest - origin;
            return Mathf.Abs(delta.x) <= 1.75f
                && Mathf.Abs(delta.y) <= CounterThrustVerticalOffset;
        }

        /// <summary>
        /// Only active before chargedWhipParryProbeUntil, which MarkChargedWhipParryProbe sets.
        /// Each segment of the core line is sampled from start to end inclusive, and the first
        /// sample close enough to the collider returns true.
        /// </summary>
        private bool DoesChargedWhipOverlap(Collider2D enemyAttack)
        {
            if (!chargedWhipActive || Time.unscaledTime > chargedWhipParryProbeUntil
                || chargedWhipCoreLine == null || !chargedWhipCoreLine.enabled || chargedWhipCoreLine.positionCount < 2)
            {
                return false;
            }
            for (int segment = 1; segment < chargedWhipCoreLine.positionCount; segment++)
            {
                Vector2 start = chargedWhipCoreLine.GetPosition(segment - 1);
                Vector2 end = chargedWhipCoreLine.GetPosition(segment);
                float distance = Vector2.Distance(start, end);
                // For example, a 0.5 unit segment gives CeilToInt(0.5 / 0.16) = 4 steps, so 5
                // points are tested. A zero-length segment still gets 1 step.
                int samples = Mathf.Max(1, Mathf.CeilToInt(distance / 0.16f));
                for (int sample = 0; sample <= samples; sample++)
                {
                    Vector2 point = Vector2.Lerp(start, end, sample / (float)samples);
                    Vector2 closest = enemyAttack.ClosestPoint(point);
                    // A hit counts within the sweep radius, 0.24 units, of any sample point.
                    if ((closest - point).sqrMagnitude <= ChargedWhipThreadSweepRadius * ChargedWhipThreadSweepRadius)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the charged whip probe window for HeartGrabLeapAnticFrameSeconds of unscaled time
        /// from now.
        /// </summary>
        private void MarkChargedWhipParryProbe()
        {
            chargedWhipParryProbeUntil = Time.unscaledTime + HeartGrabLeapAnticFrameSeconds;
        }
        #endregion
    }
}
