/*
 * Manages allied recruit actors: it decides whether enemies count as in play, tracks progress on
 * the locked target, pulls a recruit back beside Hornet when it strays, and nudges its PlayMaker
 * FSMs out of standby or busy states. It also carries recruits across scene loads in stages.
 * BeginAllTransfers detaches each active recruit and parks it inactive under DontDestroyOnLoad,
 * and OnSceneLoadedForTransfer counts loads. TickTransfers then waits for a new load and a ready
 * hero before ArriveWithHero reactivates each carried recruit in the active scene, or it drops
 * them all after a minute. The shared static state is Active, Transfers, InPlayCache, sceneLoads
 * and transferDepartureGeneration; everything else is per recruit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverNeedolinCharm : MonoBehaviour
    {
        /// <summary>
        /// Whether an enemy is alive, active and actually part of the fight.
        /// The result is cached per enemy for a quarter of a second.
        /// </summary>
        internal static bool IsEnemyInPlay(HealthManager enemy)
        {
            // Dead or inactive enemies are rejected before the cache is touched, so they are
            // neither looked up nor stored.
            if (enemy == null || enemy.GetIsDead() || !enemy.gameObject.activeInHierarchy)
                return false;

            // Unscaled time keeps the cache age independent of the game's time scale.
            float now = Time.unscaledTime;
            int id = enemy.GetInstanceID();
            InPlaySample sample;
            // A sample is reused only if it is under 0.25 s old and not stamped later than now.
            // For example, a sample taken at 10.00 answers at 10.20 but is re-evaluated at 10.30.
            if (InPlayCache.TryGetValue(id, out sample)
                && now - sample.Time < 0.25f && now >= sample.Time)
            {
                return sample.Value;
            }

            // Once more than 512 instance IDs are cached, the whole table is wiped rather than
            // pruned, which bounds growth from enemies that no longer exist; the current enemy is
            // stored again right after.
            if (InPlayCache.Count > 512) InPlayCache.Clear();
            sample.Time = now;
            // The diagnostic reason is discarded here; only direct callers of EvaluateEnemyInPlay
            // get to read it.
            string reason;
            sample.Value = EvaluateEnemyInPlay(enemy, out reason);
            InPlayCache[id] = sample;
            return sample.Value;
        }

        /// <summary>
        /// Runs its checks in a fixed order: battle wave reached, a root FSM enabled, a visible
        /// renderer, an enabled hurtbox, then depth near the hero. The first failing check returns
        /// false and sets a reason, while success leaves reason null.
        /// </summary>
        internal static bool EvaluateEnemyInPlay(
            HealthManager enemy, out string reason)
        {
            reason = null;
            BattleWave wave = enemy.GetComponentInParent<BattleWave>();
            if (wave != null)
            {
                BattleScene battle = wave.GetComponentInParent<BattleScene>();
                if (battle != null)
                {
                    // If the reflected field is unavailable the battle is treated as started, so
                    // only the wave index can veto; otherwise the field's value is cast to bool.
                    bool started = BattleSceneStartedField == null
                        || (bool)BattleSceneStartedField.GetValue(battle);
                    // The index is -1 when the battle has no wave list or does not list this wave,
                    // and -1 fails the check. For example, with currentWave 1, an enemy in wave 2
                    // is not yet in play.
                    int index = battle.waves != null
                        ? battle.waves.IndexOf(wave) : -1;
                    if (!started || index < 0 || index > battle.currentWave)
                    {
                        reason = "battle wave " + index + " not reached"
                            + " (started=" + started + ", current="
                            + battle.currentWave + ")";
                        return false;
                    }
                }
            }

            // Only FSMs on the enemy's own object count, not its children; an enemy with no FSM at
            // all passes this check.
            PlayMakerFSM[] fsms = enemy.GetComponents<PlayMakerFSM>();
            bool hasFsm = fsms.Length > 0, fsmEnabled = false;
            for (int i = 0; i < fsms.Length; i++)
            {
                if (fsms[i] != null && fsms[i].enabled)
                {
                    fsmEnabled = true;
                    break;
                }
            }
            if (hasFsm && !fsmEnabled)
            {
                reason = "all root FSMs disabled";
                return false;
            }

            // Inactive children are excluded by the false argument, and particle renderers are
            // ignored, so particles alone never make an enemy visible.
            Renderer[] renderers = enemy.GetComponentsInChildren<Renderer>(false);
            bool visible = renderers.Length == 0;   // no visual data: don't veto
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null && renderers[i].enabled
                    && !(renderers[i] is ParticleSystemRenderer))
                {
                    visible = true;
                    break;
                }
            }
            if (!visible)
            {
                reason = "no visible renderer";
                return false;
            }

            bool damagingHurtbox = false;
            // A hurtbox counts only if the collider is enabled and its object is active in the
            // hierarchy.
            Collider2D[] localHurtboxes = GetHealthHurtboxes(enemy);
            for (int i = 0; i < localHurtboxes.Length; i++)
            {
                if (localHurtboxes[i] != null
                    && localHurtboxes[i].enabled
                    && localHurtboxes[i].gameObject.activeInHierarchy)
                {
                    damagingHurtbox = true;
                    break;
                }
            }
            if (!damagingHurtbox)
            {
                reason = "no enabled hurtbox";
                return false;
            }

            HeroController hero = HeroController.instance;
            // Enemies more than 1.5 units off the hero's depth are treated as background. For
            // example, z 3.00 against a hero at z 0.00 fails. The check is skipped when no hero
            // exists.
            if (hero != null && Mathf.Abs(
                enemy.transform.position.z - hero.transform.position.z) > 1.5f)
            {
                reason = "depth z=" + enemy.transform.position.z.ToString("F2")
                    + " vs hero " + hero.transform.position.z.ToString("F2");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A damage source qualifies only if its owning enemy, if it has one, is in play, and it
        /// lies within 1.5 units of the recruit's depth. At least one of its colliders must also
        /// sit on a layer that does not ignore layer 20.
        /// </summary>
        internal static bool IsDamageSourceInPlay(GameObject source,
            Collider2D[] colliders, Vector3 recruitPosition)
        {
            if (source == null) return false;
            HealthManager hm = source.GetComponentInParent<HealthManager>();
            if (hm != null && !IsEnemyInPlay(hm))
                return false;
            if (Mathf.Abs(source.transform.position.z - recruitPosition.z) > 1.5f)
                return false;

            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (colliders[i] != null
                        && !Physics2D.GetIgnoreLayerCollision(
                            colliders[i].gameObject.layer, 20))
                    {
                        return true;
                    }
                }
                // A non-empty array whose colliders are all null or ignore layer 20 fails; an
                // empty array passes, and so does a null array below.
                return colliders.Length == 0;
            }
            return true;
        }

        /// <summary>
        /// This refreshes the no-progress clock on any outgoing hit while some target is locked,
        /// whether or not the hit target is the locked one.
        /// </summary>
        internal void NoteOutgoingHit(HealthManager target)
        {
            if (target != null && combatTarget != null)
                targetProgressAt = Time.unscaledTime;
        }

        /// <summary>
        /// Expired entries are not removed here; they simply stop matching once now reaches the
        /// stored time.
        /// </summary>
        bool IsTargetIgnored(HealthManager candidate, float now)
        {
            float until;
            return candidate != null
                && ignoredTargetsUntil.TryGetValue(
                    candidate.GetInstanceID(), out until)
                && now < until;
        }

        /// <summary>
        /// A locked target is dropped when it leaves play, or when no hit has landed for
        /// TargetNoProgressTimeout. In the timeout case it is also put on the ignore list for
        /// TargetIgnoreSeconds, so IsTargetIgnored reports it during that window.
        /// </summary>
        bool ShouldAbandonLockedTarget(float now)
        {
            if (combatTarget == null)
                return false;
            if (!IsEnemyInPlay(combatTarget))
                return true;

            if (now - targetProgressAt > TargetNoProgressTimeout)
            {
                ignoredTargetsUntil[combatTarget.GetInstanceID()] = now + TargetIgnoreSeconds;
                WeaverCrestPlugin.ModLog.LogInfo("Needolin recruit '"
                    + actorRoot.name + "' gave up on unreachable target '"
                    + combatTarget.gameObject.name + "'.");
                return true;
            }
            return false;
        }

        internal bool IsWarping { get { return warping; } }

        /// <summary>
        /// A near-zero gravity scale marks the actor as flying for arrival placement; with no
        /// Rigidbody2D it counts as grounded.
        /// </summary>
        bool IsFlyingForWarp()
        {
            Rigidbody2D rb = actorRoot != null
                ? actorRoot.GetComponent<Rigidbody2D>() : null;
            return rb != null && Mathf.Abs(rb.gravityScale) < 0.01f;
        }

        /// <summary>
        /// When Hornet gets farther away than the follow setting for a second,
        /// warp the actor back to her side.  Combat and scene transitions
        /// cancel the timer.
        /// </summary>
        void MaintainFollowDistance(float now)
        {
            HeroController hero = HeroController.instance;
            // Falls back to 22 units when the config entry is absent; a limit of zero or less
            // turns follow warping off.
            float limit = WeaverCrestPlugin.CharmFollowTeleportDistance != null
                ? WeaverCrestPlugin.CharmFollowTeleportDistance.Value : 22.0f;
            // Every blocking condition resets the timer, so once conditions clear the one-second
            // wait starts from scratch.
            if (hero == null || fixedSurfaceEnemy || warping || limit <= 0.0f
                || (combatTarget != null && !combatTarget.GetIsDead())
                || !hero.isHeroInPosition || hero.cState.transitioning)
            {
                farFromHeroSince = -1.0f;
                return;
            }

            float distance = Vector2.Distance(
                hero.transform.position, actorRoot.transform.position);
            if (distance <= limit)
            {
                farFromHeroSince = -1.0f;
                return;
            }
            // The first far tick only stamps the time. For example, if the actor is first far at
            // 5.0 and still far at 6.0, the warp starts then.
            if (farFromHeroSince < 0.0f)
            {
                farFromHeroSince = now;
                return;
            }
            if (now - farFromHeroSince >= 1.0f)
            {
                // Consume the whole outage.  A warp that cannot start on this
                // tick restarts the delay instead of being retried with a
                // stale timestamp.
                farFromHeroSince = -1.0f;
                // A single follow warp always uses arrival slot 0.
                BeginWarpToHero(0, "follow distance "
                    + distance.ToString("F1"));
            }
        }

        /// <summary>Starts the warp back to Hornet unless one is already
        /// running or the actor is gone or dead.</summary>
        void BeginWarpToHero(int slot, string reason)
        {
            // The warping flag is set before the routine is queued, so repeated calls in the same
            // tick cannot start a second warp.
            if (warping || actorRoot == null || health == null || health.GetIsDead())
                return;
            warping = true;
            warpStartedAt = Time.unscaledTime;
            WeaverRecruitmentPerformance.Run(WarpToHeroRoutine(slot, reason));
        }

        /// <summary>Recall every active, non-transferring recruit to Hornet at
        /// once, each to its own arrival slot.  Returns how many were
        /// recalled.</summary>
        internal static int RecallAll()
        {
            int recalled = 0;
            // The loop iterates a copy so it is unaffected if Active changes while recruits are
            // being recalled.
            WeaverNeedolinCharm[] snapshot = new WeaverNeedolinCharm[Active.Count];
            Active.CopyTo(snapshot);
            float now = Time.unscaledTime;
            for (int i = 0; i < snapshot.Length; i++)
            {
                WeaverNeedolinCharm charm = snapshot[i];
                if (charm == null || !charm.IsActiveRecruit || charm.transferring)
                    continue;

                // Clearing the target also lifts the combat block in MaintainFollowDistance, and
                // the hold time is stamped 2.5 s ahead.
                charm.combatTarget = null;
                charm.targetLocked = false;
                charm.recoveringTarget = false;
                charm.recallHoldUntil = now + 2.5f;
                // The post-increment hands eligible recruits the slots 0, 1, 2 and so on in
                // snapshot order, and the same counter becomes the return value.
                charm.BeginWarpToHero(recalled++, "recall");
            }
            return recalled;
        }

        /// <summary>Counts every scene load, so a transfer can tell that the
        /// destination has loaded regardless of the scene's name.</summary>
        static void OnSceneLoadedForTransfer(Scene scene, LoadSceneMode mode)
        {
            // This acts as a generation counter: TickTransfers compares it with the value stored
            // at departure to detect that any load has happened since.
            sceneLoads++;
        }

        internal bool IsTransferring { get { return transferring; } }

        /// <summary>Keep asynchronously-created weapon/art/ghost assets alive
        /// when parenting them under the actor that owns this bundle pin.</summary>
        internal void RetainProjectileResources(GameObject projectile)
        {
            // The resource key comes from the actor's own lease, falling back to pinnedScene; with
            // neither, the projectile is left unbound.
            if (projectile == null || actorRoot == null) return;
            WeaverRecruitAssetLease actorLease =
                actorRoot.GetComponent<WeaverRecruitAssetLease>();
            string resourceKey = actorLease != null
                ? actorLease.ResourceKey : pinnedScene;
            if (resourceKey == null) return;
            WeaverRecruitAssetLease lease =
                projectile.GetComponent<WeaverRecruitAssetLease>();
            if (lease == null)
                lease = projectile.AddComponent<WeaverRecruitAssetLease>();
            lease.Bind(resourceKey, true);
        }

        /// <summary>Hold the catalogue asset bundle(s) that back this recruit
        /// for the whole lifetime of its actor.  This is an actor-owned lease,
        /// so it lives and dies with the recruit's GameObject.</summary>
        internal void PinSourceScene(string scene)
        {
            // Empty names and the scene already pinned are no-ops; an existing lease component on
            // the actor is rebound rather than duplicated.
            if (string.IsNullOrEmpty(scene) || scene == pinnedScene) return;
            WeaverRecruitAssetLease held =
                actorRoot.GetComponent<WeaverRecruitAssetLease>();
            if (held == null)
                held = actorRoot.AddComponent<WeaverRecruitAssetLease>();
            held.Bind(scene, true);
            pinnedScene = scene;
        }

        void ReleaseScenePin()
        {
            // Object destruction removes Unity's component hold and the lease
            // performs the matching Addressables release once.
            // Do not call Release here: object teardown order is not a safe
            // place to invoke Addressables, and a deliberate release followed
            // by a later Destroy could double-release the same handle.
            if (pinnedScene != null) pinnedScene = null;
        }

        /// <summary>
        /// Uses case-insensitive substring matches. A null or empty name also counts as a menu, so
        /// an unknown destination leads to recruits being abandoned rather than carried.
        /// </summary>
        static bool IsMenuScene(string scene)
        {
            return string.IsNullOrEmpty(scene)
                || scene.IndexOf(
                    "Menu", StringComparison.OrdinalIgnoreCase) >= 0
                || scene.IndexOf(
                    "Quit_To", StringComparison.OrdinalIgnoreCase) >= 0
                || scene.IndexOf(
                    "Cinematic", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns false for a missing, dead or abandoning recruit. Otherwise it clears combat
        /// state and records then disables RestartOnEnable on every owned FSM, and pins the source
        /// scene. It also moves the actor to the root under DontDestroyOnLoad and deactivates it.
        /// </summary>
        bool BeginTransfer()
        {
            if (actorRoot == null || health == null || health.GetIsDead()
                || abandoning)
                return false;

            // Detach before the departure, so carrying survives no matter in
            // which order other scene handlers run.
            transferring = true;
            warping = false;
            combatTarget = null;
            targetLocked = false;
            recoveringTarget = false;
            transferFsmState.Clear();

            // The true argument includes FSMs on inactive children, so every owned FSM is covered.
            PlayMakerFSM[] ownedFsms =
                actorRoot.GetComponentsInChildren<PlayMakerFSM>(true);
            for (int i = 0; i < ownedFsms.Length; i++)
            {
                if (ownedFsms[i] == null || ownedFsms[i].Fsm == null) continue;
                FsmRestartState state = new FsmRestartState();
                state.Fsm = ownedFsms[i];
                state.RestartOnEnable = ownedFsms[i].Fsm.RestartOnEnable;
                // With RestartOnEnable off, reactivating the actor after arrival resumes each FSM
                // where it was; ArriveWithHero restores the saved values.
                ownedFsms[i].Fsm.RestartOnEnable = false;
                transferFsmState.Add(state);
            }

            WeaverRecruitLifetime.Detach(actorRoot, false);
            // The source scene is pinned before it unloads, so the assets backing the recruit stay
            // held during the trip.
            if (pinnedScene == null) PinSourceScene(actorRoot.scene.name);
            // DontDestroyOnLoad applies to root objects, so the actor is unparented first; true
            // keeps its world position.
            actorRoot.transform.SetParent(null, true);
            DontDestroyOnLoad(actorRoot);
            if (targetProxy != null)
            {
                targetProxy.transform.SetParent(null, true);
                DontDestroyOnLoad(targetProxy);
            }
            // The actor stays inactive while it is carried, so its scripts and FSMs do not run
            // during the load.
            actorRoot.SetActive(false);
            return true;
        }

        static void BeginAllTransfers(GameManager.SceneLoadInfo info)
        {
            // A missing load info gives a null destination, which IsMenuScene treats as a menu.
            string destination = info != null ? info.SceneName : null;
            bool toMenu = IsMenuScene(destination);
            // The sceneLoaded handler is installed lazily, only once for the process.
            if (!sceneHookInstalled)
            {
                sceneHookInstalled = true;
                SceneManager.sceneLoaded += OnSceneLoadedForTransfer;
            }

            WeaverNeedolinCharm[] snapshot =
                new WeaverNeedolinCharm[Active.Count];
            Active.CopyTo(snapshot);
            int carried = 0;
            for (int i = 0; i < snapshot.Length; i++)
            {
                WeaverNeedolinCharm charm = snapshot[i];
                if (charm == null) continue;
                // Recruits already in transit are counted but not restarted, so a repeated call
                // neither detaches them twice nor adds them again.
                if (charm.transferring) { carried++; continue; }

                bool accepted = false;
                if (!toMenu)
                {
                    try { accepted = charm.BeginTransfer(); }
                    catch (Exception ex)
                    {
                        WeaverCrestPlugin.ModLog.LogError(
                            "Needolin recruit transfer failed for '"
                            + (charm.actorRoot != null
                                ? charm.actorRoot.name : "<null>")
                            + "': " + ex);
                        accepted = false;
                    }
                }

                if (accepted)
                {
                    if (!Transfers.Contains(charm)) Transfers.Add(charm);
                    carried++;
                }
                else
                {
                    // transferring is reset here because BeginTransfer may have set it before
                    // throwing.
                    charm.transferring = false;
                    charm.AbandonForSceneTransition();
                }
            }

            if (carried > 0)
            {
                // Storing the current load count means arrival waits until at least one more scene
                // has loaded.
                transferDepartureGeneration = sceneLoads;
                transferStartedAt = Time.unscaledTime;
                WeaverCrestPlugin.ModLog.LogInfo("Needolin carrying " + carried
                    + " recruit(s) to '" + destination + "'.");
            }
        }

        /// <summary>
        /// Arrival requires a live hero in position and not transitioning, no pending scene-ready
        /// wait, and a game manager in the PLAYING state outside a transition.
        /// </summary>
        static bool IsHeroReadyForArrival()
        {
            HeroController hero = HeroController.instance;
            if (hero == null || !hero.isHeroInPosition || hero.cState.transitioning
                || hero.cState.dead
                || GameManager.IsWaitingForSceneReady)
                return false;
            GameManager gm = GameManager.SilentInstance;
            return gm != null && !gm.IsInSceneTransition
                && gm.GameState == GameState.PLAYING;
        }

        internal static void TickTransfers()
        {
            if (Transfers.Count == 0) return;

            // Wait until a scene has loaded since the departure and Hornet is
            // in position in a playable scene; give up after a minute.
            bool ready = sceneLoads != transferDepartureGeneration
                && IsHeroReadyForArrival();
            if (!ready)
            {
                // The 60 s limit counts from the last departure that carried anyone.
                if (Time.unscaledTime - transferStartedAt > 60.0f)
                    DropAllTransfers("Hornet never arrived in a playable scene");
                return;
            }

            // The list is copied and cleared before arrivals, so each carried recruit is handled
            // in a single pass; its array index serves as its arrival slot.
            WeaverNeedolinCharm[] arriving = Transfers.ToArray();
            Transfers.Clear();
            for (int i = 0; i < arriving.Length; i++)
            {
                WeaverNeedolinCharm charm = arriving[i];
                if (charm == null || charm.actorRoot == null) continue;
                try { charm.ArriveWithHero(i); }
                catch (Exception ex)
                {
                    WeaverCrestPlugin.ModLog.LogError(
                        "Needolin recruit arrival failed for '"
                        + charm.actorRoot.name + "': " + ex);
                    // The actor is captured first so it can still be destroyed regardless of what
                    // AbandonForSceneTransition does to actorRoot.
                    GameObject broken = charm.actorRoot;
                    // A failed arrival leaves a half-moved actor behind:
                    // release the charm and destroy the actor.
                    charm.transferring = false;
                    charm.AbandonForSceneTransition();
                    if (broken != null) Destroy(broken);
                }
            }
        }

        void ArriveWithHero(int slot)
        {
            // The active scene is the destination, and moving the actor into it ties its lifetime
            // to that scene again.
            Scene scene = SceneManager.GetActiveScene();
            SceneManager.MoveGameObjectToScene(actorRoot, scene);
            if (targetProxy != null)
                SceneManager.MoveGameObjectToScene(targetProxy, scene);

            // Flying state and slot decide where the arrival point is placed, so several recruits
            // arriving together get separate slots.
            Vector3 arrival = WeaverRecruitWarp.FindArrivalRoot(actorRoot,
                IsFlyingForWarp(), slot);
            actorRoot.transform.position = arrival;
            Rigidbody2D rb = actorRoot.GetComponent<Rigidbody2D>();
            if (rb != null)
            {
                // Transform and body are both set so they agree on the next physics step, and the
                // velocity carried from the old scene is zeroed.
                rb.position = arrival;
                rb.linearVelocity = Vector2.zero;
                // Gravity and constraints intentionally remain as they were.
            }

            // The actor is activated while RestartOnEnable is still off; the saved flags are
            // restored only afterwards, and only for FSMs that still exist.
            actorRoot.SetActive(true);
            for (int i = 0; i < transferFsmState.Count; i++)
            {
                if (transferFsmState[i].Fsm != null && transferFsmState[i].Fsm.Fsm != null)
                {
                    transferFsmState[i].Fsm.Fsm.RestartOnEnable =
                        transferFsmState[i].RestartOnEnable;
                }
            }
            transferFsmState.Clear();
            transferring = false;

            // The recruit's per-scene registrations are rebuilt for the new scene, and stale
            // ignore entries from the old scene are cleared.
            if (actorLifetime != null) actorLifetime.Claim();
            RegisterOwnedObjects();
            WeaverDamageHeroRegistry.SeedActiveScene();
            WeaverLegacyDamageFsmRegistry.SeedActiveScene();
            AttachDamageBridges();
            ignoredTargetsUntil.Clear();
            RefreshEnemySnapshot();
            UpdateTargetProxy();
            Bounds arrivalBounds = WeaverRecruitWarp.GetActorBounds(actorRoot);
            WeaverRecruitWarp.PlayEffect(false, arrivalBounds.center,
                Mathf.Max(arrivalBounds.size.x, arrivalBounds.size.y));
            WeaverCrestPlugin.ModLog.LogInfo("Needolin recruit '" + actorRoot.name
                + "' followed Hornet into '" + scene.name + "' (hp=" + health.hp + ").");
        }

        /// <summary>
        /// Each carried recruit is abandoned and its actor destroyed, since an inactive object kept
        /// under DontDestroyOnLoad would otherwise outlive the transfer.
        /// </summary>
        static void DropAllTransfers(string reason)
        {
            WeaverNeedolinCharm[] dropped = Transfers.ToArray();
            Transfers.Clear();
            for (int i = 0; i < dropped.Length; i++)
            {
                WeaverNeedolinCharm charm = dropped[i];
                if (charm == null) continue;
                GameObject brokenActor = charm.actorRoot;
                charm.transferring = false;
                charm.AbandonForSceneTransition();
                if (brokenActor != null) Destroy(brokenActor);
            }
            if (dropped.Length > 0)
                WeaverCrestPlugin.ModLog.LogInfo("Needolin dropped " + dropped.Length
                    + " carried recruit(s): " + reason + ".");
        }

        /// <summary>Some recruits park in a standby state that only a wake
        /// event leaves.  Once an FSM has stayed in the same such state for
        /// 0.3 seconds, send it that wake event.</summary>
        void RescueFromDormantState(float now)
        {
            // Only FSMs on the actor's root object are examined.
            PlayMakerFSM[] fsms = actorRoot.GetComponents<PlayMakerFSM>();
            for (int f = 0; f < fsms.Length; f++)
            {
                PlayMakerFSM fsm = fsms[f];
                if (fsm == null || !fsm.enabled || !IsFsmReady(fsm)
                    || fsm.Fsm.ActiveState == null)
                    continue;
                string wake = GetStandbyWakeEvent(fsm.Fsm.ActiveState);
                if (wake == null)
                {
                    if (fsm == dormantFsm) dormantFsm = null;
                    continue;
                }
                string stateName = fsm.Fsm.ActiveState.Name;
                // Only one FSM and state pair is tracked at a time; any change restarts the 0.3 s
                // clock from this tick.
                if (fsm != dormantFsm || stateName != dormantState)
                {
                    dormantFsm = fsm;
                    dormantState = stateName;
                    dormantSince = now;
                    continue;
                }
                if (now - dormantSince < 0.30f) continue;

                // Back off for a second before the same state is woken again.
                dormantSince = now + 1.0f;
                WeaverCrestPlugin.ModLog.LogInfo("Needolin recruit '"
                    + actorRoot.name + "' was parked in standby state "
                    + fsm.FsmName + "/" + stateName + "; sent " + wake + ".");
                fsm.SendEvent(wake);
            }
        }

        /// <summary>Per-record profile rows, loaded once from the embedded
        /// recruit_profiles.tsv resource (record, FSM, kind, state, event).
        /// Returns null when the record has no profile.</summary>
        static List<ProfileRow> FindProfile(string record)
        {
            // The dictionary is assigned before reading, so a failed load leaves an empty or
            // partial table that is not retried.
            if (profiles == null)
            {
                profiles = new Dictionary<string, List<ProfileRow>>();
                try
                {
                    using (Stream stream = typeof(WeaverNeedolinCharm).Assembly
                        .GetManifestResourceStream(
                            "WeaverCrest.Assets.Data.recruit_profiles.tsv"))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Columns are record, FSM, kind, state and event; rows with fewer than
                            // five are skipped, and extra columns are ignored.
                            string[] cols = line.Split('\t');
                            if (cols.Length < 5) continue;
                            ProfileRow row = new ProfileRow();
                            row.Fsm = cols[1]; row.Kind = cols[2];
                            row.State = cols[3]; row.Event = cols[4];
                            List<ProfileRow> rows;
                            if (!profiles.TryGetValue(cols[0], out rows))
                            {
                                rows = new List<ProfileRow>();
                                profiles.Add(cols[0], rows);
                            }
                            rows.Add(row);
                        }
                    }
                    WeaverCrestPlugin.ModLog.LogInfo("Recruit profiles loaded: "
                        + profiles.Count + " enemies.");
                }
                catch (Exception ex)
                {
                    WeaverCrestPlugin.ModLog.LogError(
                        "Recruit profiles failed to load: " + ex);
                }
            }
            List<ProfileRow> result;
            // A null record, or one missing from the table, yields null.
            return record != null && profiles.TryGetValue(record, out result)
                ? result : null;
        }

        /// <summary>Applies the recruit's profile: a standby state gets its
        /// wake event, and an engage state with a live target gets its event
        /// once the FSM has idled there for a second.</summary>
        void DriveProfile(float now)
        {
            // The profile is resolved once per recruit; without an explicit ProfileRecord, the
            // journal record name derived from its health is used.
            if (!profileResolved)
            {
                profileResolved = true;
                if (ProfileRecord == null)
                {
                    EnemyJournalRecord derived = WeaverWovenAllies.GetRecord(health);
                    ProfileRecord = derived != null ? derived.name : null;
                }
                profile = FindProfile(ProfileRecord);
            }
            // nextProfileEvent rate-limits all profile events for this recruit together.
            if (profile == null || now < nextProfileEvent) return;

            bool hasTarget = combatTarget != null && !combatTarget.GetIsDead();
            PlayMakerFSM[] fsms = actorRoot.GetComponents<PlayMakerFSM>();
            for (int f = 0; f < fsms.Length; f++)
            {
                PlayMakerFSM fsm = fsms[f];
                if (fsm == null || !fsm.enabled || !IsFsmReady(fsm)
                    || fsm.Fsm.ActiveState == null)
                    continue;
                string stateName = fsm.Fsm.ActiveState.Name;
                for (int r = 0; r < profile.Count; r++)
                {
                    ProfileRow row = profile[r];
                    if (row.Fsm != fsm.FsmName || row.State != stateName)
                        continue;

                    // Standby rows fire immediately whether or not there is a target, and only one
                    // event is sent per call.
                    if (row.Kind == "standby")
                    {
                        nextProfileEvent = now + 1.0f;
                        WeaverCrestPlugin.ModLog.LogInfo("Recruit profile '"
                            + ProfileRecord + "': " + fsm.FsmName + "/" + stateName
                            + " is standby; sent " + row.Event + ".");
                        fsm.SendEvent(row.Event);
                        return;
                    }
                    if (row.Kind == "engage" && hasTarget)
                    {
                        // An engage row needs the same FSM and state for 1 s with a live target.
                        // After a send, engageSince moves 0.5 s ahead, so a repeat in that state
                        // needs 1.5 s, matching nextProfileEvent.
                        if (fsm != engageFsm || stateName != engageState)
                        {
                            engageFsm = fsm; engageState = stateName;
                            engageSince = now;
                            continue;
                        }
                        if (now - engageSince < 1.0f) continue;
                        engageSince = now + 0.5f;
                        nextProfileEvent = now + 1.5f;
                        WeaverCrestPlugin.ModLog.LogInfo("Recruit profile '"
                            + ProfileRecord + "': idle in " + fsm.FsmName
                            + "/" + stateName + " with target '"
                            + combatTarget.gameObject.name + "'; sent "
                            + row.Event + ".");
                        fsm.SendEvent(row.Event);
                        return;
                    }
                }
            }
        }

        /// <summary>Whether the enemy's target point lies within the camera
        /// view (with a small margin) and it has an enabled, non-particle
        /// renderer.  Without a main camera every enemy counts as
        /// visible.</summary>
        internal static bool IsVisibleOnPlayfield(HealthManager enemy)
        {
            // The 0.08 margin lets points just off screen count; a z of zero or less means the
            // point is behind the camera.
            if (enemy == null) return false;
            Camera cam = Camera.main;
            if (cam == null) return true;
            Vector3 p = cam.WorldToViewportPoint(enemy.TargetPoint);
            if (p.z <= 0.0f || p.x < -0.08f || p.x > 1.08f
                || p.y < -0.08f || p.y > 1.08f)
                return false;
            Renderer[] renderers = enemy.GetComponentsInChildren<Renderer>(false);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null && renderers[i].enabled
                    && !(renderers[i] is ParticleSystemRenderer))
                    return true;
            }
            return false;
        }

        /// <summary>Once the recruit has had no target for the disengage delay
        /// and its behaviour FSM has stayed busy outside any waiting state for
        /// that long as well, return it to its native idle state.  A momentary
        /// lost-target frame does not trigger this.</summary>
        void DisengageWithoutTarget(float now)
        {
            // A negative lostTargetAt means no loss has been recorded; the busy tracker is reset
            // until the target has been gone for DisengageDelay.
            if (lostTargetAt < 0.0f || (combatTarget != null && !combatTarget.GetIsDead())
                || now - lostTargetAt < DisengageDelay)
            {
                busyFsm = null;
                return;
            }
            PlayMakerFSM fsm = behaviour;
            if (fsm == null || !fsm.enabled || !IsFsmReady(fsm)
                || fsm.Fsm.ActiveState == null)
                return;
            string stateName = fsm.Fsm.ActiveState.Name;
            string idle = FindNativeIdleState(fsm);
            // Nothing is forced when no idle state is known, or when the FSM is already idle,
            // waiting or in a standby state.
            if (idle == null || stateName == idle || IsWaitingState(fsm, stateName)
                || GetStandbyWakeEvent(fsm.Fsm.ActiveState) != null)
            {
                busyFsm = null;
                return;
            }
            // There are two stages of DisengageDelay each. For example, with a delay of 2 and the
            // target lost at 10, busy tracking starts at 12 and SetState runs at 14 if the FSM is
            // still busy.
            if (busyFsm != fsm) { busyFsm = fsm; busySince = now; return; }
            if (now - busySince < DisengageDelay) return;
            busyFsm = null;

            WeaverCrestPlugin.ModLog.LogInfo("Needolin recruit '" + actorRoot.name
                + "' has no enemy; " + fsm.FsmName + "/" + stateName
                + " -> native idle '" + idle + "'.");
            fsm.SetState(idle);
        }

        /// <summary>The native waiting state: the profile's engage states for
        /// this FSM if there are any, else the states carrying an alert
        /// transition; one whose name contains "Idle" is preferred.</summary>
        string FindNativeIdleState(PlayMakerFSM fsm)
        {
            // The result is cached per recruit from the first FSM passed in; later calls return it
            // unchanged, even when it is null.
            if (nativeIdleResolved) return nativeIdleState;
            nativeIdleResolved = true;

            List<string> candidates = new List<string>();
            if (profile != null)
            {
                for (int r = 0; r < profile.Count; r++)
                {
                    if (profile[r].Kind == "engage" && profile[r].Fsm == fsm.FsmName)
                        candidates.Add(profile[r].State);
                }
            }
            if (candidates.Count == 0 && fsm.FsmStates != null)
            {
                foreach (FsmState state in fsm.FsmStates)
                    if (IsWaitingState(fsm, state.Name)) candidates.Add(state.Name);
            }
            // The first candidate whose name contains "Idle" wins; otherwise the first candidate
            // is used.
            for (int i = 0; i < candidates.Count; i++)
                if (candidates[i].IndexOf("Idle", StringComparison.OrdinalIgnoreCase)
                    >= 0) { nativeIdleState = candidates[i]; break; }
            if (nativeIdleState == null && candidates.Count > 0)
                nativeIdleState = candidates[0];
            if (nativeIdleState != null)
                WeaverCrestPlugin.ModLog.LogInfo("Needolin recruit '" + actorRoot.name
                    + "' native idle = " + fsm.FsmName + "/" + nativeIdleState + ".");
            return nativeIdleState;
        }

        /// <summary>
        /// A state counts as waiting if any transition leaves on ALERT, AGGRO, ALERTED or IN RANGE;
        /// every state with a matching name is checked.
        /// </summary>
        static bool IsWaitingState(PlayMakerFSM fsm, string stateName)
        {
            if (fsm.FsmStates == null) return false;
            foreach (FsmState state in fsm.FsmStates)
            {
                if (state.Name != stateName) continue;
                FsmTransition[] transitions = state.Transitions;
                for (int i = 0; transitions != null && i < transitions.Length; i++)
                {
                    string eventName = transitions[i].EventName;
                    if (eventName == "ALERT" || eventName == "AGGRO"
                        || eventName == "ALERTED" || eventName == "IN RANGE")
                        return true;
                }
            }
            return false;
        }

        void CaptureBody()
        {
            // A renderer on the root is preferred unless it is a particle renderer.
            Renderer rootRenderer = actorRoot.GetComponent<Renderer>();
            if (rootRenderer != null && !(rootRenderer is ParticleSystemRenderer))
                bodyRenderer = rootRenderer;
            else
            {
                // Not every recruit renders on its root: fall back to the first
                // enabled, mostly opaque tk2d sprite among its children.
                tk2dSprite[] sprites = actorRoot.GetComponentsInChildren<tk2dSprite>(true);
                for (int i = 0; i < sprites.Length && bodyRenderer == null; i++)
                {
                    Renderer r = sprites[i] != null ? sprites[i].GetComponent<Renderer>() : null;
                    if (r != null && r.enabled && sprites[i].color.a > 0.5f)
                        bodyRenderer = r;
                }
            }
            bodySprite = bodyRenderer != null ? bodyRenderer.GetComponent<tk2dSprite>() : null;
            // A layer of -1 and bodyCaptured false mark that no body renderer was found.
            bodyLayer = bodyRenderer != null ? bodyRenderer.gameObject.layer : -1;
            bodyCaptured = bodyRenderer != null;
        }

        /// <summary>Gate for native startup: the recruit is active, its
        /// behaviour FSM has started and entered a state, and its body is
        /// shown.</summary>
        internal bool ValidateNativeStartup(out string failure)
        {
            // The checks run in order, and the first failure's message is the one reported.
            failure = null;
            if (actorRoot == null || !actorRoot.activeInHierarchy || !IsActiveRecruit)
                failure = "recruit object/adapter is inactive";
            else if (behaviour == null || !behaviour.enabled
                || !IsFsmReady(behaviour) || !behaviour.Fsm.Started
                || behaviour.Fsm.ActiveState == null)
                failure = "native behaviour has not entered a state";
            else if (bodyRenderer == null || !bodyRenderer.gameObject.activeInHierarchy
                || !bodyRenderer.enabled || bodyRenderer.forceRenderingOff
                || (bodySprite != null && bodySprite.color.a <= 0.01f))
                failure = "native body is still hidden";
            return failure == null;
        }
    }
}
