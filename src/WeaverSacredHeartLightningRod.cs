/*
 * Steers a thrown tool toward an enemy after one of the two Configure methods picks a mode and
 * re-enables the component. Each LateUpdate checks that the tool, the FSM and CanApplyHoming all
 * still pass and switches itself off as soon as any fails. In rod mode it turns the transform to
 * face the nearest target while the FSM is in "Land" or "Antic". In bola mode it bends the
 * Rigidbody2D's velocity toward a remembered target while the FSM is in "Air".
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod;

// Mode tige : pendant les états "Land" et "Antic" du FSM, l'objet s'oriente vers
// l'ennemi le plus proche. Mode bola : pendant l'état "Air", la vitesse du
// Rigidbody2D est tournée progressivement vers la cible.
internal sealed class WeaverSacredHeartLightningRod : MonoBehaviour
{
    private ToolItem tool;
    private PlayMakerFSM controlFsm;
    private Rigidbody2D body;
    private HealthManager target;
    /// <summary>
    /// Holds RodMode or BolaBallMode; only the Configure methods write it.
    /// </summary>
    private int mode;
    private const int RodMode = 0;
    private const int BolaBallMode = 1;

    internal void ConfigureRod(ToolItem sourceTool, PlayMakerFSM fsm)
    {
        tool = sourceTool;
        controlFsm = fsm;
        body = GetComponent<Rigidbody2D>();
        target = null;
        mode = RodMode;
        // Rod mode is switched on even with no Rigidbody2D, because it mainly rotates the
        // transform.
        enabled = true;
    }

    internal void ConfigureBolaBall(ToolItem sourceTool, PlayMakerFSM fsm)
    {
        tool = sourceTool;
        controlFsm = fsm;
        body = GetComponent<Rigidbody2D>();
        target = null;
        mode = BolaBallMode;
        // Bola mode moves only through the body, so it stays disabled when no Rigidbody2D is
        // found.
        enabled = body != null;
    }

    private void LateUpdate()
    {
        if (tool == null ||
            controlFsm == null ||
            !WeaverSacredHeart.CanApplyHoming(tool))
        {
            // Once switched off, it stays off until a Configure call sets enabled again.
            enabled = false;
            return;
        }

        if (mode == BolaBallMode)
        {
            UpdateBolaBall();
        }
        else
        {
            UpdateRodAim();
        }
    }

    private void UpdateBolaBall()
    {
        if (body == null || !string.Equals(controlFsm.ActiveStateName, "Air", System.StringComparison.Ordinal))
        {
            return;
        }

        // The target is kept across frames and searched for again only when IsValidTarget rejects
        // it.
        if (!WeaverSacredHeart.IsValidTarget(target))
        {
            target = WeaverSacredHeart.FindNearestTarget(body.position, null, true);
        }

        if (target == null)
        {
            return;
        }

        Vector2 desired = (Vector2)target.TargetPoint - body.position;
        // When the ball sits almost on the target point, the direction is too short to normalize
        // reliably, so the velocity is left alone.
        if (desired.sqrMagnitude < 0.0001f)
        {
            return;
        }

        Vector2 velocity = body.linearVelocity;
        // A slow ball is raised to the minimum projectile speed; a faster one keeps its speed.
        float speed = Mathf.Max(velocity.magnitude, WeaverSacredHeart.GetMinProjectileSpeed());
        // A nearly stopped ball takes the target direction as its heading, so it leaves straight
        // toward the target.
        Vector2 current = velocity.sqrMagnitude > 0.0001f
            ? velocity.normalized
            : desired.normalized;
        float configuredRate = WeaverCrestPlugin.SacredHeartTurnRate != null
            ? WeaverCrestPlugin.SacredHeartTurnRate.Value
            : 520f;
        // Rates under 720 are raised to 720, so the 520 fallback also gives 720. At 720 degrees
        // per second and a 0.016 s frame, the turn is capped at 11.52 degrees, about 0.2 radians.
        float degreesPerSecond = Mathf.Max(configuredRate, 720f);
        float maxRadians = degreesPerSecond * Mathf.Deg2Rad * Time.deltaTime;
        Vector3 heading = Vector3.RotateTowards(
            current,
            desired.normalized,
            maxRadians,
            0f);
        // Only the direction changes; the result is renormalized and scaled back to the chosen
        // speed.
        body.linearVelocity = new Vector2(heading.x, heading.y).normalized * speed;
    }

    private void UpdateRodAim()
    {
        string state = controlFsm.ActiveStateName;
        if (!string.Equals(state, "Land", System.StringComparison.Ordinal) &&
            !string.Equals(state, "Antic", System.StringComparison.Ordinal))
        {
            return;
        }

        Vector2 origin = transform.position;
        // Rod mode caches no target and takes the nearest one again every frame.
        HealthManager nearest = WeaverSacredHeart.FindNearestTarget(origin, null, true);
        if (nearest == null)
        {
            return;
        }

        Vector2 desired = (Vector2)nearest.TargetPoint - origin;
        if (desired.sqrMagnitude < 0.0001f)
        {
            return;
        }

        float angle = desired.DirectionToAngle() - 90f;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
        // A kinematic body also gets the angle so its physics rotation matches the transform;
        // other body types only have the transform turned.
        if (body != null && body.bodyType == RigidbodyType2D.Kinematic)
        {
            body.rotation = angle;
        }
    }
}
