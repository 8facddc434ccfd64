// Stand-in for the game's EnemySingControl action: an enemy singing along while its state runs.
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class EnemySingControl : FsmStateAction
    {
        public FsmOwnerDefault enemyGameObject = new FsmOwnerDefault();
        public GameObject singer;
        public bool isSinging;

        public override void OnEnter()
        {
            singer = Fsm != null ? Fsm.GetOwnerDefaultTarget(enemyGameObject) : null;
            isSinging = singer != null;
        }

        public override void OnExit()
        {
            isSinging = false;
        }
    }
}
