/*
 * Reroutes the ATTACK transitions of the hero's two ground-sprint states to an added "Weaver Dash
 * Start" state when equipped, and back to their recorded targets when not. Apply inserts that
 * state and three hold states the first time it is equipped. It records each transition's original
 * target in the caller's dictionary so later calls can restore it. The start state's action hands
 * control to WeaverCombat. A Harmony prefix gives WeaverCombat a chance to replace the target of
 * every state switch on the hero's sprint FSM.
 */
using HarmonyLib;
using HutongGames.PlayMaker;
using System;
using System.Collections.Generic;

namespace WeaverCrestMod
{
    internal static class WeaverSprintStateRegistry
    {
        /// <summary>
        /// Returns the Weaver start state, which may be null when not equipped and never added. It
        /// also returns null if the FSM or either sprint state is missing.
        /// </summary>
        internal static FsmState Apply(Fsm fsm, bool equipped, Dictionary<FsmTransition, FsmState> originals)
        {
            if (fsm == null || fsm.States == null) return null;
            FsmState right = fsm.GetState("Ground Sprint R");
            FsmState left = fsm.GetState("Ground Sprint L");
            if (right == null || left == null) return null;
            FsmState weaverStart = fsm.GetState("Weaver Dash Start");
            // The states are added only once; later calls find them by name.
            if (equipped && weaverStart == null)
            {
                var states = new List<FsmState>(fsm.States);
                weaverStart = new FsmState(fsm)
                {
                    Name = "Weaver Dash Start",
                    Actions = new FsmStateAction[] { new WeaverSprintStartAction() },
                    Transitions = new FsmTransition[0]
                };
                states.Add(weaverStart);
                string[] helperNames = { "Weaver Dash Antic", "Weaver Dash Attack", "Weaver Dash Skid" };
                for (int i = 0; i < helperNames.Length; i++)
                    states.Add(new FsmState(fsm)
                    {
                        Name = helperNames[i],
                        Actions = new FsmStateAction[] { new WeaverSprintHoldAction() },
                        Transitions = new FsmTransition[0]
                    });
                fsm.States = states.ToArray();
            }
            foreach (FsmState state in new FsmState[] { right, left })
            {
                if (state.Transitions == null) continue;
                foreach (FsmTransition transition in state.Transitions)
                {
                    if (transition.EventName != "ATTACK") continue;
                    // An original is recorded the first time each transition is seen. If it
                    // already points at Weaver Dash Start, "Dash Stab Dir" is used as its
                    // original. A transition with no resolvable original is left as it is.
                    if (!originals.TryGetValue(transition, out FsmState original))
                    {
                        original = transition.ToState == "Weaver Dash Start"
                            ? fsm.GetState("Dash Stab Dir")
                            : transition.ToFsmState ?? fsm.GetState(transition.ToState);
                        if (original == null) continue;
                        originals.Add(transition, original);
                    }
                    // When equipped, weaverStart is non-null here because it was either found or
                    // created above.
                    FsmState target = equipped ? weaverStart : original;
                    // Both the name and the state reference are set, so lookups by either one
                    // agree.
                    transition.ToState = target.Name;
                    transition.ToFsmState = target;
                }
            }
            return weaverStart;
        }
    }

    internal sealed class WeaverSprintStartAction : FsmStateAction
    {
        public override void OnEnter()
        {
            WeaverCombat combat = WeaverCombat.For(HeroController.instance);
            if (combat != null) combat.StartRegisteredWeaverSprint();
        }
    }

    /// <summary>
    /// Entering a hold state runs no action.
    /// </summary>
    internal sealed class WeaverSprintHoldAction : FsmStateAction
    {
        public override void OnEnter()
        {
        }
    }

    [HarmonyPatch(typeof(Fsm), "SwitchState", new Type[] { typeof(FsmState) })]
    internal static class WeaverSprintStateRoutingPatch
    {
        // Switches on any other FSM are left alone. Because toState is passed by ref,
        // RouteWeaverSprintState can change which state the sprint FSM enters.
        private static void Prefix(Fsm __instance, ref FsmState toState)
        {
            HeroController hero = HeroController.instance;
            if (hero == null || hero.sprintFSM == null || __instance != hero.sprintFSM.Fsm)
                return;
            WeaverCombat combat = WeaverCombat.For(hero);
            if (combat != null) combat.RouteWeaverSprintState(__instance, ref toState);
        }
    }
}
