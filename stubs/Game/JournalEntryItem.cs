// Stand-in for the game's JournalEntryItem: only the members the mod calls or patches.
using UnityEngine;

public class JournalEntryItem : InventoryItemSelectable
{
    [SerializeField] private SpriteRenderer iconSprite;

    public EnemyJournalRecord Record { get; private set; }

    public override string DisplayName
    {
        get { return Record != null ? Record.DisplayName : base.DisplayName; }
    }

    public override string Description
    {
        get { return Record != null ? Record.Description : string.Empty; }
    }

    public void Setup(EnemyJournalRecord record)
    {
        Record = record;
        if (iconSprite != null)
        {
            iconSprite.sprite = record != null ? record.IconSprite : null;
        }
    }
}
