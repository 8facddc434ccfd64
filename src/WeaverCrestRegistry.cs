/*
 * Adds a six-slot crest named Weaver_Codex to the tool manager's crest list, either by cloning the
 * Hunter crest or by adopting one already there, and keeps the player's save record for it in line
 * with that layout. Register reads the private crest list by reflection. It gives the crest its
 * own copy of a hero config, localised texts, the slots from BuildSlots and embedded sprites, then
 * calls EnsureUnlocked to rebuild any save entry whose slot count or equipped tools do not fit.
 * When the list or source config is not ready, the manager stays in pendingManager so
 * TryRegisterPending can retry later with a hero. All registration state lives in static fields
 * shared by every caller.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    // Creates the equipable Weaver Crest
    // Clone the crest
    // Create new crest
    // Give it a new name, display name and description
    // Give it a new sprite
    // Assign the slots
    // Unlock
    // Add to crest List

    internal static class WeaverCrestRegistry
    {
        /// <summary>
        /// Index of the reserved slot. BuildSlots locks slot 2 by a literal index, and
        /// EnsureUnlocked keeps this index locked and empty, so changing this constant also means
        /// changing BuildSlots and its navigation indexes.
        /// </summary>
        internal const int MemorySlotIndex = 2;
        internal const string MemorySlotName = "\u56de\u5fc6\u69fd";

        private const string CrestArtPrefix = "WeaverCrest.Assets.Icons.Crest.";

        /// <summary>
        /// The crest object once it has been found or built; it outlives a single crest list,
        /// because Register adds it back when a later manager's list lacks it.
        /// </summary>
        private static ToolCrest weaverCrest;
        /// <summary>
        /// Set at the start of each Register attempt and cleared only on success, so a deferred or
        /// failed attempt can be retried by TryRegisterPending.
        /// </summary>
        private static ToolItemManager pendingManager;
        /// <summary>
        /// The config that the crest's config was copied from; it is set only on the path that
        /// builds a crest.
        /// </summary>
        private static HeroControllerConfig sourceHeroConfig;
        private static bool registered;
        private static ToolItemManager registeredManager;

        /// <summary>
        /// Private fields reached through Harmony's AccessTools. A failed lookup leaves null, which
        /// SetField turns into a MissingFieldException that Register's catch handles.
        /// </summary>
        private static readonly FieldInfo CrestListField = AccessTools.Field(typeof(ToolItemManager), "crestList");
        private static readonly FieldInfo DisplayNameField = AccessTools.Field(typeof(ToolCrest), "displayName");
        private static readonly FieldInfo DescriptionField = AccessTools.Field(typeof(ToolCrest), "description");
        private static readonly FieldInfo ItemNamePrefixField = AccessTools.Field(typeof(ToolCrest), "itemNamePrefix");
        private static readonly FieldInfo GetPromptDescField = AccessTools.Field(typeof(ToolCrest), "getPromptDesc");
        private static readonly FieldInfo EquipTextField = AccessTools.Field(typeof(ToolCrest), "equipText");
        private static readonly FieldInfo IsHiddenField = AccessTools.Field(typeof(ToolCrest), "isHidden");
        private static readonly FieldInfo SlotsField = AccessTools.Field(typeof(ToolCrest), "slots");
        private static readonly FieldInfo HeroConfigField = AccessTools.Field(typeof(ToolCrest), "heroConfig");
        private static readonly FieldInfo PreviousVersionField = AccessTools.Field(typeof(ToolCrest), "previousVersion");
        private static readonly FieldInfo CrestSpriteField = AccessTools.Field(typeof(ToolCrest), "crestSprite");
        private static readonly FieldInfo CrestSilhouetteField = AccessTools.Field(typeof(ToolCrest), "crestSilhouette");
        private static readonly FieldInfo CrestGlowField = AccessTools.Field(typeof(ToolCrest), "crestGlow");
        /// <summary>
        /// Sprites decoded from embedded resources, keyed by short art name, so each PNG is
        /// normally decoded once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> CrestArt = new Dictionary<string, Sprite>();

        /// <summary>
        /// True only after a completed Register. A crest that has lost its config, or a missing
        /// manager, counts as unregistered and lets TryRegisterPending try again.
        /// </summary>
        internal static bool IsRegistered
        {
            get
            {
                return registered
                    && weaverCrest != null
                    && weaverCrest.HeroConfig != null
                    && registeredManager != null;
            }
        }
        internal static HeroControllerConfig HeroConfig
        {
            get { return IsRegistered ? weaverCrest.HeroConfig : null; }
        }
        internal static HeroControllerConfig SourceHeroConfig { get { return sourceHeroConfig; } }

        /// <summary>
        /// Uses the current hero instance, which may be null; the hero only feeds the template
        /// group lookup, whose config is used when the Hunter crest has none.
        /// </summary>
        internal static void Register(ToolItemManager manager)
        {
            Register(manager, HeroController.instance);
        }

        /// <summary>
        /// Retries a deferred registration once a hero exists. It does nothing when registration is
        /// complete or when no attempt is waiting.
        /// </summary>
        internal static void TryRegisterPending(HeroController hero)
        {
            if (!IsRegistered && pendingManager != null)
            {
                Register(pendingManager, hero);
            }
        }

        /// <summary>
        /// Builds or adopts the crest in one pass. The state fields are written only after every
        /// reflective write has succeeded, so the catch can roll back a half-made crest while
        /// registered is still false.
        /// </summary>
        private static void Register(ToolItemManager manager, HeroController hero)
        {
            ToolCrest crest = null;
            HeroControllerConfig clonedConfig = null, originalConfig = null;
            bool createdCrest = false;
            try
            {
                if (manager == null)
                {
                    return;
                }

                // The manager is remembered before any early return so the attempt can be
                // repeated.
                pendingManager = manager;
                if (!(CrestListField.GetValue(manager) is ToolCrestList crestList))
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Crest list was unavailable; registration deferred.");
                    return;
                }

                // A crest counts as ours only when its config carries the clone name set by
                // CloneHeroConfig. A crest with the right name but another config falls through
                // and is reconfigured in place.
                ToolCrest existingCrest = crestList.GetByName("Weaver_Codex");
                // A fresh crest list will not hold the crest built earlier, so the cached crest is
                // added back instead of being cloned again.
                if (existingCrest == null && weaverCrest != null
                    && weaverCrest.HeroConfig != null
                    && weaverCrest.HeroConfig.name == "Weaver_Codex_HeroConfig")
                {
                    crestList.Add(weaverCrest);
                    existingCrest = weaverCrest;
                    WeaverCrestPlugin.ModLog.LogInfo("Re-added Weaver Crest to a new crest list.");
                }

                if (existingCrest != null && existingCrest.HeroConfig != null
                    && existingCrest.HeroConfig.name == "Weaver_Codex_HeroConfig")
                {
                    weaverCrest = existingCrest;
                    registered = true;
                    registeredManager = manager;
                    pendingManager = null;
                    // Slots and art are applied again on reuse, so the adopted crest matches the
                    // current BuildSlots layout and embedded sprites.
                    SetField(SlotsField, weaverCrest, BuildSlots());
                    ApplyCrestArt(weaverCrest);
                    EnsureUnlocked();
                    return;
                }

                ToolCrest sourceCrest = crestList.GetByName("Hunter");
                if (sourceCrest == null)
                {
                    WeaverCrestPlugin.ModLog.LogError("No source crest was available for the Weaver Crest.");
                    return;
                }

                // The Hunter crest's own config is preferred; the template group's config is used
                // only when that config is null.
                HeroController.ConfigGroup configGroup = WeaverHeroConfigGroupPatch.FindTemplateGroup(hero, sourceCrest.HeroConfig);
                HeroControllerConfig sourceConfig = sourceCrest.HeroConfig != null ? sourceCrest.HeroConfig : configGroup?.Config;
                if (sourceConfig == null)
                {
                    return;
                }

                // An unrecognised Weaver_Codex crest is edited rather than cloned, so the rollback
                // below restores its old config instead of destroying it.
                createdCrest = existingCrest == null;
                crest = createdCrest ? UnityEngine.Object.Instantiate(sourceCrest) : existingCrest;
                originalConfig = crest.HeroConfig;
                crest.name = "Weaver_Codex";
                // Keeps the object from being unloaded by Unity's unused-asset sweep.
                crest.hideFlags = HideFlags.DontUnloadUnusedAsset;

                // The crest gets its own config instance, so changes to it do not reach the Hunter
                // crest, which still holds sourceConfig.
                clonedConfig = CloneHeroConfig(sourceConfig);
                SetField(HeroConfigField, crest, clonedConfig);
                SetField(DisplayNameField, crest, new TeamCherry.Localization.LocalisedString("WeaverCrest", "NAME"));
                SetField(DescriptionField, crest, new TeamCherry.Localization.LocalisedString("WeaverCrest", "DESCRIPTION"));
                SetField(ItemNamePrefixField, crest, new TeamCherry.Localization.LocalisedString("WeaverCrest", "PREFIX"));
                SetField(GetPromptDescField, crest, new TeamCherry.Localization.LocalisedString("WeaverCrest", "GET_DESC"));
                SetField(EquipTextField, crest, new TeamCherry.Localization.LocalisedString("WeaverCrest", "EQUIP"));
                // The clone inherits these two values from the Hunter crest; they are reset so the
                // Weaver crest is not hidden and links to no earlier version.
                SetField(IsHiddenField, crest, false);
                SetField(PreviousVersionField, crest, null);
                SetField(SlotsField, crest, BuildSlots());
                ApplyCrestArt(crest);

                // An existing crest is already in the list, and adding it again would duplicate
                // it.
                if (existingCrest == null)
                {
                    crestList.Add(crest);
                }

                sourceHeroConfig = sourceConfig;
                weaverCrest = crest;
                registered = true;
                registeredManager = manager;
                pendingManager = null;
                EnsureUnlocked();

                WeaverCrestPlugin.ModLog.LogInfo("Registered Weaver Crest: two skills, two blue, one yellow and one reserved Memory Slot.");
            }
            catch (Exception exception)
            {
                // Rolls back only when registration did not complete. A crest cloned here is
                // destroyed, an adopted crest gets its original config back, and the cloned config
                // is destroyed in either case.
                if (!registered)
                {
                    if (crest != null)
                    {
                        if (createdCrest)
                        {
                            UnityEngine.Object.Destroy(crest);
                        }
                        else
                        {
                            SetField(HeroConfigField, crest, originalConfig);
                        }
                    }
                    if (clonedConfig != null)
                    {
                        UnityEngine.Object.Destroy(clonedConfig);
                    }
                }
                WeaverCrestPlugin.ModLog.LogError("Could not register Weaver Crest: " + exception);
            }
        }

        /// <summary>
        /// A reflective write that throws when the field lookup returned null, so a missing field
        /// aborts Register instead of silently leaving the crest partly set.
        /// </summary>
        private static void SetField(FieldInfo field, object instance, object value)
        {
            if (field == null)
            {
                throw new MissingFieldException("A required ToolCrest field was not found.");
            }

            field.SetValue(instance, value);
        }


        private static HeroControllerConfig CloneHeroConfig(HeroControllerConfig source)
        {
            HeroControllerConfig clone = UnityEngine.Object.Instantiate(source);
            clone.name = "Weaver_Codex_HeroConfig";
            clone.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clone;
        }
        /// <summary>
        /// Makes the crest's save entry unlocked, with exactly one record per slot, and keeps every
        /// equipped tool that still suits its slot. When the entry already fits, it returns without
        /// writing anything, so it is cheap to call repeatedly.
        /// </summary>
        internal static void EnsureUnlocked()
        {
            PlayerData data = PlayerData.instance;
            if (weaverCrest == null || data == null || data.ToolEquips == null)
            {
                return;
            }

            ToolCrestsData.Data save = data.ToolEquips.GetData("Weaver_Codex");
            // The slot count comes from the live crest, which is six with BuildSlots, so a record
            // of any other length is rebuilt.
            int expectedSlots = weaverCrest.Slots.Length;

            bool needsRepair = !save.IsUnlocked
                || save.Slots == null
                || save.Slots.Count != expectedSlots;
            if (!needsRepair)
            {
                for (int index = 0; index < expectedSlots; index++)
                {
                    // A tool of the wrong type, an unknown tool, or any tool in the reserved slot
                    // marks the record for rebuilding.
                    if (!IsValidEquippedTool(index, save.Slots[index].EquippedTool))
                    {
                        needsRepair = true;
                    }
                }
            }
            if (!needsRepair)
            {
                return;
            }

            List<ToolCrestsData.SlotData> oldSlots = save.Slots;
            List<ToolCrestsData.SlotData> repairedSlots = new List<ToolCrestsData.SlotData>(expectedSlots);
            // A seven-entry record is remapped: new slots 0, 1, 3, 4 and 5 take old entries 2, 1,
            // 3, 5 and 6, and new slot 2 takes none. Any other length keeps entries at equal
            // indexes, and indexes beyond the old list stay empty.
            bool sevenSlotRecord = oldSlots != null && oldSlots.Count == 7;
            int[] legacyActiveIndexes = new[] { 2, 1, -1, 3, 5, 6 };
            for (int index = 0; index < expectedSlots; index++)
            {
                // Every slot except the reserved one is unlocked. A rebuilt slot starts empty and
                // takes an old tool only if it passes IsValidEquippedTool for its new index.
                var repaired = new ToolCrestsData.SlotData { IsUnlocked = index != MemorySlotIndex };
                int oldIndex = sevenSlotRecord ? legacyActiveIndexes[index] : index;
                if (oldSlots != null && oldIndex >= 0 && oldIndex < oldSlots.Count)
                {
                    string oldTool = oldSlots[oldIndex].EquippedTool;
                    if (IsValidEquippedTool(index, oldTool))
                    {
                        repaired.EquippedTool = oldTool;
                    }
                }
                repairedSlots.Add(repaired);
            }
            // Old entry 4 has no place in the map, so its tool goes into the first empty slot, 3
            // then 4, that accepts it. Example with old entries A to G: if D is rejected, new slot
            // 3 is empty and E lands there; if D is kept, E goes to slot 4 only when F was
            // rejected.
            if (sevenSlotRecord && !string.IsNullOrEmpty(oldSlots[4].EquippedTool))
            {
                for (int index = 3; index <= 4; index++)
                {
                    if (string.IsNullOrEmpty(repairedSlots[index].EquippedTool)
                        && IsValidEquippedTool(index, oldSlots[4].EquippedTool))
                    {
                        // The element is copied out, changed and stored back, in the same way the
                        // save record itself is read with GetData and written with SetData.
                        ToolCrestsData.SlotData restored = repairedSlots[index];
                        restored.EquippedTool = oldSlots[4].EquippedTool;
                        repairedSlots[index] = restored;
                        break;
                    }
                }
            }
            save.IsUnlocked = true;
            save.Slots = repairedSlots;
            save.DisplayNewIndicator = true;
            data.ToolEquips.SetData("Weaver_Codex", save);
        }

        /// <summary>
        /// Six slots: two skills (neutral at the centre, up above it), three blue, of which index 2
        /// below the centre is locked as the reserved slot, and one yellow to the right. The four
        /// trailing numbers are the navigation targets for up, down, left and right, with -1 where
        /// no index is given; for example, from slot 0, up reaches 1, down 2, left 3 and right 5.
        /// </summary>
        private static ToolCrest.SlotInfo[] BuildSlots()
        {
            ToolCrest.SlotInfo[] slots = new ToolCrest.SlotInfo[6];
            slots[0] = Slot(ToolItemType.Skill, AttackToolBinding.Neutral, new Vector2(0f, 0f), 1, 2, 3, 5);
            slots[1] = Slot(ToolItemType.Skill, AttackToolBinding.Up, new Vector2(0f, 1.9f), -1, 0, 3, 5);
            slots[2] = Slot(ToolItemType.Blue, AttackToolBinding.Neutral, new Vector2(0f, -1.9f), 0, -1, 4, 5);
            slots[2].IsLocked = true;
            slots[3] = Slot(ToolItemType.Blue, AttackToolBinding.Neutral, new Vector2(-1.8f, 0.9f), -1, 4, -1, 1);
            slots[4] = Slot(ToolItemType.Blue, AttackToolBinding.Neutral, new Vector2(-1.8f, -0.9f), 3, -1, -1, 0);
            slots[5] = Slot(ToolItemType.Yellow, AttackToolBinding.Neutral, new Vector2(1.9f, 0f), 1, 2, 0, -1);
            return slots;
        }

        /// <summary>
        /// All three sprites must load. If any one is missing, the cloned template art stays in
        /// place instead of being mixed with the new art.
        /// </summary>
        private static void ApplyCrestArt(ToolCrest crest)
        {
            Sprite sprite = LoadCrestSprite("crest");
            Sprite silhouette = LoadCrestSprite("crest_silhouette");
            Sprite glow = LoadCrestSprite("crest_glow");
            if (sprite == null || silhouette == null || glow == null)
            {
                WeaverCrestPlugin.ModLog.LogError("Weaver crest art is missing from the assembly; the crest keeps the template art.");
                return;
            }

            SetField(CrestSpriteField, crest, sprite);
            SetField(CrestSilhouetteField, crest, silhouette);
            SetField(CrestGlowField, crest, glow);
        }
        /// <summary>
        /// Decodes an embedded PNG into a sprite and caches it; for example, "crest_glow" reads
        /// WeaverCrest.Assets.Icons.Crest.crest_glow.png. A missing resource or a failed decode
        /// returns null and is not cached, so a later call tries again.
        /// </summary>
        private static Sprite LoadCrestSprite(string name)
        {
            // Unity's null test also catches a cached sprite that has been destroyed, which is
            // then rebuilt.
            if (CrestArt.TryGetValue(name, out Sprite art) && art != null)
            {
                return art;
            }

            using (Stream stream = typeof(WeaverCrestRegistry).Assembly.GetManifestResourceStream(CrestArtPrefix + name + ".png"))
            {
                if (stream == null)
                {
                    return null;
                }

                byte[] encoded;
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    encoded = buffer.ToArray();
                }
                // The 2x2 size is only initial, because LoadImage resizes the texture to the PNG's
                // dimensions; no mipmaps are made.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, encoded))
                {
                    return null;
                }

                texture.name = "Weaver_" + name;
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The sprite covers the whole texture, with its pivot at the centre and 100 pixels
                // per world unit.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
                sprite.name = "Weaver_" + name;
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                CrestArt[name] = sprite;
                return sprite;
            }
        }

        /// <summary>
        /// True only for the reserved index on the Weaver crest; the same index on any other crest
        /// is an ordinary slot.
        /// </summary>
        internal static bool IsMemorySlot(InventoryToolCrestSlot slot)
        {
            return slot != null
                && slot.SlotIndex == MemorySlotIndex
                && slot.Crest != null
                && slot.Crest.CrestData != null
                && slot.Crest.CrestData.name == "Weaver_Codex";
        }

        /// <summary>
        /// Accepts an empty slot, and otherwise only a tool whose type matches
        /// the Weaver slot; the reserved Memory index is always rejected.
        /// </summary>
        internal static bool IsValidEquippedTool(int index, string toolName)
        {
            if (string.IsNullOrEmpty(toolName))
            {
                return true;
            }
            // Before a crest exists, every named tool is rejected, and indexes out of range return
            // false rather than throwing.
            if (index == MemorySlotIndex || weaverCrest == null || index < 0 || index >= weaverCrest.Slots.Length)
            {
                return false;
            }
            ToolItem equippedTool = ToolItemManager.GetToolByName(toolName);
            return equippedTool != null && equippedTool.Type == weaverCrest.Slots[index].Type;
        }

        /// <summary>
        /// The fallback navigation targets are set equal to the primary ones, so a fallback leads
        /// to the same neighbour.
        /// </summary>
        private static ToolCrest.SlotInfo Slot(
            ToolItemType type,
            AttackToolBinding binding,
            Vector2 position,
            int up,
            int down,
            int left,
            int right)
        {
            return new ToolCrest.SlotInfo
            {
                Type = type,
                AttackBinding = binding,
                Position = position,
                NavUpIndex = up,
                NavDownIndex = down,
                NavLeftIndex = left,
                NavRightIndex = right,
                NavUpFallbackIndex = up,
                NavDownFallbackIndex = down,
                NavLeftFallbackIndex = left,
                NavRightFallbackIndex = right,
                IsLocked = false
            };
        }
    }
}
