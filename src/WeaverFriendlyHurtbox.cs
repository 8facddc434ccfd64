/*
 * Runs two cooperating components for a recruited enemy. WeaverFriendlyHurtbox runs once per
 * physics step. It scans the registered DamageHero components and legacy damage FSMs, and picks
 * the strongest hostile source that touches the recruit's hurtboxes, either by exact overlap or by
 * a swept cast between the source's last and current rigidbody pose. It then applies that one
 * source as a converted hit to the recruit's HealthManager, followed by a grace period.
 * WeaverCharmedProjectileOwner keeps static registries shared by every instance: claimed
 * hierarchies by instance ID, live markers, and recently released positions. These let other code
 * attribute a projectile or impact to a recruit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace WeaverCrestMod
{
    /// <summary>
    /// An execution order of 100 places this component's callbacks after components with a lower
    /// order value.
    /// </summary>
    [DefaultExecutionOrder(100)]
    internal sealed class WeaverFriendlyHurtbox : MonoBehaviour
    {
        /// <summary>
        /// This is kept non-null: SetHurtboxes turns a null argument into an empty array, so loops
        /// and HurtboxCount need no null case.
        /// </summary>
        private Collider2D[] hurtboxes = Array.Empty<Collider2D>();
        private WeaverNeedolinCharm owner;
        private HealthManager health;
        /// <summary>
        /// Buffers refilled from the registries at the start of each step and reused rather than
        /// reallocated.
        /// </summary>
        private readonly List<DamageHero> activeDamage = new List<DamageHero>();
        private readonly List<PlayMakerFSM> activeDamageFsms = new List<PlayMakerFSM>();
        /// <summary>
        /// The last rigidbody pose of each damage collider, keyed by collider instance ID, is the
        /// start point for the next step's sweep cast.
        /// </summary>
        private readonly Dictionary<int, DamageColliderPose> damagePoses = new Dictionary<int, DamageColliderPose>();
        /// <summary>
        /// This holds the keys touched during the current step; RemoveStaleDamagePoses drops every
        /// pose whose key is not in it.
        /// </summary>
        private readonly HashSet<int> activePoseKeys = new HashSet<int>();
        private readonly List<int> stalePoseKeys = new List<int>();
        private readonly List<RaycastHit2D> sweepHits = new List<RaycastHit2D>();
        private ContactFilter2D enemyFilter;
        /// <summary>
        /// No hit is accepted while Time.time is below this value. It is set to spawn, success or
        /// rejection grace times.
        /// </summary>
        private float invulnerableUntil;
        /// <summary>
        /// This longer wait follows only a hit that really lowered hp or killed; a rejected hit
        /// waits just 0.05 s.
        /// </summary>
        private const float SuccessfulHitGrace = 0.8f;
        private bool loggedFirstDamage;
        private bool loggedFirstRejectedDamage;
        internal int HurtboxCount => hurtboxes is null ? 0 : hurtboxes.Length;

        /// <summary>
        /// Must run before FixedUpdate does anything, because a null owner or health makes that
        /// method return at once. It grants 0.75 s of spawn grace and resets both log flags, so
        /// each initialisation logs its own first hit and first rejection. The sweep filter accepts
        /// trigger colliders and has only bit 11 set in its layer mask.
        /// </summary>
        internal void Initialise(WeaverNeedolinCharm charm, HealthManager target)
        {
            owner = charm;
            health = target;
            invulnerableUntil = Time.time + 0.75f;
            loggedFirstDamage = false;
            loggedFirstRejectedDamage = false;
            enemyFilter = default;
            enemyFilter.useTriggers = true;
            enemyFilter.SetLayerMask(1 << 11);
            WeaverDamageHeroRegistry.SeedActiveScene();
            WeaverLegacyDamageFsmRegistry.SeedActiveScene();
        }

        internal void SetHurtboxes(Collider2D[] value)
        {
            hurtboxes = value ?? Array.Empty<Collider2D>();
        }

        /// <summary>
        /// Both passes below compete for a single PendingHit. At most one hit is applied per
        /// physics step, whatever the number of sources touching the recruit.
        /// </summary>
        private void FixedUpdate()
        {
            if (owner == null || !owner.enabled || health == null || health.GetIsDead())
            {
                return;
            }

            // The registry list is copied first, so the loop is not affected by changes made to
            // the registry while it runs.
            WeaverDamageHeroRegistry.CopyActive(activeDamage);
            var pending = default(PendingHit);
            bool found = false;
            activePoseKeys.Clear();
            for (int i = 0; i < activeDamage.Count; i++)
            {
                var damage = activeDamage[i];
                // A DamageHero whose object also carries a registered legacy damage FSM is left to
                // the FSM pass, so that one attack is not weighed twice.
                if (damage != null && WeaverLegacyDamageFsmRegistry.HasDamageFsmOnObject(damage.gameObject))
                {
                    continue;
                }

                int generation = WeaverDamageHeroRegistry.GetGeneration(damage);
                var damageColliders = WeaverNeedolinCharm.GetDamageColliders(damage);
                bool hostile = IsHostile(damage);
                // Poses are updated for every source, hostile or not, so a source that becomes
                // hostile already has a pose to sweep from; the cast itself runs only when
                // hostile.
                bool sweepHit = UpdateDamagePosesAndCheckSweep(damageColliders, generation, hostile);
                // A candidate must be hostile, touch a hurtbox (overlap or sweep), fall outside
                // the grace time, and deal strictly more than the current pick. For example,
                // sources dealing 1, 2 and 2 leave the first 2-damage source pending, since ties
                // keep the earlier one.
                if (hostile &&
                    ((WeaverNeedolinCharm.HasExactOverlap(
                          damageColliders,
                          hurtboxes,
                          out _) ||
                      sweepHit) &&
                     Time.time >= invulnerableUntil &&
                     (!found ||
                      damage.damageDealt >
                          pending.Masks)))
                {
                    pending = new PendingHit
                    {
                        Source = damage.gameObject,
                        Masks = damage.damageDealt
                    };
                    found = true;
                }
            }

            // In this pass the FSM's mask value takes the place of damageDealt and is compared in
            // the same field, so a DamageHero and an FSM can outrank each other.
            WeaverLegacyDamageFsmRegistry.CopyActive(activeDamageFsms);
            for (int i = 0; i < activeDamageFsms.Count; i++)
            {
                PlayMakerFSM damage = activeDamageFsms[i];
                int masks = WeaverLegacyDamageFsmRegistry.GetDamageMasks(damage);
                int generation = WeaverLegacyDamageFsmRegistry.GetGeneration(damage);
                Collider2D[] damageColliders =
                    WeaverLegacyDamageFsmRegistry.GetDamageColliders(damage);
                bool hostile = IsHostile(damage, masks);
                bool sweepHit = UpdateDamagePosesAndCheckSweep(damageColliders, generation, hostile);
                if (hostile &&
                    ((WeaverNeedolinCharm.HasExactOverlap(
                          damageColliders,
                          hurtboxes,
                          out _) ||
                      sweepHit) &&
                     Time.time >= invulnerableUntil &&
                     (!found ||
                      masks > pending.Masks)))
                {
                    pending = new PendingHit
                    {
                        Source = damage.gameObject,
                        Masks = masks
                    };
                    found = true;
                }
            }

            // Runs after both passes, so a collider seen in either pass keeps its pose.
            RemoveStaleDamagePoses();

            // Only the chosen source is tested for being charmed; if it is, nothing is applied
            // this step and weaker candidates are not reconsidered.
            if (!found || pending.Source == null ||
                WeaverNeedolinCharm.IsCharmedSource(pending.Source))
            {
                return;
            }

            int hpBefore = health.hp;
            // The recruit's charm turns the raw mask value into the damage amount that is actually
            // applied.
            int convertedDamage = owner.IncomingDamage(pending.Masks);
            string source = pending.Source.name;
            string target = health.gameObject.name;
            // The converted hit is built at the source's position and delivered through the
            // charm's own hit path rather than directly to hp.
            IHitResponder.HitResponse received =
                WeaverNeedolinCharm.ApplyConvertedIncomingHit(
                    health,
                    WeaverNeedolinCharm.CreateConvertedHitWithDamage(
                        pending.Source,
                        convertedDamage,
                        health,
                        pending.Source.transform.position));

            int hpAfter = health != null ? health.hp : 0;
            // A hit counts as landed only when the response is DamageEnemy and hp dropped or the
            // recruit died; for example, a DamageEnemy response with hp 10 -> 10 is treated as
            // rejected.
            bool damaged = (IHitResponder.Response)received == IHitResponder.Response.DamageEnemy &&
                           (hpAfter < hpBefore || health.GetIsDead());
            if (damaged)
            {
                invulnerableUntil = Time.time + SuccessfulHitGrace;
                // Each flag allows one log line per Initialise call, so repeated hits do not flood
                // the log.
                if (!loggedFirstDamage)
                {
                    loggedFirstDamage = true;
                    WeaverCrestPlugin.ModLog.LogInfo(
                        "Needolin incoming native hit: source='" + source + "', recruit='" + target +
                        "', convertedDamage=" + convertedDamage + ", hp=" + hpBefore + "->" + hpAfter +
                        ", response=" + received + ".");
                }
            }
            else
            {
                // This short back-off after a rejected hit keeps the same touching source from
                // being retried on every physics step.
                invulnerableUntil = Time.time + 0.05f;
                if (!loggedFirstRejectedDamage)
                {
                    loggedFirstRejectedDamage = true;
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Needolin incoming hit rejected: source='" + source + "', recruit='" + target +
                        "', convertedDamage=" + convertedDamage + ", hp=" + hpBefore + "->" + hpAfter +
                        ", response=" + received + ".");
                }
            }
        }

        /// <summary>
        /// A cached pose per damage collider. HasPose is false until one valid rigidbody reading
        /// has been stored for the current generation.
        /// </summary>
        private sealed class DamageColliderPose
        {
            internal Collider2D Collider;
            internal Vector2 Position;
            internal float Angle;
            /// <summary>
            /// Registry generation at the time of the last reading. A mismatch means the source was
            /// registered anew, so the old pose must not be swept from.
            /// </summary>
            internal int Generation;
            internal bool HasPose;
        }

        /// <summary>
        /// Records each collider's current rigidbody pose. When checkSweep is set, it first casts
        /// the collider's shape from the previous pose to the current one, so a fast source that
        /// passes through a hurtbox between two steps still counts. It returns true if any cast
        /// hits one of this recruit's hurtboxes. A null array returns false, and null entries are
        /// skipped.
        /// </summary>
        private bool UpdateDamagePosesAndCheckSweep(
            Collider2D[] colliders,
            int generation,
            bool checkSweep)
        {
            bool found = false;
            if (colliders == null)
            {
                return false;
            }

            for (int i = 0; i < colliders.Length; i++)
            {
                Collider2D collider = colliders[i];
                if (collider == null)
                {
                    continue;
                }

                int key = collider.GetInstanceID();
                // A disabled or inactive collider loses its pose, so on re-enabling it starts
                // fresh instead of sweeping across the gap.
                if (!collider.enabled || !collider.gameObject.activeInHierarchy)
                {
                    damagePoses.Remove(key);
                    continue;
                }

                activePoseKeys.Add(key);
                Rigidbody2D body = collider.attachedRigidbody;
                // The reference check replaces a cached entry whose key now belongs to a different
                // collider object.
                if (!damagePoses.TryGetValue(key, out DamageColliderPose pose) ||
                    pose.Collider != collider)
                {
                    pose = new DamageColliderPose { Collider = collider };
                    damagePoses[key] = pose;
                }

                // Without a rigidbody there is no pose to read, so such a collider can only hit
                // through exact overlap.
                if (body == null)
                {
                    pose.HasPose = false;
                    pose.Generation = generation;
                    continue;
                }

                Vector2 position = body.position;
                float angle = body.rotation;
                if (pose.Generation != generation)
                {
                    pose.HasPose = false;
                }

                if (checkSweep && pose.HasPose)
                {
                    Vector2 displacement = position - pose.Position;
                    float distance = displacement.magnitude;
                    // Movements of 0.001 units or less are not cast; this also keeps the direction
                    // from being a division by zero.
                    if (distance > 0.001f)
                    {
                        sweepHits.Clear();
                        // The cast starts at the stored pose and angle, not at the collider's
                        // current place, and covers exactly the distance moved. The final true
                        // asks Unity to ignore colliders on the same rigidbody.
                        collider.Cast(
                            pose.Position,
                            pose.Angle,
                            displacement / distance,
                            enemyFilter,
                            sweepHits,
                            distance,
                            true);
                        for (int h = 0; h < sweepHits.Count; h++)
                        {
                            if (IsOwnHurtbox(sweepHits[h].collider))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                }

                // The pose is stored after the cast, and also when no sweep was requested, so the
                // next step always sweeps from this step's reading.
                pose.Position = position;
                pose.Angle = angle;
                pose.Generation = generation;
                pose.HasPose = true;
            }
            return found;
        }

        /// <summary>
        /// Uses a linear reference comparison against the hurtbox array; a null candidate or array
        /// gives false.
        /// </summary>
        private bool IsOwnHurtbox(Collider2D candidate)
        {
            if (candidate == null || hurtboxes == null)
            {
                return false;
            }

            for (int i = 0; i < hurtboxes.Length; i++)
            {
                if (candidate == hurtboxes[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because a Dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private void RemoveStaleDamagePoses()
        {
            stalePoseKeys.Clear();
            foreach (KeyValuePair<int, DamageColliderPose> pair in damagePoses)
            {
                if (!activePoseKeys.Contains(pair.Key))
                {
                    stalePoseKeys.Add(pair.Key);
                }
            }

            for (int i = 0; i < stalePoseKeys.Count; i++)
            {
                damagePoses.Remove(stalePoseKeys[i]);
            }
        }

        /// <summary>
        /// A DamageHero is hostile only if it is a live registered source, can deal damage, and
        /// deals more than zero. It must not be charmed, must not belong to the player, and must
        /// not belong to this recruit's own HealthManager. It must also be judged in play relative
        /// to this recruit's position.
        /// </summary>
        private bool IsHostile(DamageHero damage)
        {
            return WeaverDamageHeroRegistry.IsLiveSource(damage) &&
                   damage.CanCauseDamage &&
                   damage.damageDealt > 0 &&
                   !WeaverNeedolinCharm.IsCharmedDamage(damage) &&
                   damage.GetComponentInParent<HeroController>() ==
                       null &&
                   damage.GetComponentInParent<HealthManager>() !=
                       health &&
                   WeaverNeedolinCharm.IsDamageSourceInPlay(
                       damage.gameObject,
                       WeaverNeedolinCharm.GetDamageColliders(damage),
                       transform.position);
        }

        /// <summary>
        /// Same tests as the DamageHero overload, except that the mask value stands in for
        /// damageDealt, there is no CanCauseDamage check, and charm is tested on the FSM's
        /// GameObject.
        /// </summary>
        private bool IsHostile(
            PlayMakerFSM damageFsm,
            int masks)
        {
            return WeaverLegacyDamageFsmRegistry.IsLiveSource(damageFsm) &&
                   masks > 0 &&
                   !WeaverNeedolinCharm.IsCharmedSource(
                       damageFsm.gameObject) &&
                   damageFsm.GetComponentInParent<HeroController>() ==
                       null &&
                   damageFsm.GetComponentInParent<HealthManager>() !=
                       health &&
                   WeaverNeedolinCharm.IsDamageSourceInPlay(
                       damageFsm.gameObject,
                       WeaverLegacyDamageFsmRegistry
                           .GetDamageColliders(damageFsm),
                       transform.position);
        }

        /// <summary>
        /// The strongest candidate so far; Masks holds either damageDealt or the FSM's mask value,
        /// depending on which pass chose it.
        /// </summary>
        private struct PendingHit
        {
            internal GameObject Source;
            internal int Masks;
        }
    }

    /// <summary>
    /// Marks a spawned object as belonging to a recruit. It is found through its hierarchy while
    /// alive, and by position for a short time after it is released.
    /// </summary>
    internal sealed class WeaverCharmedProjectileOwner : MonoBehaviour
    {
        /// <summary>
        /// An impact is attributed only within 1.75 units, and a released marker's position stays
        /// usable for 0.2 seconds.
        /// </summary>
        private const float ImpactClaimRadius = 1.75f;
        private const float ImpactClaimWindow = 0.2f;

        /// <summary>
        /// Instance ID of every GameObject in each claimed hierarchy, mapped to the marker that
        /// claimed it; FindFriendly walks parents against this.
        /// </summary>
        private static readonly Dictionary<int, WeaverCharmedProjectileOwner>
            FriendlyObjects = new Dictionary<int, WeaverCharmedProjectileOwner>();

        private static readonly HashSet<WeaverCharmedProjectileOwner> ActiveMarkers =
            new HashSet<WeaverCharmedProjectileOwner>();

        /// <summary>
        /// The list is kept bounded at 32 entries by ReleaseForRecycle and is pruned of expired
        /// entries by TryFindNearbyFriendly.
        /// </summary>
        private static readonly List<RecentRelease> RecentReleases =
            new List<RecentRelease>();

        private struct RecentRelease
        {
            internal Vector2 Position;
            internal float Time;
            internal WeaverNeedolinCharm Owner;
        }

        /// <summary>
        /// Counts markers whose friendly flag is set. It lets AnyFriendly and FindFriendly skip all
        /// work when it is zero.
        /// </summary>
        private static int friendlyCount;
        private WeaverNeedolinCharm owner;
        private bool friendlyUntilDisable;
        private int claimFrame = -1;
        private readonly List<int> registeredIds = new List<int>();

        /// <summary>
        /// Returns the charm only while it is still an active recruit; otherwise it returns null
        /// even if a charm was assigned.
        /// </summary>
        internal WeaverNeedolinCharm Owner =>
            owner != null && owner.IsActiveRecruit ? owner : null;

        internal bool IsFriendly => friendlyUntilDisable;

        internal bool ClaimedThisFrame => claimFrame == Time.frameCount;

        internal static bool AnyFriendly => friendlyCount > 0;

        internal static bool MayHaveNearbyFriendly =>
            friendlyCount > 0 || RecentReleases.Count > 0;

        /// <summary>
        /// Returns the nearest friendly evidence within 1.75 units, from both live markers and
        /// recent releases; ties go to the later entry because the comparison is &lt;=. A find can
        /// still yield a null owner when the recruit is no longer active. Example: a live marker at
        /// distance 1.0 and a release at 0.5 give the release, with distanceFound set to 0.5.
        /// </summary>
        internal static bool TryFindNearbyFriendly(
            Vector2 position,
            GameObject exclude,
            out WeaverNeedolinCharm owner,
            out float distanceFound)
        {
            owner = null;
            distanceFound = float.MaxValue;
            float now = Time.time;
            float bestDistance = ImpactClaimRadius;
            bool found = false;
            foreach (WeaverCharmedProjectileOwner marker in ActiveMarkers)
            {
                if (marker == null || !marker.friendlyUntilDisable ||
                    (exclude != null &&
                     marker.gameObject == exclude))
                {
                    continue;
                }

                float candidate =
                    ((Vector2)marker.transform.position - position).magnitude;
                if (candidate <= bestDistance)
                {
                    bestDistance = candidate;
                    owner = marker.Owner;
                    found = true;
                }
            }

            // Walks backwards so that RemoveAt does not shift entries still to be visited.
            for (int i = RecentReleases.Count - 1; i >= 0; i--)
            {
                RecentRelease release = RecentReleases[i];
                // A timestamp from a previous Time scale must not survive a
                // rewind into the future. Expired or impossible evidence is
                // removed so this list stays bounded.
                if (now - release.Time > ImpactClaimWindow || now < release.Time)
                {
                    RecentReleases.RemoveAt(i);
                    continue;
                }

                float candidate = (release.Position - position).magnitude;
                if (candidate <= bestDistance)
                {
                    bestDistance = candidate;
                    owner = release.Owner != null && release.Owner.IsActiveRecruit
                        ? release.Owner
                        : null;
                    found = true;
                }
            }

            if (found)
            {
                distanceFound = bestDistance;
            }
            return found;
        }

        /// <summary>
        /// Claiming is repeatable. The friendly count rises only on the first claim, and a null
        /// charm never overwrites an existing owner. The hierarchy is registered again on each
        /// call, so children added since the last claim are picked up too.
        /// </summary>
        internal void ClaimFaction(WeaverNeedolinCharm charm)
        {
            if (charm != null)
            {
                charm.RetainProjectileResources(gameObject);
            }
            if (charm != null || owner == null)
            {
                owner = charm;
            }

            if (!friendlyUntilDisable)
            {
                friendlyUntilDisable = true;
                friendlyCount++;
            }

            ActiveMarkers.Add(this);
            claimFrame = Time.frameCount;
            RegisterHierarchy();
        }

        /// <summary>
        /// Walks from the source up through at most 24 transforms, the source included. Entries
        /// whose marker is gone or no longer friendly are removed as they are met.
        /// </summary>
        internal static WeaverCharmedProjectileOwner FindFriendly(GameObject source)
        {
            if (source == null || friendlyCount <= 0)
            {
                return null;
            }

            Transform current = source.transform;
            for (int depth = 0; current != null && depth++ < 24;
                 current = current.parent)
            {
                if (FriendlyObjects.TryGetValue(
                        current.gameObject.GetInstanceID(),
                        out WeaverCharmedProjectileOwner owner))
                {
                    if (owner != null && owner.friendlyUntilDisable)
                    {
                        return owner;
                    }

                    FriendlyObjects.Remove(
                        current.gameObject.GetInstanceID());
                }
            }

            return null;
        }

        /// <summary>
        /// Includes inactive children. IDs already mapped to this marker are not added twice. An ID
        /// mapped to another marker is taken over and recorded here.
        /// </summary>
        private void RegisterHierarchy()
        {
            var transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] == null)
                {
                    continue;
                }

                int id = transforms[i].gameObject.GetInstanceID();
                if (!FriendlyObjects.TryGetValue(
                        id,
                        out WeaverCharmedProjectileOwner existing) ||
                    existing != this)
                {
                    FriendlyObjects[id] = this;
                    registeredIds.Add(id);
                }
            }
        }

        /// <summary>
        /// Removes only entries that still point to this marker, so an ID that another marker has
        /// taken over stays registered to that marker.
        /// </summary>
        private void UnregisterHierarchy()
        {
            for (int i = 0; i < registeredIds.Count; i++)
            {
                if (FriendlyObjects.TryGetValue(
                        registeredIds[i],
                        out WeaverCharmedProjectileOwner existing) &&
                    existing == this)
                {
                    FriendlyObjects.Remove(registeredIds[i]);
                }
            }

            registeredIds.Clear();
        }

        /// <summary>
        /// Resets all shared state. Instances keep their own flags, which is why the count is
        /// clamped at zero when they later release.
        /// </summary>
        internal static void ClearRegistry()
        {
            FriendlyObjects.Clear();
            ActiveMarkers.Clear();
            RecentReleases.Clear();
            friendlyCount = 0;
        }

        private void OnDisable()
        {
            // Both OnDisable and OnDestroy call this; the second call finds the flag cleared and
            // records no second release.
            ReleaseForRecycle();
        }

        private void OnDestroy()
        {
            ReleaseForRecycle();
        }

        /// <summary>
        /// Records where and when a friendly marker was let go, so an impact within 0.2 s and 1.75
        /// units can still be attributed. It then clears the asset lease, drops the owner,
        /// unregisters the hierarchy and disposes every damage bridge underneath, including
        /// inactive ones.
        /// </summary>
        internal void ReleaseForRecycle()
        {
            if (friendlyUntilDisable)
            {
                friendlyUntilDisable = false;
                friendlyCount = Mathf.Max(0, friendlyCount - 1);
                var release = new RecentRelease
                {
                    Position = transform.position,
                    Time = Time.time,
                    Owner = owner
                };
                RecentReleases.Add(release);
                // Dropping the oldest entry keeps the list at 32 entries or fewer.
                if (RecentReleases.Count > 32)
                {
                    RecentReleases.RemoveAt(0);
                }
            }

            WeaverRecruitAssetLease lease = GetComponent<WeaverRecruitAssetLease>();
            if (lease != null)
            {
                lease.Clear();
            }

            owner = null;
            ActiveMarkers.Remove(this);
            UnregisterHierarchy();
            foreach (WeaverCharmedDamageBridge bridge in GetComponentsInChildren<WeaverCharmedDamageBridge>(true))
            {
                bridge.Dispose();
            }
        }
    }
}
