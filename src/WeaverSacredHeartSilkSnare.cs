/*
 * Slides a placed Silk Snare along the ground toward an enemy each physics step, then starts the
 * snare's private Blast coroutine through reflection once the enemy is close. Configure must run
 * first: it records the snare's height above the ground and delays any action by 0.12 s. Each step
 * drops a kept target that fails validation and finds a new one. It fires once the target is
 * inside a small box around the snare; otherwise it takes one horizontal step only if terrain
 * raycasts find no wall ahead and level enough ground below. The triggered flag latches, so the
 * blast is started at most once per Configure.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod;

// Fait glisser la Silk Snare au sol vers l'ennemi le plus proche, puis lance son
// Blast par réflexion une fois la cible à portée.
internal sealed class WeaverSacredHeartSilkSnare : MonoBehaviour
{
    /// <summary>
    /// Looked up once by name; if SilkSnare lacks either member, TriggerBlast only marks the snare
    /// as triggered.
    /// </summary>
    private static readonly MethodInfo blastMethod =
        AccessTools.Method(typeof(SilkSnare), "Blast");

    private static readonly FieldInfo endRoutineField =
        AccessTools.Field(typeof(SilkSnare), "endRoutine");

    private ToolItem tool;
    private SilkSnare snare;
    private HealthManager target;
    private bool triggered;
    private float activateTime;
    private float groundOffset;
    private bool hasGroundOffset;

    internal void Configure(ToolItem sourceTool, SilkSnare sourceSnare)
    {
        tool = sourceTool;
        snare = sourceSnare;
        target = null;
        triggered = false;
        activateTime = Time.time + 0.12f;
        // The offset measured here is added back on every ground snap, so the snare keeps the same
        // height above the floor while it slides.
        hasGroundOffset = TryCaptureGroundOffset();
        enabled = true;
    }

    private void FixedUpdate()
    {
        if (tool == null || snare == null || !snare.gameObject.activeInHierarchy || !WeaverSacredHeart.CanApplyHoming(tool))
        {
            enabled = false;
            return;
        }

        // After the blast the component stays enabled but does nothing.
        if (triggered || Time.time < activateTime)
        {
            return;
        }

        if (!WeaverSacredHeart.IsValidTarget(target))
        {
            target = WeaverSacredHeart.FindNearestTarget(snare.transform.position, null, true);
        }

        if (target == null)
        {
            return;
        }

        Vector2 pos = snare.transform.position;
        Vector2 targetPoint = target.TargetPoint;
        // Trigger box is 0.85 wide on each side and 2.75 tall on each side. A target 0.5 to the
        // right and 2 up fires; one 1.0 to the right does not.
        if (Mathf.Abs(targetPoint.x - pos.x) <= 0.85f &&
            Mathf.Abs(targetPoint.y - pos.y) <= 2.75f)
        {
            TriggerBlast();
            return;
        }

        // With a minimum projectile speed of 10 this gives max(3.2, 5.5) = 5.5; with 20 it gives
        // 6.4.
        float speed =
            Mathf.Max(WeaverSacredHeart.GetMinProjectileSpeed() * 0.32f, 5.5f);
        // MoveTowards never passes the target's x, so the snare cannot overshoot sideways.
        float nextX =
            Mathf.MoveTowards(pos.x, targetPoint.x, speed * Time.fixedDeltaTime);
        float direction = Mathf.Sign(nextX - pos.x);
        float stepDistance = Mathf.Abs(nextX - pos.x);
        // No step is taken when the snare is already at the target's x, a wall is ahead, no ground
        // is found, or the ground jumps more than 0.75. The snare stays put and retries next step.
        if (Mathf.Abs(direction) < 0.1f ||
            IsTerrainBlocked(pos, direction, stepDistance) ||
            !TryFindGround(nextX, pos.y, out float groundY) ||
            Mathf.Abs(groundY - pos.y) > 0.75f)
        {
            return;
        }

        snare.transform.position = new Vector3(
            nextX,
            groundY,
            snare.transform.position.z);
    }

    private bool TryCaptureGroundOffset()
    {
        // Casting from 1.5 above over 4 units finds ground up to 2.5 below the snare.
        RaycastHit2D hit = Physics2D.Raycast(
            (Vector2)snare.transform.position + Vector2.up * 1.5f,
            Vector2.down,
            4f,
            PhysicsConstants.ALL_TERRAIN_LAYER);
        if (hit.collider == null)
        {
            groundOffset = 0f;
            return false;
        }

        // For example, a snare at y 3.2 over ground at 3.0 stores an offset of 0.2.
        groundOffset = snare.transform.position.y - hit.point.y;
        return true;
    }

    private bool TryFindGround(float x, float currentY, out float resultY)
    {
        // The ray covers ground from 2 above to 3 below the current height.
        Vector2 origin = new Vector2(x, currentY + 2f);
        RaycastHit2D hit = Physics2D.Raycast(
            origin,
            Vector2.down,
            5f,
            PhysicsConstants.ALL_TERRAIN_LAYER);
        if (hit.collider == null)
        {
            resultY = currentY;
            return false;
        }

        resultY = hit.point.y + (hasGroundOffset ? groundOffset : 0f);
        return true;
    }

    private bool IsTerrainBlocked(
        Vector2 current,
        float direction,
        float distance)
    {
        // A step of almost zero length is never treated as blocked.
        if (distance <= 0.001f)
        {
            return false;
        }

        // The ray is raised 0.35 so that it clears the floor the snare rests on, and it reaches
        // 0.12 past the step.
        Vector2 origin = current + Vector2.up * 0.35f;
        RaycastHit2D hit = Physics2D.Raycast(
            origin,
            Vector2.right * direction,
            distance + 0.12f,
            PhysicsConstants.ALL_TERRAIN_LAYER);
        return hit.collider != null;
    }

    private void TriggerBlast()
    {
        if (snare == null ||
            blastMethod == null ||
            endRoutineField == null)
        {
            triggered = true;
            return;
        }

        // A non-null endRoutine is taken as a routine already running, so no second coroutine is
        // started.
        if (endRoutineField.GetValue(snare) != null)
        {
            triggered = true;
            return;
        }

        IEnumerator routine = blastMethod.Invoke(snare, null) as IEnumerator;
        if (routine == null)
        {
            triggered = true;
            return;
        }

        // The coroutine runs on the snare itself and is stored in endRoutine, where the check
        // above will find it.
        Coroutine active = snare.StartCoroutine(routine);
        endRoutineField.SetValue(snare, active);
        triggered = true;
    }
}
