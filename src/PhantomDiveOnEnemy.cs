namespace WeaverCrestMod
{
    internal static class PhantomDiveOnEnemy
    {
        /// <summary>
        /// The blast that lands on enemies draws with the shared materials the dive's asset pass
        /// loads; after a complete load this returns at once.
        /// </summary>
        internal static void LoadSharedAssets()
        {
            WeaverCombat.EnsurePhantomDiveAssets();
        }
    }
}
