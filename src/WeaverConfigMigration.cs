/*
 * Once per tuning revision, backs up the config file, resets every bound entry to its default, and
 * records the revision in a marker entry. When the marker already matches, it returns false and
 * changes nothing. Automatic saving is suspended during the reset so the file is written once at
 * the end.
 */
using System;
using System.IO;
using BepInEx.Configuration;

namespace WeaverCrestMod
{
    /// <summary>
    /// Restores the playtested tuning baseline once; later player changes are kept.
    /// </summary>
    internal static class WeaverConfigMigration
    {
        private const string TuningRevision = "v01b-playtested-20261011";

        internal static bool Apply(ConfigFile config)
        {
            // The previous setting is restored in the finally block, including on the early return
            // and when an exception is thrown.
            bool saveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                ConfigEntry<string> applied = config.Bind(
                    "Migration",
                    "AppliedDefaults",
                    "",
                    "Records the one-time tuning update. Later player changes are preserved.");
                if (applied.Value == TuningRevision)
                {
                    return false;
                }

                if (File.Exists(config.ConfigFilePath))
                {
                    File.Copy(
                        config.ConfigFilePath,
                        config.ConfigFilePath + ".before-tuning-"
                            + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".bak",
                        false);
                }

                // Only entries bound before this call are reset; the marker is bound first, so it
                // is in this snapshot and must be skipped.
                foreach (ConfigEntryBase entry in System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(config, pair => pair.Value)))
                {
                    if (!ReferenceEquals(entry, applied))
                    {
                        entry.BoxedValue = entry.DefaultValue;
                    }
                }
                applied.Value = TuningRevision;
                config.Save();
                return true;
            }
            finally
            {
                config.SaveOnConfigSet = saveOnConfigSet;
            }
        }
    }
}
