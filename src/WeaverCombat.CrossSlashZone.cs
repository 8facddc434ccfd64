/*
 * Builds, positions and tears down the visual field for the cross-slash skill, and keeps the
 * camera on it while the skill runs. CreateCrossSlashZone first tries to copy a loaded or
 * bundle-loaded catcher prefab, with its animation clips and sounds. It strips that copy down to
 * visuals only. If the prefab or clips are missing, it draws a ring of white segments instead.
 * Raycast helpers clamp the cast centre and points against terrain and find the slam point on the
 * floor below. The sorting helpers keep the effects just above the hero and lift the hero above
 * them. The cleanup methods undo every change through labelled guarded steps, and a final forced
 * reset zeroes the shared skill state.
 */
using System;
using System.Collections;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Moves the camera focus to a new point. Hard lock also snaps the camera in
        /// Camera.onPreCull, right before each render. The handler is removed before any add, so
        /// repeated calls never subscribe it twice. Calling this again while active only retargets
        /// the focus, because the coroutine is started only when none is running.
        /// </summary>
        private void StartCrossSlashCameraFocus(Vector2 focus, bool hardLock = false)
        {
            crossSlashCameraFocus = focus;
            crossSlashCameraHardLock = hardLock;
            crossSlashCameraFocusActive = true;
            Camera.onPreCull -= ApplyCrossSlashCameraFocusBeforeRender;
            if (hardLock)
            {
                Camera.onPreCull += ApplyCrossSlashCameraFocusBeforeRender;
            }
            if (crossSlashCameraRoutine == null)
            {
                crossSlashCameraRoutine = StartCoroutine(MaintainCrossSlashCameraFocus());
            }
        }

        /// <summary>
        /// Clears both flags before stopping the coroutine. The coroutine's own exit code does not
        /// run when it is stopped, so the state reset has to happen here.
        /// </summary>
        private void StopCrossSlashCameraFocus()
        {
            crossSlashCameraFocusActive = false;
            crossSlashCameraHardLock = false;
            Camera.onPreCull -= ApplyCrossSlashCameraFocusBeforeRender;
            if (crossSlashCameraRoutine != null)
            {
                StopCoroutine(crossSlashCameraRoutine);
                crossSlashCameraRoutine = null;
            }
        }

        /// <summary>
        /// The onPreCull handler, also called directly each frame in hard-lock mode. It only works
        /// while focus and hard lock are both on. It keeps the camera's z and sets only x and y.
        /// </summary>
        private void ApplyCrossSlashCameraFocusBeforeRender(Camera camera)
        {
            if (!crossSlashCameraFocusActive
                || !crossSlashCameraHardLock
                || camera == null)
            {
                return;
            }
            // If Camera.main exists, only that camera is moved. If there is no main camera,
            // whatever camera is about to render gets moved.
            Camera mainCamera = Camera.main;
            if (mainCamera != null && camera != mainCamera)
            {
                return;
            }

            Vector3 position = camera.transform.position;
            position.x = crossSlashCameraFocus.x;
            position.y = crossSlashCameraFocus.y;
            camera.transform.position = position;
        }

        /// <summary>
        /// Runs once per frame until focus is turned off, the skill ends or a scene-transition
        /// cleanup starts. After that it clears its own handle and both focus flags, so a later
        /// StartCrossSlashCameraFocus can start a fresh routine.
        /// </summary>
        private IEnumerator MaintainCrossSlashCameraFocus() {
            while (crossSlashCameraFocusActive
                && crossSlashSkillActive
                && !sceneTransitionCleanupInProgress)
            {
                Camera targetCamera = FindCrossSlashCamera();
                // In hard-lock mode the onPreCull hook does most of the work. This extra per-frame
                // snap covers frames rendered before any pre-cull, and it skips the camera
                // controller entirely.
                if (crossSlashCameraHardLock)
                {
                    ApplyCrossSlashCameraFocusBeforeRender(targetCamera);
                    yield return null;
                    continue;
                }

                // Soft mode only acts on orthographic cameras; a perspective camera is left alone
                // for that frame.
                if (targetCamera != null
                    && targetCamera.orthographic)
                {
                    // If the scene has a pan camera controller, it is re-locked on the focus each
                    // frame in Chaser mode, so the controller does not pull the camera back.
                    // Without one, the transform is set directly and z is kept.
                    PanCameraController cameraController = FindObjectOfType<PanCameraController>();
                    if (cameraController != null)
                    {
                        cameraController.ResetAndLockCamera(crossSlashCameraFocus, PanCameraController.LockModes.Chaser);
                    }
                    else
                    {
                        Vector3 position = targetCamera.transform.position;
                        position.x = crossSlashCameraFocus.x;
                        position.y = crossSlashCameraFocus.y;
                        targetCamera.transform.position = position;
                    }
                }
                yield return null;
            }
            crossSlashCameraRoutine = null;
            crossSlashCameraFocusActive = false;
            crossSlashCameraHardLock = false;
        }

        /// <summary>
        /// Prefers Camera.main. Otherwise it returns the first camera that is active in the
        /// hierarchy and belongs to a valid scene, which rules out prefab assets that
        /// FindObjectsOfTypeAll also returns. Returns null when neither exists.
        /// </summary>
        private static Camera FindCrossSlashCamera()
        {
            Camera mainCamera = Camera.main;
            if (mainCamera != null)
            {
                return mainCamera;
            }

            foreach (Camera candidate in Resources.FindObjectsOfTypeAll<Camera>())
            {
                if (candidate != null
                    && candidate.gameObject.activeInHierarchy
                    && candidate.gameObject.scene.IsValid())
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>Clamps the cast area at the first obstacle between the hero and the click.</summary>
        private Vector2 ClampCrossSlashCentre(Vector2 heroPos, Vector2 centre)
        {
            // If no layer named "Terrain" exists, the mask is 0 and the click point is used as is.
            // Offsets under 0.05 units also skip the cast, which keeps the division below from
            // using a near-zero length.
            int terrainMask = LayerMask.GetMask("Terrain");
            Vector2 offset = centre - heroPos;
            float distance = offset.magnitude;
            if (terrainMask == 0 || distance < 0.05f)
            {
                return centre;
            }

            Vector2 direction = offset / distance;
            RaycastHit2D hit = Physics2D.Raycast(heroPos, direction, distance, terrainMask);
            if (hit.collider != null)
            {
                // Pulls back 1.2 units from the hit toward the hero. Example: hero (0,0), click
                // (10,0), wall hit at (6,0): the result is (4.8,0).
                return hit.point - direction * 1.2f;
            }

            return centre;
        }

        /// <summary>Shortens a cast point at the first obstacle between the centre and the point.</summary>
        private Vector2 ClampCrossSlashPoint(Vector2 centre, Vector2 point)
        {
            // Same rules as ClampCrossSlashCentre, but the ray starts at the already-clamped
            // centre and the pull-back is smaller.
            int terrainMask = LayerMask.GetMask("Terrain");
            Vector2 offset = point - centre;
            float distance = offset.magnitude;
            if (terrainMask == 0 || distance < 0.05f)
            {
                return point;
            }

            Vector2 direction = offset / distance;
            RaycastHit2D hit = Physics2D.Raycast(centre, direction, distance, terrainMask);
            if (hit.collider != null)
            {
                // Example: centre (0,0), point (0,5), ceiling hit at (0,3): the result is (0,2.4).
                return hit.point - direction * 0.6f;
            }
            return point;
        }

        /// <summary>
        /// Casts 24 units straight down with the environment layer mask, through the helper. On a
        /// miss it returns false and leaves floorY equal to the centre's y.
        /// </summary>
        private bool TryFindCrossSlashFloorBelow(Vector2 centre, out float floorY)
        {
            floorY = centre.y;
            RaycastHit2D hit;
            if (!Helper.IsRayHittingNoTriggers(
                    centre,
                    Vector2.down,
                    24f,
                    GlideCrestCache.EnvironmentLayerMask,
                    out hit))
            {
                return false;
            }

            floorY = hit.point.y;
            return true;
        }

        /// <summary>Returns the vertical distance from Hornet's origin to her visible feet.</summary>
        private float GetCrossSlashHeroGroundClearance()
        {
            // The 1.1 fallback is used when there is no hero or the hero has no 2D collider.
            Collider2D collider = hero != null ? hero.GetComponent<Collider2D>() : null;
            if (collider == null)
            {
                return 1.1f;
            }

            // Transform y minus the collider's lowest world y, plus the physics contact offset.
            // Example: hero at y 10 with the collider bottom at 8.9 gives 1.1 plus the offset.
            // Adding this to a floor y puts the hero's origin so her feet rest on that floor.
            return hero.transform.position.y - collider.bounds.min.y + Physics2D.defaultContactOffset;
        }

        /// <summary>Returns the slam point: directly under the field, on top of the floor.</summary>
        private Vector3 GetCrossSlashSlamPoint(Vector2 centre)
        {
            // A stored impact point takes priority, so every later call during the same cast
            // returns the same spot. ForceResetCrossSlashState clears it.
            if (crossSlashSlamImpactPoint.HasValue)
            {
                return crossSlashSlamImpactPoint.Value;
            }

            float floorY;
            if (!TryFindCrossSlashFloorBelow(centre, out floorY))
            {
                // With no floor within 24 units, the slam lands 2 units below the field centre.
                floorY = centre.y - 2f;
            }

            // z 0.004 matches the depth used for the field itself.
            return new Vector3(centre.x, floorY + GetCrossSlashHeroGroundClearance(), 0.004f);
        }

        private GameObject CreateCrossSlashZone(Vector2 centre, float radius)
        {
            // The requested radius is stored first. The native path may overwrite it with the
            // radius measured from the prefab; the generated fallback keeps it.
            crossSlashZoneRadius = radius;
            GameObject nativeZone = InstantiateNativeCrossSlashZone(centre, radius);
            if (nativeZone != null)
            {
                return nativeZone;
            }

            return CreateGeneratedCrossSlashZone(centre, radius);
        }

        /// <summary>
        /// Returns the catcher template and also fills the static clip and audio fields as a side
        /// effect. It reuses the cached template or finds one already in memory. Only when
        /// something is still missing does it load bundles, and at most once per
        /// SceneLoadGeneration value. A failed attempt is not retried until the generation changes.
        /// </summary>
        internal static GameObject EnsureCrossSlashZoneAssets()
        {
            GameObject catcher = crossSlashZoneTemplate;
            if (catcher == null)
            {
                catcher = FindLoadedCrossSlashZoneTemplate();
            }
            if (catcher == null
                || crossSlashReadyClip == null
                || crossSlashTowerClip == null
                || crossSlashTowerAttackAudio == null
                || crossSlashTowerSlamAudio == null)
            {
                if (crossSlashZoneLoadGeneration != SceneLoadGeneration)
                {
                    crossSlashZoneLoadGeneration = SceneLoadGeneration;
                    // Every bundle here is loaded before the prefab, clips and sounds are looked
                    // up, and all of them are released in the finally block, even if a lookup
                    // throws.
                    string[] bundles =
                    {
                        "atlases_assets_assets/sprites/_atlases/lace.spriteatlas.bundle",
                        "atlases_assets_assets/sprites/_atlases/lace_cross_slash.spriteatlas.bundle",
                        "atlases_assets_assets/sprites/_atlases/core_glows.spriteatlas.bundle",
                        "atlases_assets_assets/sprites/_atlases/abyss_last_dive.spriteatlas.bundle",
                        "materials_assets_shared.bundle",
                        "materials_assets_areasongareawilds.bundle",
                        "materials_assets_laceboss.bundle",
                        OneHitSlashPrefabBundle,
                        "572d76c166f4ec5c67aedff26a920797_unitybuiltinassets.bundle",
                        "animations_assets_laceboss.bundle",
                        "animations_assets_areasong.bundle",
                        "sfxstatic_assets_laceboss.bundle",
                        "localpoolprefabs_assets_laceboss.bundle",
                    };
                    LoadAllOutBundles(bundles);

                    try
                    {
                        if (catcher == null)
                        {
                            catcher = LoadAllOutAsset(
                                "Assets/Prefabs/Hornet Bosses/Lost Lace/lost_lace_cross_slash_catcher.prefab")
                                as GameObject;
                        }
                        if (crossSlashTowerClip == null)
                        {
                            crossSlashTowerClip = FindCrossSlashClip("Lace_Cross_Slash_Fast");
                        }
                        if (crossSlashReadyClip == null)
                        {
                            crossSlashReadyClip = FindCrossSlashClip("Lost_Lace_Cross_Slash");
                        }

                        // The prepare sound is not part of the missing-asset check above. It is
                        // reloaded whenever this branch runs and is allowed to stay null.
                        crossSlashTowerPrepareAudio = LoadPhantomDiveAsset(
                            "Assets/Audio/SFX/HornetEnemy/Lace/lace_multi_slash_prepare.wav",
                            typeof(AudioClip)) as AudioClip;
                        crossSlashTowerAttackAudio = LoadPhantomDiveAsset(
                            "Assets/Audio/SFX/HornetEnemy/Lace/lace_multi_slash.wav",
                            typeof(AudioClip)) as AudioClip;
                        crossSlashTowerSlamAudio = LoadPhantomDiveAsset(
                            "Assets/Audio/SFX/HornetEnemy/Lace/lace_multi_slash_end.wav",
                            typeof(AudioClip)) as AudioClip;
                    }
                    finally
                    {
                        ReleaseAllOutDiskBundles(bundles);
                    }
                }
            }
            if (catcher != null)
            {
                // Only an object outside any valid scene, meaning a prefab asset rather than a
                // live scene instance, is cached as the template. That way the cache does not hold
                // an object that a scene unload would destroy.
                if (!catcher.scene.IsValid())
                {
                    crossSlashZoneTemplate = catcher;
                }
            }
            return catcher;
        }

        /// <summary>
        /// Returns null, after logging which pieces are missing, unless the template and both
        /// animation clips are present. Missing audio does not block the field. The returned object
        /// is a configured copy driven by an added timeline component, never the template itself.
        /// </summary>
        private GameObject InstantiateNativeCrossSlashZone(Vector2 centre, float radius)
        {
            GameObject catcher = EnsureCrossSlashZoneAssets();
            if (catcher == null || crossSlashReadyClip == null || crossSlashTowerClip == null)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Silk Waltz: native Tower Cross Slash assets unavailable (catcher="
                    + (catcher != null) + ", Lost_Lace_Cross_Slash=" + (crossSlashReadyClip != null)
                    + ", Lace_Cross_Slash_Fast=" + (crossSlashTowerClip != null) + ").");
                return null;
            }
            GameObject zone = UnityEngine.Object.Instantiate(catcher);
            ConfigureCrossSlashZoneInstance(zone, centre);
            WeaverCrossSlashNativeTimeline timeline = zone.AddComponent<WeaverCrossSlashNativeTimeline>();
            timeline.Initialise(
                crossSlashReadyClip,
                crossSlashTowerClip,
                CrossSlashSkillReadyTime,
                CrossSlashNativeAttackGlowStartTime);

            PlayPhantomDiveSound(crossSlashTowerPrepareAudio, centre);

            // If the copy has a visible range sprite, its measured radius replaces the requested
            // one. A result of 0 or -1 keeps the value set in CreateCrossSlashZone.
            float measured = MeasureCrossSlashZoneRadius(zone);
            if (measured > 0f)
            {
                crossSlashZoneRadius = measured;
            }
            WeaverCrestPlugin.ModLog.LogInfo(
                "Silk Waltz: Tower Lace_Cross_Slash_Fast frames 25-46; ready="
                + CrossSlashSkillReadyTime.ToString("0.00") + "s, attack=0.70s, audio="
                + (crossSlashTowerAttackAudio != null && crossSlashTowerSlamAudio != null) + ".");
            return zone;
        }

        /// <summary>
        /// Tries the asset loader by name first, then scans every loaded clip for an exact,
        /// case-sensitive name match. Returns null, with a warning, if neither finds it.
        /// </summary>
        private static AnimationClip FindCrossSlashClip(string clipName)
        {
            AnimationClip clip = LoadPhantomDiveAsset(clipName, typeof(AnimationClip)) as AnimationClip;
            if (clip != null)
            {
                return clip;
            }

            AnimationClip[] clips = Resources.FindObjectsOfTypeAll<AnimationClip>();
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null && string.Equals(clips[i].name, clipName, StringComparison.Ordinal))
                {
                    WeaverCrestPlugin.ModLog.LogInfo("Silk Waltz: resolved clip '" + clipName + "' from memory.");
                    return clips[i];
                }
            }
            WeaverCrestPlugin.ModLog.LogWarning("Silk Waltz: clip '" + clipName + "' not found.");
            return null;
        }

        /// <summary>Finds an already loaded Lost Lace catcher.</summary>
        private static GameObject FindLoadedCrossSlashZoneTemplate()
        {
            // Matches the name case-insensitively, and may return a prefab asset or a live scene
            // object. EnsureCrossSlashZoneAssets decides whether to cache it.
            GameObject[] candidates = Resources.FindObjectsOfTypeAll<GameObject>();
            for (int i = 0; i < candidates.Length; i++)
            {
                if (candidates[i] != null
                    && string.Equals(candidates[i].name, "lost_lace_cross_slash_catcher",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return candidates[i];
                }
            }
            return null;
        }

        /// <summary>Places the copy and disables its damage, colliders, FSMs and physics.</summary>
        private void ConfigureCrossSlashZoneInstance(GameObject instance, Vector2 centre)
        {
            // Field z 0.004 is the same depth the slam point uses.
            instance.name = "Weaver Lace CrossSlash Field";
            instance.transform.position = new Vector3(centre.x, centre.y, 0.004f);
            instance.transform.rotation = Quaternion.identity;
            instance.SetActive(true);

            // All the component searches pass true, so inactive children are stripped too and
            // cannot come alive later with damage or collisions.
            DamageHero[] damageHeroes = instance.GetComponentsInChildren<DamageHero>(true);
            for (int i = 0; i < damageHeroes.Length; i++)
            {
                damageHeroes[i].enabled = false;
                damageHeroes[i].damageDealt = 0;
            }

            foreach (DamageEnemies damage in instance.GetComponentsInChildren<DamageEnemies>(true))
            {
                damage.enabled = false;
            }

            foreach (Collider2D collider in instance.GetComponentsInChildren<Collider2D>(true))
            {
                collider.enabled = false;
            }

            foreach (PlayMakerFSM fsm in instance.GetComponentsInChildren<PlayMakerFSM>(true))
            {
                fsm.enabled = false;
            }

            foreach (Rigidbody2D body in instance.GetComponentsInChildren<Rigidbody2D>(true))
            {
                body.simulated = false;
            }

            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            // Every renderer goes on the hero's layer, with orders counting up from one above the
            // hero. Later children draw over earlier ones, and SkillHeroSortingOrder keeps the
            // raised hero above all of them.
            int topSortingLayer = GetTopSortingLayerId();
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].sortingLayerID = topSortingLayer;
                renderers[i].sortingOrder = SkillEffectBaseSortingOrder + i;
            }

            ParticleSystem[] particleSystems = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particleSystems.Length; i++)
            {
                // Clearing before playing restarts the copy's particles from empty instead of
                // carrying over any state from the template.
                particleSystems[i].Clear(true);
                particleSystems[i].Play(true);
            }

            Animator[] animators = instance.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                // Animators without a controller are skipped. The others are rebound and stepped
                // by zero time so their first pose applies before the first render.
                if (animators[i].runtimeAnimatorController != null)
                {
                    animators[i].Rebind();
                    animators[i].Update(0f);
                }
            }
        }

        private static float MeasureCrossSlashZoneRadius(GameObject instance)
        {
            Vector2 unusedCentre;
            return MeasureCrossSlashZoneCircle(instance, out unusedCentre);
        }

        /// <summary>
        /// Returns -1 when there is no instance or no child named "cross slash range". It returns 0
        /// when such a child exists but none is visible with a usable size. Otherwise it returns
        /// the radius and writes the world centre of that sprite. On -1 or 0 the centre stays at
        /// the instance position, or at zero if there is no instance.
        /// </summary>
        private static float MeasureCrossSlashZoneCircle(GameObject instance, out Vector2 centre)
        {
            centre = instance != null ? (Vector2)instance.transform.position : Vector2.zero;
            if (instance == null)
            {
                return -1f;
            }

            bool atkFieldFound = false;
            foreach (SpriteRenderer renderer in instance.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (renderer == null
                    || !string.Equals(renderer.gameObject.name, "cross slash range", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                atkFieldFound = true;
                if (renderer.sprite == null
                    || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy
                    || renderer.color.a <= 0.01f)
                {
                    continue;
                }

                // The radius is the smaller scaled half-extent, so a stretched sprite gives its
                // inner circle. Example: extents (2,1.5) and lossyScale (1.5,-2) give min(3,3) =
                // 3. The absolute value makes mirrored scales count as positive.
                Vector3 scale = renderer.transform.lossyScale;
                float radius = Mathf.Min(
                    renderer.sprite.bounds.extents.x * Mathf.Abs(scale.x),
                    renderer.sprite.bounds.extents.y * Mathf.Abs(scale.y));
                if (radius > 0.01f)
                {
                    centre = renderer.transform.TransformPoint(renderer.sprite.bounds.center);
                    return radius;
                }
            }
            return atkFieldFound ? 0f : -1f;
        }

        /// <summary>
        /// Order of preference: a fresh measurement, which is scaled and cached; then the last
        /// cached circle; then a raw 0 at the root position if the range sprite exists but is
        /// invisible; last, the fallback centre with the stored radius scaled. Example: measured 3
        /// caches 3 × CrossSlashSkillCaptureRadiusScale. If the sprite later fades, that cached
        /// circle keeps being used.
        /// </summary>
        private float ResolveCrossSlashCaptureCircle(Vector2 fallbackCentre, out Vector2 centre)
        {
            float measured = MeasureCrossSlashZoneCircle(crossSlashZoneRoot, out centre);
            if (measured > 0f)
            {
                crossSlashCaptureCentre = centre;
                crossSlashCaptureRadius = measured * CrossSlashSkillCaptureRadiusScale;
                crossSlashCaptureCircleValid = true;
                return crossSlashCaptureRadius;
            }

            if (crossSlashCaptureCircleValid)
            {
                centre = crossSlashCaptureCentre;
                return crossSlashCaptureRadius;
            }

            if (measured >= 0f)
            {
                return measured;
            }

            centre = fallbackCentre;
            return crossSlashZoneRadius * CrossSlashSkillCaptureRadiusScale;
        }

        /// <summary>
        /// Fallback ring drawn from stretched white sprites. Configure runs on the empty object
        /// first, so it only sets the name, transform and active state. Each segment then sets its
        /// own sorting.
        /// </summary>
        private GameObject CreateGeneratedCrossSlashZone(Vector2 centre, float radius)
        {
            GameObject zone = new GameObject("Weaver Generated Lace CrossSlash Field");
            ConfigureCrossSlashZoneInstance(zone, centre);

            const int bladeCount = 56;
            const float bladeThickness = 0.09f;
            for (int i = 0; i < bladeCount; i++)
            {
                // Each segment covers 0.72 of its 1/56 slice of the circle, which leaves gaps
                // between segments. The slice is about 0.112 rad. At radius 3 each chord is about
                // 0.24 units long.
                float angle = Mathf.PI * 2f * i / bladeCount;
                float nextAngle = Mathf.PI * 2f * (i + 0.72f) / bladeCount;
                Vector3 a = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
                Vector3 b = new Vector3(Mathf.Cos(nextAngle) * radius, Mathf.Sin(nextAngle) * radius, 0f);
                Vector3 mid = (a + b) * 0.5f;
                Vector3 edge = b - a;

                GameObject blade = new GameObject("lace circle segment");
                blade.transform.SetParent(zone.transform, false);
                blade.transform.localPosition = mid;
                // The segment's x axis is turned along its chord and scaled by the chord length.
                // Its y scale is the fixed thickness, so the segments follow the circle's outline.
                blade.transform.localRotation = Quaternion.Euler(
                    0f, 0f, Mathf.Atan2(edge.y, edge.x) * Mathf.Rad2Deg);
                blade.transform.localScale = new Vector3(edge.magnitude, bladeThickness, 1f);

                SpriteRenderer renderer = blade.AddComponent<SpriteRenderer>();
                renderer.sprite = GetFinalWhitePixelSprite();
                renderer.color = new Color(0.9f, 0.96f, 1f, 0.78f);
                renderer.sortingLayerID = GetTopSortingLayerId();
                renderer.sortingOrder = SkillEffectBaseSortingOrder + i;
            }

            WeaverCrestPlugin.ModLog.LogWarning(
                "Weaver cross-slash skill: native Lost Lace catcher was not available; using generated fallback field.");
            return zone;
        }

        /// <summary>
        /// Effects start one above the hero's original order. GetHeroSortingOrder returns the
        /// backed-up value while the hero is raised, so this base does not climb with the hero's
        /// raised order.
        /// </summary>
        private int SkillEffectBaseSortingOrder
        {
            get
            {
                return GetHeroSortingOrder() + 1;
            }
        }

        /// <summary>
        /// 500 above the original order keeps the hero over up to 499 effect renderers numbered
        /// from the base.
        /// </summary>
        private int SkillHeroSortingOrder
        {
            get
            {
                return GetHeroSortingOrder() + 500;
            }
        }

        /// <summary>Uses the hero's sorting layer; orders do the back-to-front work.</summary>
        private int GetTopSortingLayerId()
        {
            return GetHeroSortingLayer();
        }

        /// <summary>
        /// Runs only once until a restore. It uses the sprint hero sprite's renderer, or the hero's
        /// own renderer, and stores its original layer and order before moving it on top. With no
        /// renderer found, nothing changes and the raised flag stays false.
        /// </summary>
        private void RaiseHeroSortingForSkillEffects()
        {
            if (skillHeroSortingRaised)
            {
                return;
            }

            tk2dSprite heroSprite = ResolveSprintHeroSprite();
            Renderer renderer = heroSprite != null ? heroSprite.GetComponent<Renderer>() : null;
            if (renderer == null && hero != null)
            {
                renderer = hero.GetComponent<Renderer>();
            }
            if (renderer == null)
            {
                return;
            }

            skillHeroSortingRenderer = renderer;
            skillHeroSortingLayerBackup = renderer.sortingLayerID;
            skillHeroSortingOrderBackup = renderer.sortingOrder;
            renderer.sortingLayerID = GetTopSortingLayerId();
            renderer.sortingOrder = SkillHeroSortingOrder;
            skillHeroSortingRaised = true;
        }

        /// <summary>
        /// Puts back the stored values if the renderer still exists, and always drops the reference
        /// and the flag, so a later raise takes a fresh backup.
        /// </summary>
        private void RestoreHeroSortingAfterSkillEffects()
        {
            if (!skillHeroSortingRaised)
            {
                return;
            }

            if (skillHeroSortingRenderer != null)
            {
                skillHeroSortingRenderer.sortingLayerID = skillHeroSortingLayerBackup;
                skillHeroSortingRenderer.sortingOrder = skillHeroSortingOrderBackup;
            }

            skillHeroSortingRenderer = null;
            skillHeroSortingRaised = false;
        }

        /// <summary>
        /// While raised, this returns the backed-up layer instead of reading the renderer, so
        /// effects keep using the hero's own layer. Returns 0 when no renderer is found.
        /// </summary>
        private int GetHeroSortingLayer()
        {
            if (skillHeroSortingRaised)
            {
                return skillHeroSortingLayerBackup;
            }

            tk2dSprite heroSprite = ResolveSprintHeroSprite();
            Renderer renderer = heroSprite != null ? heroSprite.GetComponent<Renderer>() : null;
            if (renderer == null && hero != null)
            {
                renderer = hero.GetComponent<Renderer>();
            }
            return renderer != null ? renderer.sortingLayerID : 0;
        }

        /// <summary>
        /// Same lookup as GetHeroSortingLayer. The backup is what keeps the effect and hero orders
        /// tied to the original value rather than the raised one.
        /// </summary>
        private int GetHeroSortingOrder()
        {
            if (skillHeroSortingRaised)
            {
                return skillHeroSortingOrderBackup;
            }

            tk2dSprite heroSprite = ResolveSprintHeroSprite();
            Renderer renderer = heroSprite != null ? heroSprite.GetComponent<Renderer>() : null;
            if (renderer == null && hero != null)
            {
                renderer = hero.GetComponent<Renderer>();
            }
            return renderer != null ? renderer.sortingOrder : 0;
        }

        /// <summary>
        /// Does nothing while a cleanup is already running. Otherwise it cancels the cast token,
        /// exit protection and the skill coroutine as separate labelled steps. The full cleanup
        /// runs only if the skill was still active.
        /// </summary>
        private void CancelCrossSlashSkill()
        {
            if (crossSlashCleanupInProgress)
            {
                return;
            }

            RunGuardedCleanupStep("silk waltz cast token", delegate
            {
                CancelWeaverSilkSkillCast(ref crossSlashCastGeneration, "cross slash cancelled");
            });
            RunGuardedCleanupStep("silk waltz exit protection", delegate
            {
                StopCrossSlashExitProtection();
            });
            RunGuardedCleanupStep("silk waltz routine", delegate
            {
                if (crossSlashSkillRoutine != null)
                {
                    StopCoroutine(crossSlashSkillRoutine);
                    crossSlashSkillRoutine = null;
                }
            });
            if (crossSlashSkillActive)
            {
                CleanupCrossSlashSkill();
            }
        }

        /// <summary>
        /// The flag blocks re-entry from callbacks fired during cleanup. ForceResetCrossSlashState
        /// sits in finally, so the shared state is zeroed and the flag cleared even if a step
        /// throws.
        /// </summary>
        private void CleanupCrossSlashSkill()
        {
            if (crossSlashCleanupInProgress)
            {
                return;
            }

            crossSlashCleanupInProgress = true;
            try
            {
                RunCrossSlashCleanupSteps();
            }
            finally
            {
                ForceResetCrossSlashState();
                crossSlashCleanupInProgress = false;
            }
        }

        private void RunCrossSlashCleanupSteps()
        {
            // These values are read before any step runs, because the steps below and the forced
            // reset clear the fields they come from.
            bool hadReadyBounce = crossSlashBounceOnCleanup;
            // Exit invulnerability is granted only after a normal finish during the invulnerable
            // phase, and never during a scene transition.
            bool hadExitInvulnerability =
                crossSlashFinishedNormally
                && crossSlashInvulnerablePhase
                && !sceneTransitionCleanupInProgress;
            bool restoreHeroControl = crossSlashRelinquishedControl;
            int animationControlVersion = crossSlashAnimationControlVersion;
            crossSlashInvulnerablePhase = false;
            // The body proxy and motion blur are left alone while a sprint execution is active.
            if (!sprintExecActive)
            {
                RunGuardedCleanupStep("silk waltz body proxy", delegate
                {
                    EndSprintBodyProxy();
                    ClearSprintMotionBlurObjects();
                });
            }
            RunGuardedCleanupStep("silk waltz camera", delegate
            {
                StopCrossSlashCameraFocus();
            });
            RunGuardedCleanupStep("silk waltz protection", delegate
            {
                StopCrossSlashProtection();
            });
            RunGuardedCleanupStep("silk waltz hero sorting", delegate
            {
                RestoreHeroSortingAfterSkillEffects();
            });
            RunGuardedCleanupStep("silk waltz victims", delegate
            {
                RestoreCrossSlashVictims();
            });
            RunGuardedCleanupStep("silk waltz slash damage", delegate
            {
                RestoreCrossSlashSlashDamage();
            });
            RunGuardedCleanupStep("silk waltz field", delegate
            {
                if (crossSlashZoneRoot != null)
                {
                    UnityEngine.Object.Destroy(crossSlashZoneRoot);
                    crossSlashZoneRoot = null;
                }
            });

            if (hero != null)
            {
                RunGuardedCleanupStep("silk waltz hero animator", delegate
                {
                    tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
                    if (animator != null)
                    {
                        animator.Resume();
                    }
                });
            }
            // -1 means no animation control is held. The field is cleared before the release call,
            // so a repeat cleanup cannot release the same version twice.
            if (animationControlVersion >= 0 && hero != null)
            {
                crossSlashAnimationControlVersion = -1;
                RunGuardedCleanupStep("silk waltz hero animation control", delegate
                {
                    ReleaseWeaverAnimationControl(animationControlVersion);
                });
            }
            if (hero != null)
            {
                RunGuardedCleanupStep("silk waltz hero gravity", delegate
                {
                    hero.AffectedByGravity(true);
                });
                // Control is handed back only if this skill took it away.
                if (restoreHeroControl)
                {
                    crossSlashRelinquishedControl = false;
                    RunGuardedCleanupStep("silk waltz hero control", delegate
                    {
                        hero.RegainControl();
                    });
                }
                RunGuardedCleanupStep("silk waltz attack reset", delegate
                {
                    // Sets the hero's attack cooldown field to 0.18 by reflection and cancels any
                    // attack in progress.
                    AttackCooldownField.SetValue(hero, 0.18f);
                    hero.CancelAttack();
                });
                // Moving the hero to a safe spot and the bounce are skipped during a scene
                // transition.
                if (!sceneTransitionCleanupInProgress)
                {
                    RunGuardedCleanupStep("silk waltz hero position", delegate
                    {
                        EnsureCrossSlashHeroSafePosition();
                    });
                    if (hadReadyBounce)
                    {
                        crossSlashBounceOnCleanup = false;
                        RunGuardedCleanupStep("silk waltz bounce", delegate
                        {
                            ApplyCrossSlashDownspikeBounce();
                        });
                    }
                }
            }
            if (hadExitInvulnerability)
            {
                RunGuardedCleanupStep("silk waltz exit invulnerability", delegate
                {
                    StartCrossSlashExitProtection();
                });
            }

            RunGuardedCleanupStep("silk waltz attack queue", delegate
            {
                ClearSuppressedAttackQueue();
            });
        }

        /// <summary>
        /// Safety net run after every cleanup. It stops protection again if it is still flagged and
        /// destroys the field if the steps above did not. It then sets every flag, timer, handle
        /// and cached circle of the skill back to its idle value, so the next cast starts clean.
        /// </summary>
        private void ForceResetCrossSlashState()
        {
            if (crossSlashProtectionActive)
            {
                RunGuardedCleanupStep("silk waltz protection reset", delegate
                {
                    StopCrossSlashProtection();
                });
            }
            RunGuardedCleanupStep("silk waltz field reset", delegate
            {
                if (crossSlashZoneRoot != null)
                {
                    UnityEngine.Object.Destroy(crossSlashZoneRoot);
                }
            });
            crossSlashZoneRoot = null;
            crossSlashProtectionActive = false;
            crossSlashRelinquishedControl = false;
            crossSlashBounceOnCleanup = false;
            crossSlashFinishedNormally = false;
            crossSlashInvulnerablePhase = false;
            crossSlashAnimationControlVersion = -1;
            // The start and refresh times are zeroed along with the other state.
            crossSlashStartedAt = 0f;
            nextCrossSlashSuppressionRefresh = 0f;
            nextCrossSlashProtectionRefresh = 0f;
            nextCrossSlashCaptureScan = 0f;
            crossSlashCaptureCircleValid = false;
            crossSlashSlamImpactPoint = null;
            crossSlashVictims.Clear();
            crossSlashSkillActive = false;
            crossSlashSkillRoutine = null;
            executionActive = false;
        }
    }
}
