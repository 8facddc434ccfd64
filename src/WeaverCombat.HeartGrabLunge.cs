/*
 * Runs the heart grab move as one coroutine, and tears down the final execution stage by putting
 * back everything that stage changed. Input enters through TryConsumeBindPressForHeartGrab, which
 * starts PlayHeartGrab in one of two ways: as a Weaver Time leap at a chosen enemy, or as an
 * airborne lunge that grabs whatever it touches. PlayHeartGrab takes hero control and gravity in
 * BeginHeartGrabControl, restrains the victim, and plays timed animation phases with three
 * non-lethal hits before the release. Every phase re-checks IsHeartGrabRuntimeValid each frame, so
 * death, a scene change or unequipping ends it early, and EndHeartGrabControl hands control back.
 * The final-stage helpers store original renderer, particle and animator settings in lists so
 * CleanupFinalExecutionStage can restore them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using InControl;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Makes every particle system, Animator and tk2d animator under root run on unscaled time.
    /// Components already recorded in the state lists are skipped, so calling this again on the
    /// same root neither changes them twice nor overwrites the originally saved values.
    /// </summary>
    private void ConfigureFinalHitEffectRealtime(GameObject root)
    {
        ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < particles.Length; i++)
        {
            bool alreadyStored = false;
            // Linear search of the saved states, so the cost grows with the number of components
            // already captured.
            for (int j = 0; j < finalParticleStates.Count; j++)
            {
                if (finalParticleStates[j].System == particles[i])
                {
                    alreadyStored = true;
                    break;
                }
            }

            if (alreadyStored)
            {
                continue;
            }

            // Switch freshly found effects to unscaled time so they keep
            // playing while game time is frozen.
            var main = particles[i].main;
            // The original unscaled flag and start colour are saved before anything is changed,
            // because CleanupFinalExecutionStage writes these saved values back.
            FinalParticleState state = new()
            {
                System = particles[i],
                UsedUnscaledTime = main.useUnscaledTime,
                StartColor = main.startColor
            };
            finalParticleStates.Add(state);
            main.useUnscaledTime = true;
            if (finalStageForceEffectSilhouette)
            {
                // Only new systems are recoloured, so a system captured before silhouette mode was
                // switched on keeps its own colour.
                main.startColor = new ParticleSystem.MinMaxGradient(finalStageSilhouetteColor);
            }
        }

        Animator[] animators = root.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++)
        {
            bool alreadyStored = false;
            for (int j = 0; j < finalAnimatorStates.Count; j++)
            {
                if (finalAnimatorStates[j].Animator == animators[i])
                {
                    alreadyStored = true;
                    break;
                }
            }

            if (alreadyStored)
            {
                continue;
            }

            // The original update mode is recorded first so cleanup can restore it. Components
            // that no longer exist at that point are skipped.
            FinalAnimatorState state = new()
            {
                Animator = animators[i],
                UpdateMode = animators[i].updateMode
            };
            finalAnimatorStates.Add(state);
            animators[i].updateMode = AnimatorUpdateMode.UnscaledTime;
        }

        tk2dSpriteAnimator[] sprites = root.GetComponentsInChildren<tk2dSpriteAnimator>(true);
        for (int i = 0; i < sprites.Length; i++)
        {
            // tk2d animators are not recorded here; SetAnimatorRealtime handles them on its own.
            SetAnimatorRealtime(sprites[i]);
        }
    }

    /// <summary>
    /// Walks up from child through its parents and returns the first object that ObjectPool reports
    /// as spawned, which may be child itself. Returns null for a null child or when no ancestor
    /// came from the pool.
    /// </summary>
    private static GameObject FindFinalPooledRoot(GameObject child)
    {
        Transform cursor = child != null ? child.transform : null;
        while (cursor != null)
        {
            if (ObjectPool.IsSpawned(cursor.gameObject))
            {
                return cursor.gameObject;
            }

            cursor = cursor.parent;
        }

        return null;
    }

    /// <summary>
    /// Undoes the final execution stage in a fixed order. First the dialogue, presentation, curtain
    /// and pose are torn down, then hero and enemy transforms are put back, then renderer, particle
    /// and animator settings are restored, and finally the objects this stage created are removed.
    /// </summary>
    private void CleanupFinalExecutionStage()
    {
        CleanupFinalDialogue();
        CleanupAllOutPresentation();
        CleanupFinalBodyCurtain();
        CleanupDeltaruneStage();
        RestoreFinalOpeningPose();
        // The shake version is bumped and the offset zeroed even when the early return below is
        // taken.
        finalStageShakeVersion++;
        finalStageShakeOffset = Vector2.zero;
        // If no stage was created and nothing was captured, there is nothing left to restore, so
        // the method stops after the sub-cleanups above.
        if (!finalStageCreated &&
            finalOverlay == null &&
            finalRendererStates.Count == 0 &&
            finalHitEffectRoots.Count == 0 &&
            finalParticleStates.Count == 0 &&
            finalAnimatorStates.Count == 0 &&
            finalOwnedEffectRoots.Count == 0 &&
            !finalHudStateCaptured)
        {
            return;
        }

        // The hero and enemy are only moved back when the stage was actually created, because only
        // then were finalHeroPosition and the enemy transform values captured.
        if (finalStageCreated && hero != null)
        {
            SetFinalHeroPosition(finalHeroPosition, hero.cState.facingRight);
            hero.transform.localRotation = Quaternion.identity;
        }
        if (finalStageCreated && executionEnemyRoot != null)
        {
            // Restore the enemy transform captured at stage creation.
            MoveFinalEnemy(finalEnemyPosition);
            executionEnemyRoot.transform.localScale = finalEnemyScale;
            executionEnemyRoot.transform.localRotation = finalEnemyRotation;
        }
        RestoreFinalHud();

        // Each recorded renderer gets its sorting, enabled flag, property block and sprite colour
        // back. Entries whose renderer has been destroyed are skipped.
        for (int i = 0; i < finalRendererStates.Count; i++)
        {
            FinalRendererState state = finalRendererStates[i];
            if (state.Renderer == null) continue;
            state.Renderer.sortingLayerID = state.SortingLayerId;
            state.Renderer.sortingOrder = state.SortingOrder;
            state.Renderer.enabled = state.WasEnabled;
            state.Renderer.SetPropertyBlock(state.Properties);
            if (state.SpriteRenderer != null) state.SpriteRenderer.color = state.SpriteColor;
        }
        finalRendererStates.Clear();
        // The ID set is cleared together with the list, so a renderer can be captured again the
        // next time the stage is built.
        finalStoredRendererIds.Clear();

        for (int i = 0; i < finalParticleStates.Count; i++)
        {
            FinalParticleState state = finalParticleStates[i];
            if (state.System == null)
            {
                continue;
            }

            var main = state.System.main;
            main.useUnscaledTime = state.UsedUnscaledTime;
            main.startColor = state.StartColor;
        }
        finalParticleStates.Clear();

        for (int i = 0; i < finalAnimatorStates.Count; i++)
        {
            FinalAnimatorState state = finalAnimatorStates[i];
            if (state.Animator != null)
            {
                state.Animator.updateMode = state.UpdateMode;
            }
        }
        finalAnimatorStates.Clear();

        // Effect roots this stage owns are destroyed outright. Pooled hit effects below are
        // recycled to the pool instead.
        for (int i = 0; i < finalOwnedEffectRoots.Count; i++)
        {
            if (finalOwnedEffectRoots[i] != null)
            {
                Destroy(finalOwnedEffectRoots[i]);
            }
        }
        finalOwnedEffectRoots.Clear();

        foreach (GameObject root in finalHitEffectRoots)
        {
            if (root != null)
            {
                root.Recycle();
            }
        }
        finalHitEffectRoots.Clear();
        finalKnownActiveRendererIds.Clear();
        finalKnownRendererPositions.Clear();
        // The overlay is deactivated before Destroy so it stops showing in the current frame; the
        // sprite and texture it used are destroyed separately.
        if (finalOverlay != null)
        {
            finalOverlay.SetActive(false);
            Destroy(finalOverlay);
        }
        if (finalOverlaySprite != null) Destroy(finalOverlaySprite);
        if (finalOverlayTexture != null) Destroy(finalOverlayTexture);
        finalOverlay = null;
        finalOverlaySprite = null;
        finalOverlayTexture = null;
        finalStageCreated = false;
        finalHiddenHeroEffectRendererIds.Clear();
        finalHeroBodyRendererIds.Clear();
        // The colours and flags are reset to their defaults so the next stage starts from black
        // overlay, white silhouette, and effects not forced to silhouette.
        finalStageOverlayColor = Color.black;
        finalStageSilhouetteColor = Color.white;
        finalStageForceEffectSilhouette = false;
        finalHitEffectsBehindHero = false;
        if (finalExecutionVoiceSource != null)
        {
            finalExecutionVoiceSource.Stop();
        }
    }

    // Injects a minimal, non-lethal hit so the selected enemy enters its
    // ordinary hit reaction.
    private void DealFinalOpeningHit(HealthManager target, bool faceRight)
    {
        // A null target is ignored. When flurrySlash is null the hit source is the hero's own
        // object.
        if (target == null) return;
        // NonLethal together with one point of damage and IgnoreInvulnerable gives the enemy its
        // normal hit reaction without being able to kill it. Direction is 0 when facing right,
        // otherwise CounterThrowArcDegrees.
        HitInstance hit = new()
        {
            Source = flurrySlash != null ? flurrySlash.gameObject : hero.gameObject,
            IsFirstHit = false,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            DamageDealt = 1,
            Direction = faceRight ? 0f : CounterThrowArcDegrees,
            MagnitudeMultiplier = 0f,
            Multiplier = 1f,
            IgnoreInvulnerable = true,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Full,
            SilkGeneration = HitSilkGeneration.None,
            IsHeroDamage = true,
            IsNailTag = true,
            NonLethal = true
        };
        target.Hit(hit);
    }

    private void ApplyFinalExecutionDamage(HealthManager target)
    {
        // A single lethal nail hit from the hero's object, which needs hero to be non-null. The
        // direction follows the hero's current facing.
        HitInstance hit = new()
        {
            Source = hero.gameObject,
            IsFirstHit = false,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            // Exceeds every vanilla finite HP value.
            DamageDealt = 99999,
            Direction = hero.cState.facingRight ? 0f : CounterThrowArcDegrees,
            MagnitudeMultiplier = 0f,
            Multiplier = 1f,
            IgnoreInvulnerable = true,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Full,
            SilkGeneration = HitSilkGeneration.None,
            IsHeroDamage = true,
            IsNailTag = true,
            NonLethal = false
        };
        target.Hit(hit);
        // FreezeMoment runs after Hit, so the freeze starts once the killing hit has been
        // delivered.
        GameManager.instance.FreezeMoment(GlobalEnums.FreezeMomentTypes.Nail, null);
    }

    /// <summary>
    /// A negative generation means no cast is pending. Setting it to -1 through the ref makes a
    /// second call do nothing.
    /// </summary>
    private void CancelWeaverSilkSkillCast(ref int generation, string reason)
    {
        if (generation < 0) return;
        WeaverSilkSkillCast.EndOrCancelSilkSkillCast(generation);
        generation = -1;
    }

    // Ends all pending silk skill casts and destroys every healing orb.
    internal void ClearWeaverHealingOrbState(string reason)
    {
        WeaverSilkSkillCast.EndOrCancelSilkSkillCast(crossSlashCastGeneration);
        WeaverSilkSkillCast.EndOrCancelSilkSkillCast(phantomDiveCastGeneration);
        WeaverSilkSkillCast.EndOrCancelSilkSkillCast(brutalSmashCastGeneration);
        WeaverSilkSkillCast.EndOrCancelSilkSkillCast(cocoonCastGeneration);
        // Each generation is set to -1 after its cast ends, marking that no cast is pending any
        // more.
        crossSlashCastGeneration = -1;
        phantomDiveCastGeneration = -1;
        brutalSmashCastGeneration = -1;
        cocoonCastGeneration = -1;
        WeaverHealingSilkOrb.DestroyAll(reason);
    }

    internal bool IsHeartGrabActive()
    {
        return heartGrabActive;
    }

    internal void CaptureHeartGrabInput()
    {
        TryConsumeBindPressForHeartGrab();
    }

    /// <summary>
    /// Returns true when the bind press belongs to the heart grab, so the caller should not use it
    /// for anything else. The bind-held latch keeps the press that started a grab claimed for as
    /// long as Cast stays pressed, even after the grab has ended.
    /// </summary>
    internal bool TryConsumeBindPressForHeartGrab()
    {
        if (!WeaverFeatures.HeartGrab || input == null || input.inputActions == null || hero == null)
        {
            return false;
        }

        // While a grab is running, every poll claims the input and keeps the latch set.
        if (heartGrabActive)
        {
            heartGrabBindHeld = true;
            return true;
        }

        // Once the button is let go, the latch clears and a later fresh press is needed.
        if (heartGrabBindHeld)
        {
            if (input.inputActions.Cast.IsPressed)
            {
                return true;
            }
            heartGrabBindHeld = false;
        }

        // Only a new press can start a grab; holding the button down does not.
        if (!input.inputActions.Cast.WasPressed)
        {
            return false;
        }

        // The Weaver Time path is tried first. The air lunge is only tried if that one fails, and
        // it also refuses while link time is active.
        if (TryStartLinkTimeHeartGrab() || TryStartAirHeartGrab())
        {
            heartGrabBindHeld = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Starts a grab on the current link target during link time. The rush flag, the end of link
    /// time and the cooldown are applied only after the grab has actually started.
    /// </summary>
    private bool TryStartLinkTimeHeartGrab()
    {
        if (!linkTimeActive || linkRushStarted || linkTarget == null || linkTarget.GetIsDead() ||
            !TryStartWeaverTimeHeartGrab(linkTarget))
        {
            return false;
        }

        linkRushStarted = true;
        EndLinkTime();
        StartWeaverTimeCooldown();
        return true;
    }

    // Airborne down+bind starts a lunge that grabs the first enemy it contacts.
    private bool TryStartAirHeartGrab()
    {
        // The air lunge needs the hero in the air, with control, Down held, the cooldown expired,
        // no link time, and none of the other moves running.
        if (!IsWeaverEquipped() || hero == null || heroBody == null || input == null ||
            input.inputActions == null || heartGrabActive || hero.cState.onGround ||
            hero.controlReqlinquished || linkTimeActive || !input.inputActions.Down.IsPressed ||
            Time.unscaledTime < heartGrabCooldownUntil ||
            !CanStartHeartGrab())
        {
            return false;
        }

        WeaverCrestPlugin.ModLog.LogInfo("Heart grab: air lunge started.");
        // A null target tells PlayHeartGrab to run the antic and lunge and find its victim by
        // contact.
        heartGrabRoutine = StartCoroutine(PlayHeartGrab(null));
        return true;
    }

    // Starts a leap at the enemy chosen during Weaver Time.
    internal bool TryStartWeaverTimeHeartGrab(HealthManager target)
    {
        // Starts a leap at a specific enemy. It skips the air, Down and cooldown checks that the
        // air lunge uses, but the target must still be eligible.
        if (!WeaverFeatures.HeartGrab ||
            !IsWeaverEquipped() || hero == null || heroBody == null || heartGrabActive ||
            !IsWeaverAttackTargetEligible(target))
        {
            return false;
        }

        WeaverCrestPlugin.ModLog.LogInfo("Heart grab: Weaver Time leap at '" + target.gameObject.name + "'.");
        heartGrabRoutine = StartCoroutine(PlayHeartGrab(target));
        return true;
    }

    private bool CanStartHeartGrab()
    {
        // Returns false while any other scripted move is running, or while the hero is dead,
        // respawning or transitioning. The caller has to check that hero is non-null.
        return !executionActive && !finalExecutionActive && !airSpinActive && !downDiveActive &&
               !counterGuardActive && !crossSlashSkillActive && !phantomDiveActive &&
               !brutalSmashActive && !sprintExecActive && !dashRushActive && !chargedWhipActive &&
               !weaverBackstepActive &&
               !sceneTransitionCleanupInProgress && !hero.cState.dead &&
               !hero.cState.hazardDeath && !hero.cState.hazardRespawning &&
               !hero.cState.transitioning;
    }

    /// <summary>
    /// Runs one complete heart grab from antic to release. Any yield break leaves through the
    /// finally block, which gives back the speed scale, the locks and hero control.
    /// </summary>
    private IEnumerator PlayHeartGrab(HealthManager forcedTarget)
    {
        // ownedTimeScale is set only after AcquirePlayerSpeedScale, so the finally block releases
        // the scale only if this coroutine took it.
        bool ownedTimeScale = false;
        try
        {
            BeginHeartGrabControl();
            StartPhantomDiveCooldown();
            // Random.Range with int bounds excludes the upper bound, so any clip in the array can
            // be picked.
            PlayHornetSound(hornetVoiceClips[UnityEngine.Random.Range(0, hornetVoiceClips.Length)]);
            // The scene handle is stored so IsHeartGrabRuntimeValid can detect a scene change
            // partway through the grab.
            heartGrabScene = hero.gameObject.scene.handle;
            heartGrabActive = true;
            AcquirePlayerSpeedScale("WeaverCrest", heartGrabTimeScale);
            ownedTimeScale = true;
            heartGrabBody.SetFrameIndex("grab", 0, 0f);

            HealthManager target = forcedTarget;
            // The travel direction and speed before contact are saved because the airborne impact
            // setup below overrides them temporarily.
            Vector2 travelBeforeContact = heartGrabTravelDirection;
            float travelSpeedBeforeContact = heartGrabTravelSpeed;
            if (target == null)
            {
                // Four antic frames, each about 1/38 s, play before the lunge.
                yield return PlayHeartGrabAntic(1f / 38f);
                if (!IsHeartGrabRuntimeValid())
                {
                    yield break;
                }
                HeartGrabTravelResult travel = new();
                yield return HeartGrabLunge(travel);
                // A lunge that misses leaves the target null.
                target = travel.Target;
            }
            else
            {
                yield return HeartGrabLeapToTarget(target);
            }

            // A missed lunge leaves target null, and this check ends the grab in that case.
            if (!WeaverAttackQueries.IsAliveInActiveScene(target))
            {
                WeaverLog.Info("Heart grab action", "target invalid before release");
                yield break;
            }

            bool lethalFinisher = WeaverCrestPlugin.HeartGrabLethalFinisher.Value;
            // Carrying the victim down is only used when the lethal finisher setting is on and the
            // ray probe finds no ground under the victim.
            bool impactAirborne = lethalFinisher && IsHeartGrabVictimAirborne(target);
            if (impactAirborne)
            {
                // During BeginCounterGuardVictim the travel is presented as a straight downward
                // lunge at full speed. The saved values are restored right after.
                heartGrabTravelDirection = Vector2.down;
                heartGrabTravelSpeed = LungeSpeedSetting;
            }
            BeginCounterGuardVictim(target);
            heartGrabTravelDirection = travelBeforeContact;
            heartGrabTravelSpeed = travelSpeedBeforeContact;
            // If restraining failed, counterGuardVictim stays null and the grab is abandoned
            // before any hit.
            if (counterGuardVictim == null)
            {
                WeaverLog.Info("Heart grab action", "victim could not receive its restrained pose");
                yield break;
            }
            BeginHeartGrabVictim(target);
            HoldHeartGrabVictim(target);

            if (impactAirborne)
            {
                yield return CarryHeartGrabVictimToGround(target);
                if (!IsHeartGrabRuntimeValid() || !WeaverAttackQueries.IsAliveInActiveScene(target))
                {
                    yield break;
                }
                HoldHeartGrabVictim(target);
            }

            // Nail damage multipliers for the three bind hits, which grow from the slam to the
            // final surge.
            float slamMultiplier = 1f;
            float strongMultiplier = 1.6f;
            float heavyMultiplier = 2.8f;
            bool finalHit = lethalFinisher;

            // On this first bind phase the victim is pinned only in the airborne case; a grounded
            // victim is left where it stands.
            yield return PlayHeartGrabSequence("bind", 23, 41f / 60f, target, impactAirborne, 0);
            if (!IsHeartGrabRuntimeValid())
            {
                yield break;
            }
            WeaverLog.Info("Heart grab action", "bind Hit 1: jaw slam");
            ApplyHeartGrabHit(target, slamMultiplier, false, true);
            if (!IsHeartGrabRuntimeValid())
            {
                yield break;
            }
            SpawnHeartGrabSilkSpray(target);
            SpawnCounterMechanicalLocks();

            // Starting at frame 4 leaves 19 frames, 4 to 22, spread over 18/60 s. Halfway through,
            // progress 0.5 gives floor(9.5) = 9, so frame 13 is shown.
            yield return PlayHeartGrabSequence("bind", 23, 18f / 60f, target, true, 4);
            if (!IsHeartGrabRuntimeValid())
            {
                yield break;
            }
            WeaverLog.Info("Heart grab action", "bind Hit 2: jaw grinds to lock");
            ApplyHeartGrabHit(target, strongMultiplier, false, true);
            if (!IsHeartGrabRuntimeValid())
            {
                yield break;
            }

            // Two struggle phases, about 2.07 s each, before the last pressure hit.
            yield return PlayHeartGrabStruggles(target);
            if (!IsHeartGrabRuntimeValid())
            {
                yield break;
            }

            yield return PlayHeartGrabSequence("bind", 23, 15f / 60f, target, true, 11);
            if (!IsHeartGrabRuntimeValid())
            {
                yield break;
            }
            WeaverLog.Info("Heart grab action", "bind Hit 3: final pressure surge");
            ApplyHeartGrabHit(target, heavyMultiplier, false, true);
            if (!IsHeartGrabRuntimeValid())
            {
                yield break;
            }
            // The mechanical locks stop here after the third hit. The finally block cancels them
            // again in case an earlier exit skipped this.
            StopCounterMechanicalLocks();

            // Attack and recoil state flags are cleared so the hero's own attack and recoil
            // handling does not run during the pull.
            if (target != null && hero != null)
            {
                hero.cState.attackingLeft = false;
                hero.cState.attackingRight = false;
                hero.cState.attackingUp = false;
                hero.cState.attackingDown = false;
                hero.cState.recoilingLeft = false;
                hero.cState.recoilingRight = false;
            }

            BeginHeartGrabVictim(target);
            yield return PlayHeartGrabPull(target);
            if (!IsHeartGrabRuntimeValid())
            {
                yield break;
            }

            // The release animation is not pinned to the victim. After it ends the victim is let
            // go and either the payload or the heart crush follows, depending on the finisher
            // setting.
            yield return PlayHeartGrabSequence("release", 31, 38f / 60f, null, false, 0);
            ReleaseCounterGuardVictim();
            if (finalHit)
            {
                yield return ApplyHeartGrabPayload(target);
                yield return WaitHeartGrab(0.1f, null);
            }
            else
            {
                // In the non-lethal path the heart crush gives the silk reward instead of dealing
                // a final hit.
                CrushHeartGrabHeart();
                WeaverLog.Info("Heart grab action", "hook returned before non-lethal final hit");
            }
        }
        finally
        {
            // Release happens in this order: speed scale, locks, then hero control. The active
            // flag is cleared last.
            if (ownedTimeScale)
            {
                ReleasePlayerSpeedScale("WeaverCrest");
            }
            CancelCounterMechanicalLocks();
            EndHeartGrabControl();
            heartGrabActive = false;
            heartGrabRoutine = null;
        }
    }

    /// <summary>
    /// Takes over the hero for the grab: it cancels any attack, takes control only if the hero
    /// still had it, turns off gravity, stops movement, and claims animation control.
    /// </summary>
    private void BeginHeartGrabControl()
    {
        hero.CancelAttack();
        ClearSuppressedAttackQueue();
        if (!hero.controlReqlinquished)
        {
            // The permission flag is true only around RelinquishControl, and the inner finally
            // clears it even if that call throws.
            scriptedSkillControlChangeAllowed = true;
            try
            {
                hero.RelinquishControl();
            }
            finally
            {
                scriptedSkillControlChangeAllowed = false;
            }
            // Remembered so EndHeartGrabControl only gives control back when this grab was the one
            // that took it.
            heartGrabRelinquishedControl = true;
        }
        heartGrabOriginalGravity = heroBody.gravityScale;
        heartGrabGravityHeld = true;
        hero.AffectedByGravity(false);
        heroBody.linearVelocity = Vector2.zero;
        heartGrabAnimationControlVersion = AcquireWeaverAnimationControl();
        // The imported body is given the hero's current facing as +1 or -1.
        heartGrabBody = new WeaverImportedHornetBody(hero, hero.cState.facingRight ? 1f : -1f,
            "WeaverCrest.Assets.Imported.HeartGrab.");
        // Max keeps a longer invulnerability window that is already running and only raises
        // shorter ones to 8 steps.
        hero.cState.downspikeInvulnerabilitySteps = Mathf.Max(hero.cState.downspikeInvulnerabilitySteps, 8);
    }

    /// <summary>
    /// Undoes BeginHeartGrabControl. Each step is guarded by its own flag or version, so a second
    /// call skips the body, animation, gravity and control restores. The attack cooldown and
    /// CancelAttack still run whenever hero exists.
    /// </summary>
    private void EndHeartGrabControl()
    {
        if (heartGrabBody != null)
        {
            heartGrabBody.Dispose();
            heartGrabBody = null;
        }

        if (heartGrabAnimationControlVersion >= 0 && hero != null)
        {
            ReleaseWeaverAnimationControl(heartGrabAnimationControlVersion);
            heartGrabAnimationControlVersion = -1;
        }
        if (hero != null)
        {
            if (heartGrabGravityHeld)
            {
                hero.AffectedByGravity(true);
                // The saved gravity scale is written back only when the current scale is at or
                // below EffectDepthStep. A higher scale already set elsewhere is kept.
                if (heroBody != null && heroBody.gravityScale <= EffectDepthStep)
                {
                    heroBody.gravityScale = heartGrabOriginalGravity;
                }
            }
            if (heartGrabRelinquishedControl)
            {
                hero.RegainControl();
            }
            // A short attack cooldown is set through reflection so a held attack input does not
            // fire the instant control returns.
            AttackCooldownField.SetValue(hero, 0.1f);
            hero.CancelAttack();
        }

        heartGrabGravityHeld = false;
        heartGrabRelinquishedControl = false;
        heartGrabScene = -1;
    }

    /// <summary>
    /// Gravity scale is forced to zero again each frame while held, because other code can change
    /// it during the grab.
    /// </summary>
    private void HoldHeartGrabGravity()
    {
        if (heartGrabGravityHeld && heroBody != null)
        {
            heroBody.gravityScale = 0f;
        }
    }

    private bool IsHeartGrabRuntimeValid()
    {
        // A grab stays valid only while it is active, the hero and body exist, the crest is
        // equipped, and the hero is alive and not transitioning, in the same scene it started in.
        return heartGrabActive && hero != null && heroBody != null && IsWeaverEquipped() &&
               !sceneTransitionCleanupInProgress && !hero.cState.dead && !hero.cState.hazardDeath &&
               !hero.cState.transitioning &&
               hero.gameObject.scene.handle == heartGrabScene;
    }

    private IEnumerator PlayHeartGrabAntic(float frameSeconds)
    {
        // Once validity fails, every remaining frame loop exits at once, so the antic ends in the
        // same frame.
        for (int frame = 0; frame < 4; frame++)
        {
            float elapsed = 0f;
            while (elapsed < frameSeconds && IsHeartGrabRuntimeValid())
            {
                elapsed += Time.deltaTime;
                heartGrabBody.SetFrameIndex("grab", frame, 0f);
                HoldHeartGrabGravity();
                heroBody.linearVelocity = Vector2.zero;
                yield return null;
            }
        }
    }

    private float GetHeartGrabPounceAngle(Vector2 direction)
    {
        float facing = hero.cState.facingRight ? 1f : -1f;
        // The absolute x makes the angle relative to the facing side, and the sign of facing
        // mirrors it. Facing left with direction (-0.5, -0.5): atan2(-0.5, 0.5) is -45 degrees,
        // times -1 gives 45.
        return facing * Mathf.Atan2(direction.y, Mathf.Abs(direction.x)) * Mathf.Rad2Deg;
    }

    // The lunge stops on enemy contact, on landing, or at terrain.
    private IEnumerator HeartGrabLunge(HeartGrabTravelResult result)
    {
        // Sets up a straight downward-forward lunge. The configured angle is clamped to 0–80
        // degrees below horizontal; at 30 degrees the direction is (facing × 0.866, -0.5).
        float facing = hero.cState.facingRight ? 1f : -1f;
        float radians = Mathf.Clamp(WeaverCrestPlugin.HeartGrabLungeAngle.Value, 0f, 80f) * Mathf.Deg2Rad;
        Vector2 direction = new(facing * Mathf.Cos(radians), -Mathf.Sin(radians));
        float speed = LungeSpeedSetting;
        // The time limit is derived from a fixed maximum distance, so a faster speed shortens the
        // lunge but does not lengthen it.
        float maxTime = HeartGrabLungeMaxDistance / speed;
        heartGrabTravelDirection = direction;
        heartGrabTravelSpeed = speed;

        float elapsed = 0f;
        while (elapsed < maxTime && IsHeartGrabRuntimeValid())
        {
            elapsed += Time.deltaTime;
            heartGrabBody.SetFrameIndex("grab", 4, GetHeartGrabPounceAngle(direction));
            HoldHeartGrabGravity();
            heroBody.linearVelocity = direction * speed;
            // Contact is checked before ground and terrain, so an enemy touched in the same frame
            // as landing is still grabbed.
            HealthManager caught = FindHeartGrabContact();
            if (caught != null)
            {
                result.Target = caught;
                heroBody.linearVelocity = Vector2.zero;
                yield break;
            }
            // Landing or a wall ahead ends the lunge with no target, and result.Target stays null.
            if (hero.cState.onGround || IsHeartGrabBlockedByTerrain(direction))
            {
                yield break;
            }
            yield return null;
        }
    }

    // Leaps toward the target until close enough to grab it.
    private IEnumerator HeartGrabLeapToTarget(HealthManager target)
    {
        // Chases the moving target point at 80% of lunge speed, with a time limit derived from the
        // leap distance.
        float speed = LungeSpeedSetting * 0.8f;
        float maxTime = HeartGrabLeapMaxDistance / speed;
        heartGrabTravelSpeed = speed;
        float elapsed = 0f;
        while (elapsed < maxTime && IsHeartGrabRuntimeValid() && IsWeaverAttackTargetEligible(target))
        {
            elapsed += Time.deltaTime;
            Vector2 from = heroBody.position;
            Vector2 to = target.TargetPoint;
            Vector2 delta = to - from;
            // Stops once the hero body is within grab reach of the target point. The caller then
            // checks the target again before restraining it.
            if (delta.magnitude <= HeartGrabReach)
            {
                heroBody.linearVelocity = Vector2.zero;
                yield break;
            }
            Vector2 direction = delta.normalized;
            // Facing changes only when the horizontal part is clearly non-zero; a nearly vertical
            // leap keeps the current facing.
            if (direction.x > CrossSlashSkillCaptureScanInterval)
            {
                hero.FaceRight();
            }
            else if (direction.x < -0.05f)
            {
                hero.FaceLeft();
            }
            heartGrabBody.SetFrameIndex("grab", 4, GetHeartGrabPounceAngle(direction));
            HoldHeartGrabGravity();
            heartGrabTravelDirection = direction;
            heroBody.linearVelocity = direction * speed;
            yield return null;
        }
        // Reached on timeout, invalid state or an ineligible target. The velocity is zeroed so the
        // hero does not keep drifting.
        if (heroBody != null)
        {
            heroBody.linearVelocity = Vector2.zero;
        }
    }

    /// <summary>
    /// The configured lunge speed is clamped between 20 and the cross slash maximum slam speed.
    /// </summary>
    private static float LungeSpeedSetting =>
        Mathf.Clamp(WeaverCrestPlugin.HeartGrabLungeSpeed.Value, 20f, CrossSlashSkillSlamMaxSpeed);

    private bool IsHeartGrabVictimAirborne(HealthManager victim)
    {
        // A victim counts as airborne when a downward ray from its target point, as long as its
        // bottom extent plus extra, hits no non-trigger terrain.
        float bottom = ComputeCounterRiposteBottomExtent(victim);
        return !Helper.IsRayHittingNoTriggers(
            victim.TargetPoint, Vector2.down, bottom + HeartGrabVictimGroundProbeExtra,
            HeartGrabVictimTerrainMask, out _);
    }

    /// <summary>
    /// Carries a restrained airborne victim down with the hero pinned to it, then hands the victim
    /// back to its own physics at the landing point.
    /// </summary>
    private IEnumerator CarryHeartGrabVictimToGround(HealthManager victim)
    {
        CounterGuardVictim held = counterGuardVictim;
        // The carry only runs when the restrained record still belongs to this victim and has its
        // body and root.
        if (!heartGrabActive || held == null || held.Victim != victim ||
            held.Body == null || held.Root == null)
        {
            yield break;
        }

        BeginHeartGrabDiveSource();
        float falling = HeartGrabVictimDescentSpeed;
        // The hero's maximum fall speed is set through reflection to the descent speed, the same
        // value used to build the victim velocity below.
        MaxFallVelocityField.SetValue(hero, falling);
        Vector2 velocity = Vector2.down * falling;
        HeartGrabHeldAirbornePuppet airborne = new(
            held.Root, held.Body, slashClips, heartGrabWindClip);
        airborne.IgnoreHeroTriggers(hero);
        float controlledStraightenedX = airborne.RotationZ;
        float carriedGroundOffset = Mathf.Max(0f, held.GroundedBottomOffset);
        try
        {
            hero.AffectedByGravity(false);
            while (IsHeartGrabRuntimeValid() && IsHeartGrabVictimAirborne(victim))
            {
                // The step is capped at 0.02 s, so a larger fixed timestep cannot make one step
                // jump too far.
                float physicsDelta = Mathf.Min(Time.fixedDeltaTime, 0.02f);
                float step = falling * physicsDelta;
                // Downward speed grows by falling × dt on every step. With dt 0.02 the velocity
                // goes from -falling to -1.02 × falling after the first step.
                Vector2 gravityVelocity = velocity + Vector2.down * step;
                if (!TryMoveCounterGuardVictim(
                        victim, held, gravityVelocity, physicsDelta, out _))
                {
                    // If the victim cannot be moved, the loop stops and the finally block does the
                    // landing handoff.
                    break;
                }
                held.Body.linearVelocity = gravityVelocity;
                HoldHeartGrabVictim(victim);
                MaintainCounterVictimPose(false);
                ApplyHeartGrabVictimStructuralLocks(held);
                BeginHeartGrabDiveSource();
                // Waiting for FixedUpdate keeps each manual move in step with the physics
                // simulation.
                yield return new WaitForFixedUpdate();
                velocity = gravityVelocity;
            }
        }
        finally
        {
            // The puppet is disposed only while the held root still exists.
            if (held.Root != null)
            {
                airborne.Dispose();
            }
            if (hero != null || heroBody != null)
            {
                BeginHeartGrabDiveSource();
                held = counterGuardVictim;
                if (held != null && held.Victim == victim && held.Body != null &&
                    heartGrabActive && IsWeaverAttackTargetEligible(victim))
                {
                    // The impact point is the body position shifted by the grounded bottom offset
                    // (never negative) minus the height of the target point above the hero.
                    Vector2 impactPosition = held.Body.position +
                        new Vector2(
                            0f,
                            Mathf.Max(0f, held.GroundedBottomOffset) -
                            CounterHeldTargetPointAboveHero);
                    // DeltaAngle brings the rotation captured at carry start into the range -180
                    // to 180.
                    float impactAngle = Mathf.DeltaAngle(0f, controlledStraightenedX);
                    Vector2 impactVelocity =
                        new(0f, -falling - Physics2D.gravity.y * Time.fixedDeltaTime);
                    BeginCounterGuardVictim(victim, impactPosition, impactAngle,
                        held.Body.transform.localScale.x, false, impactVelocity);
                    held = counterGuardVictim;
                    if (held != null && held.Body != null)
                    {
                        held.StraightenVelocity = impactVelocity;
                    }
                    // Only the hero's y is snapped to the impact height; x and z are kept.
                    hero.transform.position = new Vector3(
                        hero.transform.position.x,
                        impactPosition.y,
                        hero.transform.position.z);
                    heroBody.linearVelocity = new Vector2(0f, -falling);
                    hero.AffectedByGravity(true);
                    // If gravity scale is still near zero, it is set to the normal hero gravity so
                    // the hero falls after the handoff.
                    if (heroBody.gravityScale <= Mathf.Epsilon)
                    {
                        heroBody.gravityScale = WeaverKnightBackstepSourcePhysics.NormalHeroGravity;
                    }
                    hero.DoAttack();
                    WeaverLog.Info(
                        "Heart grab action",
                        carriedGroundOffset <= Mathf.Epsilon
                            ? "carried bind airborne: enemy's own physics completes the fall"
                            : $"carried bind landed/protected: restoring statics after true grounded bottom y{carriedGroundOffset:0.###}");
                }
                else
                {
                    WeaverLog.Info(
                        "Heart grab action",
                        "carried-fall recovery skipped: victim kill or stale handoff owns the Hero");
                }
            }
        }
    }

    private RunEffects SpawnHeartGrabSlideDust(CounterGuardVictim held, Vector2 centre, float bottom)
    {
        // Spawns run dust at the victim's feet and attaches it to the victim. Returns null if
        // there is no prefab, no held root, or the pool spawn fails.
        if (hero.runEffectPrefab == null || held == null || held.Root == null)
        {
            return null;
        }

        Collider2D heroCollider = hero.GetComponent<Collider2D>();
        // Without a collider, a fixed 1.1 offset stands in for the distance from the hero's origin
        // to its feet.
        float feetOffset = heroCollider != null
            ? hero.transform.position.y - heroCollider.bounds.min.y + Physics2D.defaultContactOffset
            : 1.1f;
        RunEffects dust = hero.runEffectPrefab.Spawn<RunEffects>();
        if (dust == null)
        {
            return null;
        }

        // The dust is started while parented to the hero, then moved under the victim root so it
        // follows the victim. Passing true keeps its world position each time.
        dust.transform.SetParent(hero.transform, true);
        dust.transform.position = new Vector3(centre.x, centre.y - bottom + feetOffset, hero.transform.position.z);
        dust.StartEffect(true, false);
        dust.transform.SetParent(held.Root.transform, true);
        foreach (ParticleSystem particles in dust.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (particles.isPlaying)
            {
                // Playing systems get 10 extra particles so a burst is visible at once.
                particles.Emit(10);
            }
        }
        return dust;
    }

    private bool IsHeartGrabBlockedByTerrain(Vector2 direction)
    {
        // A 0.6-unit ray from the hero body along the travel direction against environment layers.
        return Helper.IsRayHittingNoTriggers(heroBody.position, direction, 0.6f, GlideCrestCache.EnvironmentLayerMask);
    }

    private HealthManager FindHeartGrabContact()
    {
        // Returns the first eligible enemy inside grab reach, in the order the overlap query gives
        // them.
        foreach (Collider2D contact in WeaverAttackQueries.OverlapCircleAll(
                     heroBody.position, HeartGrabReach, -5, float.NegativeInfinity, float.PositiveInfinity,
                     "FindHeartGrabContact"))
        {
            // Skipped: disabled or inactive colliders, layers air spin cannot hit, the hero's own
            // children, colliders off the hero plane, and charmed sources.
            if (contact == null || !contact.enabled || !contact.gameObject.activeInHierarchy ||
                !IsAirSpinHittableLayer(contact.gameObject) ||
                contact.transform.IsChildOf(hero.transform) ||
                !contact.transform.IsOnHeroPlane() ||
                WeaverNeedolinCharm.IsCharmedSource(contact.gameObject))
            {
                continue;
            }

            if (TryGetWeaverAttackTarget(contact, out HealthManager target) &&
                IsWeaverAttackTargetEligible(target))
            {
                return target;
            }
        }

        return null;
    }

    private IEnumerator PlayHeartGrabSequence(string sequence, int frames, float seconds,
        HealthManager victim, bool pinToVictim, int firstFrame)
    {
        // Maps elapsed time onto frames firstFrame to frames-1. count is at least 1, and Max(0.01)
        // keeps a zero duration from dividing by zero.
        int count = Mathf.Max(1, frames - firstFrame);
        float elapsed = 0f;
        while (elapsed < seconds && IsHeartGrabRuntimeValid())
        {
            elapsed += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, seconds));
            heartGrabBody.SetFrameIndex(sequence,
                firstFrame + Mathf.Min(count - 1, Mathf.FloorToInt(progress * count)), 0f);
            HoldHeartGrabGravity();
            heroBody.linearVelocity = Vector2.zero;
            // The hero is pinned to the victim only while the victim is still eligible. After it
            // dies the animation finishes without pinning.
            if (pinToVictim && IsWeaverAttackTargetEligible(victim))
            {
                HoldHeartGrabVictim(victim);
            }
            MaintainCounterVictimStunPose();
            yield return null;
        }
    }

    private IEnumerator PlayHeartGrabStruggles(HealthManager victim)
    {
        // Two impulses play "struggle1" and then "struggle2", each holding its first frame for
        // 124/60 s with the victim pinned.
        for (int impulse = 0; impulse < 2; impulse++)
        {
            float elapsed = 0f;
            while (elapsed < 124f / 60f && IsHeartGrabRuntimeValid())
            {
                elapsed += Time.deltaTime;
                heartGrabBody.SetFrameIndex("struggle" + (impulse + 1).ToString(), 0, 0f);
                HoldHeartGrabGravity();
                heroBody.linearVelocity = Vector2.zero;
                HoldHeartGrabVictim(victim);
                MaintainCounterVictimStunPose();
                yield return null;
            }
        }
    }

    /// <summary>
    /// Puts the hero behind the victim's target point on the side it is on, using the configured
    /// back and up offsets. A tie in x counts as right.
    /// </summary>
    private void HoldHeartGrabVictim(HealthManager victim)
    {
        Vector2 anchor = victim.TargetPoint;
        float side = anchor.x >= hero.transform.position.x ? 1f : -1f;
        if (side > 0f)
        {
            hero.FaceRight();
        }
        else
        {
            hero.FaceLeft();
        }

        Vector2 heroPosition = anchor + new Vector2(
            -side * WeaverCrestPlugin.HeartGrabHoldOffsetBack.Value,
            WeaverCrestPlugin.HeartGrabHoldOffsetUp.Value);
        // Both the rigidbody and the transform are set so the new position takes effect this
        // frame, not only after the next physics step.
        heroBody.position = heroPosition;
        hero.transform.position = new Vector3(heroPosition.x, heroPosition.y, hero.transform.position.z);
        CounterGuardVictim held = counterGuardVictim;
        if (held != null)
        {
            // The victim's suppression is enforced again and its velocity zeroed every call, so it
            // cannot slide out of the hold.
            EnforceCounterGuardVictimSuppression(held);
            if (held.Body != null)
            {
                held.Body.linearVelocity = Vector2.zero;
            }
        }
    }

    private IEnumerator PlayHeartGrabPull(HealthManager victim)
    {
        float elapsed = 0f;
        float duration = WeaverCrestPlugin.HeartGrabPullDuration.Value;
        // Facing is read once at the start, so the pull direction stays the same even if facing
        // changes during the pull.
        float facing = hero.cState.facingRight ? 1f : -1f;
        Vector2 backward = new(-facing, 0.2f);
        while (elapsed < duration && IsHeartGrabRuntimeValid())
        {
            elapsed += Time.deltaTime;
            HoldHeartGrabVictim(victim);
            // Each frame the hero is first snapped to the hold position, then MovePosition moves
            // it back and slightly up by the configured distance × dt.
            heroBody.MovePosition((Vector2)hero.transform.position +
                backward.normalized * WeaverCrestPlugin.HeartGrabPullDistance.Value * Time.deltaTime);
            yield return null;
        }
    }

    private IEnumerator WaitHeartGrab(float seconds, HealthManager victim)
    {
        float elapsed = 0f;
        // A plain timed wait that keeps gravity held, the hero still, and the victim stunned.
        while (elapsed < seconds && IsHeartGrabRuntimeValid())
        {
            elapsed += Time.deltaTime;
            HoldHeartGrabGravity();
            heroBody.linearVelocity = Vector2.zero;
            MaintainCounterVictimStunPose();
            yield return null;
        }
    }

    private IEnumerator ApplyHeartGrabPayload(HealthManager victim)
    {
        yield break;
    }

    private void ApplyHeartGrabHit(HealthManager victim, float nailMultiplier,
        bool finalHit, bool nonLethal)
    {
        // Damage is the nail damage times the multiplier, rounded, never below 1. With 13 nail
        // damage, 1.6 gives 21 and 2.8 gives 36.
        HitInstance hit = new()
        {
            Source = hero.gameObject,
            IsFirstHit = false,
            // Needle upgrades scale the damage through the nail damage multiplier.
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            IsUsingNeedleDamageMult = true,
            DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
            DamageDealt = Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage * nailMultiplier)),
            Direction = hero.cState.facingRight ? 0f : CounterThrowArcDegrees,
            MagnitudeMultiplier = 0f,
            Multiplier = 1f,
            IgnoreInvulnerable = true,
            HitEffectsType = finalHit
                ? EnemyHitEffectsProfile.EffectsTypes.Full
                : EnemyHitEffectsProfile.EffectsTypes.Minimal,
            ForceNotWeakHit = true,
            StunDamage = finalHit ? 1f : 0.35f,
            NonLethal = nonLethal,
            SilkGeneration = HitSilkGeneration.None,
            IsHeroDamage = true,
            IsNailTag = true
        };
        // Bypass the guard object's own hit block while still going through
        // the complete HealthManager.Hit path.
        ScriptedHeavyHitInProgress = true;
        UnblockableSkillHitInProgress = true;
        // Both flags are reset in finally, so an exception thrown inside Hit cannot leave them
        // set.
        try
        {
            victim.Hit(hit);
        }
        finally
        {
            UnblockableSkillHitInProgress = false;
            ScriptedHeavyHitInProgress = false;
        }
    }

    // Spawns a silk stream from the victim's target point.
    private void SpawnHeartGrabSilkSpray(HealthManager victim)
    {
        if (victim == null)
        {
            return;
        }

        Vector2 point = victim.TargetPoint;
        // The stream starts at the target point, with z offset from the victim's depth by
        // CrossSlashSkillCaptureScanInterval.
        Vector3 origin = new(point.x, point.y, victim.transform.position.z - CrossSlashSkillCaptureScanInterval);
        // The side flag is true when the hero stands to the right of the victim.
        SpawnPhantomSilkStream(origin, hero.transform.position.x > point.x, false);
    }

    private void CrushHeartGrabHeart()
    {
        // The crush effect is placed 0.5 units ahead of the hero's facing side and 0.55 units up.
        Vector2 position = (Vector2)hero.transform.position +
            new Vector2(hero.cState.facingRight ? 0.5f : -0.5f, 0.55f);
        StartCoroutine(AnimateHeartGrabCrush(position));
        if (hero != null)
        {
            // The silk reward is added right away, in the same call that starts the crush effect.
            hero.AddSilk(HeartGrabSilkReward, true);
        }
        WeaverCrestPlugin.ModLog.LogInfo("Heart grab: crushed the heart for " + HeartGrabSilkReward + " silk.");
    }

    private IEnumerator AnimateHeartGrabCrush(Vector2 position)
    {
        yield return null;
    }

    /// <summary>
    /// Stops the grab from outside. Stopping the coroutine does not run its finally block here, so
    /// while the grab is marked active this repeats its release steps and also ends the victim stun
    /// pose.
    /// </summary>
    private void CancelHeartGrab()
    {
        if (heartGrabRoutine != null)
        {
            StopCoroutine(heartGrabRoutine);
            heartGrabRoutine = null;
        }
        if (heartGrabActive)
        {
            EndCounterVictimStunPose();
            ReleaseCounterGuardVictim();
            ReleasePlayerSpeedScale("WeaverCrest");
            CancelCounterMechanicalLocks();
            EndHeartGrabControl();
            heartGrabActive = false;
        }
        // The bind latch is cleared on every cancel, so the next grab needs a fresh press.
        heartGrabBindHeld = false;
    }
}
