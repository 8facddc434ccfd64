// Stand-in for the game's InventoryItemSelectable: only the members the mod calls or overrides.
using UnityEngine;

public class InventoryItemSelectable : MonoBehaviour
{
    public Vector2 CursorGlowScale = Vector2.one;

    public virtual string DisplayName
    {
        get { return name; }
    }

    public virtual string Description
    {
        get { return string.Empty; }
    }

    public virtual InventoryItemSelectable GetNextSelectable(InventoryItemManager.SelectionDirection direction)
    {
        return this;
    }

    public virtual bool Submit()
    {
        return false;
    }

    protected void UpdateDisplay()
    {
        InventoryItemManager manager = GetComponentInParent<InventoryItemManager>();
        if (manager != null)
        {
            manager.SetDisplay(this);
        }
    }
}
