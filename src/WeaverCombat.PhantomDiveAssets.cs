/*
 * Loads and caches the assets of the phantom dive skill, guards the hero with shared
 * invulnerability leases, tears the skill down on cancel, and decides whether a colliding enemy
 * projectile gets reflected. EnsurePhantomDiveAssets loads a fixed list of disk bundles and fills
 * static fields through LoadPhantomDiveAsset and the atlas, sprite and material finders, each of
 * which falls back to wider searches before giving up. MaintainPhantomDiveProtection and the
 * cleanup path drive AcquireWeaverProtection and ReleaseWeaverProtection, which snapshot the
 * hero's damage mode and invincibility on the first lease and restore them when the last lease
 * goes. TryReflectWeaverProjectile rules out excluded and natively deflected sources before it
 * attaches a WeaverReflectedProjectile controller and plays parry feedback. The sorting helpers
 * put effect renderers on the hero's layer and order, with a depth offset for each rank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GlobalEnums;
using UnityEngine;
using UnityEngine.U2D;
using Object = UnityEngine.Object;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        internal static void EnsurePhantomDiveAssets()
        {
            // Only the four audio clips, the core glow sprite and a non-empty blast frame array
            // count as required here; the controllers, materials and light column may stay null
            // without triggering another load.
            bool missing = phantomDiveJumpAnticClip == null
                || phantomDiveJumpClip == null
                || phantomDiveDropAnticClip == null
                || phantomDiveImpactClip == null
                || phantomDiveCoreGlowSprite == null
                || phantomDiveBlastFrames == null
                || phantomDiveBlastFrames.Length == 0;
            if (phantomDiveAssetsAttempted && !missing)
            {
                return;
            }
            // While something required is missing, a new attempt is made at most once per
            // SceneLoadGeneration value: a failed load in one generation is not retried until the
            // generation changes.
            if (phantomDiveAssetsAttempted
                && phantomDiveAssetsLoadGeneration == SceneLoadGeneration)
            {
                return;
            }

            // Both markers are set before any loading, so an exception partway through still
            // counts as this generation's attempt.
            phantomDiveAssetsAttempted = true;
            phantomDiveAssetsLoadGeneration = SceneLoadGeneration;

            string[] requiredBundles =
            {
                "materials_assets_shared.bundle",
                "572d76c166f4ec5c67aedff26a920797_unitybuiltinassets.bundle",
                "atlases_assets_assets/sprites/_atlases/core_glows.spriteatlas.bundle",
                "atlases_assets_assets/sprites/_atlases/phantom_blast.spriteatlas.bundle",
                "textures_assets_areaorgan.bundle",
                "animations_assets_areaorgan.bundle",
                "sfxstatic_assets_areaorgan.bundle",
                "sfxdynamic_assets_areaorgan.bundle"
            };
            // The bundles are loaded before every lookup below, because the bundle-based finders
            // and the resident-bundle scan can only see assets in bundles that are currently
            // loaded.
            LoadAllOutBundles(requiredBundles);

            phantomDiveFocusController = LoadPhantomDiveAsset(
                "Assets/Animations/Hornet Enemies/Phantom_Dragoon_Dive.controller",
                typeof(RuntimeAnimatorController)) as RuntimeAnimatorController;
            phantomDiveBlastController = LoadPhantomDiveAsset(
                "Assets/Animations/Hornet/dragoon_blast.controller",
                typeof(RuntimeAnimatorController)) as RuntimeAnimatorController;

            // The light column is first matched by exact sprite name inside the textures bundle
            // and only then by the generic name lookup across all loaded bundles.
            phantomDiveLightColumnSprite = FindPhantomDiveSprite(
                "textures_assets_areaorgan.bundle",
                "light_column");
            if (phantomDiveLightColumnSprite == null)
            {
                phantomDiveLightColumnSprite = LoadPhantomDiveAsset(
                    "light_column",
                    typeof(Sprite)) as Sprite;
            }

            phantomDiveCoreGlowSprite = FindPhantomDiveAtlasSprite(
                "Assets/Sprites/_Atlases/Core_Glows.spriteatlas",
                "light_effect_v02");
            phantomDiveBlastFrames = LoadPhantomDiveAtlasSprites(
                "Assets/Sprites/_Atlases/Phantom_Blast.spriteatlas",
                "dragoon_blast");
            // Must come after the blast frames are loaded, because FindPhantomBlastFrame searches
            // phantomDiveBlastFrames and returns null while it is unset.
            phantomDiveBlastGlowSprite = FindPhantomBlastFrame("dragoon_blast0011");

            phantomDiveScreenMaterial = FindPhantomDiveMaterialAnywhere(
                "materials_assets_shared.bundle",
                "Sprites-Screen");
            phantomDiveBlastMaterial = FindPhantomDiveMaterialAnywhere(
                "materials_assets_shared.bundle",
                "Crossroads_Material_0.5");
            phantomDiveDefaultMaterial = FindPhantomDiveMaterialAnywhere(
                "materials_assets_shared.bundle",
                "Cherry-Sprites-Default");
            phantomDiveJumpAnticClip = LoadPhantomDiveAsset(
                "phantom_rocket_jump_antic",
                typeof(AudioClip)) as AudioClip;
            phantomDiveJumpClip = LoadPhantomDiveAsset(
                "phantom_rocket_jump",
                typeof(AudioClip)) as AudioClip;
            phantomDiveDropAnticClip = LoadPhantomDiveAsset(
                "phantom_big_down_attack_antic",
                typeof(AudioClip)) as AudioClip;
            phantomDiveImpactClip = LoadPhantomDiveAsset(
                "phantom_big_down_attack",
                typeof(AudioClip)) as AudioClip;

            // Runs only after every lookup above has finished, using the same bundle list that was
            // loaded at the start.
            ReleaseAllOutDiskBundles(requiredBundles);

            // Reports each asset as a presence flag and the blast frames as a count; jumpAudio and
            // dropAudio are true only when both clips of their pair loaded.
            WeaverCrestPlugin.ModLog.LogInfo(
                "Phantom dive assets: focusController="
                + (phantomDiveFocusController != null)
                + ", blastController="
                + (phantomDiveBlastController != null)
                + ", lightColumn="
                + (phantomDiveLightColumnSprite != null)
                + ", coreGlow="
                + (phantomDiveCoreGlowSprite != null)
                + ", blastFrames="
                + (phantomDiveBlastFrames != null ? phantomDiveBlastFrames.Length : 0)
                + ", screenMaterial="
                + (phantomDiveScreenMaterial != null)
                + ", blastMaterial="
                + (phantomDiveBlastMaterial != null)
                + ", defaultMaterial="
                + (phantomDiveDefaultMaterial != null)
                + ", jumpAudio="
                + (phantomDiveJumpAnticClip != null && phantomDiveJumpClip != null)
                + ", dropAudio="
                + (phantomDiveDropAnticClip != null && phantomDiveImpactClip != null)
                + ".");
        }

        /// <summary>
        /// Tries LoadAllOutAsset with the full path first and accepts the result only when it
        /// matches the requested type, where a null type accepts anything. Failing that, it scans
        /// every loaded AssetBundle for an entry whose file name without extension matches
        /// case-insensitively, and returns the first one that loads as non-null. For example,
        /// "Assets/Animations/Hornet/dragoon_blast.controller" reduces to "dragoon_blast" and
        /// matches any bundle entry with that stem. It returns null when nothing matches.
        /// </summary>
        private static Object LoadPhantomDiveAsset(string assetPath, Type type)
        {
            Object allOutAsset = LoadAllOutAsset(assetPath);
            if (allOutAsset != null && (type == null || type.IsInstanceOfType(allOutAsset)))
            {
                return allOutAsset;
            }

            // A bare name such as "light_column" passes through GetFileNameWithoutExtension
            // unchanged, so callers may pass either a full asset path or a plain name.
            string assetName = Path.GetFileNameWithoutExtension(assetPath);
            if (string.IsNullOrEmpty(assetName))
            {
                return null;
            }

            // The first bundle holding a match wins, so the result depends on the order in which
            // Unity returns loaded bundles.
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null)
                {
                    continue;
                }

                string[] names;
                try
                {
                    // Streamed scene bundles hold scenes rather than loadable assets, so they are
                    // skipped; any exception while listing names also skips that bundle.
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

                for (int i = 0; i < names.Length; i++)
                {
                    if (string.IsNullOrEmpty(names[i])
                        || !Path.GetFileNameWithoutExtension(names[i])
                            .Equals(assetName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A failed load for one entry is swallowed so the scan goes on to later names
                    // and bundles.
                    try
                    {
                        Object asset = type != null
                            ? bundle.LoadAsset(names[i], type)
                            : bundle.LoadAsset(names[i]);
                        if (asset != null)
                        {
                            WeaverCrestPlugin.ModLog.LogInfo("Phantom dive: resolved '" + assetPath + "' from a resident bundle.");
                            return asset;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Plays the clip once at the given world position with pitch and volume fixed at 1; a null
        /// clip, for example an asset that failed to load, plays nothing.
        /// </summary>
        private void PlayPhantomDiveSound(AudioClip clip, Vector2 position)
        {
            if (clip == null)
            {
                return;
            }

            AudioEvent audioEvent = AudioEvent.Default;
            audioEvent.Clip = clip;
            audioEvent.PitchMin = 1f;
            audioEvent.PitchMax = 1f;
            audioEvent.Volume = 1f;
            audioEvent.SpawnAndPlayOneShot(position, null);
        }

        /// <summary>
        /// Uses the camera shake profile when both the main shake manager and the profile exist;
        /// otherwise it falls back to PlayFinalCameraShake with the given magnitude and duration.
        /// </summary>
        private void PlayPhantomDiveShake(
            CameraShakeProfile profile,
            float fallbackMagnitude,
            float fallbackDuration)
        {
            CameraManagerReference shakeManager = GlobalSettings.Camera.MainCameraShakeManager;
            if (shakeManager != null && profile != null)
            {
                shakeManager.DoShake(profile, this, true, true, true);
                return;
            }

            PlayFinalCameraShake(fallbackMagnitude, fallbackDuration);
        }


        /// <summary>
        /// Never returns null: a missing or empty atlas yields an empty array, which
        /// EnsurePhantomDiveAssets treats as missing. Sprites are kept when their name, with any
        /// trailing "(Clone)" stripped, starts with the prefix, ignoring case.
        /// </summary>
        private static Sprite[] LoadPhantomDiveAtlasSprites(string atlasPath, string prefix)
        {
            SpriteAtlas atlas = LoadPhantomDiveAtlas(atlasPath);
            if (atlas == null || atlas.spriteCount <= 0)
            {
                return new Sprite[0];
            }

            Sprite[] sprites = new Sprite[atlas.spriteCount];
            // GetSprites reports how many entries it filled, so the loop is bounded by that count
            // rather than by the array length.
            int count = atlas.GetSprites(sprites);
            List<Sprite> result = new List<Sprite>();
            for (int i = 0; i < count; i++)
            {
                if (sprites[i] != null
                    && NormalizePhantomSpriteName(sprites[i].name).StartsWith(
                        prefix,
                        StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(sprites[i]);
                }
            }
            // Sorting by name ignoring case gives frame order for zero-padded numbering, for
            // example dragoon_blast0010 sorts after dragoon_blast0009. The raw names are compared,
            // which does not change the order when every frame carries the same suffix.
            result.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            return result.ToArray();
        }

        /// <summary>
        /// Returns null when the atlas cannot be resolved or holds no sprite of that name.
        /// </summary>
        private static Sprite FindPhantomDiveAtlasSprite(string atlasPath, string name)
        {
            SpriteAtlas atlas = LoadPhantomDiveAtlas(atlasPath);
            return atlas != null ? atlas.GetSprite(name) : null;
        }

        /// <summary>
        /// Resolves the atlas as a typed asset first, so
        /// "Assets/Sprites/_Atlases/Core_Glows.spriteatlas" can also match a resident bundle entry
        /// whose stem is core_glows.
        /// </summary>
        private static SpriteAtlas LoadPhantomDiveAtlas(string atlasPath)
        {
            SpriteAtlas atlas = LoadPhantomDiveAsset(
                atlasPath,
                typeof(SpriteAtlas)) as SpriteAtlas;
            if (atlas != null)
            {
                return atlas;
            }

            // Last resort: look for an atlas of the same name among the loaded objects.
            string atlasName = Path.GetFileNameWithoutExtension(atlasPath);
            // FindObjectsOfTypeAll also returns loaded assets that are not part of any scene, so
            // an atlas already in memory from another source can be found here.
            SpriteAtlas[] loadedAtlases = Resources.FindObjectsOfTypeAll<SpriteAtlas>();
            for (int i = 0; i < loadedAtlases.Length; i++)
            {
                if (loadedAtlases[i] != null
                    && string.Equals(
                        loadedAtlases[i].name,
                        atlasName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return loadedAtlases[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when GetAllOutBundle yields no bundle. Otherwise it loads every sprite in
        /// the bundle and returns the first whose name equals the given name, ignoring case.
        /// </summary>
        private static Sprite FindPhantomDiveSprite(string bundleFile, string name)
        {
            AssetBundle bundle = GetAllOutBundle(bundleFile, true);
            if (bundle == null)
            {
                return null;
            }

            Sprite[] sprites = bundle.LoadAllAssets<Sprite>();
            for (int index = 0; index < sprites.Length; index++)
            {
                if (sprites[index] != null
                    && string.Equals(sprites[index].name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return sprites[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the named bundle first, then falls back to every material currently in memory,
        /// returning the first exact name match (ignoring case) in the order FindObjectsOfTypeAll
        /// returns them.
        /// </summary>
        private static Material FindPhantomDiveMaterialAnywhere(string bundleFile, string name)
        {
            Material material = FindPhantomDiveMaterial(bundleFile, name);
            if (material != null)
            {
                return material;
            }

            Material[] loadedMaterials = Resources.FindObjectsOfTypeAll<Material>();
            for (int index = 0; index < loadedMaterials.Length; index++)
            {
                if (loadedMaterials[index] != null
                    && string.Equals(loadedMaterials[index].name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return loadedMaterials[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Loads every material in the bundle and returns the first whose name equals the given
        /// name, ignoring case, or null when the bundle is unavailable or has no such material.
        /// </summary>
        private static Material FindPhantomDiveMaterial(string bundleFile, string name)
        {
            AssetBundle bundle = GetAllOutBundle(bundleFile, true);
            if (bundle == null)
            {
                return null;
            }

            Material[] materials = bundle.LoadAllAssets<Material>();
            for (int index = 0; index < materials.Length; index++)
            {
                if (materials[index] != null
                    && string.Equals(materials[index].name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return materials[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Strips a single trailing "(Clone)", so "dragoon_blast0011(Clone)" becomes
        /// "dragoon_blast0011". Null or empty input gives an empty string, so callers can run
        /// StartsWith or Equals on the result without a null check.
        /// </summary>
        private static string NormalizePhantomSpriteName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            const string cloneSuffix = "(Clone)";
            return name.EndsWith(cloneSuffix, StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - cloneSuffix.Length)
                : name;
        }

        /// <summary>
        /// Linear search over the cached blast frames, comparing normalized names ignoring case;
        /// returns null before the frames are loaded or when no frame matches.
        /// </summary>
        private static Sprite FindPhantomBlastFrame(string name)
        {
            if (phantomDiveBlastFrames == null)
            {
                return null;
            }

            for (int index = 0; index < phantomDiveBlastFrames.Length; index++)
            {
                if (phantomDiveBlastFrames[index] != null
                    && string.Equals(
                        NormalizePhantomSpriteName(phantomDiveBlastFrames[index].name),
                        name,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return phantomDiveBlastFrames[index];
                }
            }

            return null;
        }

        /// <summary>
        /// The hero is kept invulnerable while the dive runs and afterwards until
        /// phantomDiveTrueInvulnerabilityUntil. That deadline is compared with unscaled time, so
        /// slowing or pausing the time scale does not stretch or shorten the window. Protection is
        /// started when the window opens and stopped the first time this runs after it closes.
        /// </summary>
        internal void MaintainPhantomDiveProtection()
        {
            bool invulnerable = phantomDiveActive
                || Time.unscaledTime < phantomDiveTrueInvulnerabilityUntil;
            if (!invulnerable)
            {
                if (phantomDiveProtectionActive)
                {
                    StopPhantomDiveProtection();
                }

                return;
            }

            if (!phantomDiveProtectionActive)
            {
                StartPhantomDiveProtection();
            }

            // NO_DAMAGE and invincibility are reasserted on every call while the window is open,
            // overriding anything else that changed them in the meantime.
            hero.damageMode = DamageMode.NO_DAMAGE;
            if (PlayerData.instance != null)
            {
                PlayerData.instance.isInvincible = true;
            }
        }

        /// <summary>
        /// Takes the "phantom" protection lease and records the prior state only on the first call
        /// while the flag is clear. Later calls just reapply NO_DAMAGE and invincibility. Does
        /// nothing when there is no hero.
        /// </summary>
        private void StartPhantomDiveProtection()
        {
            if (hero == null)
            {
                return;
            }

            if (!phantomDiveProtectionActive)
            {
                AcquireWeaverProtection("phantom");
                phantomDiveOriginalDamageMode = hero.damageMode;
                phantomDiveOriginalPlayerInvincible = PlayerData.instance != null
                    && PlayerData.instance.isInvincible;
                phantomDiveProtectionActive = true;
            }

            hero.SetDamageMode(DamageMode.NO_DAMAGE);
            if (PlayerData.instance != null)
            {
                PlayerData.instance.isInvincible = true;
            }
        }

        /// <summary>
        /// Releases only the "phantom" lease. The hero stays protected if any other owner still
        /// holds a lease.
        /// </summary>
        private void StopPhantomDiveProtection()
        {
            if (!phantomDiveProtectionActive)
            {
                return;
            }

            ReleaseWeaverProtection("phantom");
            phantomDiveProtectionActive = false;
        }

        /// <summary>
        /// The child renderer and animator references are cleared even when the root was already
        /// null, so later code never holds references into a destroyed focus object.
        /// </summary>
        private void DestroyPhantomDiveFocus()
        {
            if (phantomDiveFocusRoot != null)
            {
                UnityEngine.Object.Destroy(phantomDiveFocusRoot);
                phantomDiveFocusRoot = null;
            }
            phantomDiveRangeRenderer = null;
            phantomDiveLightRenderer = null;
            phantomDiveGroundRenderer = null;
            phantomDiveWideGroundRenderer = null;
            phantomDiveFocusAnimator = null;
        }

        /// <summary>
        /// The cast is cancelled through its generation counter, and the coroutine is stopped
        /// before cleanup. Cleanup runs only when the dive is marked active, so cancelling an idle
        /// skill leaves the shared hero state alone.
        /// </summary>
        private void CancelPhantomDiveSkill()
        {
            CancelWeaverSilkSkillCast(
                ref phantomDiveCastGeneration,
                "phantom dive cancelled");
            if (phantomDiveRoutine != null)
            {
                StopCoroutine(phantomDiveRoutine);
                phantomDiveRoutine = null;
            }
            if (phantomDiveActive)
            {
                CleanupPhantomDiveSkill();
            }
        }

        /// <summary>
        /// Undoes the dive in a fixed order: visual focus, travel state and camera focus first,
        /// then protection, sorting, shared sprint visuals, animation control and hero control, and
        /// finally the skill flags and queued attacks.
        /// </summary>
        private void CleanupPhantomDiveSkill()
        {
            DestroyPhantomDiveFocus();
            RestorePhantomDiveTravelState();
            StopCrossSlashCameraFocus();
            // Protection survives cleanup while the post-dive invulnerability window is still
            // open, and MaintainPhantomDiveProtection drops it once the window closes. During a
            // scene transition cleanup it is released at once.
            if (sceneTransitionCleanupInProgress
                || Time.unscaledTime >= phantomDiveTrueInvulnerabilityUntil)
            {
                StopPhantomDiveProtection();
            }
            RestoreHeroSortingAfterSkillEffects();
            // The sprint body proxy and motion blur objects are shared with the sprint execution
            // and cross slash skills, so they are torn down only when neither of those is active.
            if (!sprintExecActive
                && !crossSlashSkillActive)
            {
                EndSprintBodyProxy();
                ClearSprintMotionBlurObjects();
            }
            // A version of -1 means the dive holds no animation control, so control is released at
            // most once.
            if (phantomDiveAnimationControlVersion >= 0
                && hero != null)
            {
                ReleaseWeaverAnimationControl(phantomDiveAnimationControlVersion);
                phantomDiveAnimationControlVersion = -1;
            }
            if (hero != null)
            {
                hero.AffectedByGravity(true);
                // Control is handed back only if the dive took it, which avoids a RegainControl
                // call that matches nothing.
                if (phantomDiveRelinquishedControl)
                {
                    hero.RegainControl();
                }
                // Sets the hero's attack cooldown through a reflected field to 0.18 seconds and
                // cancels any attack in progress, so an attack does not fire straight out of the
                // dive.
                AttackCooldownField.SetValue(hero, 0.18f);
                hero.CancelAttack();
            }
            // These flags are reset even when the hero is gone, so the skill cannot stay marked
            // active.
            phantomDiveRelinquishedControl = false;
            phantomDiveActive = false;
            phantomDiveRoutine = null;
            executionActive = false;
            ClearSuppressedAttackQueue();
        }

        /// <summary>
        /// Leases are keyed by owner name, and acquiring a name that is already held does nothing.
        /// Only the first lease snapshots the hero's damage mode and invincibility. For example, if
        /// "phantom" is taken and then another owner takes a lease, the snapshot still holds the
        /// state from before "phantom".
        /// </summary>
        private void AcquireWeaverProtection(string owner)
        {
            if (protectionLeases.Contains(owner))
            {
                return;
            }

            if (protectionLeases.Count == 0)
            {
                protectionOriginalDamageMode = hero.damageMode;
                protectionOriginalInvincible = PlayerData.instance != null
                    && PlayerData.instance.isInvincible;
            }

            protectionLeases.Add(owner);
            hero.SetDamageMode(DamageMode.NO_DAMAGE);
            if (PlayerData.instance != null)
            {
                PlayerData.instance.isInvincible = true;
            }
        }

        /// <summary>
        /// Releasing an unknown owner does nothing. The snapshot is restored only when the last
        /// lease is removed.
        /// </summary>
        private void ReleaseWeaverProtection(string owner)
        {
            if (!protectionLeases.Remove(owner))
            {
                return;
            }

            if (protectionLeases.Count != 0)
            {
                return;
            }

            // The damage mode is put back only if it is still NO_DAMAGE, so a mode set by other
            // code while protection was held is not overwritten.
            if (hero != null && hero.damageMode == DamageMode.NO_DAMAGE)
            {
                hero.damageMode = protectionOriginalDamageMode;
            }
            if (PlayerData.instance != null)
            {
                PlayerData.instance.isInvincible = protectionOriginalInvincible;
            }
        }

        /// <summary>
        /// Returns false when the collider is not a projectile this move may reflect. Once a
        /// WeaverReflectedProjectile controller is attached and asked to reflect, it returns true
        /// whether or not Reflect succeeded; parry effects, sound and the log entry happen only on
        /// success.
        /// </summary>
        internal bool TryReflectWeaverProjectile(
            Collider2D collider,
            Vector2 strikeOrigin,
            string moveName)
        {
            // Shield carriers, attacks from the "Silk Boss" family and sources charmed by the
            // needolin charm are never reflected.
            if (collider == null
                || hero == null
                || IsSethShieldCarrier(collider)
                || IsMotherSilkAttack(collider)
                || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
            {
                return false;
            }

            bool usingAirSpinFeedback = TryGetAirSpinEnemyProjectileObject(
                collider,
                out GameObject airSpinFeedbackOrigin);
            EnemyBullet enemyBullet = collider.GetComponentInParent<EnemyBullet>();
            IBreakableProjectile breakableProjectile =
                collider.GetComponentInParent<IBreakableProjectile>();
            DamageHero damageHero = collider.GetComponentInParent<DamageHero>();
            HealthManager projectileOwner = WeaverAttackSourceRegistry.ResolveOwner(
                collider.gameObject);
            // The collider needs at least one sign of being an enemy attack: air spin projectile
            // feedback, an EnemyBullet, a DamageHero, or a registered owner.
            if (!usingAirSpinFeedback && enemyBullet == null
                && damageHero == null && projectileOwner == null)
            {
                return false;
            }

            // The root is chosen in priority order: the EnemyBullet object, then the breakable
            // projectile's object, then the air spin feedback origin, then the collider's own
            // object.
            GameObject root = enemyBullet != null
                ? enemyBullet.gameObject
                : null;
            Component breakableComponent = breakableProjectile as Component;
            if (root == null && breakableComponent != null)
            {
                root = breakableComponent.gameObject;
            }
            if (root == null)
            {
                root = airSpinFeedbackOrigin != null
                    ? airSpinFeedbackOrigin
                    : collider.gameObject;
            }
            // Projectiles with their own hit-back behaviour, or from the named sources in
            // UsesNativeProjectileDeflection, are left to the game's native handling.
            if (UsesNativeProjectileDeflection(collider, root))
            {
                return false;
            }

            // The Rigidbody2D is searched on the collider, then on the root, then among the root's
            // children including inactive ones.
            Rigidbody2D body = collider.attachedRigidbody;
            if (body == null)
            {
                body = root.GetComponent<Rigidbody2D>();
            }
            if (body == null)
            {
                body = root.GetComponentInChildren<Rigidbody2D>(true);
            }
            // A body under a HealthManager belongs to an enemy rather than a projectile, so it is
            // discarded. If no body remains and the root itself sits under a HealthManager, the
            // collider is treated as part of an enemy and not reflected.
            if (body != null
                && body.GetComponentInParent<HealthManager>() != null)
            {
                body = null;
            }
            if (body == null
                && root.GetComponentInParent<HealthManager>() != null)
            {
                return false;
            }

            bool canBreak = breakableProjectile != null;
            bool canClash = damageHero != null && damageHero.canClashTink;
            bool canNativeDeflectNeedle = HasNativeNeedleProjectileHitBack(
                root,
                collider);
            bool canNativeTinkNeedle = HasStandaloneNativeNeedleTink(
                root,
                collider);
            // Something has to allow the reflect: a breakable projectile, a DamageHero that can
            // clash-tink, native needle hit-back, or an active standalone tink effect.
            if (!canBreak && !canClash && !canNativeDeflectNeedle
                && !canNativeTinkNeedle)
            {
                return false;
            }

            if (body != null
                && body.GetComponentInParent<HealthManager>() == null)
            {
                // When the body and the root lie on one parent-child line, the controller goes on
                // the body's object, so it sits on the object that carries the physics.
                bool ownsCollider = root.transform.IsChildOf(body.transform)
                    || body.transform.IsChildOf(root.transform);
                if (ownsCollider)
                {
                    root = body.gameObject;
                }
            }

            // An existing controller is reused, so a projectile struck again never gets a second
            // WeaverReflectedProjectile.
            WeaverReflectedProjectile controller =
                root.GetComponent<WeaverReflectedProjectile>();
            if (controller == null)
            {
                controller = root.AddComponent<WeaverReflectedProjectile>();
            }
            if (!controller.Reflect(
                    collider,
                    breakableProjectile,
                    enemyBullet,
                    strikeOrigin,
                    moveName))
            {
                return true;
            }

            EnsureAirSpinFeedbackPrefabs();
            // The parry effect is preferred and the clash effect is the fallback; when neither
            // prefab loaded, no visual is spawned.
            GameObject feedback = airSpinParryFxPrefab != null
                ? airSpinParryFxPrefab
                : airSpinClashFxPrefab;
            if (feedback != null)
            {
                ObjectPoolExtensions.Spawn(
                    feedback,
                    collider.ClosestPoint(strikeOrigin),
                    Quaternion.identity);
            }

            // Any exception from the global parry sound is swallowed so it cannot undo a reflect
            // that has already happened.
            try
            {
                GlobalSettings.Effects.NailClashParrySound.SpawnAndPlayOneShot(
                    collider.ClosestPoint(strikeOrigin),
                    null);
            }
            catch (Exception)
            {
            }

            WeaverCrestPlugin.ModLog.LogInfo(
                moveName + " reflected projectile '" + root.name + "'.");
            return true;
        }

        /// <summary>
        /// Matches when the registered owner's name, or the name of any ancestor of the collider,
        /// starts with "Silk Boss", or when any ancestor has a PlayMaker FSM whose template name
        /// starts with "silk_boss_", all ignoring case.
        /// </summary>
        private static bool IsMotherSilkAttack(Collider2D collider)
        {
            if (collider == null)
            {
                return false;
            }

            HealthManager owner = WeaverAttackSourceRegistry.ResolveOwner(
                collider.gameObject);
            if (owner != null && owner.name.StartsWith("Silk Boss", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            for (Transform current = collider.transform;
                 current != null;
                 current = current.parent)
            {
                if (current.name.StartsWith("Silk Boss", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                foreach (PlayMakerFSM fsm in current.GetComponents<PlayMakerFSM>())
                {
                    if (fsm.FsmTemplate != null
                        && fsm.FsmTemplate.name.StartsWith(
                            "silk_boss_",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Walks from the collider up through its parents. An object named "Seth Shield
        /// Projectile", or a clone of it, always counts. A "Shield Projectile" counts when its
        /// DamageHero cannot clash-tink or when any of its ancestors is named "Seth" or starts with
        /// "Seth(Clone)". A null collider returns false.
        /// </summary>
        private static bool IsSethShieldCarrier(Collider2D collider)
        {
            for (Transform current = collider != null ? collider.transform : null;
                 current != null;
                 current = current.parent)
            {
                if (current.name.Equals(
                        "Seth Shield Projectile",
                        StringComparison.OrdinalIgnoreCase)
                    || current.name.StartsWith(
                        "Seth Shield Projectile(Clone)",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (current.name.Equals(
                        "Shield Projectile",
                        StringComparison.OrdinalIgnoreCase)
                    || current.name.StartsWith(
                        "Shield Projectile(Clone)",
                        StringComparison.OrdinalIgnoreCase))
                {
                    DamageHero shieldDamage = current.GetComponent<DamageHero>();
                    if (shieldDamage != null && !shieldDamage.canClashTink)
                    {
                        return true;
                    }

                    for (Transform ancestor = current.parent;
                         ancestor != null;
                         ancestor = ancestor.parent)
                    {
                        if (ancestor.name.Equals("Seth", StringComparison.OrdinalIgnoreCase)
                            || ancestor.name.StartsWith(
                                "Seth(Clone)",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when native needle hit-back components are present, when any ancestor's name starts
        /// with one of the listed prefixes, or when the registered owner's name starts with "Silk
        /// Boss".
        /// </summary>
        private static bool UsesNativeProjectileDeflection(
            Collider2D collider,
            GameObject root)
        {
            if (HasNativeNeedleProjectileHitBack(root, collider))
            {
                return true;
            }

            for (Transform current = collider.transform; current != null; current = current.parent)
            {
                string name = current.name;
                if (name.StartsWith("Trobbio Tornado", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Tormented Trobbio Tornado", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Conch Projectile", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Silk Boss", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            HealthManager owner = WeaverAttackSourceRegistry.ResolveOwner(collider.gameObject);
            return owner != null
                && owner.name.StartsWith("Silk Boss", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for FireballProjectile, ToolBoomerang or HitRigidbody2D on the collider's
        /// ancestors, on the root, and on the root's children including inactive ones; a null root
        /// returns false.
        /// </summary>
        private static bool HasNativeNeedleProjectileHitBack(
            GameObject projectileRoot,
            Collider2D collider)
        {
            if (projectileRoot == null)
            {
                return false;
            }

            return collider.GetComponentInParent<FireballProjectile>() != null
                || collider.GetComponentInParent<ToolBoomerang>() != null
                || collider.GetComponentInParent<HitRigidbody2D>() != null
                || projectileRoot.GetComponent<FireballProjectile>() != null
                || projectileRoot.GetComponent<ToolBoomerang>() != null
                || projectileRoot.GetComponent<HitRigidbody2D>() != null
                || projectileRoot.GetComponentInChildren<FireballProjectile>(true) != null
                || projectileRoot.GetComponentInChildren<ToolBoomerang>(true) != null
                || projectileRoot.GetComponentInChildren<HitRigidbody2D>(true) != null;
        }

        /// <summary>
        /// Finds a TinkEffect on the collider or its parents, and otherwise on the root or its
        /// children including inactive ones. The effect must be active and enabled; then the tink
        /// is allowed unless the root's DamageHero forbids clash-tinking, and a root without a
        /// DamageHero allows it.
        /// </summary>
        private static bool HasStandaloneNativeNeedleTink(
            GameObject projectileRoot,
            Collider2D collider)
        {
            TinkEffect tinkEffect = collider.GetComponent<TinkEffect>()
                ?? collider.GetComponentInParent<TinkEffect>();
            if (tinkEffect == null)
            {
                tinkEffect = projectileRoot.GetComponent<TinkEffect>()
                    ?? projectileRoot.GetComponentInChildren<TinkEffect>(true);
            }
            if (tinkEffect == null || !tinkEffect.isActiveAndEnabled)
            {
                return false;
            }

            DamageHero damageHero = projectileRoot.GetComponent<DamageHero>();
            return damageHero == null || damageHero.canClashTink;
        }

        /// <summary>
        /// Copies the sorting layer and order from the reference, or uses 0 for both when there is
        /// no reference, then orders effects by depth. A parented renderer gets local z = -rank ×
        /// EffectDepthStep, so rank 3 sits three steps in front of its parent's plane. A root-level
        /// renderer gets the reference's world z minus the same offset, and is left at its current
        /// z when there is no reference.
        /// </summary>
        internal static void ApplyHeroEffectSorting(
            Renderer renderer,
            Renderer reference,
            int rank)
        {
            if (renderer == null)
            {
                return;
            }

            renderer.sortingLayerID = reference != null
                ? reference.sortingLayerID
                : 0;
            renderer.sortingOrder = reference != null
                ? reference.sortingOrder
                : 0;

            Transform effectTransform = renderer.transform;
            if (effectTransform.parent != null)
            {
                Vector3 localPosition = effectTransform.localPosition;
                localPosition.z = -rank * EffectDepthStep;
                effectTransform.localPosition = localPosition;
            }
            else if (reference != null)
            {
                Vector3 position = effectTransform.position;
                position.z = reference.transform.position.z - rank * EffectDepthStep;
                effectTransform.position = position;
            }
        }

        /// <summary>
        /// Prefers a Renderer on the hero's own object and otherwise takes the first one found
        /// among its active children; returns null for a null hero.
        /// </summary>
        internal static Renderer ResolveHeroRenderer(HeroController hero)
        {
            if (hero == null)
            {
                return null;
            }

            Renderer renderer = hero.GetComponent<Renderer>();
            return renderer != null ? renderer : hero.GetComponentInChildren<Renderer>();
        }

        /// <summary>
        /// Only the rank's z offset from ApplyHeroEffectSorting is kept here, because the layer and
        /// order it copied are then replaced by the values from GetHeroSortingLayer and
        /// GetHeroSortingOrder.
        /// </summary>
        private void SetWeaverSceneSorting(Renderer renderer, int rank)
        {
            if (renderer == null)
            {
                return;
            }

            ApplyHeroEffectSorting(
                renderer,
                ResolveHeroRenderer(hero),
                rank);

            // Weaver additions share the Hero's sorting layer and order.
            renderer.sortingLayerID = GetHeroSortingLayer();
            renderer.sortingOrder = GetHeroSortingOrder();
        }

        /// <summary>
        /// Acts only while the counter guard is active. It returns true only when the collider is
        /// identified as a scripted grab and the counter-guard damage, applied as a SPIKES hazard,
        /// succeeds on that grab's root.
        /// </summary>
        internal bool TryCounterGuardGrabContact(Collider2D collider)
        {
            if (!counterGuardActive || collider == null || hero == null)
            {
                return false;
            }

            return TryIdentifyScriptedGrabCollider(collider, out GameObject root)
                && TryCounterGuardDamage(root, HazardType.SPIKES);
        }
    }
}
