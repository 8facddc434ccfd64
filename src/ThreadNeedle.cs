/*
 * Keeps Weaver skill objects tied to the Thread Needle while another mod adjusts spawned objects.
 * On its first pass through that mod's TryAdjustSpawnedObject, a Bomb Blast gets a
 * ThreadNeedleLegacyBaseline that snapshots its tuning values, and the snapshot is written back
 * while the needle applies. ThreadNeedleSpawnScopePatch sets the static
 * WeaverThreadNeedle.SpawnSkill and SpawnSource for the length of a spawn action's OnEnter.
 * ThreadNeedlePoolPatch reads them in that window to stamp pooled results, and HealthManager.Hit
 * later scales damage from the stamp it finds. Other patches forward silk payment, hero updates,
 * animation and Wait timing, and skill-FSM physics steps to WeaverThreadNeedle and WeaverCombat.
 */
namespace WeaverCrestMod;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

/// <summary>
/// Snapshot of a spawned Bomb Blast object's particle, animation, damage, spacing and FSM timing
/// values, taken before Rune Rage Rework adjusts it, so the original values can be put back.
/// </summary>
internal sealed class ThreadNeedleLegacyBaseline : MonoBehaviour
{
    /// <summary>
    /// Keys are Unity components, so an entry whose component has since been destroyed compares
    /// equal to null and Restore skips it.
    /// </summary>
    private readonly Dictionary<ParticleSystem, Particles> particles = new Dictionary<ParticleSystem, Particles>();
    private readonly Dictionary<Animator, float> animators = new Dictionary<Animator, float>();
    private readonly Dictionary<tk2dSpriteAnimator, float> sprites = new Dictionary<tk2dSpriteAnimator, float>();
    /// <summary>
    /// Keyed by FsmFloat instance. Restore writes these back only when the other mod's Scaled set
    /// still holds the same instance.
    /// </summary>
    private readonly Dictionary<FsmFloat, float> timings = new Dictionary<FsmFloat, float>();
    private readonly Dictionary<DamageEnemies, float> damage = new Dictionary<DamageEnemies, float>();
    private readonly Dictionary<DamageEnemies, int> damageBase = new Dictionary<DamageEnemies, int>();
    private readonly Dictionary<FsmFloat, float> spacing = new Dictionary<FsmFloat, float>();

    /// <summary>
    /// Walks inactive children too, because of the true argument. A second call would overwrite the
    /// snapshot with whatever values are current then, which is why the patch calls it only when it
    /// adds the component.
    /// </summary>
    internal void Capture()
    {
        foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = system.main;
            particles[system] = new Particles
            {
                Delay = main.startDelay,
                Lifetime = main.startLifetime,
                Duration = main.duration,
                Speed = main.simulationSpeed,
            };
        }

        foreach (Animator animator in GetComponentsInChildren<Animator>(true))
        {
            animators[animator] = animator.speed;
        }

        foreach (tk2dSpriteAnimator sprite in GetComponentsInChildren<tk2dSpriteAnimator>(true))
        {
            sprites[sprite] = sprite.ClipFps;
        }

        foreach (DamageEnemies damager in GetComponentsInChildren<DamageEnemies>(true))
        {
            damage[damager] = damager.DamageMultiplier;
            damageBase[damager] = damager.damageDealt;
        }

        foreach (PlayMakerFSM fsm in GetComponentsInChildren<PlayMakerFSM>(true))
        {
            FsmFloat spread = fsm.FsmVariables.FindFsmFloat("Min Spread Distance");
            if (spread != null)
            {
                spacing[spread] = spread.Value;
            }

            foreach (FsmState state in fsm.FsmStates)
            {
                foreach (FsmStateAction action in state.Actions)
                {
                    // Reads every public and private instance field of each action. A float field
                    // is kept when its lowercased name contains delay, time, duration or wait; for
                    // example "fadeDuration" becomes "fadeduration" and matches.
                    foreach (FieldInfo field in action.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        string fieldName = field.Name.ToLowerInvariant();
                        if (field.FieldType != typeof(FsmFloat))
                        {
                            continue;
                        }

                        if (!fieldName.Contains("delay") && !fieldName.Contains("time") &&
                            !fieldName.Contains("duration") && !fieldName.Contains("wait"))
                        {
                            continue;
                        }

                        FsmFloat timing = field.GetValue(action) as FsmFloat;
                        // None-valued FsmFloats hold no usable value, so they are left out and
                        // never restored.
                        if (timing != null && !timing.IsNone)
                        {
                            timings[timing] = timing.Value;
                        }
                    }
                }
            }
        }
    }

    internal void Restore()
    {
        foreach (KeyValuePair<ParticleSystem, Particles> entry in particles)
        {
            if (entry.Key == null)
            {
                continue;
            }

            ParticleSystem.MainModule main = entry.Key.main;
            bool wasPlaying = entry.Key.isPlaying;
            // The 0.0001 tolerance keeps float noise from forcing a restart. Unity does not allow
            // a playing system's duration to be changed, so the system is stopped and cleared
            // first and played again afterwards only if it had been playing.
            bool durationChanged = Mathf.Abs(main.duration - entry.Value.Duration) > 0.0001f;
            if (durationChanged)
            {
                entry.Key.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            main.startDelay = entry.Value.Delay;
            main.startLifetime = entry.Value.Lifetime;
            main.simulationSpeed = entry.Value.Speed;
            if (durationChanged)
            {
                main.duration = entry.Value.Duration;
                if (wasPlaying)
                {
                    entry.Key.Play(false);
                }
            }
        }

        foreach (KeyValuePair<Animator, float> entry in animators)
        {
            if (entry.Key != null)
            {
                entry.Key.speed = entry.Value;
            }
        }

        foreach (KeyValuePair<tk2dSpriteAnimator, float> entry in sprites)
        {
            if (entry.Key != null)
            {
                entry.Key.ClipFps = entry.Value;
            }
        }

        foreach (KeyValuePair<DamageEnemies, float> entry in damage)
        {
            if (entry.Key != null)
            {
                entry.Key.DamageMultiplier = entry.Value;
            }
        }

        foreach (KeyValuePair<DamageEnemies, int> entry in damageBase)
        {
            if (entry.Key != null)
            {
                entry.Key.damageDealt = entry.Value;
            }
        }

        // No null check here: FsmFloat is a plain object rather than a UnityEngine.Object, so it
        // cannot become destroyed-null.
        foreach (KeyValuePair<FsmFloat, float> entry in spacing)
        {
            entry.Key.Value = entry.Value;
        }

        // If the other mod's set could not be read, Scaled is null and no timings are restored.
        // Otherwise only floats that set still lists get their values back, and each one is
        // removed from the set as it is restored, so one mark yields at most one restore.
        HashSet<object> scaled = ThreadNeedleLegacyBaselinePatch.Scaled;
        if (scaled != null)
        {
            foreach (KeyValuePair<FsmFloat, float> entry in timings)
            {
                if (scaled.Remove(entry.Key))
                {
                    entry.Key.Value = entry.Value;
                }
            }
        }
    }

    private struct Particles
    {
        internal ParticleSystem.MinMaxCurve Delay;
        internal ParticleSystem.MinMaxCurve Lifetime;
        internal float Duration;
        internal float Speed;
    }
}

/// <summary>
/// Runs before Rune Rage Rework adjusts a spawned object. Bomb Blast objects get their baseline
/// captured once, and it is restored while the needle is equipped or a stamped source spawns them.
/// </summary>
[HarmonyPatch]
internal static class ThreadNeedleLegacyBaselinePatch
{
    /// <summary>
    /// Resolved in Prepare. When the other mod's plugin type or method is not found, Prepare
    /// returns false and Harmony skips this patch.
    /// </summary>
    private static MethodBase target;
    internal static HashSet<object> Scaled;

    private static bool Prepare()
    {
        Type pluginType = AccessTools.TypeByName("RuneRageRework.Plugin");
        target = pluginType != null ? AccessTools.Method(pluginType, "TryAdjustSpawnedObject") : null;
        FieldInfo scaledField = pluginType != null ? AccessTools.Field(pluginType, "scaledFsmFloatVariables") : null;
        // The cast yields null if the field holds a different collection type. Restore then leaves
        // all timing values as they are.
        Scaled = scaledField != null ? scaledField.GetValue(null) as HashSet<object> : null;
        return target != null;
    }

    private static MethodBase TargetMethod()
    {
        return target;
    }

    /// <summary>
    /// Harmony binds this argument by name, so it must match the target method's parameter name.
    /// </summary>
    private static void Prefix(GameObject spawned)
    {
        // An ordinal prefix match, so names such as "Weaver Bomb Blast Cluster(Clone)" pass as
        // well.
        if (spawned == null || !spawned.name.StartsWith("Weaver Bomb Blast", StringComparison.Ordinal))
        {
            return;
        }

        // A pooled object keeps its component when it is reused, so every later spawn of it
        // restores to the snapshot taken the first time.
        ThreadNeedleLegacyBaseline baseline = spawned.GetComponent<ThreadNeedleLegacyBaseline>();
        if (baseline == null)
        {
            baseline = spawned.AddComponent<ThreadNeedleLegacyBaseline>();
            baseline.Capture();
        }

        // Runs before the other mod's adjustment, so on each qualifying spawn that mod starts
        // again from the captured values.
        if (WeaverThreadNeedle.Equipped || WeaverThreadNeedle.SpawnSource != null)
        {
            baseline.Restore();
        }
    }
}

[HarmonyPatch(typeof(TakeSilk), nameof(TakeSilk.OnEnter))]
internal static class ThreadNeedlePaidCastPatch
{
    private static void Prefix(TakeSilk __instance)
    {
        WeaverThreadNeedle.PaidCast(__instance);
    }
}

[HarmonyPatch(typeof(HeroController), "Update")]
internal static class ThreadNeedleLifecyclePatch
{
    private static void Prefix()
    {
        WeaverThreadNeedle.Tick();
    }
}

/// <summary>
/// Each sprite animator step runs at the mod's native cast rate and then at the needle's rate for
/// that animator.
/// </summary>
[HarmonyPatch(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.UpdateAnimation))]
internal static class ThreadNeedleAnimationRatePatch
{
    private static void Prefix(tk2dSpriteAnimator __instance, ref float deltaTime)
    {
        WeaverCombat.ScaleNativeSkillAnimation(__instance, ref deltaTime);
        // The two scales multiply. For example, if native scaling leaves 0.016 and the needle rate
        // is 1.5, the animator steps 0.024.
        deltaTime *= WeaverThreadNeedle.AnimationRate(__instance);
    }
}

/// <summary>
/// The stock Wait action times its state with SkillActionDelta instead of Time.deltaTime, so the
/// hero's skill states run at the mod's native cast rate and the needle's rate.
/// </summary>
[HarmonyPatch(typeof(Wait), nameof(Wait.OnUpdate))]
internal static class ThreadNeedleActionRatePatch
{
    /// <summary>
    /// Each call to the Time.deltaTime getter is replaced by loading the Wait instance and calling
    /// SkillActionDelta with it, so the stack still ends with one float.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo deltaTime = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(deltaTime))
            {
                // MoveLabelsFrom moves any branch target that pointed at the removed call onto the
                // new first instruction.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                yield return CodeInstruction.Call(typeof(WeaverCombat), nameof(WeaverCombat.SkillActionDelta));
                continue;
            }

            yield return instruction;
        }
    }
}

/// <summary>
/// The hero's skill machine takes its physics step inside the hero's logic frame during a Weaver
/// Time cast; the frame is left even when the step throws.
/// </summary>
[HarmonyPatch(typeof(Fsm), nameof(Fsm.FixedUpdate))]
internal static class ThreadNeedleSkillPhysicsPatch
{
    /// <summary>
    /// A null state means no hero logic frame was entered, and the finalizer then leaves nothing to
    /// exit.
    /// </summary>
    private static void Prefix(Fsm __instance, out WeaverCombat __state)
    {
        __state = WeaverCombat.EnterNativeSkillPhysics(__instance);
    }

    /// <summary>
    /// Harmony runs finalizers even after an exception. Returning the exception unchanged lets it
    /// propagate, with the frame already left.
    /// </summary>
    private static Exception Finalizer(Exception __exception, WeaverCombat __state)
    {
        if (__state != null)
        {
            __state.ExitHeroLogicFrame();
        }

        return __exception;
    }
}

/// <summary>
/// Skill marking happens when each enemy damager reaches OnEnable.
/// </summary>
[HarmonyPatch(typeof(DamageEnemies), "OnEnable")]
internal static class ThreadNeedleDamagerPatch
{
    private static void Postfix(DamageEnemies __instance)
    {
        WeaverThreadNeedle.StampDamager(__instance);
    }
}

/// <summary>
/// A hit whose source carries a WeaverThreadNeedleStamp has its multiplier scaled by that
/// stamp's damage.
/// </summary>
[HarmonyPatch(typeof(HealthManager), nameof(HealthManager.Hit))]
internal static class ThreadNeedleDamagePatch
{
    private static void Prefix(ref HitInstance hitInstance)
    {
        if (hitInstance.Source == null)
        {
            return;
        }

        // Searches the hit source and its ancestors. For example, a stamp with Damage 1.25 turns a
        // multiplier of 1 into 1.25.
        WeaverThreadNeedleStamp stamp = hitInstance.Source.GetComponentInParent<WeaverThreadNeedleStamp>();
        if (stamp != null)
        {
            hitInstance.Multiplier *= stamp.Damage;
        }
    }
}

/// <summary>
/// Sets the current spawn skill and source around SpawnObjectFromGlobalPool and
/// SpawnRandomObjectsRadialRandom, restoring the previous scope afterwards.
/// </summary>
[HarmonyPatch]
internal static class ThreadNeedleSpawnScopePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(SpawnObjectFromGlobalPool), nameof(SpawnObjectFromGlobalPool.OnEnter));
        yield return AccessTools.Method(typeof(SpawnRandomObjectsRadialRandom), nameof(SpawnRandomObjectsRadialRandom.OnEnter));
    }

    /// <summary>
    /// The previous scope is saved before it is overwritten, so a spawn action that runs while
    /// another is in progress gets the outer values back.
    /// </summary>
    private static void Prefix(FsmStateAction __instance, out Scope __state)
    {
        __state = new Scope
        {
            Skill = WeaverThreadNeedle.SpawnSkill,
            Source = WeaverThreadNeedle.SpawnSource,
        };
        WeaverThreadNeedle.SpawnSkill = null;
        // With no stamped owner the scope carries no source and, unless the skills FSM check below
        // applies, no skill.
        WeaverThreadNeedle.SpawnSource = __instance.Owner != null ? __instance.Owner.GetComponentInParent<WeaverThreadNeedleStamp>() : null;
        if (WeaverThreadNeedle.SpawnSource != null)
        {
            WeaverThreadNeedle.SpawnSkill = WeaverThreadNeedle.SpawnSource.Skill;
        }

        PlayMakerFSM weaverSkills = WeaverThreadNeedle.Skills;
        // An action that belongs to the hero's skills FSM takes its skill from the current state's
        // name, replacing any skill taken from a stamp.
        if (weaverSkills != null && __instance.Fsm == weaverSkills.Fsm)
        {
            WeaverThreadNeedle.SpawnSkill = WeaverThreadNeedle.SkillForState(__instance.State.Name);
        }
    }

    private static Exception Finalizer(Exception __exception, Scope __state)
    {
        // Runs even when OnEnter throws, so a failed spawn does not leave its skill and source set
        // for unrelated spawns.
        WeaverThreadNeedle.SpawnSkill = __state.Skill;
        WeaverThreadNeedle.SpawnSource = __state.Source;
        return __exception;
    }

    internal struct Scope
    {
        internal string Skill;
        internal WeaverThreadNeedleStamp Source;
    }
}

/// <summary>
/// Runs after Rune Rage Rework's patch on the returned instance and stamps objects spawned
/// inside a skill scope.
/// </summary>
[HarmonyPatch]
internal static class ThreadNeedlePoolPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Takes every public static Spawn overload on ObjectPoolExtensions that returns a
        // GameObject and whose first parameter is a GameObject.
        foreach (MethodInfo method in typeof(ObjectPoolExtensions).GetMethods(BindingFlags.Static | BindingFlags.Public))
        {
            if (method.Name == nameof(ObjectPool.Spawn) && method.ReturnType == typeof(GameObject)
                && method.GetParameters().Length > 0 && method.GetParameters()[0].ParameterType == typeof(GameObject))
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// Orders this postfix after any patch registered under that Harmony ID on the same method.
    /// </summary>
    [HarmonyAfter("codex.silksong.runeragerework")]
    private static void Postfix(GameObject __result)
    {
        // SpawnSkill is set only inside ThreadNeedleSpawnScopePatch's window, so spawns outside
        // those two actions are not stamped here.
        string skill = WeaverThreadNeedle.SpawnSkill;
        if (__result == null || skill == null)
        {
            return;
        }

        // Results are stamped only when they carry a damager, including on inactive children, or
        // when they are bomb clusters identified by name.
        if (__result.GetComponentInChildren<DamageEnemies>(true) != null ||
            __result.name.StartsWith("Weaver Bomb Blast Cluster", StringComparison.Ordinal))
        {
            WeaverThreadNeedle.Stamp(__result, skill);
        }
    }
}
