/*
 * Builds the visuals and hits of a downward dive attack: a telegraph column at a chosen ground
 * point, a timed blast animation, and impact damage with sideways knockback.
 * CreatePhantomDiveFocus stores its renderers and base scales in fields, and
 * UpdatePhantomDiveRangePulse animates those fields on each call. SpawnPhantomDiveBlast builds the
 * blast, and its coroutine applies the cast's main hit once through WeaverSilkSkillCast, keyed by
 * phantomDiveCastGeneration. Impact targets come from a box query plus dragged victims, then take
 * base hits and landing hits; landing hits add drop-height damage and launch dynamic bodies.
 * Visual widths are clamped to PhantomDiveImpactWidth, the same width as the impact box.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GenericVariableExtension;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Returns false when the target or hero is missing or the target's scene is invalid or
        /// unloaded, and true when no camera is found. Otherwise the point must be in front of the
        /// camera and inside the viewport with a margin of 8% on each side and 10% above and below.
        /// </summary>
        bool IsPhantomDiveTargetNearView(HealthManager target, Vector2 point)
        {
            if (target == null || hero == null || !target.gameObject.scene.IsValid()
                || !target.gameObject.scene.isLoaded)
            {
                return false;
            }

            Camera cam = FindCrossSlashCamera();
            if (cam == null)
            {
                return true;
            }

            Vector3 viewport = cam.WorldToViewportPoint(point);
            // A negative viewport z means the point is behind the camera, so it fails even if x
            // and y fall in range.
            return viewport.z >= 0f
                && viewport.x >= -0.08f
                && viewport.x <= 1.08f
                && viewport.y >= -0.1f
                && viewport.y <= 1.1f;
        }

        /// <summary>
        /// Centres the focus on the camera's current position, so the view holds where it is rather
        /// than jumping to the hero. The hero's body position and then its transform are used only
        /// when no camera is found.
        /// </summary>
        void StartPhantomDiveCameraHold()
        {
            Camera cam = FindCrossSlashCamera();
            Vector2 center = cam != null
                ? (Vector2)cam.transform.position
                : heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            StartCrossSlashCameraFocus(center, true);
        }

        Vector2 GetPhantomDiveGroundPoint(Vector2 aim, Vector2 fallback)
        {
            Vector3 point = hero.FindGroundPoint(aim, true);
            // Getting the aim point back unchanged means no valid surface was found.
            // A fall distance of 25 units catches arena and roof-level floors
            // while still rejecting remote ground far below the shaft.
            bool foundNoSurface = Mathf.Approximately(point.x, aim.x)
                && Mathf.Approximately(point.y, aim.y);
            if (foundNoSurface || point.y < aim.y - 25f)
            {
                // The fallback result is used as returned, whether or not that probe found a
                // surface.
                point = hero.FindGroundPoint(fallback, true);
            }

            // Keep the visible blast on the command the player actually issued;
            // sloped floors can otherwise offset the shockwave horizontally.
            point.x = aim.x;
            return point;
        }

        float GetPhantomDiveRootClearance()
        {
            Collider2D heroCollider = hero != null
                ? hero.GetComponent<Collider2D>() : null;
            if (heroCollider == null)
            {
                // Without a collider to measure, a fixed clearance of 1.1 units is assumed.
                return 1.1f;
            }

            // Distance from the hero's root to the bottom of its collider,
            // including the physics contact offset.
            return hero.transform.position.y - heroCollider.bounds.min.y
                + Physics2D.defaultContactOffset;
        }

        /// <summary>
        /// The root sits at the ground point, and every child is placed relative to it. The light
        /// column, ground glows and range marker are stored in fields so
        /// UpdatePhantomDiveRangePulse can fade and scale them during the telegraph. The caller
        /// owns the returned root and must destroy it.
        /// </summary>
        GameObject CreatePhantomDiveFocus(Vector2 groundPoint)
        {
            GameObject root = new GameObject("Weaver Phantom Dragoon Focus");
            root.transform.position = new Vector3(
                groundPoint.x, groundPoint.y, 0.004f);

            // Measured once here so the light column's bottom edge and the range marker share the
            // same offset below the ground point.
            float rootClearance = GetPhantomDiveRootClearance();
            GameObject effect = new GameObject("phantom_dragoon_antic");
            effect.transform.SetParent(root.transform, false);
            effect.transform.localPosition = new Vector3(
                0f, -1.01f,
                -0.006f);

            // No sprite is passed, so this child renders nothing until a sprite is assigned to it.
            CreatePhantomSpriteChild(effect.transform, "pointer glow", null,
                Vector3.zero, Vector3.one, Color.white, phantomDiveDefaultMaterial, 0);

            phantomDiveLightRenderer = CreatePhantomSpriteChild(effect.transform,
                "light_column weaver",
                phantomDiveLightColumnSprite,
                new Vector3(0.027f, 8.2945f, 0.061f),
                new Vector3(3.3064f, 2.7369f, 2.1252f),
                new Color(0.926f, 0.926f, 0.926f, 0f), phantomDiveScreenMaterial, 1);
            if (phantomDiveLightRenderer != null
                && phantomDiveLightRenderer.sprite != null)
            {
                Bounds lightBounds = phantomDiveLightRenderer.sprite.bounds;
                Transform lightTransform = phantomDiveLightRenderer.transform;
                // Stretches the sprite to 12 world units tall whatever its native height, with a
                // floor of 0.1 to avoid dividing by zero. A sprite 4 units tall gets a scale of 3.
                float verticalScale = 12f
                    / Mathf.Max(0.1f, lightBounds.size.y);
                lightTransform.localScale = new Vector3(
                    lightTransform.localScale.x,
                    verticalScale,
                    lightTransform.localScale.z);
                // Places the scaled sprite's bottom edge at local y 1.01 minus the clearance
                // inside the effect, which is offset by minus 1.01. The edge therefore lands
                // rootClearance below the root. Example with clearance 1.1 and bounds centre 0,
                // extents 2, scale 3: position = 1.01 - 1.1 + 6 = 5.91, the bottom is 5.91 - 6 =
                // -0.09 in effect space, which is -1.1 below the root.
                float bottomEdge = 1.01f
                    - rootClearance
                    - (lightBounds.center.y - lightBounds.extents.y)
                    * verticalScale;
                lightTransform.localPosition = new Vector3(
                    lightTransform.localPosition.x,
                    bottomEdge,
                    lightTransform.localPosition.z);
                ClampPhantomDiveRendererWidth(phantomDiveLightRenderer);
            }

            phantomDiveGroundRenderer = CreatePhantomSpriteChild(effect.transform,
                "ground_glow", phantomDiveCoreGlowSprite,
                new Vector3(0.02f, -0.02f, -0.13f),
                new Vector3(2.6578f, 0.1381f, 1f), Color.white, phantomDiveDefaultMaterial, 2);
            ClampPhantomDiveRendererWidth(phantomDiveGroundRenderer);

            phantomDiveWideGroundRenderer = CreatePhantomSpriteChild(effect.transform,
                "ground_glow (1)", phantomDiveCoreGlowSprite,
                new Vector3(0.06f, 0.67f, -0.84f),
                new Vector3(6.6761155f, 6.7406487f, 2.5118847f), new Color(1f, 1f, 1f, 0f),
                phantomDiveDefaultMaterial, 4);
            if (phantomDiveWideGroundRenderer != null)
            {
                // Saved so the pulse update can restore this scale each call when no animator is
                // driving the effect.
                phantomDiveWideGroundBaseScale = phantomDiveWideGroundRenderer.transform.localScale;
            }

            if (phantomDiveFocusController != null)
            {
                // Runs on unscaled time and with culling off, so the telegraph keeps animating
                // during slow motion or while off screen.
                phantomDiveFocusAnimator = effect.AddComponent<Animator>();
                phantomDiveFocusAnimator.runtimeAnimatorController = phantomDiveFocusController;
                phantomDiveFocusAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                phantomDiveFocusAnimator.updateMode = AnimatorUpdateMode.UnscaledTime;
                phantomDiveFocusAnimator.speed = 2.0689657f;
                phantomDiveFocusAnimator.Play("Phantom_Dragoon_Dive", 0, 0f);
                // A zero-length update applies the first frame of the clip at once, before the
                // next render.
                phantomDiveFocusAnimator.Update(0f);
            }

            // Parented to the root, not to the animated effect, so the animator does not move it.
            // It sits just above the bottom of the light column.
            phantomDiveRangeRenderer = CreatePhantomSpriteChild(root.transform,
                "Weaver Phantom Impact Range", phantomDiveBlastGlowSprite,
                new Vector3(0f, -rootClearance + 0.08f,
                    -0.1f),
                Vector3.one, new Color(0.78f, 0.92f, 1f, 0.42f),
                phantomDiveDefaultMaterial, 3);
            if (phantomDiveRangeRenderer != null
                && phantomDiveBlastGlowSprite != null)
            {
                Vector2 spriteSize = phantomDiveBlastGlowSprite.bounds.size;
                // Scales the glow sprite to exactly PhantomDiveImpactWidth wide and 0.32 units
                // tall, so the marker matches the impact box width. The sprite size is floored at
                // 0.1 per axis.
                phantomDiveRangeRenderer.transform.localScale = new Vector3(
                    PhantomDiveImpactWidth / Mathf.Max(0.1f, spriteSize.x),
                    0.32f / Mathf.Max(0.1f, spriteSize.y), 1f);
                phantomDiveRangeBaseScale = phantomDiveRangeRenderer.transform.localScale;
            }

            return root;
        }

        /// <summary>
        /// Uses world-space bounds, so parent scale is included. When the renderer is wider than
        /// the impact width, its x scale is cut by the ratio. A renderer twice the allowed width
        /// has its x scale halved. Narrower renderers and null sprites are left untouched.
        /// </summary>
        static void ClampPhantomDiveRendererWidth(SpriteRenderer renderer)
        {
            if (renderer == null || renderer.sprite == null
                || renderer.bounds.size.x <= PhantomDiveImpactWidth)
            {
                return;
            }

            Vector3 scale = renderer.transform.localScale;
            scale.x *= PhantomDiveImpactWidth / renderer.bounds.size.x;
            renderer.transform.localScale = scale;
        }

        /// <summary>
        /// Expected to be called every frame with the time since the telegraph began. The pulse
        /// oscillates between 0 and 1, and its angular rate is the SilkBulletDefaultVolleyRange
        /// constant.
        /// </summary>
        void UpdatePhantomDiveRangePulse(float elapsed)
        {
            float pulse = 0.5f + 0.5f * Mathf.Sin(
                elapsed * SilkBulletDefaultVolleyRange);
            if (phantomDiveRangeRenderer != null)
            {
                Color color = phantomDiveRangeRenderer.color;
                // The range marker's alpha swings between 0.24 and 0.58, and its width breathes
                // between 96% and 100% of the saved base scale.
                color.a = Mathf.Lerp(0.24f, 0.58f, pulse);
                phantomDiveRangeRenderer.color = color;
                phantomDiveRangeRenderer.transform.localScale = new Vector3(
                    phantomDiveRangeBaseScale.x * Mathf.Lerp(0.96f, 1f, pulse),
                    phantomDiveRangeBaseScale.y,
                    phantomDiveRangeBaseScale.z);
            }

            // Ramps from 0 to 1 over the telegraph duration and then holds at 1.
            float normalised = Mathf.Clamp01(elapsed
                / PhantomDiveTelegraphDuration);
            if (phantomDiveLightRenderer != null)
            {
                Color color = phantomDiveLightRenderer.color;
                // Brightens from 0.08 to 0.7 alpha over the telegraph. The pulse then dims the
                // result by up to a quarter; at full ramp and the pulse trough this gives 0.7 ×
                // 0.75 = 0.525.
                color.a = Mathf.Lerp(0.08f, 0.7f, normalised)
                    * Mathf.Lerp(0.75f, 1f, pulse);
                phantomDiveLightRenderer.color = color;
            }

            if (phantomDiveGroundRenderer != null)
            {
                Color color = phantomDiveGroundRenderer.color;
                color.a = Mathf.Lerp(0.35f, 0.95f, pulse);
                phantomDiveGroundRenderer.color = color;
            }

            if (phantomDiveWideGroundRenderer != null)
            {
                // The wide glow's colour and scale are set here only when no focus animator was
                // created.
                if (phantomDiveFocusAnimator == null)
                {
                    Color color = phantomDiveWideGroundRenderer.color;
                    color.a = Mathf.Lerp(0.18f, 0.62f, normalised)
                        * Mathf.Lerp(0.72f, 1f, pulse);
                    phantomDiveWideGroundRenderer.color = color;
                    phantomDiveWideGroundRenderer.transform.localScale =
                        phantomDiveWideGroundBaseScale;
                }
                // Applied every call, even when the animator exists, so the glow never grows wider
                // than the impact width.
                ClampPhantomDiveRendererWidth(phantomDiveWideGroundRenderer);
            }
        }

        /// <summary>
        /// Creates a named child with its own SpriteRenderer on the top sorting layer. The child's
        /// sorting order is the skill-effect base plus orderOffset, so a higher offset draws in
        /// front. The material is set only when one is given, otherwise the renderer keeps its
        /// default. A null sprite is accepted.
        /// </summary>
        SpriteRenderer CreatePhantomSpriteChild(
            Transform parent,
            string name,
            Sprite sprite,
            Vector3 localPosition,
            Vector3 localScale,
            Color color,
            Material material,
            int orderOffset)
        {
            GameObject piece = new GameObject(name);
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = localPosition;
            piece.transform.localScale = localScale;

            SpriteRenderer renderer = piece.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = color;
            renderer.sortingLayerID = GetTopSortingLayerId();
            renderer.sortingOrder = SkillEffectBaseSortingOrder + orderOffset;
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            return renderer;
        }

        /// <summary>
        /// When no blast frames are loaded, nothing is spawned and the coroutine that applies the
        /// timed main hit is not started.
        /// </summary>
        void SpawnPhantomDiveBlast(Vector2 groundPoint)
        {
            if (phantomDiveBlastFrames == null || phantomDiveBlastFrames.Length == 0)
            {
                return;
            }

            GameObject root = new GameObject("Weaver Phantom Dragoon Blast");
            // The root is offset from the ground point and scaled up. The width constraint below
            // later moves the root so the visuals are centred on the ground point again.
            root.transform.position = new Vector3(groundPoint.x - 1.45f,
                groundPoint.y - 1.08f, 0.004f);
            root.transform.localScale = new Vector3(1.35f, 1.325f, 1f);

            // Prefers the named frame as the opening sprite and otherwise uses the first loaded
            // frame. The glow sprite in turn falls back to that frame.
            Sprite firstFrame = FindPhantomBlastFrame("dragoon_blast0006")
                ?? phantomDiveBlastFrames[0];
            Sprite glow = phantomDiveBlastGlowSprite ?? firstFrame;
            SpriteRenderer mainA = CreatePhantomSpriteChild(
                root.transform, "dragoon_blast_anim", firstFrame,
                new Vector3(0.83f, -0.55f, 0f),
                new Vector3(1.0125f, 1f, 1f), Color.white, phantomDiveBlastMaterial, 607);
            // Its negative x scale mirrors this second copy, and sorting order 606 places it just
            // behind mainA.
            SpriteRenderer mainB = CreatePhantomSpriteChild(
                root.transform, "dragoon_blast_anim (1)", firstFrame,
                new Vector3(0.96f, -0.55f, 0.84f),
                new Vector3(-0.8859f, 0.6625f, 1f), Color.white, phantomDiveBlastMaterial, 606);

            CreatePhantomSpriteChild(root.transform, "dragoon_glow", glow,
                new Vector3(-0.89f, -0.8533f, 0f),
                new Vector3(2.625f, 0.0845f, 1f),
                new Color(1f, 1f, 1f, 0.303f), phantomDiveDefaultMaterial, 605);
            // Glows with a negative x scale are mirrored. All four glows share sorting order 605,
            // behind both main sprites.
            CreatePhantomSpriteChild(root.transform, "dragoon_glow (1)", glow,
                new Vector3(2.49f, -0.52f, 0.72f),
                new Vector3(-2.9531f, 0.0845f, 1f),
                new Color(1f, 1f, 1f, 0.303f), phantomDiveDefaultMaterial, 605);
            CreatePhantomSpriteChild(root.transform, "dragoon_glow (2)", glow,
                new Vector3(1.15f, -2.59f, 0.72f),
                new Vector3(3.3222f, 0.1573f, 1f),
                new Color(1f, 1f, 1f, 0.303f), phantomDiveDefaultMaterial, 605);
            CreatePhantomSpriteChild(root.transform, "dragoon_glow (3)", glow,
                new Vector3(0.85f, -1.04f, -0.003f),
                new Vector3(-3.6296f, 0.1573f, 1f),
                new Color(1f, 1f, 1f, 0.303f), phantomDiveDefaultMaterial, 605);

            // Must run after every child exists, because it measures the combined bounds of all
            // the renderers.
            ConstrainPhantomDiveBlastToNativeWidth(root, groundPoint.x);
            StartCoroutine(AnimatePhantomDiveBlast(root, mainA, mainB,
                true));
        }

        /// <summary>
        /// Takes the union of the world bounds of every child renderer. If the union is wider than
        /// PhantomDiveImpactWidth, the root's x scale shrinks by the ratio. When no narrowing is
        /// needed, or the width is under 0.01, the method returns without recentring.
        /// </summary>
        static void ConstrainPhantomDiveBlastToNativeWidth(
            GameObject root,
            float centreX)
        {
            SpriteRenderer[] renderers = root.GetComponentsInChildren<SpriteRenderer>(true);
            if (renderers.Length == 0)
            {
                return;
            }

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            if (bounds.size.x <= PhantomDiveImpactWidth || bounds.size.x <= 0.01f)
            {
                return;
            }

            Vector3 rootScale = root.transform.localScale;
            rootScale.x *= PhantomDiveImpactWidth / bounds.size.x;
            root.transform.localScale = rootScale;

            // The bounds are measured again because scaling about the root pivot moves the visual
            // centre. The root is then shifted so the new centre sits on centreX.
            bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            root.transform.position += Vector3.right
                * (centreX - bounds.center.x);
        }

        /// <summary>
        /// Runs on scaled time for a total of 0.78 seconds and destroys the root at the end. The
        /// cast's main hit fires once at switchTime, or after the loop if the root vanished before
        /// then. Both paths call ApplyMainHitAtTiming and then FinishMainCast with its result.
        /// </summary>
        IEnumerator AnimatePhantomDiveBlast(
            GameObject root,
            SpriteRenderer mainA,
            SpriteRenderer mainB,
            bool manualFrames)
        {
            const float switchTime = 0.09f;
            const float duration = 0.78f;

            float elapsed = 0f;
            int frame = -1;
            // Starts as already handled when the cast generation is no longer current, so a
            // superseded cast never applies its hit from here.
            bool hitTiming = !WeaverSilkSkillCast.IsCurrentGeneration(
                phantomDiveCastGeneration);
            while (elapsed < duration && root != null)
            {
                elapsed += Time.deltaTime;
                if (!hitTiming && elapsed >= switchTime)
                {
                    // This is the first safe moment: after the dive has
                    // visually launched and struck downwards, but before the
                    // short explosion and impact ownership window expires.
                    bool hit = WeaverSilkSkillCast.ApplyMainHitAtTiming(
                        phantomDiveCastGeneration);
                    WeaverSilkSkillCast.FinishMainCast(
                        phantomDiveCastGeneration, hit);
                    hitTiming = true;
                }
                if (manualFrames)
                {
                    // Holds frame 0 until switchTime, then spreads the remaining frames evenly
                    // over the remaining 0.69 seconds. With 4 frames the step is 0.23 seconds, so
                    // at elapsed 0.2 the index is 1 + floor(0.11 / 0.23) = 1. Near the end the
                    // index can reach Length, and the bounds check then keeps the last frame.
                    int nextFrame = elapsed < switchTime || phantomDiveBlastFrames.Length == 1
                        ? 0
                        : 1 + Mathf.FloorToInt((elapsed - switchTime)
                            / ((duration - switchTime) / (phantomDiveBlastFrames.Length - 1)));
                    if (nextFrame != frame && nextFrame < phantomDiveBlastFrames.Length)
                    {
                        frame = nextFrame;
                        mainA.sprite = phantomDiveBlastFrames[frame];
                        if (mainB != null)
                        {
                            mainB.sprite = phantomDiveBlastFrames[frame];
                        }
                    }
                }

                // Fully opaque until 0.3 seconds, then fades linearly to transparent at 0.78
                // seconds.
                Color color = Color.Lerp(Color.white, new Color(1f, 1f, 1f, 0f),
                    Mathf.Clamp01((elapsed - 0.3f) / (duration - 0.3f)));
                mainA.color = color;
                if (mainB != null)
                {
                    mainB.color = color;
                }

                yield return null;
            }

            if (!hitTiming)
            {
                bool hit = WeaverSilkSkillCast.ApplyMainHitAtTiming(
                    phantomDiveCastGeneration);
                WeaverSilkSkillCast.FinishMainCast(
                    phantomDiveCastGeneration, hit);
            }
            if (root != null)
            {
                Destroy(root);
            }
        }

        /// <summary>
        /// Queries a box PhantomDiveImpactWidth wide and PhantomDiveImpactHeight tall. Its centre
        /// sits 6 units above the ground point, less the hero's root clearance. Box hits come first
        /// in the list, then any dragged victims that were not already found.
        /// </summary>
        List<HealthManager> CollectPhantomDiveImpactTargets(
            Vector2 groundPoint,
            List<PhantomDiveDragVictim> dragVictims)
        {
            List<HealthManager> targets = new List<HealthManager>();
            float rootClearance = GetPhantomDiveRootClearance();
            Vector2 centre = groundPoint
                + new Vector2(0f, 6f - rootClearance);
            Vector2 size = new Vector2(PhantomDiveImpactWidth, PhantomDiveImpactHeight);
            Collider2D[] colliders = WeaverAttackQueries.OverlapBoxAll(
                centre, size, 0f, Physics2D.DefaultRaycastLayers,
                float.NegativeInfinity, float.PositiveInfinity,
                "CollectPhantomDiveImpactTargets");
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider2D col = colliders[i];
                // Each condition is checked in order, so the target is resolved only for enabled
                // colliders on hittable layers. Adding the instance ID last means one enemy with
                // several colliders is listed once.
                if (col == null || !col.enabled
                    || !IsAirSpinHittableLayer(col.gameObject)
                    || !TryGetWeaverAttackTarget(col, out HealthManager target)
                    || !IsPhantomDiveImpactTargetAvailable(target)
                    || !seen.Add(target.GetInstanceID()))
                {
                    continue;
                }
                targets.Add(target);
            }

            if (dragVictims != null)
            {
                for (int i = 0; i < dragVictims.Count; i++)
                {
                    HealthManager target = dragVictims[i].Target;
                    // Dragged victims are added even when they lie outside the box, as long as
                    // they are still eligible and not already listed.
                    if (IsPhantomDiveImpactTargetAvailable(target)
                        && seen.Add(target.GetInstanceID()))
                    {
                        targets.Add(target);
                    }
                }
            }
            return targets;
        }

        bool IsPhantomDiveImpactTargetAvailable(HealthManager target)
        {
            return IsWeaverAttackTargetEligible(target);
        }

        void ApplyPhantomDiveBaseHits(
            List<HealthManager> targets,
            Vector2 centre)
        {
            if (targets == null)
            {
                return;
            }
            // Base damage is twice the player's nail damage, with a minimum of 1. Nail damage 5
            // gives 10. Without PlayerData the base is 1, which gives 2.
            int basePlayerDamage = PlayerData.instance != null
                ? PlayerData.instance.nailDamage : 1;
            int baseDamage = Mathf.Max(1, Mathf.RoundToInt(
                basePlayerDamage * 2f));
            for (int i = 0; i < targets.Count; i++)
            {
                HealthManager target = targets[i];
                // Eligibility is checked again here because a target may have died or changed
                // state since it was collected.
                if (!IsPhantomDiveImpactTargetAvailable(target))
                {
                    continue;
                }
                ApplyPhantomDiveDamage(target, centre, baseDamage,
                    EnemyHitEffectsProfile.EffectsTypes.Generic, "base");
            }
        }

        void ApplyPhantomDiveLandingHits(
            List<HealthManager> targets,
            Vector2 centre,
            List<PhantomDiveDragVictim> dragVictims)
        {
            if (targets == null)
            {
                return;
            }
            // Height damage is nail damage × PhantomDiveHeightDamagePerUnit × drop height,
            // rounded. Targets that were not dragged have a drop height of 0, so they take no
            // height hit. Every eligible target is still passed to the launch step.
            int basePlayerDamage = PlayerData.instance != null
                ? PlayerData.instance.nailDamage : 1;
            for (int i = 0; i < targets.Count; i++)
            {
                HealthManager target = targets[i];
                if (!IsPhantomDiveImpactTargetAvailable(target))
                {
                    continue;
                }
                float dropHeight = GetPhantomDiveDropHeight(dragVictims, target);
                int heightDamage = Mathf.RoundToInt(
                    basePlayerDamage * PhantomDiveHeightDamagePerUnit * dropHeight);
                if (heightDamage > 0)
                {
                    ApplyPhantomDiveDamage(target, centre, heightDamage,
                        EnemyHitEffectsProfile.EffectsTypes.NeutralLevel2,
                        "height");
                }
                LaunchPhantomDiveTarget(target, centre, dropHeight);
            }
        }

        /// <summary>
        /// Returns the drop height of the first entry whose target matches, or 0 when the list or
        /// target is null or no entry matches.
        /// </summary>
        static float GetPhantomDiveDropHeight(
            List<PhantomDiveDragVictim> dragVictims,
            HealthManager target)
        {
            if (dragVictims == null || target == null)
            {
                return 0f;
            }
            for (int i = 0; i < dragVictims.Count; i++)
            {
                if (dragVictims[i].Target == target)
                {
                    return dragVictims[i].DropHeight;
                }
            }
            return 0f;
        }

        /// <summary>
        /// Shared by the base and landing hits. It sends one hit that ignores invulnerability and
        /// reports a DamageEnemy response as a successful enemy hit for the current cast
        /// generation.
        /// </summary>
        IHitResponder.Response ApplyPhantomDiveDamage(
            HealthManager target,
            Vector2 centre,
            int damage,
            EnemyHitEffectsProfile.EffectsTypes effectsType,
            string damageKind)
        {
            if (!IsPhantomDiveImpactTargetAvailable(target))
            {
                return IHitResponder.Response.Unhittable;
            }

            float outward = Mathf.Sign(target.TargetPoint.x - centre.x);
            if (outward == 0f)
            {
                outward = hero.cState.facingRight ? 1f : -1f;
            }

            HitInstance hit = new HitInstance
            {
                Source = hero.gameObject,
                IsFirstHit = false,
                AttackType = AttackTypes.Nail,
                NailElement = NailElements.None,
                IsUsingNeedleDamageMult = true,
                DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
                DamageDealt = damage,
                Direction = outward > 0f ? 0f : CounterThrowArcDegrees,
                MagnitudeMultiplier = 0f,
                Multiplier = 1f,
                IgnoreInvulnerable = true,
                HitEffectsType = effectsType,
                SilkGeneration = HitSilkGeneration.Additional,
                IsHeroDamage = true,
                IsNailTag = true,
                StunDamage = 0f,
                NonLethal = false,
            };
            // The flag is raised only for the duration of the Hit call. The finally block clears
            // it even if Hit throws.
            UnblockableSkillHitInProgress = true;
            IHitResponder.Response response;
            try
            {
                response = target.Hit(hit);
            }
            finally
            {
                UnblockableSkillHitInProgress = false;
            }
            // Only a DamageEnemy response counts as a successful hit for the cast. Blocked or
            // unhittable responses are still logged.
            if (response == IHitResponder.Response.DamageEnemy)
            {
                WeaverSilkSkillCast.TryReportSuccessfulEnemyHit(
                    phantomDiveCastGeneration, target, target.TargetPoint);
            }

            WeaverCrestPlugin.ModLog.LogInfo(
                "Phantom dive " + damageKind + " hit '"
                + target.gameObject.name + "' (damage=" + damage
                + ", response=" + response + ").");
            return response;
        }

        /// <summary>
        /// The Rigidbody2D is looked up on the target first and then on its parents. No launch
        /// starts for dead targets or targets without a dynamic body. It is also skipped when the
        /// knockback factor is 0.01 or less, or when the target is execution-blacklisted.
        /// </summary>
        void LaunchPhantomDiveTarget(
            HealthManager target,
            Vector2 centre,
            float dropHeight)
        {
            Rigidbody2D body = target.GetComponent<Rigidbody2D>();
            if (body == null)
            {
                body = target.GetComponentInParent<Rigidbody2D>();
            }

            float resistanceFactor = GetPhantomDiveKnockbackFactor(target, body);

            float outward = Mathf.Sign(target.TargetPoint.x - centre.x);
            if (outward == 0f)
            {
                outward = hero.cState.facingRight ? 1f : -1f;
            }

            if (target.GetIsDead() || body == null
                || body.bodyType != RigidbodyType2D.Dynamic
                || resistanceFactor <= 0.01f
                || IsExecutionBlacklisted(target))
            {
                return;
            }

            StartCoroutine(ForcePhantomDiveLaunch(
                target, body, outward, resistanceFactor));
        }

        /// <summary>
        /// Returns a factor from 0 to 1 that scales launch speed, lift and wall damage. It is 0
        /// without a dynamic body or when the Recoil freezes in place, and 0.35 when no Recoil is
        /// found. Otherwise it maps the recoil base speed from 5..22 onto 0..1, so 13.5 gives 0.5.
        /// Speeds of 5 or below give 0, and no launch follows.
        /// </summary>
        static float GetPhantomDiveKnockbackFactor(
            HealthManager target,
            Rigidbody2D body)
        {
            if (target == null || body == null
                || body.bodyType != RigidbodyType2D.Dynamic)
            {
                return 0f;
            }

            Recoil recoil = target.GetComponent<Recoil>();
            if (recoil == null)
            {
                recoil = target.GetComponentInParent<Recoil>();
            }
            if (recoil == null)
            {
                return 0.35f;
            }
            if (recoil.FreezeInPlace)
            {
                return 0f;
            }

            // Map the target's native recoil speed onto the launch range.
            return Mathf.InverseLerp(5f, 22f, recoil.RecoilSpeedBase);
        }

        /// <summary>
        /// Drives the body's velocity for up to 0.42 seconds of unscaled time. Speed and lift are
        /// interpolated by the resistance factor. The loop stops early when the target dies, is
        /// deactivated, stops being dynamic or is charmed, or after 10.5 units of travel.
        /// </summary>
        IEnumerator ForcePhantomDiveLaunch(
            HealthManager target,
            Rigidbody2D body,
            float outward,
            float resistanceFactor)
        {
            const float duration = 0.42f;
            float speed = Mathf.Lerp(34f, DownDiveMaxFallSpeed,
                resistanceFactor);
            float lift = Mathf.Lerp(1.5f, DownDiveBladeWidth,
                resistanceFactor);
            float elapsed = 0f;
            bool appliedInitialLift = false;
            Vector2 start = body.position;
            Vector2 direction = outward > 0f
                ? Vector2.right : Vector2.left;
            while (elapsed < duration && target != null && body != null
                && !target.GetIsDead() && body.gameObject.activeInHierarchy
                && body.bodyType == RigidbodyType2D.Dynamic
                && !WeaverNeedolinCharm.IsCharmed(target))
            {
                elapsed += Time.unscaledDeltaTime;
                // Sweep against level geometry before applying the next frame's
                // movement. A plain rigid-body force can otherwise drive a
                // small enemy through a wall and out of the side of a level.
                float rayLength = Mathf.Max(0.9f,
                    speed * Time.unscaledDeltaTime + 0.55f);
                bool hitWall = Physics2D.Raycast(
                    body.position + Vector2.up * 0.15f, direction,
                    rayLength, GlideCrestCache.EnvironmentLayerMask).collider != null;
                if (hitWall)
                {
                    ApplyPhantomDiveWallDamage(target, outward,
                        resistanceFactor);
                    // Leaving through yield break skips the final velocity clamp below, so the
                    // body keeps whatever velocity it had after the wall hit.
                    yield break;
                }

                if (Vector2.Distance(start, body.position)
                    > 10.5f)
                {
                    break;
                }

                // The full lift is applied on the first frame only. After that the vertical speed
                // is capped at lift but allowed to fall, so gravity can bring the body down.
                float vertical = appliedInitialLift
                    ? Mathf.Min(body.linearVelocity.y, lift)
                    : lift;
                body.linearVelocity = new Vector2(outward * speed,
                    vertical);
                appliedInitialLift = true;
                yield return null;
            }

            // Launch rather than freeze, then release the live body to its
            // enemy's own gravity so the impact can continue until it meets
            // walls, slopes or terrain instead of hanging in mid-air.
            if (body != null && body.gameObject.activeInHierarchy
                && body.bodyType == RigidbodyType2D.Dynamic)
            {
                // On release, horizontal speed is clamped to ±24 and upward speed is capped at 3.
                body.linearVelocity = new Vector2(
                    Mathf.Clamp(body.linearVelocity.x, -24f, 24f),
                    Mathf.Min(body.linearVelocity.y, 3f));
            }
        }

        /// <summary>
        /// Damage is nail damage × PhantomDiveWallDamage × a factor from 0.45 to 1.35, set by
        /// resistance, rounded with a minimum of 1. Nail damage 4 with factor 0.5 gives 4 ×
        /// PhantomDiveWallDamage × 0.9.
        /// </summary>
        void ApplyPhantomDiveWallDamage(
            HealthManager target,
            float outward,
            float resistanceFactor)
        {
            if (!IsPhantomDiveImpactTargetAvailable(target))
            {
                return;
            }
            int basePlayerDamage = PlayerData.instance != null
                ? PlayerData.instance.nailDamage : 1;
            int damage = Mathf.Max(1, Mathf.RoundToInt(
                basePlayerDamage * PhantomDiveWallDamage
                * Mathf.Lerp(0.45f, 1.35f, resistanceFactor)));
            HitInstance impact = new HitInstance
            {
                Source = hero.gameObject,
                AttackType = AttackTypes.Nail,
                NailElement = NailElements.None,
                DamageDealt = damage,
                Multiplier = 1f,
                IgnoreInvulnerable = true,
                IsHeroDamage = true,
                IsNailTag = true,
                Direction = outward > 0f ? CounterThrowArcDegrees : 0f,
                MagnitudeMultiplier = 0f,
                HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.NeutralLevel2,
                SilkGeneration = HitSilkGeneration.Additional,
                StunDamage = 0f,
            };
            // Same guarded flag as the dive hits, cleared in finally even if Hit throws.
            UnblockableSkillHitInProgress = true;
            IHitResponder.Response response;
            try
            {
                response = target.Hit(impact);
            }
            finally
            {
                UnblockableSkillHitInProgress = false;
            }
            if (response == IHitResponder.Response.DamageEnemy)
            {
                WeaverSilkSkillCast.TryReportSuccessfulEnemyHit(
                    phantomDiveCastGeneration, target, target.TargetPoint);
            }
            WeaverCrestPlugin.ModLog.LogInfo(
                "Phantom dive wall impact: +" + damage + " damage to '"
                + target.gameObject.name + "' (response=" + response + ").");
        }
    }
}
