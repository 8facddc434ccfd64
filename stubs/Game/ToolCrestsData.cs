// Stand-in for the game's ToolCrestsData save records: crests by name, each with its slots.
using System;
using System.Collections.Generic;

public class ToolCrestsData
{
    public struct SlotData
    {
        public string EquippedTool;
        public bool IsUnlocked;
    }

    public struct Data
    {
        public bool IsUnlocked;
        public List<SlotData> Slots;
        public bool DisplayNewIndicator;
    }

    private readonly Dictionary<string, Data> records = new Dictionary<string, Data>();

    public Data GetData(string name)
    {
        Data data;
        records.TryGetValue(name, out data);
        return data;
    }

    public void SetData(string name, Data data)
    {
        records[name] = data;
    }

    public List<string> GetValidNames(Func<Data, bool> predicate)
    {
        List<string> names = new List<string>();
        foreach (KeyValuePair<string, Data> pair in records)
        {
            if (predicate == null || predicate(pair.Value))
            {
                names.Add(pair.Key);
            }
        }
        return names;
    }
}

public class FloatingCrestSlotsData
{
    private readonly Dictionary<string, ToolCrestsData.SlotData> records = new Dictionary<string, ToolCrestsData.SlotData>();

    public ToolCrestsData.SlotData GetData(string name)
    {
        ToolCrestsData.SlotData data;
        records.TryGetValue(name, out data);
        return data;
    }

    public void SetData(string name, ToolCrestsData.SlotData data)
    {
        records[name] = data;
    }

    public List<string> GetValidNames(Func<ToolCrestsData.SlotData, bool> predicate)
    {
        List<string> names = new List<string>();
        foreach (KeyValuePair<string, ToolCrestsData.SlotData> pair in records)
        {
            if (predicate == null || predicate(pair.Value))
            {
                names.Add(pair.Key);
            }
        }
        return names;
    }
}
