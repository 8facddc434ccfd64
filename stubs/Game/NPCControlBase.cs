// Stand-in for the game's NPC controls (NPCControlBase and the PlayMaker-driven PlayMakerNPC): only the members the mod calls.
using System;
using UnityEngine;

public abstract class NPCControlBase : MonoBehaviour
{
    public bool IsRunningDialogue { get; protected set; }

    public virtual bool AutoEnd
    {
        get { return true; }
    }

    protected virtual bool AutoCallEndAction
    {
        get { return true; }
    }

    protected virtual bool AllowMovePlayer
    {
        get { return true; }
    }

    protected virtual void Awake()
    {
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
        IsRunningDialogue = false;
    }

    public virtual void Interact()
    {
        IsRunningDialogue = true;
    }
}

public class PlayMakerNPC : NPCControlBase
{
    private bool heroAnimManual;

    public void BeginHeroAnimManual()
    {
        heroAnimManual = true;
    }

    public void CloseDialogueBox(bool returnControl, bool instant, Action onBoxHidden)
    {
        IsRunningDialogue = false;
        if (returnControl)
        {
            heroAnimManual = false;
        }
        if (onBoxHidden != null)
        {
            onBoxHidden();
        }
    }
}
