/*
 * Adds a row of selectable ability markers above the crest whose data is named "Weaver_Codex" in
 * the inventory tool screen. A Harmony postfix on InventoryToolCrest.Setup attaches a
 * WeaverAbilityArc, which builds one marker per position: four with the Needolin charm feature,
 * three without it. Each frame, LateUpdate shows or hides the row and refreshes the markers' tint.
 * Navigation runs both ways: Up from crest slots 1 and 3 goes to the closest marker, and markers
 * step Left/Right along the row or drop Down to the nearest active slot. When a marker is
 * selected, a SetDisplay postfix shows its icon and a combo button prompt, and
 * WeaverBlinkPromptLayout rearranges that prompt for Silken Blink until the prompt's next Show or
 * Hide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using TeamCherry.Localization;
using TeamCherry.NestedFadeGroup;
using UnityEngine;

namespace WeaverCrestMod
{
    // Ability markers arranged in an arc above the Codex crest: Air Spin,
    // Silken Blink, Backstep and, with the Needolin charm, Pale Melody.
    internal sealed class WeaverAbilityArc : MonoBehaviour
    {
        /// <summary>
        /// Stored by Setup; Visible checks its CrestData name on every read, so a reused crest
        /// object that stops being the Codex hides the arc.
        /// </summary>
        internal InventoryToolCrest Crest;
        internal InventoryItemToolManager Manager;
        /// <summary>
        /// Setup adds markers in loop order, so each marker's position in this list equals its
        /// Index; GetNextSelectable and NearestSlot rely on that.
        /// </summary>
        internal readonly List<WeaverAbilityMarker> Markers = new List<WeaverAbilityMarker>();

        private InventoryToolCrestList list;
        /// <summary>
        /// Parent of all marker objects. Being non-null also means the markers already exist, so
        /// later Setup calls only refresh the references.
        /// </summary>
        private GameObject root;

        /// <summary>
        /// True only while the Codex crest is the list's current crest, no crest switch is running,
        /// and the tool manager is in its Inactive equip state; any missing reference makes it
        /// false.
        /// </summary>
        internal bool Visible
        {
            get
            {
                return Crest != null &&
                    Crest.CrestData != null &&
                    Crest.CrestData.name == "Weaver_Codex" &&
                    Manager != null &&
                    Manager.EquipState == InventoryItemToolManager.EquipStates.Inactive &&
                    list != null &&
                    list.CurrentCrest == Crest &&
                    !list.IsSwitchingCrests;
            }
        }

        /// <summary>
        /// Runs on every InventoryToolCrest.Setup of the Codex crest. The references are re-read
        /// each time, but the marker objects are built only once.
        /// </summary>
        internal void Setup(InventoryToolCrest crest)
        {
            Crest = crest;
            Manager = GetComponentInParent<InventoryItemToolManager>();
            list = GetComponentInParent<InventoryToolCrestList>();
            // Returning here keeps repeated Setup calls from adding a second set of markers to
            // Markers.
            if (root != null) return;

            root = new GameObject("Weaver Ability Arc");
            // The row starts hidden; LateUpdate activates it once Visible holds.
            root.SetActive(false);
            root.layer = gameObject.layer;
            root.transform.SetParent(transform, false);
            // First SpriteRenderer under the crest, including inactive ones. Markers copy its
            // material and sorting and draw one order above it; with none found they keep defaults
            // and use the crest's own layer.
            SpriteRenderer template = GetComponentInChildren<SpriteRenderer>(true);

            // Local offsets from the crest: a symmetric arc whose outer entries sit lower. The
            // order matches IconNames, so index 3 is Pale Melody.
            Vector2[] positions =
            {
                new Vector2(-2.5f, 3.35f),
                new Vector2(-0.85f, 3.95f),
                new Vector2(0.85f, 3.95f),
                new Vector2(2.5f, 3.35f)
            };
            // Without the charm feature only three positions exist, so no Pale Melody marker is
            // made and Markers.Count is 3.
            if (!WeaverFeatures.NeedolinCharm)
            {
                positions = new[]
                {
                    new Vector2(-1.7f, 3.65f),
                    new Vector2(0.0f, 3.95f),
                    new Vector2(1.7f, 3.65f)
                };
            }
            for (int index = 0; index < positions.Length; index++)
            {
                GameObject node = new GameObject("Weaver Ability " + index);
                node.layer = template != null ? template.gameObject.layer : gameObject.layer;
                node.transform.SetParent(root.transform, false);
                node.transform.localPosition = positions[index];
                SpriteRenderer icon = node.AddComponent<SpriteRenderer>();
                // Can be null if the embedded icon is missing or fails to decode; the marker is
                // still created, just without a sprite.
                icon.sprite = WeaverAbilityMarker.LoadIcon(index);
                if (template != null)
                {
                    icon.sharedMaterial = template.sharedMaterial;
                    icon.sortingLayerID = template.sortingLayerID;
                    icon.sortingOrder = template.sortingOrder + 1;
                }
                // Refresh sets this component's BaseColor each frame to show the locked or
                // unlocked tint.
                NestedFadeGroupSpriteRenderer fade = node.AddComponent<NestedFadeGroupSpriteRenderer>();
                WeaverAbilityMarker marker = node.AddComponent<WeaverAbilityMarker>();
                marker.Arc = this;
                marker.Index = index;
                marker.Icon = icon.sprite;
                marker.Fade = fade;
                marker.CursorGlowScale = new Vector2(1.1f, 1.1f);
                Markers.Add(marker);
            }
        }

        /// <summary>
        /// Nothing runs until Setup has built the row.
        /// </summary>
        private void LateUpdate()
        {
            if (root == null) return;
            bool visibleNow = Visible;

            // When the arc hides while one of its markers is selected, move
            // the cursor back to a crest slot.
            if (!visibleNow &&
                Manager != null &&
                Manager.CurrentSelected is WeaverAbilityMarker marker &&
                marker.Arc == this)
            {
                // Measured from marker 1, which sits near the top centre in both layouts; Markers
                // always has at least three entries once root exists.
                InventoryToolCrestSlot slot = NearestSlot(1);
                if (slot != null) Manager.SetSelected(slot);
            }

            // SetActive is called only when the state actually changes.
            if (root.activeSelf != visibleNow) root.SetActive(visibleNow);
            if (!visibleNow) return;
            // Markers are refreshed only while the row is visible, so their tint and displayed
            // text update only then.
            foreach (WeaverAbilityMarker item in Markers) item.Refresh();
        }

        /// <summary>
        /// Linear scan of the crest's slots by squared distance, which orders slots the same as
        /// true distance without a square root; the Vector2 conversion drops z. Null or inactive
        /// slots are skipped. It returns null when no slot is active, and on a tie the first slot
        /// wins because the comparison is strict.
        /// </summary>
        internal InventoryToolCrestSlot NearestSlot(int index)
        {
            InventoryToolCrestSlot result = null;
            float bestDistance = float.MaxValue;
            foreach (InventoryToolCrestSlot slot in Crest.GetSlots())
            {
                if (slot == null || !slot.gameObject.activeInHierarchy) continue;
                float distance = Vector2.SqrMagnitude(slot.transform.position - Markers[index].transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    result = slot;
                }
            }
            return result;
        }

        /// <summary>
        /// Picks the marker closest to the given slot by squared distance. It returns null only
        /// when Markers is empty, and the slot must not be null.
        /// </summary>
        internal WeaverAbilityMarker Above(InventoryToolCrestSlot slot)
        {
            WeaverAbilityMarker result = null;
            float bestDistance = float.MaxValue;
            foreach (WeaverAbilityMarker marker in Markers)
            {
                float distance = Vector2.SqrMagnitude(slot.transform.position - marker.transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    result = marker;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// One ability icon in the arc. Index chooses its icon, name, description, unlock test and
    /// button prompt, so it must stay in 0–3.
    /// </summary>
    internal sealed class WeaverAbilityMarker : InventoryItemSelectable
    {
        private static readonly string[] IconNames =
        {
            "air_spin", "blink", "backstep", "pale_melody"
        };
        /// <summary>
        /// Cache shared by all markers and by ShowLearnedPrompt, filled lazily by LoadIcon; its
        /// length matches IconNames.
        /// </summary>
        private static readonly Sprite[] Icons = new Sprite[4];

        internal WeaverAbilityArc Arc;
        internal int Index;
        internal Sprite Icon;
        internal NestedFadeGroupSpriteRenderer Fade;

        /// <summary>
        /// These hold the last unlock state seen, so Refresh redraws the display only on its first
        /// call or when that state changes.
        /// </summary>
        private bool previousUnlocked;
        private bool initialised;

        /// <summary>
        /// Compares the current language's name ordinally and case-sensitively, so any code
        /// starting with "ZH" selects the Chinese texts.
        /// </summary>
        internal static bool Chinese
        {
            get { return Language.CurrentLanguage().ToString().StartsWith("ZH", StringComparison.Ordinal); }
        }

        /// <summary>
        /// Index 0–2 map to earned flags. Any other index needs the charm feature, a live
        /// PlayerData and hasNeedolin together.
        /// </summary>
        internal bool Unlocked
        {
            get
            {
                switch (Index)
                {
                    case 0: return WeaverProgression.AirSpinEarned;
                    case 1: return WeaverProgression.BlinkEarned;
                    case 2: return WeaverProgression.BackstepEarned;
                    default: return WeaverFeatures.NeedolinCharm && PlayerData.instance != null && PlayerData.instance.hasNeedolin;
                }
            }
        }

        /// <summary>
        /// The text arrays are indexed directly by Index, in the same order as IconNames.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                string[] chinese = { "空圆斩", "织影闪", "游丝步", "苍白诀" };
                string[] english = { "Air Spin", "Silken Blink", "Backstep", "Pale Melody" };
                return (Chinese ? chinese : english)[Index];
            }
        }

        public override string Description
        {
            get
            {
                string[] chinese =
                {
                    "于空中回旋针刃，划出一轮银白的锋芒。",
                    "循着丝线穿过短暂的间隙，身影转瞬即逝。",
                    "收针退身，让袭来的锋芒落在空处。",
                    "拨响异样的丝弦，让徘徊的生灵驻足倾听。"
                };
                string[] english =
                {
                    "Turn the needle in midair, tracing a silver arc.",
                    "Follow silk through a fleeting opening, leaving only a passing shadow.",
                    "Draw back the needle and step clear of an approaching blade.",
                    "Sound unfamiliar strings, bidding wandering creatures pause and listen."
                };
                // Locked abilities get the "not yet learned" line appended after the base text.
                string result = (Chinese ? chinese : english)[Index];
                if (!Unlocked)
                    result += Chinese ? "\n\n尚未习得。" : "\n\nNot yet learned.";
                // The Pale Melody hint is added whenever the config entry exists, whether or not
                // the ability is unlocked.
                if (Index == 3 && WeaverCrestPlugin.RecruitmentNeedolinShortcut != null)
                    result += (Chinese ? "\n\n长按 " : "\n\nHold ") + WeaverCrestPlugin.RecruitmentNeedolinShortcut.Value;
                return result;
            }
        }

        /// <summary>
        /// Called from the arc's LateUpdate only while the arc is visible, which also guarantees
        /// Arc.Manager is not null here. The tint is reapplied every frame, with the same grey used
        /// by the display patch.
        /// </summary>
        internal void Refresh()
        {
            bool unlocked = Unlocked;
            Fade.BaseColor = unlocked ? Color.white : new Color(0.32f, 0.32f, 0.32f, 1.0f);
            // Refresh the selected display when the unlock state changes, so
            // a newly learned ability shows its prompt at once.
            if (!initialised || previousUnlocked != unlocked)
            {
                initialised = true;
                previousUnlocked = unlocked;
                // UpdateDisplay re-runs SetDisplay, whose postfix redraws this marker's icon tint
                // and text.
                if (Arc.Manager.CurrentSelected == this) UpdateDisplay();
            }
        }

        public override InventoryItemSelectable GetNextSelectable(InventoryItemManager.SelectionDirection direction)
        {
            // When the row is hidden, every direction leads back to a slot, so the cursor cannot
            // stay on a hidden marker.
            if (!Arc.Visible) return Arc.NearestSlot(Index);
            switch (direction)
            {
                case InventoryItemManager.SelectionDirection.Left:
                    // Left from index 0 and Right from the last marker fall back to a slot. In the
                    // three-marker layout, Right from index 2 checks 3 < 3, which is false, so it
                    // goes to the nearest slot.
                    return Index > 0 ? (InventoryItemSelectable)Arc.Markers[Index - 1] : Arc.NearestSlot(Index);
                case InventoryItemManager.SelectionDirection.Right:
                    return Index + 1 < Arc.Markers.Count ? (InventoryItemSelectable)Arc.Markers[Index + 1] : Arc.NearestSlot(Index);
                case InventoryItemManager.SelectionDirection.Down:
                    return Arc.NearestSlot(Index);
                default:
                    // Up, and any other direction, keeps the cursor on this marker.
                    return this;
            }
        }

        /// <summary>
        /// Accepts the press and does nothing else.
        /// </summary>
        public override bool Submit()
        {
            return true;
        }

        /// <summary>
        /// Pops the game's collectable-style message with the ability icon and logs it. Indices
        /// outside 0–3 return silently.
        /// </summary>
        internal static void ShowLearnedPrompt(int index)
        {
            if (index < 0 || index > 3) return;
            string[] chinese = { "习得 空圆斩：空中攻击", "习得 织影闪：按住上和下，再冲刺", "习得 游丝步：下＋冲刺", "习得 苍白诀" };
            string[] english = { "Learned Air Spin: attack in midair", "Learned Silken Blink: hold Up and Down, then dash", "Learned Backstep: Down + Dash", "Learned Pale Melody" };
            UIMsgDisplay display = new UIMsgDisplay();
            display.Name = (Chinese ? chinese : english)[index];
            if (index == 3 && WeaverCrestPlugin.RecruitmentNeedolinShortcut != null)
                display.Name += (Chinese ? "：长按 " : ": hold ") + WeaverCrestPlugin.RecruitmentNeedolinShortcut.Value;
            display.Icon = LoadIcon(index);
            display.IconScale = 1.0f;
            CollectableUIMsg.Spawn(display);
            WeaverCrestPlugin.ModLog.LogInfo("Ability learned prompt: " + display.Name);
        }

        /// <summary>
        /// The first successful call per index decodes the embedded PNG; later calls return the
        /// cached sprite. A missing resource or a failed decode returns null without caching, so
        /// the next call tries again. The index must be 0–3.
        /// </summary>
        internal static Sprite LoadIcon(int index)
        {
            if (Icons[index] != null) return Icons[index];
            string resource = "WeaverCrest.Assets.Icons.CrestAbilities." + IconNames[index] + ".png";
            using (Stream stream = typeof(WeaverAbilityMarker).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) return null;
                byte[] bytes;
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }
                // The 2×2 size is only a start; LoadImage resizes the texture to the PNG. Mipmaps
                // are on, and Apply(true) rebuilds them after the filter change.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!texture.LoadImage(bytes)) return null;
                texture.filterMode = FilterMode.Trilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // Keeps the cached texture from being freed by unused-asset unloads while the
                // sprite still uses it.
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                texture.Apply(true);
                // The sprite is cut to the opaque area, and pixels per unit is the crop's longer
                // side divided by 1.2. For example, a 240×180 crop gives 200 pixels per unit.
                Rect bounds = ArtBounds(texture);
                // The cropped artwork spans 1.2 units on its longer side.
                Sprite result = Sprite.Create(texture, bounds, new Vector2(0.5f, 0.5f), Mathf.Max(bounds.width, bounds.height) / 1.2f);
                result.name = "WeaverAbility_" + IconNames[index];
                result.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Icons[index] = result;
                return result;
            }
        }

        /// <summary>
        /// Finds the box around every pixel with alpha 128 or more, then pads it by 4 pixels
        /// clamped to the texture. For example, art spanning x 10–89 in a 100-pixel-wide texture
        /// gives left 6, right 93 and width 88.
        /// </summary>
        private static Rect ArtBounds(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            int left = texture.width, right = -1, bottom = texture.height, top = -1;
            for (int y = 0; y < texture.height; y++)
            for (int x = 0; x < texture.width; x++)
            {
                // GetPixels32 is row-major from the bottom row, so y * width + x addresses pixel
                // (x, y).
                if (pixels[y * texture.width + x].a < 128) continue;
                left = Mathf.Min(left, x); right = Mathf.Max(right, x);
                bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y);
            }
            // right stays below left only when no pixel passed the alpha test; a fully transparent
            // image then uses the whole texture.
            if (right < left) return new Rect(0, 0, texture.width, texture.height);
            left = Mathf.Max(0, left - 4); bottom = Mathf.Max(0, bottom - 4);
            right = Mathf.Min(texture.width - 1, right + 4);
            top = Mathf.Min(texture.height - 1, top + 4);
            return new Rect(left, bottom, right - left + 1, top - bottom + 1);
        }
    }

    // Attach the ability arc to the Codex crest whenever it is set up.
    [HarmonyPatch(typeof(InventoryToolCrest), "Setup")]
    internal static class WeaverAbilityArcSetupPatch
    {
        /// <summary>
        /// Reuses an existing arc component so repeated Setup calls do not stack arcs on one crest.
        /// </summary>
        private static void Postfix(InventoryToolCrest __instance)
        {
            if (__instance.CrestData == null || __instance.CrestData.name != "Weaver_Codex") return;
            WeaverAbilityArc arc = __instance.GetComponent<WeaverAbilityArc>();
            if (arc == null) arc = __instance.gameObject.AddComponent<WeaverAbilityArc>();
            arc.Setup(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryToolCrestSlot), "GetNextSelectable")]
    internal static class WeaverAbilityArcNavigationPatch
    {
        /// <summary>
        /// Only Up from slots 1 and 3 is redirected, and only while the arc is visible; every other
        /// case runs the original method.
        /// </summary>
        private static bool Prefix(InventoryToolCrestSlot __instance, InventoryItemManager.SelectionDirection direction, ref InventoryItemSelectable __result)
        {
            if (direction != InventoryItemManager.SelectionDirection.Up || __instance.Crest == null ||
                (__instance.SlotIndex != 1 && __instance.SlotIndex != 3)) return true;
            WeaverAbilityArc arc = __instance.Crest.GetComponent<WeaverAbilityArc>();
            if (arc == null || !arc.Visible) return true;
            __result = arc.Above(__instance);
            // Returning false skips the original and uses the marker. If Above finds none, the
            // original result is used instead.
            return __result == null;
        }
    }

    // Show the selected ability's icon and its input prompt in the tool display.
    [HarmonyPatch(typeof(InventoryItemToolManager), "SetDisplay", new Type[] { typeof(InventoryItemSelectable) })]
    internal static class WeaverAbilityDisplayPatch
    {
        // Private fields of the tool manager, looked up once through reflection.
        private static readonly System.Reflection.FieldInfo IconField =
            AccessTools.Field(typeof(InventoryItemToolManager), "displayIcon");
        private static readonly System.Reflection.FieldInfo ComboField =
            AccessTools.Field(typeof(InventoryItemToolManager), "comboButtonPromptDisplay");

        // Runs after the manager has filled its display, so it overrides the icon and prompt only
        // when a marker is selected.
        private static void Postfix(InventoryItemToolManager __instance, InventoryItemSelectable selectable)
        {
            if (!(selectable is WeaverAbilityMarker marker)) return;
            SpriteRenderer icon = IconField.GetValue(__instance) as SpriteRenderer;
            if (icon != null)
            {
                icon.gameObject.SetActive(true);
                icon.sprite = marker.Icon;
                icon.color = marker.Unlocked ? Color.white : new Color(0.32f, 0.32f, 0.32f, 1.0f);
            }

            // Pale Melody has no button prompt.
            if (!(ComboField.GetValue(__instance) is InventoryItemComboButtonPromptDisplay prompt) ||
                marker.Index == 3) return;
            // Keys for the prompt text: 0 Air Spin, 1 Silken Blink, 2 Backstep. Index 3 has
            // already returned above.
            string prefix = marker.Index == 0 ? "ABILITY_AIR_USE" : marker.Index == 1 ? "ABILITY_BLINK_USE" : "ABILITY_BACKSTEP_USE";
            // Air Spin shows Attack with no direction, Silken Blink shows Dash with Up, and
            // Backstep shows Dash with Down.
            prompt.Show(new InventoryItemComboButtonPromptDisplay.Display
            {
                ActionButton = marker.Index == 0 ? GlobalEnums.HeroActionButton.ATTACK : GlobalEnums.HeroActionButton.DASH,
                DirectionModifier = marker.Index == 2 ? AttackToolBinding.Down :
                    (marker.Index == 1 ? AttackToolBinding.Up : AttackToolBinding.Neutral),
                PromptText = new LocalisedString("WeaverCrest", prefix),
                ShowHold = false
            });
            // Silken Blink needs both Up and Down, so lay out a second separator.
            if (marker.Index == 1)
            {
                WeaverBlinkPromptLayout layout = prompt.GetComponent<WeaverBlinkPromptLayout>();
                if (layout == null) layout = prompt.gameObject.AddComponent<WeaverBlinkPromptLayout>();
                // This must come after Show, because Show's prefix patch restores the original
                // layout first.
                layout.ShowBoth(prompt);
            }
        }
    }

    // Lays out Up + Down + action in the combo prompt and can restore the
    // prompt's original layout.
    internal sealed class WeaverBlinkPromptLayout : MonoBehaviour
    {
        /// <summary>
        /// Parts of the prompt, found once through reflection and the "Plus Text" child.
        /// </summary>
        private Transform up, down, action, plus;
        private GameObject secondPlus;
        /// <summary>
        /// Original local positions, recorded once so Restore can put them back.
        /// </summary>
        private Vector3 upPosition, downPosition, actionPosition, plusPosition;
        /// <summary>
        /// Set only after every part was found and the second plus was cloned. Until then Restore
        /// does nothing and ShowBoth tries the lookup again.
        /// </summary>
        private bool ready;

        internal void ShowBoth(InventoryItemComboButtonPromptDisplay prompt)
        {
            if (!ready)
            {
                GameObject upObject = AccessTools.Field(typeof(InventoryItemComboButtonPromptDisplay), "modifierUp").GetValue(prompt) as GameObject;
                GameObject downObject = AccessTools.Field(typeof(InventoryItemComboButtonPromptDisplay), "modifierDown").GetValue(prompt) as GameObject;
                ActionButtonIcon actionIcon = AccessTools.Field(typeof(InventoryItemComboButtonPromptDisplay), "actionButtonWithModifier").GetValue(prompt) as ActionButtonIcon;
                if (upObject == null || downObject == null || actionIcon == null) return;
                up = upObject.transform; down = downObject.transform; action = actionIcon.transform;
                plus = up.parent.Find("Plus Text");
                if (plus == null) return;
                upPosition = up.localPosition; downPosition = down.localPosition;
                actionPosition = action.localPosition; plusPosition = plus.localPosition;
                // The extra plus is cloned from the existing one only once and afterwards just
                // shown or hidden.
                secondPlus = Instantiate(plus.gameObject, plus.parent, false);
                secondPlus.name = "Weaver Blink Second Plus";
                ready = true;
            }
            up.gameObject.SetActive(true); down.gameObject.SetActive(true);
            // The gap is the original plus-to-action distance, but at least 0.70. For example,
            // plus at x 0.4 and action at 1.3 give 0.9, placing Up −1.8, plus −0.9, Down 0, plus
            // 0.9 and action 1.8.
            float spacing = Mathf.Max(0.70f, actionPosition.x - plusPosition.x);
            up.localPosition = new Vector3(-2.0f * spacing, upPosition.y, upPosition.z);
            down.localPosition = new Vector3(0.0f, downPosition.y, downPosition.z);
            action.localPosition = new Vector3(2.0f * spacing, actionPosition.y, actionPosition.z);
            plus.localPosition = new Vector3(-spacing, plusPosition.y, plusPosition.z);
            secondPlus.transform.localPosition = new Vector3(spacing, plusPosition.y, plusPosition.z);
            secondPlus.SetActive(true);
        }

        /// <summary>
        /// Puts back only the four recorded positions and hides the cloned plus; the up and down
        /// objects' active state is left as is.
        /// </summary>
        internal void Restore()
        {
            if (!ready) return;
            up.localPosition = upPosition; down.localPosition = downPosition;
            action.localPosition = actionPosition; plus.localPosition = plusPosition;
            secondPlus.SetActive(false);
        }
    }

    // Restore the prompt's original layout before it is shown again or hidden.
    [HarmonyPatch(typeof(InventoryItemComboButtonPromptDisplay), "Show")]
    internal static class WeaverBlinkPromptRestoreShowPatch
    {
        /// <summary>
        /// Running before Show lets the normal prompt start from the original layout; the display
        /// patch then applies the Blink layout again.
        /// </summary>
        private static void Prefix(InventoryItemComboButtonPromptDisplay __instance)
        {
            WeaverBlinkPromptLayout layout = __instance.GetComponent<WeaverBlinkPromptLayout>();
            if (layout != null) layout.Restore();
        }
    }

    [HarmonyPatch(typeof(InventoryItemComboButtonPromptDisplay), "Hide")]
    internal static class WeaverBlinkPromptRestoreHidePatch
    {
        /// <summary>
        /// Restoring on Hide keeps the next prompt from inheriting the Blink layout.
        /// </summary>
        private static void Prefix(InventoryItemComboButtonPromptDisplay __instance)
        {
            WeaverBlinkPromptLayout layout = __instance.GetComponent<WeaverBlinkPromptLayout>();
            if (layout != null) layout.Restore();
        }
    }
}
