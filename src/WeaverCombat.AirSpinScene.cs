/*
 * Handles what the hero's air spin does to the scene around it. The spin pulls the hero toward one
 * target and builds hits from per-hit damage and silk tables. It picks a hit direction that avoids
 * a target's blocking side, and sends each overlapped collider to reflection, native damage, scene
 * responders, hazard bounce and terrain tink. While the spin is active, incoming damage is
 * intercepted first: it is reflected, clashed or parried, or the blade strikes the source before
 * its contact lands. A kinematic trigger circle follows the hero; BeginAirSpinSceneSweep creates
 * it and must run before UpdateAirSpinSceneSweep moves it. Shared flags such as
 * airSpinQueuedBounce and airSpinLoggedFirstSceneHit tie these paths together.
 */
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Puts a cooldown on the contact dealers of a target that has already been hit. A dealer
        /// qualifies if it is active, not clashable and not spikes, and it either sits on the
        /// target's root or has an enabled collider overlapping the touched hurtbox.
        /// </summary>
        private static void SuppressAirSpinContactDamage(HealthManager target, Collider2D touchedHurtbox)
        {
            // AirSpinContactDamageOff is both the on/off switch and the cooldown length; zero or a
            // negative value turns suppression off.
            float keepOff = AirSpinContactDamageOff;
            if (keepOff <= 0f || target == null || touchedHurtbox == null) return;

            // Passing false skips inactive children, so only dealers that are live right now are
            // considered.
            foreach (DamageHero damageHero in target.GetComponentsInChildren<DamageHero>(false))
            {
                // Clashable dealers are left to the clash and parry paths, and spike dealers to
                // the hazard bounce. They keep their damage here.
                if (damageHero == null || !damageHero.isActiveAndEnabled || damageHero.canClashTink || damageHero.IsDamagerSpikes())
                    continue;

                Collider2D[] dealerColliders = damageHero.GetComponentsInChildren<Collider2D>(false);
                // A dealer on the target's own root counts as touching with no geometry test, so
                // the loop below is skipped for it.
                bool intersects = damageHero.gameObject == target.gameObject;
                // The loop stops at the first overlapping collider, so later colliders on the same
                // dealer are never measured.
                for (int i = 0; i < dealerColliders.Length && !intersects; i++)
                {
                    Collider2D dealerCollider = dealerColliders[i];
                    if (dealerCollider == null || !dealerCollider.enabled) continue;
                    // A Distance query that throws leaves intersects false for that collider, and
                    // the loop moves on to the next one.
                    try { intersects = dealerCollider.Distance(touchedHurtbox).isOverlapped; }
                    catch (System.Exception) { }
                }

                if (!intersects) continue;

                // Only dealers that overlap the touched hurtbox get the cooldown, so unrelated
                // contact damage from the same enemy stays unaffected.
                damageHero.SetCooldown(keepOff);
            }
        }
        /// <summary>
        /// Steers the hero's velocity so it holds a set gap from a single locked target during the
        /// spin. The lock goes to the first target passed in and is replaced only when it becomes
        /// null or ineligible. Calls for any other target return without touching motion. Nothing
        /// happens while lunging or while a bounce is queued.
        /// </summary>
        private void ApplyAirSpinTargetAdhesion(HealthManager target, Collider2D collider)
        {
            if (heroBody == null || target == null || airSpinLunge || airSpinQueuedBounce) return;
            if (airSpinAdhesionTarget == null || !IsWeaverAttackTargetEligible(airSpinAdhesionTarget))
                airSpinAdhesionTarget = target;
            if (airSpinAdhesionTarget != target) return;

            Vector2 heroPosition = heroBody.position;
            // Measuring to the closest point on the collider tracks the target's surface rather
            // than its pivot. Large enemies therefore hold the same visual gap as small ones.
            Vector2 lockPoint = collider != null
                ? collider.ClosestPoint(heroPosition) : (Vector2)target.transform.position;
            Vector2 towardTarget = lockPoint - heroPosition;
            // Two fallbacks keep the direction from being zero when the hero is at the lock point:
            // the target's pivot first, then the facing direction. This guarantees the division
            // below is by a positive length.
            if (towardTarget.sqrMagnitude < 0.0001f)
                towardTarget = (Vector2)target.transform.position - heroPosition;
            if (towardTarget.sqrMagnitude < 0.0001f)
                towardTarget = hero.cState.facingRight ? Vector2.right : Vector2.left;

            float distance = towardTarget.magnitude;
            Vector2 desiredDirection = towardTarget / distance;

            // Only adjust motion along the line to the target. Very close targets push the hero
            // back a little; farther ones get a bounded approach, and total speed stays capped.
            Vector2 velocity = heroBody.linearVelocity;
            float approachSpeed = Vector2.Dot(velocity, desiredDirection);
            // For example, 2 units beyond AirSpinAdhesionDistance gives a desired approach of 2 ×
            // 3 = 6 toward the target, clamped to ±AirSpinAdhesionMaxApproachSpeed. Closer than
            // AirSpinAdhesionMinimumDistance, the hero is pushed away at the full maximum.
            float desiredApproach = distance < AirSpinAdhesionMinimumDistance ? -AirSpinAdhesionMaxApproachSpeed
                : Mathf.Clamp((distance - AirSpinAdhesionDistance) * 3f, -AirSpinAdhesionMaxApproachSpeed,
                    AirSpinAdhesionMaxApproachSpeed);
            // MoveTowards limits each call's change to AirSpinAdhesionVelocityStep, so the pull
            // eases in over several frames. For example, a current 0, desired 6 and step 2 gives
            // 2.
            float adjustment = Mathf.MoveTowards(approachSpeed, desiredApproach, AirSpinAdhesionVelocityStep);
            // Only the difference along the target line is added, so sideways velocity is kept
            // exactly.
            velocity += desiredDirection * (adjustment - approachSpeed);
            // The cap applies to the whole velocity, sideways part included, and keeps the
            // direction while trimming the length.
            if (velocity.sqrMagnitude > AirSpinAdhesionMaxSpeed * AirSpinAdhesionMaxSpeed)
                velocity = velocity.normalized * AirSpinAdhesionMaxSpeed;
            heroBody.linearVelocity = velocity;
        }
        /// <summary>
        /// Scales the player's nail damage by this hit's ratio and AirSpinDamageMultiplier, then
        /// rounds with a floor of 1. For example, nailDamage 13 × ratio 0.5 × multiplier 1 = 6.5,
        /// which Mathf.RoundToInt turns into 6 by rounding half to even. The source falls back to
        /// the hero when there is no damage slash.
        /// </summary>
        private HitInstance BuildAirSpinHit(float direction, int hitIndex)
        {
            float ratio = GetAirSpinDamageRatio(hitIndex);

            return new HitInstance
            {
                Source = airSpinDamageSlash != null ? airSpinDamageSlash.gameObject : hero.gameObject,
                IsFirstHit = false,
                AttackType = AttackTypes.Nail,
                NailElement = NailElements.None,
                IsUsingNeedleDamageMult = true,
                DamageScalingLevel = PlayerData.instance.nailUpgrades + 1,
                DamageDealt = Mathf.Max(1, Mathf.RoundToInt(PlayerData.instance.nailDamage
                    * ratio * AirSpinDamageMultiplier)),
                Direction = direction,
                MagnitudeMultiplier = AirSpinKnockbackMagnitude,
                Multiplier = 1f,
                HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Normal,
                SilkGeneration = HitSilkGeneration.None,
                IsHeroDamage = true,
                IsNailTag = true,
                StunDamage = AirSpinStunPerHit,
                NonLethal = false
            };
        }
        /// <summary>
        /// Index into the per-hit damage table. Negative indices and hits past the table's end all
        /// use a ratio of 0.10.
        /// </summary>
        private static float GetAirSpinDamageRatio(int hitIndex)
        {
            return hitIndex >= 0 && hitIndex < AirSpinDamageSequence.Length
                ? AirSpinDamageSequence[hitIndex] : 0.10f;
        }
        /// <summary>
        /// Same lookup for silk chance. Out-of-range indices fall back to 0.20.
        /// </summary>
        private static float GetAirSpinSilkChance(int hitIndex)
        {
            return hitIndex >= 0 && hitIndex < AirSpinSilkSequence.Length
                ? AirSpinSilkSequence[hitIndex] : 0.20f;
        }
        /// <summary>
        /// Rolls Random.value against this hit's silk chance and, on success, flings one silk
        /// bundle from the target's effect origin. No bundle appears when the target or the bundle
        /// prefab is missing.
        /// </summary>
        private void GrantAirSpinSilk(HealthManager target, int hitIndex)
        {
            if (target == null || Random.value > GetAirSpinSilkChance(hitIndex)) return;
            GameObject prefab = GlobalSettings.Gameplay.ReaperBundlePrefab;
            if (prefab == null) return;

            FlingUtils.Config silkBundleFling = default(FlingUtils.Config);
            silkBundleFling.Prefab = prefab;
            silkBundleFling.AmountMin = 1;
            silkBundleFling.AmountMax = 1;
            silkBundleFling.SpeedMin = 20f;
            silkBundleFling.SpeedMax = 40f;
            silkBundleFling.AngleMin = 0f;
            // Launch angles run from 0 up to AirSpinSweepDegrees, with speeds of 20–40 and a small
            // random offset from the origin.
            silkBundleFling.AngleMax = AirSpinSweepDegrees;
            silkBundleFling.OriginVariationX = 0.3f;
            silkBundleFling.OriginVariationY = 0.3f;

            // A fresh empty list is passed for the spawned objects, and it is not read afterwards.
            List<GameObject> ignored = new List<GameObject>(1);
            FlingUtils.SpawnAndFling(silkBundleFling, target.transform, target.EffectOrigin, ignored);
        }
        /// <summary>
        /// Returns the geometric hit direction unless the target is invincible and blocks nail hits
        /// from that side. In that case 0, 90, CounterThrowArcDegrees and 270 are tried in order,
        /// and the first unblocked one is used. If every side blocks, blocked is set and the
        /// original direction comes back. A target that is not invincible never reports blocked.
        /// </summary>
        private float ResolveAirSpinHitDirection(
            HealthManager target, Collider2D collider, Vector2 centre, bool facingRight,
            out bool blocked)
        {
            blocked = false;
            float direction = GetAirSpinHitDirection(collider, centre, facingRight);
            if (target == null || !target.IsInvincible) return direction;
            if (!target.IsBlockingByDirection(
                DirectionUtils.GetCardinalDirection(direction), AttackTypes.Nail, SpecialTypes.None))
                return direction;
            float[] requestedOrder = { 0f, 90f, CounterThrowArcDegrees, 270f };
            for (int i = 0; i < requestedOrder.Length; i++)
            {
                int cardinal = DirectionUtils.GetCardinalDirection(requestedOrder[i]);
                if (!target.IsBlockingByDirection(cardinal, AttackTypes.Nail, SpecialTypes.None))
                    return requestedOrder[i];
            }
            blocked = true;
            return direction;
        }
        private float GetAirSpinHitDirection(Collider2D collider, Vector2 centre, bool facingRight)
        {
            // With no collider to aim at, the facing side decides: 0 when facing right,
            // CounterThrowArcDegrees otherwise.
            if (collider == null) return facingRight ? 0f : CounterThrowArcDegrees;

            Vector2 lockPoint = collider.ClosestPoint(centre);
            Vector2 toTarget = lockPoint - centre;
            // Within 0.1 units (squared 0.01), the angle to the point is unreliable, so facing is
            // used instead.
            if (toTarget.sqrMagnitude < 0.01f)
                return facingRight ? 0f : CounterThrowArcDegrees;
            float degrees = Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg;
            // Atan2 gives −180 to 180 degrees; adding AirSpinSweepDegrees and wrapping by it moves
            // negative angles into a non-negative range.
            return Mathf.Repeat(degrees + AirSpinSweepDegrees, AirSpinSweepDegrees);
        }
        /// <summary>
        /// Returns true when the collider has been consumed by the spin. Mother silk attacks are
        /// always refused, and a collider that has already bounced the hero is absorbed without
        /// being processed again.
        /// </summary>
        private bool TryApplyAirSpinSceneInteraction(Collider2D collider, Vector2 centre)
        {
            if (IsMotherSilkAttack(collider)) return false;
            if (WasAirSpinBounced(collider)) return true;

            // Outside the lunge, enemy projectiles are left to the ordinary clash path.
            if (!airSpinLunge && (TryGetAirSpinEnemyProjectileObject(collider, out _) ||
                HasNativeNeedleProjectileHitBack(collider.gameObject, collider)))
                return false;

            // A collected silk bundle ends processing; it gets no damage, tink or bounce.
            if (TryCollectAirSpinSilkBundle(collider)) return true;

            // Reflect projectiles first while lunging, then let the native damager, scene
            // responders, hazard bounce and terrain tink each react.
            bool reflected = airSpinLunge && TryReflectWeaverProjectile(
                collider, centre, "Air spin");
            // The |= operator does not short-circuit, so every handler below runs even after an
            // earlier success. One collider can, for example, both take native damage and bounce
            // the hero.
            bool handled = reflected;
            handled |= TryApplyAirSpinNativeDamage(collider);
            handled |= TryApplyAirSpinNativeSceneInteraction(collider, centre);
            handled |= TryBounceAirSpinHazard(collider, centre);
            handled |= TryTinkAirSpinTerrain(collider, centre);

            // The flag is shared with the clash and projectile paths, so only the first
            // interaction of any kind is logged.
            if (handled && !airSpinLoggedFirstSceneHit)
            {
                airSpinLoggedFirstSceneHit = true;
                WeaverCrestPlugin.ModLog.LogInfo("Air spin slash interacted with '"
                    + collider.gameObject.name + "'.");
            }
            return handled;
        }
        /// <summary>
        /// Native scene damage is only for colliders with no HealthManager above them; enemies with
        /// health go through the regular damage path. The result is whatever the backend's DoDamage
        /// reports.
        /// </summary>
        private bool TryApplyAirSpinNativeDamage(Collider2D collider)
        {
            if (airSpinDamageBackend == null || collider == null
                || collider.GetComponentInParent<HealthManager>() != null) return false;

            bool damaged = airSpinDamageBackend.DoDamage(collider.gameObject, true);
            if (damaged)
                WeaverCrestPlugin.ModLog.LogInfo("Air spin native damager hit scene target '"
                    + collider.gameObject.name + "'.");
            return damaged;
        }

        /// <summary>
        /// Interact with non-health scene objects using the game's own APIs and messages:
        /// grass, breakables, tink responders, interactive objects and hittable projectiles.
        /// </summary>
        private bool TryApplyAirSpinNativeSceneInteraction(Collider2D collider, Vector2 centre)
        {
            if (collider == null) return false;

            // Grass and breakables are looked up on the collider's ancestors. A tink responder may
            // sit on the collider itself or on an ancestor.
            GrassCut grass = collider.GetComponentInParent<GrassCut>();
            BreakableObject breakable = collider.GetComponentInParent<BreakableObject>();
            TinkEffect tink = collider.GetComponent<TinkEffect>()
                ?? collider.GetComponentInParent<TinkEffect>();

            // Terrain tinks are handled by the dedicated terrain path, not here.
            if (IsAirSpinTerrainTink(collider, tink)) tink = null;

            // Objects on layer 19 are hit through HitTaker.Hit.
            bool hazardHitTarget = collider.gameObject.layer == 19;
            // Projectiles that native melee can hit back expose no health component.
            bool nativeProjectileTarget = HasNativeNeedleProjectileHitBack(
                collider.gameObject, collider);

            // If nothing here can react, false lets the hazard and terrain handlers decide alone.
            if (grass == null && breakable == null && tink == null && !hazardHitTarget && !nativeProjectileTarget) return false;

            // One responder can be reached through several colliders in one overlap;
            // consume it only once.
            GameObject responder = grass != null ? grass.gameObject
                : breakable != null ? breakable.gameObject
                : tink != null ? tink.gameObject : collider.gameObject;

            // A responder already consumed still returns true, so the overlap is absorbed without
            // cutting, breaking or tinking twice.
            if (!RememberAirSpinSceneInteraction(responder)) return true;

            bool handled = false;
            // Grass is cut only when GrassCut.ShouldCut accepts the spin's damage collider.
            if (grass != null && airSpinDamageCollider != null
                && GrassCut.ShouldCut(airSpinDamageCollider))
            {
                grass.Cut(airSpinDamageCollider);
                handled = true;
            }

            if (breakable != null && airSpinDamageCollider != null)
            {
                // BreakableObject reacts through its trigger callback.
                breakable.gameObject.SendMessage("OnTriggerEnter2D", airSpinDamageCollider,
                    SendMessageOptions.DontRequireReceiver);
                handled = true;
            }

            // Breakables receive both the trigger message above and this hit, and tinks receive
            // both this hit and the reaction below.
            if (hazardHitTarget || breakable != null || tink != null || nativeProjectileTarget)
            {
                HitTaker.Hit(collider.gameObject, BuildAirSpinSceneHit(collider, centre));
                handled = true;
            }

            if (tink != null && airSpinDamageSlash != null)
            {
                Vector2 impactPoint = collider.ClosestPoint(centre);
                // Play the tink reaction without its damager frame so the spin edge stays active.
                tink.TryDoTinkReactionNoDamager(airSpinDamageSlash.gameObject, true, true,
                    true, ref impactPoint);
                handled = true;
            }

            return handled;
        }
        /// <summary>
        /// True when the collider counts as terrain, or when the tink responder sits on a terrain
        /// layer.
        /// </summary>
        private static bool IsAirSpinTerrainTink(Collider2D collider, TinkEffect tink)
        {
            if (collider != null && IsTerrainCollider(collider)) return true;
            return tink != null && IsTerrainLayer(tink.gameObject.layer);
        }
        /// <summary>
        /// Scene hits always use the first entry of the damage table. They are marked as a first
        /// hit and may set off bounce pods. When there is no hero, the direction falls back to
        /// facing left.
        /// </summary>
        private HitInstance BuildAirSpinSceneHit(Collider2D collider, Vector2 centre)
        {
            HitInstance hit = BuildAirSpinHit(GetAirSpinHitDirection(collider, centre,
                hero != null && hero.cState.facingRight), 0);
            hit.IsFirstHit = true;
            hit.CanTriggerBouncePod = true;
            return hit;
        }
        /// <summary>
        /// Parries a clashable, active enemy attack caught by the spin, and returns whether
        /// TryParryWeaverAttack succeeded. Charmed sources and anything projectile-like are refused
        /// here.
        /// </summary>
        private bool TryAirSpinClashAttack(Collider2D collider, Vector2 centre)
        {
            if (hero == null
                || collider == null || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
                return false;

            // Projectiles are left to the projectile clash path.
            if (collider.GetComponentInParent<EnemyBullet>() != null
                || collider.GetComponentInParent<IBreakableProjectile>() != null
                || TryGetAirSpinEnemyProjectileObject(collider, out _))
                return false;

            // Only an active, clashable enemy attack can be parried.
            DamageHero parryAttack = collider.GetComponentInParent<DamageHero>();
            if (parryAttack == null || !parryAttack.canClashTink || !parryAttack.isActiveAndEnabled)
                return false;

            bool parried = TryParryWeaverAttack(collider, centre);
            if (parried && !airSpinLoggedFirstSceneHit)
            {
                airSpinLoggedFirstSceneHit = true;
                WeaverCrestPlugin.ModLog.LogInfo("Air spin clash/parry vs '"
                    + parryAttack.gameObject.name + "'.");
            }
            return parried;
        }
        /// <summary>
        /// Clashes an enemy projectile against the spin. The parry effect, sound and PARRIED events
        /// happen once per projectile, and repeat overlaps are still reported as handled. Shield
        /// carriers, mother silk attacks and charmed sources are refused.
        /// </summary>
        private bool TryClashAirSpinProjectile(Collider2D collider, Vector2 centre)
        {
            if (hero == null || collider == null
                || IsSethShieldCarrier(collider) || IsMotherSilkAttack(collider)
                || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject))
                return false;

            GameObject projectileObject;
            if (!TryGetAirSpinEnemyProjectileObject(collider, out projectileObject))
                return false;

            DamageHero projectile = collider.GetComponentInParent<DamageHero>();
            // The dealer may sit below the projectile root instead of above the collider, so the
            // root's children are searched as a fallback.
            if (projectile == null && projectileObject != null)
                projectile = projectileObject.GetComponentInChildren<DamageHero>();
            if (projectile == null || !projectile.canClashTink || !projectile.isActiveAndEnabled)
                return false;

            // Several events can arrive for one overlap. Grant the parry only once, but still
            // absorb each of them.
            if (!WeaverParriedAttackRegistry.Register(projectile)) return true;

            // The 0.35 cooldown is set on the dealer before the parry reaction starts.
            projectile.SetCooldown(0.35f);
            hero.NailParry();

            // Projectiles are often DamageHero children whose FSM lives on the parent.
            FSMUtility.SendEventToGameObject(projectile.gameObject, "PARRIED", false);
            if (projectile.transform.parent != null)
                FSMUtility.SendEventToGameObject(projectile.transform.parent.gameObject, "PARRIED", false);

            Vector2 impactPoint = collider.ClosestPoint(centre);
            EnsureAirSpinFeedbackPrefabs();
            // The game's small clash effect is preferred. The mod's own prefab, loaded by
            // EnsureAirSpinFeedbackPrefabs, is the fallback, and nothing spawns if both are
            // missing.
            GameObject clashFx = GlobalSettings.Effects.NailClashParryEffectSmall != null
                ? GlobalSettings.Effects.NailClashParryEffectSmall : airSpinClashFxPrefab;
            if (clashFx != null)
                clashFx.Spawn(impactPoint, Quaternion.identity);
            // A failure while playing the sound is swallowed, so the clash still counts as
            // handled.
            try
            {
                GlobalSettings.Effects.NailClashParrySound.SpawnAndPlayOneShot(impactPoint, null);
            }
            catch (System.Exception) { }

            if (!airSpinLoggedFirstSceneHit)
            {
                airSpinLoggedFirstSceneHit = true;
                WeaverCrestPlugin.ModLog.LogInfo("Air spin clashed with projectile '"
                    + projectile.gameObject.name + "'.");
            }
            return true;
        }
        /// <summary>
        /// Checked in order: hazard preemption, a non-enemy damage type passing through, then
        /// reflect while lunging, clash a projectile when not lunging, parry an attack, and finally
        /// strike the contact source first. Any true result cancels the hero's damage.
        /// </summary>
        internal bool TryAirSpinPreemptDamage(GameObject source, GlobalEnums.HazardType hazardType)
        {
            // Runs before the hero takes damage while the spin is active; returning true
            // absorbs that damage.
            if (!airSpinActive || hero == null || source == null || airSpinDamageBackend == null
                || WeaverNeedolinCharm.IsCharmedSource(source)) return false;

            if (TryAirSpinPreemptHazard(source, hazardType)) return true;

            if (hazardType != GlobalEnums.HazardType.ENEMY) return false;

            Vector2 heroPosition = hero.transform.position;
            Collider2D hitCollider = source.GetComponent<Collider2D>();
            // The collider can be on the source itself or on any child of it.
            if (hitCollider == null) hitCollider = source.GetComponentInChildren<Collider2D>();
            if (hitCollider != null
                && IsColliderInsideAirSpinBlade(hitCollider, heroPosition, true))
            {
                // While lunging, projectiles inside the blade are reflected.
                if (airSpinLunge
                    && TryReflectWeaverProjectile(hitCollider, heroPosition, "Air spin"))
                    return true;

                // Otherwise clashable projectiles are clashed, then other clashable attacks parried.
                if (!airSpinLunge && TryClashAirSpinProjectile(hitCollider, heroPosition))
                    return true;

                if (TryAirSpinClashAttack(hitCollider, heroPosition)) return true;
            }

            HealthManager target = source.GetComponentInParent<HealthManager>();
            if (target == null || !IsWeaverAttackTargetEligible(target)) return false;

            DamageHero damageHero = source.GetComponent<DamageHero>();
            // Direct contact means the source is the target's root or sits on layer 11, and it has
            // no clashable dealer on it.
            bool directContactDamage = (source == target.gameObject || source.layer == 11)
                && (damageHero == null || !damageHero.canClashTink);
            if (!directContactDamage || !IsTargetInsideAirSpinBlade(target, heroPosition)) return false;

            // Treat the contact as if the blade struck first.
            Collider2D hitTarget = hitCollider;
            // When the hitting collider is not on a hittable layer, the target's own collider is
            // struck instead, and that may be null.
            if (hitTarget == null || !IsAirSpinHittableLayer(hitTarget.gameObject))
                hitTarget = target.GetComponent<Collider2D>();
            AirSpinDamageOutcome outcome = TryApplyAirSpinDamage(hitTarget, target, heroPosition,
                hero.cState.facingRight, airSpinElapsed, new HashSet<int>());
            if (outcome == AirSpinDamageOutcome.Damaged)
            {
                OnAirSpinEnemyDamaged();
                return true;
            }

            // A target already hit by this spin keeps the hero protected from its contact damage.
            if (outcome == AirSpinDamageOutcome.None && airSpinTargetHitCounts.ContainsKey(target.GetInstanceID()))
            {
                SuppressAirSpinContactDamage(target, hitTarget);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Creates the sweep trigger on first use and reuses it on later spins. Each call moves it
        /// to the hero and resizes it to AirSpinBladeRadius before turning it on.
        /// </summary>
        private void BeginAirSpinSceneSweep()
        {
            if (hero == null) return;

            if (airSpinSweepObject == null)
            {
                // Keep this GameObject inactive while its components are added, so physics
                // callbacks cannot run before the collider exists.
                airSpinSweepObject = new GameObject("Weaver Air Spin Sweep");
                airSpinSweepObject.SetActive(false);
                airSpinSweepBody = airSpinSweepObject.AddComponent<Rigidbody2D>();
                // A kinematic body is moved only by code and is never pushed by collisions.
                airSpinSweepBody.bodyType = RigidbodyType2D.Kinematic;
                airSpinSweepBody.interpolation = RigidbodyInterpolation2D.None;
                airSpinSweepCollider = airSpinSweepObject.AddComponent<CircleCollider2D>();
                airSpinSweepCollider.isTrigger = true;
                // Setting a tag that the project lacks throws, so failure is only logged and the
                // sweep goes on without the tag.
                try { airSpinSweepObject.tag = "Nail Attack"; }
                catch (System.Exception ex)
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Air spin sweep could not use the "
                        + "'Nail Attack' tag; decorations will not react: " + ex.Message);
                }
                airSpinSweepObject.layer = 17;
            }

            airSpinSweepCollider.radius = AirSpinBladeRadius;
            Vector3 heroPosition = hero.transform.position;
            airSpinSweepObject.transform.position = heroPosition;
            // Setting both the transform and the body keeps the first physics step from starting
            // at the object's previous spot.
            airSpinSweepBody.position = heroPosition;
            airSpinSweepObject.SetActive(true); // onEnter receives colliders in range
        }
        /// <summary>
        /// Each call follows the hero with MovePosition and refreshes the radius, so changes to
        /// AirSpinBladeRadius apply during the spin. Nothing happens before Begin has activated the
        /// object.
        /// </summary>
        private void UpdateAirSpinSceneSweep()
        {
            if (airSpinSweepObject == null || !airSpinSweepObject.activeSelf || hero == null) return;
            airSpinSweepCollider.radius = AirSpinBladeRadius;
            airSpinSweepBody.MovePosition(hero.transform.position);
        }
        /// <summary>
        /// Stops the bounce probe and deactivates the sweep, but keeps the object for the next
        /// spin.
        /// </summary>
        private void EndAirSpinSceneSweep()
        {
            StopAirSpinBounceProbe(false);
            if (airSpinSweepObject != null) airSpinSweepObject.SetActive(false);
        }


        /// <summary>
        /// Sends the break event to each object once, tracked by instance ID. The walk goes from
        /// the collider up its parents, stops at projectileTarget, and then sends to
        /// projectileTarget itself if it was not yet reached. For example, with a collider on child
        /// C under projectile P, C then P receive it and P is not sent to twice.
        /// </summary>
        internal static void SendAirSpinProjectileBreakEvent(Collider2D collider, GameObject projectileTarget)
        {
            HashSet<int> sent = new HashSet<int>();

            // PlayMaker receivers can live on child dealers. Send the event up the parent chain,
            // then to the projectile object itself.
            for (Transform transform = collider != null ? collider.transform : null; transform != null;
                transform = transform.parent)
            {
                GameObject target = transform.gameObject;
                if (target != null && sent.Add(target.GetInstanceID()))
                    FSMUtility.SendEventToGameObject(target, AirSpinProjectileBreakEvent, true);
                if (projectileTarget != null && target == projectileTarget) break;
            }
            if (projectileTarget != null && sent.Add(projectileTarget.GetInstanceID()))
                FSMUtility.SendEventToGameObject(projectileTarget, AirSpinProjectileBreakEvent, true);
        }

        /// <summary>
        /// Finds the projectile object behind a collider. The tests run in order: the nearest
        /// ancestor on layer 17 tagged Enemy Projectile, then an EnemyBullet, then an FSM that
        /// handles the break event, then a clashable dealer named like a projectile.
        /// </summary>
        private static bool TryGetAirSpinEnemyProjectileObject(Collider2D collider, out GameObject projectileObject)
        {
            projectileObject = null;
            if (collider == null) return false;

            for (Transform transform = collider.transform; transform != null; transform = transform.parent)
            {
                GameObject target = transform.gameObject;
                if (target.layer != 17 || !target.CompareTag("Enemy Projectile")) continue;
                projectileObject = target;
                return true;
            }

            EnemyBullet bullet = collider.GetComponentInParent<EnemyBullet>();
            if (bullet != null)
            {
                projectileObject = bullet.gameObject;
                return true;
            }

            if (TryGetAirSpinProjectileBreakFsmTarget(collider, out projectileObject))
                return true;

            // Last resort: a clashable dealer whose name marks it as a projectile.
            DamageHero attack = collider.GetComponentInParent<DamageHero>();
            if (attack != null && attack.canClashTink
                && attack.gameObject.name.IndexOf("Projectile", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                projectileObject = attack.gameObject;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Runs two passes up the parent chain. The first accepts an object whose own FSMs handle
        /// the break event, and a match there anywhere beats the second pass. The second accepts
        /// projectile-like ancestors whose children handle it.
        /// </summary>
        private static bool TryGetAirSpinProjectileBreakFsmTarget(Collider2D collider, out GameObject projectileObject)
        {
            projectileObject = null;
            Transform transform;

            // Prefer an object in the parent chain whose own FSM handles the break event.
            for (transform = collider != null ? collider.transform : null; transform != null; transform = transform.parent)
            {
                GameObject target = transform.gameObject;
                if (HasAirSpinProjectileBreakEvent(target, false)) { projectileObject = target; return true; }
            }

            // Otherwise accept a projectile-like ancestor whose children handle the event.
            for (transform = collider != null ? collider.transform : null; transform != null;
                transform = transform.parent)
            {
                GameObject target = transform.gameObject;
                // Projectile-like means either on layer 17 or having "Projectile" in the name.
                if (target.layer != 17
                    && target.name.IndexOf("Projectile", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                if (HasAirSpinProjectileBreakEvent(target, true)) { projectileObject = target; return true; }
            }
            return false;
        }
        private static bool HasAirSpinProjectileBreakEvent(GameObject target, bool includeChildren)
        {
            if (target == null) return false;
            // When children are included, inactive ones are searched too; otherwise only the
            // object's own FSMs are checked.
            PlayMakerFSM[] machines = includeChildren ? target.GetComponentsInChildren<PlayMakerFSM>(true)
                : target.GetComponents<PlayMakerFSM>();
            foreach (PlayMakerFSM machine in machines)
            {
                if (machine == null || machine.FsmEvents == null) continue;
                foreach (HutongGames.PlayMaker.FsmEvent fsmEvent in machine.FsmEvents)
                    if (fsmEvent != null && fsmEvent.Name == AirSpinProjectileBreakEvent) return true;
            }
            return false;
        }

        /// <summary>
        /// Bounces the hero off a tink responder or spike-like hazard touched by the spin's bounce
        /// cap, and queues the bounce so no second one starts until it clears. Bounce pods,
        /// non-bouncers, shield carriers, mother silk attacks and charmed sources are refused.
        /// </summary>
        private bool TryBounceAirSpinHazard(Collider2D collider, Vector2 centre)
        {
            if (airSpinQueuedBounce || hero == null || collider == null
                || IsSethShieldCarrier(collider) || IsMotherSilkAttack(collider)
                || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject)) return false;

            DamageHero damageHero = collider.GetComponentInParent<DamageHero>();
            TinkEffect tinkEffect = collider.GetComponentInParent<TinkEffect>();
            BouncePod bouncePod = collider.GetComponentInParent<BouncePod>();
            // Bounce pods react through their own hit path, so they do not bounce the hero here.
            if (bouncePod != null) return false;

            // Needs an active tink responder or a spike-like hazard dealer.
            if ((tinkEffect == null || !tinkEffect.IsActive) && !IsAirSpinBounceHazard(damageHero))
                return false;
            // A tink responder must be active, carry no NonBouncer, and sit on layer 11, 17 or 19.
            if (tinkEffect != null)
            {
                if (!tinkEffect.IsActive
                    || tinkEffect.GetComponent<NonBouncer>() != null
                    || (tinkEffect.gameObject.layer != 11
                        && tinkEffect.gameObject.layer != 17
                        && tinkEffect.gameObject.layer != 19))
                    return false;
            }

            // The overlap check comes after the cheaper component and layer tests, and only the
            // bounce cap region counts.
            if (!OverlapsAirSpinBounceCap(collider, centre)) return false;

            // Resolve the tink bounce, or reject non-bouncers, before committing to the bounce.
            if (tinkEffect != null)
            {
                if (!tinkEffect.IsActive
                    || !ResolveAirSpinTinkBounce(tinkEffect, collider, centre)) return false;
            }
            else if (collider.GetComponentInParent<NonBouncer>() != null) return false;

            // From here the bounce is committed: the dealer is silenced for 0.5, hover ends, and
            // the responder is recorded.
            if (damageHero != null) damageHero.SetCooldown(0.5f);
            airSpinHoverActive = false;
            // The tink object, or else the collider's object, is what gets recorded as the bounce
            // responder.
            airSpinBounceResponders.Add(tinkEffect != null
                ? tinkEffect.gameObject.GetInstanceID() : collider.gameObject.GetInstanceID());
            airSpinQueuedBounce = true;
            hero.StartDownspikeInvulnerability();
            hero.DownspikeBounce(false, null);
            // Only bounces without a tink responder spawn the mod's clash feedback at the closest
            // point.
            if (tinkEffect == null)
                SpawnAirSpinSceneFeedback(airSpinClashFxPrefab, collider.ClosestPoint(centre));
            return true;
        }
        /// <summary>
        /// Spike dealers, and dealers whose hazard type is SPIKES or TOLL, count as bounce hazards.
        /// A null dealer never does.
        /// </summary>
        private static bool IsAirSpinBounceHazard(DamageHero damageHero)
        {
            return damageHero != null && (damageHero.IsDamagerSpikes()
                || damageHero.hazardType == GlobalEnums.HazardType.SPIKES
                || damageHero.hazardType == GlobalEnums.HazardType.TOLL);
        }
    }
}
