// Stand-in for the game's InventoryItemToolManager: only the members the mod calls or patches.
using UnityEngine;

public class InventoryItemToolManager : InventoryItemManager
{
    public enum EquipStates
    {
        Inactive
    }

    [SerializeField] private SpriteRenderer displayIcon;
    [SerializeField] private InventoryItemComboButtonPromptDisplay comboButtonPromptDisplay;

    public EquipStates EquipState { get; set; }

    public override void SetDisplay(InventoryItemSelectable selectable)
    {
        base.SetDisplay(selectable);
        if (comboButtonPromptDisplay != null)
        {
            comboButtonPromptDisplay.Hide();
        }
        if (displayIcon != null)
        {
            displayIcon.gameObject.SetActive(false);
        }
    }
}
