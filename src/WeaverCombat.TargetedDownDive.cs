/*
 * Runs the targeted down dive and the perfect-dodge probe. A downward cone test picks eligible
 * on-screen enemies. Each physics step, MaintainTargetedDownDivePhysics sweeps a blade box along
 * the thrust velocity and stops on the nearest target, a bounce object or terrain, recording it in
 * downDiveThrustContact. A miss onto ground runs the PlayDownDiveMissSlide coroutine, and
 * RestoreTargetedDownDiveState clears all dive state. The probe is armed by a grounded scuttle
 * press or the start of a sprint backflip, and TickPerfectDodgeNearMiss ages and disarms it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// True only when the enemy is at least 0.2 units ahead in the facing direction, at least 0.6
    /// units below, within TargetedDiveRange, at least 25 degrees below horizontal, inside the
    /// camera view and not behind environment.
    /// </summary>
    private bool IsTargetedDownDiveEnemyInCone(HealthManager enemy, float facing)
    {
        if (!IsWeaverAttackTargetEligible(enemy))
        {
            return false;
        }

        Vector2 origin = GetDownDiveHeroBounds().center;
        Vector2 target = GetDownDiveAimPoint(enemy);
        Vector2 offset = target - origin;
        float distance = offset.magnitude;

        // Worked example for the angle test: offset (2, -2) gives distance 2.83, and 2.83 * sin
        // 25° ≈ 1.20 < 2, so it passes. Offset (3, -1) gives 3.16 * 0.423 ≈ 1.34 > 1, which is too
        // shallow. Passing the y test also means distance exceeds 0.6, so the division by distance
        // below cannot be by zero.
        if (offset.x * facing < 0.2f
            || offset.y >= -0.6f
            || distance > TargetedDiveRange
            || -offset.y < distance * Mathf.Sin(25f * Mathf.Deg2Rad)
        )
        {
            return false;
        }

        // With no camera the enemy is rejected, so no dive target is chosen.
        Camera camera = FindCrossSlashCamera();
        if (camera == null)
        {
            return false;
        }

        // A viewport z of zero or less means the point is behind the camera. An x or y outside
        // 0..1 means it is off screen.
        Vector3 viewport = camera.WorldToViewportPoint(target);
        if (viewport.z <= 0f
            || viewport.x < 0f
            || viewport.x > 1f
            || viewport.y < 0f
            || viewport.y > 1f
        )
        {
            return false;
        }

        // Line of sight is tested only against the environment layer mask, so other enemies and
        // props do not block the aim.
        return !Helper.IsRayHittingNoTriggers(
            origin,
            offset / distance,
            distance,
            GlideCrestCache.EnvironmentLayerMask
        );
    }

    /// <summary>
    /// Aims at the largest-area collider that resolves to this same enemy, which skips small child
    /// hitboxes owned by other health managers.
    /// </summary>
    private Vector2 GetDownDiveAimPoint(HealthManager enemy)
    {
        Collider2D targetCollider = null;
        var bestArea = -1f;

        foreach (Collider2D candidate in
            enemy.GetComponentsInChildren<Collider2D>()
        )
        {
            if (!TryGetWeaverAttackTarget(candidate, out HealthManager target)
                || target != enemy
            )
            {
                continue;
            }

            // The area is taken from the axis-aligned bounds, not from the real collider shape.
            float area = candidate.bounds.size.x * candidate.bounds.size.y;
            if (area > bestArea)
            {
                bestArea = area;
                targetCollider = candidate;
            }
        }

        // ClosestPoint of the bounds centre returns the centre itself when it lies inside the
        // collider, and otherwise the nearest point on its edge. TargetPoint is used when no
        // collider qualifies.
        return targetCollider != null
            ? targetCollider.ClosestPoint(targetCollider.bounds.center)
            : (Vector2)enemy.TargetPoint;
    }

    /// <summary>
    /// Reports solid, upward-facing environment directly under the hero. The cast box is 0.08
    /// narrower and shorter than the hero, with a minimum of 0.1 per axis, so side walls touching
    /// the hero's edges are not hit. It is cast only 0.12 units down.
    /// </summary>
    private bool HasDownDiveGroundSupport()
    {
        Bounds heroBounds = GetDownDiveHeroBounds();
        Vector2 supportSize = new Vector2(
            Mathf.Max(0.1f, heroBounds.size.x - 0.08f),
            Mathf.Max(0.1f, heroBounds.size.y - 0.08f)
        );
        RaycastHit2D[] hits = Physics2D.BoxCastAll(
            heroBounds.center,
            supportSize,
            0f,
            Vector2.down,
            0.12f,
            GlideCrestCache.EnvironmentLayerMask
        );
        // A normal y above 0.5 accepts floors sloped less than 60 degrees. Walls and ceilings do
        // not count.
        foreach (RaycastHit2D hit in hits)
        {
            if (IsDownDiveBladeCandidate(hit.collider)
                && IsDownDiveTerrainSurface(hit.collider)
                && hit.normal.y > 0.5f
            )
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ground skid after a dive that ends on the floor without a target. It drives the skid clips
    /// frame by frame while the physics step applies the horizontal speed it writes into
    /// downDiveThrustVelocity.
    /// </summary>
    private IEnumerator PlayDownDiveMissSlide(float facing)
    {
        tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
        tk2dSprite sprite = hero.GetComponent<tk2dSprite>();
        tk2dSpriteAnimationClip startClip = animator != null
            ? animator.GetClipByName("Skid End 1")
            : null;
        tk2dSpriteAnimationClip endClip = animator != null
            ? animator.GetClipByName("Skid End 2")
            : null;
        // Both skid clips and the sprite must exist and have frames, because the loop indexes
        // clip.frames directly.
        if (startClip == null
            || endClip == null
            || sprite == null
            || startClip.frames.Length == 0
            || endClip.frames.Length == 0
        )
        {
            yield break;
        }

        // The imported body is disposed here, so GetDownDiveBladeBox afterwards falls back to its
        // default box.
        if (downDiveImportedBody != null)
        {
            downDiveImportedBody.Dispose();
        }
        downDiveImportedBody = null;
        // Play followed by Stop selects the clip without letting the animator advance it. The loop
        // below picks each frame itself.
        animator.Play(startClip);
        animator.Stop();
        downDiveHeldNoTargetFlight = false;
        downDiveSlideFacing = facing;
        if (facing > 0f)
        {
            hero.FaceRight();
        }
        else
        {
            hero.FaceLeft();
        }
        // This flag switches MaintainTargetedDownDivePhysics into its slide branch. The victim set
        // is cleared so each enemy can be bumped once per slide.
        downDiveGroundSlideActive = true;
        downDiveSlideVictims.Clear();
        if (hero.runEffectPrefab != null)
        {
            downDiveSlideDust = hero.runEffectPrefab.Spawn();
            downDiveSlideDust.transform.SetParent(hero.transform, false);
            downDiveSlideDust.StartEffect(true, false);
        }
        // Clearing the down-attack state and the invulnerability steps ends the dive's protection
        // for the slide.
        hero.cState.downAttacking = false;
        hero.cState.downspikeInvulnerabilitySteps = 0;

        // Example: thrust (12, -16) has impact speed 20 and horizontal fraction 0.6. A 6-unit drop
        // gives multiplier lerp(0.8, 1.2, 0.5) = 1.0. Slide speed is then 20 * (0.14 + 0.132) =
        // 5.44, before the config multiplier.
        float impactSpeed = downDiveThrustVelocity.magnitude;
        float horizontalFraction = impactSpeed > 0.01f
            ? Mathf.Abs(downDiveThrustVelocity.x) / impactSpeed
            : 0f;
        float heightDrop = Mathf.Max(
            0f,
            downDiveStartHeight - GetDownDiveHeroBounds().center.y
        );
        float heightMultiplier = Mathf.Lerp(
            0.8f,
            1.2f,
            Mathf.Clamp01(heightDrop / 12f)
        );
        float slideSpeed = Mathf.Clamp(
            impactSpeed * (0.14f + 0.22f * horizontalFraction) * heightMultiplier,
            0f,
            22f
        );
        slideSpeed *= WeaverCrestPlugin.DownDiveSlideDistanceMultiplier.Value;
        // The bonus exists only for drops over 12 units. A 20-unit drop gives ln(2) ≈ 0.69, so
        // with slide speed 5.44 the extra is about 1.32. It decays in the loop with a 0.08 s time
        // constant.
        float extraSpeed = slideSpeed * 0.35f * Mathf.Log(
            1f + Mathf.Max(0f, heightDrop - 12f) / 8f
        );
        // The duration grows by 0.004 s per unit of slide speed, stays at least
        // DownDiveEnemyExitDuration and is capped at 0.44 s. The last 0.07 s of it shows the end
        // clip.
        float duration = Mathf.Clamp(
            DownDiveEnemyExitDuration + slideSpeed * 0.004f,
            DownDiveEnemyExitDuration,
            0.44f
        );
        float startDuration = duration - 0.07f;
        float elapsed = 0f;
        // The slide stops when the dive becomes invalid, ground support is lost, a dash starts,
        // the hero rises, jump is pressed or time runs out. The loop only ends the coroutine and
        // does not restore dive state itself.
        while (IsTargetedDownDiveValid()
               && HasDownDiveGroundSupport()
               && !hero.cState.dashing
               && heroBody.linearVelocity.y <= 0.1f
               && elapsed < duration
        )
        {
            if (input != null
                && input.inputActions != null
                && input.inputActions.Jump.WasPressed
            )
            {
                break;
            }
            // Only x is set. The physics branch replaces y with a constant -2 to keep the hero
            // pressed to the ground.
            downDiveThrustVelocity = new Vector2(
                facing * (
                    slideSpeed * Mathf.Clamp01(1f - elapsed / duration)
                    + extraSpeed * Mathf.Exp(-elapsed / 0.08f)
                ),
                0f
            );
            ApplyDownDiveSlideContact(facing);
            tk2dSpriteAnimationClip clip = elapsed < startDuration
                ? startClip
                : endClip;
            if (animator.CurrentClip != clip)
            {
                animator.Play(clip);
                animator.Stop();
            }
            // brakingTime maps the start phase onto 0..0.35. Its first 0.05 covers frames 0..25%,
            // the next 0.25 covers 25..75% and the last 0.05 covers 75..100%, so the middle frames
            // hold longest. The end phase then runs linearly over 0.07 s.
            float brakingTime = elapsed / startDuration * 0.35f;
            float progress;
            if (brakingTime < 0.05f)
            {
                progress = brakingTime / 0.05f * 0.25f;
            }
            else if (brakingTime < 0.30f)
            {
                progress = 0.25f + (
                    brakingTime - 0.05f
                ) / 0.25f * 0.5f;
            }
            else if (elapsed < startDuration)
            {
                progress = 0.75f + (
                    brakingTime - 0.30f
                ) / 0.05f * 0.25f;
            }
            else
            {
                progress = (elapsed - startDuration) / 0.07f;
            }
            // The frame index is clamped to the last frame, since a progress of exactly 1 would
            // index one past the end.
            int frameIndex = Mathf.Min(
                clip.frames.Length - 1,
                Mathf.FloorToInt(Mathf.Clamp01(progress) * clip.frames.Length)
            );
            tk2dSpriteAnimationFrame frame = clip.frames[frameIndex];
            sprite.SetSprite(frame.spriteCollection, frame.spriteId);
            // The frame's velocity and sprite are set before yielding. Elapsed time advances only
            // after the frame has run.
            yield return null;

            // Holding the direction opposite the facing scales how fast elapsed advances by the
            // configured brake multiplier, which changes how long the slide lasts.
            bool braking = input != null
                && input.inputActions != null
                && (
                    facing > 0f
                        ? input.inputActions.Left.IsPressed
                        : input.inputActions.Right.IsPressed
                );
            elapsed += Time.deltaTime * (
                braking
                    ? WeaverCrestPlugin.DownDiveSlideBrakeMultiplier.Value
                    : 1f
            );
        }
    }

    /// <summary>
    /// Called every physics step while a dive runs. An invalid dive is torn down immediately, the
    /// slide and flight phases are handled separately, and held contact freezes the hero.
    /// </summary>
    internal void MaintainTargetedDownDivePhysics()
    {
        if (!downDiveThrustMotionActive)
        {
            return;
        }
        if (!IsTargetedDownDiveValid())
        {
            RestoreTargetedDownDiveState();
            return;
        }

        if (downDiveGroundSlideActive)
        {
            // The slide uses normal gravity, unlike the zero-gravity flight.
            heroBody.gravityScale = downDiveThrustOriginalGravity;
            if (!HasDownDiveGroundSupport()
                || hero.cState.dashing
                || heroBody.linearVelocity.y > 0.1f
            )
            {
                // The velocity is saved before CancelDownDive and written back afterwards, so a
                // jump, dash or fall that ended the slide keeps its momentum.
                Vector2 currentVelocity = heroBody.linearVelocity;
                CancelDownDive();
                heroBody.linearVelocity = currentVelocity;
                return;
            }
            heroBody.linearVelocity = new Vector2(
                downDiveThrustVelocity.x,
                -2f
            );
            return;
        }

        // The flight is gravity-free. Once a contact is held, the hero stays still until other
        // code resolves that contact.
        heroBody.gravityScale = 0f;
        if (downDiveThrustContact != null)
        {
            heroBody.linearVelocity = Vector2.zero;
            return;
        }

        // A near-zero thrust (squared magnitude 0.01 or less) skips all scanning and just applies
        // the velocity.
        if (downDiveThrustVelocity.sqrMagnitude > 0.01f)
        {
            hero.cState.downspikeInvulnerabilitySteps = Mathf.Max(
                hero.cState.downspikeInvulnerabilitySteps,
                TargetedDiveInvulnerabilitySteps
            );
            Vector2 direction = downDiveThrustVelocity.normalized;
            // The sweep covers one fixed step of travel plus the scan interval, so fast motion
            // cannot skip past thin colliders between steps.
            float sweep = TargetedDiveSpeed * Time.fixedDeltaTime
                          + CrossSlashSkillCaptureScanInterval;
            GetDownDiveBladeBox(
                direction,
                sweep,
                out Vector2 centre,
                out Vector2 size,
                out float angle
            );
            Collider2D[] hits = WeaverAttackQueries.OverlapBoxAll(
                centre,
                size,
                angle,
                Physics2D.DefaultRaycastLayers,
                float.NegativeInfinity,
                float.PositiveInfinity,
                "MaintainTargetedDownDivePhysics"
            );
            // Enemies are preferred: the bounce-object pass runs only when no target is found.
            bool contact = TryTakeDownDiveContact(hits, true)
                           || TryTakeDownDiveContact(hits, false);
            // Blade interactions run even after a contact is taken. They can also end the motion,
            // which is why downDiveThrustMotionActive is checked again.
            ApplyDownDiveBladeInteractions(hits);
            if (contact
                || downDiveThrustContact != null
                || !downDiveThrustMotionActive
            )
            {
                return;
            }
            // Terrain is tested last, so an enemy or bounce object in the same sweep wins over the
            // ground.
            if (TryTakeDownDiveTerrain(direction, sweep))
            {
                return;
            }
        }

        heroBody.linearVelocity = downDiveThrustVelocity;
    }

    /// <summary>
    /// Takes the nearest eligible collider as the dive contact. With targetsOnly it accepts only
    /// attack targets. Otherwise it accepts non-targets that are native bounce owners or
    /// surface-bounceable.
    /// </summary>
    private bool TryTakeDownDiveContact(
        Collider2D[] hits,
        bool targetsOnly
    )
    {
        Vector2 origin = GetDownDiveHeroBounds().center;
        Collider2D best = null;
        float bestDistance = float.MaxValue;
        for (int index = 0; index < hits.Length; index++)
        {
            Collider2D collider = hits[index];
            if (!IsDownDiveBladeCandidate(collider))
            {
                continue;
            }
            bool isTarget = TryGetWeaverAttackTarget(
                collider,
                out HealthManager _
            );
            if (targetsOnly)
            {
                if (!isTarget)
                {
                    continue;
                }
            }
            else if (isTarget
                     || !IsDownDiveNativeBounceOwner(collider)
                        && !IsDownDiveSurfaceBounceable(collider)
            )
            {
                continue;
            }

            // Distance is measured to the collider's closest point from the hero centre, so large
            // enemies register as soon as their edge is near.
            Vector2 point = collider.ClosestPoint(origin);
            Vector2 offset = point - origin;
            float distance = offset.magnitude;
            // The bounce probe further down runs only for colliders closer than the current best,
            // which limits its side effects.
            if (distance >= bestDistance)
            {
                continue;
            }
            // The ray stops 0.35 short of the point so terrain around the surface being hit does
            // not block it. Contacts within 0.35 skip the test.
            if (distance > 0.35f && Helper.IsRayHittingNoTriggers(
                origin,
                offset / distance,
                distance - 0.35f,
                GlideCrestCache.EnvironmentLayerMask
            ))
            {
                continue;
            }
            // A surface-bounce probe adds the collider to downDiveSceneInteractions. A collider
            // that fails the probe is therefore not probed again while its id stays in that set.
            if (!targetsOnly
                && !IsDownDiveNativeBounceOwner(collider)
                && !TryResolveDownDiveSurfaceBounce(collider)
            )
            {
                continue;
            }
            bestDistance = distance;
            best = collider;
        }

        if (best == null)
        {
            return false;
        }
        // A bounce is allowed only for surface bounces found in the second pass. Native bounce
        // pods and balloons are left to their own behaviour.
        downDiveContactAllowsBounce = !targetsOnly
                                       && !IsDownDiveNativeBounceOwner(best);
        downDiveThrustContact = best;
        heroBody.linearVelocity = Vector2.zero;
        return true;
    }

    private static bool IsDownDiveNativeBounceOwner(Collider2D collider)
    {
        return collider.GetComponentInParent<BouncePod>() != null
               || collider.GetComponentInParent<BounceBalloon>() != null
        ;
    }

    private void PlayDownDiveTerrainImpact(Collider2D collider)
    {
        if (collider == null)
        {
            return;
        }

        // Surfaces with a tink effect get the surface-bounce probe instead of a thunk effect.
        if (collider.GetComponentInParent<
                TinkEffect
            >() != null
           )
        {
            TryResolveDownDiveSurfaceBounce(collider);
            return;
        }

        TerrainThunkUtils.GetThunkProperties(
            collider.gameObject,
            out bool hasThunk,
            out bool _
        );
        if (!hasThunk)
        {
            return;
        }

        Bounds heroBounds = GetDownDiveHeroBounds();
        Vector2 point = collider.ClosestPoint(heroBounds.center);
        // The thunk effect spawns at the closest point to the hero, with a random rotation between
        // 0 and AirSpinSweepDegrees.
        GameObject thunkPrefab = GlobalSettings.Effects.EnemyNailTerrainThunk;
        if (thunkPrefab != null)
        {
            thunkPrefab.Spawn(
                point,
                Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, AirSpinSweepDegrees))
            );
        }
        NailSlashTerrainThunk.ReportDownspikeHitGround(point);
    }

    /// <summary>
    /// Makes a real hit on the collider and reports whether it caused a tink bounce. The result is
    /// read from downDiveTinkBounced, which is expected to be set during HitTaker.Hit while
    /// downDiveTinkProbe points at the source.
    /// </summary>
    private bool TryResolveDownDiveSurfaceBounce(Collider2D collider)
    {
        // Each object is probed once while its id remains in downDiveSceneInteractions, and a
        // repeat returns false.
        int targetId = collider.gameObject.GetInstanceID();
        if (!downDiveSceneInteractions.Add(targetId))
        {
            return false;
        }
        GameObject source = GetDownDiveHitSource();
        if (!source.TryGetComponent(out DamageEnemies tinkSource))
        {
            return false;
        }

        // The hit direction is forced to 270 for the probe. The finally block restores it and
        // clears the probe fields even if the hit throws.
        float originalDirection = tinkSource.direction;
        downDiveTinkProbe = tinkSource;
        downDiveTinkBounced = false;
        try
        {
            tinkSource.direction = 270f;
            HitTaker.Hit(
                collider.gameObject,
                BuildDownDiveSceneHit(),
                3
            );
            return downDiveTinkBounced;
        }
        finally
        {
            tinkSource.direction = originalDirection;
            downDiveTinkProbe = null;
            downDiveTinkBounced = false;
        }
    }

    /// <summary>
    /// First handles terrain the hero already overlaps, then casts the hero box along the dive for
    /// the sweep distance.
    /// </summary>
    private bool TryTakeDownDiveTerrain(Vector2 direction, float distance)
    {
        Bounds heroBounds = GetDownDiveHeroBounds();
        Collider2D[] overlaps = Physics2D.OverlapBoxAll(
            heroBounds.center,
            heroBounds.size,
            0f
        );
        foreach (Collider2D collider in overlaps)
        {
            if (IsDownDiveBladeCandidate(collider)
                && IsDownDiveTerrainSurface(collider)
            )
            {
                // When the hero is already inside terrain, it counts as landed only if ground
                // support is found below.
                downDiveThrustLanded = HasDownDiveGroundSupport();
                downDiveContactAllowsBounce = false;
                downDiveThrustContact = collider;
                heroBody.linearVelocity = Vector2.zero;
                return true;
            }
        }

        RaycastHit2D[] hits = Physics2D.BoxCastAll(
            heroBounds.center,
            heroBounds.size,
            0f,
            direction,
            distance
        );
        for (int index = 0; index < hits.Length; index++)
        {
            Collider2D collider = hits[index].collider;
            if (!IsDownDiveBladeCandidate(collider)
                || !IsDownDiveTerrainSurface(collider)
            )
            {
                continue;
            }

            // The first qualifying hit in the returned array is used. An upward normal (y above
            // 0.5) marks it as a landing rather than a wall hit.
            downDiveThrustLanded = hits[index].normal.y > 0.5f;
            downDiveContactAllowsBounce = false;
            downDiveThrustContact = collider;
            heroBody.linearVelocity = Vector2.zero;
            // The hero is moved to 0.02 short of the hit so it rests against the surface without
            // overlapping it.
            heroBody.position += direction * Mathf.Max(
                0f,
                hits[index].distance - 0.02f
            );
            return true;
        }
        return false;
    }

    private static bool IsDownDiveTerrainSurface(Collider2D collider)
    {
        // Only solid colliders on a layer inside the environment mask count as terrain. Triggers
        // never do.
        int layerBit =
            1 << collider.gameObject.layer;
        return !collider.isTrigger
               && (layerBit & GlideCrestCache.EnvironmentLayerMask) != 0;
    }

    private bool IsDownDiveBladeCandidate(Collider2D collider)
    {
        // Excludes the hero's own colliders, objects off the hero's plane and charmed sources.
        return collider != null
               && collider.enabled
               && collider.gameObject.activeInHierarchy
               && !collider.transform.IsChildOf(hero.transform)
               && collider.transform.IsOnHeroPlane()
               && !WeaverNeedolinCharm.IsCharmedSource(collider.gameObject);
    }

    private void GetDownDiveBladeBox(
        Vector2 direction,
        float sweep,
        out Vector2 centre,
        out Vector2 size,
        out float angle
    )
    {
        // The imported body's box is used when available. Otherwise a 0.36 by 2.05 box is placed
        // 1.525 units ahead of the hero along the dive direction.
        if (downDiveImportedBody == null
            || !downDiveImportedBody.TryGetThrustBladeBox(
                out centre,
                out size
            )
        )
        {
            centre = (Vector2)hero.transform.position
                     + direction * 1.525f;
            size = new Vector2(0.36f, 2.05f);
        }
        // The extra 90 degrees aligns the box's long y side with the direction. Straight down,
        // atan2 gives -90, so the angle is 0 and the box stands upright.
        angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 90f;
        WeaverAttackGeometry.TuneDownDive(
            ref centre,
            ref size,
            ref angle,
            hero.cState.facingRight ? 1f : -1f,
            WeaverCrestPlugin.DownDiveHitboxOffsetX.Value,
            WeaverCrestPlugin.DownDiveHitboxOffsetY.Value,
            WeaverCrestPlugin.DownDiveHitboxScale.Value,
            WeaverCrestPlugin.DownDiveHitboxStretchX.Value,
            WeaverCrestPlugin.DownDiveHitboxStretchY.Value,
            WeaverCrestPlugin.DownDiveHitboxRotation.Value
        );
    }

    private void ApplyDownDiveSlideContact(float facing)
    {
        // Bumps enemies the hero's body overlaps during the slide. downDiveSlideVictims makes each
        // enemy count once per slide.
        Bounds heroBounds = GetDownDiveHeroBounds();
        foreach (Collider2D collider in WeaverAttackQueries.OverlapBoxAll(
                     heroBounds.center,
                     heroBounds.size,
                     0f,
                     Physics2D.DefaultRaycastLayers,
                     float.NegativeInfinity,
                     float.PositiveInfinity,
                     "ApplyDownDiveSlideContact"
                 )
                )
        {
            if (!TryGetWeaverAttackTarget(collider, out HealthManager enemy)
                || !IsWeaverAttackTargetEligible(enemy)
                || !downDiveSlideVictims.Add(enemy.GetInstanceID())
            )
            {
                continue;
            }

            HitInstance hit = BuildDashCollisionHit(facing);
            // Damage is 20% of nail damage, rounded, with a minimum of 1. Nail damage 13 gives
            // 2.6, which rounds to 3.
            hit.DamageDealt = Mathf.Max(
                1,
                Mathf.RoundToInt(PlayerData.instance.nailDamage * 0.20f)
            );
            // Slide bumps generate no silk.
            hit.SilkGeneration = HitSilkGeneration.None;
            if (enemy.Hit(hit) == IHitResponder.Response.DamageEnemy)
            {
                SpawnWeaverCounterSlashImpact(enemy);
            }
        }
    }

    /// <summary>
    /// Uses the captured hero collider while it is enabled. Otherwise it uses a box of
    /// TargetedDiveBodyFallbackSize at the hero position.
    /// </summary>
    private Bounds GetDownDiveHeroBounds()
    {
        if (downDiveHeroCollider != null && downDiveHeroCollider.enabled)
        {
            return downDiveHeroCollider.bounds;
        }

        return new Bounds(
            hero.transform.position,
            new Vector3(
                TargetedDiveBodyFallbackSize.x,
                TargetedDiveBodyFallbackSize.y,
                1f
            )
        );
    }

    private float ResolveDownDiveFacing()
    {
        float facing = hero.cState.facingRight ? 1f : -1f;
        if (input != null && input.inputActions != null)
        {
            bool left = input.inputActions.Left.IsPressed;
            bool right = input.inputActions.Right.IsPressed;
            // Input overrides the facing only when exactly one of left and right is held. Both or
            // neither keeps the current facing.
            if (left != right)
            {
                facing = right ? 1f : -1f;
            }
        }

        if ((facing > 0f) != hero.cState.facingRight)
        {
            if (facing > 0f)
            {
                hero.FaceRight();
            }
            else
            {
                hero.FaceLeft();
            }
        }
        return facing;
    }

    /// <summary>
    /// Applies scene hits from the blade to colliders that did not become the contact. Bounce
    /// objects and targets are skipped because the contact passes handle them.
    /// </summary>
    private void ApplyDownDiveBladeInteractions(Collider2D[] hits)
    {
        Vector2 origin = GetDownDiveHeroBounds().center;
        for (int index = 0; index < hits.Length; index++)
        {
            Collider2D collider = hits[index];
            // The clash attempt runs before the target check. A clashable attacker that parries is
            // therefore not also treated as a target.
            if (!IsDownDiveBladeCandidate(collider)
                || collider == downDiveThrustContact
                || IsDownDiveSurfaceBounceable(collider)
                || IsDownDiveNativeBounceOwner(collider)
                || TryDownDiveClashAttack(collider, origin)
                || TryGetWeaverAttackTarget(
                    collider,
                    out HealthManager _
                )
            )
            {
                continue;
            }
            TryApplyWeaverBladeSceneInteraction(
                collider,
                origin,
                BuildDownDiveSceneHit(),
                downDiveSceneInteractions
            );
        }
    }

    private bool TryDownDiveClashAttack(
        Collider2D collider,
        Vector2 origin
    )
    {
        // Each DamageHero object can clash only once while its id remains in
        // downDiveSceneInteractions.
        DamageHero clash = collider.GetComponentInParent<DamageHero>();
        if (clash == null
            || !clash.canClashTink
            || !clash.isActiveAndEnabled
            || !downDiveSceneInteractions.Add(
                clash.gameObject.GetInstanceID()
            )
        )
        {
            return false;
        }

        return TryParryWeaverAttack(collider, origin);
    }

    /// <summary>
    /// Ends the dive and puts back gravity, velocity and all dive fields.
    /// </summary>
    private void RestoreTargetedDownDiveState()
    {
        // Launch preservation is decided first, because HasDownDiveGroundSupport reads
        // downDiveHeroCollider, which is cleared below.
        bool preserveLaunch = downDiveGroundSlideActive
                              && heroBody != null
                              && (
                                  heroBody.linearVelocity.y > 0.1f
                                  || hero.cState.dashing
                                  || !HasDownDiveGroundSupport()
                              );
        downDiveHeldNoTargetFlight = false;
        downDiveGroundSlideActive = false;
        if (downDiveSlideDust != null)
        {
            downDiveSlideDust.Stop();
        }
        downDiveSlideDust = null;
        downDiveContactAllowsBounce = false;
        downDiveThrustLanded = false;
        // Velocity is zeroed only if motion was active and the hero is not jumping, dashing or
        // falling off the slide.
        bool wasActive = downDiveThrustMotionActive;
        downDiveThrustMotionActive = false;
        // Gravity is restored only when the dive recorded that it held it, so the saved value is
        // never applied stale.
        if (downDiveThrustGravityHeld && heroBody != null)
        {
            heroBody.gravityScale = downDiveThrustOriginalGravity;
        }
        downDiveThrustGravityHeld = false;
        if (wasActive && heroBody != null && !preserveLaunch)
        {
            heroBody.linearVelocity = Vector2.zero;
        }
        if (downDiveImportedBody != null)
        {
            downDiveImportedBody.Dispose();
        }
        downDiveImportedBody = null;
        downDiveHeroCollider = null;
        // A scene value of -1 marks no dive scene.
        downDiveThrustScene = -1;
        downDiveThrustContact = null;
    }

    internal void TryArmScuttleDodge()
    {
        // Arms only while down is held with no horizontal input and the scuttle charm is equipped.
        if (!IsWeaverEquipped()
            || input == null
            || !IsScuttlebraceEquipped()
            || !input.inputActions.Down.IsPressed
            || input.inputActions.Left.IsPressed
            || input.inputActions.Right.IsPressed
        )
        {
            return;
        }

        // ArmScuttleDodgeWindow raises this 0.2 to its 0.3 minimum.
        ArmScuttleDodgeWindow(0.2f);
    }

    private void ArmScuttleDodgeWindow(float duration)
    {
        ArmPerfectDodgeProbe(true, Mathf.Max(0.3f, duration));
    }

    internal void TickPerfectDodgeNearMiss()
    {
        // Any blocking state disarms the probe and resets backflip edge detection.
        if (!IsWeaverEquipped()
            || executionActive
            || hero == null
            || hero.cState.dead
            || hero.cState.transitioning
        )
        {
            wasBackflipping = false;
            DisarmPerfectDodgeProbe();
            return;
        }

        tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
        bool backflipping = animator != null
                            && animator.IsPlaying("Sprint Backflip");
        // Only the first frame of a backflip arms the probe, for 0.30 s, so a continuing backflip
        // does not re-arm it.
        if (backflipping && !wasBackflipping)
        {
            ArmPerfectDodgeProbe(false, 0.30f);
        }
        wasBackflipping = backflipping;

        if (!perfectDodgeProbeArmed)
        {
            return;
        }

        // Scuttle probes record whether an actual backstep or scuttle evade happened inside the
        // window.
        if (perfectDodgeProbeFromScuttle)
        {
            bool scuttleSlide = IsWeaverBackstepActive()
                                || IsScuttlebraceEquipped()
                                    && hero.cState.evading;
            if (scuttleSlide)
            {
                perfectDodgeProbeObservedMotion = true;
            }
        }
        // Expiry uses unscaled time, so slow motion does not lengthen the window.
        if (Time.unscaledTime > perfectDodgeProbeEnds)
        {
            DisarmPerfectDodgeProbe();
        }
    }

    /// <summary>
    /// Builds the probe box from the hero's box collider in world space and records which attacks
    /// already overlap it.
    /// </summary>
    private void ArmPerfectDodgeProbe(bool fromScuttle, float duration)
    {
        if (linkTimeActive
            || hero == null
            || hero.heroBox == null
        )
        {
            return;
        }
        // This local heroBody is the hero box collider and shadows the rigidbody field of the same
        // name.
        BoxCollider2D heroBody = hero.heroBox.GetComponent<BoxCollider2D>();
        if (heroBody == null)
        {
            return;
        }

        DisarmPerfectDodgeProbe();
        // lossyScale can be negative when the hero is flipped. Abs keeps the size positive, while
        // the offset keeps its sign so the centre mirrors with the hero.
        Vector3 scale = heroBody.transform.lossyScale;
        Vector2 worldSize = new Vector2(
            Mathf.Abs(heroBody.size.x * scale.x),
            Mathf.Abs(heroBody.size.y * scale.y)
        );
        // The size is raised per axis to at least PerfectDodgeMinBodySize.
        worldSize = Vector2.Max(worldSize, PerfectDodgeMinBodySize);
        Vector2 worldCenter = (Vector2)heroBody.transform.position
            + new Vector2(
                heroBody.offset.x * scale.x,
                heroBody.offset.y * scale.y
            );
        perfectDodgeProbeArmed = true;
        perfectDodgeProbeFromScuttle = fromScuttle;
        // A backstep that is already running counts as observed motion from the start.
        perfectDodgeProbeObservedMotion = fromScuttle && IsWeaverBackstepActive();
        // The window lasts at least 0.05 s.
        perfectDodgeProbeEnds = Time.unscaledTime
                                + Mathf.Max(
                                    0.05f,
                                    duration
                                );
        perfectDodgeProbeLocalOffset = worldCenter - (Vector2)hero.transform.position;
        perfectDodgeProbeSize = worldSize;
        perfectDodgeProbeOriginCenter = worldCenter;
        perfectDodgeProbeOriginSize = worldSize;
        perfectDodgeProbePreviousCenter = worldCenter;
        perfectDodgeProbeHasPreviousCenter = true;
        // Attacks overlapping at arm time are recorded so they can be told apart from attacks that
        // arrive during the window.
        CapturePerfectDodgeInitialOverlaps(
            perfectDodgeProbeOriginCenter,
            perfectDodgeProbeOriginSize
        );
    }

    private void CapturePerfectDodgeInitialOverlaps(
        Vector2 center,
        Vector2 size
    )
    {
        perfectDodgeInitialOverlapIds.Clear();
        ContactFilter2D filter = CreatePerfectDodgeAttackFilter();
        // The count is at most the length of perfectDodgeOverlapResults, and overlaps beyond it
        // are not seen.
        int count = Physics2D.OverlapBox(
            center,
            size,
            0f,
            filter,
            perfectDodgeOverlapResults
        );
        for (int index = 0; index < count; index++)
        {
            Collider2D collider = perfectDodgeOverlapResults[index];
            if (collider != null
                && IsLivePerfectDodgeAttackAtWindowStart(collider)
            )
            {
                perfectDodgeInitialOverlapIds.Add(
                    collider.GetInstanceID()
                );
            }
            // Each used slot is nulled so the shared buffer holds no collider references between
            // calls.
            perfectDodgeOverlapResults[index] = null;
        }
    }

    private static bool IsLivePerfectDodgeAttackAtWindowStart(
        Collider2D collider
    )
    {
        if (collider == null
            || !collider.enabled
            || !collider.gameObject.activeInHierarchy
        )
        {
            return false;
        }
        // The DamageHero check tries the collider's own object first, then its parents.
        DamageHero damageHero = collider.GetComponent<DamageHero>();
        if (damageHero == null)
        {
            damageHero = collider.GetComponentInParent<DamageHero>();
        }
        if (damageHero != null)
        {
            return damageHero.enabled && damageHero.CanCauseDamage;
        }
        // Without a DamageHero, only colliders on layer 22 qualify, and only if a PlayMaker FSM on
        // the object or its direct parent, or a registry owner, marks them as attacks.
        if (collider.gameObject.layer != 22)
        {
            return false;
        }
        return collider.GetComponent<PlayMakerFSM>() != null
               || collider.transform.parent != null
               && collider.transform.parent
                       .GetComponent<PlayMakerFSM>() != null
               || WeaverAttackSourceRegistry.ResolveOwner(
                   collider.gameObject
               ) != null;
    }

    private void DisarmPerfectDodgeProbe()
    {
        // Resets every probe field, including both id sets, so the next arm starts clean.
        perfectDodgeProbeArmed = false;
        perfectDodgeProbeFromScuttle = false;
        perfectDodgeProbeObservedMotion = false;
        perfectDodgeProbeEnds = 0f;
        perfectDodgeProbeLocalOffset = Vector2.zero;
        perfectDodgeProbeSize = Vector2.zero;
        perfectDodgeProbeOriginCenter = Vector2.zero;
        perfectDodgeProbeOriginSize = Vector2.zero;
        perfectDodgeProbePreviousCenter = Vector2.zero;
        perfectDodgeProbeHasPreviousCenter = false;
        perfectDodgeCheckedColliderIds.Clear();
        perfectDodgeInitialOverlapIds.Clear();
    }
}
