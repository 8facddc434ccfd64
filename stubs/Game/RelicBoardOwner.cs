// Stand-in for the game's RelicBoardOwner: only the members the mod calls or patches.
using System.Collections.Generic;
using UnityEngine;

public class RelicBoardOwner : MonoBehaviour
{
    [SerializeField] private CollectableRelicTypeList list;

    private readonly List<CollectableRelic> relics = new List<CollectableRelic>();

    private void Awake()
    {
        relics.Clear();
        if (list == null)
        {
            return;
        }
        foreach (CollectableItemRelicType relicType in list)
        {
            if (relicType != null)
            {
                relics.AddRange(relicType.Relics);
            }
        }
    }

    public IEnumerable<CollectableRelic> GetRelics()
    {
        return relics;
    }
}
