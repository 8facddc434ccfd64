using System.IO;
using Xunit;

// The engine stand-in and Harmony's patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeaverCrest.Tests
{
    /// <summary>
    /// Starts the plug-in once per test run, as examples/Host does: the loader's part, then the game's part for
    /// one scene, then frames until the crest unlock loop has run.
    /// </summary>
    internal static class Loaded
    {
        internal static string Folder { get; private set; }

        internal static void Ensure()
        {
            if (Folder != null)
            {
                return;
            }
            Folder = Directory.CreateTempSubdirectory().FullName;
            HostScene.Load(Folder);
            HostScene.Scene();
            HostScene.Step(90);
        }
    }
}
