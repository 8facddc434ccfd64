namespace WeaverCrestMod
{
    internal static class AvalonCrestStartup
    {
        /// <summary>
        /// Loads the Phantom Dive's focus, light column and blast art with its sounds, all from one
        /// pass over their bundles; after a complete load this returns at once.
        /// </summary>
        internal static void LoadNetPhantomDiveAssets()
        {
            WeaverCombat.EnsurePhantomDiveAssets();
        }
    }
}
