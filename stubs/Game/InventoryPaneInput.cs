// Stand-in for the game's InventoryPaneInput: only the members the mod patches.
using UnityEngine;

public class InventoryPaneInput : MonoBehaviour
{
    public InventoryPaneList.PaneTypes PressedButton = InventoryPaneList.PaneTypes.None;
    public InventoryPaneList.PaneTypes PressedInput = InventoryPaneList.PaneTypes.None;

    public InventoryPaneList.PaneTypes GetInventoryButtonPressed()
    {
        return PressedButton;
    }

    public InventoryPaneList.PaneTypes GetInventoryInputPressed()
    {
        return PressedInput;
    }
}
