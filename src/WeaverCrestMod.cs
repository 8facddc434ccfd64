/*
 * Turns the damage of a hero-damaging source owned by a WeaverNeedolinCharm into hits on other
 * enemies, and tracks which hero-damaging sources in the scene are live. WeaverCharmedDamageBridge
 * follows one DamageHero source each physics step. While that source's colliders are active, it
 * gathers enemies from the owner's snapshot that either overlap the colliders exactly or were
 * crossed by them since the last step, then hits each one once and reports every result back to
 * the owner. WeaverFriendlyBodyContactDamage does the same with a recruit's own hurtboxes, passing
 * a base damage of 1 through the owner's conversion. Two static registries keep sets of live
 * DamageHero components and "damages_hero" PlayMaker FSMs, with per-instance generation counters;
 * both keep their state across scenes until ClearAll is called.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.Events;

namespace WeaverCrestMod
{
    /// <summary>
    /// The -200 order runs this FixedUpdate ahead of default-order scripts and ahead of
    /// WeaverFriendlyBodyContactDamage at -100 within the same physics step.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(-200)]
    internal sealed class WeaverCharmedDamageBridge : MonoBehaviour
    {
        /// <summary>
        /// Holds the last rigidbody position and rotation of one source collider, which the next
        /// sweep uses as its starting point. When HasPose is false there is no starting point, so
        /// no sweep happens for that collider in that step.
        /// </summary>
        private sealed class ColliderPose
        {
            internal Collider2D Collider;
            internal Vector2 Position;
            internal float Angle;
            internal bool HasPose;
        }

        private WeaverNeedolinCharm owner;
        private DamageHero sourceDamage;
        /// <summary>
        /// A DamageEnemies on a hidden child object, set up for manual triggering. Its damageDealt
        /// holds the converted value that the log lines read, and its lists are cleared whenever
        /// the source turns on or off.
        /// </summary>
        private DamageEnemies backend;
        private WeaverFriendlyDamageBackend backendMarker;
        private GameObject router;
        /// <summary>
        /// Matches poses index by index, because ResetPoses rebuilds poses from this array.
        /// </summary>
        private Collider2D[] sourceColliders = new Collider2D[0];
        private ColliderPose[] poses = new ColliderPose[0];
        /// <summary>
        /// Records target instance IDs for the current step, so a target found both by overlap and
        /// by sweep is queued only once.
        /// </summary>
        private readonly HashSet<int> pendingIds = new HashSet<int>();
        private readonly List<HealthManager> pendingTargets = new List<HealthManager>();
        /// <summary>
        /// A reused buffer for Collider2D.Cast results, so sweeps do not allocate a new list each
        /// step.
        /// </summary>
        private readonly List<RaycastHit2D> sweepHits = new List<RaycastHit2D>();
        private ContactFilter2D enemyFilter;
        /// <summary>
        /// Holds whether the source was active in the previous step, so FixedUpdate can react on
        /// the rising and falling edges of activity.
        /// </summary>
        private bool wasActive;
        private bool disposed;
        /// <summary>
        /// The two log flags limit each log message to once per Initialise call.
        /// </summary>
        private bool loggedFirstDamage;
        private bool loggedFirstRejectedDamage;

        /// <summary>
        /// True only when an owner is set, that owner is enabled, and it is not abandoning.
        /// </summary>
        internal bool HasFriendlyOwner
        {
            get
            {
                return owner != null &&
                    owner.enabled &&
                    !owner.IsAbandoning;
            }
        }

        internal bool IsDisposed { get { return disposed; } }

        /// <summary>
        /// Safe to call again. The backend object is built only while backend is null, and later
        /// calls reuse it. Each call re-points the marker, takes a new snapshot of the colliders,
        /// rebuilds the poses and resets the log flags.
        /// </summary>
        internal void Initialise(WeaverNeedolinCharm charm, DamageHero damage)
        {
            owner = charm;
            sourceDamage = damage;
            disposed = false;
            if (backend == null)
            {
                // The router is made inactive before components are added, so their Awake is held
                // back until SetActive(true) runs after every field has been set.
                router = new GameObject("Weaver Friendly Damage Backend");
                router.SetActive(false);
                router.layer = 0;
                // Passing false keeps the local pose, so the router sits at the source's origin
                // and moves with it.
                router.transform.SetParent(damage.transform, false);
                backendMarker = router.AddComponent<WeaverFriendlyDamageBackend>();
                backend = router.AddComponent<DamageEnemies>();
                backend.attackType = AttackTypes.Generic;
                backend.specialType = SpecialTypes.None;
                backend.useNailDamage = false;
                backend.useHeroDamageAffectors = false;
                backend.damageDealtOffset = 0;
                backend.ignoreInvuln = false;
                backend.magnitudeMult = 0.6f;
                backend.stunDamage = 0.5f;
                backend.manualTrigger = true;
                backend.multiHitter = false;
                backend.endDamageEnemyExit = false;
                backend.slashEffectOverrides = new GameObject[0];
                backend.DealtDamage = new UnityEvent();
                backend.Tinked = new UnityEvent();
                backend.DamageMultiplier = 1f;
                backend.AwardJournalKill = false;
                backend.SetSilkGenerationNone();
                backend.setOnlyDamageEnemies(true);
                router.SetActive(true);
            }
            // Handles the case where the backend survived but the marker reference was lost; the
            // marker is fetched back from the router.
            if (backendMarker == null && router != null)
            {
                backendMarker = router.GetComponent<WeaverFriendlyDamageBackend>();
            }
            if (backendMarker != null)
            {
                backendMarker.Initialise(damage.gameObject);
            }
            // The colliders are captured once here. Later changes to the source's colliders are
            // not seen until the next Initialise.
            sourceColliders = WeaverNeedolinCharm.GetDamageColliders(damage);
            ResetPoses();
            wasActive = false;
            loggedFirstDamage = false;
            loggedFirstRejectedDamage = false;
            enemyFilter = new ContactFilter2D();
            // useTriggers makes the casts report trigger colliders, and the mask limits the casts
            // to layer 11 only.
            enemyFilter.useTriggers = true;
            enemyFilter.SetLayerMask(1 << 11);
        }

        /// <summary>
        /// Each physics step runs in this order: check that the source is active, handle the
        /// activity edges, gather overlapping and swept targets, then hit each queued target once
        /// with converted damage and log the first accepted hit and the first rejected hit.
        /// </summary>
        private void FixedUpdate()
        {
            bool active = IsSourceActive();
            if (owner == null ||
                !owner.enabled ||
                sourceDamage == null ||
                backend == null ||
                !active)
            {
                // On the falling edge the backend lists are cleared only once, and the poses are
                // reset so a later sweep does not start from where the source stopped.
                if (wasActive && backend != null)
                {
                    backend.ClearLists();
                }
                wasActive = false;
                ResetPoses();
                return;
            }
            // On the rising edge the poses are reset to the current position. Without this, the
            // first active step would sweep across all the ground the source covered while it was
            // off.
            if (!wasActive)
            {
                backend.ClearLists();
                ResetPoses();
            }
            wasActive = true;

            // The queue lasts for one step only; targets are never carried over to the next step.
            pendingIds.Clear();
            pendingTargets.Clear();
            float now = Time.time;
            var enemies = owner.GetEnemySnapshot();
            for (int i = 0; i < enemies.Count; i++)
            {
                HealthManager target = enemies[i];
                // Skips dead, charmed and non-overlapping enemies, and any enemy the owner refuses
                // through CanDealOutgoingDamage.
                if (target == null ||
                    target.GetIsDead() ||
                    WeaverNeedolinCharm.IsCharmed(target) ||
                    !WeaverNeedolinCharm.HasExactOverlap(
                        sourceColliders,
                        WeaverNeedolinCharm.GetHealthHurtboxes(target),
                        out _) ||
                    !CanQueueTarget(target, now))
                {
                    continue;
                }
                QueueTarget(target, now);
            }
            // Adds enemies that a fast-moving collider passed through between steps; QueueTarget
            // drops any target already queued.
            CollectSweptTargets(now);

            if (pendingTargets.Count > 0)
            {
                // The first queued target is watched for logging, and its hp is read before any
                // hit in this step is applied.
                HealthManager observed = pendingTargets[0];
                int observedHpBefore = observed != null ? observed.hp : 0;
                string observedName = observed != null ?
                    observed.gameObject.name : "<destroyed>";
                backend.damageDealt = owner.OutgoingDamage(
                    sourceDamage.damageDealt);
                for (int i = 0; i < pendingTargets.Count; i++)
                {
                    HealthManager target = pendingTargets[i];
                    // Each target is checked again right before its hit, because its state may
                    // have changed after it was queued.
                    if (target == null ||
                        target.GetIsDead() ||
                        WeaverNeedolinCharm.IsCharmed(target))
                    {
                        continue;
                    }
                    int hpBefore = target.hp;
                    IHitResponder.HitResponse response =
                        target.Hit(
                            WeaverNeedolinCharm.CreateConvertedHitWithDamage(
                                sourceDamage.gameObject,
                                owner.OutgoingDamage(
                                    sourceDamage.damageDealt),
                                target,
                                transform.position));
                    int hpAfter = target != null ? target.hp : 0;
                    // A hit counts as accepted only when the response is DamageEnemy and either hp
                    // dropped or the target died. For example, DamageEnemy with hp going from 10
                    // to 7 is accepted, while DamageEnemy with hp staying at 10 is rejected.
                    bool accepted =
                        (IHitResponder.Response)response == IHitResponder.Response.DamageEnemy &&
                        ((hpAfter < hpBefore) || target.GetIsDead());
                    // Every attempt is reported to the owner with a value of 0.35 if the hit was
                    // accepted and 0.05 if it was rejected.
                    owner.ReserveOutgoingDamage(
                        target,
                        now,
                        accepted ? 0.35f : 0.05f);
                    if (accepted)
                    {
                        owner.NoteOutgoingHit(target);
                    }
                }
                int observedHpAfter =
                    observed != null ? observed.hp : 0;
                // The watched target is judged by hp and death alone, not by the response. For
                // example, hp going from 5 to 5 on a living target leads to the one-time warning.
                bool observedAccepted =
                    observed != null &&
                    (observedHpAfter < observedHpBefore ||
                     observed.GetIsDead());
                if (observedAccepted && !loggedFirstDamage)
                {
                    loggedFirstDamage = true;
                    WeaverCrestPlugin.ModLog.LogInfo(
                        "Needolin outgoing native hit: source='" +
                        sourceDamage.gameObject.name +
                        "', target='" + observedName +
                        "', convertedDamage=" + backend.damageDealt +
                        ", hp=" + observedHpBefore + "->" +
                        observedHpAfter + ".");
                }
                else if (!observedAccepted && !loggedFirstRejectedDamage)
                {
                    loggedFirstRejectedDamage = true;
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Needolin outgoing hit rejected: source='" +
                        sourceDamage.gameObject.name + "', target='" +
                        observedName + "', convertedDamage=" +
                        backend.damageDealt + ", hp=" +
                        observedHpBefore + "->" + observedHpAfter + ".");
                }
            }
        }

        /// <summary>
        /// Active means the DamageHero is enabled, can cause damage and deals more than 0, and at
        /// least one captured collider is enabled inside an active hierarchy. An empty collider
        /// array gives false.
        /// </summary>
        private bool IsSourceActive()
        {
            if (sourceDamage == null ||
                !sourceDamage.isActiveAndEnabled ||
                !sourceDamage.CanCauseDamage ||
                sourceDamage.damageDealt <= 0)
            {
                return false;
            }
            for (int i = 0; i < sourceColliders.Length; i++)
            {
                Collider2D collider = sourceColliders[i];
                if (collider != null &&
                    collider.enabled &&
                    collider.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Answers whether this source could hit the target right now by exact overlap. It does not
        /// check the owner's cooldown and does not use sweeps.
        /// </summary>
        internal bool IsDamageWindowActiveAgainst(HealthManager target)
        {
            if (disposed ||
                owner == null ||
                target == null ||
                !IsSourceActive())
            {
                return false;
            }
            return WeaverNeedolinCharm.HasExactOverlap(
                sourceColliders,
                WeaverNeedolinCharm.GetHealthHurtboxes(target),
                out _);
        }

        private bool CanQueueTarget(HealthManager target, float now)
        {
            return owner != null &&
                owner.CanDealOutgoingDamage(target, now);
        }

        /// <summary>
        /// HashSet.Add returns false for an ID already seen in this step, so a duplicate target is
        /// not appended again.
        /// </summary>
        private void QueueTarget(HealthManager target, float now)
        {
            int id = target.GetInstanceID();
            if (pendingIds.Add(id))
            {
                pendingTargets.Add(target);
            }
        }

        /// <summary>
        /// For each collider with an attached rigidbody, casts its shape from the previous pose
        /// along the path it moved. For example, a move from (0,0) to (3,4) gives a distance of 5
        /// and a direction of (0.6,0.8), and the cast covers those 5 units. Moves of 0.001 or less
        /// are not cast. The pose is updated either way.
        /// </summary>
        private void CollectSweptTargets(float now)
        {
            for (int i = 0; i < poses.Length; i++)
            {
                ColliderPose pose = poses[i];
                Collider2D collider = pose.Collider;
                Rigidbody2D body = collider != null ? collider.attachedRigidbody : null;
                if (collider == null ||
                    body == null ||
                    !collider.enabled ||
                    !collider.gameObject.activeInHierarchy)
                {
                    // A missing, disabled or body-less collider loses its pose, so when it comes
                    // back it does not sweep from a stale point.
                    pose.HasPose = false;
                    continue;
                }

                Vector2 currentPosition = body.position;
                float currentAngle = body.rotation;
                if (pose.HasPose)
                {
                    Vector2 delta = currentPosition - pose.Position;
                    float distance = delta.magnitude;
                    if (distance > 0.001f)
                    {
                        sweepHits.Clear();
                        // The final true argument tells the cast to ignore colliders that share
                        // this collider's rigidbody.
                        collider.Cast(
                            pose.Position,
                            pose.Angle,
                            delta / distance,
                            enemyFilter,
                            sweepHits,
                            distance,
                            true);
                        for (int j = 0; j < sweepHits.Count; j++)
                        {
                            Collider2D swept = sweepHits[j].collider;
                            HealthManager sweptTarget;
                            if (!TryResolveHealth(swept, out sweptTarget) ||
                                sweptTarget == owner.Health ||
                                sweptTarget.GetIsDead() ||
                                WeaverNeedolinCharm.IsCharmed(sweptTarget) ||
                                !CanQueueTarget(sweptTarget, now))
                            {
                                continue;
                            }
                            QueueTarget(sweptTarget, now);
                        }
                    }
                }
                pose.Position = currentPosition;
                pose.Angle = currentAngle;
                pose.HasPose = true;
            }
        }

        /// <summary>
        /// Asks HitTaker first. The GetComponentInParent fallback runs only when that call returns
        /// false; if it returns true with a null result, the method returns false.
        /// </summary>
        private static bool TryResolveHealth(
            Collider2D collider,
            out HealthManager health)
        {
            health = null;
            if (collider == null)
            {
                return false;
            }
            if (HitTaker.TryGetHealthManager(
                collider.gameObject,
                8,
                ref health))
            {
                return health != null;
            }
            health = collider.GetComponentInParent<HealthManager>();
            return health != null;
        }

        /// <summary>
        /// Rebuilds poses to match sourceColliders. A collider with no attached rigidbody gets no
        /// pose, and CollectSweptTargets skips such colliders, so they count only through exact
        /// overlap.
        /// </summary>
        private void ResetPoses()
        {
            poses = new ColliderPose[sourceColliders.Length];
            for (int i = 0; i < sourceColliders.Length; i++)
            {
                ColliderPose pose = new ColliderPose();
                pose.Collider = sourceColliders[i];
                Rigidbody2D body = pose.Collider != null ? pose.Collider.attachedRigidbody : null;
                if (body != null)
                {
                    pose.Position = body.position;
                    pose.Angle = body.rotation;
                    pose.HasPose = true;
                }
                poses[i] = pose;
            }
        }

        /// <summary>
        /// Dropping the owner and the source makes the next FixedUpdate take the inactive branch.
        /// </summary>
        internal void ClearOwner()
        {
            owner = null;
            sourceDamage = null;
            pendingTargets.Clear();
            wasActive = false;
            if (backend != null)
            {
                backend.ClearLists();
            }
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. Because router is set to null here, the
        /// OnDestroy that follows Destroy(this) does not destroy the router a second time.
        /// </summary>
        internal void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            ClearOwner();
            if (router != null)
            {
                router.SetActive(false);
                UnityEngine.Object.Destroy(router);
                router = null;
                backend = null;
                backendMarker = null;
            }
            UnityEngine.Object.Destroy(this);
        }

        /// <summary>
        /// Covers destruction that happens without Dispose, so the router child is still removed.
        /// </summary>
        private void OnDestroy()
        {
            ClearOwner();
            if (router != null)
            {
                UnityEngine.Object.Destroy(router);
                router = null;
            }
        }
    }

    /// <summary>
    /// Runs after WeaverCharmedDamageBridge, which uses order -200, in each physics step.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(-100)]
    internal sealed class WeaverFriendlyBodyContactDamage : MonoBehaviour
    {
        private WeaverNeedolinCharm owner;
        private HealthManager health;
        /// <summary>
        /// The recruit's own hurtboxes, tested for overlap against each enemy's hurtboxes.
        /// </summary>
        private Collider2D[] hurtboxes = new Collider2D[0];
        private bool loggedFirstDamage;
        private bool loggedFirstRejectedDamage;

        internal void Initialise(
            WeaverNeedolinCharm charm,
            HealthManager target,
            Collider2D[] nativeHurtboxes)
        {
            owner = charm;
            health = target;
            // A null input is replaced by an empty array, so HasExactOverlap always receives an
            // array.
            hurtboxes = nativeHurtboxes ?? new Collider2D[0];
            loggedFirstDamage = false;
            loggedFirstRejectedDamage = false;
        }

        internal void SetHurtboxes(Collider2D[] value)
        {
            hurtboxes = value ?? new Collider2D[0];
        }

        /// <summary>
        /// Works only while the owner is enabled and the recruit is alive. Each overlapping enemy
        /// that the owner allows is hit with OutgoingDamage(1), and the result is judged and
        /// reported to the owner the same way WeaverCharmedDamageBridge does it.
        /// </summary>
        private void FixedUpdate()
        {
            if (owner == null ||
                !owner.enabled ||
                health == null ||
                health.GetIsDead())
            {
                return;
            }

            float now = Time.time;
            var enemies = owner.GetEnemySnapshot();
            for (int i = 0; i < enemies.Count; i++)
            {
                HealthManager target = enemies[i];
                if (target == null ||
                    target.GetIsDead() ||
                    WeaverNeedolinCharm.IsCharmed(target) ||
                    !owner.CanDealOutgoingDamage(target, now) ||
                    owner.HasActiveNativeDamageWindowAgainst(target) ||
                    !WeaverNeedolinCharm.HasExactOverlap(
                        hurtboxes,
                        WeaverNeedolinCharm.GetHealthHurtboxes(target),
                        out _))
                {
                    continue;
                }

                int hpBefore = target.hp;
                IHitResponder.HitResponse response =
                    target.Hit(
                        WeaverNeedolinCharm.CreateConvertedHitWithDamage(
                            gameObject,
                            owner.OutgoingDamage(1),
                            target,
                            transform.position));
                int hpAfter = target != null ? target.hp : 0;
                bool accepted =
                    (IHitResponder.Response)response == IHitResponder.Response.DamageEnemy &&
                    ((hpAfter < hpBefore) || target.GetIsDead());
                owner.ReserveOutgoingDamage(
                    target,
                    now,
                    accepted ? 0.35f : 0.05f);
                if (accepted)
                {
                    owner.NoteOutgoingHit(target);
                }

                // Each of the two messages is logged at most once per Initialise call.
                if (accepted && !loggedFirstDamage)
                {
                    loggedFirstDamage = true;
                    WeaverCrestPlugin.ModLog.LogInfo(
                        "Needolin outgoing body contact: recruit='" +
                        health.gameObject.name + "', target='" +
                        target.gameObject.name + "', convertedDamage=" +
                        owner.OutgoingDamage(1) + ", hp=" +
                        hpBefore + "->" + hpAfter + ".");
                }
                else if (!accepted && !loggedFirstRejectedDamage)
                {
                    loggedFirstRejectedDamage = true;
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Needolin body contact rejected: recruit='" +
                        health.gameObject.name + "', target='" +
                        target.gameObject.name + "', hp=" +
                        hpBefore + "->" + hpAfter +
                        ", response=" + response + ".");
                }
            }
        }

        private void OnDestroy()
        {
            owner = null;
            health = null;
            hurtboxes = new Collider2D[0];
        }
    }

    /// <summary>
    /// ActiveDamage holds candidate sources, FriendlyDamage holds sources marked friendly, and
    /// Generations maps an instance ID to the number of times that source was marked enabled.
    /// </summary>
    internal static class WeaverDamageHeroRegistry
    {
        private static readonly HashSet<DamageHero> ActiveDamage =
            new HashSet<DamageHero>();
        private static readonly HashSet<DamageHero> FriendlyDamage =
            new HashSet<DamageHero>();
        private static readonly Dictionary<int, int> Generations =
            new Dictionary<int, int>();

        /// <summary>
        /// Non-live sources are ignored. The counter goes up on every call, even when the source is
        /// already in the set. For example, a first enable gives 1 and a second gives 2, so a
        /// changed number shows that the source went through another enable.
        /// </summary>
        internal static void MarkEnabled(DamageHero source)
        {
            if (!IsLiveSource(source))
            {
                return;
            }
            ActiveDamage.Add(source);
            int id = source.GetInstanceID();
            int generation;
            Generations.TryGetValue(id, out generation);
            Generations[id] = generation + 1;
        }

        /// <summary>
        /// Removes the source from both sets but keeps its generation, so counting continues if it
        /// is enabled again.
        /// </summary>
        internal static void MarkDisabled(DamageHero source)
        {
            if (source != null)
            {
                ActiveDamage.Remove(source);
                FriendlyDamage.Remove(source);
            }
        }

        internal static void MarkFriendly(DamageHero source)
        {
            if (source != null)
            {
                FriendlyDamage.Add(source);
            }
        }

        internal static void MarkUnfriendly(DamageHero source)
        {
            if (source != null)
            {
                FriendlyDamage.Remove(source);
            }
        }

        internal static bool IsFriendly(DamageHero source)
        {
            return source != null && FriendlyDamage.Contains(source);
        }

        /// <summary>
        /// Checks the nearest DamageHero on the object or its ancestors first, then every
        /// DamageHero on the object and its active descendants; passing false leaves inactive
        /// children out.
        /// </summary>
        internal static bool IsFriendlySource(GameObject source)
        {
            if (source == null)
            {
                return false;
            }
            if (IsFriendly(source.GetComponentInParent<DamageHero>()))
            {
                return true;
            }
            DamageHero[] descendants =
                source.GetComponentsInChildren<DamageHero>(false);
            for (int i = 0; i < descendants.Length; i++)
            {
                if (IsFriendly(descendants[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A source under an ActiveRecycler is live only while ObjectPool reports the recycler's
        /// object as spawned. Without a recycler, being enabled and active is enough.
        /// </summary>
        internal static bool IsLiveSource(DamageHero source)
        {
            if (source == null ||
                !source.isActiveAndEnabled ||
                !source.gameObject.activeInHierarchy)
            {
                return false;
            }
            ActiveRecycler recycler = source.GetComponentInParent<ActiveRecycler>();
            return recycler == null ||
                ObjectPool.ObjectWasSpawned(recycler.gameObject);
        }
        internal static void MarkRecycled(DamageHero source)
        {
            if (source == null)
            {
                return;
            }
            ActiveDamage.Remove(source);
            FriendlyDamage.Remove(source);
        }
        /// <summary>
        /// ReferenceEquals tests for a true null rather than Unity's destroyed-object equality, so
        /// a component that was destroyed but is still referenced gets its entries and its
        /// generation removed.
        /// </summary>
        internal static void MarkDestroyed(DamageHero source)
        {
            if (ReferenceEquals(source, null))
            {
                return;
            }
            int id = source.GetInstanceID();
            ActiveDamage.Remove(source);
            FriendlyDamage.Remove(source);
            Generations.Remove(id);
        }

        /// <summary>
        /// Returns 0 for a null source or for one that was never counted.
        /// </summary>
        internal static int GetGeneration(DamageHero source)
        {
            int generation;
            return source != null &&
                Generations.TryGetValue(source.GetInstanceID(), out generation) ?
                generation : 0;
        }

        /// <summary>
        /// Adds every live source found in active objects. A generation is set to 1 only when
        /// missing, so existing counts are not raised by a rescan.
        /// </summary>
        internal static void SeedActiveScene()
        {
            DamageHero[] all = UnityEngine.Object.FindObjectsByType<DamageHero>(
                UnityEngine.FindObjectsInactive.Exclude,
                UnityEngine.FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                if (IsLiveSource(all[i]))
                {
                    ActiveDamage.Add(all[i]);
                    int id = all[i].GetInstanceID();
                    if (!Generations.ContainsKey(id))
                    {
                        Generations[id] = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Fills destination with live sources and removes non-live ones from ActiveDamage. The
        /// removals are gathered first and applied after the loop, because a HashSet cannot change
        /// while it is being enumerated.
        /// </summary>
        internal static void CopyActive(List<DamageHero> destination)
        {
            destination.Clear();
            List<DamageHero> remove = null;
            foreach (DamageHero damage in ActiveDamage)
            {
                if (IsLiveSource(damage))
                {
                    destination.Add(damage);
                }
                else
                {
                    if (remove == null)
                    {
                        remove = new List<DamageHero>();
                    }
                    remove.Add(damage);
                }
            }
            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++)
                {
                    ActiveDamage.Remove(remove[i]);
                }
            }
        }

        internal static void ClearAll()
        {
            ActiveDamage.Clear();
            FriendlyDamage.Clear();
            Generations.Clear();
        }
    }

    /// <summary>
    /// Tracks PlayMaker FSMs named "damages_hero". Only the first such FSM on an object counts as
    /// live, and full rescans are limited to at most once per second of unscaled time.
    /// </summary>
    internal static class WeaverLegacyDamageFsmRegistry
    {
        private static readonly HashSet<PlayMakerFSM> ActiveDamage =
            new HashSet<PlayMakerFSM>();
        private static readonly Dictionary<int, int> Generations =
            new Dictionary<int, int>();
        private static float nextSceneSeed;

        /// <summary>
        /// The generation goes up only when the FSM is newly added. MarkSpawned, by contrast,
        /// raises it on every call.
        /// </summary>
        internal static void MarkEnabled(PlayMakerFSM source)
        {
            if (!IsDamageFsm(source) ||
                source.gameObject == null ||
                !source.gameObject.activeInHierarchy)
            {
                return;
            }
            if (ActiveDamage.Add(source))
            {
                IncrementGeneration(source);
            }
        }

        internal static void MarkSpawned(PlayMakerFSM source)
        {
            if (!IsDamageFsm(source) ||
                source.gameObject == null ||
                !source.gameObject.activeInHierarchy)
            {
                return;
            }
            ActiveDamage.Add(source);
            IncrementGeneration(source);
        }

        internal static void MarkDisabled(PlayMakerFSM source)
        {
            if (source == null)
            {
                return;
            }
        }

        /// <summary>
        /// Removes the FSM from the set but keeps its generation.
        /// </summary>
        internal static void MarkRecycled(PlayMakerFSM source)
        {
            if (!ReferenceEquals(source, null))
            {
                ActiveDamage.Remove(source);
            }
        }

        internal static void MarkDestroyed(PlayMakerFSM source)
        {
            if (ReferenceEquals(source, null))
            {
                return;
            }
            int id = source.GetInstanceID();
            ActiveDamage.Remove(source);
            Generations.Remove(id);
        }

        internal static bool HasDamageFsmOnObject(GameObject sourceObject)
        {
            return GetFirstDamageFsm(sourceObject) != null;
        }

        /// <summary>
        /// Reads the FSM int "damageDealt" and clamps it at 0. Returns 0 when the FSM is not live
        /// or the variable is missing.
        /// </summary>
        internal static int GetDamageMasks(PlayMakerFSM source)
        {
            if (!IsLiveSource(source) || source.FsmVariables == null)
            {
                return 0;
            }
            FsmInt damage = source.FsmVariables.FindFsmInt("damageDealt");
            return damage == null ? 0 : Mathf.Max(0, damage.Value);
        }

        /// <summary>
        /// Returns only the colliders on the FSM's own object, not those on its children.
        /// </summary>
        internal static Collider2D[] GetDamageColliders(
            PlayMakerFSM source)
        {
            return source != null ?
                source.GetComponents<Collider2D>() :
                new Collider2D[0];
        }

        /// <summary>
        /// The ReferenceEquals test means that a second "damages_hero" FSM on the same object is
        /// never live, so one object is never counted twice.
        /// </summary>
        internal static bool IsLiveSource(PlayMakerFSM source)
        {
            if (!IsDamageFsm(source) ||
                source.gameObject == null ||
                !source.gameObject.activeInHierarchy ||
                !ReferenceEquals(
                    GetFirstDamageFsm(source.gameObject),
                    source))
            {
                return false;
            }
            ActiveRecycler recycler =
                source.GetComponentInParent<ActiveRecycler>();
            return recycler == null ||
                ObjectPool.ObjectWasSpawned(recycler.gameObject);
        }

        internal static int GetGeneration(PlayMakerFSM source)
        {
            int generation;
            return source != null &&
                Generations.TryGetValue(source.GetInstanceID(), out generation) ?
                generation : 0;
        }

        /// <summary>
        /// Routes each FSM through MarkEnabled, so only newly added FSMs get a generation bump. The
        /// next rescan is scheduled one second later in unscaled time, so pausing or changing the
        /// time scale does not delay it.
        /// </summary>
        internal static void SeedActiveScene()
        {
            PlayMakerFSM[] all = UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(
                UnityEngine.FindObjectsInactive.Exclude,
                UnityEngine.FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                MarkEnabled(all[i]);
            }
            nextSceneSeed = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Rescans the scene first when one is due. Unlike the DamageHero registry, only destroyed
        /// entries are removed; an FSM that is merely inactive stays in the set and is listed again
        /// once it is live.
        /// </summary>
        internal static void CopyActive(List<PlayMakerFSM> destination)
        {
            if (Time.unscaledTime >= nextSceneSeed)
            {
                SeedActiveScene();
            }
            destination.Clear();
            List<PlayMakerFSM> remove = null;
            foreach (PlayMakerFSM damage in ActiveDamage)
            {
                if (IsLiveSource(damage))
                {
                    destination.Add(damage);
                }
                else if (damage == null)
                {
                    if (remove == null)
                    {
                        remove = new List<PlayMakerFSM>();
                    }
                    remove.Add(damage);
                }
            }
            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++)
                {
                    ActiveDamage.Remove(remove[i]);
                }
            }
        }

        /// <summary>
        /// Setting nextSceneSeed to 0 makes the next CopyActive rescan at once.
        /// </summary>
        internal static void ClearAll()
        {
            ActiveDamage.Clear();
            Generations.Clear();
            nextSceneSeed = 0f;
        }

        /// <summary>
        /// Requires a non-null Fsm and an exact, case-sensitive match of the FSM name.
        /// </summary>
        private static bool IsDamageFsm(PlayMakerFSM source)
        {
            return source != null &&
                source.Fsm != null &&
                string.Equals(
                    source.FsmName,
                    "damages_hero",
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the first match in the order returned by GetComponents, or null when there is
        /// none.
        /// </summary>
        private static PlayMakerFSM GetFirstDamageFsm(GameObject sourceObject)
        {
            if (sourceObject == null)
            {
                return null;
            }
            PlayMakerFSM[] sources = sourceObject.GetComponents<PlayMakerFSM>();
            for (int i = 0; i < sources.Length; i++)
            {
                if (IsDamageFsm(sources[i]))
                {
                    return sources[i];
                }
            }
            return null;
        }
        /// <summary>
        /// A missing ID starts from 0, so the first increment stores 1.
        /// </summary>
        private static void IncrementGeneration(
            PlayMakerFSM source)
        {
            int id = source.GetInstanceID();
            int generation;
            Generations.TryGetValue(id, out generation);
            Generations[id] = generation + 1;
        }
    }

}
