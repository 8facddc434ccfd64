/*
 * Holds enemies caught by the cross-slash skill in place, strikes them, and shields the hero while
 * the skill runs. CaptureCrossSlashVictim records each enemy once in crossSlashVictims, along with
 * what it changes: gravity, contact damagers, ignored collider pairs and a paused animator. The
 * Hold methods then pin the held, non-blacklisted victims relative to a moving centre on every
 * call. ApplyCrossSlashSkillHits deals non-lethal passes and a final slam, and slam hits that
 * would kill are queued for a coroutine that lands them a few physics steps later.
 * MaintainCrossSlashProtection, called repeatedly, keeps the hero undamageable, ignores nearby
 * hazard colliders with their prior states recorded, and cancels the skill on a watchdog timeout
 * or hero death; a separate versioned coroutine adds a short invulnerable window afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GlobalEnums;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// If this target was already captured, its existing record is returned, so repeated scans
        /// never stack a second set of gravity, damager or collision changes on one enemy.
        /// </summary>
        private CrossSlashVictim CaptureCrossSlashVictim(HealthManager target)
        {
            CrossSlashVictim existing = FindCrossSlashVictim(target);
            if (existing != null)
                return existing;

            CrossSlashVictim victim = new CrossSlashVictim();
            victim.Target = target;
            // A blacklisted target is still recorded and still struck by the hit passes, but none
            // of the physics, contact-damage, collision, control or animation changes below are
            // applied to it.
            victim.Blacklisted = IsExecutionBlacklisted(target);
            // The rigidbody may sit on a parent object. When one is found, its GameObject becomes
            // the root that gets moved; otherwise the target's own object is the root.
            victim.Body = target.GetComponent<Rigidbody2D>();
            if (victim.Body == null)
                victim.Body = target.GetComponentInParent<Rigidbody2D>();
            victim.Root = victim.Body != null
                ? victim.Body.gameObject
                : target.gameObject;
            // RootOffset lets the hold methods place the root so that the target point lands on
            // the hold centre. For example, a root at (2, 1) and a target point at (2, 1.5) give
            // an offset of (0, -0.5), so holding at (10, 4) puts the root at (10, 3.5) and the
            // target point back at (10, 4).
            victim.RootOffset = victim.Root.transform.position - target.TargetPoint;
            victim.BottomExtent = ComputeCrossSlashBottomExtent(target);
            // Capture the renderer's own top edge, not just the physics colliders'.
            victim.TopExtent = ComputeCrossSlashTopExtent(target);

            if (victim.Body != null && !victim.Blacklisted)
            {
                // The original gravity scale is kept in Gravity before it is zeroed. Together with
                // the cleared velocity, this stops the body from falling between hold calls.
                victim.Gravity = victim.Body.gravityScale;
                victim.Body.gravityScale = 0f;
                victim.Body.linearVelocity = Vector2.zero;
            }
            if (!victim.Blacklisted)
            {
                DisableCrossSlashContactDamage(victim);
                IgnoreCrossSlashCollisions(victim);
                victim.Control = WeaverEnemyControlLease.Capture(target, victim.Root);
                BeginCrossSlashVictimDeathAnimation(victim);
            }
            crossSlashVictims.Add(victim);
            WeaverCrestPlugin.ModLog.LogInfo("Cross slash captured '" + target.gameObject.name +
                "' (blacklisted=" + victim.Blacklisted + ").");
            return victim;
        }

        /// <summary>
        /// Linear search by reference over the captured list; returns null when the target has not
        /// been captured.
        /// </summary>
        private CrossSlashVictim FindCrossSlashVictim(HealthManager target)
        {
            for (int i = 0; i < crossSlashVictims.Count; i++)
            {
                if (crossSlashVictims[i].Target == target)
                    return crossSlashVictims[i];
            }
            return null;
        }

        private void HoldCrossSlashVictims(Vector2 centre)
        {
            for (int i = crossSlashVictims.Count - 1; i >= 0; i--)
            {
                CrossSlashVictim victim = crossSlashVictims[i];
                // Victims whose target fails IsExecutionTargetAvailable, and blacklisted victims,
                // are skipped but stay in the list.
                if (victim == null || !IsExecutionTargetAvailable(victim.Target) || victim.Blacklisted)
                    continue;

                // Both the rigidbody and the transform are written so they agree within the same
                // frame, and velocity is cleared so physics does not carry the victim off before
                // the next call.
                Vector3 victimPosition = (Vector3)centre + victim.RootOffset;
                if (victim.Body != null)
                {
                    victim.Body.linearVelocity = Vector2.zero;
                    victim.Body.position = victimPosition;
                }
                if (victim.Root != null)
                    victim.Root.transform.position = victimPosition;
            }
            // Not forced, so the velocity and animation upkeep runs at most once per 0.08 seconds
            // of unscaled time even though this is called every frame.
            MaintainCrossSlashVictimSuppression(false);
        }

        // Hold every victim on the same point, lifted so its bottom edge clears the floor.
        private void HoldCrossSlashVictimsDragged(Vector2 holdCentre, float floorSurfaceY)
        {
            for (int i = crossSlashVictims.Count - 1; i >= 0; i--)
            {
                CrossSlashVictim victim = crossSlashVictims[i];
                if (victim == null || !IsExecutionTargetAvailable(victim.Target) || victim.Blacklisted)
                    continue;

                Vector2 liftedCentre = holdCentre;
                // The lowest allowed centre is the floor, plus the distance from the target point
                // down to the victim's lowest collider, plus a margin of
                // CrossSlashSkillCaptureScanInterval. For example, a floor at 0 and a bottom
                // extent of 1.2 raise a centre at y 0.5 to 1.2 plus that margin, while a higher
                // centre is left alone. Each victim gets its own lift.
                float minCentreY = floorSurfaceY + victim.BottomExtent +
                    CrossSlashSkillCaptureScanInterval;
                if (liftedCentre.y < minCentreY)
                    liftedCentre.y = minCentreY;

                Vector3 victimPosition = (Vector3)liftedCentre + victim.RootOffset;
                if (victim.Body != null)
                {
                    victim.Body.linearVelocity = Vector2.zero;
                    victim.Body.position = victimPosition;
                }
                if (victim.Root != null)
                    victim.Root.transform.position = victimPosition;
            }
            MaintainCrossSlashVictimSuppression(false);
        }

        private void MaintainCrossSlashVictimSuppression(bool force)
        {
            // Does nothing once the skill is no longer active, so hold calls that keep running
            // after release leave victims untouched.
            if (!crossSlashSkillActive)
                return;
            // Without force, work is throttled to one pass per 0.08 seconds of unscaled time.
            // Forced calls from the protection refresh run at once and also push the next
            // throttled pass back.
            if (!force && Time.unscaledTime < nextCrossSlashSuppressionRefresh)
                return;
            nextCrossSlashSuppressionRefresh = Time.unscaledTime + 0.08f;

            for (int i = 0; i < crossSlashVictims.Count; i++)
            {
                CrossSlashVictim victim = crossSlashVictims[i];
                if (victim == null || victim.Blacklisted || !IsExecutionTargetAvailable(victim.Target))
                    continue;

                if (victim.Body != null)
                {
                    victim.Body.linearVelocity = Vector2.zero;
                    victim.Body.angularVelocity = 0f;
                }
                // Re-applied on each pass, so a damager that was re-enabled or given damage again
                // while its victim is held is muted once more.
                EnforceCrossSlashContactDamageMuted(victim);
                MaintainCrossSlashVictimDeathAnimation(victim);
            }
        }

        // Keeps every captured contact damager silenced while the skill runs.
        private static void EnforceCrossSlashContactDamageMuted(CrossSlashVictim victim)
        {
            if (victim == null)
                return;
            for (int i = 0; i < victim.ContactDamage.Count; i++)
            {
                DamageHeroState state = victim.ContactDamage[i];
                if (state == null || state.Component == null)
                    continue;
                // damageDealt is zeroed even on disabled damagers, so the damage stays at zero if
                // the component is enabled later.
                state.Component.damageDealt = 0;
                if (state.Component.enabled)
                    WeaverContactDamageMute.SetEnabled(state.Component, false);
            }
        }

        // Highest point of the victim's solid colliders or renderer, measured above its target point.
        private static float ComputeCrossSlashTopExtent(HealthManager target)
        {
            // Starts below any real height so the first qualifying top replaces it; if it is still
            // float.MinValue afterwards, nothing was found.
            float highestBounds = float.MinValue;
            var colliders = target.GetComponentsInChildren<Collider2D>(false);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider2D col = colliders[i];
                // Only enabled, non-trigger colliders on a layer accepted by
                // IsAirSpinHittableLayer count toward the top.
                if (col == null || !col.enabled || col.isTrigger || !IsAirSpinHittableLayer(col.gameObject))
                    continue;
                float top = col.bounds.max.y;
                if (top > highestBounds)
                    highestBounds = top;
            }
            // The rendered top is float.MinValue when there is no renderer, so it can only raise
            // the result, never lower it.
            float renderedTop = ComputeCrossSlashRenderedTop(target);
            if (renderedTop > highestBounds)
                highestBounds = renderedTop;

            // With no qualifying collider and no renderer, a default extent of 0.6 is used.
            if (highestBounds == float.MinValue)
                return 0.6f;
            // Measured from the target point and clamped between 0.1 and DownDiveBladeWidth. For
            // example, a top at y 7.0 over a target point at y 5.5 gives 1.5 when that lies within
            // the range.
            return Mathf.Clamp(highestBounds - target.TargetPoint.y, 0.1f, DownDiveBladeWidth);
        }

        private static float ComputeCrossSlashRenderedTop(HealthManager target)
        {
            // Looks for a renderer on the target first, then on the object holding a parent
            // rigidbody.
            Renderer renderer = target.GetComponent<Renderer>();
            if (renderer == null)
            {
                Rigidbody2D body = target.GetComponentInParent<Rigidbody2D>();
                if (body != null)
                    renderer = body.GetComponent<Renderer>();
            }
            if (renderer == null)
                return float.MinValue;
            return renderer.bounds.max.y;
        }

        private static float ComputeCrossSlashBottomExtent(HealthManager target)
        {
            // Unlike the top extent, every enabled non-trigger collider counts here, whatever its
            // layer.
            float lowestBounds = float.MaxValue;
            var colliders = target.GetComponentsInChildren<Collider2D>(false);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider2D col = colliders[i];
                if (col == null || !col.enabled || col.isTrigger)
                    continue;
                float bottom = col.bounds.min.y;
                if (bottom < lowestBounds)
                    lowestBounds = bottom;
            }
            if (lowestBounds == float.MaxValue)
                return 0.6f;
            // Distance from the target point down to the lowest collider edge, clamped to 0.1
            // through 6, with 0.6 when no collider was found. For example, a target point at y 5
            // and a lowest edge at 3.8 give 1.2.
            return Mathf.Clamp(target.TargetPoint.y - lowestBounds, 0.1f, 6f);
        }

        private void ApplyCrossSlashSkillHits(int pass, float damageMultiplier, bool finalHit,
            List<CrossSlashPendingFinisher> pendingFinishers)
        {
            // Becomes true when any victim answers Damaged or is queued as a finisher.
            bool anyDamage = false;
            for (int i = crossSlashVictims.Count - 1; i >= 0; i--)
            {
                CrossSlashVictim victim = crossSlashVictims[i];
                // Blacklisted victims are not filtered here, so they take every pass too; only
                // availability is checked.
                if (victim == null || !IsExecutionTargetAvailable(victim.Target))
                    continue;
                if (ApplyCrossSlashSkillHit(victim, pass, damageMultiplier, finalHit, pendingFinishers))
                    anyDamage = true;
            }
            // The hit freeze plays only for intermediate passes that landed damage; the final slam
            // never triggers it.
            if (anyDamage && !finalHit)
                GameManager.instance.FreezeMoment(FreezeMomentTypes.CoreBoomerangHit);
        }

        private bool ApplyCrossSlashSkillHit(CrossSlashVictim victim, int pass, float damageMultiplier,
            bool finalHit, List<CrossSlashPendingFinisher> pendingFinishers)
        {
            HealthManager target = victim.Target;
            // Passes alternate direction; the final slam strikes downward.
            float direction = finalHit ? 270f : (pass % 2 == 0 ? 0f : CounterThrowArcDegrees);
            // The slam blow gains 8% of nail damage per unit of fall.
            float finalHitMultiplier = damageMultiplier;
            // Only the final slam adds the height bonus, scaled by SlamDropHeight; the other
            // passes use damageMultiplier unchanged.
            if (finalHit)
                finalHitMultiplier += CrossSlashSkillHeightDamagePerUnit * victim.SlamDropHeight;
            int damage = GetCrossSlashDamage(finalHitMultiplier);

            HitInstance hit = new HitInstance();
            // Falls back to the hero's object as the hit source when no flurry slash has been
            // resolved.
            hit.Source = flurrySlash != null ? flurrySlash.gameObject : hero.gameObject;
            hit.IsFirstHit = false;
            hit.AttackType = AttackTypes.Nail;
            hit.NailElement = NailElements.None;
            hit.IsUsingNeedleDamageMult = true;
            // The scaling level is one more than the player's nail upgrade count, so 2 upgrades
            // give level 3.
            hit.DamageScalingLevel = PlayerData.instance.nailUpgrades + 1;
            hit.DamageDealt = damage;
            hit.Direction = direction;
            // Only the final slam on a captured victim carries knockback.
            hit.MagnitudeMultiplier = finalHit && !victim.Blacklisted
                ? ChargedWhipEllipseRadiusY : 0f;
            hit.Multiplier = 1f;
            hit.IgnoreInvulnerable = true;
            hit.HitEffectsType = finalHit
                ? EnemyHitEffectsProfile.EffectsTypes.None
                : EnemyHitEffectsProfile.EffectsTypes.Standard;
            // Only the final slam is forced not to count as a weak hit.
            hit.ForceNotWeakHit = finalHit;
            hit.StunDamage = 0f;
            hit.SilkGeneration = HitSilkGeneration.SoulManagerOnly;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;

            // A final slam that would take hp to zero or below is not dealt now. The target is
            // queued with this damage and the method reports success, leaving the kill to the
            // deferred finisher.
            if (finalHit && target.hp <= damage)
            {
                AddCrossSlashPendingFinisher(pendingFinishers, target, damage);
                return true;
            }

            // Intermediate passes are non-lethal, so the target survives until the slam.
            hit.NonLethal = !finalHit;
            // Both flags are raised only for the Hit call and lowered in finally, so an exception
            // inside Hit cannot leave them set.
            ScriptedHeavyHitInProgress = true;
            UnblockableSkillHitInProgress = true;
            IHitResponder.HitResponse response;
            try
            {
                response = target.Hit(hit);
            }
            finally
            {
                UnblockableSkillHitInProgress = false;
                ScriptedHeavyHitInProgress = false;
            }
            IHitResponder.Response result = (IHitResponder.Response)response;
            // Damaging hits are reported against the cast that landed them.
            if (result == IHitResponder.Response.Damaged)
                WeaverSilkSkillCast.TryReportSuccessfulEnemyHit(crossSlashCastGeneration, target, target.TargetPoint);
            // Only the first response per victim is logged, not one line per pass.
            if (!victim.LoggedResponse)
            {
                victim.LoggedResponse = true;
                WeaverCrestPlugin.ModLog.LogInfo("Cross slash hit '" + target.gameObject.name +
                    "' (response=" + result + ", hp=" + target.hp + ").");
            }
            // Only a Damaged response counts as a landed hit; every other response returns false.
            return result == IHitResponder.Response.Damaged;
        }

        private static int GetCrossSlashDamage(float damageMultiplier)
        {
            // Rounds nail damage times the multiplier to the nearest integer, with a floor of 1.
            // For example, nail damage 13 at 0.4 gives 5.2, which rounds to 5, and at 0.05 gives
            // 0.65, which rounds to 1.
            return Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage * damageMultiplier));
        }

        private static void AddCrossSlashPendingFinisher(List<CrossSlashPendingFinisher> pendingFinishers,
            HealthManager target, int damage)
        {
            if (pendingFinishers == null || target == null)
                return;
            // A target already queued keeps a single entry holding the larger of its damages, so
            // several final passes still yield one finisher per target.
            for (int i = 0; i < pendingFinishers.Count; i++)
            {
                if (pendingFinishers[i].Target != target)
                    continue;
                pendingFinishers[i].Damage = Mathf.Max(pendingFinishers[i].Damage, damage);
                return;
            }

            CrossSlashPendingFinisher finisher = new CrossSlashPendingFinisher();
            finisher.Target = target;
            finisher.Damage = damage;
            pendingFinishers.Add(finisher);
        }

        private IEnumerator ApplyCrossSlashPostReleaseFinishersDeferred(List<CrossSlashPendingFinisher> pendingFinishers)
        {
            if (pendingFinishers == null)
                yield break;

            // The finishers land only after two fixed updates and one rendered frame have passed
            // since the coroutine started.
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return null;

            for (int i = 0; i < pendingFinishers.Count; i++)
            {
                CrossSlashPendingFinisher finisher = pendingFinishers[i];
                // Targets that became unavailable during the wait are skipped.
                if (IsExecutionTargetAvailable(finisher.Target))
                    ApplyCrossSlashPostReleaseFinisher(finisher.Target, finisher.Damage);
            }
        }

        private void ApplyCrossSlashPostReleaseFinisher(HealthManager target, int damage)
        {
            HitInstance hit = new HitInstance();
            // Uses the target itself as the source when the hero is gone.
            hit.Source = hero != null ? hero.gameObject : target.gameObject;
            hit.IsFirstHit = false;
            hit.AttackType = AttackTypes.Nail;
            hit.NailElement = NailElements.None;
            hit.IsUsingNeedleDamageMult = true;
            hit.DamageScalingLevel = PlayerData.instance.nailUpgrades + 1;
            hit.DamageDealt = damage;
            hit.Direction = 270f;
            hit.MagnitudeMultiplier = 0f;
            hit.Multiplier = 1f;
            hit.IgnoreInvulnerable = true;
            hit.HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.None;
            hit.SilkGeneration = HitSilkGeneration.SoulManagerOnly;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;
            hit.StunDamage = 0f;
            // Unlike the passes, this hit is lethal and carries no knockback and no hit effects.
            hit.NonLethal = false;

            ScriptedHeavyHitInProgress = true;
            UnblockableSkillHitInProgress = true;
            try
            {
                IHitResponder.Response response = (IHitResponder.Response)target.Hit(hit);
                if (response == IHitResponder.Response.Damaged)
                    WeaverSilkSkillCast.TryReportSuccessfulEnemyHit(crossSlashCastGeneration, target, target.TargetPoint);
                // Every deferred finisher's response is logged, not just the first.
                WeaverCrestPlugin.ModLog.LogInfo("Cross slash deferred finisher '" + target.gameObject.name +
                    "' (response=" + response + ", hp=" + target.hp + ").");
            }
            finally
            {
                UnblockableSkillHitInProgress = false;
                ScriptedHeavyHitInProgress = false;
            }
        }

        private void KnockCrossSlashVictimsDown()
        {
            for (int i = 0; i < crossSlashVictims.Count; i++)
            {
                CrossSlashVictim victim = crossSlashVictims[i];
                // Only non-blacklisted victims with a dynamic rigidbody are thrown down.
                if (victim == null || victim.Body == null || victim.Blacklisted
                    || victim.Body.bodyType != RigidbodyType2D.Dynamic)
                    continue;
                // Replaces any existing velocity with a straight downward speed of 22 units per
                // second.
                victim.Body.linearVelocity = new Vector2(0f, -22f);
            }
        }

        private void DisableCrossSlashContactDamage(CrossSlashVictim victim)
        {
            if (victim == null || victim.Root == null)
                return;
            // Inactive damagers are included, so damagers that switch on later are also recorded
            // and muted.
            DamageHero[] damagers = victim.Root.GetComponentsInChildren<DamageHero>(true);
            for (int i = 0; i < damagers.Length; i++)
            {
                if (damagers[i] == null)
                    continue;
                DamageHeroState state = new DamageHeroState();
                state.Component = damagers[i];
                // Each damager's enabled flag and damage value are recorded in ContactDamage
                // before either is changed.
                state.WasEnabled = damagers[i].enabled;
                state.OriginalDamage = damagers[i].damageDealt;
                victim.ContactDamage.Add(state);
                damagers[i].damageDealt = 0;
                if (state.WasEnabled)
                    WeaverContactDamageMute.SetEnabled(damagers[i], false);
            }
        }

        /// <summary>
        /// Every hero/enemy collider pair it ignores is recorded with its prior ignore state, so
        /// release can restore exactly what was there instead of forcing collisions back on.
        /// </summary>
        private void IgnoreCrossSlashCollisions(CrossSlashVictim victim)
        {
            if (victim == null || victim.Root == null || hero == null)
                return;
            // Both sets include inactive colliders, and every hero/enemy pair is checked. For
            // example, 3 hero colliders and 4 enemy colliders give 12 pair checks.
            Collider2D[] heroColliders = hero.GetComponentsInChildren<Collider2D>(true);
            Collider2D[] enemyColliders = victim.Root.GetComponentsInChildren<Collider2D>(true);
            for (int i = 0; i < heroColliders.Length; i++)
            {
                for (int j = 0; j < enemyColliders.Length; j++)
                {
                    if (heroColliders[i] == null || enemyColliders[j] == null)
                        continue;
                    // A pair already ignored, such as by the Weaver Time protection, is left to
                    // whoever ignored it, so each owner restores only what it changed.
                    if (Physics2D.GetIgnoreCollision(heroColliders[i], enemyColliders[j]))
                        continue;
                    CollisionIgnoreState state = new CollisionIgnoreState();
                    state.HeroCollider = heroColliders[i];
                    state.EnemyCollider = enemyColliders[j];
                    state.WasIgnored = Physics2D.GetIgnoreCollision(heroColliders[i], enemyColliders[j]);
                    victim.IgnoredCollisions.Add(state);
                    Physics2D.IgnoreCollision(heroColliders[i], enemyColliders[j], true);
                }
            }
        }

        internal void MaintainCrossSlashProtection()
        {
            // Once the skill is over, any protection still on is stopped and nothing else is done.
            if (!crossSlashSkillActive)
            {
                if (crossSlashProtectionActive)
                    StopCrossSlashProtection();
                return;
            }
            if (hero == null || hero.cState == null)
                return;
            // A start time above zero means one was recorded. The check uses unscaled time, so
            // changes to the time scale cannot stretch the watchdog.
            if (crossSlashStartedAt > 0f &&
                Time.unscaledTime - crossSlashStartedAt > CrossSlashSkillWatchdogSeconds)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Weaver cross-slash skill exceeded the watchdog window; cancelling and restoring control.");
                CancelCrossSlashSkill();
                return;
            }
            // Hero death, hazard death or hazard respawn cancels the skill instead of holding
            // invulnerability through it.
            if (hero.cState.dead || hero.cState.hazardDeath || hero.cState.hazardRespawning)
            {
                CancelCrossSlashSkill();
                return;
            }
            // Protection is held only during the invulnerable phase; outside that phase it is
            // released while the skill keeps running.
            if (!crossSlashInvulnerablePhase)
            {
                if (crossSlashProtectionActive)
                    StopCrossSlashProtection();
                return;
            }
            if (!crossSlashProtectionActive)
                StartCrossSlashProtection();

            // Damage mode and invincibility are reasserted on every call, so a change made
            // elsewhere during the phase is overwritten at once.
            hero.damageMode = DamageMode.NO_DAMAGE;
            if (PlayerData.instance != null)
                PlayerData.instance.isInvincible = true;

            bool playingHurtAnimation = hero.AnimCtrl != null && hero.AnimCtrl.IsPlayingHurtAnim;
            // Any recoil, fake hurt or hurt animation that began anyway is cancelled, its state
            // flags are cleared, and the controller's hurt flag is reset through
            // HeroHurtAnimationField.
            if (hero.cState.recoiling || hero.cState.recoilFrozen || hero.cState.fakeHurt || playingHurtAnimation)
            {
                hero.CancelDamageRecoilSimple();
                hero.cState.recoiling = false;
                hero.cState.recoilFrozen = false;
                hero.cState.fakeHurt = false;
                if (hero.AnimCtrl != null)
                    HeroHurtAnimationField.SetValue(hero.AnimCtrl, false);
            }
            // Hazard rescans and forced victim suppression run at most once every 0.1 seconds of
            // unscaled time.
            if (Time.unscaledTime >= nextCrossSlashProtectionRefresh)
            {
                RefreshCrossSlashHazardCollisions();
                MaintainCrossSlashVictimSuppression(true);
                nextCrossSlashProtectionRefresh = Time.unscaledTime + 0.1f;
            }
        }

        private void StartCrossSlashProtection()
        {
            if (hero == null)
                return;
            // The original damage mode and invincibility are captured only on the first start, so
            // a repeated call cannot overwrite them with the already protected values.
            if (!crossSlashProtectionActive)
            {
                AcquireWeaverProtection("waltz");
                crossSlashOriginalDamageMode = hero.damageMode;
                crossSlashOriginalPlayerInvincible = PlayerData.instance != null && PlayerData.instance.isInvincible;
                crossSlashProtectionActive = true;
            }
            hero.SetDamageMode(DamageMode.NO_DAMAGE);
            if (PlayerData.instance != null)
                PlayerData.instance.isInvincible = true;
            // Hero colliders, inactive ones included, are cached for the periodic refresh.
            crossSlashHeroColliders = hero.GetComponentsInChildren<Collider2D>(true);
            RefreshCrossSlashHazardCollisions();
            nextCrossSlashProtectionRefresh = Time.unscaledTime + 0.1f;
        }

        private void RefreshCrossSlashHazardCollisions()
        {
            if (!crossSlashProtectionActive || hero == null)
                return;
            if (crossSlashHeroColliders == null)
                crossSlashHeroColliders = hero.GetComponentsInChildren<Collider2D>(true);
            int hazardMask = 1 << 22;
            // Collects every collider on the layer selected by hazardMask within 12 units of the
            // hero.
            Collider2D[] hazards = Physics2D.OverlapCircleAll(
                hero.transform.position,
                12f,
                hazardMask);
            IgnoreCrossSlashHazardCollisions(crossSlashHeroColliders, hazards);

            // Each held, non-blacklisted victim's colliders go through the same routine, so
            // hero–victim pairs are ignored and recorded in the same list as the hazards.
            for (int i = 0; i < crossSlashVictims.Count; i++)
            {
                CrossSlashVictim victim = crossSlashVictims[i];
                if (victim == null || victim.Root == null || victim.Blacklisted)
                    continue;
                IgnoreCrossSlashHazardCollisions(crossSlashHeroColliders,
                    victim.Root.GetComponentsInChildren<Collider2D>(true));
            }
        }

        private void IgnoreCrossSlashHazardCollisions(Collider2D[] heroColliders, Collider2D[] hazards)
        {
            if (heroColliders == null || hazards == null || hero == null)
                return;
            for (int i = 0; i < heroColliders.Length; i++)
            {
                Collider2D heroCollider = heroColliders[i];
                if (heroCollider == null || !heroCollider.enabled)
                    continue;
                for (int j = 0; j < hazards.Length; j++)
                {
                    Collider2D hazard = hazards[j];
                    // Skips disabled colliders, the hero's own colliders and their children, and
                    // pairs already ignored by another owner, so only pairs this routine changes
                    // are recorded.
                    if (hazard == null || !hazard.enabled || hazard == heroCollider ||
                        hazard.transform.IsChildOf(hero.transform) ||
                        Physics2D.GetIgnoreCollision(heroCollider, hazard))
                        continue;
                    // The two instance IDs are packed into one 64-bit key, hero in the high half
                    // and hazard in the low half, so each pair is recorded once, even when another
                    // owner lets it collide again between re-scans.
                    long key = ((long)(uint)heroCollider.GetInstanceID() << 32) |
                        (uint)hazard.GetInstanceID();
                    // HashSet.Add returns false for a key already seen, which skips that pair.
                    if (!crossSlashIgnoredHazardKeys.Add(key))
                        continue;

                    CollisionIgnoreState state = new CollisionIgnoreState();
                    state.HeroCollider = heroCollider;
                    state.EnemyCollider = hazard;
                    state.WasIgnored = Physics2D.GetIgnoreCollision(heroCollider, hazard);
                    crossSlashIgnoredHazards.Add(state);
                    Physics2D.IgnoreCollision(heroCollider, hazard, true);
                }
            }
        }

        private void StopCrossSlashProtection()
        {
            if (!crossSlashProtectionActive)
                return;
            // Each recorded pair is set back to its recorded ignore state; pairs whose colliders
            // were destroyed are skipped.
            for (int i = 0; i < crossSlashIgnoredHazards.Count; i++)
            {
                CollisionIgnoreState state = crossSlashIgnoredHazards[i];
                if (state.HeroCollider != null && state.EnemyCollider != null)
                    Physics2D.IgnoreCollision(state.HeroCollider, state.EnemyCollider, state.WasIgnored);
            }
            crossSlashIgnoredHazards.Clear();
            // Clearing the keys lets a later protection run record the same pairs again.
            crossSlashIgnoredHazardKeys.Clear();
            crossSlashHeroColliders = null;
            ReleaseWeaverProtection("waltz");
            crossSlashProtectionActive = false;
            nextCrossSlashProtectionRefresh = 0f;
        }

        private void StartCrossSlashExitProtection()
        {
            // No exit window starts while the hero is dead, dying to a hazard or respawning from
            // one.
            if (hero == null || hero.cState == null || hero.cState.dead ||
                hero.cState.hazardDeath || hero.cState.hazardRespawning)
                return;
            // Any earlier window is stopped first, so at most one routine and one "waltz-exit"
            // hold are live at a time.
            StopCrossSlashExitProtection();
            AcquireWeaverProtection("waltz-exit");
            crossSlashExitOriginalDamageMode = hero.damageMode;
            crossSlashExitOriginalPlayerInvincible = PlayerData.instance != null && PlayerData.instance.isInvincible;
            crossSlashExitProtectionActive = true;
            // This version identifies the window. Any later Stop or Start increments the counter,
            // and the running loop ends on its next check.
            int version = ++crossSlashExitProtectionVersion;
            crossSlashExitProtectionRoutine = StartCoroutine(MaintainCrossSlashExitProtection(version));
        }

        private IEnumerator MaintainCrossSlashExitProtection(int version)
        {
            float elapsed = 0f;
            // The loop ends when the unscaled-time window runs out, a newer version exists, or the
            // hero dies or hits a hazard. Until then it reasserts no damage and invincibility
            // every frame.
            while (elapsed < CrossSlashSkillExitInvulnerabilitySeconds &&
                   version == crossSlashExitProtectionVersion &&
                   hero != null && hero.cState != null && !hero.cState.dead &&
                   !hero.cState.hazardDeath && !hero.cState.hazardRespawning)
            {
                hero.damageMode = DamageMode.NO_DAMAGE;
                if (PlayerData.instance != null)
                    PlayerData.instance.isInvincible = true;
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            // Only a routine that still owns the current version releases protection, so a
            // superseded routine cannot end a newer window.
            if (version == crossSlashExitProtectionVersion)
                StopCrossSlashExitProtection();
        }

        private void StopCrossSlashExitProtection()
        {
            // Bumping the version first invalidates any running routine, even one this call does
            // not stop directly.
            crossSlashExitProtectionVersion++;
            if (crossSlashExitProtectionRoutine != null)
            {
                StopCoroutine(crossSlashExitProtectionRoutine);
                crossSlashExitProtectionRoutine = null;
            }
            // The release happens only if a window was acquired, so Stop is harmless to call at
            // any time, including from Start.
            if (!crossSlashExitProtectionActive)
                return;
            ReleaseWeaverProtection("waltz-exit");
            crossSlashExitProtectionActive = false;
        }

        private static void SendCrossSlashEnemyCancelEvents(GameObject root)
        {
            if (root == null)
                return;
            // Inactive FSMs are included, and all three events are sent to every FSM found.
            PlayMakerFSM[] fsms = root.GetComponentsInChildren<PlayMakerFSM>(true);
            for (int i = 0; i < fsms.Length; i++)
            {
                fsms[i].SendEventSafe("CANCEL ATTACK");
                fsms[i].SendEventSafe("ATTACK END");
                fsms[i].SendEventSafe("CANCEL");
            }
        }

        private static void BeginCrossSlashVictimDeathAnimation(CrossSlashVictim victim)
        {
            if (victim == null || victim.Root == null)
                return;
            // Only active animators with a renderer on the same object are considered. The first
            // one with a matching clip is recorded and paused, and the method then returns, so at
            // most one animator per victim is driven.
            tk2dSpriteAnimator[] animators = victim.Root.GetComponentsInChildren<tk2dSpriteAnimator>(false);
            for (int i = 0; i < animators.Length; i++)
            {
                tk2dSpriteAnimator animator = animators[i];
                if (animator == null || !animator.isActiveAndEnabled ||
                    animator.GetComponent<Renderer>() == null)
                    continue;
                tk2dSpriteAnimationClip deathClip = FindCrossSlashDeathClip(animator);
                if (deathClip == null)
                    continue;
                CrossSlashAnimatorState state = new CrossSlashAnimatorState();
                state.Animator = animator;
                // The animator's clip, play and pause flags, frame and fps are kept with the pose
                // start time, which the maintenance pass uses to time the pose.
                state.OriginalClip = animator.CurrentClip;
                state.DeathClip = deathClip;
                state.WasPlaying = animator.Playing;
                state.WasPaused = animator.Paused;
                state.OriginalFrame = animator.CurrentFrame;
                state.PoseStartedAt = Time.unscaledTime;
                state.OriginalFps = animator.ClipFps;
                victim.Animators.Add(state);
                // Pausing keeps the animator from advancing its own frames while
                // MaintainCrossSlashVictimDeathAnimation sets sprites directly.
                animator.Pause();
                return;
            }
        }

        private static void MaintainCrossSlashVictimDeathAnimation(CrossSlashVictim victim)
        {
            if (victim == null)
                return;
            for (int i = 0; i < victim.Animators.Count; i++)
            {
                CrossSlashAnimatorState state = victim.Animators[i];
                if (state == null || state.Animator == null || state.DeathClip == null)
                    continue;
                tk2dSprite sprite = state.Animator.GetComponent<tk2dSprite>();
                if (sprite == null || state.DeathClip.frames.Length == 0)
                    continue;
                // The frame is elapsed unscaled time times the clip's fps, floored and capped at
                // the last frame, so the clip plays once and then holds. For example, 0.25 s at 12
                // fps gives frame 3, and after 2 s a 6-frame clip stays on frame 5.
                int frame = Mathf.Min(state.DeathClip.frames.Length - 1,
                    Mathf.FloorToInt((Time.unscaledTime - state.PoseStartedAt) * state.DeathClip.fps));
                tk2dSpriteAnimationFrame definition = state.DeathClip.frames[frame];
                sprite.SetSprite(definition.spriteCollection, definition.spriteId);
            }
        }

        private static tk2dSpriteAnimationClip FindCrossSlashDeathClip(tk2dSpriteAnimator animator)
        {
            tk2dSpriteAnimation library = animator != null ? animator.Library : null;
            if (library == null || library.clips == null)
                return null;
            // Names are compared in lower case. Any clip containing "death" or "die" wins in this
            // first pass, before any stun-like clip is considered.
            for (int i = 0; i < library.clips.Length; i++)
            {
                tk2dSpriteAnimationClip clip = library.clips[i];
                if (clip == null || string.IsNullOrEmpty(clip.name))
                    continue;
                string lowerName = clip.name.ToLowerInvariant();
                if (lowerName.Contains("death") || lowerName.Contains("die"))
                    return clip;
            }
            // The second pass falls back to stun, stagger, daze, recoil, hurt or flinch clips. A
            // library with neither yields null, and that animator is left unpaused.
            for (int i = 0; i < library.clips.Length; i++)
            {
                tk2dSpriteAnimationClip clip = library.clips[i];
                if (clip == null || string.IsNullOrEmpty(clip.name))
                    continue;
                string lowerName = clip.name.ToLowerInvariant();
                if (lowerName.Contains("stun") || lowerName.Contains("stagger") ||
                    lowerName.Contains("daze") || lowerName.Contains("recoil") ||
                    lowerName.Contains("hurt") || lowerName.Contains("flinch"))
                    return clip;
            }
            return null;
        }

        private void EnsureCrossSlashSlashVisuals()
        {
            // flurrySlash is resolved once, from the hero's normal slash and then the alternate
            // one; later calls keep the cached value.
            if (flurrySlash == null)
            {
                flurrySlash = NormalSlashField.GetValue(hero) as NailSlash;
                if (flurrySlash == null)
                    flurrySlash = AlternateSlashField.GetValue(hero) as NailSlash;
            }
            // Both hero slashes and the cached one go through DisableSlashDamage on every call,
            // whichever of them ends up used.
            DisableSlashDamage(NormalSlashField.GetValue(hero) as NailSlash);
            DisableSlashDamage(AlternateSlashField.GetValue(hero) as NailSlash);
            DisableSlashDamage(flurrySlash);
        }

        private void SetCrossSlashHeroPosition(Vector2 position, bool faceRight)
        {
            if (faceRight)
                hero.FaceRight();
            else
                hero.FaceLeft();

            // When the hero has a rigidbody, its velocity is cleared and its position set, and the
            // transform is also written while keeping the hero's current z.
            if (heroBody != null)
            {
                heroBody.linearVelocity = Vector2.zero;
                heroBody.position = position;
            }
            hero.transform.position = new Vector3(position.x, position.y, hero.transform.position.z);
        }
    }
}
