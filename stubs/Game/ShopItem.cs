// Stand-in for the game's ShopItem: only the members the mod calls.
using System;
using TeamCherry.Localization;
using UnityEngine;

public class ShopItem : ScriptableObject
{
    [Flags]
    public enum TypeFlags
    {
        None = 0,
        AvailableForPurchase = 1
    }

    [SerializeField] private LocalisedString displayName;
    [SerializeField] private LocalisedString description;
    [SerializeField] private ScriptableObject savedItem;
    [SerializeField] private CurrencyType currencyType;
    [SerializeField] private int cost;
    [SerializeField] private TypeFlags typeFlags;

    public static ShopItem CreateTemp(string itemName)
    {
        ShopItem item = CreateInstance<ShopItem>();
        item.name = itemName;
        return item;
    }
}
