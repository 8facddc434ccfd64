/*
 * Drives WeaverReleaseConfig on a hand-written file with one editable key, one pinned key and an
 * orphaned section, calling Begin, Bind and Complete in that order. It checks that editable values
 * come from the file, pinned values keep their bound default even when set, only editable keys are
 * written back, and exactly one .bak file appears across two starts.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class ReleaseConfigTests
    {
        [Fact]
        public void CleanupDropsPrivateAndOrphanedKeysBacksUpOnceAndPinsDefaults()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string path = Path.Combine(folder, "weaver.cfg");
            File.WriteAllText(path,
                "[Hit Pause]\nHeavyFinisher = false\n\n[Combat]\nComboWindow = 0.5\n\n[Old]\nGone = 1\n");

            var cfg = new ConfigFile(path, false);
            bool policy = WeaverReleaseConfig.Begin(cfg);
            var editable = WeaverReleaseConfig.Bind(cfg, "Hit Pause", "HeavyFinisher", true, "d");
            var pinned = WeaverReleaseConfig.Bind(cfg, "Combat", "ComboWindow", 0.72f, "d");
            WeaverReleaseConfig.Complete(cfg, policy);

            Assert.False(editable.Value);
            Assert.Equal(0.72f, pinned.Value);
            // The file's 0.5 was ignored, and setting the entry also leaves it at the bound
            // default 0.72.
            pinned.Value = 0.1f;
            Assert.Equal(0.72f, pinned.Value);

            string text = File.ReadAllText(path);
            Assert.Contains("HeavyFinisher = false", text);
            Assert.DoesNotContain("ComboWindow", text);
            Assert.DoesNotContain("Gone", text);
            Assert.Single(Directory.GetFiles(folder, "*.bak"));

            // The file now holds only editable keys, so a second start makes no new backup.
            var again = new ConfigFile(path, false);
            WeaverReleaseConfig.Complete(again, WeaverReleaseConfig.Begin(again));
            Assert.Single(Directory.GetFiles(folder, "*.bak"));
        }
    }
}
