/*
 * Checks that the mod's four skill tools are registered as hidden, locked tools. An unearned one
 * equipped in a crest slot is expected to be cleared from that slot. Once the phantom and
 * double-jump flags are set, Phantom Dive is expected to be revealed and unlocked, and a learned
 * message to appear. The finally block resets those flags, two tool-data records, the Hunter crest
 * and every collectable message, then steps again so the last assertion sees the tool hidden once
 * more.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class SkillToolTests
    {
        [Fact]
        public void SkillToolsRegisterAndAreRevealedWhenEarnedHiddenAndPurgedWhenNot()
        {
            Loaded.Ensure();
            PlayerData data = PlayerData.instance;
            // Each of these ids must resolve to a tool by name and start out both hidden and
            // locked.
            string[] ids = { WeaverCrossSlashSkill.ToolId, WeaverPhantomDiveSkill.ToolId, WeaverBrutalSmashSkill.ToolId, WeaverThreadNeedle.ToolId };
            HostScene.Step(65);
            foreach (string id in ids)
            {
                Assert.NotNull(ToolItemManager.GetToolByName(id));
                Assert.True(data.GetToolData(id).IsHidden && !data.GetToolData(id).IsUnlocked, id);
            }
            // The Cross Slash tool's modified inventory sprite must be one whose name carries the
            // Weaver_ prefix.
            Assert.StartsWith("Weaver_", ToolItemManager.GetToolByName(WeaverCrossSlashSkill.ToolId).InventorySpriteModified.name);

            try
            {
                // Not earned: purged from a save slot. Earned: revealed, and a learned prompt shows.
                data.ToolEquips.SetData("Hunter", new ToolCrestsData.Data
                {
                    IsUnlocked = true,
                    Slots = new List<ToolCrestsData.SlotData> { new ToolCrestsData.SlotData { EquippedTool = WeaverPhantomDiveSkill.ToolId } }
                });
                HostScene.Step(65);
                // Phantom Dive is not earned yet, so after stepping, the slot is expected to be
                // emptied to an empty string.
                Assert.Equal(string.Empty, data.ToolEquips.GetData("Hunter").Slots[0].EquippedTool);

                data.defeatedPhantom = true;
                data.hasDoubleJump = true;
                HostScene.Step(65);
                ToolItemsData.Data revealed = data.GetToolData(WeaverPhantomDiveSkill.ToolId);
                Assert.True(revealed.IsUnlocked && !revealed.IsHidden);
                // The message is searched for among every loaded CollectableUIMsg and matched by
                // its item's name prefix.
                Assert.Contains(Resources.FindObjectsOfTypeAll<CollectableUIMsg>(), m => m.Item.Name.StartsWith("Learned Air Spin"));
            }
            finally
            {
                data.defeatedPhantom = data.hasDoubleJump = false;
                // Both learned records go back to default so the skill counts as unearned for
                // later tests.
                data.SetToolData("Weaver_Learned_PhantomDive", default);
                data.SetToolData("Weaver_Learned_AirSpin", default);
                data.ToolEquips.SetData("Hunter", default);
                // This also destroys the learned prompt raised above, so no message outlives the
                // test.
                foreach (CollectableUIMsg message in Resources.FindObjectsOfTypeAll<CollectableUIMsg>())
                {
                    Object.DestroyImmediate(message.gameObject);
                }
                HostScene.Step(65);
            }
            // This runs after the finally block's last step: with the flags cleared, the tool must
            // be hidden again.
            Assert.True(data.GetToolData(WeaverPhantomDiveSkill.ToolId).IsHidden);
        }
    }
}
