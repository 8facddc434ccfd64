/*
 * Stages a scripted finishing sequence around one enemy. First it records the hero and enemy
 * transforms, hides the HUD and moves the enemy so its target point sits at the camera centre. It
 * then lays a large tinted one-pixel sprite on the topmost sorting layer and raises the hero and
 * enemy renderers above it, optionally as solid-colour silhouettes. Each renderer is snapshotted
 * once into finalRendererStates before it is changed. Per-frame coroutines keep re-tinting and
 * re-hiding hero glow effects while finalStageCreated stays true. Other coroutines script the
 * entrance, the opening strike, a fallback dialogue box and voice playback, with all placement
 * routed through setters that add a shared shake offset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GlobalEnums;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Returns false and changes nothing when there is no main camera, target or enemy root.
        /// Otherwise it builds the stage and returns true once the maintenance coroutines are
        /// started.
        /// </summary>
        private bool CreateFinalExecutionStage(HealthManager target, Color overlayColor, Color silhouetteColor, bool forceEffectSilhouette, string sceneName)
        {
            Camera camera = Camera.main;
            if (camera == null || target == null || executionEnemyRoot == null)
            {
                return false;
            }

            // The pre-stage hero position and enemy transform are captured before anything below
            // moves them.
            finalHeroPosition = hero.transform.position;
            finalEnemyPosition = executionEnemyRoot.transform.position;
            finalEnemyScale = executionEnemyRoot.transform.localScale;
            finalEnemyRotation = executionEnemyRoot.transform.localRotation;
            // Must be set before MoveFinalEnemy and SetFinalHeroPosition run, so that both record
            // base positions for the shake offset. The maintenance coroutines also loop only while
            // it is true.
            finalStageCreated = true;
            finalStageOverlayColor = overlayColor;
            finalStageSilhouetteColor = silhouetteColor;
            finalStageForceEffectSilhouette = forceEffectSilhouette;
            // HideFinalHud records the HUD's previous hidden state only on its first call, so a
            // repeat call cannot record the forced value as the original.
            HideFinalHud();

            Vector3 cameraPosition = camera.transform.position;
            // Using the target's z makes the enemy offset below purely planar, so the enemy keeps
            // its depth. The overlay is also placed at this depth.
            cameraPosition.z = target.TargetPoint.z;

            // Shifts the root by the vector from the target point to the camera centre. For
            // example, a root at (10,2) with its target point at (11,3) and the camera at (40,5)
            // moves to (39,4), which puts the target point at (40,5).
            MoveFinalEnemy(finalEnemyPosition + cameraPosition - target.TargetPoint);

            // A single pixel holds the overlay colour. Apply(false, true) uploads it without
            // mipmaps and marks it no longer readable.
            finalOverlayTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            finalOverlayTexture.name = "Weaver Final Execution Overlay Pixel";
            finalOverlayTexture.SetPixel(0, 0, finalStageOverlayColor);
            finalOverlayTexture.Apply(false, true);
            // At one pixel per unit the sprite is one world unit wide, so the scale of 100 below
            // makes it cover 100 by 100 units around the camera.
            finalOverlaySprite = Sprite.Create(
                finalOverlayTexture,
                new Rect(0f, 0f, 1f, 1f),
                new Vector2(0.5f, 0.5f),
                1f);

            finalOverlay = new GameObject("Weaver Final Execution Overlay");
            finalOverlay.transform.position = cameraPosition;
            finalOverlay.transform.localScale = new Vector3(100f, 100f, 1f);
            SpriteRenderer spriteRenderer = finalOverlay.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = finalOverlaySprite;
            SortingLayer[] layers = SortingLayer.layers;
            // The last entry of SortingLayer.layers is the topmost layer. Layer id 0 is the
            // fallback when no layers are reported.
            int finalSortingLayer = layers != null && layers.Length > 0 ? layers[layers.Length - 1].id : 0;
            finalStageSortingLayer = finalSortingLayer;
            spriteRenderer.sortingLayerID = finalSortingLayer;
            // The hero and enemy are raised onto this same layer from orders 30020 and 30010. They
            // draw above the overlay only while FinalExecutionOverlayOrder stays below those
            // bases.
            spriteRenderer.sortingOrder = FinalExecutionOverlayOrder;

            // Body renderer ids must be cached before HideFinalHeroHaloEffects runs, or the hero's
            // own sprite could be classified as a glow effect and disabled.
            CacheFinalHeroBodyRenderers();
            // The hero keeps its particle, trail and line renderers. The enemy's are disabled on
            // the next call because hideTransient is true there.
            RaiseFinalRenderers(hero.gameObject, finalSortingLayer, 30020, true, false);
            HideFinalHeroHaloEffects();
            RaiseFinalRenderers(executionEnemyRoot, finalSortingLayer, 30010, true, true);
            // Hides the hero until PlayFinalHeroEntrance reveals it. This only affects renderers
            // already stored in finalRendererStates, which is why it runs after
            // RaiseFinalRenderers.
            SetFinalHeroStageVisible(false);
            // Starts the hero at (-6,-8) from the camera centre. After the enemy move this is the
            // same start point PlayFinalHeroEntrance computes from the target point.
            SetFinalHeroPosition(
                new Vector2(cameraPosition.x - 6f, cameraPosition.y - 8f),
                true);
            RefreshFinalKnownRenderers();

            // The silhouette loop runs only when requested, whereas the halo mask below always
            // runs for the life of the stage.
            if (finalStageForceEffectSilhouette)
            {
                StartCoroutine(MaintainFinalStageSilhouettes());
            }

            StartCoroutine(MaintainFinalHeroEffectMask());

            WeaverCrestPlugin.ModLog.LogInfo(
                "Started " + sceneName + " final execution on '" + target.gameObject.name + "'.");
            return true;
        }

        /// <summary>
        /// Includes inactive children. Each renderer is snapshotted before any change. Sort order
        /// is the base plus the array index, so renderers keep their hierarchy order; for example
        /// the third hero renderer gets 30022. Hidden transient renderers consume an index but keep
        /// their sorting and are not tinted.
        /// </summary>
        private void RaiseFinalRenderers(GameObject root, int layer, int order, bool applySilhouette, bool hideTransient)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index += 1)
            {
                Renderer renderer = renderers[index];
                StoreFinalRendererState(renderer);

                string rendererTypeName = renderer.GetType().Name;
                // Matching is a case-insensitive substring test on the runtime type name, so
                // ParticleSystemRenderer, TrailRenderer and LineRenderer are all caught, as is any
                // other type whose name contains these words.
                if (hideTransient &&
                    (rendererTypeName.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     rendererTypeName.IndexOf("Trail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     rendererTypeName.IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    renderer.enabled = false;
                    continue;
                }

                renderer.sortingLayerID = layer;
                renderer.sortingOrder = order + index;
                if (applySilhouette)
                {
                    ApplyFinalSilhouette(renderer, finalStageSilhouetteColor);
                }
            }
        }

        /// <summary>
        /// Tints a renderer solid through a MaterialPropertyBlock rather than its materials. The
        /// existing block is read first so that other overrides survive. Shaders without these
        /// properties simply ignore them.
        /// </summary>
        private static void ApplyFinalSilhouette(Renderer renderer, Color color)
        {
            if (renderer == null)
            {
                return;
            }

            MaterialPropertyBlock properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(properties);
            properties.SetFloat(Shader.PropertyToID("_FlashAmount"), 1f);
            properties.SetColor(Shader.PropertyToID("_FlashColor"), color);
            properties.SetColor(Shader.PropertyToID("_Color"), color);
            properties.SetColor(Shader.PropertyToID("_TintColor"), color);
            renderer.SetPropertyBlock(properties);

            // Sprite renderers also take the colour through their vertex colour, keeping the
            // current alpha so an existing fade is preserved.
            SpriteRenderer spriteRenderer = renderer as SpriteRenderer;
            if (spriteRenderer != null)
            {
                spriteRenderer.color = new Color(
                    color.r,
                    color.g,
                    color.b,
                    spriteRenderer.color.a);
            }
        }

        /// <summary>
        /// Snapshots a renderer only the first time its instance id is seen. Later calls, including
        /// the per-frame reinforcement, return early, so the stored state is always the pre-stage
        /// one rather than an already tinted one.
        /// </summary>
        private void StoreFinalRendererState(Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }

            int rendererId = renderer.GetInstanceID();
            if (finalStoredRendererIds.Contains(rendererId))
            {
                return;
            }

            finalStoredRendererIds.Add(rendererId);
            FinalRendererState state = new FinalRendererState();
            state.Renderer = renderer;
            state.SortingLayerId = renderer.sortingLayerID;
            state.SortingOrder = renderer.sortingOrder;
            state.WasEnabled = renderer.enabled;
            // The current property block is captured into a fresh block held by the state.
            state.Properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(state.Properties);
            state.SpriteRenderer = renderer as SpriteRenderer;
            if (state.SpriteRenderer != null)
            {
                state.SpriteColor = state.SpriteRenderer.color;
            }

            finalRendererStates.Add(state);
        }

        private void HideFinalHud()
        {
            if (!finalHudStateCaptured)
            {
                finalHudWasHidden = HudGlobalHide.IsHidden;
                finalHudStateCaptured = true;
            }

            HudGlobalHide.IsHidden = true;
        }

        /// <summary>
        /// Does nothing unless HideFinalHud captured a state. It clears both flags so the next
        /// stage captures the HUD state anew.
        /// </summary>
        private void RestoreFinalHud()
        {
            if (!finalHudStateCaptured)
            {
                return;
            }

            HudGlobalHide.IsHidden = finalHudWasHidden;
            finalHudStateCaptured = false;
            finalHudWasHidden = false;
        }

        private IEnumerator MaintainFinalStageSilhouettes()
        {
            // Stops once either flag is cleared, re-applying the tint once per frame.
            while (finalStageCreated && finalStageForceEffectSilhouette)
            {
                ReinforceFinalStageSilhouettes();
                yield return null;
            }
        }

        /// <summary>
        /// Re-tints every stored renderer, then sweeps the live roots again so renderers spawned
        /// after staging are snapshotted and tinted too. Stored renderers that RaiseFinalRenderers
        /// disabled are tinted but stay disabled.
        /// </summary>
        private void ReinforceFinalStageSilhouettes()
        {
            if (!finalStageCreated || !finalStageForceEffectSilhouette)
            {
                return;
            }

            for (int index = 0; index < finalRendererStates.Count; index += 1)
            {
                FinalRendererState state = finalRendererStates[index];
                if (state != null && state.Renderer != null)
                {
                    ApplyFinalSilhouette(state.Renderer, finalStageSilhouetteColor);
                }
            }

            // Passing null when there is no hero is handled by the null check in
            // ApplyFinalSilhouetteToRoot.
            ApplyFinalSilhouetteToRoot(hero != null ? hero.gameObject : null);
            ApplyFinalSilhouetteToRoot(executionEnemyRoot);

            for (int index = 0; index < finalOwnedEffectRoots.Count; index += 1)
            {
                ApplyFinalSilhouetteToRoot(finalOwnedEffectRoots[index]);
            }

            foreach (GameObject hitEffectRoot in finalHitEffectRoots)
            {
                ApplyFinalSilhouetteToRoot(hitEffectRoot);
            }
        }

        private void ApplyFinalSilhouetteToRoot(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index += 1)
            {
                StoreFinalRendererState(renderers[index]);
                ApplyFinalSilhouette(renderers[index], finalStageSilhouetteColor);
            }
        }

        /// <summary>
        /// Disables only hero renderers that are currently enabled and qualify, recording their ids
        /// in finalHiddenHeroEffectRendererIds. Because it runs every frame, a renderer re-enabled
        /// by other code is hidden and logged again on the next frame.
        /// </summary>
        private void HideFinalHeroHaloEffects()
        {
            if (hero == null)
            {
                return;
            }

            Renderer[] renderers = hero.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index += 1)
            {
                Renderer renderer = renderers[index];
                if (renderer == null || !renderer.enabled || !IsFinalHeroEffectToSuppress(renderer))
                {
                    continue;
                }

                // Such renderers were usually already stored by RaiseFinalRenderers with
                // WasEnabled true. SetFinalHeroStageVisible(true) can therefore re-enable them
                // until this mask hides them again.
                StoreFinalRendererState(renderer);
                finalHiddenHeroEffectRendererIds.Add(renderer.GetInstanceID());
                renderer.enabled = false;
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Final execution: hid hero halo/effect renderer '" + GetRendererPath(renderer.transform) + "'.");
            }
        }

        private IEnumerator MaintainFinalHeroEffectMask()
        {
            while (finalStageCreated)
            {
                HideFinalHeroHaloEffects();
                yield return null;
            }
        }

        /// <summary>
        /// Clears and rebuilds the ids of the hero's own body renderers.
        /// IsFinalHeroEffectToSuppress exempts these ids from hiding.
        /// </summary>
        private void CacheFinalHeroBodyRenderers()
        {
            finalHeroBodyRendererIds.Clear();
            if (hero == null)
            {
                return;
            }

            Renderer heroSpriteRenderer = hero.GetComponent<Renderer>();
            if (heroSpriteRenderer != null)
            {
                finalHeroBodyRendererIds.Add(heroSpriteRenderer.GetInstanceID());
            }

            tk2dSprite heroSprite = hero.GetComponent<tk2dSprite>();
            if (heroSprite != null)
            {
                Renderer heroSpriteTransformRenderer = heroSprite.GetComponent<Renderer>();
                if (heroSpriteTransformRenderer != null)
                {
                    finalHeroBodyRendererIds.Add(heroSpriteTransformRenderer.GetInstanceID());
                }
            }
        }

        /// <summary>
        /// Checks in a fixed order: body renderers are kept, attack visuals are kept, and only then
        /// is the path tested against glow names. The path is lowercased because every pattern is
        /// lowercase and compared ordinally; for example "Hero/HeroLight" becomes "hero/herolight"
        /// and is suppressed.
        /// </summary>
        private bool IsFinalHeroEffectToSuppress(Renderer renderer)
        {
            if (renderer == null)
            {
                return false;
            }

            if (finalHeroBodyRendererIds.Contains(renderer.GetInstanceID()))
            {
                return false;
            }

            string path = GetRendererPath(renderer.transform).ToLowerInvariant();
            if (IsFinalHeroAttackVisual(path))
            {
                return false;
            }

            return IsFinalNamedGlowEffect(path);
        }

        /// <summary>
        /// "/harpoon needle" has no trailing slash, so it also matches any object whose name begins
        /// with those words.
        /// </summary>
        private static bool IsFinalHeroAttackVisual(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            return path.IndexOf("/attacks/", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("/special attacks/", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("/harpoon needle", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// These are plain substring tests over the whole path, so short tokens also match inside
        /// longer names; for example "spring" contains "ring".
        /// </summary>
        private static bool IsFinalNamedGlowEffect(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            return path.IndexOf("/herolight", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("white_light_donut", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("crest_", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("region_enter", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("halo", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("aura", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("glow", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("ring", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("circle", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("invul", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("flash", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("shine", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("focus", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("crest", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("shield", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("donut", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("recharge", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("loop", StringComparison.Ordinal) >= 0 ||
                path.IndexOf("burst", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Walks parents up to the root to build "Root/Child/Leaf", returning an empty string for
        /// null. A root-level object has no leading slash, so the slash-prefixed patterns never
        /// match it.
        /// </summary>
        private static string GetRendererPath(Transform transform)
        {
            if (transform == null)
            {
                return "";
            }

            string path = transform.name;
            Transform parent = transform.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }

            return path;
        }

        /// <summary>
        /// Sets facing first, then position. While the stage exists, the unshaken position is
        /// stored as the base and the current shake offset is added, so a running shake is not
        /// cancelled by scripted moves.
        /// </summary>
        private void SetFinalHeroPosition(Vector2 position, bool faceRight)
        {
            if (faceRight)
            {
                hero.FaceRight();
            }
            else
            {
                hero.FaceLeft();
            }

            Vector2 visiblePosition = position;
            if (finalStageCreated)
            {
                finalStageHeroBasePosition = position;
                visiblePosition += finalStageShakeOffset;
            }

            if (heroBody != null)
            {
                // Velocity is zeroed so physics does not drift the hero away from the placed
                // position between frames.
                heroBody.linearVelocity = Vector2.zero;
                heroBody.position = visiblePosition;
            }

            hero.transform.position = visiblePosition;
        }

        /// <summary>
        /// Affects only stored renderers under the hero transform, including the hero object
        /// itself. Showing re-enables only renderers that were enabled before staging.
        /// </summary>
        private void SetFinalHeroStageVisible(bool visible)
        {
            for (int index = 0; index < finalRendererStates.Count; index += 1)
            {
                FinalRendererState state = finalRendererStates[index];
                if (state.Renderer == null ||
                    !state.Renderer.transform.IsChildOf(hero.transform))
                {
                    continue;
                }

                state.Renderer.enabled = visible && state.WasEnabled;
            }
        }

        /// <summary>
        /// A 0.34 s arc on unscaled time, so it runs even while time is frozen. For a target at
        /// (40,5) it goes from (34,-3) to (32,4.1). At t = 0.5 the eased point (33,0.55) is lifted
        /// by the sine bump of 1.2 to (33,1.75).
        /// </summary>
        private IEnumerator PlayFinalHeroEntrance(HealthManager target)
        {
            Vector2 centre = target.TargetPoint;
            Vector2 from = new Vector2(centre.x - 6f, centre.y - 8f);
            Vector2 to = new Vector2(centre.x - 8f, centre.y - 0.9f);
            SetFinalHeroPosition(from, true);

            yield return new WaitForSecondsRealtime(0.08f);
            SetFinalHeroStageVisible(true);
            RefreshFinalKnownRenderers();
            hero.AnimCtrl.PlayClipForced("Jump");

            float elapsed = 0f;
            while (elapsed < 0.34f)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / 0.34f);
                float eased = Mathf.SmoothStep(0f, 1f, t);
                Vector2 position = Vector2.Lerp(from, to, eased);
                position.y += Mathf.Sin(t * Mathf.PI) * 1.2f;
                SetFinalHeroPosition(position, true);
                yield return null;
            }

            SetFinalHeroPosition(to, true);
            hero.AnimCtrl.PlayClipForced("Idle");
            yield return new WaitForSecondsRealtime(0.08f);
        }

        /// <summary>
        /// The dash direction is fixed when the strike starts. Duration is distance/30 clamped to
        /// 0.18–0.42 s, so 9 units takes 0.3 s, 3 units 0.18 s and 20 units 0.42 s.
        /// </summary>
        private IEnumerator PlayFinalOpeningStrike(HealthManager target)
        {
            bool targetOnRight = target.TargetPoint.x >= hero.transform.position.x;
            Vector2 start = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            float groundY = start.y;
            float distance = Mathf.Abs(target.TargetPoint.x - start.x);
            float duration = Mathf.Clamp(distance / 30f, 0.18f, 0.42f);
            float elapsed = 0f;

            if (targetOnRight)
            {
                hero.FaceRight();
            }
            else
            {
                hero.FaceLeft();
            }

            hero.AnimCtrl.PlayClipForced("Dash");
            while (elapsed < duration &&
                   IsExecutionTargetAvailable(target))
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                Vector2 liveTarget = target.TargetPoint;
                // The destination is recomputed each frame from the live target, 1.75 units short
                // on the hero's side, at the hero's starting height.
                Vector2 destination = new Vector2(
                    liveTarget.x + (targetOnRight ? -1.75f : 1.75f),
                    groundY);
                SetFinalHeroPosition(Vector2.Lerp(start, destination, Mathf.SmoothStep(0f, 1f, t)), targetOnRight);
                yield return null;
            }

            // If the target became unavailable during the dash, the whole hit sequence is skipped.
            if (IsExecutionTargetAvailable(target))
            {
                Vector2 finalTarget = target.TargetPoint;
                SetFinalHeroPosition(new Vector2(
                    finalTarget.x + (targetOnRight ? -1.75f : 1.75f),
                    groundY), targetOnRight);
                // The slash is resolved once through the reflected fields, trying the normal slash
                // before the alternate one. Its damage is disabled, so the hits come only from
                // DealFinalOpeningHit.
                if (flurrySlash == null)
                {
                    flurrySlash = NormalSlashField.GetValue(hero) as NailSlash;
                    if (flurrySlash == null)
                    {
                        flurrySlash = AlternateSlashField.GetValue(hero) as NailSlash;
                    }
                }
                DisableSlashDamage(flurrySlash);
                PlayChargedSlashVoice();
                NailSlash openingSlash = StartExecutionVisual(1, false);
                yield return new WaitForSecondsRealtime(0.045f);
                // The acquired version is kept so RestoreFinalOpeningPose can release exactly this
                // claim.
                finalOpeningAnimationControlVersion = AcquireWeaverAnimationControl();
                PrepareExecutionState(target, false, false);
                DealFinalOpeningHit(target, targetOnRight);
                DealFinalOpeningHit(target, targetOnRight);
                FreezeFinalOpeningPose(openingSlash);
                PlayFinalCameraShake(2.1f, 0.6f);
                StartCoroutine(GameManager.instance.FreezeMoment(HeartGrabTumbleFrameSeconds, 1.5f, 0.12f, 0.045f, null));
                // Yielding the nested iterator runs the target shake to completion before the hold
                // below.
                yield return ShakeFinalTarget(target, targetOnRight ? 0.5f : -0.5f);
                yield return new WaitForSecondsRealtime(0.56f);
                RestoreFinalOpeningPose();
            }
        }

        /// <summary>
        /// Clears the list, then pauses the hero animator and every slash animator, including
        /// inactive ones. Nulls and duplicates are skipped, so each animator is later resumed
        /// exactly once.
        /// </summary>
        private void FreezeFinalOpeningPose(NailSlash slash)
        {
            finalOpeningPausedAnimators.Clear();
            tk2dSpriteAnimator heroAnimator = hero.GetComponent<tk2dSpriteAnimator>();
            PauseFinalOpeningAnimator(heroAnimator);
            if (slash != null)
            {
                tk2dSpriteAnimator[] slashAnimators =
                    slash.GetComponentsInChildren<tk2dSpriteAnimator>(true);
                for (int index = 0; index < slashAnimators.Length; index += 1)
                {
                    PauseFinalOpeningAnimator(slashAnimators[index]);
                }
            }
        }

        private void PauseFinalOpeningAnimator(tk2dSpriteAnimator animator)
        {
            if (animator == null || finalOpeningPausedAnimators.Contains(animator))
            {
                return;
            }

            animator.Pause();
            finalOpeningPausedAnimators.Add(animator);
        }

        /// <summary>
        /// Resumes the animators that still exist. Animation control is released only if it was
        /// acquired (version 0 or above) and the hero still exists, and the version is then reset
        /// to -1.
        /// </summary>
        private void RestoreFinalOpeningPose()
        {
            for (int index = 0; index < finalOpeningPausedAnimators.Count; index += 1)
            {
                if (finalOpeningPausedAnimators[index] != null)
                {
                    finalOpeningPausedAnimators[index].Resume();
                }
            }

            finalOpeningPausedAnimators.Clear();

            if (finalOpeningAnimationControlVersion >= 0 && hero != null)
            {
                ReleaseWeaverAnimationControl(finalOpeningAnimationControlVersion);
                finalOpeningAnimationControlVersion = -1;
            }
        }

        /// <summary>
        /// Mirrors SetFinalHeroPosition for the enemy: it records a base position during the stage
        /// and adds the shake offset. It requires executionEnemyRoot to be non-null.
        /// </summary>
        private void MoveFinalEnemy(Vector3 position)
        {
            Vector3 visiblePosition = position;
            if (finalStageCreated)
            {
                finalStageEnemyBasePosition = position;
                visiblePosition += (Vector3)finalStageShakeOffset;
            }

            if (executionTargetBody != null)
            {
                executionTargetBody.linearVelocity = Vector2.zero;
                executionTargetBody.position = visiblePosition;
            }

            executionEnemyRoot.transform.position = visiblePosition;
        }

        /// <summary>
        /// Nudges the enemy by +direction and then -direction for 0.01 s each before returning it
        /// to base. With 0.5 the x offsets are +0.5, -0.5 and then 0. The stage base is used so
        /// that the shake offset is never baked in.
        /// </summary>
        private IEnumerator ShakeFinalTarget(HealthManager target, float direction)
        {
            if (IsExecutionTargetAvailable(target))
            {
                Vector3 basePosition = finalStageCreated
                    ? finalStageEnemyBasePosition
                    : executionEnemyRoot.transform.position;
                for (int index = 0; index < 2; index += 1)
                {
                    MoveFinalEnemy(basePosition + new Vector3(
                        index % 2 == 0 ? direction : -direction,
                        0f,
                        0f));
                    yield return new WaitForSecondsRealtime(0.01f);
                }

                MoveFinalEnemy(basePosition);
                GameManager.instance.FreezeMoment(FreezeMomentTypes.MigratoryBirdTrance01, null);
            }
        }

        /// <summary>
        /// Takes the first enabled, active CameraShakeManager, but prefers the first one whose
        /// reflected realtime flag is true. The activity filter is needed because
        /// FindObjectsOfTypeAll also returns inactive objects. A failed reflection read leaves the
        /// earlier choice in place.
        /// </summary>
        private void PlayFinalCameraShake(float magnitude, float duration)
        {
            CameraShakeManager[] shakers = Resources.FindObjectsOfTypeAll<CameraShakeManager>();
            CameraShakeManager selected = null;
            for (int index = 0; index < shakers.Length; index += 1)
            {
                CameraShakeManager candidate = shakers[index];
                if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (selected == null)
                {
                    selected = candidate;
                }

                if (CameraShakeRealtimeField != null)
                {
                    try
                    {
                        if ((bool)CameraShakeRealtimeField.GetValue(candidate))
                        {
                            selected = candidate;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (selected != null)
            {
                selected.DoShake(
                    new FinalExecutionCameraShake(magnitude, duration),
                    this,
                    false,
                    false,
                    false);
            }
        }

        /// <summary>
        /// Each call bumps the version, so an older shake exits on its next frame. Only the latest
        /// shake resets the offset to zero.
        /// </summary>
        private IEnumerator PlayFinalStageShake(float magnitude, float duration)
        {
            int version = ++finalStageShakeVersion;
            float elapsed = 0f;
            while (finalStageCreated && version == finalStageShakeVersion && elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // The squared falloff shrinks the radius quickly; at half time the shake radius is
                // a quarter of the magnitude.
                float envelope = (1f - t) * (1f - t);
                finalStageShakeOffset = UnityEngine.Random.insideUnitCircle * (magnitude * envelope);
                ApplyFinalStageShakePositions();
                yield return null;
            }

            if (version == finalStageShakeVersion)
            {
                finalStageShakeOffset = Vector2.zero;
                ApplyFinalStageShakePositions();
            }
        }

        /// <summary>
        /// Reapplies base plus offset to both bodies and transforms. It relies on hero being
        /// non-null.
        /// </summary>
        private void ApplyFinalStageShakePositions()
        {
            if (!finalStageCreated)
            {
                return;
            }

            Vector2 heroPosition = finalStageHeroBasePosition + finalStageShakeOffset;
            if (heroBody != null)
            {
                heroBody.linearVelocity = Vector2.zero;
                heroBody.position = heroPosition;
            }

            hero.transform.position = heroPosition;
            Vector3 enemyPosition = finalStageEnemyBasePosition + (Vector3)finalStageShakeOffset;
            if (executionTargetBody != null)
            {
                executionTargetBody.linearVelocity = Vector2.zero;
                executionTargetBody.position = enemyPosition;
            }

            if (executionEnemyRoot != null)
            {
                executionEnemyRoot.transform.position = enemyPosition;
            }
        }

        /// <summary>
        /// While the box exists it is listed in finalOwnedEffectRoots, so the silhouette loop
        /// sweeps it too. Input during the first 0.2 s is ignored. The wait also ends if the stage
        /// is torn down.
        /// </summary>
        private IEnumerator PlayFallbackFinalDialogueLine(string text)
        {
            GameObject root = CreateFallbackFinalDialogueBox(text);
            if (root != null)
            {
                finalOwnedEffectRoots.Add(root);
            }

            yield return new WaitForSecondsRealtime(0.2f);
            while (finalStageCreated && !IsFinalDialogueAdvancePressed())
            {
                yield return null;
            }

            if (root != null)
            {
                finalOwnedEffectRoots.Remove(root);
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>
        /// Sizes the box from the camera: the orthographic half-height, or 5 for a perspective
        /// camera, and the half-width as that value times the aspect ratio. The box uses the
        /// overlay's depth when the overlay exists. The returned root owns the panel and text.
        /// </summary>
        private GameObject CreateFallbackFinalDialogueBox(string text)
        {
            Camera mainCamera = Camera.main;
            if (mainCamera == null)
            {
                return null;
            }

            Vector3 cameraPosition = mainCamera.transform.position;
            float orthographicSize = mainCamera.orthographic ? mainCamera.orthographicSize : 5f;
            float horizontalSize = orthographicSize * mainCamera.aspect;
            float z = finalOverlay != null ? finalOverlay.transform.position.z : cameraPosition.z;

            GameObject root = new GameObject("Weaver Final Dialogue Fallback");
            root.transform.position = new Vector3(
                cameraPosition.x,
                cameraPosition.y - orthographicSize * AirSpinCooldown,
                z);

            GameObject panel = new GameObject("panel");
            panel.transform.SetParent(root.transform, false);
            // The panel sprite is one pixel, so its scale is its world size in units.
            panel.transform.localScale = new Vector3(
                horizontalSize * 1.18f,
                orthographicSize * 0.34f,
                1f);
            SpriteRenderer panelRenderer = panel.AddComponent<SpriteRenderer>();
            panelRenderer.sprite = GetFinalWhitePixelSprite();
            panelRenderer.color = new Color(0.02f, 0.02f, CounterRiposteAnticFrameSeconds, 0.86f);
            panelRenderer.sortingLayerID = finalStageSortingLayer;
            // Text is sorted one above the panel on the stage layer and sits slightly nearer the
            // camera in z.
            panelRenderer.sortingOrder = 31600;

            GameObject line = new GameObject("line");
            line.transform.SetParent(root.transform, false);
            line.transform.localPosition = new Vector3(0f, 0.08f, -0.01f);
            TextMesh textMesh = line.AddComponent<TextMesh>();
            textMesh.text = text;
            textMesh.anchor = TextAnchor.MiddleCenter;
            textMesh.alignment = TextAlignment.Center;
            textMesh.fontSize = CocoonSoftEdgeTextureHeight;
            textMesh.characterSize = 0.045f;
            textMesh.color = Color.white;
            MeshRenderer meshRenderer = line.GetComponent<MeshRenderer>();
            if (meshRenderer != null)
            {
                meshRenderer.sortingLayerID = finalStageSortingLayer;
                meshRenderer.sortingOrder = 31601;
            }

            return root;
        }

        /// <summary>
        /// Returns true on any skip, attack, jump or submit press from the game input this frame.
        /// Otherwise it falls back to direct keyboard checks through the legacy Input API.
        /// </summary>
        private bool IsFinalDialogueAdvancePressed()
        {
            if (input != null)
            {
                if (input.WasSkipButtonPressed)
                {
                    return true;
                }

                if (input.inputActions != null &&
                    (input.inputActions.Attack.WasPressed ||
                     input.inputActions.Jump.WasPressed ||
                     input.inputActions.MenuSubmit.WasPressed))
                {
                    return true;
                }
            }

            return Input.GetKeyDown(KeyCode.Space) ||
                   Input.GetKeyDown(KeyCode.Return) ||
                   Input.GetKeyDown(KeyCode.KeypadEnter) ||
                   Input.GetKeyDown(KeyCode.Z) ||
                   Input.GetKeyDown(KeyCode.X) ||
                   Input.GetKeyDown(KeyCode.E);
        }

        /// <summary>
        /// Ends at once when no taunt clip loads; otherwise it plays the clip and yields for one
        /// frame.
        /// </summary>
        private IEnumerator PlayFinalExecutionTaunt()
        {
            AudioClip selectedClip = LoadRuntimeFinalTaunt();
            if (selectedClip == null)
            {
                yield break;
            }

            PlayFinalExecutionVoiceClip(selectedClip, "taunt");
            yield return null;
        }

        /// <summary>
        /// Uses the taunt clip when no dialogue voice loads, changing the log label to match.
        /// </summary>
        private void PlayFinalDialogueVoice()
        {
            AudioClip selectedClip = LoadRuntimeFinalDialogueVoice();
            string voiceKind = "dialogue";
            if (selectedClip == null)
            {
                selectedClip = LoadRuntimeFinalTaunt();
                voiceKind = "dialogue fallback";
            }

            PlayFinalExecutionVoiceClip(selectedClip, voiceKind);
        }

        /// <summary>
        /// A null clip is a no-op. The hero's own AudioSource is preferred; otherwise one source is
        /// created under the hero on first use and reused by later calls.
        /// </summary>
        private void PlayFinalExecutionVoiceClip(AudioClip selectedClip, string voiceKind)
        {
            if (selectedClip == null)
            {
                return;
            }

            AudioSource heroAudioSource = hero != null ? hero.GetComponent<AudioSource>() : null;
            if (heroAudioSource != null)
            {
                heroAudioSource.PlayOneShot(selectedClip, 1f);
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Final execution " + voiceKind + " voice played via hero AudioSource: '" +
                    selectedClip.name + "'.");
                return;
            }

            if (finalExecutionVoiceSource == null)
            {
                GameObject voiceObject = new GameObject("Weaver Final Execution Voice");
                if (hero != null)
                {
                    voiceObject.transform.SetParent(hero.transform, false);
                }

                finalExecutionVoiceSource = voiceObject.AddComponent<AudioSource>();
                finalExecutionVoiceSource.playOnAwake = false;
                finalExecutionVoiceSource.loop = false;
            }

            finalExecutionVoiceSource.PlayOneShot(selectedClip, 1f);
            WeaverCrestPlugin.ModLog.LogInfo(
                "Final execution " + voiceKind + " voice played via fallback AudioSource: '" +
                selectedClip.name + "'.");
        }
    }
}
