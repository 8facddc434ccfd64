// Stand-in for the game's ToolItemList: only the members the mod calls.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ToolItemList : ScriptableObject, IEnumerable<ToolItem>
{
    [SerializeField] private List<ToolItem> list = new List<ToolItem>();

    public void Add(ToolItem item)
    {
        list.Add(item);
    }

    public ToolItem GetByName(string itemName)
    {
        foreach (ToolItem item in list)
        {
            if (item != null && item.name == itemName)
            {
                return item;
            }
        }
        return null;
    }

    public IEnumerator<ToolItem> GetEnumerator()
    {
        return list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
