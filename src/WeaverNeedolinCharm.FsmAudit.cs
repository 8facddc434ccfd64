/*
 * Audits an enemy's PlayMaker FSMs and components before the charm takes it over, supplies helpers
 * for converted hits and collider overlap, and tears the charm down again. The validation methods
 * return false with an out failure message at the first mismatch, so a caller can chain them and
 * report one reason. RegisterAuditedRanges records this instance as owner of each AlertRange in
 * the shared RangeOwners map, and Cleanup later releases those claims. Outgoing damage is
 * rate-limited per target through nextAllowedOutgoingHits, keyed by instance id. Every teardown
 * path is guarded by the abandoning flag and runs in the same order: restore replaced fields and
 * FSMs, dispose damage bridges, then Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverNeedolinCharm : MonoBehaviour
    {
        /// <summary>
        /// Collects the AlertRanges that the behaviour FSM's CheckAlertRange and
        /// CheckAlertRangeByName actions resolve to, plus the aggro ranges of walkersV2 entries,
        /// into auditedRanges and claims each one in RangeOwners. Claims from an earlier
        /// registration are released first, so calling this again leaves no stale entries. It fails
        /// only when nothing resolves and the family is not Generic; a Generic enemy with no ranges
        /// passes with an empty set.
        /// </summary>
        private bool RegisterAuditedRanges(out string failure)
        {
            failure = null;
            RemoveRangeOwnership();
            auditedRanges.Clear();
            // A set, so a range referenced by several actions or states is recorded and claimed
            // once.
            HashSet<AlertRange> found = new HashSet<AlertRange>();
            foreach (FsmState state in behaviour.FsmStates)
            {
                FsmStateAction[] actions = state.Actions;
                for (int index = 0; index < actions.Length; index++)
                {
                    CheckAlertRange rangeCheck = actions[index] as CheckAlertRange;
                    if (rangeCheck != null)
                    {
                        // A null variable wrapper, or a value that is not an AlertRange, is
                        // skipped rather than failing the audit.
                        AlertRange range = rangeCheck.alertRange != null ? rangeCheck.alertRange.Value as AlertRange : null;
                        if (range == null) continue;
                        found.Add(range);
                    }
                    CheckAlertRangeByName named = actions[index] as CheckAlertRangeByName;
                    if (named != null)
                    {
                        // Name-based checks are resolved against the action's owner GameObject; a
                        // name that finds nothing is skipped.
                        AlertRange range = AlertRange.Find(named.Owner, named.alertRangeName);
                        if (range != null) found.Add(range);
                    }
                }
            }
            // Entries of walkersV2 may be null, and only non-null aggro ranges are added.
            for (int index = 0; index < walkersV2.Length; index++)
            {
                if (walkersV2[index] != null && walkersV2[index].AggroRange != null)
                    found.Add(walkersV2[index].AggroRange);
            }
            if (found.Count == 0)
            {
                if (family == EnemyFamily.Generic) return true;
                failure = "adapter has no resolvable AlertRange";
                return false;
            }
            foreach (AlertRange range in found)
            {
                auditedRanges.Add(range);
                // The indexer overwrites any earlier owner, so when two charms register the same
                // range the later one holds it; RemoveRangeOwnership removes only entries that
                // still point at this instance.
                RangeOwners[range] = this;
            }
            return true;
        }

        /// <summary>
        /// Releases only the RangeOwners entries that still name this instance, so a range already
        /// claimed by another charm keeps its new owner. auditedRanges itself is left intact, and
        /// callers clear it afterwards.
        /// </summary>
        private void RemoveRangeOwnership()
        {
            WeaverNeedolinCharm owner;
            foreach (AlertRange range in auditedRanges)
            {
                // ReferenceEquals skips only real null references, so a destroyed range, which
                // Unity's == would report as null, is still looked up and removed.
                if (!ReferenceEquals(range, null) && RangeOwners.TryGetValue(range, out owner) && owner == this)
                    RangeOwners.Remove(range);
            }
        }

        /// <summary>
        /// Reflects over every instance field, public and private, of every action in the behaviour
        /// FSM and fails on the first FsmGameObject, or FsmOwnerDefault set to SpecifyGameObject,
        /// that refers to the hero. The failure text has the form "State/ActionType.field" so the
        /// offending field can be found. GetHero actions are exempt, and an FsmOwnerDefault using
        /// the owner option never counts as a hero reference.
        /// </summary>
        private bool ValidateNoUnboundHeroAction(out string failure)
        {
            failure = null;
            FsmState[] states = behaviour.FsmStates;
            for (int stateIndex = 0; stateIndex < states.Length; stateIndex++)
            {
                FsmStateAction[] actions = states[stateIndex].Actions;
                for (int actionIndex = 0; actionIndex < actions.Length; actionIndex++)
                {
                    FsmStateAction action = actions[actionIndex];
                    if (action == null || action is GetHero) continue;
                    // Fields are matched by exact FieldType equality, so arrays of these types or
                    // fields of other types are not inspected.
                    FieldInfo[] fields = action.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
                    {
                        if (fields[fieldIndex].FieldType == typeof(FsmGameObject))
                        {
                            if (IsHeroReference(fields[fieldIndex].GetValue(action) as FsmGameObject))
                            {
                                failure = states[stateIndex].Name + "/" + action.GetType().Name + "." + fields[fieldIndex].Name;
                                return false;
                            }
                        }
                        else if (fields[fieldIndex].FieldType == typeof(FsmOwnerDefault))
                        {
                            FsmOwnerDefault owner = fields[fieldIndex].GetValue(action) as FsmOwnerDefault;
                            if (owner != null && owner.OwnerOption == OwnerDefaultOption.SpecifyGameObject && IsHeroReference(owner.GameObject))
                            {
                                failure = states[stateIndex].Name + "/" + action.GetType().Name + "." + fields[fieldIndex].Name;
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A variable counts as the hero if it is named "Hero" in any letter case, or if it
        /// currently holds the HeroController's GameObject. For example, a variable named "hero"
        /// with no value yet still matches by its name; a null variable never matches.
        /// </summary>
        private bool IsHeroReference(FsmGameObject variable)
        {
            if (variable == null) return false;
            if (string.Equals(variable.Name, "Hero", StringComparison.OrdinalIgnoreCase)) return true;
            HeroController hero = HeroController.instance;
            return hero != null && variable.Value == hero.gameObject;
        }

        /// <summary>
        /// Checks that the behaviour FSM has every state the per-family adapter relies on, matched
        /// by exact ordinal name. Generic passes without checks, and Unsupported or any other
        /// family value fails. Tar Slugs also need fixed action positions; for example, "Attack"
        /// must hold Tk2dPlayAnimation at index 3 and ActivateGameObject at indexes 4 and 5.
        /// </summary>
        private bool ValidateFamilyStates(out string failure)
        {
            failure = null;
            if (family == EnemyFamily.Generic) return true;
            string[] required;
            switch (family)
            {
                case EnemyFamily.DockFlyer:
                    required = new string[] { "Idle Fly", "Attack Fly", "Attack Antic", "Aim Lock", "Throw Projectile", "Throw Recover" };
                    break;
                case EnemyFamily.DockWorker:
                    required = new string[] { "Walk", "Attack Antic", "Attack" };
                    break;
                case EnemyFamily.ShieldDockworker:
                    required = new string[] { "Walk", "Charge Antic", "Jump Antic" };
                    break;
                case EnemyFamily.TarSlug:
                    required = new string[] { "Climbing", "Attack Antic", "Attack", "Attack End" };
                    break;
                default:
                    failure = "unsupported family";
                    return false;
            }
            // Each required name gets a linear search, and the first missing state ends the check
            // with its name in the message.
            for (int requiredIndex = 0; requiredIndex < required.Length; requiredIndex++)
            {
                bool found = false;
                foreach (FsmState state in behaviour.FsmStates)
                {
                    if (!string.Equals(state.Name, required[requiredIndex], StringComparison.Ordinal)) continue;
                    found = true;
                    break;
                }
                if (!found)
                {
                    failure = "adapter state '" + required[requiredIndex] + "' is missing";
                    return false;
                }
            }
            if (family == EnemyFamily.TarSlug)
            {
                // The chained || short-circuits, so failure keeps the message from the first
                // mismatch. "Stop Climber 2" and "Start Climbing" are not in the required list; a
                // missing one shows up here as a signature that found null.
                if (!ValidateActionSignature("Climbing", 5, typeof(CheckAlertRange), out failure) ||
                    !ValidateActionSignature("Stop Climber 2", 0, typeof(StopClimber), out failure) ||
                    !ValidateActionSignature("Attack Antic", 2, typeof(Tk2dPlayAnimation), out failure) ||
                    !ValidateActionSignature("Attack", 3, typeof(Tk2dPlayAnimation), out failure) ||
                    !ValidateActionSignature("Attack", 4, typeof(ActivateGameObject), out failure) ||
                    !ValidateActionSignature("Attack", 5, typeof(ActivateGameObject), out failure) ||
                    !ValidateActionSignature("Attack End", 1, typeof(Tk2dPlayAnimationWithEvents), out failure) ||
                    !ValidateActionSignature("Start Climbing", 0, typeof(StartClimber), out failure))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// For Dock Flyers, takes the first FSM other than behaviour from ReadyFsms(actorRoot) that
        /// is named "Go Direction Velocity". It requires that FSM to have exactly the seven listed
        /// states with the exact action lists below. Other families still run the scan and then
        /// return true.
        /// </summary>
        private bool ValidateAuxiliaryFsms(out string failure)
        {
            failure = null;
            PlayMakerFSM[] fsms = ReadyFsms(actorRoot);
            PlayMakerFSM flightVelocity = null;
            for (int index = 0; index < fsms.Length; index++)
            {
                PlayMakerFSM fsm = fsms[index];
                if (fsm == null || fsm == behaviour) continue;
                if (family == EnemyFamily.DockFlyer && flightVelocity == null &&
                    string.Equals(fsm.FsmName, "Go Direction Velocity", StringComparison.Ordinal))
                {
                    flightVelocity = fsm;
                }
            }
            if (family != EnemyFamily.DockFlyer) return true;
            if (flightVelocity == null)
            {
                failure = "missing audited Dock Flyer Go Direction Velocity FSM";
                return false;
            }
            string[] states = { "Init", "Idle", "Force Up", "Force Down", "Force Left", "Force Right", "Stop" };
            FsmState[] flightStates = flightVelocity.FsmStates;
            // With exactly seven states, and each of the seven distinct names found by the loop
            // below, the state set must match the list exactly.
            if (flightStates == null || flightStates.Length != states.Length)
            {
                failure = "Dock Flyer velocity FSM state count changed";
                return false;
            }
            for (int index = 0; index < states.Length; index++)
            {
                FsmState state = FindState(flightVelocity, states[index]);
                if (state == null)
                {
                    failure = "Dock Flyer velocity FSM state '" + states[index] + "' is missing";
                    return false;
                }
            }
            // Each action list is compared position by position on type and Enabled flag. For
            // example, "Force Down" must be a disabled SetVelocity2d followed by an enabled
            // SetVelocityAsAngle and an enabled NextFrameEvent, while "Init", "Idle" and "Stop"
            // must have no actions at all.
            if (!ValidateActionList(flightVelocity, "Init", new Type[0], new bool[0], out failure) ||
                !ValidateActionList(flightVelocity, "Idle", new Type[0], new bool[0], out failure) ||
                !ValidateActionList(flightVelocity, "Force Up", new Type[] { typeof(SetVelocity2d), typeof(NextFrameEvent) }, new bool[] { true, true }, out failure) ||
                !ValidateActionList(flightVelocity, "Force Down", new Type[] { typeof(SetVelocity2d), typeof(SetVelocityAsAngle), typeof(NextFrameEvent) }, new bool[] { false, true, true }, out failure) ||
                !ValidateActionList(flightVelocity, "Force Left", new Type[] { typeof(SetVelocity2d), typeof(SetVelocityAsAngle), typeof(NextFrameEvent) }, new bool[] { false, true, true }, out failure) ||
                !ValidateActionList(flightVelocity, "Force Right", new Type[] { typeof(SetVelocity2d), typeof(SetVelocityAsAngle), typeof(NextFrameEvent) }, new bool[] { false, true, true }, out failure) ||
                !ValidateActionList(flightVelocity, "Stop", new Type[0], new bool[0], out failure))
                return false;
            return true;
        }

        /// <summary>
        /// The state must exist and hold exactly expectedTypes.Length actions, and expectedEnabled
        /// must have the same length. Types are compared with exact equality, so a subclass of the
        /// expected action does not pass.
        /// </summary>
        private static bool ValidateActionList(PlayMakerFSM fsm, string stateName, Type[] expectedTypes, bool[] expectedEnabled, out string failure)
        {
            failure = null;
            FsmState state = FindState(fsm, stateName);
            FsmStateAction[] actions = state != null ? state.Actions : null;
            if (actions == null || actions.Length != expectedTypes.Length || expectedEnabled.Length != expectedTypes.Length)
            {
                failure = "auxiliary FSM action count changed at " + stateName;
                return false;
            }
            for (int index = 0; index < actions.Length; index++)
            {
                if (actions[index] == null || actions[index].GetType() != expectedTypes[index] || actions[index].Enabled != expectedEnabled[index])
                {
                    failure = "auxiliary FSM action signature changed at " + stateName + "[" + index + "]";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Exact ordinal name lookup on any FSM; it returns null for a null FSM, a null state array
        /// or no match, and the first state wins if names repeat.
        /// </summary>
        private static FsmState FindState(PlayMakerFSM fsm, string stateName)
        {
            FsmState[] states = fsm != null ? fsm.FsmStates : null;
            if (states == null) return null;
            for (int index = 0; index < states.Length; index++)
                if (string.Equals(states[index].Name, stateName, StringComparison.Ordinal)) return states[index];
            return null;
        }

        /// <summary>
        /// Requires the action at actionIndex in the named state to be exactly expectedType. A
        /// missing state, an index out of range or a null action is reported with "null" as the
        /// found type.
        /// </summary>
        private bool ValidateActionSignature(string stateName, int actionIndex, Type expectedType, out string failure)
        {
            failure = null;
            FsmState state = FindState(stateName);
            FsmStateAction action = state != null && state.Actions != null && actionIndex >= 0 && actionIndex < state.Actions.Length ? state.Actions[actionIndex] : null;
            if (action == null || action.GetType() != expectedType)
            {
                failure = "adapter action signature changed: " + stateName + "[" + actionIndex + "] expected " + expectedType.Name + " but found " + (action != null ? action.GetType().Name : "null");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies only when the actor's name is an audited "Flower Drifter" instance; every other
        /// actor passes at once. It requires exactly one DamageHero on a child named "Hero Damager"
        /// with damageDealt 0, and a PlayMakerFSM named "hornet_multi_wounder" on that same object
        /// whose "Bell Bind Hit" state starts with a DamageHeroDirectly dealing 1. The damage
        /// collider must be a single CircleCollider2D. Nothing is modified here; success only
        /// writes a log line.
        /// </summary>
        private bool AdaptVerifiedDirectDamageGeometry(out string failure)
        {
            failure = null;
            if (!IsAuditedInstanceName(actorRoot.name, "Flower Drifter")) return true;
            DamageHero[] damageSources = actorRoot.GetComponentsInChildren<DamageHero>(true);
            DamageHero damage = null;
            for (int index = 0; index < damageSources.Length; index++)
            {
                if (damageSources[index] != null && string.Equals(damageSources[index].gameObject.name, "Hero Damager", StringComparison.Ordinal))
                {
                    // A second match fails the check rather than picking one of the two.
                    if (damage != null)
                    {
                        failure = "Flower Drifter has multiple Hero Damager sources";
                        return false;
                    }
                    damage = damageSources[index];
                }
            }
            PlayMakerFSM fsm = damage != null ? damage.GetComponent<PlayMakerFSM>() : null;
            FsmState bindHit = FindState(fsm, "Bell Bind Hit");
            DamageHeroDirectly directDamage = bindHit != null && bindHit.Actions != null && bindHit.Actions.Length > 0 ? bindHit.Actions[0] as DamageHeroDirectly : null;
            // GetDamageColliders prefers the configured collider field, so when that field is set
            // the one-collider check is met by it alone.
            Collider2D[] colliders = damage != null ? GetDamageColliders(damage) : new Collider2D[0];
            // Every mismatch, including a missing reflected damage field, produces the same single
            // failure message.
            if (damage == null || damage.damageDealt != 0 || DamageHeroDamageField == null ||
                fsm == null || !string.Equals(fsm.FsmName, "hornet_multi_wounder", StringComparison.Ordinal) ||
                directDamage == null || directDamage.damageAmount == null || directDamage.damageAmount.Value != 1 ||
                colliders.Length != 1 || !(colliders[0] is CircleCollider2D))
            {
                failure = "Flower Drifter direct-damage signature changed";
                return false;
            }
            WeaverCrestPlugin.ModLog.LogInfo("Needolin verified Flower Drifter grab geometry for two-mask faction conversion.");
            return true;
        }

        /// <summary>
        /// Calls TryAttachDamageBridge on each DamageHero under actorRoot, inactive children
        /// included.
        /// </summary>
        private void AttachDamageBridges()
        {
            DamageHero[] damageSources = actorRoot.GetComponentsInChildren<DamageHero>(true);
            for (int index = 0; index < damageSources.Length; index++)
            {
                TryAttachDamageBridge(damageSources[index]);
            }
        }

        /// <summary>
        /// Hands the current health hurtboxes to whichever of hurtbox and bodyContactDamage exist.
        /// </summary>
        private void RefreshHurtboxes()
        {
            Collider2D[] targets = GetHealthHurtboxes(health);
            if (hurtbox != null) hurtbox.SetHurtboxes(targets);
            if (bodyContactDamage != null) bodyContactDamage.SetHurtboxes(targets);
        }

        /// <summary>
        /// Returns the list field itself, so callers see later changes to it and any change they
        /// make affects this instance.
        /// </summary>
        internal List<HealthManager> GetEnemySnapshot()
        {
            return enemySnapshot;
        }

        /// <summary>
        /// A target that was never reserved can be hit at once. For example, a reservation at now
        /// 10 with the default delay stores 10.35, so a check at 10.3 returns false and one at
        /// 10.35 returns true.
        /// </summary>
        internal bool CanDealOutgoingDamage(HealthManager target, float now)
        {
            if (target == null) return false;
            float allowed;
            return !nextAllowedOutgoingHits.TryGetValue(target.GetInstanceID(), out allowed) || now >= allowed;
        }

        internal void ReserveOutgoingDamage(HealthManager target, float now)
        {
            ReserveOutgoingDamage(target, now, 0.35f);
        }

        /// <summary>
        /// Overwrites any existing reservation, so a later call with a short delay can shorten a
        /// longer cooldown.
        /// </summary>
        internal void ReserveOutgoingDamage(HealthManager target, float now, float delay)
        {
            if (target != null) nextAllowedOutgoingHits[target.GetInstanceID()] = now + delay;
        }

        /// <summary>
        /// True if any bridge under actorRoot, inactive ones included, reports an active window
        /// against the target.
        /// </summary>
        internal bool HasActiveNativeDamageWindowAgainst(HealthManager target)
        {
            if (actorRoot == null || target == null) return false;
            WeaverCharmedDamageBridge[] bridges = actorRoot.GetComponentsInChildren<WeaverCharmedDamageBridge>(true);
            for (int index = 0; index < bridges.Length; index++)
            {
                if (bridges[index] != null && bridges[index].IsDamageWindowActiveAgainst(target)) return true;
            }
            return false;
        }

        internal void DismissWoven()
        {
            AbandonForRecycle();
        }

        /// <summary>
        /// Setting abandoning before enabled = false makes the OnDisable that follows return early,
        /// and Destroy(this) leads to an OnDestroy that sees the flag and skips a second teardown.
        /// Replacements are restored before bridges are disposed and Cleanup releases shared state.
        /// </summary>
        private void AbandonForSceneTransition()
        {
            if (abandoning) return;
            abandoning = true;
            enabled = false;
            RestoreReplacements();
            ClearDamageBridges();
            Cleanup();
            Destroy(this);
        }

        /// <summary>
        /// Runs the same guarded sequence as AbandonForSceneTransition; OnDisable and DismissWoven
        /// call this path.
        /// </summary>
        private void AbandonForRecycle()
        {
            if (abandoning) return;
            abandoning = true;
            enabled = false;
            RestoreReplacements();
            ClearDamageBridges();
            Cleanup();
            Destroy(this);
        }

        /// <summary>
        /// Disposes every bridge under actorRoot, inactive ones included, and does nothing once
        /// actorRoot is gone.
        /// </summary>
        private void ClearDamageBridges()
        {
            if (actorRoot == null) return;
            WeaverCharmedDamageBridge[] bridges = actorRoot.GetComponentsInChildren<WeaverCharmedDamageBridge>(true);
            for (int index = 0; index < bridges.Length; index++) bridges[index].Dispose();
        }

        /// <summary>
        /// Undoes recorded field replacements newest first, so if one field was replaced twice, the
        /// earliest original value is written last and wins. Entries whose target or field is null
        /// are skipped, suppressed FSMs that still exist are re-enabled, and both lists are emptied
        /// either way.
        /// </summary>
        private void RestoreReplacements()
        {
            for (int index = replacements.Count - 1; index >= 0; index--)
            {
                MemberReplacement replacement = replacements[index];
                if (replacement.Target != null && replacement.Field != null) replacement.Field.SetValue(replacement.Target, replacement.OriginalValue);
            }
            replacements.Clear();
            for (int index = suppressedScriptedDamageFsms.Count - 1; index >= 0; index--)
            {
                PlayMakerFSM fsm = suppressedScriptedDamageFsms[index];
                if (fsm != null) fsm.enabled = true;
            }
            suppressedScriptedDamageFsms.Clear();
        }

        /// <summary>
        /// Death teardown calls Destroy(this) without disabling the component first; the abandoning
        /// flag still stops OnDestroy from repeating the work.
        /// </summary>
        private void OnEnemyDeath()
        {
            if (abandoning) return;
            abandoning = true;
            RestoreReplacements();
            ClearDamageBridges();
            Cleanup();
            Destroy(this);
        }

        /// <summary>
        /// Releases everything this instance registered or created: the scene pin, the death
        /// handler, owned objects, its Active entry, range claims, cooldowns and its three helper
        /// components. RemoveRangeOwnership reads auditedRanges, so it must run before that set is
        /// cleared.
        /// </summary>
        private void Cleanup()
        {
            ReleaseScenePin();
            // Unsubscribing keeps OnEnemyDeath from firing into a charm that has already been torn
            // down.
            if (health != null) health.OnDeath -= OnEnemyDeath;
            UnregisterOwnedObjects();
            Active.Remove(this);
            RemoveRangeOwnership();
            auditedRanges.Clear();
            nextAllowedOutgoingHits.Clear();
            if (targetProxy != null)
            {
                Destroy(targetProxy);
                targetProxy = null;
            }
            if (hurtbox != null)
            {
                Destroy(hurtbox);
                hurtbox = null;
            }
            if (bodyContactDamage != null)
            {
                Destroy(bodyContactDamage);
                bodyContactDamage = null;
            }
        }

        /// <summary>
        /// Covers destruction that no teardown method started; here Destroy(this) is not needed
        /// because the component is already being destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (!abandoning)
            {
                abandoning = true;
                RestoreReplacements();
                ClearDamageBridges();
                Cleanup();
            }
        }

        /// <summary>
        /// Reacts only when actorRoot itself is inactive in the hierarchy, not when just this
        /// component is disabled, and it is skipped during teardown or while transferring. It logs
        /// the parent chain, FSM state and stack trace, then takes the recycle path.
        /// </summary>
        private void OnDisable()
        {
            if (abandoning || transferring) return;
            if (actorRoot != null && !actorRoot.activeInHierarchy)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Needolin recruit '" + actorRoot.name + "' was deactivated externally (activeSelf=" + actorRoot.activeSelf + ", parent=" + DescribeParentChain(actorRoot.transform) + ", behaviour=" + (behaviour != null ? behaviour.FsmName + "/" + behaviour.ActiveStateName : "<none>") + ").\n" + Environment.StackTrace);
                AbandonForRecycle();
            }
        }

        /// <summary>
        /// Lists up to eight ancestors, nearest first, marking inactive ones and joining them with
        /// " &lt; ". For example, a parent "Pool" under an inactive "Root" gives "Pool &lt;
        /// Root(inactive)", and an object with no parent reports its scene name instead.
        /// </summary>
        private static string DescribeParentChain(Transform transform)
        {
            List<string> chain = new List<string>();
            for (Transform parent = transform.parent; parent != null && chain.Count < 8; parent = parent.parent)
                chain.Add(parent.name + (parent.gameObject.activeSelf ? "" : "(inactive)"));
            if (chain.Count == 0) return "<root of " + transform.gameObject.scene.name + ">";
            return string.Join(" < ", chain.ToArray());
        }

        /// <summary>
        /// A null root is Unsupported, and any name that matches none of the four audited families
        /// falls to Generic.
        /// </summary>
        private static EnemyFamily IdentifyFamily(GameObject root)
        {
            if (root == null) return EnemyFamily.Unsupported;
            string name = root.name;
            if (IsAuditedInstanceName(name, "Shield Dockworker")) return EnemyFamily.ShieldDockworker;
            if (IsAuditedInstanceName(name, "Dock Flyer")) return EnemyFamily.DockFlyer;
            if (IsAuditedInstanceName(name, "Dock Worker")) return EnemyFamily.DockWorker;
            if (IsAuditedInstanceName(name, "Tar Slug")) return EnemyFamily.TarSlug;
            return EnemyFamily.Generic;
        }

        /// <summary>
        /// Accepts the base name as a case-insensitive prefix followed by nothing, "(Clone)", "
        /// (Clone)", an integer in " (n)", or " (n)" followed by one of those clone forms. For
        /// example, "Tar Slug (3) (Clone)" matches "Tar Slug", while "Tar Slugger" and "Tar Slug
        /// (x)" do not.
        /// </summary>
        private static bool IsAuditedInstanceName(string name, string baseName)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(baseName) ||
                !name.StartsWith(baseName, StringComparison.OrdinalIgnoreCase)) return false;
            string suffix = name.Substring(baseName.Length);
            if (suffix.Length == 0) return true;
            // IndexOf(')') > 2 requires at least one character between " (" and the first ")".
            if (suffix.StartsWith(" (", StringComparison.Ordinal) && suffix.IndexOf(')') > 2)
            {
                int closing = suffix.IndexOf(')');
                string number = suffix.Substring(2, closing - 2);
                int parsed;
                // Any text int.TryParse accepts passes as the number, signed values included.
                if (!int.TryParse(number, out parsed)) return false;
                suffix = suffix.Substring(closing + 1);
            }
            return string.Equals(suffix, "(Clone)", StringComparison.Ordinal) ||
                   string.Equals(suffix, " (Clone)", StringComparison.Ordinal) ||
                   suffix.Length == 0;
        }

        /// <summary>
        /// Returns the one FSM named "Behaviour" under root, inactive children included; zero
        /// matches or more than one both give null.
        /// </summary>
        private static PlayMakerFSM FindBehaviourFsm(GameObject root)
        {
            PlayMakerFSM[] fsms = root.GetComponentsInChildren<PlayMakerFSM>(true);
            PlayMakerFSM found = null;
            for (int index = 0; index < fsms.Length; index++)
            {
                if (fsms[index] == null || !string.Equals(fsms[index].FsmName, "Behaviour", StringComparison.Ordinal)) continue;
                if (found != null) return null;
                found = fsms[index];
            }
            return found;
        }

        /// <summary>
        /// True only when the global "Hero" FSM variable holds the current HeroController's
        /// GameObject; a missing hero, missing globals or a missing variable all fail.
        /// </summary>
        private static bool ValidateGlobalHeroInvariant()
        {
            HeroController hero = HeroController.instance;
            if (hero == null || FsmVariables.GlobalVariables == null) return false;
            FsmGameObject variable = FsmVariables.GlobalVariables.FindFsmGameObject("Hero");
            if (variable == null) return false;
            return variable.Value == hero.gameObject;
        }

        /// <summary>
        /// Returns the reflected initial HP when it is positive; a null target, a missing field or
        /// a value of zero or less gives 0.
        /// </summary>
        private static int GetOriginalMaximumHealth(HealthManager target)
        {
            if (target != null && InitialHpField != null)
            {
                // The unboxing cast requires the reflected field to hold an int.
                int initialHealth = (int)InitialHpField.GetValue(target);
                if (initialHealth > 0) return initialHealth;
            }
            return 0;
        }

        /// <summary>
        /// Excludes Large enemies, enemies flagged for the big death, and any object with a
        /// component whose type name contains "Boss" or "Statue" in any case. If either reflected
        /// field is missing, no enemy counts as ordinary.
        /// </summary>
        private static bool IsOrdinaryEnemy(HealthManager target)
        {
            if (target == null || EnemySizeField == null || BigEnemyDeathField == null) return false;
            if ((HealthManager.EnemySize)EnemySizeField.GetValue(target) == HealthManager.EnemySize.Large) return false;
            if ((bool)BigEnemyDeathField.GetValue(target)) return false;
            Component[] components = target.GetComponents<Component>();
            for (int index = 0; index < components.Length; index++)
            {
                if (components[index] == null) continue;
                string typeName = components[index].GetType().Name;
                if (typeName.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Statue", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Splits the configured list on commas and semicolons, trims each entry and matches it as
        /// a case-insensitive substring anywhere in the root's name. For example, "Fly; Worker"
        /// matches "Dock Worker (2)", and an absent setting matches nothing.
        /// </summary>
        private static bool IsConfiguredFixedEnemy(GameObject root)
        {
            string configured = WeaverCrestPlugin.CharmFixedEnemyNames != null ? WeaverCrestPlugin.CharmFixedEnemyNames.Value : string.Empty;
            string[] names = configured.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < names.Length; index++)
            {
                string entry = names[index].Trim();
                if (entry.Length == 0) continue;
                if (root.name.IndexOf(entry, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Damage comes from CalculateConvertedDamage(damageMasks); the hit fields come from
        /// CreateConvertedHitWithDamage.
        /// </summary>
        internal static HitInstance CreateConvertedHit(GameObject source, int damageMasks, HealthManager target, Vector3 sourcePosition)
        {
            return CreateConvertedHitWithDamage(source, CalculateConvertedDamage(damageMasks), target, sourcePosition);
        }

        /// <summary>
        /// Same hit as CreateConvertedHit, but the damage comes from
        /// CalculateRecruitIncomingDamage.
        /// </summary>
        internal static HitInstance CreateRecruitIncomingHit(GameObject source, int damageMasks, HealthManager target, Vector3 sourcePosition)
        {
            return CreateConvertedHitWithDamage(source, CalculateRecruitIncomingDamage(damageMasks), target, sourcePosition);
        }

        /// <summary>
        /// Builds a generic, non-hero first hit with no element, tool or silk gain and stun damage
        /// 0.5. Direction is 0 when the target is at or right of the source's x and 180 otherwise;
        /// for example, a source at x 5 gives 0 for a target at 7 and 180 for one at 3, and a null
        /// target also gives 180.
        /// </summary>
        internal static HitInstance CreateConvertedHitWithDamage(GameObject source, int convertedDamage, HealthManager target, Vector3 sourcePosition)
        {
            return new HitInstance
            {
                Source = source,
                IsFirstHit = true,
                AttackType = AttackTypes.Generic,
                NailElement = NailElements.None,
                NailImbuement = null,
                IsUsingNeedleDamageMult = false,
                RepresentingTool = null,
                DamageScalingLevel = 0,
                ToolDamageFlags = (ToolDamageFlags)0,
                DamageDealt = convertedDamage,
                Direction = target != null && target.transform.position.x >= sourcePosition.x ? 0f : 180f,
                MagnitudeMultiplier = LostTargetGrace,
                Multiplier = 1f,
                SpecialType = SpecialTypes.None,
                HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Standard,
                SilkGeneration = HitSilkGeneration.None,
                StunDamage = 0.5f,
                IgnoreInvulnerable = false,
                IsHeroDamage = false
            };
        }

        /// <summary>
        /// Prefers the reflected configured collider and otherwise returns every Collider2D on the
        /// DamageHero's own object, children excluded; a null source gives an empty array.
        /// </summary>
        internal static Collider2D[] GetDamageColliders(DamageHero damage)
        {
            if (damage == null) return new Collider2D[0];
            Collider2D configured = DamageHeroColliderField != null ? DamageHeroColliderField.GetValue(damage) as Collider2D : null;
            if (configured != null) return new Collider2D[] { configured };
            return damage.GetComponents<Collider2D>();
        }

        /// <summary>
        /// Uses three tiers in order: the configured health collider; else colliders on the
        /// target's own object on layer 11; else layer-11 descendants whose nearest HealthManager
        /// parent is this target, so the hurtboxes of a nested enemy are left out. A null target
        /// gives an empty array.
        /// </summary>
        internal static Collider2D[] GetHealthHurtboxes(HealthManager target)
        {
            if (target == null) return new Collider2D[0];
            List<Collider2D> results = new List<Collider2D>();
            Collider2D configured = HealthBoxColliderField != null ? HealthBoxColliderField.GetValue(target) as Collider2D : null;
            if (configured != null)
            {
                results.Add(configured);
                return results.ToArray();
            }
            Collider2D[] direct = target.GetComponents<Collider2D>();
            for (int index = 0; index < direct.Length; index++)
            {
                if (direct[index] == null || results.Contains(direct[index])) continue;
                if (direct[index].gameObject.layer == 11) results.Add(direct[index]);
            }
            if (results.Count > 0) return results.ToArray();
            Collider2D[] colliders = target.GetComponentsInChildren<Collider2D>(true);
            for (int index = 0; index < colliders.Length; index++)
            {
                // The target's own object was already covered by the direct pass and is skipped
                // here.
                if (colliders[index] == null || colliders[index].gameObject == target.gameObject) continue;
                if (colliders[index].gameObject.layer != 11) continue;
                if (colliders[index].GetComponentInParent<HealthManager>() == target) results.Add(colliders[index]);
            }
            return results.ToArray();
        }

        /// <summary>
        /// Reports the first enabled, active source/target pair that overlaps or lies within 0.02
        /// units, scanning sources in order. For example, two circles 0.01 apart count as touching;
        /// null arrays give false with no target.
        /// </summary>
        internal static bool HasExactOverlap(Collider2D[] sources, Collider2D[] targets, out Collider2D overlappingTarget)
        {
            overlappingTarget = null;
            if (sources == null || targets == null) return false;
            for (int sourceIndex = 0; sourceIndex < sources.Length; sourceIndex++)
            {
                Collider2D source = sources[sourceIndex];
                if (source == null || !source.enabled || !source.gameObject.activeInHierarchy) continue;
                for (int targetIndex = 0; targetIndex < targets.Length; targetIndex++)
                {
                    Collider2D target = targets[targetIndex];
                    if (target == null || !target.enabled || !target.gameObject.activeInHierarchy) continue;
                    ColliderDistance2D distance = source.Distance(target);
                    if (distance.isOverlapped || distance.distance <= 0.02f)
                    {
                        overlappingTarget = target;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
