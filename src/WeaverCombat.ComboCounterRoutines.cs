/*
 * Coroutine bodies for the Weaver counter and its follow-ups, each written as a resumable
 * enumerator. Its state field picks the step the next MoveNext runs, and its current field holds
 * what Unity waits on: null for one frame, a WaitForSecondsRealtime, or a nested enumerator.
 * ComboCounterRoutine checks the target, dashes beside it, lands up to six slashes and then yields
 * an ExecutionFinisherRoutine. The finisher sets owner.linkFinisherCompleted, which the counter's
 * Cleanup reads. The other four routines run on their own: a released-target watch, a sideways
 * launch, a silhouette fade and a team leap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        private sealed partial class ComboCounterRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// What the coroutine runner waits on after MoveNext returns true; in this class it is
            /// written only by Pause.
            /// </summary>
            private object current;

            private int state;

            /// <summary>
            /// Public fields are filled in before the first MoveNext; owner must be set, since
            /// every step reads it.
            /// </summary>
            public WeaverCombat owner;

            /// <summary>
            /// The enemy picked for the counter. BeginCounter copies it to owner.executionTarget,
            /// and from the slashes on, the owner's copy is the one checked and hit.
            /// </summary>
            public HealthManager target;

            public bool animationControlHeld;

            /// <summary>
            /// Token from AcquireWeaverAnimationControl that is passed back on release; it is -1
            /// until StartDash acquires control.
            /// </summary>
            public int animationControlVersion;

            /// <summary>
            /// Decided once in BeginCounter from the target's x against the hero's. The dash end
            /// and the final position both stand 1.75 units on the hero's side of the target.
            /// </summary>
            public bool targetOnRight;

            /// <summary>
            /// Hero position the dash interpolates from. ApproachTarget sets it, and case 3 sets it
            /// again after height alignment, so the dash starts from wherever alignment left the
            /// body.
            /// </summary>
            public Vector2 dashStart;

            /// <summary>
            /// Height held through the whole dash and the final placement, so the hero moves only
            /// sideways toward a target that may rise or fall.
            /// </summary>
            public float dashY;

            /// <summary>
            /// Target point sampled once when the dash starts. It sets only the distance and
            /// duration; the path itself follows the live target point each frame.
            /// </summary>
            public Vector2 initialTargetPoint;

            public float dashDistance;

            public float dashDuration;

            /// <summary>
            /// Real seconds spent dashing so far, advanced by unscaled delta time in ContinueDash.
            /// </summary>
            public float dashElapsed;

            public float dashProgress;

            public float easedProgress;

            public Vector2 targetPoint;

            public Vector2 dashEnd;

            public Vector2 dashPosition;

            public Vector2 finalTargetPoint;

            public Vector2 finalPosition;

            /// <summary>
            /// Slash number 1 to 6 passed to StartExecutionVisual; the finisher uses 7.
            /// </summary>
            public int slashIndex;

            /// <summary>
            /// Each resume runs one step of the counter. state holds the step to run next: 0 is the
            /// start, 2 to 8 are the waits, 1 means started and not yet finished, and -1 means
            /// finished. Any step that is not finished must still reach Cleanup through Dispose.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // finished stays false only when a step throws. The finally block then disposes,
                // so Cleanup still releases the execution state before the exception propagates.
                bool finished = false;
                bool result;
                try
                {
                    // Any value not listed here, including 1 and -1, ends the enumeration at once
                    // without doing any work.
                    switch (state)
                    {
                    case 0:
                        result = BeginCounter();
                        break;
                    case 2:
                        // state is set back to 1 before the step runs. If the step throws or exits
                        // early, Dispose then sees a running state and cleans up.
                        state = 1;
                        result = ApproachTarget();
                        break;
                    case 3:
                        state = 1;
                        // Takes the body position after AlignWeaverCounterHeight has finished, so
                        // the dash starts from the aligned height.
                        dashStart = owner.heroBody.position;
                        result = StartDash();
                        break;
                    case 4:
                        state = 1;
                        result = ContinueDash();
                        break;
                    case 5:
                        state = 1;
                        result = HitAfterSlash();
                        break;
                    case 6:
                        state = 1;
                        // slashIndex goes up here, after the 0.115 s wait, so ContinueSlashes sees
                        // the next number. Starting from 1, this gives slashes 1 through 6.
                        slashIndex++;
                        result = ContinueSlashes();
                        break;
                    case 7:
                        state = 1;
                        // Yields the finisher enumerator itself with damage multiplier 0.5. Unity
                        // runs it as a nested coroutine and resumes this routine in state 8 once
                        // it ends.
                        result = Pause(owner.PlayExecutionFinisher(owner.executionTarget, 0.5f), 8);
                        break;
                    case 8:
                        state = 1;
                        // Normal end of the counter. Cleanup sets state to -1, so any later
                        // Dispose does nothing.
                        Cleanup();
                        result = false;
                        break;
                    default:
                        result = false;
                        break;
                    }
                    finished = true;
                }
                finally
                {
                    // This runs only when a step threw. Dispose checks state, so a counter that
                    // has not started or is already cleaned up is left alone.
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
                return result;
            }

            /// <summary>
            /// Every suspension goes through here. It stores the value to yield and the step to
            /// resume at, then returns true so the runner calls MoveNext again later.
            /// </summary>
            private bool Pause(object instruction, int nextState)
            {
                current = instruction;
                state = nextState;
                return true;
            }

            private bool BeginCounter()
            {
                // state is -1 while the target is checked, so Dispose does nothing if the counter
                // never really started. EndLinkTime is called here directly instead.
                state = -1;
                // When the target is unavailable, the counter ends before any owner execution
                // fields are claimed, so only the link time needs ending.
                if (!owner.IsExecutionTargetAvailable(target))
                {
                    owner.EndLinkTime();
                    return false;
                }
                // These owner fields are shared with the finisher and other owner methods.
                // executionTargetCaptured starts false so the first HitAfterSlash prepares the
                // target, and linkFinisherCompleted stays false unless the finisher reaches its
                // last step.
                owner.executionActive = true;
                owner.executionTarget = target;
                owner.executionTargetCaptured = false;
                owner.executionPinsTargetToHero = false;
                owner.linkFinisherCompleted = false;
                // animationControlHeld records whether animation control is currently held.
                // Cleanup releases it only when this is true, so it is never released twice.
                animationControlHeld = false;
                animationControlVersion = -1;
                // state becomes 1 only after the execution fields are set up, so any later Dispose
                // runs Cleanup against a consistent state.
                state = 1;
                // Cancels any attack in progress and turns off damage on both nail slashes and the
                // flurry slash. The slash objects are read through NormalSlashField and
                // AlternateSlashField, and the as cast gives null for anything that is not a
                // NailSlash.
                owner.hero.CancelAttack();
                owner.DisableSlashDamage(NormalSlashField.GetValue(owner.hero) as NailSlash);
                owner.DisableSlashDamage(AlternateSlashField.GetValue(owner.hero) as NailSlash);
                owner.DisableSlashDamage(owner.flurrySlash);
                owner.PlayCounterOpeningHornetVoice();
                // The >= test sends a target at exactly the hero's x to the right: target x 5 with
                // hero x 5 gives targetOnRight true.
                targetOnRight = target.TargetPoint.x >= owner.hero.transform.position.x;
                if (targetOnRight)
                {
                    owner.hero.FaceRight();
                }
                else
                {
                    owner.hero.FaceLeft();
                }
                owner.hero.AnimCtrl.PlayClipForced("Idle");
                // Velocity is zeroed so the hero does not drift during the 0.2 s pause. Realtime
                // waits are not affected by Time.timeScale.
                if (owner.heroBody != null)
                {
                    owner.heroBody.linearVelocity = Vector2.zero;
                }
                return Pause(new WaitForSecondsRealtime(0.2f), 2);
            }

            private bool ApproachTarget()
            {
                // The target may have died or gone during the pause. State is 1 here, so Dispose
                // runs Cleanup.
                if (!owner.IsExecutionTargetAvailable(target))
                {
                    ((IDisposable)this).Dispose();
                    return false;
                }
                // Falls back to the transform position when there is no Rigidbody2D.
                dashStart = owner.heroBody != null ? owner.heroBody.position : (Vector2)owner.hero.transform.position;
                // A horizontal gap wider than CounterHopMinHorizontalGap first waits on
                // AlignWeaverCounterHeight and resumes in case 3. A closer target is dashed to at
                // once from the current position.
                if (Mathf.Abs(target.TargetPoint.x - dashStart.x) > CounterHopMinHorizontalGap)
                {
                    return Pause(owner.AlignWeaverCounterHeight(target), 3);
                }
                return StartDash();
            }

            private bool StartDash()
            {
                dashY = dashStart.y;
                initialTargetPoint = (Vector2)target.TargetPoint;
                dashDistance = Mathf.Abs(initialTargetPoint.x - dashStart.x);
                // Duration is distance at 24 units per second, capped at 0.6 s: a 12 unit gap
                // gives 0.5 s, and a 30 unit gap gives 1.25 s cut to 0.6. A very short gap is
                // raised to DownDiveEnemyExitDuration.
                dashDuration = Mathf.Clamp(dashDistance / 24f, DownDiveEnemyExitDuration, 0.6f);
                dashElapsed = 0f;
                // Animation control is taken before the Dash clip is forced. animationControlHeld
                // is set right after, so a failure from here on still releases it.
                animationControlVersion = owner.AcquireWeaverAnimationControl();
                animationControlHeld = true;
                owner.hero.AnimCtrl.PlayClipForced("Dash");
                return ContinueDash();
            }

            private bool ContinueDash()
            {
                // Each resume moves the dash forward by one frame of unscaled time. The loop ends
                // when the duration is used up or the target becomes unavailable.
                if (dashElapsed < dashDuration && owner.IsExecutionTargetAvailable(target))
                {
                    dashElapsed += Time.unscaledDeltaTime;
                    // Worked example: with a 0.5 s dash, after 0.125 s progress is 0.25 and
                    // SmoothStep gives 0.15625, so the hero has covered about 16% of the path.
                    dashProgress = Mathf.Clamp01(dashElapsed / dashDuration);
                    // SmoothStep eases in and out. At the halfway time (dashProgress 0.5) the hero is
                    // halfway along, and the movement is slow near both ends.
                    easedProgress = Mathf.SmoothStep(0f, 1f, dashProgress);
                    targetPoint = (Vector2)target.TargetPoint;
                    // The end point is recomputed every frame from the live target, 1.75 units
                    // short on the hero's side and at the fixed dashY, so a moving target is
                    // tracked. A target at x 10 on the right gives an end x of 8.25.
                    dashEnd = new Vector2(targetPoint.x + (targetOnRight ? -1.75f : 1.75f), dashY);
                    dashPosition = Vector2.Lerp(dashStart, dashEnd, easedProgress);
                    // Velocity is zeroed and both body and transform are written, so physics adds
                    // no motion between frames and both positions agree before the next physics
                    // step.
                    if (owner.heroBody != null)
                    {
                        owner.heroBody.linearVelocity = Vector2.zero;
                        owner.heroBody.position = dashPosition;
                        owner.hero.transform.position = dashPosition;
                    }
                    else
                    {
                        owner.hero.transform.position = dashPosition;
                    }
                    // A null yield waits one frame and resumes in case 4.
                    return Pause(null, 4);
                }
                // Control is released and animationControlHeld cleared before the availability
                // check, so the Dispose below does not release control a second time.
                owner.ReleaseWeaverAnimationControl(animationControlVersion);
                animationControlHeld = false;
                if (!owner.IsExecutionTargetAvailable(target))
                {
                    ((IDisposable)this).Dispose();
                    return false;
                }
                // Snaps to the spot beside the target's current point, which may have moved since
                // the last dash frame, still at dashY.
                finalTargetPoint = (Vector2)target.TargetPoint;
                finalPosition = new Vector2(finalTargetPoint.x + (targetOnRight ? -1.75f : 1.75f), dashY);
                if (owner.heroBody != null)
                {
                    owner.heroBody.linearVelocity = Vector2.zero;
                    owner.heroBody.position = finalPosition;
                }
                owner.hero.transform.position = finalPosition;
                slashIndex = 1;
                return ContinueSlashes();
            }

            private bool ContinueSlashes()
            {
                // Slashes continue while fewer than seven have played, IsWeaverEquipped still
                // holds and the owner's execution target is available. If any check fails, the
                // counter goes straight to FinishCombo.
                if (slashIndex <= 6 && WeaverCombat.IsWeaverEquipped() && owner.IsExecutionTargetAvailable(owner.executionTarget))
                {
                    // After the first hit has captured the target, its pose is held again before
                    // each later slash visual.
                    if (owner.executionTargetCaptured)
                    {
                        owner.HoldExecutionPose();
                    }
                    owner.PlayCounterSlashVoice();
                    owner.StartExecutionVisual(slashIndex, false);
                    // HitAfterSlash applies damage 0.045 s after the visual starts. Each slash
                    // takes 0.045 + 0.115 = 0.16 s of real time, so six take 0.96 s.
                    return Pause(new WaitForSecondsRealtime(0.045f), 5);
                }
                return FinishCombo();
            }

            private bool HitAfterSlash()
            {
                // Only the first hit, while executionTargetCaptured is false, prepares the
                // execution state for the target and holds its pose.
                if (!owner.executionTargetCaptured)
                {
                    owner.PrepareExecutionState(owner.executionTarget, false, false);
                    owner.HoldExecutionPose();
                }
                // Each counter slash hits with multiplier 0.25; the finisher started in state 7
                // uses 0.5.
                owner.ApplyExecutionHit(owner.executionTarget, 0.25f, false);
                return Pause(new WaitForSecondsRealtime(0.115f), 6);
            }

            private bool FinishCombo()
            {
                // Reached after six slashes or an early stop. If the target is unavailable, the
                // finisher is skipped and Cleanup runs with linkFinisherCompleted still false, so
                // there is no recovery voice and no cooldown.
                if (!owner.IsExecutionTargetAvailable(owner.executionTarget))
                {
                    Cleanup();
                    return false;
                }
                owner.HoldExecutionPose();
                // Holds the pose for DownDiveEnemyExitDuration seconds before case 7 starts the
                // finisher. This happens even when the slashes stopped because IsWeaverEquipped
                // turned false, as long as the target is available.
                return Pause(new WaitForSecondsRealtime(DownDiveEnemyExitDuration), 7);
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // The routine cannot be restarted; each run needs a new instance.
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
                // Only states 1 to 8 clean up. State 0 (never started) and -1 (already cleaned up)
                // return, so Cleanup runs at most once per instance.
                switch (state)
                {
                default:
                    return;
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                    try
                    {
                    }
                    finally
                    {
                        Cleanup();
                    }
                    return;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public ComboCounterRoutine(int state)
            {
                // State 0 makes the first MoveNext run BeginCounter.
                this.state = state;
            }

            private void Cleanup()
            {
                // state goes to -1 first, so a Dispose reached from inside the calls below does
                // nothing.
                state = -1;
                if (animationControlHeld)
                {
                    owner.ReleaseWeaverAnimationControl(animationControlVersion);
                }
                // The flag is read before the release calls run, so the recovery voice and
                // cooldown follow the value the finisher left.
                bool finisherLanded = owner.linkFinisherCompleted;
                owner.ReleaseExecutionTarget();
                owner.EndLinkTime();
                owner.ClearCounterResidualHeroMotion();
                if (finisherLanded)
                {
                    owner.PlayCounterRecoveryHornetVoice();
                }
                if (finisherLanded)
                {
                    owner.StartWeaverTimeCooldown();
                }
                // Clears the owner's reference to the running execution routine.
                owner.executionRoutine = null;
            }
        }

        /// <summary>
        /// Builds the finisher that the counter's state 7 yields as a nested coroutine.
        /// </summary>
        private IEnumerator PlayExecutionFinisher(HealthManager target, float damageMultiplier)
        {
            return new ExecutionFinisherRoutine(0)
            {
                owner = this,
                target = target,
                damageMultiplier = damageMultiplier
            };
        }

        /// <summary>
        /// One heavy finishing slash. It takes animation control, shows slash visual 7, waits a
        /// windup based on the Slash clip length, hits with the given multiplier, waits out the
        /// recovery, marks the finisher complete and then gives animation control back.
        /// </summary>
        private sealed class ExecutionFinisherRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public WeaverCombat owner;

            public HealthManager target;

            /// <summary>
            /// Multiplier passed to ApplyExecutionHit; it is 0.5 when the counter starts the
            /// finisher.
            /// </summary>
            public float damageMultiplier;

            public NailSlash slash;

            public tk2dSpriteAnimator animator;

            public tk2dSpriteAnimationClip slashClip;

            public float clipDuration;

            public float windup;

            public float recovery;

            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                bool result;
                try
                {
                    switch (state)
                    {
                    case 0:
                        // state is -1 while control is acquired, so a throw there skips Cleanup.
                        // Once the version is stored on the owner, state 1 makes Dispose restore
                        // control.
                        state = -1;
                        owner.finisherAnimationControlVersion = owner.AcquireWeaverAnimationControl();
                        state = 1;
                        owner.HoldExecutionPose();
                        slash = owner.StartExecutionVisual(7, true);
                        owner.PlayChargedSlashVoice();
                        animator = owner.hero.GetComponent<tk2dSpriteAnimator>();
                        // When there is no animator or no Slash clip, a clip length of 0.3 s is
                        // used.
                        slashClip = ((animator != null) ? animator.GetClipByName("Slash") : null);
                        clipDuration = ((slashClip != null) ? slashClip.Duration : 0.3f);
                        // Windup is 42% of the clip, kept between 0.1 and 0.16 s. The 0.3 s
                        // default gives 0.126 s; a 0.5 s clip gives 0.21, cut to 0.16.
                        windup = Mathf.Clamp(clipDuration * 0.42f, 0.1f, 0.16f);
                        current = new WaitForSecondsRealtime(windup);
                        state = 2;
                        result = true;
                        break;
                    case 2:
                        state = 1;
                        // A target lost during the windup ends the finisher without damage.
                        // Dispose cleans up because state is 1, and linkFinisherCompleted stays
                        // false.
                        if (!owner.IsExecutionTargetAvailable(target))
                        {
                            ((IDisposable)this).Dispose();
                            result = false;
                            break;
                        }
                        // The slash visual from StartExecutionVisual fires as the damage lands; it
                        // may be null.
                        if (slash != null)
                        {
                            slash.StartSlash();
                        }
                        owner.ApplyExecutionHit(target, damageMultiplier, true);
                        // Recovery is the rest of the clip, kept between 0.14 and 0.3 s. With the
                        // default clip it is 0.3 - 0.126 = 0.174 s.
                        recovery = Mathf.Clamp(clipDuration - windup, 0.14f, 0.3f);
                        current = new WaitForSecondsRealtime(recovery);
                        state = 3;
                        result = true;
                        break;
                    case 3:
                        state = 1;
                        // Set only after the recovery wait, so the counter's Cleanup plays the
                        // recovery voice and starts the cooldown only when the finisher ran to the
                        // end.
                        owner.linkFinisherCompleted = true;
                        Cleanup();
                        result = false;
                        break;
                    default:
                        result = false;
                        break;
                    }
                    finished = true;
                }
                finally
                {
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
                return result;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
                // States 1 to 3 mean control was acquired, so Cleanup restores it; 0 and -1 do
                // nothing.
                switch (state)
                {
                default:
                    return;
                case 1:
                case 2:
                case 3:
                    try
                    {
                    }
                    finally
                    {
                        Cleanup();
                    }
                    return;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public ExecutionFinisherRoutine(int state)
            {
                this.state = state;
            }

            private void Cleanup()
            {
                state = -1;
                owner.RestoreFinisherAnimationControl();
            }
        }

        /// <summary>
        /// Builds a watch over a released execution target that can move it back after 10 seconds.
        /// </summary>
        private IEnumerator WatchReleasedExecutionTarget(
            HealthManager target,
            Rigidbody2D body,
            GameObject root,
            Vector2 recoveryAnchor,
            float recoveryGravity,
            int watchVersion)
        {
            return new ReleasedTargetWatchRoutine(0)
            {
                owner = this,
                target = target,
                body = body,
                root = root,
                recoveryAnchor = recoveryAnchor,
                recoveryGravity = recoveryGravity,
                watchVersion = watchVersion
            };
        }

        /// <summary>
        /// Watches a released target for up to 10 unpaused real seconds and records whether it
        /// strayed. When time is up, it moves a target that is still out of place back near the
        /// recovery anchor or the hero. It stops early, doing nothing, when the target dies, is
        /// charmed, changes scene or a newer watch replaces it.
        /// </summary>
        private sealed class ReleasedTargetWatchRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public WeaverCombat owner;

            public HealthManager target;

            public Rigidbody2D body;

            public GameObject root;

            public Vector2 recoveryAnchor;

            public float recoveryGravity;

            /// <summary>
            /// Compared each frame with owner.executionRecoveryWatchVersion; once that value
            /// changes, this watch stops without acting.
            /// </summary>
            public int watchVersion;

            /// <summary>
            /// Counts only unscaled time while the game is not paused, so a pause does not use up
            /// the 10 second window.
            /// </summary>
            public float elapsed;

            /// <summary>
            /// Set to true once the active target is seen more than 24 units from the hero, beyond
            /// TargetedDiveRange from the anchor, or with body simulation off; it is never reset to
            /// false.
            /// </summary>
            public bool leftArena;

            public bool needsReactivation;

            public bool tooFarFromHero;

            public bool bodyDisabled;

            public Vector2 targetPoint;

            public Vector2 destination;

            public Vector2 offset;

            /// <summary>
            /// There is no try/finally and Dispose is empty, so stopping this coroutine early
            /// leaves nothing to undo.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                case 0:
                    state = -1;
                    elapsed = 0f;
                    leftArena = false;
                    break;
                case 1:
                    state = -1;
                    break;
                default:
                    return false;
                }
                if (elapsed < 10f)
                {
                    // Any of these ends the watch without recovery: a changed watch version, a
                    // destroyed target, root or hero, a dead or charmed target, or a root now in a
                    // different scene from the hero.
                    if (watchVersion != owner.executionRecoveryWatchVersion || target == null || root == null || owner.hero == null || target.GetIsDead() || WeaverNeedolinCharm.IsCharmed(target) || root.scene.handle != owner.hero.gameObject.scene.handle)
                    {
                        return false;
                    }
                    // When there is no GameManager, time still counts.
                    if (GameManager.instance == null || !GameManager.instance.isPaused)
                    {
                        elapsed += Time.unscaledDeltaTime;
                    }
                    // An inactive root is not measured, so leftArena can only be set while the
                    // target is active.
                    if (root.activeInHierarchy)
                    {
                        float heroDistance = Vector2.Distance((Vector2)target.TargetPoint, (Vector2)owner.hero.transform.position);
                        float anchorDistance = Vector2.Distance((Vector2)target.TargetPoint, recoveryAnchor);
                        if (heroDistance > 24f || anchorDistance > TargetedDiveRange || (body != null && !body.simulated))
                        {
                            leftArena = true;
                        }
                    }
                    current = null;
                    state = 1;
                    return true;
                }
                if (watchVersion == owner.executionRecoveryWatchVersion && target != null && root != null && owner.hero != null && !target.GetIsDead() && !WeaverNeedolinCharm.IsCharmed(target) && root.scene.handle == owner.hero.gameObject.scene.handle)
                {
                    // After 10 seconds, recovery happens in three cases: the root is inactive and
                    // was seen leaving earlier, the active target is over 24 units from the hero,
                    // or its body is not simulated. An inactive root that never left is left as it
                    // is.
                    needsReactivation = !root.activeInHierarchy && leftArena;
                    tooFarFromHero = root.activeInHierarchy && Vector2.Distance((Vector2)target.TargetPoint, (Vector2)owner.hero.transform.position) > 24f;
                    bodyDisabled = root.activeInHierarchy && body != null && !body.simulated;
                    if (needsReactivation || tooFarFromHero || bodyDisabled)
                    {
                        // activeSelf is checked so SetActive is called only when the root itself
                        // was switched off. If a parent is inactive, activeInHierarchy stays false
                        // and the move below is skipped.
                        if (needsReactivation && !root.activeSelf)
                        {
                            root.SetActive(true);
                        }
                        if (root.activeInHierarchy && !target.GetIsDead())
                        {
                            targetPoint = (Vector2)target.TargetPoint;
                            destination = recoveryAnchor;
                            // The anchor is used unless it is more than 12 units from the hero. In
                            // that case the target goes 5 units ahead in the hero's facing and 0.5
                            // up: a hero at (20, 3) facing left gives (15, 3.5).
                            if (Vector2.Distance(destination, (Vector2)owner.hero.transform.position) > 12f)
                            {
                                destination = (Vector2)owner.hero.transform.position + new Vector2(owner.hero.cState.facingRight ? 5f : -5f, 0.5f);
                            }
                            // The offset carries the target's TargetPoint onto the destination. It
                            // is applied to the body or the root, so the whole object shifts by
                            // the same amount.
                            offset = destination - targetPoint;
                            if (body != null)
                            {
                                // The body is made simulated, dynamic, at rest and given
                                // recoveryGravity, then woken so it falls from the new spot.
                                body.simulated = true;
                                body.bodyType = RigidbodyType2D.Dynamic;
                                body.gravityScale = recoveryGravity;
                                body.linearVelocity = Vector2.zero;
                                body.position += offset;
                                body.WakeUp();
                            }
                            else
                            {
                                root.transform.position += (Vector3)offset;
                            }
                            WeaverCombat.SendExecutionRecoveryEvents(root);
                            WeaverCrestPlugin.ModLog.LogWarning("Recovered execution target '" + target.gameObject.name + "' after it failed to return to the arena for " + 10f + " seconds.");
                        }
                    }
                }
                return false;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public ReleasedTargetWatchRoutine(int state)
            {
                this.state = state;
            }
        }

        /// <summary>
        /// Builds the short forced sideways launch of an executed target.
        /// </summary>
        private IEnumerator ForceExecutionLaunch(Rigidbody2D body, HealthManager target, bool launchRight)
        {
            return new ExecutionLaunchRoutine(0)
            {
                owner = this,
                body = body,
                target = target,
                launchRight = launchRight
            };
        }

        /// <summary>
        /// Pushes a dynamic body sideways at 36 units per second for up to 0.32 real seconds. It
        /// ends early with wall slam damage when terrain is within 1.1 units ahead, or when the
        /// body has slowed below 8 units per second after the first push.
        /// </summary>
        private sealed class ExecutionLaunchRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public WeaverCombat owner;

            public Rigidbody2D body;

            public HealthManager target;

            public bool launchRight;

            public float endTime;

            public int terrainMask;

            public Vector2 launchDirection;

            public bool slammed;

            public bool launched;

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                case 0:
                    state = -1;
                    // Unscaled time keeps the window at 0.32 real seconds whatever the time scale.
                    endTime = Time.unscaledTime + 0.32f;
                    terrainMask = LayerMask.GetMask("Terrain");
                    launchDirection = (launchRight ? Vector2.right : Vector2.left);
                    slammed = false;
                    launched = false;
                    break;
                case 1:
                    state = -1;
                    break;
                default:
                    return false;
                }
                if (body != null && body.gameObject.activeInHierarchy && body.bodyType == RigidbodyType2D.Dynamic && Time.unscaledTime < endTime && !WeaverNeedolinCharm.IsCharmed(target))
                {
                    if (!slammed && target != null && !target.GetIsDead())
                    {
                        // terrainMask is 0 when there is no Terrain layer, and the raycast is then
                        // skipped.
                        bool hitWall = terrainMask != 0 && Physics2D.Raycast(body.position, launchDirection, 1.1f, terrainMask).collider != null;
                        // A stall counts only after the first push, so the body's speed before the
                        // launch cannot trigger a slam.
                        bool stalled = launched && Mathf.Abs(body.linearVelocity.x) < 8f;
                        if (hitWall || stalled)
                        {
                            slammed = true;
                            owner.ApplyWallSlamDamage(target, launchRight);
                            // After a slam the routine ends at once, and the final speed clamp
                            // below is not applied.
                            return false;
                        }
                    }
                    // Upward speed is kept when it is above SilkBulletDefaultVolleyRange;
                    // otherwise it is raised to that value.
                    body.linearVelocity = new Vector2(launchRight ? 36f : (-36f), Mathf.Max(body.linearVelocity.y, SilkBulletDefaultVolleyRange));
                    launched = true;
                    current = null;
                    state = 1;
                    return true;
                }
                // When the window runs out without a slam, the speed is cut to at most 12 sideways
                // and 8 upward; a charmed target is not touched.
                if (body != null && body.gameObject.activeInHierarchy && body.bodyType == RigidbodyType2D.Dynamic && !WeaverNeedolinCharm.IsCharmed(target))
                {
                    body.linearVelocity = new Vector2(Mathf.Clamp(body.linearVelocity.x, -12f, 12f), Mathf.Min(body.linearVelocity.y, 8f));
                }
                return false;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public ExecutionLaunchRoutine(int state)
            {
                this.state = state;
            }
        }

        /// <summary>
        /// Ramps every attacker's assist silhouette amount by elapsed over duration, once per frame
        /// in real time, then sets each to exactly 1.
        /// </summary>
        private sealed class AllOutSilhouetteFadeRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public WeaverCombat owner;

            public List<WeaverCombat.AllOutAttacker> attackers;

            public float duration;

            public float elapsed;

            public float amount;

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                case 0:
                    state = -1;
                    // A null or empty attacker list ends the routine at once.
                    if (attackers == null || attackers.Count == 0)
                    {
                        return false;
                    }
                    elapsed = 0f;
                    break;
                case 1:
                    state = -1;
                    break;
                default:
                    return false;
                }
                // A duration of 0 or less skips the ramp and goes straight to setting 1, so the
                // division below never runs with a zero duration.
                if (elapsed < duration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    // With a 0.22 s duration, after 0.11 s the amount is 0.5.
                    amount = Mathf.Clamp01(elapsed / duration);
                    for (int i = 0; i < attackers.Count; i++)
                    {
                        owner.SetAllOutAssistSilhouetteAmount(attackers[i].Assist, amount);
                    }
                    current = null;
                    state = 1;
                    return true;
                }
                for (int j = 0; j < attackers.Count; j++)
                {
                    owner.SetAllOutAssistSilhouetteAmount(attackers[j].Assist, 1f);
                }
                return false;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public AllOutSilhouetteFadeRoutine(int state)
            {
                this.state = state;
            }
        }

        /// <summary>
        /// Stages the team: it lines up every attacker's assist around centre, grounds them,
        /// pauses, blends them to silhouettes, then starts each leap upward 0.045 s apart.
        /// </summary>
        private sealed class AllOutTeamLeapRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public WeaverCombat owner;

            public List<WeaverCombat.AllOutAttacker> attackers;

            public Vector2 centre;

            public int count;

            public Vector2[] startPositions;

            public float offscreenRadius;

            public int index;

            public WeaverCombat.FinalAssistSilhouette assist;

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                case 0:
                    state = -1;
                    if (attackers == null || attackers.Count == 0)
                    {
                        return false;
                    }
                    count = attackers.Count;
                    startPositions = new Vector2[count];
                    // Effect silhouettes are not forced during setup; case 3 turns this on after
                    // the colour-to-silhouette blend.
                    owner.finalStageForceEffectSilhouette = false;
                    for (int i = 0; i < count; i++)
                    {
                        WeaverCombat.FinalAssistSilhouette silhouette = attackers[i].Assist;
                        // Assists are spread evenly from centre.x - 3.4 to centre.x + 3.4. Three
                        // attackers stand at -3.4, 0 and +3.4 from centre, and a single attacker
                        // stands on centre, which also avoids dividing by zero.
                        float x = ((count <= 1) ? centre.x : (centre.x + Mathf.Lerp(-3.4f, 3.4f, (float)i / (float)(count - 1))));
                        owner.SetAllOutAssistVisible(silhouette, true);
                        owner.SetAllOutAssistColored(silhouette, true);
                        owner.SetAllOutAssistPosition(silhouette, new Vector2(x, centre.y - 0.6f), true, 0f);
                        owner.PlayAllOutAssistClip(silhouette.Root, silhouette.IdleClip);
                        startPositions[i] = new Vector2(x, centre.y - 0.6f);
                    }
                    // Waits one frame after the assists are placed and their idle clips started,
                    // before bottom alignment.
                    current = null;
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    for (int i = 0; i < count; i++)
                    {
                        // Aligns each assist's bottom to 1.4 below centre, then reads back its
                        // actual position as the leap start.
                        owner.AlignAllOutAssistBottom(attackers[i].Assist, centre.y + -1.4f);
                        if (attackers[i].Assist != null && attackers[i].Assist.Root != null)
                        {
                            startPositions[i] = attackers[i].Assist.Root.transform.position;
                        }
                    }
                    for (int i = 0; i < count; i++)
                    {
                        // Hero attackers get an extra 0.08 downward nudge that is written back to
                        // the assist.
                        if (attackers[i].IsHero && attackers[i].Assist != null && attackers[i].Assist.Root != null)
                        {
                            startPositions[i] += new Vector2(0f, -0.08f);
                            owner.SetAllOutAssistPosition(attackers[i].Assist, startPositions[i], true, 0f);
                        }
                    }
                    // Holds the grounded line-up for 0.45 real seconds.
                    current = new WaitForSecondsRealtime(0.45f);
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    // Yields the blend enumerator from PlayAllOutColorToSilhouette, so the next
                    // step waits for it to finish.
                    current = owner.PlayAllOutColorToSilhouette(attackers, 0.22f);
                    state = 3;
                    return true;
                case 3:
                    state = -1;
                    owner.finalStageForceEffectSilhouette = true;
                    // Starts a separate owner coroutine that is not tied to this routine and keeps
                    // running after it ends.
                    owner.StartCoroutine(owner.MaintainFinalStageSilhouettes());
                    current = new WaitForSecondsRealtime(0.06f);
                    state = 4;
                    return true;
                case 4:
                    state = -1;
                    // Each leap ends offscreenRadius above centre.
                    offscreenRadius = WeaverCombat.GetAllOutOffscreenRadius();
                    index = 0;
                    return LeapNextAssist();
                case 5:
                    state = -1;
                    index++;
                    return LeapNextAssist();
                case 6:
                    state = -1;
                    return false;
                default:
                    return false;
                }
            }

            private bool LeapNextAssist()
            {
                if (index < count)
                {
                    assist = attackers[index].Assist;
                    // About 40% of leaps play the attacker's voice, chosen with
                    // UnityEngine.Random.
                    if (UnityEngine.Random.value < 0.4f)
                    {
                        owner.PlayAllOutAttackerVoice(attackers[index]);
                    }
                    owner.PlayAllOutAssistClip(assist.Root, assist.JumpClip);
                    owner.StartCoroutine(owner.PlayFinalStageShake(DownDiveEnemyExitDuration, 0.09f));
                    // Each leap runs as its own owner coroutine over 0.16 s, straight up from its
                    // start position. This routine waits only 0.045 s before starting the next
                    // one, so the leaps overlap.
                    owner.StartCoroutine(owner.PlayAllOutLeapOut(assist, startPositions[index], new Vector2(startPositions[index].x, centre.y + offscreenRadius), 0.16f));
                    current = new WaitForSecondsRealtime(0.045f);
                    state = 5;
                    return true;
                }
                // After the last leap starts, a final wait of DashCollisionFallbackAttackDuration
                // runs, and then case 6 ends the routine.
                current = new WaitForSecondsRealtime(DashCollisionFallbackAttackDuration);
                state = 6;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public AllOutTeamLeapRoutine(int state)
            {
                this.state = state;
            }
        }
    }
}
