// Stand-in for the game's EnemyJournalRecord: only the members the mod calls.
using TeamCherry.Localization;
using UnityEngine;

public class EnemyJournalRecord : ScriptableObject
{
    [SerializeField] private LocalisedString displayName;
    [SerializeField] private LocalisedString description;
    [SerializeField] private Sprite iconSprite;

    public int KillCount { get; set; }

    public string DisplayName
    {
        get { return displayName.ToString(); }
    }

    public string Description
    {
        get { return description.ToString(); }
    }

    public Sprite IconSprite
    {
        get { return iconSprite; }
    }

    public bool IsVisible
    {
        get { return KillCount > 0; }
    }
}
