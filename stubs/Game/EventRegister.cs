// Stand-in for the game's EventRegister: components that pass global events on to the PlayMaker FSMs of their object.
using System.Collections.Generic;
using UnityEngine;

public enum EventRegisterEvents
{
    BindFailedNotEnough
}

public class EventRegister : MonoBehaviour
{
    private static readonly List<EventRegister> registers = new List<EventRegister>();

    private void Awake()
    {
        registers.Add(this);
    }

    private void OnDestroy()
    {
        registers.Remove(this);
    }

    public static void SendEvent(EventRegisterEvents eventType, GameObject excludeObject = null)
    {
        string eventName = eventType.ToString();
        foreach (EventRegister register in registers.ToArray())
        {
            if (register == null || register.gameObject == excludeObject)
            {
                continue;
            }
            foreach (PlayMakerFSM fsm in register.GetComponents<PlayMakerFSM>())
            {
                fsm.SendEvent(eventName);
            }
        }
    }
}
