/*
 * Takes an enemy projectile that has just been struck, sends it back faster, and lets it hit
 * enemies. Reflect gathers the collider, break handles, rigidbody and velocity manager, then works
 * out a reversed, slightly tilted velocity. FixedUpdate and LateUpdate rewrite that velocity every
 * frame and sweep the path covered since the last check for enemies. When there is no usable
 * rigidbody, LateUpdate moves the transform itself. The first enemy that reports damage, or the
 * end of the lifetime, requests one break through whichever break route exists. IsReflectedSource
 * lets other code tell whether a hit source is a reflected projectile.
 */
using System.Collections.Generic;
using GlobalEnums;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed class WeaverReflectedProjectile : MonoBehaviour
    {
        private const float MinimumReflectedSpeed = 34f;
        /// <summary>
        /// Reflected speed is the incoming speed times this factor, clamped to the minimum and
        /// maximum around it.
        /// </summary>
        private const float ReflectedSpeedMultiplier = 2.6f;
        private const float MaximumReflectedSpeed = 72f;
        private const float RandomDeflectionDegrees = 11f;
        /// <summary>
        /// Enemy damage arms when either limit is reached first: this much unscaled time since the
        /// reflection, or the distance below from the reflection point.
        /// </summary>
        private const float EnemyDamageArmTime = 0.035f;
        private const float EnemyDamageArmDistance = 0.45f;
        /// <summary>
        /// Counted in unscaled seconds from the reflection; when it runs out, CheckLifetime
        /// requests a break even if nothing was hit.
        /// </summary>
        private const float MaximumLifetime = 5f;
        /// <summary>
        /// Instance IDs of HealthManagers already tried during this reflection, so each enemy is
        /// sent at most one Hit. Reflect, OnEnable and OnDisable clear it.
        /// </summary>
        private readonly HashSet<int> checkedEnemyTargets = new HashSet<int>();
        private Rigidbody2D body;
        private ProjectileVelocityManager velocityManager;
        private Collider2D projectileCollider;
        private IBreakableProjectile breakable;
        private EnemyBullet enemyBullet;
        private Vector2 reflectedVelocity;
        private Vector2 reflectedAt;
        private Vector2 previousPosition;
        private float reflectedTime;
        private bool reflected;
        private bool enemyHitConsumed;
        private bool breakRequested;
        private string sourceMove;

        internal bool IsReflected => reflected;

        /// <summary>
        /// Returns false and changes nothing when the projectile is already reflected, so a second
        /// strike cannot reverse it again. Otherwise it always returns true.
        /// </summary>
        internal bool Reflect(Collider2D sourceCollider, IBreakableProjectile sourceBreakable, EnemyBullet sourceBullet,
            Vector2 strikeOrigin, string moveName)
        {
            if (reflected) return false;

            projectileCollider = sourceCollider;
            breakable = sourceBreakable;
            enemyBullet = sourceBullet;
            // This label is used only in the hit log message.
            sourceMove = string.IsNullOrEmpty(moveName) ? "Weaver attack" : moveName;
            // The rigidbody is searched in order: the struck collider's attached body, then one on
            // this object, then one on any child, including inactive children.
            body = sourceCollider != null ? sourceCollider.attachedRigidbody : null;
            if (body == null) body = GetComponent<Rigidbody2D>();
            if (body == null) body = GetComponentInChildren<Rigidbody2D>(true);
            // A body under a HealthManager belongs to an enemy, so it is dropped. That leaves body
            // null, and LateUpdate then moves the transform by hand.
            if (body != null && body.GetComponentInParent<HealthManager>() != null) body = null;
            velocityManager = body != null ? body.GetComponent<ProjectileVelocityManager>() : null;
            if (velocityManager == null) velocityManager = GetComponent<ProjectileVelocityManager>();
            if (velocityManager == null) velocityManager = GetComponentInChildren<ProjectileVelocityManager>(true);
            // The incoming velocity falls back step by step: rigidbody velocity, then the
            // manager's desired velocity, then the vector from the projectile to the hero (or the
            // strike origin), then transform.right. A step is skipped when its squared speed is
            // below 0.01.
            Vector2 previousVelocity = body != null ? body.linearVelocity : Vector2.zero;
            if (previousVelocity.sqrMagnitude < 0.01f && velocityManager != null)
                previousVelocity = velocityManager.DesiredVelocity;
            if (previousVelocity.sqrMagnitude < 0.01f)
            {
                Vector2 aimPoint = HeroController.instance != null
                    ? (Vector2)HeroController.instance.transform.position
                    : strikeOrigin;
                // After the negation below, a stationary projectile flies from the hero's side
                // toward and past the projectile, that is, away from the hero.
                previousVelocity = aimPoint - (Vector2)transform.position;
            }
            if (previousVelocity.sqrMagnitude < 0.01f) previousVelocity = transform.right;

            // The 14 floor means a slow shot still leaves at 36.4. For example, incoming 10
            // becomes 14, and 14 × 2.6 = 36.4. Incoming 30 gives 78, which is clamped to 72.
            float incomingSpeed = Mathf.Max(previousVelocity.magnitude, 14f);
            float reflectedSpeed = Mathf.Clamp(incomingSpeed * ReflectedSpeedMultiplier,
                MinimumReflectedSpeed, MaximumReflectedSpeed);
            float deflectionAngle = UnityEngine.Random.Range(-RandomDeflectionDegrees, RandomDeflectionDegrees);
            // The reversed direction is rotated about Z by a random angle between −11 and +11
            // degrees.
            Vector2 reflectedDirection = Quaternion.Euler(0f, 0f, deflectionAngle) *
                (Vector3)(-previousVelocity.normalized);
            reflectedVelocity = reflectedDirection.normalized * reflectedSpeed;
            reflected = true;
            enemyHitConsumed = false;
            breakRequested = false;
            // Unscaled time keeps the arming delay and lifetime the same during slow motion or
            // pauses of timeScale.
            reflectedTime = Time.unscaledTime;
            reflectedAt = transform.position;
            // Resetting previousPosition here makes the first sweep start at the reflection point
            // rather than at a stale position.
            previousPosition = transform.position;
            checkedEnemyTargets.Clear();
            ApplyReflectedVelocity();
            return true;
        }

        /// <summary>
        /// Walks from the source up through its parents. It is true if any level has a component
        /// that is currently reflected.
        /// </summary>
        internal static bool IsReflectedSource(GameObject source)
        {
            var current = source != null ? source.transform : null;
            while (current != null)
            {
                var reflectedProjectile = current.GetComponent<WeaverReflectedProjectile>();
                if (reflectedProjectile != null && reflectedProjectile.IsReflected) return true;
                current = current.parent;
            }
            return false;
        }

        /// <summary>
        /// Clears all reflection state when the object is enabled, so it is not reflected until
        /// Reflect runs.
        /// </summary>
        private void OnEnable()
        {
            reflected = false;
            enemyHitConsumed = false;
            breakRequested = false;
            checkedEnemyTargets.Clear();
        }

        /// <summary>
        /// Also drops the cached references, so a later Reflect resolves them again from scratch.
        /// </summary>
        private void OnDisable()
        {
            reflected = false;
            enemyHitConsumed = false;
            breakRequested = false;
            checkedEnemyTargets.Clear();
            body = null;
            velocityManager = null;
            projectileCollider = null;
            breakable = null;
            enemyBullet = null;
        }

        /// <summary>
        /// Sweeps the physics-step movement before rewriting velocity, so the segment checked is
        /// the one actually travelled.
        /// </summary>
        private void FixedUpdate()
        {
            if (!reflected) return;
            Vector2 currentPosition = transform.position;
            SweepForEnemy(previousPosition, currentPosition);
            previousPosition = currentPosition;
            ApplyReflectedVelocity();
            CheckLifetime();
        }

        /// <summary>
        /// With no rigidbody, the projectile moves here by reflectedVelocity × deltaTime and sweeps
        /// exactly that segment.
        /// </summary>
        private void LateUpdate()
        {
            if (!reflected) return;
            ApplyReflectedVelocity();
            if (body == null)
            {
                Vector2 from = transform.position;
                Vector2 to = from + reflectedVelocity * Time.deltaTime;
                transform.position = to;
                SweepForEnemy(from, to);
                previousPosition = to;
            }
            CheckLifetime();
        }

        private void ApplyReflectedVelocity()
        {
            if (velocityManager != null) velocityManager.DesiredVelocity = reflectedVelocity;
            if (body != null) body.linearVelocity = reflectedVelocity;
        }

        /// <summary>
        /// Samples circles along the segment, spaced at most 0.7 × radius apart (never closer than
        /// 0.12). For example, a distance of 1.0 with radius 0.28 gives spacing 0.196 and ceil(5.1)
        /// = 6 steps, which is 7 samples including both ends.
        /// </summary>
        private void SweepForEnemy(Vector2 from, Vector2 to)
        {
            if (!reflected || enemyHitConsumed) return;
            bool armed = Time.unscaledTime - reflectedTime >= EnemyDamageArmTime ||
                Vector2.Distance(reflectedAt, to) >= EnemyDamageArmDistance;
            if (!armed) return;

            float sweepRadius = GetSweepRadius();
            float distance = Vector2.Distance(from, to);
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / Mathf.Max(0.12f, sweepRadius * 0.7f)));
            // −5 is ~4 in two's complement: every layer bit set except bit 2.
            const int layerMask = -5;
            for (int step = 0; step <= steps && !enemyHitConsumed; step++)
            {
                Vector2 samplePoint = Vector2.Lerp(from, to, step / (float)steps);
                foreach (var hit in WeaverAttackQueries.OverlapCircleAll(samplePoint, sweepRadius, layerMask,
                    float.NegativeInfinity, float.PositiveInfinity, "SweepForEnemy"))
                {
                    // The filters keep only enabled, active colliders on the ENEMIES layer and the
                    // hero's plane that are not part of this projectile. Each must belong to a
                    // living, enabled HealthManager in a loaded scene that is not charmed.
                    if (hit == null || !hit.enabled || !hit.gameObject.activeInHierarchy) continue;
                    if (hit.gameObject.layer != (int)PhysLayers.ENEMIES || !hit.transform.IsOnHeroPlane()) continue;
                    if (hit.transform.IsChildOf(transform)) continue;
                    var targetHealth = hit.GetComponentInParent<HealthManager>();
                    if (targetHealth == null || !targetHealth.isActiveAndEnabled || targetHealth.GetIsDead()) continue;
                    if (!targetHealth.gameObject.activeInHierarchy) continue;
                    var componentScene = targetHealth.gameObject.scene;
                    if (!componentScene.IsValid()) continue;
                    if (!targetHealth.gameObject.scene.isLoaded || !targetHealth.transform.IsOnHeroPlane()) continue;
                    if (WeaverNeedolinCharm.IsCharmed(targetHealth)) continue;
                    // Add returns false for a duplicate. The ID is recorded before Hit, so an
                    // enemy that does not take damage is still not tried again.
                    if (!checkedEnemyTargets.Add(targetHealth.GetInstanceID())) continue;
                    var response = (IHitResponder.Response)targetHealth.Hit(BuildReflectedHit());
                    // Only a DamageEnemy response uses up the projectile; other responses let the
                    // sweep go on to further colliders.
                    if (response != IHitResponder.Response.DamageEnemy) continue;
                    enemyHitConsumed = true;
                    WeaverCrestPlugin.ModLog.LogInfo(sourceMove + " reflected projectile hit enemy '" +
                        targetHealth.gameObject.name + "'.");
                    BreakAfterEnemyHit();
                    break;
                }
            }
        }

        /// <summary>
        /// Half of the collider's larger bounds extent, clamped to 0.18–0.75, or 0.28 when there is
        /// no collider.
        /// </summary>
        private float GetSweepRadius()
        {
            if (projectileCollider == null) return 0.28f;
            Vector3 extents = projectileCollider.bounds.extents;
            return Mathf.Clamp(Mathf.Max(extents.x, extents.y), 0.18f, 0.75f);
        }

        /// <summary>
        /// Builds a hero nail hit that scales with the player's nail upgrades and damage, both
        /// falling back to 1 without PlayerData. Direction is the travel angle in 0–360 degrees.
        /// For example, velocity (0, −1) gives atan2 −90, and adding 360 then Repeat gives 270.
        /// </summary>
        private HitInstance BuildReflectedHit()
        {
            int nailLevel = PlayerData.instance != null ? PlayerData.instance.nailUpgrades + 1 : 1;
            int rawNailDamage = PlayerData.instance != null ? Mathf.Max(1, PlayerData.instance.nailDamage) : 1;
            float reflectedAngle = Mathf.Repeat(Mathf.Atan2(reflectedVelocity.y, reflectedVelocity.x) *
                Mathf.Rad2Deg + 360f, 360f);
            return new HitInstance
            {
                Source = HeroController.instance != null ? HeroController.instance.gameObject : gameObject,
                IsFirstHit = true,
                AttackType = AttackTypes.Nail,
                NailElement = NailElements.None,
                IsUsingNeedleDamageMult = true,
                DamageScalingLevel = nailLevel,
                DamageDealt = rawNailDamage,
                Direction = reflectedAngle,
                MagnitudeMultiplier = 1.15f,
                Multiplier = 1f,
                HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Full,
                SilkGeneration = HitSilkGeneration.Full,
                IsHeroDamage = true,
                IsNailTag = true,
                StunDamage = 1f,
                NonLethal = false,
                CanTriggerBouncePod = true
            };
        }

        private void CheckLifetime()
        {
            if (reflected && Time.unscaledTime - reflectedTime >= MaximumLifetime) BreakAfterEnemyHit();
        }

        /// <summary>
        /// breakRequested makes this run once per reflection. Routes are tried in priority order:
        /// breakable queue, then EnemyBullet.Break, then the air-spin break event as a last resort.
        /// </summary>
        private void BreakAfterEnemyHit()
        {
            if (!reflected || breakRequested) return;
            breakRequested = true;
            if (breakable != null)
            {
                breakable.QueueBreak(new IBreakableProjectile.HitInfo { isWall = false });
                return;
            }
            if (enemyBullet != null)
            {
                enemyBullet.Break();
                return;
            }
            WeaverCombat.SendAirSpinProjectileBreakEvent(projectileCollider, gameObject);
        }
    }
}
