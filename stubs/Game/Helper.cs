// Stand-in for the game's Helper: ray and line probes against colliders.
using UnityEngine;

public static class Helper
{
    public static bool IsRayHittingNoTriggers(Vector2 origin, Vector2 direction, float length, int layerMask)
    {
        return IsRayHittingNoTriggers(origin, direction, length, layerMask, out RaycastHit2D _);
    }

    public static bool IsRayHittingNoTriggers(Vector2 origin, Vector2 direction, float length, int layerMask, out RaycastHit2D closestHit)
    {
        foreach (RaycastHit2D hit in Physics2D.RaycastAll(origin, direction, length, layerMask))
        {
            if (hit.collider != null && !hit.collider.isTrigger)
            {
                closestHit = hit;
                return true;
            }
        }
        closestHit = default(RaycastHit2D);
        return false;
    }

    public static bool LineCast2DHit(Vector2 start, Vector2 end, int layerMask, ref RaycastHit2D hit)
    {
        hit = Physics2D.Linecast(start, end, layerMask);
        return hit.collider != null;
    }
}
