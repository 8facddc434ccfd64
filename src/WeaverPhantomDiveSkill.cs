/*
 * Clones a Skill-type basic tool from the game's tool list into a new white skill. It writes the
 * clone's type, name, description, icon and usage options through reflected private fields, adds
 * it to the list and keeps its unlock state in step with progression. Register finds or builds the
 * tool and caches it in a static field that IsRegistered, IsEquipped and EnsureUnlocked read.
 * TryStart claims a tool whose name matches the id (ignoring case) and passes the start, with the
 * tool's attack binding, to the hero's combat component.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;

namespace WeaverCrestMod
{
    internal static class WeaverPhantomDiveSkill
    {
        /// <summary>
        /// The tool's name doubles as its save key and as the identity test in IsPhantomDiveSkill.
        /// </summary>
        internal const string ToolId = "Weaver_PhantomDiveSkill";
        /// <summary>
        /// Becomes the clone's FSM event name, replacing the template's.
        /// </summary>
        private const string SkillEventName = "WEAVER PHANTOM DIVE";
        /// <summary>
        /// Stays null until Register finds or builds the tool; every member that uses it checks for
        /// null first.
        /// </summary>
        private static ToolItem phantomDiveTool;

        internal static bool IsRegistered => phantomDiveTool != null;
        internal static bool IsEquipped => phantomDiveTool != null && phantomDiveTool.IsEquipped;

        internal static void Register(ToolItemManager manager)
        {
            try
            {
                // The private toolItems list is read by reflection; if the field were not found,
                // GetValue on a null FieldInfo throws and the catch below logs it.
                var list = ToolItemsField.GetValue(manager) as ToolItemList;
                if (list == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Phantom-dive skill tool list was unavailable; registration deferred.");
                    return;
                }

                // A repeated Register finds the earlier clone by name and only re-caches it and
                // syncs its unlock state, so it is not cloned and added a second time.
                var existing = list.GetByName(ToolId);
                if (existing != null)
                {
                    phantomDiveTool = existing;
                    EnsureUnlocked();
                    return;
                }

                var template = FindSkillTemplate(list);
                if (template == null)
                {
                    WeaverCrestPlugin.ModLog.LogError(
                        "No white Skill ToolItemBasic template was available for Phantom Dive.");
                    return;
                }

                // Instantiate copies the template's serialized fields, so its alternate unlock
                // test is swapped for an empty PlayerDataTest to stop the clone inheriting the
                // template's unlock condition.
                var tool = UnityEngine.Object.Instantiate(template);
                WeaverProgression.ClearTemplateUnlockTest(tool);
                // The name has to equal ToolId, because GetByName, IsPhantomDiveSkill and the
                // SyncTool save key all go by tool.name.
                tool.name = ToolId;
                // Keeps Unity's unused-asset unloading from freeing the runtime clone.
                tool.hideFlags = HideFlags.DontUnloadUnusedAsset;

                WeaverSkillIcons.Apply(tool, "phantom_dive");
                // SetOptionalField skips any field reflection did not find, which leaves the
                // template's value in place rather than failing.
                SetOptionalField(ToolTypeField, tool, ToolItemType.Skill);
                SetOptionalField(IsCountedField, tool, false);
                SetOptionalField(PreventTutorialMsgField, tool, true);
                SetOptionalField(BasicDisplayNameField, tool,
                    new LocalisedString("WeaverCrest", "PHANTOM_DIVE_NAME"));
                SetOptionalField(BasicDescriptionField, tool,
                    new LocalisedString("WeaverCrest", "PHANTOM_DIVE_DESC"));

                // Usage is copied out, edited and written back through the field, so the edits
                // only take effect once written back through BasicUsageOptionsField.
                var usage = tool.Usage;
                usage.FsmEventName = SkillEventName;
                usage.ThrowCooldown = 0.45f;
                usage.SilkRequired = 0;
                SetOptionalField(BasicUsageOptionsField, tool, usage);

                // The tool is added and cached only after every field is set, so an exception
                // above leaves the list unchanged and IsRegistered false.
                list.Add(tool);
                phantomDiveTool = tool;
                EnsureUnlocked();
                WeaverCrestPlugin.ModLog.LogInfo("Registered white skill Phantom Dive.");
            }
            catch (Exception ex)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Could not register Phantom Dive skill: " + ex);
            }
        }

        /// <summary>
        /// Reveals or hides the tool according to PhantomDiveEarned. It does nothing before
        /// Register or while no PlayerData is loaded.
        /// </summary>
        internal static void EnsureUnlocked()
        {
            if (phantomDiveTool == null || PlayerData.instance == null) return;
            WeaverProgression.SyncTool(phantomDiveTool, WeaverProgression.PhantomDiveEarned);
        }

        /// <summary>
        /// The jump, drop and impact sounds come from the dive's asset pass; after a complete load
        /// this returns at once.
        /// </summary>
        internal static void LoadSounds()
        {
            WeaverCombat.EnsurePhantomDiveAssets();
        }

        /// <summary>
        /// The result says whether the tool is this skill, not whether a dive began. With no hero,
        /// no combat component or no binding it still returns true and starts nothing.
        /// </summary>
        internal static bool TryStart(HeroController hero, ToolItem tool, bool isAutoThrow)
        {
            if (!IsPhantomDiveSkill(tool)) return false;
            if (hero == null) return true;
            var binding = ToolItemManager.GetAttackToolBinding(tool);
            var combat = WeaverCombat.For(hero);
            if (combat != null && binding.HasValue)
                combat.TryStartPhantomDiveSkill(tool, binding.Value, isAutoThrow);
            return true;
        }

        internal static bool IsPhantomDiveSkill(ToolItem tool)
        {
            return tool != null &&
                string.Equals(tool.name, ToolId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the global default skill tool when it is a Skill-type ToolItemBasic, otherwise
        /// takes the first such tool in list order. It returns null when there is neither, and
        /// Register then stops.
        /// </summary>
        private static ToolItemBasic FindSkillTemplate(ToolItemList list)
        {
            var defaultSkill = GlobalSettings.Gameplay.DefaultSkillTool as ToolItemBasic;
            if (defaultSkill != null && defaultSkill.Type == ToolItemType.Skill)
                return defaultSkill;

            foreach (var tool in list)
            {
                var basic = tool as ToolItemBasic;
                if (basic != null && basic.Type == ToolItemType.Skill)
                    return basic;
            }
            return null;
        }

        private static void SetOptionalField(FieldInfo field, object instance, object value)
        {
            if (field != null) field.SetValue(instance, value);
        }

        /// <summary>
        /// Resolved once, by name, when the class is first used; a field that is not found stays
        /// null.
        /// </summary>
        private static readonly FieldInfo ToolItemsField =
            AccessTools.Field(typeof(ToolItemManager), "toolItems");
        private static readonly FieldInfo ToolTypeField =
            AccessTools.Field(typeof(ToolItem), "type");
        private static readonly FieldInfo IsCountedField =
            AccessTools.Field(typeof(ToolItem), "isCounted");
        private static readonly FieldInfo PreventTutorialMsgField =
            AccessTools.Field(typeof(ToolItem), "preventTutorialMsg");
        private static readonly FieldInfo BasicDisplayNameField =
            AccessTools.Field(typeof(ToolItemBasic), "displayName");
        private static readonly FieldInfo BasicDescriptionField =
            AccessTools.Field(typeof(ToolItemBasic), "description");
        private static readonly FieldInfo BasicUsageOptionsField =
            AccessTools.Field(typeof(ToolItemBasic), "usageOptions");
    }
}
