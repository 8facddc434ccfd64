using System;
using System.Collections.Generic;

namespace WeaverCrestMod;

/// <summary>
/// Takes a sprite animator away from the game's animation controller on the same object, so the
/// clips a scripted move plays are not replaced on the controller's next update.
/// </summary>
internal static class WeaverControlLease
{
    private static readonly List<HeroAnimationController> Persistent = new List<HeroAnimationController>();

    /// <summary>
    /// The controller stays off through every clip change of the move, until a change is made
    /// WithEvents.
    /// </summary>
    internal static void AcquirePersistent(tk2dSpriteAnimator animator)
    {
        HeroAnimationController controller = animator != null ? animator.GetComponent<HeroAnimationController>() : null;
        if (controller == null || !controller.controlEnabled)
        {
            return;
        }
        controller.controlEnabled = false;
        Persistent.Add(controller);
    }

    /// <summary>
    /// Runs a clip change that the controllers are meant to see: every persistent lease is handed
    /// back first, so the controllers take the change and its animation events from here on.
    /// </summary>
    internal static void WithEvents(Action change)
    {
        for (int i = 0; i < Persistent.Count; i++)
        {
            if (Persistent[i] != null)
            {
                Persistent[i].controlEnabled = true;
            }
        }
        Persistent.Clear();
        change();
    }
}
