// Stand-in for the game's InventoryToolCrestList: only the members the mod calls.
using UnityEngine;

public class InventoryToolCrestList : MonoBehaviour
{
    public InventoryToolCrest CurrentCrest { get; set; }

    public bool IsSwitchingCrests { get; set; }
}
