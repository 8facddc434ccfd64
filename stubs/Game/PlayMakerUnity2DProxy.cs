// Stand-in for PlayMaker's 2D physics proxy: forwards trigger and collision messages to the FSMs' actions.
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

public class PlayMakerUnity2DProxy : MonoBehaviour
{
    /// <summary>
    /// Only trigger messages are handled here; PlayMaker's 2D proxy also forwards the 2D collision
    /// enter, stay and exit messages, which this stub drops.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D coll)
    {
        foreach (FsmStateAction action in ActiveActions())
        {
            Trigger2dEvent trigger = action as Trigger2dEvent;
            if (trigger != null)
            {
                trigger.DoTriggerEnter2D(coll);
            }
        }
    }

    private void OnTriggerStay2D(Collider2D coll)
    {
        foreach (FsmStateAction action in ActiveActions())
        {
            Trigger2dEvent trigger = action as Trigger2dEvent;
            if (trigger != null)
            {
                trigger.DoTriggerStay2D(coll);
            }
        }
    }

    private void OnTriggerExit2D(Collider2D coll)
    {
        foreach (FsmStateAction action in ActiveActions())
        {
            Trigger2dEvent trigger = action as Trigger2dEvent;
            if (trigger != null)
            {
                trigger.DoTriggerExit2D(coll);
            }
        }
    }

    private FsmStateAction[] ActiveActions()
    {
        List<FsmStateAction> actions = new List<FsmStateAction>();
        foreach (PlayMakerFSM machine in GetComponents<PlayMakerFSM>())
        {
            FsmState state = machine.Fsm.ActiveState;
            if (state != null && state.Actions != null)
            {
                actions.AddRange(state.Actions);
            }
        }
        return actions.ToArray();
    }
}
