/*
 * Adds a custom white skill tool to the game's tool list by cloning an existing Skill-type basic
 * tool, keeps it unlocked in save data, and hands its use to the hero's combat handler. Register
 * reads the manager's private list by reflection, reuses an entry with the same name or clones a
 * template, then stores the result in cocoonTool, which EnsureUnlocked and IsRegistered depend on.
 * TryStart claims any tool whose name matches ToolId. With the feature flag off, Register does
 * nothing and EnsureUnlocked removes the tool from the save.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;

namespace WeaverCrestMod
{
    internal static class WeaverCocoonSkill
    {
        internal const string ToolId = "Weaver_CocoonSkill";
        private const string SkillEventName = "WEAVER COCOON";

        /// <summary>
        /// Private fields are looked up once by name; any of them may be null if absent, which
        /// SetOptionalField tolerates by skipping the write.
        /// </summary>
        private static readonly FieldInfo ToolItemsField = AccessTools.Field(typeof(ToolItemManager), "toolItems");
        private static readonly FieldInfo ToolTypeField = AccessTools.Field(typeof(ToolItem), "type");
        private static readonly FieldInfo IsCountedField = AccessTools.Field(typeof(ToolItem), "isCounted");
        private static readonly FieldInfo PreventTutorialMsgField = AccessTools.Field(typeof(ToolItem), "preventTutorialMsg");
        private static readonly FieldInfo BasicDisplayNameField = AccessTools.Field(typeof(ToolItemBasic), "displayName");
        private static readonly FieldInfo BasicDescriptionField = AccessTools.Field(typeof(ToolItemBasic), "description");
        private static readonly FieldInfo BasicUsageOptionsField = AccessTools.Field(typeof(ToolItemBasic), "usageOptions");

        /// <summary>
        /// Set only by Register; stays null until a registration succeeds.
        /// </summary>
        private static ToolItem cocoonTool;

        internal static bool IsRegistered
        {
            // Reports true while the feature is disabled, so nothing counts as pending; otherwise
            // true only after cocoonTool is set.
            get { return !WeaverFeatures.CocoonShell || cocoonTool != null; }
        }

        internal static void Register(ToolItemManager manager)
        {
            if (!WeaverFeatures.CocoonShell)
                return;

            try
            {
                var list = ToolItemsField.GetValue(manager) as ToolItemList;
                // Returning here leaves cocoonTool null, so IsRegistered stays false and a later
                // call can try again.
                if (list == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Cocoon skill tool list was unavailable; registration deferred.");
                    return;
                }

                // Reusing an entry with the same name keeps repeated Register calls from adding a
                // duplicate tool.
                var existing = list.GetByName(ToolId);
                if (existing != null)
                {
                    cocoonTool = existing;
                    EnsureUnlocked();
                    return;
                }

                var template = FindSkillTemplate(list);
                if (template == null)
                {
                    WeaverCrestPlugin.ModLog.LogError("No white Skill ToolItemBasic template was available for the Cocoon Shell.");
                    return;
                }

                // Works on a copy so the field edits below leave the template skill untouched.
                var tool = UnityEngine.Object.Instantiate(template);
                // The name must equal ToolId, because IsCocoonSkill recognises the tool by name
                // alone.
                tool.name = ToolId;
                tool.hideFlags = HideFlags.DontUnloadUnusedAsset;
                WeaverSkillIcons.Apply(tool, "cocoon");
                SetOptionalField(ToolTypeField, tool, ToolItemType.Skill);
                SetOptionalField(IsCountedField, tool, false);
                SetOptionalField(PreventTutorialMsgField, tool, true);
                SetOptionalField(BasicDisplayNameField, tool,
                    new LocalisedString("WeaverCrest", "COCOON_NAME"));
                SetOptionalField(BasicDescriptionField, tool,
                    new LocalisedString("WeaverCrest", "COCOON_DESC"));

                // The usage options are read, edited and then stored back through the reflected
                // field; if that field is missing, the store is skipped.
                var usage = tool.Usage;
                usage.FsmEventName = SkillEventName;
                usage.ThrowCooldown = 0.35f;
                usage.SilkRequired = 0;
                SetOptionalField(BasicUsageOptionsField, tool, usage);

                list.Add(tool);
                cocoonTool = tool;
                EnsureUnlocked();
                WeaverCrestPlugin.ModLog.LogInfo("Registered white skill Cocoon Shell.");
            }
            catch (Exception e)
            {
                WeaverCrestPlugin.ModLog.LogError("Could not register the Cocoon Shell skill: " + e);
            }
        }

        internal static void EnsureUnlocked()
        {
            if (!WeaverFeatures.CocoonShell)
            {
                WeaverFeatures.PurgeFromSave(ToolId);
                return;
            }

            // With no tool or no player data yet there is nothing to write, and a later call can
            // apply the unlock.
            if (cocoonTool == null || PlayerData.instance == null)
                return;

            var data = cocoonTool.SavedData;
            // Writes only when a value differs; a tool already unlocked, visible and at zero
            // AmountLeft skips the setter.
            var changed = !data.IsUnlocked || data.IsHidden || data.AmountLeft != 0;
            if (!changed)
                return;

            data.IsUnlocked = true;
            data.IsHidden = false;
            data.AmountLeft = 0;
            cocoonTool.SavedData = data;
        }

        internal static bool TryStart(HeroController hero, ToolItem tool, bool isAutoThrow)
        {
            if (!IsCocoonSkill(tool))
                return false;

            // Still returns true, so the caller treats the cocoon tool as handled even without a
            // hero.
            if (hero == null)
                return true;

            var binding = ToolItemManager.GetAttackToolBinding(tool);
            var combat = WeaverCombat.For(hero);
            // The skill starts only when both a combat state and an attack binding exist; true is
            // returned either way.
            if (combat != null && binding.HasValue)
                combat.TryStartCocoonSkill(tool, binding.Value, isAutoThrow);
            return true;
        }

        internal static bool IsCocoonSkill(ToolItem tool)
        {
            // Matching ignores case, so "weaver_cocoonskill" also counts as this tool.
            return tool != null && string.Equals(tool.name, ToolId, StringComparison.OrdinalIgnoreCase);
        }

        private static ToolItemBasic FindSkillTemplate(ToolItemList list)
        {
            // Prefers the game's default skill tool if it is a basic Skill-type tool; otherwise
            // takes the first such tool in list order.
            var defaultSkill = GlobalSettings.Gameplay.DefaultSkillTool as ToolItemBasic;
            if (defaultSkill != null && defaultSkill.Type == ToolItemType.Skill)
                return defaultSkill;

            foreach (var item in list)
            {
                var basic = item as ToolItemBasic;
                if (basic != null && basic.Type == ToolItemType.Skill)
                    return basic;
            }
            return null;
        }

        private static void SetOptionalField(FieldInfo field, object instance, object value)
        {
            if (field != null)
                field.SetValue(instance, value);
        }
    }
}
