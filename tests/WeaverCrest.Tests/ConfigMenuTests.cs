/*
 * Reads the ConfigurationManagerAttributes tag on each of the plugin's config entries and checks
 * that only three are browsable. Those three must be listed by descending Order, all in one
 * category and with the expected display names. It then binds a pinned entry and an unknown entry
 * in a separate config file in a temp folder, runs WeaverConfigMenu.Apply on that file, and checks
 * both end up hidden.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class ConfigMenuTests
    {
        [Fact]
        public void EditableEntriesCarryTabNameAndOrderTheRestAreHidden()
        {
            Loaded.Ensure();
            // Keys are written as Section/Key; entries whose Browsable is null or false are
            // dropped.
            var shown = HostScene.Plugin.Config.Select(p => (p.Key.Section + "/" + p.Key.Key, Attributes(p.Value)))
                .Where(e => e.Item2.Browsable == true).OrderByDescending(e => e.Item2.Order).ToArray();
            Assert.Equal(new[] { "Hit Pause/HeavyFinisher", "Hit Pause/AirSpin", "Weaver Time/Enabled" },
                shown.Select(e => e.Item1));
            Assert.All(shown, e => Assert.Equal("00 基本开关", e.Item2.Category));
            Assert.Equal(new[] { "三段重击卡肉", "空圆斩卡肉", "大黄蜂时间" }, shown.Select(e => e.Item2.DispName));

            // A pinned entry and one the menu does not know are hidden.
            var other = new ConfigFile(Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.cfg"), false);
            var pinned = other.Bind("Combat", "ComboWindow", 0.72f, "d");
            var unknown = other.Bind("Old", "Gone", 1, "d");
            WeaverConfigMenu.Apply(other);
            Assert.False(Attributes(pinned).Browsable);
            Assert.False(Attributes(unknown).Browsable);
        }

        private static ConfigurationManagerAttributes Attributes(ConfigEntryBase entry)
        {
            // Single fails unless the entry carries exactly one attributes tag.
            return entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();
        }
    }
}
