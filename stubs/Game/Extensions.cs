// Stand-in for the game's Extensions helpers: only the members the mod calls.
using UnityEngine;

public static partial class Extensions
{
    private const float HeroPlaneDepth = 1f;

    public static void SendEventSafe(this PlayMakerFSM fsm, string eventName)
    {
        if (fsm != null && fsm.isActiveAndEnabled)
        {
            fsm.SendEvent(eventName);
        }
    }

    public static float DirectionToAngle(this Vector2 direction)
    {
        return Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
    }

    public static void SetRotation2D(this Transform transform, float rotation)
    {
        Vector3 euler = transform.rotation.eulerAngles;
        euler.z = rotation;
        transform.rotation = Quaternion.Euler(euler);
    }

    public static bool IsOnHeroPlane(this Transform transform)
    {
        if (transform == null)
        {
            return false;
        }
        float heroZ = HeroController.instance != null ? HeroController.instance.transform.position.z : 0f;
        return Mathf.Abs(transform.position.z - heroZ) < HeroPlaneDepth;
    }
}
