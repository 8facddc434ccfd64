/*
 * Builds an inventory tools pane by hand around the Weaver crest, with one crest slot object per
 * slot the crest defines, and checks that the WeaverAbilityArc component on the crest shows three
 * markers above the highest slot. It then follows the up, left and down links between slots and
 * markers. It selects a marker to see its icon drawn tinted until the Air Spin tool data marks it
 * unlocked. Finally it sets the crest list switching to see the arc hide and the cursor return to
 * a slot.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WeaverCrestMod;
using Xunit;
using Direction = InventoryItemManager.SelectionDirection;

namespace WeaverCrest.Tests
{
    public class AbilityArcTests
    {
        [Fact]
        public void ArcShowsMarkersAboveTheCrestNavigatesAndRedisplaysWhenLearned()
        {
            Loaded.Ensure();
            ToolCrest weaver = ToolItemManager.GetCrestByName(WeaverCrestPlugin.CrestId);
            // The game's part: the tools pane with its display icon, the crest list and the crest with its slots.
            GameObject pane = new GameObject("Tools");
            var manager = pane.AddComponent<InventoryItemToolManager>();
            var icon = new GameObject("Display Icon").AddComponent<SpriteRenderer>();
            icon.transform.SetParent(pane.transform, false);
            // The manager's displayIcon field is filled through reflection so the selection checks
            // below have a renderer to read sprite and colour from.
            AccessTools.Field(typeof(InventoryItemToolManager), "displayIcon").SetValue(manager, icon);
            var list = new GameObject("Crest List").AddComponent<InventoryToolCrestList>();
            list.transform.SetParent(pane.transform, false);
            var crest = new GameObject("Crest").AddComponent<InventoryToolCrest>();
            crest.transform.SetParent(list.transform, false);
            foreach (ToolCrest.SlotInfo info in weaver.Slots)
            {
                var slot = new GameObject("Slot").AddComponent<InventoryToolCrestSlot>();
                slot.transform.SetParent(crest.transform, false);
                // Slots sit at the crest's own slot positions, which the marker height check
                // compares against: every marker must be higher than the largest slot y.
                slot.transform.localPosition = info.Position;
            }
            PlayerData data = PlayerData.instance;
            // Clearing the learned record first makes the markers start unlearned whatever earlier
            // tests left behind; finally clears it again.
            data.SetToolData("Weaver_Learned_AirSpin", default);
            try
            {
                crest.Setup(weaver);
                list.CurrentCrest = crest;
                // One frame lets the mod react to the crest being set up and made current before
                // the arc is read.
                HostScene.Step(1);
                WeaverAbilityArc arc = crest.GetComponent<WeaverAbilityArc>();
                Assert.Equal(3, arc.Markers.Count);
                Assert.True(arc.Visible && arc.Markers[0].gameObject.activeInHierarchy);
                Assert.All(arc.Markers, m => Assert.True(m.transform.position.y > weaver.Slots.Max(s => s.Position.y)));

                InventoryToolCrestSlot[] slots = crest.GetSlots();
                // Up from the second slot leads to the middle marker, left from there to the first
                // marker, and down back to that same slot.
                Assert.Same(arc.Markers[1], slots[1].GetNextSelectable(Direction.Up));
                Assert.Same(arc.Markers[0], arc.Markers[1].GetNextSelectable(Direction.Left));
                Assert.Same(slots[1], arc.Markers[1].GetNextSelectable(Direction.Down));

                manager.SetSelected(arc.Markers[0]);
                Assert.Same(arc.Markers[0].Icon, icon.sprite);
                // While Air Spin is unlearned the selected marker's icon is drawn in a colour
                // other than white.
                Assert.NotEqual(Color.white, icon.color);
                // Unlocking the tool data and stepping a frame must refresh the still-selected
                // marker to white without selecting it again.
                data.SetToolData("Weaver_Learned_AirSpin", new ToolItemsData.Data { IsUnlocked = true, IsHidden = true });
                HostScene.Step(1);
                Assert.Equal(Color.white, icon.color);

                // Switching crests hides the arc and brings the cursor back to a slot.
                list.IsSwitchingCrests = true;
                HostScene.Step(1);
                Assert.False(arc.Markers[0].gameObject.activeInHierarchy);
                Assert.IsType<InventoryToolCrestSlot>(manager.CurrentSelected);
            }
            finally
            {
                data.SetToolData("Weaver_Learned_AirSpin", default);
                // Destroying the pane takes its child list, crest and slots with it.
                Object.DestroyImmediate(pane);
            }
        }
    }
}
