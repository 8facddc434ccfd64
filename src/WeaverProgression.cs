/*
 * Decides whether each Weaver ability is earned, from mod-owned tool-data keys in PlayerData
 * backed by native progression flags. A first learning is stored only during gameplay, and it
 * queues a prompt that TickLearnedPrompts shows once the hero can act. Queued prompts and the Pale
 * Melody watch are tied to the PlayerData instance they were recorded for and are dropped when
 * that instance changes. SyncTool reveals or hides a tool's save entry from an earned flag. The
 * Threading Needle has its own found key, and WeaverThreadNeedlePickup places a collectable in its
 * scene while it is wanted.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.SceneManagement;
using System.Reflection;
using BepInEx.Configuration;
using TeamCherry.Localization;
using UnityEngine;

namespace WeaverCrestMod
{
    // Gameplay earning is stored under mod-owned keys. PlayerData.hasDoubleJump,
    // hasDash, defeatedFirstWeaver and defeatedLaceTower remain global progression
    // written by the game and other mods.
    internal static class WeaverProgression
    {
        /// <summary>
        /// The PlayerData the queued prompts belong to, compared by reference, so prompts queued
        /// for one loaded save are never shown in another.
        /// </summary>
        private static PlayerData pendingPromptsOwner;
        /// <summary>
        /// Together with paleMelodyKnown, holds the last hasNeedolin value seen and the PlayerData
        /// it came from, so that a false-to-true change within one instance can be detected.
        /// </summary>
        private static PlayerData paleMelodyOwner;
        private static bool paleMelodyKnown;
        private static PlayerData Data { get { return PlayerData.instance; } }

        /// <summary>
        /// These getters have side effects: reading one during gameplay can store the learned key
        /// and queue a prompt through Earned.
        /// </summary>
        internal static bool BlinkEarned
        {
            get
            {
                return Earned(
                    "Blink", "defeatedFirstWeaver",
                    Data != null && Data.defeatedFirstWeaver);
            }
        }

        internal static bool AirSpinEarned
        {
            get
            {
                return Earned(
                    "AirSpin", "hasDoubleJump", Data != null && Data.hasDoubleJump);
            }
        }

        internal static bool BackstepEarned
        {
            get
            {
                return Earned(
                    "Backstep", "hasDash", Data != null && Data.hasDash);
            }
        }

        internal static bool SilkWaltzEarned
        {
            get
            {
                return Earned(
                    "SilkWaltz", "defeatedLaceTower",
                    Data != null && Data.defeatedLaceTower);
            }
        }

        /// <summary>
        /// Earned's index lookup has no entry for PhantomDive or SilkWaltz, so learning either
        /// stores the key but queues no prompt.
        /// </summary>
        internal static bool PhantomDiveEarned
        {
            get
            {
                return Earned(
                    "PhantomDive", "defeatedPhantom",
                    Data != null && Data.defeatedPhantom);
            }
        }

        /// <summary>
        /// A stored learned key wins at once; otherwise the native flag counts only if
        /// WeaverBossRefight.OriginalProgress accepts it. Example: defeatedFirstWeaver is true and
        /// OriginalProgress accepts it during gameplay, so "Weaver_Learned_Blink" is saved as
        /// unlocked and hidden, prompt 1 is queued and true is returned. Later reads return true
        /// from the key alone. Outside gameplay it returns true but stores nothing, so the prompt
        /// waits for a gameplay read.
        /// </summary>
        private static bool Earned(string ability, string nativeField, bool nativeValue)
        {
            var data = Data;
            if (data == null) return false;
            string key = "Weaver_Learned_" + ability;
            var tutorialState = data.GetToolData(key);
            if (tutorialState.IsUnlocked) return true;

            bool fresh = WeaverBossRefight.OriginalProgress(
                nativeField, nativeValue);
            if (!fresh) return false;
            if (InGameplay)
            {
                tutorialState.IsUnlocked = true;
                tutorialState.IsHidden = true;
                data.SetToolData(key, tutorialState);
                QueueLearnedPrompt(AbilityIndex(ability));
            }
            return true;
        }

        /// <summary>
        /// Maps an ability to the prompt index given to WeaverAbilityMarker.ShowLearnedPrompt; Pale
        /// Melody uses 3 directly, and -1 means no prompt.
        /// </summary>
        private static int AbilityIndex(string ability)
        {
            switch (ability)
            {
                case "AirSpin": return 0;
                case "Blink": return 1;
                case "Backstep": return 2;
                default: return -1;
            }
        }

        private static void QueueLearnedPrompt(int index)
        {
            if (index < 0) return;
            // A new PlayerData instance discards prompts queued for the previous one before this
            // one is added.
            if (!ReferenceEquals(pendingPromptsOwner, Data))
            {
                PendingPrompts.Clear();
                pendingPromptsOwner = Data;
            }
            // Duplicates are ignored, so each index is shown at most once per flush.
            if (!PendingPrompts.Contains(index)) PendingPrompts.Add(index);
        }

        /// <summary>
        /// Reads the gates, checks for a new Pale Melody, then shows and clears the queue. The
        /// queue is flushed only when in gameplay and the hero has control, accepts input and the
        /// game is unpaused; otherwise it waits for a later call.
        /// </summary>
        internal static void TickLearnedPrompts()
        {
            var data = Data;
            if (data == null) return;

            // Observe the gates even when capability is disabled, so a boss refight
            // cannot be announced as a first learning later.
            bool _observeAirSpin = AirSpinEarned;
            bool _observeBlink = BlinkEarned;
            bool _observeBackstep = BackstepEarned;

            if (WeaverFeatures.NeedolinCharm)
            {
                bool paleMelody = data.hasNeedolin;
                // Only a false-to-true change on the same PlayerData prompts. The first read of a
                // new instance just records its value, so loading a save that already has the
                // needolin shows nothing.
                if (ReferenceEquals(paleMelodyOwner, data) &&
                    paleMelody && !paleMelodyKnown && InGameplay)
                    QueueLearnedPrompt(3);
                paleMelodyOwner = data;
                paleMelodyKnown = paleMelody;
            }

            if (PendingPrompts.Count == 0) return;
            // Prompts queued under a different PlayerData are dropped unshown.
            if (!ReferenceEquals(pendingPromptsOwner, data))
            {
                PendingPrompts.Clear();
                return;
            }
            var hero = HeroController.instance;
            if (!InGameplay || hero == null || hero.controlReqlinquished ||
                !hero.acceptingInput || GameManager.instance.isPaused) return;
            for (int i = 0; i < PendingPrompts.Count; i++)
                WeaverAbilityMarker.ShowLearnedPrompt(PendingPrompts[i]);
            PendingPrompts.Clear();
        }

        // -- Threading Needle: a physical relic, not a boss-earned skill. --
        private const string ThreadNeedleFoundKey = "Weaver_ThreadNeedle_Found";
        internal static bool ThreadNeedleFound
        {
            // Found means the needle's key is unlocked in tool data.
            get { return Data != null && Data.GetToolData(ThreadNeedleFoundKey).IsUnlocked; }
        }
        /// <summary>
        /// Wired to both pickup events; a repeat call rewrites the same unlocked and hidden state.
        /// </summary>
        internal static void MarkThreadNeedleFound()
        {
            if (Data == null) return;
            var state = Data.GetToolData(ThreadNeedleFoundKey);
            state.IsUnlocked = true;
            state.IsHidden = true;
            Data.SetToolData(ThreadNeedleFoundKey, state);
        }

        /// <summary>
        /// Every write in Earned and every reveal in SyncTool is gated on this: a loaded
        /// PlayerData, hero and GameManager in a gameplay scene that is not mid-transition.
        /// </summary>
        internal static bool InGameplay
        {
            get
            {
                return Data != null && HeroController.instance != null &&
                       GameManager.instance != null &&
                       GameManager.instance.IsGameplayScene() &&
                       !GameManager.instance.IsInSceneTransition;
            }
        }

        internal static void ClearTemplateUnlockTest(ToolItem tool)
        {
            if (tool != null && UnlockTestField != null)
                UnlockTestField.SetValue(tool, new PlayerDataTest());
        }

        /// <summary>
        /// When earned: it returns if the tool is already unlocked and shown, otherwise it unlocks
        /// it silently during gameplay and stores AmountLeft 0. When unearned: it forces the saved
        /// state to locked and hidden, then calls PurgeFromSave. Example: saved unlocked=true,
        /// hidden=false, earned=false becomes unlocked=false, hidden=true and is purged. Only the
        /// unearned path reaches the purge.
        /// </summary>
        internal static void SyncTool(ToolItem tool, bool earned)
        {
            if (tool == null || Data == null) return;
            var state = Data.GetToolData(tool.name);
            if (earned)
            {
                if (state.IsUnlocked && !state.IsHidden) return;   // already shown normally
                // Gameplay gate: never reveal off a title screen.
                if (!InGameplay) return;
                tool.Unlock(null, ToolItem.PopupFlags.Silent);
                // Read again after Unlock so the write-back carries what Unlock stored, not the
                // copy read above.
                var revealed = Data.GetToolData(tool.name);
                revealed.AmountLeft = 0;
                Data.SetToolData(tool.name, revealed);
                WeaverCrestPlugin.ModLog.LogInfo("Unlocked '" + tool.name + "'.");
                return;
            }
            else
            {
                // If stale save data still says visible, force the native save
                // fields to the hidden state.
                if (state.IsUnlocked || !state.IsHidden)
                {
                    state.IsUnlocked = false;
                    state.IsHidden = true;
                    Data.SetToolData(tool.name, state);
                }
            }
            WeaverFeatures.PurgeFromSave(tool.name);
        }

        /// <summary>
        /// Null if the field is not found, in which case ClearTemplateUnlockTest does nothing.
        /// </summary>
        private static readonly FieldInfo UnlockTestField =
            typeof(ToolItem).GetField(
                "alternateUnlockedTest",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );
        private static readonly List<int> PendingPrompts = new List<int>();
    }

    // -- The Threading Needle: a pickup placed in Peak_10 until it is found. --
    internal sealed class WeaverThreadNeedlePickup : MonoBehaviour
    {
        internal const string SceneName = "Peak_10";

        // Override with "Thread Needle/PickupPosition" as x,y.
        private static readonly Vector2 WorkbenchProbe = new Vector2(14.9f, 37f);
        private CollectableItemPickup pickup;
        /// <summary>
        /// The scene the current pickup was placed for; a change of scene makes Update spawn again.
        /// </summary>
        private string spawnedScene;

        /// <summary>
        /// When the pickup is not wanted, it is removed only on leaving the scene or once the
        /// needle is found. A brief loss of InGameplay, as during a transition, keeps the existing
        /// pickup.
        /// </summary>
        private void Update()
        {
            var tool = WeaverThreadNeedle.Tool;
            var scene = UnityEngine.SceneManagement.SceneManager
                .GetActiveScene();
            bool wanted = tool != null && scene.name == SceneName &&
                WeaverProgression.InGameplay &&
                !WeaverProgression.ThreadNeedleFound;
            if (!wanted)
            {
                if (pickup != null && (scene.name != SceneName ||
                    WeaverProgression.ThreadNeedleFound)) Despawn();
                return;
            }
            if (pickup == null || spawnedScene != scene.name)
                Spawn(tool, scene.name);
        }

        private void Spawn(ToolItem tool, string scene)
        {
            Despawn();      // drop a stale injection before re-deciding
            var prefab = GlobalSettings.Gameplay.CollectableItemPickupPrefab;
            if (prefab == null || !TryFindSpot(out var spot))
            {
                spawnedScene = scene;   // do not retry every frame
                return;
            }
            pickup = UnityEngine.Object.Instantiate(
                prefab, new Vector3(spot.x, spot.y, 0f), Quaternion.identity);
            pickup.name = "Weaver Threading Needle Pickup";
            // Both events mark the needle found; the mark is idempotent, so firing both is
            // harmless.
            pickup.SetItem(tool, false);
            pickup.OnPickup.AddListener(WeaverProgression.MarkThreadNeedleFound);
            pickup.OnPickedUp.AddListener(WeaverProgression.MarkThreadNeedleFound);
            spawnedScene = scene;
            WeaverCrestPlugin.ModLog.LogInfo(
                "Threading Needle pickup placed in " + scene + " at (" +
                spot.x.ToString("0.0") + ", " + spot.y.ToString("0.0") + ").");
        }

        private void Despawn()
        {
            // A pickup for a needle already found is not destroyed; only the reference is dropped.
            if (pickup != null && !WeaverProgression.ThreadNeedleFound)
                UnityEngine.Object.Destroy(pickup.gameObject);
            pickup = null;
            spawnedScene = null;
        }

        /// <summary>
        /// A configured "x,y" is parsed in invariant culture, so "12.5, 40" gives (12.5, 40).
        /// Anything else falls back to a ray cast 20 units down from the probe against the
        /// environment layer, placed 0.6 above the hit. Example: a floor hit at y=30 gives (14.9,
        /// 30.6).
        /// </summary>
        private static bool TryFindSpot(out Vector2 spot)
        {
            spot = Vector2.zero;
            string configured = WeaverCrestPlugin.ThreadNeedlePickupPosition != null
                ? WeaverCrestPlugin.ThreadNeedlePickupPosition.Value : "";
            if (!string.IsNullOrEmpty(configured))
            {
                var parts = configured.Split(',');
                if (parts.Length == 2 &&
                    float.TryParse(parts[0].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float cx) &&
                    float.TryParse(parts[1].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float cy))
                {
                    spot = new Vector2(cx, cy);
                    return true;
                }
            }
            var hit = Physics2D.Raycast(
                WorkbenchProbe, Vector2.down, 20f, GlideCrestCache.EnvironmentLayerMask);
            if (hit.collider == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Threading Needle: no floor under the workbench in " +
                    "Peak_10; set Thread Needle/PickupPosition.");
                return false;
            }
            spot = hit.point + Vector2.up * 0.6f;
            return true;
        }
    }
}
