// Stand-in for the game's per-tool and per-relic save records kept in PlayerData.
using System.Collections.Generic;

public class ToolItemsData
{
    public struct Data
    {
        public bool IsUnlocked;
        public bool IsHidden;
        public int AmountLeft;
    }
}

public class CollectableRelicsData
{
    public struct Data
    {
        public bool IsCollected;
        public bool IsDeposited;
    }

    private readonly Dictionary<string, Data> records = new Dictionary<string, Data>();

    public Data GetData(string relicName)
    {
        Data data;
        records.TryGetValue(relicName, out data);
        return data;
    }

    public void SetData(string relicName, Data data)
    {
        records[relicName] = data;
    }
}
