// Stand-in for PlayMaker's FSM variables: named values that actions read and write.
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public abstract class NamedVariable
    {
        public string Name = "";

        public bool IsNone { get; set; }
    }

    public class FsmFloat : NamedVariable
    {
        public float Value;
    }

    public class FsmInt : NamedVariable
    {
        public int Value;
    }

    public class FsmBool : NamedVariable
    {
        public bool Value;
    }

    public class FsmString : NamedVariable
    {
        public string Value = "";
    }

    public class FsmGameObject : NamedVariable
    {
        public GameObject Value;
    }

    public class FsmVector2 : NamedVariable
    {
        public Vector2 Value;
    }

    public class FsmVector3 : NamedVariable
    {
        public Vector3 Value;
    }

    public class FsmObject : NamedVariable
    {
        public Object Value;
    }

    public class FsmEnum : NamedVariable
    {
        public System.Enum Value;
    }

    public enum OwnerDefaultOption
    {
        UseOwner,
        SpecifyGameObject,
        UseGameObject = SpecifyGameObject
    }

    public class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption;
        public FsmGameObject GameObject;

        public FsmOwnerDefault()
        {
            GameObject = new FsmGameObject();
        }

        public FsmOwnerDefault(FsmOwnerDefault source)
        {
            if (source == null)
            {
                GameObject = new FsmGameObject();
                return;
            }
            OwnerOption = source.OwnerOption;
            // The copy shares the source's FsmGameObject instead of cloning it, unlike PlayMaker,
            // which copies the variable.
            GameObject = source.GameObject;
        }
    }
}
