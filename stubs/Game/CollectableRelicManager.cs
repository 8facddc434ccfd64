// Stand-in for the game's CollectableRelicManager: only the members the mod calls or patches.
using System.Collections.Generic;
using UnityEngine;

public class CollectableRelicManager : ManagerSingleton<CollectableRelicManager>
{
    [SerializeField] private CollectableRelicTypeList relicTypes;

    public static IEnumerable<CollectableRelic> GetAllRelics()
    {
        CollectableRelicManager manager = UnsafeInstance;
        if (manager == null || manager.relicTypes == null)
        {
            yield break;
        }
        foreach (CollectableItemRelicType relicType in manager.relicTypes)
        {
            if (relicType == null)
            {
                continue;
            }
            foreach (CollectableRelic relic in relicType.Relics)
            {
                yield return relic;
            }
        }
    }

    public static CollectableRelic GetRelic(string relicName)
    {
        foreach (CollectableRelic relic in GetAllRelics())
        {
            if (relic != null && relic.name == relicName)
            {
                return relic;
            }
        }
        return null;
    }
}
