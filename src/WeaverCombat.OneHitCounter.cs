/*
 * Handles four pieces of hero combat behaviour. It interrupts and time-scales the hero's native
 * silk-skill cast and closes the link-time window, stepping 2D physics by hand while that window
 * is open. It drives a short forward push during the first two normal-attack steps. It plays the
 * one-hit counter lunge through a target, with scripted damage and hit effects. The static hooks
 * reach instance state through activeCombat. StartNormalAttackAdvance fills the
 * normalAttackAdvance fields that TickNormalAttackAdvancePhysics reads and StopNormalAttackAdvance
 * clears. The one-hit counter helpers all check IsOneHitCounterSceneValid against the scene handle
 * and generation captured when the counter started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        // Cancels a native silk-skill FSM when the player backsteps out of it.
        // No-op when this mod owns no native cast.
        private bool CancelNativeSilkForBackstep()
        {
            // The tracked flag and the FSM's own state are both checked, and either one alone is
            // enough to go on with the cancel.
            bool fsmCasting = IsNativeSkillFsmCasting();
            if (!nativeSilkCastRunning && !fsmCasting)
            {
                // False tells the caller that nothing was interrupted.
                return false;
            }
            PlayMakerFSM skillFsm = NativeSkillFsm;
            WeaverCrestPlugin.ModLog.LogInfo(
                $"Backstep interrupts native silk cast: state='{(skillFsm != null ? skillFsm.ActiveStateName : "<no fsm>")}' tracked={nativeSilkCastRunning}.");
            if (skillFsm != null)
            {
                // TickNativeSilkCast also treats "Cancel All" as a finished state, so forcing it
                // here lines the FSM up with the tracking cleared below.
                skillFsm.SetState("Cancel All");
            }
            // With both flags cleared, SkillActionDelta and ScaleNativeSkillAnimation fall back to
            // ordinary scaled time from the next frame.
            nativeSilkCastRunning = nativeQuickCast = false;
            // The silk-skill generation that belongs to the brutal smash is left running; any
            // other active generation is ended or cancelled.
            if (WeaverSilkSkillCast.ActiveGeneration != brutalSmashCastGeneration)
            {
                WeaverSilkSkillCast.EndOrCancelSilkSkillCast(WeaverSilkSkillCast.ActiveGeneration);
            }
            if (weaverTimeSkillCasting)
            {
                EndLinkTime();
            }
            return true;
        }
        internal static float SkillActionDelta(HutongGames.PlayMaker.FsmStateAction action)
        {
            // The per-action rate multiplies the result in every branch below, including the
            // fallbacks.
            float actionRate = WeaverThreadNeedle.ActionRate(action);
            WeaverCombat combat = activeCombat;
            // Scaled time is used unless a tracked native cast is in quick-cast or link-time mode;
            // a timeScale under 0.001, such as a pause, also falls back.
            if (combat == null || !combat.nativeSilkCastRunning ||
                (!combat.nativeQuickCast && !combat.weaverTimeSkillCasting) || Time.timeScale < 0.001f)
            {
                return Time.deltaTime * actionRate;
            }

            PlayMakerFSM skillFsm = combat.NativeSkillFsm;
            // Only actions owned by the hero's skill FSM get the custom rate; actions in every
            // other FSM keep scaled time.
            if (skillFsm == null || action.Fsm != skillFsm.Fsm)
            {
                return Time.deltaTime * actionRate;
            }
            // Example: unscaledDeltaTime 0.016, a cast rate of 2 and an action rate of 1 give
            // 0.032, whatever the current timeScale.
            return Time.unscaledDeltaTime * combat.NativeCastRate * actionRate;
        }

        // Scale the hero's native skill animation time only during a cast this
        // mod runs; every other animation keeps its own speed.
        internal static void ScaleNativeSkillAnimation(tk2dSpriteAnimator animator, ref float delta)
        {
            WeaverCombat combat = activeCombat;
            // Same gate as SkillActionDelta, so FSM actions and the hero animation switch between
            // scaled and cast time together.
            if (combat == null || !combat.nativeSilkCastRunning ||
                (!combat.nativeQuickCast && !combat.weaverTimeSkillCasting) || Time.timeScale < 0.001f)
            {
                return;
            }
            // Only the hero's own animator is changed; because delta is passed by ref, every other
            // animator keeps the value it came in with.
            if (animator.transform == combat.hero.transform)
            {
                // The incoming delta is replaced, not multiplied, so the game's time scale has no
                // effect on the hero animation during the cast.
                delta = Time.unscaledDeltaTime * combat.NativeCastRate;
            }
        }
        private void TickNativeSilkCast()
        {
            // Death, hazard death, transitions, scene cleanup or unequipping reset both cast flags
            // and close link time, so tracking never outlives these states.
            if (hero == null || hero.cState.dead || hero.cState.hazardDeath ||
                hero.cState.transitioning || sceneTransitionCleanupInProgress || !IsWeaverEquipped())
            {
                nativeSilkCastRunning = nativeQuickCast = false;
                if (weaverTimeSkillCasting)
                {
                    EndLinkTime();
                }
                return;
            }

            // The frame recorded for the cast and the one after it are skipped, which gives the
            // FSM time to leave Idle before an Idle state can end the tracking.
            if (nativeSilkCastRunning && Time.frameCount > nativeSilkCastFrame + 1)
            {
                var skillFsm = NativeSkillFsm;
                // A missing FSM counts as Idle, which ends the tracking.
                string state = skillFsm != null ? skillFsm.ActiveStateName : "Idle";
                // The unscaled deadline ends tracking even when the FSM never reaches one of these
                // three states.
                if (state == "Idle" || state == "Cancel All" || state == "Special End" ||
                    Time.unscaledTime >= nativeSilkCastDeadline)
                {
                    nativeSilkCastRunning = nativeQuickCast = false;
                }
            }

            // The rest of the method only manages the link-time response window.
            if (!weaverTimeSkillCasting)
            {
                return;
            }
            // Any one of these skills still running keeps the window open.
            bool castActive = nativeSilkCastRunning || crossSlashSkillActive ||
                phantomDiveActive || brutalSmashActive || cocoonActive;
            if (castActive)
            {
                // This is reset while a cast runs, so the three-second countdown starts only after
                // the last active skill ends.
                weaverTimeSkillFinishedAt = 0f;
            }
            else if (weaverTimeSkillFinishedAt <= 0f)
            {
                // Records the first frame without an active cast; the <= 0 check keeps later
                // frames from moving the start forward.
                weaverTimeSkillFinishedAt = Time.unscaledTime;
            }
            // Once the cast has finished, the window closes at once after a confirmed
            // hit, or 3 seconds later without one; the absolute deadline always applies.
            bool responseExpired = !castActive && (weaverTimeSkillHitConfirmed ||
                Time.unscaledTime - weaverTimeSkillFinishedAt > 3.0f);
            // Example: the last skill ends at t=10 with no confirmed hit; at t=13.01
            // responseExpired is true, so the cooldown starts and link time ends. The absolute
            // deadline can also close the window while a cast is still active.
            if (responseExpired || Time.unscaledTime >= weaverTimeSkillDeadline)
            {
                StartWeaverTimeCooldown();
                EndLinkTime();
            }
        }
        private void TickWeaverTimeCastPhysics()
        {
            // Every exit condition goes through the release, which hands stepping back to Unity's
            // fixed update if this code took it.
            if (!linkTimeActive || !weaverTimeSkillCasting || hero == null ||
                sceneTransitionCleanupInProgress || !IsWeaverEquipped())
            {
                ReleaseWeaverTimeCastPhysics();
                return;
            }

            if (!weaverTimeCastPhysicsOwned)
            {
                // Stepping is only taken over from the default FixedUpdate mode; if the mode is
                // anything else, this frame does nothing and leaves the mode as it is.
                if (Physics2D.simulationMode != SimulationMode2D.FixedUpdate)
                {
                    return;
                }
                // In Script mode Unity stops stepping 2D physics on its own, so from now on this
                // method must call Physics2D.Simulate every frame.
                Physics2D.simulationMode = SimulationMode2D.Script;
                weaverTimeCastPhysicsOwned = true;
            }
            else if (Physics2D.simulationMode != SimulationMode2D.Script)
            {
                // Another party has moved the mode away from Script, so ownership is dropped
                // without a restore and the release will not overwrite that mode.
                weaverTimeCastPhysicsOwned = false;
                return;
            }

            // Scaled frame time is simulated, split into chunks no longer than
            // WeaverTimeCastPhysicsMaxStep.
            float remaining = Time.deltaTime;
            // The substep cap bounds work per frame. Example: with a 0.02 max step and a 0.2 s
            // frame, only 8 steps (0.16 s) run and the remaining 0.04 s is not simulated.
            const int maxSubsteps = 8;
            for (int substep = 0; substep < maxSubsteps && remaining > 0f; substep++)
            {
                // Re-checked before every substep, so a release that happens during an earlier
                // Simulate call stops further stepping.
                if (!weaverTimeCastPhysicsOwned)
                {
                    return;
                }
                float step = Mathf.Min(remaining, WeaverTimeCastPhysicsMaxStep);
                Physics2D.Simulate(step);
                remaining -= step;
            }
        }
        private void ReleaseWeaverTimeCastPhysics()
        {
            // Only a mode this code took over is restored.
            if (!weaverTimeCastPhysicsOwned)
            {
                return;
            }
            weaverTimeCastPhysicsOwned = false;
            // FixedUpdate is restored only if the mode is still Script, so a mode set meanwhile by
            // other code is kept.
            if (Physics2D.simulationMode == SimulationMode2D.Script)
            {
                Physics2D.simulationMode = SimulationMode2D.FixedUpdate;
            }
        }

        // Fall back to the stock distances when the config binding is unavailable.
        private static float NormalOneForwardDistanceValue =>
            WeaverCrestPlugin.NormalOneForwardDistance == null
                ? 0.8f
                : WeaverCrestPlugin.NormalOneForwardDistance.Value;

        /// <summary>
        /// The fallback applies only when the config binding itself is null; a bound value of 0
        /// disables the second-step advance.
        /// </summary>
        private static float NormalTwoForwardDistanceValue =>
            WeaverCrestPlugin.NormalTwoForwardDistance == null
                ? 1f
                : WeaverCrestPlugin.NormalTwoForwardDistance.Value;

        // Convert the two displacement settings into a velocity controlled over a
        // 0.18 s interval. The stock values imply speeds of about 4.44 and 5.56 m/s.
        private void StartNormalAttackAdvance()
        {
            // An advance that is still running is stopped without touching velocity before the new
            // one is set up.
            StopNormalAttackAdvance(false);

            if (hero == null || heroBody == null || sceneTransitionCleanupInProgress)
            {
                return;
            }

            // Step 1 and step 2 each read their own distance setting; any other step gets 0, and
            // any non-positive distance starts no advance.
            int step = moveController.ActiveNormalStep;
            float distance = step == 2
                ? NormalTwoForwardDistanceValue
                : step == 1 ? NormalOneForwardDistanceValue : 0f;
            if (distance <= 0f)
            {
                return;
            }

            normalAttackAdvanceActive = true;
            normalAttackAdvanceStep = step;
            // The scene handle is stored so that IsNormalAttackAdvanceRuntimeValid can cancel the
            // advance if the hero ends up in a different scene.
            normalAttackAdvanceSceneHandle = hero.gameObject.scene.handle;
            normalAttackAdvanceDirection = hero.cState.facingRight ? 1f : -1f;
            normalAttackAdvanceStartX = heroBody.position.x;
            normalAttackAdvanceDistance = distance;
            // The speed is fixed once here; later ticks derive the distance left from this speed
            // and the time left.
            normalAttackAdvanceSpeed = distance / NormalAttackAdvanceDuration;
            normalAttackAdvanceUntil = Time.time + NormalAttackAdvanceDuration;
            // The first velocity is applied at once instead of waiting for the next fixed-step
            // call.
            TickNormalAttackAdvancePhysics();
        }

        // Keep horizontal momentum controlled until the advance window ends. Each
        // fixed step receives at most the velocity needed to cover the remaining
        // distance in that step. Every write replaces only the horizontal component
        // with live walking plus the advance, so vertical motion stays native.
        internal void TickNormalAttackAdvancePhysics()
        {
            if (!normalAttackAdvanceActive)
            {
                return;
            }

            // Validity is re-checked on every tick, and a failure also removes the forward
            // velocity that was pushed in.
            if (!IsNormalAttackAdvanceRuntimeValid())
            {
                StopNormalAttackAdvance(true);
                return;
            }

            // The distance left comes from time left at constant speed, not from the actual
            // position, so a blocked hero cannot stretch the window. Example: 4.44 m/s with 0.05 s
            // left gives 0.222.
            float timeRemaining = Mathf.Max(0f, normalAttackAdvanceUntil - Time.time);
            float distanceRemaining = normalAttackAdvanceSpeed * timeRemaining;
            // Anything under 1 cm left ends the advance.
            if (distanceRemaining <= 0.01f || Time.time >= normalAttackAdvanceUntil)
            {
                StopNormalAttackAdvance(true);
                return;
            }

            // The 0.001 floor keeps a zero fixedDeltaTime from causing a division by zero.
            float stepDuration = Mathf.Max(0.001f, Time.fixedDeltaTime);
            // Example with 0.02 s steps: 0.222 left allows 11.1 m/s, so the full 4.44 is used;
            // with 0.005 s left (0.0222 m) the cap is 1.11 m/s, so the last step does not
            // overshoot.
            float advanceSpeed = Mathf.Min(
                normalAttackAdvanceSpeed,
                distanceRemaining / stepDuration);
            float walkingVelocity = GetNormalWalkingVelocity();
            float nextVelocity = walkingVelocity +
                normalAttackAdvanceDirection * advanceSpeed;
            // The 0.03 floor means that even a near-zero net velocity still probes the space just
            // ahead of the hero.
            float stepDistance = Mathf.Max(0.03f,
                Mathf.Abs(nextVelocity) * stepDuration);
            // An obstacle ends the advance and strips the forward velocity before any push is
            // written.
            if (IsNormalAdvanceObstructed(stepDistance))
            {
                StopNormalAttackAdvance(true);
                return;
            }

            // Walking input is added to the push, so holding a direction still steers during the
            // advance.
            heroBody.linearVelocity = new Vector2(
                walkingVelocity + normalAttackAdvanceDirection * advanceSpeed,
                heroBody.linearVelocity.y);
        }

        // Read Hornet's live grounded horizontal command immediately before a
        // fixed step.
        private float GetNormalWalkingVelocity()
        {
            InputHandler inputHandler = ManagerSingleton<InputHandler>.Instance;
            // Off the ground, or without input, walking adds nothing, so an airborne advance only
            // carries the push itself.
            if (hero == null || inputHandler == null || inputHandler.inputActions == null ||
                !hero.cState.onGround)
            {
                return 0f;
            }

            // Holding both directions gives an axis of 0.
            float movementAxis =
                (inputHandler.inputActions.Right.IsPressed ? 1f : 0f) -
                (inputHandler.inputActions.Left.IsPressed ? 1f : 0f);
            return movementAxis * hero.GetRunSpeed();
        }

        private void OnNormalSlashTink()
        {
            // A tinked slash ends the advance right away, removing its forward velocity.
            StopNormalAttackAdvance(true);
        }

        private void OnNormalSlashContact(Collider2D collider)
        {
            // Colliders that IsCharmedSource reports are ignored here and in the obstacle probe.
            if (collider == null || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
            {
                return;
            }

            // Stop the advance on contact with an enemy, a hazard or a tink surface.
            if (collider.GetComponentInParent<HealthManager>() != null ||
                collider.GetComponentInParent<DamageHero>() != null ||
                collider.GetComponentInParent<TinkEffect>() != null)
            {
                StopNormalAttackAdvance(true);
            }
        }

        private bool IsNormalAdvanceObstructed(float distance)
        {
            // Without a hero collider, the body position and a fixed 0.7 by 1.5 box stand in for
            // its bounds.
            Collider2D heroCollider = hero.GetComponent<Collider2D>();
            Vector2 boxCenter = heroCollider != null
                ? (Vector2)heroCollider.bounds.center
                : heroBody.position;
            Vector2 boxSize = heroCollider != null
                ? (Vector2)heroCollider.bounds.size
                : new Vector2(0.7f, 1.5f);
            // The box loses 0.12 in height (keeping at least 0.1), so the floor under the hero and
            // the surfaces just above it are less likely to count as hits.
            boxSize.y = Mathf.Max(0.1f, boxSize.y - 0.12f);

            // The cast runs 0.08 past the step distance as a margin in front of the hero.
            RaycastHit2D[] hits = Physics2D.BoxCastAll(
                boxCenter,
                boxSize,
                0f,
                Vector2.right * normalAttackAdvanceDirection,
                distance + 0.08f);
            foreach (RaycastHit2D hit in hits)
            {
                Collider2D obstacle = hit.collider;
                // The hero's own child colliders and charmed sources never block.
                if (obstacle == null || obstacle.transform.IsChildOf(hero.transform) ||
                    WeaverNeedolinCharm.IsCharmedSource(obstacle.gameObject))
                {
                    continue;
                }

                // Solid colliders on an environment layer block, triggers on those layers do not,
                // and enemies, hazards and tink surfaces block even as triggers. Example: layer 8
                // tests bit 1 << 8 = 256 of the mask.
                if ((!obstacle.isTrigger && ((1 << obstacle.gameObject.layer) & GlideCrestCache.EnvironmentLayerMask) != 0) ||
                    obstacle.GetComponentInParent<HealthManager>() != null ||
                    obstacle.GetComponentInParent<DamageHero>() != null ||
                    obstacle.GetComponentInParent<TinkEffect>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsNormalAttackAdvanceRuntimeValid()
        {
            if (hero == null || heroBody == null || !IsWeaverEquipped() ||
                sceneTransitionCleanupInProgress)
            {
                return false;
            }

            Scene heroScene = hero.gameObject.scene;
            // The scene must still be loaded and must match the handle stored when the advance
            // started.
            if (!heroScene.IsValid() || !heroScene.isLoaded ||
                hero.gameObject.scene.handle != normalAttackAdvanceSceneHandle)
            {
                return false;
            }

            // Chaining into the next normal step changes ActiveNormalStep, which ends this step's
            // advance.
            if (!hero.cState.attacking ||
                moveController.ActiveNormalMove == null ||
                moveController.ActiveNormalStep != normalAttackAdvanceStep ||
                moveController.Phase == WeaverMovePhase.None)
            {
                return false;
            }

            // The advance runs through every phase except None and Recovery.
            return moveController.Phase != WeaverMovePhase.Recovery;
        }

        // When stopInjectedForwardVelocity is set, horizontal velocity still
        // pointing along the advance is replaced by the live walking velocity.
        private void StopNormalAttackAdvance(bool stopInjectedForwardVelocity)
        {
            // Repeated calls after the first do nothing.
            if (!normalAttackAdvanceActive)
            {
                return;
            }

            normalAttackAdvanceActive = false;

            // Horizontal velocity is replaced only while it still points along the advance.
            // Example: direction -1 with vx -5 gives 5 > 0 and is replaced, while a knockback of
            // vx +3 is kept.
            if (stopInjectedForwardVelocity && heroBody != null &&
                heroBody.linearVelocity.x * normalAttackAdvanceDirection > 0f)
            {
                heroBody.linearVelocity = new Vector2(GetNormalWalkingVelocity(), heroBody.linearVelocity.y);
            }

            normalAttackAdvanceStep = 0;
            // -1 marks "no scene" until the next StartNormalAttackAdvance.
            normalAttackAdvanceSceneHandle = -1;
            normalAttackAdvanceDistance = 0f;
            normalAttackAdvanceSpeed = 0f;
            normalAttackAdvanceUntil = 0f;
        }

        private static bool IsOneHitCounterStyleSelected()
        {
            // With no config binding the style never counts as selected; otherwise an exact
            // ordinal match with this fixed value is required.
            return WeaverCrestPlugin.WeaverTimeCounterStyle != null &&
                string.Equals(WeaverCrestPlugin.WeaverTimeCounterStyle.Value, "一击流", StringComparison.Ordinal);
        }

        private IEnumerator PlayOneHitCounterPassThrough(HealthManager target)
        {
            // An unavailable target ends the coroutine before any facing or position is changed.
            if (!IsExecutionTargetAvailable(target))
            {
                yield break;
            }

            ResolveOneHitCounterAssets();
            // The travel direction points toward the target; a target directly above or below
            // counts as to the right.
            float direction = target.TargetPoint.x >= hero.transform.position.x ? 1f : -1f;
            oneHitCounterTravelDirection = direction;
            // An infinite lock keeps MaintainOneHitCounterLateFacing forcing this facing; nothing
            // in this coroutine shortens it.
            oneHitCounterFacingLockUntil = float.PositiveInfinity;
            MaintainOneHitCounterFacing(direction);
            Vector2 start = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            // Height alignment runs only for targets further away than the minimum gap, and the
            // start point is read again afterwards.
            if (Mathf.Abs(target.TargetPoint.x - start.x) > CounterHopMinHorizontalGap)
            {
                yield return AlignWeaverCounterHeight(target);
                start = heroBody.position;
            }
            float targetHalfWidth = ResolveOneHitTargetHalfWidth(target);
            // The destination lies past the target's far side. Example: target at x=10, half width
            // 1.2, moving right gives 11.2 plus the projectile radius.
            float destinationX = target.TargetPoint.x + direction * (targetHalfWidth + BrutalSmashProjectileRadius);
            // The terrain clamp and then the scene-gate clamp can each only shorten the lunge
            // toward the start.
            destinationX = ClampOneHitDestinationToTerrain(start, destinationX, direction);
            destinationX = ClampOneHitDestinationToSceneGate(start, destinationX, direction);
            // The lunge keeps the start height and moves only horizontally.
            Vector2 destination = new Vector2(destinationX, start.y);
            float distance = Mathf.Abs(destination.x - start.x);
            float minDuration = OneHitCounterMinTravelDuration;
            // If the configured maximum is below the minimum, the minimum wins.
            float maxDuration = Mathf.Max(minDuration, OneHitCounterMaxTravelDuration);
            // Example with the default speed of 24: a 6 m lunge gives 0.25 s, raised to 0.32; an
            // 18 m lunge gives 0.75 s, cut to 0.55.
            float duration = Mathf.Clamp(distance / OneHitCounterTravelSpeed, minDuration, maxDuration);
            yield return PlayOneHitCounterAntic(direction);
            // The antic takes time, so the target and scene are checked again before the lunge
            // begins.
            if (!IsExecutionTargetAvailable(target) || !IsOneHitCounterSceneValid())
            {
                yield break;
            }

            PlayChargedSlashVoice();
            CreateOneHitCounterBodyVisual(direction);
            float elapsed = 0f;
            bool impactPlayed = false;
            // The target's x is captured once; the impact fires when the hero passes this
            // snapshot, even if the target has moved since.
            float targetX = target.TargetPoint.x;
            while (elapsed < duration && IsExecutionTargetAvailable(target) && IsOneHitCounterSceneValid())
            {
                // Unscaled time keeps the lunge at full pace while game time is slowed.
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                // Progress is used as it is, so the motion is linear.
                float eased = progress;
                Vector2 position = Vector2.Lerp(start, destination, eased);
                SetOneHitHeroPosition(position);
                MaintainOneHitCounterFacing(direction);
                // The impact plays once, on the first frame the hero reaches or passes the
                // snapshot x in the travel direction.
                if (!impactPlayed && ((direction > 0f && position.x >= targetX) ||
                    (direction < 0f && position.x <= targetX)))
                {
                    impactPlayed = true;
                    UpdateOneHitCounterBodyVisual(position, direction, progress, impactPlayed);
                    PlayOneHitCounterPassImpact(target, direction);
                }
                else
                {
                    UpdateOneHitCounterBodyVisual(position, direction, progress, impactPlayed);
                }
                yield return null;
            }
            // The hero is snapped to the destination even when the loop stopped early because the
            // target became unavailable.
            if (IsOneHitCounterSceneValid())
            {
                SetOneHitHeroPosition(destination);
                MaintainOneHitCounterFacing(direction);
            }
            // The loop visual is updated whether or not the scene is still valid here.
            UpdateOneHitCounterBodyLoopVisual(direction);
        }

        // Take animation control and hold the grounded preparation pose before
        // the lunge.
        private IEnumerator PlayOneHitCounterAntic(float direction)
        {
            // Animation control is acquired only once per counter, and the returned version is
            // kept in a field.
            if (!oneHitCounterAnimationControlStopped && hero != null)
            {
                oneHitCounterAnimationControlVersion = AcquireWeaverAnimationControl();
                oneHitCounterAnimationControlStopped = true;
            }

            // The finally block disposes this temporary body when the loop ends or the iterator is
            // disposed.
            WeaverImportedHornetBody antic = new WeaverImportedHornetBody(hero, direction);
            Vector2 heldPosition = heroBody != null
                ? heroBody.position
                : (Vector2)hero.transform.position;
            float waitUntil = Time.unscaledTime + OneHitCounterAnticDuration;
            float started = Time.unscaledTime;
            try
            {
                while (Time.unscaledTime < waitUntil && IsOneHitCounterSceneValid())
                {
                    // The antic frame is chosen from the time elapsed since the antic began.
                    antic.SetFrameIndex("ground_antic",
                        WeaverDashMotionPolicy.AnticFrame(Time.unscaledTime - started), 0f);
                    // Re-pinning the position every frame holds the hero in place against physics
                    // during the antic.
                    SetOneHitHeroPosition(heldPosition);
                    MaintainOneHitCounterFacing(direction);
                    yield return null;
                }
            }
            finally
            {
                antic.Dispose();
            }
        }

        // One-hit counter settings, with stock fallbacks when no config binding
        // exists. Durations are in unscaled seconds.
        private static float OneHitCounterTravelSpeed =>
            Mathf.Max(0.1f,
                WeaverCrestPlugin.WeaverTimeOneHitTravelSpeed == null
                    ? 24f
                    : WeaverCrestPlugin.WeaverTimeOneHitTravelSpeed.Value);

        private static float OneHitCounterMinTravelDuration =>
            Mathf.Max(0.01f,
                WeaverCrestPlugin.WeaverTimeOneHitMinTravelDuration == null
                    ? 0.32f
                    : WeaverCrestPlugin.WeaverTimeOneHitMinTravelDuration.Value);

        private static float OneHitCounterMaxTravelDuration =>
            Mathf.Max(0.01f,
                WeaverCrestPlugin.WeaverTimeOneHitMaxTravelDuration == null
                    ? 0.55f
                    : WeaverCrestPlugin.WeaverTimeOneHitMaxTravelDuration.Value);

        /// <summary>
        /// An antic duration of 0 is allowed, and then PlayOneHitCounterAntic runs no loop frames
        /// at all.
        /// </summary>
        private static float OneHitCounterAnticDuration =>
            Mathf.Max(0f,
                WeaverCrestPlugin.WeaverTimeOneHitAnticDuration == null
                    ? 0.16f
                    : WeaverCrestPlugin.WeaverTimeOneHitAnticDuration.Value);

        private static float OneHitCounterDamageDelay =>
            Mathf.Max(0f,
                WeaverCrestPlugin.WeaverTimeOneHitDamageDelay == null
                    ? 0.48f
                    : WeaverCrestPlugin.WeaverTimeOneHitDamageDelay.Value);

        /// <summary>
        /// The 0.01 floor keeps the hit interval positive even when the config sets it to 0 or
        /// less.
        /// </summary>
        private static float OneHitCounterHitInterval =>
            Mathf.Max(0.01f,
                WeaverCrestPlugin.WeaverTimeOneHitHitInterval == null
                    ? 0.09f
                    : WeaverCrestPlugin.WeaverTimeOneHitHitInterval.Value);
        private IEnumerator WaitOneHitCounterBeat(float duration, float direction)
        {
            // A negative duration counts as 0; the updates after the loop still run once, so even
            // a zero-length beat refreshes facing, visual and victim pose.
            float waitUntil = Time.unscaledTime + Mathf.Max(0f, duration);
            while (Time.unscaledTime < waitUntil && IsOneHitCounterSceneValid())
            {
                MaintainOneHitCounterFacing(direction);
                UpdateOneHitCounterBodyLoopVisual(direction);
                MaintainOneHitCounterVictimPose();
                yield return null;
            }
            MaintainOneHitCounterFacing(direction);
            UpdateOneHitCounterBodyLoopVisual(direction);
            MaintainOneHitCounterVictimPose();
        }

        private void MaintainOneHitCounterFacing(float direction)
        {
            if (!IsOneHitCounterSceneValid())
            {
                return;
            }
            if (direction >= 0f)
            {
                hero.FaceRight();
            }
            else
            {
                hero.FaceLeft();
            }
        }

        // Late behaviours can change facing after the main Update. Re-assert it
        // while the counter holds its target or the facing lock is still running.
        private void MaintainOneHitCounterLateFacing()
        {
            // The hold applies while a non-final execution is active under the one-hit style.
            bool capturedCounter = executionActive && !finalExecutionActive &&
                IsOneHitCounterStyleSelected();
            // With the lock at positive infinity this stays true, so facing keeps being forced
            // after the capture ends.
            bool lockedEscape = Time.unscaledTime < oneHitCounterFacingLockUntil;
            if (capturedCounter || lockedEscape)
            {
                MaintainOneHitCounterFacing(oneHitCounterTravelDirection);
            }
            if (capturedCounter)
            {
                MaintainOneHitCounterVictimPose();
            }
        }

        private static float ResolveOneHitTargetHalfWidth(HealthManager target)
        {
            // Targets are never treated as narrower than 0.9 on each side.
            float halfWidth = 0.9f;
            // Inactive child colliders are included in the width.
            Collider2D[] colliders = target != null ? target.GetComponentsInChildren<Collider2D>(true) : null;
            if (colliders == null)
            {
                return halfWidth;
            }
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    // extents.x is half of each collider's world-space width; the widest one wins.
                    halfWidth = Mathf.Max(halfWidth, Mathf.Abs(colliders[i].bounds.extents.x));
                }
            }
            // Example: a collider 4 wide gives 2, which is then cut down to DownDiveBladeWidth if
            // that is smaller.
            return Mathf.Clamp(halfWidth, 0.9f, DownDiveBladeWidth);
        }

        private static float ClampOneHitDestinationToTerrain(Vector2 start, float destinationX, float direction)
        {
            float distance = Mathf.Abs(destinationX - start.x);
            // The ray starts 0.3 above the start point and only covers the planned distance.
            RaycastHit2D[] hits = Physics2D.RaycastAll(start + Vector2.up * 0.3f,
                Vector2.right * direction, distance, GlideCrestCache.EnvironmentLayerMask);
            float nearest = distance;
            for (int i = 0; i < hits.Length; i++)
            {
                // Only solid hits count; triggers on environment layers do not shorten the lunge.
                if (hits[i].collider != null && !hits[i].collider.isTrigger && hits[i].distance < nearest)
                {
                    nearest = hits[i].distance;
                }
            }
            if (nearest < distance)
            {
                // The hero stops 0.55 short of the nearest wall. Example: a wall 3 away gives
                // 2.45; a wall closer than 0.55 means no movement.
                destinationX = start.x + direction * Mathf.Max(0f, nearest - 0.55f);
            }
            return destinationX;
        }

        // A Transition Point identifies the forward scene boundary. Clamp before
        // the first gate collider ahead on the path, leaving a small margin.
        private static float ClampOneHitDestinationToSceneGate(
            Vector2 start, float destinationX, float direction)
        {
            float distance = Mathf.Abs(destinationX - start.x);
            // Every active TransitionPoint is checked, whichever loaded scene it belongs to.
            foreach (UnityEngine.Object resident in UnityEngine.Object.FindObjectsByType(
                typeof(TransitionPoint), FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                TransitionPoint gate = resident as TransitionPoint;
                Collider2D gateCollider = gate != null ? gate.GetComponent<Collider2D>() : null;
                if (gateCollider == null || !gateCollider.enabled ||
                    !gate.gameObject.scene.IsValid() || !gate.gameObject.scene.isLoaded)
                {
                    continue;
                }
                Bounds bounds = gateCollider.bounds;
                // A gate only counts if the start height lies within its bounds widened by 0.75
                // above and below.
                if (start.y < bounds.min.y - 0.75f || start.y > bounds.max.y + 0.75f)
                {
                    continue;
                }
                // The gate edge nearest the hero in the travel direction is used.
                float gateX = direction > 0f ? bounds.min.x : bounds.max.x;
                // Only gates ahead of the start give a positive value; gates behind, or
                // overlapping the start edge, are skipped.
                float penetration = (gateX - start.x) * direction;
                if (penetration > 0f && penetration < distance)
                {
                    distance = penetration;
                }
            }
            if (distance < Mathf.Abs(destinationX - start.x))
            {
                // The hero stops 0.8 short of the gate. Example: a gate 5 ahead of a 7 m lunge
                // gives 4.2.
                destinationX = start.x + direction * Mathf.Max(0f, distance - 0.8f);
            }
            return destinationX;
        }

        private bool IsOneHitCounterSceneValid()
        {
            // A matching generation and scene handle from the start of the counter are required,
            // so any scene change turns every positioning helper into a no-op.
            return !sceneTransitionCleanupInProgress &&
                hero != null &&
                oneHitCounterSceneGeneration == combatSceneGeneration &&
                hero.gameObject.scene.IsValid() &&
                hero.gameObject.scene.isLoaded &&
                hero.gameObject.scene.handle == oneHitCounterSceneHandle &&
                !hero.cState.transitioning &&
                (GameManager.instance == null || !GameManager.instance.IsInSceneTransition);
        }

        private void SetOneHitHeroPosition(Vector2 position)
        {
            // Writes are skipped once the scene is no longer valid, so the hero is never placed in
            // a scene it has left.
            if (!IsOneHitCounterSceneValid())
            {
                return;
            }
            if (heroBody != null)
            {
                // Zeroing velocity stops physics from drifting the hero between scripted
                // placements.
                heroBody.linearVelocity = Vector2.zero;
                heroBody.position = position;
            }
            if (hero != null)
            {
                // The transform is set as well, so the new position shows this frame instead of
                // waiting for the next physics sync.
                hero.transform.position = position;
            }
        }

        // Scripted one-hit counter damage, applied directly rather than through
        // the ordinary hero hit path.
        private void ApplyOneHitCounterDamage(HealthManager target, int hitIndex)
        {
            HitInstance hit = default(HitInstance);
            hit.Source = hero.gameObject;
            hit.IsFirstHit = hitIndex == 0;
            hit.AttackType = AttackTypes.Nail;
            hit.NailElement = NailElements.None;
            hit.IsUsingNeedleDamageMult = true;
            hit.DamageScalingLevel = PlayerData.instance.nailUpgrades + 1;
            // Damage is at least 1. Example: nail damage 13 with a multiplier of 3 gives 39.
            hit.DamageDealt = Mathf.Max(1, Mathf.RoundToInt(
                PlayerData.instance.nailDamage * OneHitCounterDamageMultiplier));
            // Facing right gives direction 0; facing left uses the arc constant.
            hit.Direction = hero.cState.facingRight ? 0f : CounterThrowArcDegrees;
            hit.MagnitudeMultiplier = 0f;
            hit.Multiplier = 1f;
            hit.IgnoreInvulnerable = true;
            hit.HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Minimal;
            hit.SilkGeneration = HitSilkGeneration.None;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;
            // Only the first hit carries stun damage, and it carries the maximum amount.
            hit.StunDamage = hitIndex == 0 ? float.MaxValue : 0f;
            hit.NonLethal = false;

            // Both flags stay set only for this damage call, and the finally block clears them
            // even if the call throws.
            ScriptedHeavyHitInProgress = true;
            UnblockableSkillHitInProgress = true;
            try
            {
                ApplyDirectWeaverCounterDamage(target, hit.DamageDealt, true);
                // Stun is applied only to a target that survived the damage.
                if (target != null && !target.GetIsDead())
                {
                    target.ApplyStunDamage(hit.StunDamage);
                }
            }
            finally
            {
                UnblockableSkillHitInProgress = false;
                ScriptedHeavyHitInProgress = false;
            }
        }

        private void PlayOneHitCounterPassImpact(HealthManager target, float direction)
        {
            if (target == null)
            {
                return;
            }
            // The first impact captures the target by setting up the victim pose and execution
            // state and applying maximum stun; later impacts skip this.
            if (!executionTargetCaptured)
            {
                BeginOneHitCounterVictimPose(target);
                PrepareExecutionState(target, false, true);
                target.ApplyStunDamage(float.MaxValue);
            }

            HitInstance hit = default(HitInstance);
            hit.Source = hero.gameObject;
            hit.IsFirstHit = true;
            hit.AttackType = AttackTypes.Nail;
            hit.NailElement = NailElements.None;
            hit.DamageDealt = 0;
            hit.Direction = direction > 0f ? 0f : CounterThrowArcDegrees;
            hit.MagnitudeMultiplier = 0f;
            hit.Multiplier = 1f;
            hit.IgnoreInvulnerable = true;
            hit.HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Full;
            hit.SilkGeneration = HitSilkGeneration.None;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;
            hit.NonLethal = true;
            hit.ForceNotWeakHit = true;

            // A zero-damage, non-lethal hit only plays the target's hit effect.
            IHitEffectReciever reciever = target.GetComponent<IHitEffectReciever>() ??
                target.GetComponentInChildren<IHitEffectReciever>(true);
            // Without a receiver, no effect plays.
            reciever?.ReceiveHitEffect(hit);
        }
    }
}
