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
