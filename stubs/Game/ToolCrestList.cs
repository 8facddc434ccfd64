// Stand-in for the game's ToolCrestList: only the members the mod calls.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ToolCrestList : ScriptableObject, IEnumerable<ToolCrest>
{
    [SerializeField] private List<ToolCrest> list = new List<ToolCrest>();

    public void Add(ToolCrest crest)
    {
        list.Add(crest);
    }

    public ToolCrest GetByName(string crestName)
    {
        foreach (ToolCrest crest in list)
        {
            if (crest != null && crest.name == crestName)
            {
                return crest;
            }
        }
        return null;
    }

    public IEnumerator<ToolCrest> GetEnumerator()
    {
        return list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
