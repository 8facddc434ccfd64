namespace WeaverCrestMod;

internal static class GlideCrestCache
{
    /// <summary>
    /// Terrain (8) and Soft Terrain (13): the 8448 mask that the other line-of-sight and terrain
    /// rays use.
    /// </summary>
    internal const int EnvironmentLayerMask = (1 << 8) | (1 << 13);
}
