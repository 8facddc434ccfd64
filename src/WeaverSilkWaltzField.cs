using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// The Silk Waltz field: the native cross slash catcher that every Silk Waltz cast copies.
    /// Creating it ahead of the first cast loads its bundles, clips and sounds off the cast's
    /// frame; a missing catcher leaves the cast to its generated field.
    /// </summary>
    internal static class WeaverSilkWaltzField
    {
        /// <summary>
        /// When set, the warm-up logs what the created field holds.
        /// </summary>
        internal static bool DebugComponentWarmup;

        internal static void EnsureCreated()
        {
            GameObject field = WeaverCombat.EnsureCrossSlashZoneAssets();
            if (DebugComponentWarmup)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Silk Waltz field warm-up: template=" + (field != null)
                    + (field != null
                        ? ", renderers=" + field.GetComponentsInChildren<Renderer>(true).Length
                            + ", particles=" + field.GetComponentsInChildren<ParticleSystem>(true).Length
                            + ", animators=" + field.GetComponentsInChildren<Animator>(true).Length
                        : "")
                    + ".");
            }
        }
    }
}
