/*
 * Decides whether hits and damage passing between the hero, enemies and charmed recruits are
 * applied, ignored, suppressed or redirected. A source counts as friendly if any of several
 * markers says so: a charm component, a friendly actor lifetime, a projectile owner, a damage
 * bridge or the damage registry. Spawned objects that can hurt the hero are claimed for a
 * recruit's faction in one of three ways: from the top of a spawn-context stack, from the FSM
 * currently executing, or from proximity to recruits and friendly projectiles. Static state is
 * shared across calls, including permittedIncomingTarget, spawnContexts, the Active set and the
 * log budgets, and ShutdownAll resets it. BeginSpawnContext must be paired with EndSpawnContext,
 * and ApplyConvertedIncomingHit wraps target.Hit so that ShouldIgnoreFriendlyHit lets that one hit
 * through.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace WeaverCrestMod
{
    sealed partial class WeaverNeedolinCharm : MonoBehaviour
    {
        /// <summary>
        /// Collects the FSMs under root, inactive ones included, keeping only those IsFsmReady
        /// accepts; a null root yields an empty array rather than null.
        /// </summary>
        static PlayMakerFSM[] ReadyFsms(GameObject root)
        {
            if (root == null) return new PlayMakerFSM[0];

            PlayMakerFSM[] all = root.GetComponentsInChildren<PlayMakerFSM>(true);
            List<PlayMakerFSM> ready = new List<PlayMakerFSM>(all.Length);
            for (int i = 0; i < all.Length; i++)
                if (IsFsmReady(all[i])) ready.Add(all[i]);
            return ready.ToArray();
        }

        /// <summary>
        /// True only when the target carries a charm component that is enabled and not abandoning;
        /// a null target, or one without the component, returns false.
        /// </summary>
        internal static bool IsCharmed(HealthManager target)
        {
            WeaverNeedolinCharm charm = target != null
                ? target.GetComponent<WeaverNeedolinCharm>()
                : null;
            return charm != null && charm.enabled && !charm.abandoning;
        }

        /// <summary>
        /// Recognises the hero's whole transform subtree.
        /// </summary>
        internal static bool IsHeroObject(GameObject go)
        {
            // A null object or a missing hero instance returns false, so this never throws before
            // the hero exists.
            if (go == null) return false;

            HeroController hero = HeroController.instance;
            if (hero == null) return false;

            Transform t = go.transform;
            // IsChildOf matches descendants at any depth, not only direct children.
            return t == hero.transform || t.IsChildOf(hero.transform);
        }

        /// <summary>
        /// The checks run from the most direct marker to registry lookups, and the first one that
        /// matches returns true. Each GetComponentInParent also searches the source itself and all
        /// of its ancestors, so a child of a friendly actor counts as friendly. A null source is
        /// never friendly.
        /// </summary>
        internal static bool IsCharmedSource(GameObject source)
        {
            if (source == null) return false;
            WeaverFriendlyActorLifetime lifetime = source.GetComponentInParent<WeaverFriendlyActorLifetime>();
            if (lifetime != null && lifetime.IsFriendly) return true;

            WeaverNeedolinCharm charm = source.GetComponentInParent<WeaverNeedolinCharm>();
            if (charm != null && charm.enabled && !charm.abandoning)
                return true;
            WeaverCharmedProjectileOwner friendlyProjectile = source.GetComponentInParent<WeaverCharmedProjectileOwner>();
            if (friendlyProjectile != null && friendlyProjectile.IsFriendly) return true;
            if (WeaverCharmedProjectileOwner.FindFriendly(source) != null) return true;
            return WeaverDamageHeroRegistry.IsFriendlySource(source);
        }

        /// <summary>
        /// Only a bridge on the damage object itself counts; bridges on parents are not searched.
        /// The bridge must also still report a friendly owner.
        /// </summary>
        internal static bool HasFriendlyDamageBridge(DamageHero damage)
        {
            if (damage == null) return false;
            WeaverCharmedDamageBridge bridge = damage.GetComponent<WeaverCharmedDamageBridge>();
            return bridge != null && bridge.HasFriendlyOwner;
        }

        /// <summary>
        /// The bridge check comes first and handles null on its own. After that, a null damage
        /// returns false before the registry and source lookups run.
        /// </summary>
        internal static bool IsCharmedDamage(DamageHero damage)
        {
            if (HasFriendlyDamageBridge(damage))
                return true;
            return damage != null
                && (WeaverDamageHeroRegistry.IsFriendly(damage)
                    || IsCharmedSource(damage.gameObject));
        }

        /// <summary>
        /// A charmed target only accepts a permitted converted hit that comes
        /// neither from the hero nor from a charmed source.
        /// </summary>
        internal static bool ShouldIgnoreFriendlyHit(HealthManager target, HitInstance hit)
        {
            // Targets that are not charmed never have hits ignored here.
            if (!IsCharmed(target)) return false;
            // This is the single exception for charmed targets. The target must be the one
            // ApplyConvertedIncomingHit is currently applying, and the hit must be neither hero
            // damage nor from a charmed source. The hero's own hits are therefore ignored even
            // along the converted path.
            if (ReferenceEquals(permittedIncomingTarget, target)
                && !hit.IsHeroDamage && !IsCharmedSource(hit.Source)) return false;
            return true;
        }

        /// <summary>
        /// Applies a converted hit to a charmed target while that target is
        /// marked as permitted.
        /// </summary>
        internal static IHitResponder.HitResponse ApplyConvertedIncomingHit(
            HealthManager target, HitInstance hit)
        {
            // Null or uncharmed targets are not hit at all and get a response of None.
            if (target == null || !IsCharmed(target))
                return IHitResponder.Response.None;

            // Saving and restoring the previous value, rather than clearing it, keeps nested calls
            // correct: if target.Hit leads to another converted hit, the outer target is permitted
            // again afterwards. The finally block keeps an exception from leaving the target
            // permitted.
            HealthManager previous = permittedIncomingTarget;
            permittedIncomingTarget = target;
            try
            {
                return target.Hit(hit);
            }
            finally
            {
                permittedIncomingTarget = previous;
            }
        }

        /// <summary>
        /// Restores the original source of a hit sent through the friendly
        /// damage backend.
        /// </summary>
        internal static void RewriteConvertedHitSource(ref HitInstance hit)
        {
            // Only a backend on the source object itself is consulted. Without one, or with no
            // recorded original source, the hit is left unchanged; the ref parameter lets the
            // caller's hit struct be rewritten.
            if (hit.Source == null) return;
            WeaverFriendlyDamageBackend backend = hit.Source
                .GetComponent<WeaverFriendlyDamageBackend>();
            if (backend != null && backend.OriginalSource != null)
                hit.Source = backend.OriginalSource;
        }

        /// <summary>
        /// Suppresses enemy damage dealt by a charmed source outside the
        /// friendly backend, and any damage aimed at a charmed target.
        /// </summary>
        internal static bool ShouldSuppressDamageEnemies(
            DamageEnemies damage, GameObject targetObject)
        {
            if (damage == null) return false;

            // Damage routed through the friendly backend skips the charmed-source test so that
            // converted attacks can still reach enemies, but it is still suppressed when its
            // target is charmed.
            bool ownBackend = damage.GetComponent<WeaverFriendlyDamageBackend>()
                != null;
            if (!ownBackend && IsCharmedSource(damage.gameObject)) return true;

            if (targetObject == null) return false;
            // The health manager is looked up on the object and its parents first, then on
            // inactive children. When neither search finds one, IsCharmed(null) returns false and
            // the damage proceeds.
            HealthManager target = targetObject.GetComponentInParent<HealthManager>();
            if (target == null)
                target = targetObject.GetComponentInChildren<HealthManager>(true);
            return IsCharmed(target);
        }

        internal static void LogHeroDamageSource(GameObject damager, string route)
        {
            // Logs only while at least one recruit is active, and stops after 40 warnings;
            // ShutdownAll does not reset that counter.
            if (Active.Count == 0 || loggedHeroDamageSources >= 40) return;
            // Friendly sources are expected and do not count against the
            // bounded log budget.
            if (damager != null && IsCharmedSource(damager)) return;

            loggedHeroDamageSources++;
            string path = "<null>";
            if (damager != null)
            {
                path = damager.name;
                Transform parent = damager.transform.parent;
                int depth = 0;
                // Prefixes at most eight ancestor names because depth is tested before
                // incrementing, taking the values 0 through 7. For example, an object Spit under
                // Boss/Attacks is logged as Boss/Attacks/Spit.
                while (parent != null && depth++ < 8)
                {
                    path = parent.name + "/" + path;
                    parent = parent.parent;
                }
            }
            WeaverCrestPlugin.ModLog.LogWarning(
                "Needolin hero-damage source: route=" + route + ", object='" + path
                + "', recognisedFriendly="
                + ((damager != null) ? IsCharmedSource(damager).ToString() : "n/a")
                + ", activeRecruits=" + Active.Count + ".");
        }

        internal static void LogHeroDamageCallStack(string route)
        {
            // Limited to six call stacks, each cut to its first 1600 characters so a single
            // warning stays bounded.
            if (Active.Count == 0 || loggedHeroDamageStacks >= 6) return;
            loggedHeroDamageStacks++;
            string stack = Environment.StackTrace;
            if (stack != null && stack.Length > 1600) stack = stack.Substring(0, 1600);
            WeaverCrestPlugin.ModLog.LogWarning(
                "Needolin hero-damage callstack: route=" + route + ", activeRecruits="
                + Active.Count + "\n" + stack);
        }

        internal static void LogHeroDamageCallStackForSuspect(GameObject damager, string route)
        {
            // Logs a call stack only for a damager that looks related to a recruit, and at most
            // one per call because the loop returns on the first match.
            if (damager == null || Active.Count == 0) return;

            // The stack is logged only when the source shares a root or a
            // name with a currently summoned recruit.
            Transform dmgRoot = damager.transform.root;
            foreach (WeaverNeedolinCharm recruit in Active)
            {
                if (recruit == null || recruit.actorRoot == null) continue;
                // A root match means the damager sits in the same top-level hierarchy as the
                // recruit's actor.
                bool rootMatch = dmgRoot != null
                    && ReferenceEquals(dmgRoot.gameObject,
                        recruit.actorRoot.transform.root.gameObject);
                // Names match case-insensitively when either contains the other. For example, a
                // damager named "Wasp Stinger(Clone)" matches a recruit named "wasp".
                bool nameMatch = damager.name.IndexOf(recruit.actorRoot.name,
                    StringComparison.OrdinalIgnoreCase) >= 0
                    || recruit.actorRoot.name.IndexOf(damager.name,
                        StringComparison.OrdinalIgnoreCase) >= 0;
                if (rootMatch || nameMatch)
                {
                    LogHeroDamageCallStack(route + "/suspect=" + damager.name
                        + "/recruit=" + recruit.actorRoot.name);
                    return;
                }
            }
        }

        /// <summary>
        /// Gives half of nail damage per mask, treats masks below 1 as 1, never returns less than
        /// 1, and uses a nail damage of 5 when no PlayerData exists. With nail damage 5 and 1 mask:
        /// 2.5 rounds to 2, because Mathf.RoundToInt rounds halves to even. With nail damage 13 and
        /// 2 masks the result is 13.
        /// </summary>
        internal static int CalculateConvertedDamage(int damageMasks)
        {
            int nailDamage = PlayerData.instance != null
                ? PlayerData.instance.nailDamage : 5;
            return Mathf.Max(1, Mathf.RoundToInt(
                nailDamage * 0.5f * Mathf.Max(1, damageMasks)));
        }

        internal bool IsWoven { get { return woven; } }

        /// <summary>
        /// Recruits that are not woven fall back to the half-rate conversion. Woven ones use 0.75
        /// instead: with nail damage 5 and 1 mask, 3.75 rounds to 4.
        /// </summary>
        internal int OutgoingDamage(int damageMasks)
        {
            if (!woven) return CalculateConvertedDamage(damageMasks);
            // Woven recruits deal 75% of nail damage per mask.
            int nailDamage = PlayerData.instance != null
                ? PlayerData.instance.nailDamage : 5;
            return Mathf.Max(1, Mathf.RoundToInt(
                nailDamage * 0.75f * Mathf.Max(1, damageMasks)));
        }

        /// <summary>
        /// Starts from the fixed base of 6 or 10 and halves it for woven recruits, giving 3 or 5,
        /// never below 1.
        /// </summary>
        internal int IncomingDamage(int damageMasks)
        {
            int baseDamage = CalculateRecruitIncomingDamage(damageMasks);
            if (!woven) return baseDamage;
            return Mathf.Max(1, Mathf.RoundToInt(baseDamage * 0.5f));
        }

        /// <summary>
        /// Zero, one or a negative mask count gives 6; two or more masks give 10.
        /// </summary>
        internal static int CalculateRecruitIncomingDamage(int damageMasks)
        {
            return damageMasks < 2 ? 6 : 10;
        }

        /// <summary>
        /// Returning true tells the caller the damage has been handled, even in the cases where
        /// nothing is delivered; false means no recruit owns the damage and it should go ahead
        /// normally. The owner is searched in this order: the FSM running the action, then the
        /// damager, then the action's owner.
        /// </summary>
        internal static bool TryRedirectDirectDamage(
            GameObject damager, FsmStateAction action, int damageMasks)
        {
            WeaverNeedolinCharm owner = GetActionComponentOwner(action);
            if (owner == null) owner = GetCharmedOwner(damager);
            if (owner == null && action != null)
                owner = GetCharmedOwner(action.Owner);
            if (owner == null) return false;

            HealthManager target = owner.combatTarget;
            // With no living, non-charmed target, or no actor, the damage is swallowed rather than
            // passed on to the hero.
            if (target == null || target.GetIsDead() || IsCharmed(target)
                || owner.actorRoot == null)
                return true;

            // Measured from the target's TargetPoint to the recruit's root position in 2D,
            // ignoring depth.
            float distance = ((Vector2)target.TargetPoint
                - (Vector2)owner.actorRoot.transform.position).magnitude;
            if (distance > DirectDamageRedirectRange) return true;
            // While the recruit's own damage window against this target is active, the hit is left
            // to that window.
            if (owner.HasActiveNativeDamageWindowAgainst(target)) return true;

            // Deliver the converted attack damage directly to the recruit's
            // current target.
            target.Hit(CreateConvertedHitWithDamage(owner.actorRoot,
                owner.OutgoingDamage(Mathf.Max(1, damageMasks)),
                target, owner.actorRoot.transform.position));
            // Only the first redirect per recruit is logged.
            if (!owner.loggedDirectRedirect)
            {
                owner.loggedDirectRedirect = true;
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Needolin redirected scripted grab damage: recruit='"
                    + owner.actorRoot.name + "', target='"
                    + target.gameObject.name + "', masks="
                    + damageMasks + ".");
            }
            return true;
        }

        /// <summary>
        /// True when the direct damage comes from a recruit's FSM or from a
        /// charmed source.
        /// </summary>
        internal static bool IsDirectDamageFromRecruit(
            GameObject damager, FsmStateAction action)
        {
            // The checks run in this order: the FSM's recruit, then the damager's hierarchy, then
            // the action owner's hierarchy. A null action only skips the first and last checks.
            if (GetActionComponentOwner(action) != null) return true;
            if (IsCharmedSource(damager)) return true;
            if (action == null || action.Owner == null) return false;
            return IsCharmedSource(action.Owner);
        }

        /// <summary>
        /// Maps the FSM component running the action, through its game object, to a charmed owner.
        /// A null action, Fsm or component gives null.
        /// </summary>
        static WeaverNeedolinCharm GetActionComponentOwner(FsmStateAction action)
        {
            PlayMakerFSM fsm = action != null && action.Fsm != null
                ? action.Fsm.FsmComponent : null;
            return fsm != null ? GetCharmedOwner(fsm.gameObject) : null;
        }

        /// <summary>
        /// Resolves the recruit that owns a charmed object or a friendly
        /// projectile.
        /// </summary>
        static bool ResolveFriendlyFaction(
            GameObject source, out WeaverNeedolinCharm owner)
        {
            // Charmed objects are checked first; only after that does a friendly projectile supply
            // the owner it records. The result can be true while the owner is null, a case
            // ClaimProjectileRoot handles.
            owner = GetCharmedOwner(source);
            if (owner != null) return true;
            WeaverCharmedProjectileOwner friendly =
                WeaverCharmedProjectileOwner.FindFriendly(source);
            if (friendly != null)
            {
                owner = friendly.Owner;
                return true;
            }
            return false;
        }

        static bool ResolveExecutingFaction(out WeaverNeedolinCharm owner)
        {
            owner = null;
            // Returns early, without an FSM lookup, when there are no recruits and no friendly
            // projectiles.
            if (Active.Count == 0 && !WeaverCharmedProjectileOwner.AnyFriendly)
                return false;
            GameObject current = WeaverFsmExecution.CurrentOwner();
            return current != null && ResolveFriendlyFaction(current, out owner);
        }

        /// <summary>
        /// Points a recruit's hero lookup at its target proxy instead.
        /// </summary>
        internal static bool TryRetargetGetHero(GetHero action)
        {
            // Needs an action with a result variable, at least one active recruit, and a recruit
            // owning the action's FSM that has a target proxy.
            if (action == null || action.storeResult == null || Active.Count == 0)
                return false;

            WeaverNeedolinCharm owner = GetActionComponentOwner(action);
            if (owner == null || owner.targetProxy == null) return false;

            FsmGameObject global = FsmVariables.GlobalVariables != null
                ? FsmVariables.GlobalVariables.FindFsmGameObject(action.storeResult.Name)
                : null;
            // A global variable is shared by every FSM and keeps the true hero.
            if (global != null && ReferenceEquals(global, action.storeResult))
                return false;

            // Finishing the action after storing the proxy, and returning true, marks the lookup
            // as already done.
            action.storeResult.Value = owner.targetProxy;
            action.Finish();
            return true;
        }

        internal static bool IsFriendlyFsmExecuting()
        {
            // Only the yes or no answer matters here, so the resolved owner is discarded.
            WeaverNeedolinCharm ignored;
            return ResolveExecutingFaction(out ignored);
        }

        internal static SpawnClaimContext BeginSpawnContext(FsmStateAction action)
        {
            // The owner is resolved from the FSM component's object first and from the action's
            // owner second. If neither is friendly, null is returned and nothing is pushed.
            PlayMakerFSM fsm = action != null && action.Fsm != null
                ? action.Fsm.FsmComponent : null;
            WeaverNeedolinCharm owner;
            if (!ResolveFriendlyFaction(fsm != null ? fsm.gameObject : null, out owner)
                && (action == null || !ResolveFriendlyFaction(action.Owner, out owner)))
                return null;

            // The stack is created lazily because ShutdownAll sets it to null. Every non-null
            // context returned here must be handed to EndSpawnContext.
            if (spawnContexts == null) spawnContexts = new Stack<SpawnClaimContext>();
            SpawnClaimContext context = new SpawnClaimContext { Owner = owner };
            spawnContexts.Push(context);
            return context;
        }

        /// <summary>
        /// Suppresses a recruit's hero-damaging spawns that carry no health
        /// of their own while the recruit has no living target.
        /// </summary>
        internal static bool ShouldSuppressRecruitSpawn(FsmStateAction action)
        {
            // Suppression requires a recruit with an actor and no living combat target.
            WeaverNeedolinCharm owner = GetActionComponentOwner(action);
            if (owner == null && action != null) owner = GetCharmedOwner(action.Owner);
            if (owner == null || owner.actorRoot == null) return false;
            if (owner.combatTarget != null && !owner.combatTarget.GetIsDead()) return false;

            GameObject prefab; bool network;
            // Spawns are only suppressed when the prefab is found, can damage the hero and holds
            // no HealthManager even among inactive children, so spawned enemies are never blocked
            // here.
            return TryGetSpawnPrefab(action, out prefab, out network)
                && PrefabCanDamageHero(prefab)
                && prefab.GetComponentInChildren<HealthManager>(true) == null;
        }

        internal static void PrepareObjectForRecycle(GameObject recycled)
        {
            if (recycled == null) return;
            // The recycled object's state is cleared in this order: asset leases, projectile
            // claims, actor lifetimes, then the registry entries for its DamageHero and FSM
            // components, with charms abandoned last. Every search includes inactive children.
            WeaverRecruitmentPerformance.RecordObjectPoolRecycle(recycled);

            foreach (WeaverRecruitAssetLease lease
                in recycled.GetComponentsInChildren<WeaverRecruitAssetLease>(true))
                lease.Clear();

            foreach (WeaverCharmedProjectileOwner charmedProjectile
                in recycled.GetComponentsInChildren<
                    WeaverCharmedProjectileOwner>(true))
                charmedProjectile.ReleaseForRecycle();

            foreach (WeaverFriendlyActorLifetime actor
                in recycled.GetComponentsInChildren<
                    WeaverFriendlyActorLifetime>(true))
                actor.ReleaseForRecycle();

            foreach (DamageHero stale
                in recycled.GetComponentsInChildren<DamageHero>(true))
                WeaverDamageHeroRegistry.MarkRecycled(stale);
            foreach (PlayMakerFSM fsm
                in recycled.GetComponentsInChildren<PlayMakerFSM>(true))
                WeaverLegacyDamageFsmRegistry.MarkRecycled(fsm);

            WeaverNeedolinCharm[] charms = recycled
                .GetComponentsInChildren<WeaverNeedolinCharm>(true);
            for (int i = 0; i < charms.Length; i++)
            {
                if (charms[i] != null)
                {
                    // A charm that is already abandoning is expected to be recycled and gets no
                    // warning. Either way, AbandonForRecycle is called.
                    if (!charms[i].abandoning)
                    {
                        // A summoned recruit is not expected to return to the
                        // pool on its own; the stack shows who recycled it.
                        WeaverCrestPlugin.ModLog.LogWarning(
                            "Needolin recruit '" + charms[i].gameObject.name
                            + "' is being recycled by the object pool (via '"
                            + recycled.name + "').\n" + Environment.StackTrace);
                    }
                    charms[i].AbandonForRecycle();
                }
            }
        }

        internal static void ShutdownAll()
        {
            // Resets every piece of static state used by this code, starting with turning off
            // patchesReady.
            patchesReady = false;
            Pending.Clear();
            ClearListening();
            ListenGateCache.Clear();
            DropAllTransfers("shutdown");
            spawnContexts = null;
            permittedIncomingTarget = null;
            // Looping over a copy keeps it independent of any change AbandonForRecycle makes to
            // Active, and Active is cleared afterwards.
            WeaverNeedolinCharm[] summoned = new WeaverNeedolinCharm[Active.Count];
            Active.CopyTo(summoned);
            for (int i = 0; i < summoned.Length; i++)
                if (summoned[i] != null) summoned[i].AbandonForRecycle();
            Active.Clear();
            // Release every friendly projectile claim before the registry is
            // cleared so a later fight cannot misclassify a recycled spawn.
            WeaverCharmedProjectileOwner[] stale = Resources
                .FindObjectsOfTypeAll<WeaverCharmedProjectileOwner>();
            for (int i = 0; i < stale.Length; i++)
                if (stale[i] != null) stale[i].ReleaseForRecycle();
            WeaverCharmedProjectileOwner.ClearRegistry();
            RangeOwners.Clear();
            WeaverDamageHeroRegistry.ClearAll();
            WeaverLegacyDamageFsmRegistry.ClearAll();
        }

        /// <summary>
        /// A context is popped only when it is on top of the stack. For example, after Begin A and
        /// Begin B, ending A first pops nothing, and the stack must be unwound from the top.
        /// </summary>
        internal static void EndSpawnContext(SpawnClaimContext context)
        {
            if (context == null || spawnContexts == null || spawnContexts.Count == 0) return;
            if (ReferenceEquals(spawnContexts.Peek(), context)) spawnContexts.Pop();
        }

        internal static void ClaimSpawnedObject(
            GameObject spawned, GameObject sourcePrefab)
        {
            // The DamageHero and FSM registry updates run for every spawn, whether or not a
            // friendly owner is found.
            if (spawned == null) return;
            // Every activation re-registers its enabled DamageHero components.
            DamageHero[] damageChildren = spawned
                .GetComponentsInChildren<DamageHero>(true);
            for (int i = 0; i < damageChildren.Length; i++)
                if (damageChildren[i] != null
                    && damageChildren[i].isActiveAndEnabled)
                    WeaverDamageHeroRegistry.MarkEnabled(damageChildren[i]);

            foreach (PlayMakerFSM reusedFsm
                in spawned.GetComponentsInChildren<PlayMakerFSM>(true))
                WeaverLegacyDamageFsmRegistry.MarkSpawned(reusedFsm);

            WeaverNeedolinCharm owner = null;
            bool resolved = false;
            // A non-null context on top of the stack counts as resolved even when its Owner is
            // null, and it takes precedence over the executing FSM.
            if (spawnContexts != null && spawnContexts.Count > 0)
            {
                SpawnClaimContext context = spawnContexts.Peek();
                if (context != null)
                {
                    owner = context.Owner;
                    resolved = true;
                }
            }
            if (!resolved) resolved = ResolveExecutingFaction(out owner);
            if (!resolved)
            {
                // Outside a friendly context, a claim not made this frame is
                // released.
                WeaverCharmedProjectileOwner projectileOwner = spawned
                    .GetComponent<WeaverCharmedProjectileOwner>();
                // A claim made this frame is kept, since it may have come from another claim path;
                // older friendly claims are released.
                if (projectileOwner != null && projectileOwner.IsFriendly
                    && !projectileOwner.ClaimedThisFrame)
                    projectileOwner.ReleaseForRecycle();
                return;
            }

            ClaimProjectileRoot(spawned, owner, "spawn");
        }

        static void ClaimProjectileRoot(
            GameObject root, WeaverNeedolinCharm owner, string route)
        {
            // Objects that have their own health, or that sit under the hero, are never claimed as
            // projectiles.
            if (root == null || root.GetComponentInChildren<HealthManager>(true) != null
                || root.GetComponentInParent<HeroController>() != null) return;

            DamageHero[] damageChildren = root.GetComponentsInChildren<DamageHero>(true);
            // An object without DamageHero children is claimed only when PrefabCanDamageHero
            // accepts it.
            bool genericProjectile = damageChildren.Length == 0
                && PrefabCanDamageHero(root);
            if (damageChildren.Length == 0 && !genericProjectile) return;

            WeaverCharmedProjectileOwner projectile = root
                .GetComponent<WeaverCharmedProjectileOwner>();
            bool alreadyFriendly = projectile != null && projectile.IsFriendly;
            if (projectile == null)
                projectile = root.AddComponent<WeaverCharmedProjectileOwner>();
            // The faction is claimed again even on an already friendly owner, so ownership can
            // move to the new recruit. Bridges are then attached to every DamageHero, inactive
            // ones included.
            projectile.ClaimFaction(owner);
            for (int i = 0; i < damageChildren.Length; i++)
                TryAttachDamageBridge(damageChildren[i]);

            // Only new claims are logged, and at most 60 of them.
            if (!alreadyFriendly && loggedProjectileClaims < 60)
            {
                loggedProjectileClaims++;
                WeaverCrestPlugin.ModLog.LogInfo("Needolin claimed friendly projectile '"
                    + root.name + "' via " + route + " for recruit '"
                    + (owner != null && owner.actorRoot != null
                        ? owner.actorRoot.name : "<fallen recruit>") + "'.");
            }
        }

        /// <summary>
        /// Claims require a friendly FSM to be executing and an object not already friendly, and a
        /// root that FindDetachedRoot accepts.
        /// </summary>
        internal static void TryClaimForExecutingFaction(GameObject enabled)
        {
            if (enabled == null) return;
            WeaverNeedolinCharm faction;
            if (!ResolveExecutingFaction(out faction)) return;
            WeaverNeedolinCharm source;
            if (ResolveFriendlyFaction(enabled, out source)) return;

            Transform root = FindDetachedRoot(enabled.transform);
            if (root != null)
                ClaimProjectileRoot(root.gameObject, faction, "executing FSM");
        }

        static Transform FindDetachedRoot(Transform start)
        {
            // Objects inside an actor with health, or inside the hero, give null and are never
            // claimed.
            if (start == null || start.GetComponentInParent<HealthManager>() != null
                || start.GetComponentInParent<HeroController>() != null) return null;

            // Under an actor's or a pool's root only the object itself is
            // claimed, never the whole hierarchy.
            Transform root = start.root;
            // For example, a bullet under a root holding an ObjectPool returns the bullet itself,
            // while a bullet under a plain container returns the container.
            if (root != start
                && (root.GetComponentInChildren<HealthManager>(true) != null
                    || root.GetComponent<ObjectPool>() != null))
                return start;
            return root;
        }

        internal static void TryClaimProjectileAtSpawn(GameObject spawned)
        {
            // Skipped when there are no recruits and no nearby friendly projectiles. Objects
            // already friendly, or unable to damage the hero, are left alone.
            if (spawned == null || (Active.Count == 0
                && !WeaverCharmedProjectileOwner.MayHaveNearbyFriendly)) return;
            WeaverNeedolinCharm owner;
            if (ResolveFriendlyFaction(spawned, out owner)) return;
            if (!PrefabCanDamageHero(spawned)) return;
            ClaimProjectileByProximity(spawned.transform,
                spawned.transform.position);
        }

        internal static void TryClaimNearbySpawnedProjectile(DamageHero damage)
        {
            if (damage == null || (Active.Count == 0
                && !WeaverCharmedProjectileOwner.MayHaveNearbyFriendly)) return;
            WeaverNeedolinCharm owner;
            if (ResolveFriendlyFaction(damage.gameObject, out owner)) return;
            // The claim is made on the damage component's root, but distances are measured from
            // the damage component's own position.
            Transform root = damage.transform.root;
            if (root == null
                || root.GetComponentInChildren<HealthManager>(true) != null) return;
            ClaimProjectileByProximity(root, damage.transform.position);
        }

        static float DistanceToActor(GameObject actor, Vector2 position)
        {
            // Returns the smaller of the distance to the actor's pivot and the distance to the
            // nearest enabled hurtbox. A position inside a hurtbox's bounds gives 0. For example,
            // with the pivot 4 units away and a hurtbox edge 1.5 units away, the result is 1.5.
            float closest = ((Vector2)actor.transform.position - position).magnitude;
            HealthManager health = actor.GetComponent<HealthManager>();
            Collider2D[] hurtboxes = health != null
                ? GetHealthHurtboxes(health) : new Collider2D[0];
            for (int i = 0; i < hurtboxes.Length; i++)
            {
                if (hurtboxes[i] == null || !hurtboxes[i].enabled) continue;
                Vector2 surface = hurtboxes[i].bounds.ClosestPoint(position);
                float distance = (surface - position).magnitude;
                if (distance < closest) closest = distance;
            }
            return closest;
        }

        /// <summary>
        /// The comparison is inclusive, so a hostile actor at exactly the given distance counts.
        /// Dead, charmed and inactive enemies are skipped.
        /// </summary>
        static bool IsHostileActorWithin(Vector2 position, float distance)
        {
            foreach (HealthManager health in HealthManager.EnumerateActiveEnemies())
            {
                if (health == null || health.GetIsDead() || IsCharmed(health)) continue;
                if (!health.gameObject.activeInHierarchy) continue;
                if (DistanceToActor(health.gameObject, position) <= distance) return true;
            }
            return false;
        }

        static void ClaimProjectileByProximity(Transform rootTransform, Vector2 position)
        {
            // Always works on the topmost root, and skips it when it contains any HealthManager or
            // is already friendly.
            Transform root = rootTransform != null ? rootTransform.root : null;
            if (root == null || root.GetComponentInChildren<HealthManager>(true) != null) return;
            WeaverCharmedProjectileOwner existing = root
                .GetComponent<WeaverCharmedProjectileOwner>();
            if (existing != null && existing.IsFriendly) return;

            // A projectile next to a friendly projectile keeps that faction,
            // unless a hostile actor is at least as close.
            WeaverNeedolinCharm faction;
            float gap;
            if (WeaverCharmedProjectileOwner.TryFindNearbyFriendly(
                    position, root.gameObject, out faction, out gap)
                && !IsHostileActorWithin(position, gap))
            {
                ClaimProjectileRoot(root.gameObject, faction,
                    "friendly projectile impact");
                return;
            }

            WeaverNeedolinCharm owner = null;
            float distance = ProjectileClaimRadius;
            // Picks the nearest active recruit whose distance is strictly below
            // ProjectileClaimRadius. On equal distances the earlier recruit in Active's
            // enumeration wins.
            foreach (WeaverNeedolinCharm candidate in Active)
            {
                if (candidate == null || !candidate.IsActiveRecruit) continue;
                if (candidate.actorRoot == null || !candidate.actorRoot.activeInHierarchy) continue;
                float actorDistance = DistanceToActor(candidate.actorRoot, position);
                if (actorDistance < distance)
                {
                    distance = actorDistance;
                    owner = candidate;
                }
            }
            if (owner == null) return;

            // A hostile hurtbox at least as close keeps the projectile with
            // the hostile side.
            if (IsHostileActorWithin(position, distance)) return;
            // The distance is logged with two decimals. For example, 1.25 is logged as "proximity
            // 1.25".
            ClaimProjectileRoot(root.gameObject, owner,
                "proximity " + distance.ToString("F2"));
        }

        internal static void TryAttachDamageBridge(DamageHero damage)
        {
            if (damage == null) return;
            // When the owner is missing, disabled or abandoning, any existing bridge is detached
            // from its owner and no registry entry is made.
            WeaverNeedolinCharm owner = GetCharmedOwner(damage.gameObject);
            WeaverCharmedDamageBridge bridge = damage.GetComponent<WeaverCharmedDamageBridge>();
            if (owner == null || !owner.enabled || owner.abandoning)
            {
                if (bridge != null) bridge.ClearOwner();
                return;
            }

            // Record this instance as friendly.
            WeaverDamageHeroRegistry.MarkFriendly(damage);

            // Without colliders there is nothing for a bridge to mirror.
            if (GetDamageColliders(damage).Length == 0)
            {
                if (bridge != null) bridge.Dispose();
                return;
            }
            // A disposed bridge is not reused; a fresh component is added alongside it, and the
            // new or reused bridge is initialised with the current owner.
            if (bridge == null) bridge = damage.gameObject.AddComponent<WeaverCharmedDamageBridge>();
            else if (bridge.IsDisposed)
                bridge = damage.gameObject.AddComponent<WeaverCharmedDamageBridge>();
            bridge.Initialise(owner, damage);
        }

        /// <summary>
        /// These six methods forward the lifecycle of DamageHero components and FSMs to their
        /// registries without adding logic.
        /// </summary>
        internal static void RegisterDamageHero(DamageHero damage)
        {
            WeaverDamageHeroRegistry.MarkEnabled(damage);
        }

        internal static void UnregisterDamageHero(DamageHero damage)
        {
            WeaverDamageHeroRegistry.MarkDisabled(damage);
        }

        internal static void DestroyDamageHero(DamageHero damage)
        {
            WeaverDamageHeroRegistry.MarkDestroyed(damage);
        }

        internal static void RegisterDamageFsm(PlayMakerFSM fsm)
        {
            WeaverLegacyDamageFsmRegistry.MarkEnabled(fsm);
        }

        internal static void UnregisterDamageFsm(PlayMakerFSM fsm)
        {
            WeaverLegacyDamageFsmRegistry.MarkDisabled(fsm);
        }

        internal static void DestroyDamageFsm(PlayMakerFSM fsm)
        {
            WeaverLegacyDamageFsmRegistry.MarkDestroyed(fsm);
        }

        /// <summary>
        /// A return of false means the caller should evaluate the range itself. A result is
        /// supplied only when the range maps to an enabled, non-abandoning recruit that has audited
        /// it.
        /// </summary>
        internal static bool TryEvaluateAlertRange(
            AlertRange range, out bool result)
        {
            result = false;
            if (range == null) return false;
            WeaverNeedolinCharm owner;
            RangeOwners.TryGetValue(range, out owner);
            if (owner == null || !owner.enabled || owner.abandoning
                || !owner.auditedRanges.Contains(range)) return false;
            result = owner.EvaluateAlertRange(range);
            return true;
        }

    }
}
