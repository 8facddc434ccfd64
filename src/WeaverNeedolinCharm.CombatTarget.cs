/*
 * Chooses an enemy for a recruited creature to fight and redirects that creature's own
 * hero-seeking logic towards it. UpdateCombatTarget picks or keeps combatTarget from
 * enemySnapshot, and UpdateTargetProxy then moves targetProxy to that target, to its last known
 * spot, or beside the hero. The binding methods run earlier: they rewrite PlayMaker action fields
 * and WalkerV2 hero fields that point at the hero so they point at targetProxy, and each rewrite
 * goes through RecordReplacement, which keeps the original value. EvaluateAlertRange and
 * IsSafeState read combatTarget and the active FSM state, so what they return depends on the
 * latest target update.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverNeedolinCharm : MonoBehaviour
    {
        /// <summary>
        /// Keeps a locked target while it stays valid and within range plus 2 units, which gives
        /// some slack before the lock drops. Otherwise it scans enemySnapshot for the nearest
        /// candidate that passes every check. Ignored candidates are tracked apart from the others
        /// and are used only when no other candidate qualifies. With range 16, a locked target is
        /// kept out to 18 units, while a new target must be closer than 16.
        /// </summary>
        private void UpdateCombatTarget()
        {
            // When no configured value is available, the range falls back to 16 units.
            float range = WeaverCrestPlugin.CharmTargetRange != null
                ? WeaverCrestPlugin.CharmTargetRange.Value
                : 16.0f;
            // Unscaled time keeps the hold, grace and logging timers running at the same pace even
            // when game time is slowed or paused.
            float now = Time.unscaledTime;

            // During a recall hold the recruit has no target at all. lostTargetAt is not refreshed
            // here, so the proxy's grace window only applies if the target was lost a short time
            // before.
            if (now < recallHoldUntil)
            {
                combatTarget = null;
                targetLocked = false;
                return;
            }

            // Dropping the lock here sets lostTargetAt, which opens the proxy grace window in
            // UpdateTargetProxy. The code then goes straight on to search for a new target in this
            // same call.
            if (targetLocked && ShouldAbandonLockedTarget(now))
            {
                combatTarget = null;
                targetLocked = false;
                lostTargetAt = now;
            }

            if (targetLocked)
            {
                // A locked target stays valid only while it is alive, active, not charmed itself
                // and visible on the playfield. If any check fails, its distance is treated as
                // infinite.
                bool validCurrent = combatTarget != null
                    && !combatTarget.GetIsDead()
                    && combatTarget.gameObject.activeInHierarchy
                    && !IsCharmed(combatTarget)
                    && IsVisibleOnPlayfield(combatTarget);
                float currentDistance = validCurrent
                    ? ((Vector2)combatTarget.TargetPoint
                        - (Vector2)actorRoot.transform.position).sqrMagnitude
                    : float.MaxValue;
                // Squared distances are compared so that no square root is needed. With range 16,
                // the keep limit is 18 squared, which is 324.
                if (validCurrent && currentDistance <= (range + 2.0f) * (range + 2.0f))
                {
                    return;
                }

                // A locked target that has become invalid or gone out of range is released, and
                // the search below runs at once.
                combatTarget = null;
                targetLocked = false;
                lostTargetAt = now;
            }

            recoveringTarget = false;
            HealthManager native = null;
            // Both limits start at range squared and shrink to the nearest hit found so far, so
            // each list ends with its closest qualifying candidate. Because the test uses >=, a
            // candidate exactly at range is rejected.
            float nativeDistanceSqr = range * range;
            Vector2 recruitPosition = actorRoot.transform.position;
            HealthManager recoveryCandidate = null;
            float recoveryDistanceSqr = range * range;

            for (int i = 0; i < enemySnapshot.Count; i++)
            {
                HealthManager candidate = enemySnapshot[i];
                if (candidate == null || candidate.GetIsDead() || IsCharmed(candidate))
                {
                    continue;
                }

                float distanceSqr = ((Vector2)candidate.TargetPoint - recruitPosition).sqrMagnitude;
                // Ignored candidates are checked against the recovery limit and the others against
                // the native limit. This way a nearer ignored enemy never pushes out a farther one
                // that is not ignored.
                bool ignored = IsTargetIgnored(candidate, now);
                // The cheap distance test comes first, so the raycast and overlap checks only run
                // for candidates that are already within range.
                if (distanceSqr >= (ignored ? recoveryDistanceSqr : nativeDistanceSqr)
                    || !HasLineOfSight(candidate)
                    || !CanAcquireNativeTarget(candidate)
                    || !IsVisibleOnPlayfield(candidate))
                {
                    continue;
                }

                if (ignored)
                {
                    recoveryDistanceSqr = distanceSqr;
                    recoveryCandidate = candidate;
                }
                else
                {
                    nativeDistanceSqr = distanceSqr;
                    native = candidate;
                }
            }

            // A candidate that was ignored after an unreachable lock is used only as a fallback,
            // when no other candidate qualifies.
            if (native == null)
            {
                native = recoveryCandidate;
            }
            // Any change of target, including a change to none, resets the progress timer.
            if (native != combatTarget)
            {
                targetProgressAt = now;
            }

            combatTarget = native;
            targetLocked = native != null;

            // Logging is rate-limited. nextNoTargetLogAt only moves forward when
            // LogNoTargetReasons actually finds enemies to list.
            if (native == null && now >= nextNoTargetLogAt)
            {
                LogNoTargetReasons(range);
            }
            // The first successful acquisition is logged once for each recruit. The log gives the
            // distance, the FSM state and the counts of walkers and alert ranges.
            if (native != null && !loggedFirstTargetAcquisition)
            {
                loggedFirstTargetAcquisition = true;
                float acquiredDistance = Vector2.Distance(
                    (Vector2)actorRoot.transform.position,
                    (Vector2)native.TargetPoint);
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Needolin target acquired: recruit='" + actorRoot.name
                    + "', target='" + native.gameObject.name
                    + "', distance=" + acquiredDistance.ToString("F1")
                    + ", state='" + (behaviour != null ? behaviour.ActiveStateName : "<none>")
                    + "', walkers=" + walkers.Length
                    + ", walkersV2=" + walkersV2.Length
                    + ", alertRanges=" + auditedRanges.Count + ".");
            }
        }

        /// <summary>
        /// Lists up to 6 live enemies within 1.5 times the range, each with the first reason it
        /// fails to qualify. With range 16, that covers enemies up to 24 units away. The checks are
        /// tested in a fixed order, so each entry names only one reason. This method reads the live
        /// enemy list, not enemySnapshot, and skips the recruit's own health component.
        /// </summary>
        private void LogNoTargetReasons(float range)
        {
            Vector2 origin = actorRoot.transform.position;
            List<string> nearby = new List<string>();
            foreach (HealthManager candidate in HealthManager.EnumerateActiveEnemies())
            {
                if (candidate == null || candidate == health || IsCharmed(candidate))
                {
                    continue;
                }
                if (candidate.GetIsDead())
                {
                    continue;
                }

                float distance = Vector2.Distance(candidate.TargetPoint, origin);
                // Once 6 entries have been collected, every remaining enemy is skipped, although
                // the loop still runs over all of them.
                if (distance > range * 1.5f || nearby.Count >= 6)
                {
                    continue;
                }

                string reason;
                // Whether the enemy is in play is tested before distance, so an enemy that is out
                // of play and also out of range is reported as out of play.
                if (!EvaluateEnemyInPlay(candidate, out reason))
                {
                    reason = "not in play: " + reason;
                }
                else if (distance > range)
                {
                    reason = "out of range";
                }
                else if (IsTargetIgnored(candidate, Time.unscaledTime))
                {
                    reason = "ignored after an unreachable lock";
                }
                else if (!HasLineOfSight(candidate))
                {
                    reason = "no line of sight";
                }
                else if (!CanAcquireNativeTarget(candidate))
                {
                    reason = "outside native aggro range";
                }
                else
                {
                    reason = "eligible";
                }
                nearby.Add(candidate.gameObject.name + " d="
                    + distance.ToString("F1") + " (" + reason + ")");
            }

            // When there is nothing to report, the timer is not pushed forward, so the check runs
            // again on the next call.
            if (nearby.Count == 0)
            {
                return;
            }

            nextNoTargetLogAt = Time.unscaledTime + 10.0f;
            WeaverCrestPlugin.ModLog.LogInfo(
                "Needolin recruit '" + actorRoot.name + "' has no target; nearby: "
                + string.Join("; ", nearby.ToArray()) + ".");
        }

        /// <summary>
        /// Only DockFlyer recruits are limited here. For them, a candidate qualifies only if one of
        /// its hurtboxes overlaps the collider of an audited alert range whose name contains "Aggro
        /// Range". Every other family accepts any candidate.
        /// </summary>
        private bool CanAcquireNativeTarget(HealthManager candidate)
        {
            if (family != EnemyFamily.DockFlyer)
            {
                return true;
            }

            Collider2D[] candidateHurtboxes = GetHealthHurtboxes(candidate);
            foreach (AlertRange range in auditedRanges)
            {
                if (range == null
                    || range.gameObject.name.IndexOf(
                        "Aggro Range", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                Collider2D overlap;
                // The overlapping collider comes back through the out parameter, but only the
                // yes-or-no result is used.
                if (HasExactOverlap(range.GetComponents<Collider2D>(), candidateHurtboxes, out overlap))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses where the proxy goes, in this order: the live target point, then the last target
        /// position while locked or within the grace period after a loss, then the recruit's own
        /// position for fixed-surface enemies, then a spot beside the hero. If there is no hero in
        /// that last case, the proxy stays where it is.
        /// </summary>
        private void UpdateTargetProxy()
        {
            if (targetProxy == null)
            {
                return;
            }

            Vector3 position;
            if (targetLocked)
            {
                // If a locked target dies or becomes inactive, the proxy stays at the last point
                // recorded until the lock is cleared.
                if (combatTarget != null && !combatTarget.GetIsDead()
                    && combatTarget.gameObject.activeInHierarchy)
                {
                    position = combatTarget.TargetPoint;
                    lastTargetPosition = position;
                }
                else
                {
                    position = lastTargetPosition;
                }
            }
            else if (Time.unscaledTime - lostTargetAt < LostTargetGrace)
            {
                position = lastTargetPosition;
            }
            else if (fixedSurfaceEnemy)
            {
                position = actorRoot.transform.position;
            }
            else
            {
                HeroController hero = HeroController.instance;
                if (hero == null)
                {
                    return;
                }

                position = hero.transform.position;
                // The offset is placed opposite the way the hero faces. For a hero at (10, 5)
                // facing right, the proxy goes to (7.25, 5.5).
                float facingDirection = hero.cState != null && hero.cState.facingRight
                    ? -1.0f
                    : 1.0f;
                position.x += facingDirection * 2.75f;
                position.y += 0.5f;
            }

            // Keeping the recruit's z value means the proxy's depth always matches the recruit's,
            // whichever source the position came from.
            position.z = actorRoot.transform.position.z;
            targetProxy.transform.position = position;
        }

        /// <summary>
        /// Decides whether an alert range counts as triggered for this recruit. Standard Bone
        /// Hunters always hold "Unalert Range" on. Their "Wake Range" fires while there is a living
        /// target, or a single time while the FSM sits in "Ambush Ready". Generic engagement ranges
        /// fire only while there is a living target. A DockFlyer with no target keeps its Aggro and
        /// Idle ranges on. Any other range fires only when it overlaps the target's hurtboxes, and
        /// also needs line of sight if the range checks it.
        /// </summary>
        private bool EvaluateAlertRange(AlertRange range)
        {
            if (standardBoneHunter && range != null)
            {
                string rangeName = range.gameObject.name;
                if (string.Equals(rangeName, "Unalert Range",
                    StringComparison.OrdinalIgnoreCase))
                {
                    if (!loggedBoneHunterSurfaceHold)
                    {
                        loggedBoneHunterSurfaceHold = true;
                        WeaverCrestPlugin.ModLog.LogInfo(
                            "Needolin Bone Hunter adapter holding friendly Unalert Range active: recruit='"
                            + actorRoot.name + "', state='" + (behaviour != null ? behaviour.ActiveStateName : "<none>") + "'.");
                    }
                    return true;
                }
                if (string.Equals(rangeName, "Wake Range",
                    StringComparison.OrdinalIgnoreCase))
                {
                    bool hasLeashTarget = combatTarget != null
                        && !combatTarget.GetIsDead();
                    // Once boneHunterWakeIssued is set, wakeNeeded is always false, so after that
                    // the Wake Range depends only on having a target.
                    bool wakeNeeded = !boneHunterWakeIssued && behaviour != null
                        && string.Equals(behaviour.ActiveStateName, "Ambush Ready",
                            StringComparison.OrdinalIgnoreCase);
                    bool activeLeashWake = hasLeashTarget || wakeNeeded;
                    if (activeLeashWake && !boneHunterWakeIssued)
                    {
                        boneHunterWakeIssued = true;
                        WeaverCrestPlugin.ModLog.LogInfo(
                            "Needolin Bone Hunter adapter issued one native wake: recruit='"
                            + actorRoot.name + "', target='"
                            + (combatTarget != null
                                ? combatTarget.gameObject.name
                                : "<follow Hornet>")
                            + "'.");
                    }
                    return activeLeashWake;
                }
            }

            // These checks only apply to generic recruits that are not fixed to a surface. For any
            // other recruit, or for a range whose name does not match, evaluation drops through to
            // the checks below.
            bool proactivePursuitRange = family == EnemyFamily.Generic
                && !fixedSurfaceEnemy
                && range != null
                && IsGenericEngagementRange(range.gameObject.name);
            if (proactivePursuitRange)
            {
                bool hasPursuitTarget = combatTarget != null
                    && !combatTarget.GetIsDead();
                if (hasPursuitTarget && !loggedFirstForcedEngagement)
                {
                    loggedFirstForcedEngagement = true;
                    WeaverCrestPlugin.ModLog.LogInfo(
                        "Needolin proactive engagement wake: recruit='" + actorRoot.name
                        + "', range='" + range.gameObject.name + "', target='"
                        + (combatTarget != null
                            ? combatTarget.gameObject.name
                            : "<follow Hornet>")
                        + "', state='" + (behaviour != null ? behaviour.ActiveStateName : "<none>") + "'.");
                }
                return hasPursuitTarget;
            }

            // When a DockFlyer has no target, a name match alone decides the result and no overlap
            // test is done.
            if (family == EnemyFamily.DockFlyer && combatTarget == null)
            {
                string rangeName = range.gameObject.name;
                return rangeName.IndexOf("Aggro Range", StringComparison.OrdinalIgnoreCase) >= 0
                    || rangeName.IndexOf("Idle Range", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (combatTarget == null || combatTarget.GetIsDead())
            {
                return false;
            }

            Collider2D overlap;
            // The range's colliders must overlap the target's hurtboxes exactly. Being close is
            // not enough.
            bool overlapped = HasExactOverlap(range.GetComponents<Collider2D>(), GetHealthHurtboxes(combatTarget), out overlap);
            if (!overlapped)
            {
                return false;
            }
            return !range.ChecksLineOfSight || HasLineOfSight(combatTarget);
        }

        /// <summary>
        /// Matches range names by keyword without regard to case. Excluding words are checked
        /// first, so "Unalert Range" is rejected even though it contains "alert". For example,
        /// "Chase Range" returns true and "Close Alert" returns false. A null or empty name returns
        /// false.
        /// </summary>
        private static bool IsGenericEngagementRange(string rangeName)
        {
            if (string.IsNullOrEmpty(rangeName))
            {
                return false;
            }

            string value = rangeName.ToLowerInvariant();
            if (value.Contains("unalert") || value.Contains("attack")
                || value.Contains("shoot") || value.Contains("stab")
                || value.Contains("throw") || value.Contains("defend")
                || value.Contains("evade") || value.Contains("close"))
            {
                return false;
            }
            return value.Contains("alert") || value.Contains("aggro")
                || value.Contains("wake") || value.Contains("chase")
                || value.Contains("notice");
        }

        /// <summary>
        /// Casts a line from the recruit to the target point against layer mask 256. If the line is
        /// blocked within 1.75 units of the target, the target still counts as visible. A null
        /// target or a missing actorRoot counts as not visible.
        /// </summary>
        private bool HasLineOfSight(HealthManager target)
        {
            if (target == null || actorRoot == null)
            {
                return false;
            }

            RaycastHit2D hit = default(RaycastHit2D);
            Vector2 targetPoint = target.TargetPoint;
            bool blocked = Helper.LineCast2DHit(
                actorRoot.transform.position,
                targetPoint,
                256,
                ref hit);
            return !blocked || Vector2.Distance(hit.point, targetPoint) <= 1.75f;
        }

        /// <summary>
        /// Reports whether the active FSM state is a follow or idle state for this recruit's
        /// family, by exact state name, ignoring case. Generic recruits use the FSM inspection
        /// below. An unknown family or a missing behaviour FSM returns false.
        /// </summary>
        private bool IsSafeState()
        {
            if (behaviour == null)
            {
                return false;
            }

            string state = behaviour.ActiveStateName;
            switch (family)
            {
            case EnemyFamily.DockFlyer:
                return string.Equals(state, "Idle Fly", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(state, "Attack Fly", StringComparison.OrdinalIgnoreCase);
            case EnemyFamily.DockWorker:
            case EnemyFamily.ShieldDockworker:
                return string.Equals(state, "Walk", StringComparison.OrdinalIgnoreCase);
            case EnemyFamily.TarSlug:
                return string.Equals(state, "Climbing", StringComparison.OrdinalIgnoreCase);
            case EnemyFamily.Generic:
                return IsGenericFollowState();
            default:
                return false;
            }
        }

        /// <summary>
        /// With no FSM or no active state, the recruit is treated as being in a follow state. A
        /// state whose name contains an ActionNames entry is never a follow state, even if it
        /// waits. After that, a transition on a WaitingEvents event or a name containing a
        /// WaitingNames entry marks it as one.
        /// </summary>
        private bool IsGenericFollowState()
        {
            if (behaviour == null || behaviour.Fsm == null || behaviour.Fsm.ActiveState == null)
            {
                return true;
            }

            FsmState state = behaviour.Fsm.ActiveState;
            string stateName = state.Name ?? string.Empty;
            for (int n = 0; n < ActionNames.Length; n++)
            {
                if (stateName.IndexOf(ActionNames[n], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }
            }

            FsmTransition[] transitions = state.Transitions;
            for (int t = 0; transitions != null && t < transitions.Length; t++)
            {
                for (int n = 0; n < WaitingEvents.Length; n++)
                {
                    if (string.Equals(transitions[t].EventName, WaitingEvents[n],
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            for (int n = 0; n < WaitingNames.Length; n++)
            {
                if (stateName.IndexOf(WaitingNames[n], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Generic recruits go through the reflection scan. Every other family checks each entry of
        /// its fixed spec table in turn. The first slot that is missing, has a different type, or
        /// no longer points at the hero stops the binding with a message. Rewrites done before that
        /// point remain recorded. count holds the number of fields rewritten.
        /// </summary>
        private bool BindAuditedTargetActions(out int count, out string failure)
        {
            count = 0;
            failure = null;

            if (family == EnemyFamily.Generic)
            {
                return BindGenericTargetActions(out count);
            }

            TargetSpec[] specs = GetTargetSpecs();
            for (int i = 0; i < specs.Length; i++)
            {
                TargetSpec spec = specs[i];
                FsmState state = FindState(spec.StateName);
                if (state == null || state.Actions == null || spec.ActionIndex < 0
                    || spec.ActionIndex >= state.Actions.Length)
                {
                    failure = "adapter action slot missing: " + spec.StateName
                        + "[" + spec.ActionIndex + "]";
                    return false;
                }

                FsmStateAction action = state.Actions[spec.ActionIndex];
                // The type must match exactly, so a subclass of the expected action type is
                // rejected.
                if (action == null || action.GetType() != spec.ActionType)
                {
                    failure = "adapter action signature changed: " + spec.StateName + "["
                        + spec.ActionIndex + "] expected " + spec.ActionType.Name + " but found "
                        + (action != null ? action.GetType().Name : "null");
                    return false;
                }

                // The flag chooses between an FsmOwnerDefault field and a plain FsmGameObject
                // field.
                bool replaced = spec.OwnerDefault
                    ? ReplaceOwnerDefaultField(action, spec.FieldName)
                    : ReplaceGameObjectField(action, spec.FieldName);
                if (!replaced)
                {
                    failure = "adapter field no longer references Hero: " + spec.StateName
                        + "[" + spec.ActionIndex + "]." + spec.FieldName;
                    return false;
                }
                count++;
            }
            return true;
        }

        /// <summary>
        /// Rebinds every ready FSM under the recruit and always reports success, even when nothing
        /// was rewritten.
        /// </summary>
        private bool BindGenericTargetActions(out int count)
        {
            count = 0;
            PlayMakerFSM[] fsms = ReadyFsms(actorRoot);
            for (int i = 0; i < fsms.Length; i++)
            {
                count += BindFsmHeroReferences(fsms[i]);
            }
            return true;
        }

        /// <summary>
        /// Rewrites every instance field whose declared type is exactly FsmGameObject or
        /// FsmOwnerDefault, on every action in every state, whenever the field points at the hero.
        /// GetFields on the runtime type does not return private fields declared on base classes,
        /// so such fields are not touched. The method returns the number of fields rewritten.
        /// </summary>
        private int BindFsmHeroReferences(PlayMakerFSM fsm)
        {
            int replaced = 0;
            if (fsm == null || fsm.FsmStates == null)
            {
                return 0;
            }

            foreach (FsmState state in fsm.FsmStates)
            {
                FsmStateAction[] actions = state.Actions;
                if (actions == null)
                {
                    continue;
                }

                for (int i = 0; i < actions.Length; i++)
                {
                    FsmStateAction action = actions[i];
                    // GetHero actions are left untouched.
                    if (action == null || action is GetHero)
                    {
                        continue;
                    }

                    FieldInfo[] fields = action.GetType().GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int f = 0; f < fields.Length; f++)
                    {
                        if (fields[f].FieldType == typeof(FsmGameObject))
                        {
                            if (ReplaceGameObjectField(action, fields[f].Name))
                            {
                                replaced++;
                            }
                        }
                        else if (fields[f].FieldType == typeof(FsmOwnerDefault)
                            && ReplaceOwnerDefaultField(action, fields[f].Name))
                        {
                            replaced++;
                        }
                    }
                }
            }
            return replaced;
        }

        /// <summary>
        /// Called for an FSM that becomes ready after its recruit has already bound. It acts only
        /// when the FSM belongs to a registered active recruit that has a proxy, and the
        /// lateBoundFsms set makes sure each FSM is bound only once. Grab geometry is converted
        /// even when no hero references were found.
        /// </summary>
        internal static void BindLateInitialisedFsm(PlayMakerFSM fsm)
        {
            // When no recruit is active, this returns before any component lookup.
            if (Active.Count == 0 || !IsFsmReady(fsm))
            {
                return;
            }

            WeaverNeedolinCharm recruit = fsm.GetComponentInParent<WeaverNeedolinCharm>();
            if (recruit == null || !recruit.IsActiveRecruit || !Active.Contains(recruit)
                || recruit.targetProxy == null || !recruit.lateBoundFsms.Add(fsm))
            {
                return;
            }

            int replaced = recruit.BindFsmHeroReferences(fsm);
            recruit.ConvertScriptedGrabGeometry();
            if (replaced > 0)
            {
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Needolin rebound " + replaced + " Hero reference(s) in late-initialised FSM '"
                    + fsm.gameObject.name + "/" + fsm.FsmName + "' of recruit '"
                    + recruit.actorRoot.name + "'.");
            }
        }

        /// <summary>
        /// Finds the recruit's main behaviour FSM in three passes. The first takes an FSM on the
        /// root named "Behaviour", then "Control", then "Movement". The second takes the ready FSM
        /// with the most hero references plus GetHero actions. The third takes the ready FSM with
        /// the most states. On ties the first one found wins. If nothing qualifies, the result is
        /// null.
        /// </summary>
        private PlayMakerFSM FindGenericBehaviourFsm()
        {
            PlayMakerFSM[] components = actorRoot.GetComponents<PlayMakerFSM>();
            // The outer loop runs over names, so a "Behaviour" FSM anywhere on the root wins over
            // a "Control" FSM that comes earlier in the component list.
            string[] preferred = new string[] { "Behaviour", "Control", "Movement" };
            for (int n = 0; n < preferred.Length; n++)
            {
                string wanted = preferred[n];
                for (int i = 0; i < components.Length; i++)
                {
                    // Disabled FSMs are accepted only once woven is set.
                    if (components[i] != null
                        && (components[i].enabled || woven)
                        && components[i].FsmName == wanted
                        && components[i].FsmStates != null
                        && components[i].FsmStates.Length > 0)
                    {
                        return components[i];
                    }
                }
            }

            PlayMakerFSM[] fsms = ReadyFsms(actorRoot);
            PlayMakerFSM bestReferences = null;
            int bestReferenceCount = 0;
            for (int i = 0; i < fsms.Length; i++)
            {
                PlayMakerFSM candidate = fsms[i];
                if (candidate == null || string.Equals(
                    candidate.FsmName, "hornet_multi_wounder", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int references = CountHeroReferences(candidate) + CountGetHeroActions(candidate);
                // Because the comparison is strict, an FSM with no hero references is never picked
                // in this pass.
                if (references > bestReferenceCount)
                {
                    bestReferenceCount = references;
                    bestReferences = candidate;
                }
            }
            if (bestReferences != null)
            {
                return bestReferences;
            }

            int bestStates = 0;
            for (int i = 0; i < fsms.Length; i++)
            {
                PlayMakerFSM candidate = fsms[i];
                if (candidate == null || candidate.FsmStates == null
                    || string.Equals(candidate.FsmName, "hornet_multi_wounder",
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(candidate.FsmName, "damages_hero",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (candidate.FsmStates.Length > bestStates)
                {
                    bestStates = candidate.FsmStates.Length;
                    bestReferences = candidate;
                }
            }
            return bestReferences;
        }

        /// <summary>
        /// Uses the same field scan as BindFsmHeroReferences but only counts matches. Owner-default
        /// fields count only when they use an explicit GameObject that points at the hero.
        /// </summary>
        private int CountHeroReferences(PlayMakerFSM fsm)
        {
            if (fsm == null || fsm.FsmStates == null)
            {
                return 0;
            }

            int count = 0;
            foreach (FsmState state in fsm.FsmStates)
            {
                FsmStateAction[] actions = state.Actions;
                if (actions == null)
                {
                    continue;
                }
                for (int i = 0; i < actions.Length; i++)
                {
                    FsmStateAction action = actions[i];
                    if (action == null || action is GetHero)
                    {
                        continue;
                    }

                    FieldInfo[] fields = action.GetType().GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int f = 0; f < fields.Length; f++)
                    {
                        if (fields[f].FieldType == typeof(FsmGameObject)
                            && IsHeroReference(fields[f].GetValue(action) as FsmGameObject))
                        {
                            count++;
                        }
                        else if (fields[f].FieldType == typeof(FsmOwnerDefault))
                        {
                            FsmOwnerDefault owner = fields[f].GetValue(action) as FsmOwnerDefault;
                            if (owner != null && owner.OwnerOption
                                    == OwnerDefaultOption.UseGameObject
                                && IsHeroReference(owner.GameObject))
                            {
                                count++;
                            }
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Includes inactive children and stops after 12 non-null FSM names, so the log line stays
        /// short.
        /// </summary>
        private static string DescribeFsms(GameObject root)
        {
            PlayMakerFSM[] fsms = root.GetComponentsInChildren<PlayMakerFSM>(true);
            List<string> names = new List<string>();
            for (int i = 0; i < fsms.Length && names.Count < 12; i++)
            {
                if (fsms[i] != null)
                {
                    names.Add(fsms[i].FsmName);
                }
            }
            return "FSMs=[" + string.Join(", ", names.ToArray()) + "]";
        }

        /// <summary>
        /// Each entry gives a state name, an action index, the exact action type, the field name,
        /// and whether that field is an FsmOwnerDefault. These indices must match the FSM layout,
        /// because any mismatch makes BindAuditedTargetActions fail. Families not listed get an
        /// empty table, so binding succeeds with a count of 0.
        /// </summary>
        private TargetSpec[] GetTargetSpecs()
        {
            switch (family)
            {
            case EnemyFamily.DockFlyer:
                return new TargetSpec[]
                {
                    new TargetSpec("Attack Antic", 1, typeof(GetPosition2D), "gameObject", true),
                    new TargetSpec("Attack Antic", 3, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Attack Fly", 3, typeof(DistanceFlyV2), "target", false),
                    new TargetSpec("Attack Fly", 4, typeof(FaceObjectV3), "ObjectB", false),
                    new TargetSpec("Startle", 4, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Throw Recover", 1, typeof(DistanceFlyV2), "target", false),
                    new TargetSpec("Aim Lock", 0, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Aim Lock", 1, typeof(GetAngleToTarget2D), "target", false),
                    new TargetSpec("Enter", 4, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Ground Startle", 0, typeof(FaceObjectV2), "objectB", false)
                };

            case EnemyFamily.ShieldDockworker:
                return new TargetSpec[]
                {
                    new TargetSpec("Shield F", 3, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Shield F", 4, typeof(GetYDistance), "target", false),
                    new TargetSpec("Shield Start", 4, typeof(GetYDistance), "target", false),
                    new TargetSpec("Shield U", 3, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Shield U", 4, typeof(GetYDistance), "target", false),
                    new TargetSpec("Charge Antic", 4, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Charge", 10, typeof(CheckTargetDirection), "target", false),
                    new TargetSpec("Appear", 0, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Attack Recover", 1, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Jump Antic", 1, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Jump Antic", 5, typeof(GetPosition), "gameObject", true)
                };

            case EnemyFamily.DockWorker:
                return new TargetSpec[]
                {
                    new TargetSpec("Attack Antic", 6, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Appear 1", 2, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Sleeping", 1, typeof(GetDistance), "target", false),
                    new TargetSpec("Wake from Sleep", 0, typeof(FaceObjectV2), "objectB", false),
                    new TargetSpec("Face Hero", 0, typeof(CheckFacingTarget), "target", false),
                    new TargetSpec("Face Hero?", 1, typeof(CheckFacingTarget), "target", false),
                    new TargetSpec("Turn?", 2, typeof(CheckFacingTarget), "target", false)
                };

            default:
                return new TargetSpec[0];
            }
        }

        /// <summary>
        /// Returns the first state whose name matches without regard to case, or null if none does.
        /// behaviour must not be null when this is called.
        /// </summary>
        private FsmState FindState(string stateName)
        {
            FsmState[] states = behaviour.FsmStates;
            for (int i = 0; i < states.Length; i++)
            {
                if (string.Equals(states[i].Name, stateName, StringComparison.OrdinalIgnoreCase))
                {
                    return states[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false, and changes nothing, when the field does not exist, does not hold an
        /// FsmGameObject, or does not point at the hero. Otherwise a new variable that points at
        /// the proxy is stored in the field. The original FsmGameObject instance is not modified,
        /// and RecordReplacement keeps it.
        /// </summary>
        private bool ReplaceGameObjectField(FsmStateAction action, string fieldName)
        {
            FieldInfo field = AccessTools.Field(action.GetType(), fieldName);
            FsmGameObject original = field != null ? field.GetValue(action) as FsmGameObject : null;
            if (!IsHeroReference(original))
            {
                return false;
            }

            FsmGameObject replacement = new FsmGameObject();
            replacement.Value = targetProxy;
            RecordReplacement(action, field, original, replacement);
            return true;
        }

        private bool ReplaceOwnerDefaultField(FsmStateAction action, string fieldName)
        {
            FieldInfo field = AccessTools.Field(action.GetType(), fieldName);
            FsmOwnerDefault original = field != null ? field.GetValue(action) as FsmOwnerDefault : null;
            if (original == null || original.OwnerOption != OwnerDefaultOption.UseGameObject
                || !IsHeroReference(original.GameObject))
            {
                return false;
            }

            // The copy keeps the original's other settings, and the owner option is then set to
            // use the proxy object.
            FsmOwnerDefault replacement = new FsmOwnerDefault(original);
            replacement.OwnerOption = OwnerDefaultOption.UseGameObject;
            replacement.GameObject = new FsmGameObject();
            replacement.GameObject.Value = targetProxy;
            RecordReplacement(action, field, original, replacement);
            return true;
        }

        /// <summary>
        /// The original value is recorded before the field is overwritten. The replacements list
        /// therefore holds the value each field had before the rewrite, in the order the rewrites
        /// were made.
        /// </summary>
        private void RecordReplacement(object target, FieldInfo field, object original,
            object replacement)
        {
            MemberReplacement restoration = new MemberReplacement();
            restoration.Target = target;
            restoration.Field = field;
            restoration.OriginalValue = original;
            replacements.Add(restoration);
            field.SetValue(target, replacement);
        }

        /// <summary>
        /// Gathers Walker and WalkerV2 components, including inactive ones. Only the WalkerV2 hero
        /// field is rewritten here, and it is set to the proxy's transform. Without a proxy both
        /// arrays are set to empty, so the counts that UpdateCombatTarget logs never read null
        /// arrays.
        /// </summary>
        private void BindLocalWalkerTargets()
        {
            if (targetProxy == null)
            {
                walkers = new Walker[0];
                walkersV2 = new WalkerV2[0];
                return;
            }

            walkers = actorRoot.GetComponentsInChildren<Walker>(true);
            walkersV2 = actorRoot.GetComponentsInChildren<WalkerV2>(true);
            for (int i = 0; i < walkersV2.Length; i++)
            {
                if (walkersV2[i] != null && WalkerV2HeroField != null)
                {
                    object original = WalkerV2HeroField.GetValue(walkersV2[i]);
                    RecordReplacement(walkersV2[i], WalkerV2HeroField, original,
                        targetProxy.transform);
                }
            }
        }
    }
}
