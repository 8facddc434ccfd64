/*
 * Runs the Weaver sprint and dash-collision attack: it starts the attack from run input, drives
 * its motion, picks targets inside a forward triangle, applies hits and recoil, and tears
 * everything down in one shared finish path. StartDashCollisionAttack sets the shared
 * dashCollision and sprintExec flags, takes an animation lease and stores the
 * PlayDashCollisionAttack coroutine. CancelWeaverSprintSlash and FinishSprintExecution undo that
 * state in a fixed order and hand the hero back to native sprint or idle control. Alongside this,
 * the dash charge gets a random voice clip, a camera shake that grows with charge time, and an
 * animated energy sprite that follows the hero.
 */
namespace WeaverCrestMod {
internal sealed partial class WeaverCombat : UnityEngine.MonoBehaviour {
    #region sprint.slash

    /// <summary>
    /// Returns sprintExecActive, so callers treat an attack press as already handled while a sprint
    /// execution is running.
    /// </summary>
    internal bool TrySwallowSprintComboAttack() {
        if (dashCollisionActive) {
            BufferDashCollisionFollowup();
        }
        return sprintExecActive;
    }

    /// <summary>
    /// Damage interruption goes through the same full cancel path as any other cancel.
    /// </summary>
    internal void InterruptSprintSlashFromDamage() {
        CancelWeaverSprintSlash();
    }

    internal void CancelWeaverSprintSlash() {
        // Motion is reset first. That sets dashCollisionCleanupPending when the dash was active,
        // so FinishSprintExecution still sees a dash-collision ending after the active flags are
        // cleared.
        ResetDashCollisionMotion(true);
        if(sprintExecRoutine != null) {
            // The coroutine is stopped before the finish runs, so no later step of the attack can
            // run against state that has already been torn down.
            StopCoroutine(sprintExecRoutine);
            sprintExecRoutine = null;
        }
        FinishSprintExecution();
    }
	
	private void FinishSprintExecution() {
		// Sustain-mode values are copied into locals before the field resets below, because the
		// restore branches at the end need their old values.
		var wasSustainMode = sprintSustainMode;
        var wasDashCollision = dashCollisionActive || dashCollisionMotionActive || dashCollisionCleanupPending;
        // Nothing is torn down when no execution, dash, sustain mode, animation lease (version
        // below zero) or routine is left, so repeated calls do nothing.
        if (!sprintExecActive && !wasDashCollision && !wasSustainMode && sprintExecAnimVersion < 0 &&
            sprintExecRoutine == null) return;
        if (wasDashCollision) {
            ClearSuppressedAttackQueue();
            // Records the frame the dash ended on. TryStartDashCollisionAttackFromRunInput reports
            // an attack press on this same frame as consumed and does not start a new dash.
            dashCollisionResumeFrame = UnityEngine.Time.frameCount;
        }
        var wasSustainExiting = sprintSustainExiting;
        // While a scene transition is being cleaned up, the hero-state restore branches below are
        // skipped.
        var sustainSceneCleanup = sprintSustainSceneTransitioning ||
                                  sceneTransitionCleanupInProgress;
        var dashEndedByAttackRelease = sprintSustainEndedByAttackRelease;
        var savedNativeSprintState = sprintSustainNativeSprintState;
        var savedDirection = sprintSustainDirection;
        var savedRunSpeed = sprintSustainRunSpeed;
        bool hadNativeAnimationProxy = wasDashCollision;
        // Calling this with the dash still active sets dashCollisionCleanupPending again, so the
        // next line clears it afterwards.
        ResetDashCollisionMotion(false);
        dashCollisionCleanupPending = false;
        sprintSustainResumeActive = false;
        sprintSustainResumeState = null;
        RestoreSustainedSprintTarget();
        StopSustainedSprintAudio();
        EndWeaverSprintEffects();
        ClearSustainedSprintInteractionBackend();
        RestoreNativeSprintAttackModules();
        ClearSprintMotionBlurObjects();
        EndSustainedSprintRetreatAnimation();
        EndSprintBodyProxy();
        RestoreSprintExecutionInvincibility();
        sprintExecActive = false;
        sprintSustainMode = false;
        sprintSustainExiting = false;
        sprintSustainEndedByAttackRelease = false;
        sprintSustainHitEnemy = false;
        sprintSustainSceneTransitioning = false;
        sprintSustainTarget = null;
        sprintSustainNativeSprintState = null;
        sprintSustainCurrentBodyClip = null;
        sprintSustainBufferedStrikes = 0;
        sprintSustainCurrentComboGrace = 0.42f;
        sprintSustainTapCadence = 0f;
        sprintSustainTapCadenceSamples = 0;
        sprintExecDashStab = null;
        sprintExecRoutine = null;
        // A dash-collision ending adds no cooldown, while other endings add 0.25 s. For example, a
        // sustain ending at time 10.0 blocks a new start until 10.25.
        sprintExecCooldownUntil = hadNativeAnimationProxy ? UnityEngine.Time.time
            : UnityEngine.Time.time + 0.25f;
        if (hadNativeAnimationProxy && hero != null && !sustainSceneCleanup) {
            hero.cState.attacking = false;
            hero.cState.isSprinting = false;
        }
        // The lease is released once and the version is set to -1, so a second finish cannot
        // release it again.
        if (sprintExecAnimVersion >= 0 && hero != null) {
            ReleaseWeaverAnimationControl(sprintExecAnimVersion);
            sprintExecAnimVersion = -1;
        }
        // On a dash-collision ending, the sprint FSM is sent to Idle only if its state name starts
        // with "Weaver Dash" (ordinal match). Gravity and control are restored and the attack
        // cooldown is zeroed.
        if (hadNativeAnimationProxy && hero != null && !sustainSceneCleanup) {
            if (hero.sprintFSM != null && hero.sprintFSM.ActiveStateName.StartsWith(
                    "Weaver Dash", System.StringComparison.Ordinal)) {
                hero.sprintFSM.SetState("Idle");
            }
            hero.AffectedByGravity(true);
            AttackCooldownField.SetValue(hero, 0f);
            if (hero.controlReqlinquished || !hero.acceptingInput ||
                hero.hero_state == GlobalEnums.ActorStates.no_input) {
                hero.RegainControl();
            }
            // Native ground sprint resumes toward the dash side. A positive direction picks the R
            // state; zero or a negative direction picks L.
            ResumeNativeSprintAfterSustainedAttack(
                dashCollisionDirection > 0f
                    ? "Ground Sprint R"
                    : "Ground Sprint L",
                dashCollisionDirection,
                dashCollisionRunSpeed,
                true);
            BeginSustainedSprintResumeSpeedBridge(
                dashCollisionDirection,
                dashCollisionRunSpeed);
            MaintainSustainedSprintResumeSpeedBridge();
        }
        // On a sustain-mode ending, the hero's attack flag, gravity, a short 0.08 attack cooldown
        // and input control are restored first.
        if (wasSustainMode && hero != null && !sustainSceneCleanup) {
            hero.cState.attacking = false;
            hero.AffectedByGravity(true);
            if (wasSustainExiting) {
                // An exiting sustain cancels the sprint and zeroes horizontal velocity while
                // keeping vertical velocity, so a fall or jump is not cut off.
                if (hero.sprintFSM != null && hero.sprintFSM.enabled) {
                    hero.sprintFSM.SendEventSafe("CANCEL SPRINT");
                }
                hero.cState.isSprinting = false;
                if (heroBody != null) {
                    heroBody.linearVelocity = new UnityEngine.Vector2(
                        0f,
                        heroBody.linearVelocity.y);
                }
            }
            AttackCooldownField.SetValue(hero, 0.08f);
            if (hero.controlReqlinquished || !hero.acceptingInput ||
                hero.hero_state == GlobalEnums.ActorStates.no_input) {
                hero.RegainControl();
            }
            if (wasSustainExiting) {
                // Idle is forced only when no animation lease is still held.
                if (animationLeases.Count == 0) {
                    hero.StartAnimationControlToIdleForcePlay();
                }
            } else if (dashEndedByAttackRelease) {
                // If the sustain ended because attack was released, the hero returns to the saved
                // native sprint state with the saved direction and run speed.
                ResumeNativeSprintAfterSustainedAttack(
                    savedNativeSprintState,
                    savedDirection,
                    savedRunSpeed,
                    true);
                BeginSustainedSprintResumeSpeedBridge(
                    savedDirection,
                    savedRunSpeed);
            }
            bool recoverToNativeSprint = dashEndedByAttackRelease
                                         && !wasSustainExiting;
            // A delayed recovery is scheduled when the hero should return to sprint, or when
            // control still looks withheld after RegainControl.
            if (recoverToNativeSprint || hero.controlReqlinquished
                                      || !hero.acceptingInput || hero.hero_state == GlobalEnums.ActorStates.no_input) {
                ScheduleSustainedSprintControlRecovery(
                    recoverToNativeSprint,
                    savedNativeSprintState,
                    savedDirection,
                    savedRunSpeed);
            }
        }
    }

    private void LogSprintDebugThrottled(string message) {
        // Logs at most once every 0.5 s of unscaled time, so throttling keeps working while the
        // game's time scale is changed.
        if (UnityEngine.Time.unscaledTime < nextSprintDebugLogTime) return;
        nextSprintDebugLogTime = UnityEngine.Time.unscaledTime + 0.5f;
        WeaverCrestPlugin.ModLog.LogInfo(message);
    }

    // --- Dash charge voice + shake ------------------------------------------

    internal static void PrewarmDashChargeVoices() {
        // The static flag is set before loading starts, so loading runs once per process and
        // failed files are never retried. Clips are read from Assets/Audio/DashCharge next to the
        // plugin assembly.
        if (dashChargeVoicesLoaded) return;
        dashChargeVoicesLoaded = true;
        string dir = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(typeof(WeaverCrestPlugin).Assembly.Location),
            System.IO.Path.Combine("Assets", System.IO.Path.Combine("Audio", "DashCharge")));
        // The array is as long as the file list even when files are missing or fail to load, so
        // some entries can be null.
        dashChargeVoices = new UnityEngine.AudioClip[DashChargeVoiceFiles.Length];
        int loaded = 0;
        for (int i = 0; i < DashChargeVoiceFiles.Length; i++) {
            string path = System.IO.Path.Combine(dir, DashChargeVoiceFiles[i]);
            try {
                if (System.IO.File.Exists(path)) {
                    dashChargeVoices[i] = LoadPcmWave(path,
                        System.IO.Path.GetFileNameWithoutExtension(path));
                    loaded++;
                }
            } catch (System.Exception ex) {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Dash charge voice " + DashChargeVoiceFiles[i] + " failed: " + ex.Message);
            }
        }
        WeaverCrestPlugin.ModLog.LogInfo("Dash charge voices loaded: " + loaded + "/"
                                         + DashChargeVoiceFiles.Length + ".");
    }

    private void StartDashChargeVoice() {
        // Any earlier voice is cut off at once, without a fade, before a new one starts.
        StopDashChargeVoice(false);
        PrewarmDashChargeVoices();
        if (dashChargeVoices == null || hero == null) return;
        // A repeat of the last voice is avoided by moving to the next index. With 3 clips and last
        // index 1, a roll of 1 becomes 2, and a roll of 2 after 2 wraps to 0.
        int index = UnityEngine.Random.Range(0, dashChargeVoices.Length);
        if (dashChargeVoices.Length > 1 && index == dashChargeLastVoice)
            index = (index + 1) % dashChargeVoices.Length;
        var clip = dashChargeVoices[index];
        // A null slot plays nothing and leaves dashChargeLastVoice unchanged.
        if (clip == null) return;
        dashChargeLastVoice = index;
        // The voice plays from its own child object under the hero. When the hero has an
        // AudioSource, its mixer group and 3D distance settings are copied so the voice is mixed
        // like the hero's own sounds.
        var go = new UnityEngine.GameObject("Weaver Dash Charge Voice");
        go.transform.SetParent(hero.transform, false);
        var source = go.AddComponent<UnityEngine.AudioSource>();
        var heroSource = hero.GetComponent<UnityEngine.AudioSource>();
        if (heroSource != null) {
            source.outputAudioMixerGroup = heroSource.outputAudioMixerGroup;
            source.spatialBlend = heroSource.spatialBlend;
            source.rolloffMode = heroSource.rolloffMode;
            source.minDistance = heroSource.minDistance;
            source.maxDistance = heroSource.maxDistance;
        }
        source.playOnAwake = false;
        source.clip = clip;
        source.volume = DashChargeVoiceVolume;
        // Playback starts at the lead-in time, but no later than the clip length minus
        // CrossSlashSkillCaptureScanInterval, and never before zero.
        source.time = UnityEngine.Mathf.Min(
            DashChargeVoiceLeadIn,
            UnityEngine.Mathf.Max(
                0f,
                clip.length - CrossSlashSkillCaptureScanInterval));
        source.Play();
        dashChargeVoiceSource = source;
    }

    private void StopDashChargeVoice(bool fade) {
        var source = dashChargeVoiceSource;
        // The field is cleared first, so a new voice can start while this one is still fading out.
        dashChargeVoiceSource = null;
        if (source == null) return;
        // Coroutines cannot start on an inactive component, so in that case the voice is destroyed
        // at once even when a fade was asked for.
        if (!fade || !isActiveAndEnabled) {
            Destroy(source.gameObject);
            return;
        }
        // The source is detached but keeps its world position, so the fade carries on even if the
        // hero object changes or is destroyed.
        source.transform.SetParent(null, true);
        StartCoroutine(FadeOutDashChargeVoice(source));
    }

    private System.Collections.IEnumerator FadeOutDashChargeVoice(
        UnityEngine.AudioSource source) {
        // The volume falls linearly over DashChargeVoiceFade unscaled seconds, then the object is
        // destroyed. For example, with a 0.2 s fade and start volume 0.8, volume is 0.4 after 0.1
        // s.
        float startVolume = source != null ? source.volume : 0f;
        float elapsed = 0f;
        while (source != null && elapsed < DashChargeVoiceFade) {
            elapsed += UnityEngine.Time.unscaledDeltaTime;
            source.volume = UnityEngine.Mathf.Lerp(
                startVolume,
                0f,
                elapsed / DashChargeVoiceFade);
            yield return null;
        }
        if (source != null) Destroy(source.gameObject);
    }

    /// <summary>Escalating shake from the moment charging begins, peaking at 0.9s.</summary>
    private void UpdateDashChargeShake(float chargeSeconds) {
        // Amplitude is max·t² with t = charge/0.9 clamped to 0..1. With max 0.18, a 0.45 s charge
        // gives t = 0.5 and amplitude 0.045. A setting of zero or less turns the shake off.
        float max = WeaverCrestPlugin.DashChargeShakeMax != null
            ? WeaverCrestPlugin.DashChargeShakeMax.Value : 0.18f;
        if (max <= 0f) return;
        // The shake is created once and given to the camera shake manager. Later calls only change
        // its amplitude, and if no manager exists no shake is made.
        if (dashChargeShake == null) {
            var mgr = GlobalSettings.Camera.MainCameraShakeManager;
            if (mgr == null) return;
            dashChargeShake = new WeaverChargeShake();
            mgr.DoShake(dashChargeShake, this);
        }
        float t = UnityEngine.Mathf.Clamp01(chargeSeconds / 0.9f);
        dashChargeShake.Amplitude = max * t * t;
    }

    private void StopDashChargeShake() {
        if (dashChargeShake == null) return;
        dashChargeShake.Finish();
        var mgr = GlobalSettings.Camera.MainCameraShakeManager;
        if (mgr != null) mgr.CancelShake(dashChargeShake);
        // Clearing the field lets the next charge create and register a fresh shake.
        dashChargeShake = null;
    }

    // --- Energy effect attached to the player during dash charge ------------

    private void BeginDashChargeEnergy(float direction) {
        // Any existing effect is destroyed first, so only one energy root exists at a time.
        EndDashChargeEnergy();
        if (hero == null) return;
        dashChargeEnergyDirection = direction;
        // The root is not parented to the hero. MaintainDashChargeEnergy must run each frame to
        // move it to the hero's position.
        dashChargeEnergyRoot = new UnityEngine.GameObject("Weaver Full Charge Energy");
        dashChargeEnergyRoot.transform.position = hero.transform.position;
        // Setting right to (direction, 0, 0) makes a negative direction turn the whole effect to
        // face left.
        dashChargeEnergyRoot.transform
            .right = new UnityEngine.Vector3(direction, 0f, 0f);
        AttachDashChargeEnergy(dashChargeEnergyRoot.transform);
    }

    private void AttachDashChargeEnergy(UnityEngine.Transform root) {
        var frames = GetEmbeddedBrutalSmashFinalSuperjumpEnergyFrames();
        // Without a root or embedded frames, no effect is created.
        if (root == null || frames == null || frames.Length == 0) return;
        var energy = new UnityEngine.GameObject(
            "final_superjump_hornet_energy_effect (dash)");
        energy.transform.SetParent(root, false);
        energy.transform.localRotation = UnityEngine.Quaternion.Euler(
            0f,
            0f,
            -90f);
        // The effect sits forward along the root's facing by the configured distance. The scale
        // multiplier is floored at 0.1 so a bad setting cannot shrink it to nothing.
        energy.transform.localPosition = new UnityEngine.Vector3(
            WeaverCrestPlugin.DashChargeEnergyForward?.Value ?? 0f,
            0f,
            0f);
        float scaleMultiplier = WeaverCrestPlugin.DashChargeEnergyScale != null
            ? UnityEngine.Mathf.Max(0.1f, WeaverCrestPlugin.DashChargeEnergyScale.Value)
            : 1f;
        energy.transform.localScale = new UnityEngine.Vector3(
            1.3136036f,
            1.2883418f,
            1.0619f) * scaleMultiplier;
        var backGo = new UnityEngine.GameObject("final_superjump_energy back");
        backGo.transform.SetParent(energy.transform, false);
        backGo.transform.localPosition =
            new UnityEngine.Vector3(0.057429f, -0.7629693f, 0.084754f);
        backGo.transform.localScale =
            new UnityEngine.Vector3(-0.9842595f, 1.1375f, 1f);
        var back = backGo.AddComponent<UnityEngine.SpriteRenderer>();
        back.sprite = frames[0];
        // Back and front use the same translucent tint and get sorting values -1 and 2 through the
        // shared sorting helper, so they layer apart.
        back.color = new UnityEngine.Color(1f, 1f, 1f, 0.6156863f);
        SetBrutalSmashRendererSorting(
            back,
            -1);
        var frontGo = new UnityEngine.GameObject("final_superjump_energy front");
        frontGo.transform.SetParent(energy.transform, false);
        frontGo.transform.localPosition =
            new UnityEngine.Vector3(0.057429f, -1.71f, -0.04f);
        frontGo.transform.localScale =
            new UnityEngine.Vector3(-0.9842595f, 1.4645313f, 1f);
        var front = frontGo.AddComponent<UnityEngine.SpriteRenderer>();
        front.sprite = frames[2];
        front.color = new UnityEngine.Color(1f, 1f, 1f, 0.6156863f);
        SetBrutalSmashRendererSorting(
            front,
            2);
        // The animation runs as a coroutine on this component, separate from the effect object.
        StartCoroutine(AnimateDashChargeEnergy(energy, back, front, frames));
    }

    private System.Collections.IEnumerator AnimateDashChargeEnergy(
        UnityEngine.GameObject effect,
        UnityEngine.SpriteRenderer back,
        UnityEngine.SpriteRenderer front,
        UnityEngine.Sprite[] frames) {
        // Frames advance at 25 per second of unscaled time, with the front layer two frames ahead
        // of the back. With 4 frames at 0.1 s, phase is 2, so back shows frames[2] and front shows
        // frames[0].
        float elapsed = 0f;
        // The loop ends once the effect or either renderer is destroyed, for example when
        // EndDashChargeEnergy destroys the root.
        while (effect != null && back != null && front != null) {
            int phase = UnityEngine.Mathf.FloorToInt(elapsed * 25f) %
                        frames.Length;
            back.sprite = frames[phase];
            front.sprite = frames[(phase + 2) % frames.Length];
            elapsed += UnityEngine.Time.unscaledDeltaTime;
            yield return null;
        }
    }

    private void MaintainDashChargeEnergy() {
        if (dashChargeEnergyRoot == null || hero == null) return;
        // Both position and facing are reapplied each call, so the detached root keeps up with the
        // hero and with the stored direction.
        dashChargeEnergyRoot.transform.position = hero.transform.position;
        dashChargeEnergyRoot.transform.right = new UnityEngine.Vector3(
            dashChargeEnergyDirection,
            0f,
            0f);
    }

    private void EndDashChargeEnergy() {
        if (dashChargeEnergyRoot != null) {
            // Destroying the root also removes the effect and both sprite children beneath it.
            Destroy(dashChargeEnergyRoot);
            dashChargeEnergyRoot = null;
        }
    }

    #endregion

    #region air.sprint

    /// <summary>
    /// Each tuning value reads the plugin's config entry when one exists and otherwise uses a fixed
    /// or shared constant.
    /// </summary>
    private static float DashCollisionAnticDurationValue => WeaverCrestPlugin.DashCollisionAnticDuration != null
        ? WeaverCrestPlugin.DashCollisionAnticDuration.Value
        : 0.1f;

    private static float DashCollisionAnticSpeedValue => WeaverCrestPlugin.DashCollisionAnticSpeed != null
        ? WeaverCrestPlugin.DashCollisionAnticSpeed.Value
        : 4f;

    private static float DashCollisionBurstDurationValue => WeaverCrestPlugin.DashCollisionBurstDuration != null
        ? WeaverCrestPlugin.DashCollisionBurstDuration.Value
        : CounterRiposteAnticFrameSeconds;

    private static float DashCollisionPeakSpeedValue => WeaverCrestPlugin.DashCollisionPeakSpeed != null
        ? WeaverCrestPlugin.DashCollisionPeakSpeed.Value
        : TargetedDiveSpeed;

    private static float DashCollisionForwardDistanceValue => WeaverCrestPlugin.DashCollisionForwardDistance != null
        ? WeaverCrestPlugin.DashCollisionForwardDistance.Value
        : 7.5f;

    private static float DashCollisionRecoilDistanceValue => WeaverCrestPlugin.DashCollisionRecoilDistance != null
        ? WeaverCrestPlugin.DashCollisionRecoilDistance.Value
        : ChargedWhipEllipseRadiusY;

    private static float DashCollisionRecoilDurationValue => WeaverCrestPlugin.DashCollisionRecoilDuration != null
        ? WeaverCrestPlugin.DashCollisionRecoilDuration.Value
        : 0.11f;

    private static float DashCollisionTriangleRearOffsetValue => WeaverCrestPlugin.DashCollisionTriangleRearOffset !=
                                                                 null
        ? WeaverCrestPlugin.DashCollisionTriangleRearOffset.Value
        : 0.1f;

    private static float DashCollisionTriangleReachValue => WeaverCrestPlugin.DashCollisionTriangleReach != null
        ? WeaverCrestPlugin.DashCollisionTriangleReach.Value
        : ChargedWhipEllipseRadiusX;

    private static float DashCollisionTriangleHalfHeightValue => WeaverCrestPlugin.DashCollisionTriangleHalfHeight !=
                                                                 null
        ? WeaverCrestPlugin.DashCollisionTriangleHalfHeight.Value
        : 1.65f;

    internal bool TryStartDashCollisionAttackFromRunInput() {
        // Returns false, leaving the press to other handlers, when a sprint execution is already
        // running, Weaver is not equipped, hero or input is missing, or attack was not pressed
        // this frame.
        if (sprintExecActive || !IsWeaverEquipped() || hero == null || input == null ||
            !input.inputActions.Attack.WasPressed) return false;
        // On the frame a dash ended, and during the cooldown, the press is reported as consumed
        // without starting anything.
        if (UnityEngine.Time.frameCount == dashCollisionResumeFrame) return true;
        if (!IsNativeGroundSprintReady(out _)) return false;
        if (UnityEngine.Time.time < sprintExecCooldownUntil) return true;
        // Weaver sprint states are synchronized before the sprint FSM is moved to the Weaver dash
        // entry state.
        SynchronizeWeaverSprintStates();
        hero.sprintFSM.SetState(WeaverDashEntryState);
        return true;
    }

    internal bool TryStartDashCollisionAttack(DashStabNailAttack dashStab) {
        return IsWeaverEquipped();
    }

    private bool StartDashCollisionAttack(
        DashStabNailAttack dashStab,
        float direction,
        bool playAuthoredAntic) {
        // When blocked by another move or by scene cleanup, this returns the current
        // dashCollisionActive, so a call during a running dash reports true and other blocked
        // calls report false.
        if (!IsWeaverEquipped() || hero == null || dashCollisionActive || sprintExecActive ||
            executionActive || linkTimeActive || airSpinActive || downDiveActive ||
            counterGuardActive || sceneTransitionCleanupInProgress) return dashCollisionActive;
        ResolveDashCollisionBonkClip();

        sprintExecActive = true;
        sprintSustainMode = false;
        sprintExecDashStab = dashStab;
        dashCollisionActive = true;
        // The scene handle is saved so IsDashCollisionRuntimeValid can stop the dash if the hero
        // ends up in a different scene.
        dashCollisionSceneHandle = hero.gameObject.scene.handle;
        dashCollisionSceneInteractions.Clear();
        dashCollisionHitEnemies.Clear();
        // Reset every slash - the charge multiplier is per-attack, not sticky.
        dashCollisionChargeMultiplier = 1f;
        dashCollisionDirection = direction;
        dashCollisionRunSpeed = ResolveSustainedSprintRunSpeed();
        dashCollisionMotionActive = true;
        dashCollisionLockVerticalMotion = true;
        // Original interpolation is captured only when not already captured.
        // ResetDashCollisionMotion restores it and clears the flag, so a repeated start cannot
        // overwrite the real original value.
        if (heroBody != null && !dashCollisionInterpolationCaptured) {
            dashCollisionOriginalInterpolation = heroBody.interpolation;
            dashCollisionInterpolationCaptured = true;
            heroBody.interpolation = UnityEngine.RigidbodyInterpolation2D.Interpolate;
        }
        // Vertical position is locked to the rigidbody's height when one exists, and to the
        // transform's height otherwise.
        dashCollisionLockedY = heroBody != null ? heroBody.position.y : hero.transform.position.y;
        // Fixed slow entry/prep motion derived from its authored displacement.
        dashCollisionDesiredVelocityX = direction * WeaverDashMotionPolicy.EntrySlideDistance /
                                        UnityEngine.Mathf.Max(0.02f, DashCollisionAnticDurationValue);
        // The lease version is kept in sprintExecAnimVersion, and FinishSprintExecution releases
        // it.
        sprintExecAnimVersion = AcquireWeaverAnimationControl();
        hero.CancelAttack();
        hero.cState.attacking = true;
        if (hero.sprintFSM != null && hero.sprintFSM.enabled) {
            SetWeaverSprintStage(WeaverDashAnticState);
        }
        hero.cState.isSprinting = false;
        // Native sprint attack behaviour is turned off for the dash and restored by
        // RestoreNativeSprintAttackModules during the finish.
        SuppressNativeSprintDashStab();
        SuppressNativeSprintAttackModules();
        // The routine is stored so CancelWeaverSprintSlash can stop it.
        sprintExecRoutine = StartCoroutine(
            PlayDashCollisionAttack(direction, playAuthoredAntic));
        return true;
    }

    private bool HitDashCollisionTarget(HealthManager target, float direction) {
        // The target ID is recorded before the hit, so FindDashCollisionTarget skips this enemy
        // afterwards even if Hit throws.
        dashCollisionHitEnemies.Add(target.GetInstanceID());
        // The hit can kill, so install cleanup before any dispatch.
        var effects = target.GetComponentInParent<EnemyDeathEffects>();
        WeaverChargedDashDeath cleanup = null;
        // The death-cleanup component is added only for enemies with EnemyDeathEffects that are
        // not on the execution blacklist.
        if (effects != null && !IsExecutionBlacklisted(target)) {
            cleanup = effects.gameObject.AddComponent<WeaverChargedDashDeath>();
            cleanup.Arm(effects, direction);
        }
        try {
            target.Hit(BuildDashCollisionHit(direction));
        } finally {
            // The finally block disarms the cleanup whenever the target survived, even if Hit
            // threw an exception.
            if (cleanup != null && !target.GetIsDead() && target.hp > 0)
                cleanup.Disarm();
        }
        // True only when cleanup was armed and the target is dead or at zero hp. A kill without
        // armed cleanup returns false.
        return cleanup != null && (target.GetIsDead() || target.hp <= 0);
    }

    private System.Collections.IEnumerator
        PlayDashCollisionGroundRecoil(
            float direction,
            tk2dSpriteAnimator bodyAnimator) {
        // Recoil replaces the imported body with the bonk clip played as a retreat animation, and
        // locks height at the spot where the collision happened.
        EndDashCollisionImportedBody();
        BeginSustainedSprintRetreatAnimation(
            bodyAnimator,
            dashCollisionBonkClip);
        dashCollisionLockedY = heroBody != null
            ? heroBody.position.y
            : hero.transform.position.y;
        float recoilStarted = UnityEngine.Time.time;
        float recoilDuration = DashCollisionRecoilDurationValue;
        // Speed is distance over duration. For example, 1.5 units over 0.11 s gives about 13.6
        // units per second backward. With a zero duration the loop never runs.
        float recoilSpeed = DashCollisionRecoilDistanceValue / recoilDuration;
        while (UnityEngine.Time.time - recoilStarted < recoilDuration &&
               IsDashCollisionRuntimeValid()) {
            // While the time scale is below 0.1, animation progress and velocity are not updated.
            if (UnityEngine.Time.timeScale < 0.1f) {
                yield return null;
                continue;
            }
            sprintSustainRetreatAnimationProgress
                = UnityEngine.Mathf.Clamp01(
                    (UnityEngine.Time.time - recoilStarted)
                    / recoilDuration);
            MaintainSustainedSprintRetreatAnimation();
            dashCollisionDesiredVelocityX = -direction * recoilSpeed;
            yield return null;
        }
        // Velocity is zeroed when the recoil time ends or the runtime becomes invalid.
        dashCollisionDesiredVelocityX = 0f;
        MoveHero(0f, 0f);
    }

    private bool IsDashCollisionRuntimeValid() {
        // The dash stays valid only while it and its motion are active, no scene cleanup or hero
        // transition is running, and the hero is still in the same loaded scene it started in.
        return dashCollisionActive && dashCollisionMotionActive &&
               !sceneTransitionCleanupInProgress && hero != null &&
               hero.gameObject.scene.IsValid() &&
               hero.gameObject.scene.isLoaded &&
               hero.gameObject.scene.handle == dashCollisionSceneHandle &&
               !hero.cState.transitioning;
    }

    private void ResolveDashCollisionBonkClip() {
        var animator = hero.GetComponent<tk2dSpriteAnimator>();
        // The clip is null when the hero has no tk2d animator or no clip with that name.
        dashCollisionBonkClip = animator != null
            ? animator.GetClipByName(DashCollisionBonkClipName)
            : null;
    }

    private float ResolveDashCollisionAttackDuration() {
        return DashCollisionFallbackAttackDuration;
    }

    private void ResetDashCollisionMotion(bool clearBufferedAttack) {
        EndDashCollisionImportedBody();
        EndWeaverDashSkid();
        // If the dash was active, cleanup is marked pending so FinishSprintExecution still runs
        // its dash-collision restore branch.
        var wasActive = dashCollisionActive || dashCollisionMotionActive;
        if (wasActive) dashCollisionCleanupPending = true;
        dashCollisionActive = false;
        dashCollisionMotionActive = false;
        dashCollisionLockVerticalMotion = false;
        dashCollisionDesiredVelocityX = 0f;
        dashCollisionLockedY = 0f;
        dashCollisionSceneHandle = -1;
        dashCollisionSceneInteractions.Clear();
        EndSustainedSprintRetreatAnimation();
        // Only horizontal velocity is zeroed, so falling keeps its speed.
        if (wasActive && heroBody != null) heroBody.linearVelocity = new UnityEngine.Vector2(0f, heroBody.linearVelocity.y);
        // Interpolation is restored only when it was captured, and the flag is then cleared so the
        // next start captures it again.
        if (dashCollisionInterpolationCaptured && heroBody != null)
            heroBody.interpolation = dashCollisionOriginalInterpolation;
        dashCollisionInterpolationCaptured = false;
    }

    private void EndDashCollisionImportedBody() {
        EndWeaverSprintEffects();
        // The imported body is disposed and dropped, so later calls do nothing.
        if (dashCollisionImportedBody != null)
            dashCollisionImportedBody.Dispose();
        dashCollisionImportedBody = null;
    }

    internal void BufferDashCollisionFollowup() {
    }

    private HealthManager FindDashCollisionTarget(float direction) {
        UnityEngine.Vector2 origin = hero.transform.position;
        float rear = DashCollisionTriangleRearOffsetValue;
        // Reach is floored at rear + 0.1, so the search box is always at least 0.1 wide.
        float reach = UnityEngine.Mathf.Max(rear + 0.1f,
            DashCollisionTriangleReachValue * DashCollisionRangeScale);
        float halfHeight = DashCollisionTriangleHalfHeightValue * DashCollisionRangeScale;
        // The box spans the triangle's length from rear to reach along the facing. For example,
        // with rear 0.1, reach 3 and halfHeight 1.65, its center is 1.55 ahead and its size is 2.9
        // × 3.3.
        UnityEngine.Vector2 boundsCenter = origin
                                           + UnityEngine.Vector2.right * direction * ((rear + reach) * 0.5f);
        if (WeaverAttackDebug.Enabled) {
            WeaverAttackDebug.Polygon(
                new[] {
                    origin + new UnityEngine.Vector2(direction * rear, 0f),
                    origin + new UnityEngine.Vector2(direction * reach, halfHeight),
                    origin + new UnityEngine.Vector2(direction * reach, -halfHeight)
                },
                "DashCollisionTriangle");
        }
        // The box is only a first pass, and each collider is then checked against the actual
        // triangle.
        var colliders = UnityEngine.Physics2D.OverlapBoxAll(
            boundsCenter,
            new UnityEngine.Vector2(reach - rear, halfHeight * 2f),
            0f);
        float bestDistance = float.MaxValue;
        HealthManager best = null;
        for (int i = 0; i < colliders.Length; i++) {
            var collider = colliders[i];
            // Skipped: non-targets, ineligible or charmed targets, and enemies this dash has
            // already hit.
            if (collider == null ||
                !TryGetWeaverAttackTarget(collider, out var target) ||
                !IsWeaverAttackTargetEligible(target) ||
                WeaverNeedolinCharm.IsCharmed(target) ||
                dashCollisionHitEnemies.Contains(target.GetInstanceID()))
                continue;
            if (!IsColliderInsideDashCollisionTriangle(
                    collider,
                    origin,
                    direction,
                    rear,
                    reach,
                    halfHeight,
                    out float distance)) continue;
            // The nearest edge wins. Because the test is strict, the first collider found keeps a
            // tie.
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = target;
        }
        return best;
    }

    private static bool IsColliderInsideDashCollisionTriangle(
        UnityEngine.Collider2D collider,
        UnityEngine.Vector2 origin,
        float direction,
        float rear,
        float reach,
        float halfHeight,
        out float distance) {
        distance = float.MaxValue;
        if (collider == null) return false;
        var bounds = collider.bounds;
        // Bounds are projected onto the facing axis by multiplying by direction, so rearX is the
        // collider's near edge and frontX its far edge, whichever way the hero faces.
        float rearX = UnityEngine.Mathf.Min((bounds.min.x - origin.x) * direction,
            (bounds.max.x - origin.x) * direction);
        float frontX = UnityEngine.Mathf.Max((bounds.min.x - origin.x) * direction,
            (bounds.max.x - origin.x) * direction);
        float trianglePenetration = UnityEngine.Mathf.Min(frontX, reach);
        // A collider is rejected when it lies wholly behind the triangle's tip at rear, or wholly
        // past its base at reach.
        if (trianglePenetration < rear || rearX > reach) return false;
        float trianglePenetrationT = UnityEngine.Mathf.Clamp01((trianglePenetration - rear)
                                                               / UnityEngine.Mathf.Max(0.01f,
                                                                   reach - rear));
        // Allowed height grows linearly from the tip to the base, measured at the collider's
        // deepest point. Example: rear 0.1, reach 3.1, halfHeight 1.5, collider spanning 1.1..2.0
        // gives t ≈ 0.633 and an allowed ±0.95 around the origin's height.
        float allowedHalfHeight = halfHeight * trianglePenetrationT;
        float bottom = bounds.min.y - origin.y;
        float top = bounds.max.y - origin.y;
        if (bottom > allowedHalfHeight || top < -allowedHalfHeight) return false;
        // Reported distance is the near edge, but never less than rear. In the example above it is
        // 1.1.
        distance = UnityEngine.Mathf.Max(rear, rearX);
        return true;
    }

    /// <summary>
    /// Scene interactions use the same triangle as targeting, so blades and enemies share one
    /// reach.
    /// </summary>
    private void ApplyDashCollisionBladeInteractions(float direction) {
        if (hero == null) return;
        UnityEngine.Vector2 origin = hero.transform.position;
        float rear = DashCollisionTriangleRearOffsetValue;
        float reach = UnityEngine.Mathf.Max(rear + 0.1f,
            DashCollisionTriangleReachValue * DashCollisionRangeScale);
        float halfHeight = DashCollisionTriangleHalfHeightValue * DashCollisionRangeScale;
        UnityEngine.Vector2 center = origin
                                     + UnityEngine.Vector2.right * direction * ((rear + reach) * 0.5f);
        if (WeaverAttackDebug.Enabled) {
            WeaverAttackDebug.Polygon(
                new[] {
                    origin + new UnityEngine.Vector2(direction * rear, 0f),
                    origin + new UnityEngine.Vector2(direction * reach, halfHeight),
                    origin + new UnityEngine.Vector2(direction * reach, -halfHeight)
                },
                "DashCollisionTriangle");
        }
        var overlaps = UnityEngine.Physics2D.OverlapBoxAll(
            center,
            new UnityEngine.Vector2(reach - rear, halfHeight * 2f),
            0f);
        for (int i = 0; i < overlaps.Length; i++) {
            var collider = overlaps[i];
            // Because the checks short-circuit, a clash is tried only on enabled, active colliders
            // on the hero plane that are not part of the hero and lie inside the triangle. A clash
            // that succeeds uses up the collider, and enemy targets are left to the hit path.
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                collider.transform.IsChildOf(hero.transform) ||
                !Extensions.IsOnHeroPlane(collider.transform) ||
                !IsColliderInsideDashCollisionTriangle(collider, origin, direction, rear, reach,
                    halfHeight, out _) ||
                TryDashCollisionClashAttack(collider, origin) ||
                TryGetWeaverAttackTarget(collider, out _)) continue;
            // Anything left over is handed to the scene-interaction handler, along with the origin
            // and direction.
            TryApplyDashCollisionSceneInteraction(collider, origin, direction);
        }
    }

    #endregion
}
}
