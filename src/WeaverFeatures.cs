/*
 * Holds the release flag that every feature switch is derived from, and removes a named tool from
 * every equipped slot in the save. PurgeFromSave walks each crest's slot records and each extra
 * slot, blanks the matching entries, writes back only what changed and logs the total.
 */
namespace WeaverCrestMod
{
    /// <summary>
    /// A single release switch. These behaviours are switched off in this release.
    /// </summary>
    internal static class WeaverFeatures
    {
        /// <summary>
        /// Static field initializers run in text order, so IsRelease must stay above the switches
        /// that read it; while it is true, every switch below is false.
        /// </summary>
        internal static readonly bool IsRelease = true;
        internal static readonly bool CocoonShell = !IsRelease;
        internal static readonly bool NeedolinCharm = !IsRelease;
        internal static readonly bool HeartGrab = !IsRelease;
        internal static readonly bool FinalExecution = !IsRelease;
        internal static readonly bool ChargedAttack = !IsRelease;
        internal static readonly bool CounterGuard = !IsRelease;
        internal static readonly bool SacredHeart = !IsRelease;

        /// <summary>
        /// An empty name returns early, because it would otherwise match every empty slot. Names
        /// are compared exactly and case-sensitively; for example, a tool held by two crests and
        /// one extra slot gives removed = 3 and a single log line.
        /// </summary>
        internal static void PurgeFromSave(string toolName)
        {
            PlayerData data = PlayerData.instance;
            if (data == null || string.IsNullOrEmpty(toolName))
            {
                return;
            }

            int removed = 0;
            if (data.ToolEquips != null)
            {
                foreach (string crest in data.ToolEquips.GetValidNames(null))
                {
                    ToolCrestsData.Data crestData = data.ToolEquips.GetData(crest);
                    if (crestData.Slots == null)
                    {
                        continue;
                    }

                    bool changed = false;
                    for (int index = 0; index < crestData.Slots.Count; index++)
                    {
                        if (crestData.Slots[index].EquippedTool != toolName)
                        {
                            continue;
                        }

                        ToolCrestsData.SlotData slot = crestData.Slots[index];
                        slot.EquippedTool = string.Empty;
                        crestData.Slots[index] = slot;
                        changed = true;
                        removed++;
                    }
                    // Crest data is written back only when at least one of its slots was cleared.
                    if (changed)
                    {
                        data.ToolEquips.SetData(crest, crestData);
                    }
                }
            }

            if (data.ExtraToolEquips != null)
            {
                foreach (string slotName in data.ExtraToolEquips.GetValidNames(null))
                {
                    ToolCrestsData.SlotData slot = data.ExtraToolEquips.GetData(slotName);
                    if (slot.EquippedTool != toolName)
                    {
                        continue;
                    }

                    slot.EquippedTool = string.Empty;
                    // Each extra slot is written back as soon as it is cleared.
                    data.ExtraToolEquips.SetData(slotName, slot);
                    removed++;
                }
            }

            if (removed > 0)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Removed '" + toolName + "' from " + removed + " equipped slot(s): not part of this release.");
            }
        }
    }
}
