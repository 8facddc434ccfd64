using UnityEngine;

namespace WeaverCrestMod;

/// <summary>
/// The mod's effects are drawn on the hero's plane. An object keeps its render depth while it
/// still exists and lies on that plane; one destroyed or moved off it has left it.
/// </summary>
internal static class WeaverRenderDepth
{
    internal static bool IsCurrent(GameObject target)
    {
        return target != null && target.transform.IsOnHeroPlane();
    }
}
