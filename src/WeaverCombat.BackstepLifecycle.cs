/*
 * Handles the backstep from the moment its motion is running until it ends, along with the
 * replacement body sprite shown while it plays and the input, target and landing-point logic for
 * the blink. Ending goes through CompleteWeaverBackstep, which calls CancelWeaverBackstep with
 * completedNormally set; any other interruption calls CancelWeaverBackstep directly.
 * CancelWeaverBackstep resets the shared backstep fields and either hands the body visual to a
 * short recovery animation or removes it. MaintainWeaverBackstepBodyVisual then plays the recovery
 * frames and may start a buffered re-entry backstep when they finish. Generation counters let
 * delayed coroutines see when a newer backstep or cancel has replaced them, so they do nothing.
 * The blink half checks input and silk, finds a target and a spot behind it, and only then starts
 * the PlayBlink coroutine.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Lengthens the planned backstep while Dash stays held, up to
        /// weaverBackstepMaximumDistance. Growth stops during link time, once a forward dash is
        /// buffered, or once the target reaches the maximum. The target is base plus held time
        /// times speed times the extension factor. For example, with base 2, a hold term of 0.5 and
        /// a maximum of 2.4, the target is min(2.4, 2.5) = 2.4. At speed 10 the duration becomes
        /// 0.24.
        /// </summary>
        private void ExtendWeaverBackstepWhileDashHeld(float step)
        {
            if (linkTimeActive || input == null || !input.inputActions.Dash.IsPressed
                || weaverBackstepForwardDashBuffered
                || weaverBackstepTargetDistance >= weaverBackstepMaximumDistance)
            {
                return;
            }

            // Hold time only builds up on calls that get past the guard above. A negative step is
            // ignored, so the target never shrinks because of a backwards time step.
            weaverBackstepHoldElapsed += Mathf.Max(0f, step);
            // The base distance is at most 3.2 units and never more than the maximum distance.
            float baseDistance = Mathf.Min(weaverBackstepMaximumDistance, WeaverBackstepBaseDistance);
            float holdDistance = weaverBackstepHoldElapsed * weaverBackstepSpeed * WeaverBackstepHoldExtensionSpeedFactor;
            float target = Mathf.Min(weaverBackstepMaximumDistance,
                baseDistance + holdDistance);
            // The target only grows. A shorter result leaves both distance and duration as they
            // are.
            if (target <= weaverBackstepTargetDistance)
            {
                return;
            }

            weaverBackstepTargetDistance = target;
            // Duration is recomputed so the speed stays the same over the longer distance. The
            // 0.01 floor prevents a division by zero when the speed is zero.
            weaverBackstepDuration = weaverBackstepTargetDistance
                / Mathf.Max(0.01f, weaverBackstepSpeed);
        }

        /// <summary>
        /// While link time has the backstep waiting to land, this moves the hero along the backstep
        /// using unscaled time at 35% rate. The hero is placed directly each call. Without this,
        /// the backstep would freeze or run at the slowed game speed. For example, an unscaled
        /// delta of 0.02 adds 0.007 to the motion clock.
        /// </summary>
        private void TickWeaverBackstepRealtimeDuringLinkTime()
        {
            if (!weaverBackstepActive || !linkTimeActive || !linkAwaitingLanding)
            {
                return;
            }
            if (!IsWeaverBackstepRuntimeValid())
            {
                CancelWeaverBackstep();
                return;
            }

            // Clamping the real delta stops one long frame from jumping the backstep forward by a
            // large amount.
            float realtimeStep = Mathf.Clamp(Time.unscaledDeltaTime,
                0f, CrossSlashSkillCaptureScanInterval);
            weaverBackstepMotionElapsed = Mathf.Min(weaverBackstepDuration,
                weaverBackstepMotionElapsed + realtimeStep * 0.35f);
            float elapsed = weaverBackstepMotionElapsed;
            float progress = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, weaverBackstepDuration));
            // Progress is measured along the backstep direction from the start X and floored at
            // zero. If the hero has been pushed backwards, the step makes up the gap instead of
            // moving them further back.
            float currentAlongTarget = (heroBody.position.x - weaverBackstepStartX)
                * weaverBackstepDirection;
            currentAlongTarget = Mathf.Max(0f, currentAlongTarget);
            float desiredAlongTarget = weaverBackstepTargetDistance
                * EvaluateWeaverBackstepTravelProgress(progress);
            // The step is the distance still needed to reach the eased target for this progress.
            // It is capped by what remains of the total distance, so the hero never overshoots the
            // target.
            float frameStep = Mathf.Max(0f, desiredAlongTarget - currentAlongTarget);
            float remainingDistance = Mathf.Max(0f,
                weaverBackstepTargetDistance - currentAlongTarget);
            frameStep = Mathf.Min(frameStep, remainingDistance);
            // Wall probe in the travel direction. Its length is never below the
            // HeartGrabLeapAnticFrameSeconds value, so a tiny step still detects a wall just
            // ahead. A hit ends the backstep as a cancel, not a completion.
            if (frameStep > 0.0001f && Helper.IsRayHittingNoTriggers(
                heroBody.position, Vector2.right * weaverBackstepDirection,
                Mathf.Max(HeartGrabLeapAnticFrameSeconds, frameStep),
                GlideCrestCache.EnvironmentLayerMask))
            {
                CancelWeaverBackstep();
                return;
            }

            // Y is set absolutely from the start height, not added to the current height. Because
            // the hop curve returns to 0 at progress 1, the hero lands back at
            // weaverBackstepStartY.
            float hopOffset = weaverBackstepStartY
                + WeaverBackstepHopHeight * EvaluateWeaverBackstepHopProgress(progress);
            Vector2 position = new Vector2(
                heroBody.position.x + weaverBackstepDirection * frameStep,
                hopOffset);
            // Velocity is cleared so physics does not add movement on top of the position set by
            // hand. The transform is updated with the body so the hero's visuals match it at once.
            heroBody.linearVelocity = Vector2.zero;
            heroBody.position = position;
            hero.transform.position = new Vector3(position.x, position.y,
                hero.transform.position.z);
            // Facing is forced back to the facing stored for this backstep if anything turned the
            // hero during the move.
            if (hero.cState.facingRight != weaverBackstepFacingRight)
            {
                if (weaverBackstepFacingRight) hero.FaceRight();
                else hero.FaceLeft();
            }
            UpdateWeaverBackstepTravelVisual(elapsed);
            // Completion fires at full progress, or once the eased target is within 0.01 of the
            // full distance, so a curve ending just under 1 still finishes.
            if (progress >= 1f || weaverBackstepTargetDistance - desiredAlongTarget <= 0.01f)
            {
                CompleteWeaverBackstep();
            }
        }

        /// <summary>
        /// Easing curve that turns time progress in [0,1] into a fraction of the distance. The
        /// first branch speeds up as 0.25p + 2.75p² until the peak progress. The second slows down
        /// from a fixed 0.16 as 0.16 + 1.35d − 0.375d², where d is progress past the peak. For
        /// example, d = 0.4 gives 0.16 + 0.54 − 0.06 = 0.64. The two branches only join smoothly
        /// when the first reaches 0.16 at the peak.
        /// </summary>
        private static float EvaluateWeaverBackstepTravelProgress(float progress)
        {
            progress = Mathf.Clamp01(progress);
            if (progress <= WeaverBackstepPeakSpeedProgress)
            {
                return 0.25f * progress
                    + 2.75f * progress * progress;
            }

            float decelerationProgress = progress - WeaverBackstepPeakSpeedProgress;
            return 0.16f
                + 1.35f * decelerationProgress
                - 0.375f
                    * decelerationProgress * decelerationProgress;
        }

        /// <summary>
        /// Hop height fraction. It rises as a quarter sine from 0 to 1 at the hop peak, then falls
        /// as a quarter cosine back to 0 at progress 1. The hop therefore starts and ends at the
        /// starting height.
        /// </summary>
        private static float EvaluateWeaverBackstepHopProgress(float progress)
        {
            progress = Mathf.Clamp01(progress);
            if (progress <= WeaverBackstepHopPeakProgress)
            {
                return Mathf.Sin(progress / WeaverBackstepHopPeakProgress
                    * Mathf.PI * 0.5f);
            }

            return Mathf.Cos((progress - WeaverBackstepHopPeakProgress)
                / (1f - WeaverBackstepHopPeakProgress) * Mathf.PI * 0.5f);
        }

        /// <summary>
        /// The backstep can keep running only while the hero exists, the crest rules still hold
        /// (Weaver equipped, Scuttlebrace not), and the hero is still in the scene where the
        /// backstep began. It also stops on death, hazard, transition, recoil or fake-hurt. The
        /// scene handle check stops a backstep from carrying into a newly loaded scene.
        /// </summary>
        private bool IsWeaverBackstepRuntimeValid()
        {
            if (!weaverBackstepActive || hero == null || heroBody == null
                || !IsWeaverEquipped() || IsScuttlebraceEquipped()
                || sceneTransitionCleanupInProgress
                || !hero.gameObject.scene.IsValid()
                    || !hero.gameObject.scene.isLoaded
                    || hero.gameObject.scene.handle != weaverBackstepSceneHandle
                || hero.cState.dead || hero.cState.hazardDeath
                || hero.cState.hazardRespawning || hero.cState.transitioning
                || hero.cState.recoiling || hero.cState.recoilFrozen
                || hero.cState.fakeHurt)
            {
                return false;
            }

            return true;
        }

        internal bool IsWeaverBackstepActive()
        {
            return weaverBackstepActive;
        }

        internal bool HasWeaverBackstepInvulnerability()
        {
            // Two windows give invulnerability. One lasts until weaverBackstepInvulnerableUntil
            // and holds only while the backstep is active. The other lasts until
            // weaverBackstepExtendedUntil and holds even after a normal completion. While
            // checkingBackstepDamage is set, both are reported as absent.
            return !checkingBackstepDamage && ((weaverBackstepActive
                && Time.unscaledTime < weaverBackstepInvulnerableUntil)
                || Time.unscaledTime < weaverBackstepExtendedUntil);
        }

        internal void InterruptWeaverBackstepFromDamage()
        {
            // Damage only ends the backstep when no invulnerability window covers it. Inside a
            // window, the hit does not interrupt the motion.
            if (weaverBackstepActive && !HasWeaverBackstepInvulnerability())
            {
                CancelWeaverBackstep();
            }
        }

        private void CompleteWeaverBackstep()
        {
            if (!weaverBackstepActive)
            {
                return;
            }

            // Scene handle, footstep generation and the dispatch decision are read before
            // CancelWeaverBackstep, because that call resets the scene handle to -1. It leaves the
            // forward-dash buffer in place only because completedNormally is true.
            int sceneHandle = weaverBackstepSceneHandle;
            int footstepGeneration = weaverBackstepLandingFootstepGeneration;
            bool dispatch = weaverBackstepForwardDashBuffered
                && !linkTimeActive;

            // The last travel frame is shown before the cancel, so a grounded recovery visual
            // holds on that frame until its delayed start.
            SetWeaverBackstepBodyFrame(5);
            CancelWeaverBackstep(completedNormally: true);
            if (dispatch && !sceneTransitionCleanupInProgress && isActiveAndEnabled)
            {
                weaverBackstepForwardDashRoutine = StartCoroutine(
                    WeaverBackstepBufferedForwardDashRoutine());
            }
            else if (!dispatch)
            {
                weaverBackstepForwardDashBuffered = false;
                weaverBackstepForwardDashBufferedUntil = 0f;
                weaverBackstepForwardDashDirection = 0;
            }
            // The landing footstep coroutine gets the captured handle and generation. It stops by
            // itself if either no longer matches.
            if (!sceneTransitionCleanupInProgress && isActiveAndEnabled)
            {
                weaverBackstepLandingFootstepRoutine = StartCoroutine(
                    PlayBackstepLandingFootstepWhenGrounded(sceneHandle,
                        footstepGeneration));
            }
        }

        /// <summary>
        /// Returns true only during the synchronous HeroDashPressed call in
        /// WeaverBackstepBufferedForwardDashRoutine, and at most once per dispatch.
        /// </summary>
        internal bool ConsumeWeaverBackstepForwardDashDispatch()
        {
            // One-shot flag read. The first call after the flag is set gets true and clears the
            // flag, so any later caller sees false.
            if (!weaverBackstepDispatchingForwardDash)
            {
                return false;
            }

            weaverBackstepDispatchingForwardDash = false;
            return true;
        }

        /// <summary>
        /// Sets the dispatch flag only for the length of the synchronous hero.FaultyStart call, so
        /// ConsumeWeaverBackstepForwardDashDispatch can return true only inside it. The finally
        /// block clears the flag even if the call throws. The routine finishes on its first step.
        /// </summary>
        private System.Collections.IEnumerator DispatchBufferedForwardDash()
        {
            weaverBackstepDispatchingForwardDash = true;
            try
            {
                hero.FaultyStart();
            }
            finally
            {
                weaverBackstepDispatchingForwardDash = false;
            }

            weaverBackstepForwardDashRoutine = null;
            yield break;
        }

        private void PlayNativeBackstepFootstep()
        {
            if (hero == null || hero.AudioCtrl == null)
            {
                return;
            }

            hero.AudioCtrl.AllowFootstepsGrace();
            hero.AudioCtrl.PlayFootstep();
        }

        private System.Collections.IEnumerator PlayBackstepLandingFootstepWhenGrounded(
            int sceneHandle, int generation)
        {
            // Waits up to 0.3 seconds of unscaled time for the hero to touch ground, checking once
            // per frame. It gives up early if a newer backstep changes the footstep generation,
            // the scene changes, cleanup starts, or the hero dies. At most one footstep plays.
            float timeout = Time.unscaledTime + 0.3f;
            while (Time.unscaledTime < timeout
                && generation == weaverBackstepLandingFootstepGeneration
                && hero != null
                && hero.gameObject.scene.IsValid()
                && hero.gameObject.scene.isLoaded
                && hero.gameObject.scene.handle == sceneHandle
                && !sceneTransitionCleanupInProgress
                && !hero.cState.dead
                && !hero.cState.hazardDeath
                && !hero.cState.hazardRespawning)
            {
                if (hero.CheckTouchingGround())
                {
                    PlayNativeBackstepFootstep();
                    break;
                }

                yield return null;
            }

            // The routine field is cleared only if this is still the current generation, so a
            // newer routine's reference is not wiped.
            if (generation == weaverBackstepLandingFootstepGeneration)
            {
                weaverBackstepLandingFootstepRoutine = null;
            }
        }

        private void CancelWeaverBackstep(bool completedNormally = false)
        {
            // Any cancel other than a normal completion also drops the extended invulnerability
            // window that would otherwise outlast the backstep.
            if (!completedNormally)
            {
                weaverBackstepExtendedUntil = 0f;
            }

            // No backstep is running, so only leftovers are cleared: a pending animation restore,
            // any body visual still showing, and during a scene transition the re-entry and
            // forward-dash buffers as well. Raising the animation generation makes any restore
            // coroutine already queued do nothing.
            if (!weaverBackstepActive)
            {
                if (sceneTransitionCleanupInProgress)
                {
                    weaverBackstepReentryBufferedUntil = 0f;
                    weaverBackstepForwardDashBuffered = false;
                    weaverBackstepForwardDashBufferedUntil = 0f;
                    weaverBackstepForwardDashDirection = 0;
                    if (weaverBackstepForwardDashRoutine != null)
                    {
                        StopCoroutine(weaverBackstepForwardDashRoutine);
                        weaverBackstepForwardDashRoutine = null;
                    }
                }
                if (weaverBackstepAnimationRestoreRoutine != null)
                {
                    StopCoroutine(weaverBackstepAnimationRestoreRoutine);
                    weaverBackstepAnimationRestoreRoutine = null;
                    weaverBackstepAnimationGeneration++;
                }
                if (weaverBackstepBodyVisual != null)
                {
                    CleanupWeaverBackstepBodyVisual();
                }
                return;
            }

            weaverBackstepActive = false;
            // An interrupted backstep drops every buffered follow-up. A normal completion keeps
            // the re-entry buffer for the recovery path and the forward-dash buffer for
            // CompleteWeaverBackstep.
            if (!completedNormally)
            {
                weaverBackstepReentryBufferedUntil = 0f;
                weaverBackstepForwardDashBuffered = false;
                weaverBackstepForwardDashBufferedUntil = 0f;
                weaverBackstepForwardDashDirection = 0;
                if (weaverBackstepForwardDashRoutine != null)
                {
                    StopCoroutine(weaverBackstepForwardDashRoutine);
                    weaverBackstepForwardDashRoutine = null;
                }
            }
            // This new generation goes to the next-frame restore started below. Any later cancel
            // or backstep raises the counter, and that coroutine then skips its restore.
            var animationGeneration = ++weaverBackstepAnimationGeneration;
            // A completed backstep that began on the ground keeps its body visual for recovery
            // frames. The recovery start is moved forward by the hold duration, so
            // MaintainWeaverBackstepBodyVisual first holds the last frame. Every other ending
            // removes the visual now.
            if (completedNormally && weaverBackstepStartedGrounded
                && !sceneTransitionCleanupInProgress && weaverBackstepBodyVisual != null)
            {
                weaverBackstepRecoveryVisualActive = true;
                weaverBackstepRecoveryStartedAt = Time.unscaledTime
                    + WeaverBackstepCompletionHoldDuration;
            }
            else
            {
                CleanupWeaverBackstepBodyVisual();
            }
            RestoreWeaverBackstepBodyAnimation();
            if (hero != null)
            {
                hero.cState.evading = false;
            }
            // Horizontal speed is zeroed only when it still points the way the backstep moved. For
            // example, with direction -1 and x velocity -3 the product is 3, so the speed is
            // cleared. Movement the other way is kept.
            if (heroBody != null && heroBody.linearVelocity.x * weaverBackstepDirection
                > 0f)
            {
                heroBody.linearVelocity = new Vector2(0f, heroBody.linearVelocity.y);
            }
            // Interpolation is restored only if it was captured, so a backstep that never changed
            // it does not overwrite the current setting.
            if (weaverBackstepInterpolationCaptured && heroBody != null)
            {
                heroBody.interpolation = weaverBackstepOriginalInterpolation;
            }
            weaverBackstepInterpolationCaptured = false;
            weaverBackstepSceneHandle = -1;
            weaverBackstepDirection = 0f;
            weaverBackstepTargetDistance = 0f;
            weaverBackstepMaximumDistance = 0f;
            weaverBackstepHoldElapsed = 0f;
            weaverBackstepSpeed = 0f;
            weaverBackstepMotionElapsed = 0f;
            weaverBackstepStartY = 0f;
            weaverBackstepDuration = 0f;
            weaverBackstepInvulnerableUntil = 0f;
            // The idle restore is tried again one frame later because the hero's own state can
            // still block it during this frame. No coroutine starts while scene cleanup runs or
            // the component is inactive.
            if (!sceneTransitionCleanupInProgress && isActiveAndEnabled)
            {
                weaverBackstepAnimationRestoreRoutine = StartCoroutine(
                    RestoreWeaverBackstepBodyAnimationNextFrame(animationGeneration));
            }
        }

        private void RestoreWeaverBackstepBodyAnimation()
        {
            if (hero == null)
            {
                return;
            }
            // The sprite animator is re-enabled in every case where the hero exists. Only the
            // forced Idle clip below depends on the hero being grounded and idle.
            tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
            if (animator != null)
            {
                animator.enabled = true;
            }
            // Idle is not forced while any other action, recoil, dash or special mode owns the
            // animation, so it does not cut that animation off.
            if (sceneTransitionCleanupInProgress || hero.AnimCtrl == null
                || !hero.cState.onGround || hero.cState.attacking
                || hero.cState.recoiling || hero.cState.fakeHurt
                || hero.cState.dashing || hero.cState.backDashing
                || linkTimeActive || executionActive || finalExecutionActive
                || oneHitCounterAnimationControlStopped)
            {
                return;
            }

            tk2dSpriteAnimationClip clip = hero.AnimCtrl.GetClip("Idle");
            hero.AnimCtrl.PlayClipForced("Idle");
            if (animator != null && clip != null)
            {
                animator.PlayFrom(clip, EffectDepthStep);
            }
        }

        private System.Collections.IEnumerator RestoreWeaverBackstepBodyAnimationNextFrame(
            int generation)
        {
            // Waits one frame, then restores only if no backstep is running and no newer cancel or
            // backstep has raised the generation since this was scheduled.
            yield return null;
            weaverBackstepAnimationRestoreRoutine = null;
            if (!weaverBackstepActive && generation == weaverBackstepAnimationGeneration)
            {
                RestoreWeaverBackstepBodyAnimation();
            }
        }

        private void BeginWeaverBackstepBodyVisual()
        {
            // The replacement body is built only when every frame listed in
            // WeaverBackstepFrameResourceFiles loaded. Otherwise the hero's own sprite stays
            // visible and only a warning is logged.
            Sprite[] frames = LoadWeaverBackstepFrames();
            if (frames == null || frames.Length != WeaverBackstepFrameResourceFiles.Length
                || hero == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Backstep: HK1 Hornet evade sequence is unavailable; native body remains visible.");
                return;
            }
            // The source sprite is looked up on the hero first, then in its children including
            // inactive ones. Its renderer supplies sorting, color and material for the copy.
            weaverBackstepSourceSprite = hero.GetComponent<tk2dSprite>();
            if (weaverBackstepSourceSprite == null)
            {
                weaverBackstepSourceSprite = hero.GetComponentInChildren<tk2dSprite>(true);
            }
            weaverBackstepSourceRenderer = weaverBackstepSourceSprite != null
                ? weaverBackstepSourceSprite.GetComponent<Renderer>()
                : hero.GetComponent<Renderer>();
            int sortingLayerID = weaverBackstepSourceRenderer != null
                ? weaverBackstepSourceRenderer.sortingLayerID : 0;
            int sortingOrder = weaverBackstepSourceRenderer != null
                ? weaverBackstepSourceRenderer.sortingOrder : 0;
            // The renderer's original enabled state is recorded only the first time, so hiding it
            // again cannot overwrite the true original with false. CleanupWeaverBackstepBodyVisual
            // puts this state back.
            if (weaverBackstepSourceRenderer != null
                && !weaverBackstepHiddenHeroRenderers.ContainsKey(weaverBackstepSourceRenderer))
            {
                weaverBackstepHiddenHeroRenderers.Add(weaverBackstepSourceRenderer,
                    weaverBackstepSourceRenderer.enabled);
                weaverBackstepSourceRenderer.enabled = false;
            }
            weaverBackstepBodyVisual = new GameObject(
                "Weaver HK1 Hornet Backstep Body");
            weaverBackstepBodyRenderer = weaverBackstepBodyVisual.AddComponent<SpriteRenderer>();
            weaverBackstepBodyRenderer.sortingLayerID = sortingLayerID;
            weaverBackstepBodyRenderer.sortingOrder = sortingOrder;
            weaverBackstepBodyRenderer.color = weaverBackstepSourceSprite != null
                ? weaverBackstepSourceSprite.color : Color.white;
            if (weaverBackstepSourceRenderer != null
                && weaverBackstepSourceRenderer.sharedMaterial != null)
            {
                // The material is copied, not shared, so setting its texture per frame does not
                // change the hero's own material. The copy is destroyed in cleanup.
                weaverBackstepBodyMaterial = new Material(
                    weaverBackstepSourceRenderer.sharedMaterial);
                weaverBackstepBodyRenderer.sharedMaterial = weaverBackstepBodyMaterial;
                weaverBackstepBodyProperties = new MaterialPropertyBlock();
            }
            weaverBackstepRecoveryVisualActive = false;
            SetWeaverBackstepBodyFrame(0);
            PositionWeaverBackstepBodyVisual();
        }

        /// <summary>
        /// Maps elapsed time to one of six body frames. During the anticipation fraction it cycles
        /// frames 0–2. After that it uses frames 3–5, scaled by CocoonBubbleStartFraction. For
        /// example, a sub-progress of 0.5 gives floor(1.5) = 1, so frame 1 or frame 4. A
        /// sub-progress of 0.7 or more gives index 2, and the Min call keeps it at 2 beyond 1.
        /// </summary>
        private void UpdateWeaverBackstepTravelVisual(float elapsed)
        {
            if (weaverBackstepBodyRenderer == null || weaverBackstepFrames == null)
            {
                return;
            }
            float progress = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, weaverBackstepDuration));
            int frameIndex;
            if (progress < WeaverBackstepAnticTravelFraction)
            {
                float startProgress = progress / WeaverBackstepAnticTravelFraction;
                frameIndex = Mathf.Min(2, Mathf.FloorToInt(startProgress * 3f));
            }
            else
            {
                float stepProgress = (progress - WeaverBackstepAnticTravelFraction) / CocoonBubbleStartFraction;
                frameIndex = 3 + Mathf.Min(2, Mathf.FloorToInt(stepProgress * 3f));
            }
            SetWeaverBackstepBodyFrame(frameIndex);
            PositionWeaverBackstepBodyVisual();
        }

        /// <summary>
        /// Keeps the body visual in step with the hero. It drives travel frames while the backstep
        /// runs and recovery frames afterwards. When no visual exists, or recovery ends, it gives a
        /// buffered re-entry backstep the chance to start.
        /// </summary>
        private void MaintainWeaverBackstepBodyVisual()
        {
            if (weaverBackstepBodyVisual == null)
            {
                TryStartBufferedWeaverBackstepAfterRecovery();
                return;
            }
            if (sceneTransitionCleanupInProgress || hero == null || hero.cState.dead
                || hero.cState.hazardDeath || hero.cState.hazardRespawning
                || hero.cState.transitioning || executionActive
                || finalExecutionActive || hero.cState.attacking
                || hero.cState.recoiling || hero.cState.fakeHurt)
            {
                CleanupWeaverBackstepBodyVisual();
                return;
            }

            if (weaverBackstepActive)
            {
                // Under link time the slowed motion clock supplies elapsed, so frames match the
                // hero's real position. Otherwise it is real time since start, clamped to [0,
                // duration].
                float elapsed = linkTimeActive && linkAwaitingLanding
                    ? weaverBackstepMotionElapsed
                    : Mathf.Min(weaverBackstepDuration,
                        Mathf.Max(0f, Time.unscaledTime - weaverBackstepStartedAt));
                UpdateWeaverBackstepTravelVisual(elapsed);
                return;
            }

            if (!weaverBackstepRecoveryVisualActive)
            {
                CleanupWeaverBackstepBodyVisual();
                return;
            }

            float recoveryElapsed = Time.unscaledTime - weaverBackstepRecoveryStartedAt;
            // A negative value means the completion hold is still running. The last travel frame
            // stays and only the position follows the hero.
            if (recoveryElapsed < 0f)
            {
                PositionWeaverBackstepBodyVisual();
                return;
            }
            // Recovery advances at WeaverBackstepRecoveryFps and shows three frames. For example,
            // at 12 fps an elapsed 0.1 gives frame offset 1, and 0.25 gives 3, which ends
            // recovery.
            int recoveryFrameIndex = Mathf.FloorToInt(recoveryElapsed
                * WeaverBackstepRecoveryFps);
            if (recoveryFrameIndex >= 3)
            {
                CleanupWeaverBackstepBodyVisual();
                TryStartBufferedWeaverBackstepAfterRecovery();
                return;
            }
            SetWeaverBackstepBodyFrame(
                WeaverBackstepRecoveryFirstFrame + recoveryFrameIndex);
            PositionWeaverBackstepBodyVisual();
        }

        private void TryStartBufferedWeaverBackstepAfterRecovery()
        {
            // Runs only once nothing is active or recovering and a re-entry deadline is set. An
            // expired deadline, or a scene transition, clears it without starting.
            if (weaverBackstepActive || weaverBackstepRecoveryVisualActive
                || weaverBackstepReentryBufferedUntil <= 0f)
            {
                return;
            }
            if (Time.unscaledTime > weaverBackstepReentryBufferedUntil
                || sceneTransitionCleanupInProgress)
            {
                weaverBackstepReentryBufferedUntil = 0f;
                return;
            }

            // The re-entry deadline is copied into the down-input buffer so TryStartWeaverBackstep
            // accepts it. Max keeps any longer down buffer already present.
            weaverBackstepDownBufferedUntil = Mathf.Max(
                weaverBackstepDownBufferedUntil, weaverBackstepReentryBufferedUntil);
            TryStartWeaverBackstep();
        }

        private void PositionWeaverBackstepBodyVisual()
        {
            if (weaverBackstepBodyVisual == null || hero == null)
            {
                return;
            }

            // The visual sits at the hero's transform position, using the hidden source renderer's
            // depth when there is one. It is flipped with an X scale of -1 whenever the stored
            // facing is right.
            Vector2 feet = hero.transform.position;
            float z = weaverBackstepSourceRenderer != null
                ? weaverBackstepSourceRenderer.transform.position.z
                : hero.transform.position.z;
            weaverBackstepBodyVisual.transform.position = new Vector3(feet.x, feet.y, z);
            weaverBackstepBodyVisual.transform.localScale = new Vector3(
                weaverBackstepFacingRight ? -1f : 1f, 1f, 1f);
        }

        private void SetWeaverBackstepBodyFrame(int frameIndex)
        {
            if (weaverBackstepBodyRenderer == null || weaverBackstepFrames == null
                || weaverBackstepFrames.Length == 0)
            {
                return;
            }
            // Out-of-range indexes are clamped to the first or last frame, so callers can pass
            // indexes such as 5 without checking the array length.
            frameIndex = Mathf.Clamp(frameIndex, 0, weaverBackstepFrames.Length - 1);
            Sprite frame = weaverBackstepFrames[frameIndex];
            weaverBackstepBodyRenderer.sprite = frame;
            if (weaverBackstepSourceSprite != null)
            {
                weaverBackstepBodyRenderer.color = weaverBackstepSourceSprite.color;
            }
            if (weaverBackstepBodyMaterial != null
                && weaverBackstepBodyMaterial.HasProperty("_MainTex"))
            {
                weaverBackstepBodyMaterial.SetTexture("_MainTex", frame.texture);
            }
            if (weaverBackstepBodyProperties != null)
            {
                // The block is cleared, then filled from the hero's source renderer, so
                // per-renderer overrides carry over to the copy. _MainTex is then replaced so the
                // shader samples this frame's texture.
                weaverBackstepBodyProperties.Clear();
                if (weaverBackstepSourceRenderer != null)
                {
                    weaverBackstepSourceRenderer.GetPropertyBlock(
                        weaverBackstepBodyProperties);
                }
                if (weaverBackstepBodyMaterial != null
                    && weaverBackstepBodyMaterial.HasProperty("_MainTex"))
                {
                    weaverBackstepBodyProperties.SetTexture("_MainTex", frame.texture);
                }
                weaverBackstepBodyRenderer.SetPropertyBlock(weaverBackstepBodyProperties);
            }
        }

        private void CleanupWeaverBackstepBodyVisual()
        {
            if (weaverBackstepBodyVisual != null)
            {
                UnityEngine.Object.Destroy(weaverBackstepBodyVisual);
            }
            if (weaverBackstepBodyMaterial != null)
            {
                UnityEngine.Object.Destroy(weaverBackstepBodyMaterial);
            }
            // Every hidden hero renderer gets back the enabled state recorded when it was hidden.
            // Renderers destroyed since then are skipped. The dictionary is emptied so the next
            // visual records fresh originals.
            foreach (var hidden in weaverBackstepHiddenHeroRenderers)
            {
                if (hidden.Key != null)
                {
                    hidden.Key.enabled = hidden.Value;
                }
            }
            weaverBackstepHiddenHeroRenderers.Clear();
            weaverBackstepBodyVisual = null;
            weaverBackstepBodyRenderer = null;
            weaverBackstepSourceRenderer = null;
            weaverBackstepSourceSprite = null;
            weaverBackstepBodyMaterial = null;
            weaverBackstepBodyProperties = null;
            weaverBackstepRecoveryVisualActive = false;
            weaverBackstepRecoveryStartedAt = 0f;
            // Facing is reset together with the rest once no backstep is running, so the next
            // visual starts from a known state.
            if (!weaverBackstepActive)
            {
                weaverBackstepFacingRight = false;
            }
        }

        internal bool HasBlinkUnblockableWindow()
        {
            return IsWeaverEquipped() && Time.unscaledTime < blinkUnblockableUntil;
        }

        internal bool IsBlinkActive()
        {
            return blinkActive;
        }

        internal bool IsBlinkDashChordHeld()
        {
            // The blink chord is Up and Down held together, and only counts while Weaver is
            // equipped.
            return IsWeaverEquipped() && input != null && input.inputActions != null
                && input.inputActions.Up.IsPressed && input.inputActions.Down.IsPressed;
        }

        internal bool HasBlinkInvulnerability()
        {
            return blinkActive || Time.unscaledTime < blinkInvulnerableUntil;
        }

        /// <summary>
        /// Tells whether the only remaining cover is the blink's trailing invulnerability window.
        /// The window is zeroed while HasTrueSkillInvulnerability runs, then put back in finally
        /// even if that call throws.
        /// </summary>
        private bool IsOnlyBlinkAfterglowInvulnerable()
        {
            if (blinkActive || Time.unscaledTime >= blinkInvulnerableUntil)
            {
                return false;
            }

            float expiringBlinkWindow = blinkInvulnerableUntil;
            blinkInvulnerableUntil = 0f;
            try
            {
                return !HasTrueSkillInvulnerability();
            }
            finally
            {
                blinkInvulnerableUntil = expiringBlinkWindow;
            }
        }

        internal void ApplyBlinkBackstabBonus(ref HitInstance hit)
        {
            // Only nail damage from the hero, landed by the blink backstab deadline, gets the
            // bonus. The deadline is zeroed after one hit, so later hits in the same window get
            // nothing.
            if (Time.unscaledTime > blinkBackstabUntil || !hit.IsHeroDamage
                || hit.AttackType != AttackTypes.Nail)
            {
                return;
            }

            blinkBackstabUntil = 0f;
            hit.StunDamage += WeaverCrestPlugin.BlinkBackstabStun.Value;
            WeaverCrestPlugin.ModLog.LogInfo("Blink backstab bonus: +"
                + WeaverCrestPlugin.BlinkBackstabStun.Value.ToString("0.0") + " stun.");
        }

        internal void CaptureBlinkInput()
        {
            // An Attack press during a cancelable blink cancels it. That takes priority over
            // starting a new blink in the same call.
            if (blinkActive && blinkAttackCancelable && input != null && input.inputActions != null
                && input.inputActions.Attack.WasPressed)
            {
                CancelBlink();
                return;
            }
            // A blink starts when Dash is pressed this frame while Up and Down are both held and
            // CanStartBlink allows it.
            if (blinkActive || input == null || input.inputActions == null || hero == null
                || !input.inputActions.Dash.WasPressed
                || !input.inputActions.Up.IsPressed || !input.inputActions.Down.IsPressed
                || !CanStartBlink())
            {
                return;
            }

            // A negative configured cost counts as zero. Too little silk sends the bind-failed
            // event and starts nothing.
            int cost = Mathf.Max(0, WeaverCrestPlugin.BlinkSilkCost.Value);
            if (PlayerData.instance == null || PlayerData.instance.silk < cost)
            {
                EventRegister.SendEvent(EventRegisterEvents.BindFailedNotEnough, null);
                return;
            }

            HealthManager target;
            Vector2 destination;
            if (!ResolveBlinkDestination(out destination, out target))
            {
                return;
            }

            // Silk is taken only after a destination is found, so a blink with nowhere to go costs
            // nothing.
            if (cost > 0)
            {
                hero.TakeSilk(cost);
            }

            blinkRoutine = StartCoroutine(PlayBlink(destination, target));
        }

        private bool CanStartBlink()
        {
            return IsWeaverEquipped() && WeaverProgression.BlinkEarned
                && heroBody != null
                && !hero.controlReqlinquished && !hero.cState.dead
                && !hero.cState.hazardDeath && !hero.cState.hazardRespawning
                && !hero.cState.transitioning && !hero.cState.recoiling
                && !sceneTransitionCleanupInProgress
                && !heartGrabActive && !executionActive
                && !finalExecutionActive && !airSpinActive
                && !downDiveActive && !counterGuardActive
                && !crossSlashSkillActive
                && !phantomDiveActive && !brutalSmashActive && !sprintExecActive
                && !dashRushActive && !chargedWhipActive && !linkTimeActive;
        }

        /// <summary>
        /// Prefers landing behind a locked target. Otherwise it moves forward by the clear distance
        /// along the facing direction. The forward case counts only if it moves more than 0.5 units
        /// (squared distance above 0.25). For example, a clear distance of 0.4 gives 0.16 and
        /// fails.
        /// </summary>
        private bool ResolveBlinkDestination(out Vector2 destination, out HealthManager target)
        {
            Vector2 origin = heroBody.position;
            float side = hero.cState.facingRight ? 1f : -1f;
            target = FindBlinkTarget(origin, side);

            if (target != null && TryFindBehindBlinkPoint(origin, target, out destination))
            {
                return true;
            }

            target = null;
            Vector2 forward = new Vector2(side, 0f);
            destination = origin + forward * GetBlinkClearDistance(
                origin, forward, WeaverCrestPlugin.BlinkDistance.Value);
            return (destination - origin).sqrMagnitude > 0.25f;
        }

        private HealthManager FindBlinkTarget(Vector2 origin, float side)
        {
            float range = WeaverCrestPlugin.BlinkLockRange.Value;
            Collider2D[] hits = Physics2D.OverlapCircleAll(origin, range);
            HealthManager best = null;
            float bestDistance = float.MaxValue;
            // One target can own several colliders, so the set stops the same HealthManager from
            // being checked twice.
            HashSet<HealthManager> seen = new HashSet<HealthManager>();
            for (int i = 0; i < hits.Length; i++)
            {
                Collider2D hit = hits[i];
                HealthManager candidate;
                if (hit == null || !hit.enabled || !IsAirSpinHittableLayer(hit.gameObject)
                    || hit.transform.IsChildOf(hero.transform)
                    || WeaverNeedolinCharm.IsCharmedSource(hit.gameObject)
                    || !TryGetWeaverAttackTarget(hit, out candidate)
                    || !IsWeaverAttackTargetEligible(candidate) || !seen.Add(candidate))
                {
                    continue;
                }
                Vector2 toTarget = (Vector2)candidate.TargetPoint - origin;
                // A candidate must be more than 0.2 units ahead in the facing direction and within
                // 2.5 units vertically. No environment may lie on the straight line to it. Of
                // those left, the nearest wins.
                if (toTarget.x * side <= 0.2f || Mathf.Abs(toTarget.y) > 2.5f
                    || Helper.IsRayHittingNoTriggers(origin, toTarget.normalized,
                        toTarget.magnitude, GlideCrestCache.EnvironmentLayerMask))
                {
                    continue;
                }
                float distance = toTarget.magnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }

        private bool TryFindBehindBlinkPoint(Vector2 origin, HealthManager target,
            out Vector2 destination)
        {
            Vector2 targetOrigin = target.TargetPoint;
            // The side of the target facing away from the hero is tried first, then the near side.
            // Each side is tried at four heights: 0, 0.5, 1 and 1.5 above the target point. The
            // first free spot with an open path from the target wins. For example, with the hero
            // at x 0, target at x 5, half-width 1 and gap 0.5, the first candidate is x 6.5.
            float sourceSide = targetOrigin.x >= origin.x ? 1f : -1f;
            float halfWidth = GetBlinkTargetHalfWidth(target);
            float[] sides = { sourceSide, -sourceSide };
            for (int s = 0; s < sides.Length; s++)
            {
                for (int tier = 0; tier < 4; tier++)
                {
                    Vector2 candidate = new Vector2(
                        targetOrigin.x + sides[s]
                            * (halfWidth + WeaverCrestPlugin.BlinkBehindGap.Value),
                        targetOrigin.y + tier * 0.5f);
                    if (IsBlinkSpotFree(candidate) && IsBlinkPathOpen(targetOrigin, candidate))
                    {
                        destination = candidate;
                        return true;
                    }
                }
            }

            // When every spot fails, destination falls back to the hero's origin and false sends
            // the caller to the forward blink.
            destination = origin;
            return false;
        }

        /// <summary>
        /// Half-width is the widest X extent among the enabled colliders on the target's own
        /// object, not its children. It is at least 0.5 and at most 4. For example, an extent of 6
        /// gives 4.
        /// </summary>
        private static float GetBlinkTargetHalfWidth(HealthManager target)
        {
            float halfWidth = 0.5f;
            Collider2D[] colliders = target.GetComponents<Collider2D>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && colliders[i].enabled)
                {
                    halfWidth = Mathf.Max(halfWidth, colliders[i].bounds.extents.x);
                }
            }
            return Mathf.Min(halfWidth, 4f);
        }
    }
}
