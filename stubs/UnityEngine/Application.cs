// Stand-in for Unity's Application: the player's streaming assets folder (next to the running program).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
        }
    }
}
