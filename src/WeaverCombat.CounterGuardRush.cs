/*
 * Routes hits from one watched damager into either a grab on an enemy or normal-combo bookkeeping,
 * steps the scripted down-dive swing in physics time, and tears down every transient move through
 * a shared reset that a watchdog forces when a scripted move stays flagged too long. It also
 * drives normal-combo body animation, either borrowing the hero's native tool-throw layer or
 * holding an animation-control lease. It runs the counter guard as well: starting it from input,
 * swallowing incoming damage while it is up, and capturing an enemy whose physics, contact damage
 * and collisions are saved, suppressed and later restored. Watch subscribes the handlers and
 * StopWatching removes them, so only one damager feeds hits at a time, and capturing a new counter
 * victim releases the old one first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Turns a dash-slash hit into a grab. GetComponentInParent lets a hit on a child collider
    /// resolve to the enemy that owns the health, and dead or charmed enemies are ignored, as are
    /// hits that arrive while an execution already runs. Watching stops before the grab starts, so
    /// further hits from the same damager cannot start a second grab. The rush flag is cleared and
    /// the hero's velocity zeroed, and the coroutine is kept in executionRoutine so CancelExecution
    /// can stop it.
    /// </summary>
    void OnDashSlashHit(GameObject target)
    {
        if (executionActive || target == null) return;
        HealthManager t = target.GetComponentInParent<HealthManager>();
        if (t == null || t.GetIsDead() || WeaverNeedolinCharm.IsCharmed(t)) return;
        StopWatching();
        dashRushActive = false;
        MoveHero(0, 0);
        executionRoutine = StartCoroutine(ExecuteGrab(t));
    }

    /// <summary>
    /// Handles hits from a normal combo step. Steps 1 and 2 stop their forward advance on contact,
    /// while step 3 keeps moving. The action-value charge is granted once per Watch call, because
    /// Watch clears normalChargeAwarded: step 3 gives 0.09 and the other steps 0.03, so a step-1
    /// slash whose damager reports three enemy hits still adds only 0.03. The hit itself is
    /// confirmed to the move controller on every call.
    /// </summary>
    void OnNormalSlashHit(GameObject target)
    {
        HealthManager health = target != null
            ? target.GetComponentInParent<HealthManager>()
            : null;
        if (target == null || WeaverNeedolinCharm.IsCharmed(health))
            return;
        if (moveController.ActiveNormalStep <= 2)
            StopNormalAttackAdvance(true);
        if (!normalChargeAwarded)
        {
            normalChargeAwarded = true;
            AddWeaverActionValue(moveController.ActiveNormalStep == 3 ? 0.09f : 0.03f);
        }
        moveController.ConfirmNormalHit();
    }

    /// <summary>
    /// Subscribes callback to one damager for the given number of seconds from now, after
    /// unsubscribing whatever was watched before. The contact and tink listeners are added only
    /// when callback is OnNormalSlashHit, compared as a delegate to that method on this instance. A
    /// null damager leaves nothing watched and does not move watchExpires, but it still resets the
    /// once-per-watch charge flag.
    /// </summary>
    void Watch(DamageEnemies damager, Action<GameObject> callback, float seconds)
    {
        StopWatching();
        watchedDamager = damager;
        normalChargeAwarded = false;
        if (watchedDamager == null) return;
        watchedDamager.DamagedEnemyGameObject += callback;
        if (callback == OnNormalSlashHit)
        {
            watchedDamager.WillDamageEnemyCollider += OnNormalSlashContact;
            if (watchedDamager.Tinked != null) watchedDamager.Tinked.AddListener(OnNormalSlashTink);
        }
        watchExpires = Time.time + seconds;
    }

    /// <summary>
    /// Removes both hit handlers and the normal-slash listeners without knowing which were added;
    /// removing a delegate that was never added does nothing, so one method serves both kinds of
    /// watch. Clearing watchedDamager makes a second call a no-op.
    /// </summary>
    void StopWatching()
    {
        if (watchedDamager == null) return;
        watchedDamager.DamagedEnemyGameObject -= OnDashSlashHit;
        watchedDamager.DamagedEnemyGameObject -= OnNormalSlashHit;
        watchedDamager.WillDamageEnemyCollider -= OnNormalSlashContact;
        if (watchedDamager.Tinked != null) watchedDamager.Tinked.RemoveListener(OnNormalSlashTink);
        watchedDamager = null;
    }

    /// <summary>
    /// Stops the grab coroutine first so it cannot run another step, then undoes the final-stage
    /// effects and releases the target only when an execution was actually in progress. Calling it
    /// with nothing running changes nothing.
    /// </summary>
    void CancelExecution()
    {
        if (executionRoutine != null)
        {
            StopCoroutine(executionRoutine);
            executionRoutine = null;
        }
        if (executionActive)
        {
            CleanupFinalExecutionStage();
            ReleaseExecutionTarget();
        }
    }

    /// <summary>
    /// Sets the velocity directly, replacing any existing motion, and does nothing when no hero
    /// body is cached.
    /// </summary>
    void MoveHero(float x, float y)
    {
        if (heroBody != null) heroBody.linearVelocity = new Vector2(x, y);
    }

    /// <summary>
    /// The down-dive swing is advanced here so that MovePosition runs once per physics step.
    /// </summary>
    void FixedUpdate()
    {
        MaintainDownDiveSwingMotion();
    }

    void MaintainDownDiveSwingMotion()
    {
        if (!downDiveSwingMotionActive || !downDiveActive || heroBody == null)
            return;
        // Pause/time stop must also suspend the unscaled travel.
        if (Time.timeScale < 0.1f)
            return;
        // Side recoil takes priority over the enemy-exit path, which takes priority over the plain
        // swing. The same order picks the matching position curve below, so the two conditional
        // chains must stay in step.
        float duration = downDiveSideRecoilActive
            ? DashCollisionRecoilDurationValue
            : downDiveEnemyExitActive
                ? DownDiveEnemyExitDuration
                : DownDiveSwingDuration;
        // Elapsed time uses unscaled fixed steps, so slow motion above the pause threshold does
        // not stretch the travel, and it is clamped to duration so x01 never exceeds 1. For
        // example, with a 0.2 s duration and 0.02 s steps the motion ends on the tenth physics
        // step.
        downDiveSwingElapsed = Mathf.Min(
            duration,
            downDiveSwingElapsed + Time.fixedUnscaledDeltaTime);
        float x01 = downDiveSwingElapsed / duration;
        Vector2 offset = downDiveSideRecoilActive
            ? EvaluateDownDiveSideRecoilPosition(
                x01,
                downDiveSwingDirection)
            : downDiveEnemyExitActive
                ? EvaluateDownDiveEnemyExitPosition(
                    x01,
                    downDiveSwingDirection)
                : EvaluateDownDiveSwingPosition(
                    x01,
                    downDiveSwingDirection);
        // The position is recomputed from the fixed start point plus an offset on each step,
        // rather than added to the current position, so an error in one step does not carry into
        // later ones.
        heroBody.MovePosition(downDiveSwingStartPosition + offset);
        // Reaching the end of the curve clears only the motion flag, not downDiveActive, and later
        // FixedUpdate calls then return early.
        if (downDiveSwingElapsed >= duration)
            downDiveSwingMotionActive = false;
    }

    /// <summary>
    /// Returns all combat state to idle. The normal combo and the attack profile fields are cleared
    /// directly, and every other subsystem is cancelled through RunGuardedCleanupStep with a label
    /// naming it. Releasing the remaining control leases runs last, after every move cancel step.
    /// </summary>
    void ResetTransientState()
    {
        RunGuardedCleanupStep(
            "healing orbs",
            delegate { ClearWeaverHealingOrbState("combat state reset"); });
        // The chained assignment sets both silk-cast flags to false in one statement.
        nativeSilkCastRunning = nativeQuickCast = false; ResetNormalCombo();
        dashRushActive = false; NextProfile = WeaverAttackProfile.None; LastAttack = WeaverAttackProfile.None;
        RunGuardedCleanupStep("watched damager", delegate { StopWatching(); });
        RunGuardedCleanupStep("parry state", delegate { ResetWeaverParryState(); });
        RunGuardedCleanupStep(
            "backstep",
            delegate { CancelWeaverBackstep(false); });
        RunGuardedCleanupStep(
            "air spin",
            delegate { CancelAirSpinSlash(); });
        RunGuardedCleanupStep(
            "down dive",
            delegate { CancelDownDive(); });
        RunGuardedCleanupStep(
            "heart grab",
            delegate { CancelHeartGrab(); });
        RunGuardedCleanupStep(
            "blink",
            delegate { CancelBlink(); });
        RunGuardedCleanupStep(
            "sprint slash",
            delegate { CancelWeaverSprintSlash(); });
        RunGuardedCleanupStep(
            "silk waltz",
            delegate { CancelCrossSlashSkill(); });
        RunGuardedCleanupStep(
            "phantom dive",
            delegate { CancelPhantomDiveSkill(); });
        RunGuardedCleanupStep(
            "brutal smash",
            delegate { CancelBrutalSmashSkill(false); });
        RunGuardedCleanupStep(
            "charged whip",
            delegate { CancelChargedWhipAttack(); });
        RunGuardedCleanupStep("counter guard", delegate { CancelCounterGuard(); });
        RunGuardedCleanupStep("execution", delegate { CancelExecution(); });
        RunGuardedCleanupStep("link time", delegate { EndLinkTime(); });
        RunGuardedCleanupStep(
            "sprint retreat protection",
            delegate { EndSustainedSprintPostRetreatProtection(); });
        RunGuardedCleanupStep(
            "remaining control leases",
            delegate { ReleaseAllWeaverControlLeases(); });
    }

    // Watchdog: finished moves clear their flags themselves, so normally
    // nothing stays set for long. A scripted move that stays active past
    // the threshold is treated as abandoned and everything is reset.
    internal void TickScriptedMoveWatchdog()
    {
        // Aerial hold-Down flights are held until the player releases the
        // key, so they can legitimately exceed the watchdog threshold.
        // Never reset the hero mid-flight.
        if (finalExecutionActive ||
            downDiveHeldNoTargetFlight &&
            downDiveThrustMotionActive &&
            IsTargetedDownDiveValid() &&
            IsDownDiveHoldPressed())
        {
            // The condition reads as finalExecutionActive OR all four held-flight checks together,
            // because && binds tighter than ||. Disarming here means the timer starts again from
            // zero once the flight or final execution ends, instead of counting the time already
            // spent.
            scriptedMoveWatchdogArmed = false;
            return;
        }

        // Sprint execution counts only outside sustain mode; each other listed move counts
        // whenever its flag is set.
        bool scriptedMoveActive =
            executionActive ||
            crossSlashSkillActive ||
            phantomDiveActive ||
            brutalSmashActive ||
            chargedWhipActive ||
            (sprintExecActive &&
             !sprintSustainMode) ||
            airSpinActive ||
            downDiveActive ||
            linkTimeActive ||
            counterGuardActive;
        if (!scriptedMoveActive)
        {
            scriptedMoveWatchdogArmed = false;
            return;
        }
        // The first tick that sees a move active only records the start time, in unscaled seconds,
        // so pauses and slow motion still count toward the timeout. If a move is first seen at 10
        // s, the reset fires on the first tick at or after 10 s plus ScriptedMoveWatchdogTimeout,
        // provided some move is active on every tick in between. The timer tracks any active move
        // rather than a particular one, so chaining moves back to back keeps the same start time.
        if (!scriptedMoveWatchdogArmed)
        {
            scriptedMoveWatchdogArmed = true;
            scriptedMoveActiveSince = Time.unscaledTime;
            return;
        }
        if (Time.unscaledTime - scriptedMoveActiveSince <
            ScriptedMoveWatchdogTimeout)
            return;
        WeaverCrestPlugin.ModLog.LogWarning(
            "Weaver scripted move watchdog: a move stayed active for " +
            ScriptedMoveWatchdogTimeout + "s+ (execution=" +
            executionActive + ", crossSlash=" + crossSlashSkillActive +
            ", phantomDive=" + phantomDiveActive + ", brutalSmash=" +
            brutalSmashActive +
            ", chargedWhip=" + chargedWhipActive +
            ", sprintExec=" + sprintExecActive +
            ", airSpin=" + airSpinActive + ", downDive=" +
            downDiveActive + ", linkTime=" + linkTimeActive +
            ", counterGuard=" + counterGuardActive +
            ") - its cleanup never ran (likely abandoned by an " +
            "external interruption); forcing a full reset.");
        // Disarming before the reset means the next tick starts a fresh count.
        scriptedMoveWatchdogArmed = false;
        ResetTransientState();
        if (hero != null)
        {
            // Gravity is re-enabled unconditionally, whether or not the abandoned move had turned
            // it off.
            hero.AffectedByGravity(true);
            // Safety net: an external interruption may have taken control
            // of the hero and abandoned the move before giving it back.
            if (hero.controlReqlinquished)
                hero.RegainControl();
        }
    }

    /// <summary>
    /// Clears the combo in a fixed order: it stops the forward advance, drops the borrowed
    /// tool-throw layer, ends the step-3 hold, gives back the body animation lease, and finally
    /// resets the move controller's combo.
    /// </summary>
    void ResetNormalCombo()
    {
        StopNormalAttackAdvance(true);
        CancelNormalNativeToolThrowAnimation();
        CancelNormalThreeBodyAnimationHold();
        RestoreNormalBodyAnimationControl();
        moveController.ResetNormalCombo();
    }

    /// <summary>
    /// Chooses how a normal step animates the body. Any hold or lease left from the previous step
    /// is released first, so the normal combo holds at most one lease. Steps 1 and 2 first try the
    /// native tool-throw animation and return without taking a lease if it starts. Otherwise a
    /// lease version is acquired and recorded, then released at once if the catalog cannot play the
    /// body clip. Step 3 also keeps the lease for the length of its clip.
    /// </summary>
    void StartNormalBodyAnimation(WeaverMoveDefinition move)
    {
        CancelNormalThreeBodyAnimationHold();
        RestoreNormalBodyAnimationControl();
        if (hero == null || move == null)
            return;
        if ((move.Id == "normal_1" ||
             move.Id == "normal_2") &&
            StartNativeNormalToolThrowAnimation(move))
            return;
        normalBodyAnimationControlVersion =
            AcquireWeaverAnimationControl();
        // The flag marks that a lease is held, so RestoreNormalBodyAnimationControl knows to
        // release the recorded version.
        normalBodyAnimationControlStopped = true;
        if (!WeaverAnimationCatalog.TryPlayBody(hero, move))
        {
            RestoreNormalBodyAnimationControl();
            return;
        }
        if (move.Id == "normal_3")
        {
            StartNormalThreeBodyAnimationHold(
                WeaverAnimationCatalog.GetBodyAnimationDuration(
                    hero,
                    move));
        }
    }

    /// <summary>
    /// A non-positive duration starts no timer and leaves the lease held until something calls
    /// RestoreNormalBodyAnimationControl, such as ResetNormalCombo.
    /// </summary>
    void StartNormalThreeBodyAnimationHold(float duration)
    {
        CancelNormalThreeBodyAnimationHold();
        if (duration <= 0f)
            return;
        normalThreeBodyAnimationActive = true;
        normalThreeBodyReleaseRoutine = StartCoroutine(
            ReleaseNormalThreeBodyAnimationAfter(duration));
    }

    /// <summary>
    /// WaitForSeconds runs on scaled time, so slow motion lengthens the hold. The routine field is
    /// cleared before the lease is released, so a later cancel does not try to stop a finished
    /// coroutine.
    /// </summary>
    IEnumerator ReleaseNormalThreeBodyAnimationAfter(
        float duration)
    {
        yield return new WaitForSeconds(duration);
        normalThreeBodyReleaseRoutine = null;
        normalThreeBodyAnimationActive = false;
        RestoreNormalBodyAnimationControl();
    }

    /// <summary>
    /// Stopping the coroutine cancels only the timed release, not the lease itself; the lease is
    /// given back separately through RestoreNormalBodyAnimationControl.
    /// </summary>
    void CancelNormalThreeBodyAnimationHold()
    {
        if (normalThreeBodyReleaseRoutine != null)
        {
            StopCoroutine(normalThreeBodyReleaseRoutine);
            normalThreeBodyReleaseRoutine = null;
        }
        normalThreeBodyAnimationActive = false;
    }

    /// <summary>
    /// Plays the hero's own tool-throw animation as the body of a normal step by setting the hero's
    /// tool-throw state directly. It refuses while a throw is already under way, or when either of
    /// the time and duration field handles is missing, so an ongoing throw is never overwritten.
    /// </summary>
    bool StartNativeNormalToolThrowAnimation(
        WeaverMoveDefinition move)
    {
        if (hero == null ||
            hero.AnimCtrl == null ||
            hero.cState.isToolThrowing ||
            ToolThrowTimeField == null ||
            ToolThrowDurationField == null)
            return false;
        // The throw count's parity is forced by the move: step 1 needs an odd count and step 2 an
        // even one. From a count of 4, step 1 uses 5 as it is, while step 2 also gets 5, finds it
        // odd and bumps it to 6. Each step therefore lands on its own parity even after repeated
        // uses of the same step.
        int evenCount = move.Id == "normal_1" ? 1 : 0;
        int count = hero.cState.toolThrowCount + 1;
        if (count % 2 != evenCount)
            count++;
        hero.cState.toolThrowCount = count;
        hero.cState.throwingToolVertical = 0;
        hero.cState.isToolThrowing = true;
        // The hero's throw timer is set to zero and its duration field to the length of the
        // "ToolThrow Q" clip.
        ToolThrowTimeField.SetValue(hero, 0f);
        ToolThrowDurationField.SetValue(
            hero,
            hero.AnimCtrl.GetClipDuration(
                "ToolThrow Q"));
        normalNativeToolThrowPlaybackActive = true;
        return true;
    }

    /// <summary>
    /// Pairs with RestoreNormalAttackAfterToolThrowAnimation. The attacking flag is cleared only
    /// while the borrowed throw is playing and both the throw and attack flags are set. The
    /// returned bool tells the restore call whether to set attacking back, so a caller that hid
    /// nothing never turns it on.
    /// </summary>
    internal bool TemporarilyHideNormalAttackForToolThrowAnimation()
    {
        if (!normalNativeToolThrowPlaybackActive ||
            hero == null ||
            !hero.cState.isToolThrowing ||
            !hero.cState.attacking)
            return false;
        hero.cState.attacking = false;
        return true;
    }

    internal void RestoreNormalAttackAfterToolThrowAnimation(
        bool wasHidden)
    {
        if (wasHidden && hero != null)
            hero.cState.attacking = true;
    }

    /// <summary>
    /// Acts only on a throw this code started; a native throw the hero began on its own is left
    /// alone, because the playback flag stays false for it.
    /// </summary>
    void CancelNormalNativeToolThrowAnimation()
    {
        if (!normalNativeToolThrowPlaybackActive)
            return;
        if (hero != null &&
            hero.cState.isToolThrowing)
        {
            // Stop only the tool-throw layer; the Weaver move and its hit
            // detection keep running.
            hero.cState.isToolThrowing = false;
            if (hero.AnimCtrl != null)
                hero.AnimCtrl.StopToolThrow();
        }
        normalNativeToolThrowPlaybackActive = false;
    }

    /// <summary>
    /// The lease is released only when one was recorded. Resetting the version to -1 and the flag
    /// afterwards makes repeated calls harmless. If hero is gone, the record is still cleared
    /// without a release.
    /// </summary>
    void RestoreNormalBodyAnimationControl()
    {
        if (normalBodyAnimationControlStopped && hero != null)
            ReleaseWeaverAnimationControl(
                normalBodyAnimationControlVersion);
        normalBodyAnimationControlStopped = false;
        normalBodyAnimationControlVersion = -1;
    }

    /// <summary>
    /// Drops the stored warmup routine reference; OnDestroy also stops the warmup through
    /// StopAssetWarmup.
    /// </summary>
    void OnDisable()
    {
        ReleaseWeaverTimeCastPhysics();
        assetWarmupRoutine = null;
    }

    /// <summary>
    /// Tears down everything when the component is destroyed. The static scene events are
    /// unsubscribed so they no longer call into this instance, the shared registries and HUD state
    /// are cleared, and every move is cancelled. The damage profile, hitbox, slash skin and
    /// up-slash visual stores are then asked to restore everything.
    /// </summary>
    void OnDestroy()
    {
        ReleaseWeaverTimeCastPhysics();
        GameManager.SceneTransitionBegan -=
            OnWeaverSceneTransitionBegan;
        SceneManager.activeSceneChanged -=
            OnWeaverActiveSceneChanged;
        WeaverAttackSourceRegistry.Clear();
        WeaverParriedAttackRegistry.Clear();
        ClearWeaverHealingOrbState("hero destroyed");
        WeaverMaskArmor.Clear("hero destroyed");
        WeaverMaskHud.Shutdown();
        StopAssetWarmup();
        StopWatching(); CancelWeaverBackstep(false); DestroyActiveSilkBullets(); CancelCocoon();
        DestroyAirSpinResources();
        CancelDownDive(); CancelWeaverSprintSlash(); CancelCrossSlashSkill(); CancelPhantomDiveSkill();
        CancelBrutalSmashSkill(false); CancelChargedWhipAttack(); CancelCounterGuard(); CancelExecution(); EndLinkTime();
        EndSustainedSprintPostRetreatProtection();
        CancelNormalNativeToolThrowAnimation();
        CancelNormalThreeBodyAnimationHold();
        RestoreNormalBodyAnimationControl();
        DestroyFinalEffectResources();
        DamageProfileStore.RestoreAll();
        WeaverHitboxStore.RestoreAll();
        WeaverSlashSkin.RestoreAll();
        WeaverNativeUpSlashVisual.RestoreAll();
        // activeCombat is cleared only when it still points at this instance, so destroying an
        // older component does not unset a newer one.
        if (activeCombat == this) activeCombat = null;
    }

    // ── Counter Guard ───────────────────────────────────────────────────────

    internal bool IsCounterGuardActive() => counterGuardActive;
    internal bool ShouldSuppressAttackDuringCounterGuard()
        => counterGuardActive;

    /// <summary>
    /// Starts the guard on an Attack press made this frame while Down is held and Up is not. Paying
    /// the counter charge comes last in the chain, so short-circuiting spends the charge only when
    /// every other check has already passed.
    /// </summary>
    internal bool TryStartCounterGuardFromInput()
    {
        if (!IsWeaverEquipped() || input == null ||
            counterGuardActive || !input.inputActions.Attack.WasPressed ||
            !input.inputActions.Down.IsPressed || input.inputActions.Up.IsPressed ||
            !CanStartCounterGuard() || !TryPayCounterParryCharge()) return false;
        BeginCounterGuard();
        return true;
    }

    /// <summary>
    /// Gives the same start path to an attack already resolved to a direction. Only a downward
    /// attack qualifies, and the charge is again paid last.
    /// </summary>
    internal bool TryStartCounterGuard(
        GlobalEnums.AttackDirection direction)
    {
        if (direction !=
                GlobalEnums.AttackDirection.downward ||
            counterGuardActive || !CanStartCounterGuard() ||
            !TryPayCounterParryCharge()) return false;
        BeginCounterGuard();
        return true;
    }

    /// <summary>
    /// Both the onGround state flag and a live ground check must agree. No other scripted move,
    /// dash rush or post-release attack suppression may be active.
    /// </summary>
    bool CanStartCounterGuard() => WeaverFeatures.CounterGuard && IsWeaverEquipped() && hero != null &&
        hero.cState != null && hero.cState.onGround && hero.CheckTouchingGround() && !hero.cState.dead &&
        !hero.cState.hazardDeath && !hero.cState.hazardRespawning && !hero.controlReqlinquished &&
        !suppressAttackUntilRelease && !executionActive && !linkTimeActive && !crossSlashSkillActive &&
        !phantomDiveActive && !sprintExecActive && !airSpinActive && !downDiveActive && !dashRushActive &&
        !brutalSmashActive;

    /// <summary>
    /// Resets the trigger record before the coroutine starts, so damage caught by an earlier guard
    /// cannot carry over. The hero's current attack and the suppressed attack queue are cleared so
    /// that no queued swing plays during the stance.
    /// </summary>
    void BeginCounterGuard()
    {
        ClearCounterThrustSlashEffects();
        counterGuardActive = true;
        counterGuardTriggered = false;
        counterGuardStartedAt = Time.unscaledTime;
        counterGuardTarget = null;
        counterGuardDamageSource = null;
        counterGuardRelinquishedControl = false;
        hero.CancelAttack();
        ClearSuppressedAttackQueue();
        counterGuardRoutine = StartCoroutine(PlayCounterGuard());
    }

    /// <summary>
    /// Returns true for every damage event while the guard is up, but only the first one records
    /// the source and the enemy resolved from it; later hits keep the first target. The log line
    /// reports the time since the guard began, for example +0.125s.
    /// </summary>
    internal bool TryCounterGuardDamage(GameObject damageSource, GlobalEnums.HazardType hazardType)
    {
        if (!counterGuardActive) return false;
        if (!counterGuardTriggered)
        {
            counterGuardTriggered = true;
            counterGuardDamageSource = damageSource;
            counterGuardTarget = ResolveCounterGuardTarget(damageSource);
            WeaverCrestPlugin.ModLog.LogInfo($"Counter guard caught {hazardType} damage from '{(damageSource != null ? damageSource.name : "unknown")}'; target='{(counterGuardTarget != null ? counterGuardTarget.gameObject.name : "unresolved")}' at +{(Time.unscaledTime - counterGuardStartedAt):0.000}s.");
        }
        return true;
    }

    /// <summary>
    /// A null source is passed on as no object with the ENEMY hazard type, so it still triggers the
    /// guard.
    /// </summary>
    internal bool TryCounterGuardParry(DamageHero damageSource)
    {
        if (!counterGuardActive) return false;
        return TryCounterGuardDamage(
            damageSource != null ? damageSource.gameObject : null,
            damageSource != null ? damageSource.hazardType : GlobalEnums.HazardType.ENEMY);
    }

    /// <summary>
    /// Enters the native parry stance and, if the hero has a sprite animator, plays the stance clip
    /// inside a lease event scope. The callback checks the guard and death again before playing.
    /// </summary>
    IEnumerator PlayCounterGuard()
    {
        var animator = hero.GetComponent<tk2dSpriteAnimator>();
        StartNativeCounterGuardStance();
        if (animator != null)
        {
            WeaverControlLease.WithEvents(
                () =>
                {
                    if (counterGuardActive && !hero.cState.dead)
                        animator.Play(WeaverMoveCatalog.CounterGuardStanceClip);
                });
        }
        // On each frame while the guard is up and the hero lives, velocity is zeroed until a hit
        // triggers the guard, and protection is reapplied.
        while (counterGuardActive && !hero.cState.dead)
        {
            if (!counterGuardTriggered)
                HoldCounterHeroGrounded();
            MaintainCounterGuardProtection();
            yield return null;
        }
        // When the loop ends, the stance is undone, the flag and routine field are cleared, and
        // the idle clip plays unless the hero died.
        if (!counterGuardActive || hero.cState.dead)
        {
            EndNativeCounterGuardStance(false);
            counterGuardActive = false;
            counterGuardRoutine = null;
            if (animator != null && !hero.cState.dead)
                WeaverControlLease.WithEvents(
                    () => animator.Play(WeaverMoveCatalog.IdleClip));
            yield break;
        }
        var target = counterGuardTarget;
        if (!IsCounterGuardTargetAvailable(target))
        {
            EndNativeCounterGuardStance(false);
            counterGuardActive = false;
            counterGuardRoutine = null;
            ReleaseCounterGuardVictim();
            if (animator != null && !hero.cState.dead)
                WeaverControlLease.WithEvents(
                    () => animator.Play(WeaverMoveCatalog.IdleClip));
            yield break;
        }

        bool counterBindAvailable = WeaverNeedolinCharm.IsAvailable();
        CaptureCounterGuardVictim(target);
        if (counterHeroBox != null)
            counterHeroBox.HeroBoxStunStance();
        hero.cState.parrying = false;
        hero.cState.parryAttack = true;
        PlayerData.instance.IsInvincible = false;
        hero.AffectedByGravity(false);
        HoldCounterHeroGrounded();
        FaceCounterGuardTarget(target);
        yield return new WaitForSeconds(0.08f);
        if (hero.cState.dead)
        {
            ReleaseCounterGuardVictim();
            EndNativeCounterGuardStance(false);
            counterGuardActive = false;
            counterGuardRoutine = null;
            yield break;
        }

        float dir = hero.cState.facingRight ? 1f : -1f;
        StartCounterCharmCast();
        if (counterBindAvailable)
            yield return RushCounterGuardTarget(target, animator);
        CounterThrowCharmCast();
        ArmCounterThrowCast(
            counterGuardVictim,
            counterGuardTarget,
            counterGuardDamageSource);
        const int throwDamage = WeaverNeedolinCharm.MaxDamage;
        float headStart = counterBindAvailable
            ? 0.05f
            : EstimateCounterThrowHitDelay(counterGuardTarget);
        base.StartCoroutine(DelayCounterGuardHit(
            counterGuardTarget, 0, false, throwDamage, headStart));
        yield return new WaitForSeconds(0.18f);
        float throwStart = Time.unscaledTime;
        bool pitched = false;
        while (!pitched && !hero.cState.dead &&
               Time.unscaledTime - throwStart < 0.5f)
        {
            HoldCounterHeroGrounded();
            pitched = TryPlayCounterThrow(animator, dir);
            if (!pitched) yield return null;
        }
        HoldingCounterThrowCast = false;
        if (pitched)
        {
            yield return WaitCounterGuard(
                0.12f,
                counterGuardTarget != null);
            if (counterGuardTarget != null)
            {
                float throwTimeout = Time.unscaledTime + 2f;
                bool thrownTouchedDown = false;
                while (!hero.cState.dead &&
                       Time.unscaledTime < throwTimeout)
                {
                    HoldCounterHeroGrounded();
                    if (!thrownTouchedDown)
                    {
                        thrownTouchedDown =
                            RefreshCounterVictimThrownState(
                                counterGuardTarget,
                                counterGuardVictim);
                        if (!thrownTouchedDown)
                            HoldCounterGuardVictim();
                    }
                    else if (IsHeroThrowRecovered(counterGuardTarget))
                    {
                        counterGuardTarget.StopStun();
                        break;
                    }
                    yield return null;
                }
                ReleaseCounterGuardVictim();
                counterGuardTarget.StopStun();
            }
            else
            {
                ReleaseCounterGuardVictim();
            }
        }
        else
        {
            ReleaseCounterGuardVictim();
            StopCounterThrustSlashEffects();
        }
        EndNativeCounterGuardStance(false);
        if (counterHeroBox != null)
            counterHeroBox.HeroBoxNormal();
        hero.AffectedByGravity(true);
        if (!hero.cState.dead)
            WeaverControlLease.WithEvents(() => animator.Play(WeaverMoveCatalog.IdleClip));
        if (pitched && !hero.cState.dead)
        {
            float timeout = Time.unscaledTime + 4.5f;
            while (hero != null && !hero.cState.dead && !hero.cState.onGround &&
                   Time.unscaledTime < timeout)
            {
                if (counterGuardTarget != null)
                    counterGuardTarget.StopStun();
                yield return null;
            }
        }
        counterGuardActive = false;
        counterGuardRoutine = null;
    }

    /// <summary>
    /// One frame is skipped first, and the guard, hero and target are then checked again, so a
    /// change since the caller ran ends the rush quietly. With an animator, the windup clip plays
    /// for 0.033 s and the same checks repeat before the rush clip starts.
    /// </summary>
    IEnumerator RushCounterGuardTarget(HealthManager target, tk2dSpriteAnimator bodyAnimator)
    {
        yield return null;
        if (!counterGuardActive || hero == null || hero.cState.dead || !IsCounterGuardTargetAvailable(target)) yield break;

        FaceCounterGuardTarget(target);
        if (bodyAnimator != null)
        {
            WeaverControlLease.WithEvents(
                () => bodyAnimator.Play(
                    WeaverMoveCatalog.CounterGuardGrabWindupClip));
            yield return new WaitForSeconds(0.033f);
            if (!counterGuardActive || hero.cState.dead || !IsCounterGuardTargetAvailable(target)) yield break;
            WeaverControlLease.WithEvents(
                () => bodyAnimator.Play(
                    WeaverMoveCatalog.CounterGuardGrabRushClip));
        }

        // Places the enemy in front of the hero before the rush. The desired point is
        // CounterTargetDistance ahead along the facing and 0.35 up, and the enemy is shifted by
        // the gap between that point and its TargetPoint. With the hero at (10, 0), facing right,
        // and a distance of 2, the TargetPoint moves to (12, 0.35). A captured victim moves its
        // body root; otherwise the HealthManager's own transform moves.
        float dir = hero.cState.facingRight ? 1f : -1f;
        Vector2 heroPos = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
        Vector2 victimPos = heroPos + new Vector2(dir * CounterTargetDistance, 0.35f);
        CaptureCounterGuardVictim(target);
        if (counterGuardVictim != null)
        {
            counterGuardVictim.Root.transform.position += (Vector3)victimPos - target.TargetPoint;
            counterGuardVictim.NextAttackCancelAt = Time.unscaledTime + 0.08f;
        }
        else
        {
            target.transform.position += (Vector3)victimPos - target.TargetPoint;
        }
        // Hop, fall and ground state are cleared, and the hero's velocity and position are reset
        // to where it stood, so moving the enemy leaves the hero still.
        hero.cState.hopping = hero.cState.falling = hero.cState.onGround = false;
        if (heroBody != null)
        {
            heroBody.linearVelocity = Vector2.zero;
            heroBody.position = heroPos;
        }

        FaceCounterGuardTarget(target);
        // Facing is set straight from the target point, with a tie counting as right, and dir
        // follows it so the approach below comes from the hero's side.
        if (target.TargetPoint.x >= hero.transform.position.x)
        {
            hero.cState.facingRight = true;
            dir = 1f;
        }
        else
        {
            hero.cState.facingRight = false;
            dir = -1f;
        }

        Vector2 frontPos = new Vector2(target.TargetPoint.x - dir * CounterTargetDistance, heroPos.y);
        Vector2 behindPos = new Vector2(target.TargetPoint.x + dir * CounterTargetDistance, heroPos.y);
        Vector2 start = heroBody != null ? heroBody.position : heroPos;
        // The persistent lease goes on the hero's body animator when there is one, otherwise on
        // the first animator under the target.
        var controlOwner = bodyAnimator != null
            ? bodyAnimator
            : target.GetComponentInChildren<tk2dSpriteAnimator>();
        WeaverControlLease.AcquirePersistent(controlOwner);
        GrabCounterVictim(target);

        const float rushDuration = 0.2f;

        float rushElapsed = 0f;
        float rushStartedAt = Time.unscaledTime;
        float lastRushStepAt = rushStartedAt;
        Vector2 lastRushMove = start;
        // Over 0.2 s of unscaled time, the hero lerps from its start toward a point
        // CounterTargetDistance short of the target's current TargetPoint, at the starting height.
        // Starting at x 10 with the target at x 16, a distance of 2 and facing right, the goal is
        // x 14, and halfway through the hero is at x 12. Velocity is set to each step's
        // displacement over the time since the previous step, and the last step snaps exactly to
        // the goal.
        while (rushElapsed < rushDuration)
        {
            float rushNow = Time.unscaledTime;
            rushElapsed = rushNow - rushStartedAt;
            float rushStep = rushNow - lastRushStepAt;
            float x01 = Mathf.Clamp01(rushElapsed / rushDuration);
            TiltCounterGuardTowardMove(x01);
            Vector2 currentTarget = IsCounterGuardTargetAvailable(target)
                ? (Vector2)target.TargetPoint
                : (Vector2)target.transform.position;
            Vector2 moveHeroPos = new Vector2(
                currentTarget.x - dir * CounterTargetDistance, heroPos.y);
            Vector2 move = Vector2.Lerp(start, moveHeroPos, x01);
            if (x01 >= 1f)
                move = moveHeroPos;
            Vector2 velocity = rushStep > 0f
                ? (move - lastRushMove) / rushStep
                : Vector2.zero;
            if (heroBody != null)
            {
                heroBody.linearVelocity = velocity;
                heroBody.position = move;
            }
            lastRushMove = move;
            lastRushStepAt = rushNow;
            // Steps are spaced by a scaled 0.033 s wait, while progress uses unscaled time, so
            // slow motion gives fewer and larger steps over the same 0.2 s.
            yield return new WaitForSeconds(0.033f);
        }

        // The hold lasts the charm hold duration minus 0.1 s, floored at zero, with the victim
        // pinned each frame. The whip cast follows only if the hero is alive, and the thrust slash
        // effects stop either way.
        yield return WaitCounterGuard(
            Mathf.Max(0f, WeaverNeedolinCharm.HoldDuration - 0.1f),
            true);
        if (!hero.cState.dead)
            yield return PlayCounterGuardWhipCast(target, bodyAnimator);
        StopCounterThrustSlashEffects();
    }

    /// <summary>
    /// Counts unscaled time, so slow motion does not stretch the wait. With holdVictim set, the
    /// victim is pinned again each frame; otherwise the hero's velocity is zeroed only while the
    /// guard has not yet triggered. Protection is reapplied on every frame either way.
    /// </summary>
    IEnumerator WaitCounterGuard(float seconds, bool holdVictim)
    {
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            elapsed += Time.unscaledDeltaTime;
            if (holdVictim) HoldCounterGuardVictim();
            else if (!counterGuardTriggered) HoldCounterHeroGrounded();
            MaintainCounterGuardProtection();
            yield return null;
        }
    }

    void HoldCounterHeroGrounded()
    {
        if (heroBody != null)
            heroBody.linearVelocity = Vector2.zero;
    }

    /// <summary>
    /// Keeps the hero's HeroBox, read through HeroBoxField, in counterHeroBox so that ending the
    /// stance can put the same box back to normal.
    /// </summary>
    void StartNativeCounterGuardStance()
    {
        if (hero == null || hero.cState == null) return;
        hero.cState.parrying = true;
        hero.cState.parryAttack = false;
        counterHeroBox = HeroBoxField != null
            ? HeroBoxField.GetValue(hero) as HeroBox
            : null;
        if (counterHeroBox != null)
            counterHeroBox.HeroBoxParryStance();
    }

    /// <summary>
    /// parried decides whether parryAttack stays set after the stance ends.
    /// </summary>
    void EndNativeCounterGuardStance(bool parried)
    {
        if (hero != null && hero.cState != null)
        {
            hero.cState.parrying = false;
            hero.cState.parryAttack = parried;
        }
        if (counterHeroBox != null)
            counterHeroBox.HeroBoxNormal();
    }

    /// <summary>
    /// An enemy exactly level with the hero in x counts as being on the right.
    /// </summary>
    void FaceCounterGuardTarget(HealthManager target)
    {
        if (target == null || hero == null) return;
        if (target.TargetPoint.x >= hero.transform.position.x)
            hero.FaceRight();
        else
            hero.FaceLeft();
    }

    /// <summary>
    /// Releasing first restores any earlier victim's saved state, so only one enemy is suppressed
    /// at a time. Capturing the same enemy again then records its real, unsuppressed settings.
    /// </summary>
    void CaptureCounterGuardVictim(HealthManager target)
    {
        ReleaseCounterGuardVictim();
        counterGuardVictim = CreateCounterGuardVictim(target);
    }

    /// <summary>
    /// Builds the record used to restore the enemy later. The Rigidbody2D is looked up on the
    /// target and then on its parents, and its GameObject becomes the root that gets moved; without
    /// a body, the target's own object is the root. RootOffset keeps the root's distance from
    /// TargetPoint, so later holds can place the TargetPoint exactly.
    /// </summary>
    CounterGuardVictim CreateCounterGuardVictim(
        HealthManager target)
    {
        var victim = new CounterGuardVictim
        {
            Target = target,
            Body = target.GetComponent<Rigidbody2D>()
        };
        if (victim.Body == null)
            victim.Body = target.GetComponentInParent<Rigidbody2D>();
        victim.Root = victim.Body != null
            ? victim.Body.gameObject
            : target.gameObject;
        victim.RootOffset =
            victim.Root.transform.position - (Vector3)target.TargetPoint;

        // The gravity scale is saved before it is zeroed, so release can put back the enemy's own
        // value; contact damage and collision state are likewise recorded before they change.
        if (victim.Body != null)
        {
            victim.Gravity = victim.Body.gravityScale;
            victim.Body.gravityScale = 0f;
            victim.Body.linearVelocity = Vector2.zero;
            victim.Body.angularVelocity = 0f;
        }
        DisableCounterGuardContactDamage(victim);
        IgnoreCounterGuardCollisions(victim);
        victim.Control = WeaverEnemyControlLease.Capture(
            target,
            victim.Root);
        victim.NextAttackCancelAt = Time.unscaledTime + 0.08f;
        return victim;
    }

    /// <summary>
    /// Pins the victim in front of the hero on every call. The hero is turned to face it first,
    /// which picks the side: with the hero at (5, 1), facing left, and a distance of 2, the
    /// TargetPoint goes to (3, 1.35) and the root goes there plus RootOffset. Suppression is
    /// reapplied on each call, so a damager whose damage or enabled state changed since capture is
    /// muted again.
    /// </summary>
    void HoldCounterGuardVictim()
    {
        var victim = counterGuardVictim;
        if (victim == null || !IsCounterGuardTargetAvailable(victim.Target))
            return;

        FaceCounterGuardTarget(victim.Target);
        float dir = hero.cState.facingRight ? 1f : -1f;
        Vector2 heroPosition = heroBody != null
            ? heroBody.position
            : (Vector2)hero.transform.position;
        Vector2 victimPosition = heroPosition +
            new Vector2(dir * CounterTargetDistance, 0.35f);
        Vector3 rootPosition =
            (Vector3)victimPosition + victim.RootOffset;
        if (victim.Body != null)
        {
            // Move the body as well as the transform so the collider
            // follows the hold.
            victim.Body.linearVelocity = Vector2.zero;
            victim.Body.angularVelocity = 0f;
            victim.Body.position = rootPosition;
        }
        if (victim.Root != null)
            victim.Root.transform.position = rootPosition;
        EnforceCounterGuardVictimSuppression(victim);
    }

    /// <summary>
    /// Includes inactive children and records each damager's enabled state and damage before
    /// zeroing the damage. A damager that was already disabled keeps that state and only has its
    /// damage zeroed.
    /// </summary>
    void DisableCounterGuardContactDamage(CounterGuardVictim victim)
    {
        if (victim == null || victim.Root == null) return;
        var damagers = victim.Root.GetComponentsInChildren<DamageHero>(true);
        for (int index = 0; index < damagers.Length; index++)
        {
            if (damagers[index] == null) continue;
            victim.ContactDamage.Add(new DamageHeroState
            {
                Component = damagers[index],
                WasEnabled = damagers[index].enabled,
                OriginalDamage = damagers[index].damageDealt
            });
            damagers[index].damageDealt = 0;
            if (damagers[index].enabled)
                WeaverContactDamageMute.SetEnabled(
                    damagers[index],
                    false);
        }
    }

    static void EnforceCounterGuardVictimSuppression(
        CounterGuardVictim victim)
    {
        if (victim == null) return;
        for (int i = 0; i < victim.ContactDamage.Count; i++)
        {
            var state = victim.ContactDamage[i];
            if (state == null || state.Component == null) continue;
            state.Component.damageDealt = 0;
            if (state.Component.enabled)
                WeaverContactDamageMute.SetEnabled(
                    state.Component,
                    false);
        }
    }

    /// <summary>
    /// Records and sets an ignore for every pair of hero collider and victim collider, inactive
    /// ones included; a hero with 3 colliders and an enemy with 4 add 12 entries. Each entry keeps
    /// the earlier ignore state, so release leaves pairs that were already ignored as they were.
    /// </summary>
    void IgnoreCounterGuardCollisions(CounterGuardVictim victim)
    {
        if (victim == null || victim.Root == null ||
            hero == null) return;
        Collider2D[] heroColliders = hero.GetComponentsInChildren<Collider2D>(true);
        Collider2D[] victimColliders = victim.Root
            .GetComponentsInChildren<Collider2D>(true);
        for (int heroIndex = 0; heroIndex < heroColliders.Length; heroIndex++)
        {
            for (int victimIndex = 0; victimIndex < victimColliders.Length; victimIndex++)
            {
                if (heroColliders[heroIndex] == null ||
                    victimColliders[victimIndex] == null) continue;
                victim.IgnoredCollisions.Add(new CollisionIgnoreState
                {
                    HeroCollider = heroColliders[heroIndex],
                    EnemyCollider = victimColliders[victimIndex],
                    WasIgnored = Physics2D.GetIgnoreCollision(
                        heroColliders[heroIndex],
                        victimColliders[victimIndex])
                });
                Physics2D.IgnoreCollision(heroColliders[heroIndex],
                    victimColliders[victimIndex], true);
            }
        }
    }

    /// <summary>
    /// The field is cleared before the release runs, so a second call finds nothing and cannot
    /// restore the same state twice.
    /// </summary>
    void ReleaseCounterGuardVictim()
    {
        var victim = counterGuardVictim;
        counterGuardVictim = null;
        ReleaseCounterGuardVictimObject(victim);
    }

    /// <summary>
    /// Undoes the capture from its records. Collision ignores go back to their earlier values,
    /// damage returns to its original amount, only damagers that were enabled are enabled again,
    /// and the body's gravity scale is restored. Entries whose components were destroyed are
    /// skipped.
    /// </summary>
    static void ReleaseCounterGuardVictimObject(
        CounterGuardVictim victim)
    {
        if (victim == null) return;
        for (int i = 0; i < victim.IgnoredCollisions.Count; i++)
        {
            var state = victim.IgnoredCollisions[i];
            if (state.HeroCollider != null && state.EnemyCollider != null)
                Physics2D.IgnoreCollision(state.HeroCollider,
                    state.EnemyCollider, state.WasIgnored);
        }
        for (int i = 0; i < victim.ContactDamage.Count; i++)
        {
            var state = victim.ContactDamage[i];
            if (state.Component == null) continue;
            state.Component.damageDealt = state.OriginalDamage;
            if (state.WasEnabled)
                WeaverContactDamageMute.SetEnabled(
                    state.Component,
                    true);
        }
        if (victim.Body != null)
            victim.Body.gravityScale = victim.Gravity;
        // The release argument is true unless an active combat component exists and is in
        // scene-transition cleanup. Because the method is static, it reads the current
        // activeCombat, which need not be the instance that captured the victim.
        if (victim.Control != null)
            victim.Control.Release(
                activeCombat == null ||
                !activeCombat.sceneTransitionCleanupInProgress);
    }

    /// <summary>
    /// Deals one counter hit to the target. Damage is 15% of the nail damage, rounded and never
    /// below 1: nail damage 21 gives 3.15, rounded to 3, and nail damage 5 gives 0.75, rounded to
    /// 1. Non-final hits carry no knockback magnitude, use minimal effects and are marked
    /// NonLethal. The direction is 0 when facing right, otherwise CounterThrowArcDegrees.
    /// </summary>
    void ApplyCounterGuardHit(
        HealthManager target,
        int hitIndex,
        bool finalHit)
    {
        if (!IsCounterGuardTargetAvailable(target)) return;
        var info = new HitInstance
        {
            Source = hero.gameObject,
            IsFirstHit = hitIndex == 0,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            IsUsingNeedleDamageMult = true,
            DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
            DamageDealt = Mathf.Max(
                1,
                Mathf.RoundToInt(
                    PlayerData.instance.nailDamage * 0.15f)),
            Direction = hero.cState.facingRight
                ? 0f
                : CounterThrowArcDegrees,
            MagnitudeMultiplier = finalHit ? 0.45f : 0f,
            Multiplier = 1f,
            IgnoreInvulnerable = true,
            HitEffectsType = finalHit
                ? EnemyHitEffectsProfile.EffectsTypes.Full
                : EnemyHitEffectsProfile.EffectsTypes.Minimal,
            ForceNotWeakHit = finalHit,
            StunDamage = 0f,
            SilkGeneration = HitSilkGeneration.None,
            IsHeroDamage = true,
            IsNailTag = true,
            NonLethal = !finalHit
        };
        // Both flags are raised only for the duration of Hit and lowered in finally, so an
        // exception thrown from Hit cannot leave them set for later hits.
        ScriptedHeavyHitInProgress = true;
        UnblockableSkillHitInProgress = true;
        try
        {
            target.Hit(info);
        }
        finally
        {
            UnblockableSkillHitInProgress = false;
            ScriptedHeavyHitInProgress = false;
        }
    }
}
