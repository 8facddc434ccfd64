using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    // Exactly-one-loss per settled hit while the Weaver mask is standing:
    // the first claim within an active event consumes one mask and plays the
    // consumed feedback; any further claim in the same event finds nothing.
    internal static class WeaverDamageSettlement
    {
        /// <summary>
        /// Set by Begin and cleared by End; TryClaim does nothing outside that window.
        /// </summary>
        private static bool active;
        private static int healthLoss;
        /// <summary>
        /// Latched by the first TryClaim so a second claim in the same event returns false without
        /// consuming another mask.
        /// </summary>
        private static bool applied;

        internal static bool Active { get { return active; } }

        internal static void Begin(int loss)
        {
            active = true;
            healthLoss = loss;
            applied = false;
        }
        internal static void End()
        {
            active = false;
            healthLoss = 0;
            applied = false;
        }

        /// <summary>
        /// Returns false and loss 0 when no event is open or it was already claimed.
        /// </summary>
        internal static bool TryClaim(out int loss)
        {
            loss = 0;
            if (!active || applied)
                return false;
            applied = true;                    // one loss per settled event
            loss = healthLoss;
            WeaverMaskArmor.ConsumeOne();
            WeaverMaskHud.PlayConsumed();
            WeaverCrestPlugin.ModLog.LogInfo("Weaver mask absorbed a hit (real health lost="
                + loss + ", masks left=" + WeaverMaskArmor.Count + ").");
            return true;
        }
    }

    // While the Weaver mask is standing, a hit is redirected into a single
    // one-damage enemy hit on Hornet so it lands on a mask.
    internal static class WeaverMaskDowngrade
    {
        /// <summary>
        /// Raised only around the re-entrant TakeDamage below so the injected hit is not absorbed
        /// again.
        /// </summary>
        private static bool injecting;
        internal static bool IsInjecting { get { return injecting; } }

        internal static bool MaskStanding()
        {
            // The injected one-damage hit must pass through as a normal hit, otherwise Absorb
            // would recurse.
            if (injecting)
                return false;
            if (!WeaverCombat.IsWeaverEquipped() || !WeaverMaskArmor.HasAny)
                return false;
            return HeroController.instance != null;
        }

        internal static bool Absorb(GameObject attacker)
        {
            if (!MaskStanding())
                return false;
            var hero = HeroController.instance;
            // Returns true without injecting, so the caller still treats the hit as handled.
            if (!hero.CanTakeDamage())
                return true;                   // immune: vanilla ignores it too
            // A null attacker falls back to the hero itself as damage source.
            var source = attacker != null ? attacker : hero.gameObject;
            injecting = true;
            try
            {
                hero.TakeDamage(source, ImpactSide(hero, attacker),
                    1, GlobalEnums.HazardType.ENEMY, GlobalEnums.DamagePropertyFlags.None);
            }
            finally
            {
                // Cleared in finally so a throwing TakeDamage cannot leave absorption disabled.
                injecting = false;
            }
            return true;
        }

        private static GlobalEnums.CollisionSide ImpactSide(
            HeroController hero,
            GameObject attacker)
        {
            // With no usable attacker position, the side follows the hero's facing instead.
            if (attacker != null && attacker != hero.gameObject
                && attacker.transform != null)
            {
                bool right = attacker.transform.position.x > hero.transform.position.x;
                return right ? GlobalEnums.CollisionSide.right
                    : GlobalEnums.CollisionSide.left;
            }
            return hero.cState.facingRight
                ? GlobalEnums.CollisionSide.right
                : GlobalEnums.CollisionSide.left;
        }
    }
}
