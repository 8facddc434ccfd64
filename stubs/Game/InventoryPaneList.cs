// Stand-in for the game's InventoryPaneList: only the members the mod uses.
using UnityEngine;

public class InventoryPaneList : MonoBehaviour
{
    public enum PaneTypes
    {
        None = -1,
        Inv
    }
}
