// Stand-in for PlayMaker's FsmTemplate and FsmTemplateControl: a shared FSM asset and the reference to it.
using HutongGames.PlayMaker;
using UnityEngine;

public class FsmTemplate : ScriptableObject
{
    public Fsm fsm;
}

namespace HutongGames.PlayMaker
{
    public class FsmTemplateControl
    {
        public FsmTemplate fsmTemplate;
    }
}
