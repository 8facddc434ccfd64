/*
 * In release builds, limits the BepInEx config to a whitelist of three keys. Begin backs up a
 * config file holding other keys and turns autosave off. Bind registers each entry but pins every
 * non-whitelisted one to its default and takes it out of the file. Complete removes orphaned and
 * non-whitelisted keys and saves, repeats that on every reload, and restores the autosave setting.
 * Outside release each step passes values through unchanged. The expected order is Begin, then the
 * Bind calls, then Complete with the value Begin returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using BepInEx.Configuration;

namespace WeaverCrestMod
{
    internal static class WeaverReleaseConfig
    {
        /// <summary>
        /// Exact, case-sensitive match on section and key; only these three pairs can be edited in
        /// release.
        /// </summary>
        internal static bool IsEditable(string section, string key)
        {
            return (section == "Hit Pause" &&
                    (key == "HeavyFinisher" || key == "AirSpin")) ||
                (section == "Weaver Time" && key == "Enabled");
        }

        internal static bool Begin(ConfigFile cfg)
        {
            // The original policy is returned in every case so that Complete can restore it.
            bool original = cfg.SaveOnConfigSet;
            if (!WeaverFeatures.IsRelease) return original;

            // A backup is made only when the file holds a non-editable key. The copy's name ends
            // in a UTC timestamp, and overwrite is false, so an existing name makes the copy
            // throw.
            if (File.Exists(cfg.ConfigFilePath) && HasPrivateSettings(cfg.ConfigFilePath))
                File.Copy(cfg.ConfigFilePath, cfg.ConfigFilePath + ".before-0.1.3-" +
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".bak", false);
            // Autosave is off so that each Bind and Remove below does not rewrite the file during
            // setup.
            cfg.SaveOnConfigSet = false;
            return original;
        }

        /// <summary>
        /// Scans the file line by line: a [header] sets the current section, and blank lines, '#'
        /// comments and lines with no key before '=' are skipped. Under [Hit Pause], "AirSpin =
        /// true" passes, but "Foo = 1" returns true at once. Keys above any header have section ""
        /// and are never editable.
        /// </summary>
        private static bool HasPrivateSettings(string path)
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) &&
                    line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) ||
                    line.IndexOf('=') <= 0) continue;
                string key = line.Substring(0, line.IndexOf('=')).Trim();
                if (!IsEditable(section, key)) return true;
            }
            return false;
        }

        internal static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section,
            string key, T value, string description)
        {
            return Bind(cfg, section, key, value,
                new ConfigDescription(description));
        }

        internal static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section,
            string key, T value, ConfigDescription description)
        {
            // Bind loads any stored value first, so a non-editable entry is then reset to its
            // default and removed from the file while the entry object stays usable. The handler
            // snaps any later set back to the default.
            var entry = cfg.Bind(section, key, value, description);
            if (!WeaverFeatures.IsRelease || IsEditable(section, key)) return entry;
            entry.BoxedValue = entry.DefaultValue;
            cfg.Remove(entry.Definition);
            entry.SettingChanged += (_, __) => {
                if (!Equals(entry.BoxedValue, entry.DefaultValue))
                    entry.BoxedValue = entry.DefaultValue;
            };
            return entry;
        }

        internal static void Complete(ConfigFile cfg, bool originalSavePolicy)
        {
            if (!WeaverFeatures.IsRelease) return;
            // The finally block restores the save policy even when Sanitize throws.
            try {
                Sanitize(cfg);
                cfg.ConfigReloaded += (_, __) => Sanitize(cfg);
            } finally { cfg.SaveOnConfigSet = originalSavePolicy; }
        }

        /// <summary>
        /// Clears orphaned entries (read from the file but never bound) through reflection and
        /// throws if that property is missing. It then removes every non-editable definition and
        /// saves, so the file keeps only bound editable keys.
        /// </summary>
        private static void Sanitize(ConfigFile cfg)
        {
            // Remove obsolete entries that nobody called Bind for this launch.
            var orphanedProperty = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var orphaned = orphanedProperty != null
                ? orphanedProperty.GetValue(cfg, null) as System.Collections.IDictionary
                : null;
            if (orphaned == null)
                throw new InvalidOperationException(
                    "Cannot remove obsolete public configuration entries.");
            orphaned.Clear();

            // Remove any extra keys a third-party shared-scope binding adds later.
            var remove = new List<ConfigDefinition>();
            // Keys are collected first, because removing while enumerating cfg would invalidate
            // the enumerator.
            foreach (var pair in cfg)
                if (!IsEditable(pair.Key.Section, pair.Key.Key)) remove.Add(pair.Key);
            foreach (var key in remove) cfg.Remove(key);
            cfg.Save();
        }
    }
}
