/*
 * Gives ordinary tool projectiles gradual homing. Each physics step it finds the nearest usable
 * enemy, rotates the current velocity toward it within a turn-rate limit, and writes the result
 * through ProjectileVelocityManager when one exists or straight to the Rigidbody2D otherwise.
 * Configure must run first to cache the body, damagers, velocity manager and projectile interface.
 * Harpoon tools also listen for damage events: each enemy they hit is excluded from later
 * targeting, and once no target is left a timer recycles the projectile to its pool. OnDisable
 * drops the target, the hit set and the timer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed class WeaverSacredHeartHoming : MonoBehaviour
    {
        private ToolItem tool;
        private DamageEnemies damager;
        private DamageEnemies[] allDamagers;
        private Rigidbody2D body;
        private ProjectileVelocityManager velocityManager;
        private IProjectile projectile;
        private HealthManager target;
        private bool isHarpoon;
        private bool subscribedToDamagers;
        private float harpoonExpireTime;

        internal void Configure(ToolItem sourceTool, DamageEnemies sourceDamager, Rigidbody2D sourceBody)
        {
            UnsubscribeDamagers();
            tool = sourceTool;
            damager = sourceDamager;
            body = sourceBody;
            // Includes inactive children, so every damager gets its direction updated and, for
            // harpoons, its damage event hooked.
            allDamagers = GetComponentsInChildren<DamageEnemies>(true);
            velocityManager = GetComponent<ProjectileVelocityManager>();
            if (velocityManager == null)
            {
                velocityManager = GetComponentInChildren<ProjectileVelocityManager>(true);
            }
            projectile = GetComponent<IProjectile>();
            if (projectile == null)
            {
                projectile = GetComponentInChildren<IProjectile>(true);
            }
            target = null;
            isHarpoon = WeaverSacredHeart.IsHarpoonTool(tool);
            // The hit set is cleared on reuse, so a pooled harpoon starts with no exclusions.
            harpoonHitTargets.Clear();
            harpoonExpireTime = -1f;
            if (isHarpoon)
            {
                SubscribeDamagers();
            }
            enabled = true;
        }

        private void OnDisable()
        {
            UnsubscribeDamagers();
            target = null;
            harpoonHitTargets.Clear();
            harpoonExpireTime = -1f;
        }

        private void OnDestroy()
        {
            UnsubscribeDamagers();
        }

        private void FixedUpdate()
        {
            // Harpoon expiry is checked before the tool validity test, so it still runs when
            // homing no longer applies.
            if (isHarpoon && harpoonExpireTime > 0f && Time.time >= harpoonExpireTime)
            {
                ExpireHarpoon();
                return;
            }
            if (tool == null || body == null || !WeaverSacredHeart.CanApplyHoming(tool))
            {
                enabled = false;
                return;
            }

            // The current target is kept until it dies, deactivates, becomes charmed or, for a
            // harpoon, has been hit.
            if (!IsTargetUsable(target))
            {
                target = FindTarget();
            }

            if (target == null)
            {
                // The timer starts only after at least one hit and is set only once; finding a
                // target again cancels it.
                if (isHarpoon && harpoonHitTargets.Count > 0 && harpoonExpireTime < 0f)
                {
                    harpoonExpireTime = Time.time + WeaverSacredHeart.HarpoonNoTargetExpireDelay;
                }
                return;
            }

            if (isHarpoon) harpoonExpireTime = -1f;

            Vector2 currentVelocity = body.linearVelocity;
            float speed = currentVelocity.magnitude;
            float minSpeed = WeaverCrestPlugin.SacredHeartMinSpeed != null ? WeaverCrestPlugin.SacredHeartMinSpeed.Value : 18f;
            // For example, a projectile moving at 10 units per second with the default minimum of
            // 18 is sped up to 18, while faster ones keep their speed.
            if (speed < minSpeed)
            {
                speed = minSpeed;
            }

            Vector2 origin = body.position;
            Vector3 delta = (Vector2)target.TargetPoint - origin;
            if (delta.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Vector2 currentDirection = currentVelocity.sqrMagnitude > 0.0001f
                ? currentVelocity.normalized
                : ((Vector2)delta).normalized;
            float degreesPerSecond = WeaverCrestPlugin.SacredHeartTurnRate != null ? WeaverCrestPlugin.SacredHeartTurnRate.Value : 520f;
            // At the default 520 degrees per second and a 0.02 s step, the heading turns at most
            // 10.4 degrees per step.
            float radiansThisFrame = degreesPerSecond * Mathf.Deg2Rad * Time.fixedDeltaTime;
            Vector3 newDirection = Vector3.RotateTowards(currentDirection, delta.normalized, radiansThisFrame, 0f);
            Vector2 newVelocity = new Vector2(newDirection.x, newDirection.y).normalized * speed;
            ApplyVelocity(newVelocity);
        }

        private void ApplyVelocity(Vector2 velocity)
        {
            // When a velocity manager exists, only its DesiredVelocity is set; otherwise the body
            // is written directly.
            if (velocityManager != null)
            {
                velocityManager.DesiredVelocity = velocity;
            }
            else
            {
                body.linearVelocity = velocity;
            }

            // Every damager's direction is set to the new flight heading, and VelocityWasSet then
            // tells the projectile its velocity changed.
            float angle = velocity.DirectionToAngle();
            if (damager != null)
            {
                damager.direction = angle;
            }
            if (allDamagers != null)
            {
                for (int i = 0; i < allDamagers.Length; i++)
                {
                    if (allDamagers[i] != null)
                    {
                        allDamagers[i].direction = angle;
                    }
                }
            }
            if (projectile != null)
            {
                projectile.VelocityWasSet();
            }
        }

        private void SubscribeDamagers()
        {
            // Skipped when already subscribed, which prevents duplicate handlers.
            if (subscribedToDamagers || allDamagers == null) return;
            for (int i = 0; i < allDamagers.Length; i++)
            {
                if (allDamagers[i] != null)
                {
                    allDamagers[i].DamagedEnemyHealthManager += OnHarpoonDamagedEnemy;
                }
            }
            subscribedToDamagers = true;
        }

        private void UnsubscribeDamagers()
        {
            // With no damager array there is nothing to detach, so only the flag is reset.
            if (!subscribedToDamagers || allDamagers == null)
            {
                subscribedToDamagers = false;
                return;
            }
            for (int i = 0; i < allDamagers.Length; i++)
            {
                if (allDamagers[i] != null)
                {
                    allDamagers[i].DamagedEnemyHealthManager -= OnHarpoonDamagedEnemy;
                }
            }
            subscribedToDamagers = false;
        }

        private void OnHarpoonDamagedEnemy(HealthManager healthManager)
        {
            // Each hit enemy joins the exclusion set. If it was the current target, a new one is
            // chosen on the next step, and any pending expiry is cancelled.
            if (!isHarpoon || healthManager == null) return;
            harpoonHitTargets.Add(healthManager);
            if (target == healthManager)
            {
                target = null;
            }
            harpoonExpireTime = -1f;
        }

        private void ExpireHarpoon()
        {
            enabled = false;
            // Recycle is called only while the object is active in the hierarchy.
            if (gameObject.activeInHierarchy)
            {
                ObjectPoolExtensions.Recycle(gameObject);
            }
        }


        private HealthManager FindTarget()
        {
            float range = WeaverCrestPlugin.SacredHeartHomingRange != null ? WeaverCrestPlugin.SacredHeartHomingRange.Value : 9f;
            Vector2 origin = body.position;
            // Layer mask with bits 11, 15 and 31 set, so only colliders on those layers are
            // considered.
            int targetMask = (1 << 11) | (1 << 15) | (1 << 31);
            Collider2D[] colliders = Physics2D.OverlapCircleAll(origin, range, targetMask);
            HealthManager best = null;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < colliders.Length; i++)
            {
                Collider2D collider = colliders[i];
                if (collider == null) continue;

                // Colliders on child objects resolve to the HealthManager on a parent, so one
                // enemy can appear several times; a duplicate at an equal distance fails the
                // comparison below and is skipped.
                HealthManager candidate = collider.GetComponentInParent<HealthManager>();
                if (!IsTargetUsable(candidate)) continue;

                Vector2 delta = (Vector2)candidate.TargetPoint - origin;
                // Squared distances are compared, which avoids a square root for each candidate.
                float distance = delta.sqrMagnitude;
                if (distance >= bestDistance) continue;
                // Line of sight is tested only for a candidate nearer than the current best, so
                // only improving candidates pay for a raycast.
                if (!HasLineOfSight(origin, delta, Mathf.Sqrt(distance))) continue;

                bestDistance = distance;
                best = candidate;
            }

            return best;
        }

        private bool IsTargetUsable(HealthManager candidate)
        {
            // Harpoons also reject enemies they have already hit.
            if (!IsValidTarget(candidate)) return false;
            if (!isHarpoon) return true;
            return !harpoonHitTargets.Contains(candidate);
        }

        private static bool IsValidTarget(HealthManager candidate)
        {
            // An enemy qualifies only if it is alive with positive hp, is active and enabled, and
            // is not charmed.
            return candidate != null
                && candidate.isActiveAndEnabled
                && candidate.gameObject.activeInHierarchy
                && !candidate.isDead
                && candidate.hp > 0
                && !WeaverNeedolinCharm.IsCharmed(candidate);
        }

        private static bool HasLineOfSight(Vector2 origin, Vector2 delta, float distance)
        {
            // When the setting is absent or turned off, any target in range counts as visible.
            if (WeaverCrestPlugin.SacredHeartRequireLineOfSight == null || !WeaverCrestPlugin.SacredHeartRequireLineOfSight.Value) return true;
            // Targets within 0.01 units are treated as visible without a raycast.
            if (distance <= 0.01f) return true;

            RaycastHit2D hit = Physics2D.Raycast(origin, delta.normalized, distance, PhysicsConstants.ALL_TERRAIN_LAYER);
            return hit.collider == null;
        }

        /// <summary>
        /// Initialised at declaration, so Configure and OnDisable can clear it before any hit.
        /// </summary>
        private readonly HashSet<HealthManager> harpoonHitTargets = new HashSet<HealthManager>();
    }
}
