// Stand-in for the game's CollectableRelic: only the members the mod calls or patches.
using TeamCherry.Localization;
using UnityEngine;

public class CollectableRelic : ScriptableObject
{
    [SerializeField] private CollectableItemRelicType relicType;
    [SerializeField] private LocalisedString description;
    [SerializeField] private bool isRequiredInCollection = true;

    public CollectableItemRelicType RelicType
    {
        get { return relicType; }
        set { relicType = value; }
    }

    public CollectableRelicsData.Data SavedData
    {
        get { return PlayerData.instance.Relics.GetData(name); }
        set { PlayerData.instance.Relics.SetData(name, value); }
    }

    public bool IsRequiredInCollection()
    {
        return isRequiredInCollection;
    }
}
