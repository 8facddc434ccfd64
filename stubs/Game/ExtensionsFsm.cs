// Stand-in for the game's Extensions helpers on PlayMakerFSM: only the members the mod calls.
public static partial class Extensions
{
    public static void SendEventSafe(this PlayMakerFSM fsm, string eventName)
    {
        if (fsm != null && fsm.isActiveAndEnabled)
        {
            fsm.SendEvent(eventName);
        }
    }
}
