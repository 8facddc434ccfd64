/*
 * Runs two coroutine-driven moves: a ground dash that can charge before it launches and strikes
 * the first enemy in its path, and a falling down dive. The dash may run a charge phase while
 * Attack is held, which sets dashCollisionChargeMultiplier. The burst then speeds up toward a peak
 * speed until it covers the requested distance, hits a wall, meets a target or runs out of time,
 * and ends in a recoil or a skid. The down dive rises briefly, then scans each frame for bounce
 * pods, bounceable surfaces and enemies. Both moves write shared fields such as
 * dashCollisionDesiredVelocityX and the down-dive flags, and their finally blocks reset them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using InControl;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// The sign of direction picks the side for every velocity, ray and skid in the dash. When
        /// playAuthoredAntic is false there is no charge phase, and dashCollisionChargeMultiplier
        /// keeps whatever value it already held.
        /// </summary>
        private IEnumerator PlayDashCollisionAttack(float direction, bool playAuthoredAntic)
        {
            // The animator is looked up once here and passed to every ground-recoil call below.
            tk2dSpriteAnimator heroAnimator = hero != null ? hero.GetComponent<tk2dSpriteAnimator>() : null;
            try
            {
                // A new imported body is built for each attack, and both loops end the coroutine
                // as soon as its IsLive reports false.
                dashCollisionImportedBody = new WeaverImportedHornetBody(hero, direction);

                float entryChargeElapsed = 0f;
                if (playAuthoredAntic)
                {
                    // Clamping the antic to 0.02–0.14 s bounds the entry slide speed, which is
                    // EntrySlideDistance divided by this duration. For example, a 0.1 s antic
                    // slides at ten times the slide distance per second.
                    float animationDuration = Mathf.Clamp(DashCollisionAnticDurationValue, 0.02f, 0.14f);
                    float launchStartedAt = Time.time;
                    bool chargeVoiceStarted = false;
                    // The loop exits once the antic has played and Attack is either released or
                    // held for the auto-launch time taken from the configured hold seconds.
                    while (IsDashCollisionRuntimeValid())
                    {
                        // purge-lag-safe: gameplay must wait for the real simulation to
                        // resume instead of polling a stalled entry animation forever.
                        if (Time.timeScale < 0.1f) { yield return null; continue; }
                        float elapsed = Time.time - launchStartedAt;
                        bool holdingAttack = input != null
                            && input.inputActions.Attack.IsPressed;
                        // Charge counts only the time after the antic ends. For example, with a
                        // 0.1 s antic and elapsed 0.35 s, the charge is 0.25 s.
                        entryChargeElapsed = Mathf.Max(0f, elapsed - animationDuration);
                        if (elapsed >= animationDuration
                            && (!holdingAttack
                                || entryChargeElapsed >= WeaverDashChargePolicy.AutoLaunchSeconds(
                                    WeaverCrestPlugin.DashChargeHoldSeconds.Value)))
                            break;
                        // The charge voice starts once, after 0.08 s of held charge, and the shake
                        // then follows the charge time on every later frame.
                        if (!chargeVoiceStarted && holdingAttack && entryChargeElapsed >= 0.08f)
                        {
                            chargeVoiceStarted = true;
                            StartDashChargeVoice();
                        }
                        if (chargeVoiceStarted) UpdateDashChargeShake(entryChargeElapsed);
                        dashCollisionImportedBody.SetFrameIndex(
                            "ground_antic",
                            WeaverDashMotionPolicy.AnticFrame(elapsed), 0f);
                        if (!dashCollisionImportedBody.IsLive)
                        {
                            yield break;
                        }
                        // The hero slides forward only while the antic plays and stands still
                        // while charging.
                        dashCollisionDesiredVelocityX = elapsed < animationDuration
                            ? direction * WeaverDashMotionPolicy.EntrySlideDistance / animationDuration : 0f;
                        yield return null;
                    }

                    // The multiplier is set from the final charge time only when the loop exits
                    // normally. The early yield break skips it.
                    dashCollisionChargeMultiplier = WeaverDashChargePolicy.DamageMultiplier(entryChargeElapsed);
                }

                // Voice and shake are stopped here even when no antic ran, so the launch starts
                // from a quiet state. The finally block repeats the stop on every other exit.
                StopDashChargeVoice(true);
                StopDashChargeShake();
                // A full charge decides whether a contact becomes a pass-through hit and whether
                // the launch grants invulnerability.
                bool chargedLaunch = WeaverDashChargePolicy.IsFullCharge(
                    dashCollisionChargeMultiplier);

                // Validity is checked again because the runtime can become invalid during the
                // antic frames.
                if (!IsDashCollisionRuntimeValid())
                {
                    yield break;
                }

                SetWeaverSprintStage(WeaverDashAttackState);
                SuppressNativeSprintDashStab();
                PlayImportedHornetDashSound();
                BeginWeaverSprintEffects(direction);
                if (chargedLaunch) BeginDashChargeEnergy(direction);
                PlayChargedSlashVoice();

                // Duration and distance are scaled by the same factor, so a charged dash goes
                // farther over a longer time.
                float chargeDistanceMultiplier = WeaverDashChargePolicy.DistanceMultiplier(
                    dashCollisionChargeMultiplier, WeaverCrestPlugin.DashChargeDistanceBonus.Value);
                float duration = ResolveDashCollisionAttackDuration() * chargeDistanceMultiplier;
                float requestedDistance = DashCollisionForwardDistanceValue * chargeDistanceMultiplier;
                // The peak speed is at least 1.08 times the average speed needed. For example, 6
                // units over 0.3 s averages 20, so the peak is at least 21.6. The 0.01 floor
                // guards against division by zero.
                float peakSpeed = Mathf.Max(DashCollisionPeakSpeedValue,
                    requestedDistance / Mathf.Max(0.01f, duration) * 1.08f);
                float startedAt = Time.time;
                float endsAt = startedAt + duration;
                if (chargedLaunch)
                {
                    // The invulnerability window uses unscaled time and covers the whole dash plus
                    // DashCollisionInvulnerability. Max keeps any longer window that is already
                    // running.
                    dashCollisionInvulnerableUntil = Mathf.Max(dashCollisionInvulnerableUntil,
                        Time.unscaledTime + duration + DashCollisionInvulnerability);
                }
                // Progress is measured along x only, from this starting x.
                float travelledX = heroBody.position.x;
                // burstStartPosition is reset at the end of each pass, so the wall ray covers the
                // movement since the last frame.
                Vector2 burstStartPosition = heroBody.position;

                while (Time.time < endsAt && IsDashCollisionRuntimeValid())
                {
                    if (Time.timeScale < 0.1f) { yield return null; continue; }  // purge-lag-safe
                    // The attack frame is driven at ten animation units per second of burst time.
                    dashCollisionImportedBody.SetFrame("ground_attack", 2,
                        (Time.time - startedAt) * 10f, true, 0f);
                    MaintainDashChargeEnergy();
                    if (!dashCollisionImportedBody.IsLive)
                    {
                        yield break;
                    }

                    float displayedDistance = Mathf.Abs(heroBody.position.x - travelledX);
                    // The burst ends once the displayed x distance reaches the requested distance,
                    // and then falls through to the miss-skid check.
                    if (displayedDistance >= requestedDistance) break;

                    // Speed eases from the antic speed to the peak over the burst duration using
                    // SmoothStep. After that it stays at the peak, apart from the cap below.
                    float burstProgress = Mathf.Clamp01((Time.time - startedAt)
                        / DashCollisionBurstDurationValue);
                    float displayedSpeed = Mathf.Lerp(DashCollisionAnticSpeedValue, peakSpeed,
                        Mathf.SmoothStep(0f, 1f, burstProgress));
                    float remainingDistance = requestedDistance - displayedDistance;
                    // Speed is capped so that one physics step cannot pass the remaining distance.
                    // For example, 0.3 units left with a 0.02 s step caps the speed at 15.
                    displayedSpeed = Mathf.Min(displayedSpeed, remainingDistance
                        / Mathf.Max(EffectDepthStep, Time.fixedDeltaTime));
                    dashCollisionDesiredVelocityX = direction * displayedSpeed;
                    float travelDuringPhysicsStep = Vector2.Distance(burstStartPosition, heroBody.position);
                    // The scan reaches the farther of the distance actually moved since the last
                    // frame and the distance projected for the next physics step, so a fast step
                    // cannot skip past geometry.
                    float blockerScanDistance = Mathf.Max(
                        HeartGrabLeapAnticFrameSeconds, displayedSpeed * Time.fixedDeltaTime);
                    // Hitting environment geometry ends the dash through a ground recoil and skips
                    // the miss skid.
                    if (Helper.IsRayHittingNoTriggers(burstStartPosition, Vector2.right * direction,
                        Mathf.Max(travelDuringPhysicsStep, blockerScanDistance), GlideCrestCache.EnvironmentLayerMask))
                    {
                        yield return PlayDashCollisionGroundRecoil(direction, heroAnimator);
                        yield break;
                    }

                    // Blade interactions run every frame before the target search, whether or not
                    // a target is found.
                    ApplyDashCollisionBladeInteractions(direction);

                    HealthManager target = FindDashCollisionTarget(direction);
                    // A fully charged dash hits the target and keeps travelling. A kill uses the
                    // launch hitstop and a survivor uses the pass hitstop, and a hitstop of zero
                    // or less skips the freeze.
                    if (target != null && chargedLaunch)
                    {
                        bool killedTarget = HitDashCollisionTarget(target, direction);
                        PlayChargedSlashVoice();
                        dashCollisionInvulnerableUntil = Mathf.Max(
                            dashCollisionInvulnerableUntil,
                            Time.unscaledTime + DashCollisionInvulnerability);
                        float chargedHitstop = killedTarget
                            ? WeaverCrestPlugin.DashChargeLaunchHitstop.Value
                            : WeaverCrestPlugin.DashChargePassHitstop.Value;
                        if (chargedHitstop > 0f)
                            yield return GameManager.instance.FreezeMoment(
                                0.0005f, chargedHitstop, 0.0005f, 0f);
                        // The ray origin is reset after the hitstop so the wall scan does not span
                        // the pause.
                        burstStartPosition = heroBody.position;
                        continue;
                    }
                    if (target != null)
                    {
                        // An uncharged contact records the target's instance ID in
                        // dashCollisionHitEnemies before hitting it.
                        dashCollisionHitEnemies.Add(target.GetInstanceID());
                        int targetHpBeforeHit = target.hp;
                        EnemyDeathEffects execution = target.GetComponentInParent<EnemyDeathEffects>();
                        WeaverChargedDashDeath chargedExecution = null;
                        // The charged death effect is attached only above a multiplier of 1.4,
                        // only when the target has EnemyDeathEffects, and only when the target is
                        // not blacklisted.
                        if (execution != null
                            && dashCollisionChargeMultiplier > 1.4f
                            && !IsExecutionBlacklisted(target))
                        {
                            chargedExecution = execution.gameObject
                                .AddComponent<WeaverChargedDashDeath>();
                            chargedExecution.Arm(execution, direction);
                        }
                        try { target.Hit(BuildDashCollisionHit(direction)); }
                        finally
                        {
                            // The finally block disarms the death effect whenever the target
                            // survives, even if Hit throws, so a survivor does not keep an armed
                            // effect.
                            if (chargedExecution != null && !target.GetIsDead() && target.hp > 0)
                                chargedExecution.Disarm();
                        }
                        PlayChargedSlashVoice();
                        // A hit counts as landed if the target died or lost hp. A landed hit
                        // replaces the invulnerability window outright instead of taking the
                        // larger value.
                        if (target.GetIsDead() || target.hp < targetHpBeforeHit)
                        {
                            dashCollisionInvulnerableUntil = Time.unscaledTime
                                + DashCollisionInvulnerability;
                            // A plough-through kill lets the burst continue at full speed from a
                            // fresh ray origin and skips the hitstop and recoil.
                            if (WeaverDashChargePolicy.PloughThroughKill(
                                dashCollisionChargeMultiplier, target.GetIsDead()))
                            {
                                // Depart through the mass with the authored burst
                                // velocity intact; do not apply enemy-contact hitstop
                                // or start a second slide/recovery sequence.
                                burstStartPosition = heroBody.position;
                                yield return null;
                                continue;
                            }
                            // Recoil plays only if the runtime is still valid after the freeze.
                            yield return GameManager.instance.FreezeMoment(
                                0.0005f, DashCollisionHitstop, 0.0005f, 0f);
                            if (IsDashCollisionRuntimeValid())
                                yield return PlayDashCollisionGroundRecoil(direction, heroAnimator);
                        }
                        // Every uncharged contact ends the dash here, including a hit that did no
                        // damage, so no miss skid follows.
                        yield break;
                    }

                    burstStartPosition = heroBody.position;
                    yield return null;
                }

                // The miss skid plays only on the ground, and only while Dash is not held. A held
                // Dash skips the skid.
                if (IsDashCollisionRuntimeValid() && hero.cState.onGround
                    && (input == null || !input.inputActions.Dash.IsPressed))
                {
                    yield return PlayWeaverDashMissSkid(direction);
                }
            }
            finally
            {
                // The cleanup runs on every exit of the enumerator, including each yield break
                // above, and always finishes the sprint execution last.
                StopDashChargeVoice(true);
                StopDashChargeShake();
                EndDashChargeEnergy();
                SuppressNativeSprintDashStab();
                FinishSprintExecution();
            }
        }

        /// <summary>
        /// The skid ends the imported body and takes over the sprite with the hero's own skid
        /// clips. It stops on timeout, on Jump, on Dash held, on loss of ground support or on a
        /// wall just ahead.
        /// </summary>
        private IEnumerator PlayWeaverDashMissSkid(float facing)
        {
            EndDashCollisionImportedBody();
            SetWeaverSprintStage(WeaverDashSkidState);
            dashCollisionSkidding = true;
            dashCollisionLockVerticalMotion = false;
            tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
            tk2dSprite heroSprite = hero.GetComponent<tk2dSprite>();
            // Clip lookups may return null. The frame-driving step below then skips the visual,
            // but movement continues.
            tk2dSpriteAnimationClip skidStart = animator != null
                ? animator.GetClipByName("Skid End 1") : null;
            tk2dSpriteAnimationClip skidSettle = animator != null
                ? animator.GetClipByName("Skid End 2") : null;
            if (facing > 0f) hero.FaceRight(); else hero.FaceLeft();
            if (hero.runEffectPrefab != null)
            {
                // The dust effect is parented with local coordinates kept, so it follows the hero
                // for the whole skid.
                dashCollisionSkidDust = hero.runEffectPrefab.Spawn<RunEffects>();
                dashCollisionSkidDust.transform.SetParent(hero.transform, false);
                dashCollisionSkidDust.StartEffect(true, false);
            }

            // The skid length and speed both come from the charge multiplier, so a stronger charge
            // changes how the skid slides.
            float skidDuration = WeaverDashMotionPolicy.MissSlideDuration(
                dashCollisionChargeMultiplier);
            float elapsed = 0f;
            try
            {
                while (elapsed < skidDuration && IsDashCollisionRuntimeValid() && HasDownDiveGroundSupport())
                {
                    if (input != null && input.inputActions.Jump.WasPressed) break;
                    if (input != null && input.inputActions.Dash.IsPressed) break;
                    // purge-lag-safe: gameplay must wait for the real simulation to
                    // resume instead of polling a stalled motion animation forever.
                    if (Time.timeScale < 0.1f) { yield return null; continue; }
                    float skidSpeed = WeaverDashMotionPolicy.MissSlideSpeed(
                        dashCollisionChargeMultiplier, elapsed);
                    Collider2D heroCollider = hero.GetComponent<Collider2D>();
                    if (heroCollider != null)
                    {
                        // Check the actual collider sweep first so the skid stops
                        // at the wall's leading edge.
                        RaycastHit2D wallSweep = Physics2D.BoxCast(heroCollider.bounds.center,
                            new Vector2(heroCollider.bounds.size.x,
                            Mathf.Max(0.1f, heroCollider.bounds.size.y - 0.15f)),
                            0f, Vector2.right * facing,
                            skidSpeed * Time.fixedDeltaTime + HeartGrabLeapAnticFrameSeconds,
                            GlideCrestCache.EnvironmentLayerMask);
                        if (wallSweep.collider != null) break;
                    }
                    dashCollisionDesiredVelocityX = facing * skidSpeed;
                    // The final 0.07 s of the skid uses the settle clip, and everything before
                    // that uses the start clip.
                    tk2dSpriteAnimationClip skidVisual = elapsed < skidDuration - 0.07f
                        ? skidStart : skidSettle;
                    if (skidVisual != null && heroSprite != null && skidVisual.frames.Length > 0)
                    {
                        if (animator.CurrentClip != skidVisual)
                        {
                            // Playing and then stopping the clip makes it current without letting
                            // it advance, so frames are chosen by hand below.
                            animator.Play(skidVisual);
                            animator.Stop();
                        }
                        float stageProgress = skidVisual == skidStart
                            ? elapsed / (skidDuration - 0.07f)
                            : (elapsed - skidDuration + 0.07f) / 0.07f;
                        // The frame is the floor of progress times frame count, capped at the last
                        // frame. For example, 4 frames at progress 0.6 gives frame 2.
                        int frameIndex = Mathf.Min(skidVisual.frames.Length - 1,
                            Mathf.FloorToInt(Mathf.Clamp01(stageProgress) * skidVisual.frames.Length));
                        tk2dSpriteAnimationFrame frame = skidVisual.frames[frameIndex];
                        heroSprite.SetSprite(frame.spriteCollection, frame.spriteId);
                    }
                    yield return null;
                    bool skidOpposes = facing > 0f
                        ? input.inputActions.Left.IsPressed
                        : input.inputActions.Right.IsPressed;
                    // While the opposite direction is held, elapsed grows by the brake multiplier.
                    // A value above 1 ends the skid sooner.
                    elapsed += Time.deltaTime * (skidOpposes
                        ? WeaverCrestPlugin.DownDiveSlideBrakeMultiplier.Value : 1f);
                }
            }
            finally
            {
                // EndWeaverDashSkid runs however the loop exits.
                EndWeaverDashSkid();
            }
        }

        /// <summary>
        /// The down dive takes animation control and marks the hero as down-attacking. It then
        /// rises during the wind-up, swings until it meets something or lands, and always restores
        /// control and state in finally.
        /// </summary>
        private IEnumerator PerformDownDive()
        {
            downDiveActive = true;
            bool enemyHit = false;
            float direction = hero.cState.facingRight ? 1f : -1f;
            Vector2 startPosition = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            HashSet<int> scannedTargets = new HashSet<int>();

            try
            {
                downDiveAnimControlVersion = AcquireWeaverAnimationControl();
                downDiveAnimStopped = true;
                hero.cState.attacking = true;
                hero.cState.downAttacking = true;
                hero.cState.attackCount++;
                hero.ResetHardLandingTimer();
                // The cooldown is set to cover the pause, swing and enemy-exit durations together.
                AttackCooldownField.SetValue(hero, DownDivePauseDuration + DownDiveSwingDuration + DownDiveEnemyExitDuration);
                PlayDownDiveAnim();

                float windUpElapsed = 0f;
                float appliedRise = 0f;
                // The wind-up uses unscaled time, so it keeps running while time is slowed. It
                // stops early if the hero lands or Weaver is unequipped.
                while (windUpElapsed < DownDivePauseDuration && IsWeaverEquipped() && hero != null && !hero.cState.onGround)
                {
                    float dt = Time.unscaledDeltaTime;
                    windUpElapsed += dt;
                    float windUpProgress = Mathf.Clamp01(windUpElapsed / Mathf.Max(EffectDepthStep, DownDivePauseDuration));
                    // Only the change in the SmoothStep curve is applied each frame. For example,
                    // desired 0.5 after 0.35 already applied moves the hero 0.15. The velocity is
                    // set to match that change so physics agrees with the move.
                    float desiredRise = Mathf.SmoothStep(0f, DownDiveWindUpRiseDistance, windUpProgress);
                    float risePerFrame = desiredRise - appliedRise;
                    appliedRise = desiredRise;
                    if (heroBody != null)
                    {
                        heroBody.position += Vector2.up * risePerFrame;
                        hero.transform.position = heroBody.position;
                        heroBody.linearVelocity = new Vector2(0f, risePerFrame / Mathf.Max(EffectDepthStep, dt));
                    }
                    else
                    {
                        hero.transform.position += Vector3.up * risePerFrame;
                    }
                    yield return null;
                }

                // Landing or unequipping during the wind-up cancels the dive before any swing
                // visual appears.
                if (hero == null || hero.cState.onGround || !IsWeaverEquipped())
                {
                    yield break;
                }

                CreateDownDiveVisual();
                PlayChargedSlashVoice();
                downDiveSwingDirection = direction;
                // The swing starts from the raised position, so the displacement logged at the end
                // leaves out the wind-up rise.
                downDiveSwingStartPosition = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
                startPosition = downDiveSwingStartPosition;
                downDiveSwingElapsed = 0f;
                downDiveSwingMotionActive = true;
                WeaverCrestPlugin.ModLog.LogInfo("Down dive swing started: direction=" + (direction > 0f ? "right" : "left") + ", duration=" + 0.27f.ToString("0.00") + "s.");

                // The loop runs until downDiveSwingMotionActive is cleared, the hero lands, or
                // Weaver is unequipped.
                while (downDiveSwingMotionActive && IsWeaverEquipped() && hero != null && !hero.cState.onGround)
                {
                    if (Time.timeScale < 0.1f) { yield return null; continue; }  // purge-lag-safe
                    UpdateDownDiveVisual();
                    DownDiveContactType contactType;
                    Collider2D contactCollider;
                    ScanDownDive(out contactType, out contactCollider);

                    // A bounce pod ends the dive, clears the cooldown to now, and hits the pod
                    // with a scene hit.
                    if (contactType == DownDiveContactType.BouncePod)
                    {
                        downDiveSwingMotionActive = false;
                        downDiveCooldownUntil = Time.unscaledTime;
                        WeaverCrestPlugin.ModLog.LogInfo("Down dive swing ended on native bounce pod interaction.");
                        HitTaker.Hit(contactCollider.gameObject, BuildDownDiveSceneHit(), 3);
                        yield break;
                    }

                    // A bounceable surface ends the dive with feedback and a bounce.
                    if (contactType == DownDiveContactType.Surface)
                    {
                        downDiveSwingMotionActive = false;
                        WeaverCrestPlugin.ModLog.LogInfo("Down dive swing ended on native bounceable surface interaction: '" + contactCollider.name + "'.");
                        PlayDownDiveSurfaceFeedback(contactCollider);
                        DoDownDiveBounce();
                        yield break;
                    }

                    float damagedHealth;
                    // Enemy hits are only tried while neither an enemy-exit phase nor a
                    // side-recoil phase is running. scannedTargets persists across all frames of
                    // this swing.
                    if (!downDiveEnemyExitActive && !downDiveSideRecoilActive && ApplyDownDiveEnemyHits(scannedTargets, out damagedHealth))
                    {
                        enemyHit = true;
                        // A horizontal contact starts a side recoil. Any other contact starts the
                        // exit phase, using the damaged health reported by the hit.
                        if (IsDownDiveHorizontalContact())
                        {
                            BeginDownDiveSideRecoil(direction);
                        }
                        else
                        {
                            BeginDownDiveEnemyExit(damagedHealth, direction);
                        }
                    }
                    yield return null;
                }

                downDiveSwingMotionActive = false;
                downDiveEnemyExitActive = false;
                downDiveSideRecoilActive = false;
                if (heroBody != null && hero != null && !hero.cState.onGround)
                {
                    // After the swing, a dive that hit an enemy stops dead while still airborne. A
                    // miss leaves with the fixed miss-exit velocity in the dive direction.
                    heroBody.linearVelocity = enemyHit ? Vector2.zero : new Vector2(direction * DownDiveMissExitSpeedX, DownDiveMissExitSpeedY);
                }

                Vector2 endPosition = heroBody != null ? heroBody.position : (hero != null ? (Vector2)hero.transform.position : startPosition);
                WeaverCrestPlugin.ModLog.LogInfo("Down dive swing completed: enemyHit=" + enemyHit
                    + ", displacement=(" + (endPosition.x - startPosition.x).ToString("0.00")
                    + ", " + (endPosition.y - startPosition.y).ToString("0.00") + ").");
            }
            finally
            {
                // All swing flags and the routine handle are cleared on every exit, and the attack
                // cooldown drops to 0.08 s.
                downDiveSwingMotionActive = false;
                downDiveEnemyExitActive = false;
                downDiveSideRecoilActive = false;
                downDiveSwingElapsed = 0f;
                StopDownDiveSwingLoop();
                RestoreDownDiveAnimControl();
                DestroyDownDiveVisual();
                downDiveActive = false;
                downDiveRoutine = null;
                if (hero != null)
                {
                    hero.ResetHardLandingTimer();
                    hero.cState.attacking = false;
                    hero.cState.downAttacking = false;
                    AttackCooldownField.SetValue(hero, 0.08f);
                }
            }
        }

        /// <summary>
        /// Hits every eligible enemy overlapping the blade box once, keyed by instance ID, then
        /// holds a hitstop and bounces. Nothing is done when the target is null.
        /// </summary>
        private IEnumerator DownDiveExecute(HealthManager target)
        {
            if (target == null)
            {
                yield break;
            }

            HashSet<int> hitTargets = new HashSet<int>();
            Vector2 bladeCenter = (Vector2)hero.transform.position + new Vector2(0f, DownDiveBladeOffsetY);
            Collider2D[] overlaps = WeaverAttackQueries.OverlapBoxAll(bladeCenter,
                new Vector2(DownDiveBladeWidth, DownDiveBladeHeight), 0f, -5,
                float.NegativeInfinity, float.PositiveInfinity, "DownDiveExecute");
            for (int i = 0; i < overlaps.Length; i++)
            {
                HealthManager targetHealth;
                if (TryGetWeaverAttackTarget(overlaps[i], out targetHealth)
                    && IsWeaverAttackTargetEligible(targetHealth)
                    && hitTargets.Add(targetHealth.GetInstanceID()))
                {
                    targetHealth.Hit(BuildDownDiveHit());
                }
            }
            yield return GameManager.instance.FreezeMoment(0.0005f, DownDiveHitstopHold, 0.0005f, 0f);
            DoDownDiveBounce();
        }
    }
}
