/*
 * Runs the timed sequences for Weaver combat as Unity coroutines: a silk-bundle sweep around the
 * hero during an air spin, a four-quadrant portrait presentation that breaks apart, a final-stage
 * blackout with a descending slope and enemy, staged asset warm-up, and a buffered forward dash
 * after a backstep. Each routine that is tracked by a field sets that field back to null when it
 * ends, so other code can tell whether it is still active. Warm-up passes its result between the
 * two warm-up routines through the shared assetWarmupSetCompleted flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using InControl;
using UnityEngine;
using TeamCherry.Localization;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Scans a disc around the hero once per frame for `seconds` of scaled game time and
        /// collects each silk bundle it touches once. If the hero disappears, the loop breaks but
        /// still falls through to clear airSpinSilkSweepRoutine, so the field is reset on every
        /// exit path.
        /// </summary>
        private IEnumerator AirSpinSilkSweepRoutine(float seconds)
        {
            // The broad-phase circle is padded 0.85 units past the blade radius so that colliders
            // whose shape reaches the disc are returned. DoesColliderOverlapAirSpinDisc then
            // applies the exact test.
            float sweepRadius = AirSpinBladeRadius + 0.85f;
            float elapsed = 0.0f;
            // Keyed by the bundle's instance ID rather than the collider. A bundle with several
            // colliders, or one seen on many frames, is collected only on the first hit.
            HashSet<int> collected = new HashSet<int>();

            while (elapsed < seconds)
            {
                if (hero == null)
                {
                    break;
                }

                Vector2 center = hero.transform.position;
                Collider2D[] colliders = Physics2D.OverlapCircleAll(center, sweepRadius);

                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider2D collider = colliders[i];

                    if (collider == null ||
                        !collider.enabled ||
                        !collider.gameObject.activeInHierarchy ||
                        !DoesColliderOverlapAirSpinDisc(collider, center, false))
                    {
                        continue;
                    }

                    GameObject bundle = FindCollectableSilkBundle(collider);

                    if (bundle != null && collected.Add(bundle.GetInstanceID()))
                    {
                        TryCollectAirSpinSilkBundle(collider);
                    }
                }

                // Uses scaled deltaTime, so slowed or paused time stretches the sweep in real
                // seconds.
                elapsed += Time.deltaTime;
                yield return null;
            }

            airSpinSilkSweepRoutine = null;
        }

        /// <summary>
        /// Lays up to four tilted portrait shards over the screen, one at a time, then shows glass
        /// cracks and flings the shards outward. All shards and cracks are destroyed in the finally
        /// block.
        /// </summary>
        private IEnumerator AllOutPresentationRoutine(List<AllOutAttacker> attackers)
        {
            Camera camera = Camera.main;

            if (camera == null || attackers == null || attackers.Count == 0)
            {
                yield break;
            }

            // Perspective cameras fall back to a half height of 5 world units. For example,
            // orthographicSize 8 with a 16:9 aspect gives halfWidth 8 × 1.778 ≈ 14.2.
            float halfHeight = camera.orthographic ? camera.orthographicSize : 5.0f;
            float halfWidth = halfHeight * camera.aspect;
            Vector3 origin = camera.transform.position;
            origin.z = finalOverlay != null ? finalOverlay.transform.position.z : 0.0f;

            // Capped at four because there is one offset per screen quadrant; extra attackers get
            // no shard.
            int portraitCount = Mathf.Min(4, attackers.Count);
            // The order is top-left, top-right, bottom-left, bottom-right. A value of ±0.49 of the
            // half extents places each shard centre just inside the middle of its quadrant.
            Vector2[] offsets = new Vector2[]
            {
                new Vector2(-0.49f, 0.49f),
                new Vector2(0.49f, 0.49f),
                new Vector2(-0.49f, -0.49f),
                new Vector2(0.49f, -0.49f),
            };
            List<GameObject> fragments = new List<GameObject>();
            GameObject cracks = null;
            // All portraits are loaded up front, before any shard appears, so loading does not
            // interrupt the timed reveal.
            Texture2D[] shardPortraits = new Texture2D[portraitCount];

            for (int i = 0; i < portraitCount; i++)
            {
                shardPortraits[i] = LoadAllOutPortrait(attackers[i].Name);
            }

            // The finally block destroys every shard that was created and the cracks, whether the
            // sequence completes or an exception escapes.
            try
            {
                for (int index = 0; index < portraitCount; index++)
                {
                    Vector3 shardCenter = origin + new Vector3(
                        offsets[index].x * halfWidth,
                        offsets[index].y * halfHeight,
                        0.0f);
                    GameObject shard = NewAllOutPresentationRoot(
                        "All Out portrait " + attackers[index].Name,
                        shardCenter);
                    fragments.Add(shard);
                    shard.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, UnityEngine.Random.Range(-8.0f, 8.0f));

                    float shardWidth = halfWidth * 1.05f;
                    float shardHeight = halfHeight * 1.06f;
                    Vector2[] shardPolygon = AllOutShardPolygon(shardWidth, shardHeight);
                    // Each shard takes a band of ten sort orders and uses layers +0 to +4 for
                    // shadow, border, face, portrait and flash. The third shard therefore draws at
                    // 31420 to 31424, above the first two.
                    int shardOrder = 31400 + index * 10;
                    MeshRenderer shadow = AddAllOutPolygon(
                        shard,
                        shardPolygon,
                        null,
                        Color.black,
                        shardOrder,
                        Vector2.one);
                    // The black copy is nudged down and right and enlarged by 9%, so it shows as a
                    // drop shadow behind the white border layer.
                    shadow.transform.localPosition = new Vector3(0.15f, -0.18f, 0.0f);
                    shadow.transform.localScale = Vector3.one * 1.09f;

                    AddAllOutPolygon(
                        shard,
                        shardPolygon,
                        null,
                        Color.white,
                        shardOrder + 1,
                        Vector2.one);
                    MeshRenderer matFace = AddAllOutPolygon(
                        shard,
                        shardPolygon,
                        null,
                        new Color(AirSpinCooldown, 0.08f, 0.13f),
                        shardOrder + 2,
                        Vector2.one);
                    matFace.transform.localScale = Vector3.one * 0.975f;

                    Texture2D portrait = shardPortraits[index];
                    // The portrait layer gets a height of 1.28 × shardHeight and a width scaled by
                    // the texture's aspect ratio. A 512×256 portrait with shardHeight 8.48 gives
                    // about 21.7 × 10.9.
                    float portraitSize = shardHeight * 1.28f;

                    MeshRenderer portraitRenderer = AddAllOutPolygon(
                        shard,
                        shardPolygon,
                        portrait,
                        Color.white,
                        shardOrder + 3,
                        new Vector2(portraitSize * portrait.width / portrait.height, portraitSize));
                    portraitRenderer.transform.localScale = Vector3.one * 0.975f;

                    // This white top layer stays visible for only 0.045 seconds, which gives a
                    // brief flash as each portrait lands.
                    MeshRenderer portraitAnimation = AddAllOutPolygon(
                        shard,
                        shardPolygon,
                        null,
                        Color.white,
                        shardOrder + 4,
                        Vector2.one);

                    // Realtime waits keep the reveal timing fixed even when timeScale is reduced
                    // or zero.
                    yield return new WaitForSecondsRealtime(0.045f);

                    portraitAnimation.enabled = false;

                    yield return new WaitForSecondsRealtime(DownDiveHitstopHold);
                }

                // The cracks are created only after every shard is placed, then held for
                // DashCollisionFallbackAttackDuration real seconds.
                cracks = CreateAllOutGlassCracks(origin, halfWidth, halfHeight);
                yield return new WaitForSecondsRealtime(DashCollisionFallbackAttackDuration);

                // Positions are captured after the hold, so the outward motion starts from where
                // each shard currently sits.
                Vector3[] restingPositions = new Vector3[portraitCount];

                for (int i = 0; i < portraitCount; i++)
                {
                    restingPositions[i] = fragments[i].transform.position;
                }

                float breakElapsed = 0.0f;

                // The break-apart lasts 0.24 unscaled seconds and stops early if finalStageCreated
                // becomes false.
                while (breakElapsed < 0.24f && finalStageCreated)
                {
                    breakElapsed += Time.unscaledDeltaTime;

                    float progress = Mathf.Clamp01(breakElapsed / 0.24f);
                    for (int i = 0; i < portraitCount; i++)
                    {
                        if (fragments[i] == null)
                        {
                            continue;
                        }

                        Vector3 direction = new Vector3(
                            offsets[i].x * halfWidth * SprintSafeExitEnemyRadius,
                            offsets[i].y * halfHeight * 4.8f,
                            0.0f);
                        // Displacement grows with progress squared, so motion accelerates. At half
                        // time a shard has covered 25% of its path, which points outward along its
                        // quadrant's offset.
                        fragments[i].transform.position = restingPositions[i] + direction * progress * progress;
                        // Even indices (the left column) spin at −190 degrees per second and odd
                        // indices at +190, so the two columns turn in opposite directions.
                        fragments[i].transform.Rotate(
                            0.0f,
                            0.0f,
                            (i % 2 == 0 ? -1.0f : 1.0f) * 190.0f * Time.unscaledDeltaTime);
                    }

                    yield return null;
                }
            }
            finally
            {
                for (int i = 0; i < fragments.Count; i++)
                {
                    if (fragments[i] != null)
                    {
                        Destroy(fragments[i]);
                    }
                }

                if (cracks != null)
                {
                    Destroy(cracks);
                }
            }
        }

        /// <summary>
        /// Fades the screen to black, poses the execution enemy at the victim to find its ground
        /// line, then drops a black slope and the enemy from above into their resting places. Exits
        /// at once if there is no main camera or no enemy root.
        /// </summary>
        private IEnumerator AllOutFinalStageRoutine(Vector2 victimPosition)
        {
            Camera camera = Camera.main;

            if (camera == null || executionEnemyRoot == null)
            {
                yield break;
            }

            float halfHeight = camera.orthographic ? camera.orthographicSize : 5.0f;
            float halfWidth = halfHeight * camera.aspect;
            Vector3 origin = camera.transform.position;
            origin.z = finalOverlay != null ? finalOverlay.transform.position.z : 0.0f;

            GameObject blackout = NewAllOutPresentationRoot("All Out blackout", origin);
            // The quad spans 2.4 times the view extents so it still covers the screen at the
            // edges, and it starts fully transparent at sort order 32000.
            AddAllOutPortraitQuad(
                blackout,
                Vector3.zero,
                new Vector3(halfWidth * 2.4f, halfHeight * 2.4f, 1.0f),
                Color.clear,
                32000);
            SpriteRenderer blackoutRenderer = blackout.GetComponentInChildren<SpriteRenderer>();

            float elapsed = 0.0f;

            // Alpha rises linearly over 0.42 unscaled seconds; at 0.21 seconds it is 0.5. It is
            // then forced to opaque black in case the last frame fell short.
            while (elapsed < 0.42f)
            {
                elapsed += Time.unscaledDeltaTime;
                blackoutRenderer.color = new Color(0.0f, 0.0f, 0.0f, Mathf.Clamp01(elapsed / 0.42f));
                yield return null;
            }

            blackoutRenderer.color = Color.black;
            yield return new WaitForSecondsRealtime(0.12f);

            // The shake version is bumped and the offset zeroed before the enemy is scaled, tilted
            // 12 degrees and placed at the victim.
            finalStageShakeVersion++;
            finalStageShakeOffset = Vector2.zero;
            executionEnemyRoot.transform.localScale = finalEnemyScale * AirSpinCooldown;
            executionEnemyRoot.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, 12.0f);
            MoveFinalEnemy(new Vector3(victimPosition.x, victimPosition.y, finalStageEnemyBasePosition.z));

            float groundY = victimPosition.y;
            bool foundRenderer = false;

            // groundY becomes the lowest bounds.min.y of the enabled renderers, skipping particle
            // and trail renderers. If none qualify, it stays at the victim's y.
            foreach (Renderer candidate in executionEnemyRoot.GetComponentsInChildren<Renderer>())
            {
                if (!candidate.enabled || candidate is ParticleSystemRenderer || candidate is TrailRenderer)
                {
                    continue;
                }

                groundY = foundRenderer
                    ? Mathf.Min(groundY, candidate.bounds.min.y)
                    : candidate.bounds.min.y;
                foundRenderer = true;
            }

            float horizontalOffset = victimPosition.x - origin.x;
            // The slope's top edge rises 0.18 per unit of x in the slope's local space, and slopeY
            // is chosen so that edge passes through groundY at the victim's x. With an offset of 3
            // and groundY 2 below the camera, slopeY is −2.54, and at x = 3 the edge is at −2.54 +
            // 0.54 = −2.
            float slopeY = groundY - origin.y - horizontalOffset * 0.18f;
            Vector2[] slopePolygon = new Vector2[]
            {
                new Vector2(-halfWidth * 1.3f, -halfHeight * 2.0f),
                new Vector2(halfWidth * 1.3f, -halfHeight * 2.0f),
                new Vector2(halfWidth * 1.3f, slopeY + halfWidth * 1.3f * 0.18f),
                new Vector2(-halfWidth * 1.3f, slopeY - halfWidth * 1.3f * 0.18f),
            };

            GameObject slope = NewAllOutPresentationRoot("All Out descending black slope", origin);
            AddAllOutPolygon(slope, slopePolygon, null, Color.black, 30005, Vector2.one);

            Vector3 enemyBase = finalStageEnemyBasePosition;
            // The slope and enemy start 3.4 half-heights above their targets. The blackout is
            // destroyed only after both are placed up there.
            float dropHeight = halfHeight * 3.4f;
            slope.transform.position = origin + Vector3.up * dropHeight;
            MoveFinalEnemy(enemyBase + Vector3.up * dropHeight);
            Destroy(blackout);

            elapsed = 0.0f;

            // Descent eases with SmoothStep over ChargedWhipSweepRadius unscaled seconds and stops
            // if the enemy root is destroyed.
            while (elapsed < ChargedWhipSweepRadius && executionEnemyRoot != null)
            {
                elapsed += Time.unscaledDeltaTime;

                float descent = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(elapsed / ChargedWhipSweepRadius));
                Vector3 lift = Vector3.up * dropHeight * (1.0f - descent);
                slope.transform.position = origin + lift;
                MoveFinalEnemy(enemyBase + lift);
                yield return null;
            }

            // Snaps both objects to their exact targets so a final frame that fell short leaves no
            // residual lift.
            slope.transform.position = origin;
            MoveFinalEnemy(enemyBase);
        }

        /// <summary>
        /// Warms assets for up to four skill sets in a fixed order, skipping sets already warmed or
        /// not equipped. Each set runs through RunAssetWarmupSet, and its warmed flag is set only
        /// when the shared completion flag reports that the set reached its end.
        /// </summary>
        private IEnumerator AssetWarmupRoutine()
        {
            // Waits two frames before any warm-up work starts.
            for (int frame = 0; frame < 2; frame++)
            {
                yield return null;
            }

            for (int warmupSet = 0; warmupSet < 4; warmupSet++)
            {
                List<AssetWarmupStep> steps = null;
                string label = null;
                Func<bool> stillWanted = null;

                if (warmupSet == 0)
                {
                    if (weaverMoveAssetsWarmed || !IsWeaverEquipped())
                    {
                        continue;
                    }

                    label = "crest moves";
                    // The predicate is re-checked during the set, so unequipping the crest
                    // abandons its warm-up part way through.
                    stillWanted = () => IsWeaverEquipped();
                    steps = BuildWeaverMoveWarmupSteps();
                }
                else if (warmupSet == 1)
                {
                    if (crossSlashAssetsWarmed || !WeaverCrossSlashSkill.IsEquipped)
                    {
                        continue;
                    }

                    label = "Silk Waltz";
                    stillWanted = () => WeaverCrossSlashSkill.IsEquipped;
                    steps = new List<AssetWarmupStep>();
                    AddAssetWarmupStep(
                        steps,
                        "Silk Waltz field",
                        delegate
                        {
                            WeaverSilkWaltzField.DebugComponentWarmup =
                                WeaverCrestPlugin.DiagnosticLoggingEnabled.Value;
                            WeaverSilkWaltzField.EnsureCreated();
                        });
                    AddAssetWarmupStep(steps, "Silk Waltz slam clips", WarmWeaverSilkSlamClips);
                }
                else if (warmupSet == 2)
                {
                    if (phantomDiveAssetsWarmed || !WeaverPhantomDiveSkill.IsEquipped)
                    {
                        continue;
                    }

                    label = "Phantom Descent";
                    stillWanted = () => WeaverPhantomDiveSkill.IsEquipped;
                    steps = new List<AssetWarmupStep>();
                    AddAssetWarmupStep(steps, "Phantom Descent assets", delegate
                    {
                        AvalonCrestStartup.LoadNetPhantomDiveAssets();
                        PhantomDiveOnEnemy.LoadSharedAssets();
                        WeaverPhantomDiveSkill.LoadSounds();
                    });
                    AddAssetWarmupStep(steps, "Phantom Descent slam clips", WarmWeaverPhantomSlamClips);
                }
                else
                {
                    if (brutalSmashAssetsWarmed || !WeaverBrutalSmashSkill.IsEquipped)
                    {
                        continue;
                    }

                    label = "Brutal Smash";
                    stillWanted = () => WeaverBrutalSmashSkill.IsEquipped;
                    steps = new List<AssetWarmupStep>();
                    AddAssetWarmupStep(steps, "Brutal Smash assets", delegate
                    {
                        LoadBrutalSmashAssets();
                        WeaverCrestPlugin.BrutalSmashSound.EnsureLoaded();
                    });
                }

                // The runner is stepped by hand so that an exception it throws is logged and ends
                // only this set. C# forbids a yield inside a try that has a catch, which rules out
                // wrapping a nested yield in one.
                IEnumerator runner = RunAssetWarmupSet(label, steps, stillWanted);

                while (true)
                {
                    bool runnerRunning;

                    try
                    {
                        runnerRunning = runner.MoveNext();
                    }
                    catch (Exception exception)
                    {
                        LogAssetWarmupFailure(label, "set runner", exception);
                        runnerRunning = false;
                    }

                    if (!runnerRunning)
                    {
                        break;
                    }

                    yield return runner.Current;
                }

                // An abandoned or failed set leaves assetWarmupSetCompleted false, so its warmed
                // flag stays unset.
                if (assetWarmupSetCompleted)
                {
                    if (warmupSet == 0)
                    {
                        weaverMoveAssetsWarmed = true;
                    }
                    else if (warmupSet == 1)
                    {
                        crossSlashAssetsWarmed = true;
                    }
                    else if (warmupSet == 2)
                    {
                        phantomDiveAssetsWarmed = true;
                    }
                    else
                    {
                        brutalSmashAssetsWarmed = true;
                    }
                }
            }

            assetWarmupRoutine = null;
        }

        /// <summary>
        /// Runs one set's steps, at most one per frame, and only while the hero is ready and no
        /// Weaver move is running. Failures are counted and logged without stopping later steps,
        /// and a timing summary is logged at the end.
        /// </summary>
        private IEnumerator RunAssetWarmupSet(
            string label,
            List<AssetWarmupStep> steps,
            Func<bool> stillWanted)
        {
            // Cleared first, so the caller sees true only if the final line of this routine is
            // reached.
            assetWarmupSetCompleted = false;

            double totalMilliseconds = 0.0;
            int failures = 0;
            List<string> slowSteps = new List<string>();
            int index = 0;

            while (index < steps.Count)
            {
                // Blocks while the hero is not ready or a move is running, and gives up on the set
                // as soon as it is no longer wanted.
                while (!IsHeroReadyForAssetWarmup() || IsAnyWeaverMoveRunningForWarmup())
                {
                    if (!stillWanted())
                    {
                        yield break;
                    }

                    yield return null;
                }

                if (!stillWanted())
                {
                    yield break;
                }

                AssetWarmupStep step = steps[index];
                Stopwatch stopwatch = Stopwatch.StartNew();

                if (step.Routine != null)
                {
                    IEnumerator child = null;

                    try
                    {
                        child = step.Routine();
                    }
                    catch (Exception exception)
                    {
                        LogAssetWarmupFailure(label, step.Name, exception);
                        failures++;
                    }

                    while (child != null)
                    {
                        // The stopwatch runs only around each MoveNext, so frames spent waiting on
                        // the child's yields are not counted as work. It is already running from
                        // creation, so the first Start has no effect.
                        stopwatch.Start();

                        bool childRunning;

                        try
                        {
                            childRunning = child.MoveNext();
                        }
                        catch (Exception exception)
                        {
                            LogAssetWarmupFailure(label, step.Name, exception);
                            failures++;
                            childRunning = false;
                        }

                        stopwatch.Stop();

                        if (!childRunning)
                        {
                            break;
                        }

                        yield return child.Current;
                    }
                }
                else
                {
                    try
                    {
                        step.Run();
                    }
                    catch (Exception exception)
                    {
                        LogAssetWarmupFailure(label, step.Name, exception);
                        failures++;
                    }
                }

                stopwatch.Stop();

                double stepMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                totalMilliseconds += stepMilliseconds;

                // Any step at 8 ms or more is named in the summary, for example "Silk Waltz field
                // 12ms".
                if (stepMilliseconds >= 8.0)
                {
                    slowSteps.Add(step.Name + " " + stepMilliseconds.ToString("0") + "ms");
                }

                // Yields a frame after every step so that consecutive steps never share a frame.
                yield return null;
                index++;
            }

            assetWarmupSetCompleted = true;

            WeaverCrestPlugin.ModLog.LogInfo("Weaver asset warm-up (" +
                label + "): " +
                steps.Count + " steps, " +
                totalMilliseconds.ToString("0") + "ms of work spread over separate frames, failures=" +
                failures +
                (slowSteps.Count > 0 ? "; slowest: " + string.Join(", ", slowSteps.ToArray()) : "") +
                ".");
        }

        /// <summary>
        /// Waits, until the unscaled-time deadline, for the hero to be able to dash, then faces the
        /// buffered direction and fires the dash-pressed handler once. Death, hazard, transition,
        /// link time or scene cleanup cancels the wait, and every exit clears the buffer fields and
        /// the routine field.
        /// </summary>
        private IEnumerator WeaverBackstepBufferedForwardDashRoutine()
        {
            while (weaverBackstepForwardDashBuffered &&
                   Time.unscaledTime <= weaverBackstepForwardDashBufferedUntil)
            {
                if (hero == null ||
                    sceneTransitionCleanupInProgress ||
                    linkTimeActive ||
                    hero.cState.dead ||
                    hero.cState.hazardDeath ||
                    hero.cState.hazardRespawning ||
                    hero.cState.transitioning)
                {
                    break;
                }

                if (hero.acceptingInput && !hero.controlReqlinquished && hero.CanDash())
                {
                    weaverBackstepForwardDashBuffered = false;
                    weaverBackstepForwardDashBufferedUntil = 0.0f;
                    // Bumping the generations and stopping the landing-footstep and
                    // animation-restore routines stops pending backstep effects from firing after
                    // the dash starts.
                    weaverBackstepLandingFootstepGeneration++;

                    if (weaverBackstepLandingFootstepRoutine != null)
                    {
                        StopCoroutine(weaverBackstepLandingFootstepRoutine);
                        weaverBackstepLandingFootstepRoutine = null;
                    }

                    if (weaverBackstepAnimationRestoreRoutine != null)
                    {
                        StopCoroutine(weaverBackstepAnimationRestoreRoutine);
                        weaverBackstepAnimationRestoreRoutine = null;
                    }

                    weaverBackstepAnimationGeneration++;
                    CleanupWeaverBackstepBodyVisual();

                    // A direction of 0 keeps the current facing.
                    if (weaverBackstepForwardDashDirection < 0)
                    {
                        hero.FaceLeft();
                    }
                    else if (weaverBackstepForwardDashDirection > 0)
                    {
                        hero.FaceRight();
                    }

                    // The flag is true only while the dash-pressed method is invoked on the hero,
                    // and the finally block clears it even if the call throws.
                    weaverBackstepDispatchingForwardDash = true;

                    try
                    {
                        HeroDashPressedMethod.Invoke(hero, null);
                    }
                    catch (Exception exception)
                    {
                        WeaverCrestPlugin.ModLog.LogError("Backstep buffered forward dash failed: " + exception);
                    }
                    finally
                    {
                        weaverBackstepDispatchingForwardDash = false;
                    }

                    weaverBackstepForwardDashDirection = 0;
                    weaverBackstepForwardDashRoutine = null;
                    yield break;
                }

                yield return null;
            }

            // Reached on expiry, cancellation or a cleared buffer, and leaves the same cleared
            // state as a successful dispatch.
            weaverBackstepForwardDashBuffered = false;
            weaverBackstepForwardDashBufferedUntil = 0.0f;
            weaverBackstepForwardDashDirection = 0;
            weaverBackstepForwardDashRoutine = null;
        }
    }
}
