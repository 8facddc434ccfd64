/*
 * Cleans up after the cross-slash skill and runs the sprint execution. The cleanup half checks
 * that the hero did not end up inside terrain or over a drop, bounces the hero, and puts back what
 * the skill changed on its victims: contact damage, collision ignores, gravity, animation and
 * control. It also restores the slash damage components and animator flags it recorded. The sprint
 * half reads tuning from plugin config, picks the nearest eligible enemy ahead, and drives the
 * hero frame by frame through shuttle passes and flights that deal scaled nail hits. It picks a
 * high exit point by testing a fixed list of candidates against terrain, the target and the shared
 * sprintExitDangers list, which CollectSprintExitDangers must fill before any clearance query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Acts only while the hero is still in the scene whose handle was recorded at cast. It
        /// probes a 0.45 by 0.9 box at the body position for terrain overlap and casts a 40-unit
        /// ray downward. If the hero is embedded, or has no ground within 40 units, it snaps back
        /// to crossSlashReturnPosition with zero velocity.
        /// </summary>
        private void EnsureCrossSlashHeroSafePosition()
        {
            if (hero == null || heroBody == null || hero.gameObject.scene.handle != crossSlashReturnSceneHandle)
            {
                return;
            }
            // With no "Terrain" layer the mask is 0, the probes could never report terrain, and
            // every position would look unsafe, so the check is skipped.
            int terrainMask = LayerMask.GetMask("Terrain");
            if (terrainMask == 0)
            {
                return;
            }
            Vector2 heroPosition = heroBody.position;
            bool insideTerrain = Physics2D.OverlapBox(heroPosition, new Vector2(0.45f, 0.9f), 0f, terrainMask) != null;
            bool groundBelow = Physics2D.Raycast(heroPosition, Vector2.down, 40f, terrainMask).collider != null;
            if (!insideTerrain && groundBelow)
            {
                return;
            }
            WeaverCrestPlugin.ModLog.LogWarning("Weaver cross-slash skill: post-skill hero position was unsafe (insideTerrain=" + insideTerrain + ", groundBelow=" + groundBelow + "); returning to the cast point.");
            heroBody.linearVelocity = Vector2.zero;
            heroBody.position = crossSlashReturnPosition;
            // The transform is set along with the body so both agree at once; the current z is
            // kept.
            hero.transform.position = new Vector3(crossSlashReturnPosition.x, crossSlashReturnPosition.y, hero.transform.position.z);
        }

        /// <summary>
        /// When CanCustomRecoil allows it, the hero's own downspike invulnerability and bounce are
        /// used. Otherwise only the upward speed is raised to at least
        /// SilkBulletDefaultVolleyRange, and horizontal speed and any faster rise are kept. Any
        /// exception is logged so cleanup goes on.
        /// </summary>
        private void ApplyCrossSlashDownspikeBounce()
        {
            if (hero == null)
            {
                return;
            }
            try
            {
                hero.ResetHardLandingTimer();
                if (hero.CanCustomRecoil())
                {
                    hero.StartDownspikeInvulnerability();
                    hero.DownspikeBounce(false, null);
                    return;
                }
                if (heroBody != null)
                {
                    Vector2 velocity = heroBody.linearVelocity;
                    heroBody.linearVelocity = new Vector2(velocity.x, Mathf.Max(velocity.y, SilkBulletDefaultVolleyRange));
                }
            }
            catch (Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Weaver cross-slash skill: downspike bounce failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Each restore is handed to RunGuardedCleanupStep under one label. The list is cleared
        /// afterwards, so every victim is restored once per cast. The loop-local copy gives each
        /// lambda its own victim.
        /// </summary>
        private void RestoreCrossSlashVictims()
        {
            for (int i = 0; i < crossSlashVictims.Count; i++)
            {
                CrossSlashVictim victim = crossSlashVictims[i];
                if (victim != null)
                {
                    RunGuardedCleanupStep("silk waltz victim restore", () => RestoreCrossSlashVictim(victim));
                }
            }
            crossSlashVictims.Clear();
        }

        /// <summary>
        /// Runs in a fixed order: contact damage, collision ignores, body physics, animation, then
        /// control release. Entries whose component or collider has been destroyed are skipped.
        /// </summary>
        private static void RestoreCrossSlashVictim(CrossSlashVictim victim)
        {
            for (int i = 0; i < victim.ContactDamage.Count; i++)
            {
                DamageHeroState contact = victim.ContactDamage[i];
                if (contact.Component == null)
                {
                    continue;
                }
                contact.Component.damageDealt = contact.OriginalDamage;
                // Damage goes back to the recorded value, with a 0.8 s cooldown set on the
                // component.
                contact.Component.SetCooldown(0.8f);
                if (contact.WasEnabled)
                {
                    // The enabled flag goes back to the recorded WasEnabled value through
                    // WeaverContactDamageMute.
                    WeaverContactDamageMute.SetEnabled(contact.Component, true);
                }
                else
                {
                    WeaverContactDamageMute.SetEnabled(contact.Component, false);
                }
            }
            for (int i = 0; i < victim.IgnoredCollisions.Count; i++)
            {
                CollisionIgnoreState state = victim.IgnoredCollisions[i];
                if (state.HeroCollider != null && state.EnemyCollider != null)
                {
                    // Passing the recorded flag, rather than false, keeps pairs that were already
                    // ignored before the skill ignored.
                    Physics2D.IgnoreCollision(state.HeroCollider, state.EnemyCollider, state.WasIgnored);
                }
            }
            // Blacklisted victims keep their current gravity. Others get the recorded gravity and
            // WakeUp, so a sleeping body responds to it at once.
            if (victim.Body != null && !victim.Blacklisted)
            {
                victim.Body.gravityScale = victim.Gravity;
                victim.Body.WakeUp();
            }
            RestoreCrossSlashVictimAnimation(victim);
            if (victim.Control != null)
            {
                // Release receives true unless activeCombat is in the middle of a scene-transition
                // cleanup. activeCombat is read here because this method is static.
                victim.Control.Release(activeCombat == null || !activeCombat.sceneTransitionCleanupInProgress);
            }
        }

        /// <summary>
        /// The frame, fps and stop state are rewound only when the animator still shows the
        /// recorded clip and the target exists and is alive. In every other case the clip is left
        /// as it is. The pause flag is restored only for live or targetless victims: a dead
        /// target's animator always ends unpaused. Example: WasPaused is true and the target is
        /// dead, so Paused becomes false.
        /// </summary>
        private static void RestoreCrossSlashVictimAnimation(CrossSlashVictim victim)
        {
            if (victim == null)
            {
                return;
            }
            for (int index = 0; index < victim.Animators.Count; index++)
            {
                CrossSlashAnimatorState animatorState = victim.Animators[index];
                if (animatorState == null || animatorState.Animator == null)
                {
                    continue;
                }
                // A null Target counts as alive for the pause flag, but the rewind branch below
                // also requires a non-null target.
                bool victimAlive = victim.Target == null || !victim.Target.GetIsDead();
                if (animatorState.OriginalClip != null && animatorState.Animator.CurrentClip == animatorState.OriginalClip && victim.Target != null && !victim.Target.GetIsDead())
                {
                    animatorState.Animator.SetFrame(animatorState.OriginalFrame, false);
                    // An OriginalFps of 0 or less is treated as not recorded, and the current fps
                    // is kept.
                    if (animatorState.OriginalFps > 0f)
                    {
                        animatorState.Animator.ClipFps = animatorState.OriginalFps;
                    }
                    if (!animatorState.WasPlaying)
                    {
                        animatorState.Animator.Stop();
                    }
                }
                animatorState.Animator.Paused = victimAlive && animatorState.WasPaused;
            }
            victim.Animators.Clear();
        }

        /// <summary>
        /// Restores each DamageEnemies enabled flag from disabledSlashDamage and each animator's
        /// realtime flag through the reflected AnimatorRealtimeField. Destroyed keys are skipped.
        /// Both dictionaries are cleared so the next cast starts empty.
        /// </summary>
        private void RestoreCrossSlashSlashDamage()
        {
            foreach (KeyValuePair<DamageEnemies, bool> pair in disabledSlashDamage)
            {
                if (pair.Key != null)
                {
                    pair.Key.enabled = pair.Value;
                }
            }
            disabledSlashDamage.Clear();
            foreach (KeyValuePair<tk2dSpriteAnimator, bool> pair in realtimeSlashAnimators)
            {
                if (pair.Key != null)
                {
                    AnimatorRealtimeField.SetValue(pair.Key, pair.Value);
                }
            }
            realtimeSlashAnimators.Clear();
        }

        /// <summary>
        /// Each getter reads its plugin config entry on every access and falls back to a default
        /// when the entry is null: range 12, level tolerance 2.5, hit 0.1, finisher 0.25, pass gap
        /// 0.07 s. The two damage values are multipliers of nail damage in ApplySprintExecutionHit.
        /// </summary>
        private static float SprintExecRange { get { return WeaverCrestPlugin.DashExecRange == null ? 12f : WeaverCrestPlugin.DashExecRange.Value; } }
        private static float SprintExecLevelTolerance { get { return WeaverCrestPlugin.DashExecLevelTolerance == null ? 2.5f : WeaverCrestPlugin.DashExecLevelTolerance.Value; } }
        private static float SprintExecHitDamage { get { return WeaverCrestPlugin.DashExecHitDamage == null ? 0.1f : WeaverCrestPlugin.DashExecHitDamage.Value; } }
        private static float SprintExecFinisherDamage { get { return WeaverCrestPlugin.DashExecFinisherDamage == null ? 0.25f : WeaverCrestPlugin.DashExecFinisherDamage.Value; } }
        private static float SprintExecPassGap { get { return WeaverCrestPlugin.DashExecHitInterval == null ? 0.07f : WeaverCrestPlugin.DashExecHitInterval.Value; } }

        internal bool TryStartSprintExecution(DashStabNailAttack dashStab)
        {
            return TryStartDashCollisionAttack(dashStab);
        }

        /// <summary>
        /// Returns false when Weaver is not equipped, the hero is missing, or no target is found;
        /// the log line on the no-target case says this lets the native sprint attack play. It
        /// returns true while an execution is already running, while another Weaver skill flag is
        /// set, or during cooldown, and then it starts nothing.
        /// </summary>
        private bool TryStartLegacySprintExecution(DashStabNailAttack dashStab)
        {
            if (!IsWeaverEquipped() || hero == null)
            {
                return false;
            }
            if (sprintExecActive)
            {
                return true;
            }
            if (executionActive || linkTimeActive || airSpinActive || downDiveActive || counterGuardActive || Time.time < sprintExecCooldownUntil)
            {
                return true;
            }
            HealthManager target = FindSprintExecutionTarget();
            if (target == null)
            {
                LogSprintDebugThrottled("Sprint execution: no eligible target ahead, letting the native sprint attack play.");
                return false;
            }
            WeaverCrestPlugin.ModLog.LogInfo("Sprint execution: rushing '" + target.gameObject.name + "'.");
            if (hero.sprintFSM != null)
            {
                // The sprint FSM is told to cancel before the execution coroutine takes over the
                // hero.
                hero.sprintFSM.SendEventSafe("CANCEL SPRINT");
            }
            // The dash stab must be stored before SuppressNativeSprintDashStab, which reads it
            // from the field.
            sprintExecDashStab = dashStab;
            SuppressNativeSprintDashStab();
            sprintExecRoutine = StartCoroutine(PlaySprintExecution(target));
            return true;
        }

        /// <summary>
        /// Calls both OnCancelAttack and FullCancelAttack on the stored dash stab. Does nothing
        /// when none is stored.
        /// </summary>
        private void SuppressNativeSprintDashStab()
        {
            if (sprintExecDashStab == null)
            {
                return;
            }
            sprintExecDashStab.OnCancelAttack();
            sprintExecDashStab.FullCancelAttack();
        }

        /// <summary>
        /// The search box is SprintExecRange wide and starts at the hero, reaching forward in the
        /// facing direction; its height is twice the level tolerance plus 1. Example: range 12,
        /// tolerance 2.5, facing right at x 0 gives a box spanning x 0 to 12 and 6 tall. Candidates
        /// must be on a hittable layer and eligible, at least 0.5 ahead, within tolerance
        /// vertically and within range, with no environment in the line of sight. The nearest one
        /// wins, and null means none qualified.
        /// </summary>
        private HealthManager FindSprintExecutionTarget()
        {
            Vector2 heroPos = hero.transform.position;
            float dir = hero.cState.facingRight ? 1f : -1f;
            Vector2 center = heroPos + new Vector2(dir * SprintExecRange * 0.5f, 0f);
            Vector2 size = new Vector2(SprintExecRange, SprintExecLevelTolerance * 2f + 1f);
            Collider2D[] cols = WeaverAttackQueries.OverlapBoxAll(center, size, 0f, Physics2D.DefaultRaycastLayers, float.NegativeInfinity, float.PositiveInfinity, "FindSprintExecutionTarget");
            HealthManager best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < cols.Length; i++)
            {
                Collider2D col = cols[i];
                if (col == null || !IsAirSpinHittableLayer(col.gameObject))
                {
                    continue;
                }
                HealthManager health;
                if (!TryGetWeaverAttackTarget(col, out health) || !IsWeaverAttackTargetEligible(health))
                {
                    continue;
                }
                Vector2 point = health.TargetPoint;
                // Forward distance, signed by facing, so a negative value means behind the hero.
                float delta = (point.x - heroPos.x) * dir;
                // Only enemies ahead of the hero: the execution sweeps forward, so a target the
                // hero has already passed would just be dragged behind them instead.
                if (delta < 0.5f)
                {
                    continue;
                }
                if (Mathf.Abs(point.y - heroPos.y) > SprintExecLevelTolerance)
                {
                    continue;
                }
                Vector2 offset = point - heroPos;
                float dist = offset.magnitude;
                // Range is checked as straight-line distance, so a target 11.9 ahead and 2.4 up
                // (about 12.14 away) is rejected even though it sits inside the box.
                if (dist > SprintExecRange || dist >= bestDist)
                {
                    continue;
                }
                // The line-of-sight ray is skipped within 0.1, where dividing by the distance
                // would be unstable.
                if (dist > 0.1f && Helper.IsRayHittingNoTriggers(heroPos, offset / dist, dist, GlideCrestCache.EnvironmentLayerMask))
                {
                    continue;
                }
                bestDist = dist;
                best = health;
            }
            return best;
        }

        /// <summary>
        /// One pass starts 1.8 on `side` of the target centre and ends 1.8 on the other side. Its
        /// start and end heights come from SprintExecPassHeights, cycled by index. Example: centre
        /// (10,0), side 1, heights (0.5,-0.2) gives a pass from (11.8,0.5) to (8.2,-0.2), with the
        /// hero facing left.
        /// </summary>
        private IEnumerator SprintExecutionShuttlePass(HealthManager target, Rigidbody2D victimBody, Vector2 victimLock, tk2dSpriteAnimator bodyAnimator, float side, int index, bool finisher)
        {
            Vector2 centre = target.TargetPoint;
            Vector2 heights = SprintExecPassHeights[index % SprintExecPassHeights.Length];
            Vector2 from = centre + new Vector2(side * 1.8f, heights.x);
            Vector2 to = centre + new Vector2(-side * 1.8f, heights.y);
            if (to.x > from.x)
            {
                hero.FaceRight();
            }
            else
            {
                hero.FaceLeft();
            }
            hero.cState.attackCount++;
            if (bodyAnimator != null && sprintExecStrikeClip != null)
            {
                bodyAnimator.Play(sprintExecStrikeClip);
            }
            // Slide straight through the enemy in a flat line.
            SetSprintExecutionHeroPosition(from);
            UpdateSprintBodyProxy(to - from, 1.1f);
            float elapsed = 0f;
            bool struck = false;
            Vector2 previous = from;
            // Progress comes from Time.deltaTime over 0.055 s. At 60 fps, t is about 0.30 after
            // the first frame and 0.61 after the second, so the single hit lands on the second
            // frame. A long frame can finish the pass in one step.
            while (elapsed < 0.055f)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / 0.055f);
                Vector2 current = Vector2.Lerp(from, to, t);
                SetSprintExecutionHeroPosition(current);
                UpdateSprintBodyProxy(current - previous, CounterThrustVerticalOffset);
                SpawnSprintBodyMotionBlur(previous, current, CounterThrustVerticalOffset);
                previous = current;
                // The struck flag makes the hit, feedback and victim hold happen once, on the
                // first frame at or past the halfway point.
                if (!struck && t >= 0.5f)
                {
                    struck = true;
                    ApplySprintExecutionHit(target, finisher ? SprintExecFinisherDamage : SprintExecHitDamage);
                    PlaySprintExecutionHitFeedback(target);
                    HoldSprintExecutionVictim(victimBody, target, victimLock);
                }
                yield return null;
            }
            // The last lerp step may be clamped short, so the hero is snapped to the exact end and
            // the blur and proxy cover the final segment.
            SpawnSprintBodyMotionBlur(previous, to, 1f);
            SetSprintExecutionHeroPosition(to);
            UpdateSprintBodyProxy(to - previous, 0.85f);
        }

        /// <summary>
        /// SmoothStep easing starts and ends the flight slowly. Facing changes only when the x
        /// positions differ, so a purely vertical flight keeps the current facing. With a duration
        /// of 0 or less the loop never runs and the hero is placed straight at `to`.
        /// </summary>
        private IEnumerator FlySprintExecution(Vector2 from, Vector2 to, float duration, tk2dSpriteAnimator bodyAnimator)
        {
            if (bodyAnimator != null && sprintExecFlyClip != null)
            {
                bodyAnimator.Play(sprintExecFlyClip);
            }
            if (to.x != from.x)
            {
                if (to.x > from.x) hero.FaceRight(); else hero.FaceLeft();
            }
            float elapsed = 0f;
            Vector2 previous = from;
            UpdateSprintBodyProxy(to - from, SprintBodyVisualStretch);
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                Vector2 current = Vector2.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t));
                SetSprintExecutionHeroPosition(current);
                UpdateSprintBodyProxy(current - previous, SprintBodyVisualStretch);
                SpawnSprintBodyMotionBlur(previous, current, 1f);
                previous = current;
                yield return null;
            }
            SpawnSprintBodyMotionBlur(previous, to, 0.9f);
            SetSprintExecutionHeroPosition(to);
            UpdateSprintBodyProxy(to - previous, 0.75f);
        }

        /// <summary>
        /// Velocity is zeroed on every placement so physics does not carry the hero off between
        /// coroutine steps. The body and the transform are both set.
        /// </summary>
        private void SetSprintExecutionHeroPosition(Vector2 position)
        {
            if (heroBody != null)
            {
                heroBody.linearVelocity = Vector2.zero;
                heroBody.position = position;
            }
            hero.transform.position = position;
        }

        private void ZeroSprintExecutionHeroVelocity()
        {
            if (heroBody != null)
            {
                heroBody.linearVelocity = Vector2.zero;
            }
        }

        private bool IsSprintExecutionTargetAlive(HealthManager target)
        {
            return IsWeaverAttackTargetEligible(target);
        }

        /// <summary>
        /// Sends three cancel events to every PlayMaker FSM on the target and its children,
        /// inactive ones included.
        /// </summary>
        private void InterruptSprintExecutionVictim(HealthManager target)
        {
            PlayMakerFSM[] fsms = target.GetComponentsInChildren<PlayMakerFSM>(true);
            for (int i = 0; i < fsms.Length; i++)
            {
                fsms[i].SendEventSafe("CANCEL ATTACK");
                fsms[i].SendEventSafe("ATTACK END");
                fsms[i].SendEventSafe("CANCEL");
            }
        }

        /// <summary>
        /// The rigidbody is used when one is present; the transform is moved only as a fallback.
        /// </summary>
        private static void HoldSprintExecutionVictim(Rigidbody2D victimBody, HealthManager target, Vector2 lockPosition)
        {
            if (victimBody != null)
            {
                victimBody.linearVelocity = Vector2.zero;
                victimBody.position = lockPosition;
                return;
            }
            if (target != null)
            {
                target.transform.position = lockPosition;
            }
        }

        /// <summary>
        /// At equal x the hero faces right.
        /// </summary>
        private void FaceSprintExecutionTarget(HealthManager target)
        {
            if (target.TargetPoint.x >= hero.transform.position.x)
            {
                hero.FaceRight();
            }
            else
            {
                hero.FaceLeft();
            }
        }

        // Pick a high exit point for the sprint execution. Candidates are tried in order; the first
        // whose path and landing box are clear of terrain, the target and nearby dangers wins. If
        // none is fully safe, the reachable candidate with the most danger clearance is used.
        private Vector2 PickSprintExecutionExitPoint(HealthManager target, Vector2 entryPosition)
        {
            // With no target, the hero's position stands in as the centre; with no hero,
            // entryPosition stands in as the origin.
            Vector2 centre = target != null ? target.TargetPoint : (Vector2)hero.transform.position;
            Vector2 heroPos = hero != null ? (Vector2)hero.transform.position : entryPosition;
            // facingDir is the side of the target the entry came from, so the first candidates lie
            // on that side. Example: entry x 3 and centre x 10 give -1, so the first candidate is
            // centre + (-4.8, 6). If the entry is exactly above the centre, the side opposite the
            // hero's facing is used.
            float facingDir = Mathf.Sign(entryPosition.x - centre.x);
            if (facingDir == 0f)
            {
                facingDir = (hero != null && hero.cState.facingRight) ? -1f : 1f;
            }
            // Must run before any safety or clearance query, since those read sprintExitDangers.
            CollectSprintExitDangers(centre);
            List<Vector2> candidates = new List<Vector2>();

            // Primary diagonal choices: steep and clearly away from both contact and the sprint cast.
            Vector2[] firstChoices = new Vector2[]
            {
                new Vector2(facingDir * 4.8f, 6.0f),
                new Vector2(facingDir * 6.2f, 5.5f),
                new Vector2(facingDir * 3.8f, 7.0f),
                new Vector2(facingDir * 7.4f, 4.8f),
                new Vector2(0f, 7.8f),
                new Vector2(-facingDir * SustainedSprintHitRange, 6.4f),
                new Vector2(-facingDir * 7.2f, 5.4f),
                new Vector2(facingDir * 2.8f, 8.2f)
            };
            for (int i = 0; i < firstChoices.Length; i++)
            {
                candidates.Add(centre + firstChoices[i]);
            }

            // Fallback grid: keep the exit in the high danger-free band while still allowing a
            // directional choice, then accept only points whose reachable path stays clear.
            float[] gridHorizontals = new float[] { 5.5f, 7f, AirSpinLargeColliderLimit, 10f };
            // The grid adds 32 points: each of four horizontals and four heights on both sides.
            // With the 8 first choices and 3 anchored points, 43 candidates are tried in list
            // order.
            float[] gridVerticals = new float[] { 5.5f, 6.8f, 8f, 9.2f };
            for (int hIdx = 0; hIdx < gridHorizontals.Length; hIdx++)
            {
                for (int vIdx = 0; vIdx < gridVerticals.Length; vIdx++)
                {
                    candidates.Add(centre + new Vector2(facingDir * gridHorizontals[hIdx], gridVerticals[vIdx]));
                    candidates.Add(centre + new Vector2(-facingDir * gridHorizontals[hIdx], gridVerticals[vIdx]));
                }
            }

            // These last three are placed relative to the entry position and the current hero
            // position, not the target.
            candidates.Add(entryPosition + new Vector2(facingDir * 4f, 5.8f));
            candidates.Add(heroPos + new Vector2(facingDir * 4f, 5.2f));
            candidates.Add(entryPosition + new Vector2(0f, 7f));

            // First pass: full safety. When sprintExitDangers is empty, every clearance is
            // float.MaxValue, so this pass reduces to reachability.
            for (int i = 0; i < candidates.Count; i++)
            {
                if (IsSprintExecutionExitPointSafe(heroPos, candidates[i], target))
                {
                    return candidates[i];
                }
            }
            Vector2 bestEmergency = Vector2.zero;
            float bestEmergencyClearance = float.MinValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!IsSprintExecutionExitPointReachable(heroPos, candidates[i], target))
                {
                    continue;
                }
                float clearance = GetSprintExitDangerClearance(candidates[i]);
                // The comparison is strictly greater, so on a tie the earlier candidate is kept.
                if (clearance > bestEmergencyClearance)
                {
                    bestEmergencyClearance = clearance;
                    bestEmergency = candidates[i];
                }
            }
            // bestEmergencyClearance stays at float.MinValue only when no candidate was reachable.
            if (bestEmergencyClearance > float.MinValue)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Sprint execution: no fully safe exit; using max-clearance candidate (clearance " + bestEmergencyClearance.ToString("0.0") + ").");
                return bestEmergency;
            }
            WeaverCrestPlugin.ModLog.LogInfo("Sprint execution: no reachable exit candidate found; using high fallback.");
            // This last fallback is returned without any terrain or danger check.
            return heroPos + new Vector2(facingDir * DownDiveBladeWidth, 5f);
        }

        /// <summary>
        /// Reachable means no environment collider lies on the straight ray from origin, the
        /// landing box is free of solid terrain, and the point is clear of the target. The ray is
        /// skipped within 0.1.
        /// </summary>
        private bool IsSprintExecutionExitPointReachable(Vector2 origin, Vector2 point, HealthManager target)
        {
            Vector2 delta = point - origin;
            float distance = delta.magnitude;
            if (distance > 0.1f && Helper.IsRayHittingNoTriggers(origin, delta / distance, distance, GlideCrestCache.EnvironmentLayerMask))
            {
                return false;
            }
            return IsSprintExecutionLandingTerrainClear(point)
                && IsSprintExecutionPointClearOfTarget(point, target);
        }

        /// <summary>
        /// Adds two tests to reachability: a danger radius at the point itself and a narrower
        /// clearance along the path.
        /// </summary>
        private bool IsSprintExecutionExitPointSafe(Vector2 origin, Vector2 point, HealthManager target)
        {
            return IsSprintExecutionExitPointReachable(origin, point, target)
                && IsSprintExecutionPointClearOfDanger(point, SprintSafeExitDangerRadius)
                && IsSprintExecutionExitPathClearOfDanger(origin, point);
        }

        /// <summary>
        /// Trigger colliders are ignored; any solid environment collider inside
        /// SprintExecSafeExitBox rejects the point.
        /// </summary>
        private static bool IsSprintExecutionLandingTerrainClear(Vector2 point)
        {
            Collider2D[] hits = Physics2D.OverlapBoxAll(point, SprintExecSafeExitBox, 0f, GlideCrestCache.EnvironmentLayerMask);
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i] != null && !hits[i].isTrigger)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The six samples run from t of about 0.458 (i = 1) up to 1.0, so the first 35% of the
        /// path near the origin is never tested. Each sample needs 1.55 of clearance.
        /// </summary>
        private bool IsSprintExecutionExitPathClearOfDanger(Vector2 origin, Vector2 point)
        {
            for (int i = 1; i <= 6; i++)
            {
                float t = Mathf.Lerp(0.35f, 1f, i / 6f);
                Vector2 sample = Vector2.Lerp(origin, point, t);
                if (!IsSprintExecutionPointClearOfDanger(sample, 1.55f))
                {
                    return false;
                }
            }
            return true;
        }

        private bool IsSprintExecutionPointClearOfTarget(Vector2 point, HealthManager target)
        {
            if (target == null)
            {
                return true;
            }
            // A point closer to TargetPoint than SprintSafeExitEnemyRadius is rejected before the
            // per-collider test.
            if (Vector2.Distance(point, target.TargetPoint) < SprintSafeExitEnemyRadius)
            {
                return false;
            }
            Collider2D[] targetColliders = target.GetComponentsInChildren<Collider2D>(true);
            for (int i = 0; i < targetColliders.Length; i++)
            {
                Collider2D collider = targetColliders[i];
                if (collider == null || !collider.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Bounds b = collider.bounds;
                // Expand adds to the full size, so each active collider's bounds grow by 1.5 on
                // every side in x and y.
                b.Expand(new Vector3(3f, 3f, 0f));
                if (b.Contains(point))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears and refills the shared danger list from every collider within the scan radius
        /// around `around`, using the default layer mask. It skips inactive colliders, the hero's
        /// own children and charmed sources. Only colliders on layer 22, or with an active damage
        /// component, are kept. Each danger records its bounds centre and its attached body's
        /// velocity, or zero when it has no body.
        /// </summary>
        private void CollectSprintExitDangers(Vector2 around)
        {
            sprintExitDangers.Clear();
            Collider2D[] nearby = Physics2D.OverlapCircleAll(around, SprintSafeExitDangerScanRadius);
            for (int i = 0; i < nearby.Length; i++)
            {
                Collider2D c = nearby[i];
                if (c == null || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (hero != null && c.transform.IsChildOf(hero.transform))
                {
                    continue;
                }
                if (WeaverNeedolinCharm.IsCharmedSource(c.gameObject))
                {
                    continue;
                }
                bool isEnemyLayer = c.gameObject.layer == 22;
                if (!isEnemyLayer && !IsActiveSprintExitDamageCollider(c))
                {
                    continue;
                }
                SprintExitDanger d = new SprintExitDanger();
                d.Position = c.bounds.center;
                Rigidbody2D rb = c.attachedRigidbody;
                d.Velocity = rb != null ? rb.linearVelocity : Vector2.zero;
                sprintExitDangers.Add(d);
            }
        }

        /// <summary>
        /// Returns the smallest distance from the point to each danger's predicted path: the
        /// segment from its position to where it would be after 0.9 s at its current velocity.
        /// Example: a danger at (0,0) moving (5,0) sweeps to (4.5,0), so the point (3,2) has
        /// clearance 2. An empty list gives float.MaxValue.
        /// </summary>
        private float GetSprintExitDangerClearance(Vector2 point)
        {
            float minDist = float.MaxValue;
            for (int i = 0; i < sprintExitDangers.Count; i++)
            {
                Vector2 pos = sprintExitDangers[i].Position;
                Vector2 predicted = pos + sprintExitDangers[i].Velocity * 0.9f;
                float dist = DistancePointToSegment(point, pos, predicted);
                if (dist < minDist)
                {
                    minDist = dist;
                }
            }
            return minDist;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps the projection to its ends. A segment
        /// shorter than about 0.01 is treated as a single point.
        /// </summary>
        private static float DistancePointToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lengthSq = ab.sqrMagnitude;
            if (lengthSq < 0.0001f)
            {
                return Vector2.Distance(point, a);
            }
            float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / lengthSq);
            return Vector2.Distance(point, a + ab * t);
        }

        private bool IsSprintExecutionPointClearOfDanger(Vector2 point, float radius)
        {
            return GetSprintExitDangerClearance(point) >= radius;
        }

        /// <summary>
        /// Counts a collider only if it or a parent has an enabled DamageHero with positive damage
        /// and CanCauseDamage true. The hero's own colliders never count.
        /// </summary>
        private bool IsActiveSprintExitDamageCollider(Collider2D collider)
        {
            if (collider == null || !collider.gameObject.activeInHierarchy)
            {
                return false;
            }
            if (hero != null && collider.transform.IsChildOf(hero.transform))
            {
                return false;
            }
            DamageHero dmgHero = collider.GetComponentInParent<DamageHero>();
            return dmgHero != null && dmgHero.enabled && dmgHero.damageDealt > 0 && dmgHero.CanCauseDamage;
        }

        // Deals a nail hit scaled from the player's nail damage.
        private void ApplySprintExecutionHit(HealthManager target, float damageMult)
        {
            // Targets that are no longer eligible are skipped, so late passes on a dead enemy deal
            // nothing.
            if (!IsSprintExecutionTargetAlive(target))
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
            // Damage is nail damage times the multiplier, rounded, with a minimum of 1. Example:
            // nail damage 13 gives round(1.3) = 1 per hit and round(3.25) = 3 for the finisher.
            hit.DamageDealt = Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage * damageMult));
            // Send the hit off horizontally in the facing direction.
            hit.Direction = hero.cState.facingRight ? 0f : CounterThrowArcDegrees;
            // A magnitude multiplier of 0 and stun damage of 0 are set on the hit.
            hit.MagnitudeMultiplier = 0f;
            hit.Multiplier = 1f;
            hit.HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Generic;
            hit.SilkGeneration = HitSilkGeneration.Full;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;
            hit.StunDamage = 0f;
            hit.NonLethal = false;
            target.Hit(hit);
        }

        private void PlaySprintExecutionHitFeedback(HealthManager target)
        {
        }

        // Plays the user-configured nail-hit effect, hit sounds and damage flash.
        private void PlaySprintExecutionHitBundle(Vector3 position)
        {
            // Configurable nail-hit effect (spawns from the matching HeroController prefab field).
            string effectKey = WeaverCrestPlugin.DashExecHitEffect != null ? WeaverCrestPlugin.DashExecHitEffect.Value : "None";
            // "None" or an unknown key resolves to null and spawns nothing. For the two
            // spike-death effects, the spawned FSM's "Spike Direction" is set from the hero's
            // facing, using the same values as the hit direction.
            GameObject effectPrefab = ResolveSprintHitEffectPrefab(effectKey);
            if (effectPrefab != null)
            {
                GameObject spawned = effectPrefab.Spawn(position);
                if (spawned != null && (effectKey == "SpikeDeath" || effectKey == "CoalSpikeDeath"))
                {
                    PlayMakerFSM spike = spawned.GetComponent<PlayMakerFSM>();
                    if (spike != null)
                    {
                        FSMUtility.SetFloat(spike, "Spike Direction", hero.cState.facingRight ? 0f : CounterThrowArcDegrees);
                    }
                }
            }
            // Configurable hit sounds (primary, plus an optional second that layers on top).
            string soundKey = WeaverCrestPlugin.DashExecHitSound != null ? WeaverCrestPlugin.DashExecHitSound.Value : "None";
            // Both sound keys are played one after the other, each at the same position.
            PlaySprintSelectedSound(soundKey, position);
            string soundKey2 = WeaverCrestPlugin.DashExecHitSound2 != null ? WeaverCrestPlugin.DashExecHitSound2.Value : "None";
            PlaySprintSelectedSound(soundKey2, position);
            // Damage flash on the hero (the same FSM a taken hit uses).
            if (hero.damageEffectFSM != null)
            {
                // The feedback setting is a comma-separated list of events sent to the hero's
                // damage effect FSM. Example: "A, B" sends "A" and then "B", and blank entries are
                // skipped. An empty value or "None" sends nothing.
                string feedback = SprintExecFeedbackEvent;
                if (!string.IsNullOrEmpty(feedback) && feedback != "None")
                {
                    string[] events = feedback.Split(',');
                    for (int i = 0; i < events.Length; i++)
                    {
                        string evt = events[i].Trim();
                        if (evt.Length == 0)
                        {
                            continue;
                        }
                        hero.damageEffectFSM.SendEventSafe(evt);
                    }
                }
            }
        }

        private IEnumerator PlaySprintExecutionSecondTap(Vector3 position)
        {
            // Waits 0.07 s in real time, which timeScale does not affect, and replays the bundle
            // only if the execution is still active and the hero still exists.
            yield return new WaitForSecondsRealtime(0.07f);
            if (sprintExecActive && hero != null)
            {
                PlaySprintExecutionHitBundle(position);
            }
        }

        /// <summary>
        /// Maps a config key to one of the hero's effect prefab fields. "MossDamage" is read
        /// through the reflected MossDamageEffectField and yields null when that field is missing
        /// or not a GameObject. Any other unmatched key returns null.
        /// </summary>
        private GameObject ResolveSprintHitEffectPrefab(string key)
        {
            if (hero == null)
            {
                return null;
            }
            switch (key)
            {
                case "StandardHealthHit": return hero.takeHitSingleEffectPrefab;
                case "DoubleHealthHit": return hero.takeHitDoubleEffectPrefab;
                case "DoubleBlackThread": return hero.takeHitDoubleBlackThreadEffectPrefab;
                case "DoubleFlame": return hero.takeHitDoubleFlameEffectPrefab;
                case "BlackHealthNullify": return hero.takeHitBlackHealthNullifyPrefab;
                case "MossDamage": return MossDamageEffectField == null ? null : MossDamageEffectField.GetValue(hero) as GameObject;
                case "SpikeDeath": return hero.spikeDeathPrefab;
                case "CoalSpikeDeath": return hero.coalSpikeDeathPrefab;
                case "AcidDeath": return hero.acidDeathPrefab;
                case "LavaDeath": return hero.lavaDeathPrefab;
                case "CoalDeath": return hero.coalDeathPrefab;
                case "ZapDeath": return hero.zapDeathPrefab;
                case "SinkDeath": return hero.sinkDeathPrefab;
                case "SteamDeath": return hero.steamDeathPrefab;
                case "HeroDeath": return hero.heroDeathPrefab;
                default: return null; // "None"
            }
        }
    }
}
