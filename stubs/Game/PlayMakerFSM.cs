// Stand-in for PlayMaker's PlayMakerFSM: a MonoBehaviour that owns one Fsm and runs it with the object's updates.
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    private static readonly List<PlayMakerFSM> fsmList = new List<PlayMakerFSM>();

    private readonly Fsm fsm = new Fsm();
    private bool startedOnce;

    public FsmTemplate FsmTemplate;

    public static List<PlayMakerFSM> FsmList
    {
        get { return fsmList; }
    }

    public Fsm Fsm
    {
        get { return fsm; }
    }

    public string FsmName
    {
        get { return fsm.Name; }
    }

    public FsmState[] FsmStates
    {
        get { return fsm.States; }
    }

    public FsmEvent[] FsmEvents
    {
        get { return fsm.Events; }
    }

    public FsmVariables FsmVariables
    {
        get { return fsm.Variables; }
    }

    public string ActiveStateName
    {
        get { return fsm.ActiveStateName; }
    }

    public void SendEvent(string eventName)
    {
        fsm.Event(eventName);
    }

    public void SetState(string stateName)
    {
        fsm.SetState(stateName);
    }

    private void Awake()
    {
        fsm.Init(this);
        if (!fsmList.Contains(this))
        {
            fsmList.Add(this);
        }
    }

    private void OnEnable()
    {
        if (startedOnce && !fsm.Started)
        {
            fsm.Start();
        }
    }

    private void Start()
    {
        startedOnce = true;
        if (!fsm.Started)
        {
            fsm.Start();
        }
    }

    /// <summary>
    /// This stub calls fsm.Update every frame, while PlayMaker's component skips the update when
    /// the FSM has finished or is set to manual update.
    /// </summary>
    private void Update()
    {
        fsm.Update();
    }

    private void FixedUpdate()
    {
        fsm.FixedUpdate();
    }

    private void LateUpdate()
    {
        fsm.LateUpdate();
    }

    private void OnDisable()
    {
        if (fsm.RestartOnEnable)
        {
            fsm.Stop();
        }
    }

    private void OnDestroy()
    {
        fsm.Stop();
        fsmList.Remove(this);
    }
}
