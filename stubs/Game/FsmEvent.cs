// Stand-in for PlayMaker's FsmEvent, FsmTransition and FsmEventTarget: named events that move an FSM between states.
using System.Collections.Generic;

namespace HutongGames.PlayMaker
{
    public class FsmEvent
    {
        private static readonly Dictionary<string, FsmEvent> events = new Dictionary<string, FsmEvent>();

        public string Name;

        private FsmEvent(string name)
        {
            Name = name ?? "";
        }

        internal static FsmEvent Finished
        {
            get { return GetFsmEvent("FINISHED"); }
        }

        public static FsmEvent GetFsmEvent(string eventName)
        {
            if (eventName == null)
            {
                return null;
            }
            FsmEvent fsmEvent;
            if (!events.TryGetValue(eventName, out fsmEvent))
            {
                fsmEvent = new FsmEvent(eventName);
                events[eventName] = fsmEvent;
            }
            return fsmEvent;
        }
    }

    public class FsmTransition
    {
        public FsmEvent FsmEvent;
        public string ToState = "";
        public FsmState ToFsmState;

        public string EventName
        {
            get { return FsmEvent != null ? FsmEvent.Name : ""; }
        }
    }

    public class FsmEventTarget
    {
        public enum EventTarget
        {
            Self,
            GameObject,
            GameObjectFSM,
            FSMComponent,
            BroadcastAll
        }

        public EventTarget target;
        public FsmOwnerDefault gameObject = new FsmOwnerDefault();
        public FsmString fsmName = new FsmString();
        public FsmBool sendToChildren = new FsmBool();
        public PlayMakerFSM fsmComponent;
    }
}
