namespace WeaverCrestMod;

/// <summary>
/// Names of the hero's own clips that the scripted moves play on her body animator.
/// </summary>
internal static class WeaverMoveCatalog
{
    internal const string IdleClip = "Idle";
    internal const string CounterGuardStanceClip = "Parry Stance Ground";
    internal const string CounterGuardGrabWindupClip = "Parry Clash";
    internal const string CounterGuardGrabRushClip = "Dash";
}
