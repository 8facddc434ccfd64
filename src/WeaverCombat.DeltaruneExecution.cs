/*
 * Stages a scripted final execution in which the hero is walked off, the camera is frozen over the
 * play area and a bullet box with a heart is built. An assist figure then slashes the heart ten
 * times, and the last hit shatters it. PlayDeltaruneFinalExecutionScene runs the beats in order,
 * each as a coroutine it waits on, and the helpers below supply clips, arrows, arcs and hit
 * effects. Timing uses realtime waits and unscaled delta time, so the sequence keeps moving during
 * freeze moments. Several coroutines offset deltaruneHornetBasePosition and put it back,
 * deltaruneStageActive ends every arrow and arc mover, and finalOwnedEffectRoots holds each
 * spawned effect until its mover removes and destroys it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        // Adds a tinted quad to a portrait root on the final stage's sorting layer.
        private void AddAllOutPortraitQuad(GameObject root, Vector3 localPosition, Vector3 scale, Color color, int order)
        {
            // The quad's color comes only from the tint, because the shared sprite is white; the
            // sprite is sized by scale.
            GameObject panel = new GameObject("panel");
            // Passing false keeps the local values below relative to root, not to world space.
            panel.transform.SetParent(root.transform, false);
            panel.transform.localPosition = localPosition;
            panel.transform.localScale = scale;
            SpriteRenderer spriteRenderer = panel.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = GetFinalWhitePixelSprite();
            spriteRenderer.color = color;
            // finalStageSortingLayer is assigned when the execution scene starts, so a quad built
            // before that uses whatever value the field held earlier.
            spriteRenderer.sortingLayerID = finalStageSortingLayer;
            spriteRenderer.sortingOrder = order;
        }


        // One-shot voice line for a cutin assist.
        private void PlayAllOutAssistVoice(FinalAssistSilhouette assist)
        {
            // An assist with no voice clips plays nothing.
            if (assist == null || assist.Voices == null || assist.Voices.Length == 0)
            {
                return;
            }
            // The sound is placed at the hero, so nothing plays without one.
            if (hero == null)
            {
                return;
            }
            // The integer Random.Range excludes its upper bound, so with three clips the index is
            // 0, 1 or 2.
            AudioClip clip = assist.Voices[UnityEngine.Random.Range(0, assist.Voices.Length)];
            AudioEvent clipEvent = AudioEvent.Default;
            clipEvent.Clip = clip;
            // Equal min and max pitch means every playback uses the clip's natural pitch.
            clipEvent.PitchMin = 1f;
            clipEvent.PitchMax = 1f;
            clipEvent.Volume = 1f;
            clipEvent.SpawnAndPlayOneShot(hero.transform.position, null);
        }

        /// <summary>
        /// Both durations are read from the plugin config on every access, so a changed config
        /// value is used from the next read.
        /// </summary>
        private static float ExitRunDuration { get { return WeaverCrestPlugin.ExecutionTransitionExitRunDuration.Value; } }
        private static float SweepDuration { get { return WeaverCrestPlugin.ExecutionTransitionSweepDuration.Value; } }

        /// <summary>
        /// Tears down the counter body visual, the wake object and the curtain, clearing each
        /// reference even when its object is already gone.
        /// </summary>
        private void CleanupFinalBodyCurtain()
        {
            CleanupOneHitCounterBodyVisual();
            if (finalBodyWake != null)
            {
                Destroy(finalBodyWake);
            }
            finalBodyWake = null;
            // The hidden body renderer is returned to its saved enabled state only if the final
            // stage was never built. Once finalStageCreated is true, the body stays as the stage
            // left it.
            if (!finalStageCreated && finalCurtainHiddenBody != null)
            {
                finalCurtainHiddenBody.enabled = finalCurtainBodyWasEnabled;
            }
            finalCurtainHiddenBody = null;
            if (finalBodyCurtain != null)
            {
                Destroy(finalBodyCurtain);
            }
            finalBodyCurtain = null;
        }

        private static bool IsDeltaruneFinalExecutionSceneSelected()
        {
            // Static string.Equals accepts a null scene name and returns false, and the
            // ignore-case comparison accepts any capitalisation of the literal.
            return string.Equals(FinalExecutionScene, "Deltarune", StringComparison.OrdinalIgnoreCase);
        }

        private float GetDeltaruneHeroAngle()
        {
            // Facing left uses CounterThrowArcDegrees; facing right uses no rotation.
            if (!deltaruneHornetFaceRight)
            {
                return CounterThrowArcDegrees;
            }
            return 0f;
        }

        private IEnumerator PlayDeltaruneFinalExecutionScene(HealthManager target)
        {
            // The lock is released only on the last line of this coroutine, so stopping it early
            // leaves the camera lock flag set.
            FinalStageCameraLockActive = true;
            if (GameCameras.instance != null)
            {
                // Any exception from stopping the shake is swallowed so the sequence still starts.
                try { GameCameras.instance.StopCameraShake(); } catch { }
            }
            hero.MoveTo(ExitRunDestination, reachPos);
            // MoveTo takes control from the player, and the loop waits until that is handed back
            // before starting, plus one more frame.
            while (hero.controlReqlinquished)
            {
                yield return null;
            }
            yield return null;

            Vector2 playAreaCentre = GetPlayArea().center;
            // The box centre is a random point with x in [-6, 6] and y in [-4, 6], chosen
            // independently of the play-area centre.
            Vector2 boxCentre = new Vector2(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(-4f, 6f));
            float boxHalf = 5f;
            // Recorded before hiding the target, because the later nail lunge only plays if the
            // target was visible at this point.
            bool targetWasActive = target != null && target.gameObject.activeSelf;

            if (targetWasActive && target != null)
            {
                target.gameObject.SetActive(false);
            }
            // Looks for the cloned door first, then the uncloned one.
            GameObject gate = GameObject.Find("Absolute Radiance this boss door(Clone)/Balloon_Songlist") ?? GameObject.Find("Absolute Radiance this boss door/Balloon_Songlist");
            AreaTitle oldTitle = gate != null ? gate.transform.Find("Song Label").GetComponent<AreaTitle>() : null;
            // Scene color grading is switched off and the camera is frozen, snapped to the
            // play-area centre and zoomed to a fixed size, so the stage is framed identically each
            // time.
            GameCameras.instance.sceneColorManager.enabled = false;
            GameCameras.instance.cameraController.SetMode(CameraController.CameraMode.FROZEN);
            GameCameras.instance.cameraController.SnapTo(SceneColliderWatcher.camera_locks_HOG[0], playAreaCentre.x, SceneColliderWatcher.camera_locks_HOG[1], playAreaCentre.y);
            GameCameras.instance.cameraController.FreezeInPlace(true);
            GameCameras.instance.cameraController.cam.orthographicSize = 6.23f;
            if (oldTitle != null)
            {
                // The title appears 20% faster than its configured speed.
                oldTitle.showUpSpeedLandscape *= 1.2f;
                oldTitle.showUpSpeedMobile *= 1.2f;
                oldTitle.Spawn();
            }
            yield return new WaitForSecondsRealtime(1.5f);

            if (executionEnemyRoot != null)
            {
                executionEnemyRoot.SetActive(false);
            }
            // Setting this before building marks the stage as owning the body, which changes what
            // CleanupFinalBodyCurtain restores.
            finalStageCreated = true;
            // Stage sprites share the hero sprite's sorting layer, or layer 0 when the hero
            // renderer can't be reached.
            finalStageSortingLayer = hero != null && hero.spriteFlasher != null && hero.spriteFlasher.sr != null
                ? hero.spriteFlasher.sr.sortingLayerID : 0;
            // The enemy is placed 5 units left and 1.25 units below the curtain, or below the hero
            // when there is no curtain.
            finalStageEnemyBasePosition = (finalBodyCurtain != null ? finalBodyCurtain.transform.position : hero.transform.position) + new Vector3(-5f, -1.25f, 0f);
            if (flurrySlash == null)
            {
                // Only filled when empty, so a slash chosen earlier is kept.
                flurrySlash = HeroController.instance != null ? HeroController.instance.doubleNailSlash : null;
            }
            BuildDeltaruneStage(target, playAreaCentre, boxCentre, boxHalf);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return StartCoroutine(PlayDeltaruneHornetEntry());
            yield return StartCoroutine(PlayDeltaruneHornetExchange());
            if (deltaruneHornet != null && deltaruneHornet.Root != null)
            {
                tk2dSpriteAnimator heroAnimator = deltaruneHornet.Root.GetComponentInChildren<tk2dSpriteAnimator>(true);
                // Uses the first of "Airborne" or "Jump Up" that FindAllOutClip returns as the
                // launch animation for the grow-in.
                tk2dSpriteAnimationClip launchClip = heroAnimator != null
                    ? FindAllOutClip(heroAnimator.Library, new string[] { "Airborne", "Jump Up" }, false) : null;
                if (launchClip != null)
                {
                    SetAnimatorRealtime(heroAnimator);
                    heroAnimator.Play(launchClip);
                    heroAnimator.PlayFromFrame(0);
                    Vector2 grownHome = deltaruneHornetBasePosition;
                    yield return GrowAssistInArc(deltaruneHornet, -5.8f, 19.15f, grownHome, 0.07f);
                }
                else
                {
                    WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: Weaver grow-in skipped (Airborne clip or animator not found), plain idle.");
                    // Without the grow-in, the figure is simply shifted 6 units down and the
                    // sequence waits the same 0.07 s.
                    deltaruneHornetBasePosition = new Vector2(deltaruneHornetBasePosition.x, deltaruneHornetBasePosition.y - 6f);
                    yield return new WaitForSecondsRealtime(0.07f);
                }
            }

            // Prefers the stored slash and falls back to the hero's double nail slash.
            NailSlash normalLunge = flurrySlash != null ? flurrySlash : (HeroController.instance != null ? HeroController.instance.doubleNailSlash : null);
            if (normalLunge != null && targetWasActive && target != null)
            {
                PlayNail(normalLunge);
                yield return new WaitForSecondsRealtime(0.035f);
                // The target is checked again after the wait, since it can be destroyed during it.
                if (target != null)
                {
                    target.gameObject.SetActive(false);
                }
            }
            else if (target != null)
            {
                target.gameObject.SetActive(false);
            }

            // After the strike: soul intro, then the taunt beat, then two lone arrows, two bullet
            // waves and the frenzy, each finishing before the next starts.
            yield return StartCoroutine(PlayDeltaruneSoulIntro(target, boxCentre));
            yield return StartCoroutine(PlayDeltaruneAngerBeat());
            // Two slow bullets alone in the box before the waves begin.
            for (int i = 0; i < 2; i++)
            {
                // Each origin is a random point on the ring around the box, and every one of these
                // arrows flies along +x.
                SpawnDeltaruneArrow(GetDeltaruneArrowOrigin(boxCentre, boxHalf), Vector2.right, 1000f, 2f);
                yield return new WaitForSecondsRealtime(0.23f);
            }
            yield return new WaitForSecondsRealtime(0.1f);
            yield return StartCoroutine(PlayDeltaruneBulletWave(target, 1, boxCentre, boxHalf));
            yield return StartCoroutine(PlayDeltaruneBulletWave(target, 2, boxCentre, boxHalf));
            yield return StartCoroutine(PlayDeltaruneFrenzy(target, boxCentre, boxHalf));

            // Holds one second on the final frame before the stage is removed.
            yield return new WaitForSecondsRealtime(1.0f);
            CleanupDeltaruneStage();
            FinalStageCameraLockActive = false;
        }

        // Keeps the enemy pinned at its stage home with its base scale while the stage is locked.
        private IEnumerator MaintainDeltaruneEnemyTransform()
        {
            // Runs every frame until the stage ends or the lock is released, overriding any other
            // movement or flipping of the enemy with its home position and base scale.
            while (deltaruneStageActive && deltaruneEnemyTransformLocked)
            {
                if (executionEnemyRoot != null)
                {
                    // Only x and y come from the home point; z stays at the stage base depth.
                    MoveFinalEnemy(new Vector3(deltaruneEnemyHome.x, deltaruneEnemyHome.y, finalStageEnemyBasePosition.z));
                    ApplyDeltaruneEnemyFacing();
                }
                yield return null;
            }
        }

        private void ApplyDeltaruneEnemyFacing()
        {
            if (executionEnemyRoot == null)
            {
                return;
            }
            Transform enemyTransform = executionEnemyRoot.transform;
            // The root gets the base scale and no descendant stays mirrored, so the base scale
            // alone sets which way the enemy faces.
            enemyTransform.localScale = deltaruneEnemyBaseScale;
            for (int i = 0; i < enemyTransform.childCount; i++)
            {
                NormaliseDeltaruneChildScales(enemyTransform.GetChild(i));
            }
        }

        // Un-mirrors every child whose X scale was flipped negative.
        private static void NormaliseDeltaruneChildScales(Transform node)
        {
            // Recurses depth-first through the whole subtree and flips only the sign of x, e.g.
            // (-1.5, 2, 1) becomes (1.5, 2, 1); y and z are untouched.
            if (node == null)
            {
                return;
            }
            Vector3 scale = node.localScale;
            if (scale.x < 0f)
            {
                scale.x = -scale.x;
                node.localScale = scale;
            }
            for (int i = 0; i < node.childCount; i++)
            {
                NormaliseDeltaruneChildScales(node.GetChild(i));
            }
        }

        // +1 when the enemy's art faces right, -1 when it faces left (the default when nothing says otherwise).
        private float ResolveDeltaruneEnemyFacingSign()
        {
            if (executionEnemyRoot == null)
            {
                return -1f;
            }
            // Signals are tried in order: Walker.rightScale, then Crawler.spriteFacesRight, then
            // the first PlayMaker action with a public bool spriteFacesRight. The first one found
            // decides.
            try
            {
                Walker walker = executionEnemyRoot.GetComponentInChildren<Walker>(true);
                if (walker != null)
                {
                    FieldInfo rightScaleField = AccessTools.Field(typeof(Walker), "rightScale");
                    if (rightScaleField != null)
                    {
                        float rightScale = (float)rightScaleField.GetValue(walker);
                        // A near-zero rightScale carries no sign, so it falls through to the next
                        // signal. Otherwise a value like -1.2 gives -1.
                        if (Mathf.Abs(rightScale) > 0.0001f)
                        {
                            WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: facing sign from Walker.rightScale = " + rightScale + ".");
                            return Mathf.Sign(rightScale);
                        }
                    }
                }
                Crawler crawler = executionEnemyRoot.GetComponentInChildren<Crawler>(true);
                if (crawler != null)
                {
                    FieldInfo facesRightField = AccessTools.Field(typeof(Crawler), "spriteFacesRight");
                    if (facesRightField != null)
                    {
                        bool facesRight = (bool)facesRightField.GetValue(crawler);
                        WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: facing sign from Crawler.spriteFacesRight = " + facesRight + ".");
                        return facesRight ? 1f : -1f;
                    }
                }
                PlayMakerFSM[] fsms = executionEnemyRoot.GetComponentsInChildren<PlayMakerFSM>(true);
                for (int i = 0; i < fsms.Length; i++)
                {
                    if (fsms[i] == null || fsms[i].Fsm == null || fsms[i].Fsm.States == null)
                    {
                        continue;
                    }
                    FsmState[] states = fsms[i].Fsm.States;
                    for (int j = 0; j < states.Length; j++)
                    {
                        if (states[j] == null || states[j].Actions == null)
                        {
                            continue;
                        }
                        for (int k = 0; k < states[j].Actions.Length; k++)
                        {
                            FsmStateAction action = states[j].Actions[k];
                            if (action == null)
                            {
                                continue;
                            }
                            // Matches any action type by reflection, so it reads the first FSM
                            // action in component, state and action order that has the field.
                            FieldInfo actionFacesRightField = action.GetType().GetField("spriteFacesRight", BindingFlags.Instance | BindingFlags.Public);
                            if (actionFacesRightField == null || actionFacesRightField.FieldType != typeof(bool))
                            {
                                continue;
                            }
                            bool actionFacesRight = (bool)actionFacesRightField.GetValue(action);
                            WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: facing sign from FSM action '" + action.GetType().Name + "'.spriteFacesRight = " + actionFacesRight + ".");
                            return actionFacesRight ? 1f : -1f;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // On an exception the default below is used, and the "no facing signal" line is
                // logged as well.
                WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: facing sign resolution failed (" + exception.Message + "), assuming left-facing art.");
            }
            WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: no facing signal found, assuming left-facing art.");
            return -1f;
        }

        private void HideDeltaruneEnemyHaloEffects()
        {
            if (executionEnemyRoot == null)
            {
                return;
            }
            foreach (Renderer renderer in executionEnemyRoot.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are already disabled are skipped, so only renderers this method
                // turns off get their state stored.
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }
                // Matching works on the lowercased hierarchy path, so a glow name anywhere up the
                // chain can match.
                string path = GetRendererPath(renderer.transform).ToLowerInvariant();
                if (IsFinalNamedGlowEffect(path))
                {
                    // The renderer's state is stored before it is disabled.
                    StoreFinalRendererState(renderer);
                    renderer.enabled = false;
                }
            }
        }

        private void SetDeltaruneEnemyIdle()
        {
            if (executionEnemyRoot == null)
            {
                return;
            }
            tk2dSpriteAnimator animator = executionEnemyRoot.GetComponentInChildren<tk2dSpriteAnimator>(true);
            if (animator == null || animator.Library == null)
            {
                return;
            }
            // Tries the shared idle names first, then a search of the generic names with the flag
            // set. If neither finds a clip, the animator is left as it was.
            tk2dSpriteAnimationClip idleClip = FindAllOutClip(animator.Library, AllOutIdleClipNames, false);
            if (idleClip == null)
            {
                idleClip = FindAllOutClip(animator.Library, new string[] { "Idle", "Wait", "Stand" }, true);
            }
            if (idleClip != null)
            {
                SetAnimatorRealtime(animator);
                animator.Play(idleClip);
            }
        }

        // The enemy flashes a white silhouette twice, then the heart rises out of it and flies to the box centre.
        private IEnumerator PlayDeltaruneSoulIntro(HealthManager target, Vector2 boxCentre)
        {
            // Two flashes of 0.09 s silhouette and 0.07 s normal tint each, 0.32 s in total.
            for (int i = 0; i < 2; i++)
            {
                ApplyFinalSilhouetteToRoot(executionEnemyRoot);
                yield return new WaitForSecondsRealtime(0.09f);
                RestoreFinalRendererTintUnder(executionEnemyRoot != null ? executionEnemyRoot.transform : null);
                yield return new WaitForSecondsRealtime(0.07f);
            }

            // Without a heart the flight and the 0.45 s hold are skipped entirely.
            if (deltaruneHeart != null)
            {
                // The heart starts 1 unit above the enemy root, or at the box centre when there is
                // no enemy.
                Vector2 soulFrom = executionEnemyRoot != null
                    ? (Vector2)executionEnemyRoot.transform.position + new Vector2(0f, 1.0f) : boxCentre;
                deltaruneHeart.gameObject.SetActive(true);
                deltaruneHeart.transform.position = new Vector3(soulFrom.x, soulFrom.y, 0f);
                // The shake runs alongside the flight instead of delaying it.
                StartCoroutine(PlayFinalStageShake(0.30f, 0.12f));
                float soulElapsed = 0f;
                const float soulFlyDuration = 0.5f;
                while (soulElapsed < soulFlyDuration && deltaruneHeart != null)
                {
                    soulElapsed += Time.unscaledDeltaTime;
                    // SmoothStep eases the flight in and out. The sine term lifts the path into a
                    // hump that is 1.1 units high at t = 0.5 and zero at both ends.
                    float soulT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(soulElapsed / soulFlyDuration));
                    Vector2 soulPos = Vector2.Lerp(soulFrom, boxCentre, soulT);
                    soulPos.y += Mathf.Sin(soulT * Mathf.PI) * 1.1f;
                    deltaruneHeart.transform.position = new Vector3(soulPos.x, soulPos.y, 0f);
                    yield return null;
                }
                if (deltaruneHeart != null)
                {
                    // Pins the heart exactly on the box centre once the flight ends.
                    deltaruneHeart.transform.position = new Vector3(boxCentre.x, boxCentre.y, 0f);
                }
                yield return new WaitForSecondsRealtime(0.45f);
            }
        }

        // A taunt pops up while the Weaver shivers in place before the bullets start.
        private IEnumerator PlayDeltaruneAngerBeat()
        {
            yield return new WaitForSecondsRealtime(0.22f);
            // The taunt runs concurrently with the shiver.
            StartCoroutine(PlayFinalExecutionTaunt());
            Vector2 home = deltaruneHornetBasePosition;
            float angerElapsed = 0f;
            while (angerElapsed < 0.45f)
            {
                angerElapsed += Time.unscaledDeltaTime;
                // For 0.45 s the figure jitters within 0.09 units of its captured home, then
                // returns to exactly that home.
                deltaruneHornetBasePosition = home + UnityEngine.Random.insideUnitCircle * 0.09f;
                yield return null;
            }
            deltaruneHornetBasePosition = home;
            yield return new WaitForSecondsRealtime(0.18f);
        }

        private Vector2 GetDeltaruneArrowOrigin(Vector2 boxCentre, float boxHalf)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // Origins lie on a ring 1.6 to 2.2 units beyond boxHalf from the centre; with boxHalf
            // 5 that is 6.6 to 7.2 units out.
            float dist = boxHalf + 1.6f + UnityEngine.Random.Range(0f, 0.6f);
            return boxCentre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;
        }

        private GameObject SpawnDeltaruneArrow(Vector2 from, Vector2 direction, float speed, float lifetime)
        {
            // Without the arrow sprite nothing is spawned and callers get null.
            if (deltaruneArrowSprite == null)
            {
                return null;
            }
            GameObject arrow = new GameObject("Weaver Deltarune Arrow");
            arrow.transform.position = new Vector3(from.x, from.y, 0f);
            // Rotates the sprite's +x axis onto the direction, e.g. (0, 1) gives 90 degrees.
            arrow.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
            SpriteRenderer arrowRenderer = arrow.AddComponent<SpriteRenderer>();
            arrowRenderer.sprite = deltaruneArrowSprite;
            arrowRenderer.color = Color.white;
            arrowRenderer.sortingLayerID = finalStageSortingLayer;
            // Sorts below the slash arcs at 30080, so arcs draw over arrows.
            arrowRenderer.sortingOrder = 30055;
            // Registered as a stage-owned effect; MoveDeltaruneArrow removes it again when it
            // finishes.
            finalOwnedEffectRoots.Add(arrow);
            StartCoroutine(MoveDeltaruneArrow(arrow, direction * speed, lifetime));
            return arrow;
        }

        private IEnumerator MoveDeltaruneArrow(GameObject go, Vector2 velocity, float lifetime)
        {
            float elapsed = 0f;
            // Velocity is in world units per second of unscaled time. The loop ends on
            // destruction, lifetime expiry or the stage becoming inactive, whichever comes first.
            while (go != null && elapsed < lifetime && deltaruneStageActive)
            {
                float dt = Time.unscaledDeltaTime;
                elapsed += dt;
                go.transform.position += (Vector3)(velocity * dt);
                yield return null;
            }
            if (go != null)
            {
                // Removed from the owned list before destruction so the list never holds the
                // destroyed object.
                finalOwnedEffectRoots.Remove(go);
                Destroy(go);
            }
        }


        // Hornet's frenzy: she dashes beside the box and swings ten times; each swing is a hit with a
        // slash arc across the box, and the last one shatters the heart.
        private IEnumerator PlayDeltaruneFrenzy(HealthManager target, Vector2 boxCentre, float boxHalf)
        {
            tk2dSpriteAnimation arcLibrary;
            tk2dSpriteAnimationClip arcClip = ResolveDeltaruneArcClip(out arcLibrary);
            // The body clip is the first of the charged or plain slash names found in the figure's
            // own library.
            tk2dSpriteAnimation heroLib = deltaruneHornet != null ? FindTk2dAnimation(deltaruneHornet.Root) : null;
            tk2dSpriteAnimationClip chargeClip = FindAllOutClip(heroLib,
                new string[] { "Slash_Charged", "Charge Slash", "Great Slash", "Slash" }, false);
            WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: frenzy body clip='" + (chargeClip != null ? chargeClip.name : "?") + "', arc clip='" + (arcClip != null ? arcClip.name : "?") + "'.");

            // Hornet dashes until she stands just off the box's right side.
            Vector2 hornetFrom = deltaruneHornetBasePosition;
            // With boxHalf 5 the figure stops 7.6 units right of the box centre and 0.4 below it,
            // reached in a 0.14 s eased dash.
            Vector2 hornetTo = new Vector2(boxCentre.x + boxHalf + 2.6f, boxCentre.y - 0.4f);
            float dashElapsed = 0f;
            while (dashElapsed < 0.14f)
            {
                dashElapsed += Time.unscaledDeltaTime;
                float dashT = Mathf.Clamp01(dashElapsed / 0.14f);
                deltaruneHornetBasePosition = Vector2.Lerp(hornetFrom, hornetTo, Mathf.SmoothStep(0f, 1f, dashT));
                yield return null;
            }
            deltaruneHornetBasePosition = hornetTo;

            const int frenzyHits = 10;
            for (int i = 0; i < frenzyHits; i++)
            {
                // If the target becomes unavailable, the remaining swings, including the
                // shattering one, are skipped.
                if (!IsExecutionTargetAvailable(target))
                {
                    yield break;
                }
                bool last = i == frenzyHits - 1;
                if (chargeClip != null && deltaruneHornet != null)
                {
                    PlayAllOutAssistClip(deltaruneHornet.Root, chargeClip);
                }
                // A short dash-in right before each strike.
                StartCoroutine(PlayDeltaruneHornetLunge(0.9f, 0.1f));
                // Voices cycle: counter slash, charged slash, then a silent swing.
                if (i % 3 == 0)
                {
                    PlayCounterSlashVoice();
                }
                else if (i % 3 == 1)
                {
                    PlayChargedSlashVoice();
                }
                SpawnDeltaruneSlashArc(arcLibrary, arcClip, boxCentre, boxHalf, i, last);
                // The hit lands 45 ms after its arc spawns. Each swing takes about 0.195 s and the
                // last about 0.495 s.
                yield return new WaitForSecondsRealtime(0.045f);
                OnDeltaruneHeartStruck(target, last);
                yield return new WaitForSecondsRealtime(last ? 0.45f : 0.15f);
            }
        }

        private void OnDeltaruneHeartStruck(HealthManager target, bool last)
        {
            StartCoroutine(FlashDeltaruneHeart());
            // Damage numbers pop 2.4 units above the enemy root with up to 0.7 units of sideways
            // jitter, or at the figure's position when there is no enemy.
            Vector2 popFrom = executionEnemyRoot != null
                ? (Vector2)executionEnemyRoot.transform.position + new Vector2(0f, 2.4f) : deltaruneHornetBasePosition;
            // Ordinary hits show a random 180 to 459, since the integer maximum is exclusive; the
            // final hit always shows 999 in the heart color at a larger size.
            int damage = last ? 999 : UnityEngine.Random.Range(180, 460);
            SpawnDeltarunePopup(damage.ToString(), popFrom + new Vector2(UnityEngine.Random.Range(-0.7f, 0.7f), 0f),
                last ? DeltaruneHeartColor : Color.white, last ? 1.5f : 1.1f);
            RefreshFinalKnownRenderers();
            PlayFinalEnemyHitFeedback(target, false);
            if (last)
            {
                PlayBossFinalHitSfx();
                // The final hit runs a custom freeze as a coroutine plus a heavier shake and the
                // shatter. Ordinary hits use the standard freeze type and a lighter shake.
                StartCoroutine(GameManager.instance.FreezeMoment(CounterRiposteAnticFrameSeconds, 1.2f, 0.08f, HeartGrabTumbleFrameSeconds));
                StartCoroutine(PlayFinalStageShake(1.5f, 0.5f));
                StartCoroutine(ShatterDeltaruneHeart());
            }
            else
            {
                GameManager.instance.FreezeMoment(FreezeMomentTypes.Soltuer, null);
                StartCoroutine(PlayFinalStageShake(0.55f, 0.16f));
            }
        }

        private IEnumerator PlayDeltaruneHornetLunge(float distance, float duration)
        {
            // The home is captured at the start and restored at the end, so any change other code
            // makes to the base position during the lunge is overwritten.
            Vector2 home = deltaruneHornetBasePosition;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // The offset goes left and back along a half sine wave. For distance 0.9 it peaks
                // at -0.9 when t = 0.5 and is zero again at t = 1.
                deltaruneHornetBasePosition = home + new Vector2(-distance * Mathf.Sin(t * Mathf.PI), 0f);
                yield return null;
            }
            deltaruneHornetBasePosition = home;
        }

        // Arc clip for the frenzy: the hero's charge-slash objects first, then any loaded charge-slash
        // library, falling back to the normal slash clip from the hero's own NailSlash component.
        private tk2dSpriteAnimationClip ResolveDeltaruneArcClip(out tk2dSpriteAnimation library)
        {
            // Null until a clip is chosen, so every failed path returns a null library with the
            // null clip.
            library = null;
            List<GameObject> candidates = new List<GameObject>();
            if (hero != null)
            {
                Transform chargeBasic = hero.transform.Find("Attacks/Charge Slash Basic");
                if (chargeBasic != null) { candidates.Add(chargeBasic.gameObject); }
            }
            try
            {
                // The hero's configs field is read by reflection. A lookup failure is logged and
                // only skips the config candidates.
                FieldInfo configGroupsField = AccessTools.Field(typeof(HeroController), "configs");
                HeroController.ConfigGroup[] heroConfigs = configGroupsField != null && hero != null
                    ? configGroupsField.GetValue(hero) as HeroController.ConfigGroup[] : null;
                if (heroConfigs != null)
                {
                    for (int i = 0; i < heroConfigs.Length; i++)
                    {
                        if (heroConfigs[i] != null && heroConfigs[i].ChargeSlash != null && !candidates.Contains(heroConfigs[i].ChargeSlash))
                        {
                            candidates.Add(heroConfigs[i].ChargeSlash);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: hero configs lookup failed: " + exception.Message);
            }
            if (hero != null)
            {
                // Adds the first hero descendant whose lowercased name contains the token, unless
                // it is already a candidate.
                GameObject nailSet = FindDeltaruneChildContaining(hero.transform, "charge slash");
                if (nailSet != null && !candidates.Contains(nailSet)) { candidates.Add(nailSet); }
            }

            // Within each candidate, a clip named by a NailSlash on the same animator is
            // preferred. Only if none is usable does any clip matching "slash" in that candidate's
            // animators qualify, before moving to the next candidate.
            for (int i = 0; i < candidates.Count; i++)
            {
                GameObject candidate = candidates[i];
                if (candidate == null)
                {
                    continue;
                }
                tk2dSpriteAnimator[] animators = candidate.GetComponentsInChildren<tk2dSpriteAnimator>(true);
                WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: charge-slash candidate '" + candidate.name + "' has " + animators.Length + " animator(s).");
                for (int j = 0; j < animators.Length; j++)
                {
                    if (animators[j] == null || animators[j].Library == null)
                    {
                        continue;
                    }
                    NailSlash nailSlash = animators[j].GetComponent<NailSlash>();
                    if (nailSlash != null && !string.IsNullOrEmpty(nailSlash.animName))
                    {
                        tk2dSpriteAnimationClip named = animators[j].GetClipByName(nailSlash.animName);
                        if (IsUsableDeltaruneClip(named))
                        {
                            library = animators[j].Library;
                            WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: charged arc from '" + GetRendererPath(animators[j].transform) + "' clip '" + named.name + "'.");
                            return named;
                        }
                    }
                }
                for (int j = 0; j < animators.Length; j++)
                {
                    if (animators[j] == null || animators[j].Library == null)
                    {
                        continue;
                    }
                    tk2dSpriteAnimationClip fallback = FindAllOutClip(animators[j].Library, new string[] { "slash" }, true);
                    if (IsUsableDeltaruneClip(fallback))
                    {
                        library = animators[j].Library;
                        WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: charged arc (loose) clip '" + fallback.name + "'.");
                        return fallback;
                    }
                }
            }

            // Any loaded library with a charge-slash clip, preferring effect clips.
            tk2dSpriteAnimation[] allLibs = Resources.FindObjectsOfTypeAll<tk2dSpriteAnimation>();
            tk2dSpriteAnimationClip bestChargeClip = null;
            tk2dSpriteAnimation bestChargeLibrary = null;
            for (int i = 0; i < allLibs.Length; i++)
            {
                tk2dSpriteAnimation lib = allLibs[i];
                if (lib == null || lib.clips == null)
                {
                    continue;
                }
                for (int j = 0; j < lib.clips.Length; j++)
                {
                    tk2dSpriteAnimationClip clip = lib.clips[j];
                    if (!IsUsableDeltaruneClip(clip) || string.IsNullOrEmpty(clip.name))
                    {
                        continue;
                    }
                    string lowerName = clip.name.ToLowerInvariant();
                    if (!lowerName.Contains("charge") || !lowerName.Contains("slash"))
                    {
                        continue;
                    }
                    WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: global charge-slash candidate clip '" + clip.name + "' in library '" + lib.name + "'.");
                    bool isEffect = lowerName.Contains("effect");
                    // The first match is kept unless a later one has "effect" in its name and the
                    // kept one doesn't. For "ChargeSlash" followed by "ChargeSlashEffect", the
                    // second wins, and after that nothing replaces it.
                    if (bestChargeClip == null || (isEffect && !bestChargeClip.name.ToLowerInvariant().Contains("effect")))
                    {
                        bestChargeClip = clip;
                        bestChargeLibrary = lib;
                    }
                }
            }
            if (bestChargeClip != null)
            {
                library = bestChargeLibrary;
                WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: charged arc from global library scan: clip '" + bestChargeClip.name + "'.");
                return bestChargeClip;
            }

            // Last resort: the stored slash's own animator, first by its animName, then by a loose
            // "slash" match.
            if (flurrySlash != null)
            {
                tk2dSpriteAnimator normalAnimator = flurrySlash.GetComponent<tk2dSpriteAnimator>();
                if (normalAnimator != null && normalAnimator.Library != null)
                {
                    tk2dSpriteAnimationClip normalClip = null;
                    if (!string.IsNullOrEmpty(flurrySlash.animName))
                    {
                        normalClip = normalAnimator.GetClipByName(flurrySlash.animName);
                    }
                    if (!IsUsableDeltaruneClip(normalClip))
                    {
                        normalClip = FindAllOutClip(normalAnimator.Library, new string[] { "slash" }, true);
                    }
                    if (IsUsableDeltaruneClip(normalClip))
                    {
                        library = normalAnimator.Library;
                        WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: arc fell back to normal slash clip '" + normalClip.name + "'.");
                        return normalClip;
                    }
                }
            }
            // A null clip makes SpawnDeltaruneSlashArc return at once, so the swings still happen
            // without visible arcs.
            WeaverCrestPlugin.ModLog.LogWarning("Deltarune execution: no usable slash-arc clip found; frenzy plays without arcs.");
            return null;
        }

        private static bool IsUsableDeltaruneClip(tk2dSpriteAnimationClip clip)
        {
            // Requires a first frame with a sprite collection, because the arc's initial sprite is
            // set from frames[0].
            return clip != null && clip.frames != null && clip.frames.Length > 0
                && clip.frames[0] != null && clip.frames[0].spriteCollection != null;
        }

        private static GameObject FindDeltaruneChildContaining(Transform root, string token)
        {
            // Pre-order depth-first search that returns the first match. The token is compared
            // with the lowercased name, so it must be lowercase itself.
            if (root == null)
            {
                return null;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child == null)
                {
                    continue;
                }
                string name = child.name.ToLowerInvariant();
                // Names that also contain "voice" are passed over, though their children are still
                // searched.
                if (name.Contains(token) && !name.Contains("voice"))
                {
                    return child.gameObject;
                }
                GameObject deeper = FindDeltaruneChildContaining(child, token);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        // One slash flicker: a scaled copy of the game's own slash clip, swept across the box from
        // right of centre to left of centre.
        private void SpawnDeltaruneSlashArc(tk2dSpriteAnimation library, tk2dSpriteAnimationClip clip, Vector2 boxCentre, float boxHalf, int index, bool last)
        {
            if (library == null || !IsUsableDeltaruneClip(clip))
            {
                return;
            }
            GameObject arc = new GameObject("Weaver Deltarune Slash Arc");
            tk2dSprite arcSprite = arc.AddComponent<tk2dSprite>();
            tk2dSpriteAnimator arcAnimator = arc.AddComponent<tk2dSpriteAnimator>();
            arcAnimator.Library = library;
            arcAnimator.playAutomatically = false;
            // The first frame is set before Play so the renderer has bounds to measure below.
            arcSprite.SetSprite(clip.frames[0].spriteCollection, clip.frames[0].spriteId);
            RaiseFinalRenderers(arc, finalStageSortingLayer, 30080, false, false);
            SetAnimatorRealtime(arcAnimator);
            arcAnimator.Play(clip);
            finalOwnedEffectRoots.Add(arc);

            // Bounds are measured while the arc is still at the origin with unit scale, so they
            // give its natural size and offset.
            Renderer arcRenderer = arc.GetComponent<Renderer>();
            float arcWidth = 4f;
            Vector3 arcCenter = Vector3.zero;
            if (arcRenderer != null)
            {
                Bounds arcBounds = arcRenderer.bounds;
                // The 0.05 floor keeps the scale division from blowing up on a zero-width sprite.
                arcWidth = Mathf.Max(arcBounds.size.x, 0.05f);
                arcCenter = arcBounds.center;
            }
            // With boxHalf 5 the arc aims for 16.5 units wide, or 21 units on the last swing. The
            // scale is that width over the measured width, e.g. 16.5 / 4 = 4.125, then clamped to
            // between 0.25 and DownDiveBladeWidth.
            float targetWidth = boxHalf * 2f * (last ? 2.1f : 1.65f);
            float scale = Mathf.Clamp(targetWidth / arcWidth, 0.25f, DownDiveBladeWidth);
            // index % 3 maps to -1, 0 or +1, which varies both the tilt and the height by swing
            // (offsets of -0.55, 0 and +0.55).
            float tilt = (index % 3 - 1) * 9f; // -9°, 0°, +9° variations
            float height = boxCentre.y + (index % 3 - 1) * 0.55f;
            // The sweep runs from half a box-half right of centre to half a box-half left, 2.5
            // units each way for boxHalf 5.
            Vector2 pivot = new Vector2(boxCentre.x + boxHalf * 0.5f, height);
            Vector2 sweepEnd = new Vector2(boxCentre.x - boxHalf * 0.5f, height);
            // The scaled bounds centre is subtracted so the arc's visible middle, not its pivot,
            // follows the sweep line. Rotation is not included in this correction.
            Vector2 arcCenterOffset = (Vector2)arcCenter * scale;
            pivot -= arcCenterOffset;
            sweepEnd -= arcCenterOffset;
            arc.transform.position = new Vector3(pivot.x, pivot.y, 0f);
            arc.transform.localRotation = Quaternion.Euler(0f, 0f, tilt);
            arc.transform.localScale = new Vector3(scale, scale, 1f);

            // The arc lasts its clip length plus 0.06 s, and at least 0.2 s.
            float lifetime = Mathf.Max(clip.Duration + 0.06f, 0.2f);
            StartCoroutine(SweepDeltaruneSlashArc(arc, pivot, sweepEnd, 0.12f, lifetime));
        }

        private IEnumerator SweepDeltaruneSlashArc(GameObject go, Vector2 from, Vector2 to, float sweepDuration, float lifetime)
        {
            // The sweep reaches its end after sweepDuration, and the arc then holds there until
            // its lifetime ends, the stage ends or it is destroyed.
            float elapsed = 0f;
            while (go != null && elapsed < lifetime && deltaruneStageActive)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / sweepDuration);
                Vector2 pos = Vector2.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t));
                go.transform.position = new Vector3(pos.x, pos.y, 0f);
                yield return null;
            }
            if (go != null)
            {
                finalOwnedEffectRoots.Remove(go);
                Destroy(go);
            }
        }
    }
}
