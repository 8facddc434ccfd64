/*
 * Harmony patches for the needolin charm feature, applied only when WeaverFeatures.NeedolinCharm
 * is true when patching happens. Lifecycle hooks on DamageHero and PlayMakerFSM register and
 * unregister these objects with WeaverNeedolinCharm and let it claim newly spawned attacks. Hooks
 * on EnemySingControl begin a charm when singing starts and complete it on exit. A group of
 * prefixes on hero damage, clashes, enemy hits, extra damage, DamageEnemies entry points, alert
 * ranges and 2D trigger actions then skip or override the original whenever charmed objects are
 * involved. Scene transitions clean up the charm and combat state first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace WeaverCrestMod
{
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.BeginSceneTransition))]
    internal static class NeedolinFollowerSceneTransitionPatch
    {
        /// <summary>
        /// Harmony calls Prepare once when patching. Returning false leaves this class unapplied
        /// for the session, and changing the flag later has no effect.
        /// </summary>
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        /// <summary>
        /// The two cleanups are in separate try blocks so a failure in the follower cleanup still
        /// lets combat cleanup run. Exceptions are logged and never reach BeginSceneTransition.
        /// </summary>
        private static void Prefix(GameManager.SceneLoadInfo info)
        {
            try
            {
                WeaverNeedolinCharm.PrepareAllForSceneTransition(info);
            }
            catch (Exception e)
            {
                WeaverCrestPlugin.ModLog.LogError("Scene transition: charmed-follower cleanup failed: " + e);
            }

            try
            {
                WeaverCombat.PrepareActiveForSceneTransition();
            }
            catch (Exception e)
            {
                WeaverCrestPlugin.ModLog.LogError("Scene transition: combat cleanup failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(EnemySingControl), "OnEnter")]
    internal static class NeedolinEnemySingCharmBeginPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        private static void Postfix(EnemySingControl __instance)
        {
            try
            {
                if (__instance == null || __instance.Fsm == null) return;
                // The singer is resolved from the action's enemyGameObject setting, which may
                // refer to the FSM owner or to another object.
                GameObject singer = __instance.Fsm.GetOwnerDefaultTarget(__instance.enemyGameObject);
                WeaverNeedolinCharm.BeginCharmFromNeedolin(__instance, singer);
            }
            catch (Exception e)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Needolin OnEnter adapter check failed closed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(EnemySingControl), "OnExit")]
    internal static class NeedolinEnemySingCharmCompletePatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        /// <summary>
        /// Priority.Last orders this postfix after any other OnExit postfixes, so charm completion
        /// sees their effects.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(EnemySingControl __instance)
        {
            try
            {
                WeaverNeedolinCharm.CompleteCharmFromNeedolin(__instance);
            }
            catch (Exception e)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Needolin OnExit conversion failed closed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(DamageHero), "OnEnable")]
    internal static class CharmedDamageHeroEnablePatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        private static void Postfix(DamageHero __instance)
        {
            // The order is fixed: register first, then the claim attempts, then the damage bridge
            // is attached.
            WeaverNeedolinCharm.RegisterDamageHero(__instance);
            WeaverNeedolinCharm.TryClaimForExecutingFaction(
                __instance != null ? __instance.gameObject : null);
            WeaverNeedolinCharm.TryClaimNearbySpawnedProjectile(__instance);
            WeaverNeedolinCharm.TryAttachDamageBridge(__instance);
        }
    }

    [HarmonyPatch(typeof(DamageHero), "OnDisable")]
    internal static class CharmedDamageHeroDisablePatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        private static void Postfix(DamageHero __instance)
        {
            WeaverNeedolinCharm.UnregisterDamageHero(__instance);
        }
    }

    [HarmonyPatch(typeof(DamageHero), "OnDestroy")]
    internal static class CharmedDamageHeroDestroyPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        private static void Postfix(DamageHero __instance)
        {
            WeaverNeedolinCharm.DestroyDamageHero(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayMakerFSM), "Awake")]
    internal static class NativeDamageFsmAwakePatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        private static void Postfix(PlayMakerFSM __instance)
        {
            // Registration also happens in OnEnable, so an FSM unregistered by OnDisable is
            // registered again when re-enabled.
            WeaverNeedolinCharm.RegisterDamageFsm(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayMakerFSM), "OnEnable")]
    internal static class NativeDamageFsmEnablePatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        private static void Postfix(PlayMakerFSM __instance)
        {
            WeaverNeedolinCharm.RegisterDamageFsm(__instance);
            if (__instance != null)
            {
                WeaverNeedolinCharm.TryClaimForExecutingFaction(__instance.gameObject);
                WeaverNeedolinCharm.TryClaimProjectileAtSpawn(__instance.gameObject);
                // FSMs often initialise after DamageHero.OnEnable; rebind them here.
                try
                {
                    // A rebind failure is logged as a warning with only the message, and the
                    // enable continues.
                    WeaverNeedolinCharm.BindLateInitialisedFsm(__instance);
                }
                catch (Exception e)
                {
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Needolin late FSM rebind failed on '" + __instance.name + "': " + e.Message);
                }
            }
        }
    }

    [HarmonyPatch(typeof(PlayMakerFSM), "OnDisable")]
    internal static class NativeDamageFsmDisablePatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        private static void Postfix(PlayMakerFSM __instance)
        {
            WeaverNeedolinCharm.UnregisterDamageFsm(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayMakerFSM), "OnDestroy")]
    internal static class NativeDamageFsmDestroyPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        private static void Postfix(PlayMakerFSM __instance)
        {
            WeaverNeedolinCharm.DestroyDamageFsm(__instance);
        }
    }

    [HarmonyPatch(typeof(HeroBox), nameof(HeroBox.TakeDamageFromDamager),
        new[] { typeof(DamageHero), typeof(GameObject) })]
    internal static class CharmedHeroBoxEarlyDamagePatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(DamageHero damageHero, GameObject damagingObject)
        {
            // Logging happens before the charm decision and only for damage that is positive and
            // able to land, so blocked charmed hits are logged too.
            if (damageHero != null && damageHero.damageDealt > 0 && damageHero.CanCauseDamage)
            {
                WeaverNeedolinCharm.LogHeroDamageSource(
                    damagingObject,
                    "HeroBox/dmg=" + damageHero.damageDealt);
            }
            // The hero takes the hit only if neither the DamageHero nor the damaging object is
            // charmed. Either one being charmed skips TakeDamageFromDamager.
            return !WeaverNeedolinCharm.IsCharmedDamage(damageHero)
                && !WeaverNeedolinCharm.IsCharmedSource(damagingObject);
        }
    }

    [HarmonyPatch(typeof(DamageHero), "TryClashTinkCollider")]
    internal static class CharmedDamageHeroClashPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(DamageHero __instance)
        {
            // A charmed attacker never clashes with the hero's colliders.
            if (WeaverNeedolinCharm.IsCharmedDamage(__instance)) return false;

            WeaverCombat combat = WeaverCombat.For(HeroController.instance);
            // With no combat component the clash runs normally. A successful parry claims the
            // contact, and the clash is skipped.
            return combat == null || !combat.TryParryIncomingAttack(__instance);
        }
    }

    [HarmonyPatch(typeof(HealthManager), "Hit", new[] { typeof(HitInstance) })]
    internal static class CharmedHealthManagerHeroHitImmunityPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(
            HealthManager __instance,
            ref HitInstance hitInstance,
            ref IHitResponder.HitResponse __result)
        {
            // The hit is rewritten by reference before the friendly check, so both that check and
            // the original Hit see the rewritten source.
            WeaverNeedolinCharm.RewriteConvertedHitSource(ref hitInstance);
            if (!WeaverNeedolinCharm.ShouldIgnoreFriendlyHit(__instance, hitInstance))
                return true;

            // Returning Response.None reports the hit as having no effect to the caller.
            __result = IHitResponder.Response.None;
            return false;
        }
    }

    [HarmonyPatch(typeof(HealthManager), "ApplyTagDamage",
        new[] { typeof(DamageTag.DamageTagInstance) })]
    internal static class CharmedApplyTagDamagePatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(HealthManager __instance, ref bool __result)
        {
            // Charmed enemies ignore tag damage, and the method reports false, which is taken here
            // as no damage applied.
            if (!WeaverNeedolinCharm.IsCharmed(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(HealthManager), "ApplyExtraDamage", new[] { typeof(int) })]
    internal static class CharmedApplyExtraDamageIntPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(HealthManager __instance)
        {
            // Both ApplyExtraDamage overloads, int and HitInstance, are skipped for charmed
            // enemies.
            return !WeaverNeedolinCharm.IsCharmed(__instance);
        }
    }

    [HarmonyPatch(typeof(HealthManager), "ApplyExtraDamage", new[] { typeof(HitInstance) })]
    internal static class CharmedApplyExtraDamageHitPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(HealthManager __instance)
        {
            return !WeaverNeedolinCharm.IsCharmed(__instance);
        }
    }

    [HarmonyPatch(typeof(DamageEnemies), "DoDamage",
        new[] { typeof(GameObject), typeof(bool) })]
    internal static class HeroDamageEnemiesFriendlyTargetPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(DamageEnemies __instance, GameObject target, ref bool __result)
        {
            // All three DamageEnemies entry points share this suppression test. Suppressed calls
            // report false.
            if (!WeaverNeedolinCharm.ShouldSuppressDamageEnemies(__instance, target)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(DamageEnemies), "DoDamage",
        new[] { typeof(Collider2D), typeof(bool) })]
    internal static class CharmedDamageEnemiesColliderEntryPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(DamageEnemies __instance, Collider2D col, ref bool __result)
        {
            // A null collider is passed to the test as a null target.
            if (!WeaverNeedolinCharm.ShouldSuppressDamageEnemies(
                __instance,
                col != null ? col.gameObject : null)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(DamageEnemies), "TryDoDamage",
        new[] { typeof(Collider2D), typeof(bool) })]
    internal static class CharmedDamageEnemiesTryEntryPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(DamageEnemies __instance, Collider2D target, ref bool __result)
        {
            if (!WeaverNeedolinCharm.ShouldSuppressDamageEnemies(
                __instance,
                target != null ? target.gameObject : null)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(AlertRange), "IsHeroInRange")]
    internal static class CharmedAlertRangeTargetPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(AlertRange __instance, ref bool __result)
        {
            bool charmedResult;
            // False means the charm logic has no opinion and the normal range test runs. Otherwise
            // its answer replaces the original result.
            if (!WeaverNeedolinCharm.TryEvaluateAlertRange(__instance, out charmedResult))
                return true;

            __result = charmedResult;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class CharmedHeroTriggerFilterPatch
    {
        private static bool Prepare() { return WeaverFeatures.NeedolinCharm; }

        /// <summary>
        /// Targets the cross product of the three action types and three trigger callbacks, up to
        /// nine methods. Types not found by name, or methods not declared with a single Collider2D
        /// parameter, are skipped. If one type is absent, at most six methods are patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] triggerActions =
            {
                "Trigger2dEvent",
                "Trigger2dEventLayer",
                "Trigger2dEventV2",
            };
            string[] methodNames =
            {
                "DoTriggerEnter2D",
                "DoTriggerStay2D",
                "DoTriggerExit2D",
            };

            for (int i = 0; i < triggerActions.Length; i++)
            {
                Type action = AccessTools.TypeByName(
                    "HutongGames.PlayMaker.Actions." + triggerActions[i]);
                if (action == null) continue;
                for (int j = 0; j < methodNames.Length; j++)
                {
                    MethodInfo method = AccessTools.DeclaredMethod(
                        action,
                        methodNames[j],
                        new[] { typeof(UnityEngine.Collider2D) });
                    if (method != null) yield return method;
                }
            }
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Collider2D __0, HutongGames.PlayMaker.FsmStateAction __instance)
        {
            // A trigger callback is skipped only when the collider belongs to the hero and the
            // action's owner is charmed. Null inputs always let the callback run.
            return __0 == null
                || __instance == null
                || !WeaverNeedolinCharm.IsHeroObject(__0.gameObject)
                || !WeaverNeedolinCharm.IsCharmedSource(__instance.Owner);
        }
    }
}
