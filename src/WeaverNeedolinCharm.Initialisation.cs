/*
 * Turns a recruited enemy into a friendly follower and then drives it each frame. Initialise runs
 * an ordered series of checks and FSM adaptations; any failure before components are attached goes
 * through RejectInitialisation, which undoes the recorded replacements, range ownership and proxy.
 * Once past those checks the charm attaches hurtbox, body-contact and damage-bridge components,
 * leaves the hostile battle count, and registers every object under the actor in the shared
 * OwnedObjects map. It then joins Active and plays a cosmetic possession effect whose failure
 * cannot undo the recruit. After that, Update runs follow, dormancy, targeting and hurtbox work on
 * separate unscaled-time timers, and FixedUpdate walks or flies the actor toward targetProxy while
 * it has no combat target.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod;

/// <summary>
/// An enemy recruited by the explicitly activated Needolin.
/// </summary>
internal sealed partial class WeaverNeedolinCharm : MonoBehaviour
{
    /// <summary>
    /// Returns false when the detector is null or not under a live charm (missing, disabled or
    /// abandoning), so result carries no answer. Returns true when a live charm decides, with
    /// result true only if it has a combat target in line of sight.
    /// </summary>
    internal static bool TryEvaluateLineOfSight(LineOfSightDetector detector, out bool result)
    {
        result = false;
        if (detector == null)
        {
            return false;
        }

        // GetComponentInParent also checks the detector's own object, so a detector on the actor
        // root or any child resolves to the same charm.
        WeaverNeedolinCharm charm = detector.GetComponentInParent<WeaverNeedolinCharm>();
        if (charm == null || !charm.enabled || charm.abandoning)
        {
            return false;
        }

        result = charm.combatTarget != null && charm.HasLineOfSight(charm.combatTarget);
        return true;
    }

    /// <summary>
    /// Resolves the live charm behind an object in three steps: the OwnedObjects cache, then a
    /// charm in the object's own hierarchy, then a friendly projectile-owner marker. Returns null
    /// when all three fail.
    /// </summary>
    private static WeaverNeedolinCharm GetCharmedOwner(GameObject source)
    {
        if (source == null)
        {
            return null;
        }

        int id = source.GetInstanceID();
        if (OwnedObjects.TryGetValue(id, out WeaverNeedolinCharm owner))
        {
            if (owner != null && owner.enabled && !owner.abandoning)
            {
                return owner;
            }

            // A cached owner that was destroyed, disabled or is abandoning is dropped, so later
            // lookups for this id go straight to the hierarchy search.
            OwnedObjects.Remove(id);
        }

        WeaverNeedolinCharm directOwner = source.GetComponentInParent<WeaverNeedolinCharm>();
        if (directOwner != null && directOwner.enabled && !directOwner.abandoning)
        {
            return directOwner;
        }

        WeaverCharmedProjectileOwner projectileOwner =
            source.GetComponentInParent<WeaverCharmedProjectileOwner>();
        // If the nearest marker is missing or not friendly, FindFriendly gets a second chance
        // before null is returned.
        if (projectileOwner == null || !projectileOwner.IsFriendly)
        {
            projectileOwner = WeaverCharmedProjectileOwner.FindFriendly(source);
        }

        return projectileOwner == null ? null : projectileOwner.Owner;
    }

    /// <summary>
    /// Order matters. Every rejection happens before the lifetime component is claimed, so
    /// RejectInitialisation only has to undo FSM replacements, range ownership and the proxy, never
    /// any attached components. Returns true only after the actor is fully wired in.
    /// </summary>
    private bool Initialise(HealthManager target, int maxHp)
    {
        health = target;
        actorRoot = target.gameObject;
        CaptureBody();
        family = IdentifyFamily(actorRoot);
        // fixedSurfaceEnemy makes FixedUpdate skip walker and flying follow, and it changes the
        // logged mode.
        fixedSurfaceEnemy = family == EnemyFamily.TarSlug || IsConfiguredFixedEnemy(actorRoot);
        standardBoneHunter = family == EnemyFamily.Generic &&
            IsAuditedInstanceName(actorRoot.name, "Bone Hunter");
        boneHunterWakeIssued = false;
        loggedBoneHunterSurfaceHold = false;

        // The global Hero check runs both before and after the binding steps. A failure at the
        // second check is reported as caused by the adapter.
        if (!ValidateGlobalHeroInvariant())
        {
            return RejectInitialisation("the PlayMaker global Hero reference was invalid");
        }

        // Generic actors may use any usable FSM. Named families require their specific Behaviour
        // FSM, and the two failures log different reasons.
        behaviour = family == EnemyFamily.Generic
            ? FindGenericBehaviourFsm()
            : FindBehaviourFsm(actorRoot);
        if (behaviour == null)
        {
            return RejectInitialisation(family == EnemyFamily.Generic
                ? "generic actor has no usable PlayMaker FSM (" + DescribeFsms(actorRoot) + ")"
                : "missing audited Behaviour FSM");
        }

        if (!ValidateAuxiliaryFsms(out string auxiliaryError))
        {
            return RejectInitialisation(auxiliaryError);
        }

        if (!ValidateFamilyStates(out string stateError))
        {
            return RejectInitialisation(stateError);
        }

        // TarSlug actors get no proxy, so targetProxy stays null for them.
        if (family != EnemyFamily.TarSlug)
        {
            // DontSave keeps the proxy out of scene saving. It starts at the actor's position so
            // the first follow distance is zero.
            targetProxy = new GameObject("Weaver Charmed Target Proxy")
            {
                layer = 0,
                hideFlags = HideFlags.DontSave
            };
            targetProxy.transform.position = actorRoot.transform.position;
        }

        // Runs after the proxy exists. The binding count it returns is used for the warning below
        // and the final log line.
        if (!BindAuditedTargetActions(out int targetFieldBindings, out string bindError))
        {
            return RejectInitialisation(bindError);
        }

        if (!ValidateNoUnboundHeroAction(out string unboundHeroError))
        {
            return RejectInitialisation("unadapted Hero action reference: " + unboundHeroError);
        }

        int damaging = CountDamagingSpawnSlots();
        int heroActions = CountGetHeroActions();
        // This is only a warning, not a rejection. A non-TarSlug actor with no bound target fields
        // and no GetHero actions is still recruited.
        if (family != EnemyFamily.TarSlug && targetFieldBindings == 0 && heroActions == 0)
        {
            WeaverCrestPlugin.ModLog.LogWarning(
                "Needolin recruit '" + actorRoot.name + "' has no FSM Hero reference to retarget; " +
                "it follows through its walker only (" + DescribeFsms(actorRoot) + ").");
        }

        BindLocalWalkerTargets();

        if (!RegisterAuditedRanges(out string rangeError))
        {
            return RejectInitialisation(rangeError);
        }

        if (!ValidateGlobalHeroInvariant())
        {
            return RejectInitialisation("adapter changed the PlayMaker global Hero reference");
        }

        if (!AdaptVerifiedDirectDamageGeometry(out string geometryError))
        {
            return RejectInitialisation(geometryError);
        }

        // A HealthManager with no enemy hurtbox is rejected. The hurtbox array found here is
        // shared by both friendly hurtbox and body-contact components.
        Collider2D[] enemyHurtboxes = GetHealthHurtboxes(health);
        if (enemyHurtboxes.Length == 0)
        {
            return RejectInitialisation("HealthManager has no verified native enemy hurtbox");
        }

        // The hitbox count only decides whether the informational log is written. Zero hitboxes
        // still leads to recruitment.
        DamageHero[] heroDamagers = actorRoot.GetComponentsInChildren<DamageHero>(true);
        int adaptableHitboxes = 0;
        for (int i = 0; i < heroDamagers.Length; i++)
        {
            if (GetDamageColliders(heroDamagers[i]).Length > 0)
            {
                adaptableHitboxes++;
            }
        }

        if (adaptableHitboxes == 0)
        {
            WeaverCrestPlugin.ModLog.LogInfo(
                "Needolin recruit '" + actorRoot.name + "' has no native DamageHero collider; " +
                "it fights through body contact and its projectiles.");
        }

        // An existing lifetime component is reused rather than stacked, so an actor recruited
        // again keeps a single lifetime component.
        actorLifetime = actorRoot.GetComponent<WeaverFriendlyActorLifetime>();
        if (actorLifetime == null)
        {
            actorLifetime = actorRoot.AddComponent<WeaverFriendlyActorLifetime>();
        }
        // From here on nothing rejects, so the charm counts as committed.
        actorLifetime.Claim();

        hurtbox = actorRoot.AddComponent<WeaverFriendlyHurtbox>();
        hurtbox.Initialise(this, health);
        hurtbox.SetHurtboxes(enemyHurtboxes);

        bodyContactDamage = actorRoot.AddComponent<WeaverFriendlyBodyContactDamage>();
        bodyContactDamage.Initialise(this, health, enemyHurtboxes);

        AttachDamageBridges();
        RemoveFromHostileBattleCount();

        // The death handler is subscribed only after all rejection points, so a rejected charm
        // never leaves a handler on the HealthManager.
        health.OnDeath += OnEnemyDeath;
        RegisterOwnedObjects();
        ConvertScriptedGrabGeometry();
        Active.Add(this);

        Scene sourceScene = actorRoot.scene;
        // The source scene is pinned only while woven is false.
        if (!woven)
        {
            PinSourceScene(sourceScene.name);
        }

        // Primes the enemy list and proxy position now, instead of waiting for Update's timers.
        RefreshEnemySnapshot();
        UpdateTargetProxy();
        PlayRecruitmentPossessionEffect();

        WeaverCrestPlugin.ModLog.LogInfo(
            "Needolin charmed '" + actorRoot.name + "' (originalHP=" + maxHp +
            ", adapter=" + family +
            ", mode=" + (fixedSurfaceEnemy ? "fixed native area" : "native mobile follower") +
            ", privateTargetFields=" + targetFieldBindings +
            ", getHero=" + heroActions +
            ", damagingSpawnSlots=" + damaging +
            ", hurtboxes=" + hurtbox.HurtboxCount +
            ", nativeDamageSources=" +
            actorRoot.GetComponentsInChildren<WeaverCharmedDamageBridge>(true).Length +
            ", crossScene=resource-pinned transfer).");
        return true;
    }

    /// <summary>
    /// Finds and caches the possession prefab, spawns it at the actor's target point, and plays its
    /// possession sequence. Every failure, including a thrown one, is caught and only logged, so
    /// the recruit always survives this step.
    /// </summary>
    private void PlayRecruitmentPossessionEffect()
    {
        try
        {
            if (silkPossessionPrefab == null)
            {
                // The scan runs only while the prefab is uncached. The first match is kept and
                // reused by every later recruitment.
                GameObject[] loadedPrefabs = Resources.FindObjectsOfTypeAll<GameObject>();
                for (int i = 0; i < loadedPrefabs.Length; i++)
                {
                    GameObject candidate = loadedPrefabs[i];
                    // An object whose scene is not valid is not part of any scene, so only asset
                    // prefabs qualify, not live instances already in the world.
                    if (candidate != null && !candidate.scene.IsValid() &&
                        string.Equals(candidate.name, "Silk Possession Obj", StringComparison.Ordinal) &&
                        candidate.GetComponent<SilkPossession>() != null)
                    {
                        silkPossessionPrefab = candidate;
                        break;
                    }
                }

            }

            if (silkPossessionPrefab == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Needolin recruitment succeeded, but native global-pool prefab " +
                    "'Silk Possession Obj' was not loaded; the recruit remains active.");
                return;
            }

            // Prefers the HealthManager target point and falls back to the root position.
            Vector3 effectPosition = health != null ? health.TargetPoint : actorRoot.transform.position;
            EnemyHitEffectsRegular hitEffects = actorRoot != null
                ? actorRoot.GetComponent<EnemyHitEffectsRegular>()
                : null;
            // The offset comes from the hit-effect origin when there is one. Otherwise it is the
            // gap between the target point and the root; for example, a target point at y 3.5 and
            // a root at y 2 give an offset of 1.5.
            float effectOffsetY = hitEffects != null
                ? hitEffects.EffectOrigin.y
                : effectPosition.y - actorRoot.transform.position.y;
            bool blackThreadWorld = PlayerData.instance != null && PlayerData.instance.blackThreadWorld;
            // The black thread world flag doubles as requireGate, so the gate must be found in
            // that world but may be absent otherwise.
            GameObject effectObject = SpawnWhitePossessionOutsideBlackThreadGate(
                effectPosition,
                blackThreadWorld);
            SilkPossession possession = effectObject != null
                ? effectObject.GetComponent<SilkPossession>()
                : null;
            // A clone without the component is turned into an exception, so it reaches the shared
            // catch and its warning.
            if (possession == null)
            {
                throw new InvalidOperationException("spawned Silk Possession Obj has no SilkPossession component");
            }

            possession.SetEnemy(actorRoot);
            possession.SetOffsetY(effectOffsetY);
            possession.PlayPossess();

            WeaverCrestPlugin.ModLog.LogInfo(
                "Needolin recruitment played native '" + effectObject.name + "' PlayPossess sequence for '" +
                actorRoot.name + "' (blackThreadWorld=" + blackThreadWorld + ", whiteGateBypassed=" +
                blackThreadWorld + ").");
        }
        catch (Exception ex)
        {
            // The charm is already committed; the cosmetic beat must not roll it back.
            WeaverCrestPlugin.ModLog.LogWarning(
                "Needolin recruit stayed active after its possession effect failed: " + ex);
        }
    }

    /// <summary>
    /// Instantiates under an inactive staging parent, so the clone is inactive in hierarchy and its
    /// OnEnable does not run before the matching gates are disabled. On failure the clone is
    /// destroyed and the exception rethrown. The staging object is destroyed on both paths.
    /// </summary>
    private static GameObject SpawnWhitePossessionOutsideBlackThreadGate(Vector3 position, bool requireGate)
    {
        GameObject staging = new GameObject("Weaver White Possession Staging")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        staging.SetActive(false);

        GameObject spawned = null;
        try
        {
            // Passing false for worldPositionStays makes the placement local to staging. The world
            // position is then set explicitly on the next lines.
            spawned = UnityEngine.Object.Instantiate(silkPossessionPrefab, staging.transform, false);
            spawned.name = "Silk Possession Obj(Weaver Recruitment)";
            spawned.transform.position = position;

            int gateComponents = 0;
            DeactivateIfPlayerdataTrue[] gates = spawned.GetComponents<DeactivateIfPlayerdataTrue>();
            for (int i = 0; i < gates.Length; i++)
            {
                DeactivateIfPlayerdataTrue gate = gates[i];
                if (gate != null &&
                    string.Equals(gate.boolName, "blackThreadWorld", StringComparison.Ordinal) &&
                    gate.objectToDeactivate == null)
                {
                    // Exactly disable only the root onEnable gate. Every child remains attached.
                    gate.enabled = false;
                    gateComponents++;
                }
            }
            // With requireGate set, exactly one matching gate must be disabled. Zero or two
            // matches both throw. Without requireGate any count is accepted.
            if (requireGate && gateComponents != 1)
            {
                throw new InvalidOperationException(
                    "white Silk Possession Obj did not expose its exact blackThreadWorld root gate");
            }

            // Detaching from the inactive staging parent is what lets the clone become active, if
            // the prefab is active. By then its gate is already off. World position is kept.
            spawned.transform.SetParent(null, true);
            return spawned;
        }
        catch
        {
            if (spawned != null)
            {
                UnityEngine.Object.Destroy(spawned);
            }
            throw;
        }
        finally
        {
            // The clone was detached on success, so destroying staging removes only the empty
            // holder.
            UnityEngine.Object.Destroy(staging);
        }
    }

    /// <summary>
    /// Takes the actor out of whatever battle it belongs to. The battle scene is read through a
    /// reflected HealthManager field, with a fallback to the battle scene above the wave. The field
    /// is then cleared, and the count is adjusted once. Nothing is counted when no battle scene is
    /// found.
    /// </summary>
    private void RemoveFromHostileBattleCount()
    {
        if (actorRoot == null || health == null)
        {
            return;
        }

        BattleScene battleScene = BattleSceneField != null
            ? BattleSceneField.GetValue(health) as BattleScene
            : null;
        BattleWave wave = actorRoot.GetComponentInParent<BattleWave>();

        if (battleScene == null && wave != null)
        {
            // Used only when the HealthManager holds no battle reference but the actor sits inside
            // a wave.
            battleScene = wave.GetComponentInParent<BattleScene>();
        }

        if (wave != null)
        {
            // Preserve native wave membership reporting while making that hostile
            // wave irrelevant to the current battle's generation/radiance count.
            actorRoot.transform.SetParent(null, true);
        }

        if (battleScene == null)
        {
            return;
        }

        // Clearing the field detaches the HealthManager from the battle before the count changes.
        // If the reflected field is unavailable, the write is skipped but the count still changes.
        BattleSceneField?.SetValue(health, null);
        // A wave member was already detached above, so the battle recounts. A wave-less enemy is
        // decremented exactly once instead.
        if (wave != null)
        {
            battleScene.CheckEnemies();
        }
        else
        {
            battleScene.DecrementEnemy();
        }
    }

    /// <summary>
    /// Counts spawn actions, in all ready FSMs, whose prefab can damage the Hero. Actions that are
    /// spawn-like but have no prefab are not counted. The result is used only for logging.
    /// </summary>
    private int CountDamagingSpawnSlots()
    {
        int count = 0;
        PlayMakerFSM[] readyFsms = ReadyFsms(actorRoot);
        for (int fsmIndex = 0; fsmIndex < readyFsms.Length; fsmIndex++)
        {
            // Null FSM entries and FSMs without states are skipped.
            FsmState[] states = readyFsms[fsmIndex] != null ? readyFsms[fsmIndex].FsmStates : null;
            if (states == null)
            {
                continue;
            }

            for (int stateIndex = 0; stateIndex < states.Length; stateIndex++)
            {
                FsmStateAction[] actions = states[stateIndex].Actions;
                if (actions == null)
                {
                    continue;
                }

                for (int actionIndex = 0; actionIndex < actions.Length; actionIndex++)
                {
                    if (TryGetSpawnPrefab(
                            actions[actionIndex],
                            out GameObject prefab,
                            out bool spawnAction)
                        && PrefabCanDamageHero(prefab))
                    {
                        count++;
                    }
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Sums the GetHero actions across all ready FSMs. The total feeds the no-retarget warning in
    /// Initialise.
    /// </summary>
    private int CountGetHeroActions()
    {
        int count = 0;
        PlayMakerFSM[] readyFsms = ReadyFsms(actorRoot);
        for (int fsmIndex = 0; fsmIndex < readyFsms.Length; fsmIndex++)
        {
            count += CountGetHeroActions(readyFsms[fsmIndex]);
        }
        return count;
    }

    /// <summary>
    /// Counts GetHero actions in one FSM. Returns 0 for a null FSM or one without states.
    /// </summary>
    private static int CountGetHeroActions(PlayMakerFSM fsm)
    {
        FsmState[] states = fsm != null ? fsm.FsmStates : null;
        if (states == null)
        {
            return 0;
        }

        int count = 0;
        for (int stateIndex = 0; stateIndex < states.Length; stateIndex++)
        {
            FsmStateAction[] actions = states[stateIndex].Actions;
            if (actions == null)
            {
                continue;
            }

            for (int actionIndex = 0; actionIndex < actions.Length; actionIndex++)
            {
                if (actions[actionIndex] is GetHero)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Typed spawn actions report their prefab directly. Other actions are treated by name: types
    /// starting with Spawn, Fling or CreateObject are read through a gameObject or Prefab field.
    /// spawnAction ends false only when the action is not spawn-like at all, or is spawn-like with
    /// neither field and no "Object" in its name.
    /// </summary>
    private static bool TryGetSpawnPrefab(
        FsmStateAction action,
        out GameObject prefab,
        out bool spawnAction)
    {
        prefab = null;
        spawnAction = true;

        // A broadly matching reflected fallback would conflate generic mutation actions
        // with enemy projectile payloads. These typed members are the audited contract.
        if (action is SpawnObjectFromGlobalPool typed)
        {
            prefab = typed.gameObject != null ? typed.gameObject.Value : null;
            return prefab != null;
        }
        if (action is SpawnObjectFromGlobalPoolV2 typedV2)
        {
            prefab = typedV2.gameObject != null ? typedV2.gameObject.Value : null;
            return prefab != null;
        }
        if (action is SpawnObjectFromGlobalPoolDelay typedDelay)
        {
            prefab = typedDelay.gameObject != null ? typedDelay.gameObject.Value : null;
            return prefab != null;
        }
        if (action is SpawnObjectFromGlobalPoolOverTime typedOverTime)
        {
            prefab = typedOverTime.gameObject != null ? typedOverTime.gameObject.Value : null;
            return prefab != null;
        }
        if (action is SpawnObjectFromGlobalPoolOverTimeV2 typedOverTimeV2)
        {
            prefab = typedOverTimeV2.gameObject != null ? typedOverTimeV2.gameObject.Value : null;
            return prefab != null;
        }
        if (action is FlingObjectsFromGlobalPool typedFling)
        {
            prefab = typedFling.gameObject != null ? typedFling.gameObject.Value : null;
            return prefab != null;
        }
        if (action is SpawnProjectile typedProjectile)
        {
            prefab = typedProjectile.Prefab != null ? typedProjectile.Prefab.Value : null;
            return prefab != null;
        }
        if (action is SpawnProjectileV2 typedProjectileV2)
        {
            prefab = typedProjectileV2.Prefab != null ? typedProjectileV2.Prefab.Value : null;
            return prefab != null;
        }

        // A null action gets an empty name, which matches no prefix and falls through to
        // spawnAction false.
        string typeName = action != null ? action.GetType().Name : string.Empty;
        bool looksLikeSpawn = typeName.StartsWith("Spawn", StringComparison.Ordinal) ||
            typeName.StartsWith("Fling", StringComparison.Ordinal) ||
            typeName.StartsWith("CreateObject", StringComparison.Ordinal);
        if (looksLikeSpawn)
        {
            FieldInfo field = action.GetType().GetField(
                "gameObject",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                action.GetType().GetField(
                    "Prefab",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FsmGameObject value = field != null ? field.GetValue(action) as FsmGameObject : null;
            // A field that exists but holds no FsmGameObject still ends the search here. For
            // example, a SpawnX action whose gameObject field is null returns false with
            // spawnAction true.
            if (value != null || field != null)
            {
                prefab = value != null ? value.Value : null;
                return prefab != null;
            }

            // An unknown embodied-object action remains spawn-like, but without an explicit
            // payload it cannot be proven harmful and must not be whitelisted as harmless.
            if (typeName.IndexOf("Object", StringComparison.Ordinal) >= 0)
            {
                return false;
            }
        }

        // Reached by non-spawn actions and by names such as SpawnBlob that have neither field and
        // no "Object".
        spawnAction = false;
        return false;
    }

    /// <summary>
    /// A null prefab is false. Any DamageHero or EnemyBullet anywhere beneath it, even inactive, is
    /// true. Otherwise it is true if an FSM is named damages_hero, in any case, or a ready FSM
    /// contains a direct Hero damage action.
    /// </summary>
    private static bool PrefabCanDamageHero(GameObject prefab)
    {
        if (prefab == null ||
            prefab.GetComponentsInChildren<DamageHero>(true).Length > 0 ||
            prefab.GetComponentsInChildren<EnemyBullet>(true).Length > 0)
        {
            // This branch is reached both for null and for a positive component find, so it
            // returns false only for null.
            return prefab != null;
        }

        PlayMakerFSM[] fsms = prefab.GetComponentsInChildren<PlayMakerFSM>(true);
        for (int i = 0; i < fsms.Length; i++)
        {
            // The name check runs before the readiness check, so an FSM that is not ready still
            // counts when its name matches.
            if (string.Equals(fsms[i].FsmName, "damages_hero", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!IsFsmReady(fsms[i]))
            {
                continue;
            }

            foreach (FsmState state in fsms[i].FsmStates)
            {
                FsmStateAction[] actions = state.Actions;
                for (int actionIndex = 0; actionIndex < actions.Length; actionIndex++)
                {
                    if (actions[actionIndex] is DamageHeroDirectly ||
                        actions[actionIndex] is DamageHeroDirectlyV2)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Logs the reason and undoes the partial adaptation: replacements, range ownership, audited
    /// ranges and the proxy. Returns false so callers can return its result directly. It leaves the
    /// component enabled and does not destroy it.
    /// </summary>
    private bool RejectInitialisation(string reason)
    {
        WeaverCrestPlugin.ModLog.LogWarning(
            "Needolin charm rejected '" + (actorRoot != null ? actorRoot.name : "<null>") +
            "': " + reason + ".");

        RestoreReplacements();
        RemoveRangeOwnership();
        auditedRanges.Clear();

        if (targetProxy != null)
        {
            UnityEngine.Object.Destroy(targetProxy);
            targetProxy = null;
        }

        return false;
    }

    /// <summary>
    /// Tears down a charm after a failure. abandoning is set first, so GetCharmedOwner,
    /// TryEvaluateLineOfSight and Update immediately stop treating it as live. Each cleanup stage
    /// has its own try, so a failed restore does not stop damage components being reverted, the
    /// lifetime being released, or the component being destroyed.
    /// </summary>
    private void AbortFailedInitialisation()
    {
        abandoning = true;
        enabled = false;

        try
        {
            RestoreReplacements();
        }
        catch (Exception ex)
        {
            WeaverCrestPlugin.ModLog.LogError(
                "Needolin failed to restore adapter replacements: " + ex);
        }

        try
        {
            ClearDamageBridges();

            if (actorRoot != null)
            {
                // Every DamageHero under the actor, including inactive ones, is marked unfriendly
                // again, not only those that were bridged.
                DamageHero[] heroDamagers = actorRoot.GetComponentsInChildren<DamageHero>(true);
                for (int i = 0; i < heroDamagers.Length; i++)
                {
                    WeaverDamageHeroRegistry.MarkUnfriendly(heroDamagers[i]);
                }
            }
        }
        catch (Exception ex)
        {
            WeaverCrestPlugin.ModLog.LogError(
                "Needolin failed to clear partial damage adapters: " + ex);
        }

        if (actorLifetime != null)
        {
            actorLifetime.ReleaseForRecycle();
        }

        Cleanup();
        UnityEngine.Object.Destroy(this);
    }

    /// <summary>
    /// Uses unscaled time, so the throttles keep running regardless of time scale. Follow distance
    /// is checked every frame. Warping skips everything else. Dormancy and profile work run every
    /// 0.25s, targeting every 0.2s and hurtboxes every 1s. For example, a targeting deadline of
    /// 10.0 reached at now 10.0 runs the refresh and moves the deadline to 10.2.
    /// </summary>
    private void Update()
    {
        if (abandoning || transferring || health == null || actorRoot == null || health.GetIsDead())
        {
            return;
        }

        float now = Time.unscaledTime;
        MaintainFollowDistance(now);
        if (warping)
        {
            return;
        }

        if (now >= nextDormancyCheck)
        {
            nextDormancyCheck = now + 0.25f;
            RescueFromDormantState(now);
            DriveProfile(now);
            DisengageWithoutTarget(now);
            AuditVisibility(now);
        }

        if (now >= nextTargetRefresh)
        {
            nextTargetRefresh = now + 0.2f;
            RefreshEnemySnapshot();
            UpdateCombatTarget();
        }

        if (now >= nextHurtboxRefresh)
        {
            nextHurtboxRefresh = now + 1f;
            RefreshHurtboxes();
        }

        // The proxy update and Song Reed recovery run every frame that is not warping, outside the
        // throttles.
        UpdateTargetProxy();
        RecoverAuditedSongReedTransientState(now);
    }

    /// <summary>
    /// Applies only to actors whose audited name is Song Reed. It records when the Behaviour FSM
    /// entered its current state. If a listed transient state persists past
    /// SongReedTransientStateTimeout, it sends FINISHED once per timeout period.
    /// </summary>
    private void RecoverAuditedSongReedTransientState(float now)
    {
        if (actorRoot == null || behaviour == null ||
            !IsAuditedInstanceName(actorRoot.name, "Song Reed"))
        {
            return;
        }

        // A null active state name is treated as empty, which never matches a transient state.
        string state = behaviour.ActiveStateName ?? string.Empty;
        // Any change of state restarts the clock and returns, so a state must be observed
        // unchanged on later frames before it can time out.
        if (!string.Equals(state, observedBehaviourState, StringComparison.Ordinal))
        {
            observedBehaviourState = state;
            observedBehaviourStateSince = now;
            return;
        }

        // These states deliberately wait for native animation callbacks or post an
        // immediate FSM FINISHED; a stalled one is released with that event.
        if (!IsSongReedTransientAttackState(state) || now - observedBehaviourStateSince < SongReedTransientStateTimeout)
        {
            return;
        }

        // Resetting the timestamp spaces out repeated FINISHED events if the state still does not
        // leave.
        observedBehaviourStateSince = now;
        WeaverCrestPlugin.ModLog.LogWarning(
            "Needolin recovered stalled Song Reed state '" + state +
            "' with its authored FINISHED transition.");
        behaviour.SendEvent("FINISHED");
    }

    /// <summary>
    /// Lists the Song Reed states eligible for the stall recovery. Any other state returns false
    /// and is never forced.
    /// </summary>
    private static bool IsSongReedTransientAttackState(string state)
    {
        switch (state)
        {
            case "Stab 1":
            case "Stab 2":
            case "Stab 3":
            case "Stab 4":
            case "Stab 5":
            case "Stab End":
            case "Stab Recover":
            case "Throw":
            case "Throw Recover":
            case "Throw Transition":
            case "Parry Slash":
            case "Parry Slash End":
            case "Multihit":
            case "Multihit End":
            case "Multihit Clashed":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Follow movement runs only while there is no combat target and nothing else holds the actor.
    /// Fixed-surface actors, dead or recovering ones, and those without a proxy are skipped. Flying
    /// actors are steered by velocity instead of walkers.
    /// </summary>
    private void FixedUpdate()
    {
        if (abandoning || transferring || warping || fixedSurfaceEnemy || combatTarget != null ||
            health == null || health.GetIsDead() || recoveringTarget || targetProxy == null)
        {
            return;
        }

        if (IsFlyingActor())
        {
            DriveFlyingFollow();
            return;
        }

        float dx = targetProxy.transform.position.x - actorRoot.transform.position.x;
        // Ground actors stay put within 2.25 units of the proxy or outside a safe state. For
        // example, a proxy at x 10 and an actor at x 7 give dx 3, so every enabled walker goes in
        // direction +1.
        if (Mathf.Abs(dx) < 2.25f || !IsSafeState())
        {
            return;
        }

        float direction = Mathf.Sign(dx);
        for (int i = 0; i < walkers.Length; i++)
        {
            if (walkers[i] != null && walkers[i].enabled)
            {
                walkers[i].Go(direction > 0f ? 1 : -1);
            }
        }

        for (int i = 0; i < walkersV2.Length; i++)
        {
            if (walkersV2[i] != null && walkersV2[i].enabled)
            {
                // Second-generation walkers are started before being given the float sign of dx.
                walkersV2[i].StartWalking();
                walkersV2[i].ForceDirection(direction);
            }
        }
    }

    /// <summary>
    /// Maps the instance id of every transform under the actor, inactive ones included, to this
    /// charm. An id already owned by another charm is overwritten. Children created later are not
    /// added, but GetCharmedOwner's hierarchy search still finds them.
    /// </summary>
    private void RegisterOwnedObjects()
    {
        if (actorRoot == null)
        {
            return;
        }

        Transform[] objects = actorRoot.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < objects.Length; i++)
        {
            if (objects[i] != null)
            {
                OwnedObjects[objects[i].gameObject.GetInstanceID()] = this;
            }
        }
    }

    /// <summary>
    /// Owned ids are gathered first and removed afterwards, because removing from a Dictionary
    /// while enumerating it throws.
    /// </summary>
    private void UnregisterOwnedObjects()
    {
        if (OwnedObjects.Count == 0)
        {
            return;
        }

        List<int> ownedIds = new List<int>();
        foreach (KeyValuePair<int, WeaverNeedolinCharm> pair in OwnedObjects)
        {
            if (pair.Value == this)
            {
                ownedIds.Add(pair.Key);
            }
        }

        for (int i = 0; i < ownedIds.Count; i++)
        {
            OwnedObjects.Remove(ownedIds[i]);
        }
    }

    /// <summary>
    /// Handles FSMs that hit the Hero through direct damage actions while their DamageHero on the
    /// same object deals zero damage and has colliders. Each such DamageHero is recorded with
    /// ScriptedGrabFriendlyMasks and given a damage bridge, and its FSM is disabled. Conversion is
    /// skipped entirely when the reflected damage field is unavailable.
    /// </summary>
    private void ConvertScriptedGrabGeometry()
    {
        if (actorRoot == null || DamageHeroDamageField == null)
        {
            return;
        }

        PlayMakerFSM[] fsms = ReadyFsms(actorRoot);
        int converted = 0;
        int suppressed = 0;
        for (int n = 0; n < fsms.Length; n++)
        {
            PlayMakerFSM fsm = fsms[n];
            if (fsm == null || fsm.FsmStates == null || !FsmHasDirectHeroDamage(fsm))
            {
                continue;
            }

            DamageHero heroDamager = fsm.GetComponent<DamageHero>();
            if (heroDamager == null || heroDamager.damageDealt != 0 || GetDamageColliders(heroDamager).Length == 0)
            {
                continue;
            }

            RecordReplacement(heroDamager, DamageHeroDamageField, 0, ScriptedGrabFriendlyMasks);
            TryAttachDamageBridge(heroDamager);

            // The direct Hero writes must never execute.
            if (fsm.enabled)
            {
                fsm.enabled = false;
                // Only FSMs this code disabled are tracked and counted as suppressed. An FSM that
                // was already disabled still counts as converted.
                suppressedScriptedDamageFsms.Add(fsm);
                suppressed++;
            }
            converted++;
        }

        if (converted > 0)
        {
            WeaverCrestPlugin.ModLog.LogInfo(
                "Needolin converted " + converted + " scripted-grab collider(s) on '" +
                actorRoot.name + "' into friendly attack geometry (2 masks) and suppressed " +
                suppressed + " Hero-only hit FSM(s).");
        }
    }

    /// <summary>
    /// Returns true at the first DamageHeroDirectly or DamageHeroDirectlyV2 action in any state.
    /// States without actions are skipped.
    /// </summary>
    private static bool FsmHasDirectHeroDamage(PlayMakerFSM fsm)
    {
        foreach (FsmState state in fsm.FsmStates)
        {
            FsmStateAction[] actions = state.Actions;
            if (actions == null)
            {
                continue;
            }

            for (int i = 0; i < actions.Length; i++)
            {
                if (actions[i] is DamageHeroDirectly || actions[i] is DamageHeroDirectlyV2)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Decided once and cached. An actor flies if it has a Rigidbody2D with gravity scale under
    /// 0.01 in magnitude and no walkers of either type. The return also checks that the cached body
    /// still exists.
    /// </summary>
    private bool IsFlyingActor()
    {
        if (!flyingActorResolved)
        {
            flyingActorResolved = true;
            actorBody = actorRoot != null ? actorRoot.GetComponent<Rigidbody2D>() : null;
            flyingActor = actorBody != null &&
                Mathf.Abs(actorBody.gravityScale) < 0.01f &&
                walkers.Length == 0 &&
                walkersV2.Length == 0;
        }
        return flyingActor && actorBody != null;
    }

    /// <summary>
    /// Moves the actor by blending its velocity. Outside a follow state it acts only when 12 or
    /// more units away. Within 1.5 units it damps velocity 20% per step toward zero. Otherwise it
    /// blends 25% toward a velocity of speed 9 pointing at the proxy.
    /// </summary>
    private void DriveFlyingFollow()
    {
        if (combatTarget != null && !combatTarget.GetIsDead())
        {
            return;
        }

        Vector2 offset = (Vector2)targetProxy.transform.position - (Vector2)actorRoot.transform.position;
        if (!IsGenericFollowState() && offset.magnitude < 12f)
        {
            return;
        }

        if (offset.magnitude < 1.5f)
        {
            actorBody.linearVelocity = Vector2.Lerp(actorBody.linearVelocity, Vector2.zero, 0.2f);
            return;
        }

        // Any offset reaching this line is at least 1.5 long, so the clamp always yields a unit
        // vector. An offset of (3,4), for example, becomes (0.6,0.8) and a desired velocity of
        // (5.4,7.2).
        Vector2 desired = Vector2.ClampMagnitude(offset, 1f) * 9f;
        actorBody.linearVelocity = Vector2.Lerp(actorBody.linearVelocity, desired, 0.25f);
    }

    /// <summary>
    /// Rebuilds the candidate enemy list from scratch. It leaves out this actor, dead or charmed
    /// enemies, inactive objects, enemies outside a valid loaded scene, and those not in play.
    /// </summary>
    private void RefreshEnemySnapshot()
    {
        enemySnapshot.Clear();
        foreach (HealthManager candidate in HealthManager.EnumerateActiveEnemies())
        {
            if (candidate == null || ReferenceEquals(candidate, health) || candidate.GetIsDead() ||
                IsCharmed(candidate) || !candidate.gameObject.activeInHierarchy)
            {
                continue;
            }

            Scene scene = candidate.gameObject.scene;
            if (scene.IsValid() && candidate.gameObject.scene.isLoaded && IsEnemyInPlay(candidate))
            {
                enemySnapshot.Add(candidate);
            }
        }
    }
}
