// Stand-in for PlayMaker actions of the game that read or change the hero: only the members the mod calls.
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class GetHero : FsmStateAction
    {
        public FsmGameObject storeResult;

        public override void OnEnter()
        {
            if (storeResult != null)
            {
                storeResult.Value = HeroController.instance != null ? HeroController.instance.gameObject : null;
            }
            Finish();
        }
    }

    public class TakeSilk : FsmStateAction
    {
        public FsmInt amount;

        public override void OnEnter()
        {
            HeroController hero = HeroController.instance;
            if (hero != null && amount != null)
            {
                hero.TakeSilk(amount.Value);
            }
            Finish();
        }
    }

    public class SetHeroStunned : FsmStateAction
    {
        public FsmBool stunned;

        public override void OnEnter()
        {
            HeroController hero = HeroController.instance;
            if (hero != null && stunned != null)
            {
                if (stunned.Value)
                {
                    hero.RelinquishControl();
                }
                else
                {
                    hero.RegainControl();
                }
            }
            Finish();
        }
    }

    public class CanHeroTakeDamage : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent canTakeDmgEvent;
        public FsmEvent cannotTakeDmgEvent;

        public override void OnEnter()
        {
            HeroController hero = HeroController.instance;
            bool can = hero != null && hero.CanTakeDamage();
            Fsm.Event(eventTarget, can ? canTakeDmgEvent : cannotTakeDmgEvent);
            Finish();
        }
    }

    public class CanHeroTakeDamageIgnoreInvul : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent canTakeDmgEvent;
        public FsmEvent cannotTakeDmgEvent;

        public override void OnEnter()
        {
            HeroController hero = HeroController.instance;
            bool can = hero != null && !hero.cState.dead;
            Fsm.Event(eventTarget, can ? canTakeDmgEvent : cannotTakeDmgEvent);
            Finish();
        }
    }

    public class CanHeroBeGrabbed : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent canTakeDmgEvent;
        public FsmEvent cannotTakeDmgEvent;

        public override void OnEnter()
        {
            HeroController hero = HeroController.instance;
            bool can = hero != null && hero.CanTakeDamage();
            Fsm.Event(eventTarget, can ? canTakeDmgEvent : cannotTakeDmgEvent);
            Finish();
        }
    }

    public class CanHeroBeGrabbedV2 : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent canTakeDmgEvent;
        public FsmEvent cannotTakeDmgEvent;
        public FsmBool ignoreBellBind;

        public override void OnEnter()
        {
            HeroController hero = HeroController.instance;
            bool can = hero != null && hero.CanTakeDamage();
            Fsm.Event(eventTarget, can ? canTakeDmgEvent : cannotTakeDmgEvent);
            Finish();
        }
    }

    public class DamageHeroDirectly : FsmStateAction
    {
        public FsmOwnerDefault damager;
        public FsmInt damageAmount;

        public override void OnEnter()
        {
            HeroController hero = HeroController.instance;
            GameObject source = Fsm.GetOwnerDefaultTarget(damager);
            if (hero != null && damageAmount != null)
            {
                hero.TakeDamage(source, GlobalEnums.CollisionSide.other, damageAmount.Value, GlobalEnums.HazardType.NON_HAZARD);
            }
            Finish();
        }
    }

    public class DamageHeroDirectlyV2 : FsmStateAction
    {
        public FsmOwnerDefault damager;
        public FsmInt damageAmount;

        public override void OnEnter()
        {
            HeroController hero = HeroController.instance;
            GameObject source = Fsm.GetOwnerDefaultTarget(damager);
            if (hero != null && damageAmount != null)
            {
                hero.TakeDamage(source, GlobalEnums.CollisionSide.other, damageAmount.Value, GlobalEnums.HazardType.ENEMY);
            }
            Finish();
        }
    }

    public class CheckHeroPerformanceRegion : FsmStateAction
    {
        public FsmEnum StoreState;

        public override void OnEnter()
        {
            if (StoreState != null && Owner != null)
            {
                StoreState.Value = HeroPerformanceRegion.GetAffectedState(Owner.transform, false);
            }
            Finish();
        }
    }

    public class HeroControllerMethods : FsmStateAction
    {
        public enum Method
        {
            SendHeroParryInfo,
            SendHeroParryAnimDone
        }

        public Method method;

        public override void OnEnter()
        {
            SendMethod();
            Finish();
        }

        public void SendMethod()
        {
            HeroController hero = HeroController.instance;
            if (hero == null)
            {
                return;
            }
            switch (method)
            {
                case Method.SendHeroParryInfo:
                    hero.cState.parrying = true;
                    break;
                case Method.SendHeroParryAnimDone:
                    hero.cState.parrying = false;
                    break;
            }
        }
    }

    public class ListenForCast : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent wasPressed;

        public override void OnUpdate()
        {
            CheckForInput();
        }

        public void CheckForInput()
        {
            InputHandler input = InputHandler.Instance;
            if (input != null && input.inputActions.Cast.WasPressed)
            {
                Fsm.Event(eventTarget, wasPressed);
            }
        }
    }

    public class ListenForInventory : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent wasPressed;

        public override void OnUpdate()
        {
            InputHandler input = InputHandler.Instance;
            if (input != null && input.inputActions.OpenInventory.WasPressed)
            {
                Fsm.Event(eventTarget, wasPressed);
            }
        }
    }

    public class ControlNeedolin : FsmStateAction
    {
        public FsmBool isPlaying;

        public override void OnEnter()
        {
            if (isPlaying != null)
            {
                HeroPerformanceRegion.IsPerforming = isPlaying.Value;
            }
            Finish();
        }
    }

    public class StartNeedolinAudioLoop : FsmStateAction
    {
        public FsmOwnerDefault AudioSource;

        public override void OnEnter()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(AudioSource);
            UnityEngine.AudioSource source = target != null ? target.GetComponent<UnityEngine.AudioSource>() : null;
            if (source != null)
            {
                source.loop = true;
                source.Play();
            }
            Finish();
        }
    }
}
