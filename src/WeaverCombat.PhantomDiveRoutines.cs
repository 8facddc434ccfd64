/*
 * Drives the weaver's phantom dive skill and down dive attack as hand-written coroutine state
 * machines, plus small coroutines that fade a descent trail sample, hold a binding landing pose,
 * animate a dive blast and restore hero control one frame after a sustained sprint. The phantom
 * dive rises above the start point, steers an aim point during a telegraph, descends to a surface
 * and then applies hits. The down dive winds up, flies toward a target or a configured angle, and
 * resolves the contact the owner recorded. Both main routines share state with the owner through
 * its fields. Once setup is under way, early exits, including an exception in MoveNext, go through
 * Dispose to one Finish that restores the hero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// The routine starts in state 0, so nothing runs until the coroutine runner first calls
    /// MoveNext.
    /// </summary>
    private IEnumerator PlayPhantomDiveSkill() {
        return new PhantomDiveSkillRoutine(0) { owner = this };
    }

    /// <summary>
    /// Each yield hands back either a nested IEnumerator (rise, descent, binding landing) or null
    /// for one frame. State 0 is the first step; 3, 4, 5 and 6 mark the resume point after each
    /// yield. State 1 marks "running, needs cleanup" while a step executes, and -1 means done.
    /// </summary>
    private sealed class PhantomDiveSkillRoutine : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat owner;
        public Vector2 startPosition;
        public Vector2 aimPosition;
        public Vector2 impactPoint;
        public bool landingBounce;
        public tk2dSpriteAnimator bodyAnimator;
        public Vector2 risePosition;
        public float telegraphElapsed;
        public bool dropAnticPlayed;
        public Vector2 slamPosition;
        public List<WeaverCombat.PhantomDiveDragVictim> dragVictims;
        public List<HealthManager> impactTargets;

        /// <summary>
        /// A step that throws leaves handled false, so the finally block disposes the routine.
        /// Because each step first sets state 1, that Dispose reaches Finish and the hero is not
        /// left without gravity or control.
        /// </summary>
        bool System.Collections.IEnumerator.MoveNext() {
            bool handled = false;
            try {
                bool result;
                switch (state) {
                    case 0:
                        state = -1;
                        Begin();
                        result = true;
                        break;
                    // Runs after the rise routine has finished. The focus marker is created at the
                    // last probed impact point, and the telegraph timer and the one-shot drop cue
                    // are reset before the first telegraph frame.
                    case 3:
                        state = 1;
                        owner.phantomDiveFocusRoot = owner.CreatePhantomDiveFocus(impactPoint);
                        telegraphElapsed = 0f;
                        dropAnticPlayed = false;
                        result = ContinueTelegraph();
                        break;
                    // Resumes after each one-frame telegraph yield.
                    case 4:
                        state = 1;
                        result = ContinueTelegraph();
                        break;
                    // Resumes after the descent routine, whose landing results are read from owner
                    // fields in Land.
                    case 5:
                        state = 1;
                        result = Land();
                        break;
                    // Resumes after the binding landing animation. This is the only path that ends
                    // the skill with cleanup done inline and false returned.
                    case 6:
                        state = 1;
                        Finish();
                        result = false;
                        break;
                    default:
                        result = false;
                        break;
                }
                handled = true;
                return result;
            } finally {
                if (!handled) ((System.IDisposable)this).Dispose();
            }
        }

        /// <summary>
        /// Marks the skill active and takes the hero over before the rise. The animation control
        /// version is set to -1 first so that cleanup can tell whether a version was acquired. The
        /// impact point is probed straight below the start, since the aim begins at the start x.
        /// </summary>
        private void Begin() {
            owner.phantomDiveActive = true;
            owner.executionActive = true;
            owner.phantomDiveRelinquishedControl = false;
            owner.phantomDiveAnimationControlVersion = -1;
            // The rigidbody position is preferred when present; the transform position is the
            // fallback.
            startPosition = owner.heroBody != null ? owner.heroBody.position : (Vector2)owner.hero.transform.position;
            aimPosition = startPosition;
            owner.BeginPhantomDiveAim(startPosition);
            impactPoint = owner.ProbePhantomDiveAim(aimPosition.x, startPosition);
            landingBounce = false;
            // From here on a thrown exception triggers Finish through Dispose. Earlier failures
            // leave state -1 and skip cleanup.
            state = 1;
            owner.hero.CancelAttack();
            owner.ClearSuppressedAttackQueue();
            // Control is relinquished only if the hero still has it, and the relinquished flag
            // records that. The allow flag is cleared in a finally block so a throwing
            // RelinquishControl cannot leave scripted control changes enabled.
            if (!owner.hero.controlReqlinquished) {
                owner.scriptedSkillControlChangeAllowed = true;
                try {
                    owner.hero.RelinquishControl();
                } finally {
                    owner.scriptedSkillControlChangeAllowed = false;
                }
                owner.phantomDiveRelinquishedControl = true;
            }
            owner.hero.AffectedByGravity(false);
            if (owner.heroBody != null) owner.heroBody.linearVelocity = Vector2.zero;
            owner.StartPhantomDiveProtection();
            owner.RaiseHeroSortingForSkillEffects();
            owner.phantomDiveAnimationControlVersion = owner.AcquireWeaverAnimationControl();
            EnsurePhantomDiveAssets();
            owner.StartPhantomDiveCameraHold();
            owner.hero.DetachHeroLight();
            owner.phantomDiveLightDetached = true;
            owner.UpdatePhantomDiveLight(impactPoint);
            // The body's previous simulated value is saved before physics is switched off for the
            // whole dive, so cleanup can put it back as it was.
            if (owner.heroBody != null) {
                owner.phantomDiveBodyWasSimulated = owner.heroBody.simulated;
                owner.phantomDiveBodySimulationHeld = true;
                owner.heroBody.simulated = false;
            }
            bodyAnimator = owner.hero.GetComponent<tk2dSpriteAnimator>();
            // The rise target sits straight above the start, at whichever is higher: start y plus
            // PhantomDiveSkyHeight, or the owner's offscreen height. The hero therefore always
            // ends at or above the sky height.
            risePosition = new Vector2(startPosition.x, Mathf.Max(startPosition.y + PhantomDiveSkyHeight, owner.GetPhantomDiveOffscreenY(startPosition.y)));
            owner.PlayPhantomDiveSound(phantomDiveJumpAnticClip, startPosition);
            owner.PlayPhantomDiveShake(GlobalSettings.Camera.SmallShake, 0.24f, 0.16f);
            owner.PlayPhantomDiveRiseAnimation(bodyAnimator);
            owner.PlayPhantomDiveSound(phantomDiveJumpClip, startPosition);
            // The move routine is handed to the runner as current, and state 3 makes the next
            // MoveNext begin the telegraph once the move has completed.
            current = owner.MovePhantomDiveHero(startPosition, risePosition, PhantomDiveRiseDuration, false);
            state = 3;
        }

        /// <summary>
        /// Each call is one frame. While time remains, the hero is pinned at risePosition, the aim
        /// x moves by unscaled delta time and the impact point is re-probed from the start
        /// position. The focus marker and light follow the impact point. When the timer passes
        /// PhantomDiveTelegraphDuration, the slam is set up and the descent routine is yielded.
        /// </summary>
        private bool ContinueTelegraph() {
            if (telegraphElapsed < PhantomDiveTelegraphDuration) {
                telegraphElapsed += Time.unscaledDeltaTime;
                // The height passed to the aim step is the current impact y minus the owner's root
                // clearance, so steering follows the ground under the present aim.
                aimPosition.x = owner.AdvancePhantomDiveAim(aimPosition.x, impactPoint.y - owner.GetPhantomDiveRootClearance(), Time.unscaledDeltaTime);
                impactPoint = owner.ProbePhantomDiveAim(aimPosition.x, startPosition);
                if (owner.phantomDiveFocusRoot != null) owner.phantomDiveFocusRoot.transform.position = new Vector3(impactPoint.x, impactPoint.y, 0.004f);
                owner.UpdatePhantomDiveLight(impactPoint);
                owner.SetCrossSlashHeroPosition(risePosition, owner.hero.cState.facingRight);
                // The drop anticipation sound and shake fire once, on the first frame where
                // elapsed reaches about 0.3 seconds. dropAnticPlayed stops repeats on later
                // frames.
                if (!dropAnticPlayed && telegraphElapsed >= 0.29999998f) {
                    dropAnticPlayed = true;
                    owner.PlayPhantomDiveSound(phantomDiveDropAnticClip, impactPoint);
                    owner.PlayPhantomDiveShake(GlobalSettings.Camera.AverageShakeQuick, 0.34f, 0.2f);
                }
                owner.UpdatePhantomDiveRangePulse(telegraphElapsed);
                owner.MaintainPhantomDiveProtection();
                current = null;
                state = 4;
                return true;
            }
            owner.DestroyPhantomDiveFocus();
            // The slam starts from the final aim x at the rise height, so the hero snaps sideways
            // to the last aim before falling.
            slamPosition = new Vector2(aimPosition.x, risePosition.y);
            owner.SetCrossSlashHeroPosition(slamPosition, owner.hero.cState.facingRight);
            owner.EnsureCrossSlashSlamClips();
            // If either the sprite animator or the shared slam clip is missing, the hero's forced
            // "Dash" clip is played instead.
            if (bodyAnimator != null && crossSlashSlamClip != null) bodyAnimator.Play(crossSlashSlamClip); else owner.hero.AnimCtrl.PlayClipForced("Dash");
            owner.PlayPhantomDiveShake(GlobalSettings.Camera.AverageShakeQuick, 0.46f, DashCollisionFallbackAttackDuration);
            // Drag victims are gathered around the last telegraphed impact point and passed to the
            // descent. The same list is reused in Land when impact targets are collected and
            // landing hits applied.
            dragVictims = owner.CollectPhantomDiveDragVictims(impactPoint);
            current = owner.DescendPhantomDiveUntilSurface(slamPosition, dragVictims);
            state = 5;
            return true;
        }

        /// <summary>
        /// Runs after the descent. The landing point and bounce flag are copied from owner fields
        /// first, so Finish sees the final landingBounce even on an early exit. Every early return
        /// calls Dispose while state is 1, which runs Finish.
        /// </summary>
        private bool Land() {
            impactPoint = owner.phantomDiveLandingPoint;
            landingBounce = owner.phantomDiveLandingBounce;
            // The skill is abandoned with cleanup if it was deactivated during the descent, if a
            // scene transition cleanup started, or if the hero is gone.
            if (!owner.phantomDiveActive || owner.sceneTransitionCleanupInProgress || owner.hero == null) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            owner.RestorePhantomDiveTravelState();
            // Travel state is restored before this check, so a dive that found no landing still
            // gets the hero back before Finish.
            if (!owner.phantomDiveLandingFound) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            // A bounce landing grants downspike invulnerability and ends at once. Finish then
            // performs the actual DownspikeBounce because landingBounce is true.
            if (landingBounce) {
                owner.hero.StartDownspikeInvulnerabilityLong();
                ((System.IDisposable)this).Dispose();
                return false;
            }
            // Impact targets are collected once and shared by the base hits and the landing hits.
            // Base hits land before the blast, sound and shake; landing hits come after them.
            impactTargets = owner.CollectPhantomDiveImpactTargets(impactPoint, dragVictims);
            owner.ApplyPhantomDiveBaseHits(impactTargets, impactPoint);
            owner.StopCrossSlashCameraFocus();
            owner.SpawnPhantomDiveBlast(impactPoint);
            owner.PlayPhantomDiveSound(phantomDiveImpactClip, impactPoint);
            owner.PlayPhantomDiveShake(GlobalSettings.Camera.BigShake, CounterThrustVerticalOffset, 0.34f);
            owner.ApplyPhantomDiveLandingHits(impactTargets, impactPoint, dragVictims);
            // Max keeps any longer invulnerability that is already running. Otherwise it lasts
            // until 1.2 unscaled seconds from now.
            owner.phantomDiveTrueInvulnerabilityUntil = Mathf.Max(owner.phantomDiveTrueInvulnerabilityUntil, Time.unscaledTime + 1.2f);
            owner.hero.StartDownspikeInvulnerabilityLong();
            // This converts 1.2 seconds into physics steps. With a fixedDeltaTime of 0.02 that is
            // round(60) = 60 steps, and Max never shortens a larger existing count.
            owner.hero.cState.downspikeInvulnerabilitySteps = Mathf.Max(owner.hero.cState.downspikeInvulnerabilitySteps, Mathf.RoundToInt(1.2f / Time.fixedDeltaTime));
            // Water landings still deal hits and grant invulnerability, but skip the binding
            // landing animation and end here.
            if (owner.phantomDiveLandingWater) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            current = owner.PlayPhantomDiveBindingLanding(bodyAnimator);
            state = 6;
            return true;
        }

        object? System.Collections.Generic.IEnumerator<object?>.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        void System.Collections.IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Finish runs only from a mid-flight state. States 0 (never started) and -1 (already
        /// finished) do nothing, so a second Dispose after Finish is harmless.
        /// </summary>
        void System.IDisposable.Dispose() {
            switch (state) {
                case 1:
                case 3:
                case 4:
                case 5:
                case 6:
                    Finish();
                    break;
            }
        }

        object? System.Collections.IEnumerator.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        public PhantomDiveSkillRoutine(int state) {
            this.state = state;
        }

        /// <summary>
        /// State goes to -1 first, so a Dispose during or after cleanup cannot run Finish again.
        /// </summary>
        private void Finish() {
            state = -1;
            owner.CleanupPhantomDiveSkill();
            // The bounce is applied after the owner's cleanup, and only when the hero still exists
            // outside a scene transition cleanup.
            if (landingBounce && owner.hero != null && !owner.sceneTransitionCleanupInProgress) {
                owner.hero.ResetHardLandingTimer();
                owner.hero.DownspikeBounce(false, null);
            }
        }
    }

    /// <summary>
    /// Fades one trail sample's sprite alpha from startAlpha to zero over 0.14 unscaled seconds,
    /// one step per frame. It then removes the sample from the owner's motion blur list and
    /// destroys it. The creator must set the owner, sample, sprite and start alpha.
    /// </summary>
    private sealed class DescentTrailFadeRoutine : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat owner;
        public GameObject sample;
        public tk2dSprite sprite;
        public float startAlpha;
        public float elapsed;

        bool System.Collections.IEnumerator.MoveNext() {
            switch (state) {
                case 0:
                    state = -1;
                    elapsed = 0f;
                    break;
                case 1:
                    state = -1;
                    break;
                default:
                    return false;
            }
            // If the sample has already been destroyed, this test fails at once and the routine
            // ends without touching the list.
            if (sample != null && elapsed < 0.14f) {
                elapsed += Time.unscaledDeltaTime;
                if (sprite != null) {
                    Color c = sprite.color;
                    // The fade is linear. At elapsed 0.07 the alpha is startAlpha × (1 − 0.5) =
                    // half of startAlpha. At 0.14 or later the clamp makes it zero.
                    c.a = startAlpha * (1f - Mathf.Clamp01(elapsed / 0.14f));
                    sprite.color = c;
                }
                current = null;
                state = 1;
                return true;
            }
            // The sample is dropped from the shared list before Destroy, so the list does not keep
            // a destroyed object.
            if (sample != null) {
                owner.sprintMotionBlurObjects.Remove(sample);
                UnityEngine.Object.Destroy(sample);
            }
            return false;
        }

        object? System.Collections.Generic.IEnumerator<object?>.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        void System.Collections.IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        void System.IDisposable.Dispose() {
        }

        object? System.Collections.IEnumerator.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        public DescentTrailFadeRoutine(int state) {
            this.state = state;
        }
    }

    private IEnumerator PlayPhantomDiveBindingLanding(tk2dSpriteAnimator bodyAnimator) {
        return new BindingLandingRoutine(0) { owner = this, bodyAnimator = bodyAnimator };
    }

    /// <summary>
    /// Plays a binding landing clip and keeps phantom dive protection up for a short hold. It ends
    /// immediately, with no hold, if there is no animator or no clip can be found.
    /// </summary>
    private sealed class BindingLandingRoutine : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat owner;
        public tk2dSpriteAnimator bodyAnimator;
        public float holdDuration;
        public float elapsed;

        bool System.Collections.IEnumerator.MoveNext() {
            switch (state) {
                case 0:
                    state = -1;
                    if (bodyAnimator == null) return false;
                    // The clip is resolved once by trying the names in order and is cached in the
                    // shared field. If none exists, the field stays null, so the search and log
                    // repeat on every later landing.
                    if (phantomDiveBindingLandClip == null) {
                        string[] names = new string[] { "BindCharge Witch Quick", "BindCharge Witch", "BindCharge Ground Land", "BindCharge Ground" };
                        for (int i = 0; i < names.Length && phantomDiveBindingLandClip == null; i++) phantomDiveBindingLandClip = bodyAnimator.GetClipByName(names[i]);
                        WeaverCrestPlugin.ModLog.LogInfo("Phantom dive binding landing clip='" + (phantomDiveBindingLandClip != null ? phantomDiveBindingLandClip.name : "unavailable") + "'.");
                    }
                    if (phantomDiveBindingLandClip == null) return false;
                    bodyAnimator.Play(phantomDiveBindingLandClip);
                    // The hold is 55% of the clip length, clamped to 0.12–0.2 s. A 0.3 s clip
                    // gives 0.165 s, a 1 s clip gives 0.2 s and a 0.1 s clip gives 0.12 s.
                    holdDuration = Mathf.Min(0.2f, Mathf.Max(0.12f, phantomDiveBindingLandClip.Duration * 0.55f));
                    elapsed = 0f;
                    break;
                case 1:
                    state = -1;
                    break;
                default:
                    return false;
            }
            // Protection is refreshed on every held frame. The hold is measured in unscaled time,
            // so time scale does not stretch it.
            if (elapsed < holdDuration) {
                elapsed += Time.unscaledDeltaTime;
                owner.MaintainPhantomDiveProtection();
                current = null;
                state = 1;
                return true;
            }
            return false;
        }

        object? System.Collections.Generic.IEnumerator<object?>.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        void System.Collections.IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        void System.IDisposable.Dispose() {
        }

        object? System.Collections.IEnumerator.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        public BindingLandingRoutine(int state) {
            this.state = state;
        }
    }

    /// <summary>
    /// Keeps a blast object alive for AirSpinCooldown unscaled seconds and then destroys it. When
    /// manualFrames is set, both renderers show the same frame from the shared blast frame array at
    /// 30 frames per second.
    /// </summary>
    private sealed class PhantomDiveBlastRoutine : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public GameObject root;
        public SpriteRenderer mainA;
        public SpriteRenderer mainB;
        public bool manualFrames;
        public float elapsed;
        public WeaverCombat owner;

        bool System.Collections.IEnumerator.MoveNext() {
            switch (state) {
                case 0:
                    state = -1;
                    elapsed = 0f;
                    break;
                case 1:
                    state = -1;
                    break;
                default:
                    return false;
            }
            if (root != null && elapsed < AirSpinCooldown) {
                elapsed += Time.unscaledDeltaTime;
                if (manualFrames && phantomDiveBlastFrames != null && phantomDiveBlastFrames.Length > 0) {
                    // The frame index is floor(elapsed × 30), clamped to the last frame. At
                    // elapsed 0.1 the index is 3, and past the array's end the last frame is held.
                    int idx = Mathf.Clamp(Mathf.FloorToInt(elapsed * 30f), 0, phantomDiveBlastFrames.Length - 1);
                    if (mainA != null) mainA.sprite = phantomDiveBlastFrames[idx];
                    if (mainB != null) mainB.sprite = phantomDiveBlastFrames[idx];
                }
                current = null;
                state = 1;
                return true;
            }
            if (root != null) UnityEngine.Object.Destroy(root);
            return false;
        }

        object? System.Collections.Generic.IEnumerator<object?>.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        void System.Collections.IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        void System.IDisposable.Dispose() {
        }

        object? System.Collections.IEnumerator.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        public PhantomDiveBlastRoutine(int state) {
            this.state = state;
        }
    }

    /// <summary>
    /// The routine itself waits one frame before acting.
    /// </summary>
    private IEnumerator RecoverSustainedSprintControlNextFrame(bool resumeSprint, string sprintState, float direction, float runSpeed) {
        return new SprintControlRecoveryRoutine(0) { owner = this, resumeSprint = resumeSprint, direction = direction, runSpeed = runSpeed };
    }

    /// <summary>
    /// Yields once, then restores hero control after a sustained sprint. Either a speed bridge
    /// resumes the sprint, or the sprint is cancelled and the hero returns to idle.
    /// </summary>
    private sealed class SprintControlRecoveryRoutine : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat owner;
        public bool resumeSprint;
        public float direction;
        public float runSpeed;
        bool System.Collections.IEnumerator.MoveNext() {
        // The first step only yields null, so the restore runs one frame after the routine starts.
        switch(state){case 0:state=-1;current=null;state=1;return true;
        case 1:
        {
        state=-1;
        // Nothing is restored while sprint execution is active again or the hero is missing.
        // Control counts as lost if it was relinquished, input is off or the state is no_input.
        // Only then is RegainControl called, and only then is the sprint cancelled when not
        // resuming. Idle animation is forced only when no animation leases are held.
        if(!owner.sprintExecActive&&owner.hero!=null){bool controlLost=owner.hero.controlReqlinquished||!owner.hero.acceptingInput||owner.hero.hero_state==GlobalEnums.ActorStates.no_input;owner.hero.cState.attacking=false;owner.hero.AffectedByGravity(true);if(controlLost)owner.hero.RegainControl();if(resumeSprint)owner.BeginSustainedSprintResumeSpeedBridge(direction,runSpeed);else if(controlLost){if(owner.hero.sprintFSM!=null&&owner.hero.sprintFSM.enabled)owner.hero.sprintFSM.SendEventSafe("CANCEL SPRINT");owner.hero.cState.isSprinting=false;if(owner.animationLeases.Count==0)owner.hero.StartAnimationControlToIdleForcePlay();}}
        // The owner's handle to this routine is cleared on every run of this step, whether or not
        // control was restored.
        owner.sprintSustainControlRecoveryRoutine=null;
        break;
        }
        }
        return false;
    }
        object? System.Collections.Generic.IEnumerator<object?>.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        void System.Collections.IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        void System.IDisposable.Dispose() {
        }

        object? System.Collections.IEnumerator.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        public SprintControlRecoveryRoutine(int state) {
            this.state = state;
        }
    }

    private IEnumerator PlayWeaverDownDive() {
        return new DownDiveRoutine(0) { owner = this };
    }

    /// <summary>
    /// States: 0 first step, 2 wind-up frame, 3 flight frame, 4 after the miss slide, 1 running and
    /// needs cleanup, -1 done. Wind-up and flight are timed with scaled Time.time, unlike the
    /// unscaled phantom dive timers.
    /// </summary>
    private sealed class DownDiveRoutine : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat owner;
        public float facing;
        public HealthManager target;
        public bool canBounce;
        public GameObject nativeBounceTarget;
        public float windUpDuration;
        public float phaseStart;
        public float noTargetAngle;
        public Vector2 diveDirection;
        public bool targetInCone;
        public float slashAngle;
        public Collider2D contact;
        public HealthManager contactTarget;

        /// <summary>
        /// As in the phantom dive, an exception escaping a step reaches Dispose through finally.
        /// With state at 1, Dispose calls Finish.
        /// </summary>
        bool System.Collections.IEnumerator.MoveNext() {
            bool handled = false;
            try {
                bool result;
                switch (state) {
                    case 0:
                        state = -1;
                        Begin();
                        result = ContinueWindUp();
                        break;
                    case 2:
                        state = 1;
                        result = ContinueWindUp();
                        break;
                    case 3:
                        state = 1;
                        result = ContinueFlight();
                        break;
                    case 4:
                        state = 1;
                        Finish();
                        result = false;
                        break;
                    default:
                        result = false;
                        break;
                }
                handled = true;
                return result;
            } finally {
                if (!handled) ((System.IDisposable)this).Dispose();
            }
        }

        /// <summary>
        /// Sets attack flags, clears earlier contact data and the scene interaction set, and
        /// records the scene handle and start height. It stores the original gravity scale, which
        /// the flight later relies on being restored, and builds the imported body animator for the
        /// facing. A target is looked up in the facing direction and may be null.
        /// </summary>
        private void Begin() {
            owner.downDiveActive = true;
            owner.downDiveThrustScene = owner.hero.gameObject.scene.handle;
            facing = owner.ResolveDownDiveFacing();
            target = null;
            canBounce = false;
            nativeBounceTarget = null;
            state = 1;
            owner.hero.CancelAttack();
            owner.downDiveAnimControlVersion = owner.AcquireWeaverAnimationControl();
            owner.downDiveAnimStopped = true;
            owner.hero.cState.attacking = true;
            owner.hero.cState.downAttacking = true;
            owner.hero.cState.downspikeInvulnerabilitySteps = 0;
            owner.hero.cState.attackCount++;
            owner.hero.ResetHardLandingTimer();
            owner.downDiveThrustContact = null;
            owner.downDiveContactAllowsBounce = false;
            owner.downDiveSceneInteractions.Clear();
            owner.downDiveHeroCollider = owner.hero.GetComponent<Collider2D>();
            owner.downDiveStartHeight = owner.GetDownDiveHeroBounds().center.y;
            target = owner.FindTargetedDownDiveEnemy(facing);
            owner.downDiveThrustOriginalGravity = owner.heroBody.gravityScale;
            owner.downDiveThrustGravityHeld = true;
            owner.downDiveThrustMotionActive = true;
            owner.downDiveThrustVelocity = Vector2.zero;
            owner.downDiveImportedBody = new WeaverImportedHornetBody(owner.hero, facing);
            // The wind-up is at least 0.2 s. With a target it grows by distance /
            // TargetedDiveWindUpDistanceSpeed × the configured multiplier. For example, a distance
            // of 6 with a speed of 30 and a multiplier of 1 adds 0.2 s.
            windUpDuration = Mathf.Max(0.2f, DownDivePauseDuration);
            if (target != null) windUpDuration += Vector2.Distance((Vector2)owner.GetDownDiveHeroBounds().center, owner.GetDownDiveAimPoint(target)) / TargetedDiveWindUpDistanceSpeed * WeaverCrestPlugin.DownDiveDistanceWindUpMultiplier.Value;
            // The hero's attack cooldown is set to cover the wind-up plus the minimum flight time,
            // so no normal attack starts during the dive. Finish later resets it to 0.08.
            AttackCooldownField.SetValue(owner.hero, windUpDuration + 0.30769232f);
            phaseStart = Time.time;
        }

        /// <summary>
        /// Plays the anticipation frames until the wind-up time passes, ending early with cleanup
        /// if the dive stops being valid. It then fixes the flight direction and slash angle, sets
        /// the thrust velocity and enters flight on the same frame.
        /// </summary>
        private bool ContinueWindUp() {
            if (Time.time - phaseStart < windUpDuration && owner.IsTargetedDownDiveValid()) {
                owner.downDiveImportedBody.SetFrame("air_antic", 9, (Time.time - phaseStart) * 20f / 9f, false, 0f);
                current = null;
                state = 2;
                return true;
            }
            if (!owner.IsTargetedDownDiveValid()) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            noTargetAngle = WeaverCrestPlugin.DownDiveNoTargetAngle.Value * Mathf.Deg2Rad;
            // The default heading is the configured angle below horizontal, mirrored by facing.
            // 45° facing right gives (0.707, −0.707), and facing left gives (−0.707, −0.707).
            diveDirection = new Vector2(facing * Mathf.Cos(noTargetAngle), -Mathf.Sin(noTargetAngle));
            targetInCone = owner.IsTargetedDownDiveEnemyInCone(target, facing);
            if (targetInCone) {
                Vector2 offset = owner.GetDownDiveAimPoint(target) - (Vector2)owner.GetDownDiveHeroBounds().center;
                diveDirection = offset.normalized;
            }
            // The slash angle is measured from 0° when facing right and from
            // CounterThrowArcDegrees otherwise. Facing right and diving along (0.707, −0.707)
            // gives DeltaAngle(0, −45) = −45.
            slashAngle = Mathf.DeltaAngle(facing > 0f ? 0f : CounterThrowArcDegrees, Mathf.Atan2(diveDirection.y, diveDirection.x) * Mathf.Rad2Deg);
            owner.downDiveThrustVelocity = diveDirection * TargetedDiveSpeed;
            owner.SpawnLaceDownstabBurst(diveDirection);
            owner.PlayImportedHornetDashSound();
            owner.PlayChargedSlashVoice();
            phaseStart = Time.time;
            // Without a target in the cone, holding the button can extend the flight past its
            // minimum.
            owner.downDiveHeldNoTargetFlight = !targetInCone;
            return ContinueFlight();
        }

        /// <summary>
        /// Each call is one flight frame. Flight lasts at least 0.30769232 s, or longer while held
        /// with no target in the cone. It stops as soon as the dive becomes invalid or the owner
        /// records a contact. After that the contact is resolved, and no contact means cleanup
        /// without a bounce.
        /// </summary>
        private bool ContinueFlight() {
            if ((Time.time - phaseStart < 0.30769232f || (!targetInCone && owner.IsDownDiveHoldPressed())) && owner.IsTargetedDownDiveValid() && owner.downDiveThrustContact == null) {
                owner.downDiveImportedBody.SetFrame("air_attack", 2, (Time.time - phaseStart) * 10f, true, slashAngle);
                current = null;
                state = 3;
                return true;
            }
            if (!owner.IsTargetedDownDiveValid()) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            if (owner.downDiveThrustContact == null) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            contact = owner.downDiveThrustContact;
            // An eligible enemy is hit once. Damage adds action value. A bounce follows on damage
            // or an Invincible response, unless the enemy has an active NonBouncer.
            if (owner.TryGetWeaverAttackTarget(contact, out contactTarget) && owner.IsWeaverAttackTargetEligible(contactTarget)) {
                IHitResponder.Response response = (IHitResponder.Response)contactTarget.Hit(owner.BuildDownDiveHit());
                if (response == IHitResponder.Response.DamageEnemy) owner.AddWeaverActionValue(HeartGrabLeapAnticFrameSeconds);
                NonBouncer nonBouncer = contactTarget.GetComponent<NonBouncer>();
                canBounce = (response == IHitResponder.Response.DamageEnemy || response == IHitResponder.Response.Invincible) && (nonBouncer == null || !nonBouncer.active);
            } else if (IsDownDiveNativeBounceOwner(contact)) {
                nativeBounceTarget = contact.gameObject;
            } else if (owner.downDiveContactAllowsBounce) {
                canBounce = true;
            } else {
                // Terrain contact plays the impact. If the owner also marks the dive as landed, a
                // miss slide is yielded and Finish runs when it completes (state 4). Otherwise
                // Finish runs now.
                owner.PlayDownDiveTerrainImpact(contact);
                if (owner.downDiveThrustLanded) {
                    current = owner.PlayDownDiveMissSlide(facing);
                    state = 4;
                    return true;
                }
            }
            Finish();
            return false;
        }

        object? System.Collections.Generic.IEnumerator<object?>.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        void System.Collections.IEnumerator.Reset() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Finish runs only for mid-flight states. A routine that never started or has already
        /// finished does nothing.
        /// </summary>
        void System.IDisposable.Dispose() {
            switch (state) {
                case 1:
                case 2:
                case 3:
                case 4:
                    Finish();
                    break;
            }
        }

        object? System.Collections.IEnumerator.Current {
            [DebuggerHidden]
            get {
                return current;
            }
        }

        [DebuggerHidden]
        public DownDiveRoutine(int state) {
            this.state = state;
        }

        /// <summary>
        /// Resets state to -1 so a later Dispose is a no-op. The owner's thrust state and animation
        /// control are restored, and the hero's attack flags and cooldown are reset. Any pending
        /// bounce or native bounce hit is then applied.
        /// </summary>
        private void Finish()
	{
		state = -1;
		// Both bounce decisions are taken before the restore calls run, and each still requires
		// the dive to be valid at that moment.
		bool doBounce = canBounce && owner.IsTargetedDownDiveValid();
		bool naturalBounce = nativeBounceTarget != null && owner.IsTargetedDownDiveValid();
		owner.RestoreTargetedDownDiveState();
		owner.RestoreDownDiveAnimControl();
		owner.downDiveActive = false;
		owner.downDiveRoutine = null;
		if (owner.hero != null)
		{
			owner.hero.cState.attacking = false;
			owner.hero.cState.downAttacking = false;
			owner.hero.ResetHardLandingTimer();
			// A short cooldown replaces the long one set in Begin, so attacks become available
			// again soon after the dive.
			AttackCooldownField.SetValue(owner.hero, 0.08f);
			if (doBounce)
			{
				owner.DoDownDiveBounce();
			}
			if (naturalBounce)
			{
				HitTaker.Hit(nativeBounceTarget, owner.BuildDownDiveSceneHit(), 3);
			}
		}
	}
    }
}
