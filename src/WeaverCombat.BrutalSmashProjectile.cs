/*
 * Drives the needle projectile fired by the Weaver's Brutal Smash. A coroutine moves a visual
 * through a launch rise and turn, then either homes straight at a locked enemy or steers toward
 * nearby enemies, sweeping a circle each frame to find an enemy to stop on, scenery to break and
 * terrain to stop against, and finally starts the explosion coroutine at the last position. During
 * the charge, an aim raycast picks the lock target that the caller passes into the coroutine, and
 * a cue plays when that target changes. A set of instance IDs shared across the whole shot limits
 * each scene object to one interaction, and the damage helper builds a nail hit and reports
 * whether it landed.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Coroutine that advances one step per frame using unscaled time. It ends when an enemy is
    /// reached, terrain is struck, the range runs out, a locked flight times out, the Weaver is
    /// unequipped or the hero is gone. Any of these loop exits leads to the explosion at the last
    /// position, and the finally block destroys the visual afterwards.
    /// </summary>
    private IEnumerator FireBrutalSmashProjectile(Vector2 origin, Vector2 direction, HealthManager lockTarget)
    {
        GameObject visual = CreateBrutalSmashProjectileVisual(origin, direction);
        AttachBrutalSmashFinalSuperjumpEnergy(visual.transform);
        StartCoroutine(BrutalSmashAppear(visual));
        // position is the needle's current point. travelled sums every unit moved, including the
        // launch; launchDistance further down records the launch share so that range can exclude
        // it.
        Vector2 position = origin;
        float travelled = 0f;
        // Build the visual afterimage trail.
        float trailDensity = WeaverCrestPlugin.BrutalSmashTrailDensity == null
            ? BrutalSmashAfterimageDefaultDensity
            : WeaverCrestPlugin.BrutalSmashTrailDensity.Value;
        int trailMaxVisibleCount = WeaverCrestPlugin.BrutalSmashTrailMaxVisibleCount == null
            ? BrutalSmashAfterimageDefaultMaxVisibleCount
            : WeaverCrestPlugin.BrutalSmashTrailMaxVisibleCount.Value;
        // A density at or below 0.0001 or a cap of zero turns the trail off. The infinite spacing
        // then keeps the afterimage loop below from ever running.
        bool trailEnabled = trailDensity > 0.0001f && trailMaxVisibleCount > 0;
        // For example, a density of 2 gives one afterimage every 0.5 units. The first afterimage
        // is spawned one spacing from the origin, not at the origin itself.
        float trailSpacing = trailEnabled ? 1f / trailDensity : float.PositiveInfinity;
        float nextAfterimageDistance = trailSpacing;
        // Estimates how many afterimages are visible at once: about 8.4 units of trail times the
        // density, clamped between 1 and the cap. Density 2 with a cap of 10 gives ceil(16.8) =
        // 17, which is reduced to 10.
        int expectedVisibleCount = trailEnabled
            ? Mathf.Max(1, Mathf.Min(trailMaxVisibleCount, Mathf.CeilToInt(8.4f * trailDensity)))
            : 1;
        // More visible afterimages make each one fainter, so the stacked trail keeps a similar
        // brightness. With 10 visible, 0.42 / sqrt(10) ≈ 0.133. With 1 visible, 0.42 is clamped
        // down to 0.34.
        float trailPeakAlpha = Mathf.Clamp(0.42f / Mathf.Sqrt(expectedVisibleCount), 0.08f, 0.34f);
        List<GameObject> activeAfterimages = new List<GameObject>();
        float projectileRange = WeaverCrestPlugin.BrutalSmashProjectileRange == null
            ? BrutalSmashProjectileRange
            : WeaverCrestPlugin.BrutalSmashProjectileRange.Value;
        float projectileRadius = WeaverCrestPlugin.BrutalSmashProjectileHitRadius == null
            ? BrutalSmashProjectileRadius
            : WeaverCrestPlugin.BrutalSmashProjectileHitRadius.Value;
        float homingRange = WeaverCrestPlugin.BrutalSmashHomingRange == null
            ? BrutalSmashHomingRange
            : WeaverCrestPlugin.BrutalSmashHomingRange.Value;
        float homingTurnRate = WeaverCrestPlugin.BrutalSmashHomingTurnRate == null
            ? BrutalSmashHomingTurnRate
            : WeaverCrestPlugin.BrutalSmashHomingTurnRate.Value;
        // Layers that stop the needle. If none of these layer names exist the mask is 0, and every
        // terrain check below is skipped.
        int terrainMask = LayerMask.GetMask("Terrain", "Soft Terrain", "Hero Platform", "Platform");
        // Scenery interactions reuse the air-spin slash, its damager and its collider. The
        // interactedObjects set lives for the whole shot and is also handed to the explosion, so
        // each scene object is acted on once however many frames touch it.
        NailSlash interactionSlash = ResolveAirSpinSlash();
        DamageEnemies interactionDamager = interactionSlash != null ? interactionSlash.EnemyDamager : null;
        Collider2D interactionCollider = ResolveAirSpinDamageCollider(interactionSlash);
        HashSet<int> interactedObjects = new HashSet<int>();
        // Resolve the aim point before the launch so the turn heads for where the player aimed.
        Vector2 aimDirection = direction;
        // Computed once from the origin. The turn keeps steering at this fixed point even as the
        // needle moves, and it is re-aimed from the current position every frame.
        Vector2 aimPoint = GetBrutalSmashAimLinePoint(origin, aimDirection, projectileRange, terrainMask);
        float lockedElapsed = 0f;
        if (lockTarget != null)
        {
            WeaverCrestPlugin.ModLog.LogInfo("Brutal Smash locked on '" + lockTarget.name
                + "': guaranteed hit, ignores terrain and other enemies.");
        }
        // Unlike the values above, these launch settings are read without a null fallback.
        float riseDuration = WeaverCrestPlugin.BrutalSmashLaunchRiseDuration.Value;
        float riseSpeed = WeaverCrestPlugin.BrutalSmashLaunchRiseSpeed.Value;
        float turnDuration = WeaverCrestPlugin.BrutalSmashLaunchTurnDuration.Value;
        // Start from the rise direction on the aimed side and curve to the aimed direction.
        float facing = Mathf.Abs(aimDirection.x) > 0.05f
            ? Mathf.Sign(aimDirection.x)
            : (hero != null && hero.cState.facingRight ? 1f : -1f);
        float riseRadians = WeaverCrestPlugin.BrutalSmashLaunchRiseAngle.Value * Mathf.Deg2Rad;
        // Mirrors the rise angle to the chosen side. A 60 degree rise while facing left gives
        // (-0.5, 0.866).
        Vector2 riseDirection = new Vector2(
            facing * Mathf.Cos(riseRadians),
            Mathf.Sin(riseRadians));
        float launchElapsed = 0f;
        float launchDistance = 0f;
        // If both phases have zero length, the launch is skipped and the needle flies from the
        // start in the direction it was given. If only the turn has length, the turn starts from
        // the aim direction.
        if (riseDuration > 0f || turnDuration > 0f)
        {
            direction = riseDuration > 0f ? riseDirection : aimDirection;
            if (visual != null)
            {
                // Snap the visual to the launch start direction.
                visual.transform.right = direction;
            }
        }
        float rippleSpacing = WeaverCrestPlugin.BrutalSmashRippleSpacing.Value;
        float nextRippleDistance = 0f;
        try
        {
            // Range, timeout and hit checks break out of this loop. A false condition here also
            // falls through to the explosion.
            while (IsWeaverEquipped() && hero != null)
            {
                // A lock target that dies or becomes ineligible is dropped mid-flight, and the
                // shot carries on as an unlocked, range-limited homing shot. If its post-launch
                // distance already exceeds the range, the next check ends it.
                if (lockTarget != null && !IsWeaverAttackTargetEligible(lockTarget))
                {
                    lockTarget = null;
                }
                bool locked = lockTarget != null;
                // Range counts only distance after the launch, so the rise and turn do not use it
                // up; within the 0.0001 step floor below counts as reached. A locked shot has no
                // range limit and ends only by a hit or the 3 second timeout.
                if (!locked && travelled - launchDistance >= projectileRange - 0.0001f
                    || locked && lockedElapsed > BrutalSmashLockMaxFlightSeconds)
                {
                    break;
                }
                float speed = BrutalSmashProjectileSpeed;
                // launchElapsed is tested before it is advanced. The frame that crosses the end of
                // the launch therefore still runs the turn branch with the turn clamped to 1.
                bool launching = launchElapsed < riseDuration + turnDuration;
                if (launching)
                {
                    launchElapsed += Time.unscaledDeltaTime;
                    if (launchElapsed < riseDuration)
                    {
                        // Rise: keep the rise heading while ease-out decelerates the ascent.
                        float elapsed = launchElapsed / riseDuration;
                        direction = riseDirection;
                        // Ease-out deceleration from the full rise speed down to 15 percent. At
                        // elapsed 0 the factor is 1, at 0.5 it is 1 - 0.85 * 0.75 = 0.3625, and at
                        // 1 it is 0.15. That last value matches the speed the turn starts from, so
                        // the speed stays continuous.
                        speed = riseSpeed * (1f - 0.85f * elapsed * (2f - elapsed));
                    }
                    else
                    {
                        // Turn: ease from the rise direction to the aim point or locked target.
                        float elapsed = turnDuration > 0f
                            ? Mathf.Clamp01((launchElapsed - riseDuration) / turnDuration)
                            : 1f;
                        Vector2 fromDirection = riseDuration > 0f ? riseDirection : aimDirection;
                        // Recomputed from the current position each frame, so a moving locked
                        // target is followed through the turn.
                        Vector2 targetDirection = (locked ? (Vector2)lockTarget.TargetPoint : aimPoint) - position;
                        // When the needle is effectively on the point there is no heading to
                        // compute, so the original aim direction is used.
                        if (targetDirection.sqrMagnitude < 0.0001f)
                        {
                            targetDirection = aimDirection;
                        }
                        float fromAngle = Mathf.Atan2(fromDirection.y, fromDirection.x) * Mathf.Rad2Deg;
                        float toAngle = Mathf.Atan2(
                            targetDirection.y,
                            targetDirection.x) * Mathf.Rad2Deg;
                        // Ease-out-quad progress through the turn.
                        float smoothedElapsed = 1f - (1f - elapsed) * (1f - elapsed);
                        // LerpAngle takes the shorter way around. Easing from 170 to -170 degrees
                        // therefore passes through 180 instead of sweeping through 0.
                        float turnRadians = Mathf.LerpAngle(fromAngle, toAngle, smoothedElapsed)
                            * Mathf.Deg2Rad;
                        direction = new Vector2(Mathf.Cos(turnRadians), Mathf.Sin(turnRadians));
                        // Ramp from a fraction of the rise speed up to the normal 60 units/sec.
                        speed = Mathf.Lerp(riseSpeed * 0.15f, BrutalSmashProjectileSpeed, elapsed * elapsed);
                    }
                }
                else if (locked)
                {
                    // Home straight at the locked target — no turn-rate limit and no range or
                    // terrain limits, so whatever it is aiming at is always struck.
                    Vector2 toTarget = (Vector2)lockTarget.TargetPoint - position;
                    // Once the needle sits on the target point, the previous direction is kept so
                    // the heading does not become zero.
                    if (toTarget.sqrMagnitude > 0.0001f)
                    {
                        direction = toTarget.normalized;
                    }
                }
                else
                {
                    // After the launch, an unlocked shot bends toward a visible enemy ahead,
                    // limited by the turn rate.
                    direction = GetBrutalSmashHomingDirection(
                        position,
                        direction,
                        homingRange,
                        homingTurnRate,
                        terrainMask);
                }
                if (locked)
                {
                    // The lock timer also runs during the launch, so the rise and turn count
                    // toward the flight timeout.
                    lockedElapsed += Time.unscaledDeltaTime;
                }
                float step = speed * Time.unscaledDeltaTime;
                // Outside the launch, an unlocked step is cut to the remaining range so the needle
                // stops exactly at it. For example, with 0.4 units left, a 1.0 unit step becomes
                // 0.4.
                if (!launching && !locked)
                {
                    step = Mathf.Min(step, projectileRange - (travelled - launchDistance));
                }
                // A step this small, for instance on a frame with near-zero delta time, moves
                // nothing. The needle waits a frame and re-evaluates.
                if (step <= 0.0001f)
                {
                    yield return null;
                    continue;
                }
                Vector2 segmentStart = position;
                float travelledBeforeStep = travelled;
                float movementDistance = step;
                // A locked shot skips the terrain cast and passes through walls. Unlocked shots
                // shorten their movement to the wall contact.
                RaycastHit2D terrainHit = terrainMask == 0 || locked
                    ? default
                    : Physics2D.Linecast(position, position + direction * step, terrainMask);
                bool struckTerrain = terrainHit.collider != null;
                if (struckTerrain)
                {
                    movementDistance = Mathf.Clamp(terrainHit.distance, 0f, step);
                }
                // The circle sweep only covers the possibly shortened movement, so enemies behind
                // a wall are not reached.
                RaycastHit2D[] sweptHits = movementDistance > 0.0001f
                    ? WeaverAttackQueries.CircleCastAll(
                        position,
                        projectileRadius,
                        direction,
                        movementDistance,
                        Physics2D.DefaultRaycastLayers,
                        float.NegativeInfinity,
                        float.PositiveInfinity,
                        nameof(FireBrutalSmashProjectile))
                    : new RaycastHit2D[0];
                HealthManager directTarget = null;
                float targetDistance = movementDistance;
                // Keeps the closest enemy hit, limited to the lock target when locked. Because the
                // test is <=, a later hit at an equal distance replaces an earlier one.
                for (int i = 0; i < sweptHits.Length; i++)
                {
                    if (TryResolveBrutalSmashTarget(sweptHits[i].collider, out HealthManager target)
                        && (!locked || target == lockTarget)
                        && sweptHits[i].distance <= targetDistance)
                    {
                        directTarget = target;
                        targetDistance = Mathf.Clamp(sweptHits[i].distance, 0f, movementDistance);
                    }
                }
                if (directTarget != null)
                {
                    // The needle stops at the enemy contact instead of completing the step.
                    movementDistance = targetDistance;
                }
                Vector2 next = position + direction * movementDistance;
                // Per-step set of colliders, so a collider met in both the sweep and the overlap
                // below is handled once per step.
                HashSet<int> processedColliders = new HashSet<int>();
                for (int i = 0; i < sweptHits.Length; i++)
                {
                    Collider2D collider = sweptHits[i].collider;
                    // Hits beyond where the needle actually stops, past a wall or an enemy, are
                    // ignored, with a tolerance of 0.001.
                    if (collider == null || sweptHits[i].distance > movementDistance + 0.001f
                        || !processedColliders.Add(collider.GetInstanceID()))
                    {
                        continue;
                    }
                    // Only unlocked shots break scenery along the way. Colliders that resolve to
                    // enemies are left to the damage path.
                    if (!locked && !TryResolveBrutalSmashTarget(collider, out HealthManager sweptTarget))
                    {
                        TryApplyBrutalSmashWorldInteraction(
                            collider,
                            next,
                            interactionSlash,
                            interactionDamager,
                            interactionCollider,
                            interactedObjects);
                    }
                }
                // Also consider colliders overlapping the stop position. A target found by the
                // sweep keeps priority over one found here.
                Collider2D[] overlaps = WeaverAttackQueries.OverlapCircleAll(
                    next,
                    projectileRadius,
                    Physics2D.DefaultRaycastLayers,
                    float.NegativeInfinity,
                    float.PositiveInfinity,
                    nameof(FireBrutalSmashProjectile));
                for (int i = 0; i < overlaps.Length; i++)
                {
                    Collider2D collider = overlaps[i];
                    if (collider == null || !processedColliders.Add(collider.GetInstanceID()))
                    {
                        continue;
                    }
                    bool directHealthTarget = TryResolveBrutalSmashTarget(collider, out HealthManager target);
                    // An enemy found only by the overlap is used when the sweep found none. Other
                    // enemies overlapping the stop point are neither targeted nor passed to the
                    // scenery handler.
                    if (directTarget == null && directHealthTarget
                        && (!locked || target == lockTarget))
                    {
                        directTarget = target;
                    }
                    else if (!directHealthTarget && !locked)
                    {
                        TryApplyBrutalSmashWorldInteraction(
                            collider,
                            next,
                            interactionSlash,
                            interactionDamager,
                            interactionCollider,
                            interactedObjects);
                    }
                }
                // The wall that stopped the needle is itself offered for interaction, for example
                // so a breakable wall can react. interactedObjects still prevents a repeat for a
                // scene object that the sweep already handled.
                if (struckTerrain && terrainHit.collider != null)
                {
                    TryApplyBrutalSmashWorldInteraction(
                        terrainHit.collider,
                        next,
                        interactionSlash,
                        interactionDamager,
                        interactionCollider,
                        interactedObjects);
                }
                // The stop point is committed before the exit check, so the visual, ripples and
                // trail reach the contact point on the final frame.
                position = next;
                travelled += movementDistance;
                if (launching)
                {
                    // Launch movement is recorded separately so that range only counts distance
                    // flown after the launch.
                    launchDistance += movementDistance;
                }
                if (visual != null)
                {
                    visual.transform.position = position;
                    visual.transform.right = direction;
                }
                // Spawn ripples at a fixed spacing along the travelled path once the launch ends.
                if (rippleSpacing > 0f && !launching)
                {
                    // Zero acts as the "not started" marker: the first ripple appears where the
                    // launch ended, then one every spacing. With a spacing of 1.5 and a launch
                    // ending at 4.2, ripples appear at 4.2, 5.7, 7.2 and so on.
                    if (nextRippleDistance <= 0f)
                    {
                        nextRippleDistance = travelled;
                    }
                    while (travelled >= nextRippleDistance)
                    {
                        // Places each ripple on this frame's segment by interpolation. For a step
                        // from 10 to 12 units with a ripple due at 11, the fraction is (11 - 10) /
                        // 2 = 0.5, which is the segment midpoint.
                        float rippleFraction = movementDistance > 0.0001f
                            ? (nextRippleDistance - travelledBeforeStep) / movementDistance
                            : 1f;
                        SpawnBrutalSmashRipple(Vector2.Lerp(
                            segmentStart,
                            position,
                            Mathf.Clamp01(rippleFraction)));
                        nextRippleDistance += rippleSpacing;
                    }
                }
                // Sample the travelled path so high-speed frames never skip an afterimage.
                while (travelled >= nextAfterimageDistance)
                {
                    float fraction = movementDistance > 0.0001f
                        ? (nextAfterimageDistance - travelledBeforeStep) / movementDistance
                        : 1f;
                    Vector2 trailPosition = Vector2.Lerp(
                        segmentStart,
                        position,
                        Mathf.Clamp01(fraction));
                    // Destroyed afterimages compare equal to null in Unity. They are dropped first
                    // so that the cap counts only live ones.
                    for (int i = activeAfterimages.Count - 1; i >= 0; i--)
                    {
                        if (activeAfterimages[i] == null)
                        {
                            activeAfterimages.RemoveAt(i);
                        }
                    }
                    // Evicts the oldest entries until there is room, so no more than the cap are
                    // alive from this shot.
                    while (activeAfterimages.Count >= trailMaxVisibleCount)
                    {
                        GameObject oldAfterimage = activeAfterimages[0];
                        activeAfterimages.RemoveAt(0);
                        if (oldAfterimage != null)
                        {
                            Destroy(oldAfterimage);
                        }
                    }
                    GameObject afterimage = SpawnBrutalSmashProjectileAfterimage(
                        trailPosition,
                        direction,
                        trailPeakAlpha);
                    if (afterimage != null)
                    {
                        activeAfterimages.Add(afterimage);
                    }
                    nextAfterimageDistance += trailSpacing;
                }
                // Stopping on an enemy or on terrain ends the flight. No damage is dealt in this
                // loop; the explosion started below takes over from the final position.
                if (directTarget != null || struckTerrain)
                {
                    break;
                }
                yield return null;
            }
            // The explosion receives the same interaction set and the current
            // brutalSmashFallGeneration. It is started as a separate coroutine, so it runs on
            // after this one returns.
            StartCoroutine(ExplodeBrutalSmash(
                position,
                interactionSlash,
                interactionDamager,
                interactionCollider,
                interactedObjects,
                brutalSmashFallGeneration));
        }
        finally
        {
            if (visual != null)
            {
                Destroy(visual);
            }
        }
    }

    /// <summary>
    /// Returns the first eligible enemy along the aim ray within the projectile range, or null
    /// when solid terrain blocks the ray before any enemy.
    /// </summary>
    private HealthManager FindBrutalSmashAimLockTarget(Vector2 direction)
    {
        // No hero or a zero-length direction means no lock.
        if (hero == null || direction.sqrMagnitude < 0.0001f)
        {
            return null;
        }
        direction = direction.normalized;
        Vector2 heroPosition = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
        // The ray starts 0.85 units ahead of the hero along the aim.
        Vector2 origin = heroPosition + direction * 0.85f;
        float range = WeaverCrestPlugin.BrutalSmashProjectileRange == null
            ? BrutalSmashProjectileRange
            : WeaverCrestPlugin.BrutalSmashProjectileRange.Value;
        int terrainMask = LayerMask.GetMask("Terrain", "Soft Terrain", "Hero Platform", "Platform");
        // queriesHitTriggers is a global physics setting. It is restored in the finally block so
        // other queries are unaffected even if the cast throws.
        bool oldQueryHitTriggers = Physics2D.queriesHitTriggers;
        RaycastHit2D[] hits;
        try
        {
            // Trigger hitboxes count as valid lock targets.
            Physics2D.queriesHitTriggers = true;
            // The ray has no layer mask, so terrain and enemies on any layer are returned, and the
            // sort below lets the nearest one decide.
            hits = Physics2D.RaycastAll(origin, direction, range);
        }
        finally
        {
            Physics2D.queriesHitTriggers = oldQueryHitTriggers;
        }
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit2D hit in hits)
        {
            Collider2D collider = hit.collider;
            // The hero's own colliders are skipped so they neither block the ray nor get locked.
            if (collider == null || collider.transform.IsChildOf(hero.transform))
            {
                continue;
            }
            // Only a non-trigger collider on a terrain layer blocks the aim. A trigger on a
            // terrain layer is passed over.
            if (!collider.isTrigger
                && (terrainMask & (1 << collider.gameObject.layer)) != 0)
            {
                // Solid terrain blocks the aim.
                return null;
            }
            // Enemies that are not eligible do not block the ray; it continues to the next hit
            // behind them.
            if (TryResolveBrutalSmashTarget(collider, out HealthManager target)
                && IsWeaverAttackTargetEligible(target))
            {
                return target;
            }
        }
        return null;
    }

    /// <summary>
    /// Tracks the enemy under the aim each frame while charging. The lock cue plays whenever
    /// a target is acquired that differs from the previous one.
    /// </summary>
    private void UpdateBrutalSmashAimLock(Vector2 direction)
    {
        // The cue plays on acquiring a target or switching to another one, never on losing one.
        // Losing a target stores null, so aiming back at the same enemy plays the cue again.
        HealthManager newLockTarget = FindBrutalSmashAimLockTarget(direction);
        if (newLockTarget != null && newLockTarget != brutalSmashAimLockTarget)
        {
            PlayBrutalSmashLockSound();
        }
        brutalSmashAimLockTarget = newLockTarget;
    }

    /// <summary>
    /// Plays the Hunter's "Charged" sound effect at the hero's position through the default
    /// UI audio source.
    /// </summary>
    private void PlayBrutalSmashLockSound()
    {
        if (hero == null)
        {
            return;
        }
        // The reflected field is looked up once and cached in brutalSmashLockAudioField.
        if (brutalSmashLockAudioField == null)
        {
            // BindOrbHudFrame.hunterV2ChargedAudio is the AudioEvent the Hunter's HUD orbs play
            // when their gauge fills.
            brutalSmashLockAudioField = AccessTools.Field(
                typeof(BindOrbHudFrame), "hunterV2ChargedAudio");
        }
        // Prefer a frame that lives in a valid scene; otherwise fall back to any instance.
        BindOrbHudFrame hudFrame = null;
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, which is why a
        // frame in a valid scene is preferred.
        BindOrbHudFrame[] hudFrames = Resources.FindObjectsOfTypeAll<BindOrbHudFrame>();
        for (int i = 0; i < hudFrames.Length; i++)
        {
            if (hudFrames[i] != null && hudFrames[i].gameObject.scene.IsValid())
            {
                hudFrame = hudFrames[i];
                break;
            }
        }
        if (hudFrame == null && hudFrames.Length > 0)
        {
            hudFrame = hudFrames[0];
        }
        if (brutalSmashLockAudioField == null || hudFrame == null)
        {
            // Missing audio is reported once, not on every lock.
            if (!brutalSmashLockAudioLogged)
            {
                brutalSmashLockAudioLogged = true;
                WeaverCrestPlugin.ModLog.LogWarning("Brutal Smash lock sound: Hunter focus audio not found "
                    + "(field=" + (brutalSmashLockAudioField != null)
                    + ", hud=" + (hudFrame != null) + ").");
            }
            return;
        }
        // Reads the field's value from the chosen HUD frame and plays it once at the hero's
        // position.
        AudioEvent chargedEvent = (AudioEvent)brutalSmashLockAudioField.GetValue(hudFrame);
        chargedEvent.SpawnAndPlayOneShot(
            GlobalSettings.Audio.DefaultUIAudioSourcePrefab,
            hero.transform.position);
    }

    /// <summary>
    /// Returns the point where the aim ray first hits terrain, or the ray's full-length end if
    /// there is none.
    /// </summary>
    private static Vector2 GetBrutalSmashAimLinePoint(
        Vector2 origin,
        Vector2 direction,
        float range,
        int terrainMask)
    {
        // With an empty mask there is nothing to hit, so the full-length end is returned.
        if (terrainMask != 0)
        {
            RaycastHit2D hit = Physics2D.Raycast(origin, direction, range, terrainMask);
            if (hit.collider != null)
            {
                return hit.point;
            }
        }
        return origin + direction * range;
    }

    private void SpawnBrutalSmashRipple(Vector2 position)
    {
        float size = WeaverCrestPlugin.BrutalSmashRippleSize.Value;
        // The first size argument is 30 percent of the configured ripple size and the second is
        // the full size. Lifetime and strength are also taken from config.
        WeaverRippleDistortion.Spawn(
            position,
            size * 0.30f,
            size,
            WeaverCrestPlugin.BrutalSmashRippleLifetime.Value,
            WeaverCrestPlugin.BrutalSmashRippleStrength.Value);
    }

    /// <summary>
    /// Short scale pop over 0.08 seconds of unscaled time. It stops early if the visual leaves this
    /// object's hierarchy or its render depth is no longer current.
    /// </summary>
    private IEnumerator AnimateBrutalSmashProjectileAppear(GameObject visual)
    {
        float timer = 0f;
        while (timer < 0.08f && visual != null)
        {
            if (!WeaverRenderDepth.IsCurrent(visual) || visual.transform.parent != transform)
            {
                yield break;
            }
            float progress = timer / 0.08f;
            // A quarter sine wave moves quickly at first. At progress 0.5 the scale is 0.55 + 0.7
            // * sin(0.785) ≈ 1.045.
            float scale = Mathf.Lerp(0.55f, 1.25f, Mathf.Sin(progress * 1.5707963f));
            visual.transform.localScale = Vector3.one * scale;
            timer += Time.unscaledDeltaTime;
            yield return null;
        }
        // The last animated frame usually stops short of progress 1, so the final scale is set
        // explicitly, under the same checks.
        if (visual != null && visual.transform.parent == transform
            && WeaverRenderDepth.IsCurrent(visual))
        {
            visual.transform.localScale = Vector3.one * 1.25f;
        }
    }

    private Vector2 GetBrutalSmashHomingDirection(
        Vector2 position,
        Vector2 currentDirection,
        float homingRange,
        float homingTurnRate,
        int terrainMask)
    {
        // A range, turn rate or heading of zero or less disables homing and keeps the current
        // heading.
        if (homingRange <= 0.0001f || homingTurnRate <= 0.0001f
            || currentDirection.sqrMagnitude <= 0.0001f)
        {
            return currentDirection;
        }

        // Only colliders on layer 11 are considered for homing.
        int layerMask = 1 << 11;
        Collider2D[] colliders = Physics2D.OverlapCircleAll(position, homingRange, layerMask);
        HealthManager nearestTarget = null;
        Vector2 nearestPoint = Vector2.zero;
        float nearestDistance = float.PositiveInfinity;
        // An enemy with several colliders is counted once, using the first collider that resolves
        // to it.
        HashSet<HealthManager> processedTargets = new HashSet<HealthManager>();
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider2D collider = colliders[i];
            if (collider == null
                || !TryGetWeaverAttackTarget(collider, out HealthManager target)
                || !processedTargets.Add(target))
            {
                continue;
            }

            Vector2 targetPoint = collider.bounds.center;
            Vector2 toTarget = targetPoint - position;
            // Squared distance is enough here because it is only compared with other squared
            // distances.
            float distance = toTarget.sqrMagnitude;
            // A dot product of 0.15 or less rejects targets more than about 81 degrees off the
            // current heading, so the needle never curls back toward enemies behind it.
            if (distance <= 0.0001f || distance >= nearestDistance
                || Vector2.Dot(currentDirection.normalized, toTarget.normalized) <= 0.15f)
            {
                continue;
            }

            if (terrainMask != 0)
            {
                // Enemies behind terrain are skipped so the needle does not bend into walls.
                RaycastHit2D terrainHit = Physics2D.Linecast(position, targetPoint, terrainMask);
                if (terrainHit.collider != null)
                {
                    continue;
                }
            }

            nearestTarget = target;
            nearestPoint = targetPoint;
            nearestDistance = distance;
        }

        if (nearestTarget == null)
        {
            return currentDirection;
        }

        Vector2 targetDirection = (nearestPoint - position).normalized;
        float currentAngle = Mathf.Atan2(currentDirection.y, currentDirection.x) * Mathf.Rad2Deg;
        float targetAngle = Mathf.Atan2(targetDirection.y, targetDirection.x) * Mathf.Rad2Deg;
        // Turns at most the turn rate times the frame time, in degrees. At 360 degrees per second
        // and 1/60 second frames, that is 6 degrees per frame.
        float turnedAngle = Mathf.MoveTowardsAngle(
            currentAngle,
            targetAngle,
            homingTurnRate * Time.unscaledDeltaTime);
        float radians = turnedAngle * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
    }

    /// <summary>
    /// Resolves the enemy health target that owns the collider, if any.
    /// </summary>
    private bool TryResolveBrutalSmashTarget(
        Collider2D collider,
        out HealthManager target)
    {
        return TryGetWeaverAttackTarget(collider, out target);
    }

    /// <summary>
    /// Applies the small subset of interactions the needle may perform against non-enemy
    /// scenery and projectiles, using exact collider/component queries.
    /// </summary>
    private bool TryApplyBrutalSmashWorldInteraction(
        Collider2D collider,
        Vector2 centre,
        NailSlash interactionSlash,
        DamageEnemies interactionDamager,
        Collider2D interactionCollider,
        HashSet<int> interactedObjects)
    {
        // Rejects missing, disabled or inactive colliders, the hero's own parts, the interaction
        // collider itself, anything off the hero's plane, and charmed sources. The return value
        // tells whether the collider was treated as scenery or a projectile, not whether anything
        // changed this time.
        if (collider == null || hero == null || !collider.enabled
            || !collider.gameObject.activeInHierarchy || collider.transform.IsChildOf(hero.transform)
            || collider == interactionCollider || !collider.transform.IsOnHeroPlane()
            || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
        {
            return false;
        }

        // Enemy projectiles are broken through their own break event.
        if (TryGetAirSpinEnemyProjectileObject(collider, out GameObject fromEnemyProjectile))
        {
            // Each enemy projectile object is broken once per shot. Repeat contacts still return
            // true.
            if (fromEnemyProjectile != null && interactedObjects.Add(fromEnemyProjectile.GetInstanceID()))
            {
                SendAirSpinProjectileBreakEvent(collider, fromEnemyProjectile);
            }
            return true;
        }
        IBreakableProjectile breakableProjectile = collider.GetComponentInParent<IBreakableProjectile>();
        if (breakableProjectile != null)
        {
            UnityEngine.Object heroPartner = breakableProjectile as UnityEngine.Object;
            // The dedupe key is the projectile component's object when it is a Unity object,
            // otherwise the collider.
            int heroProjectileInteractionId = heroPartner != null
                ? heroPartner.GetInstanceID()
                : collider.GetInstanceID();
            if (interactedObjects.Add(heroProjectileInteractionId))
            {
                breakableProjectile.QueueBreak(new IBreakableProjectile.HitInfo { isWall = false });
            }
            return true;
        }
        // Enemies return false here, which keeps them out of the scenery path.
        if (collider.GetComponentInParent<HealthManager>() != null)
        {
            // Enemies are handled by the damage path, not here.
            return false;
        }

        GrassCut grassCut = collider.GetComponentInParent<GrassCut>();
        BreakableObject breakable = collider.GetComponentInParent<BreakableObject>();
        TinkEffect exactTink = collider.GetComponent<TinkEffect>()
            ?? collider.GetComponentInParent<TinkEffect>();
        // Colliders on layer 19 also receive a scene hit.
        bool hazardOverlap = collider.gameObject.layer == 19;
        if (grassCut == null && breakable == null && exactTink == null && !hazardOverlap)
        {
            return false;
        }

        // The key used for dedupe is chosen in this order: grass, then breakable, then tink owner,
        // then the collider's own object.
        GameObject sceneObject = grassCut != null
            ? grassCut.gameObject
            : breakable != null
                ? breakable.gameObject
                : exactTink != null
                    ? exactTink.gameObject
                    : collider.gameObject;
        // An object already handled this shot returns true without acting again.
        if (sceneObject == null || !interactedObjects.Add(sceneObject.GetInstanceID()))
        {
            return true;
        }

        bool handled = false;
        if (interactionDamager != null)
        {
            handled |= interactionDamager.DoDamage(collider.gameObject, true);
        }
        // Grass is cut only when the air-spin collider is present and GrassCut accepts it.
        if (grassCut != null && interactionCollider != null && GrassCut.ShouldCut(interactionCollider))
        {
            grassCut.Cut(interactionCollider);
            handled = true;
        }
        if (breakable != null && interactionCollider != null)
        {
            // BreakableObject.OnTriggerEnter2D is private, so it is invoked through SendMessage.
            breakable.gameObject.SendMessage(
                "OnTriggerEnter2D",
                interactionCollider,
                SendMessageOptions.DontRequireReceiver);
            handled = true;
        }
        // Breakables, tink objects and layer 19 colliders also receive a scene hit built from this
        // contact.
        if (hazardOverlap || breakable != null || exactTink != null)
        {
            HitTaker.Hit(
                collider.gameObject,
                BuildBrutalSmashSceneHit(collider, centre, interactionSlash),
                3);
            handled = true;
        }
        if (exactTink != null && interactionSlash != null)
        {
            // Trigger the tink reaction at the collider point closest to the hit centre.
            Vector2 reactionPoint = collider.ClosestPoint(centre);
            exactTink.TryDoTinkReactionNoDamager(interactionSlash.gameObject, true, true, true, ref reactionPoint);
            handled = true;
        }
        // handled is true if any of the actions above ran, or if the damager reported success.
        return handled;
    }

    private HitInstance BuildBrutalSmashSceneHit(
        Collider2D collider,
        Vector2 centre,
        NailSlash interactionSlash)
    {
        // Without a collider, the contact falls back to the centre itself, which yields a
        // direction of 0.
        Vector2 contact = collider != null ? collider.ClosestPoint(centre) : centre;
        return new HitInstance
        {
            Source = interactionSlash != null ? interactionSlash.gameObject :
                hero != null ? hero.gameObject : gameObject,
            IsFirstHit = true,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            IsUsingNeedleDamageMult = true,
            DamageScalingLevel = PlayerData.instance != null
                ? PlayerData.instance.nailUpgrades + 1 : 1,
            DamageDealt = PlayerData.instance != null
                ? Mathf.Max(1, PlayerData.instance.nailDamage) : 1,
            // Direction points away from the hit centre.
            Direction = contact.x >= centre.x ? 0f : CounterThrowArcDegrees,
            MagnitudeMultiplier = 1f,
            Multiplier = 1f,
            IgnoreInvulnerable = true,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.None,
            SilkGeneration = HitSilkGeneration.PlayerDefault,
            IsHeroDamage = true,
            IsNailTag = true,
            NonLethal = false,
            CanTriggerBouncePod = true
        };
    }

    /// <summary>
    /// Builds a nail hit whose damage is the nail damage times the multiplier, rounded and at least
    /// 1: 13 × 1.4 = 18.2 gives 18. Landing hits push harder, with magnitude 1.8 instead of 1.1,
    /// but stun less, 0.35 against 1.35, and flying targets take no stun. Returns true only on a
    /// GenericHit.
    /// </summary>
    private bool ApplyBrutalSmashDamage(
        HealthManager target,
        float multiplier,
        Vector2 source,
        bool landingDamage)
    {
        if (!IsWeaverAttackTargetEligible(target) || PlayerData.instance == null)
        {
            return false;
        }

        HitInstance hit = new HitInstance
        {
            Source = hero != null ? hero.gameObject : gameObject,
            IsFirstHit = false,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            IsUsingNeedleDamageMult = true,
            DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
            DamageDealt = Mathf.Max(
                1,
                Mathf.RoundToInt(PlayerData.instance.nailDamage * multiplier)),
            Direction = target.TargetPoint.x >= source.x ? 0f : CounterThrowArcDegrees,
            MagnitudeMultiplier = landingDamage ? 1.8f : 1.1f,
            Multiplier = 1f,
            IgnoreInvulnerable = false,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.None,
            SilkGeneration = HitSilkGeneration.PlayerDefault,
            IsHeroDamage = true,
            IsNailTag = true,
            NonLethal = false,
            StunDamage = IsBrutalSmashFlyingTarget(target)
                ? 0f
                : landingDamage ? 0.35f : 1.35f
        };
        // The unblockable flag is raised only for the duration of this hit. The previous value is
        // restored in the finally block, so an outer hit keeps its own setting even if Hit throws.
        bool oldUnblockable = UnblockableSkillHitInProgress;
        UnblockableSkillHitInProgress = true;
        IHitResponder.Response response;
        try
        {
            response = target.Hit(hit);
        }
        finally
        {
            UnblockableSkillHitInProgress = oldUnblockable;
        }
        // Only a GenericHit is reported to the cast tracker, together with
        // brutalSmashCastGeneration.
        if (response == IHitResponder.Response.GenericHit)
        {
            WeaverSilkSkillCast.TryReportSuccessfulEnemyHit(brutalSmashCastGeneration, target, target.TargetPoint);
        }
        return response == IHitResponder.Response.GenericHit;
    }
}
