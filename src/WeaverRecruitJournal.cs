/*
 * Three Harmony postfixes connect the game's journal screen to WeaverWovenAllies. One records
 * which journal entry is selected, one adds or hides the favourite badge when an entry is set up,
 * and one appends the recruit note to an entry's description. Each postfix is applied only while
 * the NeedolinCharm feature is on.
 */
using System;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace WeaverCrestMod
{
    [HarmonyPatch(typeof(JournalItemManager), nameof(JournalItemManager.SetDisplay), new Type[] { typeof(InventoryItemSelectable) })]
    internal static class WeaverJournalSelectionPatch
    {
        // Harmony skips the patch entirely when Prepare returns false, so the feature flag is
        // checked once, when patching happens.
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }
        private static void Postfix(JournalItemManager __instance, InventoryItemSelectable selectable)
        {
            WeaverWovenAllies.OnJournalSelection(__instance, selectable);
        }
    }

    [HarmonyPatch(typeof(JournalEntryItem), "Setup")]
    internal static class WeaverJournalBadgePatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }
        private static void Postfix(JournalEntryItem __instance)
        {
            // A failure while drawing the badge is logged so that journal entry setup still
            // completes.
            try { WeaverWovenAllies.RefreshBadge(__instance); }
            catch (Exception e) { WeaverCrestPlugin.ModLog.LogWarning("Journal favourite badge failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(JournalEntryItem), "get_Description")]
    internal static class WeaverJournalDescriptionPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }
        private static void Postfix(JournalEntryItem __instance, ref string __result)
        {
            try
            {
                if (__result == null || __instance == null) return;
                string note = WeaverWovenAllies.DescribeRecord(__instance.Record);
                // The note is separated from the game's own text by a blank line. Any exception is
                // swallowed, so the description getter always returns at least its original text.
                if (!string.IsNullOrEmpty(note)) __result += "\n\n" + note;
            }
            catch (Exception) { }
        }
    }
}
