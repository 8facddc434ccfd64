/*
 * Coroutines that run scripted Weaver combat moves: the counter-riposte throw, the multi-pass
 * cross-slash skill, its dust wave and camera focus, and the sprint execution. They advance frame
 * by frame with yield return null and mostly measure time in unscaled seconds. The skill routines
 * wrap their work in try/finally so their cleanup or finish method runs whether the body completes
 * or throws. Shared fields such as counterRiposteCatches, the crossSlash flags and
 * crossSlashCameraFocus carry state between these routines and the helpers they call. The scene
 * generation counter and the camera focus flag let a long-running routine stop itself.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        private IEnumerator CounterRiposteThrowRoutine(float facing)
        {
            // Uses the physics body position when there is one, otherwise the transform; both
            // positions are taken once, before any movement.
            Vector2 heroPosition = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            int count = counterRiposteCatches.Count;
            Vector2[] startPositions = new Vector2[count];
            Vector2[] landingPositions = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                CounterRiposteCatch caught = counterRiposteCatches[i];
                // A victim with a live root starts at its root position minus RootOffset, giving
                // its centre; otherwise the start is the target's TargetPoint.
                startPositions[i] = caught.Victim != null && caught.Victim.Root != null ? (Vector2)caught.Victim.Root.transform.position - (Vector2)caught.Victim.RootOffset : (Vector2)caught.Target.TargetPoint;
                if (caught.Victim == null)
                {
                    // Catches without a victim object keep their landing equal to their start, so
                    // they are never moved but are still hit at impact.
                    landingPositions[i] = startPositions[i];
                    continue;
                }
                Vector2 landing = KeepCounterThrowBehindHero(startPositions[i], heroPosition, caught.Side);
                float floorY;
                if (TryFindCounterRiposteFloor(landing.x, out floorY))
                {
                    // On a floor, the victim is raised by its BottomExtent plus
                    // CrossSlashSkillCaptureScanInterval so its lower edge rests just above floorY
                    // rather than inside it.
                    landing.y = floorY + caught.BottomExtent + CrossSlashSkillCaptureScanInterval;
                }
                else
                {
                    // With no floor found, the landing falls back to 1.6 units below the start.
                    landing.y = startPositions[i].y - 1.6f;
                }
                landingPositions[i] = landing;
            }

            float elapsed = 0f;
            while (elapsed < CounterThrowSlamDuration)
            {
                // Unscaled time keeps the slam's length fixed even while the time scale is changed
                // by freezes.
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / CounterThrowSlamDuration);
                for (int i = 0; i < count; i++)
                {
                    CounterRiposteCatch caught = counterRiposteCatches[i];
                    if (caught.Victim != null && IsCounterGuardTargetAvailable(caught.Target))
                    {
                        // Squaring progress eases in: halfway through the duration the victim has
                        // covered a quarter of the path, so it speeds up into the impact.
                        SetCounterRiposteVictimCentre(caught.Victim, Vector2.Lerp(startPositions[i], landingPositions[i], progress * progress));
                    }

                    // The stun pose is kept up for every catch, including ones that have no victim
                    // object or are no longer available.
                    MaintainCounterStunPose(caught.Pose);
                }
                MaintainCounterRiposteFrame(-1f, facing);
                yield return null;
            }

            bool anyHit = false;
            for (int i = 0; i < count; i++)
            {
                CounterRiposteCatch caught = counterRiposteCatches[i];
                // Catches whose target is gone get no impact, pose ending or hit here, though they
                // are still cleared from the list below.
                if (!IsCounterGuardTargetAvailable(caught.Target))
                {
                    continue;
                }

                if (caught.Victim != null)
                {
                    // Snaps to the exact landing point before the impact effect plays there.
                    SetCounterRiposteVictimCentre(caught.Victim, landingPositions[i]);
                }

                PlayCounterThrowImpact(caught.Target, landingPositions[i]);
                // The pose is ended and the victim released before the hit is applied with the
                // value 2.
                EndCounterStunPose(caught.Pose);
                caught.Pose = null;
                ReleaseCounterGuardVictimObject(caught.Victim);
                caught.Victim = null;
                HitCounterRiposteCatch(caught, 2, facing);
                anyHit = true;
            }
            // The list is emptied after every catch has been handled, so a later throw starts with
            // no catches.
            counterRiposteCatches.Clear();
            if (anyHit)
            {
                // The freeze plays only when at least one catch was hit.
                yield return FreezeCounterThrow(0.16f);
            }
        }

        private IEnumerator PlayCrossSlashSkill()
        {
            // Every run flag is reset first so nothing from a previous run carries over; the
            // animation control version stays -1 until it is acquired.
            crossSlashSkillActive = true;
            executionActive = true;
            crossSlashRelinquishedControl = false;
            crossSlashBounceOnCleanup = false;
            crossSlashFinishedNormally = false;
            crossSlashInvulnerablePhase = false;
            crossSlashStartedAt = Time.unscaledTime;
            nextCrossSlashSuppressionRefresh = 0f;
            nextCrossSlashCaptureScan = 0f;
            crossSlashCaptureCircleValid = false;
            crossSlashSlamImpactPoint = null;
            crossSlashAnimationControlVersion = -1;
            // Filled by the slam, but applied only after cleanup has run.
            List<CrossSlashPendingFinisher> pendingFinishers = new List<CrossSlashPendingFinisher>();
            try
            {
                Vector2 startPosition = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
                crossSlashReturnPosition = startPosition;
                crossSlashReturnSceneHandle = hero.gameObject.scene.handle;
                Vector2 centre = ClampCrossSlashCentre(startPosition, FindCrossSlashSkillCentre());
                hero.CancelAttack();
                ClearSuppressedAttackQueue();
                // Control is taken only when the hero still has it, and
                // crossSlashRelinquishedControl records that this run took it.
                if (!hero.controlReqlinquished)
                {
                    scriptedSkillControlChangeAllowed = true;
                    try
                    {
                        hero.RelinquishControl();
                    }
                    finally
                    {
                        // Reset in finally so the permission never stays on if RelinquishControl
                        // throws.
                        scriptedSkillControlChangeAllowed = false;
                    }
                    crossSlashRelinquishedControl = true;
                }
                // With gravity off and velocity zeroed, the hero hangs in place during the ready
                // pose.
                hero.AffectedByGravity(false);
                if (heroBody != null)
                {
                    heroBody.linearVelocity = Vector2.zero;
                }
                crossSlashAnimationControlVersion = AcquireWeaverAnimationControl();
                PlayCrossSlashReadyPose();
                RaiseHeroSortingForSkillEffects();
                crossSlashZoneRoot = CreateCrossSlashZone(centre, CrossSlashSkillRadius);
                float radius = crossSlashZoneRadius;
                // Waits the ready time less 0.1 seconds, clamped so it is never negative.
                yield return WaitCrossSlashHeld(Mathf.Max(0f, CrossSlashSkillReadyTime - 0.1f), centre);

                yield return PlayCrossSlashSkillEntryRush(startPosition, centre, radius);

                if (crossSlashZoneRoot != null)
                {
                    WeaverCrossSlashNativeTimeline timeline = crossSlashZoneRoot.GetComponent<WeaverCrossSlashNativeTimeline>();
                    if (timeline != null)
                    {
                        timeline.BeginAttack();
                    }
                }
                PlayTowerCrossSlashSound("lace_multi_slash", (Vector3)centre);
                EnsureCrossSlashSlashVisuals();
                // Victims are captured and held once before the first pass and again before each
                // pass, so targets that move into the circle later are still caught.
                CaptureCrossSlashVictimsInCircle(centre, radius);
                HoldCrossSlashVictims(centre);
                StartCrossSlashCameraFocus(centre, false);
                float passesStartedAt = Time.unscaledTime;
                for (int pass = 0; pass < CrossSlashSkillPassCount; pass++)
                {
                    CaptureCrossSlashVictimsInCircle(centre, radius);
                    HoldCrossSlashVictims(centre);
                    // Pass start times sit on a fixed grid from passesStartedAt: pass 2 starts 2 ×
                    // 0.12259887 ≈ 0.245 seconds in.
                    float passStart = pass * 0.12259887f;
                    float passEnd = passStart + CrossSlashSkillPassDuration;
                    yield return PlayCrossSlashSkillPass(centre, radius, pass, passesStartedAt, passStart, passEnd);

                    // Hit damage for each pass lands right after that pass's animation finishes.
                    ApplyCrossSlashSkillHits(pass, CrossSlashSkillHitDamage, false, null);
                    if (pass + 1 < CrossSlashSkillPassCount)
                    {
                        float nextPassAt = (pass + 1) * 0.12259887f;
                        // Waits until an absolute time on the grid rather than for a fixed delay,
                        // so a pass that runs long does not push back the passes after it.
                        yield return WaitCrossSlashHeldUntil(passesStartedAt + nextPassAt, centre);
                    }
                }
                yield return WaitCrossSlashHeld(CrossSlashSkillPostPassPause, centre);

                CaptureCrossSlashVictimsInCircle(centre, radius);
                // Captures one last time; with no held victim the slam is skipped and the hero is
                // left airborne at the centre.
                if (!HasCrossSlashHeldVictim())
                {
                    WeaverCrestPlugin.ModLog.LogInfo("Weaver cross-slash skill caught no targets; skipping the slam.");
                    StopCrossSlashCameraFocus();
                    // Faces right when there is no body or when the centre is at or right of the
                    // hero.
                    bool faceRight = heroBody == null || centre.x >= heroBody.position.x;
                    SetCrossSlashHeroPosition(centre, faceRight);
                    hero.AnimCtrl.PlayClipForced("Airborne");
                }
                else
                {
                    HoldCrossSlashVictims(centre);
                    yield return PlayCrossSlashSkillSlam(centre, pendingFinishers);

                    // The bounce on cleanup is requested only after a slam has played.
                    crossSlashBounceOnCleanup = true;
                }
                // Set only when the body reaches its end, so a run that throws reaches cleanup
                // with this flag still false.
                crossSlashFinishedNormally = true;
            }
            finally
            {
                // Runs whether the body completes or throws.
                CleanupCrossSlashSkill();
            }

            // Finishers start as a separate coroutine after cleanup, so they run once the hero has
            // been released.
            if (pendingFinishers.Count > 0)
            {
                StartCoroutine(ApplyCrossSlashPostReleaseFinishersDeferred(pendingFinishers));
            }
        }

        private IEnumerator CrossSlashDustWaveRoutine(Vector3 impactPosition)
        {
            // The generation at the start is kept so the wave can stop if the combat scene changes
            // while it is running.
            int generation = combatSceneGeneration;
            Camera mainCamera = Camera.main;
            // Without a main camera, the scan area is a box around the impact:
            // SilkBulletDefaultVolleySpread to each side and 9 units up and down.
            float left = impactPosition.x - SilkBulletDefaultVolleySpread;
            float right = impactPosition.x + SilkBulletDefaultVolleySpread;
            float top = impactPosition.y + 9f;
            float bottom = impactPosition.y - 9f;
            if (mainCamera != null)
            {
                // Depth is the distance from camera to impact, at least 0.01, so the viewport
                // corners map to the plane of the impact.
                float depth = Mathf.Max(0.01f, Mathf.Abs(impactPosition.z - mainCamera.transform.position.z));
                Vector3 lowerLeft = mainCamera.ViewportToWorldPoint(new Vector3(0f, 0f, depth));
                Vector3 upperRight = mainCamera.ViewportToWorldPoint(new Vector3(1f, 1f, depth));
                // Half the visible width, clamped between 6 and SprintSafeExitDangerScanRadius;
                // the half height is clamped between 4 and HeartGrabSearchRadius.
                float halfWidth = Mathf.Clamp(Mathf.Abs(upperRight.x - lowerLeft.x) * 0.5f, 6f, SprintSafeExitDangerScanRadius);
                float halfHeight = Mathf.Clamp(Mathf.Abs(upperRight.y - lowerLeft.y) * 0.5f, 4f, HeartGrabSearchRadius);
                Vector3 cameraPosition = mainCamera.transform.position;
                left = cameraPosition.x - halfWidth;
                right = cameraPosition.x + halfWidth;
                top = cameraPosition.y + halfHeight;
                bottom = cameraPosition.y - halfHeight;
            }

            List<Vector2> groundPoints = new List<Vector2>();
            for (float x = left; x <= right; x += CrossSlashSkillDustSpacing)
            {
                // RaycastAll returns every surface in the column, so stacked platforms each add a
                // point.
                foreach (RaycastHit2D hit in Physics2D.RaycastAll(new Vector2(x, top), Vector2.down, top - bottom + 1f, GlideCrestCache.EnvironmentLayerMask))
                {
                    // Keeps solid, upward-facing hits (normal y at least 0.5) inside the box whose
                    // point 0.3 units above is free, which drops surfaces buried under other
                    // geometry.
                    if (hit.collider != null && !hit.collider.isTrigger && hit.normal.y >= 0.5f && hit.point.y >= bottom && Physics2D.OverlapPoint(hit.point + Vector2.up * 0.3f, GlideCrestCache.EnvironmentLayerMask) == null)
                    {
                        groundPoints.Add(hit.point);
                    }
                }
            }
            // Sorting by horizontal distance from the impact makes the dust spread outward in both
            // directions at once.
            groundPoints.Sort((a, b) => Mathf.Abs(a.x - impactPosition.x).CompareTo(Mathf.Abs(b.x - impactPosition.x)));

            float waveStartedAt = Time.unscaledTime;
            for (int i = 0; i < groundPoints.Count; i++)
            {
                // Delay grows with distance: a point twice as far from the impact spawns twice as
                // late.
                float spawnAt = waveStartedAt + Mathf.Abs(groundPoints[i].x - impactPosition.x) / CrossSlashSkillDustWaveSpeed;
                while (Time.unscaledTime < spawnAt)
                {
                    yield return null;
                    // Checked after every waited frame, so a new scene generation or a missing
                    // hero ends the wave.
                    if (generation != combatSceneGeneration || hero == null)
                    {
                        yield break;
                    }
                }
                SpawnCrossSlashRunDustAt(groundPoints[i], impactPosition.z);
            }
        }

        private IEnumerator CrossSlashCameraFocusRoutine()
        {
            WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
            while (crossSlashCameraFocusActive)
            {
                // Runs once per frame at the end of the frame, after that frame's updates.
                yield return endOfFrame;

                Camera focusCamera = FindCrossSlashCamera();
                if (focusCamera == null)
                {
                    // With no camera the frame is skipped, but the loop keeps running while focus
                    // is active.
                    continue;
                }

                Vector3 current = focusCamera.transform.position;
                // Only x and y follow the focus; the camera keeps its own depth.
                Vector3 focus = new Vector3(crossSlashCameraFocus.x, crossSlashCameraFocus.y, current.z);
                if (crossSlashCameraHardLock)
                {
                    focusCamera.transform.position = focus;
                }
                else
                {
                    // The blend is rate times frame time, clamped to 1, so a long frame snaps
                    // straight to the focus.
                    float blend = Mathf.Clamp01(Time.unscaledDeltaTime * TargetedDiveRange);
                    focusCamera.transform.position = Vector3.Lerp(current, focus, blend);
                }
            }
            // The handle is cleared once the focus flag drops and the loop ends.
            crossSlashCameraRoutine = null;
        }

        private IEnumerator PlaySprintExecution(HealthManager target)
        {
            // Flags, animation control and invincibility are set before try; FinishSprintExecution
            // in finally undoes them even if the routine stops early.
            sprintExecActive = true;
            sprintExecAnimVersion = AcquireWeaverAnimationControl();
            EnableSprintExecutionInvincibility();
            Vector2 startPosition = hero.transform.position;
            try
            {
                ResolveSprintExecutionClips();
                hero.CancelAttack();
                tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
                BeginSprintBodyProxy();
                // Waits one frame, then the target is checked again before flying.
                yield return null;

                SuppressNativeSprintDashStab();
                if (!IsSprintExecutionTargetAlive(target))
                {
                    yield break;
                }

                Vector2 targetPoint = target.TargetPoint;
                // Side is +1 when the hero starts right of the target and −1 when left; an equal x
                // takes the side opposite to facing.
                float side = Mathf.Sign(startPosition.x - targetPoint.x);
                if (side == 0f)
                {
                    side = hero.cState.facingRight ? -1f : 1f;
                }
                // Example: target at (10, 2), hero at x = 4 gives side −1 and a strike point of
                // (8.7, 2.3).
                Vector2 strikePoint = targetPoint + new Vector2(side * 1.3f, 0.3f);
                yield return FlySprintExecution(startPosition, strikePoint, 0.075f, animator);

                if (!IsSprintExecutionTargetAlive(target))
                {
                    yield break;
                }

                InterruptSprintExecutionVictim(target);
                Rigidbody2D victimBody = target.GetComponent<Rigidbody2D>();
                if (victimBody == null)
                {
                    victimBody = target.GetComponentInParent<Rigidbody2D>();
                }
                // The anchor comes from a Rigidbody2D on the target or its parents, falling back
                // to the transform.
                Vector2 victimAnchor = victimBody != null ? victimBody.position : (Vector2)target.transform.position;
                // Nail damage defaults to 1 when there is no PlayerData.
                int nailDamage = PlayerData.instance != null ? PlayerData.instance.nailDamage : 1;
                // A target with hp at or below nail damage (e.g. hp 5, damage 5) gets a single
                // finishing strike instead of the shuttle passes.
                if (target.hp <= nailDamage)
                {
                    hero.cState.attackCount++;
                    if (animator != null && sprintExecStrikeClip != null)
                    {
                        animator.Play(sprintExecStrikeClip);
                    }
                    ApplySprintExecutionHit(target, 1f);
                    PlaySprintExecutionHitFeedback(target);
                }
                else
                {
                    float passDirection = side;
                    // Up to three passes that alternate direction, stopping early once the target
                    // dies.
                    for (int pass = 0; pass < 3; pass++)
                    {
                        if (!IsSprintExecutionTargetAlive(target))
                        {
                            break;
                        }

                        bool lastPass = pass == 2;
                        HoldSprintExecutionVictim(victimBody, target, victimAnchor);
                        yield return SprintExecutionShuttlePass(target, victimBody, victimAnchor, animator, passDirection, pass, lastPass);

                        passDirection = -passDirection;
                        if (lastPass)
                        {
                            // No gap is held after the last pass.
                            continue;
                        }

                        UpdateSprintBodyProxy(passDirection * Vector2.right, 0f);
                        float gap = SprintExecPassGap;
                        float waited = 0f;
                        while (waited < gap)
                        {
                            // The gap uses scaled Time.deltaTime while the hero and victim are
                            // pinned each frame.
                            waited += Time.deltaTime;
                            ZeroSprintExecutionHeroVelocity();
                            HoldSprintExecutionVictim(victimBody, target, victimAnchor);
                            yield return null;
                        }
                    }
                    // Silk is added after the pass loop, even when the target died before all
                    // three passes.
                    hero.AddSilk(1, true);
                }

                Vector2 exitPoint = PickSprintExecutionExitPoint(target, startPosition);
                // The exit flight starts from the hero's current position, not from the strike
                // point.
                yield return FlySprintExecution(hero.transform.position, exitPoint, 0.13f, animator);
            }
            finally
            {
                FinishSprintExecution();
            }
        }
    }
}
