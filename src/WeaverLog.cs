namespace WeaverCrestMod;

/// <summary>
/// Categorised lines in the mod's log: the category leads each line in brackets.
/// </summary>
internal static class WeaverLog
{
    internal static void Info(string category, string message)
    {
        WeaverCrestPlugin.ModLog.LogInfo("[" + category + "] " + message);
    }
}
