/*
 * Checks plug-in start-up two ways: in this process through Loaded, and in two separate runs of
 * the host program on a fresh folder. In-process, it reads the written config's keys, confirms
 * Harmony patched ToolItemManager.Awake under the plug-in's id, and finds the added components and
 * the registered crest. The two runs bracket a hand edit of HeavyFinisher, showing the second
 * start reads the saved file instead of rewriting its defaults.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void StartWritesEditableConfigPatchesAddsComponentsRegistersCrestAndSecondStartReadsFile()
        {
            Loaded.Ensure();
            string config = Path.Combine(Loaded.Folder, "config", WeaverCrestPlugin.PluginGuid + ".cfg");
            // Keys sorts them, so this order is alphabetical, not file order; the array match
            // means exactly these three keys are written.
            Assert.Equal(new[] { "AirSpin", "Enabled", "HeavyFinisher" }, Keys(config));
            Assert.Contains(WeaverCrestPlugin.PluginGuid,
                Harmony.GetPatchInfo(AccessTools.Method(typeof(ToolItemManager), "Awake")).Owners);
            Assert.NotNull(HostScene.Plugin.GetComponent<WeaverThreadNeedlePickup>());
            Assert.NotNull(HostScene.Plugin.GetComponent<WeaverKnowledgeRelicRuntime>());
            Assert.NotNull(ToolItemManager.GetCrestByName(WeaverCrestPlugin.CrestId));

            // Two starts of the host program against one fresh folder, the saved file edited in between.
            string folder = Directory.CreateTempSubdirectory().FullName;
            string path = Path.Combine(folder, "config", WeaverCrestPlugin.PluginGuid + ".cfg");
            Assert.Contains("Weaver crest registered: True", RunHost(folder));
            // The edit flips the written default, so finding false after the second run shows the
            // value was read from the file.
            File.WriteAllText(path, File.ReadAllText(path).Replace("HeavyFinisher = true", "HeavyFinisher = false"));
            Assert.Contains("Weaver crest registered: True", RunHost(folder));
            Assert.Contains("HeavyFinisher = false", File.ReadAllText(path));
        }

        private static string[] Keys(string path)
        {
            // A key line is any line containing " = " that does not start with #; the key is the
            // text before the first '=', trimmed.
            return File.ReadAllLines(path).Where(l => l.Contains(" = ") && !l.StartsWith("#"))
                .Select(l => l.Substring(0, l.IndexOf('=')).Trim()).OrderBy(k => k).ToArray();
        }

        private static string RunHost(string folder)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // Runs the assembly holding HostScene as a program under dotnet, with the folder as
            // its argument.
            start.ArgumentList.Add(typeof(HostScene).Assembly.Location);
            start.ArgumentList.Add(folder);
            using (Process host = Process.Start(start))
            {
                // Stdout is read to the end and stderr drained and discarded before waiting up to
                // 120 seconds for a zero exit code.
                string output = host.StandardOutput.ReadToEnd();
                host.StandardError.ReadToEnd();
                Assert.True(host.WaitForExit(120000));
                Assert.Equal(0, host.ExitCode);
                return output;
            }
        }
    }
}
