// Stand-in for PlayMaker's FsmStateAction: one step of a state, entered, updated and exited with it.
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public abstract class FsmStateAction
    {
        public bool Enabled = true;

        public Fsm Fsm { get; set; }
        public FsmState State { get; set; }

        internal bool Finished { get; private set; }

        public GameObject Owner
        {
            get { return Fsm != null ? Fsm.GameObject : null; }
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnFixedUpdate()
        {
        }

        public virtual void OnLateUpdate()
        {
        }

        public virtual void OnExit()
        {
        }

        public void Finish()
        {
            Finished = true;
        }

        internal void Begin(FsmState state)
        {
            State = state;
            Fsm = state.Fsm;
            Finished = false;
        }
    }
}
