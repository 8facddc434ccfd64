// Stand-in for the game's CollectableItemManager: only the members the mod calls.
public static class CollectableItemManager
{
    public static int Version { get; private set; }

    public static void IncrementVersion()
    {
        Version++;
    }
}
