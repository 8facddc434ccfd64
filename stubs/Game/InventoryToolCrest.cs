// Stand-in for the game's InventoryToolCrest: only the members the mod calls or patches.
using UnityEngine;

public class InventoryToolCrest : InventoryItemSelectable
{
    public ToolCrest CrestData { get; private set; }

    public override string DisplayName
    {
        get { return CrestData != null ? CrestData.DisplayName : base.DisplayName; }
    }

    public void Setup(ToolCrest crestData)
    {
        CrestData = crestData;
        InventoryToolCrestSlot[] slots = GetSlots();
        for (int index = 0; index < slots.Length; index++)
        {
            slots[index].Crest = this;
            slots[index].SlotIndex = index;
            if (crestData != null && index < crestData.Slots.Length)
            {
                slots[index].SlotInfo = crestData.Slots[index];
            }
        }
    }

    public InventoryToolCrestSlot[] GetSlots()
    {
        return GetComponentsInChildren<InventoryToolCrestSlot>(true);
    }
}
