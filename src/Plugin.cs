/*
 * Harmony patches route the hero's damage, attacks, slash starts, enemy hits, bind heals and silk
 * payments through WeaverCombat and related helpers. A prefix that returns false skips the native
 * method, and the FSM action patches call Finish first so the action still completes. Static flags
 * connect the patches: the slash-start prefix sets WeaverCombat.HeavyFinisherActive, which the
 * HealthManager.Hit prefix reads, and that prefix sets UnblockableSkillHitInProgress, which the
 * blocking patch reads. Per-call state objects carry scale, clip speed and hidden-attack data from
 * a prefix to its postfix or finalizer, where they are restored. A report class counts the mask
 * hooks owned by a Harmony id, and a probe walks PlayMaker machines to tell a bind heal from other
 * heals.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace WeaverCrestMod
{
    [HarmonyPatch(typeof(DamageHeroDirectlyV2), nameof(DamageHeroDirectlyV2.OnEnter))]
    static class WeaverSkillDamageHeroDirectlyV2Patch
    {
        /// <summary>
        /// Every early exit calls Finish before returning false, so the FSM action completes even
        /// though native OnEnter never runs. The reflected-source, recruit-redirect and recruit-hit
        /// checks run even when the hero has no WeaverCombat. The parried-source, counter-guard,
        /// cocoon and invulnerability checks run only when a combat exists, and in that order; the
        /// first one that claims the hit ends the search.
        /// </summary>
        static bool Prefix(DamageHeroDirectlyV2 __instance)
        {
            // The damager is resolved through the FSM's owner-default target rules. Both this
            // object and the action's Owner are tested below, because either one can be the
            // registered source.
            GameObject damagedObject = __instance.Fsm.GetOwnerDefaultTarget(__instance.damager);

            if (WeaverReflectedProjectile.IsReflectedSource(damagedObject)
                || WeaverReflectedProjectile.IsReflectedSource(__instance.Owner))
            {
                __instance.Finish();
                return false;
            }

            // The log runs before any redirect, so every hit that is not from a reflected source
            // is recorded with its owner name, or "<no owner>" when there is none.
            WeaverNeedolinCharm.LogHeroDamageSource(
                damagedObject,
                "DamageHeroDirectlyV2/" + (__instance.Owner != null
                    ? __instance.Owner.name
                    : "<no owner>"));

            // Without a damage amount the action counts as a single hit.
            int damageAmount = __instance.damageAmount != null
                ? __instance.damageAmount.Value
                : 1;

            // The redirect receives the resolved amount; an action with no damageAmount variable
            // passes 1 here.
            if (WeaverNeedolinCharm.TryRedirectDirectDamage(
                    damagedObject,
                    __instance,
                    damageAmount))
            {
                __instance.Finish();
                return false;
            }

            if (WeaverNeedolinCharm.IsDirectDamageFromRecruit(damagedObject, __instance))
            {
                __instance.Finish();
                return false;
            }

            // Without a combat for the current hero, the native damage runs unchanged, because
            // every remaining check needs the combat instance.
            var combatForDamage = WeaverCombat.For(HeroController.instance);
            if (combatForDamage == null) return true;

            if (WeaverParriedAttackRegistry.ContainsScriptSource(damagedObject)
                || WeaverParriedAttackRegistry.ContainsScriptSource(__instance.Owner))
            {
                // An attack that was already parried must not damage the hero again.
                __instance.Finish();
                return false;
            }

            // Counter guard and cocoon absorption are both asked with HazardType.ENEMY, because
            // this action carries no hazard type of its own.
            if (combatForDamage.TryCounterGuardDamage(
                    damagedObject, HazardType.ENEMY))
            {
                __instance.Finish();
                return false;
            }

            // FSM DamageHero actions bypass HeroController.TakeDamage, so the
            // cocoon guard needs its own entry point here.
            if (combatForDamage.TryCocoonAbsorbDamage(
                    damagedObject, HazardType.ENEMY))
            {
                __instance.Finish();
                return false;
            }

            // FSM damage actions do not pass through HeroController.TakeDamage, so
            // skill invulnerability is checked here as well.
            if (combatForDamage.HasTrueSkillInvulnerability())
            {
                __instance.Finish();
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(CallMethodProper), nameof(CallMethodProper.OnEnter))]
    static class WeaverParriedAttackCallMethodPatch
    {
        /// <summary>
        /// CallMethodProper calls methods by name, so only the three hero damage names are
        /// intercepted. A null methodName gives a null method, which matches none of them and
        /// leaves the native call to run.
        /// </summary>
        static bool Prefix(CallMethodProper __instance)
        {
            string method = __instance.methodName != null
                ? __instance.methodName.Value
                : null;
            if (!IsHeroDamageMethod(method)) return true;

            var damagedObject = __instance.Fsm.GetOwnerDefaultTarget(__instance.gameObject);
            // The call target must carry a HeroController; the same method names on other objects
            // are left alone.
            if (damagedObject == null || damagedObject.GetComponent<HeroController>() == null) return true;

            // Only hero damage calls from a parried attack's source are skipped;
            // every other damage method stays with the native game.
            if (!WeaverParriedAttackRegistry.ContainsScriptSource(__instance.Owner)) return true;
            __instance.Finish();
            return false;
        }

        static bool IsHeroDamageMethod(string method)
        {
            // Matching is ordinal and case-sensitive, so a name with different casing is not
            // treated as hero damage.
            return string.Equals(method, "TakeQuickDamage", StringComparison.Ordinal)
                || string.Equals(method, "TakeChompDamage", StringComparison.Ordinal)
                || string.Equals(method, "ApplyTagDamage", StringComparison.Ordinal);
        }
    }

    [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.IsBlockingByDirection),
        new[] { typeof(int), typeof(AttackTypes), typeof(SpecialTypes) })]
    static class HealthManagerWeaverUnblockableSkillPatch
    {
        // Only while an unblockable skill hit is in progress does the target's
        // directional block get bypassed.
        static bool Prefix(ref bool __result)
        {
            // UnblockableSkillHitInProgress is set only around LaunchHeavyFinisher in the heavy
            // hit prefix. Hits made inside that window report "not blocking", and all other hits
            // use the native direction check.
            if (!WeaverCombat.UnblockableSkillHitInProgress) return true;

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.StartRecoil),
        new[] { typeof(CollisionSide), typeof(int) })]
    static class HeroControllerStartRecoilAirSpinPatch
    {
        // This runs before the native recoil starts, so taking damage cancels the air spin, down
        // dive and sprint slash in that order. A hero without a combat recoils natively.
        static void Prefix(HeroController __instance)
        {
            var combat = WeaverCombat.For(__instance);
            if (combat != null)
            {
                combat.InterruptAirSpinFromDamage();
                combat.InterruptDownDiveFromDamage();
                combat.InterruptSprintSlashFromDamage();
            }
        }
    }

    [HarmonyPatch(typeof(DashStabNailAttack), "OnSlashStarting")]
    static class DashStabNailAttackWeaverSprintPatch
    {
        /// <summary>
        /// When the combat takes over the dash stab as a sprint execution, the native slash start
        /// is skipped. With no combat the native code always runs.
        /// </summary>
        static bool Prefix(DashStabNailAttack __instance)
        {
            var hero = __instance.GetComponentInParent<HeroController>();
            var combat = WeaverCombat.For(hero);
            return combat == null || !combat.TryStartSprintExecution(__instance);
        }
    }

    [HarmonyPatch(typeof(NailAttackBase), "OnPlaySlash")]
    static class NailAttackBaseWeaverSprintPlayPatch
    {
        /// <summary>
        /// OnPlaySlash belongs to the base class, so only DashStabNailAttack instances are
        /// inspected; every other nail attack plays natively.
        /// </summary>
        static bool Prefix(NailAttackBase __instance)
        {
            var dash = __instance as DashStabNailAttack;
            if (dash == null) return true;
            var hero = dash.GetComponentInParent<HeroController>();
            var combat = WeaverCombat.For(hero);
            return combat == null || !combat.ShouldSuppressNativeSprintDashStab(dash);
        }
    }

    [HarmonyPatch(typeof(DashStabNailAttack), "OnAnimationEventTriggered")]
    static class DashStabNailAttackWeaverAnimationEventPatch
    {
        /// <summary>
        /// This uses the same suppression test as the play and hit-trigger patches, so a suppressed
        /// dash stab gets no native animation events either.
        /// </summary>
        static bool Prefix(DashStabNailAttack __instance)
        {
            var hero = __instance.GetComponentInParent<HeroController>();
            var combat = WeaverCombat.For(hero);
            return combat == null || !combat.ShouldSuppressNativeSprintDashStab(__instance);
        }
    }

    [HarmonyPatch(typeof(DashStabNailAttack), "OnHitTrigger")]
    static class DashStabNailAttackWeaverHitTriggerPatch
    {
        /// <summary>
        /// Skipping the hit trigger keeps a suppressed native dash stab from dealing its own hits.
        /// </summary>
        static bool Prefix(DashStabNailAttack __instance)
        {
            var hero = __instance.GetComponentInParent<HeroController>();
            var combat = WeaverCombat.For(hero);
            return combat == null || !combat.ShouldSuppressNativeSprintDashStab(__instance);
        }
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.CanNailArt))]
    static class HeroControllerCanNailArtPatch
    {
        /// <summary>
        /// With the crest equipped, the native nail art result is always replaced by false. A true
        /// result instead starts the charged execution attack once, unless a charged whip is
        /// already active. The suppressed queue is cleared either way, so no queued attack follows.
        /// Without the crest, only the link-time window forces false.
        /// </summary>
        static void Postfix(HeroController __instance, ref bool __result)
        {
            var combat = WeaverCombat.For(__instance);
            if (WeaverCombat.IsWeaverEquipped())
            {
                bool heldInput = __result;
                __result = false;
                // Hold and release is the execution contract. Consume the single
                // release edge rather than queueing an automatic chain.
                if (heldInput && !combat.IsChargedWhipActive())
                {
                    combat.StartChargedExecutionAttack();
                }
                combat.ClearSuppressedAttackQueue();
                return;
            }
            if (combat.ShouldSuppressAttackDuringLinkTime())
            {
                __result = false;
                combat.ClearSuppressedAttackQueue();
            }
        }
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.CanNailCharge))]
    static class HeroControllerLinkTimeNailChargePatch
    {
        /// <summary>
        /// Two gates apply in sequence, and each can only turn a true into false: link-time
        /// suppression, then the charged-attack feature flag while the crest is equipped.
        /// </summary>
        static void Postfix(HeroController __instance, ref bool __result)
        {
            if (__result && WeaverCombat.For(__instance).ShouldSuppressAttackDuringLinkTime())
                __result = false;

            // The feature flag turns the hold charge off while the crest is equipped.
            if (__result && !WeaverFeatures.ChargedAttack && WeaverCombat.IsWeaverEquipped())
                __result = false;
        }
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.Attack))]
    static class HeroControllerAttackPatch
    {
        /// <summary>
        /// The checks run in priority order, and the first one that claims the input skips the
        /// native attack with __state false. __state becomes true only when BeforeAttack actually
        /// ran, so the postfix calls AfterAttack exactly in pairs with it.
        /// </summary>
        static bool Prefix(HeroController __instance, AttackDirection attackDir, out bool __state)
        {
            var combat = WeaverCombat.For(__instance);
            if (combat != null && combat.TryConsumeChargedWhipAttack())
            {
                // The active bullwhip is already providing the one hit for this
                // release. Do not let the native attack create a second sweep.
                __state = false;
                return false;
            }
            if (combat != null && attackDir == AttackDirection.normal
                && combat.TryStartDashCollisionAttackFromRunInput())
            {
                __state = false;
                return false;
            }
            if (combat != null && combat.TrySwallowSprintComboAttack())
            {
                __state = false;
                return false;
            }
            if (combat != null && combat.ShouldSuppressAttackDuringBrutalSmash())
            {
                combat.ClearSuppressedAttackQueue();
                __state = false;
                return false;
            }
            // As with the brutal smash, the queued attack is dropped here so it cannot fire once
            // the counter guard ends.
            if (combat != null && combat.ShouldSuppressAttackDuringCounterGuard())
            {
                combat.ClearSuppressedAttackQueue();
                __state = false;
                return false;
            }
            // A counter guard that starts from this attack input consumes it in place of a native
            // swing.
            if (combat != null && combat.TryStartCounterGuard(attackDir))
            {
                __state = false;
                return false;
            }
            if (combat != null
                && (combat.TryStartAirSpinSlash(attackDir)
                    || combat.TryStartWeaverDownDive(attackDir)))
            {
                __state = false;
                return false;
            }
            // Do not fall back to the native downward attack when it is unavailable.
            if (combat != null && combat.SwallowUnavailableDownAttack(attackDir))
            {
                __state = false;
                return false;
            }
            // When no combat exists, __state stays false and the postfix does nothing.
            __state = combat != null;
            if (combat != null)
                combat.BeforeAttack(attackDir);
            return true;
        }

        static void Postfix(HeroController __instance, AttackDirection attackDir, bool __state)
        {
            if (__state)
                WeaverCombat.For(__instance).AfterAttack(attackDir);
        }
    }

    // Holds the normal attack state that is hidden while the tool throw animation
    // is chosen, so it can be restored afterwards.
    internal sealed class NativeToolThrowAnimationState
    {
        /// <summary>
        /// Stays null when the hero has no combat, which makes the restore a no-op.
        /// </summary>
        internal WeaverCombat Combat;
        /// <summary>
        /// The value returned by the hide call; it is passed back to the restore call so that only
        /// a real hide is undone.
        /// </summary>
        internal bool AttackWasTemporarilyHidden;
        /// <summary>
        /// Both the postfix and the finalizer call the restore on a normal run, so this flag makes
        /// the second call do nothing.
        /// </summary>
        internal bool Restored;
    }

    [HarmonyPatch(typeof(HeroAnimationController), nameof(HeroAnimationController.UpdateAnimation))]
    static class HeroAnimationControllerWeaverNormalToolThrowPatch
    {
        /// <summary>
        /// A state object is always created, even without a combat, so the postfix and finalizer
        /// never receive null.
        /// </summary>
        static void Prefix(HeroAnimationController __instance, out NativeToolThrowAnimationState __state)
        {
            __state = new NativeToolThrowAnimationState();
            var hero = __instance.GetComponent<HeroController>();
            var combat = WeaverCombat.For(hero);
            if (combat == null) return;

            __state.Combat = combat;
            __state.AttackWasTemporarilyHidden =
                combat.TemporarilyHideNormalAttackForToolThrowAnimation();
        }

        /// <summary>
        /// On an exception the postfix is skipped and only the finalizer restores; on success both
        /// run, and the Restored flag keeps the restore to once.
        /// </summary>
        static void Postfix(NativeToolThrowAnimationState __state)
        {
            RestoreAttackState(__state);
        }

        // The finalizer passes any exception through unchanged, while still
        // guaranteeing that the hero's attack state returns.
        static Exception Finalizer(Exception __exception, NativeToolThrowAnimationState __state)
        {
            RestoreAttackState(__state);
            return __exception;
        }

        static void RestoreAttackState(NativeToolThrowAnimationState state)
        {
            if (state == null || state.Restored || state.Combat == null)
                return;
            state.Restored = true;
            state.Combat.RestoreNormalAttackAfterToolThrowAnimation(
                state.AttackWasTemporarilyHidden);
        }
    }

    [HarmonyPatch(typeof(NailSlash), nameof(NailSlash.StartSlash))]
    static class NailSlashStartPatch
    {
        /// <summary>
        /// scale is a non-public field on NailAttackBase, so it is read and written through
        /// reflection on every slash.
        /// </summary>
        static readonly FieldInfo ScaleField = AccessTools.Field(typeof(NailAttackBase), "scale");

        /// <summary>
        /// The original scale is recorded before the crest check, so the postfix can always write
        /// it back. The profile comes from NextProfile only after EnsureOwnedNormalProfile has run
        /// for this slash.
        /// </summary>
        static void Prefix(NailSlash __instance, out SlashStartState __state)
        {
            __state = new SlashStartState();
            __state.OriginalScale = (Vector3)ScaleField.GetValue(__instance);
            var hero = __instance.GetComponentInParent<HeroController>();
            var combat = WeaverCombat.For(hero);
            __state.Combat = combat;
            if (combat == null || !WeaverCombat.IsWeaverEquipped()) return;

            combat.EnsureOwnedNormalProfile(__instance);
            __state.Profile = combat.NextProfile;
            // The flag stays set until the next slash start or a CancelAttack. A heavy start also
            // clears the per-enemy counts, so each enemy can take one finisher per heavy slash.
            WeaverCombat.HeavyFinisherActive = __state.Profile == WeaverAttackProfile.Heavy;
            if (WeaverCombat.HeavyFinisherActive)
                HealthManagerWeaverHeavyHitPatch.ResetHeavyHits();
            // The new scale is derived from the recorded original, not from the current value.
            // Because the postfix writes the original back, repeated slashes do not compound the
            // scaling.
            ScaleField.SetValue(__instance, combat.GetSlashScale(__state.OriginalScale));

            // Light and Heavy play the native clip at their own speed; the original
            // rate is restored once the slash has started.
            if (__state.Profile == WeaverAttackProfile.Light
                || __state.Profile == WeaverAttackProfile.Heavy)
            {
                var animator = __instance.GetComponent<tk2dSpriteAnimator>();
                if (animator != null)
                {
                    __state.Clip = animator.GetClipByName(__instance.animName);
                    if (__state.Clip != null)
                    {
                        __state.OriginalFps = __state.Clip.fps;
                        // For example, a 20 fps clip with a multiplier of 1.5 runs at 30 fps
                        // during StartSlash, and the postfix sets it back to 20.
                        __state.Clip.fps *= combat.GetNormalSlashSpeedMultiplier(__state.Profile);
                    }
                }
            }

            // The visual profile, hitbox, damage and skin are applied before the native
            // StartSlash, so the slash starts with them. CancelAttack undoes each of them through
            // its store.
            SlashVisualProfileStore.Apply(__instance, __state.Profile, hero);

            combat.ApplyHitboxProfile(__instance);
            combat.ApplyDamageProfile(__instance);
            combat.ApplySlashSkin(__instance);
        }

        static void Postfix(NailSlash __instance, SlashStartState __state)
        {
            // The scale is written back on every slash, including ones where the crest is not
            // equipped and nothing was changed.
            ScaleField.SetValue(__instance, __state.OriginalScale);
            // Clip is set only when the speed was changed, so only an adjusted clip gets its fps
            // restored.
            if (__state.Clip != null)
                __state.Clip.fps = __state.OriginalFps;
            var sprite = __instance.GetComponent<tk2dSprite>();
            if (sprite != null
                && (__state.Profile == WeaverAttackProfile.Dash
                    || __state.Profile == WeaverAttackProfile.DashFlurry))
            {
                // A clean, saturated cyan for the dash slashes.
                sprite.color = new Color(0.55f, 1f, 0.95f, 1f);
            }
            if (__state.Profile == WeaverAttackProfile.Up)
            {
                WeaverNativeUpSlashVisual.Apply(__instance);
            }
            if (__state.Combat != null)
            {
                // SlashStarted and MaintainStockHidden run only when a combat was found in the
                // prefix.
                __state.Combat.SlashStarted(__instance);
                // Runs last, after the native slash has activated its own content.
                WeaverSlashSkin.MaintainStockHidden(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(NailSlash), nameof(NailSlash.CancelAttack), new[] { typeof(bool) })]
    static class NailSlashCancelPatch
    {
        static void Postfix(NailSlash __instance)
        {
            // The cancel postfix undoes every store applied at slash start. It also clears
            // HeavyFinisherActive, so later nail hits are not treated as heavy finisher hits.
            DamageProfileStore.RestoreSlash(__instance);
            SlashVisualProfileStore.Restore(__instance);
            WeaverHitboxStore.Restore(__instance);
            WeaverSlashSkin.Restore(__instance);
            WeaverNativeUpSlashVisual.Restore(__instance);
            WeaverCombat.HeavyFinisherActive = false;
            var hero = __instance.GetComponentInParent<HeroController>();
            var combat = WeaverCombat.For(hero);
            // SlashEnded is told about the cancelled slash so the combat can end its own slash
            // tracking.
            if (combat != null) combat.SlashEnded(__instance);
        }
    }

    [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.Hit), new[] { typeof(HitInstance) })]
    static class HealthManagerWeaverHeavyHitPatch
    {
        // For example, a hit with StunDamage 10 reaches the native Hit with 3.2.
        const float HeavyStunMultiplier = 0.32f;

        // Keyed by the enemy's Unity instance ID, with the value being finisher hits taken during
        // the current heavy slash. ResetHeavyHits clears it at each heavy slash start.
        static readonly Dictionary<int, int> HeavyHitCounts = new Dictionary<int, int>();

        internal static void ResetHeavyHits()
        {
            HeavyHitCounts.Clear();
        }

        // Charmed enemies are decided first, whatever is attacking them. While a scripted heavy
        // hit is in progress, hits pass through untouched. Only nail hits during an active heavy
        // finisher with the crest equipped reach the per-enemy logic.
        static bool Prefix(HealthManager __instance, ref HitInstance hitInstance)
        {
            if (WeaverNeedolinCharm.IsCharmed(__instance))
                return !WeaverNeedolinCharm.ShouldIgnoreFriendlyHit(__instance, hitInstance);
            if (WeaverCombat.ScriptedHeavyHitInProgress) return true;
            if (!WeaverCombat.HeavyFinisherActive || __instance == null
                || hitInstance.AttackType != AttackTypes.Nail
                || !WeaverCombat.IsWeaverEquipped())
                return true;

            // The heavy finisher lands once per enemy per slash.
            int enemyId = __instance.GetInstanceID();
            int hits;
            HeavyHitCounts.TryGetValue(enemyId, out hits);
            // A second nail hit on the same enemy during the same heavy slash skips the native Hit
            // completely.
            if (hits >= 1) return false;
            HeavyHitCounts[enemyId] = hits + 1;

            // The original magnitude and stun are captured before they are changed and handed to
            // the finisher. The native hit then proceeds with zero magnitude and reduced stun.
            float magnitude = hitInstance.MagnitudeMultiplier;
            float stunDamage = hitInstance.StunDamage;
            hitInstance.StunDamage = hitInstance.StunDamage * HeavyStunMultiplier;
            hitInstance.MagnitudeMultiplier = 0f;
            // The flag lets the finisher's hits bypass directional blocking. The finally block
            // clears it even if the launch throws, so blocking is not left disabled.
            WeaverCombat.UnblockableSkillHitInProgress = true;
            try
            {
                WeaverCombat.LaunchHeavyFinisher(__instance, magnitude, stunDamage);
            }
            finally
            {
                WeaverCombat.UnblockableSkillHitInProgress = false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(HealthManager), nameof(HealthManager.Hit), new[] { typeof(HitInstance) })]
    static class HealthManagerWeaverSilkSkillHitPatch
    {
        // Only hits whose native response is DamageEnemy count as successful. The report uses the
        // hit source's position, or the enemy's position when there is no source, and is tagged
        // with the current cast generation.
        static void Postfix(HealthManager __instance, HitInstance hitInstance, ref IHitResponder.HitResponse __result)
        {
            if (!WeaverCombat.IsWeaverEquipped() || __instance == null || !WeaverSilkSkillCast.HasActiveCast)
                return;
            if (!WeaverSilkSkillCast.IsHitFromActiveSkill(hitInstance)) return;

            var response = (IHitResponder.Response)__result;
            if (response == IHitResponder.Response.DamageEnemy)
            {
                Vector3 position = hitInstance.Source != null
                    ? hitInstance.Source.transform.position
                    : __instance.transform.position;
                WeaverSilkSkillCast.TryReportSuccessfulEnemyHit(
                    WeaverSilkSkillCast.ActiveGeneration, __instance, position);
            }
        }
    }

    // A bind press may be taken over by the combat's heart grab before the
    // native cast input sees it.
    [HarmonyPatch(typeof(HutongGames.PlayMaker.Actions.ListenForCast),
        nameof(HutongGames.PlayMaker.Actions.ListenForCast.CheckForInput))]
    static class HeartGrabBindInputPatch
    {
        /// <summary>
        /// When the combat takes the bind press for a heart grab, the native input check is
        /// skipped, so the press does not also start a cast.
        /// </summary>
        static bool Prefix()
        {
            var hero = HeroController.instance;
            var combat = hero != null ? WeaverCombat.For(hero) : null;
            return combat == null || !combat.TryConsumeBindPressForHeartGrab();
        }
    }

    /// <summary>
    /// After patching, this checks which mask and silk-orb hooks the given Harmony id actually
    /// owns, and logs each one that is missing.
    /// </summary>
    internal static class WeaverMaskPatchReport
    {
        internal static void Log(string harmonyId)
        {
            var targets = new List<Target>();
            // Targets are resolved through AccessTools with explicit parameter types, so the
            // overload chosen is the one that takes these arguments.
            Add(targets, "HeroController.AddHealth (bind -> woven masks)", AccessTools.Method(typeof(HeroController), nameof(HeroController.AddHealth), new[] { typeof(int) }));
            Add(targets, "HeroController.CanBind (refuse a bind with nothing to convert)", AccessTools.Method(typeof(HeroController), nameof(HeroController.CanBind)));
            Add(targets, "HeroController.TakeDamage (armour settlement)", AccessTools.Method(typeof(HeroController), nameof(HeroController.TakeDamage), new[] { typeof(GameObject), typeof(CollisionSide), typeof(int), typeof(HazardType), typeof(DamagePropertyFlags) }));
            Add(targets, "HeroController.DoSpecialDamage (scripted-damage armour settlement)", AccessTools.Method(typeof(HeroController), "DoSpecialDamage", new[] { typeof(int), typeof(bool), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(bool) }));
            Add(targets, "PlayerData.TakeHealth (real health loss override)", AccessTools.Method(typeof(PlayerData), nameof(PlayerData.TakeHealth), new[] { typeof(int), typeof(bool), typeof(bool) }));
            Add(targets, "HealthManager.Hit (healing silk orb hit confirmation)", AccessTools.Method(typeof(HealthManager), nameof(HealthManager.Hit), new[] { typeof(HitInstance) }));
            Add(targets, "HeroController.TakeSilk (silk skill cast token)", AccessTools.Method(typeof(HeroController), nameof(HeroController.TakeSilk), new[] { typeof(int) }));
            Add(targets, "CanHeroTakeDamage.OnEnter (scripted damage gate)", AccessTools.Method(typeof(CanHeroTakeDamage), nameof(CanHeroTakeDamage.OnEnter)));
            Add(targets, "CanHeroBeGrabbed.OnEnter (grab gate)", AccessTools.Method(typeof(CanHeroBeGrabbed), nameof(CanHeroBeGrabbed.OnEnter)));
            Add(targets, "CanHeroBeGrabbedV2.OnEnter (grab gate)", AccessTools.Method(typeof(CanHeroBeGrabbedV2), nameof(CanHeroBeGrabbedV2.OnEnter)));
            Add(targets, "SetHeroStunned.OnEnter (scripted stun refusal)", AccessTools.Method(typeof(SetHeroStunned), nameof(SetHeroStunned.OnEnter)));
            Add(targets, "RunFSM.OnEnter (wound/grab/execution sub-FSMs)", AccessTools.Method(typeof(RunFSM), nameof(RunFSM.OnEnter)));

            // With 12 targets, if one is unpatched the summary reads "11/12" after a separate
            // error for the missing label.
            int present = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                if (IsPatchedBy(targets[i].Method, harmonyId)) present++;
                else WeaverCrestPlugin.ModLog.LogError("Weaver mask hook MISSING: " + targets[i].Label);
            }
            WeaverCrestPlugin.ModLog.LogInfo("Weaver mask armour + healing silk orb active: " + present + "/" + targets.Count + " hooks attached.");
        }

        /// <summary>
        /// An unresolved method is still added to the list, so it counts toward the total and is
        /// reported as missing.
        /// </summary>
        static void Add(List<Target> targets, string label, MethodBase method)
        {
            var target = default(Target);
            target.Label = label;
            target.Method = method;
            if (method == null)
                WeaverCrestPlugin.ModLog.LogError("Weaver mask hook target could not be resolved: " + label);
            targets.Add(target);
        }

        /// <summary>
        /// A method counts as hooked when any prefix, postfix or finalizer has the given owner;
        /// other patch kinds are not checked.
        /// </summary>
        static bool IsPatchedBy(MethodBase method, string harmonyId)
        {
            if (method == null) return false;
            var info = Harmony.GetPatchInfo(method);
            if (info == null) return false;
            return OwnedBy(info.Prefixes, harmonyId)
                || OwnedBy(info.Postfixes, harmonyId)
                || OwnedBy(info.Finalizers, harmonyId);
        }

        static bool OwnedBy(IEnumerable<Patch> patches, string harmonyId)
        {
            if (patches == null) return false;
            foreach (var patch in patches)
                if (patch != null && patch.owner == harmonyId) return true;
            return false;
        }

        // Named so a failure says WHICH hook, never just "missing".
        struct Target
        {
            internal string Label;
            internal MethodBase Method;
        }
    }

    // Finds the hero's bind machine while it is in its heal state.
    internal static class WeaverBindStateProbe
    {
        /// <summary>
        /// State names are matched by exact string equality against the machine's state names.
        /// </summary>
        const string HealState = "Heal";
        const string LeaveSceneState = "Leave Scene Bind?";
        const string BindEventState = "Send Bind Event";

        /// <summary>
        /// The search order is the silkSpecialFSM first, then every PlayMaker machine under the
        /// hero including inactive ones, then the global FsmList. The first machine found in a heal
        /// state wins.
        /// </summary>
        internal static string FindActiveBindHealState(HeroController hero)
        {
            if (hero == null) return null;

            string state = InspectComponent(hero.silkSpecialFSM);
            if (state != null) return state;

            foreach (var machine in hero.GetComponentsInChildren<PlayMakerFSM>(true))
            {
                state = InspectComponent(machine);
                if (state != null) return state;
            }

            var allMachines = PlayMakerFSM.FsmList;
            if (allMachines != null)
            {
                for (int i = 0; i < allMachines.Count; i++)
                {
                    state = InspectComponent(allMachines[i]);
                    if (state != null) return state;
                }
            }
            return null;
        }

        /// <summary>
        /// Reading Fsm is wrapped in a try block, so any exception from the component is treated as
        /// no match instead of escaping into AddHealth.
        /// </summary>
        static string InspectComponent(PlayMakerFSM machine)
        {
            if (machine == null) return null;
            Fsm fsm;
            try
            {
                fsm = machine.Fsm;
            }
            catch (Exception)
            {
                return null;
            }
            return InspectFsm(fsm, 0);
        }

        /// <summary>
        /// The top machine is depth 0 and sub-machines are followed down to depth 4, so the search
        /// reaches at most five levels.
        /// </summary>
        static string InspectFsm(Fsm fsm, int depth)
        {
            if (fsm == null || depth > 4) return null;

            string active = fsm.ActiveStateName;
            // The active state must be Heal or Leave Scene Bind?. The machine counts as a bind
            // machine only if it has both a Heal state and a Send Bind Event state.
            if ((active == HealState || active == LeaveSceneState) && IsBindMachine(fsm))
                return active;

            var subMachines = fsm.SubFsmList;
            if (subMachines != null)
            {
                for (int i = 0; i < subMachines.Count; i++)
                {
                    string found = InspectFsm(subMachines[i], depth + 1);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The scan stops as soon as both state names have been seen; a null state entry is
        /// skipped.
        /// </summary>
        static bool IsBindMachine(Fsm fsm)
        {
            var states = fsm.States;
            if (states == null) return false;

            bool hasHeal = false;
            bool hasBindEvent = false;
            for (int i = 0; i < states.Length; i++)
            {
                if (states[i] == null) continue;
                if (states[i].Name == HealState) hasHeal = true;
                else if (states[i].Name == BindEventState) hasBindEvent = true;
                if (hasHeal && hasBindEvent) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a diagnostic line such as silkSpecialFSM='A'/state='B' heroFsms=['C'/'D']. Only
        /// components on the hero object itself are listed, not those on its children.
        /// </summary>
        internal static string DescribeHeroFsms(HeroController hero)
        {
            if (hero == null) return "hero=<null>";

            var text = new StringBuilder();
            var silkSpecial = hero.silkSpecialFSM;
            text.Append("silkSpecialFSM=");
            if (silkSpecial == null)
                text.Append("<null>");
            else
                text.Append("'").Append(silkSpecial.FsmName).Append("'/state='").Append(silkSpecial.ActiveStateName).Append("'");

            var machines = hero.GetComponents<PlayMakerFSM>();
            text.Append(" heroFsms=[");
            for (int i = 0; i < machines.Length; i++)
            {
                if (machines[i] == null) continue;
                if (i > 0) text.Append(", ");
                text.Append("'").Append(machines[i].FsmName).Append("'/'").Append(machines[i].ActiveStateName).Append("'");
            }
            text.Append("]");
            return text.ToString();
        }
    }

    // A bind heal is turned into woven masks instead of restored health.
    [HarmonyPatch(typeof(HeroController), nameof(HeroController.AddHealth), new[] { typeof(int) })]
    static class HeroControllerWeaverBindConversionPatch
    {
        // Heals of zero or less, heals without the crest, and heals made while the healing orb
        // restores an ordinary mask pass through. A confirmed bind heal becomes woven masks, and
        // the native AddHealth is skipped, so health is not restored.
        static bool Prefix(HeroController __instance, int amount)
        {
            if (amount <= 0 || !WeaverCombat.IsWeaverEquipped()
                || WeaverHealingSilkOrb.RestoringOrdinaryMask)
                return true;

            var bindState = WeaverBindStateProbe.FindActiveBindHealState(__instance);
            if (bindState == null)
            {
                // A heal the bind probe cannot confirm is left to the game and logged.
                WeaverCrestPlugin.ModLog.LogInfo("Weaver: AddHealth(" + amount + ") is not a bind heal, leaving it to the game. "
                    + WeaverBindStateProbe.DescribeHeroFsms(__instance));
                return true;
            }

            // The number of masks gained is what ConvertOnBind returns for this amount, and it is
            // shown on the HUD and in the log.
            int gained = WeaverMaskArmor.ConvertOnBind(amount);
            WeaverMaskHud.PlayConverted(gained);
            WeaverCrestPlugin.ModLog.LogInfo("Weaver bind converted " + gained + " mask(s) instead of healing " + amount
                + " (total=" + WeaverMaskArmor.Count + ", state=" + bindState + ").");
            return false;
        }
    }

    // With the crest equipped a bind is refused without health, while the air
    // spin action lock is held, or with less than 9 silk.
    [HarmonyPatch(typeof(HeroController), nameof(HeroController.CanBind))]
    static class HeroControllerWeaverCanBindPatch
    {
        /// <summary>
        /// When there is no health or the air spin lock is held, the result is false whatever the
        /// native check said. Otherwise the native result stands and also needs 9 silk; for
        /// example, with 8 silk a native true becomes false.
        /// </summary>
        static void Postfix(HeroController __instance, ref bool __result)
        {
            if (!WeaverCombat.IsWeaverEquipped() || __instance == null) return;
            var data = PlayerData.instance;
            if (data == null || data.health <= 0 || WeaverAirSpinActionLock.IsLocked(__instance))
            {
                __result = false;
                return;
            }
            __result = __result && data.silk >= 9;
        }
    }

    // A pending damage settlement may replace the amount of health taken, or
    // cancel the loss entirely.
    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.TakeHealth), new[] { typeof(int), typeof(bool), typeof(bool) })]
    static class PlayerDataWeaverMaskTakeHealthPatch
    {
        // With no pending settlement, the native method runs with the original amount. A claimed
        // value of zero or less skips the health loss entirely; a positive value replaces the
        // amount, so a claim of 1 turns a 2 damage hit into a loss of 1.
        static bool Prefix(ref int amount)
        {
            int substituted;
            if (!WeaverDamageSettlement.TryClaim(out substituted))
                return true;
            if (substituted <= 0) return false;
            amount = substituted;
            return true;
        }
    }

    // TakeSilk is the call a silk skill makes to pay its cost; a payment of at
    // least the skill cost opens a silk skill cast.
    [HarmonyPatch(typeof(HeroController), nameof(HeroController.TakeSilk), new[] { typeof(int) })]
    static class HeroControllerWeaverTakeSilkPatch
    {
        // The comparison runs after the silk has been taken. With a skill cost of 4, a payment of
        // 2 does nothing, and a payment of 4 opens a cast with no further data.
        static void Postfix(HeroController __instance, int amount)
        {
            if (!WeaverCombat.IsWeaverEquipped() || amount <= 0) return;
            // A cast that is already active is not opened a second time.
            if (WeaverSilkSkillCast.HasActiveCast) return;
            var data = PlayerData.instance;
            if (data == null) return;
            if (amount >= data.SilkSkillCost)
                WeaverSilkSkillCast.BeginSilkSkillCast("Native Silk Skill", null);
        }
    }
}
