/*
 * Looks up progression flags, switching to another mod's archived player data while that mod's
 * boss-rush session runs. On the first call to OriginalProgress, Resolve searches the loaded
 * assemblies once for that mod's controller and its three fields. If they are not found, the live
 * value is returned every time. During an active session, flags other than dash and double jump
 * come from the archived dictionary, and reflection errors are logged once and give false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    // While another mod's boss-rush session is active, progression flags are
    // read from its saved copy of the player data instead of the live values.
    // Dash and double jump keep their live values.
    internal static class WeaverBossRefight
    {
        /// <summary>
        /// Either all three are set together or none are, so checking instanceField alone is
        /// enough.
        /// </summary>
        private static FieldInfo instanceField, activeField, originalBoolsField;
        /// <summary>
        /// resolved makes the assembly search run only once even when it fails; warned limits error
        /// logging to the first failure.
        /// </summary>
        private static bool resolved, warned;

        internal static bool OriginalProgress(string name, bool liveValue)
        {
            if (!resolved) Resolve();
            if (instanceField == null) return liveValue;
            try
            {
                object controller = instanceField.GetValue(null);
                // The instance is read from a static field and the active flag from that instance;
                // without a running session the live value is used.
                if (controller == null || !(bool)activeField.GetValue(controller)) return liveValue;
                if (name == "hasDash" || name == "hasDoubleJump") return liveValue;
                Dictionary<string, bool> originals = originalBoolsField.GetValue(null) as Dictionary<string, bool>;
                // A name missing from the archive gives false even when the live flag is true.
                return originals != null && originals.TryGetValue(name, out bool value) && value;
            }
            catch (Exception error)
            {
                if (!warned)
                {
                    warned = true;
                    WeaverCrestPlugin.ModLog.LogWarning("Could not read refight progression: " + error.Message);
                }
                // A failed read gives false, not the live value.
                return false;
            }
        }

        private static void Resolve()
        {
            resolved = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Matches the simple assembly name; the first match ends the loop, and any missing
                // type or field leaves the fields null.
                if (assembly.GetName().Name != "PantheonOfPharloom") continue;
                Type controller = assembly.GetType("PantheonOfPharloom.BossRushController", false);
                if (controller == null) break;
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
                FieldInfo instance = controller.GetField("Instance", flags);
                FieldInfo active = controller.GetField("_isActive", flags);
                FieldInfo originalBools = controller.GetField("_playerDataBools", flags);
                if (instance == null || active == null || originalBools == null) break;
                instanceField = instance;
                activeField = active;
                originalBoolsField = originalBools;
                WeaverCrestPlugin.ModLog.LogInfo("Refight progression uses PantheonOfPharloom's archived save flags.");
                break;
            }
        }
    }
}
