// Stand-in for the game's CollectableRelicTypeList: only the members the mod calls.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CollectableRelicTypeList : ScriptableObject, IEnumerable<CollectableItemRelicType>
{
    [SerializeField] private List<CollectableItemRelicType> list = new List<CollectableItemRelicType>();

    public void Add(CollectableItemRelicType relicType)
    {
        list.Add(relicType);
    }

    public IEnumerator<CollectableItemRelicType> GetEnumerator()
    {
        return list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
