using System;
using System.Reflection;
using HarmonyLib;

namespace WeaverCrestMod
{
    /// <summary>
    /// The hero keeps one config group per crest config and only knows the groups it was built
    /// with. The Weaver crest's cloned config gets its own group, a copy of the template crest's,
    /// so the hero has attacks to use while the crest is equipped.
    /// </summary>
    internal static class WeaverHeroConfigGroupPatch
    {
        private static readonly FieldInfo ConfigsField = AccessTools.Field(typeof(HeroController), "configs");
        private static readonly FieldInfo CurrentConfigGroupField = AccessTools.Field(typeof(HeroController), "currentConfigGroup");
        private static readonly MethodInfo MemberwiseCloneMethod = AccessTools.Method(typeof(object), "MemberwiseClone");

        /// <summary>
        /// Returns the hero's group for the given config. When the template crest has no config,
        /// the hero's first group that has one stands in, and the registry clones its config.
        /// Returns null when there is no hero or no such group.
        /// </summary>
        internal static HeroController.ConfigGroup FindTemplateGroup(HeroController hero, HeroControllerConfig config)
        {
            HeroController.ConfigGroup[] groups = hero != null ? ConfigsField.GetValue(hero) as HeroController.ConfigGroup[] : null;
            if (groups == null) return null;
            for (int i = 0; i < groups.Length; i++)
            {
                if (groups[i] != null && (config != null ? groups[i].Config == config : groups[i].Config != null))
                {
                    return groups[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Runs every hero frame. While the Weaver crest is equipped, the crest is registered if it
        /// was still pending, its group is added to the hero once, and that group is made current.
        /// </summary>
        internal static void EnsureEquipped(HeroController hero)
        {
            if (hero == null || !WeaverCombat.IsWeaverEquipped()) return;
            WeaverCrestRegistry.TryRegisterPending(hero);
            HeroControllerConfig config = WeaverCrestRegistry.HeroConfig;
            if (config == null || (hero.CurrentConfigGroup != null && hero.CurrentConfigGroup.Config == config)) return;
            HeroController.ConfigGroup group = FindTemplateGroup(hero, config);
            if (group == null)
            {
                HeroController.ConfigGroup template = FindTemplateGroup(hero, WeaverCrestRegistry.SourceHeroConfig);
                if (template == null) return;
                // A shallow copy shares the template's slashes and attack objects; only the config
                // is the crest's own.
                group = (HeroController.ConfigGroup)MemberwiseCloneMethod.Invoke(template, null);
                group.Config = config;
                HeroController.ConfigGroup[] groups = (HeroController.ConfigGroup[])ConfigsField.GetValue(hero);
                Array.Resize(ref groups, groups.Length + 1);
                groups[groups.Length - 1] = group;
                ConfigsField.SetValue(hero, groups);
            }
            CurrentConfigGroupField.SetValue(hero, group);
        }
    }
}
