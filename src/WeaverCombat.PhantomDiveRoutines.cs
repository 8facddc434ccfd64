using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    private IEnumerator PlayPhantomDiveSkill() {
        return new fd(0) { bhe = this };
    }

    private sealed class fd : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat bhe;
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

        bool System.Collections.IEnumerator.MoveNext() {
            bool handled = false;
            try {
                bool result;
                switch (state) {
                    case 0:
                        // State -1 is set before Begin runs so that, if Begin throws, Dispose sees
                        // no live state and skips Finish; Begin sets state 1 only once the move
                        // has started changing hero state.
                        state = -1;
                        Begin();
                        result = true;
                        break;
                    // The focus marker is created only after the rise finishes, and the telegraph
                    // timer starts from zero here rather than in Begin, so the rise time does not
                    // count toward the telegraph.
                    case 3:
                        state = 1;
                        bhe.phantomDiveFocusRoot = bhe.CreatePhantomDiveFocus(impactPoint);
                        telegraphElapsed = 0f;
                        dropAnticPlayed = false;
                        result = ContinueTelegraph();
                        break;
                    case 4:
                        state = 1;
                        result = ContinueTelegraph();
                        break;
                    case 5:
                        state = 1;
                        result = Land();
                        break;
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
                // Any exception thrown while stepping disposes the routine, so Finish still runs
                // cleanup for a move that failed partway.
                if (!handled) ((System.IDisposable)this).Dispose();
            }
        }

        private void Begin() {
            bhe.phantomDiveActive = true;
            bhe.executionActive = true;
            bhe.phantomDiveRelinquishedControl = false;
            bhe.phantomDiveAnimationControlVersion = -1;
            startPosition = bhe.heroBody != null ? bhe.heroBody.position : (Vector2)bhe.hero.transform.position;
            aimPosition = startPosition;
            bhe.BeginPhantomDiveAim(startPosition);
            impactPoint = bhe.ProbePhantomDiveAim(aimPosition.x, startPosition);
            landingBounce = false;
            // From here on an exception or early Dispose will run Finish, so everything below this
            // line is undone by CleanupPhantomDiveSkill.
            state = 1;
            bhe.hero.CancelAttack();
            bhe.ClearSuppressedAttackQueue();
            // Control is only taken, and later marked for handing back, when the hero does not
            // already have it relinquished; this keeps the move from regaining control that
            // something else took.
            if (!bhe.hero.controlReqlinquished) {
                // The allow flag is raised only for the duration of the RelinquishControl call and
                // is always cleared in finally, even if that call throws.
                bhe.scriptedSkillControlChangeAllowed = true;
                try {
                    bhe.hero.RelinquishControl();
                } finally {
                    bhe.scriptedSkillControlChangeAllowed = false;
                }
                bhe.phantomDiveRelinquishedControl = true;
            }
            bhe.hero.AffectedByGravity(false);
            if (bhe.heroBody != null) bhe.heroBody.linearVelocity = Vector2.zero;
            bhe.StartPhantomDiveProtection();
            bhe.RaiseHeroSortingForSkillEffects();
            bhe.phantomDiveAnimationControlVersion = bhe.AcquireWeaverAnimationControl();
            EnsurePhantomDiveAssets();
            bhe.StartPhantomDiveCameraHold();
            bhe.hero.DetachHeroLight();
            bhe.phantomDiveLightDetached = true;
            bhe.UpdatePhantomDiveLight(impactPoint);
            if (bhe.heroBody != null) {
                // The previous simulated value is saved before the body is turned off so cleanup
                // can restore it instead of forcing it on.
                bhe.phantomDiveBodyWasSimulated = bhe.heroBody.simulated;
                bhe.phantomDiveBodySimulationHeld = true;
                bhe.heroBody.simulated = false;
            }
            bodyAnimator = bhe.hero.GetComponent<tk2dSpriteAnimator>();
            // The hover height is at least 12 units above the start, or the off-screen height if
            // that is higher; for example a start y of 5 with an off-screen y of 20 rises to 20.
            risePosition = new Vector2(startPosition.x, Mathf.Max(startPosition.y + 12f, bhe.GetPhantomDiveOffscreenY(startPosition.y)));
            bhe.PlayPhantomDiveSound(phantomDiveJumpAnticClip, startPosition);
            bhe.PlayPhantomDiveShake(GlobalSettings.Camera.SmallShake, 0.24f, 0.16f);
            bhe.PlayPhantomDiveRiseAnimation(bodyAnimator);
            bhe.PlayPhantomDiveSound(phantomDiveJumpClip, startPosition);
            // The rise tween lasts 0.18 s, and the routine yields it as a nested step before the
            // telegraph starts in state 3.
            current = bhe.MovePhantomDiveHero(startPosition, risePosition, 0.18f, false);
            state = 3;
        }

        private bool ContinueTelegraph() {
            // The telegraph runs on unscaled time, so it lasts the same real time whatever the
            // time scale; each pass yields one frame and resumes in state 4.
            if (telegraphElapsed < PhantomDiveTelegraphDuration) {
                telegraphElapsed += Time.unscaledDeltaTime;
                // The aim is only moved horizontally; its height is the impact point less the root
                // clearance.
                aimPosition.x = bhe.AdvancePhantomDiveAim(aimPosition.x, impactPoint.y - bhe.GetPhantomDiveRootClearance(), Time.unscaledDeltaTime);
                impactPoint = bhe.ProbePhantomDiveAim(aimPosition.x, startPosition);
                if (bhe.phantomDiveFocusRoot != null) bhe.phantomDiveFocusRoot.transform.position = new Vector3(impactPoint.x, impactPoint.y, 0.004f);
                bhe.UpdatePhantomDiveLight(impactPoint);
                bhe.SetCrossSlashHeroPosition(risePosition, bhe.hero.cState.facingRight);
                // The drop anticipation cue fires once, about 0.3 s into the telegraph, and the
                // flag keeps it from firing again on later frames.
                if (!dropAnticPlayed && telegraphElapsed >= 0.29999998f) {
                    dropAnticPlayed = true;
                    bhe.PlayPhantomDiveSound(phantomDiveDropAnticClip, impactPoint);
                    bhe.PlayPhantomDiveShake(GlobalSettings.Camera.AverageShakeQuick, 0.34f, 0.2f);
                }
                bhe.UpdatePhantomDiveRangePulse(telegraphElapsed);
                bhe.MaintainPhantomDiveProtection();
                current = null;
                state = 4;
                return true;
            }
            bhe.DestroyPhantomDiveFocus();
            // The slam begins straight above the final aim x at the hover height, not at the
            // probed impact point.
            slamPosition = new Vector2(aimPosition.x, risePosition.y);
            bhe.SetCrossSlashHeroPosition(slamPosition, bhe.hero.cState.facingRight);
            bhe.EnsureCrossSlashSlamClips();
            // When the slam clip or the animator is missing, the Dash clip is forced instead.
            if (bodyAnimator != null && crossSlashSlamClip != null) bodyAnimator.Play(crossSlashSlamClip); else bhe.hero.AnimCtrl.PlayClipForced("Dash");
            bhe.PlayPhantomDiveShake(GlobalSettings.Camera.AverageShakeQuick, 0.46f, DashCollisionFallbackAttackDuration);
            dragVictims = bhe.CollectPhantomDiveDragVictims(impactPoint);
            // The descent runs as a nested step, and its results (landing point, bounce, found,
            // water) are read from shared fields when state 5 resumes.
            current = bhe.DescendPhantomDiveUntilSurface(slamPosition, dragVictims);
            state = 5;
            return true;
        }

        private bool Land() {
            impactPoint = bhe.phantomDiveLandingPoint;
            landingBounce = bhe.phantomDiveLandingBounce;
            // If the move was cancelled, a scene transition started, or the hero is gone during
            // the descent, nothing more is applied and Dispose runs cleanup.
            if (!bhe.phantomDiveActive || bhe.sceneTransitionCleanupInProgress || bhe.hero == null) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            bhe.RestorePhantomDiveTravelState();
            if (!bhe.phantomDiveLandingFound) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            // A bounce landing deals no impact hits. Finish then resets the hard landing timer and
            // performs a downspike bounce.
            if (landingBounce) {
                bhe.hero.StartDownspikeInvulnerabilityLong();
                ((System.IDisposable)this).Dispose();
                return false;
            }
            impactTargets = bhe.CollectPhantomDiveImpactTargets(impactPoint, dragVictims);
            bhe.ApplyPhantomDiveBaseHits(impactTargets, impactPoint);
            bhe.StopCrossSlashCameraFocus();
            bhe.SpawnPhantomDiveBlast(impactPoint);
            bhe.PlayPhantomDiveSound(phantomDiveImpactClip, impactPoint);
            bhe.PlayPhantomDiveShake(GlobalSettings.Camera.BigShake, CounterThrustVerticalOffset, 0.34f);
            bhe.ApplyPhantomDiveLandingHits(impactTargets, impactPoint, dragVictims);
            // Invulnerability is only ever extended, never shortened: the end time becomes the
            // later of the current end and now plus 1.2 s.
            bhe.phantomDiveTrueInvulnerabilityUntil = Mathf.Max(bhe.phantomDiveTrueInvulnerabilityUntil, Time.unscaledTime + 1.2f);
            bhe.hero.StartDownspikeInvulnerabilityLong();
            // The step count covers about 1.2 s of fixed updates; at a fixed step of 0.02 s that
            // is 60 steps. As above, it is only raised.
            bhe.hero.cState.downspikeInvulnerabilitySteps = Mathf.Max(bhe.hero.cState.downspikeInvulnerabilitySteps, Mathf.RoundToInt(1.2f / Time.fixedDeltaTime));
            // A water landing skips the binding landing animation but still gets the hits and
            // invulnerability above.
            if (bhe.phantomDiveLandingWater) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            current = bhe.PlayPhantomDiveBindingLanding(bodyAnimator);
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
        /// Dispose runs Finish only from live states. Finish sets state -1 first, so a second
        /// Dispose does nothing.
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
        public fd(int state) {
            this.state = state;
        }

        private void Finish() {
            state = -1;
            bhe.CleanupPhantomDiveSkill();
            // The bounce is skipped during scene transition cleanup or when the hero is gone, even
            // if the landing reported one.
            if (landingBounce && bhe.hero != null && !bhe.sceneTransitionCleanupInProgress) {
                bhe.hero.ResetHardLandingTimer();
                bhe.hero.DownspikeBounce(false, null);
            }
        }
    }

    private sealed class fg : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat big;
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
            // The afterimage fades linearly to zero over 0.14 s of unscaled time, starting from
            // its initial alpha. For example, at 0.07 s it shows half of that alpha.
            if (sample != null && elapsed < 0.14f) {
                elapsed += Time.unscaledDeltaTime;
                if (sprite != null) {
                    Color c = sprite.color;
                    c.a = startAlpha * (1f - Mathf.Clamp01(elapsed / 0.14f));
                    sprite.color = c;
                }
                current = null;
                state = 1;
                return true;
            }
            if (sample != null) {
                // The object is removed from the tracking list before it is destroyed, so the list
                // never holds an object this routine already destroyed. If the sample is already
                // gone, nothing is removed.
                big.sprintMotionBlurObjects.Remove(sample);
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
        public fg(int state) {
            this.state = state;
        }
    }

    private IEnumerator PlayPhantomDiveBindingLanding(tk2dSpriteAnimator bodyAnimator) {
        return new fh(0) { bik = this, bodyAnimator = bodyAnimator };
    }

    private sealed class fh : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat bik;
        public tk2dSpriteAnimator bodyAnimator;
        public float holdDuration;
        public float elapsed;

        bool System.Collections.IEnumerator.MoveNext() {
            switch (state) {
                case 0:
                    state = -1;
                    if (bodyAnimator == null) return false;
                    // The clip lookup is cached in a static field and tries the names in order
                    // until one exists. If none exists it logs once per attempt and the landing is
                    // skipped.
                    if (phantomDiveBindingLandClip == null) {
                        string[] names = new string[] { "BindCharge Witch Quick", "BindCharge Witch", "BindCharge Ground Land", "BindCharge Ground" };
                        for (int i = 0; i < names.Length && phantomDiveBindingLandClip == null; i++) phantomDiveBindingLandClip = bodyAnimator.GetClipByName(names[i]);
                        WeaverCrestPlugin.ModLog.LogInfo("Phantom dive binding landing clip='" + (phantomDiveBindingLandClip != null ? phantomDiveBindingLandClip.name : "unavailable") + "'.");
                    }
                    if (phantomDiveBindingLandClip == null) return false;
                    bodyAnimator.Play(phantomDiveBindingLandClip);
                    // The hold is 55% of the clip length, kept between 0.12 and 0.2 s. For
                    // example, a 0.3 s clip gives 0.165 s, and a 0.5 s clip is capped at 0.2 s.
                    holdDuration = Mathf.Min(0.2f, Mathf.Max(0.12f, phantomDiveBindingLandClip.Duration * 0.55f));
                    elapsed = 0f;
                    break;
                case 1:
                    state = -1;
                    break;
                default:
                    return false;
            }
            if (elapsed < holdDuration) {
                elapsed += Time.unscaledDeltaTime;
                bik.MaintainPhantomDiveProtection();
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
        public fh(int state) {
            this.state = state;
        }
    }

    private sealed class fj : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public GameObject root;
        public SpriteRenderer mainA;
        public SpriteRenderer mainB;
        public bool manualFrames;
        public float elapsed;
        public WeaverCombat bix;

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
                    // Manual frames play at 30 per second and hold on the last frame once they run
                    // past it, until the blast's lifetime ends.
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
        public fj(int state) {
            this.state = state;
        }
    }

    private IEnumerator RecoverSustainedSprintControlNextFrame(bool resumeSprint, string sprintState, float direction, float runSpeed) {
        return new fo(0) { bla = this, resumeSprint = resumeSprint, direction = direction, runSpeed = runSpeed };
    }

    private sealed class fo : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat bla;
        public bool resumeSprint;
        public float direction;
        public float runSpeed;
        bool System.Collections.IEnumerator.MoveNext() {
        // The first step yields one frame so the checks below run a frame after the routine
        // starts.
        switch(state){case 0:state=-1;current=null;state=1;return true;
        case 1:
        {
        state=-1;
        // Nothing is restored while a sprint is still running. Control is regained only if the
        // hero was relinquished or not taking input. The sprint is cancelled and idle forced only
        // when it is not being resumed and no animation lease holds the body.
        if(!bla.sprintExecActive&&bla.hero!=null){bool ninjaBusy=bla.hero.controlReqlinquished||!bla.hero.acceptingInput||bla.hero.hero_state==GlobalEnums.ActorStates.no_input;bla.hero.cState.attacking=false;bla.hero.AffectedByGravity(true);if(ninjaBusy)bla.hero.RegainControl();if(resumeSprint)bla.BeginSustainedSprintResumeSpeedBridge(direction,runSpeed);else if(ninjaBusy){if(bla.hero.sprintFSM!=null&&bla.hero.sprintFSM.enabled)bla.hero.sprintFSM.SendEventSafe("CANCEL SPRINT");bla.hero.cState.isSprinting=false;if(bla.animationLeases.Count==0)bla.hero.StartAnimationControlToIdleForcePlay();}}
        // The routine reference is cleared on every path through the second step, so a new
        // recovery can be started.
        bla.sprintSustainControlRecoveryRoutine=null;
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
        public fo(int state) {
            this.state = state;
        }
    }

    private IEnumerator PlayWeaverDownDive() {
        return new fq(0) { blh = this };
    }

    private sealed class fq : System.Collections.Generic.IEnumerator<object?>, System.Collections.IEnumerator, System.IDisposable {
        private object? current;
        private int state;
        public WeaverCombat blh;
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

        private void Begin() {
            blh.downDiveActive = true;
            // The scene handle is stored so validity checks can end the dive if the scene changes.
            blh.downDiveThrustScene = blh.hero.gameObject.scene.handle;
            facing = blh.ResolveDownDiveFacing();
            target = null;
            canBounce = false;
            nativeBounceTarget = null;
            // From here on Dispose runs Finish, which restores gravity, animation control and
            // attack flags.
            state = 1;
            blh.hero.CancelAttack();
            blh.downDiveAnimControlVersion = blh.AcquireWeaverAnimationControl();
            blh.downDiveAnimStopped = true;
            blh.hero.cState.attacking = true;
            blh.hero.cState.downAttacking = true;
            blh.hero.cState.downspikeInvulnerabilitySteps = 0;
            blh.hero.cState.attackCount++;
            blh.hero.ResetHardLandingTimer();
            blh.downDiveThrustContact = null;
            blh.downDiveContactAllowsBounce = false;
            blh.downDiveSceneInteractions.Clear();
            blh.downDiveHeroCollider = blh.hero.GetComponent<Collider2D>();
            blh.downDiveStartHeight = blh.GetDownDiveHeroBounds().center.y;
            target = blh.FindTargetedDownDiveEnemy(facing);
            // The gravity scale is saved before the thrust takes over motion so
            // RestoreTargetedDownDiveState can put it back.
            blh.downDiveThrustOriginalGravity = blh.heroBody.gravityScale;
            blh.downDiveThrustGravityHeld = true;
            blh.downDiveThrustMotionActive = true;
            blh.downDiveThrustVelocity = Vector2.zero;
            blh.downDiveImportedBody = new WeaverImportedHornetBody(blh.hero, facing);
            windUpDuration = Mathf.Max(0.2f, DownDivePauseDuration);
            // With a target, the wind-up grows with distance divided by the speed and then scaled
            // by the config multiplier. For example, 6 units at speed 30 with a multiplier of 1
            // adds 0.2 s.
            if (target != null) windUpDuration += Vector2.Distance((Vector2)blh.GetDownDiveHeroBounds().center, blh.GetDownDiveAimPoint(target)) / TargetedDiveWindUpDistanceSpeed * WeaverCrestPlugin.DownDiveDistanceWindUpMultiplier.Value;
            // The attack cooldown covers the wind-up plus the fixed 0.3077 s flight, so no normal
            // attack can start during the dive.
            AttackCooldownField.SetValue(blh.hero, windUpDuration + 0.30769232f);
            phaseStart = Time.time;
        }

        private bool ContinueWindUp() {
            // The wind-up uses scaled time, unlike the phantom dive, and ends early if the dive
            // becomes invalid.
            if (Time.time - phaseStart < windUpDuration && blh.IsTargetedDownDiveValid()) {
                blh.downDiveImportedBody.SetFrame("air_antic", 9, (Time.time - phaseStart) * 20f / 9f, false, 0f);
                current = null;
                state = 2;
                return true;
            }
            if (!blh.IsTargetedDownDiveValid()) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            noTargetAngle = WeaverCrestPlugin.DownDiveNoTargetAngle.Value * Mathf.Deg2Rad;
            // With no target in the cone, the dive goes along a fixed downward angle on the facing
            // side.
            diveDirection = new Vector2(facing * Mathf.Cos(noTargetAngle), -Mathf.Sin(noTargetAngle));
            targetInCone = blh.IsTargetedDownDiveEnemyInCone(target, facing);
            if (targetInCone) {
                Vector2 offset = blh.GetDownDiveAimPoint(target) - (Vector2)blh.GetDownDiveHeroBounds().center;
                diveDirection = offset.normalized;
            }
            slashAngle = Mathf.DeltaAngle(facing > 0f ? 0f : CounterThrowArcDegrees, Mathf.Atan2(diveDirection.y, diveDirection.x) * Mathf.Rad2Deg);
            blh.downDiveThrustVelocity = diveDirection * TargetedDiveSpeed;
            blh.SpawnLaceDownstabBurst(diveDirection);
            blh.PlayImportedHornetDashSound();
            blh.PlayChargedSlashVoice();
            phaseStart = Time.time;
            // Without a target, holding the button keeps the flight going past the fixed 0.3077 s
            // window until contact or release.
            blh.downDiveHeldNoTargetFlight = !targetInCone;
            return ContinueFlight();
        }

        private bool ContinueFlight() {
            if ((Time.time - phaseStart < 0.30769232f || (!targetInCone && blh.IsDownDiveHoldPressed())) && blh.IsTargetedDownDiveValid() && blh.downDiveThrustContact == null) {
                blh.downDiveImportedBody.SetFrame("air_attack", 2, (Time.time - phaseStart) * 10f, true, slashAngle);
                current = null;
                state = 3;
                return true;
            }
            if (!blh.IsTargetedDownDiveValid()) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            if (blh.downDiveThrustContact == null) {
                ((System.IDisposable)this).Dispose();
                return false;
            }
            contact = blh.downDiveThrustContact;
            if (blh.TryGetWeaverAttackTarget(contact, out contactTarget) && blh.IsWeaverAttackTargetEligible(contactTarget)) {
                IHitResponder.Response response = (IHitResponder.Response)contactTarget.Hit(blh.BuildDownDiveHit());
                if (response == IHitResponder.Response.DamageEnemy) blh.AddWeaverActionValue(HeartGrabLeapAnticFrameSeconds);
                NonBouncer nonBouncer = contactTarget.GetComponent<NonBouncer>();
                // The hero bounces only off a hit that dealt damage or was blocked as invincible,
                // and never while an active NonBouncer is on the target.
                canBounce = (response == IHitResponder.Response.DamageEnemy || response == IHitResponder.Response.Invincible) && (nonBouncer == null || !nonBouncer.active);
            } else if (IsDownDiveNativeBounceOwner(contact)) {
                nativeBounceTarget = contact.gameObject;
            } else if (blh.downDiveContactAllowsBounce) {
                canBounce = true;
            } else {
                blh.PlayDownDiveTerrainImpact(contact);
                // A terrain hit that grounded the hero plays the miss slide first. Finish then
                // runs in state 4 after the slide ends.
                if (blh.downDiveThrustLanded) {
                    current = blh.PlayDownDiveMissSlide(facing);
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
        public fq(int state) {
            this.state = state;
        }

        private void Finish()
	{
		state = -1;
		// Both bounce checks are read before the state is restored, because the restore may change
		// what validity depends on.
		bool doBounce = canBounce && blh.IsTargetedDownDiveValid();
		bool naturalBounce = nativeBounceTarget != null && blh.IsTargetedDownDiveValid();
		blh.RestoreTargetedDownDiveState();
		blh.RestoreDownDiveAnimControl();
		blh.downDiveActive = false;
		blh.downDiveRoutine = null;
		if (blh.hero != null)
		{
			blh.hero.cState.attacking = false;
			blh.hero.cState.downAttacking = false;
			blh.hero.ResetHardLandingTimer();
			// The short cooldown replaces the long dive cooldown set in Begin.
			AttackCooldownField.SetValue(blh.hero, 0.08f);
			if (doBounce)
			{
				blh.DoDownDiveBounce();
			}
			if (naturalBounce)
			{
				HitTaker.Hit(nativeBounceTarget, blh.BuildDownDiveSceneHit(), 3);
			}
		}
	}
    }
}
