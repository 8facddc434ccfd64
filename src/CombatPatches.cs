/*
 * Harmony prefixes that intercept PlayMaker actions checking whether the hero can be damaged,
 * grabbed or stunned, or that start wound sub-FSMs. Each check can claim the hit: first the
 * counter-guard gate, then the parried-attack registry, then the mask downgrade. When one of them
 * claims it, the action reports "cannot take damage" or finishes silently, and the original
 * OnEnter is skipped. When none claims it, the prefix returns true and the game's own check runs.
 * The shared state behind these decisions sits in WeaverCombat, WeaverParriedAttackRegistry and
 * WeaverMaskDowngrade.
 */
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using System;
using UnityEngine;

namespace WeaverCrestMod
{
    [HarmonyPatch(typeof(CanHeroTakeDamage), "OnEnter")]
    internal static class WeaverMaskCanHeroTakeDamagePatch
    {
        private static bool Prefix(CanHeroTakeDamage __instance)
        {
            // The counter-guard gate runs before the parry registry and before Absorb, so Absorb
            // is reached only after both earlier checks decline.
            if (WeaverCounterGuardGate.Blocks(__instance.Owner))
            {
                // Sending cannotTakeDmgEvent and then Finish makes the owning FSM take its
                // "immune" branch, as if the original check had failed.
                __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
                __instance.Finish();
                return false;
            }

            if (WeaverParriedAttackRegistry.ContainsScriptSource(__instance.Owner))
            {
                __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
                __instance.Finish();
                return false;
            }

            // Absorb comes last and also decides the outcome: false lets the normal damage check
            // run.
            if (!WeaverMaskDowngrade.Absorb(__instance.Owner)) return true;

            __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
            __instance.Finish();
            return false;
        }
    }

    [HarmonyPatch(typeof(CanHeroBeGrabbed), "OnEnter")]
    internal static class WeaverMaskCanHeroBeGrabbedPatch
    {
        private static bool Prefix(CanHeroBeGrabbed __instance)
        {
            HeroController hero = HeroController.instance;
            if (hero == null) return true;
            if (WeaverCounterGuardGate.Blocks(__instance.Owner))
            {
                __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
                __instance.Finish();
                return false;
            }

            // A pending bell-bind hit hands control to the game's grab logic before the parry
            // registry or mask are consulted. The counter-guard gate above still runs first.
            if (hero.WillDoBellBindHit()) return true;

            if (WeaverParriedAttackRegistry.ContainsScriptSource(__instance.Owner))
            {
                __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
                __instance.Finish();
                return false;
            }

            if (!WeaverMaskDowngrade.Absorb(__instance.Owner)) return true;

            __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
            __instance.Finish();
            return false;
        }
    }

    [HarmonyPatch(typeof(CanHeroBeGrabbedV2), "OnEnter")]
    internal static class WeaverMaskCanHeroBeGrabbedV2Patch
    {
        private static bool Prefix(CanHeroBeGrabbedV2 __instance)
        {
            HeroController hero = HeroController.instance;
            if (hero == null) return true;
            if (WeaverCounterGuardGate.Blocks(__instance.Owner))
            {
                __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
                __instance.Finish();
                return false;
            }

            // Unlike the V1 grab patch, this defers to the bell bind only when ignoreBellBind is
            // set and true.
            if (__instance.ignoreBellBind != null && __instance.ignoreBellBind.Value && hero.WillDoBellBindHit())
                return true;

            if (WeaverParriedAttackRegistry.ContainsScriptSource(__instance.Owner))
            {
                __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
                __instance.Finish();
                return false;
            }

            if (!WeaverMaskDowngrade.Absorb(__instance.Owner)) return true;

            __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
            __instance.Finish();
            return false;
        }
    }

    [HarmonyPatch(typeof(SetHeroStunned), "OnEnter")]
    internal static class WeaverMaskSetHeroStunnedPatch
    {
        private static bool Prefix(SetHeroStunned __instance)
        {
            // Only a request to stun is intercepted. Clearing the stun, or a missing flag, always
            // passes through.
            if (__instance.stunned == null || !__instance.stunned.Value) return true;
            if (WeaverCounterGuardGate.Blocks(__instance.Owner))
            {
                // No cannot-damage event exists for a stun, so finishing the action without
                // running it is enough to skip the stun.
                __instance.Finish();
                return false;
            }

            if (WeaverParriedAttackRegistry.ContainsScriptSource(__instance.Owner))
            {
                __instance.Finish();
                return false;
            }
            // Skip the stun while the mask holds Standing.
            if (!WeaverMaskDowngrade.MaskStanding()) return true;
            __instance.Finish();
            return false;
        }
    }

    /// <summary>Standalone Damage Hero FSMs (wound, roar-and-wound, multi-wounder…).</summary>
    [HarmonyPatch(typeof(RunFSM), "OnEnter")]
    internal static class WeaverMaskHarmfulRunFsmPatch
    {
        private static readonly string[] HarmfulTemplates =
        {
            "hornet_multi_wounder",
            "roar_and_wound_states",
            "grab_hero_damage_end",
        };

        private static bool Prefix(RunFSM __instance)
        {
            // The early exit below skips the template lookup whenever none of the three
            // protections applies.
            bool parried = WeaverParriedAttackRegistry.ContainsScriptSource(__instance.Owner);

            WeaverCombat combat = WeaverCombat.For(HeroController.instance);
            bool counterGuard = combat != null && combat.IsCounterGuardActive();

            // MaskStanding only lets the check proceed. Absorb further down decides whether the
            // wound is actually skipped.
            if (!counterGuard && !parried && !WeaverMaskDowngrade.MaskStanding()) return true;

            string templateName = null;
            string fsmName = null;
            try
            {
                // Either link can be missing, which leaves both names null. IsHarmful then rejects
                // them and the original runs.
                FsmTemplate tmpl = __instance.fsmTemplateControl != null
                    ? __instance.fsmTemplateControl.fsmTemplate
                    : null;
                if (tmpl != null)
                {
                    templateName = tmpl.name;
                    fsmName = tmpl.fsm != null ? tmpl.fsm.Name : null;
                }
            }
            catch (Exception)
            {
                // Unexpected PlayMaker definition change: never throw inside the patch.
                return true;
            }

            // Either the template asset name or its inner FSM name may match. For example, a
            // template named "Hornet_Multi_Wounder_v2" matches "hornet_multi_wounder" because the
            // search is a case-insensitive substring test.
            if (!IsHarmful(templateName) && !IsHarmful(fsmName)) return true;

            // The owner counts as the damage source only when it is not part of the hero's own
            // hierarchy. Otherwise null is passed.
            if (counterGuard)
                combat.TryCounterGuardDamage(__instance.Owner != null
                    && !__instance.Owner.transform.IsChildOf(HeroController.instance.transform)
                    ? __instance.Owner : null, GlobalEnums.HazardType.ENEMY);

            // Parried borrowed attack and counter-guard both silence/skip this wound FSM.
            if (parried || counterGuard)
            {
                // Firing finishEvent lets the parent FSM continue as though the wound sub-FSM had
                // run to completion.
                if (__instance.finishEvent != null)
                    __instance.Fsm.Event(__instance.finishEvent);
                __instance.Finish();
                return false;
            }

            // Skip the wound FSM only when the downgrade absorbed it.
            if (!WeaverMaskDowngrade.Absorb(__instance.Owner)) return true;

            if (__instance.finishEvent != null)
                __instance.Fsm.Event(__instance.finishEvent);
            __instance.Finish();
            return false;
        }

        private static bool IsHarmful(string name)
        {
            // A null or empty name is never harmful, so a missing template or FSM name cannot
            // trigger the skip.
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < HarmfulTemplates.Length; i++)
            {
                if (name.IndexOf(HarmfulTemplates[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }

    /// <summary>Counter-guard gate for CanHeroTakeDamageIgnoreInvul.</summary>
    [HarmonyPatch(typeof(CanHeroTakeDamageIgnoreInvul), "OnEnter")]
    internal static class WeaverCounterGuardIgnoreInvulGatePatch
    {
        private static bool Prefix(CanHeroTakeDamageIgnoreInvul __instance)
        {
            // This variant consults only the counter-guard gate. The parry registry and mask
            // downgrade are never checked here.
            if (!WeaverCounterGuardGate.Blocks(__instance.Owner))
                return true;

            __instance.Fsm.Event(__instance.eventTarget, __instance.cannotTakeDmgEvent);
            __instance.Finish();
            return false;
        }
    }

    internal static class WeaverCounterGuardGate
    {
        internal static bool Blocks(GameObject owner)
        {
            HeroController hero = HeroController.instance;
            WeaverCombat combat = hero != null
                ? WeaverCombat.For(hero)
                : null;
            // True only when a hero exists, a WeaverCombat is attached to it and its scripted gate
            // accepts this owner. Any missing piece returns false.
            return combat != null && combat.TryCounterGuardScriptedGate(owner);
        }
    }

    /// <summary>Runs the counter-guard gate on hero parry queries.</summary>
    [HarmonyPatch(typeof(HeroControllerMethods), "SendMethod", new Type[0])]
    internal static class WeaverCounterGuardParryQueryPatch
    {
        private static void Prefix(HeroControllerMethods __instance)
        {
            // Only the two parry-info methods run the gate. Every other method is ignored.
            if (__instance.method != HeroControllerMethods.Method.SendHeroParryInfo
                && __instance.method != HeroControllerMethods.Method.SendHeroParryAnimDone)
                return;

            // The result is discarded and SendMethod always runs, so this call matters only for
            // what the gate does beyond its return value.
            WeaverCounterGuardGate.Blocks(__instance.Owner);
        }
    }
}
