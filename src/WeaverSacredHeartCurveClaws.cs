/*
 * Steers a boomerang-style tool projectile toward enemies by overriding its velocity, which is
 * held both in a private ToolBoomerang field (reached through reflection) and in its Rigidbody2D.
 * Configure ties the component to its tool, body and boomerang and subscribes to every child
 * DamageEnemies. Each hit pauses steering briefly and schedules a reset of damage memory so
 * enemies can be struck again; the first hit also starts a countdown that ends in BreakNative.
 * AfterNativeFixedUpdate does the per-step turning, HandleTerrainCollision bounces off terrain,
 * and both stop acting once IsActive is false. The timer fields use -1 to mean not scheduled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed class WeaverSacredHeartCurveClaws : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles are resolved once per type, and each use checks them for null, so a
        /// missing member falls back to the rigidbody or is skipped.
        /// </summary>
        private static readonly FieldInfo BodyVelocityField = AccessTools.Field(typeof(ToolBoomerang), "bodyVelocity");
        private static readonly FieldInfo CurrentStateField = AccessTools.Field(typeof(ToolBoomerang), "currentState");
        private static readonly MethodInfo StartBodyControlMethod = AccessTools.Method(typeof(ToolBoomerang), "StartBodyControl");

        private ToolItem tool;
        private ToolBoomerang boomerang;
        private Rigidbody2D body;
        private DamageEnemies[] damagers;
        private HealthManager target;
        private HealthManager lastHitTarget;
        private bool subscribed;
        private bool breaking;
        private float expireTime;
        private float resumeHomingTime;
        private float clearDamageTime;

        /// <summary>
        /// True only while the behaviour is enabled, not breaking, fully configured and the tool
        /// still passes CanApplyHoming; Update disables the component as soon as this turns false.
        /// </summary>
        internal bool IsActive
        {
            get { return enabled && !breaking && tool != null && boomerang != null && body != null && WeaverSacredHeart.CanApplyHoming(tool); }
        }

        internal void Configure(ToolItem sourceTool, DamageEnemies sourceDamager, Rigidbody2D sourceBody, ToolBoomerang sourceBoomerang)
        {
            // Unsubscribing before the damagers array is replaced removes the handlers from the
            // previous set, which would otherwise keep calling OnDamagedEnemy.
            Unsubscribe();
            tool = sourceTool;
            boomerang = sourceBoomerang;
            body = sourceBody;
            damagers = GetComponentsInChildren<DamageEnemies>(true);
            target = null;
            lastHitTarget = null;
            breaking = false;
            expireTime = -1f;
            resumeHomingTime = -1f;
            clearDamageTime = -1f;
            Subscribe();
            enabled = true;
        }

        private void Update()
        {
            if (!IsActive)
            {
                enabled = false;
                return;
            }

            // Checked before the damage reset, so an expired projectile breaks without re-arming
            // its damagers.
            if (expireTime > 0f && Time.time >= expireTime)
            {
                BreakNative();
                return;
            }

            if (clearDamageTime > 0f && Time.time >= clearDamageTime)
            {
                clearDamageTime = -1f;
                ResetDamageMemory();
            }
        }

        internal void AfterNativeFixedUpdate()
        {
            // Steering waits while resumeHomingTime is in the future; hits and terrain bounces set
            // it a short delay ahead.
            if (!IsActive || IsNativeBroken() || Time.time < resumeHomingTime) return;

            if (!WeaverSacredHeart.IsValidTarget(target))
            {
                target = ChooseNextTarget();
            }
            // With no target, the native velocity is left untouched.
            if (target == null) return;

            Vector2 toTarget = (Vector2)target.TargetPoint - body.position;
            // Too close to the target point to get a stable direction.
            if (toTarget.sqrMagnitude < 0.0001f) return;

            EnsureNativeBodyControl();

            Vector2 currentVelocity = GetNativeVelocity();
            // The speed never drops below 28 or the configured minimum: for example, a current
            // speed of 20 with a minimum of 18 gives max(20, max(18, 28)) = 28.
            float desiredSpeed = Mathf.Max(currentVelocity.magnitude, Mathf.Max(WeaverSacredHeart.GetMinProjectileSpeed(), 28f));
            Vector2 currentDirection = currentVelocity.sqrMagnitude > 0.0001f
                ? currentVelocity.normalized
                : toTarget.normalized;
            float degreesPerSecond = WeaverCrestPlugin.SacredHeartTurnRate != null ? WeaverCrestPlugin.SacredHeartTurnRate.Value : 520f;
            // The configured rate is raised to at least 1080 degrees per second, which at a 0.02 s
            // fixed step allows 21.6 degrees of turn per step; RotateTowards never overshoots the
            // target direction.
            float stableTurnRate = Mathf.Max(degreesPerSecond, 1080f);
            float radiansThisFrame = stableTurnRate * Mathf.Deg2Rad * Time.fixedDeltaTime;
            Vector3 newDirection = Vector3.RotateTowards(currentDirection, toTarget.normalized, radiansThisFrame, 0f);
            Vector2 newVelocity = new Vector2(newDirection.x, newDirection.y).normalized * desiredSpeed;
            SetNativeVelocity(newVelocity);
        }

        internal bool HandleTerrainCollision(Collision2D collision)
        {
            // Returns false for non-terrain contacts or when inactive, leaving the collision to
            // the caller.
            if (!IsActive || collision == null || collision.gameObject.layer != (int)PhysicsLayers.TERRAIN) return false;

            Vector2 incoming = GetNativeVelocity();
            Vector2 normal = Vector2.zero;
            if (collision.contactCount > 0)
            {
                normal = collision.GetContact(0).normal;
            }

            // Mirrors the incoming velocity about the first contact normal; with no usable normal
            // it simply reverses the velocity.
            Vector2 reflected = normal.sqrMagnitude > 0.001f
                ? Vector2.Reflect(incoming, normal)
                : -incoming;
            // A zero incoming velocity reflects to zero, so the projectile is relaunched upward at
            // the minimum speed instead.
            if (reflected.sqrMagnitude < 0.001f)
            {
                reflected = Vector2.up * Mathf.Max(WeaverSacredHeart.GetMinProjectileSpeed(), 28f);
            }

            EnsureNativeBodyControl();
            SetNativeVelocity(reflected);
            // The old target is dropped and steering resumes after 0.03 s, so the bounce is not
            // immediately turned back into the wall.
            target = null;
            resumeHomingTime = Time.time + 0.03f;
            return true;
        }

        private void OnDamagedEnemy(HealthManager healthManager)
        {
            if (healthManager == null || breaking) return;
            // Only the first hit starts the expiry countdown; later hits do not extend it.
            if (expireTime < 0f)
            {
                expireTime = Time.time + WeaverSacredHeart.CurveClawsExpireAfterFirstHit;
            }

            // Remembered so that ChooseNextTarget skips this enemy. Homing resumes after 0.14 s
            // and the damagers are reset at 0.16 s, letting the same enemy be hit again later.
            lastHitTarget = healthManager;
            target = null;
            resumeHomingTime = Time.time + 0.14f;
            clearDamageTime = Time.time + 0.16f;
        }

        private HealthManager ChooseNextTarget()
        {
            // Exclusions stay null while nothing has been hit yet.
            HashSet<HealthManager> exclusions = null;
            if (lastHitTarget != null)
            {
                exclusions = new HashSet<HealthManager>();
                exclusions.Add(lastHitTarget);
            }
            return WeaverSacredHeart.FindNearestTarget(body.position, exclusions, true);
        }

        private void EnsureNativeBodyControl()
        {
            if (boomerang == null || body == null) return;

            // Body control is restarted when the body is kinematic, when the state cannot be read,
            // or when the state is anything other than 1. Afterwards the body is forced to dynamic
            // and woken so that the written velocity takes effect.
            bool isInReturn = body.bodyType == RigidbodyType2D.Kinematic;
            if (CurrentStateField != null)
            {
                object currentState = CurrentStateField.GetValue(boomerang);
                isInReturn = isInReturn || currentState == null || Convert.ToInt32(currentState) != 1;
            }

            if (isInReturn && StartBodyControlMethod != null)
            {
                StartBodyControlMethod.Invoke(boomerang, null);
            }

            body.bodyType = RigidbodyType2D.Dynamic;
            body.WakeUp();
        }

        private Vector2 GetNativeVelocity()
        {
            // Prefers the boomerang's own velocity field and falls back to the rigidbody.
            if (BodyVelocityField != null && boomerang != null)
            {
                object value = BodyVelocityField.GetValue(boomerang);
                if (value is Vector2)
                {
                    return (Vector2)value;
                }
            }
            return body != null ? body.linearVelocity : Vector2.zero;
        }

        private void SetNativeVelocity(Vector2 velocity)
        {
            // Both copies are written so that the boomerang's field and the physics body agree;
            // the damager directions then follow the new heading.
            if (BodyVelocityField != null && boomerang != null)
            {
                BodyVelocityField.SetValue(boomerang, velocity);
            }
            if (body != null)
            {
                body.linearVelocity = velocity;
            }

            float angle = velocity.DirectionToAngle();
            for (int i = 0; damagers != null && i < damagers.Length; i++)
            {
                if (damagers[i] != null)
                {
                    damagers[i].direction = angle;
                }
            }
        }

        private void ResetDamageMemory()
        {
            // Calling ClearLists and then StartDamage lets each damager hit enemies it has already
            // struck.
            for (int i = 0; damagers != null && i < damagers.Length; i++)
            {
                if (damagers[i] == null) continue;
                damagers[i].ClearLists();
                damagers[i].StartDamage();
            }
        }

        private bool IsNativeBroken()
        {
            // Returns false when the state cannot be read, so steering continues; otherwise it
            // returns true only for a state value of 3.
            if (CurrentStateField == null || boomerang == null) return false;
            object currentState = CurrentStateField.GetValue(boomerang);
            return currentState != null && Convert.ToInt32(currentState) == 3;
        }

        private void BreakNative()
        {
            // Setting breaking first makes IsActive false and makes repeat calls return early.
            if (breaking) return;
            breaking = true;
            enabled = false;
            if (boomerang != null)
            {
                boomerang.Break();
            }
        }

        private void Subscribe()
        {
            // The flag prevents handlers from being added twice when Configure runs again.
            if (subscribed) return;
            for (int i = 0; damagers != null && i < damagers.Length; i++)
            {
                if (damagers[i] != null)
                {
                    damagers[i].DamagedEnemyHealthManager += OnDamagedEnemy;
                }
            }
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed) return;
            for (int i = 0; damagers != null && i < damagers.Length; i++)
            {
                if (damagers[i] != null)
                {
                    damagers[i].DamagedEnemyHealthManager -= OnDamagedEnemy;
                }
            }
            subscribed = false;
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void OnDestroy()
        {
            Unsubscribe();
        }
    }
}
