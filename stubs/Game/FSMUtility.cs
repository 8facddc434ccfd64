// Stand-in for the game's FSMUtility: finds FSMs on objects, reads and writes their variables and sends them events.
using HutongGames.PlayMaker;
using UnityEngine;

public static class FSMUtility
{
    public static bool ContainsFSM(GameObject go, string fsmName)
    {
        return LocateFSM(go, fsmName) != null;
    }

    public static PlayMakerFSM LocateFSM(GameObject go, string fsmName)
    {
        if (go == null)
        {
            return null;
        }
        foreach (PlayMakerFSM machine in go.GetComponents<PlayMakerFSM>())
        {
            if (machine.FsmName == fsmName)
            {
                return machine;
            }
        }
        return null;
    }

    public static int GetInt(PlayMakerFSM fsm, string variableName)
    {
        FsmInt variable = fsm != null ? fsm.FsmVariables.FindFsmInt(variableName) : null;
        return variable != null ? variable.Value : 0;
    }

    public static void SetFloat(PlayMakerFSM fsm, string variableName, float value)
    {
        FsmFloat variable = fsm != null ? fsm.FsmVariables.FindFsmFloat(variableName) : null;
        if (variable != null)
        {
            variable.Value = value;
        }
    }

    public static void SendEventToGameObject(GameObject go, string eventName, bool isRecursive)
    {
        if (go == null)
        {
            return;
        }
        PlayMakerFSM[] machines = isRecursive
            ? go.GetComponentsInChildren<PlayMakerFSM>(true)
            : go.GetComponents<PlayMakerFSM>();
        foreach (PlayMakerFSM machine in machines)
        {
            machine.SendEvent(eventName);
        }
    }

    public static GameObject GetSafe(FsmOwnerDefault ownerDefault, FsmStateAction action)
    {
        if (action == null || action.Fsm == null)
        {
            return null;
        }
        return action.Fsm.GetOwnerDefaultTarget(ownerDefault);
    }
}
