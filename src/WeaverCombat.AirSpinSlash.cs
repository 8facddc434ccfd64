/*
 * Runs an airborne spinning slash for the hero, plus two small helpers for the action value.
 * TryStartAirSpinSlash passes only when a long list of gates holds: the hero is airborne, the
 * cooldown is over, the minimum airborne time (tracked by UpdateAirSpinAirborneTimer) has passed,
 * there is ground clearance, and there is a usable slash damager. It then starts PlayAirSpinSlash.
 * That coroutine borrows the hero's nail-slash DamageEnemies, snapshots and overrides its fields,
 * and each unscaled frame drives the visuals, the motion and circle-overlap hit tests. It stops
 * when the duration runs out, the hero lands or the crest is unequipped. Its finally block
 * restores everything in a fixed order and then starts a timed sweep that reaps nearby silk
 * bundles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Adds a small amount of action value, read from HeartGrabLeapAnticFrameSeconds, at most
        /// once per 0.5 s of scaled time. Nothing is added while the value is already full (&gt;=
        /// 1), during link time or during an execution.
        /// </summary>
        internal void AwardGenericActionValue()
        {
            if (!IsWeaverEquipped() || linkTimeActive || executionActive ||
                weaverActionValue >= 1f || Time.time < nextGenericActionValueAward)
                return;
            // The next allowed time is stamped before adding, so repeated calls inside the window
            // return early. For example, a call at Time.time 10.2 sets it to 10.7, and a call at
            // 10.5 is ignored.
            nextGenericActionValueAward = Time.time + 0.5f;
            AddWeaverActionValue(HeartGrabLeapAnticFrameSeconds);
        }

        /// <summary>
        /// Tells whether a hit came from one of the Weaver moves that award action value by their
        /// own rule, so callers can keep those hits apart from generic ones. The checks run in
        /// order: a harpoon damager by name, the watched combo damager, the air spin, then the down
        /// dive.
        /// </summary>
        internal bool HasDefinedActionValueDamage(HitInstance hit)
        {
            GameObject source = hit.Source;
            if (source == null)
                return false;

            // Harpoon Skill graphs thrust damagers on/off directly; those hits
            // count as defined action-value damage.
            if (source.name.IndexOf("Harpoon", StringComparison.OrdinalIgnoreCase) >= 0 &&
                source.name.IndexOf("Damager", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // The watched damager counts only while a normal combo step is active. A leftover
            // watched damager with step 0 falls through to the later checks.
            DamageEnemies sourceDamager = source.GetComponent<DamageEnemies>();
            if (sourceDamager != null && sourceDamager == watchedDamager &&
                moveController.ActiveNormalStep > 0)
            {
                return true;
            }
            // During the air spin, hits are credited whether the game reports the hero itself or
            // the borrowed slash object as the source.
            if (airSpinActive && (source == hero.gameObject ||
                (airSpinDamageSlash != null && source == airSpinDamageSlash.gameObject)))
                return true;
            // The down dive also accepts any child of the hero, since its damage may come from
            // child objects.
            if (downDiveActive && (source == hero.gameObject || source.transform.IsChildOf(hero.transform)))
                return true;
            return false;
        }

        /// <summary>
        /// These properties read the config on every access, so a change takes effect on the next
        /// read. This includes mid-spin reads through GetAirSpinDuration.
        /// </summary>
        private static float AirSpinDuration => WeaverCrestPlugin.AirSpinDuration.Value;
        private static float AirSpinTargetHitInterval => WeaverCrestPlugin.AirSpinHitInterval.Value;
        private static float AirSpinMinimumGroundClearance => WeaverCrestPlugin.AirSpinClearance.Value;
        private static float AirSpinMinimumAirborneTime => WeaverCrestPlugin.AirSpinMinAirborneTime.Value;
        private static float AirSpinDamageMultiplier => WeaverCrestPlugin.AirSpinDamageMult.Value;
        /// <summary>
        /// The range scale is clamped to [0.6, 2]. A config value of 3 gives 2, so the blade radius
        /// becomes DownDiveBladeWidth * 2 and the visual radius 6.6.
        /// </summary>
        private static float AirSpinRangeScale => Mathf.Clamp(WeaverCrestPlugin.AirSpinRangeScale.Value, 0.6f, 2f);
        private static float AirSpinBladeRadius => DownDiveBladeWidth * AirSpinRangeScale;
        private static float AirSpinBladeVisualRadius => 3.3f * AirSpinRangeScale;
        private static float AirSpinKnockbackMagnitude => WeaverCrestPlugin.AirSpinKnockback.Value;
        private static float AirSpinContactDamageOff => WeaverCrestPlugin.AirSpinContactDamageOff.Value;
        private static float AirSpinSilkCollectWindow => WeaverCrestPlugin.AirSpinSilkCollectWindow.Value;

        /// <summary>
        /// Calls GetAirSpinFanSprite ahead of the first spin only for its side effect; the return
        /// value is discarded.
        /// </summary>
        internal void PrewarmAirSpinVisual()
        {
            GetAirSpinFanSprite();
        }

        internal bool IsAirSpinLockingActions()
        {
            return airSpinActive;
        }

        /// <summary>
        /// Returns false with no side effects unless every gate passes. On success the order
        /// matters: the combo is reset and watching is stopped, then the cooldown is stamped, then
        /// cast audio and volley fire, and PrepareAirSpinMotion runs before the coroutine takes its
        /// first step.
        /// </summary>
        internal bool TryStartAirSpinSlash(GlobalEnums.AttackDirection direction)
        {
            // Only the neutral attack direction starts the spin, and none of the other Weaver
            // moves may be active.
            if (!IsWeaverEquipped() || !WeaverProgression.AirSpinEarned ||
                direction != GlobalEnums.AttackDirection.normal ||
                hero == null ||
                hero.cState.onGround || executionActive || linkTimeActive || dashRushActive || airSpinActive ||
                downDiveActive || counterGuardActive || brutalSmashActive ||
                suppressAttackUntilRelease ||
                Time.unscaledTime < airSpinCooldownUntil || !HasAirSpinMinimumAirborneTime() ||
                !HasAirSpinGroundClearance() || !HasAirSpinDamageBackend())
                return false;

            ResetNormalCombo();
            StopWatching();
            // The cooldown uses unscaled time, so hit freezes and slow motion don't stretch it.
            airSpinCooldownUntil = Time.unscaledTime + AirSpinCooldown;
            PlayAirSpinCastVoices();
            PlayAirSpinChargeSfx();
            TryFireSilkBulletVolley();
            PrepareAirSpinMotion();
            // The handle is kept in airSpinRoutine, and the coroutine's finally block sets it back
            // to null.
            airSpinRoutine = StartCoroutine(PlayAirSpinSlash());
            return true;
        }

        /// <summary>
        /// The voice plays at once and again 0.1 s of real time later.
        /// </summary>
        private void PlayAirSpinCastVoices()
        {
            PlayChargedSlashVoice();
            StartCoroutine(PlayDelayedAirSpinVoice(0.1f));
        }

        private IEnumerator PlayDelayedAirSpinVoice(float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            // The delayed voice is skipped if the crest was unequipped or the hero is gone during
            // the wait.
            if (IsWeaverEquipped() && hero != null)
                PlayChargedSlashVoice();
        }

        /// <summary>
        /// Uses the same lookup as PrepareAirSpinDamageBackend, so this gate checks the very
        /// damager the spin will borrow.
        /// </summary>
        private bool HasAirSpinDamageBackend()
        {
            NailSlash slash = ResolveAirSpinSlash();
            return slash != null && slash.EnemyDamager != null;
        }

        /// <summary>
        /// Tracks, in unscaled time, when the hero last left the ground. Every grounded call clears
        /// the start time. The first airborne call after ground contact stamps it, and later
        /// airborne calls leave it unchanged. A missing hero resets the whole timer.
        /// </summary>
        private void UpdateAirSpinAirborneTimer()
        {
            if (hero == null)
            {
                ResetAirSpinAirborneTimer();
                return;
            }

            if (hero.cState.onGround)
            {
                airSpinHasBeenGrounded = true;
                airSpinWasGrounded = true;
                airSpinAirborneSince = -1f;
                return;
            }

            if (airSpinWasGrounded)
            {
                airSpinWasGrounded = false;
                airSpinAirborneSince = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Example: with a minimum of 0.2 and lift-off at 5.0 unscaled, a check at 5.15 fails and
        /// one at 5.2 passes. A zero or negative setting turns the check off. After a reset, the
        /// hero must touch the ground once before it can pass.
        /// </summary>
        private bool HasAirSpinMinimumAirborneTime()
        {
            if (AirSpinMinimumAirborneTime <= 0f)
                return true;
            if (!airSpinHasBeenGrounded || airSpinAirborneSince < 0f)
                return false;
            return Time.unscaledTime - airSpinAirborneSince >= AirSpinMinimumAirborneTime;
        }

        /// <summary>
        /// Setting wasGrounded to true makes the next airborne update stamp a fresh start time.
        /// Setting hasBeenGrounded to false still blocks the spin until ground is actually seen.
        /// </summary>
        private void ResetAirSpinAirborneTimer()
        {
            airSpinAirborneSince = -1f;
            airSpinWasGrounded = true;
            airSpinHasBeenGrounded = false;
        }

        /// <summary>
        /// Reads the hero's slash through reflection, preferring the normal slash field over the
        /// alternate one. It returns null if neither holds a NailSlash.
        /// </summary>
        private NailSlash ResolveAirSpinSlash()
        {
            NailSlash slash = NormalSlashField.GetValue(hero) as NailSlash;
            if (slash == null)
                slash = AlternateSlashField.GetValue(hero) as NailSlash;
            return slash;
        }

        /// <summary>
        /// Casts downward from the rigidbody position, or from the transform if there is no body,
        /// for AirSpinMinimumGroundClearance units. Any non-trigger collider in that distance that
        /// isn't part of the hero fails the check.
        /// </summary>
        private bool HasAirSpinGroundClearance()
        {
            Vector2 origin = heroBody != null ? (Vector2)heroBody.position : (Vector2)hero.transform.position;
            // If none of these layer names exist the mask is 0, and the cast then runs against all
            // layers instead of none.
            int mask = LayerMask.GetMask("Terrain", "Soft Terrain", "Hero Platform", "Platform");
            RaycastHit2D[] hits = mask != 0 ?
                Physics2D.RaycastAll(origin, Vector2.down, AirSpinMinimumGroundClearance, mask) :
                Physics2D.RaycastAll(origin, Vector2.down, AirSpinMinimumGroundClearance);
            for (int index = 0; index < hits.Length; index++)
            {
                Collider2D collider = hits[index].collider;
                if (collider != null && !collider.isTrigger && !collider.transform.IsChildOf(hero.transform))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Clears all per-spin collections and flags, then captures the clip name, the facing and
        /// the configured duration. GetAirSpinDuration is re-applied to that duration every frame.
        /// The loop advances in real time. The finally block runs when the loop exits or an
        /// exception propagates.
        /// </summary>
        private IEnumerator PlayAirSpinSlash()
        {
            airSpinActive = true;
            airSpinNextTargetHitTimes.Clear();
            airSpinTargetHitCounts.Clear();
            airSpinChargeTicks = 0;
            airSpinChargeHitIndices.Clear();
            airSpinSceneInteractions.Clear();
            airSpinLoggedFirstHit = false;
            airSpinLoggedFirstSceneHit = false;
            airSpinQueuedBounce = false;
            airSpinBounceResponders.Clear();
            airSpinNextHitFreezeTime = 0f;
            airSpinNextSceneFxTime = 0f;
            airSpinAdhesionTarget = null;
            EnsureAirSpinFeedbackPrefabs();
            string clipName = ResolveAirSpinClipName();
            bool facingRight = hero.cState.facingRight;
            float duration = AirSpinDuration;

            try
            {
                PrepareAirSpinDamageBackend(facingRight);
                BeginAirSpinSceneSweep();
                // The version token lets RestoreAirSpinAnimationControl release exactly this
                // acquisition. The flag tells it that a release is owed.
                airSpinAnimationControlVersion = AcquireWeaverAnimationControl();
                airSpinAnimationControlStopped = true;
                hero.cState.attacking = true;
                hero.cState.altAttack = false;
                hero.cState.attackCount++;
                // Setting the hero's attack cooldown to the duration plus 0.08 s stops a normal
                // attack from starting during the spin. The finally block sets it back to 0.08.
                AttackCooldownField.SetValue(hero, duration + 0.08f);

                PlayAirSpinClip(clipName);
                CreateAirSpinVisual();
                CreateAirSpinBody(facingRight);
                BeginAirSpinMotion();
                // Facing is read again because BeginAirSpinMotion runs after the first read. That
                // first value served only the damager direction and the body setup.
                facingRight = hero.cState.facingRight;
                ScanAirSpinParryWindow();

                float elapsed = 0f;
                while (elapsed < GetAirSpinDuration(duration) && IsWeaverEquipped() && hero != null)
                {
                    ScanAirSpinParryWindow();
                    // While time is almost frozen, for example during a hit freeze, the frame is
                    // skipped without advancing elapsed. Freezes therefore don't use up spin time,
                    // though parry scanning still runs.
                    if (Time.timeScale < AirSpinFreezePauseThreshold)
                    {
                        yield return null;
                        continue;
                    }
                    elapsed += Time.unscaledDeltaTime;

                    // The move ends as soon as the hero lands after a short grace period.
                    if (elapsed > 0.12f && hero.cState.onGround)
                        break;

                    // The clip is forced again if something else has replaced it mid-spin.
                    if (!IsAirSpinClipPlaying(clipName))
                        PlayAirSpinClip(clipName);
                    // The hero may turn only while the lunge isn't travelling.
                    if (!IsAirSpinLungeTravelling())
                        TurnDuringAirSpin();
                    facingRight = hero.cState.facingRight;
                    airSpinElapsed = elapsed;
                    // t is the progress fraction; elapsed 0.15 of a 0.3 duration gives 0.5.
                    float t = elapsed / GetAirSpinDuration(duration);
                    airSpinBladeAngle = GetAirSpinBladeAngle(elapsed, duration);

                    UpdateAirSpinVisual(t);
                    UpdateAirSpinBody(t, facingRight);
                    UpdateAirSpinSceneSweep();

                    // Damage starts only after CounterRiposteAnticFrameSeconds of elapsed time,
                    // while clash scanning runs from the first frame.
                    if (elapsed >= CounterRiposteAnticFrameSeconds)
                    {
                        bool damagedEnemy = ApplyAirSpinHits(facingRight, elapsed);
                        // A hit pause happens at most once per AirSpinHitFreezeMinGap of unscaled
                        // time. A missing config entry counts as enabled. Yielding FreezeMoment
                        // suspends the loop until the freeze ends.
                        if (damagedEnemy && Time.unscaledTime >= airSpinNextHitFreezeTime)
                        {
                            if (WeaverCrestPlugin.AirSpinHitPause == null ||
                                WeaverCrestPlugin.AirSpinHitPause.Value)
                            {
                                airSpinNextHitFreezeTime = Time.unscaledTime + AirSpinHitFreezeMinGap;
                                yield return GameManager.instance.FreezeMoment(0.0005f, AirSpinHitFreezeHold, 0.0005f, 0f);
                            }
                        }
                    }

                    yield return null;
                }
            }
            finally
            {
                // Cleanup order: sweep, motion, and the release of animation control all come
                // before EndAirSpinAnimation picks the follow-up clip. The damager is restored
                // before airSpinActive is cleared, which frees IsAirSpinLockingActions. The silk
                // sweep starts last.
                EndAirSpinSceneSweep();
                EndAirSpinMotion();
                RestoreAirSpinAnimationControl();
                EndAirSpinAnimation();
                DestroyAirSpinVisual();
                airSpinNextTargetHitTimes.Clear();
                airSpinTargetHitCounts.Clear();
                airSpinChargeTicks = 0;
                airSpinChargeHitIndices.Clear();
                airSpinSceneInteractions.Clear();
                airSpinAdhesionTarget = null;
                RestoreAirSpinDamageBackend();
                airSpinActive = false;
                airSpinRoutine = null;
                StartAirSpinSilkSweep();
                if (hero != null)
                {
                    hero.cState.attacking = false;
                    AttackCooldownField.SetValue(hero, 0.08f);
                }
            }
        }

        /// <summary>
        /// Borrows the hero's nail-slash DamageEnemies. DamageProfileStore.Restore runs first, so
        /// the snapshot records the state after that call. If there is no damager it returns early
        /// with the snapshot left null, so the restore later skips the field writes.
        /// </summary>
        private void PrepareAirSpinDamageBackend(bool facingRight)
        {
            airSpinDamageSlash = ResolveAirSpinSlash();
            airSpinDamageBackend = airSpinDamageSlash != null ? airSpinDamageSlash.EnemyDamager : null;
            airSpinDamageCollider = ResolveAirSpinDamageCollider(airSpinDamageSlash);
            if (airSpinDamageBackend == null)
                return;

            DamageProfileStore.Restore(airSpinDamageBackend);
            airSpinDamagerSnapshot = new AirSpinDamagerSnapshot();
            airSpinDamagerSnapshot.Damager = airSpinDamageBackend;
            airSpinDamagerSnapshot.AttackType = airSpinDamageBackend.attackType;
            airSpinDamagerSnapshot.UseNailDamage = airSpinDamageBackend.useNailDamage;
            airSpinDamagerSnapshot.NailDamageMultiplier = airSpinDamageBackend.nailDamageMultiplier;
            airSpinDamagerSnapshot.DamageDealt = airSpinDamageBackend.damageDealt;
            airSpinDamagerSnapshot.DamageMultiplier = airSpinDamageBackend.DamageMultiplier;
            airSpinDamagerSnapshot.MultiHitter = airSpinDamageBackend.multiHitter;
            airSpinDamagerSnapshot.StepsPerHit = airSpinDamageBackend.stepsPerHit;
            airSpinDamagerSnapshot.MagnitudeMultiplier = airSpinDamageBackend.magnitudeMult;
            airSpinDamagerSnapshot.IgnoreInvulnerable = airSpinDamageBackend.ignoreInvuln;
            airSpinDamagerSnapshot.ManualTrigger = airSpinDamageBackend.manualTrigger;
            airSpinDamagerSnapshot.HitOnceUntilEnd = airSpinDamageBackend.hitOnceUntilEnd;
            airSpinDamagerSnapshot.CanWeakHit = airSpinDamageBackend.canWeakHit;
            airSpinDamagerSnapshot.StunDamage = airSpinDamageBackend.stunDamage;
            // Swaps the hero's current-damager field to the borrowed damager and keeps the
            // previous value so it can be put back.
            airSpinPreviousCurrentDamager = CurrentDamagerField.GetValue(hero) as DamageEnemies;
            CurrentDamagerField.SetValue(hero, airSpinDamageBackend);

            // Sets fixed nail-based damage at multiplier 1, with zero magnitude and stun,
            // invulnerability ignored, and manual triggering.
            airSpinDamageBackend.ClearLists();
            airSpinDamageBackend.attackType = AttackTypes.Nail;
            airSpinDamageBackend.useNailDamage = true;
            airSpinDamageBackend.nailDamageMultiplier = 1f;
            airSpinDamageBackend.damageDealt = 0;
            airSpinDamageBackend.DamageMultiplier = 1f;
            airSpinDamageBackend.multiHitter = false;
            airSpinDamageBackend.stepsPerHit = 1;
            airSpinDamageBackend.magnitudeMult = 0f;
            airSpinDamageBackend.ignoreInvuln = true;
            airSpinDamageBackend.manualTrigger = true;
            airSpinDamageBackend.hitOnceUntilEnd = false;
            airSpinDamageBackend.canWeakHit = false;
            airSpinDamageBackend.stunDamage = 0f;
            // Direction is 0 when facing right; otherwise it is CounterThrowArcDegrees.
            airSpinDamageBackend.SetDirection(facingRight ? 0f : CounterThrowArcDegrees);
        }

        /// <summary>
        /// Looks for a collider on the slash object first, then in its children, including inactive
        /// ones. The result is excluded from the spin's own overlap queries.
        /// </summary>
        private static Collider2D ResolveAirSpinDamageCollider(NailSlash slash)
        {
            if (slash == null)
                return null;
            Collider2D collider = slash.GetComponent<Collider2D>();
            if (collider == null)
                collider = slash.GetComponentInChildren<Collider2D>(true);
            return collider;
        }

        /// <summary>
        /// Writes every snapshotted field back and clears the hit lists. It restores the hero's
        /// current damager to the saved value, which may be null, then drops all borrowed
        /// references.
        /// </summary>
        private void RestoreAirSpinDamageBackend()
        {
            if (airSpinDamagerSnapshot != null && airSpinDamagerSnapshot.Damager != null)
            {
                DamageEnemies damager = airSpinDamagerSnapshot.Damager;
                damager.attackType = airSpinDamagerSnapshot.AttackType;
                damager.useNailDamage = airSpinDamagerSnapshot.UseNailDamage;
                damager.nailDamageMultiplier = airSpinDamagerSnapshot.NailDamageMultiplier;
                damager.damageDealt = airSpinDamagerSnapshot.DamageDealt;
                damager.DamageMultiplier = airSpinDamagerSnapshot.DamageMultiplier;
                damager.multiHitter = airSpinDamagerSnapshot.MultiHitter;
                damager.stepsPerHit = airSpinDamagerSnapshot.StepsPerHit;
                damager.magnitudeMult = airSpinDamagerSnapshot.MagnitudeMultiplier;
                damager.ignoreInvuln = airSpinDamagerSnapshot.IgnoreInvulnerable;
                damager.manualTrigger = airSpinDamagerSnapshot.ManualTrigger;
                damager.hitOnceUntilEnd = airSpinDamagerSnapshot.HitOnceUntilEnd;
                damager.canWeakHit = airSpinDamagerSnapshot.CanWeakHit;
                damager.stunDamage = airSpinDamagerSnapshot.StunDamage;
                damager.ClearLists();
            }

            if (hero != null)
                CurrentDamagerField.SetValue(hero, airSpinPreviousCurrentDamager);

            airSpinPreviousCurrentDamager = null;
            airSpinDamagerSnapshot = null;
            airSpinDamageBackend = null;
            airSpinDamageSlash = null;
            airSpinDamageCollider = null;
        }

        /// <summary>
        /// Releases animation control only if the spin acquired it, then resets the token to -1.
        /// </summary>
        private void RestoreAirSpinAnimationControl()
        {
            if (airSpinAnimationControlStopped && hero != null)
                ReleaseWeaverAnimationControl(airSpinAnimationControlVersion);

            airSpinAnimationControlVersion = -1;
            airSpinAnimationControlStopped = false;
        }

        /// <summary>
        /// In the air, the recovery clip is tried first. Otherwise it forces Idle or Airborne, but
        /// only if that clip exists.
        /// </summary>
        private void EndAirSpinAnimation()
        {
            if (hero == null || hero.AnimCtrl == null)
                return;

            if (!hero.cState.onGround && TryPlayAirSpinRecoveryClip())
                return;

            string clipName = hero.cState.onGround ? "Idle" : "Airborne";
            if (hero.AnimCtrl.GetClip(clipName) != null)
                hero.AnimCtrl.PlayClipForced(clipName);
        }

        /// <summary>
        /// Plays AirSpinRecoveryClip from AirSpinRecoveryFrame. The clip needs more frames than
        /// that index, or the method returns false.
        /// </summary>
        private bool TryPlayAirSpinRecoveryClip()
        {
            tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
            tk2dSpriteAnimationClip clip = animator != null ?
                animator.GetClipByName(AirSpinRecoveryClip) : null;
            if (clip == null || clip.frames == null || clip.frames.Length <= AirSpinRecoveryFrame)
                return false;

            animator.PlayFromFrame(clip, AirSpinRecoveryFrame);
            return true;
        }

        /// <summary>
        /// Picks the first candidate clip the hero's controller has. Logging happens once per
        /// component through airSpinClipLogged. The "Jump" fallback isn't checked for existence.
        /// </summary>
        private string ResolveAirSpinClipName()
        {
            string[] candidates = new string[] {
                AirSpinRecoveryClip,
                "Walljump Somersault",
                "DownSpikeBounce 2",
                "Recoil Twirl"
            };
            for (int index = 0; index < candidates.Length; index++)
            {
                if (hero.AnimCtrl != null && hero.AnimCtrl.GetClip(candidates[index]) != null)
                {
                    if (!airSpinClipLogged)
                    {
                        airSpinClipLogged = true;
                        WeaverCrestPlugin.ModLog.LogInfo("Air spin slash: using Hornet clip '" + candidates[index] + "'.");
                    }
                    return candidates[index];
                }
            }

            if (!airSpinClipLogged)
            {
                airSpinClipLogged = true;
                LogAirSpinClipCandidates();
                WeaverCrestPlugin.ModLog.LogWarning("Air spin slash: no bounce/twirl clip found; falling back to 'Jump'.");
            }
            return "Jump";
        }

        /// <summary>
        /// Diagnostic only: logs each library clip whose lowercase name contains twirl, bounce,
        /// somersault or flip.
        /// </summary>
        private void LogAirSpinClipCandidates()
        {
            tk2dSpriteAnimator animator = hero != null ? hero.GetComponent<tk2dSpriteAnimator>() : null;
            if (animator == null || animator.Library == null || animator.Library.clips == null)
                return;

            for (int index = 0; index < animator.Library.clips.Length; index++)
            {
                tk2dSpriteAnimationClip clip = animator.Library.clips[index];
                if (clip == null || string.IsNullOrEmpty(clip.name))
                    continue;
                string lower = clip.name.ToLowerInvariant();
                if (lower.IndexOf("twirl", StringComparison.Ordinal) >= 0 ||
                    lower.IndexOf("bounce", StringComparison.Ordinal) >= 0 ||
                    lower.IndexOf("somersault", StringComparison.Ordinal) >= 0 ||
                    lower.IndexOf("flip", StringComparison.Ordinal) >= 0)
                    WeaverCrestPlugin.ModLog.LogInfo("Air spin slash candidate hero clip: '" + clip.name + "'.");
            }
        }

        private void PlayAirSpinClip(string clipName)
        {
            if (hero != null && hero.AnimCtrl != null && !string.IsNullOrEmpty(clipName))
                hero.AnimCtrl.PlayClipForced(clipName);
        }

        private bool IsAirSpinClipPlaying(string clipName)
        {
            tk2dSpriteAnimator animator = hero != null ? hero.GetComponent<tk2dSpriteAnimator>() : null;
            return animator != null && !string.IsNullOrEmpty(clipName) && animator.IsPlaying(clipName);
        }

        /// <summary>
        /// One hit pass. The circle of blade radius plus 0.85 is a broad phase, and
        /// IsColliderInsideAirSpinBlade does the exact test. Each collider gets the first outcome
        /// that applies: skip charmed sources, skip non-enemy silk attacks, tink shield carriers,
        /// bounce hazards, reflect projectiles (lunge) or clash them (no lunge), clash attacks,
        /// damage enemies, or fall back to a scene interaction. Returns true if any enemy took
        /// damage.
        /// </summary>
        private bool ApplyAirSpinHits(bool facingRight, float attackElapsed)
        {
            bool damagedEnemy = false;
            Vector2 centre = hero != null ? (Vector2)hero.transform.position : Vector2.zero;
            float radius = AirSpinBladeRadius + 0.85f;
            Collider2D[] colliders = WeaverAttackQueries.OverlapCircleAll(
                centre,
                radius,
                Physics2D.DefaultRaycastLayers,
                float.NegativeInfinity,
                float.PositiveInfinity,
                "ApplyAirSpinHits");
            // Instance IDs of HealthManagers already tried in this pass. An enemy with several
            // colliders is hit at most once per pass.
            HashSet<int> checkedTargets = new HashSet<int>();

            for (int index = 0; index < colliders.Length; index++)
            {
                Collider2D collider = colliders[index];
                if (!IsAirSpinColliderEligible(collider))
                    continue;

                bool looksLikeEnemy = collider.GetComponentInParent<HealthManager>() != null;
                if (!IsColliderInsideAirSpinBlade(collider, centre, looksLikeEnemy))
                    continue;

                if (WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
                    continue;

                if (!looksLikeEnemy && IsMotherSilkAttack(collider))
                    continue;

                if (IsSethShieldCarrier(collider))
                {
                    TryTinkAirSpinTerrain(collider, centre);
                    continue;
                }
                if (TryBounceAirSpinHazard(collider, centre))
                    continue;
                if (airSpinLunge && TryReflectWeaverProjectile(collider, centre, "Air spin"))
                    continue;
                if (!airSpinLunge && TryClashAirSpinProjectile(collider, centre))
                    continue;
                if (TryAirSpinClashAttack(collider, centre))
                    continue;

                HealthManager target;
                if (TryGetWeaverAttackTarget(collider, out target))
                {
                    AirSpinDamageOutcome outcome = TryApplyAirSpinDamage(collider, target, centre, facingRight, attackElapsed, checkedTargets);
                    if (outcome == AirSpinDamageOutcome.Damaged)
                    {
                        damagedEnemy = true;
                        OnAirSpinEnemyDamaged();
                    }
                    else if (outcome == AirSpinDamageOutcome.Blocked && !airSpinQueuedBounce &&
                        IsColliderBelowAirSpinCentre(collider, centre) && collider.GetComponentInParent<NonBouncer>() == null)
                    {
                        airSpinQueuedBounce = true;
                        airSpinHoverActive = false;
                        hero.StartDownspikeInvulnerability();
                        hero.DownspikeBounce(false, null);
                    }
                    continue;
                }

                TryApplyAirSpinSceneInteraction(collider, centre);
            }

            return damagedEnemy;
        }

        /// <summary>
        /// Runs every frame from the start, including frozen frames and the startup delay, so
        /// projectile and attack clashes register before damage begins. It passes true for the
        /// enemy flag of the blade test.
        /// </summary>
        private void ScanAirSpinParryWindow()
        {
            if (!airSpinActive || hero == null)
                return;
            Vector2 centre = hero.transform.position;
            Collider2D[] colliders = WeaverAttackQueries.OverlapCircleAll(
                centre,
                AirSpinBladeRadius + 0.85f,
                Physics2D.DefaultRaycastLayers,
                float.NegativeInfinity,
                float.PositiveInfinity,
                "ScanAirSpinParryWindow");
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider2D collider = colliders[index];
                if (!IsAirSpinColliderEligible(collider) || !IsColliderInsideAirSpinBlade(collider, centre, true))
                    continue;
                if (!airSpinLunge && TryClashAirSpinProjectile(collider, centre))
                    continue;
                TryAirSpinClashAttack(collider, centre);
            }
        }

        /// <summary>
        /// Excludes disabled or inactive colliders, the hero's own, and the spin's own damage,
        /// sweep and bounce colliders. It also excludes anything off the contact layers or off the
        /// hero plane.
        /// </summary>
        private bool IsAirSpinColliderEligible(Collider2D collider)
        {
            return hero != null && collider != null && collider.enabled && collider.gameObject.activeInHierarchy &&
                !collider.transform.IsChildOf(hero.transform) && collider != airSpinDamageCollider &&
                collider != airSpinSweepCollider && collider != airSpinBounceCollider &&
                IsAirSpinContactLayer(collider.gameObject) && Extensions.IsOnHeroPlane(collider.transform);
        }

        /// <summary>
        /// Applies at most one hit per target per pass and one per AirSpinTargetHitInterval of
        /// elapsed time. With an interval of 0.1, a hit at 0.20 allows the next at 0.30. The next
        /// time is stamped whatever the response. hitIndex counts successful hits on this target
        /// and feeds BuildAirSpinHit and GrantAirSpinSilk.
        /// </summary>
        private AirSpinDamageOutcome TryApplyAirSpinDamage(
            Collider2D collider, HealthManager target, Vector2 centre, bool facingRight,
            float attackElapsed, HashSet<int> checkedTargets)
        {
            if (airSpinDamageBackend == null || target == null)
                return AirSpinDamageOutcome.None;

            int targetId = target.GetInstanceID();
            if (!IsWeaverAttackTargetEligible(target) || !checkedTargets.Add(targetId) ||
                !IsTargetInsideAirSpinBlade(target, centre))
                return AirSpinDamageOutcome.None;

            float nextHitTime;
            if (airSpinNextTargetHitTimes.TryGetValue(targetId, out nextHitTime) && attackElapsed < nextHitTime)
                return AirSpinDamageOutcome.None;

            bool defenceBlocked;
            float direction = ResolveAirSpinHitDirection(target, collider, centre, facingRight, out defenceBlocked);
            int hitIndex;
            if (!airSpinTargetHitCounts.TryGetValue(targetId, out hitIndex))
                hitIndex = 0;

            HitInstance hit = BuildAirSpinHit(direction, hitIndex);
            // Contact damage from the target is suppressed before the hit lands.
            SuppressAirSpinContactDamage(target, collider);
            IHitResponder.HitResponse result = target.Hit(hit);
            airSpinNextTargetHitTimes[targetId] = attackElapsed + AirSpinTargetHitInterval;

            IHitResponder.Response response = (IHitResponder.Response)result;
            if (!airSpinLoggedFirstHit)
            {
                airSpinLoggedFirstHit = true;
                WeaverCrestPlugin.ModLog.LogInfo("Air spin slash hit '" + target.gameObject.name +
                    "' (response=" + response + ", precheckBlocked=" + defenceBlocked + ").");
            }

            if (response == IHitResponder.Response.HitSuccessful)
            {
                // At most 3 charge ticks per spin, each needing a new hitIndex. First hits on two
                // different targets share index 0, so they give one tick, worth 0.01 action value.
                if (airSpinChargeTicks < 3 &&
                    airSpinChargeHitIndices.Add(hitIndex))
                {
                    airSpinChargeTicks++;
                    AddWeaverActionValue(0.01f);
                }
                GrantAirSpinSilk(target, hitIndex);
                airSpinTargetHitCounts[targetId] = hitIndex + 1;
                ApplyAirSpinTargetAdhesion(target, collider);
                return AirSpinDamageOutcome.Damaged;
            }
            // A GeneralDamage response is reported as Blocked, which the caller uses to decide on
            // a bounce.
            if (response == IHitResponder.Response.GeneralDamage)
                return AirSpinDamageOutcome.Blocked;
            return AirSpinDamageOutcome.None;
        }

        /// <summary>
        /// Restarts any running sweep instead of stacking a second one. It is skipped when the
        /// window is &lt;= 0 or the behaviour is inactive, since coroutines can't start then.
        /// </summary>
        private void StartAirSpinSilkSweep()
        {
            if (AirSpinSilkCollectWindow <= 0f || !isActiveAndEnabled)
                return;
            if (airSpinSilkSweepRoutine != null)
                StopCoroutine(airSpinSilkSweepRoutine);
            airSpinSilkSweepRoutine = StartCoroutine(SweepAirSpinSilkBundles(AirSpinSilkCollectWindow));
        }

        /// <summary>
        /// Sweeps every 0.05 s of real time for the given window, so 0.5 s gives 10 sweeps. elapsed
        /// counts steps, not measured time. It uses an unfiltered overlap and the non-enemy blade
        /// test.
        /// </summary>
        private IEnumerator SweepAirSpinSilkBundles(float seconds)
        {
            const float interval = 0.05f;
            float elapsed = 0f;
            while (elapsed < seconds && hero != null)
            {
                Vector2 centre = hero.transform.position;
                Collider2D[] hits = Physics2D.OverlapCircleAll(centre, AirSpinBladeRadius + 0.85f);
                foreach (Collider2D hit in hits)
                {
                    if (!IsAirSpinColliderEligible(hit) ||
                        !IsColliderInsideAirSpinBlade(hit, centre, false))
                        continue;
                    TryCollectAirSpinSilkBundle(hit);
                }
                elapsed += interval;
                yield return new WaitForSecondsRealtime(interval);
            }
            airSpinSilkSweepRoutine = null;
        }

        /// <summary>
        /// Treats a collider as a silk bundle only if its nearest parent FSM is in the
        /// "Collectable" state and defines both "Collectable" and "Get Silk". It returns the object
        /// that owns that FSM.
        /// </summary>
        private static GameObject FindCollectableSilkBundle(Collider2D collider)
        {
            PlayMakerFSM fsm = collider.GetComponentInParent<PlayMakerFSM>();
            if (fsm == null || fsm.Fsm == null)
                return null;
            if (fsm.ActiveStateName != "Collectable")
                return null;
            HutongGames.PlayMaker.FsmState[] states = fsm.FsmStates;
            if (states == null)
                return null;
            bool hasCollectable = false;
            bool hasGetSilk = false;
            for (int index = 0; index < states.Length; index++)
            {
                if (states[index] == null)
                    continue;
                if (states[index].Name == "Collectable")
                    hasCollectable = true;
                else if (states[index].Name == "Get Silk")
                    hasGetSilk = true;
            }
            if (!hasCollectable || !hasGetSilk)
                return null;
            return fsm.gameObject;
        }

        /// <summary>
        /// Sends REAP only when the Collectable state has a REAP transition to Reap. Otherwise it
        /// returns false and sends nothing.
        /// </summary>
        private static bool TryCollectAirSpinSilkBundle(Collider2D collider)
        {
            GameObject bundle = FindCollectableSilkBundle(collider);
            if (bundle == null)
                return false;

            PlayMakerFSM fsm = bundle.GetComponent<PlayMakerFSM>();
            HutongGames.PlayMaker.FsmState state = fsm.Fsm.GetState("Collectable");
            foreach (HutongGames.PlayMaker.FsmTransition transition in state.Transitions)
            {
                if (transition.EventName != "REAP" || transition.ToState != "Reap")
                    continue;
                fsm.SendEvent("REAP");
                return true;
            }
            return false;
        }

    }
}
