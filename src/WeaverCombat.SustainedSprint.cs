/*
 * Runs a sustained sprint attack in which repeated attack taps keep a combo alive while the hero
 * stays beside a locked enemy, strikes it, and slows it. CaptureSustainedSprintInput and the
 * PlaySustainedSprintAttack coroutine share fields: last tap time, an adaptive combo grace, and a
 * count of buffered strikes. Each frame the coroutine fires at most one buffered strike, keeps the
 * hero at a stand-off distance, and keeps the locked target's animators and body slowed. If the
 * combo lapses after a hit on a target that is still alive, the hero retreats to a chosen exit
 * point while a recoil clip is stepped by hand, and a timed protection window follows. Other
 * helpers hand control back to a held native sprint and hold its speed for a limited time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Searches the module and its inactive children, because of the true flag. A null module
        /// returns null instead of throwing.
        /// </summary>
        private static DashStabNailAttack FindSustainedSprintDashStab(GameObject module)
        {
            if (module == null)
            {
                return null;
            }
            return module.GetComponentInChildren<DashStabNailAttack>(true);
        }

        /// <summary>
        /// Takes the largest absolute value among three sprint FSM float variables and the hero's
        /// run speed. Sprint variables at or below 0.1 count as unset. For example, Sprint Speed
        /// 20, Regular 0 and a run speed of 8.3 give 20.
        /// </summary>
        private float ResolveSustainedSprintRunSpeed()
        {
            float runSpeed = 0f;
            if (hero != null && hero.sprintFSM != null)
            {
                string[] speedVariableNames = new string[] { "Sprint Speed", "Sprint Speed Regular", "Sprint Speed Crt" };
                for (int i = 0; i < speedVariableNames.Length; i++)
                {
                    FsmFloat speedVariable = hero.sprintFSM.FsmVariables.FindFsmFloat(speedVariableNames[i]);
                    if (speedVariable != null && Mathf.Abs(speedVariable.Value) > 0.1f)
                    {
                        runSpeed = Mathf.Max(runSpeed, Mathf.Abs(speedVariable.Value));
                    }
                }
            }
            if (hero != null)
            {
                runSpeed = Mathf.Max(runSpeed, Mathf.Abs(hero.GetRunSpeed()));
            }
            // Body velocity is used only when no configured speed above 0.1 was found, so the
            // result can still be 0 when the hero is standing still.
            if (runSpeed <= 0.1f && heroBody != null)
            {
                runSpeed = Mathf.Abs(heroBody.linearVelocity.x);
            }
            return runSpeed;
        }

        /// <summary>
        /// The animation control version is stored before anything else. The finally block runs
        /// FinishSprintExecution on every exit path of the iterator body, whether the loop breaks,
        /// the combo lapses, or the retreat completes.
        /// </summary>
        private IEnumerator PlaySustainedSprintAttack()
        {
            sprintExecAnimVersion = AcquireWeaverAnimationControl();
            tk2dSpriteAnimator bodyAnimator = hero.GetComponent<tk2dSpriteAnimator>();
            bool endedByAttackRelease = false;
            try
            {
                // Clips and audio are resolved before the first strike needs them. The native dash
                // stab and attack modules are suppressed so they don't fire alongside the custom
                // strikes.
                ResolveSustainedSprintAssets();
                ResolveSustainedSprintAudio();
                SuppressNativeSprintDashStab();
                SuppressNativeSprintAttackModules();
                StartSustainedSprintAudio();
                // If any of these conditions turns false, the loop ends and execution falls
                // through to the end-of-attack logic. Only a combo lapse sets
                // endedByAttackRelease.
                while (sprintExecActive && sprintSustainMode && !sprintSustainExiting && IsWeaverEquipped() && hero != null)
                {
                    // A scene transition breaks out with endedByAttackRelease still false, so no
                    // retreat can start.
                    if (sprintSustainSceneTransitioning)
                    {
                        break;
                    }
                    // Uses unscaled time, so time-scale effects don't stretch the window. Example:
                    // grace 0.4, last tap at 10.0 and now 10.5 means the combo has lapsed and the
                    // attack ends by release.
                    bool comboAlive = Time.unscaledTime - sprintSustainLastTapAt <= sprintSustainCurrentComboGrace;
                    if (!comboAlive)
                    {
                        endedByAttackRelease = true;
                        sprintSustainEndedByAttackRelease = true;
                        break;
                    }
                    // Strikes queued by input are spent one per SustainedSprintStrikeInterval, so
                    // fast taps are paced rather than all fired in one frame.
                    if (sprintSustainBufferedStrikes > 0 && Time.unscaledTime >= sprintSustainNextStrikeAt)
                    {
                        sprintSustainBufferedStrikes--;
                        PlaySustainedSprintStrike(bodyAnimator);
                        sprintSustainNextStrikeAt = Time.unscaledTime + SustainedSprintStrikeInterval;
                    }
                    // The voice line runs on its own interval, independent of strikes.
                    if (Time.unscaledTime >= sprintSustainNextVoiceAt)
                    {
                        PlayChargedSlashVoice();
                        sprintSustainNextVoiceAt = Time.unscaledTime + SustainedSprintVoiceInterval;
                    }
                    // Per-frame upkeep: native sprint state, stand-off motion, enemy slow, then
                    // blade contacts.
                    MaintainSustainedNativeSprintState();
                    MaintainSustainedSprintMotion();
                    MaintainSustainedSprintEnemySlow();
                    MaintainSustainedSprintBladeContacts();
                    yield return null;
                }
                if (sprintExecActive && hero != null)
                {
                    // Keeps a local reference so the retreat still faces and uses this target
                    // after its slow state is restored. A retreat needs three things: the combo
                    // lapsed, something was hit, and that target is still alive.
                    HealthManager retreatTarget = sprintSustainTarget;
                    bool shouldExit = endedByAttackRelease && sprintSustainHitEnemy && IsSprintExecutionTargetAlive(retreatTarget);
                    WeaverCrestPlugin.ModLog.LogInfo("Sprint attack end: attackReleased=" + endedByAttackRelease
                        + ", hitEnemy=" + sprintSustainHitEnemy
                        + ", targetAlive=" + IsSprintExecutionTargetAlive(retreatTarget)
                        + ", comboGrace=" + sprintSustainCurrentComboGrace.ToString("0.00")
                        + ", retreat=" + shouldExit + ".");
                    // Restores the target's animator speeds before retreating so the enemy isn't
                    // left slowed.
                    RestoreSustainedSprintTarget();
                    if (shouldExit)
                    {
                        // Setting exiting stops input capture and stand-off motion, and it is a
                        // loop condition inside PlaySustainedSprintRetreat.
                        sprintSustainExiting = true;
                        FaceSprintExecutionTarget(retreatTarget);
                        yield return PlaySustainedSprintRetreat(bodyAnimator);
                    }
                }
            }
            finally
            {
                FinishSprintExecution();
            }
        }

        /// <summary>
        /// Taps are counted only while a sustain attack is running and not exiting. Intervals
        /// between CrossSlashSkillCaptureScanInterval and SustainedSprintComboGrace update the
        /// cadence: the first sample is taken as is, later ones are blended 45% toward the new
        /// interval. The grace becomes cadence × 1.35, clamped. Example: cadence 0.3 and a new 0.2
        /// interval give 0.3 + (0.2 − 0.3) × 0.45 = 0.255, so the grace is about 0.344 before
        /// clamping.
        /// </summary>
        private void CaptureSustainedSprintInput()
        {
            if (!sprintExecActive || !sprintSustainMode || sprintSustainExiting || input == null)
            {
                return;
            }
            if (input.inputActions.Attack.WasPressed)
            {
                float now = Time.unscaledTime;
                float sinceLastTap = now - sprintSustainLastTapAt;
                if (sinceLastTap >= CrossSlashSkillCaptureScanInterval && sinceLastTap <= SustainedSprintComboGrace)
                {
                    sprintSustainTapCadence = sprintSustainTapCadenceSamples == 0 ? sinceLastTap : Mathf.Lerp(sprintSustainTapCadence, sinceLastTap, 0.45f);
                    sprintSustainTapCadenceSamples++;
                    sprintSustainCurrentComboGrace = Mathf.Clamp(sprintSustainTapCadence * 1.35f, SustainedSprintMinimumComboGrace, SustainedSprintComboGrace);
                }
                // Every tap restarts the combo window, even when its interval fell outside the
                // range used for cadence.
                sprintSustainLastTapAt = now;
                // At most three strikes are queued.
                sprintSustainBufferedStrikes = Mathf.Min(3, sprintSustainBufferedStrikes + 1);
            }
        }

        /// <summary>
        /// A proportional controller moves the hero toward a point SustainedSprintStandOff behind
        /// the target along sprintSustainDirection. Example: an offset of 0.3 gives a velocity of
        /// 3, and an offset of 1 gives 10, clamped to 6. Offsets under 0.06 stop the hero so it
        /// doesn't jitter. Vertical velocity is kept.
        /// </summary>
        private void MaintainSustainedSprintMotion()
        {
            if (heroBody == null || sprintSustainExiting)
            {
                return;
            }
            // When the target is lost or dead, the lock and hit flag are dropped and the hero
            // resumes running at forward speed.
            if (!IsSprintExecutionTargetAlive(sprintSustainTarget))
            {
                ClearSustainedSprintTargetLock();
                RestoreSustainedSprintForwardSpeed();
                return;
            }
            Vector2 targetPoint = sprintSustainTarget.TargetPoint;
            float desiredX = targetPoint.x - sprintSustainDirection * SustainedSprintStandOff;
            float offsetX = desiredX - heroBody.position.x;
            float velocityX = Mathf.Clamp(offsetX * 10f, -6f, 6f);
            if (Mathf.Abs(offsetX) < 0.06f)
            {
                velocityX = 0f;
            }
            heroBody.linearVelocity = new Vector2(velocityX, heroBody.linearVelocity.y);
            FaceSprintExecutionTarget(sprintSustainTarget);
        }

        /// <summary>
        /// Strikes alternate clips by index parity, even strikes using the main clip and odd
        /// strikes the alternate, with a fallback to whichever clip exists. The hit query runs
        /// after the slice spawns and blade contacts update.
        /// </summary>
        private void PlaySustainedSprintStrike(tk2dSpriteAnimator bodyAnimator)
        {
            tk2dSpriteAnimationClip clip = (sprintSustainStrikeIndex & 1) == 0 ? sprintSustainWandererClip : sprintSustainWandererAltClip;
            if (clip == null)
            {
                clip = sprintSustainWandererClip ?? sprintSustainWandererAltClip;
            }
            if (bodyAnimator != null && clip != null)
            {
                sprintSustainCurrentBodyClip = clip;
                bodyAnimator.PlayFrom(clip, EffectDepthStep);
            }
            hero.cState.attackCount++;
            SpawnFirstWeaverSprintSlice();
            MaintainSustainedSprintBladeContacts();
            List<HealthManager> hitTargets = FindSustainedSprintHitTargets();
            HealthManager closest = FindClosestSustainedSprintTarget(hitTargets);
            // Retargets to the closest enemy hit this strike. The old target's slow is restored
            // before the new one is captured, so two enemies are never slowed at once.
            if (closest != null && sprintSustainTarget != closest)
            {
                RestoreSustainedSprintTarget();
                sprintSustainTarget = closest;
                CaptureSustainedSprintTarget(closest);
            }
            // Every enemy found in the box takes a hit, not only the locked one.
            for (int i = 0; i < hitTargets.Count; i++)
            {
                ApplySustainedSprintHit(hitTargets[i]);
            }
            // With no enemy in reach, the lock is cleared and forward speed resumes. Otherwise, if
            // the locked target died from these hits, the closest remaining eligible enemy becomes
            // the target.
            if (hitTargets.Count == 0)
            {
                ClearSustainedSprintTargetLock();
                RestoreSustainedSprintForwardSpeed();
            }
            else if (!IsSprintExecutionTargetAlive(sprintSustainTarget))
            {
                HealthManager nextTarget = FindClosestSustainedSprintTarget(hitTargets);
                RestoreSustainedSprintTarget();
                sprintSustainTarget = nextTarget;
                if (nextTarget != null)
                {
                    CaptureSustainedSprintTarget(nextTarget);
                }
                else
                {
                    ClearSustainedSprintTargetLock();
                    RestoreSustainedSprintForwardSpeed();
                }
            }
            // The index advances whether or not anything was hit, so clip alternation carries on.
            sprintSustainStrikeIndex++;
        }

        /// <summary>
        /// The box is HitRange wide and HitHeight tall, centered half the range ahead and 0.25 up,
        /// so it spans from the hero's x to HitRange in front. Results are deduplicated by
        /// HealthManager instance id because one enemy can own several colliders.
        /// </summary>
        private List<HealthManager> FindSustainedSprintHitTargets()
        {
            List<HealthManager> targets = new List<HealthManager>();
            HashSet<int> seenIds = new HashSet<int>();
            Vector2 heroPosition = hero.transform.position;
            Vector2 boxCenter = heroPosition + new Vector2(sprintSustainDirection * SustainedSprintHitRange * 0.5f, 0.25f);
            foreach (Collider2D collider in WeaverAttackQueries.OverlapBoxAll(boxCenter, new Vector2(SustainedSprintHitRange, SustainedSprintHitHeight), 0f, Physics2D.DefaultRaycastLayers, float.NegativeInfinity, float.PositiveInfinity, "FindSustainedSprintHitTargets"))
            {
                // Skips null, disabled, inactive and hero-owned colliders. Triggers are skipped
                // unless they sit on an air-spin hittable layer.
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.transform.IsChildOf(hero.transform))
                {
                    continue;
                }
                if (!IsAirSpinHittableLayer(collider.gameObject) && collider.isTrigger)
                {
                    continue;
                }
                HealthManager target;
                if (TryGetWeaverAttackTarget(collider, out target) && IsSustainedSprintTargetEligible(target) && !seenIds.Contains(target.GetInstanceID()))
                {
                    Vector2 contact = collider.ClosestPoint(boxCenter);
                    // Rejects contacts more than 0.15 behind the hero along the attack direction.
                    // Example: with direction −1, a contact 0.2 to the right gives −0.2, so it is
                    // skipped.
                    if (!((contact - heroPosition).x * sprintSustainDirection < -0.15f))
                    {
                        seenIds.Add(target.GetInstanceID());
                        targets.Add(target);
                    }
                }
            }
            return targets;
        }

        private bool IsSustainedSprintTargetEligible(HealthManager target)
        {
            return IsWeaverAttackTargetEligible(target);
        }

        /// <summary>
        /// Compares squared distances to the target point, and on a tie the earlier entry is kept.
        /// Returns null for an empty list or when no entry is eligible.
        /// </summary>
        private HealthManager FindClosestSustainedSprintTarget(List<HealthManager> targets)
        {
            HealthManager closest = null;
            float closestSqrDistance = float.MaxValue;
            Vector2 heroPosition = hero.transform.position;
            for (int i = 0; i < targets.Count; i++)
            {
                HealthManager candidate = targets[i];
                if (IsSustainedSprintTargetEligible(candidate))
                {
                    float sqrDistance = ((Vector2)candidate.TargetPoint - heroPosition).sqrMagnitude;
                    if (sqrDistance < closestSqrDistance)
                    {
                        closest = candidate;
                        closestSqrDistance = sqrDistance;
                    }
                }
            }
            return closest;
        }

        /// <summary>
        /// Damage is nailDamage × SustainedSprintDamage, rounded, with a minimum of 1. Example: 13
        /// × 0.4 = 5.2, which gives 5. Direction is 0 when attacking right and
        /// CounterThrowArcDegrees otherwise. Stun damage is 0 and no silk is generated.
        /// </summary>
        private void ApplySustainedSprintHit(HealthManager target)
        {
            if (!IsSustainedSprintTargetEligible(target))
            {
                return;
            }
            HitInstance hit = default(HitInstance);
            hit.Source = hero.gameObject;
            hit.IsFirstHit = false;
            hit.AttackType = AttackTypes.Nail;
            hit.NailElement = NailElements.None;
            hit.IsUsingNeedleDamageMult = true;
            hit.DamageScalingLevel = PlayerData.instance.nailUpgrades + 1;
            hit.DamageDealt = Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage * SustainedSprintDamage));
            hit.Direction = sprintSustainDirection > 0f ? 0f : CounterThrowArcDegrees;
            hit.MagnitudeMultiplier = 0.16f;
            hit.Multiplier = 1f;
            hit.HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Full;
            hit.SilkGeneration = HitSilkGeneration.None;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;
            hit.StunDamage = 0f;
            hit.NonLethal = false;
            target.Hit(hit);
            // A landed hit is what makes a later combo lapse qualify for a retreat.
            sprintSustainHitEnemy = true;
            // Only the locked living target is slowed. The slow timer refreshes, animators slow at
            // once, and the body is pushed along the hero's direction at 2.4 while its vertical
            // velocity is cut to 35%.
            if (target == sprintSustainTarget && IsSprintExecutionTargetAlive(target))
            {
                sprintSustainSlowUntil = Time.unscaledTime + SustainedSprintEnemySlowDuration;
                SetSustainedSprintAnimatorSpeeds(true);
                if (sprintSustainTargetBody != null)
                {
                    Vector2 velocity = sprintSustainTargetBody.linearVelocity;
                    sprintSustainTargetBody.linearVelocity = new Vector2(sprintSustainDirection * 2.4f, velocity.y * 0.35f);
                }
            }
        }

        /// <summary>
        /// Looks for the rigidbody on the target, then on a parent. Unity Animator speeds are
        /// stored in a list aligned by index with the animator list so each can be restored later.
        /// tk2d animators need no saved value because they are restored from their clip fps.
        /// </summary>
        private void CaptureSustainedSprintTarget(HealthManager target)
        {
            sprintSustainSlowedTarget = target;
            sprintSustainTargetBody = target != null ? target.GetComponent<Rigidbody2D>() : null;
            if (sprintSustainTargetBody == null && target != null)
            {
                sprintSustainTargetBody = target.GetComponentInParent<Rigidbody2D>();
            }
            sprintSustainTkAnimators.Clear();
            sprintSustainUnityAnimators.Clear();
            sprintSustainUnityAnimatorSpeeds.Clear();
            if (target == null)
            {
                return;
            }
            sprintSustainTkAnimators.AddRange(target.GetComponentsInChildren<tk2dSpriteAnimator>(true));
            Animator[] animators = target.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i] != null)
                {
                    sprintSustainUnityAnimators.Add(animators[i]);
                    sprintSustainUnityAnimatorSpeeds.Add(animators[i].speed);
                }
            }
        }

        /// <summary>
        /// Expects to run every frame. Velocity damping is guarded by the frame counter so it
        /// applies at most once per frame: x is scaled by CocoonBubbleStartFraction and y by
        /// SustainedSprintSliceInnerScale.
        /// </summary>
        private void MaintainSustainedSprintEnemySlow()
        {
            if (!IsSprintExecutionTargetAlive(sprintSustainSlowedTarget))
            {
                RestoreSustainedSprintTarget();
                return;
            }
            bool slowed = Time.unscaledTime < sprintSustainSlowUntil;
            SetSustainedSprintAnimatorSpeeds(slowed);
            if (slowed && sprintSustainTargetBody != null && sprintSustainSlowAppliedFrame != Time.frameCount)
            {
                sprintSustainSlowAppliedFrame = Time.frameCount;
                Vector2 velocity = sprintSustainTargetBody.linearVelocity;
                sprintSustainTargetBody.linearVelocity = new Vector2(velocity.x * CocoonBubbleStartFraction, velocity.y * SustainedSprintSliceInnerScale);
            }
        }

        /// <summary>
        /// While slowed, tk2d playback runs at clip fps × SustainedSprintEnemySlow with a floor of
        /// 1 fps; otherwise it returns to the clip fps. A Unity animator with no stored speed falls
        /// back to 1.
        /// </summary>
        private void SetSustainedSprintAnimatorSpeeds(bool slowed)
        {
            for (int i = 0; i < sprintSustainTkAnimators.Count; i++)
            {
                tk2dSpriteAnimator tkAnimator = sprintSustainTkAnimators[i];
                if (tkAnimator != null && tkAnimator.CurrentClip != null)
                {
                    tkAnimator.ClipFps = slowed ? Mathf.Max(1f, tkAnimator.CurrentClip.fps * SustainedSprintEnemySlow) : tkAnimator.CurrentClip.fps;
                }
            }
            for (int i = 0; i < sprintSustainUnityAnimators.Count; i++)
            {
                Animator animator = sprintSustainUnityAnimators[i];
                if (animator != null)
                {
                    float baseSpeed = i < sprintSustainUnityAnimatorSpeeds.Count ? sprintSustainUnityAnimatorSpeeds[i] : 1f;
                    animator.speed = slowed ? baseSpeed * SustainedSprintEnemySlow : baseSpeed;
                }
            }
        }

        /// <summary>
        /// Speeds must be restored before the lists are cleared; clearing first would leave the
        /// enemy slowed. The frame guard is reset to −1 so the next slow applies at once.
        /// </summary>
        private void RestoreSustainedSprintTarget()
        {
            SetSustainedSprintAnimatorSpeeds(false);
            sprintSustainTkAnimators.Clear();
            sprintSustainUnityAnimators.Clear();
            sprintSustainUnityAnimatorSpeeds.Clear();
            sprintSustainSlowedTarget = null;
            sprintSustainTargetBody = null;
            sprintSustainSlowUntil = 0f;
            sprintSustainSlowAppliedFrame = -1;
        }

        /// <summary>
        /// Also forgets the target and the hit flag, so an earlier hit on an enemy that has left
        /// reach can't trigger a retreat.
        /// </summary>
        private void ClearSustainedSprintTargetLock()
        {
            RestoreSustainedSprintTarget();
            sprintSustainTarget = null;
            sprintSustainHitEnemy = false;
        }

        /// <summary>
        /// Acts only on the ground. It prefers the cached run speed and resolves a fresh one when
        /// that speed is 0.1 or below.
        /// </summary>
        private void RestoreSustainedSprintForwardSpeed()
        {
            if (hero == null || heroBody == null || !hero.cState.onGround)
            {
                return;
            }
            float runSpeed = sprintSustainRunSpeed > 0.1f ? sprintSustainRunSpeed : ResolveSustainedSprintRunSpeed();
            hero.cState.isSprinting = true;
            heroBody.linearVelocity = new Vector2(sprintSustainDirection * runSpeed, heroBody.linearVelocity.y);
        }

        /// <summary>
        /// Does nothing unless the hero is grounded and dash is held. The sprint FSM is restarted
        /// by forcing Idle and sending TRY SPRINT, either when a restart is forced or when the FSM
        /// isn't already in the requested state.
        /// </summary>
        private void ResumeNativeSprintAfterSustainedAttack(string sprintState, float direction, float runSpeed, bool forceRestart)
        {
            if (hero == null || !hero.cState.onGround || input == null || !input.inputActions.Dash.IsPressed)
            {
                return;
            }
            if (hero.sprintFSM != null && hero.sprintFSM.enabled && !string.IsNullOrEmpty(sprintState))
            {
                if (forceRestart || !string.Equals(hero.sprintFSM.ActiveStateName, sprintState, StringComparison.Ordinal))
                {
                    hero.sprintFSM.SetState("Idle");
                    Extensions.SendEventSafe(hero.sprintFSM, "TRY SPRINT");
                }
            }
            float speed = runSpeed > 0.1f ? runSpeed : ResolveSustainedSprintRunSpeed();
            if (heroBody != null)
            {
                heroBody.linearVelocity = new Vector2(direction * speed, heroBody.linearVelocity.y);
            }
        }

        /// <summary>
        /// The bridge starts only while grounded with dash held; otherwise it is switched off. The
        /// target state name depends on the direction sign. The start uses scaled Time.time, unlike
        /// the unscaled combo timing.
        /// </summary>
        private void BeginSustainedSprintResumeSpeedBridge(float direction, float runSpeed)
        {
            if (hero == null || input == null || !input.inputActions.Dash.IsPressed || !hero.cState.onGround)
            {
                sprintSustainResumeActive = false;
                return;
            }
            sprintSustainResumeDirection = direction;
            sprintSustainResumeSpeed = runSpeed > 0.1f ? runSpeed : ResolveSustainedSprintRunSpeed();
            sprintSustainResumeState = direction > 0f ? "Ground Sprint R" : "Ground Sprint L";
            sprintSustainResumeActive = true;
            sprintSustainResumeStartedAt = Time.time;
            WeaverCrestPlugin.ModLog.LogInfo("Sprint attack: handing control back to held native sprint (state='" + sprintSustainResumeState + "', speed=" + sprintSustainResumeSpeed.ToString("0.00") + ").");
        }

        /// <summary>
        /// The bridge ends when its preconditions fail, when the player presses the opposite
        /// direction, after SustainedSprintResumeBridgeMaxSeconds, or once the FSM has reached the
        /// target state. Until then, an FSM that has fallen back to Idle is forced into the sprint
        /// state, and the hero's velocity is set on each call.
        /// </summary>
        private void MaintainSustainedSprintResumeSpeedBridge()
        {
            if (!sprintSustainResumeActive)
            {
                return;
            }
            if (hero == null || heroBody == null || input == null || sprintExecActive || !hero.cState.onGround || !input.inputActions.Dash.IsPressed)
            {
                sprintSustainResumeActive = false;
                sprintSustainResumeState = null;
                return;
            }
            bool reversing = sprintSustainResumeDirection > 0f ? input.inputActions.Left.IsPressed : input.inputActions.Right.IsPressed;
            string activeState = hero.sprintFSM != null && hero.sprintFSM.enabled ? hero.sprintFSM.ActiveStateName : null;
            if (reversing || Time.time - sprintSustainResumeStartedAt > SustainedSprintResumeBridgeMaxSeconds || string.Equals(activeState, sprintSustainResumeState, StringComparison.Ordinal))
            {
                sprintSustainResumeActive = false;
                sprintSustainResumeState = null;
                return;
            }
            if (string.Equals(activeState, "Idle", StringComparison.Ordinal) && !string.IsNullOrEmpty(sprintSustainResumeState))
            {
                hero.sprintFSM.SetState(sprintSustainResumeState);
            }
            hero.cState.isSprinting = true;
            heroBody.linearVelocity = new Vector2(sprintSustainResumeDirection * sprintSustainResumeSpeed, heroBody.linearVelocity.y);
        }

        /// <summary>
        /// Gravity is re-enabled and attacking cleared before the hero moves. Movement eases from
        /// the start to the exit point over 0.13 unscaled seconds using SmoothStep. Example: t =
        /// 0.25 gives 0.156 of the way, and t = 0.5 gives the midpoint.
        /// </summary>
        private IEnumerator PlaySustainedSprintRetreat(tk2dSpriteAnimator bodyAnimator)
        {
            hero.cState.attacking = false;
            hero.AffectedByGravity(true);
            Vector2 from = hero.transform.position;
            Vector2 exitPoint = PickSustainedSprintRetreatPoint(sprintSustainTarget, sprintSustainEntryPosition);
            ClearTrackedSprintMotionBlurObjects();
            EndSprintBodyProxy();
            BeginSustainedSprintRetreatAnimation(bodyAnimator);
            Vector2 travel = exitPoint - from;
            // A 0.01 dead zone keeps facing unchanged for nearly vertical retreats.
            if (travel.x > 0.01f)
            {
                hero.FaceRight();
            }
            else if (travel.x < -0.01f)
            {
                hero.FaceLeft();
            }
            float elapsed = 0f;
            while (sprintExecActive && sprintSustainExiting && !sprintSustainSceneTransitioning && hero != null && elapsed < 0.13f)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / 0.13f);
                Vector2 current = Vector2.Lerp(from, exitPoint, Mathf.SmoothStep(0f, 1f, t));
                SetSprintExecutionHeroPosition(current);
                sprintSustainRetreatAnimationProgress = t;
                ApplySustainedSprintRetreatAnimationFrame();
                yield return null;
            }
            // Even when the loop ended early, the hero is placed on the exit point, the last
            // recoil frame is shown, and protection starts.
            if (hero != null)
            {
                SetSprintExecutionHeroPosition(exitPoint);
                sprintSustainRetreatAnimationProgress = 1f;
                ApplySustainedSprintRetreatAnimationFrame();
                BeginSustainedSprintPostRetreatProtection();
                WeaverCrestPlugin.ModLog.LogInfo("Sprint attack retreat completed: distance=" + Vector2.Distance(from, exitPoint).ToString("0.00") + ", duration=" + 0.13f.ToString("0.00") + ", animation='" + (sprintSustainWandererRecoilClip != null ? sprintSustainWandererRecoilClip.name : "missing") + "'.");
            }
        }

        /// <summary>
        /// side is the sign of the entry position relative to the target, so the preferred retreat
        /// heads back toward where the hero came from.
        /// </summary>
        private Vector2 PickSustainedSprintRetreatPoint(HealthManager target, Vector2 entryPosition)
        {
            Vector2 targetPoint = target != null ? (Vector2)target.TargetPoint : (Vector2)hero.transform.position;
            Vector2 heroPosition = hero.transform.position;
            float side = Mathf.Sign(entryPosition.x - targetPoint.x);
            if (side == 0f)
            {
                side = sprintSustainDirection > 0f ? -1f : 1f;
            }
            // Dangers around the target are gathered before any candidate is checked against them.
            CollectSprintExitDangers(targetPoint);
            // Six candidates in priority order: four are relative to the hero and two to the
            // target, and the ones using −side point the opposite way.
            List<Vector2> candidates = new List<Vector2>
            {
                heroPosition + new Vector2(side * CrossSlashSkillRadius, 3.2f),
                heroPosition + new Vector2(side * 6.4f, 4.3f),
                heroPosition + new Vector2(side * 4.8f, SustainedSprintHitRange),
                heroPosition + new Vector2(-side * SustainedSprintHitRange, 4f),
                targetPoint + new Vector2(side * 7f, 4.8f),
                targetPoint + new Vector2(-side * 7f, SustainedSprintHitRange)
            };
            // First pass: return the first candidate at least SustainedSprintHitRange away that
            // passes the full safety check.
            for (int i = 0; i < candidates.Count; i++)
            {
                if (Vector2.Distance(heroPosition, candidates[i]) >= SustainedSprintHitRange && IsSprintExecutionExitPointSafe(heroPosition, candidates[i], target))
                {
                    return candidates[i];
                }
            }
            // Second pass: among reachable candidates at least that far away, take the one with
            // the most clearance from dangers. float.MinValue marks that none was found.
            Vector2 bestCandidate = Vector2.zero;
            float bestClearance = float.MinValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!(Vector2.Distance(heroPosition, candidates[i]) < SustainedSprintHitRange) && IsSprintExecutionExitPointReachable(heroPosition, candidates[i], target))
                {
                    float clearance = GetSprintExitDangerClearance(candidates[i]);
                    if (clearance > bestClearance)
                    {
                        bestClearance = clearance;
                        bestCandidate = candidates[i];
                    }
                }
            }
            if (bestClearance > float.MinValue)
            {
                return bestCandidate;
            }
            // Last resort: the generic exit picker is used when it is far enough. Otherwise the
            // hero is pushed along its direction to exactly SustainedSprintHitRange. Example: a
            // fallback 2 units right with range 4 gives a point 4 units right. A near-zero travel
            // vector uses a fixed direction built from constants.
            Vector2 fallback = PickSprintExecutionExitPoint(target, entryPosition);
            Vector2 fallbackTravel = fallback - heroPosition;
            if (fallbackTravel.magnitude >= SustainedSprintHitRange)
            {
                return fallback;
            }
            Vector2 travelDirection = fallbackTravel.sqrMagnitude > 0.01f ? fallbackTravel.normalized : new Vector2(side * CocoonBubbleStartFraction, AirSpinCooldown);
            Vector2 enforcedPoint = heroPosition + travelDirection * SustainedSprintHitRange;
            WeaverCrestPlugin.ModLog.LogWarning("Sprint attack retreat: no fully safe long candidate; enforcing minimum travel distance " + SustainedSprintHitRange.ToString("0.0") + ".");
            return enforcedPoint;
        }

        private void BeginSustainedSprintRetreatAnimation(tk2dSpriteAnimator bodyAnimator)
        {
            BeginSustainedSprintRetreatAnimation(bodyAnimator, sprintSustainWandererRecoilClip);
        }

        /// <summary>
        /// Ends any earlier retreat animation first, so that animator's enabled state is restored.
        /// The hero animator is disabled after its old state is remembered, so it can't overwrite
        /// frames set by hand.
        /// </summary>
        private void BeginSustainedSprintRetreatAnimation(tk2dSpriteAnimator bodyAnimator, tk2dSpriteAnimationClip playbackClip)
        {
            EndSustainedSprintRetreatAnimation();
            if (playbackClip == null || playbackClip.frames == null || playbackClip.frames.Length == 0)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Sprint attack retreat: requested recoil clip is unavailable.");
                return;
            }
            sprintSustainRetreatPlaybackClip = playbackClip;
            sprintSustainRetreatHeroAnimator = bodyAnimator;
            sprintSustainRetreatHeroSprite = bodyAnimator != null ? bodyAnimator.GetComponent<tk2dSprite>() : null;
            if (sprintSustainRetreatHeroSprite == null)
            {
                sprintSustainRetreatHeroSprite = ResolveSprintHeroSprite();
            }
            if (sprintSustainRetreatHeroSprite == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Sprint attack retreat: Hornet body sprite is unavailable.");
                sprintSustainRetreatHeroAnimator = null;
                sprintSustainRetreatPlaybackClip = null;
                return;
            }
            if (sprintSustainRetreatHeroAnimator != null)
            {
                sprintSustainRetreatHeroAnimatorWasEnabled = sprintSustainRetreatHeroAnimator.enabled;
                sprintSustainRetreatHeroAnimator.Stop();
                sprintSustainRetreatHeroAnimator.enabled = false;
            }
            sprintSustainRetreatAnimationProgress = 0f;
            sprintSustainRetreatAnimationActive = true;
            ApplySustainedSprintRetreatAnimationFrame();
        }

        /// <summary>
        /// While a retreat animation is active, the current frame is set again on each call.
        /// </summary>
        private void MaintainSustainedSprintRetreatAnimation()
        {
            if (sprintSustainRetreatAnimationActive)
            {
                ApplySustainedSprintRetreatAnimationFrame();
            }
        }

        /// <summary>
        /// Frame index is floor(progress × frame count), and progress 1 maps to the last frame.
        /// Example: 5 frames at progress 0.5 give frame 2, and at 0.99 give frame 4. During a
        /// backstep, clips with at least two frames hold the second-to-last frame.
        /// </summary>
        private void ApplySustainedSprintRetreatAnimationFrame()
        {
            if (!sprintSustainRetreatAnimationActive || sprintSustainRetreatHeroSprite == null || sprintSustainRetreatPlaybackClip == null || sprintSustainRetreatPlaybackClip.frames == null || sprintSustainRetreatPlaybackClip.frames.Length == 0)
            {
                return;
            }
            tk2dSpriteAnimationFrame[] frames = sprintSustainRetreatPlaybackClip.frames;
            float progress = Mathf.Clamp01(sprintSustainRetreatAnimationProgress);
            int frameIndex;
            if (weaverBackstepActive && frames.Length >= 2)
            {
                frameIndex = frames.Length - 2;
            }
            else
            {
                frameIndex = progress >= 1f ? frames.Length - 1 : Mathf.FloorToInt(progress * frames.Length);
            }
            frameIndex = Mathf.Clamp(frameIndex, 0, frames.Length - 1);
            tk2dSpriteAnimationFrame frame = frames[frameIndex];
            sprintSustainRetreatHeroSprite.SetSprite(frame.spriteCollection, frame.spriteId);
        }

        /// <summary>
        /// Can be called with no retreat animation active; it then only resets the fields.
        /// </summary>
        private void EndSustainedSprintRetreatAnimation()
        {
            if (sprintSustainRetreatHeroAnimator != null)
            {
                sprintSustainRetreatHeroAnimator.enabled = sprintSustainRetreatHeroAnimatorWasEnabled;
            }
            sprintSustainRetreatAnimationActive = false;
            sprintSustainRetreatHeroSprite = null;
            sprintSustainRetreatHeroAnimator = null;
            sprintSustainRetreatHeroAnimatorWasEnabled = false;
            sprintSustainRetreatAnimationProgress = 0f;
            sprintSustainRetreatPlaybackClip = null;
        }

        /// <summary>
        /// Records an end time SustainedSprintPostRetreatInvulnerabilityDuration unscaled seconds
        /// ahead.
        /// </summary>
        private void BeginSustainedSprintPostRetreatProtection()
        {
            if (hero == null)
            {
                return;
            }
            sprintSustainPostRetreatProtectionActive = true;
            sprintSustainPostRetreatProtectionUntil = Time.unscaledTime + SustainedSprintPostRetreatInvulnerabilityDuration;
            WeaverCrestPlugin.ModLog.LogInfo("Sprint attack: post-retreat true invulnerability started for " + SustainedSprintPostRetreatInvulnerabilityDuration.ToString("0.00") + "s.");
        }

        /// <summary>
        /// Ends the window once that time has passed or the hero is gone.
        /// </summary>
        private void MaintainSustainedSprintPostRetreatProtection()
        {
            if (!sprintSustainPostRetreatProtectionActive)
            {
                return;
            }
            if (hero == null || Time.unscaledTime >= sprintSustainPostRetreatProtectionUntil)
            {
                EndSustainedSprintPostRetreatProtection();
            }
        }

        /// <summary>
        /// The active flag guard means repeated calls log the end only once.
        /// </summary>
        private void EndSustainedSprintPostRetreatProtection()
        {
            if (!sprintSustainPostRetreatProtectionActive)
            {
                return;
            }
            sprintSustainPostRetreatProtectionActive = false;
            sprintSustainPostRetreatProtectionUntil = 0f;
            WeaverCrestPlugin.ModLog.LogInfo("Sprint attack: post-retreat true invulnerability ended.");
        }
    }
}
