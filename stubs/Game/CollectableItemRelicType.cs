// Stand-in for the game's CollectableItemRelicType: only the members the mod calls or patches.
using System.Collections.Generic;
using TeamCherry.Localization;
using UnityEngine;

public class CollectableItemRelicType : ScriptableObject
{
    [SerializeField] private LocalisedString description;
    [SerializeField] private List<CollectableRelic> relics = new List<CollectableRelic>();

    public IReadOnlyList<CollectableRelic> Relics
    {
        get { return relics; }
    }

    public string GetDescription()
    {
        return description.ToString();
    }
}
