/*
 * Runs the Weaver crest's sustained sprint attack and a few down-dive helpers.
 * ResolveSustainedSprintAssets and ResolveSustainedSprintAudio cache the Wanderer dash clips, a
 * "Slice Effect" clip from a library whose object name contains "First Weaver", and a looping
 * attack clip, searching loaded objects first and loading bundles only when that fails.
 * TickWeaverSprintSlashPhysics picks one branch per call: dash-collision motion, the active
 * sustain, its exit, or the resume-speed bridge. During the sustain, the native sprint FSM state
 * and body clip are forced back each call and native dash-stab modules are kept inactive. A box
 * ahead of the hero clashes with enemy damagers or hits scenery through the hero's borrowed nail
 * slash collider. Per-sprint contact state lives in the clash-cooldown dictionary and the
 * scene-interaction set until ClearSustainedSprintInteractionBackend empties them.
 */
using System.Collections;
using System.Collections.Generic;
using GlobalEnums;
using HutongGames.PlayMaker;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat
    {
        /// <summary>
        /// Fills the sprint visual caches. Wanderer clips come from the global Wanderer crest's
        /// hero config, and a failure there is only logged so the rest still runs. The hero fly
        /// clip is looked up once. The First Weaver slice is searched in memory, then loaded from
        /// bundles and searched again. The resolved flag is true only when the main Wanderer clip,
        /// the library and the slice clip all exist.
        /// </summary>
        private void ResolveSustainedSprintAssets()
        {
            // The validity check also catches a cached library or clip that Unity has destroyed
            // since the last pass, because destroyed Unity objects compare equal to null.
            if (sprintSustainAssetsResolved && IsSustainedSprintSliceValid())
            {
                return;
            }

            // Cleared first so the flag stays false through the lookups and becomes true again
            // only if the final check finds every required clip.
            sprintSustainAssetsResolved = false;
            try
            {
                ToolCrest wanderer = GlobalSettings.Gameplay.WandererCrest;
                HeroControllerConfig wandererConfig = wanderer != null ? wanderer.HeroConfig : null;
                if (wandererConfig != null)
                {
                    sprintSustainWandererClip = wandererConfig.GetAnimationClip(
                        "Wanderer Dash Attack");
                    sprintSustainWandererAltClip = wandererConfig.GetAnimationClip(
                        "Wanderer Dash Attack Alt");
                    sprintSustainWandererRecoilClip = wandererConfig.GetAnimationClip(
                        "Wanderer DashRecoil");
                }
            }
            catch (System.Exception ex)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Sprint attack: Wanderer animation lookup failed: " +
                    ex.Message);
            }

            tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
            tk2dSpriteAnimation heroAnimation = animator != null ? animator.Library : null;
            // Filled only once. The chain takes the first of the three names the hero's library
            // contains and stays null if it has none of them.
            if (sprintExecFlyClip == null && heroAnimation != null)
            {
                sprintExecFlyClip = heroAnimation.GetClipByName("Silk Charge") ??
                    heroAnimation.GetClipByName("Sprint") ??
                    heroAnimation.GetClipByName("Dash");
            }

            // An in-memory First Weaver library is preferred, so bundles are touched only when
            // none is loaded.
            FindLoadedFirstWeaverSlice();
            if (sprintSustainFirstWeaverSliceClip == null)
            {
                // The bundle load may already set the library and clip from the loaded prefab. The
                // second search can then replace them with an in-memory library whose name
                // matches.
                LoadFirstWeaverSliceBundles();
                FindLoadedFirstWeaverSlice();
            }

            // The alternate and recoil Wanderer clips are optional and do not affect success.
            sprintSustainAssetsResolved = sprintSustainWandererClip != null &&
                sprintSustainFirstWeaverLibrary != null &&
                sprintSustainFirstWeaverSliceClip != null;
            // Written on every pass that gets past the early return, so a failing lookup logs
            // again on each call.
            WeaverCrestPlugin.ModLog.LogInfo("Sprint attack assets: Wanderer='" +
                (sprintSustainWandererClip != null ? sprintSustainWandererClip.name : "missing") +
                "', WandererAlt='" +
                (sprintSustainWandererAltClip != null ? sprintSustainWandererAltClip.name : "missing") +
                "', WandererRecoil='" +
                (sprintSustainWandererRecoilClip != null ? sprintSustainWandererRecoilClip.name : "missing") +
                "', FirstWeaver='" +
                (sprintSustainFirstWeaverSliceClip != null ? sprintSustainFirstWeaverSliceClip.name : "missing") +
                "'.");
        }

        /// <summary>
        /// SpawnFirstWeaverSprintSlice seeds its sprite from frame 0's sprite collection, so the
        /// slice is usable only when that chain is complete. An empty frame array or a missing
        /// collection counts as invalid.
        /// </summary>
        private bool IsSustainedSprintSliceValid()
        {
            return sprintSustainFirstWeaverLibrary != null &&
                sprintSustainFirstWeaverSliceClip != null &&
                sprintSustainFirstWeaverSliceClip.frames != null &&
                sprintSustainFirstWeaverSliceClip.frames.Length > 0 &&
                sprintSustainFirstWeaverSliceClip.frames[0] != null &&
                sprintSustainFirstWeaverSliceClip.frames[0].spriteCollection != null;
        }

        /// <summary>
        /// Drops the First Weaver library, slice and audio references so the next resolve looks
        /// them up again. The Wanderer clips and the fly clip stay cached. The audio source is
        /// stopped and its clip cleared so it does not keep looping a stale clip.
        /// </summary>
        private void InvalidateSustainedSprintSceneAssets()
        {
            sprintSustainAssetsResolved = false;
            sprintSustainFirstWeaverLibrary = null;
            sprintSustainFirstWeaverSliceClip = null;
            sprintSustainFirstWeaverAttackClip = null;
            if (sprintSustainFirstWeaverAttackSource != null)
            {
                sprintSustainFirstWeaverAttackSource.Stop();
                sprintSustainFirstWeaverAttackSource.clip = null;
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets, not only scene instances.
        /// The first library whose owner name contains "First Weaver" (any case) and whose "Slice
        /// Effect" clip has frames wins. Frame 0's sprite collection is not checked here, so
        /// IsSustainedSprintSliceValid can still reject the result. If nothing matches, the fields
        /// are left as they were.
        /// </summary>
        private void FindLoadedFirstWeaverSlice()
        {
            tk2dSpriteAnimation[] libraries =
                Resources.FindObjectsOfTypeAll<tk2dSpriteAnimation>();
            for (int index = 0; index < libraries.Length; index++)
            {
                tk2dSpriteAnimation library = libraries[index];
                if (library == null)
                {
                    continue;
                }

                tk2dSpriteAnimationClip clip =
                    library.GetClipByName("Slice Effect");
                if (clip == null || clip.frames == null || clip.frames.Length == 0)
                {
                    continue;
                }

                // An owner with no game object gets an empty name, which never matches.
                string owner = library.gameObject != null ? library.gameObject.name : string.Empty;
                if (owner.IndexOf("First Weaver", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sprintSustainFirstWeaverLibrary = library;
                    sprintSustainFirstWeaverSliceClip = clip;
                    return;
                }
            }
        }

        /// <summary>
        /// Loads the sprint visual bundles, then the collection asset, then the animation prefab.
        /// It takes the first child library, inactive ones included, whose "Slice Effect" has a
        /// first frame with a sprite collection. The collection asset's result is discarded; only
        /// its load matters here.
        /// </summary>
        private void LoadFirstWeaverSliceBundles()
        {
            try
            {
                LoadAllOutBundles(SustainedSprintVisualBundleFiles);
                LoadAllOutAsset(FirstWeaverCollectionAsset);
                UnityEngine.Object asset = LoadAllOutAsset(FirstWeaverAnimationAsset);
                GameObject root = asset as GameObject;
                if (root != null)
                {
                    tk2dSpriteAnimation[] libraries =
                        root.GetComponentsInChildren<tk2dSpriteAnimation>(true);
                    for (int index = 0; index < libraries.Length; index++)
                    {
                        tk2dSpriteAnimationClip clip =
                            libraries[index].GetClipByName("Slice Effect");
                        if (clip == null || clip.frames == null || clip.frames.Length == 0 ||
                            clip.frames[0] == null || clip.frames[0].spriteCollection == null)
                        {
                            continue;
                        }

                        sprintSustainFirstWeaverLibrary = libraries[index];
                        sprintSustainFirstWeaverSliceClip = clip;
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The flag limits this warning to the first failure for this instance.
                if (!sprintSustainAssetFailureLogged)
                {
                    sprintSustainAssetFailureLogged = true;
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Sprint attack: FIRST_WEAVER Slice Effect load failed: " + ex.Message);
                }
            }
            finally
            {
                // Runs whether or not a load threw, so the disk bundles are always released after
                // the attempt.
                ReleaseAllOutDiskBundles(SustainedSprintVisualBundleFiles);
            }
        }

        /// <summary>
        /// Keeps an already cached clip. Otherwise it looks for a loaded clip named
        /// "widow_run_n_slash" and falls back to the audio bundles, which are released afterwards.
        /// A missing clip is warned about once, and sprint audio then plays voice only.
        /// </summary>
        private void ResolveSustainedSprintAudio()
        {
            // Only FIRST_WEAVER's own sustained attack bed is used here, with no
            // synthetic cast sound layered over it.
            sprintSustainFirstWeaverAttackClip = FindLoadedSustainedSprintAudioClip(
                sprintSustainFirstWeaverAttackClip, "widow_run_n_slash");
            if (sprintSustainFirstWeaverAttackClip == null)
            {
                try
                {
                    LoadAllOutBundles(SustainedSprintAudioBundleFiles);
                    if (sprintSustainFirstWeaverAttackClip == null)
                    {
                        sprintSustainFirstWeaverAttackClip = LoadAllOutAsset(FirstWeaverAttackAudioAsset) as AudioClip;
                    }
                }
                catch (System.Exception ex)
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Sprint attack native audio load failed: " +
                        ex.Message);
                }
                finally
                {
                    ReleaseAllOutDiskBundles(SustainedSprintAudioBundleFiles);
                }
            }

            if (!sprintSustainAudioFailureLogged && sprintSustainFirstWeaverAttackClip == null)
            {
                sprintSustainAudioFailureLogged = true;
                WeaverCrestPlugin.ModLog.LogWarning("Sprint attack audio: FirstWeaver='missing'.");
            }
        }

        /// <summary>
        /// Returns current unchanged when set. Otherwise it returns the first loaded clip whose
        /// name equals clipName ignoring case, or null when there is none.
        /// </summary>
        private static AudioClip FindLoadedSustainedSprintAudioClip(AudioClip current, string clipName)
        {
            if (current != null)
            {
                return current;
            }

            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            for (int index = 0; index < clips.Length; index++)
            {
                AudioClip clip = clips[index];
                if (clip != null &&
                    string.Equals(clip.name, clipName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// The charged-slash voice plays even when the bed clip is missing. The next voice time
        /// uses unscaled time, so time-scale effects do not delay it.
        /// </summary>
        private void StartSustainedSprintAudio()
        {
            if (hero == null)
            {
                return;
            }

            PlayChargedSlashVoice();
            sprintSustainNextVoiceAt =
                Time.unscaledTime + SustainedSprintVoiceInterval;

            if (sprintSustainFirstWeaverAttackClip == null)
            {
                return;
            }

            // Created lazily as a child of the hero so it follows the hero. It loops, and a
            // spatial blend of 0 makes it fully 2D.
            if (sprintSustainFirstWeaverAttackSource == null)
            {
                GameObject root = new GameObject("Weaver FIRST_WEAVER Sprint Audio");
                root.transform.SetParent(hero.transform, false);
                sprintSustainFirstWeaverAttackSource = root.AddComponent<AudioSource>();
                sprintSustainFirstWeaverAttackSource.playOnAwake = false;
                sprintSustainFirstWeaverAttackSource.loop = true;
                sprintSustainFirstWeaverAttackSource.spatialBlend = 0f;
            }

            sprintSustainFirstWeaverAttackSource.clip = sprintSustainFirstWeaverAttackClip;
            sprintSustainFirstWeaverAttackSource.pitch = 1f;
            sprintSustainFirstWeaverAttackSource.volume = 1f;
            // Skipping Play while already playing keeps repeated starts from restarting the loop.
            if (!sprintSustainFirstWeaverAttackSource.isPlaying)
            {
                sprintSustainFirstWeaverAttackSource.Play();
            }
        }

        /// <summary>
        /// Only stops playback. The source and its clip remain, so a later start reuses them.
        /// </summary>
        private void StopSustainedSprintAudio()
        {
            if (sprintSustainFirstWeaverAttackSource != null &&
                sprintSustainFirstWeaverAttackSource.isPlaying)
            {
                sprintSustainFirstWeaverAttackSource.Stop();
            }
        }

        private void ResolveSustainedSprintInteractionBackend()
        {
            sprintSustainInteractionSlash = NormalSlashField.GetValue(hero) as NailSlash;
            if (sprintSustainInteractionSlash == null)
            {
                sprintSustainInteractionSlash = AlternateSlashField.GetValue(hero) as NailSlash;
            }

            sprintSustainInteractionCollider = sprintSustainInteractionSlash != null
                ? sprintSustainInteractionSlash.GetComponent<Collider2D>()
                : null;
            if (sprintSustainInteractionCollider == null && sprintSustainInteractionSlash != null)
            {
                sprintSustainInteractionCollider =
                    sprintSustainInteractionSlash.GetComponentInChildren<Collider2D>(true);
            }
        }

        /// <summary>
        /// Sweeps a box that starts at the hero and reaches SustainedSprintHitRange ahead. Its
        /// centre sits half a range forward and 0.25 up. With direction 1 and a range of 4, the
        /// centre is hero.x + 2 and the box spans hero.x to hero.x + 4. Each remaining collider is
        /// tried as a clash first. Colliders under a HealthManager are then skipped, and the rest
        /// may get a scene interaction.
        /// </summary>
        private void MaintainSustainedSprintBladeContacts()
        {
            if (hero == null || !sprintExecActive || !sprintSustainMode || sprintSustainExiting)
            {
                return;
            }

            Vector2 heroPosition = hero.transform.position;
            Vector2 centre = heroPosition + new Vector2(
                sprintSustainDirection * SustainedSprintHitRange * 0.5f,
                0.25f);
            Vector2 size = new Vector2(SustainedSprintHitRange, SustainedSprintHitHeight);
            Collider2D[] colliders = WeaverAttackQueries.OverlapBoxAll(
                centre,
                size,
                0f,
                Physics2D.DefaultRaycastLayers,
                float.NegativeInfinity,
                float.PositiveInfinity,
                "MaintainSustainedSprintBladeContacts");
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider2D collider = colliders[index];
                // Drops disabled or inactive colliders, the hero's own children, objects off the
                // hero plane, and charmed sources.
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                    collider.transform.IsChildOf(hero.transform) ||
                    !collider.transform.IsOnHeroPlane() ||
                    WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
                {
                    continue;
                }

                // Ignore contacts that trail behind the hero.
                Vector2 colliderPoint = collider.ClosestPoint(centre);
                // Projects the offset onto the sprint direction. With direction -1 and a point 0.3
                // to the hero's right, 0.3 * -1 = -0.3 < -0.15, so the point is skipped. Up to
                // 0.15 behind still counts.
                if ((colliderPoint - heroPosition).x * sprintSustainDirection < -0.15f)
                {
                    continue;
                }

                if (TrySustainedSprintClash(collider, centre))
                {
                    continue;
                }

                if (collider.GetComponentInParent<HealthManager>() != null)
                {
                    continue;
                }

                TrySustainedSprintSceneInteraction(collider, centre);
            }
        }

        /// <summary>
        /// Returns true when the collider should count as handled by a clash, including while that
        /// damager's cooldown is running. Projectiles, charmed sources, and damagers that cannot
        /// clash-tink or are inactive return false.
        /// </summary>
        private bool TrySustainedSprintClash(Collider2D collider, Vector2 centre)
        {
            if (collider == null || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
            {
                return false;
            }

            // Charged melee may clash with enemy body damagers, but never projectiles.
            if (collider.GetComponentInParent<EnemyBullet>() != null ||
                collider.GetComponentInParent<IBreakableProjectile>() != null)
            {
                return false;
            }

            DamageHero damager = collider.GetComponentInParent<DamageHero>();
            if (damager == null || !damager.canClashTink || !damager.isActiveAndEnabled)
            {
                return false;
            }

            // Cooldowns are keyed by instance id and never removed during the sprint. The
            // dictionary grows until ClearSustainedSprintInteractionBackend runs.
            int damagerId = damager.GetInstanceID();
            float cooldownUntil;
            if (sprintSustainClashTimes.TryGetValue(damagerId, out cooldownUntil) &&
                Time.unscaledTime < cooldownUntil)
            {
                // The wide blade can straddle a moving enemy for several frames.
                return true;
            }

            // Recorded before the parry attempt, so a damager whose parry fails is also not
            // retried until the cooldown ends.
            sprintSustainClashTimes[damagerId] =
                Time.unscaledTime + SustainedSprintClashCooldown;
            if (!TryParryWeaverAttack(collider, centre))
            {
                return false;
            }

            // Hit freeze has its own global cooldown, so several damagers clashing close together
            // freeze the game only once per interval.
            if (GameManager.instance != null && Time.unscaledTime >= sprintSustainNextClashFreezeAt)
            {
                sprintSustainNextClashFreezeAt = Time.unscaledTime + SustainedSprintClashFreezeCooldown;
                GameManager.instance.FreezeMoment(FreezeMomentTypes.NailClashEffect, null);
            }

            return true;
        }

        /// <summary>
        /// Picks one target per contact in the order grass, breakable, tink surface, then the
        /// collider itself on layer 19. Anything else returns false. Each target's instance id
        /// enters the set once per sprint, and later contacts return true without acting. A
        /// grass-only target with no borrowed collider returns false but stays in the set, so it is
        /// not retried. The caller ignores the result.
        /// </summary>
        private bool TrySustainedSprintSceneInteraction(Collider2D collider, Vector2 centre)
        {
            GrassCut grassAncestor = collider.GetComponentInParent<GrassCut>();
            BreakableObject breakable = collider.GetComponentInParent<BreakableObject>();
            TinkEffect tinkEffect = collider.GetComponent<TinkEffect>() ??
                collider.GetComponentInParent<TinkEffect>();
            if (grassAncestor == null && breakable == null && tinkEffect == null &&
                collider.gameObject.layer != 19)
            {
                return false;
            }

            GameObject target = grassAncestor != null
                ? grassAncestor.gameObject
                : breakable != null
                    ? breakable.gameObject
                    : tinkEffect != null
                        ? tinkEffect.gameObject
                        : collider.gameObject;
            if (!sprintSustainSceneInteractions.Add(target.GetInstanceID()))
            {
                return true;
            }

            bool used = false;
            // GrassCut decides from the borrowed slash collider whether this grass can be cut.
            if (grassAncestor != null && sprintSustainInteractionCollider != null &&
                GrassCut.ShouldCut(sprintSustainInteractionCollider))
            {
                grassAncestor.Cut(sprintSustainInteractionCollider);
                used = true;
            }

            if (breakable != null && sprintSustainInteractionCollider != null)
            {
                // Sends the same message a trigger contact would, with the borrowed slash collider
                // as the other collider. Objects without a receiver are ignored.
                breakable.gameObject.SendMessage("OnTriggerEnter2D", sprintSustainInteractionCollider,
                    SendMessageOptions.DontRequireReceiver);
                used = true;
            }

            // Scenery, breakables and Tink surfaces take an actual hit.
            if (collider.gameObject.layer == 19 || breakable != null ||
                tinkEffect != null)
            {
                // The hit goes to the contacted collider's object, not to the chosen target
                // ancestor.
                HitTaker.Hit(collider.gameObject, BuildSustainedSprintSceneHit(), 3);
                used = true;
            }

            if (tinkEffect != null && sprintSustainInteractionSlash != null)
            {
                // Uses the point on the collider nearest the box centre as the contact point for
                // the tink reaction.
                Vector2 collisionPoint = collider.ClosestPoint(centre);
                tinkEffect.TryDoTinkReactionNoDamager(sprintSustainInteractionSlash.gameObject,
                    true, true, true, ref collisionPoint);
                used = true;
            }

            return used;
        }

        /// <summary>
        /// Damage is max(1, round(nailDamage * SustainedSprintDamage)). For example, 13 * 0.4 = 5.2
        /// gives 5, and a product below 0.5 still gives 1. Direction is 0 when sprinting right and
        /// CounterThrowArcDegrees otherwise. The source falls back to the hero when the borrowed
        /// slash or its enemy damager is missing.
        /// </summary>
        private HitInstance BuildSustainedSprintSceneHit()
        {
            return new HitInstance
            {
                Source = sprintSustainInteractionSlash != null && sprintSustainInteractionSlash.EnemyDamager != null
                    ? sprintSustainInteractionSlash.EnemyDamager.gameObject
                    : hero.gameObject,
                IsFirstHit = true,
                AttackType = AttackTypes.Nail,
                NailElement = NailElements.None,
                IsUsingNeedleDamageMult = true,
                DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
                DamageDealt = Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage * SustainedSprintDamage)),
                Direction = sprintSustainDirection > 0f ? 0f : CounterThrowArcDegrees,
                MagnitudeMultiplier = 0.22f,
                Multiplier = 1f,
                IgnoreInvulnerable = true,
                HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Standard,
                SilkGeneration = HitSilkGeneration.None,
                IsHeroDamage = true,
                IsNailTag = true,
                NonLethal = false,
            };
        }

        /// <summary>
        /// Resets all per-sprint contact state. Setting the freeze time to 0 lets the first clash
        /// of the next sprint freeze at once.
        /// </summary>
        private void ClearSustainedSprintInteractionBackend()
        {
            sprintSustainInteractionSlash = null;
            sprintSustainInteractionCollider = null;
            sprintSustainSceneInteractions.Clear();
            sprintSustainClashTimes.Clear();
            sprintSustainNextClashFreezeAt = 0f;
        }

        /// <summary>
        /// Only one recovery coroutine can be pending. Further requests while the field is set are
        /// dropped with their arguments.
        /// </summary>
        private void ScheduleSustainedSprintControlRecovery(
            bool resumeSprint, string sprintState, float direction, float runSpeed)
        {
            if (sprintSustainControlRecoveryRoutine == null)
            {
                sprintSustainControlRecoveryRoutine = StartCoroutine(
                    RecoverSustainedSprintControlNextFrame(
                        resumeSprint, sprintState, direction, runSpeed));
            }
        }

        /// <summary>
        /// Collects the execution dash stab and the config group's DashStab and DashStabAlt. Each
        /// module is deactivated and its DashStabNailAttack disabled. The sustain calls this every
        /// tick, so a module the game turns back on is switched off again. A module's earlier
        /// active state is recorded only when it is first added.
        /// </summary>
        private void SuppressNativeSprintAttackModules()
        {
            AddNativeSprintAttackModule(sprintExecDashStab != null ? sprintExecDashStab.gameObject : null);
            if (hero != null)
            {
                HeroController.ConfigGroup configGroup = hero.CurrentConfigGroup;
                if (configGroup != null)
                {
                    AddNativeSprintAttackModule(configGroup.DashStab);
                    AddNativeSprintAttackModule(configGroup.DashStabAlt);
                }
            }

            for (int index = 0; index < sprintSustainNativeDashModules.Count; index++)
            {
                GameObject module = sprintSustainNativeDashModules[index];
                if (module != null && module.activeSelf)
                {
                    module.SetActive(false);
                }

                DashStabNailAttack dashStab = module != null
                    ? module.GetComponentInChildren<DashStabNailAttack>(true)
                    : null;
                if (dashStab != null && dashStab.enabled)
                {
                    dashStab.enabled = false;
                }
            }
        }

        /// <summary>
        /// Rejects null, the hero's own object and duplicates. The two lists stay parallel by
        /// index, so the state at index i belongs to module i.
        /// </summary>
        private void AddNativeSprintAttackModule(GameObject module)
        {
            if (module == null || (hero != null && module == hero.gameObject) ||
                sprintSustainNativeDashModules.Contains(module))
            {
                return;
            }

            sprintSustainNativeDashModules.Add(module);
            sprintSustainNativeDashModuleStates.Add(module.activeSelf);
        }

        /// <summary>
        /// Puts each module back to its recorded active state, treating a missing state entry as
        /// inactive. Every DashStabNailAttack found is enabled, because only the active state was
        /// recorded. The lists are then emptied so the next suppression records fresh states.
        /// </summary>
        private void RestoreNativeSprintAttackModules()
        {
            SuppressNativeSprintDashStab();
            for (int index = 0; index < sprintSustainNativeDashModules.Count; index++)
            {
                GameObject module = sprintSustainNativeDashModules[index];
                if (module != null)
                {
                    bool wasActive = index < sprintSustainNativeDashModuleStates.Count &&
                        sprintSustainNativeDashModuleStates[index];
                    module.SetActive(wasActive);
                    DashStabNailAttack dashStab = module.GetComponentInChildren<DashStabNailAttack>(true);
                    if (dashStab != null)
                    {
                        dashStab.enabled = true;
                    }
                }
            }
            sprintSustainNativeDashModules.Clear();
            sprintSustainNativeDashModuleStates.Clear();
        }

        /// <summary>
        /// Dash collision takes precedence over the sustain. While the sustain is exiting, the hero
        /// is held still. The resume-speed bridge runs only when neither branch applies.
        /// </summary>
        internal void TickWeaverSprintSlashPhysics()
        {
            if (dashCollisionActive)
            {
                MaintainDashCollisionMotion();
                return;
            }

            if (sprintExecActive && sprintSustainMode && !sprintSustainExiting)
            {
                MaintainSustainedNativeSprintState();
                MaintainSustainedSprintMotion();
                return;
            }

            if (sprintExecActive && sprintSustainMode && sprintSustainExiting)
            {
                ZeroSprintExecutionHeroVelocity();
                return;
            }
            MaintainSustainedSprintResumeSpeedBridge();
        }

        /// <summary>
        /// Keeps the native sprint FSM in the recorded state, comparing names ordinally. A missing
        /// or disabled FSM, or no recorded state, skips the whole step, including module
        /// suppression.
        /// </summary>
        private void MaintainSustainedNativeSprintState()
        {
            if (!sprintExecActive || !sprintSustainMode || sprintSustainExiting ||
                hero == null || hero.sprintFSM == null || !hero.sprintFSM.enabled ||
                string.IsNullOrEmpty(sprintSustainNativeSprintState))
            {
                return;
            }

            SuppressNativeSprintAttackModules();
            if (!string.Equals(hero.sprintFSM.ActiveStateName, sprintSustainNativeSprintState,
                System.StringComparison.Ordinal))
            {
                hero.sprintFSM.SetState(sprintSustainNativeSprintState);
            }

            tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
            if (animator != null && sprintSustainCurrentBodyClip != null)
            {
                // Replays only when stopped or on another clip, so a running body loop is not
                // restarted each tick. The clip restarts from time EffectDepthStep.
                if (!animator.Playing || animator.CurrentClip != sprintSustainCurrentBodyClip)
                {
                    animator.PlayFrom(sprintSustainCurrentBodyClip, EffectDepthStep);
                }
            }
        }

        /// <summary>
        /// Returns the result of TryStartDashCollisionAttackFromRunInput.
        /// </summary>
        internal bool TryPreemptNativeSprintAttack()
        {
            return TryStartDashCollisionAttackFromRunInput();
        }

        /// <summary>
        /// True only for dash-stab attacks while the Weaver crest is equipped. Other nail attacks
        /// and other crests are unaffected.
        /// </summary>
        internal bool ShouldSuppressNativeSprintDashStab(NailAttackBase attack)
        {
            return IsWeaverEquipped() && attack is DashStabNailAttack;
        }

        /// <summary>
        /// An invalid cache triggers one invalidate-and-resolve pass. If the slice is still
        /// invalid, nothing spawns and nothing is logged here.
        /// </summary>
        private void SpawnFirstWeaverSprintSlice()
        {
            if (!IsSustainedSprintSliceValid())
            {
                InvalidateSustainedSprintSceneAssets();
                ResolveSustainedSprintAssets();
                if (!IsSustainedSprintSliceValid())
                {
                    return;
                }
            }

            GameObject effect = new GameObject("Weaver FIRST_WEAVER Sprint Slice");
            effect.transform.position = hero.transform.position + new Vector3(
                sprintSustainDirection * SustainedSprintSliceOffset,
                SustainedSprintSliceVerticalOffset,
                -0.001f);
            // Negating x scale for a rightward sprint mirrors the slice with the sprint direction.
            // The lift angle's sign flips the same way.
            effect.transform.localScale = new Vector3(
                (sprintSustainDirection > 0f ? -1f : 1f) * SustainedSprintSliceScale,
                SustainedSprintSliceScale,
                1f);
            effect.transform.rotation = Quaternion.Euler(0f, 0f,
                sprintSustainDirection > 0f ? SustainedSprintSliceLiftAngle : -SustainedSprintSliceLiftAngle);

            tk2dSprite sprite = effect.AddComponent<tk2dSprite>();
            tk2dSpriteAnimator animator = effect.AddComponent<tk2dSpriteAnimator>();
            animator.Library = sprintSustainFirstWeaverLibrary;
            animator.playAutomatically = false;
            tk2dSpriteAnimationFrame firstFrame = sprintSustainFirstWeaverSliceClip.frames[0];
            // The first frame is set before Play so the sprite has a valid image from the first
            // render.
            sprite.SetSprite(firstFrame.spriteCollection, firstFrame.spriteId);
            Renderer renderer = effect.GetComponent<Renderer>();
            if (renderer != null)
            {
                SetWeaverSceneSorting(renderer, 2);
            }
            animator.Play(sprintSustainFirstWeaverSliceClip);

            // A black child copy of the same clip at SustainedSprintSliceInnerScale. It shares the
            // parent's sorting layer and sorts one above the hero.
            GameObject trim = new GameObject("Weaver FIRST_WEAVER Sprint Slice Inner Trim");
            trim.transform.SetParent(effect.transform, false);
            trim.transform.localScale = Vector3.one * SustainedSprintSliceInnerScale;
            tk2dSprite trimSprite = trim.AddComponent<tk2dSprite>();
            tk2dSpriteAnimator trimAnimator = trim.AddComponent<tk2dSpriteAnimator>();
            trimAnimator.Library = sprintSustainFirstWeaverLibrary;
            trimAnimator.playAutomatically = false;
            trimSprite.SetSprite(firstFrame.spriteCollection, firstFrame.spriteId);
            trimSprite.color = Color.black;
            Renderer trimRenderer = trim.GetComponent<Renderer>();
            if (trimRenderer != null)
            {
                trimRenderer.sortingLayerID = renderer != null ? renderer.sortingLayerID : 0;
                trimRenderer.sortingOrder = GetHeroSortingOrder() + 1;
            }
            trimAnimator.Play(sprintSustainFirstWeaverSliceClip);

            // Lifetime is the clip duration plus CrossSlashSkillCaptureScanInterval, never below
            // 0.15 seconds.
            StartCoroutine(FollowFirstWeaverSprintSlice(effect,
                Mathf.Max(0.15f,
                    sprintSustainFirstWeaverSliceClip.Duration + CrossSlashSkillCaptureScanInterval)));
        }

        /// <summary>
        /// Re-anchors the slice to the hero at the end of each frame until the duration passes or
        /// the hero or effect disappears, then destroys it. Elapsed time adds scaled deltaTime, so
        /// slowed time lengthens its real-time life. Rotation follows direction changes, but scale
        /// keeps its spawn-time mirroring.
        /// </summary>
        private IEnumerator FollowFirstWeaverSprintSlice(GameObject effect, float duration)
        {
            for (float elapsed = 0f; effect != null && hero != null && elapsed < duration;
                elapsed += Time.deltaTime)
            {
                yield return new WaitForEndOfFrame();
                if (effect == null || hero == null)
                {
                    break;
                }

                effect.transform.position = hero.transform.position + new Vector3(
                    sprintSustainDirection * SustainedSprintSliceOffset,
                    SustainedSprintSliceVerticalOffset,
                    -0.001f);
                effect.transform.rotation = Quaternion.Euler(0f, 0f,
                    sprintSustainDirection > 0f ? SustainedSprintSliceLiftAngle : -SustainedSprintSliceLiftAngle);
            }

            if (effect != null)
            {
                Object.Destroy(effect);
            }
        }

        /// <summary>
        /// Counts only reports from the down-dive tink probe. The OR keeps the bounce flag true
        /// once any downward tink arrives. True means the report belonged to the probe.
        /// </summary>
        internal static bool CaptureDownDiveTink(DamageEnemies source, bool downward)
        {
            if (source == null || source != downDiveTinkProbe)
            {
                return false;
            }

            downDiveTinkBounced |= downward;
            return true;
        }

        /// <summary>
        /// Outside a ground slide every facing change is allowed. During one, only the call
        /// matching the slide facing passes. With facing +1, "FaceRight" is allowed and "FaceLeft"
        /// or any other name is refused.
        /// </summary>
        internal bool AllowDownDiveFacingChange(string method)
        {
            return !downDiveGroundSlideActive ||
                (method == "FaceRight" && downDiveSlideFacing > 0f) ||
                (method == "FaceLeft" && downDiveSlideFacing < 0f);
        }

        /// <summary>
        /// Cancels the slide only on the frame Jump was pressed. Holding Jump does nothing.
        /// </summary>
        internal void InterruptDownDiveSlideForJump()
        {
            if (!downDiveGroundSlideActive || input == null || input.inputActions == null ||
                !input.inputActions.Jump.WasPressed)
            {
                return;
            }
            CancelDownDive();
        }

        /// <summary>
        /// Cancels an active ground slide with no input check.
        /// </summary>
        internal void ReleaseDownDiveSlideForNativeJump()
        {
            if (downDiveGroundSlideActive)
            {
                CancelDownDive();
            }
        }

        /// <summary>
        /// Either Down or Attack held keeps the dive.
        /// </summary>
        private bool IsDownDiveHoldPressed()
        {
            return input != null && input.inputActions != null &&
                (input.inputActions.Down.IsPressed || input.inputActions.Attack.IsPressed);
        }

        /// <summary>
        /// The scene is compared by handle, not by name, so reloading the same scene ends the dive.
        /// </summary>
        private bool IsTargetedDownDiveValid()
        {
            return downDiveActive && hero != null && heroBody != null && IsWeaverEquipped() &&
                !sceneTransitionCleanupInProgress && !hero.cState.dead &&
                !hero.cState.transitioning &&
                hero.gameObject.scene.IsValid() && hero.gameObject.scene.isLoaded &&
                hero.gameObject.scene.handle == downDiveThrustScene;
        }

        /// <summary>
        /// Searches a circle of TargetedDiveRange around the hero bounds centre. Distance is
        /// measured to each enemy's aim point, and the best starts at the range, so an overlapping
        /// enemy whose aim point lies farther away is rejected. With candidates at 5 and 3 inside a
        /// range of 8, the one at 3 wins. Ties keep the first found, and null means no enemy
        /// qualified.
        /// </summary>
        private HealthManager FindTargetedDownDiveEnemy(float facing)
        {
            HealthManager nearest = null;
            float nearestDistance = TargetedDiveRange;
            Vector2 heroPosition = GetDownDiveHeroBounds().center;
            Collider2D[] candidates = Physics2D.OverlapCircleAll(
                heroPosition, TargetedDiveRange);
            for (int index = 0; index < candidates.Length; index++)
            {
                HealthManager healthManager;
                if (!TryGetWeaverAttackTarget(candidates[index], out healthManager) ||
                    !IsTargetedDownDiveEnemyInCone(healthManager, facing))
                {
                    continue;
                }

                Vector2 offset = GetDownDiveAimPoint(healthManager) - heroPosition;
                float distance = offset.magnitude;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = healthManager;
                }
            }
            return nearest;
        }
    }
}
