/*
 * Adds a custom white skill tool by cloning an existing skill ToolItemBasic and reconfiguring the
 * copy. Register reuses a tool already in the manager's list under ToolId; otherwise it sets the
 * clone's name, icon, type, text and usage through reflection and adds it to the list. Its unlock
 * state follows WeaverKnowledgeRelic.Learned through SyncTool. TryStart claims any use of this
 * tool and passes it to the hero's WeaverCombat, which starts the smash.
 */
using HarmonyLib;
using System;
using System.Reflection;
using TeamCherry.Localization;
using UnityEngine;

namespace WeaverCrestMod
{
    // Registers Brutal Smash as a white skill tool and starts it through the
    // hero's combat component.
    internal static class WeaverBrutalSmashSkill
    {
        internal const string ToolId = "Weaver_BrutalSmashSkill";
        private const string SkillEventName = "WEAVER BRUTAL SMASH";
        /// <summary>
        /// Null until Register finds or creates the tool, so IsRegistered and IsEquipped stay false
        /// until then.
        /// </summary>
        private static ToolItem brutalSmashTool;

        internal static bool IsRegistered => brutalSmashTool != null;
        internal static bool IsEquipped => brutalSmashTool != null && brutalSmashTool.IsEquipped;
        /// <summary>
        /// Private fields resolved once; SetOptionalField skips any that resolved to null.
        /// </summary>
        private static readonly FieldInfo ToolItemsField = AccessTools.Field(
            typeof(ToolItemManager), "toolItems");
        private static readonly FieldInfo ToolTypeField = AccessTools.Field(
            typeof(ToolItem), "type");
        private static readonly FieldInfo IsCountedField = AccessTools.Field(
            typeof(ToolItem), "isCounted");
        private static readonly FieldInfo PreventTutorialMsgField = AccessTools.Field(
            typeof(ToolItem), "preventTutorialMsg");
        private static readonly FieldInfo BasicDisplayNameField = AccessTools.Field(
            typeof(ToolItemBasic), "displayName");
        private static readonly FieldInfo BasicDescriptionField = AccessTools.Field(
            typeof(ToolItemBasic), "description");
        private static readonly FieldInfo BasicUsageOptionsField = AccessTools.Field(
            typeof(ToolItemBasic), "usageOptions");

        internal static void Register(ToolItemManager manager)
        {
            try
            {
                ToolItemList toolList = ToolItemsField.GetValue(manager) as
                    ToolItemList;
                // The tool stays unset here, so IsRegistered remains false.
                if (toolList == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Brutal-smash skill tool list was unavailable; registration deferred.");
                    return;
                }

                // Looking the tool up by name keeps a repeated Register on the same list from
                // adding a duplicate.
                ToolItem existing = toolList.GetByName(ToolId);
                if (existing != null)
                {
                    brutalSmashTool = existing;
                    EnsureUnlocked();
                    return;
                }

                ToolItemBasic template = FindSkillTemplate(toolList);
                if (template == null)
                {
                    WeaverCrestPlugin.ModLog.LogError(
                        "No white Skill ToolItemBasic template was available for Brutal Smash.");
                    return;
                }

                // Cloning leaves the template tool itself unchanged.
                ToolItemBasic skill = UnityEngine.Object.Instantiate(template);
                WeaverProgression.ClearTemplateUnlockTest(skill);
                skill.name = ToolId;
                // Keep the runtime clone from being unloaded as an unused asset.
                skill.hideFlags = HideFlags.DontUnloadUnusedAsset;
                WeaverSkillIcons.Apply(skill, "brutal_smash");
                SetOptionalField(ToolTypeField, skill, ToolItemType.Skill);
                SetOptionalField(IsCountedField, skill, false);
                SetOptionalField(PreventTutorialMsgField, skill, true);
                SetOptionalField(BasicDisplayNameField, skill,
                    new LocalisedString("WeaverCrest", "BRUTAL_SMASH_NAME"));
                SetOptionalField(BasicDescriptionField, skill,
                    new LocalisedString("WeaverCrest", "BRUTAL_SMASH_DESC"));

                // The usage options are changed on a local copy and written back through the
                // private field afterwards.
                ToolItem.UsageOptions usage = skill.Usage;
                usage.FsmEventName = SkillEventName;
                // The cooldown is 0.35 seconds, and the skill needs no silk.
                usage.ThrowCooldown = 0.35f;
                usage.SilkRequired = 0;
                SetOptionalField(BasicUsageOptionsField, skill, usage);

                // The tool joins the list only after it is fully configured.
                toolList.Add(skill);
                brutalSmashTool = skill;
                EnsureUnlocked();
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Registered white skill Brutal Smash.");
            }
            catch (Exception e)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Could not register Brutal Smash skill: " + e);
            }
        }

        internal static void EnsureUnlocked()
        {
            WeaverProgression.SyncTool(brutalSmashTool, WeaverKnowledgeRelic.Learned);
        }

        /// <summary>
        /// False means the tool is not Brutal Smash. True means it was claimed, even when nothing
        /// starts because the hero is null, the relic is not learned, no combat component exists or
        /// the tool has no binding.
        /// </summary>
        internal static bool TryStart(HeroController hero, ToolItem tool, bool isAutoThrow)
        {
            if (!IsBrutalSmashSkill(tool)) return false;
            if (hero == null || !WeaverKnowledgeRelic.Learned) return true;

            AttackToolBinding? binding = ToolItemManager.GetAttackToolBinding(tool);
            WeaverCombat combat = WeaverCombat.For(hero);
            if (combat != null && binding.HasValue)
                combat.TryStartBrutalSmashSkill(tool, binding.Value, isAutoThrow);

            return true;
        }

        /// <summary>
        /// Matches by object name, ignoring case, against ToolId.
        /// </summary>
        internal static bool IsBrutalSmashSkill(ToolItem tool)
        {
            return tool != null &&
                string.Equals(tool.name, ToolId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the global default skill tool when it is a ToolItemBasic of type Skill;
        /// otherwise takes the first such tool in the list, or null.
        /// </summary>
        private static ToolItemBasic FindSkillTemplate(ToolItemList list)
        {
            ToolItemBasic defaultSkill = GlobalSettings.Gameplay.DefaultSkillTool as ToolItemBasic;
            if (defaultSkill != null && defaultSkill.Type == ToolItemType.Skill)
                return defaultSkill;
            foreach (ToolItem item in list)
                if (item is ToolItemBasic candidate &&
                    candidate.Type == ToolItemType.Skill)
                    return candidate;
            return null;
        }

        /// <summary>
        /// Missing fields are skipped, so a member that cannot be found leaves the template's value
        /// in place.
        /// </summary>
        private static void SetOptionalField(FieldInfo field, object instance,
            object value)
        {
            if (field != null) field.SetValue(instance, value);
        }
    }
}
