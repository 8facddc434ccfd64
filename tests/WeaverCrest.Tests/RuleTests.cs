/*
 * Covers four rules: thread-needle cost decay per skill over time, purging one tool id from every
 * saved crest and extra slot, the Multibind heal that grants woven masks, and Silk Waltz being
 * earned and recorded. The decay test uses a fresh WeaverThreadNeedlePolicy with explicit
 * timestamps; the others run in the shared loaded scene and restore PlayerData in finally blocks.
 * Record, Tools and Heals build a save record, list its equipped tools, and apply heals one at a
 * time while sampling the mask count.
 */
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class RuleTests
    {
        [Fact]
        public void NeedleDecayCapsAtHalfRecoversAStepOnAnotherSkillAndFullyAfterTheWindow()
        {
            var policy = new WeaverThreadNeedlePolicy();
            // Every cast here passes 8 as the window; Spear fixes the skill name and the true flag
            // so only the time varies.
            float Spear(float now) => policy.Cast("Silk Spear", now, 8f, true);
            // Back-to-back casts step the multiplier down 0.87, 0.66, 0.50 and then hold at 0.50.
            Assert.Equal(new[] { .87f, .66f, .50f, .50f }, new[] { Spear(0f), Spear(1f), Spear(2f), Spear(3f) });
            // Another silk skill, even the unaffected Parry, takes one step off the spear's debt.
            Assert.Equal(.87f, policy.Cast("Silk Charge", 4f, 8f, true));
            // One Silk Charge between casts brings the spear from 0.50 back up to 0.66.
            Assert.Equal(.66f, Spear(5f));
            // Parry, passed false, comes back at 1 yet still counts as another skill, as the
            // spear's 0.66 at 7 shows.
            Assert.Equal(1f, policy.Cast("Parry", 6f, 8f, false));
            Assert.Equal(.66f, Spear(7f));
            // Idle just under the window keeps the debt; idle for the whole window clears it.
            Assert.Equal(.50f, Spear(14.5f));
            Assert.Equal(.87f, Spear(22.5f));
        }

        [Fact]
        public void PurgeEmptiesEveryExactMatchInCrestAndExtraSlotsAndNothingForAnEmptyName()
        {
            Loaded.Ensure();
            PlayerData data = PlayerData.instance;
            string tool = WeaverThreadNeedle.ToolId, crest = WeaverCrestPlugin.CrestId;
            ToolCrestsData.Data hunter = data.ToolEquips.GetData("Hunter"), weaver = data.ToolEquips.GetData(crest);
            // Hunter holds the exact id twice around Silkspear, while the Weaver record holds only
            // near misses: a lower-case copy, the id with a suffix, and a null slot.
            data.ToolEquips.SetData("Hunter", Record(tool, "Silkspear", tool));
            data.ToolEquips.SetData(crest, Record(tool.ToLowerInvariant(), tool + "2", null));
            data.ExtraToolEquips.SetData("R2 Extra A", new ToolCrestsData.SlotData { EquippedTool = tool });
            data.ExtraToolEquips.SetData("R2 Extra B", new ToolCrestsData.SlotData { EquippedTool = "Longneedle" });
            try
            {
                // Null and empty names change nothing: the null slot stays null and the extra slot
                // keeps the tool.
                WeaverFeatures.PurgeFromSave(null);
                WeaverFeatures.PurgeFromSave(string.Empty);
                Assert.Null(data.ToolEquips.GetData(crest).Slots[2].EquippedTool);
                Assert.Equal(tool, data.ExtraToolEquips.GetData("R2 Extra A").EquippedTool);

                WeaverFeatures.PurgeFromSave(tool);
                // Exact matches become empty strings, not null, while the lower-case and suffixed
                // ids are kept.
                Assert.Equal(new[] { "", "Silkspear", "" }, Tools(data.ToolEquips.GetData("Hunter")));
                Assert.Equal(new[] { tool.ToLowerInvariant(), tool + "2", null }, Tools(data.ToolEquips.GetData(crest)));
                Assert.Equal(string.Empty, data.ExtraToolEquips.GetData("R2 Extra A").EquippedTool);
                Assert.Equal("Longneedle", data.ExtraToolEquips.GetData("R2 Extra B").EquippedTool);
            }
            finally
            {
                // The records read before the test are put back and both extra-slot entries are
                // reset to default.
                data.ToolEquips.SetData("Hunter", hunter);
                data.ToolEquips.SetData(crest, weaver);
                data.ExtraToolEquips.SetData("R2 Extra A", default);
                data.ExtraToolEquips.SetData("R2 Extra B", default);
            }
        }

        [Fact]
        public void MultibindGivesTwoThenOneUpToThreeUntilUnequipped()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            // The machine from WovenMaskTests.Machine, built with these state names, becomes the
            // hero's silk special FSM so setting it to Heal puts the hero in a bind heal.
            PlayMakerFSM bind = WovenMaskTests.Machine(hero.gameObject, "Bind", "Idle", "Heal", "Send Bind Event");
            hero.silkSpecialFSM = bind;
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            try
            {
                // The bind window starts more than three seconds after the last heal.
                HostScene.Step(200);
                bind.SetState("Heal");
                // Heals of 2, 1 and 1 give counts 2, 3 and 3: the count stops at the raised
                // maximum of 3 while the crest is worn.
                Assert.Equal(new[] { 2, 3, 3 }, Heals(hero, 2, 1, 1));
                Assert.Equal(3, WeaverMaskArmor.MaxWovenMasks);
            }
            finally
            {
                data.CurrentCrestID = string.Empty;
                hero.silkSpecialFSM = null;
                HostScene.Step(1);
                Object.DestroyImmediate(bind);
            }
            // After unequipping and one frame, the masks are gone and the maximum is back to 2.
            Assert.Equal(0, WeaverMaskArmor.Count);
            Assert.Equal(2, WeaverMaskArmor.MaxWovenMasks);
        }

        [Fact]
        public void AbilityIsEarnedOffGameplayWithoutRecordingAndStaysEarnedOnceRecorded()
        {
            Loaded.Ensure();
            PlayerData data = PlayerData.instance;
            GameManager game = GameManager.instance;
            const string key = "Weaver_Learned_SilkWaltz";
            try
            {
                Assert.False(WeaverProgression.SilkWaltzEarned);
                data.defeatedLaceTower = true;
                // Outside a gameplay scene the boss flag alone makes the ability read as earned,
                // but nothing is written to the tool data.
                game.isGameplayScene = false;
                Assert.True(WeaverProgression.SilkWaltzEarned);
                Assert.False(data.GetToolData(key).IsUnlocked);

                // Reading SilkWaltzEarned in a gameplay scene records the key as an unlocked,
                // hidden tool entry.
                game.isGameplayScene = true;
                Assert.True(WeaverProgression.SilkWaltzEarned);
                Assert.True(data.GetToolData(key).IsUnlocked && data.GetToolData(key).IsHidden);
                // A refight clears the boss flag again; the recorded ability stays.
                data.defeatedLaceTower = false;
                Assert.True(WeaverProgression.SilkWaltzEarned);
            }
            finally
            {
                game.isGameplayScene = true;
                data.defeatedLaceTower = false;
                // Resetting the tool entry to default removes the recording so later tests start
                // unearned.
                data.SetToolData(key, default);
            }
        }

        private static ToolCrestsData.Data Record(params string[] tools)
        {
            return new ToolCrestsData.Data
            {
                IsUnlocked = true,
                Slots = tools.Select(t => new ToolCrestsData.SlotData { EquippedTool = t, IsUnlocked = true }).ToList()
            };
        }

        private static string[] Tools(ToolCrestsData.Data record)
        {
            return record.Slots.Select(s => s.EquippedTool).ToArray();
        }

        /// <summary>
        /// Applies each amount in turn and samples WeaverMaskArmor.Count after each, giving one
        /// count per heal.
        /// </summary>
        private static int[] Heals(HeroController hero, params int[] amounts)
        {
            var counts = new List<int>();
            foreach (int amount in amounts)
            {
                hero.AddHealth(amount);
                counts.Add(WeaverMaskArmor.Count);
            }
            return counts.ToArray();
        }
    }
}
