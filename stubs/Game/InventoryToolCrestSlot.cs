// Stand-in for the game's InventoryToolCrestSlot: only the members the mod calls or patches.
using UnityEngine;

public class InventoryToolCrestSlot : InventoryItemSelectable
{
    public InventoryToolCrest Crest { get; set; }

    public int SlotIndex { get; set; }

    public ToolCrest.SlotInfo SlotInfo { get; set; }

    public override InventoryItemSelectable GetNextSelectable(InventoryItemManager.SelectionDirection direction)
    {
        if (Crest == null)
        {
            return this;
        }
        int next;
        switch (direction)
        {
            case InventoryItemManager.SelectionDirection.Up:
                next = SlotInfo.NavUpIndex;
                break;
            case InventoryItemManager.SelectionDirection.Down:
                next = SlotInfo.NavDownIndex;
                break;
            case InventoryItemManager.SelectionDirection.Left:
                next = SlotInfo.NavLeftIndex;
                break;
            default:
                next = SlotInfo.NavRightIndex;
                break;
        }
        InventoryToolCrestSlot[] slots = Crest.GetSlots();
        return next >= 0 && next < slots.Length && slots[next] != null ? slots[next] : this;
    }
}
