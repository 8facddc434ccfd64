/*
 * Extends a ring tool's flight. Configure sets the ring's private bounce count and break timer
 * through reflection, each bounce refreshes the timer, and after every bounce that leaves hits
 * remaining the ring is pointed at the nearest enemy. The Before and After methods come in pairs
 * around the ring's own terrain and enemy bounce handling. The terrain pair temporarily clears
 * inertCog and needs the value returned by BeforeNativeTerrainBounce passed back to
 * AfterNativeTerrainBounce. After an enemy bounce, the damagers' memory is reset 0.1 s later so
 * enemies can be hit again.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed class WeaverSacredHeartShakraRing : MonoBehaviour
    {
        private static readonly FieldInfo HitsLeftField = AccessTools.Field(typeof(ToolRing), "hitsLeft");
        private static readonly FieldInfo BreakTimerField = AccessTools.Field(typeof(ToolRing), "breakTimer");
        private static readonly FieldInfo SpeedField = AccessTools.Field(typeof(ToolRing), "speed");
        private static readonly FieldInfo InertCogField = AccessTools.Field(typeof(ToolRing), "inertCog");

        private ToolItem tool;
        private ToolRing ring;
        private Rigidbody2D body;
        private DamageEnemies[] damagers;
        private float clearDamageTime;

        internal void Configure(ToolItem sourceTool, Rigidbody2D sourceBody, ToolRing sourceRing)
        {
            tool = sourceTool;
            body = sourceBody;
            ring = sourceRing;
            damagers = GetComponentsInChildren<DamageEnemies>(true);
            clearDamageTime = -1f;
            // The ring's hit count is set to ShakraRingMaxBounces and its break timer to 30;
            // SetField skips any field that is missing.
            SetField(HitsLeftField, ring, WeaverSacredHeart.ShakraRingMaxBounces);
            SetField(BreakTimerField, ring, 30f);
            enabled = true;
        }

        private void Update()
        {
            if (tool == null || ring == null || body == null || !WeaverSacredHeart.CanApplyHoming(tool))
            {
                enabled = false;
                return;
            }

            if (clearDamageTime > 0f && Time.time >= clearDamageTime)
            {
                clearDamageTime = -1f;
                for (int i = 0; damagers != null && i < damagers.Length; i++)
                {
                    if (damagers[i] == null) continue;
                    damagers[i].ClearLists();
                    damagers[i].StartDamage();
                }
            }
        }

        internal object BeforeNativeTerrainBounce()
        {
            SetField(BreakTimerField, ring, 30f);
            // Returns null when the ring or field is unavailable; in those cases RestoreInertCog
            // also writes nothing.
            if (ring == null || InertCogField == null) return null;

            // The original value is handed to the caller so AfterNativeTerrainBounce can put it
            // back.
            object original = InertCogField.GetValue(ring);
            InertCogField.SetValue(ring, null);
            return original;
        }

        internal void AfterNativeTerrainBounce(object originalInertCog)
        {
            RestoreInertCog(originalInertCog);
            AfterBounce(false);
        }

        internal void BeforeNativeEnemyBounce()
        {
            SetField(BreakTimerField, ring, 30f);
        }

        internal void AfterNativeEnemyBounce(GameObject enemy)
        {
            AfterBounce(true);
        }

        private void AfterBounce(bool damagedEnemy)
        {
            // A ring with no hits left, or whose count cannot be read as an int, stops being
            // managed.
            if (!IsStillFlying())
            {
                enabled = false;
                return;
            }

            SetField(BreakTimerField, ring, 30f);
            if (damagedEnemy)
            {
                // Only enemy bounces schedule the damage reset; terrain bounces just retarget.
                clearDamageTime = Time.time + 0.1f;
            }
            Retarget();
        }

        private bool IsStillFlying()
        {
            if (ring == null || body == null || HitsLeftField == null) return false;
            object value = HitsLeftField.GetValue(ring);
            return value is int && (int)value > 0;
        }

        private void Retarget()
        {
            // Retargeting is skipped when no enemy is found, which leaves the native bounce
            // direction in place.
            HealthManager target = WeaverSacredHeart.FindNearestTarget(body.position, null, true);
            if (target == null) return;

            Vector2 toTarget = (Vector2)target.TargetPoint - body.position;
            if (toTarget.sqrMagnitude < 0.0001f) return;

            // The speed is the larger of the current speed and the ring's own speed, which
            // GetNativeSpeed floors at 28: for example, a body at 15 with a field of 20 gives 28.
            float speed = Mathf.Max(body.linearVelocity.magnitude, GetNativeSpeed());
            body.linearVelocity = toTarget.normalized * speed;
            float angle = body.linearVelocity.DirectionToAngle();
            for (int i = 0; damagers != null && i < damagers.Length; i++)
            {
                if (damagers[i] != null)
                {
                    damagers[i].direction = angle;
                }
            }
        }

        private float GetNativeSpeed()
        {
            if (SpeedField != null && ring != null)
            {
                object value = SpeedField.GetValue(ring);
                if (value is float)
                {
                    // A missing or non-float speed falls back to 28.
                    return Mathf.Max((float)value, 28f);
                }
            }
            return 28f;
        }

        private void RestoreInertCog(object original)
        {
            if (ring != null && InertCogField != null)
            {
                InertCogField.SetValue(ring, original);
            }
        }

        private static void SetField(FieldInfo field, object instance, object value)
        {
            if (field != null && instance != null)
            {
                field.SetValue(instance, value);
            }
        }
    }
}
