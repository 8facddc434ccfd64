/*
 * Holds two sets of combat helpers: one for dash collisions, and one for the downward dive attack
 * taken in mid-air. For the dash, it deduplicates clashes and scene hits, builds the dash hit,
 * works out the range scale, and pins the hero's motion each frame. For the dive,
 * TryStartWeaverDownDive checks the gates, sets the cooldown and starts the dive coroutine. The
 * straight-dive coroutine marks downDiveActive and takes animation control, then does a wind-up
 * rise, a faster and faster fall while scanning, and one of three outcomes. Its finally block
 * releases the shared state. CancelDownDive does the same cleanup for a dive that is interrupted.
 * Cubic curves shape the exit arcs that BeginDownDiveEnemyExit and BeginDownDiveSideRecoil set up.
 */
using System.Collections;
using System.Collections.Generic;
using GlobalEnums;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Clashes with a colliding hazard only if it has a DamageHero in its parents that is active
    /// and can clash-tink. Because of short-circuiting, the object's instance id goes into
    /// dashCollisionSceneInteractions only after those checks pass. A second contact with the same
    /// object then fails the Add and returns false, so each hazard clashes at most once until that
    /// set is cleared.
    /// </summary>
    private bool TryDashCollisionClashAttack(Collider2D collider, Vector2 origin)
    {
        var damageHero = collider.GetComponentInParent<DamageHero>();
        if (damageHero == null || !damageHero.canClashTink || !damageHero.isActiveAndEnabled ||
            !dashCollisionSceneInteractions.Add(damageHero.gameObject.GetInstanceID()))
        {
            return false;
        }

        return TryParryWeaverAttack(collider, origin);
    }
    /// <summary>
    /// Shares dashCollisionSceneInteractions with the clash path, so one object already handled by
    /// either path is not processed again.
    /// </summary>
    private bool TryApplyDashCollisionSceneInteraction(Collider2D collider, Vector2 origin, float direction)
    {
        return TryApplyWeaverBladeSceneInteraction(collider, origin, BuildDashCollisionHit(direction), dashCollisionSceneInteractions);
    }
    /// <summary>
    /// Returns 1 unless the dash charge is full and the plugin's range setting exists. The Max
    /// keeps a configured value from shrinking the range: 0.8 gives 1, and 1.5 gives 1.5.
    /// </summary>
    private float DashCollisionRangeScale
    {
        get
        {
            if (!WeaverDashChargePolicy.IsFullCharge(dashCollisionChargeMultiplier) ||
                WeaverCrestPlugin.DashChargeRangeScale == null)
            {
                return 1f;
            }

            return Mathf.Max(1f, WeaverCrestPlugin.DashChargeRangeScale.Value);
        }
    }
    /// <summary>
    /// Direction is 0 when dashing right (positive direction) and CounterThrowArcDegrees otherwise.
    /// Damage is the nail damage floored at 1, scaled by dashCollisionChargeMultiplier through
    /// Multiplier.
    /// </summary>
    private HitInstance BuildDashCollisionHit(float direction)
    {
        return new HitInstance
        {
            Source = hero.gameObject,
            IsFirstHit = true,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            IsUsingNeedleDamageMult = true,
            DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
            DamageDealt = Mathf.Max(1, PlayerData.instance.nailDamage),
            Direction = direction > 0f ? 0f : CounterThrowArcDegrees,
            MagnitudeMultiplier = 0.75f,
            Multiplier = dashCollisionChargeMultiplier,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Standard,
            SilkGeneration = HitSilkGeneration.Full,
            IsHeroDamage = true,
            IsNailTag = true,
            NonLethal = false
        };
    }
    /// <summary>
    /// Compares against unscaled time, so slow motion neither lengthens nor shortens the
    /// invulnerable window.
    /// </summary>
    internal bool HasDashCollisionInvulnerability()
    {
        return Time.unscaledTime < dashCollisionInvulnerableUntil;
    }
    /// <summary>
    /// Called repeatedly while dash-collision motion is active, to override physics with the
    /// desired horizontal speed.
    /// </summary>
    private void MaintainDashCollisionMotion()
    {
        if (!dashCollisionMotionActive || heroBody == null)
        {
            return;
        }

        // If the runtime state is no longer valid, the motion is torn down instead of being
        // applied to a hero in a bad state.
        if (!IsDashCollisionRuntimeValid())
        {
            ResetDashCollisionMotion(true);
            return;
        }

        if (dashCollisionLockVerticalMotion)
        {
            // Snaps Y back only when drift passes 0.002 units, so the body position is not
            // rewritten on every tiny float difference. Vertical velocity is then zeroed to hold
            // the locked height.
            if (Mathf.Abs(heroBody.position.y - dashCollisionLockedY) > 0.002f)
            {
                heroBody.position = new Vector2(heroBody.position.x, dashCollisionLockedY);
            }
            heroBody.linearVelocity = new Vector2(dashCollisionDesiredVelocityX, 0f);
        }
        else
        {
            // Without the lock, gravity and other vertical forces keep their Y velocity, and only
            // X is forced.
            heroBody.linearVelocity = new Vector2(dashCollisionDesiredVelocityX, heroBody.linearVelocity.y);
        }
    }
    private void EndWeaverDashSkid()
    {
        dashCollisionSkidding = false;
        if (dashCollisionSkidDust != null)
        {
            dashCollisionSkidDust.Stop();
        }
        // Drops the reference after stopping, so a later skid starts with no stale particle
        // system.
        dashCollisionSkidDust = null;
    }
    private void ReleaseWeaverDashSkidForJump()
    {
        // WasPressed is true only on the frame the jump is pressed, so holding jump does not
        // cancel the skid again.
        if (dashCollisionSkidding && input != null && input.inputActions.Jump.WasPressed)
        {
            CancelWeaverSprintSlash();
        }
    }
    /// <summary>
    /// These wrappers read the plugin's config entries on every access, so changes to the settings
    /// apply to the next frame or dive without a restart.
    /// </summary>
    private static float DownDivePauseDuration => WeaverCrestPlugin.DownDivePause.Value;
    private static float DownDiveWindUpRiseDistance => WeaverCrestPlugin.DownDiveWindUpRise.Value;
    private static float DownDiveDamageMult => WeaverCrestPlugin.DownDiveDamage.Value;
    private static float DownDiveVisualOffsetX => WeaverCrestPlugin.DownDiveOffsetX.Value;
    private static float DownDiveVisualOffsetY => WeaverCrestPlugin.DownDiveOffsetY.Value;
    private static float DownDiveVisualScale => WeaverCrestPlugin.DownDiveScale.Value;
    private static float DownDiveVisualStretchX => WeaverCrestPlugin.DownDiveStretchX.Value;
    private static float DownDiveVisualStretchY => WeaverCrestPlugin.DownDiveStretchY.Value;
    private static float DownDiveVisualRotation => WeaverCrestPlugin.DownDiveRotation.Value;
    private static float DownDiveBlackLayerScale => WeaverCrestPlugin.DownDiveBlackLayerScale.Value;
    private static float DownDiveBlackLayerOffsetX => WeaverCrestPlugin.DownDiveBlackLayerOffsetX.Value;
    private static float DownDiveBlackLayerOffsetY => WeaverCrestPlugin.DownDiveBlackLayerOffsetY.Value;
    /// <summary>
    /// The dive is refused on the ground, during any other special move or scene cleanup, while an
    /// attack is held waiting for release, or before the cooldown ends. A false return leaves the
    /// caller to handle the down attack itself.
    /// </summary>
    internal bool TryStartWeaverDownDive(GlobalEnums.AttackDirection direction)
    {
        if (!IsWeaverEquipped() || direction != GlobalEnums.AttackDirection.downward || hero == null ||
            heroBody == null || hero.cState.onGround || executionActive || linkTimeActive || dashRushActive ||
            sprintExecActive || brutalSmashActive || phantomDiveActive || crossSlashSkillActive ||
            weaverBackstepActive || sceneTransitionCleanupInProgress || airSpinActive || downDiveActive ||
            counterGuardActive || suppressAttackUntilRelease || Time.unscaledTime < downDiveCooldownUntil)
        {
            return false;
        }

        // The normal combo and watching state are reset before the cooldown is stamped. The
        // cooldown is set at start, not at the end, so a second press during the dive is also
        // blocked by the cooldown check.
        ResetNormalCombo();
        StopWatching();
        downDiveCooldownUntil = Time.unscaledTime + DownDiveCooldown;
        // The Coroutine handle is kept so CancelDownDive can stop this exact routine.
        downDiveRoutine = StartCoroutine(PlayWeaverDownDive());
        return true;
    }
    /// <summary>
    /// Takes any downward attack while Weaver is equipped, so the normal down attack never plays
    /// when the dive is unavailable. It returns true every time it gets past the first check.
    /// </summary>
    internal bool SwallowUnavailableDownAttack(GlobalEnums.AttackDirection direction)
    {
        if (direction != GlobalEnums.AttackDirection.downward || !IsWeaverEquipped() || hero == null)
        {
            return false;
        }
        // Throttles the diagnostic log to one line per second of unscaled time, however often the
        // down attack is pressed.
        if (Time.unscaledTime >= nextSwallowedDownAttackLog)
        {
            nextSwallowedDownAttackLog = Time.unscaledTime + 1f;
            WeaverCrestPlugin.ModLog.LogInfo("Down attack swallowed (dive unavailable): onGround=" + hero.cState.onGround
                + " backstep=" + weaverBackstepActive + " airSpin=" + airSpinActive + " dive=" + downDiveActive
                + " cooldown=" + (Time.unscaledTime < downDiveCooldownUntil) + ".");
        }
        return true;
    }
    /// <summary>
    /// A cubic Bezier from the origin through two control points, mirrored horizontally by
    /// direction (1 or -1). With t=0.5 and direction 1, the weights are 0.125, 0.375, 0.375 and
    /// 0.125, which gives (2.375, -4.775): a swoop down and forward that ends 3.4 units below the
    /// start.
    /// </summary>
    private static Vector2 EvaluateDownDiveSwingPosition(float t, float direction)
    {
        Vector2 start = Vector2.zero;
        var firstControl = new Vector2(0.2f * direction, -4.2f);
        var secondControl = new Vector2(3.8f * direction, -7.4f);
        var end = new Vector2(7f * direction, -3.4f);
        float remaining = 1f - t;
        return remaining * remaining * remaining * start
            + 3f * remaining * remaining * t * firstControl
            + 3f * remaining * t * t * secondControl
            + t * t * t * end;
    }
    /// <summary>
    /// The same cubic form, but it rises: it goes from the origin to (3.8 times direction, 3.6),
    /// leaving up and forward over the struck enemy.
    /// </summary>
    private static Vector2 EvaluateDownDiveEnemyExitPosition(float t, float direction)
    {
        Vector2 start = Vector2.zero;
        var firstControl = new Vector2(0.5f * direction, 0.3f);
        var secondControl = new Vector2(2.4f * direction, 2.6f);
        var end = new Vector2(3.8f * direction, 3.6f);
        float remaining = 1f - t;
        return remaining * remaining * remaining * start
            + 3f * remaining * remaining * t * firstControl
            + 3f * remaining * t * t * secondControl
            + t * t * t * end;
    }
    /// <summary>
    /// SmoothStep eases in and out over a straight move opposite to direction. At t=0.5 the hero
    /// has gone back half of DashCollisionRecoilDistanceValue, with no vertical change.
    /// </summary>
    private static Vector2 EvaluateDownDiveSideRecoilPosition(float t, float direction)
    {
        float eased = Mathf.SmoothStep(0f, 1f, t);
        return new Vector2(-direction * DashCollisionRecoilDistanceValue * eased, 0f);
    }
    /// <summary>
    /// The derivative of the swing curve in EvaluateDownDiveSwingPosition, with the same control
    /// points. Both must change together, or contact classification will stop matching the path
    /// that is drawn.
    /// </summary>
    private static Vector2 EvaluateDownDiveSwingTangent(float t, float direction)
    {
        Vector2 start = Vector2.zero;
        var firstControl = new Vector2(0.2f * direction, -4.2f);
        var secondControl = new Vector2(3.8f * direction, -7.4f);
        var end = new Vector2(7f * direction, -3.4f);
        float remaining = 1f - t;
        return 3f * remaining * remaining * (firstControl - start)
            + 6f * remaining * t * (secondControl - firstControl)
            + 3f * t * t * (end - secondControl);
    }
    /// <summary>
    /// Treats a contact as horizontal when the swing tangent points more sideways than vertically.
    /// At t=0 the tangent is (0.6, -12.6), which is vertical. At t=0.5 it is (7.95, -4.95), which
    /// is horizontal. At t=1 it is (9.6, 12), which is vertical again.
    /// </summary>
    private bool IsDownDiveHorizontalContact()
    {
        float progress = Mathf.Clamp01(downDiveSwingElapsed / DownDiveSwingDuration);
        Vector2 tangent = EvaluateDownDiveSwingTangent(progress, downDiveSwingDirection);
        return Mathf.Abs(tangent.x) >= Mathf.Abs(tangent.y);
    }
    private void BeginDownDiveEnemyExit(float enemyTop, float direction)
    {
        if (heroBody == null)
        {
            return;
        }

        // Places the hero's lowest solid collider 0.05 above the enemy's top. For example, with
        // enemyTop 4 and a bottom offset of 0.8, the anchor Y is 4.85.
        float bottomOffset = ResolveDownDiveHeroBottomOffset();
        var anchor = new Vector2(heroBody.position.x, enemyTop + bottomOffset + 0.05f);
        hero.StartDownspikeInvulnerabilityLong();
        // The body and the transform are both set, so they agree right away instead of waiting for
        // the next physics sync.
        heroBody.position = anchor;
        hero.transform.position = anchor;
        // The start position and the zeroed elapsed time are the origin and clock for the exit
        // curve. The flags choose the enemy-exit path and clear side recoil.
        downDiveSwingStartPosition = anchor;
        downDiveSwingElapsed = 0f;
        downDiveSwingDirection = direction;
        downDiveEnemyExitActive = true;
        downDiveSideRecoilActive = false;
        downDiveSwingMotionActive = true;
        WeaverCrestPlugin.ModLog.LogInfo("Down dive enemy exit started from target top: enemyTop=" + enemyTop.ToString("0.00")
            + ", anchorY=" + anchor.y.ToString("0.00") + ".");
    }
    private void BeginDownDiveSideRecoil(float direction)
    {
        if (heroBody == null)
        {
            return;
        }

        // The recoil starts from the current body position rather than from a snapped anchor,
        // since the contact came from the side.
        hero.StartDownspikeInvulnerabilityLong();
        downDiveSwingStartPosition = heroBody.position;
        downDiveSwingElapsed = 0f;
        downDiveSwingDirection = direction;
        downDiveEnemyExitActive = false;
        downDiveSideRecoilActive = true;
        downDiveSwingMotionActive = true;
        // A horizontal contact is also recorded as the first normal combo hit, through the move
        // controller and the combo clock.
        moveController.ConfirmDashAsNormalOne(normalComboClock, 0.15f);
        WeaverCrestPlugin.ModLog.LogInfo("Down dive horizontal enemy contact: using dash-style recoil and confirming normal one.");
    }
    /// <summary>
    /// Measures how far the body pivot sits above the lowest enabled, non-trigger, active collider
    /// under the hero. For example, a pivot at 10 with a lowest bottom of 9.2 gives 0.8. The result
    /// is clamped to 0.5–2, and 1 is the fallback when there is no hero or no solid collider.
    /// </summary>
    private float ResolveDownDiveHeroBottomOffset()
    {
        if (hero == null || heroBody == null)
        {
            return 1f;
        }

        float lowestBottom = float.PositiveInfinity;
        foreach (var collider in hero.GetComponentsInChildren<Collider2D>(false))
        {
            if (collider != null && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy)
            {
                lowestBottom = Mathf.Min(lowestBottom, collider.bounds.min.y);
            }
        }
        if (!float.IsPositiveInfinity(lowestBottom))
        {
            return Mathf.Clamp(heroBody.position.y - lowestBottom, 0.5f, 2f);
        }
        return 1f;
    }
    /// <summary>
    /// hitTargets persists across calls, so each HealthManager is damaged once per dive even if it
    /// overlaps on many frames.
    /// </summary>
    private bool ApplyDownDiveEnemyHits(HashSet<int> hitTargets, out float enemyTop)
    {
        // The negative-infinity start lets Max pick the highest top among the colliders that were
        // hit.
        enemyTop = float.NegativeInfinity;
        if (hero == null)
        {
            return false;
        }

        bool hitAny = false;
        Vector2 center = (Vector2)hero.transform.position + new Vector2(0f, DownDiveBladeOffsetY);
        var colliders = WeaverAttackQueries.OverlapBoxAll(center, new Vector2(DownDiveBladeWidth, DownDiveBladeHeight), 0f);
        for (int i = 0; i < colliders.Length; i++)
        {
            // A parry is tried first, and a collider it handles is not also damaged. Only eligible
            // targets that are new to hitTargets get a hit.
            if (!TryParryWeaverAttack(colliders[i], center) &&
                TryGetWeaverAttackTarget(colliders[i], out var target) &&
                IsWeaverAttackTargetEligible(target) &&
                hitTargets.Add(target.GetInstanceID()))
            {
                enemyTop = Mathf.Max(enemyTop, colliders[i].bounds.max.y);
                target.Hit(BuildDownDiveHit());
                hitAny = true;
            }
        }
        if (!hitAny)
        {
            // With no hit, enemyTop is 0, not negative infinity. Callers should check the return
            // value before using it.
            enemyTop = 0f;
        }
        return hitAny;
    }
    private IEnumerator PlayLegacyStraightDownDive()
    {
        downDiveActive = true;
        try
        {
            // The control version is stored so that release can later match this exact
            // acquisition. downDiveAnimStopped marks that a release is owed.
            downDiveAnimControlVersion = AcquireWeaverAnimationControl();
            downDiveAnimStopped = true;
            hero.cState.attacking = true;
            hero.cState.downAttacking = true;
            hero.cState.attackCount++;
            // Sets the hero's private attack cooldown through reflection to 1.5, which holds it
            // through the dive. The finally block drops it to 0.08.
            AttackCooldownField.SetValue(hero, 1.5f);
            PlayDownDiveAnim();

            // Phase 1: brief pause before descending
            float pause = 0f;
            float appliedWindUpRise = 0f;
            // The wind-up stops early if the hero lands or Weaver is unequipped, and the dive then
            // goes straight to the descent.
            while (pause < DownDivePauseDuration && IsWeaverEquipped() && hero != null && !hero.cState.onGround)
            {
                pause += Time.unscaledDeltaTime;
                // The divisor is floored at EffectDepthStep, so a zero pause setting cannot divide
                // by zero.
                float riseProgress = Mathf.Clamp01(pause / Mathf.Max(EffectDepthStep, DownDivePauseDuration));
                float desiredRise = Mathf.SmoothStep(0f, DownDiveWindUpRiseDistance, riseProgress);
                // Only the change since the last frame is applied, so the total rise follows the
                // SmoothStep curve exactly and does not drift with frame time.
                float riseDelta = desiredRise - appliedWindUpRise;
                appliedWindUpRise = desiredRise;
                if (heroBody != null)
                {
                    heroBody.position += Vector2.up * riseDelta;
                    hero.transform.position = heroBody.position;
                    // The velocity matches the per-frame displacement, so physics sees the same
                    // upward motion as the direct position change.
                    heroBody.linearVelocity = new Vector2(0f, riseDelta / Mathf.Max(EffectDepthStep, Time.unscaledDeltaTime));
                }
                else
                {
                    hero.transform.position += Vector3.up * riseDelta;
                }
                yield return null;
            }

            CreateDownDiveVisual();

            // Phase 2: descend fast
            hero.ForceHardLanding();
            // Starts the fall at a fixed speed, and the loop below accelerates it further.
            if (heroBody != null) heroBody.linearVelocity = new Vector2(0f, -DownDiveInitialFallSpeed);

            // Play voice for charged slash
            PlayChargedSlashVoice();

            // Scan for enemies during descent
            HealthManager hitEnemy = null;
            DownDiveContactType contactType = DownDiveContactType.None;
            Collider2D contactCollider = null;
            float elapsed = 0f;
            while (elapsed < DownDiveMaxDuration && IsWeaverEquipped() && hero != null)
            {
                // While time scale is below 0.1, the loop waits without adding to elapsed, so the
                // unscaled-time dive does not move on during near-frozen time.
                if (Time.timeScale < 0.1f) { yield return null; continue; }
                elapsed += Time.unscaledDeltaTime;

                if (hero.cState.onGround) break;

                // Apply downward acceleration
                if (heroBody != null)
                {
                    // Speed grows by acceleration times delta and is capped at the max fall speed.
                    // For example, -20 with an acceleration of 100 and a delta of 0.02 becomes
                    // -22, unless that is past the cap.
                    float newY = Mathf.Max(heroBody.linearVelocity.y - (DownDiveAcceleration * Time.unscaledDeltaTime), -DownDiveMaxFallSpeed);
                    heroBody.linearVelocity = new Vector2(0f, newY);
                }
                UpdateDownDiveVisual();

                // Scan for enemies
                hitEnemy = ScanDownDive(out contactType, out contactCollider);
                // The first frame with an enemy target or a contact ends the fall, and the outcome
                // is handled below.
                if (hitEnemy != null || contactType != DownDiveContactType.None) break;

                yield return null;
            }

            StopDownDiveSwingLoop();

            // Phase 3: execution on hit
            if (hitEnemy != null)
            {
                // An enemy hit takes priority over any pod or surface contact found in the same
                // scan.
                yield return DownDiveExecute(hitEnemy);
            }
            else if (contactType == DownDiveContactType.BouncePod)
            {
                hero.ResetHardLandingTimer();
                // Hitting a bounce pod clears the cooldown, so the hero can dive again right after
                // bouncing.
                downDiveCooldownUntil = Time.unscaledTime;
                HitTaker.Hit(contactCollider.gameObject, BuildDownDiveSceneHit(), 3);
            }
            else if (contactType == DownDiveContactType.Surface)
            {
                PlayDownDiveSurfaceFeedback(contactCollider);
                DoDownDiveBounce();
            }
        }
        finally
        {
            // Runs when the coroutine ends normally or throws. CancelDownDive repeats this cleanup
            // itself.
            StopDownDiveSwingLoop();
            RestoreDownDiveAnimControl();
            DestroyDownDiveVisual();
            downDiveActive = false;
            downDiveRoutine = null;
            if (hero != null)
            {
                hero.cState.attacking = false;
                hero.cState.downAttacking = false;
                AttackCooldownField.SetValue(hero, 0.08f);
            }
        }
    }
    private void DoDownDiveBounce()
    {
        if (hero == null)
        {
            return;
        }

        // A surface bounce also clears the cooldown and the hard-landing timer, so a chained dive
        // and a soft landing are both possible.
        downDiveCooldownUntil = Time.unscaledTime;
        hero.ResetHardLandingTimer();
        // The bounce and its invulnerability apply only when the hero allows a custom recoil.
        // Otherwise the cooldown reset still happens.
        if (hero.CanCustomRecoil())
        {
            hero.StartDownspikeInvulnerability();
            hero.DownspikeBounce(false);
        }
    }
    /// <summary>
    /// Returns the first eligible enemy it finds. At the same time it records a contact, where a
    /// bounce pod overrides a surface but a surface never replaces a pod.
    /// </summary>
    private HealthManager ScanDownDive(out DownDiveContactType contactType, out Collider2D contactCollider)
    {
        contactType = DownDiveContactType.None;
        contactCollider = null;
        if (hero == null) return null;
        Vector2 center = (Vector2)hero.transform.position + (Vector2.up * DownDiveBladeOffsetY);
        var size = new Vector2(DownDiveBladeWidth, DownDiveBladeHeight);
        var colliders = WeaverAttackQueries.OverlapBoxAll(center, size, 0f);
        HealthManager target = null;
        for (int i = 0; i < colliders.Length; i++)
        {
            var collider = colliders[i];
            // Skips disabled or inactive colliders, the hero's own children and charmed sources,
            // along with anything the parry attempt consumes.
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                collider.transform.IsChildOf(hero.transform) || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject) ||
                TryParryWeaverAttack(collider, center))
            {
                continue;
            }

            // Once a target is found, later enemy colliders fall through to the pod and surface
            // checks.
            if (target == null && IsAirSpinHittableLayer(collider.gameObject) &&
                TryGetWeaverAttackTarget(collider, out var candidate) &&
                IsWeaverAttackTargetEligible(candidate))
            {
                target = candidate;
            }
            else if (contactType != DownDiveContactType.BouncePod && IsDownDiveBouncePod(collider))
            {
                contactType = DownDiveContactType.BouncePod;
                contactCollider = collider;
            }
            else if (contactType == DownDiveContactType.None && IsDownDiveSurfaceBounceable(collider))
            {
                contactType = DownDiveContactType.Surface;
                contactCollider = collider;
            }
        }
        return target;
    }
    /// <summary>
    /// Collects grass, breakables, tink effects and layer-19 colliders under one key: the first of
    /// grass, breakable or tink object found, or else the collider itself. Multiple colliders on
    /// one object are then handled once. A repeat visit returns true, so callers treat it as
    /// already handled.
    /// </summary>
    private bool TryApplyWeaverBladeSceneInteraction(Collider2D collider, Vector2 origin, HitInstance hit, HashSet<int> visited)
    {
        var grass = collider.GetComponentInParent<GrassCut>();
        var breakable = collider.GetComponentInParent<BreakableObject>();
        var tink = collider.GetComponent<TinkEffect>() ?? collider.GetComponentInParent<TinkEffect>();
        bool plainTerrain = collider.gameObject.layer == 19;
        if (grass == null && breakable == null && tink == null && !plainTerrain) return false;

        GameObject stable = grass != null ? grass.gameObject :
            breakable != null ? breakable.gameObject : tink != null ? tink.gameObject : collider.gameObject;
        if (!visited.Add(stable.GetInstanceID())) return true;

        // The hero's normal slash damager serves as the damage source and as the overlap collider
        // for cutting and breaking. Without it, grass and breakables only get the hit below if
        // they qualify.
        DamageEnemies sourceDamager = hero.CurrentConfigGroup != null ?
            hero.CurrentConfigGroup.NormalSlashDamager : null;
        var overlap = sourceDamager != null ? sourceDamager.GetComponent<Collider2D>() : null;
        if (sourceDamager != null)
        {
            sourceDamager.DoDamage(collider.gameObject, true);
        }
        if (grass != null && overlap != null && GrassCut.ShouldCut(overlap)) grass.Cut(overlap);
        if (breakable != null && overlap != null)
        {
            // Breakables are triggered through the OnTriggerEnter2D message with the slash
            // collider, as if the slash had entered them.
            breakable.gameObject.SendMessage("OnTriggerEnter2D", overlap,
                SendMessageOptions.DontRequireReceiver);
        }
        if (plainTerrain || breakable != null || tink != null)
        {
            // The source and the bounce-pod flag are set on the hit passed in before it is
            // delivered.
            hit.Source = sourceDamager != null ? sourceDamager.gameObject : hero.gameObject;
            hit.CanTriggerBouncePod = true;
            HitTaker.Hit(collider.gameObject, hit, 3);
        }
        if (tink != null && sourceDamager != null)
        {
            Vector2 pos = collider.ClosestPoint(origin);
            // A tink reaction needs a damager object, and it plays at the collider point nearest
            // the attack origin.
            tink.TryDoTinkReactionNoDamager(sourceDamager.gameObject, true, true, true, ref pos);
        }
        return true;
    }
    private bool IsDownDiveBouncePod(Collider2D collider)
    {
        return collider.GetComponentInParent<BouncePod>() != null;
    }
    private bool IsDownDiveSurfaceBounceable(Collider2D collider)
    {
        return collider != null && collider.GetComponentInParent<TinkEffect>() != null;
    }
    private void PlayDownDiveSurfaceFeedback(Collider2D collider)
    {
        if (collider == null)
        {
            return;
        }

        // Surfaces with a TinkEffect already give their own reaction. Generic terrain effects are
        // spawned only when there is none.
        bool tink = collider.GetComponent<TinkEffect>() != null || collider.GetComponentInParent<TinkEffect>() != null;
        HitTaker.Hit(collider.gameObject, BuildDownDiveSceneHit(), 3);
        if (!tink)
        {
            EnsureAirSpinFeedbackPrefabs();
            Vector2 point = collider.ClosestPoint((Vector2)hero.transform.position);
            SpawnAirSpinSceneFeedback(airSpinTerrainFxPrefab, point);
        }
    }
    /// <summary>
    /// Picks the hit source from the down slash damager, then the reflected NormalSlashField
    /// slash's enemy damager, then the hero itself.
    /// </summary>
    private GameObject GetDownDiveHitSource()
    {
        if (hero.CurrentConfigGroup != null && hero.CurrentConfigGroup.DownSlashDamager != null)
        {
            return hero.CurrentConfigGroup.DownSlashDamager.gameObject;
        }

        var downSlash = NormalSlashField.GetValue(hero) as NailSlash;
        if (downSlash != null && downSlash.EnemyDamager != null)
        {
            return downSlash.EnemyDamager.gameObject;
        }
        return hero.gameObject;
    }
    /// <summary>
    /// Scene version of the dive hit. It ignores invulnerability, can trigger bounce pods and
    /// generates no silk, and its damage matches BuildDownDiveHit.
    /// </summary>
    private HitInstance BuildDownDiveSceneHit()
    {
        return new HitInstance
        {
            Source = GetDownDiveHitSource(),
            IsFirstHit = true,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            IsUsingNeedleDamageMult = true,
            DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
            DamageDealt = Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage * DownDiveDamageMult)),
            Direction = 270f,
            MagnitudeMultiplier = 1f,
            Multiplier = 1f,
            CanTriggerBouncePod = true,
            IgnoreInvulnerable = true,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Standard,
            SilkGeneration = HitSilkGeneration.None,
            IsHeroDamage = true,
            IsNailTag = true,
            NonLethal = false
        };
    }
    /// <summary>
    /// The enemy hit uses the hero as its source and a magnitude multiplier of 0, generates full
    /// silk, and adds stun damage on each hit.
    /// </summary>
    private HitInstance BuildDownDiveHit()
    {
        return new HitInstance
        {
            Source = hero.gameObject,
            IsFirstHit = true,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            IsUsingNeedleDamageMult = true,
            DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
            DamageDealt = Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage * DownDiveDamageMult)),
            Direction = 270f,
            MagnitudeMultiplier = 0f,
            Multiplier = 1f,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Standard,
            SilkGeneration = HitSilkGeneration.Full,
            IsHeroDamage = true,
            IsNailTag = true,
            StunDamage = DownDiveStunPerHit,
            NonLethal = false
        };
    }
    /// <summary>
    /// Reacts only while a dive is marked active, so taking damage at other times leaves the dive
    /// state alone.
    /// </summary>
    internal void InterruptDownDiveFromDamage()
    {
        if (downDiveActive)
        {
            CancelDownDive();
        }
    }
    internal void CancelDownDive()
    {
        // The swing and exit flags are cleared before the routine stops, so no further updates
        // move the hero on the old curve.
        RestoreTargetedDownDiveState();
        downDiveSwingMotionActive = false;
        downDiveEnemyExitActive = false;
        downDiveSideRecoilActive = false;
        downDiveSwingElapsed = 0f;
        if (downDiveRoutine != null)
        {
            StopCoroutine(downDiveRoutine);
            downDiveRoutine = null;
        }
        StopDownDiveSwingLoop();
        RestoreDownDiveAnimControl();
        DestroyDownDiveVisual();
        downDiveActive = false;
        if (hero != null)
        {
            // The hard-landing timer is reset so a cancelled dive does not end in a hard landing.
            // The attack flags and cooldown match the coroutine's finally block.
            hero.ResetHardLandingTimer();
            hero.cState.attacking = false;
            hero.cState.downAttacking = false;
            AttackCooldownField.SetValue(hero, 0.08f);
        }
    }
    private void RestoreDownDiveAnimControl()
    {
        // Releases only when this dive holds control, then marks no control with version -1, so
        // calling it twice does nothing more.
        if (downDiveAnimStopped && hero != null)
        {
            ReleaseWeaverAnimationControl(downDiveAnimControlVersion);
        }
        downDiveAnimControlVersion = -1;
        downDiveAnimStopped = false;
    }
    private void StartDownDiveSwingLoop()
    {
        AudioClip clip = ResolveDownDiveSwingClip();
        if (clip == null || hero == null)
        {
            return;
        }
        // The AudioSource is made lazily on a child of the hero and then reused. spatialBlend 0
        // makes it play as non-positional 2D sound.
        if (downDiveSwingSource == null)
        {
            var holder = new GameObject("Weaver Down Dive Swing");
            holder.transform.SetParent(hero.transform, false);
            downDiveSwingSource = holder.AddComponent<AudioSource>();
            downDiveSwingSource.playOnAwake = false;
            downDiveSwingSource.loop = true;
            downDiveSwingSource.spatialBlend = 0f;
        }
        downDiveSwingSource.clip = clip;
        downDiveSwingSource.pitch = 1f;
        downDiveSwingSource.volume = 1f;
        // Avoids restarting a loop that is already playing when the swing loop is requested again.
        if (!downDiveSwingSource.isPlaying)
        {
            downDiveSwingSource.Play();
        }
    }
    private void StopDownDiveSwingLoop()
    {
        if (downDiveSwingSource != null && downDiveSwingSource.isPlaying)
        {
            downDiveSwingSource.Stop();
        }
    }
    /// <summary>
    /// Clears the static swing-clip cache fields. Since they are static, this affects every
    /// instance.
    /// </summary>
    internal static void InvalidateDownDiveSwingClip()
    {
        downDiveSwingResolved = false;
        downDiveSwingClip = null;
    }
}
