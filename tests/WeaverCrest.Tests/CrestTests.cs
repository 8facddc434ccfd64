/*
 * Checks in one test that the Weaver crest is its own copy of the Hunter crest with its own hero
 * config and slot layout, that the periodic loop rewrites an old seven-slot save record into the
 * six-slot layout, and that equipping the crest switches the hero to a config group of its own.
 * The test shares PlayerData.instance and HostScene.Hero with the other tests, so it swaps hero
 * fields in by reflection and puts them back in a finally block.
 */
using System.Linq;
using HarmonyLib;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class CrestTests
    {
        [Fact]
        public void CrestIsClonedKeptUnlockedRepairsSevenSlotRecordsAndEquips()
        {
            Loaded.Ensure();
            ToolCrest crest = ToolItemManager.GetCrestByName(WeaverCrestPlugin.CrestId);
            ToolCrest hunter = ToolItemManager.GetCrestByName("Hunter");
            // NotSame on both the crest and its HeroConfig shows the crest shares neither the
            // Hunter object nor its hero config.
            Assert.NotSame(hunter, crest);
            Assert.NotSame(hunter.HeroConfig, crest.HeroConfig);
            Assert.Equal("Weaver_Codex_HeroConfig", crest.HeroConfig.name);
            Assert.Equal(new[] { ToolItemType.Skill, ToolItemType.Skill, ToolItemType.Blue, ToolItemType.Blue, ToolItemType.Blue, ToolItemType.Yellow },
                crest.Slots.Select(s => s.Type));
            // Index 2 is the first Blue slot; it starts locked, and the save rewrite below has to
            // keep it locked.
            Assert.True(crest.Slots[2].IsLocked);

            // A relocked old seven-slot record is unlocked and remapped by the once-a-second loop.
            PlayerData data = PlayerData.instance;
            // Seven entries with tools at indices 2 and 4; the expected result has Silkspear at 0
            // and Longneedle at 3 in six slots, so the rewrite moves tools rather than just
            // dropping the last slot.
            string[] old = { "", "", "Silkspear", "", "Longneedle", "", "" };
            data.ToolEquips.SetData(crest.name, new ToolCrestsData.Data
            {
                Slots = old.Select(t => new ToolCrestsData.SlotData { EquippedTool = t, IsUnlocked = true }).ToList()
            });
            HostScene.Step(65);
            ToolCrestsData.Data save = data.ToolEquips.GetData(crest.name);
            Assert.True(save.IsUnlocked);
            Assert.Equal(new[] { "Silkspear", "", "", "Longneedle", "", "" }, save.Slots.Select(s => s.EquippedTool ?? ""));
            // Every old slot was saved unlocked, yet slot 2 comes back locked, so the rewrite
            // reapplies the crest's own lock state.
            Assert.False(save.Slots[2].IsUnlocked);

            // Equipped: the hero gets a config group of the crest's own, copied from the template crest's.
            var configs = AccessTools.Field(typeof(HeroController), "configs");
            var current = AccessTools.Field(typeof(HeroController), "currentConfigGroup");
            object oldConfigs = configs.GetValue(HostScene.Hero), oldCurrent = current.GetValue(HostScene.Hero);
            // The hero is given one config group, Hunter's, so any group it holds for the crest
            // afterwards has to be derived from that one.
            configs.SetValue(HostScene.Hero, new[] { new HeroController.ConfigGroup { Config = hunter.HeroConfig } });
            try
            {
                data.CurrentCrestID = crest.name;
                HostScene.Step(1);
                Assert.Same(crest.HeroConfig, HostScene.Hero.CurrentConfigGroup.Config);
            }
            finally
            {
                // Clearing the crest id and putting back both reflected fields keeps later tests,
                // which use the same hero and save, from starting with the Weaver config.
                data.CurrentCrestID = string.Empty;
                configs.SetValue(HostScene.Hero, oldConfigs);
                current.SetValue(HostScene.Hero, oldCurrent);
            }
        }
    }
}
