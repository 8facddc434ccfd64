/*
 * Runs the Weaver backstep and a deferred, frame-spread warm-up of move assets. The warm-up
 * coroutine waits three frames, then runs an idle set and a move set through RunAssetWarmupSet,
 * each gated by a readiness predicate. The backstep is driven by shared weaverBackstep* fields.
 * CaptureWeaverBackstepInputBuffer turns Down and Dash presses into a start, a re-entry or a
 * buffered forward dash. TryStartWeaverBackstep cancels other moves and records the start
 * position, direction, speed and deadlines. TickWeaverBackstepPhysics then sets the body's
 * velocity each fixed step until the step completes or is cancelled.
 * ConfirmBackstepDamagePrevented and TickConfirmedBackstepDodge add a dodge extension with
 * afterimages when a hit lands inside the invulnerability window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// The hero counts as ready only when placed in the scene, with an animation controller, and
    /// not transitioning or dead. No scene cleanup or scene-ready wait may be pending, and a
    /// GameManager must exist outside a scene transition. The game state must be PLAYING or PAUSED,
    /// so a paused game still lets warm-up proceed.
    /// </summary>
    private bool IsHeroReadyForAssetWarmup()
    {
        if (hero == null ||
            !hero.isHeroInPosition ||
            hero.AnimCtrl == null ||
            hero.cState.transitioning ||
            hero.cState.dead ||
            sceneTransitionCleanupInProgress ||
            GameManager.IsWaitingForSceneReady)
        {
            return false;
        }

        GameManager manager = GameManager.SilentInstance;
        if (manager == null || manager.IsInSceneTransition)
        {
            return false;
        }

        GlobalEnums.GameState state = manager.GameState;
        return state == GlobalEnums.GameState.PLAYING ||
               state == GlobalEnums.GameState.PAUSED;
    }

    /// <summary>
    /// True while any Weaver move flag is set or a normal move is active; the move warm-up set
    /// waits on this so its work never lands inside a move's own coroutines.
    /// </summary>
    private bool IsAnyWeaverMoveRunningForWarmup()
    {
        return executionActive ||
               finalExecutionActive ||
               crossSlashSkillActive ||
               phantomDiveActive ||
               brutalSmashActive ||
               chargedWhipActive ||
               sprintExecActive ||
               airSpinActive ||
               downDiveActive ||
               linkTimeActive ||
               counterGuardActive ||
               blinkActive ||
               weaverBackstepActive ||
               dashCollisionActive ||
               heartGrabActive ||
               moveController.ActiveNormalMove != null;
    }

    /// <summary>
    /// Yielding each set's enumerator runs it as a nested coroutine, so the move set starts only
    /// after the idle set finishes.
    /// </summary>
    private IEnumerator RunAssetWarmup()
    {
        // Let the hero and scene-owned spawns settle before the first background
        // resource batch.
        yield return null;
        yield return null;
        yield return null;

        // The idle set is gated only on hero readiness, so it can run while moves are in use.
        yield return RunAssetWarmupSet(
            "idle set",
            BuildIdleAssetWarmupSteps(),
            IsHeroReadyForAssetWarmup);
        // The predicate is false while the hero is not ready or while any move runs, which holds
        // the move set back in both cases.
        yield return RunAssetWarmupSet(
            "weaver move set",
            BuildWeaverMoveWarmupSteps(),
            () => IsHeroReadyForAssetWarmup() && !IsAnyWeaverMoveRunningForWarmup());
    }

    // First touch of each move's shared assets, spread across frames so it never
    // costs a real move a visible hitch. A warmup that sees a move already running
    // defers to it (interleaving a long coroutine into a move's own coroutines
    // changes their timing).
    private List<AssetWarmupStep> BuildWeaverMoveWarmupSteps()
    {
        // Steps are appended in the order written; each holds either a synchronous Run action or a
        // deferred Routine for frame resources.
        List<AssetWarmupStep> steps = new List<AssetWarmupStep>();
        // Warm the whole moveset: the first attack otherwise loads the shared slash
        // sprites and body frames on demand.
        AddAssetWarmupStep(steps, "normal_1", () =>
            PrewarmNormalMoveAssets(WeaverMoveDefinitions.NormalOne, false));
        // Only the second normal move reads the hero's alternate slash; the first and third use
        // the normal slash.
        AddAssetWarmupStep(steps, "normal_2", () =>
            PrewarmNormalMoveAssets(WeaverMoveDefinitions.NormalTwo, true));
        AddAssetWarmupStep(steps, "normal_3", () =>
            PrewarmNormalMoveAssets(WeaverMoveDefinitions.NormalThree, false));
        AddAssetWarmupStep(steps, "Air Spin fan", () => PrewarmAirSpinVisual());
        // Frame steps store a resource-name prefix and run as a Routine rather than a single
        // action.
        AddAssetWarmupFrames(steps, "HK1 combat frames", "WeaverCrest.Assets.Imported.HK1HornetCombat.");
        AddAssetWarmupFrames(steps, "air spin body frames", "WeaverCrest.Assets.Effects.AirSpinBody.");
        AddAssetWarmupFrames(steps, "HK1 counter frames", "WeaverCrest.Assets.Imported.HK1HornetCounter.");
        // The loader caches its result and marks the attempt, so a later call by the backstep
        // itself returns the cached frames.
        AddAssetWarmupStep(steps, "backstep frames", () => LoadWeaverBackstepFrames());
        AddAssetWarmupFrames(steps, "blink teleport frames", BlinkTelePrefix);
        AddAssetWarmupFrames(steps, "heart grab frames", "WeaverCrest.Assets.Imported.HeartGrab.");
        AddAssetWarmupFrames(steps, "jelly pop frames", "WeaverCrest.Assets.Imported.JellyPop.");
        AddAssetWarmupStep(steps, "counter assets", () =>
        {
            EnsureCounterAssets();
            // These three are otherwise resolved synchronously by the first counter frame.
            WeaverCounterThrustSlashVisual.IsAvailable();
            PrewarmCounterSwingClip();
        });
        AddAssetWarmupStep(steps, "HK1 voices", () => PrewarmEmbeddedHornetVoices());
        AddAssetWarmupStep(steps, "HK1 dash sound", () => PrewarmImportedHornetDashSound());
        AddAssetWarmupStep(steps, "dash charge voices", () => PrewarmDashChargeVoices());
        AddAssetWarmupStep(steps, "blink assets", () => ResolveBlinkAssets());
        AddAssetWarmupStep(steps, "Lace downstab burst", () => EnsureLaceDownstabBurst());
        AddAssetWarmupStep(steps, "ripple distortion", () => WeaverRippleDistortion.Prewarm());
        AddAssetWarmupStep(steps, "one-hit counter assets", () => ResolveOneHitCounterAssets());
        AddAssetWarmupStep(steps, "mask HUD frames", () => WeaverMaskHud.PrewarmTransformFrames());
        AddAssetWarmupStep(steps, "healing orb", () =>
        {
            WeaverHealingSilkOrb.PrewarmAssets();
            WeaverSilkHealBloomEffect.PrewarmAssets();
        });
        AddAssetWarmupStep(steps, "final execution audio", () => PrewarmFinalExecutionAudio());
        // The returned prefab is discarded; the lookup itself is the warm-up.
        AddAssetWarmupStep(steps, "final execution effect", () => FindExecutionEffectPrefab(
            FinalHitEffectName,
            false));
        return steps;
    }

    /// <summary>
    /// Wraps an action as a step, leaving Routine unset.
    /// </summary>
    private static void AddAssetWarmupStep(
        List<AssetWarmupStep> steps,
        string name,
        Action run)
    {
        steps.Add(new AssetWarmupStep { Name = name, Run = run });
    }

    /// <summary>
    /// The prefix is captured by the lambda, so PrewarmFrames is not called until the step's
    /// Routine is invoked.
    /// </summary>
    private static void AddAssetWarmupFrames(
        List<AssetWarmupStep> steps,
        string name,
        string resourcePrefix)
    {
        steps.Add(new AssetWarmupStep
        {
            Name = name,
            Routine = () => WeaverImportedHornetBody.PrewarmFrames(resourcePrefix)
        });
    }

    private static void LogAssetWarmupFailure(string label, string step, Exception ex)
    {
        // Includes the set label, the step name and the full exception text.
        WeaverCrestPlugin.ModLog.LogWarning(
            "Weaver asset warm-up (" + label + "): step '" + step + "' failed; the move " +
            "will load it on first use as before: " + ex);
    }

    private void PrewarmNormalMoveAssets(WeaverMoveDefinition move, bool alternate)
    {
        // Reads the slash object from a hero field by reflection; the as cast yields null if the
        // field holds anything other than a NailSlash.
        NailSlash slash = alternate
            ? AlternateSlashField.GetValue(hero) as NailSlash
            : NormalSlashField.GetValue(hero) as NailSlash;
        // Warms the body animation for the move, then the slash skin keyed by the move's Id.
        WeaverAnimationCatalog.PrewarmBody(hero, move);
        WeaverSlashSkin.Prewarm(slash, move.Id);
    }

    private void PrewarmCounterSwingClip()
    {
        // Once a clip has been resolved, later calls return at once.
        if (counterSwingClipResolved)
        {
            return;
        }

        counterSwingClip = ResolveCounterSwingClip();
        // A null result leaves the flag false, so the next call tries again.
        counterSwingClipResolved = counterSwingClip != null;
    }

    // Loads the embedded voice pools ahead of their first use.
    private static void PrewarmEmbeddedHornetVoices()
    {
        // Each pool is loaded only while its field is null, so repeat calls are cheap once all
        // three exist and a pool left null is tried again next time.
        if (counterOpeningVoices == null)
        {
            counterOpeningVoices = LoadEmbeddedHornetVoicePool(
                CounterOpeningVoiceFiles,
                1f);
        }
        if (counterRecoveryVoices == null)
        {
            counterRecoveryVoices = LoadEmbeddedHornetVoicePool(
                CounterRecoveryVoiceFiles,
                2.5f);
        }
        if (backstepVoices == null)
        {
            backstepVoices = LoadEmbeddedHornetVoicePool(
                BackstepVoiceFiles,
                1f);
        }
    }

    internal void ConfirmBackstepDamagePrevented(GameObject source, int amount,
        GlobalEnums.HazardType hazard)
    {
        // Every listed case rejects the confirmation: no source, no damage, a dodge already
        // confirmed this step, the step inactive or past its invulnerability deadline, or a
        // non-enemy hazard. Shadow dashing, parrying, whip-lashing against layer 11, hazard-only
        // damage mode or a pending bell-bind hit also reject it.
        if (hero == null || source == null || amount <= 0 || weaverBackstepDodgeConfirmed ||
            !weaverBackstepActive || Time.unscaledTime >= weaverBackstepInvulnerableUntil ||
            hazard != GlobalEnums.HazardType.ENEMY || hero.cState.shadowDashing ||
            hero.cState.parrying || hero.cState.parryAttack ||
            hero.cState.whipLashing && source.layer == 11 ||
            hero.damageMode == GlobalEnums.DamageMode.HAZARD_ONLY ||
            hero.WillDoBellBindHit())
        {
            return;
        }

        DamageHero damager = source.GetComponent<DamageHero>();
        // During downspike invulnerability only a source whose DamageHero has noBounceCooldown set
        // continues; a source with no DamageHero is rejected.
        if (hero.cState.downspikeInvulnerabilitySteps > 0)
        {
            if (damager == null || !damager.noBounceCooldown)
            {
                return;
            }
        }

        // The flag is raised only for the duration of CanTakeDamage, and the finally block clears
        // it even if that call throws.
        checkingBackstepDamage = true;
        bool vanillaCanTakeDamage;
        try
        {
            vanillaCanTakeDamage = hero.CanTakeDamage();
        }
        finally
        {
            checkingBackstepDamage = false;
        }
        // When the hero could not have been hurt anyway, the backstep prevented nothing, so no
        // dodge is confirmed.
        if (!vanillaCanTakeDamage)
        {
            return;
        }

        // A confirmed dodge is latched, so later hits in the same step return early.
        weaverBackstepDodgeConfirmed = true;
        weaverBackstepExtensionStartsAt = Time.unscaledTime;
        // For example, invulnerable until 10.14 with an extension setting of 0.2 gives an extended
        // end of 10.34; a negative setting is clamped to zero, which leaves the end equal to the
        // invulnerability deadline.
        weaverBackstepExtendedUntil = weaverBackstepInvulnerableUntil +
                                      Mathf.Max(0f, WeaverCrestPlugin.BackstepDodgeExtension.Value);
        // A confirmed dodge opens Weaver Time when it is switched on and not cooling down.
        TryStartWeaverTime(source);
    }

    private void TickConfirmedBackstepDodge()
    {
        // Skips afterimages while the hero is missing, dead, transitioning or being cleaned up
        // after a scene change.
        if (hero == null || hero.cState.dead || hero.cState.transitioning ||
            sceneTransitionCleanupInProgress)
        {
            return;
        }

        // The extended end must lie after its start; both are zeroed when a step begins, so an
        // unconfirmed step never spawns afterimages.
        if (weaverBackstepDodgeConfirmed &&
            weaverBackstepExtendedUntil > weaverBackstepExtensionStartsAt &&
            Time.unscaledTime >= weaverBackstepExtensionStartsAt &&
            Time.unscaledTime < weaverBackstepExtendedUntil &&
            Time.unscaledTime >= weaverBackstepNextAfterimage)
        {
            // The next spawn time is set from now plus the interval, so at most one afterimage
            // appears per interval whatever the tick rate.
            weaverBackstepNextAfterimage = Time.unscaledTime +
                                           WeaverCrestPlugin.BackstepAfterimageInterval.Value;
            // Prefers the backstep's own body renderer while it is enabled and active; otherwise
            // it falls back to the hero's renderer.
            Renderer source = weaverBackstepBodyRenderer != null &&
                              weaverBackstepBodyRenderer.enabled &&
                              weaverBackstepBodyRenderer.gameObject.activeInHierarchy
                ? weaverBackstepBodyRenderer
                : hero.GetComponent<Renderer>();
            WeaverDodgeAfterimage.Spawn(
                source,
                WeaverCrestPlugin.BackstepAfterimageLifetime.Value,
                WeaverCrestPlugin.BackstepAfterimageOpacity.Value);
        }
    }

    internal bool ConsumeBackstepDashPress()
    {
        // Returns true only in the frame stamped as the one whose Dash press the backstep took.
        if (weaverBackstepConsumedDashFrame != Time.frameCount)
        {
            return false;
        }

        // Clears the hero's queued-dash flag and step count by reflection.
        BackstepNativeDashQueue.SetValue(hero, false);
        BackstepNativeDashQueueSteps.SetValue(hero, 0);
        return true;
    }

    private static float WeaverBackstepSpeedValue => WeaverCrestPlugin.BackstepSpeed == null
        ? SprintSafeExitDangerScanRadius
        : WeaverCrestPlugin.BackstepSpeed.Value;

    /// <summary>
    /// 3.2 is used only when the config entry does not exist.
    /// </summary>
    private static float WeaverBackstepDistanceValue => WeaverCrestPlugin.BackstepDistance == null
        ? 3.2f
        : WeaverCrestPlugin.BackstepDistance.Value;

    /// <summary>
    /// 0.14 seconds is used only when the config entry does not exist.
    /// </summary>
    private static float WeaverBackstepInvulnerabilityValue => WeaverCrestPlugin.BackstepInvulnerabilityDuration == null
        ? 0.14f
        : WeaverCrestPlugin.BackstepInvulnerabilityDuration.Value;

    internal void CaptureWeaverBackstepInputBuffer()
    {
        // Input is ignored unless Weaver is equipped and the input actions exist.
        if (!IsWeaverEquipped() || input == null || input.inputActions == null)
        {
            return;
        }

        // While the blink chord is held, both buffers are cleared so a Down and Dash press meant
        // for blink cannot start or re-enter a backstep.
        if (IsBlinkDashChordHeld())
        {
            weaverBackstepDownBufferedUntil = 0f;
            weaverBackstepReentryBufferedUntil = 0f;
            return;
        }

        // A fresh press of Down opens a short buffer for the backstep gesture.
        if (input != null && input.inputActions.Down.WasPressed)
        {
            weaverBackstepDownBufferedUntil = Time.unscaledTime + WeaverBackstepDownInputBuffer;
        }

        // Only a fresh Dash press proceeds past this point; Down alone just refreshes the buffer.
        if (!input.inputActions.Dash.WasPressed)
        {
            return;
        }

        if (weaverBackstepActive)
        {
            TryBufferWeaverBackstepReentry();
            // A Dash press is consumed by the active roll even when that press cannot
            // immediately extend/re-enter because Down has already been released or
            // another dash-cancel is shutting the old roll down.
            weaverBackstepConsumedDashFrame = Time.frameCount;
            // This must follow the stamp above; with the frame not yet stamped it would return
            // early without clearing the native dash queue.
            ConsumeBackstepDashPress();
            return;
        }

        // For example, Down tapped and released with Dash pressed before the buffer deadline still
        // starts the step.
        if (input.inputActions.Down.IsPressed || Time.unscaledTime <= weaverBackstepDownBufferedUntil)
        {
            // The start check rejects a step while the recovery visual is active, so it is cleaned
            // up first.
            if (weaverBackstepRecoveryVisualActive)
                CleanupWeaverBackstepBodyVisual();
            if (TryStartWeaverBackstep())
            {
                // The Dash press is stamped as consumed only when a step actually started; a
                // failed start leaves the press to the native dash.
                weaverBackstepConsumedDashFrame = Time.frameCount;
                ConsumeBackstepDashPress();
            }
        }
    }

    /// <summary>
    /// Returns false only when no step or recovery is in progress; a true result tells the caller
    /// the Dash press belongs to the backstep, even when nothing new was buffered.
    /// </summary>
    internal bool TryBufferWeaverBackstepReentry()
    {
        if (!weaverBackstepActive && !weaverBackstepRecoveryVisualActive)
        {
            return false;
        }

        // With no fresh Dash press, or one already taken this frame, nothing changes but the press
        // is still claimed.
        if (input == null || !input.inputActions.Dash.WasPressed ||
            weaverBackstepConsumedDashFrame == Time.frameCount)
        {
            return true;
        }

        // Dash tapped while still holding Down re-enters the step. Dash tapped after
        // Down has been released replaces the step mid-motion with a native forward dash.
        bool cleanForwardDashPress = input != null && !input.inputActions.Down.IsPressed;
        if (weaverBackstepActive && !linkTimeActive &&
            cleanForwardDashPress)
        {
            weaverBackstepForwardDashBuffered = true;
            // Left alone gives -1 and Right alone gives 1; both held or neither falls back to the
            // current facing.
            weaverBackstepForwardDashDirection =
                input.inputActions.Left.IsPressed && !input.inputActions.Right.IsPressed ? -1 :
                input.inputActions.Right.IsPressed && !input.inputActions.Left.IsPressed ? 1 :
                (hero.cState.facingRight ? 1 : -1);
            // Consume the matching Down buffer too. Without this the step's tail
            // re-captures the same Dash press as a recovery step, turning the
            // forward dash into a chained backward dodge.
            weaverBackstepForwardDashBufferedUntil = Time.unscaledTime + WeaverBackstepForwardDashGrace;
            weaverBackstepDownBufferedUntil = 0f;
            weaverBackstepReentryBufferedUntil = 0f;
            return true;
        }

        // A re-entry needs Weaver without Scuttlebrace plus Down held or buffered; otherwise the
        // press is claimed with nothing buffered.
        if (IsWeaverEquipped() && !IsScuttlebraceEquipped() && input != null &&
            (input.inputActions.Down.IsPressed || Time.unscaledTime <= weaverBackstepDownBufferedUntil))
        {
            weaverBackstepForwardDashBuffered = false;
            weaverBackstepForwardDashBufferedUntil = 0f;
            // A re-entry replaces any buffered forward dash; for example, a press at 12.00 keeps
            // the re-entry valid until 12.18.
            weaverBackstepReentryBufferedUntil = Time.unscaledTime + 0.18f;
        }

        return true;
    }

    internal bool TryReleaseBackstepRecoveryForNativeDash()
    {
        // Applies only after the motion has ended while the recovery visual still plays, outside
        // link time.
        if (weaverBackstepActive || !weaverBackstepRecoveryVisualActive || linkTimeActive ||
            input == null)
        {
            return false;
        }

        bool horizontal = input.inputActions.Left.IsPressed || input.inputActions.Right.IsPressed;
        // Down held with no horizontal input keeps the recovery, since that press is still a
        // backstep gesture.
        if (!horizontal && input.inputActions.Down.IsPressed)
        {
            return false;
        }

        weaverBackstepReentryBufferedUntil = 0f;
        weaverBackstepDownBufferedUntil = 0f;
        // Bumping the generation marks any earlier landing-footstep request stale, and the running
        // routine is also stopped outright.
        weaverBackstepLandingFootstepGeneration++;
        if (weaverBackstepLandingFootstepRoutine != null)
        {
            StopCoroutine(weaverBackstepLandingFootstepRoutine);
            weaverBackstepLandingFootstepRoutine = null;
        }
        CleanupWeaverBackstepBodyVisual();
        // True tells the caller the recovery is released and a native dash may proceed.
        return true;
    }

    internal bool TryStartWeaverBackstep()
    {
        // The hero must be grounded by both the state flag and a contact check, with Down held or
        // still buffered. Relinquished control blocks a start unless one of the listed moves, a
        // tool throw or a silk cast is running, since those are cancelled below. An execution
        // blocks unless it belongs to cross slash, phantom dive or brutal smash, and link time
        // blocks unless Weaver Time is casting.
        if (!IsWeaverEquipped() ||
            !WeaverProgression.BackstepEarned ||
            hero == null ||
            heroBody == null ||
            input == null ||
            !hero.cState.onGround ||
            !hero.CheckTouchingGround() ||
            IsScuttlebraceEquipped() ||
            !input.inputActions.Down.IsPressed && Time.unscaledTime > weaverBackstepDownBufferedUntil ||
            hero.cState.dead ||
            hero.cState.hazardDeath ||
            hero.cState.hazardRespawning ||
            hero.cState.transitioning ||
            !CanStartWeaverBackstepDuringCurrentAttack() ||
            hero.cState.evading ||
            hero.cState.recoiling ||
            hero.cState.recoilFrozen ||
            hero.cState.fakeHurt ||
            hero.cState.isInCutsceneMovement ||
            ((hero.controlReqlinquished || !hero.acceptingInput) &&
             !airSpinActive && !downDiveActive && !crossSlashSkillActive && !phantomDiveActive &&
             !brutalSmashActive && !counterGuardActive && !chargedWhipActive && !sprintExecActive &&
             !hero.cState.isToolThrowing && !nativeSilkCastRunning && !IsNativeSkillFsmCasting()) ||
            executionActive && !crossSlashSkillActive && !phantomDiveActive &&
            !brutalSmashActive ||
            finalExecutionActive ||
            linkTimeActive && !weaverTimeSkillCasting ||
            weaverBackstepActive ||
            weaverBackstepRecoveryVisualActive ||
            sceneTransitionCleanupInProgress)
        {
            return false;
        }

        // Speed is floored at 0.01 so the duration division below never divides by zero.
        float speed = Mathf.Max(0.01f, WeaverBackstepSpeedValue);
        float distance = Mathf.Max(0f, WeaverBackstepDistanceValue);
        // A configured distance of zero or less aborts the start before any move is cancelled.
        if (distance <= 0f)
        {
            return false;
        }

        if (hero.cState.dashing)
        {
            // Cancels the native dash through reflection by method name, with true as its one
            // argument.
            AccessTools.Method(typeof(HeroController), "CancelDash", null, null)
                .Invoke(hero, new object[] { true });
        }
        if (hero.cState.isToolThrowing)
        {
            AccessTools.Method(typeof(HeroController), "ThrowToolEnd", null, null).Invoke(hero, null);
        }

        // The silk result is kept so the recovery log is written even when nothing else needed
        // restoring.
        bool nativeSilkCancelled = CancelNativeSilkForBackstep();
        CancelAirSpinSlash();
        CancelDownDive();
        CancelWeaverSprintSlash();
        CancelCrossSlashSkill();
        StopCrossSlashExitProtection();
        CancelPhantomDiveSkill();
        CancelBrutalSmashSkill(true);
        CancelChargedWhipAttack();
        CancelCounterGuard();
        StopWatching();
        StopNormalAttackAdvance(false);
        CancelNormalNativeToolThrowAnimation();
        CancelNormalThreeBodyAnimationHold();
        RestoreNormalBodyAnimationControl();
        InterruptCocoonCastForBackstep();
        // Interrupted skills can finish a frame late and re-assert hero ownership
        // after this action runs. The autonomous backward motion is still solely
        // ours, so recover every player-facing control state last.
        RecoverHeroOperabilityForBackstep(nativeSilkCancelled);
        // Bumping both generations before cleaning up stops leftovers of a previous step from
        // acting on this one.
        weaverBackstepAnimationGeneration++;
        weaverBackstepLandingFootstepGeneration++;
        CleanupWeaverBackstepBodyVisual();
        if (weaverBackstepAnimationRestoreRoutine != null)
        {
            StopCoroutine(weaverBackstepAnimationRestoreRoutine);
            weaverBackstepAnimationRestoreRoutine = null;
        }
        if (weaverBackstepLandingFootstepRoutine != null)
        {
            StopCoroutine(weaverBackstepLandingFootstepRoutine);
            weaverBackstepLandingFootstepRoutine = null;
        }

        // The evading flag set below also blocks a second start, since the start check rejects an
        // evading hero.
        weaverBackstepActive = true;
        weaverBackstepDodgeConfirmed = false;
        weaverBackstepExtendedUntil = 0f;
        weaverBackstepExtensionStartsAt = 0f;
        // The scene handle is recorded at the start of the step.
        weaverBackstepSceneHandle = hero.gameObject.scene.handle;
        weaverBackstepFacingRight = hero.cState.facingRight;
        // The step moves opposite to facing: facing right gives -1, a move to the left.
        weaverBackstepDirection = weaverBackstepFacingRight ? -1f : 1f;
        weaverBackstepStartX = heroBody.position.x;
        weaverBackstepStartY = heroBody.position.y;
        weaverBackstepStartedGrounded = hero.cState.onGround && hero.CheckTouchingGround();
        weaverBackstepInitialFallSpeed = heroBody.linearVelocity.y;
        weaverBackstepMaximumDistance = distance;
        // The target begins at the smaller of the configured and base distances, while the
        // configured distance is kept as the maximum.
        weaverBackstepTargetDistance = Mathf.Min(distance, WeaverBackstepBaseDistance);
        weaverBackstepHoldElapsed = 0f;
        weaverBackstepSpeed = speed;
        weaverBackstepStartedAt = Time.unscaledTime;
        // For example, a 2.0 target at speed 10 gives a 0.2 second duration.
        weaverBackstepDuration = weaverBackstepTargetDistance / speed;
        weaverBackstepMotionElapsed = 0f;
        // The original interpolation is saved, and the captured flag set, before the body is
        // switched to Interpolate, which smooths rendering between fixed steps while velocity is
        // set directly.
        weaverBackstepOriginalInterpolation = heroBody.interpolation;
        weaverBackstepInterpolationCaptured = true;
        heroBody.interpolation = RigidbodyInterpolation2D.Interpolate;
        // For example, with the 0.14 fallback a step started at 10.00 is invulnerable until 10.14;
        // ConfirmBackstepDamagePrevented compares against this.
        weaverBackstepInvulnerableUntil = Time.unscaledTime + Mathf.Max(0f, WeaverBackstepInvulnerabilityValue);
        // All buffers are reset so the press that started this step cannot immediately re-enter it
        // or queue a forward dash.
        weaverBackstepDownBufferedUntil = 0f;
        weaverBackstepReentryBufferedUntil = 0f;
        weaverBackstepForwardDashBuffered = false;
        weaverBackstepForwardDashBufferedUntil = 0f;
        weaverBackstepForwardDashDirection = 0;
        if (weaverBackstepForwardDashRoutine != null)
        {
            StopCoroutine(weaverBackstepForwardDashRoutine);
            weaverBackstepForwardDashRoutine = null;
        }
        hero.CancelAttack();
        hero.cState.evading = true;
        if (weaverBackstepStartedGrounded)
        {
            PlayNativeBackstepFootstep();
        }
        TryPlayBackstepHornetVoice();
        BeginWeaverBackstepBodyVisual();
        SpawnReversedNativeDashEffect();
        // The scuttle window covers the full maximum distance at this speed; for example, 3.2 at
        // 10 gives 0.32 seconds, longer than a base-distance step.
        ArmScuttleDodgeWindow(weaverBackstepMaximumDistance / speed);
        return true;
    }

    /// <summary>
    /// Each check restores one piece of hero state and records a label for the log; it runs after
    /// every cancellation in the start sequence.
    /// </summary>
    private void RecoverHeroOperabilityForBackstep(bool nativeSkillCancelled)
    {
        if (hero == null)
        {
            return;
        }

        var recovered = new List<string>();

        // Normal attack completion routines may run after this cancellation and hand
        // control back. Recover from a known-idle hero, without releasing any animation
        // lease still owned by an active custom move.
        if (hero.controlReqlinquished || !hero.acceptingInput)
        {
            hero.RegainControl();
            recovered.Add("control");
        }

        HeroAnimationController animationController = hero.AnimCtrl;
        // Animation control is restarted only when no animation lease is held, so a custom move
        // that still owns the animation keeps it.
        if (animationController != null && !animationController.controlEnabled &&
            animationLeases.Count == 0)
        {
            hero.StartAnimationControl();
            recovered.Add("animation");
        }

        tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
        if (animator != null)
        {
            // Normal attack completion can still arrive a frame late and pause the
            // native animator. The backstep displays its own frames, but the hero must
            // remain operable immediately afterwards.
            if (!animator.enabled || animator.Paused)
            {
                animator.enabled = true;
                animator.Resume();
                recovered.Add("animator");
            }
        }

        // Some interrupted native actions leave gravity disabled; restore it.
        if (heroBody != null && heroBody.gravityScale <= EffectDepthStep)
        {
            // Gravity is re-enabled first; ResetGravity is called only if the scale is still at or
            // below the threshold afterwards.
            hero.AffectedByGravity(true);
            if (heroBody.gravityScale <= EffectDepthStep)
            {
                hero.ResetGravity();
            }
            recovered.Add("gravity");
        }

        // Stay quiet when nothing needed recovering.
        if (recovered.Count == 0 && !nativeSkillCancelled)
        {
            return;
        }
        WeaverCrestPlugin.ModLog.LogInfo(
            "Backstep recovery: restored [" + string.Join(", ", recovered.ToArray()) +
            "] nativeSkillCancelled=" + nativeSkillCancelled + " -> relinquished=" +
            hero.controlReqlinquished + " acceptingInput=" + hero.acceptingInput +
            " animControl=" + (animationController != null && animationController.controlEnabled) +
            " gravity=" + (heroBody != null ? heroBody.gravityScale.ToString("0.##") : "?") + ".");
    }

    /// <summary>
    /// The attempt flag is set before loading, so a failure is not retried and later calls return
    /// whatever the stored field already holds. Any missing resource, short read or failed decode
    /// returns null without storing the partial array.
    /// </summary>
    private static Sprite[] LoadWeaverBackstepFrames()
    {
        if (weaverBackstepFramesLoadAttempted)
        {
            return weaverBackstepFrames;
        }

        weaverBackstepFramesLoadAttempted = true;
        Assembly assembly = typeof(WeaverCombat).Assembly;
        var frames = new Sprite[WeaverBackstepFrameResourceFiles.Length];
        for (int frame = 0; frame < frames.Length; frame++)
        {
            string resourceName = WeaverBackstepFrameResourcePrefix + WeaverBackstepFrameResourceFiles[frame];
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Backstep: missing embedded HK1 Hornet frame '" + resourceName + "'.");
                    return null;
                }
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full or a read returns nothing; a short total makes the load fail.
                byte[] bytes = new byte[stream.Length];
                int offset = 0;
                int remaining = bytes.Length;
                while (remaining > 0)
                {
                    int read = stream.Read(bytes, offset, remaining);
                    if (read <= 0) break;
                    offset += read;
                    remaining -= read;
                }
                if (offset != bytes.Length)
                {
                    return null;
                }

                // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image, and a texture that fails to decode is destroyed.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, bytes, false))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                texture.name = "HK1 Hornet evade " + frame;
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // Each sprite covers the whole texture with a centred pivot, using
                // SilkBulletPixelsPerUnit and a FullRect mesh.
                frames[frame] = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    SilkBulletPixelsPerUnit,
                    0u,
                    SpriteMeshType.FullRect);
                frames[frame].name = "HK1 Hornet evade " + frame;
            }
        }
        weaverBackstepFrames = frames;
        return weaverBackstepFrames;
    }

    /// <summary>
    /// Returns true unconditionally, so this condition in TryStartWeaverBackstep never blocks a
    /// start.
    /// </summary>
    private bool CanStartWeaverBackstepDuringCurrentAttack()
    {
        return true;
    }

    internal void PrepareBackstepSceneGate()
    {
        // Does nothing unless a step is in progress.
        if (!weaverBackstepActive || hero == null)
        {
            return;
        }

        // The direction is read before CancelWeaverBackstep runs, so the facing below uses the
        // step's value whatever the cancel changes.
        float retreatDirection = weaverBackstepDirection;
        CancelWeaverBackstep(false);
        EndLinkTime();
        // Face the direction the step was retreating towards.
        if (retreatDirection > 0f)
        {
            hero.FaceRight();
        }
        else
        {
            hero.FaceLeft();
        }
    }

    // Reuses the hero's native back-dash effect and adds a mirrored copy of the
    // native dash burst so the step trails the same silk streams as a dash.
    private void SpawnReversedNativeDashEffect()
    {
        // When the reflected field or its value is missing, a warning is logged and the mirrored
        // burst is still spawned.
        DashEffect sourcePrefab = BackDashPrefabField != null
            ? BackDashPrefabField.GetValue(hero) as DashEffect
            : null;
        if (sourcePrefab == null)
        {
            WeaverCrestPlugin.ModLog.LogWarning("Backstep: native HeroController.backDashPrefab is unavailable.");
        }
        else
        {
            DashEffect burst = sourcePrefab.Spawn(hero.transform.position);
            if (burst != null)
            {
                // The hero's current scale is copied so the spawned effect faces the same way as
                // the hero.
                Vector3 prefabScale = hero.transform.localScale;
                burst.transform.localScale = new Vector3(prefabScale.x, prefabScale.y, prefabScale.z);
                burst.Play(hero.gameObject);
            }
        }

        GameObject burstSource = DashBurstPrefabField != null
            ? DashBurstPrefabField.GetValue(hero) as GameObject
            : null;
        if (burstSource == null)
        {
            WeaverCrestPlugin.ModLog.LogWarning("Backstep: native HeroController.dashBurstPrefab is unavailable.");
            return;
        }

        Vector3 sourceScale = burstSource.transform.localScale;
        // The burst's size comes from the prefab's absolute y scale, floored at 0.01.
        float scale = Mathf.Max(0.01f, Mathf.Abs(sourceScale.y));
        float heroFacing = weaverBackstepFacingRight ? 1f : -1f;
        // The burst sits 1.4 units in the facing direction plus a vertical offset; since the step
        // moves against facing, it lands on the side the hero leaves.
        Vector3 demonstratedPosition = hero.transform.position +
                                       Vector3.right * heroFacing * 1.4f +
                                       Vector3.up * WeaverBackstepBurstVerticalOffset;
        // The silk burst is placed ahead of the hero and mirrored against the
        // step direction.
        GameObject childBurst = UnityEngine.Object.Instantiate(burstSource, demonstratedPosition, burstSource.transform.rotation);
        childBurst.name = "Weaver Backstep Native Dash Burst";
        // Detached with world position kept, so the burst stays in place while the hero slides
        // away.
        childBurst.transform.SetParent(null, true);
        // The x scale is negated when the step moves left, mirroring the burst against the motion.
        childBurst.transform.localScale = new Vector3(
            weaverBackstepDirection < 0f ? -scale : scale,
            scale,
            scale);
        // Deactivating and reactivating reruns the burst's enable handlers after its name and
        // scale are set.
        childBurst.SetActive(false);
        childBurst.SetActive(true);
        // The copy is destroyed 0.75 seconds after spawning.
        UnityEngine.Object.Destroy(childBurst, 0.75f);
    }

    /// <summary>
    /// Runs once per fixed step while a step is active. In order, it checks validity, applies the
    /// hold extension and advances elapsed time. It then tests for completion, updates the visual,
    /// locks facing, turns the progress curve into a velocity, checks for terrain behind the hero
    /// and adds the vertical hop.
    /// </summary>
    internal void TickWeaverBackstepPhysics()
    {
        if (!weaverBackstepActive)
            return;

        // While link time waits for a landing, hold the step still.
        if (linkTimeActive && linkAwaitingLanding)
        {
            // Returns without touching velocity while link time waits for a landing; elapsed time
            // does not advance either.
            return;
        }

        if (!IsWeaverBackstepRuntimeValid())
        {
            CancelWeaverBackstep(false);
            return;
        }

        float deltaTime = Mathf.Max(EffectDepthStep, Time.fixedDeltaTime);
        // The extension is applied before elapsed time is advanced and the target is read.
        ExtendWeaverBackstepWhileDashHeld(deltaTime);
        weaverBackstepMotionElapsed += deltaTime;
        float elapsed = weaverBackstepMotionElapsed;

        // The hero's travel is shaped by its own progress curve, independent of
        // the animation frames.
        float travelled = (heroBody.position.x - weaverBackstepStartX) * weaverBackstepDirection;
        float remaining = weaverBackstepTargetDistance - Mathf.Max(0f, travelled);
        // The step completes within 0.01 of the target, or after the duration plus a grace of at
        // least 0.12 seconds or three fixed steps. For example, a 0.2 second duration at 0.02 per
        // step ends once elapsed exceeds 0.32.
        if (remaining <= 0.01f ||
            elapsed > weaverBackstepDuration + Mathf.Max(0.12f, Time.fixedDeltaTime * 3f))
        {
            CompleteWeaverBackstep();
            return;
        }
        UpdateWeaverBackstepTravelVisual(elapsed);

        // Facing is held at its starting value so the hero backs away rather than turning round.
        if (hero.cState.facingRight != weaverBackstepFacingRight)
        {
            if (weaverBackstepFacingRight) hero.FaceRight();
            else hero.FaceLeft();
        }

        float normalized = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, weaverBackstepDuration));
        // The curve maps normalized time to a fraction of the target distance; for example, a
        // target of 2.0 at a curve value of 0.5 aims for 1.0.
        float target = weaverBackstepTargetDistance * EvaluateWeaverBackstepTravelProgress(normalized);
        // Clamping between zero and the remaining distance means the hero never steps forward and
        // never overshoots the target.
        float displacement = Mathf.Clamp(
            target - Mathf.Max(0f, travelled),
            0f,
            remaining);
        // Velocity is chosen to cover the displacement in one step; for example, 1.0 aimed minus
        // 0.8 travelled is 0.2, which at 0.02 seconds is 10 units per second.
        float horizontalVelocity = displacement / deltaTime;
        float rayDistance = Mathf.Max(HeartGrabLeapAnticFrameSeconds, displacement);
        if (Helper.IsRayHittingNoTriggers(
            heroBody.position,
            Vector2.right * weaverBackstepDirection,
            rayDistance,
            GlideCrestCache.EnvironmentLayerMask))
        {
            // Terrain directly behind: end the slide and let gravity take over.
            CancelWeaverBackstep(false);
            return;
        }
        // The hop curve is added to the starting height. A step begun in the air also follows the
        // ballistic drop v0·t + ½·g·scale·t²; for example, v0 = -1, g = -9.81, scale 1 and t = 0.1
        // gives about -0.149.
        float targetY = weaverBackstepStartY + WeaverBackstepHopHeight * EvaluateWeaverBackstepHopProgress(normalized);
        if (!weaverBackstepStartedGrounded)
        {
            targetY += weaverBackstepInitialFallSpeed * elapsed +
                       0.5f * Physics2D.gravity.y * heroBody.gravityScale * elapsed * elapsed;
        }
        // Vertical velocity is set so the body reaches the target height within one fixed step.
        float verticalVelocity = (targetY - heroBody.position.y) / deltaTime;
        heroBody.linearVelocity = new Vector2(weaverBackstepDirection * horizontalVelocity, verticalVelocity);
    }
}
