// Stand-in for the game's ShopOwner: only the members the mod patches.
using UnityEngine;

public class ShopOwner : MonoBehaviour
{
    [SerializeField] private ShopItem[] stock = new ShopItem[0];

    public ShopItem[] Stock
    {
        get { return stock; }
    }
}
