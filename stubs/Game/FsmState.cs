// Stand-in for PlayMaker's FsmState: a named state that runs its actions and lists its transitions.
namespace HutongGames.PlayMaker
{
    public class FsmState
    {
        public string Name = "";
        public FsmStateAction[] Actions = new FsmStateAction[0];
        public FsmTransition[] Transitions = new FsmTransition[0];

        private bool active;
        private bool finishedSent;

        public FsmState(Fsm fsm)
        {
            Fsm = fsm;
        }

        public Fsm Fsm { get; set; }

        internal void OnEnter()
        {
            active = true;
            finishedSent = false;
            int entry = Fsm.SwitchCount;
            FsmStateAction[] actions = Actions ?? new FsmStateAction[0];
            for (int i = 0; i < actions.Length; i++)
            {
                if (actions[i] != null)
                {
                    actions[i].Begin(this);
                }
            }
            for (int i = 0; i < actions.Length; i++)
            {
                FsmStateAction action = actions[i];
                if (action == null || !action.Enabled)
                {
                    continue;
                }
                action.OnEnter();
                if (Fsm.SwitchCount != entry)
                {
                    return;
                }
            }
            CheckAllFinished();
        }

        internal void OnUpdate()
        {
            Run(0);
        }

        internal void OnFixedUpdate()
        {
            Run(1);
        }

        internal void OnLateUpdate()
        {
            Run(2);
        }

        internal void OnExit()
        {
            active = false;
            FsmStateAction[] actions = Actions ?? new FsmStateAction[0];
            for (int i = 0; i < actions.Length; i++)
            {
                FsmStateAction action = actions[i];
                if (action == null || !action.Enabled)
                {
                    continue;
                }
                action.OnExit();
            }
        }

        /// <summary>
        /// Every enabled, unfinished action gets its fixed and late update calls here on every
        /// step, whereas PlayMaker calls those only for actions that set Fsm.HandleFixedUpdate or
        /// Fsm.HandleLateUpdate.
        /// </summary>
        private void Run(int step)
        {
            int entry = Fsm.SwitchCount;
            FsmStateAction[] actions = Actions ?? new FsmStateAction[0];
            for (int i = 0; i < actions.Length; i++)
            {
                FsmStateAction action = actions[i];
                if (action == null || !action.Enabled || action.Finished)
                {
                    continue;
                }
                if (step == 0)
                {
                    action.OnUpdate();
                }
                else if (step == 1)
                {
                    action.OnFixedUpdate();
                }
                else
                {
                    action.OnLateUpdate();
                }
                if (Fsm.SwitchCount != entry)
                {
                    return;
                }
            }
            CheckAllFinished();
        }

        private void CheckAllFinished()
        {
            if (!active || finishedSent)
            {
                return;
            }
            FsmStateAction[] actions = Actions ?? new FsmStateAction[0];
            for (int i = 0; i < actions.Length; i++)
            {
                if (actions[i] != null && actions[i].Enabled && !actions[i].Finished)
                {
                    return;
                }
            }
            finishedSent = true;
            Fsm.Event(FsmEvent.Finished);
        }
    }
}
