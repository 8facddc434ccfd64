// Stand-in for PlayMaker actions of the game that drive FSMs, timers, calls and collisions: only the members the mod calls.
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class SetFsmFloat : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString fsmName;
        public FsmString variableName;
        public FsmFloat setValue;
        public bool everyFrame;

        public override void OnEnter()
        {
            DoSetFsmFloat();
            if (!everyFrame)
            {
                Finish();
            }
        }

        public override void OnUpdate()
        {
            DoSetFsmFloat();
        }

        private void DoSetFsmFloat()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(gameObject);
            if (target == null || variableName == null || setValue == null)
            {
                return;
            }
            string name = fsmName != null ? fsmName.Value : null;
            foreach (PlayMakerFSM machine in target.GetComponents<PlayMakerFSM>())
            {
                if (!string.IsNullOrEmpty(name) && machine.FsmName != name)
                {
                    continue;
                }
                FsmFloat variable = machine.FsmVariables.FindFsmFloat(variableName.Value);
                if (variable != null)
                {
                    variable.Value = setValue.Value;
                }
                return;
            }
        }
    }

    public class RunFSM : FsmStateAction
    {
        public FsmTemplateControl fsmTemplateControl = new FsmTemplateControl();
        public FsmEvent finishEvent;

        private Fsm runFsm;

        public override void OnEnter()
        {
            Fsm template = fsmTemplateControl != null && fsmTemplateControl.fsmTemplate != null
                ? fsmTemplateControl.fsmTemplate.fsm
                : null;
            if (template == null)
            {
                if (finishEvent != null)
                {
                    Fsm.Event(finishEvent);
                }
                Finish();
                return;
            }
            runFsm = template;
            runFsm.Init(Fsm.FsmComponent);
            Fsm.SubFsmList.Add(runFsm);
            runFsm.Start();
        }

        /// <summary>
        /// This stub only updates the sub-FSM, whereas PlayMaker's RunFSM also finishes and sends
        /// finishEvent once the sub-FSM has finished.
        /// </summary>
        public override void OnUpdate()
        {
            if (runFsm != null)
            {
                runFsm.Update();
            }
        }

        public override void OnExit()
        {
            if (runFsm != null)
            {
                runFsm.Stop();
                Fsm.SubFsmList.Remove(runFsm);
                runFsm = null;
            }
        }
    }

    /// <summary>
    /// Empty in this stub, so nothing is sent, whereas PlayMaker's NextFrameEvent sends its event
    /// on the next frame.
    /// </summary>
    public class NextFrameEvent : FsmStateAction
    {
    }

    public class TimeLimitSetV2 : FsmStateAction
    {
        public FsmBool CanSet;
        public FsmFloat StoreValue;
        public FsmFloat TimeDelay;

        public override void OnEnter()
        {
            DoAction();
            Finish();
        }

        private void DoAction()
        {
            if (CanSet != null && !CanSet.IsNone && !CanSet.Value)
            {
                return;
            }
            if (StoreValue != null && TimeDelay != null)
            {
                StoreValue.Value = Time.time + TimeDelay.Value;
            }
        }
    }

    public class Wait : FsmStateAction
    {
        public FsmFloat time;
        public FsmEvent finishEvent;
        public bool realTime;

        private float startTime;
        private float timer;

        /// <summary>
        /// Zero or negative time is not checked here, so the stub waits for an update, whereas
        /// PlayMaker's Wait finishes at once in that case.
        /// </summary>
        public override void OnEnter()
        {
            startTime = Time.realtimeSinceStartup;
            timer = 0f;
        }

        public override void OnUpdate()
        {
            timer = realTime ? Time.realtimeSinceStartup - startTime : timer + Time.deltaTime;
            if (timer >= time.Value)
            {
                Finish();
                Fsm.Event(finishEvent);
            }
        }
    }

    public class CallMethodProper : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmString behaviour;
        public FsmString methodName;

        public override void OnEnter()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(gameObject);
            if (target != null && behaviour != null && methodName != null)
            {
                foreach (Component component in target.GetComponents<Component>())
                {
                    if (component == null || component.GetType().Name != behaviour.Value)
                    {
                        continue;
                    }
                    MethodInfo method = component.GetType().GetMethod(methodName.Value,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new System.Type[0], null);
                    if (method != null)
                    {
                        method.Invoke(component, null);
                    }
                    break;
                }
            }
            Finish();
        }
    }

    /// <summary>
    /// Empty in this stub, whereas PlayMaker's ActivateGameObject sets a GameObject active or
    /// inactive.
    /// </summary>
    public class ActivateGameObject : FsmStateAction
    {
    }

    public class RunDialogue : FsmStateAction
    {
        public FsmString Sheet;
        public FsmString Key;
    }

    public class CheckAlertRange : FsmStateAction
    {
        public FsmObject alertRange;
    }

    public class CheckAlertRangeByName : FsmStateAction
    {
        public string alertRangeName;
    }

    public class Trigger2dEvent : FsmStateAction
    {
        public FsmString collideTag;
        public FsmEvent sendEvent;
        public FsmGameObject storeCollider;

        /// <summary>
        /// Enter, stay and exit all send the event here, whereas PlayMaker's Trigger2dEvent reacts
        /// only to its chosen trigger type.
        /// </summary>
        public void DoTriggerEnter2D(Collider2D other)
        {
            Send(other);
        }

        public void DoTriggerStay2D(Collider2D other)
        {
            Send(other);
        }

        public void DoTriggerExit2D(Collider2D other)
        {
            Send(other);
        }

        private void Send(Collider2D other)
        {
            if (other == null || (collideTag != null && !string.IsNullOrEmpty(collideTag.Value) && !other.CompareTag(collideTag.Value)))
            {
                return;
            }
            if (storeCollider != null)
            {
                storeCollider.Value = other.gameObject;
            }
            Fsm.Event(sendEvent);
        }
    }
}
