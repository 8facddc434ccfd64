// Stand-in for PlayMaker's Fsm: the state machine that holds states, events and variables and follows transitions.
using System.Collections.Generic;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        private const int MaxSwitchDepth = 100;

        public string Name = "FSM";
        public string StartState = "";
        public FsmState[] States = new FsmState[0];
        public FsmEvent[] Events = new FsmEvent[0];
        public FsmVariables Variables = new FsmVariables();
        public bool RestartOnEnable = true;
        public List<Fsm> SubFsmList = new List<Fsm>();

        private GameObject gameObject;
        private int switchDepth;

        public PlayMakerFSM FsmComponent { get; private set; }
        public FsmState ActiveState { get; private set; }
        public FsmState PreviousActiveState { get; private set; }
        public bool Started { get; private set; }
        public bool Initialized { get; private set; }
        internal int SwitchCount { get; private set; }

        public GameObject GameObject
        {
            get { return FsmComponent != null ? FsmComponent.gameObject : gameObject; }
        }

        public string ActiveStateName
        {
            get { return ActiveState != null ? ActiveState.Name : ""; }
        }

        internal void Init(PlayMakerFSM component)
        {
            FsmComponent = component;
            gameObject = component != null ? component.gameObject : null;
            foreach (FsmState state in States ?? new FsmState[0])
            {
                if (state != null)
                {
                    state.Fsm = this;
                }
            }
            Initialized = true;
        }

        internal void Start()
        {
            if (!Initialized)
            {
                Init(FsmComponent);
            }
            Started = true;
            FsmState start = GetState(StartState);
            if (start == null && States != null && States.Length > 0)
            {
                start = States[0];
            }
            FsmExecutionStack.PushFsm(this);
            try
            {
                SwitchState(start);
            }
            finally
            {
                FsmExecutionStack.PopFsm();
            }
        }

        internal void Stop()
        {
            if (ActiveState != null)
            {
                FsmState exiting = ActiveState;
                ActiveState = null;
                SwitchCount++;
                exiting.OnExit();
                PreviousActiveState = exiting;
            }
            Started = false;
        }

        public void Update()
        {
            Step(0);
        }

        public void FixedUpdate()
        {
            Step(1);
        }

        public void LateUpdate()
        {
            Step(2);
        }

        public FsmState GetState(string stateName)
        {
            if (States == null || stateName == null)
            {
                return null;
            }
            for (int i = 0; i < States.Length; i++)
            {
                if (States[i] != null && States[i].Name == stateName)
                {
                    return States[i];
                }
            }
            return null;
        }

        public void SetState(string stateName)
        {
            FsmState state = GetState(stateName);
            if (state == null)
            {
                return;
            }
            FsmExecutionStack.PushFsm(this);
            try
            {
                SwitchState(state);
            }
            finally
            {
                FsmExecutionStack.PopFsm();
            }
        }

        public void Event(string eventName)
        {
            Event(FsmEvent.GetFsmEvent(eventName));
        }

        public void Event(FsmEvent fsmEvent)
        {
            if (fsmEvent == null || ActiveState == null)
            {
                return;
            }
            // Only the active state's own transitions are searched here, whereas PlayMaker also
            // checks the FSM's global transitions, so an event that only a global transition
            // handles does nothing in this stub.
            FsmTransition transition = FindTransition(ActiveState.Transitions, fsmEvent);
            if (transition == null)
            {
                return;
            }
            FsmState target = transition.ToFsmState ?? GetState(transition.ToState);
            if (target == null)
            {
                return;
            }
            FsmExecutionStack.PushFsm(this);
            try
            {
                SwitchState(target);
            }
            finally
            {
                FsmExecutionStack.PopFsm();
            }
        }

        public void Event(FsmEventTarget eventTarget, FsmEvent fsmEvent)
        {
            if (fsmEvent == null)
            {
                return;
            }
            if (eventTarget == null || eventTarget.target == FsmEventTarget.EventTarget.Self)
            {
                Event(fsmEvent);
                return;
            }
            switch (eventTarget.target)
            {
                case FsmEventTarget.EventTarget.FSMComponent:
                    if (eventTarget.fsmComponent != null)
                    {
                        eventTarget.fsmComponent.Fsm.Event(fsmEvent);
                    }
                    break;
                case FsmEventTarget.EventTarget.GameObject:
                case FsmEventTarget.EventTarget.GameObjectFSM:
                    GameObject target = GetOwnerDefaultTarget(eventTarget.gameObject);
                    if (target == null)
                    {
                        break;
                    }
                    PlayMakerFSM[] machines = eventTarget.sendToChildren != null && eventTarget.sendToChildren.Value
                        ? target.GetComponentsInChildren<PlayMakerFSM>(true)
                        : target.GetComponents<PlayMakerFSM>();
                    string fsmName = eventTarget.fsmName != null ? eventTarget.fsmName.Value : null;
                    foreach (PlayMakerFSM machine in machines)
                    {
                        if (eventTarget.target == FsmEventTarget.EventTarget.GameObject
                            || string.IsNullOrEmpty(fsmName) || machine.FsmName == fsmName)
                        {
                            machine.Fsm.Event(fsmEvent);
                        }
                    }
                    break;
                // Every FSM in the list receives the event here, including this one, whereas
                // PlayMaker's broadcast target can be set to leave out the sending FSM.
                case FsmEventTarget.EventTarget.BroadcastAll:
                    foreach (PlayMakerFSM machine in new List<PlayMakerFSM>(PlayMakerFSM.FsmList))
                    {
                        machine.Fsm.Event(fsmEvent);
                    }
                    break;
                default:
                    Event(fsmEvent);
                    break;
            }
        }

        public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault)
        {
            if (ownerDefault == null)
            {
                return null;
            }
            if (ownerDefault.OwnerOption == OwnerDefaultOption.UseOwner)
            {
                return GameObject;
            }
            return ownerDefault.GameObject != null ? ownerDefault.GameObject.Value : null;
        }

        private void SwitchState(FsmState toState)
        {
            if (toState == null || switchDepth >= MaxSwitchDepth)
            {
                return;
            }
            switchDepth++;
            try
            {
                FsmState exiting = ActiveState;
                SwitchCount++;
                if (exiting != null)
                {
                    exiting.OnExit();
                }
                PreviousActiveState = exiting;
                ActiveState = toState;
                toState.Fsm = this;
                toState.OnEnter();
            }
            finally
            {
                switchDepth--;
            }
        }

        private void Step(int step)
        {
            if (ActiveState == null)
            {
                return;
            }
            FsmExecutionStack.PushFsm(this);
            try
            {
                if (step == 0)
                {
                    ActiveState.OnUpdate();
                }
                else if (step == 1)
                {
                    ActiveState.OnFixedUpdate();
                }
                else
                {
                    ActiveState.OnLateUpdate();
                }
            }
            finally
            {
                FsmExecutionStack.PopFsm();
            }
        }

        private static FsmTransition FindTransition(FsmTransition[] transitions, FsmEvent fsmEvent)
        {
            if (transitions == null)
            {
                return null;
            }
            for (int i = 0; i < transitions.Length; i++)
            {
                FsmTransition transition = transitions[i];
                if (transition != null && transition.FsmEvent != null && transition.FsmEvent.Name == fsmEvent.Name)
                {
                    return transition;
                }
            }
            return null;
        }
    }
}
