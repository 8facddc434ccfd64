/*
 * Resolves Weaver slash contact against clash-capable hazards and drives the Phantom Dive skill
 * from aim to landing. TryParryWeaverAttack filters the collider, registers the hazard, then plays
 * the freeze, the parry events, the effects and the sound. For the dive, BeginPhantomDiveAim seeds
 * the shared phantomDiveAim* fields, AdvancePhantomDiveAim moves the aim x each frame within scene
 * bounds and stops at walls, and ProbePhantomDiveAim turns an x into a landing point by scanning
 * down from that column's ceiling. DescendPhantomDiveUntilSurface then falls to the first real
 * surface, fills the phantomDiveLanding* fields and drags collected victims down in step with the
 * hero. Target picking scores enemies by distance, with a penalty for being on the side she is not
 * facing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using GlobalEnums;
using HarmonyLib;
using InControl;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UObject = UnityEngine.Object;
using Log = UnityEngine.Debug;

// ============================================================
// WEAVER CREST — COMBAT CORE
// ============================================================

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>One-way slash parry against clashable hazards; enemy projectiles are left alone.
        /// Never charms, redirects, or steals the attack.</summary>
        private bool TryParryWeaverAttack(Collider2D collider, Vector2 contactOrigin)
        {
            // Rejects a missing hero, a disabled or inactive collider, or a source charmed by the
            // needolin charm, so the caller treats the contact as no parry.
            if (hero == null || collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
                return false;
            // A bullet or breakable projectile anywhere up the parent chain is left alone, even if
            // it also carries a clashable DamageHero.
            if (collider.GetComponentInParent<EnemyBullet>() != null || collider.GetComponentInParent<IBreakableProjectile>() != null)
                return false;

            // Only an active, enabled DamageHero with canClashTink set can be parried.
            var damageHero = collider.GetComponentInParent<DamageHero>();
            if (damageHero == null || !damageHero.canClashTink || !damageHero.isActiveAndEnabled)
                return false;

            // When Register returns false, the contact still counts as handled (true), but the
            // confirm, freeze, events, effects and log are all skipped.
            var parry = WeaverParriedAttackRegistry.Register(damageHero);
            if (!parry) return true;

            // Confirm on contact, not only on the rare broadcast of vanilla resolution.
            if (weaverParrySlash != null && weaverParryProfile == WeaverAttackProfile.Light)
                moveController.ConfirmNormalHit();

            // The effects play at the point on the hazard collider nearest the slash origin, not
            // at the hazard's pivot.
            Vector3 effect = collider.ClosestPoint(contactOrigin);
            // The hit freeze is rate-limited in unscaled time. A freeze at t=10.0 blocks the next
            // until 10.2. It is also skipped while the hero's parry invulnerability timer runs or
            // when the hazard opts out with noClashFreeze.
            if (!damageHero.noClashFreeze && hero.parryInvulnTimer < Mathf.Epsilon && Time.unscaledTime >= nextWeaverClashFreezeAt)
            {
                nextWeaverClashFreezeAt = Time.unscaledTime + 0.2f;
                GameManager.instance.FreezeMoment(FreezeMomentTypes.DownStrikeObject);
            }
            hero.NailParry();
            // PARRIED goes to the hazard and also to its direct parent, so a state machine on
            // either object can react.
            FSMUtility.SendEventToGameObject(damageHero.gameObject, "PARRIED", false);
            var hazardParent = damageHero.transform.parent;
            if (hazardParent != null) FSMUtility.SendEventToGameObject(hazardParent.gameObject, "PARRIED", false);
            EnsureAirSpinFeedbackPrefabs();
            // Prefers the parry effect and falls back to the clash effect. If neither prefab
            // loaded, no visual spawns but the parry still completes.
            GameObject clashEffect = airSpinParryFxPrefab != null ? airSpinParryFxPrefab : airSpinClashFxPrefab;
            if (clashEffect != null)
            {
                clashEffect.Spawn(effect, Quaternion.identity);
            }
            // Any exception from the sound spawn is swallowed so the log and the true result still
            // happen.
            try
            {
                GlobalSettings.Effects.NailClashParrySound.SpawnAndPlayOneShot(effect, null);
            }
            catch (Exception) { }

            WeaverCrestPlugin.ModLog.LogInfo($"Weaver slash parried attack '{damageHero.gameObject.name}'.");
            return true;
        }

        private void ResetWeaverParryState()
        {
            // Clears the active parry slash, the profile, the charged-whip probe window and the
            // registry together, so no registration outlives the parry state it belongs to.
            weaverParrySlash = null;
            weaverParryProfile = WeaverAttackProfile.None;
            chargedWhipParryProbeUntil = 0f;
            WeaverParriedAttackRegistry.Clear();
        }

        private void BeginPhantomDiveAim(Vector2 start)
        {
            // Velocity and the once-per-session wall log flag reset for each new aim.
            phantomDiveAimVelocity = 0f;
            phantomDiveAimBlockLogged = false;
            var scene = GameManager.instance;
            // With a scene wider than 1 unit, the aim stays 0.5 inside each edge: a width of 40
            // gives [0.5, 39.5]. Otherwise x is unbounded.
            bool hasScene = scene != null && scene.sceneWidth > 1f;
            phantomDiveAimMinX = hasScene ? 0.5f : float.NegativeInfinity;
            phantomDiveAimMaxX = hasScene ? scene.sceneWidth - 0.5f : float.PositiveInfinity;

            const int terrainMask = GlideCrestCache.EnvironmentLayerMask;
            // Finds the nearest terrain above the start. The default scan height sits just under
            // that ceiling, or above the camera view when the column is open sky.
            var ceiling = Physics2D.Raycast(start, Vector2.up, float.PositiveInfinity, terrainMask);
            phantomDiveAimScanY = ceiling.collider != null
                ? ceiling.point.y - CrossSlashSkillCaptureScanInterval
                : GetPhantomDiveOffscreenY(start.y);
            // Later column scans cast from this height, so every x is measured from the dive's
            // starting altitude.
            phantomDiveAimReferenceY = start.y;
            phantomDiveLandingBounce = false;
        }

        /// <summary>If the column start is inside a solid, climb out of that volume first,
        /// then return the bottom of the true ceiling above it.</summary>
        private float GetPhantomDiveColumnScanY(float x)
        {
            const int terrainMask = GlideCrestCache.EnvironmentLayerMask;
            var origin = new Vector2(x, phantomDiveAimReferenceY);
            // Steps up 0.5 units while the origin is inside a solid, at most 24 times (12 units).
            // Past that, it falls back to the scan height taken at aim start. An origin at 1.2
            // inside a block whose top is 2.0 escapes after two steps, at 2.2.
            int escapes = 0;
            while (IsPhantomDiveSolidAt(origin))
            {
                if (++escapes > 24) return phantomDiveAimScanY;
                origin.y += 0.5f;
            }
            // With a ray going up, the hit with the lowest y is the nearest ceiling. Triggers and
            // the hero's own colliders are ignored.
            var hits = Physics2D.RaycastAll(origin, Vector2.up, float.PositiveInfinity, terrainMask);
            float ceilingY = float.PositiveInfinity;
            for (int i = 0; i < hits.Length; i++)
            {
                var collider = hits[i].collider;
                if (collider == null || collider.isTrigger || collider.transform.IsChildOf(hero.transform)) continue;
                if (hits[i].point.y < ceilingY) ceilingY = hits[i].point.y;
            }
            // The result sits just below that ceiling so the later downward scan starts in open
            // air. With no ceiling, it uses the offscreen height.
            return ceilingY < float.PositiveInfinity
                ? ceilingY - CrossSlashSkillCaptureScanInterval
                : GetPhantomDiveOffscreenY(phantomDiveAimReferenceY);
        }

        private bool IsPhantomDiveSolidAt(Vector2 point)
        {
            // A point counts as solid only for a non-trigger environment collider that is not part
            // of the hero.
            var hits = Physics2D.OverlapPointAll(point, GlideCrestCache.EnvironmentLayerMask);
            for (int i = 0; i < hits.Length; i++)
            {
                var collider = hits[i];
                if (collider != null && !collider.isTrigger && !collider.transform.IsChildOf(hero.transform))
                    return true;
            }
            return false;
        }

        private float GetPhantomDiveOffscreenY(float startY)
        {
            // Without a camera, the height is the start plus PhantomDiveSkyHeight. Otherwise it
            // takes the higher of that and 4 units above the top edge of the view, measured at the
            // hero's depth.
            var camera = FindCrossSlashCamera();
            if (camera == null) return startY + PhantomDiveSkyHeight;
            float depth = camera.WorldToViewportPoint(hero.transform.position).z;
            return Mathf.Max(startY + PhantomDiveSkyHeight, camera.ViewportToWorldPoint(new Vector3(0.5f, 1f, depth)).y + 4f);
        }

        /// <summary>Always processes both horizontal keys; at a boundary it clamps to zero instead of reflecting.</summary>
        private float AdvancePhantomDiveAim(float x, float floorY, float dt)
        {
            // Right minus Left gives -1, 0 or 1. Holding both cancels to 0, which brakes the aim.
            float input = 0f;
            if (this.input != null && this.input.inputActions != null)
                input = (this.input.inputActions.Right.IsPressed ? 1f : 0f)
                    - (this.input.inputActions.Left.IsPressed ? 1f : 0f);

            // Velocity approaches the target speed at 65 units per second squared. At dt 0.02 it
            // changes by at most 1.3 per frame, which gives the aim inertia.
            phantomDiveAimVelocity = Mathf.MoveTowards(phantomDiveAimVelocity, input * SilkBulletDefaultVolleyRange, 65f * dt);
            float clamped = Mathf.Clamp(x + phantomDiveAimVelocity * dt, phantomDiveAimMinX, phantomDiveAimMaxX);
            // The wall test runs only when the aim actually moves. A blocked step keeps the old x
            // and kills the velocity.
            if (clamped != x && IsPhantomDiveAimWallBetween(x, clamped, floorY))
            {
                clamped = x;
                phantomDiveAimVelocity = 0f;
            }
            // Reaching a bound zeroes the velocity so held input does not build speed against the
            // edge.
            if (clamped == phantomDiveAimMinX || clamped == phantomDiveAimMaxX)
                phantomDiveAimVelocity = 0f;
            return clamped;
        }

        /// <summary>Sample the span between floor and scanned ceiling, not a one-pixel floor line. The aim is blocked
        /// only when every sample hits a wall, so a gap anywhere in that span lets it through.</summary>
        private bool IsPhantomDiveAimWallBetween(float from, float to, float floorY)
        {
            // Samples run from 0.5 above the floor to 0.3 below the scanned ceiling, every 0.75
            // units, capped at 48. A floor of 0 and a ceiling of 6.3 give the span 0.5..6.0,
            // ceil(7.33)+1 = 9 samples.
            const float sampleSpacing = 0.75f;
            const int terrainMask = GlideCrestCache.EnvironmentLayerMask;
            float bottom = floorY + 0.5f;
            float top = phantomDiveAimScanY - 0.3f;
            if (top < bottom) top = bottom;
            int count = Mathf.Clamp(Mathf.CeilToInt((top - bottom) / sampleSpacing) + 1, 1, 48);

            for (int i = 0; i < count; i++)
            {
                // A single sample uses the bottom. Otherwise the samples are evenly spaced and
                // include both ends.
                float y = count == 1 ? bottom : Mathf.Lerp(bottom, top, i / (float)(count - 1));
                var directHit = Physics2D.Linecast(new Vector2(from, y), new Vector2(to, y), terrainMask);
                // A miss, or a hit whose normal is mostly vertical (a slope or floor), at any one
                // height means passage exists, so the aim is not blocked.
                if (directHit.collider == null || Mathf.Abs(directHit.normal.x) <= 0.5f) return false;
            }
            // The block is logged only once per aim session; BeginPhantomDiveAim re-arms it.
            if (!phantomDiveAimBlockLogged)
            {
                phantomDiveAimBlockLogged = true;
                WeaverCrestPlugin.ModLog.LogInfo($"Phantom dive aim stopped by a wall at x={from:0.00} (floor {floorY:0.00}, ceiling {phantomDiveAimScanY:0.00}).");
            }
            return true;
        }

        private bool FindPhantomDiveSurface(Vector2 origin, float distance, out RaycastHit2D surface)
        {
            surface = default;
            // Triggers are switched on only for this cast, so water regions and hazard triggers
            // are seen. The finally block restores the global setting even if the raycast throws.
            bool oldQueryTriggers = Physics2D.queriesHitTriggers;
            RaycastHit2D[] hits;
            try
            {
                Physics2D.queriesHitTriggers = true;
                hits = Physics2D.RaycastAll(origin, Vector2.down, distance);
            }
            finally
            {
                Physics2D.queriesHitTriggers = oldQueryTriggers;
            }
            // Keeps the nearest hit that is solid environment terrain, surface water or a bounce
            // hazard. Terrain with normal.y below 0.2, such as walls and undersides, is skipped,
            // but water and hazards are accepted at any normal.
            float best = float.PositiveInfinity;
            for (int i = 0; i < hits.Length; i++)
            {
                var collider = hits[i].collider;
                if (collider == null || collider.transform.IsChildOf(hero.transform)) continue;
                var trapHazard = collider.GetComponentInParent<DamageHero>();
                // Landing uses the real level volume. Do not stop at triggers/dust shadows on the way down.
                bool terrain = !collider.isTrigger && ((1 << collider.gameObject.layer) & GlideCrestCache.EnvironmentLayerMask) != 0;
                bool water = collider.GetComponent<SurfaceWaterRegion>() != null;
                if (!terrain && !water && !IsAirSpinBounceHazard(trapHazard)) continue;
                if (hits[i].distance >= best || (terrain && hits[i].normal.y < 0.2f)) continue;
                best = hits[i].distance;
                surface = hits[i];
            }
            return surface.collider != null;
        }

        private Vector2 ProbePhantomDiveAim(float x, Vector2 start)
        {
            // Scans down from the column's ceiling with no length limit and places the root one
            // clearance above the surface. If nothing is found, it keeps the start height at the
            // new x.
            if (FindPhantomDiveSurface(new Vector2(x, GetPhantomDiveColumnScanY(x)), float.PositiveInfinity, out var surface))
                return surface.point + Vector2.up * GetPhantomDiveRootClearance();
            return new Vector2(x, start.y);
        }

        private void UpdatePhantomDiveLight(Vector2 aim)
        {
            // Move the hero light and its vignette to the aim point.
            if (hero != null && hero.heroLight != null)
            {
                Transform heroLightTransform = hero.heroLight.gameObject.transform;
                heroLightTransform.position = new Vector3(aim.x, aim.y, heroLightTransform.position.z);
                // The vignette is a private HeroLight field, read by reflection on each call. A
                // missing field or a null value just leaves the vignette in place.
                var vignetteField = AccessTools.Field(typeof(HeroLight), "vignette");
                var vignette = vignetteField != null ? vignetteField.GetValue(hero.heroLight) as Transform : null;
                if (vignette != null)
                    vignette.position = new Vector3(aim.x, aim.y, vignette.position.z);
            }
        }

        private IEnumerator DescendPhantomDiveUntilSurface(Vector2 from, List<PhantomDiveDragVictim> victims)
        {
            // The fall ends on contact, after 4 seconds of unscaled time, when the dive stops,
            // when the hero is gone, or when the combat scene generation changes. Only the contact
            // path marks a landing as found.
            EndSprintBodyProxy();
            tk2dSprite sprite = ResolveSprintHeroSprite();

            var current = from;
            float speed = 50f;
            // The probed landing is used only to scale drag progress. The actual stop comes from
            // per-frame contact checks.
            var intendedLanding = ProbePhantomDiveAim(from.x, from);
            float columnScanY = GetPhantomDiveColumnScanY(from.x);
            int generation = combatSceneGeneration;
            float elapsed = 0f;
            phantomDiveLandingFound = false;
            phantomDiveLandingWater = false;
            phantomDiveLandingPoint = from;

            // Fall until a surface is hit, the dive ends, or the scene changes.
            while (hero != null && phantomDiveActive && generation == combatSceneGeneration)
            {
                if (elapsed >= 4f)
                {
                    // On timeout the current mid-air position becomes the landing point, and
                    // phantomDiveLandingFound stays false.
                    phantomDiveLandingPoint = current;
                    WeaverCrestPlugin.ModLog.LogWarning($"Phantom dive found no surface below x={current.x:0.00} after 4s; releasing her mid-air.");
                    break;
                }
                elapsed += Time.unscaledDeltaTime;
                // Each step's dt is capped, so a long frame cannot jump far through geometry.
                // Speed starts at 50, gains 240 per second and tops out at 100. At dt 0.016 it
                // rises from 50 to 53.84.
                float dt = Mathf.Min(Time.unscaledDeltaTime, CrossSlashSkillCaptureScanInterval);
                speed = Mathf.Min(100f, speed + 240f * dt);
                float nextY = current.y - speed * dt;
                RaycastHit2D surface = default;
                // Use only the investigated terrain below both source and nextY. Wider landing probes can discover a higher slope/wall that the body would reach first.
                float scanY = Mathf.Min(current.y, columnScanY);
                // Contact is tested once the next position reaches the column's scan height. The
                // ray starts at the lower of the current y and that height and covers the step
                // plus the root clearance. For current 10, scan height 12 and next 9.2, it starts
                // at 10 with length 0.8 plus the clearance.
                bool contact = nextY <= columnScanY
                    && FindPhantomDiveSurface(new Vector2(current.x, scanY), Mathf.Max(0f, scanY - nextY) + GetPhantomDiveRootClearance(), out surface);
                if (contact)
                {
                    // Snaps the root onto the surface and records whether it landed in water or on
                    // a bounce hazard before finishing the victims' drag.
                    current = surface.point + Vector2.up * GetPhantomDiveRootClearance();
                    phantomDiveLandingPoint = current;
                    phantomDiveLandingFound = true;
                    phantomDiveLandingWater = surface.collider.GetComponent<SurfaceWaterRegion>() != null;
                    phantomDiveLandingBounce = IsAirSpinBounceHazard(surface.collider.GetComponentInParent<DamageHero>());
                    SetCrossSlashHeroPosition(current, hero.cState.facingRight);
                    DragPhantomDiveVictims(victims, 1f);
                    break;
                }
                current.y = nextY;
                SetCrossSlashHeroPosition(current, hero.cState.facingRight);
                // Drag progress is the fraction of the probed drop covered so far: from 20 to an
                // intended 10, at 15 it is 0.5. The 0.1 floor avoids dividing by zero when the
                // probed landing is not below the start.
                DragPhantomDiveVictims(victims, Mathf.Clamp01((from.y - current.y) / Mathf.Max(0.1f, from.y - intendedLanding.y)));
                SpawnPhantomDiveDescentTrail(sprite, current, 0.5f);
                MaintainPhantomDiveProtection();
                yield return null;
            }
        }

        /// <summary>Restore the held body simulation and reattach the real hero light.</summary>
        private void RestorePhantomDiveTravelState()
        {
            // The simulated flag is restored only if it was held; both flags clear either way so a
            // second call does nothing.
            if (phantomDiveBodySimulationHeld && heroBody != null)
                heroBody.simulated = phantomDiveBodyWasSimulated;
            phantomDiveBodySimulationHeld = false;

            if (phantomDiveLightDetached && hero != null)
                hero.ReattachHeroLight();
            phantomDiveLightDetached = false;
        }

        internal bool IsPhantomDiveActive() => phantomDiveActive;

        internal bool HasTrueSkillInvulnerability()
        {
            // True while any skill invulnerability phase or any unscaled-time window is active.
            return (crossSlashSkillActive && crossSlashInvulnerablePhase) || phantomDiveProtectionActive
                || counterGuardActive || heartGrabActive || HasBlinkInvulnerability()
                || Time.unscaledTime < counterRecoveryInvulnerabilityUntil
                || (sprintSustainPostRetreatProtectionActive && Time.unscaledTime < sprintSustainPostRetreatProtectionUntil)
                || HasDashCollisionInvulnerability() || HasWeaverBackstepInvulnerability()
                || Time.unscaledTime < phantomDiveTrueInvulnerabilityUntil;
        }

        internal bool ShouldBlockControlLossDuringSkillInvulnerability()
        {
            // Control loss is blocked only while an action skill is running, true invulnerability
            // holds, and no scripted control change is allowed.
            return !scriptedSkillControlChangeAllowed && HasTrueSkillInvulnerability()
                && (crossSlashSkillActive || phantomDiveActive || counterGuardActive || heartGrabActive
                    || blinkActive || sprintExecActive || downDiveActive);
        }

        internal void TryStartPhantomDiveSkill(ToolItem tool, AttackToolBinding binding, bool isAutoThrow)
        {
            // Tools that are not the Phantom Dive skill are ignored without reporting failure.
            if (!WeaverPhantomDiveSkill.IsPhantomDiveSkill(tool)) return;
            // Any conflicting action fails the binding. Link time is allowed only while the Weaver
            // time skill is casting.
            if (!IsWeaverEquipped() || phantomDiveActive || crossSlashSkillActive || sprintExecActive || executionActive
                || (linkTimeActive && !weaverTimeSkillCasting) || airSpinActive || downDiveActive || counterGuardActive || brutalSmashActive)
            {
                ToolItemManager.ReportBoundAttackToolFailed(binding);
                return;
            }

            var data = PlayerData.instance;
            // Missing player data, or silk below the skill cost, fails and sends the not-enough
            // event before any silk is taken.
            if (data == null || data.silk < data.SilkSkillCost)
            {
                ToolItemManager.ReportBoundAttackToolFailed(binding);
                EventRegister.SendEvent(EventRegisterEvents.BindFailedNotEnough);
                return;
            }

            // Silk is paid first, then the cast generation is recorded, then the binding is
            // reported used, and only then does the skill coroutine start, with its handle kept in
            // phantomDiveRoutine.
            hero.TakeSilk(data.SilkSkillCost);
            phantomDiveCastGeneration = WeaverSilkSkillCast.BeginSilkSkillCast("Phantom Dive", tool);
            ToolItemManager.ReportBoundAttackToolUsed(binding);
            ToolItemManager.ReportBoundAttackToolUpdated(binding);
            phantomDiveRoutine = StartCoroutine(PlayPhantomDiveSkill());
        }

        private IEnumerator ReturnPhantomDiveToCastPosition(Vector2 from, Vector2 to)
        {
            const float duration = 0.24f;
            float elapsed = 0f;
            // Smoothstep eases over 0.24 seconds of unscaled time. Protection is kept up on each
            // frame, and the exact end point is set after the loop.
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                float eased = Mathf.SmoothStep(0f, 1f, t);
                SetCrossSlashHeroPosition(Vector2.Lerp(from, to, eased), hero.cState.facingRight);
                MaintainPhantomDiveProtection();
                yield return null;
            }
            SetCrossSlashHeroPosition(to, hero.cState.facingRight);
        }

        private IEnumerator MovePhantomDiveHero(Vector2 from, Vector2 to, float duration, bool accelerating)
        {
            // Passes a null victim list, which DragPhantomDiveVictims ignores.
            return MovePhantomDiveHero(from, to, duration, accelerating, null);
        }

        private IEnumerator MovePhantomDiveDescent(Vector2 from, Vector2 to, float duration, List<PhantomDiveDragVictim> dragVictims)
        {
            EndSprintBodyProxy();
            tk2dSprite bodySprite = ResolveSprintHeroSprite();
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // Squared time gives an ease-in drop. Victims follow the same eased fraction, but
                // the trail uses raw time for its alpha.
                float easingT = t * t;
                var current = Vector2.Lerp(from, to, easingT);
                SetCrossSlashHeroPosition(current, hero.cState.facingRight);
                DragPhantomDiveVictims(dragVictims, easingT);
                SpawnPhantomDiveDescentTrail(bodySprite, current, t);
                MaintainPhantomDiveProtection();
                yield return null;
            }
            SetCrossSlashHeroPosition(to, hero.cState.facingRight);
            DragPhantomDiveVictims(dragVictims, 1f);
        }

        private void SpawnPhantomDiveDescentTrail(tk2dSprite source, Vector2 heroPosition, float descentProgress)
        {
            if (source == null || source.Collection == null) return;
            var sourceRenderer = source.GetComponent<Renderer>();
            // Spawns AllOutRushPassCount afterimages per call, each tracked in
            // sprintMotionBlurObjects and faded by its own coroutine. The fall loop calls this
            // every frame.
            for (int trail = 0; trail < AllOutRushPassCount; trail++)
            {
                // Follow the real mass trailing behind the native sprite, not a synthetic strike silhouette.
                float echoProgress = ((trail + 1f) / SilkBulletDefaultVolleyRange);
                float bodyOffsetY = Mathf.Lerp(0.08f, 9f, echoProgress);
                var afterimageRoot = new GameObject("Weaver Phantom Descent Body Trail");
                sprintMotionBlurObjects.Add(afterimageRoot);
                afterimageRoot.transform.position = heroPosition + Vector2.up * bodyOffsetY;
                afterimageRoot.transform.rotation = source.transform.rotation;
                Vector3 sourceScale = source.transform.lossyScale;
                float horizontalFalloff = Mathf.Lerp(0.98f, 0.08f, echoProgress);
                afterimageRoot.transform.localScale = new Vector3(
                    sourceScale.x * horizontalFalloff,
                    sourceScale.y * Mathf.Lerp(CounterThrustScale, 1.28f, echoProgress),
                    sourceScale.z);
                var afterimage = afterimageRoot.AddComponent<tk2dSprite>();
                CopySprintBodySpriteFrame(source, afterimage);
                var color = source.color;
                color.a = Mathf.Lerp(1f, CounterGuardWindow, echoProgress)
                    * Mathf.Lerp(0.9f, 1f, descentProgress);
                afterimage.color = color;
                // Each echo gets its own render offset, -1 minus its index.
                SyncSprintVisualRenderer(afterimageRoot.GetComponent<Renderer>(), sourceRenderer, -1 - trail);
                StartCoroutine(FadePhantomDiveDescentTrail(afterimageRoot, afterimage, color.a));
            }
        }

        private IEnumerator MovePhantomDiveHero(Vector2 from, Vector2 to, float duration, bool accelerating, List<PhantomDiveDragVictim> dragVictims)
        {
            EndSprintBodyProxy();
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // Accelerating moves use t squared; the others use smoothstep. Victims are dragged
                // by the same eased fraction.
                float moveT = accelerating ? t * t : Mathf.SmoothStep(0f, 1f, t);
                var current = Vector2.Lerp(from, to, moveT);
                SetCrossSlashHeroPosition(current, hero.cState.facingRight);
                DragPhantomDiveVictims(dragVictims, moveT);
                MaintainPhantomDiveProtection();
                yield return null;
            }
            SetCrossSlashHeroPosition(to, hero.cState.facingRight);
            DragPhantomDiveVictims(dragVictims, 1f);
        }

        private void PlayPhantomDiveRiseAnimation(tk2dSpriteAnimator bodyAnimator)
        {
            // Looks up the first available clip in the listed order and caches it. If none exist,
            // the cache stays null, so the lookup and the log repeat on every call.
            if (bodyAnimator != null && phantomDiveRiseClip == null)
            {
                string[] names = { "Super Jump Loop", "Super Jump Jump Antic", "Super Jump Throw", "Jump Full", "Jump" };
                for (int i = 0; i < names.Length && phantomDiveRiseClip == null; i++)
                    phantomDiveRiseClip = bodyAnimator.GetClipByName(names[i]);
                WeaverCrestPlugin.ModLog.LogInfo($"Phantom dive rise clip='{(phantomDiveRiseClip != null ? phantomDiveRiseClip.name : "unavailable")}'.");
            }
            if (bodyAnimator != null && phantomDiveRiseClip != null)
            {
                bodyAnimator.Play(phantomDiveRiseClip);
                return;
            }
            // Used when there is no body animator or no clip was found.
            hero.AnimCtrl.PlayClipForced("Jump Full");
        }

        private List<PhantomDiveDragVictim> CollectPhantomDiveDragVictims(Vector2 groundPoint)
        {
            var victims = new List<PhantomDiveDragVictim>();
            float rootClearance = GetPhantomDiveRootClearance();
            // feetY is the ground level of the hero's feet. The search box is centered 6 units
            // above it: ground 5 with clearance 1 gives feet 4 and a box center at 10.
            float feetY = groundPoint.y - rootClearance;
            Vector2 center = groundPoint + new Vector2(0f, 6f - rootClearance);
            Vector2 size = new Vector2(PhantomDiveImpactWidth, PhantomDiveImpactHeight);
            var hits = WeaverAttackQueries.OverlapBoxAll(center, size, 0f, Physics2D.DefaultRaycastLayers);
            // Targets are deduplicated by instance id, since one enemy can own several colliders.
            var seen = new HashSet<int>();
            // GetMask returns 0 when no Terrain layer exists; the per-victim ground raycast is
            // then skipped.
            int terrainMask = LayerMask.GetMask("Terrain");
            for (int i = 0; i < hits.Length; i++)
            {
                var collider = hits[i];
                if (collider == null || !collider.enabled || !IsAirSpinHittableLayer(collider.gameObject)
                    || !TryGetWeaverAttackTarget(collider, out var target) || !IsWeaverAttackTargetEligible(target)
                    || !seen.Add(target.GetInstanceID()) || IsExecutionBlacklisted(target))
                    continue;
                var body = target.GetComponent<Rigidbody2D>();
                if (body == null) body = target.GetComponentInParent<Rigidbody2D>();
                // Only dynamic rigidbodies can be dragged, because their position is written
                // directly each frame.
                if (body == null || body.bodyType != RigidbodyType2D.Dynamic) continue;
                float targetBottomExtent = ComputeCrossSlashBottomExtent(target);
                // A victim lands at the hero's feet level, or on Terrain found within 30 units
                // below it, raised by its own bottom extent.
                float targetLandingY = feetY + targetBottomExtent;
                if (terrainMask != 0)
                {
                    var groundHit = Physics2D.Raycast(body.position, Vector2.down, 30f, terrainMask);
                    if (groundHit.collider != null)
                        targetLandingY = groundHit.point.y + targetBottomExtent;
                }
                float fallHeight = body.position.y - targetLandingY;
                // Victims too close to their landing to fall at least PhantomDiveMinDragHeight are
                // left out.
                if (fallHeight < PhantomDiveMinDragHeight) continue;
                victims.Add(new PhantomDiveDragVictim
                {
                    Target = target,
                    Body = body,
                    StartPosition = body.position,
                    LandingY = targetLandingY,
                    DropHeight = fallHeight
                });
            }
            return victims;
        }

        private void DragPhantomDiveVictims(List<PhantomDiveDragVictim> victims, float t)
        {
            if (victims == null) return;
            for (int i = 0; i < victims.Count; i++)
            {
                var victim = victims[i];
                // Dead, inactive, non-dynamic or charmed victims are skipped each frame but stay
                // in the list.
                if (victim.Target == null || victim.Target.GetIsDead() || victim.Body == null
                    || !victim.Body.gameObject.activeInHierarchy || victim.Body.bodyType != RigidbodyType2D.Dynamic
                    || WeaverNeedolinCharm.IsCharmed(victim.Target)) continue;
                // The victim is pulled down only, never up. With start 10, landing 2 and t 0.5 the
                // target y is 6, and a body already at 5 stays at 5. Its velocity is zeroed so
                // physics does not fight the position.
                float y = Mathf.Lerp(victim.StartPosition.y, victim.LandingY, t);
                victim.Body.linearVelocity = Vector2.zero;
                victim.Body.position = new Vector2(victim.Body.position.x, Mathf.Min(victim.Body.position.y, y));
            }
        }

        private HealthManager FindPhantomDiveTarget(Vector2 heroPosition)
        {
            HealthManager best = null;
            float bestScore = float.MaxValue;
            float facing = hero.cState.facingRight ? 1f : -1f;
            var seen = new HashSet<int>();

            // Colliders in range are scored first without a renderer check. The seen set stops any
            // target from being scored twice.
            var hits = Physics2D.OverlapCircleAll(heroPosition, PhantomDiveTargetRange);
            for (int i = 0; i < hits.Length; i++)
            {
                var collider = hits[i];
                if (collider == null || !collider.enabled || !IsAirSpinHittableLayer(collider.gameObject)
                    || !TryGetWeaverAttackTarget(collider, out var target) || !seen.Add(target.GetInstanceID()))
                    continue;
                ScorePhantomDiveTarget(target, heroPosition, facing, false, ref best, ref bestScore);
            }

            // Also consider enemies the overlap missed, but only those with a visible renderer.
            foreach (var health in Resources.FindObjectsOfTypeAll<HealthManager>())
            {
                if (health == null || !seen.Add(health.GetInstanceID())) continue;
                ScorePhantomDiveTarget(health, heroPosition, facing, true, ref best, ref bestScore);
            }

            return best;
        }

        private void ScorePhantomDiveTarget(
            HealthManager target, Vector2 heroPosition, float facing,
            bool requireRenderer, ref HealthManager best, ref float bestScore)
        {
            if (!IsPhantomDiveTargetSelectable(target, requireRenderer)) return;
            var point = (Vector2)target.TargetPoint;
            float distance = Vector2.Distance(heroPosition, point);
            if (distance > PhantomDiveTargetRange || !IsPhantomDiveTargetNearView(target, point)) return;
            // Targets behind her are still allowed, but those on the side she faces are preferred.
            float sidePenalty = Mathf.Sign(point.x - heroPosition.x) != facing ? 4f : 0f;
            float score = distance + sidePenalty;
            // Ties keep the target scored first.
            if (score >= bestScore) return;
            bestScore = score;
            best = target;
        }

        private bool IsPhantomDiveTargetSelectable(HealthManager target, bool requireRenderer)
        {
            if (!IsWeaverAttackTargetEligible(target) || !HasActiveNativeEnemyHurtbox(target)) return false;
            if (!requireRenderer) return true;
            // Passing false skips inactive children, so only renderers on active objects count.
            var renderers = target.GetComponentsInChildren<Renderer>(false);
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null && renderers[i].enabled) return true;
            return false;
        }

        /// <summary>
        /// A tracked target needs only eligibility; the hurtbox and renderer checks apply only when
        /// selecting a new target.
        /// </summary>
        private bool IsPhantomDiveTrackedTargetValid(HealthManager target) => IsWeaverAttackTargetEligible(target);
    }
}
