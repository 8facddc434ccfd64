/*
 * Adds one extra tool HUD slot that shows the Cross Stitch tool, with a radial fill tracking the
 * Weaver Time cooldown from WeaverCombat. When a tool icon starts or prepares its display, the
 * factory clones it once, places the clone one spacing to the right of the rightmost sibling and
 * tags it with a marker component. Harmony prefixes on the icon's query methods check for that
 * marker and, for the tagged clone only, supply active state, amounts, empty state, sprite, colour
 * and fill, skipping the original. The marker's LateUpdate also writes the fill directly. Apply
 * installs every patch, and a patch that fails is logged and skipped.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>Marks the independent Cross Stitch slot that shows the Weaver Time cooldown.</summary>
    internal sealed class WeaverTimeCooldownHudMarker : MonoBehaviour
    {
        /// <summary>
        /// Tool shown in the slot; it is written back as the icon's current tool after HUD
        /// rebuilds.
        /// </summary>
        internal ToolItem IconTool;

        void LateUpdate()
        {
            // Fill is written directly through the private SetFillAmount. When the icon's own lerp
            // coroutine is running, it is stopped and its field cleared so the ring tracks the
            // cooldown value. Nothing is done when the fill is unchanged and no lerp is running.
            RadialHudIcon icon = GetComponent<ToolHudIcon>();
            if (icon == null || !WeaverCombat.TryGetWeaverTimeCooldownFill(out float fill))
            {
                return;
            }

            var routine = Routine.GetValue(icon) as Coroutine;
            if (routine == null && fill == lastFill)
            {
                return;
            }

            if (routine != null)
            {
                icon.StopCoroutine(routine);
                Routine.SetValue(icon, null);
            }

            SetFill.Invoke(icon, new object[] { fill });
            lastFill = fill;
        }

        /// <summary>
        /// Starts below any non-negative fill so the first valid frame always writes.
        /// </summary>
        float lastFill = -1f;
        static readonly FieldInfo Routine = AccessTools.Field(typeof(RadialHudIcon), "radialLerpRoutine");
        static readonly MethodInfo SetFill = AccessTools.Method(typeof(RadialHudIcon), "SetFillAmount");
    }

    /// <summary>Clones a tool HUD icon into the next free slot beside its siblings and shows Cross Stitch in it.</summary>
    internal static class WeaverTimeCooldownHudFactory
    {
        /// <summary>
        /// Only one slot is made. A destroyed marker compares equal to null, so a rebuilt HUD can
        /// create a new one.
        /// </summary>
        static WeaverTimeCooldownHudMarker activeMarker;
        /// <summary>
        /// Guards against Ensure running again while Instantiate runs the clone's own callbacks,
        /// before activeMarker is set.
        /// </summary>
        static bool creating;

        internal static void Ensure(ToolHudIcon template)
        {
            // A template that already carries the marker is the clone itself.
            if (creating || activeMarker != null || template == null
                || template.GetComponent<WeaverTimeCooldownHudMarker>() != null)
            {
                return;
            }

            var cross = ToolItemManager.GetToolByName("Parry");
            if (cross == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Weaver Time cooldown HUD: Cross Stitch tool asset 'Parry' was unavailable.");
                return;
            }

            Transform parent = template.transform.parent;
            // Includes inactive siblings; without a parent, only the template is measured.
            var siblings = parent != null ? parent.GetComponentsInChildren<ToolHudIcon>(true) : new[] { template };
            Vector3 position = FindOpenPosition(template, siblings);

            // The finally block clears the flag even when Instantiate throws.
            creating = true;
            GameObject clone;
            try
            {
                clone = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            }
            finally
            {
                creating = false;
            }

            clone.name = "Weaver Time Cooldown";
            clone.transform.localPosition = position;
            activeMarker = clone.AddComponent<WeaverTimeCooldownHudMarker>();
            activeMarker.IconTool = cross;
            // The current tool is set through reflection on its backing field.
            WeaverTimeCooldownHudPatchHelpers.SetCurrentTool(clone.GetComponent<ToolHudIcon>(), cross);
            // The clone copies the template's active state, so it is switched on here.
            if (!clone.activeSelf)
            {
                clone.SetActive(true);
            }
            // Forces an immediate refresh, which goes through the patched queries for the marked
            // slot.
            AccessTools.Method(typeof(RadialHudIcon), "UpdateDisplay")
                .Invoke(clone.GetComponent<ToolHudIcon>(), null);
            WeaverCrestPlugin.ModLog.LogInfo("Created independent Weaver Time cooldown slot with Cross Stitch icon.");
        }

        /// <summary>
        /// Finds the rightmost sibling under the same parent, ignoring the marked slot, and the
        /// smallest gap above 0.01 between any two siblings, then places the slot one gap to its
        /// right. Example: icons at x = 0, 1.5 and 3 give an anchor at 3, a gap of 1.5 and a result
        /// at x = 4.5.
        /// </summary>
        static Vector3 FindOpenPosition(ToolHudIcon template, ToolHudIcon[] siblings)
        {
            Transform parent = template.transform.parent;
            Vector3 anchor = template.transform.localPosition;
            float spacing = float.MaxValue;

            for (int i = 0; i < siblings.Length; i++)
            {
                if (siblings[i] == null || siblings[i].transform.parent != parent
                    || siblings[i].GetComponent<WeaverTimeCooldownHudMarker>() != null)
                {
                    continue;
                }

                Vector3 current = siblings[i].transform.localPosition;
                if (current.x > anchor.x)
                {
                    anchor = current;
                }

                for (int j = i + 1; j < siblings.Length; j++)
                {
                    if (siblings[j] == null || siblings[j].transform.parent != parent)
                    {
                        continue;
                    }

                    // Vector2.Distance ignores z, so icons that differ only in depth do not
                    // produce a gap.
                    float candidate = Vector2.Distance(current, siblings[j].transform.localPosition);
                    if (candidate > 0.01f)
                    {
                        spacing = Mathf.Min(spacing, candidate);
                    }
                }
            }

            if (spacing == float.MaxValue)
            {
                var rect = template.transform as RectTransform;
                // With no measurable gap, it uses 1.15 times the template's rect width, or 1.25
                // units when there is no usable rect.
                spacing = rect != null && rect.rect.width > 0f ? rect.rect.width * 1.15f : 1.25f;
            }

            return anchor + new Vector3(spacing, 0f, 0f);
        }
    }

    internal static class WeaverTimeCooldownHudPatchHelpers
    {
        internal static WeaverTimeCooldownHudMarker GetMarker(ToolHudIcon icon)
        {
            return icon != null ? icon.GetComponent<WeaverTimeCooldownHudMarker>() : null;
        }

        internal static void SetCurrentTool(ToolHudIcon icon, ToolItem tool)
        {
            CurrentToolField.SetValue(icon, tool);
        }

        /// <summary>
        /// Field handle resolved once by name and shared by every SetCurrentTool call.
        /// </summary>
        static readonly FieldInfo CurrentToolField =
            AccessTools.Field(typeof(ToolHudIcon), "<CurrentTool>k__BackingField");
    }

    internal static class WeaverTimeCooldownHudCreatePatch
    {
        /// <summary>
        /// Runs after RadialHudIcon.Start; icons that are not tool icons cast to null, and Ensure
        /// ignores them.
        /// </summary>
        static void Postfix(RadialHudIcon __instance)
        {
            WeaverTimeCooldownHudFactory.Ensure(__instance as ToolHudIcon);
        }
    }

    internal static class WeaverTimeCooldownHudPreparePatch
    {
        static void Postfix(ToolHudIcon __instance)
        {
            // If the marker survived a HUD rebuild, re-establish the tool
            // owner; otherwise try to create the reserved slot.
            var marker = WeaverTimeCooldownHudPatchHelpers.GetMarker(__instance);
            if (marker != null)
            {
                WeaverTimeCooldownHudPatchHelpers.SetCurrentTool(__instance, marker.IconTool);
            }
            else
            {
                WeaverTimeCooldownHudFactory.Ensure(__instance);
            }
        }
    }

    internal static class WeaverTimeCooldownHudActivePatch
    {
        /// <summary>
        /// Returning false skips the original GetIsActive and uses the supplied result; unmarked
        /// icons return true and keep the original behaviour.
        /// </summary>
        static bool Prefix(ToolHudIcon __instance, ref bool __result)
        {
            var marker = WeaverTimeCooldownHudPatchHelpers.GetMarker(__instance);
            if (marker == null)
            {
                return true;
            }

            // The reserved slot shows only while Weaver is equipped.
            __result = WeaverCombat.IsWeaverEquipped() && marker.IconTool != null;
            return false;
        }
    }

    internal static class WeaverTimeCooldownHudAmountsPatch
    {
        /// <summary>
        /// For the marked slot, both leading reference arguments are set to 1 and the original
        /// GetAmounts is skipped.
        /// </summary>
        static bool Prefix(ToolHudIcon __instance, ref int __0, ref int __1)
        {
            if (WeaverTimeCooldownHudPatchHelpers.GetMarker(__instance) == null)
            {
                return true;
            }

            __0 = 1;
            __1 = 1;
            return false;
        }
    }

    internal static class WeaverTimeCooldownHudEmptyPatch
    {
        static bool Prefix(ToolHudIcon __instance, ref bool __result)
        {
            if (WeaverTimeCooldownHudPatchHelpers.GetMarker(__instance) == null)
            {
                return true;
            }

            // The slot counts as empty until the fill reaches 0.999, so a half-finished cooldown
            // of 0.5 reads as empty.
            WeaverCombat.TryGetWeaverTimeCooldownFill(out float fill);
            __result = fill < 0.999f;
            return false;
        }
    }

    internal static class WeaverTimeCooldownHudSpritePatch
    {
        static bool Prefix(ToolHudIcon __instance, ref Sprite __0, ref bool __result)
        {
            var marker = WeaverTimeCooldownHudPatchHelpers.GetMarker(__instance);
            if (marker == null)
            {
                return true;
            }

            var skill = marker.IconTool as ToolItemSkill;
            WeaverCombat.TryGetWeaverTimeCooldownFill(out float fill);
            // Shows the skill's glow sprite once the fill reaches 0.999 and the tool has one.
            // Otherwise it uses HudSpriteModified, falling back to InventorySpriteModified, and
            // reports success only if a sprite was found.
            __0 = fill >= 0.999f && skill != null && skill.HudGlowSprite != null
                ? skill.HudGlowSprite
                : marker.IconTool.HudSpriteModified;
            if (__0 == null)
            {
                __0 = marker.IconTool.InventorySpriteModified;
            }

            __result = __0 != null;
            return false;
        }
    }

    internal static class WeaverTimeCooldownHudColourPatch
    {
        static bool Prefix(ToolHudIcon __instance, ref Color __0, ref bool __result)
        {
            if (WeaverTimeCooldownHudPatchHelpers.GetMarker(__instance) == null)
            {
                return true;
            }

            // The bar colour of the marked slot is always white.
            __0 = Color.white;
            __result = true;
            return false;
        }
    }

    internal static class WeaverTimeCooldownHudTargetPatch
    {
        static bool Prefix(ToolHudIcon __instance, ref bool __result)
        {
            if (WeaverTimeCooldownHudPatchHelpers.GetMarker(__instance) == null)
            {
                return true;
            }

            // The marked slot never reports a target change.
            __result = false;
            return false;
        }
    }

    internal static class WeaverTimeCooldownHudFillPatch
    {
        static bool Prefix(RadialHudIcon __instance, ref float __result)
        {
            var icon = __instance as ToolHudIcon;
            if (WeaverTimeCooldownHudPatchHelpers.GetMarker(icon) == null)
            {
                return true;
            }

            // The cooldown fill becomes the target fill, so the icon's own fill logic aims at the
            // same value LateUpdate writes.
            WeaverCombat.TryGetWeaverTimeCooldownFill(out __result);
            return false;
        }
    }

    internal static class WeaverTimeCooldownHudPatcher
    {
        /// <summary>
        /// Postfixes create or restore the slot; prefixes replace the query results for the marked
        /// icon only.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            Patch(harmony, typeof(RadialHudIcon), "Start",
                typeof(WeaverTimeCooldownHudCreatePatch), "Postfix", false);
            Patch(harmony, typeof(ToolHudIcon), "OnPreUpdateDisplay",
                typeof(WeaverTimeCooldownHudPreparePatch), "Postfix", false);
            Patch(harmony, typeof(ToolHudIcon), "GetIsActive",
                typeof(WeaverTimeCooldownHudActivePatch), "Prefix", true);
            Patch(harmony, typeof(ToolHudIcon), "GetAmounts",
                typeof(WeaverTimeCooldownHudAmountsPatch), "Prefix", true);
            Patch(harmony, typeof(ToolHudIcon), "GetIsEmpty",
                typeof(WeaverTimeCooldownHudEmptyPatch), "Prefix", true);
            Patch(harmony, typeof(ToolHudIcon), "TryGetHudSprite",
                typeof(WeaverTimeCooldownHudSpritePatch), "Prefix", true);
            Patch(harmony, typeof(ToolHudIcon), "TryGetBarColour",
                typeof(WeaverTimeCooldownHudColourPatch), "Prefix", true);
            Patch(harmony, typeof(ToolHudIcon), "HasTargetChanged",
                typeof(WeaverTimeCooldownHudTargetPatch), "Prefix", true);
            Patch(harmony, typeof(RadialHudIcon), "GetTargetFillAmount",
                typeof(WeaverTimeCooldownHudFillPatch), "Prefix", true);
        }

        /// <summary>
        /// Resolves both methods by name, and a missing one throws into the catch so it is only
        /// logged. The prefix flag decides whether the patch goes in the prefix or the postfix
        /// position.
        /// </summary>
        static void Patch(Harmony harmony, Type originalType, string originalName,
            Type patchType, string patchName, bool prefix)
        {
            try
            {
                MethodInfo original = AccessTools.Method(originalType, originalName);
                MethodInfo patch = AccessTools.Method(patchType, patchName);
                if (original == null || patch == null)
                {
                    throw new MissingMethodException(originalType.FullName + "." + originalName);
                }

                var method = new HarmonyMethod(patch);
                harmony.Patch(original,
                    prefix ? method : null,
                    prefix ? null : method);
            }
            catch (Exception e)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Weaver Time cooldown HUD patch failed for " + originalType.Name
                    + "." + originalName + ": " + e);
            }
        }
    }
}
