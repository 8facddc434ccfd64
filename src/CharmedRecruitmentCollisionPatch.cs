using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// PlayMaker's generic collision actions are not MonoBehaviours, so the Unity
    /// physics bridge cannot ignore the hero's collider for them. Suppress hero
    /// collisions for charmed owners without changing neutral enemies.
    /// </summary>
    [HarmonyPatch]
    internal static class CharmedHeroCollisionFilterPatch
    {
        /// <summary>
        /// Harmony skips every patch in this class when the Needolin charm feature is off.
        /// </summary>
        private static bool Prepare()
        {
            return WeaverFeatures.NeedolinCharm;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] actionTypes =
            {
                "Collision2dEvent",
                "Collision2dEventLayer",
                "Collision2dEventLayerV2"
            };
            string[] eventMethods =
            {
                "DoCollisionEnter2D",
                "DoCollisionStay2D",
                "DoCollisionExit2D"
            };

            foreach (string actionTypeName in actionTypes)
            {
                // Action types that do not exist in the loaded PlayMaker assembly are skipped, so
                // a missing variant never stops the other patches from applying.
                Type actionType = AccessTools.TypeByName("HutongGames.PlayMaker.Actions." + actionTypeName);
                if (actionType == null)
                {
                    continue;
                }

                foreach (string eventMethod in eventMethods)
                {
                    // Only methods declared on the type itself that take exactly one Collision2D
                    // are patched; inherited or overloaded versions are not matched.
                    MethodInfo method = AccessTools.DeclaredMethod(
                        actionType,
                        eventMethod,
                        new[] { typeof(Collision2D) });
                    if (method != null)
                    {
                        yield return method;
                    }
                }
            }
        }

        /// <summary>
        /// Runs first so that later prefixes and the original never see a hero collision that has
        /// been filtered out.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(FsmStateAction __instance, Collision2D __0)
        {
            // Returning false skips the action only when all of these hold: the other collider is
            // the hero and the action's owner is a charmed source. Any null input lets the
            // original run.
            return __0 == null
                   || __instance == null
                   || __0.collider == null
                   || !WeaverNeedolinCharm.IsHeroObject(__0.collider.gameObject)
                   || !WeaverNeedolinCharm.IsCharmedSource(__instance.Owner);
        }
    }

    /// <summary>
    /// TrackTriggerObjects is not PlayMaker, but it is a physical collision gate
    /// as well. Ignore the hero only while the Needolin gate is on and this object
    /// is a charmed source; all other tracker owners retain the vanilla result.
    /// </summary>
    [HarmonyPatch(typeof(TrackTriggerObjects), nameof(TrackTriggerObjects.IsIgnored))]
    internal static class CharmedTrackTriggerHeroPatch
    {
        private static bool Prepare()
        {
            return WeaverFeatures.NeedolinCharm;
        }

        private static void Postfix(TrackTriggerObjects __instance, GameObject obj, ref bool __result)
        {
            // A result that is already ignored is left alone; the postfix can only add ignores,
            // never remove them.
            if (__result
                || __instance == null
                || obj == null
                || !WeaverNeedolinCharm.IsHeroObject(obj)
                || !WeaverNeedolinCharm.IsCharmedSource(__instance.gameObject))
            {
                return;
            }

            __result = true;
        }
    }

    /// <summary>
    /// LineOfSightDetector owns the hero query, so let the charm decide the
    /// answer only where it claims the detector. Neutral enemies keep vanilla
    /// results.
    /// </summary>
    [HarmonyPatch(typeof(LineOfSightDetector), nameof(LineOfSightDetector.CanSeeHero), MethodType.Getter)]
    internal static class CharmedLineOfSightTargetPatch
    {
        private static bool Prepare()
        {
            return WeaverFeatures.NeedolinCharm;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(LineOfSightDetector __instance, ref bool __result)
        {
            // When the charm does not claim this detector, the vanilla getter runs and decides the
            // answer.
            if (!WeaverNeedolinCharm.TryEvaluateLineOfSight(__instance, out bool result))
            {
                return true;
            }

            __result = result;
            // Skipping the original keeps the charm's answer from being overwritten by the vanilla
            // hero query.
            return false;
        }
    }

    /// <summary>
    /// CheckHeroPerformanceRegion stores its AffectedState as an FSM enum;
    /// storing the unaffected state for charmed owners preserves the normal state
    /// transition while refusing to retrigger hero battle music.
    /// </summary>
    [HarmonyPatch(typeof(CheckHeroPerformanceRegion), nameof(CheckHeroPerformanceRegion.OnEnter))]
    internal static class CharmedPerformanceRegionPatch
    {
        private static bool Prepare()
        {
            return WeaverFeatures.NeedolinCharm;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(CheckHeroPerformanceRegion __instance)
        {
            if (__instance == null || !WeaverNeedolinCharm.IsCharmedSource(__instance.Owner))
            {
                return true;
            }

            // StoreState can be null, so the None state is written only when a target variable
            // exists.
            if (__instance.StoreState != null)
            {
                __instance.StoreState.Value = HeroPerformanceRegion.AffectedState.None;
            }

            // Finish is still called so the FSM moves on normally, even though the region check is
            // skipped.
            __instance.Finish();
            return false;
        }
    }

    /// <summary>
    /// Own a real spawned object only for the active recruit FSM. Spawn actions
    /// the charm suppresses finish without spawning; all others run inside a
    /// spawn context that is always ended afterwards.
    /// </summary>
    [HarmonyPatch]
    internal static class NeedolinSpawnActionContextPatch
    {
        private static readonly string[] SpawnActionTypeNames =
        {
            "SpawnProjectile",
            "SpawnProjectileV2",
            "FlingObjectsFromGlobalPool",
            "FlingObjectsFromGlobalPoolTime",
            "FlingObjectsFromGlobalPoolV2",
            "FlingObjectsFromGlobalPoolV3",
            "FlingObjectsFromGlobalPoolVel",
            "FlingObjectsFromGlobalPoolVelTime",
            "SpawnObjectFromGlobalPool",
            "SpawnObjectFromGlobalPoolV2",
            "SpawnObjectFromGlobalPoolDelay",
            "SpawnObjectFromGlobalPoolOverTime",
            "SpawnObjectFromGlobalPoolOverTimeV2",
            "SpawnRandomObjects",
            "SpawnRandomObjectsV2",
            "SpawnRandomObjectsOverTime",
            "SpawnRandomObjectsOverTimeV2",
            "SpawnRandomObjectsVelocity",
            "SpawnRandomObjectsRadial",
            "SpawnRandomObjectsRadialRandom",
            "SpawnRandomObjectsRadialV2",
            "CreateObject",
            "CreateObjectV2",
            "CreateObjectsRandom"
        };

        private static bool Prepare()
        {
            return WeaverFeatures.NeedolinCharm;
        }

        internal static List<MethodBase> SpawnActionMethods()
        {
            var methods = new List<MethodBase>();
            // Type names that do not resolve in the loaded assembly are skipped silently.
            for (int actionIndex = 0; actionIndex < SpawnActionTypeNames.Length; actionIndex++)
            {
                Type actionType = AccessTools.TypeByName("HutongGames.PlayMaker.Actions." + SpawnActionTypeNames[actionIndex]);
                if (actionType == null)
                {
                    continue;
                }

                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(actionType))
                {
                    // Only parameterless OnEnter or OnUpdate overrides with a body are hooked,
                    // because those are the per-frame and entry points where spawning happens.
                    if ((method.Name != "OnEnter" && method.Name != "OnUpdate")
                        || method.IsAbstract
                        || method.GetParameters().Length != 0)
                    {
                        continue;
                    }

                    methods.Add(method);
                }
            }

            return methods;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return SpawnActionMethods();
        }

        private static bool Prefix(FsmStateAction __instance, ref WeaverNeedolinCharm.SpawnClaimContext __state)
        {
            // The state is cleared first so that the finalizer receives null whenever no context
            // was begun.
            __state = null;
            if (__instance == null)
            {
                return true;
            }

            if (WeaverNeedolinCharm.ShouldSuppressRecruitSpawn(__instance))
            {
                // A suppressed spawn finishes the action so the FSM still advances without
                // producing the object.
                __instance.Finish();
                return false;
            }

            __state = WeaverNeedolinCharm.BeginSpawnContext(__instance);
            return true;
        }

        private static Exception Finalizer(Exception __exception, WeaverNeedolinCharm.SpawnClaimContext __state)
        {
            // The finalizer runs even when the original throws, so a context opened in the prefix
            // is always ended; it is also called with null when no context was begun.
            WeaverNeedolinCharm.EndSpawnContext(__state);
            // The exception is returned unchanged, so errors still propagate after cleanup.
            return __exception;
        }
    }
}
