/*
 * Reads combat asset files from disk in development builds and from embedded manifest resources in
 * release builds, behind one path-based interface. Resource turns a path inside the plugin
 * directory into a resource name by replacing separators with dots. Frames and the two readers
 * pick a source based on WeaverFeatures.IsRelease.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WeaverCrestMod
{
    internal static class WeaverPackagedAssets
    {
        private static readonly Assembly Owner = typeof(WeaverPackagedAssets).Assembly;
        /// <summary>
        /// The trailing separator keeps a sibling folder whose name merely starts the same from
        /// passing the prefix check.
        /// </summary>
        private static readonly string Root = Path.GetDirectoryName(Owner.Location) + Path.DirectorySeparatorChar;

        private static string Resource(string path)
        {
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Asset path is outside the plugin directory.");
            // For example, "<plugin dir>/slash/frame_01.png" becomes
            // "WeaverCrest.Packaged.slash.frame_01.png".
            return "WeaverCrest.Packaged." + full.Substring(Root.Length).Replace('\\', '.').Replace('/', '.');
        }

        internal static string[] Frames(string folder)
        {
            string[] frames;
            if (WeaverFeatures.IsRelease)
            {
                string prefix = Resource(Path.Combine(folder, "frame_"));
                frames = Owner.GetManifestResourceNames()
                    .Where(name => name.StartsWith(prefix, StringComparison.Ordinal)
                        && name.EndsWith(".png", StringComparison.Ordinal))
                    .Select(name => Path.Combine(folder, "frame_" + name.Substring(prefix.Length)))
                    .ToArray();
            }
            else
            {
                frames = Directory.Exists(folder) ? Directory.GetFiles(folder, "frame_*.png") : new string[0];
            }
            // Ordinal sorting puts frame_10 before frame_2, so frame numbers must be zero-padded
            // to play in order.
            Array.Sort(frames, StringComparer.OrdinalIgnoreCase);
            return frames;
        }

        internal static byte[] ReadBytes(string path)
        {
            if (!WeaverFeatures.IsRelease) return File.ReadAllBytes(path);
            using (Stream stream = Owner.GetManifestResourceStream(Resource(path)))
            using (MemoryStream bytes = new MemoryStream())
            {
                // A missing binary asset is an error, whereas ReadLines treats a missing file as
                // empty.
                if (stream == null) throw new FileNotFoundException("Missing packaged combat asset.", path);
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        internal static string[] ReadLines(string path)
        {
            if (!WeaverFeatures.IsRelease) return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            using (Stream stream = Owner.GetManifestResourceStream(Resource(path)))
            {
                if (stream == null) return new string[0];
                using (StreamReader reader = new StreamReader(stream))
                    return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
