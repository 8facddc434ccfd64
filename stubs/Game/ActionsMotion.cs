// Stand-in for PlayMaker actions of the game that move objects or look at a target: only the members the mod calls.
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class SetVelocity2d : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmVector2 vector;
        public FsmFloat x;
        public FsmFloat y;
        public bool everyFrame;

        public override void OnEnter()
        {
            DoSetVelocity();
            if (!everyFrame)
            {
                Finish();
            }
        }

        public override void OnFixedUpdate()
        {
            DoSetVelocity();
        }

        private void DoSetVelocity()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(gameObject);
            Rigidbody2D body = target != null ? target.GetComponent<Rigidbody2D>() : null;
            if (body == null)
            {
                return;
            }
            Vector2 velocity = vector != null && !vector.IsNone ? vector.Value : body.linearVelocity;
            if (x != null && !x.IsNone)
            {
                velocity.x = x.Value;
            }
            if (y != null && !y.IsNone)
            {
                velocity.y = y.Value;
            }
            body.linearVelocity = velocity;
        }
    }

    public class SetVelocityAsAngle : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmFloat angle;
        public FsmFloat speed;
        public bool everyFrame;

        public override void OnEnter()
        {
            DoSetVelocity();
            if (!everyFrame)
            {
                Finish();
            }
        }

        public override void OnFixedUpdate()
        {
            DoSetVelocity();
        }

        private void DoSetVelocity()
        {
            GameObject target = Fsm.GetOwnerDefaultTarget(gameObject);
            Rigidbody2D body = target != null ? target.GetComponent<Rigidbody2D>() : null;
            if (body == null || angle == null || speed == null)
            {
                return;
            }
            float radians = angle.Value * Mathf.Deg2Rad;
            body.linearVelocity = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * speed.Value;
        }
    }

    public class DirectlyFlyTo : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmGameObject target;
        public FsmFloat speed;

        public override void OnEnter()
        {
            DoFlyTo();
        }

        public override void OnFixedUpdate()
        {
            DoFlyTo();
        }

        private void DoFlyTo()
        {
            GameObject self = Fsm.GetOwnerDefaultTarget(gameObject);
            Rigidbody2D body = self != null ? self.GetComponent<Rigidbody2D>() : null;
            if (body == null || target == null || target.Value == null || speed == null)
            {
                return;
            }
            Vector2 offset = (Vector2)(target.Value.transform.position - self.transform.position);
            body.linearVelocity = offset.sqrMagnitude > 0f ? offset.normalized * speed.Value : Vector2.zero;
        }
    }

    public class DistanceFlyV2 : FsmStateAction
    {
        public FsmGameObject target;
    }

    public class FaceObjectV2 : FsmStateAction
    {
        public FsmGameObject objectB;
    }

    public class FaceObjectV3 : FsmStateAction
    {
        public FsmGameObject ObjectB;
    }

    /// <summary>
    /// Only the object field exists here, whereas PlayMaker's GetPosition stores the object's
    /// position in its vector or x, y and z variables.
    /// </summary>
    public class GetPosition : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
    }

    public class GetPosition2D : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
    }

    /// <summary>
    /// Only the target field exists here, whereas PlayMaker's GetDistance stores the distance
    /// between its object and the target.
    /// </summary>
    public class GetDistance : FsmStateAction
    {
        public FsmGameObject target;
    }

    public class GetYDistance : FsmStateAction
    {
        public FsmGameObject target;
    }

    public class GetAngleToTarget2D : FsmStateAction
    {
        public FsmGameObject target;
    }

    public class CheckFacingTarget : FsmStateAction
    {
        public FsmGameObject target;
    }

    public class CheckTargetDirection : FsmStateAction
    {
        public FsmGameObject target;
    }

    public class StartClimber : FsmStateAction
    {
    }

    public class StopClimber : FsmStateAction
    {
    }
}
