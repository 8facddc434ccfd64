/*
 * Registers a skill tool named Weaver_CrossSlashSkill in the manager's private tool list. It
 * either adopts one already there or clones a skill template and, through reflection, gives the
 * clone a new name, icon, texts and usage options. EnsureUnlocked passes the tool's unlock state
 * to WeaverProgression whenever the tool is registered or adopted. TryStart claims any use of this
 * tool and, when a hero, its WeaverCombat script and an attack binding are all present, hands the
 * start to that script.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// Registers the white Weaver Cross Slash skill tool, cloned from an
    /// existing skill tool, and starts it through the hero's combat script.
    /// </summary>
    internal static class WeaverCrossSlashSkill
    {
        internal const string ToolId = "Weaver_CrossSlashSkill";
        /// <summary>
        /// Written into the tool's usage options as its FSM event name.
        /// </summary>
        private const string SkillEventName = "WEAVER CROSS SLASH";

        /// <summary>
        /// Unlike the crest registry, a field that is not found here is skipped by SetOptionalField
        /// instead of aborting registration.
        /// </summary>
        private static readonly FieldInfo ToolItemsField = AccessTools.Field(typeof(ToolItemManager), "toolItems");
        private static readonly FieldInfo ToolTypeField = AccessTools.Field(typeof(ToolItem), "type");
        private static readonly FieldInfo IsCountedField = AccessTools.Field(typeof(ToolItem), "isCounted");
        private static readonly FieldInfo PreventTutorialMsgField = AccessTools.Field(typeof(ToolItem), "preventTutorialMsg");
        private static readonly FieldInfo BasicDisplayNameField = AccessTools.Field(typeof(ToolItemBasic), "displayName");
        private static readonly FieldInfo BasicDescriptionField = AccessTools.Field(typeof(ToolItemBasic), "description");
        private static readonly FieldInfo BasicUsageOptionsField = AccessTools.Field(typeof(ToolItemBasic), "usageOptions");
        private static ToolItem crossSlashTool;
        internal static bool IsRegistered { get { return crossSlashTool != null; } }
        internal static bool IsEquipped { get { return crossSlashTool != null && crossSlashTool.IsEquipped; } }

        /// <summary>
        /// Adopting an existing tool avoids cloning a second copy into the same list. A null
        /// manager or a missing list field makes the reflective read throw, and the catch only logs
        /// it.
        /// </summary>
        internal static void Register(ToolItemManager manager)
        {
            try
            {
                if (!(ToolItemsField.GetValue(manager) is ToolItemList tools))
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Cross-slash skill tool list was unavailable; registration deferred.");
                    return;
                }

                ToolItem existing = tools.GetByName(ToolId);
                if (existing != null)
                {
                    crossSlashTool = existing;
                    EnsureUnlocked();
                    return;
                }

                ToolItemBasic template = FindSkillTemplate(tools);
                if (template == null)
                {
                    WeaverCrestPlugin.ModLog.LogError("No white Skill ToolItemBasic template was available for Weaver Cross Slash.");
                    return;
                }

                ToolItemBasic tool = UnityEngine.Object.Instantiate(template);
                WeaverProgression.ClearTemplateUnlockTest(tool);
                tool.name = ToolId;
                tool.hideFlags = HideFlags.DontUnloadUnusedAsset;
                WeaverSkillIcons.Apply(tool, "silk_waltz");
                SetOptionalField(ToolTypeField, tool, ToolItemType.Skill);
                SetOptionalField(IsCountedField, tool, false);
                SetOptionalField(PreventTutorialMsgField, tool, true);
                SetOptionalField(
                    BasicDisplayNameField,
                    tool,
                    new TeamCherry.Localization.LocalisedString("WeaverCrest", "CROSS_SLASH_NAME"));
                SetOptionalField(
                    BasicDescriptionField,
                    tool,
                    new TeamCherry.Localization.LocalisedString("WeaverCrest", "CROSS_SLASH_DESC"));

                // Usage is copied, edited and written back to the private field; if that field was
                // not found, the edits are lost and the template's usage stays. The clone fires
                // the event above, with a throw cooldown of 0.35 and no silk cost.
                ToolItem.UsageOptions usage = tool.Usage;
                usage.FsmEventName = SkillEventName;
                usage.ThrowCooldown = 0.35f;
                usage.SilkRequired = 0;
                SetOptionalField(BasicUsageOptionsField, tool, usage);

                // The tool joins the list only after every field is set, so an exception midway
                // never leaves a half-configured clone in the list.
                tools.Add(tool);
                crossSlashTool = tool;
                EnsureUnlocked();
                WeaverCrestPlugin.ModLog.LogInfo("Registered white skill Weaver Cross Slash.");
            }
            catch (Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogError("Could not register Weaver Cross Slash skill: " + exception);
            }
        }

        /// <summary>
        /// Does nothing until the tool exists and player data is loaded.
        /// </summary>
        internal static void EnsureUnlocked()
        {
            if (crossSlashTool == null || PlayerData.instance == null)
            {
                return;
            }
            WeaverProgression.SyncTool(crossSlashTool, WeaverProgression.SilkWaltzEarned);
        }
        /// <summary>
        /// True means the tool is this skill, even when nothing started because the hero, its
        /// combat script or the tool's binding was missing; false leaves other tools to the caller.
        /// </summary>
        internal static bool TryStart(HeroController hero, ToolItem tool, bool isAutoThrow)
        {
            if (!IsCrossSlashSkill(tool))
            {
                return false;
            }
            if (hero == null)
            {
                return true;
            }

            AttackToolBinding? binding = ToolItemManager.GetAttackToolBinding(tool);
            WeaverCombat script = WeaverCombat.For(hero);
            if (script == null || !binding.HasValue)
            {
                return true;
            }
            script.TryStartCrossSlashSkill(tool, binding.Value, isAutoThrow);
            return true;
        }

        /// <summary>
        /// Matches by object name, ignoring case, so both adopted tools and fresh clones match.
        /// </summary>
        internal static bool IsCrossSlashSkill(ToolItem tool)
        {
            return tool != null && string.Equals(tool.name, ToolId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the clone template in this order: the game's default skill tool when it is a basic
        /// Skill tool, then the first match from a fixed list of names, then the first basic Skill
        /// tool in the list, otherwise null.
        /// </summary>
        private static ToolItemBasic FindSkillTemplate(ToolItemList list)
        {
            if (GlobalSettings.Gameplay.DefaultSkillTool is ToolItemBasic defaultSkill
                && defaultSkill.Type == ToolItemType.Skill)
            {
                return defaultSkill;
            }

            string[] preferred = { "Cross Stitch", "Thread Storm", "Silkshot", "Silkspear" };
            for (int index = 0; index < preferred.Length; index++)
            {
                ToolItemBasic candidate = list.GetByName(preferred[index]) as ToolItemBasic;
                if (candidate != null && candidate.Type == ToolItemType.Skill)
                {
                    return candidate;
                }
            }
            foreach (ToolItem item in list)
            {
                if (item is ToolItemBasic candidate && candidate.Type == ToolItemType.Skill)
                {
                    return candidate;
                }
            }
            return null;
        }

        private static void SetOptionalField(FieldInfo field, object instance, object value)
        {
            if (field != null)
            {
                field.SetValue(instance, value);
            }
        }
    }
}
