using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace WeaverCrestMod;

/// Lets the Down Dive combat state decide whether the hero may turn to face
/// left, right, or flip its sprite while the dive is being resolved.
[HarmonyPatch]
internal static class WeaverDownDiveSlideFacingPatch
{
    /// <summary>
    /// Every targeted method shares one prefix, so the original method's name is the only way the
    /// Down Dive state can tell which facing change is being asked for.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(HeroController), "FaceLeft");
        yield return AccessTools.Method(typeof(HeroController), "FaceRight");
        yield return AccessTools.Method(typeof(HeroController), "FlipSprite");
    }

    private static bool Prefix(HeroController __instance, MethodBase __originalMethod)
    {
        // Returning false skips the native facing change entirely, so the hero keeps its current
        // facing for that call.
        return WeaverCombat.For(__instance).AllowDownDiveFacingChange(__originalMethod.Name);
    }
}

/// Lets Down Dive and Air Spin claim the native bounceable tink callbacks before
/// the game handles them. `OnBounceableTinkDown` is reported as the
/// actual-direction case.
[HarmonyPatch]
internal static class WeaverDownDiveNativeTinkPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        const string method = "OnBounceableTink";
        yield return AccessTools.Method(typeof(DamageEnemies), method);
        yield return AccessTools.Method(typeof(DamageEnemies), method + "Down");
        yield return AccessTools.Method(typeof(DamageEnemies), method + "Up");
        yield return AccessTools.Method(typeof(DamageEnemies), method + "Left");
        yield return AccessTools.Method(typeof(DamageEnemies), method + "Right");
    }

    /// <summary>
    /// The native tink handler runs only when neither Down Dive nor Air Spin claims the callback;
    /// Down Dive is asked first, and Air Spin is not consulted once Down Dive claims it.
    /// </summary>
    private static bool Prefix(DamageEnemies __instance, MethodBase __originalMethod)
    {
        // Only the Down variant counts as the actual-direction case; the plain, Up, Left and Right
        // callbacks are all reported as false.
        bool isActualDirectionApplication =
            __originalMethod.Name == "OnBounceableTinkDown";
        return !WeaverCombat.CaptureDownDiveTink(__instance, isActualDirectionApplication) &&
               !WeaverCombat.CaptureAirSpinTink(__instance, isActualDirectionApplication);
    }
}
