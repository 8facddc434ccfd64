/*
 * Three coroutines of the partial WeaverCombat class run the final execution cinematics on
 * unscaled time. PlayFinalBodyCurtain copies the hero's sprite into a separate object, runs it off
 * screen, then sweeps a giant copy back across the view with a coloured wake behind it, and calls
 * CreateFinalExecutionStage when the sweep ends. PlayDeltaruneExecution builds a boxed battle
 * stage with the enemy, an assist silhouette and a heart, runs four arrow waves through
 * PlayDeltaruneBulletWave, then plays the anger, frenzy, flash and dialogue beats. Between yields
 * they check combatSceneGeneration or deltaruneStageActive and IsExecutionTargetAvailable, and the
 * two outer coroutines clean up in finally blocks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// allOut picks the wake and stage colours (red and black instead of black and white);
        /// deltarune only changes the label passed to CreateFinalExecutionStage.
        /// </summary>
        private IEnumerator PlayFinalBodyCurtain(HealthManager target, bool allOut, bool deltarune)
        {
            Camera camera = Camera.main;
            tk2dSprite heroSprite = hero.GetComponent<tk2dSprite>();
            tk2dSpriteAnimator heroAnimator = hero.GetComponent<tk2dSpriteAnimator>();

            // If any of these is missing the coroutine ends before anything is hidden or created,
            // so the hero stays as it was.
            if (camera == null || heroSprite == null || heroAnimator == null)
            {
                yield break;
            }

            // The generation and travel direction are captured now, so a later scene change is
            // detected by comparison and a later direction change cannot flip the sweep halfway.
            int generation = combatSceneGeneration;
            float direction = oneHitCounterTravelDirection;

            yield return new WaitForSecondsRealtime(0.18f);

            // The 0.18 s wait is a yield, so the scene or target may have changed during it and is
            // checked again before any object is made.
            if (generation != combatSceneGeneration || !IsExecutionTargetAvailable(target))
            {
                yield break;
            }

            GameObject curtain = new GameObject("Weaver Final Hornet Body Curtain");
            curtain.layer = hero.gameObject.layer;
            // The object is kept in finalBodyCurtain, next to finalBodyWake, and the finally block
            // calls CleanupFinalBodyCurtain on exit.
            finalBodyCurtain = curtain;

            tk2dSprite curtainSprite = curtain.AddComponent<tk2dSprite>();
            curtainSprite.SetSprite(heroSprite.Collection, heroSprite.spriteId);
            Renderer curtainRenderer = curtainSprite.GetComponent<Renderer>();
            curtainRenderer.sharedMaterial = heroSprite.GetComponent<Renderer>().sharedMaterial;
            curtainRenderer.sortingLayerID = GetTopSortingLayerId();
            // 32760 sits just under the 32767 maximum of the sorting order, so on the top sorting
            // layer the curtain draws over nearly everything; the wake is placed one order below
            // it.
            curtainRenderer.sortingOrder = 32760;

            tk2dSpriteAnimator curtainAnimator = curtain.AddComponent<tk2dSpriteAnimator>();
            curtainAnimator.Library = heroAnimator.Library;
            AnimatorRealtimeField.SetValue(curtainAnimator, true);
            tk2dSpriteAnimationClip runClip = hero.AnimCtrl.GetClip("Sprint");
            curtainAnimator.playAutomatically = false;
            // The curtain stays invisible during the run-off phase; only oneHitCounterBodyVisual
            // is moved along with it.
            curtainRenderer.enabled = false;

            if (runClip != null)
            {
                // Play then Pause shows the clip's first frame without advancing it; Resume is
                // called once the giant sweep begins.
                curtainAnimator.Play(runClip);
                curtainAnimator.Pause();
            }
            else
            {
                WeaverCrestPlugin.ModLog.LogWarning("Final body curtain: native Sprint clip missing.");
            }

            Renderer bodyRenderer = heroSprite.GetComponent<Renderer>();
            bool bodyWasEnabled = bodyRenderer.enabled;
            bool hiddenEnabled;

            // If the one-hit counter already hid this renderer, its recorded original state is
            // used, so restoring it later does not leave the hero invisible.
            if (oneHitCounterHiddenHeroRenderers.TryGetValue(bodyRenderer, out hiddenEnabled))
            {
                bodyWasEnabled = hiddenEnabled;
            }

            finalCurtainHiddenBody = bodyRenderer;
            finalCurtainBodyWasEnabled = bodyWasEnabled;

            Vector3 heroPosition = hero.transform.position;
            // The depth is floored at 0.01 to keep the viewport points off the camera plane; for
            // an orthographic camera it does not change x or y.
            float depth = Mathf.Max(0.01f, Mathf.Abs(heroPosition.z - camera.transform.position.z));
            Vector3 bottomLeft = camera.ViewportToWorldPoint(new Vector3(0f, 0f, depth));
            Vector3 topRight = camera.ViewportToWorldPoint(new Vector3(1f, 1f, depth));
            // Half the visible width, kept in [6, SprintSafeExitDangerScanRadius]; for example a
            // 30-unit-wide view gives 15 if that constant allows it.
            float halfWidth = Mathf.Clamp(Mathf.Abs(topRight.x - bottomLeft.x) * 0.5f, 6f, SprintSafeExitDangerScanRadius);
            float halfHeight = Mathf.Clamp(Mathf.Abs(topRight.y - bottomLeft.y) * 0.5f, 4f, HeartGrabSearchRadius);
            Vector3 centre = new Vector3(camera.transform.position.x, camera.transform.position.y, heroPosition.z);
            float heroScale = Mathf.Abs(hero.transform.localScale.x);

            // The run phase uses -direction on x, the opposite sign from the giant sweep, because
            // the sweep travels back the other way.
            curtain.transform.localScale = new Vector3(-direction * heroScale, heroScale, heroScale);
            bodyRenderer.enabled = false;
            bool stageCreated = false;

            try
            {
                // Run the body off screen in its normal size first.
                Vector3 runTarget = new Vector3(centre.x + direction * (halfWidth + 4f), heroPosition.y, heroPosition.z);
                float elapsed = 0f;

                // Clamp01 makes the last frame land exactly on runTarget; a generation change ends
                // the loop early, and the check below then stops the coroutine.
                while (elapsed < ExitRunDuration && generation == combatSceneGeneration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    curtain.transform.position = Vector3.Lerp(heroPosition, runTarget, Mathf.Clamp01(elapsed / ExitRunDuration));

                    if (oneHitCounterBodyVisual != null)
                    {
                        oneHitCounterBodyVisual.transform.position = curtain.transform.position;
                    }

                    yield return null;
                }

                if (generation != combatSceneGeneration || !IsExecutionTargetAvailable(target))
                {
                    yield break;
                }

                // The body renderer is turned off again after the cleanup call so the real hero
                // stays hidden for the whole sweep.
                CleanupOneHitCounterBodyVisual();
                bodyRenderer.enabled = false;

                // With no Sprint clip the curtain never becomes visible and no stage is created;
                // the finally block still cleans up.
                if (runClip == null)
                {
                    yield break;
                }

                curtainAnimator.Resume();
                curtainRenderer.enabled = true;
                // ForceBuild makes GetBounds report the sprite now shown rather than stale mesh
                // bounds.
                curtainSprite.ForceBuild();

                Bounds bounds = curtainSprite.GetBounds();
                float localHeight = Mathf.Max(0.2f, bounds.size.y);
                // Scales the sprite so its height tracks halfHeight times DownDiveBladeWidth,
                // limited to 1 to 40; the 0.2 floor on localHeight keeps a degenerate sprite from
                // producing a huge ratio.
                float giantScale = Mathf.Clamp(halfHeight * DownDiveBladeWidth / localHeight, 1f, 40f);
                curtain.transform.localScale = new Vector3(direction * giantScale, giantScale, giantScale);

                float halfBodyWidth = Mathf.Max(0.1f, bounds.extents.x) * giantScale;
                // Both ends sit fully outside the view: centre.x 10, halfWidth 15, halfBodyWidth
                // 5, direction 1 gives a sweep from 30 to -10.
                Vector3 sweepStart = centre + Vector3.right * direction * (halfWidth + halfBodyWidth);
                Vector3 sweepEnd = centre - Vector3.right * direction * (halfWidth + halfBodyWidth);
                curtain.transform.position = sweepStart;

                finalBodyWake = new GameObject("Weaver Final Opaque Body Wake");
                finalBodyWake.layer = curtain.layer;
                SpriteRenderer wake = finalBodyWake.AddComponent<SpriteRenderer>();
                wake.sprite = GetFinalWhitePixelSprite();
                wake.color = allOut ? new Color(0.86f, 0.02f, 0.015f, 1f) : Color.black;
                wake.sortingLayerID = curtainRenderer.sortingLayerID;
                // One order below the curtain, so the giant body covers the leading edge of its
                // own wake.
                wake.sortingOrder = curtainRenderer.sortingOrder - 1;

                WeaverCrestPlugin.ModLog.LogInfo(
                    "Final body curtain: camera='" + camera.name +
                    "' ortho=" + camera.orthographic +
                    " halfSize=" + halfWidth.ToString("0.0") + "x" + halfHeight.ToString("0.0") +
                    ", centre=" + centre.x.ToString("0.0") + "," + centre.y.ToString("0.0") +
                    ", direction=" + direction +
                    ", runClip=" + (runClip != null) +
                    ", localBody=" + bounds.size.x.ToString("0.00") + "x" + localHeight.ToString("0.00") +
                    ", giantScale=" + giantScale.ToString("0.00") +
                    ", sweep=" + sweepStart.x.ToString("0.0") + "->" + sweepEnd.x.ToString("0.0") +
                    " over " + SweepDuration.ToString("0.00") +
                    "s, spriteBuilt=" + (curtainSprite.CurrentSprite != null) +
                    ", rendererEnabled=" + curtainRenderer.enabled +
                    ", layer=" + curtain.layer +
                    ", sortLayer=" + curtainRenderer.sortingLayerID + ".");

                elapsed = 0f;

                while (elapsed < SweepDuration && generation == combatSceneGeneration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    float progress = Mathf.Clamp01(elapsed / SweepDuration);
                    curtain.transform.position = Vector3.Lerp(sweepStart, sweepEnd, progress);

                    // The wake runs from the curtain's x, clamped to the view, to trailingX, one
                    // unit beyond the edge the sweep came from. With centre 10, halfWidth 15 and
                    // direction 1, trailingX is 26; with the curtain at 20 the wake is centred at
                    // 23 and is 6 wide, growing to cover the view as the body passes.
                    float clampedX = Mathf.Clamp(curtain.transform.position.x, centre.x - halfWidth, centre.x + halfWidth);
                    float trailingX = centre.x + direction * (halfWidth + 1f);
                    finalBodyWake.transform.position = new Vector3((clampedX + trailingX) * 0.5f, centre.y, heroPosition.z);
                    // The height is the full view height plus 2 units, so the wake leaves no gap
                    // at the top or bottom.
                    finalBodyWake.transform.localScale = new Vector3(Mathf.Abs(trailingX - clampedX), halfHeight * 2f + 2f, 1f);

                    // This fires on the frame progress reaches 1, which is the final frame of the
                    // sweep; stageCreated keeps it from running twice.
                    if (!stageCreated && progress >= 1f)
                    {
                        WeaverCrestPlugin.ModLog.LogInfo(
                            "Final body curtain mid-sweep: pos=" + curtain.transform.position.x.ToString("0.0") +
                            "," + curtain.transform.position.y.ToString("0.0") +
                            ",z" + curtain.transform.position.z.ToString("0.000") +
                            ", worldBounds=" + curtainRenderer.bounds.size.x.ToString("0.0") +
                            "x" + curtainRenderer.bounds.size.y.ToString("0.0") +
                            ", isVisible=" + curtainRenderer.isVisible +
                            ", material='" + (curtainRenderer.sharedMaterial != null ? curtainRenderer.sharedMaterial.name : "<null>") + "'.");

                        // The hero's own renderer returns to its pre-curtain state before the
                        // stage takes over.
                        bodyRenderer.enabled = bodyWasEnabled;
                        stageCreated = CreateFinalExecutionStage(
                            target,
                            allOut ? new Color(0.86f, 0.02f, 0.015f, 1f) : Color.black,
                            allOut ? Color.black : Color.white,
                            allOut,
                            allOut ? "all-out" : deltarune ? "deltarune" : "classic");

                        // A failed stage ends the coroutine, and the finally block removes the
                        // curtain and wake.
                        if (!stageCreated)
                        {
                            yield break;
                        }
                    }

                    yield return null;
                }
            }
            finally
            {
                // The curtain is cleaned up whether the sweep completes or any yield break above
                // ends it.
                CleanupFinalBodyCurtain();
            }
        }

        /// <summary>
        /// Runs the whole boxed-battle execution in order: stage setup, soul intro, four
        /// summon-and-arrow waves, anger, frenzy, flash, then a dialogue line.
        /// </summary>
        private IEnumerator PlayDeltaruneExecution(HealthManager target)
        {
            Camera camera = Camera.main;

            // Without a main camera or an enemy root there is nothing to stage, so the coroutine
            // ends before setting deltaruneStageActive.
            if (camera == null || executionEnemyRoot == null)
            {
                yield break;
            }

            // PlayDeltaruneBulletWave reads this flag and stops its loop once it is false.
            deltaruneStageActive = true;

            try
            {
                EnsureAllOutHeroSlashVisualReady();
                SetFinalHeroStageVisible(false);
                RefreshFinalKnownRenderers();

                Vector3 cameraPosition = camera.transform.position;
                // A perspective camera has no orthographic size, so 7.5 is used as the half
                // height.
                float halfHeight = camera.orthographic ? camera.orthographicSize : 7.5f;
                float halfWidth = halfHeight * camera.aspect;
                Vector2 boxCentre = new Vector2(cameraPosition.x, cameraPosition.y - 0.15f);
                // The box half-size is 42% of the half height, capped at 3.1: an orthographic size
                // of 5 gives 2.1, and 8 gives 3.36, capped to 3.1.
                float boxHalf = Mathf.Min(halfHeight * 0.42f, 3.1f);
                Vector2 enemyHome = new Vector2(cameraPosition.x - halfWidth * AirSpinCooldown, cameraPosition.y - 0.9f);

                // The assist silhouette stands mirrored to the enemy, the same fraction of the
                // half width to the right of centre.
                deltaruneHornetBasePosition = new Vector2(cameraPosition.x + halfWidth * AirSpinCooldown, cameraPosition.y - 0.9f);
                deltaruneHornetFaceRight = false;

                RestoreFinalRendererTintUnder(executionEnemyRoot.transform);
                deltaruneEnemyHome = enemyHome;
                deltaruneEnemyBaseScale = executionEnemyRoot.transform.localScale;
                // The magnitude of x scale is kept and its sign comes from
                // ResolveDeltaruneEnemyFacingSign.
                deltaruneEnemyBaseScale.x = Mathf.Abs(deltaruneEnemyBaseScale.x) * ResolveDeltaruneEnemyFacingSign();
                MoveFinalEnemy(new Vector3(enemyHome.x, enemyHome.y, finalStageEnemyBasePosition.z));
                ApplyDeltaruneEnemyFacing();
                HideDeltaruneEnemyHaloEffects();
                SetDeltaruneEnemyIdle();
                // The lock flag is set before the maintaining coroutine starts, and that coroutine
                // runs beside this one.
                deltaruneEnemyTransformLocked = true;
                StartCoroutine(MaintainDeltaruneEnemyTransform());

                SetFinalHeroPosition(new Vector2(cameraPosition.x - 1.5f, cameraPosition.y - 0.5f), true);
                // The silhouette is created at the box centre and then placed at its base position
                // further down.
                deltaruneHornet = CreateAllOutHeroSilhouette(boxCentre);

                if (deltaruneHornet == null || deltaruneHornet.Root == null)
                {
                    yield break;
                }

                SetAllOutAssistVisible(deltaruneHornet, true);
                SetAllOutAssistColored(deltaruneHornet, true);

                if (deltaruneHornet.IdleClip != null)
                {
                    PlayAllOutAssistClip(deltaruneHornet.Root, deltaruneHornet.IdleClip);
                }

                SetAllOutAssistPosition(deltaruneHornet, deltaruneHornetBasePosition, deltaruneHornetFaceRight, GetDeltaruneHeroAngle());
                CreateDeltaruneBoard(boxCentre, boxHalf);
                CreateDeltaruneHeart();
                deltaruneArrowSprite = CreateDeltarunePixelArtSprite(DeltaruneArrowRows, SilkBulletDefaultVolleyRange, "Weaver Deltarune Arrow");

                // A missing pixel view is not fatal; the execution goes on without the filter.
                if (!CreateDeltarunePixelView(camera))
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Deltarune execution: pixel view unavailable, playing unfiltered.");
                }

                // Called again because the board, heart, silhouette and pixel view were created
                // after the first refresh.
                RefreshFinalKnownRenderers();

                yield return new WaitForSecondsRealtime(0.35f);
                yield return PlayDeltaruneSoulIntro(target, boxCentre);

                tk2dSpriteAnimation animation = FindTk2dAnimation(deltaruneHornet.Root);
                tk2dSpriteAnimationClip summonClip = FindAllOutClip(animation, new[] { "Idle Slap", "Slap", "Backhand", "Taunt", "Slash" }, false);
                WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: summon clip='" + (summonClip != null ? summonClip.name : "?") + "'.");

                // Each wave adds one arrow and 1.5 units per second of speed, and the target is
                // checked again at its start.
                for (int wave = 0; wave < 4; wave++)
                {
                    if (!IsExecutionTargetAvailable(target))
                    {
                        yield break;
                    }

                    if (summonClip != null)
                    {
                        PlayAllOutAssistClip(deltaruneHornet.Root, summonClip);
                    }

                    PlayCounterSlashVoice();
                    StartCoroutine(PlayFinalStageShake(0.22f, 0.1f));

                    yield return new WaitForSecondsRealtime(0.07f);
                    yield return PlayDeltaruneBulletWave(target, wave, boxCentre, boxHalf);

                    // After every wave a MISS popup appears 0.7 units above the box.
                    SpawnDeltarunePopup("MISS", boxCentre + new Vector2(0f, boxHalf + 0.7f), Color.white, 1f);

                    if (deltaruneHornet.IdleClip != null)
                    {
                        PlayAllOutAssistClip(deltaruneHornet.Root, deltaruneHornet.IdleClip);
                    }

                    yield return new WaitForSecondsRealtime(0.12f);
                }

                yield return PlayDeltaruneAngerBeat();
                yield return PlayDeltaruneFrenzy(target, boxCentre, boxHalf);

                if (!IsExecutionTargetAvailable(target))
                {
                    yield break;
                }

                yield return FlashFinalOverlay();
                yield return PlayFinalDialogueLine(GetDeltaruneFinalDialogueLine());
                yield return new WaitForSecondsRealtime(0.2f);
            }
            finally
            {
                // The stage is torn down on every exit, including the early breaks when the
                // silhouette fails or the target is gone.
                CleanupDeltaruneStage();
            }
        }

        /// <summary>
        /// Runs until every arrow has spawned and every tracked arrow has left the box, while the
        /// heart keeps hopping to random points.
        /// </summary>
        private IEnumerator PlayDeltaruneBulletWave(HealthManager target, int wave, Vector2 boxCentre, float boxHalf)
        {
            int arrowCount = 6 + wave;
            float spawnInterval = 0.07f;
            // Wave 0 fires 6 arrows at 17; wave 3 fires 9 at 21.5.
            float arrowSpeed = 17f + wave * 1.5f;
            // This is the time to cross the box plus 3.2 units, plus 0.12 s: boxHalf 3.1 at speed
            // 17 gives about 0.67 s, and each arrow is spawned with 0.4 s more than that.
            float arrowLifetime = (boxHalf * 2f + 3.2f) / arrowSpeed + 0.12f;

            // The heart hops between points on a ring inside the board.
            Vector2[] dodgePoints = new Vector2[8];
            float dodgeRadius = boxHalf * 0.55f;

            for (int pointIndex = 0; pointIndex < dodgePoints.Length; pointIndex++)
            {
                // Eight points 45 degrees apart on a ring of radius 0.55 × boxHalf around the box
                // centre.
                float angle = (float)pointIndex / dodgePoints.Length * Mathf.PI * 2f;
                dodgePoints[pointIndex] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dodgeRadius;
            }

            int dodgeIndex = UnityEngine.Random.Range(0, dodgePoints.Length);
            List<GameObject> arrows = new List<GameObject>();
            List<bool> arrowsEntered = new List<bool>();
            float elapsed = 0f;
            float nextSpawnAt = 0f;
            float nextDodgeAt = 0f;
            int spawned = 0;
            Vector2 dodgeFrom = deltaruneHeart != null ? (Vector2)deltaruneHeart.transform.position : boxCentre;
            Vector2 dodgeTo = dodgeFrom;
            // A negative start time means no hop has begun, so the heart is not moved yet.
            float dodgeStartedAt = -1f;

            while ((spawned < arrowCount || arrows.Count > 0) && deltaruneStageActive && IsExecutionTargetAvailable(target))
            {
                elapsed += Time.unscaledDeltaTime;

                // Arrows spawn only while the heart exists. nextSpawnAt advances by a fixed step,
                // so after a long frame the spawns catch up at one per frame.
                if (spawned < arrowCount && elapsed >= nextSpawnAt && deltaruneHeart != null)
                {
                    spawned++;
                    nextSpawnAt += spawnInterval;

                    Vector2 origin = GetDeltaruneArrowOrigin(boxCentre, boxHalf);
                    Vector2 heartPosition = deltaruneHeart.transform.position;
                    Vector2 toHeart = heartPosition - origin;

                    // If the origin is almost on the heart, its direction is undefined, so the
                    // arrow flies left instead.
                    if (toHeart.sqrMagnitude < 0.01f)
                    {
                        toHeart = Vector2.left;
                    }

                    GameObject spawnedArrow = SpawnDeltaruneArrow(origin, toHeart.normalized, arrowSpeed, arrowLifetime + 0.4f);

                    if (spawnedArrow != null)
                    {
                        arrows.Add(spawnedArrow);
                        arrowsEntered.Add(false);
                    }
                }

                // Iterating backwards keeps indices valid during RemoveAt, and both lists are
                // removed at the same index so they stay paired.
                for (int i = arrows.Count - 1; i >= 0; i--)
                {
                    GameObject arrow = arrows[i];

                    if (arrow == null)
                    {
                        arrows.RemoveAt(i);
                        arrowsEntered.RemoveAt(i);
                        continue;
                    }

                    Vector2 position = arrow.transform.position;
                    // The box is padded by 0.3 units. An arrow is dropped from tracking, not
                    // destroyed here, only after it has entered and left again; an arrow that
                    // never enters stays tracked until it becomes null.
                    bool insideBox = Mathf.Abs(position.x - boxCentre.x) <= boxHalf + 0.3f && Mathf.Abs(position.y - boxCentre.y) <= boxHalf + 0.3f;

                    if (insideBox)
                    {
                        arrowsEntered[i] = true;
                    }
                    else if (arrowsEntered[i])
                    {
                        arrows.RemoveAt(i);
                        arrowsEntered.RemoveAt(i);
                    }
                }

                // The heart picks a new point every 0.12 s while arrows are pending or in flight.
                if (elapsed >= nextDodgeAt && (spawned < arrowCount || arrows.Count > 0))
                {
                    nextDodgeAt += 0.12f;
                    // Random.Range with ints excludes the maximum, so the step is 1 to 7 and the
                    // new point always differs from the current one.
                    int step = UnityEngine.Random.Range(1, dodgePoints.Length);
                    dodgeIndex = (dodgeIndex + step) % dodgePoints.Length;
                    dodgeFrom = deltaruneHeart != null ? (Vector2)deltaruneHeart.transform.position : boxCentre;
                    // A random offset of up to 0.12 × boxHalf keeps the hops from landing on the
                    // exact ring points.
                    dodgeTo = boxCentre + dodgePoints[dodgeIndex] + UnityEngine.Random.insideUnitCircle * (boxHalf * 0.12f);
                    dodgeStartedAt = elapsed;
                }

                if (dodgeStartedAt >= 0f && deltaruneHeart != null)
                {
                    // Each hop takes 0.07 s, then the heart holds at dodgeTo until the next hop
                    // starts.
                    float t = Mathf.Clamp01((elapsed - dodgeStartedAt) / 0.07f);
                    Vector2 heartTarget = Vector2.Lerp(dodgeFrom, dodgeTo, t);
                    deltaruneHeart.transform.position = new Vector3(heartTarget.x, heartTarget.y, 0f);
                }

                yield return null;
            }
        }
    }
}
