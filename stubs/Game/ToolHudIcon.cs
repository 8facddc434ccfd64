// Stand-in for the game's ToolHudIcon: only the members the mod calls or patches.
using UnityEngine;

public class ToolHudIcon : RadialHudIcon
{
    [SerializeField] private AttackToolBinding binding;

    public ToolItem CurrentTool { get; private set; }

    protected override void OnPreUpdateDisplay()
    {
        CurrentTool = FindBoundTool();
    }

    protected override bool GetIsActive()
    {
        return CurrentTool != null;
    }

    protected override void GetAmounts(out int amountLeft, out int totalAmount)
    {
        amountLeft = CurrentTool != null ? CurrentTool.SavedData.AmountLeft : 0;
        totalAmount = CurrentTool != null ? CurrentTool.BaseStorageAmount : 0;
    }

    protected override bool GetIsEmpty()
    {
        int amountLeft;
        int totalAmount;
        GetAmounts(out amountLeft, out totalAmount);
        return totalAmount > 0 && amountLeft <= 0;
    }

    protected override bool TryGetHudSprite(out Sprite sprite)
    {
        sprite = CurrentTool != null ? CurrentTool.HudSpriteModified : null;
        return sprite != null;
    }

    protected override bool TryGetBarColour(out Color colour)
    {
        colour = Color.white;
        return CurrentTool != null;
    }

    protected override bool HasTargetChanged()
    {
        return FindBoundTool() != CurrentTool;
    }

    private ToolItem FindBoundTool()
    {
        PlayerData data = PlayerData.instance;
        if (data == null || data.ToolEquips == null)
        {
            return null;
        }
        ToolCrest crest = ToolItemManager.GetCrestByName(data.CurrentCrestID);
        if (crest == null)
        {
            return null;
        }
        ToolCrestsData.Data save = data.ToolEquips.GetData(crest.name);
        for (int index = 0; save.Slots != null && index < save.Slots.Count && index < crest.Slots.Length; index++)
        {
            ToolCrest.SlotInfo slot = crest.Slots[index];
            if (slot.AttackBinding == binding && (slot.Type == ToolItemType.Red || slot.Type == ToolItemType.Skill)
                && !string.IsNullOrEmpty(save.Slots[index].EquippedTool))
            {
                return ToolItemManager.GetToolByName(save.Slots[index].EquippedTool);
            }
        }
        return null;
    }
}
