// Stand-in for PlayMaker actions of the game that stop audio or play tk2d animations: only the members the mod calls.
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class AudioStop : FsmStateAction
    {
        public FsmOwnerDefault gameObject;

        public override void OnEnter()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(gameObject);
            AudioSource source = target != null ? target.GetComponent<AudioSource>() : null;
            if (source != null)
            {
                source.Stop();
            }
            Finish();
        }
    }

    public class AudioStopV2 : FsmStateAction
    {
        public FsmOwnerDefault gameObject;

        public override void OnEnter()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(gameObject);
            AudioSource source = target != null ? target.GetComponent<AudioSource>() : null;
            if (source != null)
            {
                source.Stop();
            }
            Finish();
        }

        public override void OnExit()
        {
        }
    }

    /// <summary>
    /// Empty in this stub, whereas the tk2d PlayMaker action plays a sprite animation clip.
    /// </summary>
    public class Tk2dPlayAnimation : FsmStateAction
    {
    }

    public class Tk2dPlayAnimationWithEvents : FsmStateAction
    {
    }
}
