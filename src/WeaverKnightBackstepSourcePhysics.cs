namespace WeaverCrestMod;

/// <summary>
/// Physics of the hero's body as the backstep takes it over from the game.
/// </summary>
internal static class WeaverKnightBackstepSourcePhysics
{
    /// <summary>
    /// The gravity scale of the hero's body when nothing has switched gravity off or changed it.
    /// </summary>
    internal const float NormalHeroGravity = 1f;
}
