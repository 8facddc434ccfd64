// Stand-in for the game's InventoryItemManager: only the members the mod calls or patches.
using UnityEngine;

public class InventoryItemManager : MonoBehaviour
{
    public enum SelectionDirection
    {
        Up,
        Down,
        Left,
        Right
    }

    public InventoryItemSelectable CurrentSelected { get; private set; }

    public InventoryItemSelectable CurrentDisplayed { get; private set; }

    public void SetSelected(InventoryItemSelectable selectable)
    {
        CurrentSelected = selectable;
        SetDisplay(selectable);
    }

    public virtual void SetDisplay(InventoryItemSelectable selectable)
    {
        CurrentDisplayed = selectable;
    }
}
