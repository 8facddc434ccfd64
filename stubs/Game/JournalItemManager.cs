// Stand-in for the game's JournalItemManager: only the members the mod calls or patches.
using UnityEngine;

public class JournalItemManager : InventoryItemManager
{
    public override void SetDisplay(InventoryItemSelectable selectable)
    {
        base.SetDisplay(selectable);
    }
}
