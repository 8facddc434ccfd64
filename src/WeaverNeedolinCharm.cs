/*
 * Turns enemies into recruits while the hero performs with the Needolin and the Weaver crest is
 * equipped. Recruitment happens by one of two routes. In the native-sing route,
 * BeginCharmFromNeedolin records a pending entry keyed by the sing action, and
 * CompleteCharmFromNeedolin converts that entry. In the listen route, TickListenRecruitment adds
 * up time for each enemy standing in the inner performance region. Both routes pass the same
 * health and family gate and end in ConvertRecruit, which attaches this component and runs
 * Initialise. ConfigurePatchReadiness must run after patching, because every route stays shut
 * until it confirms that all required Harmony patches are in place; scene transitions discard
 * pending and listening state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverNeedolinCharm : MonoBehaviour
    {
        private const float SongReedTransientStateTimeout = 2.5f;
        private const float DirectDamageRedirectRange = 6f;
        private const float ProjectileClaimRadius = 2.5f;
        private const int ScriptedGrabFriendlyMasks = 2;
        private const float TargetNoProgressTimeout = 12f;
        private const float TargetIgnoreSeconds = 5f;
        private const float LostTargetGrace = 0.6f;
        private const float DisengageDelay = 1.2f;
        /// <summary>
        /// The most a counter throw takes from a victim: the original-health ceiling of
        /// recruitment, so a non-lethal throw leaves any recruitable enemy on its last point.
        /// </summary>
        internal const int MaxDamage = 200;

        // Recruitment can be cast only while its feature is on and its hooks are in place.
        internal static bool IsAvailable() => WeaverFeatures.NeedolinCharm && patchesReady;

        // A charm holds its victim for as long as a recruit has to listen.
        internal static float HoldDuration =>
            WeaverCrestPlugin.CharmListenSeconds != null ? WeaverCrestPlugin.CharmListenSeconds.Value : 1.5f;

        private static GameObject silkPossessionPrefab;
        /// <summary>
        /// ThreadStatic gives each thread its own reference, which starts null on every thread, so
        /// any code using it must create the stack before pushing.
        /// </summary>
        [ThreadStatic] private static Stack<SpawnClaimContext> spawnContexts;
        [ThreadStatic] private static HealthManager permittedIncomingTarget;
        /// <summary>
        /// Written only by ConfigurePatchReadiness and DisablePatchReadiness, and checked by
        /// IsAvailable, BeginCharmFromNeedolin and TickListenRecruitment before they do anything.
        /// </summary>
        private static bool patchesReady;

        private HealthManager health;
        private GameObject actorRoot;
        private GameObject targetProxy;
        private PlayMakerFSM behaviour;
        private EnemyFamily family;
        private HealthManager combatTarget;
        private bool targetLocked;
        private WeaverFriendlyHurtbox hurtbox;
        private WeaverFriendlyBodyContactDamage bodyContactDamage;
        private WeaverFriendlyActorLifetime actorLifetime;
        private Rigidbody2D actorBody;
        private bool flyingActor;
        private bool flyingActorResolved;
        private bool loggedDirectRedirect;
        private bool fixedSurfaceEnemy;
        private bool standardBoneHunter;
        private bool boneHunterWakeIssued;
        private bool loggedBoneHunterSurfaceHold;
        private bool recoveringTarget;
        private bool abandoning;
        private float nextTargetRefresh;
        private float nextHurtboxRefresh;
        private Vector3 lastTargetPosition;
        private string observedBehaviourState;
        private float observedBehaviourStateSince;
        private bool loggedFirstTargetAcquisition;
        private bool loggedFirstForcedEngagement;
        /// <summary>
        /// Raised once per listen tick; any listening entry not stamped with the current value was
        /// not seen this tick and is swept as stale.
        /// </summary>
        private static int listenGeneration;
        private static int loggedHeroDamageSources;
        private static int loggedHeroDamageStacks;
        /// <summary>
        /// Set by ConvertRecruit before Initialise runs, so initialisation can already tell a
        /// journal-woven ally from a sung recruit.
        /// </summary>
        private bool woven;
        private static int loggedProjectileClaims;
        private float nextNoTargetLogAt;
        private float targetProgressAt;

        private bool warping;
        private float recallHoldUntil;
        private static int transferDepartureGeneration;
        private static int sceneLoads;
        private static bool sceneHookInstalled;
        private static float transferStartedAt = -1000f;
        private bool transferring;
        private string pinnedScene;

        private float nextDormancyCheck;
        private PlayMakerFSM dormantFsm;
        private string dormantState;
        private float dormantSince;

        private static Dictionary<string, List<ProfileRow>> profiles;
        internal string ProfileRecord;
        private List<ProfileRow> profile;
        private bool profileResolved;
        private PlayMakerFSM engageFsm;
        private string engageState;
        private float engageSince;
        private float nextProfileEvent;
        private PlayMakerFSM busyFsm;
        private string nativeIdleState;
        private bool nativeIdleResolved;
        private UnityEngine.Renderer bodyRenderer;
        private tk2dSprite bodySprite;
        private bool bodyCaptured;
        private bool loggedBodyRepair;
        private float warpStartedAt;
        private string snapshotScene;
        private float snapshotDueAt;
        private float nextVisibilityAudit;
        private int visibilityAudits;

        internal HealthManager Health { get { return health; } }

        internal HealthManager CombatTarget { get { return combatTarget; } }

        internal bool IsFixedSurfaceEnemy { get { return fixedSurfaceEnemy; } }

        internal bool IsAbandoning { get { return abandoning; } }

        /// <summary>
        /// True only while the component is enabled, is neither abandoning nor transferring, and
        /// its own enemy is alive; a null health reference counts as not active.
        /// </summary>
        internal bool IsActiveRecruit {
            get {
                return enabled && !abandoning && !transferring &&
                    health != null && !health.GetIsDead();
            }
        }

        /// <summary>
        /// Starts a native-sing recruitment by recording the target against the sing action, and
        /// converts nothing yet. Every feature, patch, performance and crest condition must hold;
        /// otherwise the call returns silently.
        /// </summary>
        internal static void BeginCharmFromNeedolin(EnemySingControl action, GameObject enemyObject) {
            if (!WeaverFeatures.NeedolinCharm || !patchesReady || action == null || enemyObject == null ||
                !HeroPerformanceRegion.IsPerforming || !WeaverRecruitmentPerformance.IsActive ||
                !WeaverCombat.IsWeaverEquipped()) {
                return;
            }
            // The sing action may point at a child or a parent of the enemy's health owner, so the
            // parents are searched first and then the children, including inactive ones.
            HealthManager target = enemyObject.GetComponentInParent<HealthManager>();
            if (target == null) {
                target = enemyObject.GetComponentInChildren<HealthManager>(true);
            }
            if (target == null || target.GetIsDead() || IsCharmed(target)) { return; }
            // Enemies that spawned or activated during the current performance are turned away and
            // logged; they become eligible at the next performance.
            if (!WeaverRecruitmentPerformance.IsRecruitmentTargetEligible(target)) {
                WeaverCrestPlugin.ModLog.LogInfo("Needolin charm ignored newly spawned/activated '" +
                    target.gameObject.name + "' until the next recruitment performance.");
                return;
            }
            string rejection = GetRecruitmentGateRejection(target);
            if (rejection != null) {
                WeaverCrestPlugin.ModLog.LogInfo("Needolin charm rejected '" +
                    target.gameObject.name + "': " + rejection + ".");
                return;
            }
            // Any listen progress on this target is dropped and its effect recycled, so the listen
            // route cannot also convert an enemy whose sing is already in flight.
            ForgetListenProgress(target);
            // The performance and pool generations are recorded so that completion can reject the
            // entry if the performance or the target pool changed in the meantime. A second Begin
            // on the same action replaces the earlier entry.
            Pending[action] = new PendingRecruitment {
                Target = target,
                PerformanceGeneration = WeaverRecruitmentPerformance.CurrentPerformanceGeneration,
                PoolGeneration = WeaverRecruitmentPerformance.GetRecruitmentTargetPoolGeneration(target)
            };
        }

        /// <summary>
        /// Finishes a native-sing recruitment. The pending entry is removed before any further
        /// checks, so an entry is consumed exactly once whether or not it converts.
        /// </summary>
        internal static void CompleteCharmFromNeedolin(EnemySingControl action) {
            if (action == null) { return; }
            PendingRecruitment pending;
            if (!Pending.TryGetValue(action, out pending)) { return; }
            Pending.Remove(action);
            HealthManager target = pending != null ? pending.Target : null;
            if (target == null || target.GetIsDead() || IsCharmed(target)) { return; }
            // A performance that ended, or a target pool that changed between Begin and Complete,
            // leaves the entry stale and it expires with a log line instead of converting.
            if (!WeaverRecruitmentPerformance.IsPendingRecruitmentStillEligible(
                    target, pending.PerformanceGeneration, pending.PoolGeneration)) {
                WeaverCrestPlugin.ModLog.LogInfo("Needolin pending recruitment expired before conversion for '" +
                    target.gameObject.name + "'.");
                return;
            }
            ConvertRecruit(target, "native sing");
        }

        /// <summary>
        /// Converts an enemy as a woven ally and hands back its component, or null when
        /// initialisation failed or threw.
        /// </summary>
        internal static WeaverNeedolinCharm ConvertWovenAlly(HealthManager target) {
            if (!ConvertRecruit(target, "woven from the journal", true)) { return null; }
            return target.GetComponent<WeaverNeedolinCharm>();
        }

        private static bool ConvertRecruit(HealthManager target, string route) {
            return ConvertRecruit(target, route, false);
        }

        /// <summary>
        /// Adds the component first and then initialises it with the enemy's original maximum
        /// health. An exception and a false return both go through AbortFailedInitialisation, and
        /// the method reports true only after a successful initialisation.
        /// </summary>
        private static bool ConvertRecruit(HealthManager target, string route, bool wovenAlly) {
            WeaverNeedolinCharm charm = target.gameObject.AddComponent<WeaverNeedolinCharm>();
            charm.woven = wovenAlly;
            bool initialised = false;
            try {
                initialised = charm.Initialise(target, GetOriginalMaximumHealth(target));
            } catch (Exception exception) {
                WeaverCrestPlugin.ModLog.LogError("Needolin recruitment (" + route + ") aborted for '" +
                    target.gameObject.name + "' after an adapter exception: " + exception);
                charm.AbortFailedInitialisation();
                return false;
            }
            if (!initialised) { charm.AbortFailedInitialisation(); return false; }
            WeaverCrestPlugin.ModLog.LogInfo("Needolin recruitment route for '" +
                target.gameObject.name + "': " + route + ".");
            return true;
        }

        /// <summary>
        /// Returns null when the target may be recruited, or otherwise the reason it may not.
        /// Original maximum health must be positive and strictly below the configured ceiling,
        /// which is capped at 200 and falls back to 200 when the config entry is null. For example,
        /// a ceiling of 150 accepts 149 and rejects 150, and a configured 300 still rejects
        /// anything at or above 200. The ordinary-enemy check and the family adapter check run only
        /// after the health check passes.
        /// </summary>
        internal static string GetRecruitmentGateRejection(HealthManager target) {
            int originalMaximumHealth = GetOriginalMaximumHealth(target);
            int ceiling = WeaverCrestPlugin.CharmMaxHealth != null ? WeaverCrestPlugin.CharmMaxHealth.Value : 200;
            int stableCeiling = Mathf.Min(200, ceiling);
            if (originalMaximumHealth <= 0) { return "no positive original HP"; }
            if (originalMaximumHealth >= stableCeiling) {
                return "original HP " + originalMaximumHealth + " is not below " + stableCeiling;
            }
            if (!IsOrdinaryEnemy(target)) { return "boss/large/special enemy guard"; }
            if (IdentifyFamily(target.gameObject) == EnemyFamily.Unsupported) {
                return "no recruitment adapter for this enemy family";
            }
            return null;
        }

        // A recruitment whose native sing is already in flight must not ALSO be claimed by a
        // listen tick: otherwise tap-and-listen converts the same enemy twice.
        private static bool IsPendingNativeSing(HealthManager target) {
            // Scans every pending entry linearly; null entries are skipped.
            foreach (PendingRecruitment pending in Pending.Values) {
                if (pending != null && pending.Target == target) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Runs once per frame with that frame's elapsed time. It adds time to each qualifying
        /// enemy and converts those that reach the required listen duration. With the 1.5 second
        /// default and frames of about 0.016 seconds, an enemy has to stay qualified for roughly 94
        /// consecutive ticks.
        /// </summary>
        internal static void TickListenRecruitment(float deltaTime) {
            float requiredSeconds = WeaverCrestPlugin.CharmListenSeconds != null
                ? WeaverCrestPlugin.CharmListenSeconds.Value : 1.5f;
            // A required time of zero or less, or any failed feature, patch, performance or crest
            // condition, clears every progress entry and its effect. Time is never carried over
            // while the route is off.
            if (!WeaverFeatures.NeedolinCharm || !patchesReady || requiredSeconds <= 0f ||
                !HeroPerformanceRegion.IsPerforming || !WeaverRecruitmentPerformance.IsActive ||
                !WeaverCombat.IsWeaverEquipped()) {
                ClearListening();
                return;
            }
            int performance = WeaverRecruitmentPerformance.CurrentPerformanceGeneration;
            // A new performance clears all progress and the gate cache, so every rejection is
            // decided and logged once per performance and recomputed at the next one.
            if (performance != listenPerformanceGeneration) {
                ClearListening();
                ListenGateCache.Clear();
                listenPerformanceGeneration = performance;
            }
            listenGeneration++;
            List<HealthManager> ready = null;
            // An enemy counts this tick only if it is alive, unconverted, active in the hierarchy,
            // not awaiting a native sing, eligible for this performance, and inside the active
            // inner region.
            foreach (HealthManager enemy in HealthManager.EnumerateActiveEnemies()) {
                if (enemy == null || enemy.GetIsDead() || IsCharmed(enemy) ||
                    !enemy.gameObject.activeInHierarchy || IsPendingNativeSing(enemy) ||
                    !WeaverRecruitmentPerformance.IsRecruitmentTargetEligible(enemy) ||
                    HeroPerformanceRegion.GetAffectedState(enemy.transform, false) !=
                        HeroPerformanceRegion.AffectedState.ActiveInner) {
                    continue;
                }
                int id = enemy.GetInstanceID();
                string rejection;
                // The gate result is cached by instance ID, including a null for enemies that
                // pass, so the health and family checks and the rejection log run once per enemy
                // per performance.
                if (!ListenGateCache.TryGetValue(id, out rejection)) {
                    rejection = GetRecruitmentGateRejection(enemy);
                    ListenGateCache[id] = rejection;
                    if (rejection != null) {
                        WeaverCrestPlugin.ModLog.LogInfo("Needolin listen recruitment ignored '" +
                            enemy.gameObject.name + "': " + rejection + ".");
                    }
                }
                if (rejection != null) { continue; }
                ListenProgress progress;
                // A new entry and a fresh effect are created when no entry exists or the stored
                // entry belongs to a different object, so the effect spawns only once per
                // continuous listen.
                if (!Listening.TryGetValue(id, out progress) || progress.Target != enemy) {
                    progress = new ListenProgress();
                    progress.Target = enemy;
                    Listening[id] = progress;
                    SpawnListenEffect(progress);
                }
                progress.Generation = listenGeneration;
                progress.Seconds += deltaTime;
                FollowListenEffect(progress);
                // Enemies that reach the threshold are collected here and converted only after the
                // stale sweep below, so the loop itself never converts and Listening changes only
                // after its enumeration ends.
                if (progress.Seconds >= requiredSeconds) {
                    if (ready == null) { ready = new List<HealthManager>(); }
                    ready.Add(enemy);
                }
            }

            // Any entry not stamped this tick belongs to an enemy that left the inner region, died
            // or vanished; its progress resets to zero and its effect is recycled. Keys are
            // gathered first because removing from a Dictionary while enumerating it throws.
            ListenStale.Clear();
            foreach (KeyValuePair<int, ListenProgress> entry in Listening) {
                if (entry.Value == null || entry.Value.Generation != listenGeneration) {
                    ListenStale.Add(entry.Key);
                }
            }
            for (int i = 0; i < ListenStale.Count; i++) {
                ListenProgress stale;
                if (Listening.TryGetValue(ListenStale[i], out stale)) {
                    RecycleListenEffect(stale);
                    Listening.Remove(ListenStale[i]);
                }
            }

            if (ready == null) { return; }
            for (int i = 0; i < ready.Count; i++) {
                HealthManager enemy = ready[i];
                // The progress entry and its effect are cleared before conversion, so a failed
                // conversion restarts listening from zero.
                ForgetListenProgress(enemy);
                // Rechecked because an enemy can die or be converted between collection and this
                // point.
                if (enemy == null || enemy.GetIsDead() || IsCharmed(enemy)) { continue; }
                ConvertRecruit(enemy, "listened " + requiredSeconds.ToString("0.0") +
                    "s inside the performance region");
            }
        }

        /// <summary>
        /// Removes a target's progress entry and recycles its effect; a null target or an absent
        /// entry does nothing.
        /// </summary>
        private static void ForgetListenProgress(HealthManager target) {
            if (target == null) { return; }
            int id = target.GetInstanceID();
            ListenProgress progress;
            if (Listening.TryGetValue(id, out progress)) {
                RecycleListenEffect(progress);
                Listening.Remove(id);
            }
        }

        /// <summary>
        /// Recycles every remaining effect and then empties the map; it returns at once when
        /// nothing is tracked.
        /// </summary>
        private static void ClearListening() {
            if (Listening.Count == 0) { return; }
            foreach (ListenProgress progress in Listening.Values) {
                RecycleListenEffect(progress);
            }
            Listening.Clear();
        }

        /// <summary>
        /// Spawns the silk-possession sing effect at the enemy's hit-effect origin, or at its pivot
        /// when it has no regular hit effects. The prefab variant depends on the black-thread world
        /// flag. A missing prefab or a thrown exception leaves Effect null, and listening goes on
        /// without a visual.
        /// </summary>
        private static void SpawnListenEffect(ListenProgress progress) {
            try {
                GameObject enemyObject = progress.Target.gameObject;
                bool blackThreadWorld = PlayerData.instance != null && PlayerData.instance.blackThreadWorld;
                GameObject effectPrefab = blackThreadWorld
                    ? GlobalSettings.Effects.SilkPossesionObjSingNoPuppet
                    : GlobalSettings.Effects.SilkPossesionObjSing;
                if (effectPrefab == null) { return; }
                EnemyHitEffectsRegular hitEffects = enemyObject.GetComponent<EnemyHitEffectsRegular>();
                progress.EffectOffset = hitEffects != null ? (Vector2)hitEffects.EffectOrigin : Vector2.zero;
                progress.Effect = ObjectPoolExtensions.Spawn(effectPrefab,
                    enemyObject.transform.TransformPoint((Vector3)progress.EffectOffset));
            } catch (Exception exception) {
                progress.Effect = null;
                WeaverCrestPlugin.ModLog.LogWarning("Needolin listen effect failed; listening continues without it: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// Moves the effect each tick to the enemy's local offset transformed into world space, so
        /// it follows movement, flipping and scaling.
        /// </summary>
        private static void FollowListenEffect(ListenProgress progress) {
            if (progress.Effect != null && progress.Target != null) {
                progress.Effect.transform.position =
                    progress.Target.transform.TransformPoint((Vector3)progress.EffectOffset);
            }
        }

        /// <summary>
        /// Returns the effect to the pool and destroys it outright if recycling throws. Effect is
        /// then set to null, so a second call does nothing.
        /// </summary>
        private static void RecycleListenEffect(ListenProgress progress) {
            if (progress == null || progress.Effect == null) { return; }
            try {
                ObjectPoolExtensions.Recycle(progress.Effect);
            } catch (Exception) {
                UnityEngine.Object.Destroy(progress.Effect);
            }
            progress.Effect = null;
        }

        internal static bool TryCharmFromNeedolin(GameObject enemyObject) {
            return false;
        }

        /// <summary>
        /// Decides whether recruitment may run by checking that each hook it relies on carries a
        /// patch owned by ownerId. The flag is cleared first, so a disabled feature or any missing
        /// boundary leaves recruitment off. Every missing label is collected rather than stopping
        /// at the first, so one error line lists all of them.
        /// </summary>
        internal static void ConfigurePatchReadiness(string ownerId) {
            patchesReady = false;
            if (!WeaverFeatures.NeedolinCharm) { return; }
            List<string> missing = new List<string>();
            RequirePatch(missing, AccessTools.Method(typeof(GameManager),
                "BeginSceneTransition", null, null), ownerId, RequiredPatchKind.Prefix,
                "GameManager.BeginSceneTransition prefix");
            RequirePatch(missing, AccessTools.Method(typeof(EnemySingControl), "OnEnter"), ownerId,
                RequiredPatchKind.Postfix,
                "EnemySingControl.OnEnter postfix");
            RequirePatch(missing, AccessTools.Method(typeof(EnemySingControl), "OnExit"), ownerId,
                RequiredPatchKind.Postfix,
                "EnemySingControl.OnExit postfix");
            RequirePatch(missing, AccessTools.Method(typeof(DamageHero), "OnEnable"), ownerId,
                RequiredPatchKind.Postfix,
                "DamageHero.OnEnable postfix");
            RequirePatch(missing, AccessTools.Method(typeof(DamageHero), "OnDisable"), ownerId,
                RequiredPatchKind.Postfix,
                "DamageHero.OnDisable postfix");
            RequirePatch(missing, AccessTools.Method(typeof(DamageHero), "OnDestroy"), ownerId,
                RequiredPatchKind.Postfix,
                "DamageHero.OnDestroy postfix");
            // Exact checks also require the named patch method, because another patch by the same
            // owner on these methods would not serve the registry or immunity role named in the
            // label.
            RequireExactPatch(missing, AccessTools.Method(typeof(PlayMakerFSM), "OnEnable"), ownerId,
                RequiredPatchKind.Postfix, typeof(NativeDamageFsmEnablePatch), "Postfix",
                "PlayMakerFSM.OnEnable damage-FSM registry postfix");
            RequireExactPatch(missing, AccessTools.Method(typeof(PlayMakerFSM), "Awake"), ownerId,
                RequiredPatchKind.Postfix, typeof(NativeDamageFsmAwakePatch), "Postfix",
                "PlayMakerFSM.Awake damage-FSM registry postfix");
            RequireExactPatch(missing, AccessTools.Method(typeof(PlayMakerFSM), "OnDisable"), ownerId,
                RequiredPatchKind.Postfix, typeof(NativeDamageFsmDisablePatch), "Postfix",
                "PlayMakerFSM.OnDisable damage-FSM registry postfix");
            RequireExactPatch(missing, AccessTools.Method(typeof(PlayMakerFSM), "OnDestroy"), ownerId,
                RequiredPatchKind.Postfix, typeof(NativeDamageFsmDestroyPatch), "Postfix",
                "PlayMakerFSM.OnDestroy damage-FSM registry postfix");
            RequirePatch(missing, AccessTools.Method(typeof(HeroBox), "TakeDamageFromDamager",
                new[] { typeof(DamageHero), typeof(GameObject) }), ownerId,
                RequiredPatchKind.Prefix,
                "HeroBox.TakeDamageFromDamager prefix");
            RequirePatch(missing, AccessTools.Method(typeof(DamageHero), "TryClashTinkCollider",
                new[] { typeof(Collider2D) }), ownerId, RequiredPatchKind.Prefix,
                "DamageHero.TryClashTinkCollider prefix");
            RequireExactPatch(missing, AccessTools.Method(typeof(HealthManager), "Hit",
                new[] { typeof(HitInstance) }), ownerId, RequiredPatchKind.Prefix,
                typeof(CharmedHealthManagerHeroHitImmunityPatch), "Prefix",
                "HealthManager.Hit recruit-immunity prefix");
            RequireExactPatch(missing, AccessTools.Method(typeof(HealthManager), "ApplyTagDamage",
                new[] { typeof(DamageTag.DamageTagInstance) }), ownerId, RequiredPatchKind.Prefix,
                typeof(CharmedApplyTagDamagePatch), "Prefix",
                "HealthManager.ApplyTagDamage recruit-immunity prefix");
            RequireExactPatch(missing, AccessTools.Method(typeof(HealthManager), "ApplyExtraDamage",
                new[] { typeof(int) }), ownerId, RequiredPatchKind.Prefix,
                typeof(CharmedApplyExtraDamageIntPatch), "Prefix",
                "HealthManager.ApplyExtraDamage(int) recruit-immunity prefix");
            RequireExactPatch(missing, AccessTools.Method(typeof(HealthManager), "ApplyExtraDamage",
                new[] { typeof(HitInstance) }), ownerId, RequiredPatchKind.Prefix,
                typeof(CharmedApplyExtraDamageHitPatch), "Prefix",
                "HealthManager.ApplyExtraDamage(HitInstance) recruit-immunity prefix");
            RequirePatch(missing, AccessTools.Method(typeof(DamageEnemies), "DoDamage",
                new[] { typeof(GameObject), typeof(bool) }), ownerId, RequiredPatchKind.Prefix,
                "DamageEnemies.DoDamage(GameObject) prefix");
            RequirePatch(missing, AccessTools.Method(typeof(DamageEnemies), "DoDamage",
                new[] { typeof(Collider2D), typeof(bool) }), ownerId, RequiredPatchKind.Prefix,
                "DamageEnemies.DoDamage(Collider2D) prefix");
            RequirePatch(missing, AccessTools.Method(typeof(DamageEnemies), "TryDoDamage",
                new[] { typeof(Collider2D), typeof(bool) }), ownerId, RequiredPatchKind.Prefix,
                "DamageEnemies.TryDoDamage prefix");
            RequirePatch(missing, AccessTools.Method(typeof(AlertRange), "IsHeroInRange"), ownerId,
                RequiredPatchKind.Prefix,
                "AlertRange.IsHeroInRange prefix");
            RequirePatch(missing, AccessTools.PropertyGetter(typeof(LineOfSightDetector), "CanSeeHero"), ownerId,
                RequiredPatchKind.Prefix, "LineOfSightDetector.CanSeeHero prefix");
            RequirePatch(missing, AccessTools.Method(typeof(CheckHeroPerformanceRegion), "OnEnter"), ownerId,
                RequiredPatchKind.Prefix, "CheckHeroPerformanceRegion.OnEnter prefix");
            // Each spawn action method found by the spawn-context patch needs both its prefix and
            // its finalizer.
            RequireSpawnActionPatches(missing, ownerId);
            RequirePatch(missing, AccessTools.Method(typeof(GetHero), "OnEnter"), ownerId,
                RequiredPatchKind.Prefix, "GetHero.OnEnter recruit-target prefix");
            RequirePatch(missing, AccessTools.Method(typeof(ObjectPool), "Spawn",
                new[] { typeof(GameObject), typeof(Transform), typeof(Vector3), typeof(Quaternion), typeof(bool) }),
                ownerId, RequiredPatchKind.Postfix, "ObjectPool.Spawn postfix");
            RequirePatch(missing, AccessTools.Method(typeof(ObjectPool), "RecycleProcess",
                new[] { typeof(GameObject) }), ownerId, RequiredPatchKind.Prefix,
                "ObjectPool.RecycleProcess prefix");
            RequirePatch(missing, AccessTools.Method(typeof(HealthManager), "OnEnable"), ownerId,
                RequiredPatchKind.Postfix, "HealthManager.OnEnable postfix");
            RequirePatch(missing, AccessTools.Method(typeof(HeroController), "TakeDamage",
                new[] { typeof(GameObject), typeof(GlobalEnums.CollisionSide), typeof(int),
                        typeof(GlobalEnums.HazardType), typeof(GlobalEnums.DamagePropertyFlags) }), ownerId,
                RequiredPatchKind.Prefix,
                "HeroController.TakeDamage prefix");
            RequirePatch(missing, AccessTools.Method(typeof(HeroController), "CheckParry",
                new[] { typeof(DamageHero) }), ownerId, RequiredPatchKind.Prefix,
                "HeroController.CheckParry prefix");
            RequireExactPatch(missing, AccessTools.Method(typeof(DamageHeroDirectly), "OnEnter"), ownerId,
                RequiredPatchKind.Prefix, typeof(WeaverSkillDamageHeroDirectlyPatch), "Prefix",
                "DamageHeroDirectly.OnEnter recruit-faction prefix");
            RequireExactPatch(missing, AccessTools.Method(typeof(DamageHeroDirectlyV2), "OnEnter"), ownerId,
                RequiredPatchKind.Prefix, typeof(WeaverSkillDamageHeroDirectlyV2Patch), "Prefix",
                "DamageHeroDirectlyV2.OnEnter recruit-faction prefix");

            // Recruitment turns on only when no label was recorded.
            patchesReady = missing.Count == 0;
            if (patchesReady) {
                WeaverCrestPlugin.ModLog.LogInfo("Needolin recruitment enabled: all required Harmony boundaries verified.");
            } else {
                WeaverCrestPlugin.ModLog.LogError("Needolin recruitment disabled because required Harmony boundaries are missing: " +
                    string.Join(", ", missing.ToArray()) + ".");
            }
        }

        internal static void DisablePatchReadiness() { patchesReady = false; }

        /// <summary>
        /// Passes when any patch of the given kind on the original method has exactly this owner
        /// ID, compared ordinally. A method that cannot be found is labelled as missing, and a
        /// method with no patch info counts as unpatched. Any kind other than Prefix or Postfix
        /// reads the finalizer list.
        /// </summary>
        private static void RequirePatch(List<string> missing, MethodBase original, string ownerId,
                                         RequiredPatchKind kind, string label) {
            if (original == null) { missing.Add(label + " [method missing]"); return; }
            Patches patches = Harmony.GetPatchInfo(original);
            if (patches == null) { missing.Add(label); return; }
            IEnumerable<Patch> owned = kind == RequiredPatchKind.Postfix ? (IEnumerable<Patch>)patches.Postfixes
                : kind == RequiredPatchKind.Prefix ? (IEnumerable<Patch>)patches.Prefixes
                : (IEnumerable<Patch>)patches.Finalizers;
            foreach (Patch patch in owned) {
                if (patch != null && string.Equals(patch.owner, ownerId, StringComparison.Ordinal)) {
                    return;
                }
            }
            missing.Add(label);
        }

        /// <summary>
        /// Like RequirePatch, but the owner's patch must also be the named method on patchType. A
        /// lookup failure for either the original or the expected method is reported as missing.
        /// </summary>
        private static void RequireExactPatch(List<string> missing, MethodBase original, string ownerId,
                                              RequiredPatchKind kind, Type patchType,
                                              string patchMethodName, string label) {
            MethodInfo expected = AccessTools.Method(patchType, patchMethodName);
            if (original == null || expected == null) {
                missing.Add(label + " [method missing]");
                return;
            }
            Patches patches = Harmony.GetPatchInfo(original);
            if (patches == null) { missing.Add(label); return; }
            IEnumerable<Patch> owned = kind == RequiredPatchKind.Postfix ? (IEnumerable<Patch>)patches.Postfixes
                : kind == RequiredPatchKind.Prefix ? (IEnumerable<Patch>)patches.Prefixes
                : (IEnumerable<Patch>)patches.Finalizers;
            foreach (Patch patch in owned) {
                if (patch != null && string.Equals(patch.owner, ownerId, StringComparison.Ordinal) &&
                    patch.PatchMethod == expected) {
                    return;
                }
            }
            missing.Add(label);
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original throws, so each spawn action is checked
        /// for both halves of its prefix and finalizer pair. Labels name the declaring type and
        /// method, so a failure points at the exact action.
        /// </summary>
        private static void RequireSpawnActionPatches(List<string> missing, string ownerId) {
            List<MethodBase> spawnActions = NeedolinSpawnActionContextPatch.SpawnActionMethods();
            for (int i = 0; i < spawnActions.Count; i++) {
                MethodBase original = spawnActions[i];
                string label = original.DeclaringType.Name + "." + original.Name;
                RequireExactPatch(missing, original, ownerId, RequiredPatchKind.Prefix,
                    typeof(NeedolinSpawnActionContextPatch), "Prefix", label + " spawn-context prefix");
                RequireExactPatch(missing, original, ownerId, RequiredPatchKind.Finalizer,
                    typeof(NeedolinSpawnActionContextPatch), "Finalizer", label + " spawn-context finalizer");
            }
        }

        internal static void PrepareAllForSceneTransition(GameManager.SceneLoadInfo info) {
            // Discard pending and listening recruitment before the game's own scene
            // transition begins, then begin the transfers of accepted recruits.
            Pending.Clear();
            ClearListening();
            // The gate cache is cleared with the rest, so enemies in the next scene are judged
            // fresh.
            ListenGateCache.Clear();
            BeginAllTransfers(info);
        }

        // A non-null FSM is not enough; require the runtime initialization bit.
        internal static bool IsFsmReady(PlayMakerFSM fsm) {
            return fsm != null && fsm.Fsm != null && fsm.Fsm.Initialized;
        }
    }
}
