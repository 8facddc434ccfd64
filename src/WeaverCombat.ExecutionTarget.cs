/*
 * Runs a scripted "execution" on one enemy and then an optional all-out finale scene.
 * PrepareExecutionState records the original value of everything it changes: enemy gravity,
 * contact damage, hero–enemy collision ignores, hero slash damagers and animator realtime flags.
 * ReleaseExecutionTarget later restores those values from the shared lists and dictionaries and
 * clears them, so the two must be called as a pair. Between them, HoldExecutionPose keeps the hero
 * and target in place, and StartExecutionVisual and ApplyExecutionHit drive each scripted hit. The
 * finale coroutine builds a shuffled rush of attackers with random crossing paths, then looks up
 * each assist's visuals through a chain of fallbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Records the target's state before it is changed, so that ReleaseExecutionTarget can put
        /// it back. A blacklisted target is never pinned to the hero. Blacklisted and
        /// state-preserving targets also keep their gravity, contact damage and attack FSMs
        /// untouched. Hero-side changes (collision ignores, realtime animator, disabled slash
        /// damage) are applied to every target.
        /// </summary>
        private void PrepareExecutionState(
            HealthManager target,
            bool pinTargetToHero = true,
            bool preserveEnemyState = false)
        {
            executionTargetCaptured = true;
            executionPreservesEnemyState = preserveEnemyState;
            executionTargetBlacklisted = IsExecutionBlacklisted(target);
            WeaverCrestPlugin.ModLog.LogInfo(
                "Weaver execution target: '" + target.gameObject.name + "' (blacklisted=" +
                executionTargetBlacklisted + ").");
            // The blacklist overrides whatever pinning the caller asked for.
            if (executionTargetBlacklisted) pinTargetToHero = false;
            executionPinsTargetToHero = pinTargetToHero;
            executionTargetBody = target.GetComponent<Rigidbody2D>();
            // Falls back to a parent Rigidbody2D when the HealthManager sits on a child of the
            // physics body.
            if (executionTargetBody == null) executionTargetBody = target.GetComponentInParent<Rigidbody2D>();
            if (executionTargetBody != null && !executionTargetBlacklisted && !executionPreservesEnemyState) {
                // The gravity is saved only in this branch, and release restores it only under the
                // same two conditions, so the saved value never comes from a skipped target.
                executionTargetGravity = executionTargetBody.gravityScale;
                executionTargetBody.gravityScale = 0f;
                executionTargetBody.linearVelocity = Vector2.zero;
            }
            // The enemy root is the rigidbody's object when one exists, so the contact-damage, FSM
            // and collider scans below cover the whole physics body.
            executionEnemyRoot = executionTargetBody != null
                ? executionTargetBody.gameObject
                : target.gameObject;
            // Offset from the hit point to the transform. For example, transform (10,2) and
            // TargetPoint (10,3) give (0,-1), so HoldExecutionPose places the root one unit below
            // the pin point.
            executionRootOffset = target.transform.position - target.TargetPoint;
            if (!executionTargetBlacklisted && !executionPreservesEnemyState)
                DisableContactDamage(executionEnemyRoot);
            if (!executionTargetBlacklisted && !executionPreservesEnemyState) ResetEnemyAttackState();
            // With link protection active, collisions are left alone. Otherwise every hero/enemy
            // collider pair gets one entry (for example 4 × 6 colliders gives 24 entries). Each
            // entry keeps the pair's prior ignore flag, so release restores exactly that flag
            // instead of forcing collisions back on.
            if (!linkProtectionActive) {
                Collider2D[] heroColliders = hero.GetComponentsInChildren<Collider2D>(true);
                Collider2D[] enemyColliders = executionEnemyRoot
                    .GetComponentsInChildren<Collider2D>(true);
                for (int h = 0; h < heroColliders.Length; h++) {
                    for (int e = 0; e < enemyColliders.Length; e++) {
                        // Destroyed colliders in either array are skipped rather than recorded.
                        if (heroColliders[h] == null || enemyColliders[e] == null) continue;
                        CollisionIgnoreState state = new CollisionIgnoreState();
                        state.HeroCollider = heroColliders[h];
                        state.EnemyCollider = enemyColliders[e];
                        state.WasIgnored = UnityEngine.Physics2D.GetIgnoreCollision(
                            heroColliders[h],
                            enemyColliders[e]);
                        ignoredCollisions.Add(state);
                        UnityEngine.Physics2D.IgnoreCollision(
                            heroColliders[h],
                            enemyColliders[e],
                            true);
                    }
                }
            }
            // The hero's own animator is also switched, through the same recorded path used for
            // slash animators.
            SetAnimatorRealtime(hero.GetComponent<tk2dSpriteAnimator>());
            // Both hero slash objects stop dealing damage during the execution; damage is
            // delivered only through ApplyExecutionHit.
            DisableSlashDamage(NormalSlashField.GetValue(hero) as NailSlash);
            DisableSlashDamage(AlternateSlashField.GetValue(hero) as NailSlash);
        }

        /// <summary>
        /// Zeroes and disables every DamageHero under root. The original damage and enabled flag
        /// are stored only the first time a component is seen. A later call re-zeroes an already
        /// tracked component without overwriting its record, so release still restores the
        /// pre-execution values.
        /// </summary>
        private void DisableContactDamage(GameObject root)
        {
            if (root == null) return;
            DamageHero[] damagers = root.GetComponentsInChildren<DamageHero>(true);
            for (int i = 0; i < damagers.Length; i++) {
                bool alreadyTracked = false;
                // Linear search of the tracked list; the same component must not be recorded
                // twice.
                for (int t = 0; t < disabledContactDamage.Count; t++) {
                    if (disabledContactDamage[t].Component == damagers[i]) {
                        alreadyTracked = true;
                        break;
                    }
                }
                if (alreadyTracked) {
                    damagers[i].damageDealt = 0;
                    damagers[i].enabled = false;
                    continue;
                }
                DamageHeroState state = new DamageHeroState();
                state.Component = damagers[i];
                state.WasEnabled = damagers[i].enabled;
                state.OriginalDamage = damagers[i].damageDealt;
                disabledContactDamage.Add(state);
                damagers[i].damageDealt = 0;
                // A component that was already disabled is left as it is; only its damage is
                // zeroed.
                if (state.WasEnabled) WeaverContactDamageMute.SetEnabled(damagers[i], false);
            }
        }

        /// <summary>
        /// Sends four attack-cancel and stun events, in this order, to every FSM under the enemy
        /// root. GetComponentsInChildren(true) also returns FSMs on inactive objects.
        /// </summary>
        private void ResetEnemyAttackState()
        {
            if (executionEnemyRoot == null) return;
            PlayMakerFSM[] fsms = executionEnemyRoot.GetComponentsInChildren<PlayMakerFSM>(true);
            for (int i = 0; i < fsms.Length; i++) {
                fsms[i].SendEventSafe("CANCEL ATTACK");
                fsms[i].SendEventSafe("ATTACK END");
                fsms[i].SendEventSafe("CANCEL");
                fsms[i].SendEventSafe("STUN");
            }
        }

        /// <summary>
        /// Disables every DamageEnemies under the slash and records its first-seen enabled flag;
        /// later calls keep that first record. The slash's animator is then recorded and switched
        /// through SetAnimatorRealtime.
        /// </summary>
        private void DisableSlashDamage(NailSlash slash)
        {
            if (slash == null) return;
            DamageEnemies[] damagers = slash.GetComponentsInChildren<DamageEnemies>(true);
            for (int i = 0; i < damagers.Length; i++) {
                if (!disabledSlashDamage.ContainsKey(damagers[i])) {
                    disabledSlashDamage.Add(damagers[i], damagers[i].enabled);
                    damagers[i].enabled = false;
                }
            }
            tk2dSpriteAnimator animator = slash.GetComponent<tk2dSpriteAnimator>();
            SetAnimatorRealtime(animator);
        }

        /// <summary>
        /// Reads the animator's flag through the AnimatorRealtimeField reflection field, stores it
        /// only on first sight and then sets it true. A repeat call leaves the stored original
        /// intact.
        /// </summary>
        private void SetAnimatorRealtime(tk2dSpriteAnimator animator)
        {
            if (animator != null && !realtimeSlashAnimators.ContainsKey(animator)) {
                bool original = (bool)AnimatorRealtimeField.GetValue(animator);
                realtimeSlashAnimators.Add(animator, original);
                AnimatorRealtimeField.SetValue(animator, true);
            }
        }

        /// <summary>
        /// Zeroes the hero's velocity on every call, even with no captured target. The enemy is
        /// then moved only when it is captured, still present and not state-preserving.
        /// </summary>
        private void HoldExecutionPose()
        {
            if (heroBody != null) heroBody.linearVelocity = Vector2.zero;
            if (!executionTargetCaptured || executionTarget == null) return;
            if (executionPreservesEnemyState) return;
            if (!executionPinsTargetToHero) {
                // Keep the enemy frozen in its world-space root, but do not
                // carry it beneath Hornet.
                if (executionTargetBody != null && !executionTargetBlacklisted)
                    executionTargetBody.linearVelocity = Vector2.zero;
                return;
            }
            // The pin point is 1.75 units ahead in the facing direction and 0.25 up. A hero at
            // (5,0) facing left gives (3.25,0.25).
            Vector3 heroPosition = hero.transform.position + new Vector3(
                hero.cState.facingRight ? 1.75f : -1.75f,
                0.25f,
                0f);
            Vector3 rootPosition = heroPosition + executionRootOffset;
            if (executionTargetBody != null) {
                // The extended flurry animation can carry overlapping hurt
                // colliders after the slash has visually ended, causing its
                // rigidbody to be pushed away while the HealthManager remains
                // in "Hit".  Keep the rigidbody itself pinned for the whole
                // scripted hit, rather than only moving the transform.
                executionTargetBody.linearVelocity = Vector2.zero;
                // Setting the rigidbody's position, not only the transform, keeps the physics body
                // from drifting back.
                executionTargetBody.position = rootPosition;
            } else {
                executionTarget.transform.position = rootPosition;
            }
        }

        /// <summary>
        /// Even hits use the alternate slash and odd hits use flurrySlash, falling back to
        /// flurrySlash when the alternate one is missing. Returns null when neither exists and
        /// touches no hero state in that case.
        /// </summary>
        private NailSlash StartExecutionVisual(int hit, bool deferSlash = false)
        {
            NailSlash visual = hit % 2 == 0
                ? AlternateSlashField.GetValue(hero) as NailSlash
                : flurrySlash;
            if (visual == null) visual = flurrySlash;
            if (visual == null) return null;

            // Marks both the next and the last attack as DashFlurry, so the rest of the combat
            // code treats this as a flurry hit.
            NextProfile = WeaverAttackProfile.DashFlurry;
            LastAttack = WeaverAttackProfile.DashFlurry;
            hero.cState.attacking = true;
            hero.cState.altAttack = hit % 2 == 0;
            hero.cState.attackCount++;
            // Hit 7 and every odd hit play "Slash"; even hits play "SlashAlt", matching the
            // altAttack flag set above.
            if (hero.AnimCtrl != null)
                hero.AnimCtrl.PlayClipForced(hit == 7
                    ? "Slash"
                    : hit % 2 == 0 ? "SlashAlt" : "Slash");
            // Makes the hero treat this visual as its current slash and damager, through
            // reflection.
            CurrentSlashField.SetValue(hero, visual);
            CurrentDamagerField.SetValue(hero, visual.EnemyDamager);
            // Hornet's one-shot execution hit is synthesized by the combat
            // coroutine.  Starting the real slash at the same frame would
            // overlap two local NailSlash instances and stretch the long
            // flurry object into a whip-like sprite blur.
            if (!deferSlash) visual.StartSlash();
            return visual;
        }

        /// <summary>
        /// A version of -1 means no finisher animation control is held. Resetting it after release
        /// makes repeat calls do nothing.
        /// </summary>
        private void RestoreFinisherAnimationControl()
        {
            if (finisherAnimationControlVersion < 0 || hero == null) return;
            ReleaseWeaverAnimationControl(finisherAnimationControlVersion);
            finisherAnimationControlVersion = -1;
        }

        private void ApplyExecutionHit(
            HealthManager target,
            float damageMultiplier,
            bool finalHit)
        {
            // A prior hit may kill or despawn the target before all authored
            // flurry hits land.  Guard every hit.
            if (!IsExecutionTargetAvailable(target)) return;
            // Damage is max(1, round(nailDamage × multiplier)). nailDamage 13 × 0.4 gives 5; 13 ×
            // 0.02 rounds to 0 and is raised to 1.
            HitInstance hit = new HitInstance();
            hit.Source = flurrySlash != null
                ? flurrySlash.gameObject
                : hero.gameObject;
            hit.IsFirstHit = false;
            hit.AttackType = AttackTypes.Nail;
            hit.NailElement = NailElements.None;
            hit.IsUsingNeedleDamageMult = true;
            // Damage scaling level is one above the number of nail upgrades.
            hit.DamageScalingLevel = PlayerData.instance.nailUpgrades + 1;
            hit.DamageDealt = Mathf.Max(1, Mathf.RoundToInt(
                PlayerData.instance.nailDamage * damageMultiplier));
            // Facing right sends the hit at 0 degrees, otherwise at CounterThrowArcDegrees.
            hit.Direction = hero.cState.facingRight ? 0f : CounterThrowArcDegrees;
            // Only the final hit carries a non-zero magnitude, and only it uses full hit effects.
            hit.MagnitudeMultiplier = finalHit ? 8f : 0f;
            hit.Multiplier = 1f;
            hit.IgnoreInvulnerable = true;
            hit.HitEffectsType = finalHit
                ? EnemyHitEffectsProfile.EffectsTypes.Full
                : EnemyHitEffectsProfile.EffectsTypes.Minimal;
            hit.SilkGeneration = HitSilkGeneration.None;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;
            hit.NonLethal = true;
            // While link time is active, damage goes through the direct counter path instead of
            // HealthManager.Hit.
            if (linkTimeActive) ApplyDirectWeaverCounterDamage(target, hit.DamageDealt, true);
            else target.Hit(hit);

            // The final hit gets the stronger freeze moment; the others get the ordinary slash
            // impact.
            GameManager.instance.FreezeMoment(finalHit
                ? GlobalEnums.FreezeMomentTypes.AttackStronger
                : GlobalEnums.FreezeMomentTypes.NailSlashImpact);
        }

        /// <summary>
        /// Restores everything PrepareExecutionState recorded, clears the shared state and may
        /// launch the enemy. The target, body and root are copied into locals first, because the
        /// fields are nulled near the end and the launch coroutines need the old values.
        /// </summary>
        private void ReleaseExecutionTarget()
        {
            RestoreFinisherAnimationControl();
            // A finale or a scene-transition cleanup skips the gravity restore and the launch
            // below.
            bool finishedScene = finalExecutionActive || sceneTransitionCleanupInProgress;
            bool launchRight = hero != null && hero.cState.facingRight;
            Rigidbody2D body = executionTargetBody;
            HealthManager target = executionTarget;
            GameObject root = executionEnemyRoot;
            // The recovery anchor falls back to the hero's position when the target is already
            // gone.
            Vector2 recoveryAnchor = target != null
                ? (Vector2)target.TargetPoint
                : (Vector2)hero.transform.position;
            // Attack-cancel events are sent once more, so the enemy does not resume an attack it
            // started before capture.
            if (!executionTargetBlacklisted && !executionPreservesEnemyState) ResetEnemyAttackState();
            CleanupOneHitCounterVisuals();
            // Each surviving damager gets its original damage back, a 0.8 cooldown and its
            // recorded enabled state. Records whose component was destroyed are skipped.
            for (int i = 0; i < disabledContactDamage.Count; i++) {
                if (disabledContactDamage[i].Component != null) {
                    disabledContactDamage[i].Component.damageDealt =
                        disabledContactDamage[i].OriginalDamage;
                    disabledContactDamage[i].Component.SetCooldown(0.8f);
                    if (disabledContactDamage[i].WasEnabled) {
                        WeaverContactDamageMute.SetEnabled(
                            disabledContactDamage[i].Component,
                            true);
                    } else {
                        WeaverContactDamageMute.SetEnabled(
                            disabledContactDamage[i].Component,
                            false);
                    }
                }
            }
            disabledContactDamage.Clear();
            // The pre-execution ignore flag is written back, so pairs that were already ignored
            // stay ignored. Pairs with a destroyed collider are skipped.
            for (int i = 0; i < ignoredCollisions.Count; i++) {
                CollisionIgnoreState state = ignoredCollisions[i];
                if (state.HeroCollider != null && state.EnemyCollider != null) {
                    UnityEngine.Physics2D.IgnoreCollision(
                        state.HeroCollider,
                        state.EnemyCollider,
                        state.WasIgnored);
                }
            }
            ignoredCollisions.Clear();
            // Restores the first-seen enabled flag recorded by DisableSlashDamage.
            foreach (KeyValuePair<DamageEnemies, bool> entry in disabledSlashDamage) {
                if (entry.Key != null) entry.Key.enabled = entry.Value;
            }
            disabledSlashDamage.Clear();
            foreach (KeyValuePair<tk2dSpriteAnimator, bool> entry in realtimeSlashAnimators) {
                if (entry.Key != null) AnimatorRealtimeField.SetValue(entry.Key, entry.Value);
            }
            realtimeSlashAnimators.Clear();
            // Only dynamic bodies are launched. Kinematic or static bodies get their gravity back
            // but no velocity.
            if (body != null &&
                !executionTargetBlacklisted &&
                !executionPreservesEnemyState &&
                !finishedScene) {
                body.gravityScale = executionTargetGravity;
                if (body.bodyType == RigidbodyType2D.Dynamic) {
                    // This is an absolute release in the facing direction,
                    // not an addition to the normal hit-stop jolt.
                    body.linearVelocity = new Vector2(
                        launchRight ? 36f : -36f,
                        SilkBulletDefaultVolleyRange);
                    StartCoroutine(ForceExecutionLaunch(
                        body,
                        target,
                        launchRight));
                    // Each release takes a fresh version number, so a later release can be told
                    // apart from an earlier one's watcher.
                    int watchVersion = ++executionRecoveryWatchVersion;
                    StartCoroutine(WatchReleasedExecutionTarget(
                        target,
                        body,
                        root,
                        recoveryAnchor,
                        executionTargetGravity,
                        watchVersion));
                }
            }

            // Fields are cleared only after every step above has read them.
            executionTarget = null;
            executionTargetCaptured = false;
            executionTargetBlacklisted = false;
            executionPreservesEnemyState = false;
            executionPinsTargetToHero = false;
            executionTargetBody = null;
            executionEnemyRoot = null;
            finalExecutionActive = false;

            NextProfile = WeaverAttackProfile.None;
            // A short attack cooldown, a cancelled attack and an empty suppressed-attack queue
            // hand control back to normal combat. executionActive is cleared last.
            AttackCooldownField.SetValue(hero, 0.12f);
            hero.CancelAttack();
            ClearSuppressedAttackQueue();
            executionActive = false;
        }

        /// <summary>
        /// Sends five recovery events to each enabled FSM under root. Unlike ResetEnemyAttackState,
        /// it has no null guard, so root must be non-null.
        /// </summary>
        private static void SendExecutionRecoveryEvents(GameObject root)
        {
            PlayMakerFSM[] fsms = root.GetComponentsInChildren<PlayMakerFSM>(true);
            for (int i = 0; i < fsms.Length; i++) {
                if (!fsms[i].enabled) continue;
                fsms[i].SendEventSafe("CANCEL ATTACK");
                fsms[i].SendEventSafe("ATTACK END");
                fsms[i].SendEventSafe("CANCEL");
                fsms[i].SendEventSafe("FINISHED");
                fsms[i].SendEventSafe("RECOVER");
            }
        }

        private void ApplyWallSlamDamage(HealthManager target, bool launchRight)
        {
            // Uses the configured wall-slam damage, or 50 when no config entry exists. A value of
            // zero or less turns the slam off.
            float damage = WeaverCrestPlugin.WallSlamDamage != null
                ? WeaverCrestPlugin.WallSlamDamage.Value
                : 50f;
            if (damage <= 0f || !IsExecutionTargetAvailable(target)) return;

            HitInstance hit = new HitInstance();
            hit.Source = hero.gameObject;
            hit.AttackType = AttackTypes.Nail;
            hit.NailElement = NailElements.None;
            // Rounded and raised to at least 1. For example, 37.6 becomes 38.
            hit.DamageDealt = Mathf.Max(1, Mathf.RoundToInt(damage));
            hit.Multiplier = 1f;
            hit.IgnoreInvulnerable = true;
            hit.IsHeroDamage = true;
            hit.IsNailTag = true;
            hit.Direction = launchRight ? 0f : CounterThrowArcDegrees;
            hit.MagnitudeMultiplier = 0f;
            hit.HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Full;
            hit.SilkGeneration = HitSilkGeneration.None;
            // Same link-time routing as ApplyExecutionHit.
            if (linkTimeActive) ApplyDirectWeaverCounterDamage(target, hit.DamageDealt, true);
            else target.Hit(hit);
            GameManager.instance.FreezeMoment(GlobalEnums.FreezeMomentTypes.HeroSprintImpact);
            WeaverCrestPlugin.ModLog.LogInfo(
                "Weaver wall-slam: +" + Mathf.RoundToInt(damage) +
                " damage to '" + target.gameObject.name + "'.");
        }

        /// <summary>
        /// Stages the finale in order: hide the hero and enemy, show the taunt, the intro and the
        /// portrait cut-ins, then run the rush passes and the finisher. The passes speed up
        /// steadily. If the target becomes unavailable mid-rush, the coroutine ends and the
        /// finisher is skipped.
        /// </summary>
        private System.Collections.IEnumerator PlayAllOutFinalExecutionScene(
            HealthManager target)
        {
            Vector2 centre = target.TargetPoint;
            // The ordinary Hornet rig remains hidden for this cut-scene.
            SetFinalHeroStageVisible(false);
            RefreshFinalKnownRenderers();
            List<FinalAssistSilhouette> assists =
                CreateAllOutAssistSilhouettes(centre);
            FinalAssistSilhouette hornetAssist =
                CreateAllOutHeroSilhouette(centre);
            // The hero silhouette and the assists are created hidden, so the intro decides when
            // each appears.
            SetAllOutAssistVisible(hornetAssist, false);
            HideAllOutAssists(assists);
            List<AllOutAttacker> attackers = BuildAllOutAttackers(
                assists,
                hornetAssist);
            HideAllOutEnemyBody();
            SetFinalHeroPosition(
                new Vector2(centre.x - 1.8f, centre.y - 0.45f),
                true);
            SetFinalHeroStageVisible(false);
            yield return PlayFinalExecutionTaunt();
            yield return new WaitForSecondsRealtime(0.14f);
            yield return PlayAllOutIntro(attackers, centre);
            yield return PlayAllOutPortraitCutins(attackers);
            ShowAllOutEnemyBody();

            // The rush order holds AllOutRushPassCount entries, or none when there are no
            // attackers.
            List<AllOutAttacker> order = BuildAllOutRushOrder(
                attackers,
                AllOutRushPassCount);
            for (int pass = 0; pass < order.Count; pass++) {
                if (!IsExecutionTargetAvailable(target)) {
                    yield break;
                }
                AllOutPassTrajectory trajectory =
                    CreateRandomAllOutTrajectory(centre);
                // Intensity rises from 0 to 1 across the passes; the Max(1, …) keeps a single pass
                // at 0 instead of dividing by zero. With 11 passes, pass 5 gives 0.5: a 0.1675 s
                // pass and a 0.049 s gap.
                float intensity = (float)pass / Mathf.Max(1, order.Count - 1);
                // Replaces the trajectory's random duration with this ramped one.
                trajectory.Duration = Mathf.Lerp(0.26f, 0.075f,
                    intensity);
                AllOutAttacker attacker = order[pass];
                if (attacker.IsHero)
                    yield return PlayAllOutHeroPass(target, attacker.Assist,
                        pass, trajectory);
                else
                    yield return PlayAllOutAssistPass(target, attacker.Assist,
                        pass, trajectory);
                yield return new WaitForSecondsRealtime(
                    Mathf.Lerp(0.09f, 0.008f, intensity));
            }

            yield return new WaitForSecondsRealtime(0.10f);
            yield return PlayAllOutFinisher(target, assists, hornetAssist);
        }

        // ----------------------- All-out finisher -----------------------

        private List<AllOutAttacker> BuildAllOutAttackers(
            List<FinalAssistSilhouette> assists,
            FinalAssistSilhouette hornetAssist)
        {
            // The hero comes first when its silhouette exists and shows a body. Assists that are
            // null, rootless or hidden are dropped; entries for assists leave IsHero false.
            List<AllOutAttacker> attackers = new List<AllOutAttacker>();
            if (hornetAssist != null && hornetAssist.Root != null &&
                hornetAssist.VisibleBody) {
                attackers.Add(new AllOutAttacker {
                    Name = "Hornet",
                    Assist = hornetAssist,
                    IsHero = true
                });
            }
            if (assists == null) return attackers;
            for (int i = 0; i < assists.Count; i++) {
                FinalAssistSilhouette assist = assists[i];
                if (assist == null || assist.Root == null || !assist.VisibleBody) {
                    continue;
                }
                attackers.Add(new AllOutAttacker {
                    Name = assist.Name,
                    Assist = assist
                });
            }
            return attackers;
        }

        /// <summary>
        /// Builds the order from repeated shuffled cycles until count entries exist, so each
        /// attacker appears about equally often. The same attacker never goes twice in a row,
        /// unless there is only one. For example, with previous C and a new shuffle C,B,A, C is
        /// swapped with B to give B,C,A.
        /// </summary>
        private static List<AllOutAttacker> BuildAllOutRushOrder(
            List<AllOutAttacker> attackers,
            int count)
        {
            List<AllOutAttacker> order = new List<AllOutAttacker>(count);
            if (attackers == null || attackers.Count == 0 || count <= 0) return order;
            AllOutAttacker previous = null;
            List<AllOutAttacker> cycle = new List<AllOutAttacker>(attackers.Count);
            while (order.Count < count) {
                cycle.Clear();
                cycle.AddRange(attackers);
                ShuffleAllOutAttackers(cycle);
                // Fixes the seam between cycles: a shuffle that starts with the last attacker gets
                // that entry swapped with the first different one.
                if (previous != null && cycle.Count > 1 &&
                    object.ReferenceEquals(cycle[0], previous)) {
                    for (int i = 1; i < cycle.Count; i++) {
                        if (!object.ReferenceEquals(cycle[i], previous)) {
                            AllOutAttacker swap = cycle[0];
                            cycle[0] = cycle[i];
                            cycle[i] = swap;
                            break;
                        }
                    }
                }
                for (int i = 0; i < cycle.Count && order.Count < count; i++) {
                    // With a single attacker, repeats are allowed, since skipping would leave
                    // nothing to add.
                    if (previous != null && attackers.Count > 1 &&
                        object.ReferenceEquals(cycle[i], previous)) continue;
                    order.Add(cycle[i]);
                    previous = cycle[i];
                }
            }
            return order;
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle. The integer Random.Range excludes its upper bound, so i +
        /// 1 lets j equal i.
        /// </summary>
        private static void ShuffleAllOutAttackers(List<AllOutAttacker> attackers)
        {
            for (int i = attackers.Count - 1; i > 0; i--) {
                int j = UnityEngine.Random.Range(0, i + 1);
                AllOutAttacker value = attackers[i];
                attackers[i] = attackers[j];
                attackers[j] = value;
            }
        }

        /// <summary>
        /// Picks a random direction and a sideways shift of up to 1.35. From and To mirror each
        /// other through centre, so every pass crosses the centre point. For angle 0, radius 12.6
        /// and shift 1: From (cx-12.6, cy+1), To (cx+12.6, cy-1).
        /// </summary>
        private AllOutPassTrajectory CreateRandomAllOutTrajectory(Vector2 centre)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector2 axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            Vector2 side = new Vector2(-axis.y, axis.x);
            float sideOffset = UnityEngine.Random.Range(-1.35f, 1.35f);
            float offset = GetAllOutOffscreenRadius();
            return new AllOutPassTrajectory {
                From = centre - axis * offset + side * sideOffset,
                To = centre + axis * offset - side * sideOffset,
                FaceRight = axis.x >= 0f,
                AngleDegrees = Mathf.Atan2(axis.y, axis.x) * Mathf.Rad2Deg,
                Duration = UnityEngine.Random.Range(0.10f, 0.15f)
            };
        }

        /// <summary>
        /// The radius is the diagonal of the orthographic half-extents plus 6, clamped between two
        /// constants. Size 8.4 at 16:9 gives a half-width of 14.93, a diagonal of 17.13 and 23.13
        /// before clamping. With no main camera or a perspective one, 12.6 is used.
        /// </summary>
        private static float GetAllOutOffscreenRadius()
        {
            Camera camera = Camera.main;
            if (camera == null || !camera.orthographic) return 12.6f;
            float halfHeight = camera.orthographicSize;
            float halfWidth = halfHeight * camera.aspect;
            return Mathf.Clamp(
                Mathf.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight) + 6f,
                SilkBulletDefaultVolleySpread,
                ChargedWhipSatelliteSpeed);
        }

        /// <summary>
        /// Builds one silhouette per fixed spec, in this order. Entries are whatever
        /// CreateAllOutAssist returns; BuildAllOutAttackers later drops null or hidden ones.
        /// </summary>
        private List<FinalAssistSilhouette> CreateAllOutAssistSilhouettes(
            Vector2 centre)
        {
            AllOutAssistSpec[] specs = new[] {
                new AllOutAssistSpec {
                    // Aliases are matched against loaded scene objects, BundleFiles are loaded
                    // before AssetPaths are tried, and PreferredClips are listed in priority
                    // order.
                    Name = "Shakra",
                    Scale = 1f,
                    Archetype = FinalAssistArchetype.Shakra,
                    Aliases = new[] { "Mapper Anim", "Mapper", "Shakra" },
                    VoiceAliases = new string[0],
                    VoiceNames = new[] {
                        "Shakra_attack_throw",
                        "Shakra_attack_large",
                        "Shakra_attack_large_antic"
                    },
                    BundleFiles = new[] {
                        "tk2dcollections_assets_mapper.bundle",
                        "tk2danimations_assets_mapper.bundle"
                    },
                    AssetPaths = new[] {
                        "Assets/Animations/Hornet NPCs/Mapper Anim.prefab",
                        "Assets/Collections/Mapper Cln Data/Mapper Cln.prefab"
                    },
                    // Prefer visibly-blooming/clawing Charge frames before
                    // Hornet Boss 2's companion punch/throw render defaults.
                    PreferredClips = new[] {
                        "Charge", "Charge Punch", "Throw",
                        "Ring Projectile", "Stomp", "Stun Hit"
                    },
                    RequireActiveClip = true,
                    VoiceBundleFiles = new[] {
                        "sfxdynamic_assets_mapper.bundle",
                        "sfxstatic_assets_mapper.bundle"
                    }
                },
                new AllOutAssistSpec {
                    Name = "Garmond",
                    Scale = 1f,
                    Archetype = FinalAssistArchetype.Garmond,
                    Aliases = new[] {
                        "Garmond Fighter", "Garmond Anim", "Garmond NPC",
                        "Garmond NPC Anim", "Garmond Cln", "Garmond"
                    },
                    VoiceAliases = new[] { "Garmond", "Bitterbug" },
                    VoiceNames = new[] {
                        "Garmond_attack", "Garmond_rapid_attack"
                    },
                    BundleFiles = new[] {
                        "tk2dcollections_assets_garmond.bundle",
                        "tk2danimations_assets_garmond.bundle",
                        "localpoolprefabs_assets_garmond.bundle"
                    },
                    AssetPaths = new[] {
                        "Assets/Animations/Hornet NPCs/Garmond Anim.prefab",
                        "Assets/Prefabs/Hornet NPCs/Garmond Fighter.prefab",
                        "Assets/Prefabs/Hornet NPCs/Garmond NPC Anim.prefab",
                        "Assets/Collections/Hornet NPCs/Garmond NPC Cln Data/Garmond NPC Cln.prefab",
                        "Assets/Collections/Garmond Cln Data/Garmond Cln.prefab"
                    },
                    // Take the chopping/running frames first and avoid the
                    // Hornet Boss 1 Stomp/Muddy Burst render clips when the
                    // full fighter prefab happens to be the fallback asset.
                    PreferredClips = new[] {
                        "Charge", "Run", "Jump Antic VsHero", "Jump",
                        "Wild Slash VsHero", "Wild Slash"
                    },
                    RequireActiveClip = true,
                    InvertFacing = true,
                    VoiceBundleFiles = new[] {
                        "sfxdynamic_assets_garmond.bundle",
                        "sfxstatic_assets_garmond.bundle"
                    }
                },
                new AllOutAssistSpec {
                    Name = "Second Sentinel",
                    Scale = 1f,
                    Archetype = FinalAssistArchetype.SecondSentinel,
                    Aliases = new[] { "Song Knight Anim", "Song Knight" },
                    VoiceAliases = new[] { "second_sentinel", "Automaton" },
                    VoiceNames = new[] {
                        "second_sentinel_attack", "second_sentinel_alert",
                        "second_sentinel_flurry_charge", "Automaton_attack",
                        "Automaton_alert"
                    },
                    BundleFiles = new[] {
                        "tk2dcollections_assets_areasong.bundle",
                        "tk2danimations_assets_areaaqueduct.bundle"
                    },
                    AssetPaths = new[] {
                        "Assets/Animations/Hornet Enemies/Song Knight Anim.prefab",
                        "Assets/Collections/Hornet Enemies/Song Knight Cln Data/Song Knight Cln.prefab"
                    },
                    // Use slash frames proven to draw at arbitrary resting
                    // scale: dives/rising/dash/combos first, then swords.
                    PreferredClips = new[] {
                        "CrossSlash", "Combo Slash 1", "Combo Slash 2",
                        "Slashes", "Rapid Slash", "Wind Slash", "Dive Attack",
                        "DashStab Stab", "Rising Slash", "Dash Forward"
                    },
                    // Song Knight Anim normally has no running clip, but the
                    // checked Aqueduct prefabs carry one initial sample.
                    RequireActiveClip = false,
                    InvertFacing = true,
                    VoiceBundleFiles = new[] {
                        "sfxdynamic_assets_areasong.bundle",
                        "sfxstatic_assets_areacogareasong.bundle",
                        "sfxstatic_assets_areahangareasong.bundle",
                        "sfxstatic_assets_areasong.bundle"
                    }
                }
            };
            // The silhouettes keep the same order as the specs.
            List<FinalAssistSilhouette> silhouettes =
                new List<FinalAssistSilhouette>();
            for (int i = 0; i < specs.Length; i++) {
                silhouettes.Add(CreateAllOutAssist(specs[i], centre));
            }
            return silhouettes;
        }

        /// <summary>
        /// Prefers a silhouette built from real game assets, and uses the silent variant only when
        /// none is found.
        /// </summary>
        private FinalAssistSilhouette CreateAllOutAssist(
            AllOutAssistSpec spec,
            Vector2 centre)
        {
            FinalAssistSilhouette loaded = CreateRuntimeAllOutAssist(spec, centre);
            if (loaded != null) return loaded;
            return CreateSilentAllOutAssist(spec, centre);
        }

        /// <summary>
        /// Tries sources in order: a loaded scene object, each listed asset path, a scan of bundle
        /// animations, a scan of bundle objects, and finally already-resident bundles. The first
        /// non-null result wins. Returns null, with a warning, when all of them fail.
        /// </summary>
        private FinalAssistSilhouette CreateRuntimeAllOutAssist(
            AllOutAssistSpec spec,
            Vector2 centre)
        {
            GameObject template = FindLoadedAllOutAssistTemplate(spec.Aliases);
            if (template != null) {
                FinalAssistSilhouette loaded = CreateAssistFromTemplate(
                    spec,
                    template,
                    centre,
                    "loaded scene object");
                if (loaded != null) return loaded;
            }

            // The listed bundles are loaded before any asset path is looked up.
            LoadAllOutBundles(spec.BundleFiles);

            // Paths are tried in order. A GameObject asset is tried first as a template and then
            // through its tk2d animation.
            for (int i = 0; i < spec.AssetPaths.Length; i++) {
                UnityEngine.Object asset = LoadAllOutAsset(spec.AssetPaths[i]);
                if (asset == null) continue;
                GameObject gameObjectAsset = asset as GameObject;
                if (gameObjectAsset != null) {
                    FinalAssistSilhouette prefab = CreateAssistFromTemplate(
                        spec, gameObjectAsset, centre,
                        "asset bundle prefab");
                    if (prefab != null) return prefab;
                    FinalAssistSilhouette fromPrefabAnimation =
                        CreateAssistFromTk2dAnimation(
                            spec,
                            FindTk2dAnimation(gameObjectAsset),
                            centre,
                            "asset bundle animation prefab");
                    if (fromPrefabAnimation != null) return fromPrefabAnimation;
                }
                // Any asset is also tried as a tk2d animation; for a GameObject asset this cast
                // gives null.
                tk2dSpriteAnimation animationAsset =
                    asset as tk2dSpriteAnimation;
                FinalAssistSilhouette fromAsset = CreateAssistFromTk2dAnimation(
                    spec, animationAsset, centre, "asset bundle animation");
                if (fromAsset != null) return fromAsset;
            }

            FinalAssistSilhouette scanned = CreateAssistFromBundleAnimationScan(
                spec, centre);
            if (scanned != null) return scanned;

            FinalAssistSilhouette release = CreateAssistFromBundleObjectScan(
                spec, centre);
            if (release != null) return release;

            // Final resort: sweep already-resident Unity bundles.
            FinalAssistSilhouette residentBundle = CreateAssistFromResidentBundles(
                spec, centre);
            if (residentBundle != null) return residentBundle;

            // This warning is logged only after all the sources above have been tried.
            WeaverCrestPlugin.ModLog.LogWarning(
                "All-out execution: no usable local game asset was found for " +
                spec.Name + "; that assist will be hidden instead of using a placeholder.");
            return null;
        }
    }
}
