/*
 * Turns a configurable keyboard shortcut into a recruitment Needolin performance for the Weaver
 * crest, plus recall, weave and favourite-toggle commands. A MonoBehaviour loads a looping audio
 * clip from disk, polls input every frame and adds the shortcut as a key binding on the game's
 * DreamNail action. Harmony patches then swap the native Needolin loop for that clip, follow the
 * native Needolin starting and stopping, cancel on hero damage, block stop actions aimed at the
 * clip and mute inventory input while the shortcut is in use. Static state ties these together: a
 * performance generation counter, a snapshot of the enemies alive when a session began, and
 * per-object spawn and pool counters that let later respawns be told apart from the snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using InControl;
using UnityEngine;
using UnityEngine.Networking;

namespace WeaverCrestMod
{
    /// <summary>
    /// Holding the recruitment shortcut while the native Needolin plays starts an independent
    /// recruitment music loop and marks the enemies present at that moment as eligible for
    /// recruitment. The same shortcut combined with a direction issues recall and weave commands.
    /// </summary>
    internal sealed class WeaverRecruitmentPerformance : MonoBehaviour
    {
        /// <summary>
        /// Resolved against the folder holding the plugin assembly, with forward slashes converted
        /// to the platform separator.
        /// </summary>
        private const string RecruitmentClipRelativePath = "Assets/Audio/Needolin/recruitment_needolin.ogg";

        /// <summary>
        /// Singleton host. The static entry points called from patches use it to reach instance
        /// state and to start coroutines.
        /// </summary>
        private static WeaverRecruitmentPerformance instance;
        /// <summary>
        /// Stays null until the asynchronous load succeeds. Most of the feature checks it, so
        /// nothing binds or plays before the file is ready.
        /// </summary>
        private static AudioClip recruitmentClip;
        /// <summary>
        /// The native Needolin AudioSource that was given the recruitment clip. It is cleared when
        /// the performance stops or is cancelled.
        /// </summary>
        private static AudioSource recruitmentAudioSource;
        /// <summary>
        /// Set by a fresh shortcut press and consumed when the custom loop starts, so the next
        /// native Needolin start is taken over even if the key was released in between.
        /// </summary>
        private static bool specialInputArmed;
        /// <summary>
        /// True from the native Needolin starting under the shortcut until it stops, or until hero
        /// damage cancels it.
        /// </summary>
        private static bool specialPerformanceActive;
        /// <summary>
        /// True while the current input session is open, meaning the shortcut press that began it
        /// has not been released.
        /// </summary>
        private static bool performanceInputHeld;
        /// <summary>
        /// Tells whether EligibleTargets holds a snapshot for the current session. An empty
        /// dictionary with this flag set still counts as a captured snapshot.
        /// </summary>
        private static bool performanceEligibilityCaptured;
        /// <summary>
        /// Incremented by each new input session and by each damage cancel. Work that recorded an
        /// older value is rejected by the eligibility checks.
        /// </summary>
        private static int performanceGeneration;
        /// <summary>
        /// The hero action set that currently carries installedBinding. It is compared by reference
        /// to detect that the game replaced its input actions.
        /// </summary>
        private HeroActions boundActions;
        private BindingSource installedBinding;
        /// <summary>
        /// False when an identical binding already existed on DreamNail. In that case teardown
        /// leaves the binding in place instead of removing something this class did not add.
        /// </summary>
        private bool ownsInstalledBinding;
        private KeyboardShortcut installedShortcut;
        /// <summary>
        /// Unscaled time of the next periodic binding check, so rebinding still runs while the game
        /// is paused or time-scaled.
        /// </summary>
        private float nextBindingCheck;
        private bool bindingDirty = true;
        /// <summary>
        /// A change of direction state marks the binding dirty, because the DreamNail binding must
        /// be dropped while a direction is held so that recall and weave presses do not also
        /// trigger it.
        /// </summary>
        private bool lastDirectionHeld;
        /// <summary>
        /// Keyed by GameObject instance ID. It counts pool spawns, pool recycles and enemy
        /// activations; a missing key reads as generation 0.
        /// </summary>
        private static readonly Dictionary<int, int> SpawnGenerations = new Dictionary<int, int>();
        /// <summary>
        /// Counts only pool spawns and recycles. Enemy activation leaves it unchanged, so a pending
        /// recruitment survives re-activation but not a pool reuse.
        /// </summary>
        private static readonly Dictionary<int, int> PoolGenerations = new Dictionary<int, int>();
        /// <summary>
        /// Maps a HealthManager instance ID to the spawn generation its GameObject had when the
        /// snapshot was taken.
        /// </summary>
        private static readonly Dictionary<int, int> EligibleTargets = new Dictionary<int, int>();

        internal static bool IsActive => specialPerformanceActive;
        internal static int CurrentPerformanceGeneration => performanceGeneration;

        /// <summary>
        /// Does nothing for a null host, when an instance already exists, or when the Needolin
        /// charm feature is off. Awake then completes setup.
        /// </summary>
        internal static void Initialise(GameObject host)
        {
            if (host == null || instance != null)
            {
                return;
            }
            if (!WeaverFeatures.NeedolinCharm)
                return;
            instance = host.AddComponent<WeaverRecruitmentPerformance>();
        }

        private void Awake()
        {
            // A second component destroys itself so that only one performance controller drives
            // the shared static state.
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;
            if (WeaverCrestPlugin.RecruitmentNeedolinShortcut != null)
            {
                WeaverCrestPlugin.RecruitmentNeedolinShortcut.SettingChanged += OnShortcutSettingChanged;
            }
            // The clip loads asynchronously. Update stays in its no-clip paths until
            // recruitmentClip is assigned.
            StartCoroutine(LoadRecruitmentClip());
        }

        private IEnumerator LoadRecruitmentClip()
        {
            string baseDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = System.IO.Path.Combine(
                baseDirectory,
                RecruitmentClipRelativePath.Replace('/', System.IO.Path.DirectorySeparatorChar));
            if (!System.IO.File.Exists(path))
            {
                WeaverCrestPlugin.ModLog.LogError(
                    $"Recruitment Needolin audio is missing: {path}");
                yield break;
            }

            string uri = new Uri(path).AbsoluteUri;
            using (var request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
            {
                if (request.downloadHandler is DownloadHandlerAudioClip clipHandler)
                {
                    // Streaming decodes the clip while it plays instead of loading the whole file
                    // into memory first.
                    clipHandler.streamAudio = true;
                }
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.ProtocolError ||
                    request.result == UnityWebRequest.Result.DataProcessingError)
                {
                    WeaverCrestPlugin.ModLog.LogError(
                        $"Recruitment Needolin audio failed to load: {request.error}");
                    yield break;
                }

                // GetContent may return null without a request error, which the check below
                // handles.
                recruitmentClip = DownloadHandlerAudioClip.GetContent(request);
            }
            if (recruitmentClip == null)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Recruitment Needolin audio loader returned no AudioClip.");
                yield break;
            }
            recruitmentClip.name = "Weaver Recruitment Needolin (37.5s start)";
            // Forces a binding refresh on the next Update, because binding is only installed once
            // the clip exists.
            bindingDirty = true;
            WeaverCrestPlugin.ModLog.LogInfo(
                $"Recruitment Needolin audio ready: '{recruitmentClip.name}' (duration={recruitmentClip.length:0.00}s).");
        }

        /// <summary>
        /// Lets static code outside this component run coroutines on the host. It returns null when
        /// no instance exists, so callers must tolerate a coroutine that never started.
        /// </summary>
        internal static Coroutine Run(IEnumerator routine)
        {
            return instance != null ? instance.StartCoroutine(routine) : null;
        }

        private void Update()
        {
            // Branch order matters: a favourite toggle takes the press first, then direction
            // commands, and only otherwise does the press arm a performance, so one press triggers
            // at most one of these.
            var shortcut = GetShortcut();
            bool weaverEquipped = WeaverCombat.IsWeaverEquipped();
            ReadDirectionInput(out bool directionUp, out bool directionDown);
            bool directionHeld = directionUp || directionDown;
            if (directionHeld != lastDirectionHeld)
            {
                lastDirectionHeld = directionHeld;
                bindingDirty = true;
            }
            if (weaverEquipped && shortcut.IsDown() && WeaverWovenAllies.TryToggleSelectedFavourite())
            {
                // Toggling the selected favourite consumes this shortcut press.
            }
            else if (weaverEquipped && directionHeld && !specialPerformanceActive && IsCommandKeyDown(shortcut))
            {
                if (directionUp)
                {
                    WeaverRecruitCommands.TryRecall();
                }
                else
                {
                    WeaverRecruitCommands.TryWeaveFavourite();
                }
            }
            else if (weaverEquipped && recruitmentClip != null && shortcut.IsDown())
            {
                specialInputArmed = true;
                BeginPerformanceInputSession();
            }
            // Releasing the shortcut ends the input session. The snapshot is kept while a
            // performance is still active, so eligibility holds until the native Needolin stops.
            if (!shortcut.IsPressed())
            {
                performanceInputHeld = false;
                if (!specialPerformanceActive)
                {
                    specialInputArmed = false;
                    performanceEligibilityCaptured = false;
                    EligibleTargets.Clear();
                }
            }
            // These subsystems are ticked from this component every frame, whether or not the
            // crest is equipped.
            WeaverFsmExecution.SampleBaseline();
            WeaverNeedolinCharm.TickListenRecruitment(Time.deltaTime);
            WeaverNeedolinCharm.TickTransfers();
            WeaverWovenAllies.Tick();
            // Runs at most every 0.5 seconds unless something marked the binding dirty. The
            // binding is wanted only when the crest is equipped, the clip is loaded and no
            // direction is held.
            if (bindingDirty || Time.unscaledTime >= nextBindingCheck)
            {
                nextBindingCheck = Time.unscaledTime + 0.5f;
                RefreshDreamNailBinding(
                    weaverEquipped && recruitmentClip != null && !directionHeld, shortcut);
            }
        }

        /// <summary>
        /// Edge-triggered counterpart of IsCommandKeyHeld. The main key must go down this frame,
        /// and every modifier must be held. Extra pressed keys are not checked.
        /// </summary>
        private static bool IsCommandKeyDown(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !UnityInput.Current.GetKeyDown(shortcut.MainKey))
            {
                return false;
            }
            foreach (var modifier in shortcut.Modifiers)
            {
                if (!UnityInput.Current.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Down is reported only when Up is not held, so holding both counts as up and selects
        /// recall. Both stay false when the game's input handler is not available yet.
        /// </summary>
        private static void ReadDirectionInput(out bool up, out bool down)
        {
            up = false;
            down = false;
            var inputHandler = GameManager.instance != null
                ? GameManager.instance.GetComponent<InputHandler>()
                : null;
            var actions = inputHandler != null ? inputHandler.inputActions : null;
            if (actions == null)
            {
                return;
            }
            up = actions.Up.IsPressed;
            down = actions.Down.IsPressed && !up;
        }

        /// <summary>
        /// A changed shortcut drops any armed press and the open session, and forces a rebind with
        /// the new keys.
        /// </summary>
        private void OnShortcutSettingChanged(object sender, EventArgs e)
        {
            bindingDirty = true;
            specialInputArmed = false;
            performanceInputHeld = false;
        }

        /// <summary>
        /// Keeps at most one extra key binding on the DreamNail action. Any existing binding is
        /// torn down first when the action set changed, binding is no longer wanted, or the
        /// shortcut differs; then a binding is created, reused or added.
        /// </summary>
        private void RefreshDreamNailBinding(
            bool shouldBind, KeyboardShortcut shortcut)
        {
            bindingDirty = false;
            var inputHandler = GameManager.instance != null
                ? GameManager.instance.GetComponent<InputHandler>()
                : null;
            var actions = inputHandler != null ? inputHandler.inputActions : null;
            if (boundActions != null && (!ReferenceEquals(boundActions, actions) ||
                                         !shouldBind ||
                                         !installedShortcut.Equals(shortcut)))
            {
                // Only bindings this class added are removed. A reused pre-existing binding is
                // just forgotten.
                if (installedBinding != null && ownsInstalledBinding)
                {
                    boundActions.DreamNail.RemoveBinding(installedBinding);
                }
                boundActions = null;
                installedBinding = null;
                ownsInstalledBinding = false;
            }

            if (!shouldBind || actions == null || shortcut.MainKey == KeyCode.None)
            {
                return;
            }

            var source = CreateBinding(shortcut);
            if (source == null)
            {
                // The warning is logged once per shortcut value, because installedShortcut is
                // updated even though nothing gets bound.
                if (!installedShortcut.Equals(shortcut))
                {
                    WeaverCrestPlugin.ModLog.LogWarning(
                        $"Recruitment Needolin shortcut '{shortcut}' cannot be represented by the game's keyboard input system.");
                }
                installedShortcut = shortcut;
                return;
            }
            // An equal binding may already be present, for example from the player's own controls
            // or a previous install that survived.
            var existing = actions.DreamNail.FindBinding(source);
            if (existing != null)
            {
                // Ownership carries over only when this class still tracks the same binding from
                // an earlier refresh; a newly found binding is treated as not owned.
                ownsInstalledBinding = boundActions != null && ownsInstalledBinding;
                boundActions = actions;
                installedBinding = existing;
                installedShortcut = shortcut;
                return;
            }
            // If AddBinding refuses, nothing is recorded, and the next dirty or periodic refresh
            // tries again.
            if (actions.DreamNail.AddBinding(source))
            {
                boundActions = actions;
                installedBinding = source;
                ownsInstalledBinding = true;
                installedShortcut = shortcut;
                WeaverCrestPlugin.ModLog.LogInfo(
                    $"Recruitment Needolin shortcut bound to {shortcut}.");
            }
        }

        /// <summary>
        /// Modifiers are added before the main key. Any key that cannot be mapped makes the whole
        /// result null, so a partial combination is never bound.
        /// </summary>
        private static BindingSource CreateBinding(KeyboardShortcut shortcut)
        {
            var keys = new System.Collections.Generic.List<global::InControl.Key>();
            foreach (var modifier in shortcut.Modifiers)
            {
                if (!TryMapKey(modifier, out var inControlModifier))
                {
                    return null;
                }
                keys.Add(inControlModifier);
            }
            if (!TryMapKey(shortcut.MainKey, out var inControlKey))
            {
                return null;
            }
            keys.Add(inControlKey);
            return new global::InControl.KeyBindingSource(keys.ToArray());
        }

        /// <summary>
        /// Translates Unity KeyCode names to InControl Key names. For example, Alpha1 becomes Key1,
        /// Keypad5 becomes Pad5, BackQuote becomes Backquote and Enter becomes Return; other names
        /// are parsed case-insensitively as they stand.
        /// </summary>
        private static bool TryMapKey(KeyCode unityKey, out global::InControl.Key inControlKey)
        {
            string name = unityKey.ToString();
            if (name.StartsWith("Alpha", StringComparison.Ordinal))
            {
                name = "Key" + name.Substring("Alpha".Length);
            }
            else if (name.StartsWith("Keypad", StringComparison.Ordinal))
            {
                name = "Pad" + name.Substring("Keypad".Length);
            }
            else if (name == "BackQuote")
            {
                name = "Backquote";
            }
            else if (name == "Enter")
            {
                name = "Return";
            }
            // A parse that yields Key.None counts as a failure, so an unmappable key never turns
            // into an empty binding.
            return Enum.TryParse(name, true, out inControlKey) &&
                   inControlKey != global::InControl.Key.None;
        }

        private static KeyboardShortcut GetShortcut()
        {
            return WeaverCrestPlugin.RecruitmentNeedolinShortcut == null
                ? new KeyboardShortcut(KeyCode.I)
                : WeaverCrestPlugin.RecruitmentNeedolinShortcut.Value;
        }

        /// <summary>
        /// Lets the inventory patches ignore input while the shortcut is armed, held or performing.
        /// Without this, a shortcut that shares a key with the inventory would open the inventory
        /// as well.
        /// </summary>
        internal static bool ShouldSuppressInventoryInput()
        {
            return recruitmentClip != null && WeaverCombat.IsWeaverEquipped() &&
                   (specialInputArmed || specialPerformanceActive ||
                    IsCommandKeyHeld(GetShortcut()));
        }

        private static bool IsCommandKeyHeld(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !UnityInput.Current.GetKey(shortcut.MainKey))
            {
                return false;
            }
            foreach (var modifier in shortcut.Modifiers)
            {
                if (!UnityInput.Current.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returning true tells the Harmony prefix to skip the native loop action. The action is
        /// only taken over when the clip is loaded, the crest is equipped, and a performance is
        /// active, armed or the shortcut is held.
        /// </summary>
        internal static bool TryStartCustomLoop(StartNeedolinAudioLoop action)
        {
            if (action == null || recruitmentClip == null ||
                !WeaverCombat.IsWeaverEquipped() ||
                (!specialPerformanceActive && !specialInputArmed && !GetShortcut().IsPressed()))
            {
                return false;
            }

            // Resolves the FSM's audio-source object so the same native AudioSource plays the
            // custom clip and keeps its position and mixer routing.
            var sourceObject = FSMUtility.GetSafe(action.AudioSource, action);
            var source = sourceObject != null ? sourceObject.GetComponent<AudioSource>() : null;
            if (source == null)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Recruitment Needolin could not resolve the native Needolin AudioSource.");
                return false;
            }

            // Refresh the eligibility snapshot if this performance has not captured one yet.
            specialInputArmed = false;
            // Opens a new session when none is open, for example when arming came from an earlier
            // press that was already released.
            if (!performanceInputHeld)
            {
                BeginPerformanceInputSession();
            }
            else if (!performanceEligibilityCaptured)
            {
                CapturePerformanceEligibility();
            }
            specialPerformanceActive = true;
            recruitmentAudioSource = source;
            source.volume = 1f;
            source.loop = true;
            bool usingRecruitmentClip =
                source.clip == recruitmentClip && source.isPlaying;
            if (!usingRecruitmentClip)
            {
                // Play the recruitment clip from the start.
                source.clip = recruitmentClip;
                source.time = 0f;
                source.Play();
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Recruitment Needolin performance started with the independent music loop.");
            }
            // The original OnEnter is skipped, so the action must be finished here or the FSM
            // state would not advance.
            action.Finish();
            return true;
        }

        /// <summary>
        /// Called with the native ControlNeedolin state. Starting only counts as a recruitment
        /// performance when armed or when the shortcut is held. Stopping always ends the
        /// performance.
        /// </summary>
        internal static void OnNativeNeedolinControl(bool isPlaying)
        {
            if (isPlaying)
            {
                if (specialInputArmed || GetShortcut().IsPressed())
                {
                    if (!performanceInputHeld)
                    {
                        BeginPerformanceInputSession();
                    }
                    else if (!performanceEligibilityCaptured)
                    {
                        CapturePerformanceEligibility();
                    }
                    specialPerformanceActive = true;
                }
            }
            else
            {
                specialPerformanceActive = false;
                specialInputArmed = false;
                // If the key is still held in the same session, the session and its snapshot
                // survive, so restarting the Needolin without releasing the key keeps the same
                // generation and eligible enemies.
                if (!performanceInputHeld || !GetShortcut().IsPressed())
                {
                    performanceInputHeld = false;
                    performanceEligibilityCaptured = false;
                    EligibleTargets.Clear();
                }
                recruitmentAudioSource = null;
            }
        }


        /// <summary>
        /// Hooked before HeroController.HeroDamaged. It returns early when no performance or
        /// session is open, so ordinary hits cost nothing.
        /// </summary>
        internal static void CancelForAcceptedHeroDamage()
        {
            if (!specialPerformanceActive && !performanceInputHeld)
            {
                return;
            }

            var previousSource = recruitmentAudioSource;
            // Bumping the generation invalidates every recruitment that recorded the old value,
            // including pending ones checked through IsPendingRecruitmentStillEligible.
            performanceGeneration++;
            specialPerformanceActive = false;
            specialInputArmed = false;
            performanceInputHeld = false;
            performanceEligibilityCaptured = false;
            EligibleTargets.Clear();
            recruitmentAudioSource = null;
            // The source is stopped only if it still holds the recruitment clip, so a source that
            // native code has already reassigned keeps playing.
            if (previousSource != null && previousSource.clip == recruitmentClip)
            {
                previousSource.Stop();
                previousSource.volume = 1f;
            }
            if (HeroPerformanceRegion.IsPerforming)
            {
                HeroPerformanceRegion.IsPerforming = false;
            }
            WeaverCrestPlugin.ModLog.LogInfo(
                "Recruitment Needolin cancelled by accepted hero damage; custom music stopped.");
        }

        /// <summary>
        /// True only for the GameObject of the active recruitment source while it still holds the
        /// recruitment clip. The stop-action patches use this to let every other stop run normally.
        /// </summary>
        internal static bool ShouldProtectRecruitmentAudio(GameObject target)
        {
            return specialPerformanceActive && recruitmentAudioSource != null &&
                   target == recruitmentAudioSource.gameObject &&
                   recruitmentAudioSource.clip == recruitmentClip;
        }

        /// <summary>
        /// Bumps both spawn and pool generations, so a pooled object reused after the snapshot no
        /// longer matches its captured spawn generation.
        /// </summary>
        internal static void RecordObjectPoolSpawn(GameObject spawned)
        {
            if (spawned == null)
            {
                return;
            }
            int instanceId = spawned.GetInstanceID();
            SpawnGenerations.TryGetValue(instanceId, out int spawnGeneration);
            SpawnGenerations[instanceId] = spawnGeneration + 1;
            PoolGenerations.TryGetValue(instanceId, out int poolGeneration);
            PoolGenerations[instanceId] = poolGeneration + 1;
        }

        /// <summary>
        /// Only the spawn generation changes. For example, an enemy captured at 0 and then
        /// activated reads 1, so it stops being eligible, while pending recruitments keyed on the
        /// pool generation stay valid.
        /// </summary>
        internal static void RecordEnemyActivation(HealthManager activated)
        {
            if (activated != null)
            {
                int instanceId = activated.gameObject.GetInstanceID();
                SpawnGenerations.TryGetValue(instanceId, out int spawnGeneration);
                SpawnGenerations[instanceId] = spawnGeneration + 1;
            }
        }

        /// <summary>
        /// A recycle is counted the same way as a spawn, so an object returned to the pool and
        /// spawned again moves two generations forward.
        /// </summary>
        internal static void RecordObjectPoolRecycle(GameObject recycled)
        {
            RecordObjectPoolSpawn(recycled);
        }

        internal static bool IsRecruitmentTargetEligible(HealthManager target)
        {
            return IsRecruitmentTargetEligible(target, performanceGeneration);
        }

        /// <summary>
        /// Eligibility requires an active performance with a captured snapshot, a matching
        /// performance generation, and a target whose spawn generation has not changed since the
        /// snapshot.
        /// </summary>
        internal static bool IsRecruitmentTargetEligible(
            HealthManager target, int expectedPerformanceGeneration)
        {
            if (!specialPerformanceActive || !performanceEligibilityCaptured || target == null)
            {
                return false;
            }
            if (expectedPerformanceGeneration != performanceGeneration)
            {
                return false;
            }

            if (!EligibleTargets.TryGetValue(target.GetInstanceID(), out int generation))
            {
                return false;
            }
            return generation == GetSpawnGeneration(target.gameObject);
        }

        /// <summary>
        /// Callers store this value when a recruitment begins and pass it back to
        /// IsPendingRecruitmentStillEligible later. A null target yields 0.
        /// </summary>
        internal static int GetRecruitmentTargetPoolGeneration(HealthManager target)
        {
            return target != null ? GetPoolGeneration(target.gameObject) : 0;
        }

        /// <summary>
        /// Unlike the main check, this does not require the performance to still be active. Only a
        /// damage cancel, a new session or a pool reuse of the target invalidates a pending
        /// recruitment.
        /// </summary>
        internal static bool IsPendingRecruitmentStillEligible(
            HealthManager target,
            int expectedPerformanceGeneration,
            int expectedPoolGeneration)
        {
            return target != null &&
                   expectedPerformanceGeneration == performanceGeneration &&
                   expectedPoolGeneration == GetPoolGeneration(target.gameObject);
        }

        /// <summary>
        /// Order matters: the generation is bumped before the snapshot so the log and later checks
        /// refer to the new session.
        /// </summary>
        private static void BeginPerformanceInputSession()
        {
            performanceInputHeld = true;
            performanceGeneration++;
            CapturePerformanceEligibility();
        }

        private static void CapturePerformanceEligibility()
        {
            EligibleTargets.Clear();
            // FindObjectsOfTypeAll also returns inactive and asset objects. The filters below keep
            // only live, active enemies in a loaded, valid scene.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<HealthManager>())
            {
                if (candidate == null || candidate.GetIsDead() ||
                    !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var scene = candidate.gameObject.scene;
                if (!scene.IsValid() || !scene.isLoaded)
                {
                    continue;
                }
                EligibleTargets[candidate.GetInstanceID()] =
                    GetSpawnGeneration(candidate.gameObject);
            }
            performanceEligibilityCaptured = true;
            WeaverCrestPlugin.ModLog.LogInfo(
                $"Recruitment Needolin performance {performanceGeneration} captured {EligibleTargets.Count} existing enemy instances.");
        }

        private static int GetSpawnGeneration(GameObject target)
        {
            return GetGeneration(SpawnGenerations, target);
        }

        private static int GetPoolGeneration(GameObject target)
        {
            return GetGeneration(PoolGenerations, target);
        }

        /// <summary>
        /// Walks up the parent chain and returns the first recorded generation. A child without its
        /// own entry therefore takes its pooled parent's counter, and with no entry anywhere the
        /// result is 0.
        /// </summary>
        private static int GetGeneration(
            Dictionary<int, int> generations, GameObject target)
        {
            var current = target != null ? target.transform : null;
            while (current != null)
            {
                if (generations.TryGetValue(
                    current.gameObject.GetInstanceID(), out int generation))
                {
                    return generation;
                }
                current = current.parent;
            }
            return 0;
        }

        /// <summary>
        /// Resets all static tracking, including the generation dictionaries, and removes an owned
        /// DreamNail binding. performanceGeneration is left as is, so stale callers still fail the
        /// generation match.
        /// </summary>
        internal static void Shutdown()
        {
            specialPerformanceActive = false;
            specialInputArmed = false;
            performanceInputHeld = false;
            performanceEligibilityCaptured = false;
            EligibleTargets.Clear();
            SpawnGenerations.Clear();
            PoolGenerations.Clear();
            recruitmentAudioSource = null;
            if (instance != null)
            {
                instance.RemoveBinding();
            }
        }

        private void RemoveBinding()
        {
            if (boundActions != null && installedBinding != null && ownsInstalledBinding)
            {
                boundActions.DreamNail.RemoveBinding(installedBinding);
            }
            boundActions = null;
            installedBinding = null;
            ownsInstalledBinding = false;
        }

        /// <summary>
        /// Unsubscribes from config changes and releases the binding. Only the current singleton
        /// clears the static instance reference.
        /// </summary>
        private void OnDestroy()
        {
            if (WeaverCrestPlugin.RecruitmentNeedolinShortcut != null)
            {
                WeaverCrestPlugin.RecruitmentNeedolinShortcut.SettingChanged -= OnShortcutSettingChanged;
            }
            RemoveBinding();
            if (instance == this)
            {
                instance = null;
            }
            specialPerformanceActive = false;
            specialInputArmed = false;
            performanceInputHeld = false;
        }
    }

    [HarmonyPatch(typeof(StartNeedolinAudioLoop), "OnEnter")]
    internal static class RecruitmentNeedolinAudioPatch
    {
        /// <summary>
        /// Returning false skips the native StartNeedolinAudioLoop.OnEnter whenever the custom loop
        /// took over.
        /// </summary>
        private static bool Prefix(StartNeedolinAudioLoop __instance)
        {
            return !WeaverRecruitmentPerformance.TryStartCustomLoop(__instance);
        }
    }

    [HarmonyPatch(typeof(ControlNeedolin), "OnEnter")]
    internal static class RecruitmentNeedolinControlPatch
    {
        private static void Prefix(ControlNeedolin __instance)
        {
            // A null instance or a missing isPlaying variable is reported as not playing, which
            // ends any performance.
            WeaverRecruitmentPerformance.OnNativeNeedolinControl(
                __instance != null && __instance.isPlaying != null && __instance.isPlaying.Value);
        }
    }

    [HarmonyPatch(typeof(HeroController), "HeroDamaged")]
    internal static class RecruitmentNeedolinHeroDamagedPatch
    {
        private static void Prefix()
        {
            WeaverRecruitmentPerformance.CancelForAcceptedHeroDamage();
        }
    }

    [HarmonyPatch(typeof(AudioStop), "OnEnter")]
    internal static class RecruitmentNeedolinAudioStopPatch
    {
        private static bool Prefix(AudioStop __instance)
        {
            // Resolves the GameObject the stop action would affect, so protection can be checked
            // against the recruitment source.
            var target = __instance?.Fsm.GetOwnerDefaultTarget(__instance.gameObject);
            if (!WeaverRecruitmentPerformance.ShouldProtectRecruitmentAudio(target))
            {
                return true;
            }
            // The stop is skipped, but the action still finishes so its FSM state can continue.
            __instance.Finish();
            return false;
        }
    }

    [HarmonyPatch(typeof(AudioStopV2), "OnEnter")]
    internal static class RecruitmentNeedolinAudioStopV2EnterPatch
    {
        private static bool Prefix(AudioStopV2 __instance)
        {
            var target = __instance?.Fsm.GetOwnerDefaultTarget(__instance.gameObject);
            if (!WeaverRecruitmentPerformance.ShouldProtectRecruitmentAudio(target))
            {
                return true;
            }
            __instance.Finish();
            return false;
        }
    }

    [HarmonyPatch(typeof(AudioStopV2), "OnExit")]
    internal static class RecruitmentNeedolinAudioStopV2ExitPatch
    {
        private static bool Prefix(AudioStopV2 __instance)
        {
            var target = __instance?.Fsm.GetOwnerDefaultTarget(__instance.gameObject);
            // On exit, only the stop is suppressed. There is no Finish call here because the state
            // is already leaving.
            return !WeaverRecruitmentPerformance.ShouldProtectRecruitmentAudio(target);
        }
    }


    [HarmonyPatch(typeof(ListenForInventory), "OnUpdate")]
    internal static class RecruitmentNeedolinInventoryListenerPatch
    {
        private static bool Prefix()
        {
            // Skipping the listener's OnUpdate stops the FSM from reacting to the inventory button
            // while the shortcut is in use.
            return !WeaverRecruitmentPerformance.ShouldSuppressInventoryInput();
        }
    }

    [HarmonyPatch(typeof(InventoryPaneInput), "GetInventoryButtonPressed")]
    internal static class RecruitmentNeedolinInventoryButtonPatch
    {
        private static void Postfix(ref InventoryPaneList.PaneTypes __result)
        {
            if (WeaverRecruitmentPerformance.ShouldSuppressInventoryInput())
            {
                // Overwrites the pane the game read with -1, in place of the value that would have
                // opened an inventory pane.
                __result = (InventoryPaneList.PaneTypes)(-1);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryPaneInput), "GetInventoryInputPressed")]
    internal static class RecruitmentNeedolinInventoryInputPatch
    {
        private static void Postfix(ref InventoryPaneList.PaneTypes __result)
        {
            if (WeaverRecruitmentPerformance.ShouldSuppressInventoryInput())
            {
                __result = (InventoryPaneList.PaneTypes)(-1);
            }
        }
    }
}
