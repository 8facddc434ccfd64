/*
 * Decides which fired red-tool projectiles get homing behaviour while the Sacred Heart blue tool
 * is equipped, and registers that tool by cloning an existing blue tool into the game's tool list.
 * Register adds or reuses the tool and keeps its save entry unlocked. Spawn-time hooks
 * (TryAttachFromDamager, TryAttachLightningFsm, TryAttachSilkSnare) then ask CanApplyHoming, and
 * the answer depends on the equipped state and on a user tool list that is re-parsed only when its
 * text changes. Matching projectiles get a per-tool controller component or the generic homing
 * component, plus an optional shared white trail. Controllers call back into the static helpers
 * for target search, line of sight, chaining and tuning values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;

namespace WeaverCrestMod
{
    internal static class WeaverSacredHeart
    {
        internal const string ToolId = "Weaver_SacredHeart";
        /// <summary>
        /// Fallback homing list, split with the same separators as user config whenever the
        /// configured value is blank or yields no names.
        /// </summary>
        internal const string DefaultHomingTools = "Straight Pin, Tri Pin, Harpoon, Pimpilo, WebShot Forge, WebShot Architect, Conch Drill, Cogwork Saw, Rosary Cannon, Curve Claws, Curve Claws Upgraded, Shakra Ring, WebShot Weaver, Lightning Rod, Silk Snare";
        private const string HarpoonToolName = "Harpoon";
        private const string CurveClawsToolName = "Curve Claws";
        private const string CurveClawsUpgradedToolName = "Curve Claws Upgraded";
        private const string ShakraRingToolName = "Shakra Ring";
        private const string WebShotWeaverToolName = "WebShot Weaver";
        private const string LightningRodToolName = "Lightning Rod";
        private const string SilkSnareToolName = "Silk Snare";
        internal const float HarpoonNoTargetExpireDelay = 0.5f;
        internal const float CurveClawsExpireAfterFirstHit = 2.7f;
        internal const int ShakraRingMaxBounces = 6;

        /// <summary>
        /// Reflection handles resolved once when the type initialises; a field the game lacks comes
        /// back null, and SetOptionalField then skips that assignment instead of failing.
        /// </summary>
        private static readonly FieldInfo ToolItemsField = AccessTools.Field(typeof(ToolItemManager), "toolItems");
        private static readonly FieldInfo ToolTypeField = AccessTools.Field(typeof(ToolItem), "type");
        private static readonly FieldInfo BaseStorageAmountField = AccessTools.Field(typeof(ToolItem), "baseStorageAmount");
        private static readonly FieldInfo UnlockStartAmountField = AccessTools.Field(typeof(ToolItem), "unlockStartAmount");
        private static readonly FieldInfo PreventStorageIncreaseField = AccessTools.Field(typeof(ToolItem), "preventStorageIncrease");
        private static readonly FieldInfo IsCountedField = AccessTools.Field(typeof(ToolItem), "isCounted");
        private static readonly FieldInfo PreventTutorialMsgField = AccessTools.Field(typeof(ToolItem), "preventTutorialMsg");
        private static readonly FieldInfo BasicDisplayNameField = AccessTools.Field(typeof(ToolItemBasic), "displayName");
        private static readonly FieldInfo BasicDescriptionField = AccessTools.Field(typeof(ToolItemBasic), "description");

        /// <summary>
        /// The registered tool instance, either cloned here or found already in the list;
        /// IsEquipped and EnsureUnlocked read it, and both do nothing while it is null.
        /// </summary>
        private static ToolItem sacredHeartTool;
        /// <summary>
        /// Last trimmed config text that was parsed; an ordinal match means the current name set
        /// and all-red flag are still valid.
        /// </summary>
        private static string cachedHomingToolsRaw;
        /// <summary>
        /// Case-insensitive set, so "harpoon" in config matches a tool named "Harpoon" by internal
        /// or display name.
        /// </summary>
        private static readonly HashSet<string> homingToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool homingAllRedTools;
        /// <summary>
        /// Instance IDs already logged, shared by generic and special attachments, so each spawned
        /// object writes at most one attachment line.
        /// </summary>
        private static readonly HashSet<int> loggedAttachedObjects = new HashSet<int>();
        /// <summary>
        /// Set on the first catalog dump so later registrations do not repeat the red-tool listing.
        /// </summary>
        private static bool loggedRedCatalog;
        /// <summary>
        /// One material shared by every white trail, created lazily on the first trail.
        /// </summary>
        private static Material whiteTrailMaterial;

        /// <summary>
        /// True when the feature is switched off, so callers waiting on registration are not held
        /// back by a disabled feature.
        /// </summary>
        internal static bool IsRegistered => !WeaverFeatures.SacredHeart || sacredHeartTool != null;
        internal static bool IsEquipped => sacredHeartTool != null && sacredHeartTool.IsEquipped;

        /// <summary>
        /// Clones a blue ToolItemBasic into the manager's list as the Sacred Heart tool, or adopts
        /// an entry that already has that name. Any exception is logged and swallowed, leaving
        /// sacredHeartTool unchanged.
        /// </summary>
        internal static void Register(ToolItemManager manager)
        {
            if (!WeaverFeatures.SacredHeart)
            {
                return;
            }

            try
            {
                // The private list may not be populated yet; returning without setting
                // sacredHeartTool lets a later call try again.
                if (!(ToolItemsField.GetValue(manager) is ToolItemList list))
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Sacred Heart tool list was unavailable; registration deferred.");
                    return;
                }

                // Reusing an entry that is already there avoids a second clone with the same name
                // when registration runs more than once against the same list.
                ToolItem existing = list.GetByName(ToolId);
                if (existing != null)
                {
                    sacredHeartTool = existing;
                    EnsureUnlocked();
                    LogRedToolCatalog(list);
                    return;
                }

                ToolItemBasic template = FindBlueBasicTemplate(list);
                if (template == null)
                {
                    WeaverCrestPlugin.ModLog.LogError("No blue ToolItemBasic template was available for Weaver Sacred Heart.");
                    return;
                }

                // The clone inherits the template's icons and settings; the fields below then
                // overwrite its type, storage, counting, tutorial and text.
                ToolItemBasic sacredHeart = UnityEngine.Object.Instantiate(template);
                sacredHeart.name = ToolId;
                // Stops Unity's unused-asset unloading from destroying the runtime-created clone,
                // which no scene references.
                sacredHeart.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Forced to Blue because the last template fallback may return a basic tool of
                // another type.
                SetOptionalField(ToolTypeField, sacredHeart, ToolItemType.Blue);
                SetOptionalField(BaseStorageAmountField, sacredHeart, 0);
                SetOptionalField(UnlockStartAmountField, sacredHeart, 0);
                SetOptionalField(PreventStorageIncreaseField, sacredHeart, true);
                SetOptionalField(IsCountedField, sacredHeart, false);
                SetOptionalField(PreventTutorialMsgField, sacredHeart, true);
                SetOptionalField(BasicDisplayNameField, sacredHeart, new LocalisedString(
                    "WeaverCrest",
                    "SACRED_HEART_NAME"));
                SetOptionalField(BasicDescriptionField, sacredHeart, new LocalisedString(
                    "WeaverCrest",
                    "SACRED_HEART_DESC"));
                // Assigned only after all fields are set, so a throw mid-setup leaves
                // sacredHeartTool null and the tool unregistered.
                list.Add(sacredHeart);
                sacredHeartTool = sacredHeart;
                EnsureUnlocked();
                LogRedToolCatalog(list);
                WeaverCrestPlugin.ModLog.LogInfo("Registered blue tool Weaver Sacred Heart.");
            }
            catch (Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogError($"Could not register Weaver Sacred Heart: {exception}");
            }
        }

        /// <summary>
        /// Keeps the Sacred Heart save entry unlocked, visible and at zero charges; with the
        /// feature off it asks WeaverFeatures to purge the tool's save data instead.
        /// </summary>
        internal static void EnsureUnlocked()
        {
            if (!WeaverFeatures.SacredHeart)
            {
                WeaverFeatures.PurgeFromSave(ToolId);
                return;
            }

            if (sacredHeartTool == null || PlayerData.instance == null)
            {
                return;
            }

            ToolItemsData.Data data = sacredHeartTool.SavedData;
            // Writes back only when one of the three values differs, so repeated calls leave
            // already-correct save data untouched.
            bool changed = !data.IsUnlocked || data.IsHidden || data.AmountLeft != 0;
            if (!changed)
            {
                return;
            }

            data.IsUnlocked = true;
            data.IsHidden = false;
            data.AmountLeft = 0;
            // The edited copy must be assigned back through SavedData for the changes to reach the
            // tool's saved entry.
            sacredHeartTool.SavedData = data;
        }

        /// <summary>
        /// Entry point for damage-dealing spawns: chooses an attach root and body, offers the
        /// object to the per-tool special handlers, and otherwise falls back to generic homing.
        /// </summary>
        internal static void TryAttachFromDamager(DamageEnemies damager)
        {
            if (damager == null || damager.RepresentingTool == null || !CanApplyHoming(damager.RepresentingTool))
            {
                return;
            }

            GameObject root = FindAttachRoot(damager);
            if (root == null)
            {
                return;
            }

            // A body found by FindAttachRoot lives on the root itself; when the root came from
            // SilkSnare, ToolRing or the damager, the damager's parents are searched again.
            Rigidbody2D body = root.GetComponent<Rigidbody2D>();
            if (body == null)
            {
                body = damager.GetComponentInParent<Rigidbody2D>();
            }

            // A true result ends handling even when nothing was attached, so tools with their own
            // handler never also receive generic homing.
            if (TryAttachSpecial(root, damager.RepresentingTool, damager, body))
            {
                return;
            }

            // Generic homing steers a Rigidbody2D, so bodiless spawns are skipped, and boomerang
            // projectiles are left to the curve-claw controller alone.
            if (body == null || root.GetComponentInChildren<ToolBoomerang>(true) != null)
            {
                return;
            }

            AttachGenericHoming(root, damager.RepresentingTool, damager, body);
        }

        /// <summary>
        /// Adds or reuses a WeaverSacredHeartHoming component on the spawned object and
        /// reconfigures it, so a repeat call for the same object updates one component rather than
        /// stacking another.
        /// </summary>
        internal static void AttachGenericHoming(
            GameObject spawned,
            ToolItem sourceTool,
            DamageEnemies damager,
            Rigidbody2D body)
        {
            WeaverSacredHeartHoming homing = spawned.GetComponent<WeaverSacredHeartHoming>();
            if (homing == null)
            {
                homing = spawned.AddComponent<WeaverSacredHeartHoming>();
            }

            homing.Configure(sourceTool, damager, body);

            EnsureWhiteTrail(spawned);

            int id = spawned.GetInstanceID();
            if (loggedAttachedObjects.Add(id))
            {
                WeaverCrestPlugin.ModLog.LogInfo(
                    $"Sacred Heart homing attached to '{spawned.name}' for red tool '{sourceTool.name}'.");
            }
        }

        /// <summary>
        /// Routes tools that need bespoke behaviour. Returning true means "handled here", including
        /// the cases where nothing is attached; false lets TryAttachFromDamager use generic homing.
        /// </summary>
        private static bool TryAttachSpecial(
            GameObject spawned,
            ToolItem sourceTool,
            DamageEnemies damager,
            Rigidbody2D body)
        {
            // Curve Claws and its upgraded form share one controller. If the body or damager is
            // missing this branch is skipped, and TryAttachFromDamager then stops at its null-body
            // or boomerang check.
            if (IsCurveClawsTool(sourceTool) && body != null && damager != null)
            {
                ToolBoomerang boomerang = spawned.GetComponentInChildren<ToolBoomerang>(true);
                if (boomerang == null)
                {
                    // A curve-claw spawn without a ToolBoomerang is claimed with nothing attached,
                    // keeping generic homing off it.
                    return true;
                }

                WeaverSacredHeartCurveClaws claws = spawned.GetComponent<WeaverSacredHeartCurveClaws>();
                if (claws == null)
                {
                    claws = spawned.AddComponent<WeaverSacredHeartCurveClaws>();
                }

                claws.Configure(sourceTool, damager, body, boomerang);
                EnsureWhiteTrail(spawned);
                LogSpecialAttachment(spawned, sourceTool, "curve-claw controller");
                return true;
            }

            // Unlike Curve Claws, a Shakra Ring spawn without a ToolRing is not claimed; it falls
            // through and can still get generic homing.
            if (IsShakraRingTool(sourceTool) && body != null && damager != null)
            {
                ToolRing ring = spawned.GetComponentInChildren<ToolRing>(true);
                if (ring != null)
                {
                    WeaverSacredHeartShakraRing shakra = spawned.GetComponent<WeaverSacredHeartShakraRing>();
                    if (shakra == null)
                    {
                        shakra = spawned.AddComponent<WeaverSacredHeartShakraRing>();
                    }

                    shakra.Configure(sourceTool, body, ring);
                    EnsureWhiteTrail(spawned);
                    LogSpecialAttachment(spawned, sourceTool, "six-bounce ring controller");
                    return true;
                }
            }

            // WebShot Weaver is always claimed; the log line appears only when the native trail
            // was actually replaced.
            if (IsWebShotWeaverTool(sourceTool))
            {
                if (WeaverSacredHeartWebShotWeaver.TryReplaceNativeTrail(damager, sourceTool))
                {
                    LogSpecialAttachment(spawned, sourceTool, "native folded WebShot trail");
                }

                return true;
            }

            // These two tools are claimed here so the damager path adds nothing; their homing
            // comes from TryAttachLightningFsm and TryAttachSilkSnare instead.
            if (IsLightningRodTool(sourceTool) || IsSilkSnareTool(sourceTool))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hook for PlayMaker FSMs: only an FSM named "Control" on an object named exactly "Tool
        /// Lightning Rod" or "Lightning Bola Ball" proceeds. One component type is configured in
        /// rod mode or bola-ball mode depending on which object it is.
        /// </summary>
        internal static void TryAttachLightningFsm(PlayMakerFSM fsm)
        {
            if (fsm == null || !string.Equals(fsm.FsmName, "Control", StringComparison.Ordinal))
            {
                return;
            }

            string objectName = fsm.gameObject.name;
            bool isRod = string.Equals(objectName, "Tool Lightning Rod", StringComparison.Ordinal);
            bool isBall = string.Equals(objectName, "Lightning Bola Ball", StringComparison.Ordinal);
            if (!isRod && !isBall)
            {
                return;
            }

            // The tool is looked up by name here because an FSM carries no reference to the tool
            // that spawned it.
            ToolItem tool = ToolItemManager.GetToolByName(LightningRodToolName);
            if (!CanApplyHoming(tool))
            {
                return;
            }

            WeaverSacredHeartLightningRod homing =
                fsm.gameObject.GetComponent<WeaverSacredHeartLightningRod>();
            if (homing == null)
            {
                homing = fsm.gameObject.AddComponent<WeaverSacredHeartLightningRod>();
            }

            // Only the bola ball gets a white trail; the rod path only configures pre-strike
            // aiming.
            if (isBall)
            {
                homing.ConfigureBolaBall(tool, fsm);
                EnsureWhiteTrail(fsm.gameObject);
                LogSpecialAttachment(fsm.gameObject, tool, "split lightning bola homing");
            }
            else
            {
                homing.ConfigureRod(tool, fsm);
                LogSpecialAttachment(fsm.gameObject, tool, "lightning rod pre-strike aim");
            }
        }

        /// <summary>
        /// Hook for SilkSnare objects; attaches or reconfigures the snare controller when Silk
        /// Snare passes CanApplyHoming.
        /// </summary>
        internal static void TryAttachSilkSnare(SilkSnare snare)
        {
            if (snare == null)
            {
                return;
            }

            ToolItem tool = ToolItemManager.GetToolByName(SilkSnareToolName);
            if (!CanApplyHoming(tool))
            {
                return;
            }

            WeaverSacredHeartSilkSnare homing = snare.gameObject.GetComponent<WeaverSacredHeartSilkSnare>();
            if (homing == null)
            {
                homing = snare.gameObject.AddComponent<WeaverSacredHeartSilkSnare>();
            }

            homing.Configure(tool, snare);
            LogSpecialAttachment(snare.gameObject, tool, "ground-following snare");
        }

        /// <summary>
        /// Logs one line per target instance, using the same ID set as generic attachments; null
        /// arguments skip logging.
        /// </summary>
        private static void LogSpecialAttachment(GameObject target, ToolItem tool, string mode)
        {
            if (target == null || tool == null || !loggedAttachedObjects.Add(target.GetInstanceID()))
            {
                return;
            }

            WeaverCrestPlugin.ModLog.LogInfo(
                $"Sacred Heart attached {mode} to '{target.name}' for red tool '{tool.name}'.");
        }

        /// <summary>
        /// Homing applies only to red tools while Sacred Heart is equipped, and then by the config
        /// list. Example: config "Harpoon" gives true for Harpoon and false for Tri Pin; config
        /// "all" gives true for every red tool; config "none" leaves the set empty, so every tool
        /// gives false.
        /// </summary>
        internal static bool CanApplyHoming(ToolItem tool)
        {
            if (tool == null || tool.Type != ToolItemType.Red || !IsEquipped)
            {
                return false;
            }

            RefreshHomingToolConfig();
            if (homingAllRedTools)
            {
                return true;
            }

            // An empty set with the all-red flag off arises only from an explicit
            // none/off/disabled token, because blank config loads the defaults.
            if (homingToolNames.Count == 0)
            {
                return false;
            }

            // Internal name is checked first, then the localised display name, so either form may
            // be written in config.
            if (homingToolNames.Contains(tool.name))
            {
                return true;
            }

            string display = tool.DisplayName;
            return !string.IsNullOrEmpty(display) && homingToolNames.Contains(display);
        }

        /// <summary>
        /// Picks the clone template: the first preferred name that exists as a blue basic tool,
        /// then any blue basic tool in list order, then any basic tool of any type. Returns null
        /// only when the list holds no ToolItemBasic at all.
        /// </summary>
        private static ToolItemBasic FindBlueBasicTemplate(ToolItemList list)
        {
            string[] preferred =
            {
                "Quick Sling",
                "Longneedle",
                "Scuttlebrace",
                "Bone Necklace",
                "Compass"
            };

            for (int i = 0; i < preferred.Length; i++)
            {
                if (list.GetByName(preferred[i]) is ToolItemBasic preferredTool
                    && preferredTool.Type == ToolItemType.Blue)
                {
                    return preferredTool;
                }
            }

            foreach (object entry in list)
            {
                if (entry is ToolItemBasic basic && basic.Type == ToolItemType.Blue)
                {
                    return basic;
                }
            }

            foreach (object entry in list)
            {
                if (entry is ToolItemBasic basic)
                {
                    return basic;
                }
            }

            return null;
        }

        /// <summary>
        /// Null-tolerant reflection write used for fields that may not exist on every build of the
        /// game types.
        /// </summary>
        private static void SetOptionalField(FieldInfo field, object instance, object value)
        {
            field?.SetValue(instance, value);
        }

        /// <summary>
        /// Re-parses the user's homing list only when its trimmed text has changed, rebuilding the
        /// name set and the all-red flag from scratch.
        /// </summary>
        private static void RefreshHomingToolConfig()
        {
            string config = WeaverCrestPlugin.SacredHeartHomingTools?.Value;
            config = config == null ? string.Empty : config.Trim();
            // First call compares against null, so even an empty config is parsed once and loads
            // the defaults.
            if (string.Equals(config, cachedHomingToolsRaw, StringComparison.Ordinal))
            {
                return;
            }

            cachedHomingToolsRaw = config;
            homingToolNames.Clear();
            homingAllRedTools = false;

            if (string.IsNullOrEmpty(config))
            {
                AddDefaultHomingTools();
                return;
            }

            // Accepts ASCII and full-width or ideographic separators, plus newlines; empty pieces
            // between consecutive separators are dropped.
            string[] tokens = config.Split(
                new[] { ',', ';', '|', '，', '；', '、', '\n', '\r' },
                StringSplitOptions.RemoveEmptyEntries);

            // Tracks whether any token survived normalisation; input such as ",,," or a quoted
            // empty string yields none and falls back to the defaults.
            bool sawToken = false;
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = NormalizeConfigToken(tokens[i]);
                if (string.IsNullOrEmpty(token))
                {
                    continue;
                }

                sawToken = true;
                // A disable token wins even after earlier names: "Harpoon, off" ends with an empty
                // set, and parsing stops there.
                if (token.Equals("none", StringComparison.OrdinalIgnoreCase)
                    || token.Equals("off", StringComparison.OrdinalIgnoreCase)
                    || token.Equals("disabled", StringComparison.OrdinalIgnoreCase))
                {
                    homingToolNames.Clear();
                    return;
                }

                // ASCII or full-width asterisk, "all" or "all red" switches on every red tool and
                // drops any names collected so far.
                if (token == "*"
                    || token == "＊"
                    || token.Equals("all", StringComparison.OrdinalIgnoreCase)
                    || token.Equals("all red", StringComparison.OrdinalIgnoreCase))
                {
                    homingAllRedTools = true;
                    homingToolNames.Clear();
                    return;
                }

                homingToolNames.Add(token);
            }

            if (!sawToken)
            {
                AddDefaultHomingTools();
            }
        }

        internal static bool IsHarpoonTool(ToolItem tool) => IsToolNamed(tool, HarpoonToolName);

        internal static bool IsCurveClawsTool(ToolItem tool)
        {
            return IsToolNamed(tool, CurveClawsToolName) || IsToolNamed(tool, CurveClawsUpgradedToolName);
        }

        internal static bool IsShakraRingTool(ToolItem tool) => IsToolNamed(tool, ShakraRingToolName);

        internal static bool IsWebShotWeaverTool(ToolItem tool) => IsToolNamed(tool, WebShotWeaverToolName);

        internal static bool IsLightningRodTool(ToolItem tool) => IsToolNamed(tool, LightningRodToolName);

        internal static bool IsSilkSnareTool(ToolItem tool) => IsToolNamed(tool, SilkSnareToolName);

        internal static bool IsSuspendedSpecialTool(ToolItem tool) => false;

        /// <summary>
        /// Case-insensitive match of either the internal object name or the display name; a null
        /// tool or empty expected name never matches.
        /// </summary>
        internal static bool IsToolNamed(ToolItem tool, string expectedName)
        {
            if (tool == null || string.IsNullOrEmpty(expectedName))
            {
                return false;
            }

            if (tool.name.Equals(expectedName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string display = tool.DisplayName;
            return !string.IsNullOrEmpty(display)
                && display.Equals(expectedName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims, then strips matching outer quote pairs repeatedly: "'Harpoon'" in double quotes
        /// becomes Harpoon, while an unmatched leading quote is kept as part of the name.
        /// </summary>
        private static string NormalizeConfigToken(string token)
        {
            if (token == null)
            {
                return string.Empty;
            }

            string normalized = token.Trim();
            while (normalized.Length >= 2
                && ((normalized[0] == '"' && normalized[normalized.Length - 1] == '"')
                    || (normalized[0] == '\'' && normalized[normalized.Length - 1] == '\'')))
            {
                normalized = normalized.Substring(1, normalized.Length - 2).Trim();
            }

            return normalized;
        }

        /// <summary>
        /// Fills the name set from DefaultHomingTools, dropping empty or blank pieces.
        /// </summary>
        private static void AddDefaultHomingTools()
        {
            string[] defaults = DefaultHomingTools.Split(
                new[] { ',', ';', '|', '，', '；', '、', '\n', '\r' },
                StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < defaults.Length; i++)
            {
                string name = defaults[i].Trim();
                if (!string.IsNullOrEmpty(name))
                {
                    homingToolNames.Add(name);
                }
            }
        }

        /// <summary>
        /// Chooses the object to attach controllers to, preferring the nearest parent Rigidbody2D,
        /// then a SilkSnare, then a ToolRing, and finally the damager's own object.
        /// </summary>
        private static GameObject FindAttachRoot(DamageEnemies damager)
        {
            Rigidbody2D body = damager.GetComponentInParent<Rigidbody2D>();
            if (body != null)
            {
                return body.gameObject;
            }

            SilkSnare silk = damager.GetComponentInParent<SilkSnare>();
            if (silk != null)
            {
                return silk.gameObject;
            }

            ToolRing ring = damager.GetComponentInParent<ToolRing>();
            if (ring != null)
            {
                return ring.gameObject;
            }

            return damager.gameObject;
        }

        /// <summary>
        /// Target search radius from config, falling back to 9 when the config entry is not bound.
        /// </summary>
        internal static float GetSearchRange()
        {
            return WeaverCrestPlugin.SacredHeartHomingRange == null
                ? 9f
                : WeaverCrestPlugin.SacredHeartHomingRange.Value;
        }

        /// <summary>
        /// Minimum projectile speed from config, falling back to 18 when the entry is not bound.
        /// </summary>
        internal static float GetMinProjectileSpeed()
        {
            return WeaverCrestPlugin.SacredHeartMinSpeed == null
                ? 18f
                : WeaverCrestPlugin.SacredHeartMinSpeed.Value;
        }

        /// <summary>
        /// A target must be enabled, active in the hierarchy, alive with positive hp, and not
        /// charmed by the Needolin charm, so homing never chases charmed enemies.
        /// </summary>
        internal static bool IsValidTarget(HealthManager candidate)
        {
            return candidate != null
                && candidate.isActiveAndEnabled
                && candidate.gameObject.activeInHierarchy
                && !candidate.isDead
                && candidate.hp > 0
                && !WeaverNeedolinCharm.IsCharmed(candidate);
        }

        /// <summary>
        /// Returns true without a raycast when the setting is off or unbound, or when the target is
        /// within 0.01 units, where the normalised direction would be unreliable.
        /// </summary>
        internal static bool HasLineOfSight(Vector2 origin, Vector2 delta, float distance)
        {
            if (WeaverCrestPlugin.SacredHeartRequireLineOfSight == null
                || !WeaverCrestPlugin.SacredHeartRequireLineOfSight.Value
                || distance <= 0.01f)
            {
                return true;
            }

            // Any terrain collider along the segment counts as blocked.
            RaycastHit2D hit = Physics2D.Raycast(origin, delta.normalized, distance, PhysicsConstants.ALL_TERRAIN_LAYER);
            return hit.collider == null;
        }

        /// <summary>
        /// Returns the closest valid, visible target in range that is not in excluded. With
        /// allowExcludedIfOnlyTarget set and no such target, it returns the closest excluded one
        /// instead, so a lone enemy already hit can be targeted again. Example: targets A at 3
        /// units (excluded) and B at 5 gives B; without B it gives A only when the flag is set,
        /// otherwise null.
        /// </summary>
        internal static HealthManager FindNearestTarget(Vector2 origin, HashSet<HealthManager> excluded, bool allowExcludedIfOnlyTarget)
        {
            int mask = -2147448832;
            Collider2D[] colliders = Physics2D.OverlapCircleAll(origin, GetSearchRange(), mask);
            HealthManager bestUnused = null;
            HealthManager bestExcluded = null;
            float bestUnusedDistance = float.MaxValue;
            float bestExcludedDistance = float.MaxValue;

            for (int i = 0; i < colliders.Length; i++)
            {
                Collider2D collider = colliders[i];
                if (collider == null)
                {
                    continue;
                }

                // Colliders can sit on child parts of an enemy, so the HealthManager is taken from
                // the parents.
                HealthManager candidate = collider.GetComponentInParent<HealthManager>();
                if (!IsValidTarget(candidate))
                {
                    continue;
                }

                // Squared distances are compared to rank candidates; the square root is taken only
                // to give the raycast its length.
                Vector2 delta = (Vector2)candidate.TargetPoint - origin;
                float sqrDistance = delta.sqrMagnitude;
                float distance = Mathf.Sqrt(sqrDistance);
                if (!HasLineOfSight(origin, delta, distance))
                {
                    continue;
                }

                if (excluded != null && excluded.Contains(candidate))
                {
                    if (sqrDistance < bestExcludedDistance)
                    {
                        bestExcludedDistance = sqrDistance;
                        bestExcluded = candidate;
                    }
                }
                else if (sqrDistance < bestUnusedDistance)
                {
                    bestUnusedDistance = sqrDistance;
                    bestUnused = candidate;
                }
            }

            // An unused target always takes priority; the excluded fallback is used only when none
            // exists and the caller allows it.
            return bestUnused != null || !allowExcludedIfOnlyTarget ? bestUnused : bestExcluded;
        }

        /// <summary>
        /// Builds a greedy hop chain of up to maxTargets distinct enemies, each found nearest to
        /// the previous one. Example: origin to A at 2 units, then from A to B, ending early if no
        /// unused visible target lies in range. maxTargets of zero or less returns an empty list.
        /// </summary>
        internal static List<HealthManager> BuildTargetChain(Vector2 origin, int maxTargets)
        {
            List<HealthManager> chain = new List<HealthManager>();
            HashSet<HealthManager> used = new HashSet<HealthManager>();
            Vector2 cursor = origin;

            for (int i = 0; i < maxTargets; i++)
            {
                HealthManager target = FindNearestTarget(cursor, used, false);
                if (target == null)
                {
                    break;
                }

                chain.Add(target);
                used.Add(target);
                // Next search starts at this target, so each hop's range and line of sight are
                // measured from the previous enemy, not from the origin.
                cursor = target.TargetPoint;
            }

            return chain;
        }

        /// <summary>
        /// Adds a fading white TrailRenderer child when the trail setting is on. The marker
        /// component prevents a second trail on objects that are configured more than once.
        /// </summary>
        internal static void EnsureWhiteTrail(GameObject spawned)
        {
            if (WeaverCrestPlugin.SacredHeartWhiteTrail == null
                || !WeaverCrestPlugin.SacredHeartWhiteTrail.Value
                || spawned.GetComponentInChildren<WeaverSacredHeartTrailMarker>(true) != null)
            {
                return;
            }

            GameObject trailObject = new GameObject("Weaver Sacred Heart White Trail");
            trailObject.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Parented with a zero local offset so the trail follows the projectile's centre.
            trailObject.transform.SetParent(spawned.transform, false);
            trailObject.transform.localPosition = Vector3.zero;
            trailObject.AddComponent<WeaverSacredHeartTrailMarker>();

            // A short 0.18 s trail tapering from 0.32 width and 0.82 alpha down to zero;
            // autodestruct off keeps it alive while the projectile pauses.
            TrailRenderer trail = trailObject.AddComponent<TrailRenderer>();
            trail.time = 0.18f;
            trail.minVertexDistance = 0.04f;
            trail.startWidth = 0.32f;
            trail.endWidth = 0f;
            trail.startColor = new Color(1f, 1f, 1f, 0.82f);
            trail.endColor = new Color(1f, 1f, 1f, 0f);
            trail.autodestruct = false;
            trail.emitting = true;

            // Tries Sprites/Default, then Unlit/Color; if neither shader is found the trail keeps
            // its default material.
            if (whiteTrailMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    shader = Shader.Find("Unlit/Color");
                }
                if (shader != null)
                {
                    whiteTrailMaterial = new Material(shader);
                    whiteTrailMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    whiteTrailMaterial.color = Color.white;
                }
            }

            if (whiteTrailMaterial != null)
            {
                trail.material = whiteTrailMaterial;
            }

            // Draws one sorting order behind the first renderer found, so the trail appears
            // beneath the projectile sprite.
            Renderer renderer = spawned.GetComponentInChildren<Renderer>(true);
            if (renderer != null)
            {
                trail.sortingLayerID = renderer.sortingLayerID;
                trail.sortingOrder = renderer.sortingOrder - 1;
            }
        }

        /// <summary>
        /// Logs every red tool's internal name, display name, throw prefab (or a placeholder when
        /// there is none) and FSM event name, once per session, for use when writing the homing
        /// config list.
        /// </summary>
        private static void LogRedToolCatalog(ToolItemList list)
        {
            if (loggedRedCatalog)
            {
                return;
            }

            loggedRedCatalog = true;
            int count = 0;
            foreach (object entry in list)
            {
                if (!(entry is ToolItem tool) || tool == null || tool.Type != ToolItemType.Red)
                {
                    continue;
                }

                count++;
                ToolItem.UsageOptions usage = tool.Usage;
                GameObject prefab = usage.ThrowPrefab;
                string display = tool.DisplayName;
                string prefabName = prefab != null ? prefab.name : "<event/no prefab>";
                WeaverCrestPlugin.ModLog.LogInfo(
                    $"Sacred Heart red-tool catalog [{count}]: name='{tool.name}', display='{display}', prefab='{prefabName}', event='{usage.FsmEventName}'.");
            }

            WeaverCrestPlugin.ModLog.LogInfo($"Sacred Heart red-tool catalog total: {count}.");
        }
    }

    /// <summary>
    /// Empty tag component whose presence under a spawned object tells EnsureWhiteTrail a trail
    /// already exists.
    /// </summary>
    internal sealed class WeaverSacredHeartTrailMarker : MonoBehaviour
    {
    }
}
