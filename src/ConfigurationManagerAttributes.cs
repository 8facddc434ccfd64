namespace WeaverCrestMod
{
    /// <summary>
    /// Mirrors the public attribute surface read by BepInEx Configuration Manager.
    /// BepInEx discovers it by name, avoiding a compile-time dependency on that plugin.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string Category;
        public string DispName;
        public string Description;
        public int? Order;
        public bool? ShowRangeAsPercent;
    }
}
