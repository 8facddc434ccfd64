using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace WeaverCrestMod
{
    /// <summary>
    /// Normal hero-targeting FSM actions store their answer during OnEnter.
    /// Retarget only where the charm claims this GetHero action; if retargeting
    /// fails, the error is logged and the vanilla action runs.
    /// </summary>
    [HarmonyPatch(typeof(GetHero), nameof(GetHero.OnEnter))]
    internal static class CharmedGetHeroTargetPatch
    {
        private static bool Prepare()
        {
            return WeaverFeatures.NeedolinCharm;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(GetHero __instance)
        {
            try
            {
                // Returning false skips the vanilla GetHero only when retargeting succeeds.
                return !WeaverNeedolinCharm.TryRetargetGetHero(__instance);
            }
            catch (System.Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogError("Needolin GetHero retarget failed: " + exception);
                return true;
            }
        }
    }

    /// <summary>
    /// Record every pooled spawn and let the charm claim the freshly spawned
    /// object together with its prefab, including an associated projectile.
    /// </summary>
    [HarmonyPatch(typeof(ObjectPool), nameof(ObjectPool.Spawn), typeof(UnityEngine.GameObject), typeof(UnityEngine.Transform), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion), typeof(bool))]
    internal static class NeedolinExactPooledProjectilePatch
    {
        private static bool Prepare()
        {
            return WeaverFeatures.NeedolinCharm;
        }

        private static void Postfix(UnityEngine.GameObject prefab, UnityEngine.GameObject __result)
        {
            // Every pooled spawn is recorded first, before the charm decides whether to claim it.
            WeaverRecruitmentPerformance.RecordObjectPoolSpawn(__result);
            WeaverNeedolinCharm.ClaimSpawnedObject(__result, prefab);
            // The projectile claim runs after the object and prefab claim, on the same instance.
            WeaverNeedolinCharm.TryClaimProjectileAtSpawn(__result);
        }
    }

    /// <summary>
    /// Prepare a pooled object immediately before recycle, while this exact
    /// pooled object is still identifiable.
    /// </summary>
    [HarmonyPatch(typeof(ObjectPool), "RecycleProcess")]
    internal static class NeedolinPooledObjectRecyclePatch
    {
        private static bool Prepare()
        {
            return WeaverFeatures.NeedolinCharm;
        }

        /// <summary>
        /// Runs first so the object is prepared before any other recycle logic resets or reuses it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(UnityEngine.GameObject obj)
        {
            WeaverNeedolinCharm.PrepareObjectForRecycle(obj);
        }
    }

    /// <summary>
    /// Records each enemy activation; pooled enemies raise OnEnable again each time they are
    /// reused.
    /// </summary>
    [HarmonyPatch(typeof(HealthManager), "OnEnable")]
    internal static class NeedolinEnemyActivationGenerationPatch
    {
        private static bool Prepare()
        {
            return WeaverFeatures.NeedolinCharm;
        }

        private static void Postfix(HealthManager __instance)
        {
            WeaverRecruitmentPerformance.RecordEnemyActivation(__instance);
        }
    }
}
