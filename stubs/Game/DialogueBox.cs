// Stand-in for the game's DialogueBox: one conversation at a time, with its text, speaker and end callbacks.
using System;
using UnityEngine;

public class DialogueBox : MonoBehaviour
{
    public enum DisplayOptions
    {
        Default
    }

    private static DialogueBox _instance;

    private bool isDialogueRunning;
    private Action onDialogueEnd;
    private Action onDialogueCancelled;

    public string CurrentText;
    public NPCControlBase CurrentInstigator;
    public DisplayOptions CurrentDisplayOptions;

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this)
        {
            _instance = null;
        }
    }

    public static void StartConversation(string text, NPCControlBase instigator, bool overrideContinue, DisplayOptions displayOptions, Action onDialogueCancelled, Action onDialogueEnd)
    {
        if (_instance == null)
        {
            return;
        }
        _instance.CurrentText = text;
        _instance.CurrentInstigator = instigator;
        _instance.CurrentDisplayOptions = displayOptions;
        _instance.onDialogueCancelled = onDialogueCancelled;
        _instance.onDialogueEnd = onDialogueEnd;
        _instance.isDialogueRunning = true;
    }

    public static void EndConversation(bool returnHud, Action onBoxHidden)
    {
        if (_instance == null || !_instance.isDialogueRunning)
        {
            return;
        }
        _instance.isDialogueRunning = false;
        Action end = _instance.onDialogueEnd;
        _instance.onDialogueEnd = null;
        _instance.onDialogueCancelled = null;
        if (end != null)
        {
            end();
        }
        if (onBoxHidden != null)
        {
            onBoxHidden();
        }
    }
}
