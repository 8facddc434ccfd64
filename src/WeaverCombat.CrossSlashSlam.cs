/*
 * Runs the slam finale of a multi-pass slash skill and the targeting and capture helpers it relies
 * on. The pass helpers produce endpoints and bowed points for each sweep. The wait coroutines and
 * the slam loop call HoldCrossSlashVictims and MaintainCrossSlashProtection every frame on
 * unscaled time. The slam lifts the hero above the tallest captured victim, hovers, and dives to
 * contact. It then drags the victims down until a probe finds floor or a hazard, or a time limit
 * runs out, and applies the final hits. All of this shares the crossSlashVictims list, the
 * capture-scan timer and the static slam clips, which are cached per scene-load generation.
 */
using System.Collections;
using System.Collections.Generic;
using GlobalEnums;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Works out where one sweep starts and ends: a line through the centre at the angle chosen for
    /// this pass, travelRadius long on each side. The travel radius never drops below 1.8, so a
    /// small zone still gives a visible sweep.
    /// </summary>
    private void GetCrossSlashSkillPassEndpoints(Vector2 centre, float radius, int pass, out Vector2 from, out Vector2 to)
    {
        bool forward = pass % 2 == 0;
        float travelRadius = Mathf.Max(1.8f, radius * CrossSlashSkillTravelRadiusScale);
        // Double modulo keeps negative pass numbers in range: with 4 angles, pass -1 gives (-1 +
        // 4) % 4 = 3.
        int angleIndex = ((pass % CrossSlashSkillPassAngles.Length) + CrossSlashSkillPassAngles.Length)
                         % CrossSlashSkillPassAngles.Length;
        float angle = CrossSlashSkillPassAngles[angleIndex] * Mathf.Deg2Rad;
        Vector2 axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        // Odd passes negate the axis, so the start and end swap sides and the sweep runs the other
        // way along its line.
        if (!forward)
        {
            axis = -axis;
        }

        // Both endpoints go through ClampCrossSlashPoint with the centre, so they can end up
        // closer than travelRadius.
        from = ClampCrossSlashPoint(centre, centre - axis * travelRadius);
        to = ClampCrossSlashPoint(centre, centre + axis * travelRadius);
    }

    /// <summary>
    /// Moves along from→to and bows sideways by sin(t·π)·radius·0.22, so the offset is zero at both
    /// ends and largest at t = 0.5. With radius 3 and t = 0.5 the point sits 0.66 off the line, on
    /// the opposite side for odd passes.
    /// </summary>
    private Vector2 GetCrossSlashSkillPassPoint(
        Vector2 centre,
        Vector2 from,
        Vector2 to,
        float radius,
        int pass,
        float t)
    {
        Vector2 line = to - from;
        // A near-zero line has no usable perpendicular, so the bow falls back to straight up
        // instead of normalising a zero vector.
        Vector2 normal = line.sqrMagnitude > 0.0001f
            ? new Vector2(-line.y, line.x).normalized
            : Vector2.up;
        float arcMode = t * Mathf.PI;
        Vector2 point = Vector2.Lerp(from, to, t)
                        + normal * (Mathf.Sin(arcMode) * radius * (pass % 2 == 0 ? 0.22f : -0.22f));
        return ClampCrossSlashPoint(centre, point);
    }

    /// <summary>
    /// Counts unscaled time, so time scaling does not stretch the wait. When seconds is zero or
    /// less it ends before doing any holding at all.
    /// </summary>
    private IEnumerator WaitCrossSlashHeld(float seconds, Vector2 centre)
    {
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            elapsed += Time.unscaledDeltaTime;
            HoldCrossSlashVictims(centre);
            MaintainCrossSlashProtection();
            yield return null;
        }
    }

    /// <summary>
    /// Waits until an absolute unscaled-time deadline. Unlike WaitCrossSlashHeld, it also keeps
    /// pulling newly eligible enemies into the zone, through the throttled scan.
    /// </summary>
    private IEnumerator WaitCrossSlashHeldUntil(float deadline, Vector2 centre)
    {
        while (Time.unscaledTime < deadline)
        {
            TryCaptureCrossSlashVictims(centre, crossSlashZoneRadius);
            HoldCrossSlashVictims(centre);
            MaintainCrossSlashProtection();
            yield return null;
        }
    }

    /// <summary>
    /// Limits capture scans to one per CrossSlashSkillCaptureScanInterval. The next allowed time is
    /// set before the scan runs, so a scan that throws does not cause a rescan on every frame.
    /// </summary>
    private void TryCaptureCrossSlashVictims(Vector2 centre, float radius)
    {
        if (Time.unscaledTime < nextCrossSlashCaptureScan)
        {
            return;
        }

        nextCrossSlashCaptureScan = Time.unscaledTime + CrossSlashSkillCaptureScanInterval;
        CaptureCrossSlashVictimsInCircle(centre, radius);
    }

    /// <summary>
    /// Does nothing beyond the voice line when no available victim can act as the anchor. Otherwise
    /// it goes rise → hover → dive → drag-down, then ends in one of three ways: a hazard hurl,
    /// letting go, or a floor impact.
    /// </summary>
    private IEnumerator PlayCrossSlashSkillSlam(Vector2 centre, List<CrossSlashPendingFinisher> pendingFinishers)
    {
        PlayChargedSlashVoice();

        CrossSlashVictim anchor = FindCrossSlashSlamAnchor();
        if (anchor != null)
        {
            HoldCrossSlashVictims(centre);
            // The top extent is measured again here because every hero position in the slam stacks
            // the hero on top of the anchor.
            anchor.TopExtent = ComputeCrossSlashTopExtent(anchor.Target);
            float bottomExtent = anchor != null ? anchor.BottomExtent : GetCrossSlashDeepestBottomExtent();

            EnsureCrossSlashSlamClips();
            var bodyAnimator = hero.GetComponent<tk2dSpriteAnimator>();
            Vector2 heroFrom = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            // Passing float.MinValue switches off the floor clamp, so contact is simply the centre
            // height plus the anchor's top extent and the headroom.
            Vector2 contact = GetCrossSlashSlamHeroPosition(anchor, centre, float.MinValue);

            float apexHeight = CrossSlashSkillSlamApexHeight;
            // A low ceiling lowers the apex so the hero stays 0.8 below it, with a minimum of 0.4.
            // Example: apex 4 and a ceiling hit at 2 gives an apex of 1.2.
            RaycastHit2D ceiling = Physics2D.Raycast(
                contact,
                Vector2.up,
                apexHeight + 0.8f,
                GlideCrestCache.EnvironmentLayerMask);
            if (ceiling.collider != null)
            {
                apexHeight = Mathf.Max(0.4f, ceiling.distance - 0.8f);
            }

            Vector2 apex = contact + Vector2.up * apexHeight;
            hero.AnimCtrl.PlayClipForced("Airborne");
            float liftElapsed = 0f;
            Vector2 liftPrevious = heroFrom;
            // The rise eases from the hero's current spot to the apex with SmoothStep. Each frame
            // also draws blur from the previous position to the new one.
            while (liftElapsed < CrossSlashSkillSlamRiseDuration)
            {
                liftElapsed += Time.unscaledDeltaTime;
                float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(liftElapsed / CrossSlashSkillSlamRiseDuration));
                Vector2 liftCurrent = Vector2.Lerp(heroFrom, apex, eased);
                SetCrossSlashHeroPosition(liftCurrent, hero.cState.facingRight);
                SpawnSprintBodyMotionBlur(liftPrevious, liftCurrent, 0.7f);
                liftPrevious = liftCurrent;
                HoldCrossSlashVictims(centre);
                MaintainCrossSlashProtection();
                yield return null;
            }

            // Freezes the stab clip on its first frame for the hover. If the clip is missing, the
            // Dash animation is used instead.
            bool posedInAir = HoldCrossSlashSlamPose(bodyAnimator, 0);
            if (!posedInAir)
            {
                hero.AnimCtrl.PlayClipForced("Dash");
            }
            float hoverElapsed = 0f;
            while (hoverElapsed < CrossSlashSkillPreSlamPause)
            {
                hoverElapsed += Time.unscaledDeltaTime;
                SetCrossSlashHeroPosition(apex, hero.cState.facingRight);
                HoldCrossSlashVictims(centre);
                MaintainCrossSlashProtection();
                yield return null;
            }

            StopCrossSlashCameraFocus();
            float speed = CrossSlashSkillSlamSpeed;
            Vector2 drop = apex;
            // Speed builds up by the acceleration each frame up to the max speed. drop.y is
            // clamped to contact.y, so the loop ends exactly at contact and never overshoots.
            while (drop.y > contact.y)
            {
                float dt = Time.unscaledDeltaTime;
                speed = Mathf.Min(CrossSlashSkillSlamMaxSpeed, speed + CrossSlashSkillSlamAcceleration * dt);
                drop.y = Mathf.Max(contact.y, drop.y - speed * dt);
                SetCrossSlashHeroPosition(drop, hero.cState.facingRight);
                HoldCrossSlashVictims(centre);
                MaintainCrossSlashProtection();
                yield return null;
            }

            PlayTowerCrossSlashSound("lace_multi_slash_end", contact);

            float startCentreY = centre.y;
            Vector2 hold = centre;
            float carry = 0f;
            // The hold point starts at the zone centre and moves down with the victims, while
            // startCentreY keeps the original height for the drop-height records.
            CrossSlashSlamSurface surface = ProbeCrossSlashSlamSurface(hold, bottomExtent);
            while (true)
            {
                float dt = Time.unscaledDeltaTime;
                carry += dt;
                surface = ProbeCrossSlashSlamSurface(hold, bottomExtent);
                float bottom = hold.y - bottomExtent;
                // Stops over a lethal hazard once the victims' bottom is within the release height
                // above it. Over solid floor or a bounce hazard, it stops once the bottom is
                // within 0.08 of the surface.
                if ((surface.Found && surface.Hazard && bottom - surface.Y <= CrossSlashSkillHazardReleaseHeight)
                    || (surface.Found && !surface.Hazard && bottom <= surface.Y + 0.08f))
                {
                    break;
                }

                // If nothing stops the carry within the time limit, the surface is marked not
                // found, so the let-go branch runs.
                if (carry >= CrossSlashSkillSlamMaxCarrySeconds)
                {
                    surface.Found = false;
                    break;
                }

                speed = Mathf.Min(CrossSlashSkillSlamMaxSpeed, speed + CrossSlashSkillSlamAcceleration * dt);
                float next = hold.y - speed * dt;
                if (surface.Found && !surface.Hazard)
                {
                    // Over solid ground the next height is clamped so the victims' bottom stays
                    // CrossSlashSkillCaptureScanInterval above the surface. Example: surface 0,
                    // extent 1, interval 0.1 keeps hold.y at or above 1.1.
                    next = Mathf.Max(next, surface.Y + bottomExtent + CrossSlashSkillCaptureScanInterval);
                }

                hold.y = next;
                // float.MinValue means no floor clamp, which is used when no floor was found or
                // the surface is a hazard.
                float clampY = surface.Found && !surface.Hazard ? surface.Y : float.MinValue;
                HoldCrossSlashVictimsDragged(hold, clampY);
                SetCrossSlashHeroPosition(
                    GetCrossSlashSlamHeroPosition(anchor, hold, clampY),
                    hero.cState.facingRight);
                MaintainCrossSlashProtection();
                yield return null;
            }

            if (surface.Found && surface.Hazard)
            {
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Silk Waltz slam: hurling the enemy into a " + surface.HazardType + " hazard.");
                yield return HurlCrossSlashVictimsIntoHazard(
                    anchor,
                    hold,
                    surface.Y,
                    startCentreY,
                    pendingFinishers);
            }
            else if (!surface.Found)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Silk Waltz slam: nothing below; letting go.");
                // With no surface, the victims' own current bottom is recorded as the floor, so
                // the drop heights reflect only how far they were carried.
                RecordCrossSlashSlamDropHeights(startCentreY, hold.y - bottomExtent, hold.y);
                ApplyCrossSlashSkillHits(6, CrossSlashSkillSlamDamage, finalHit: true, pendingFinishers: pendingFinishers);
                KnockCrossSlashVictimsDown();
            }
            else
            {
                float floorSurfaceY = surface.Y;
                float endCentreY = hold.y;
                RecordCrossSlashSlamDropHeights(startCentreY, floorSurfaceY, endCentreY);
                // The impact point sits at the zone's x, on the floor plus the hero's ground
                // clearance.
                crossSlashSlamImpactPoint = new Vector3(
                    centre.x,
                    floorSurfaceY + GetCrossSlashHeroGroundClearance(),
                    0.004f);
                HoldCrossSlashVictimsDragged(hold, floorSurfaceY);
                SetCrossSlashHeroPosition(
                    GetCrossSlashSlamHeroPosition(anchor, hold, floorSurfaceY),
                    hero.cState.facingRight);
                StartExecutionVisual(7, false);
                // int.MaxValue is clamped to the last frame of the stab clip, which holds the end
                // pose before the land clip.
                if (posedInAir)
                {
                    HoldCrossSlashSlamPose(bodyAnimator, int.MaxValue);
                }

                ApplyCrossSlashSkillHits(6, CrossSlashSkillSlamDamage, finalHit: true, pendingFinishers: pendingFinishers);
                KnockCrossSlashVictimsDown();
                SpawnCrossSlashGroundImpact(GetCrossSlashSlamPoint(centre));
                // The pose helper left the animator paused, so it has to be resumed or the land
                // clip would not advance.
                if (crossSlashSlamLandClip != null && bodyAnimator != null)
                {
                    bodyAnimator.Resume();
                    bodyAnimator.Play(crossSlashSlamLandClip);
                }
            }

        }

    }

    /// <summary>
    /// Finds the highest qualifying surface below the hold point within the probe range. Solid
    /// environment and bounce hazards (spikes, tar) count as floor with Hazard false; only the
    /// unbounceable hazard types set Hazard. With no match the result stays default, with Found
    /// false.
    /// </summary>
    private CrossSlashSlamSurface ProbeCrossSlashSlamSurface(Vector2 hold, float bottomExtent)
    {
        CrossSlashSlamSurface result = default;
        bool priorHitTriggers = Physics2D.queriesHitTriggers;
        RaycastHit2D[] hits;
        try
        {
            // Trigger hits are switched on so hazard triggers are reported. The previous global
            // setting is restored in finally, even if the raycast throws.
            Physics2D.queriesHitTriggers = true;
            hits = Physics2D.RaycastAll(hold, Vector2.down, CrossSlashSkillSlamProbeRange);
        }
        finally
        {
            Physics2D.queriesHitTriggers = priorHitTriggers;
        }

        float bestY = float.MinValue;
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit2D hit = hits[i];
            Collider2D collider = hit.collider;
            if (collider == null || IsCrossSlashSlamIgnoredCollider(collider))
            {
                continue;
            }

            float y = hit.point.y;
            // Hits above the hold point are skipped, and so are hits no higher than the best one
            // so far, which leaves the topmost valid surface.
            if (y > hold.y || y <= bestY)
            {
                continue;
            }

            // This is the same layer mask used for the ceiling and line-of-sight rays; only
            // non-trigger colliders on it count as floor.
            bool solid = !collider.isTrigger
                         && ((1 << collider.gameObject.layer) & GlideCrestCache.EnvironmentLayerMask) != 0;
            // The hazard component is looked up on the collider's parents, so a hazard collider on
            // a child object still counts.
            var heroHazard = collider.GetComponentInParent<DamageHero>();
            bool bounceHazard = heroHazard != null && IsCrossSlashBounceHazard(heroHazard.hazardType);
            bool unbounceableHazard = heroHazard != null
                                      && IsCrossSlashUnbounceableHazard(heroHazard.hazardType);
            if (!(solid || bounceHazard || unbounceableHazard))
            {
                continue;
            }

            bestY = y;
            result.Found = true;
            result.Y = y;
            result.Hazard = unbounceableHazard;
            result.HazardType = heroHazard != null ? heroHazard.hazardType : HazardType.NON_HAZARD;
        }

        return result;
    }

    /// <summary>
    /// The hero's colliders and those of any captured victim are excluded, so the probe cannot take
    /// the dragged bodies themselves as the floor.
    /// </summary>
    private bool IsCrossSlashSlamIgnoredCollider(Collider2D collider)
    {
        if (hero != null && collider.transform.IsChildOf(hero.transform))
        {
            return true;
        }

        for (int i = 0; i < crossSlashVictims.Count; i++)
        {
            CrossSlashVictim victim = crossSlashVictims[i];
            if (victim != null && victim.Root != null
                && collider.transform.IsChildOf(victim.Root.transform))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsCrossSlashBounceHazard(HazardType type)
    {
        return type == HazardType.SPIKES || type == HazardType.TAR;
    }

    private static bool IsCrossSlashUnbounceableHazard(HazardType type)
    {
        return type == HazardType.ACID
               || type == HazardType.LAVA
               || type == HazardType.PIT
               || type == HazardType.COAL
               || type == HazardType.STEAM
               || type == HazardType.COAL_SPIKES
               || type == HazardType.ZAP
               || type == HazardType.EXPLOSION;
    }

    /// <summary>
    /// Keeps the hero fixed at the spot reached when the hurl began and pulls the victims with
    /// quadratic ease-in toward a target partly sunk into the hazard. Example: hazard at 0 and
    /// extent 1 give a centre of 0.3, so the bottom ends at -0.7. The hits land only after the hurl
    /// finishes.
    /// </summary>
    private IEnumerator HurlCrossSlashVictimsIntoHazard(
        CrossSlashVictim anchor,
        Vector2 hold,
        float hazardY,
        float startCentreY,
        List<CrossSlashPendingFinisher> pendingFinishers)
    {
        Vector2 heroPosition = GetCrossSlashSlamHeroPosition(anchor, hold, float.MinValue);
        float bottomExtent = anchor != null ? anchor.BottomExtent : GetCrossSlashDeepestBottomExtent();
        Vector2 target = new Vector2(hold.x, hazardY + bottomExtent * 0.3f);
        RecordCrossSlashSlamDropHeights(startCentreY, target.y - bottomExtent, target.y);
        StartExecutionVisual(7, false);
        PlayTowerCrossSlashSound("lace_multi_slash_end", hold);
        float elapsed = 0f;
        while (elapsed < CrossSlashSkillHazardHurlDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float eased = Mathf.Clamp01(elapsed / CrossSlashSkillHazardHurlDuration);
            HoldCrossSlashVictimsDragged(Vector2.Lerp(hold, target, eased * eased), float.MinValue);
            SetCrossSlashHeroPosition(heroPosition, hero.cState.facingRight);
            MaintainCrossSlashProtection();
            yield return null;
        }

        ApplyCrossSlashSkillHits(6, CrossSlashSkillSlamDamage, finalHit: true, pendingFinishers: pendingFinishers);
        KnockCrossSlashVictimsDown();
        PlayPhantomDiveShake(GlobalSettings.Camera.AverageShakeQuick, 0.45f, 0.14f);
    }

    /// <summary>
    /// Returns false, with nothing played, when there is no animator or the stab clip has no
    /// frames. The frame index is clamped into the clip, and the animator is left paused.
    /// </summary>
    private static bool HoldCrossSlashSlamPose(tk2dSpriteAnimator animator, int frame)
    {
        if (animator == null
            || crossSlashSlamClip == null
            || crossSlashSlamClip.frames == null
            || crossSlashSlamClip.frames.Length == 0)
        {
            return false;
        }

        animator.Play(crossSlashSlamClip);
        animator.SetFrame(Mathf.Clamp(frame, 0, crossSlashSlamClip.frames.Length - 1), false);
        animator.Pause();
        return true;
    }

    /// <summary>
    /// Puts the hero above the anchor. The anchor's centre is first raised so its bottom stays
    /// above floorSurfaceY plus the gap, then its top extent and the headroom are added. Example:
    /// hold.y 2, floor 0, bottom 1.5, gap 0.1 gives max(2, 1.6) = 2, so 2 + top + headroom. Without
    /// an anchor it is only hold.y plus the headroom.
    /// </summary>
    private static Vector2 GetCrossSlashSlamHeroPosition(
        CrossSlashVictim anchor,
        Vector2 holdCentre,
        float floorSurfaceY)
    {
        float centreY = holdCentre.y;
        float clearance = 0f;
        if (anchor != null)
        {
            centreY = Mathf.Max(
                centreY,
                floorSurfaceY + anchor.BottomExtent + CrossSlashSkillCaptureScanInterval);
            clearance = anchor.TopExtent;
        }

        return new Vector2(holdCentre.x, centreY + clearance + CrossSlashSkillSlamHeroHeadroom);
    }

    /// <summary>
    /// Picks the tallest available victim that is not blacklisted, measured as top plus bottom
    /// extent. On a tie the earlier one in the list wins, and it returns null when none qualify.
    /// </summary>
    private CrossSlashVictim FindCrossSlashSlamAnchor()
    {
        CrossSlashVictim anchor = null;
        float tallest = float.MinValue;
        for (int i = 0; i < crossSlashVictims.Count; i++)
        {
            CrossSlashVictim victim = crossSlashVictims[i];
            if (victim == null || victim.Blacklisted || !IsExecutionTargetAvailable(victim.Target))
            {
                continue;
            }

            float height = victim.TopExtent + victim.BottomExtent;
            if (height > tallest)
            {
                tallest = height;
                anchor = victim;
            }
        }

        return anchor;
    }

    /// <summary>
    /// Starts from 0.6, so the result is never below that, even with no victims.
    /// </summary>
    private float GetCrossSlashDeepestBottomExtent()
    {
        float deepest = 0.6f;
        for (int i = 0; i < crossSlashVictims.Count; i++)
        {
            CrossSlashVictim victim = crossSlashVictims[i];
            if (victim != null && !victim.Blacklisted && IsExecutionTargetAvailable(victim.Target)
                && victim.BottomExtent > deepest)
            {
                deepest = victim.BottomExtent;
            }
        }

        return deepest;
    }

    /// <summary>
    /// Stores how far each victim fell, from the start height to its resting centre, clamped to
    /// between 0 and the max slam drop. Example: start 10, end 4, floor 3, extent 1.5, gap 0.1
    /// gives max(4, 4.6) = 4.6, so the drop is 5.4 before the clamp.
    /// </summary>
    private void RecordCrossSlashSlamDropHeights(float startCentreY, float floorSurfaceY, float endCentreY)
    {
        for (int i = 0; i < crossSlashVictims.Count; i++)
        {
            CrossSlashVictim victim = crossSlashVictims[i];
            if (victim == null || victim.Target == null || victim.Blacklisted)
            {
                continue;
            }

            float bottomY = Mathf.Max(
                endCentreY,
                floorSurfaceY + victim.BottomExtent + CrossSlashSkillCaptureScanInterval);
            victim.SlamDropHeight = Mathf.Clamp(startCentreY - bottomY, 0f, CrossSlashSkillMaxSlamDrop);
        }
    }

    /// <summary>
    /// Chooses a grounded or airborne ready clip. If the animator lacks that clip, it falls back to
    /// Idle or Airborne. With no animator the first choice is kept.
    /// </summary>
    private void PlayCrossSlashReadyPose()
    {
        var animator = hero.GetComponent<tk2dSpriteAnimator>();
        string clipName = hero.cState.onGround ? "Challenge Strong" : "BindCharge Air";
        if (animator != null && animator.GetClipByName(clipName) == null)
        {
            clipName = hero.cState.onGround ? "Idle" : "Airborne";
        }

        hero.AnimCtrl.PlayClipForced(clipName);
    }

    /// <summary>
    /// Loads the stab and land clips once per scene-load generation. Valid cached clips are reused.
    /// Failed clips in the same generation are cleared and not retried. A new generation with dead
    /// clips triggers a reload. The bundles are released after the lookup, and any exception is
    /// logged and leaves both clips null.
    /// </summary>
    private void EnsureCrossSlashSlamClips()
    {
        bool clipsValid = IsCrossSlashClipAlive(crossSlashSlamClip)
                          && IsCrossSlashClipAlive(crossSlashSlamLandClip);
        if (crossSlashSlamClipsAttempted
            && (clipsValid || crossSlashSlamClipsLoadGeneration == SceneLoadGeneration))
        {
            if (!clipsValid)
            {
                crossSlashSlamClip = null;
                crossSlashSlamLandClip = null;
            }

            return;
        }

        crossSlashSlamClipsAttempted = true;
        crossSlashSlamClipsLoadGeneration = SceneLoadGeneration;
        crossSlashSlamClip = null;
        crossSlashSlamLandClip = null;
        try
        {
            var bundleNames = new[]
            {
                "tk2dcollections_assets_crestshrine.bundle",
                "tk2danimations_assets_crestshrine.bundle",
            };
            LoadAllOutBundles(bundleNames);
            var animationAsset = LoadAllOutAsset("Crest Get Anim") as GameObject;
            var library = FindTk2dAnimation(animationAsset);
            crossSlashSlamClip = FindCrossSlashClip(library, "Stab");
            crossSlashSlamLandClip = FindCrossSlashClip(library, "Stab Land");
            ReleaseAllOutDiskBundles(bundleNames);
            WeaverCrestPlugin.ModLog.LogInfo(
                "Cross slash slam clips: Stab=" + (crossSlashSlamClip != null)
                + ", Stab Land=" + (crossSlashSlamLandClip != null) + ".");
        }
        catch (System.Exception ex)
        {
            WeaverCrestPlugin.ModLog.LogWarning("Cross slash slam clips unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// A clip counts as usable only when it has frames and every frame still references a sprite
    /// collection.
    /// </summary>
    private static bool IsCrossSlashClipAlive(tk2dSpriteAnimationClip clip)
    {
        if (clip == null || clip.frames == null || clip.frames.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < clip.frames.Length; i++)
        {
            tk2dSpriteAnimationFrame frame = clip.frames[i];
            if (frame == null || frame.spriteCollection == null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the first clip whose name matches, ignoring case, or null if the library or its clip
    /// array is missing.
    /// </summary>
    private static tk2dSpriteAnimationClip FindCrossSlashClip(
        tk2dSpriteAnimation library, string name)
    {
        if (library == null || library.clips == null)
        {
            return null;
        }

        for (int i = 0; i < library.clips.Length; i++)
        {
            var clip = library.clips[i];
            if (clip != null && string.Equals(clip.name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return clip;
            }
        }

        return null;
    }

    /// <summary>
    /// Combines the hero's hard-landing effect, when it has one, with the slam sound and a dust
    /// wave coroutine at the same point.
    /// </summary>
    private void SpawnCrossSlashGroundImpact(Vector3 impactPosition)
    {
        if (hero != null && hero.hardLandingEffectPrefab != null)
        {
            hero.hardLandingEffectPrefab.Spawn(impactPosition);
        }
        PlayTowerCrossSlashSound("lace_multi_slash_end", impactPosition);
        StartCoroutine(PlayCrossSlashRunDustWave(impactPosition));
    }

    private void SpawnCrossSlashRunDustAt(Vector2 floorPoint, float z)
    {
        if (hero == null || hero.runEffectPrefab == null)
        {
            return;
        }

        var collider = hero.GetComponent<Collider2D>();
        // The dust is raised by the distance from the hero's pivot to its collider bottom, plus
        // the physics contact offset, so it lines up with where the feet would touch the floor.
        // Without a collider it uses 1.1.
        float footOffset = collider != null
            ? hero.transform.position.y - collider.bounds.min.y + Physics2D.defaultContactOffset
            : 1.1f;
        var spawnPos = new Vector3(floorPoint.x, floorPoint.y + footOffset, z);
        var effect = hero.runEffectPrefab.Spawn<RunEffects>();
        if (effect == null)
        {
            return;
        }

        // The effect is parented to the hero only while it starts, then detached with world
        // position kept, so it stays at the impact spot.
        effect.transform.SetParent(hero.transform, true);
        effect.transform.position = spawnPos;
        effect.StartEffect(true, false);
        effect.transform.SetParent(null, true);
        // Particle systems that are already playing switch to unscaled time and emit a 12-particle
        // burst, so time scaling does not slow or thin the dust.
        foreach (var particleSystem in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (particleSystem.isPlaying)
            {
                var main = particleSystem.main;
                main.useUnscaledTime = true;
                particleSystem.Emit(12);
            }
        }

        StartCoroutine(StopCrossSlashRunDust(effect));
    }

    /// <summary>
    /// Stops the dust after 0.18 real seconds. The null check covers an effect destroyed in the
    /// meantime.
    /// </summary>
    private IEnumerator StopCrossSlashRunDust(RunEffects effect)
    {
        yield return new WaitForSecondsRealtime(0.18f);
        if (effect != null)
        {
            effect.Stop();
        }
    }

    /// <summary>
    /// Centres on the best target's point. With no target, it uses a point 5 units in front of the
    /// hero and 0.8 up.
    /// </summary>
    private Vector2 FindCrossSlashSkillCentre()
    {
        HealthManager target = FindBestCrossSlashSkillTarget();
        if (target != null)
        {
            return target.TargetPoint;
        }

        Vector2 fallback = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
        float fallbackFacing = hero.cState.facingRight ? 1f : -1f;
        return fallback + new Vector2(fallbackFacing * 5f, 0.8f);
    }

    /// <summary>
    /// Scores each candidate within HeartGrabSearchRadius by its distance plus 6 if it lies behind
    /// the hero's facing, and keeps the lowest score. Example: an enemy ahead at 7 scores 7 and one
    /// behind at 2 scores 8, so the one ahead wins. FindObjectsOfTypeAll also returns inactive
    /// objects, which the candidate checks must filter out.
    /// </summary>
    private HealthManager FindBestCrossSlashSkillTarget()
    {
        HealthManager[] targets = Resources.FindObjectsOfTypeAll<HealthManager>();
        HealthManager best = null;
        float bestScore = float.MaxValue;
        Vector2 heroPosition = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
        float facing = hero.cState.facingRight ? 1f : -1f;
        for (int i = 0; i < targets.Length; i++)
        {
            HealthManager target = targets[i];
            if (!IsCrossSlashTargetCandidate(target))
            {
                continue;
            }

            Vector2 targetPosition = target.TargetPoint;
            float distance = Vector2.Distance(heroPosition, targetPosition);
            if (distance > HeartGrabSearchRadius)
            {
                continue;
            }

            float targetFacing = Mathf.Sign(targetPosition.x - heroPosition.x);
            float behindPenalty = targetFacing != 0f && targetFacing != facing ? 6f : 0f;
            float score = distance + behindPenalty;
            if (score < bestScore)
            {
                bestScore = score;
                best = target;
            }
        }

        return best;
    }

    /// <summary>
    /// All four checks must pass, and they are evaluated in order, stopping at the first failure.
    /// </summary>
    private bool IsCrossSlashTargetCandidate(HealthManager target)
    {
        return IsWeaverAttackTargetEligible(target)
               && HasActiveNativeEnemyHurtbox(target)
               && IsAirSpinTargetVisible(target)
               && HasCrossSlashLineOfSight(target);
    }

    private bool HasCrossSlashLineOfSight(HealthManager target)
    {
        Vector2 from = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
        Vector2 delta = (Vector2)target.TargetPoint - from;
        // Targets almost on top of the hero count as visible, which avoids casting a ray with a
        // near-zero direction.
        if (delta.sqrMagnitude < EffectDepthStep)
        {
            return true;
        }

        return !Helper.IsRayHittingNoTriggers(from, delta.normalized, delta.magnitude, GlideCrestCache.EnvironmentLayerMask);
    }

    /// <summary>
    /// Only the slam-end name selects the slam audio; any other name plays the attack audio. A
    /// missing clip is silently skipped.
    /// </summary>
    private void PlayTowerCrossSlashSound(string name, Vector3 point)
    {
        AudioClip clip = name == "lace_multi_slash_end" ? crossSlashTowerSlamAudio : crossSlashTowerAttackAudio;
        if (clip != null)
        {
            PlayPhantomDiveSound(clip, point);
        }
    }

    /// <summary>
    /// While a zone object exists, the resolved capture circle replaces the passed centre and
    /// radius, and a non-positive radius cancels the scan. Candidates are matched against the
    /// circle using each hittable collider's closest point.
    /// </summary>
    private void CaptureCrossSlashVictimsInCircle(Vector2 centre, float radius)
    {
        float effectiveRadius;
        if (crossSlashZoneRoot != null)
        {
            effectiveRadius = ResolveCrossSlashCaptureCircle(centre, out centre);
            if (effectiveRadius <= 0f)
            {
                return;
            }

            radius = effectiveRadius;
        }

        HealthManager[] targets = Resources.FindObjectsOfTypeAll<HealthManager>();
        float radiusSqr = radius * radius;
        for (int i = 0; i < targets.Length; i++)
        {
            HealthManager target = targets[i];
            if (!IsCrossSlashTargetCandidate(target)
                || !IsCrossSlashTargetInsideZone(target, centre, radiusSqr))
            {
                continue;
            }

            CaptureCrossSlashVictim(target);
        }
    }

    /// <summary>
    /// Samples overlap circles along the rush at roughly the capture spacing, with both ends
    /// included. Example: length 5 and spacing 1 give 5 steps and 6 sample points, while length 0
    /// gives 2 samples at the same spot. Victims are re-held only when this rush added any.
    /// </summary>
    private void CaptureCrossSlashVictimsAlongRush(Vector2 from, Vector2 to, Vector2 centre)
    {
        float effectiveRadius = ResolveCrossSlashCaptureCircle(centre, out Vector2 surfaceCentre);
        if (effectiveRadius <= 0f)
        {
            return;
        }

        Vector2 span = to - from;
        float length = span.magnitude;
        int steps = Mathf.Max(1, Mathf.CeilToInt(length / CrossSlashSkillRushCaptureSpacing));
        int captured = crossSlashVictims.Count;
        for (int step = 0; step <= steps; step++)
        {
            float t = steps > 0 ? (float)step / steps : 0f;
            Vector2 point = Vector2.Lerp(from, to, t);
            Collider2D[] overlapped = WeaverAttackQueries.OverlapCircleAll(
                point,
                CrossSlashSkillRushCaptureRadius,
                -5,
                float.NegativeInfinity,
                float.PositiveInfinity,
                "CaptureCrossSlashVictimsAlongRush");
            for (int i = 0; i < overlapped.Length; i++)
            {
                Collider2D hit = overlapped[i];
                if (hit == null || !hit.enabled || !hit.gameObject.activeInHierarchy
                    || !IsAirSpinHittableLayer(hit.gameObject)
                    || !TryGetWeaverAttackTarget(hit, out HealthManager target)
                    || !IsCrossSlashTargetCandidate(target)
                    || !IsCrossSlashTargetInsideZone(target, surfaceCentre, effectiveRadius * effectiveRadius))
                {
                    continue;
                }

                CaptureCrossSlashVictim(target);
            }
        }

        if (crossSlashVictims.Count > captured)
        {
            HoldCrossSlashVictims(centre);
        }
    }

    /// <summary>
    /// True when at least one victim is still held, not blacklisted and still a valid execution
    /// target.
    /// </summary>
    private bool HasCrossSlashHeldVictim()
    {
        for (int i = 0; i < crossSlashVictims.Count; i++)
        {
            CrossSlashVictim victim = crossSlashVictims[i];
            if (victim != null && !victim.Blacklisted && IsExecutionTargetAvailable(victim.Target))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts a target as inside when the closest point of any enabled hittable collider lies
    /// within the radius. The target's own point is used only when it has no hittable collider at
    /// all.
    /// </summary>
    private static bool IsCrossSlashTargetInsideZone(
        HealthManager target,
        Vector2 centre,
        float radiusSqr)
    {
        Collider2D[] colliders = target.GetComponentsInChildren<Collider2D>();
        bool sawHurtboxCollider = false;
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider2D collider = colliders[i];
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy
                || !IsAirSpinHittableLayer(collider.gameObject))
            {
                continue;
            }

            sawHurtboxCollider = true;
            Vector2 closest = collider.ClosestPoint(centre);
            Vector2 delta = closest - centre;
            if (delta.sqrMagnitude <= radiusSqr)
            {
                return true;
            }
        }

        if (!sawHurtboxCollider)
        {
            return ((Vector2)target.TargetPoint - centre).sqrMagnitude <= radiusSqr;
        }

        return false;
    }
}
