/*
 * Harmony patches that hook the game's PlayMaker actions, HeroController checks, tool projectiles
 * and damage components, and pass control to the mod's Weaver types. The thread needle patches act
 * only when WeaverThreadNeedle.Equipped is set and the action belongs to the same Fsm as
 * WeaverThreadNeedle.Skills. They change spacing, dash and projectile velocity, and cooldown
 * timestamps. The ThrowTool prefix decides between native and custom skill casts: it checks the
 * air spin lock and the heart grab, then tries the custom skills in a fixed order, and a skill
 * that starts takes the pending tool by clearing willThrowTool. A stack of FSM owners is kept
 * while spawn actions run, so objects from ObjectPool.Spawn can be linked to the FSM that made
 * them. DamageHero's recorded-damager reset is replaced with one that skips destroyed entries and
 * falls back to the native reset if it throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeaverCrestMod;

/// <summary>
/// The prefix sets MinSpacing to zero only in the skills FSM's "Random Blasts" state. The finalizer
/// puts it back, so the shared FsmFloat is changed only for the length of one OnEnter call.
/// </summary>
[HarmonyPatch(typeof(SpawnRandomObjectsRadialRandom), nameof(SpawnRandomObjectsRadialRandom.OnEnter))]
internal static class ThreadNeedleRuneSpacingPatch
{
    /// <summary>
    /// A null __state means nothing was changed. Harmony passes this value from the prefix to the
    /// finalizer.
    /// </summary>
    private static void Prefix(SpawnRandomObjectsRadialRandom __instance, out float? __state)
    {
        __state = null;
        if (!WeaverThreadNeedle.Equipped || WeaverThreadNeedle.Skills == null ||
            !ReferenceEquals(__instance.Fsm, WeaverThreadNeedle.Skills.Fsm) ||
            __instance.State.Name != "Random Blasts")
        {
            return;
        }

        // The original value is saved before zeroing. For example, 2.5 is stored here and written
        // back in the finalizer.
        __state = __instance.MinSpacing.Value;
        __instance.MinSpacing.Value = 0f;
    }

    /// <summary>
    /// The finalizer runs whether or not OnEnter threw. Returning __exception unchanged lets any
    /// original error carry on as before.
    /// </summary>
    private static Exception Finalizer(
        Exception __exception,
        SpawnRandomObjectsRadialRandom __instance,
        float? __state)
    {
        if (__state.HasValue)
        {
            __instance.MinSpacing.Value = __state.Value;
        }

        return __exception;
    }
}

[HarmonyPatch(typeof(SetVelocity2d), "DoSetVelocity")]
internal static class ThreadNeedleDashSpeedPatch
{
    private static void Postfix(SetVelocity2d __instance)
    {
        // This applies only to the velocity set by the skills FSM while it is in its "Silk Charge
        // Start" state.
        if (WeaverThreadNeedle.Skills == null ||
            !ReferenceEquals(__instance.Fsm, WeaverThreadNeedle.Skills.Fsm) ||
            __instance.State.Name != "Silk Charge Start" ||
            !WeaverThreadNeedle.Equipped)
        {
            return;
        }

        HeroController hero = HeroController.instance;
        // Only the hero's own Rigidbody2D is scaled. Any other object the action might target is
        // left alone.
        if (hero == null || __instance.Fsm.GetOwnerDefaultTarget(__instance.gameObject) != hero.gameObject)
        {
            return;
        }

        Rigidbody2D body = hero.GetComponent<Rigidbody2D>();
        if (body != null)
        {
            // This runs after the native action has set the velocity and divides it by
            // Active.Value. For example, Active 0.5 doubles the dash speed and Active 2 halves it.
            body.linearVelocity *= 1f / WeaverThreadNeedle.Active.Value;
        }
    }
}

/// <summary>
/// Two different action types share one postfix, and TargetMethods yields both target methods.
/// </summary>
[HarmonyPatch]
internal static class ThreadNeedleProjectileVelocityPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(SetVelocityAsAngle), "DoSetVelocity");
        yield return AccessTools.Method(typeof(DirectlyFlyTo), "DoFlyTo");
    }

    /// <summary>
    /// The parameter is typed as the common base FsmStateAction so one method can serve both
    /// patched actions.
    /// </summary>
    private static void Postfix(FsmStateAction __instance)
    {
        if (__instance.Owner == null)
        {
            return;
        }

        // The stamp can sit on the owner or on any ancestor. Only projectiles stamped with the
        // "Silk Boss Needle" skill are affected.
        WeaverThreadNeedleStamp source = __instance.Owner.GetComponentInParent<WeaverThreadNeedleStamp>();
        if (source == null || source.Skill != "Silk Boss Needle")
        {
            return;
        }

        // Only these two action types are patched, so any instance that is not SetVelocityAsAngle
        // must be DirectlyFlyTo.
        FsmOwnerDefault owner = __instance is SetVelocityAsAngle native
            ? native.gameObject
            : ((DirectlyFlyTo)__instance).gameObject;
        GameObject target = __instance.Fsm.GetOwnerDefaultTarget(owner);
        Rigidbody2D body = target != null ? target.GetComponent<Rigidbody2D>() : null;
        if (body != null)
        {
            // The velocity is scaled after every native velocity write. For example, a Rate of 1.5
            // makes the needle move 50% faster.
            body.linearVelocity *= source.Rate;
        }
    }
}

[HarmonyPatch(typeof(SetFsmFloat), "DoSetFsmFloat")]
internal static class ThreadNeedleRuneChildSpacingPatch
{
    /// <summary>
    /// Any FSM writing a variable named "Min Spread Distance" is checked. Only objects under a
    /// WeaverThreadNeedleStamp react, and SuppressSpacing runs after the native write.
    /// </summary>
    private static void Postfix(SetFsmFloat __instance)
    {
        if (__instance.variableName.Value != "Min Spread Distance")
        {
            return;
        }

        GameObject target = __instance.Fsm.GetOwnerDefaultTarget(__instance.gameObject);
        WeaverThreadNeedleStamp source = target != null
            ? target.GetComponentInParent<WeaverThreadNeedleStamp>()
            : null;
        if (source != null)
        {
            source.SuppressSpacing();
        }
    }
}

[HarmonyPatch(typeof(TimeLimitSetV2), "DoAction")]
internal static class ThreadNeedleRecoveryLimitPatch
{
    private static void Postfix(TimeLimitSetV2 __instance)
    {
        // If CanSet is set and false, the native action stored nothing, so it is skipped. A CanSet
        // of IsNone (unset) counts as allowed. The state must also map to a skill that Affected
        // accepts.
        if (!WeaverThreadNeedle.Equipped || WeaverThreadNeedle.Skills == null ||
            !ReferenceEquals(__instance.Fsm, WeaverThreadNeedle.Skills.Fsm) ||
            (!__instance.CanSet.IsNone && !__instance.CanSet.Value) ||
            !WeaverThreadNeedle.Affected(WeaverThreadNeedle.SkillForState(__instance.State.Name)))
        {
            return;
        }

        // "Silk Bomb" uses RuneRecovery and every other skill uses Recovery. For example, with
        // TimeDelay 4, scale 0.5 and Time.time 10, the stored ready time becomes 12 instead of 14.
        float scale = WeaverThreadNeedle.SkillForState(__instance.State.Name) == "Silk Bomb"
            ? WeaverThreadNeedle.RuneRecovery.Value
            : WeaverThreadNeedle.Recovery.Value;
        __instance.StoreValue.Value = Time.time + __instance.TimeDelay.Value * scale;
    }
}

/// <summary>
/// The patch is optional. Prepare looks up another plugin's IsEnabled method by type name, and
/// returning false makes Harmony skip this patch when that type is not loaded.
/// </summary>
[HarmonyPatch]
internal static class ThreadNeedleLegacyRunePatch
{
    /// <summary>
    /// The result is cached by Prepare and returned by TargetMethod; Harmony calls Prepare first.
    /// </summary>
    private static MethodBase target;

    private static bool Prepare()
    {
        Type plugin = AccessTools.TypeByName("RuneRageRework.Plugin");
        target = plugin != null ? AccessTools.Method(plugin, "IsEnabled") : null;
        return target != null;
    }

    private static MethodBase TargetMethod() => target;

    private static void Postfix(ref bool __result)
    {
        // This forces false while the needle is equipped or a spawn source is set. Otherwise it
        // keeps the other plugin's own answer.
        if (WeaverThreadNeedle.Equipped || WeaverThreadNeedle.SpawnSource != null)
        {
            __result = false;
        }
    }
}

/// <summary>
/// If the prefix returns false, the native ThrowTool is skipped. If it returns true, the native
/// method runs.
/// </summary>
[HarmonyPatch(typeof(HeroController), nameof(HeroController.ThrowTool), typeof(bool))]
internal static class HeroControllerSacredHeartThrowPatch
{
    /// <summary>
    /// These private HeroController members are reached by reflection. CanThrowSpecificTool is the
    /// three-argument overload, not the bool-only one patched further down.
    /// </summary>
    private static readonly FieldInfo WillThrowToolField =
        AccessTools.Field(typeof(HeroController), "willThrowTool");
    private static readonly FieldInfo CanThrowTimeField =
        AccessTools.Field(typeof(HeroController), "canThrowTime");
    private static readonly MethodInfo CanThrowSpecificTool =
        AccessTools.Method(typeof(HeroController), "CanThrowTool",
            new[] { typeof(ToolItem), typeof(AttackToolBinding), typeof(bool) });

    private static bool Prefix(HeroController __instance, bool isAutoThrow)
    {
        // While the air spin lock is active, the throw is refused and willThrowTool is left in
        // place.
        if (WeaverAirSpinActionLock.IsLocked(__instance))
        {
            return false;
        }

        WeaverCombat combat = WeaverCombat.For(__instance);
        // During a heart grab, the pending tool is cleared so it is not thrown later.
        if (combat != null && combat.IsHeartGrabActive())
        {
            WillThrowToolField.SetValue(__instance, null);
            return false;
        }

        ToolItem tool = WillThrowToolField.GetValue(__instance) as ToolItem;
        // When Weaver is equipped and the tool is a skill, this pre-check returns true early if
        // the native method would reject the throw. That happens with no binding, a cooldown still
        // running, or CanThrowTool returning false. The native method then handles the rejection
        // and no custom skill starts.
        if (tool != null &&
            tool.Type == ToolItemType.Skill &&
            WeaverCombat.IsWeaverEquipped())
        {
            AttackToolBinding? pendingBinding = ToolItemManager.GetAttackToolBinding(tool);
            if (!pendingBinding.HasValue ||
                (!isAutoThrow && Time.timeAsDouble < (double)CanThrowTimeField.GetValue(__instance)) ||
                !(bool)CanThrowSpecificTool.Invoke(__instance, new object[] { tool, pendingBinding.Value, false }))
            {
                return true;
            }
        }

        if (tool != null &&
            tool.Type == ToolItemType.Skill)
        {
            AttackToolBinding? binding = ToolItemManager.GetAttackToolBinding(tool);
            PlayerData data = PlayerData.instance;
            // The commit happens for any bound skill tool when silk is at least SilkSkillCost and
            // combat exists. It runs before the custom skills are tried, whichever one then
            // starts, and also when Weaver is not equipped.
            if (binding.HasValue && data != null && data.silk >= data.SilkSkillCost)
            {
                if (combat != null)
                {
                    combat.CommitWeaverTimeSkill();
                }
            }
        }

        // Custom skills are tried in a fixed order: Brutal Smash, Phantom Dive, Cross Slash, then
        // Cocoon. The first one that starts clears the pending tool and skips the native throw, so
        // changing the order changes which skill wins.
        if (WeaverBrutalSmashSkill.TryStart(__instance, tool, isAutoThrow))
        {
            WillThrowToolField.SetValue(__instance, null);
            return false;
        }

        if (WeaverPhantomDiveSkill.TryStart(__instance, tool, isAutoThrow))
        {
            WillThrowToolField.SetValue(__instance, null);
            return false;
        }
        if (WeaverCrossSlashSkill.TryStart(__instance, tool, isAutoThrow))
        {
            WillThrowToolField.SetValue(__instance, null);
            return false;
        }


        if (WeaverCocoonSkill.TryStart(__instance, tool, isAutoThrow))
        {
            WillThrowToolField.SetValue(__instance, null);
            return false;
        }

        // If no custom skill started, a Weaver skill cast is recorded before the native ThrowTool
        // runs, and the method then returns true.
        if (tool != null &&
            tool.Type == ToolItemType.Skill &&
            WeaverCombat.IsWeaverEquipped())
        {
            WeaverCombat.For(__instance).BeginNativeSilkCast(tool);
            // "Silk Skill" is used as the label when the tool has no name.
            WeaverSilkSkillCast.BeginSilkSkillCast(tool.name ?? "Silk Skill", tool);
        }

        return true;
    }
}

/// <summary>
/// Both Start and OnEnable attach. Start runs once per component and OnEnable runs on each enable,
/// so objects that are enabled again are covered too.
/// </summary>
[HarmonyPatch(typeof(DamageEnemies), "Start")]
internal static class SacredHeartDamageEnemiesStartPatch
{
    private static void Postfix(DamageEnemies __instance)
    {
        WeaverSacredHeart.TryAttachFromDamager(__instance);
    }
}

[HarmonyPatch(typeof(DamageEnemies), "OnEnable")]
internal static class SacredHeartDamageEnemiesOnEnablePatch
{
    private static void Postfix(DamageEnemies __instance)
    {
        WeaverSacredHeart.TryAttachFromDamager(__instance);
    }
}

[HarmonyPatch(typeof(ToolBoomerang), "FixedUpdate")]
internal static class SacredHeartCurveClawsFixedUpdatePatch
{
    /// <summary>
    /// This runs after the native boomerang physics step, so the component sees the position and
    /// velocity that step produced.
    /// </summary>
    private static void Postfix(ToolBoomerang __instance)
    {
        WeaverSacredHeartCurveClaws component =
            __instance.GetComponentInParent<WeaverSacredHeartCurveClaws>();
        if (component != null)
        {
            component.AfterNativeFixedUpdate();
        }
    }
}

[HarmonyPatch(typeof(ToolBoomerang), "OnCollisionEnter2D")]
internal static class SacredHeartCurveClawsCollisionPatch
{
    private static bool Prefix(ToolBoomerang __instance, Collision2D collision)
    {
        WeaverSacredHeartCurveClaws component =
            __instance.GetComponentInParent<WeaverSacredHeartCurveClaws>();
        // If the component reports that it handled a terrain hit, the native collision response is
        // skipped.
        return component == null || !component.HandleTerrainCollision(collision);
    }
}

[HarmonyPatch(typeof(ToolRing), "OnCollisionEnter2D")]
internal static class SacredHeartToolRingCollisionPatch
{
    /// <summary>
    /// __state is an opaque object that Harmony carries from BeforeNativeTerrainBounce to
    /// AfterNativeTerrainBounce around the native bounce.
    /// </summary>
    private static void Prefix(ToolRing __instance, out object __state)
    {
        __state = null;
        WeaverSacredHeartShakraRing component =
            __instance.GetComponentInParent<WeaverSacredHeartShakraRing>();
        if (component != null)
        {
            __state = component.BeforeNativeTerrainBounce();
        }
    }

    private static void Postfix(ToolRing __instance, object __state)
    {
        WeaverSacredHeartShakraRing component =
            __instance.GetComponentInParent<WeaverSacredHeartShakraRing>();
        if (component != null)
        {
            component.AfterNativeTerrainBounce(__state);
        }
    }
}

[HarmonyPatch(typeof(ToolRing), "OnDamagedEnemy")]
internal static class SacredHeartToolRingDamagedEnemyPatch
{
    private static void Prefix(ToolRing __instance)
    {
        WeaverSacredHeartShakraRing component =
            __instance.GetComponentInParent<WeaverSacredHeartShakraRing>();
        if (component != null)
        {
            component.BeforeNativeEnemyBounce();
        }
    }

    /// <summary>
    /// The enemy parameter receives the native OnDamagedEnemy argument and is passed to the
    /// component after the native bounce logic.
    /// </summary>
    private static void Postfix(ToolRing __instance, GameObject enemy)
    {
        WeaverSacredHeartShakraRing component =
            __instance.GetComponentInParent<WeaverSacredHeartShakraRing>();
        if (component != null)
        {
            component.AfterNativeEnemyBounce(enemy);
        }
    }
}

[HarmonyPatch(typeof(PlayMakerFSM), "OnEnable")]
internal static class SacredHeartLightningFsmPatch
{
    /// <summary>
    /// Every PlayMakerFSM is offered to TryAttachLightningFsm each time it is enabled.
    /// </summary>
    private static void Postfix(PlayMakerFSM __instance)
    {
        WeaverSacredHeart.TryAttachLightningFsm(__instance);
    }
}

[HarmonyPatch(typeof(SilkSnare), "OnEnable")]
internal static class SacredHeartSilkSnarePatch
{
    private static void Postfix(SilkSnare __instance)
    {
        WeaverSacredHeart.TryAttachSilkSnare(__instance);
    }
}

[HarmonyPatch(typeof(HeroWaterController), "EnterWaterRegion")]
internal static class WaterEntryPatch
{
    /// <summary>
    /// This runs as a prefix, so Weaver moves end before the native water-entry logic runs.
    /// </summary>
    private static void Prefix()
    {
        HeroController hero = HeroController.instance;
        WeaverCombat combat = hero != null ? WeaverCombat.For(hero) : null;
        if (combat != null)
        {
            combat.EndWeaverMovesForWater();
        }
    }
}


/// <summary>
/// This check is shared by the ThrowTool prefix and the Can* postfixes below. It is false when the
/// hero has no WeaverCombat.
/// </summary>
internal static class WeaverAirSpinActionLock
{
    internal static bool IsLocked(HeroController hero)
    {
        WeaverCombat combat = WeaverCombat.For(hero);
        return combat != null && combat.IsAirSpinLockingActions();
    }
}

[HarmonyPatch(typeof(HeroController), "CanCast")]
internal static class HeroControllerAirSpinCanCastPatch
{
    /// <summary>
    /// These postfixes can only turn an allowed action into a refused one. They never allow an
    /// action the game refused.
    /// </summary>
    private static void Postfix(HeroController __instance, ref bool __result)
    {
        if (__result && WeaverAirSpinActionLock.IsLocked(__instance))
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(HeroController), "CanDoSpecial")]
internal static class HeroControllerAirSpinCanDoSpecialPatch
{
    private static void Postfix(HeroController __instance, ref bool __result)
    {
        if (__result && WeaverAirSpinActionLock.IsLocked(__instance))
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(HeroController), "CanNailArt")]
internal static class HeroControllerAirSpinCanNailArtPatch
{
    private static void Postfix(HeroController __instance, ref bool __result)
    {
        if (__result && WeaverAirSpinActionLock.IsLocked(__instance))
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(HeroController), "CanNailCharge")]
internal static class HeroControllerAirSpinCanNailChargePatch
{
    private static void Postfix(HeroController __instance, ref bool __result)
    {
        if (__result && WeaverAirSpinActionLock.IsLocked(__instance))
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(HeroController), "CanTryHarpoonDash")]
internal static class HeroControllerAirSpinCanHarpoonPatch
{
    private static void Postfix(HeroController __instance, ref bool __result)
    {
        if (__result && WeaverAirSpinActionLock.IsLocked(__instance))
        {
            __result = false;
        }
    }
}

/// <summary>
/// This targets the CanThrowTool(bool) overload, which is separate from the three-argument overload
/// called by reflection above.
/// </summary>
[HarmonyPatch(typeof(HeroController), "CanThrowTool", typeof(bool))]
internal static class HeroControllerAirSpinCanThrowToolPatch
{
    private static void Postfix(HeroController __instance, ref bool __result)
    {
        if (__result && WeaverAirSpinActionLock.IsLocked(__instance))
        {
            __result = false;
        }
    }
}

/// <summary>
/// Records which FSM game object is running a spawn action, so objects spawned during it can be
/// credited to that owner.
/// </summary>
[HarmonyPatch]
internal static class WeaverAttackSpawnOwnerPatch
{
    /// <summary>
    /// The stack handles nested spawn actions, with the innermost owner on top.
    /// </summary>
    private static readonly Stack<GameObject> Owners = new Stack<GameObject>();

    private static IEnumerable<MethodBase> TargetMethods()
    {
        // DeclaredMethod finds only methods declared on that exact type. Pairs that return null
        // are skipped, so not every type and name pair is patched.
        foreach (Type action in new[]
        {
            typeof(CreateObject),
            typeof(SpawnObjectFromGlobalPool),
            typeof(SpawnObjectFromGlobalPoolV2),
            typeof(SpawnObjectFromGlobalPoolDelay),
            typeof(SpawnObjectFromGlobalPoolOverTime),
            typeof(SpawnObjectFromGlobalPoolOverTimeV2)
        })
        {
            foreach (string name in new[] { "OnEnter", "OnUpdate" })
            {
                MethodInfo method = AccessTools.DeclaredMethod(action, name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }
    }

    private static void Prefix(FsmStateAction __instance, out int __state)
    {
        // __state records the depth before the push. The Postfix and Finalizer both pop back to
        // this depth. When both run, the second Restore finds nothing left to pop.
        __state = Owners.Count;
        // The FSM component's game object is used when there is one; otherwise the action's Owner
        // is used.
        GameObject owner = __instance.Fsm.FsmComponent != null
            ? __instance.Fsm.FsmComponent.gameObject
            : __instance.Owner;
        Owners.Push(owner);
    }

    private static void Postfix(int __state)
    {
        Restore(__state);
    }

    private static void Finalizer(int __state)
    {
        Restore(__state);
    }

    private static void Restore(int count)
    {
        while (Owners.Count > count)
        {
            Owners.Pop();
        }
    }

    internal static void Register(GameObject spawned)
    {
        // Spawns that happen outside any patched action see an empty stack and are not registered.
        if (Owners.Count > 0)
        {
            WeaverAttackSourceRegistry.Register(Owners.Peek(), spawned);
        }
    }
}

/// <summary>
/// This targets the five-parameter Spawn overload and passes its result to the owner recorded at
/// the top of the stack.
/// </summary>
[HarmonyPatch(typeof(ObjectPool), nameof(ObjectPool.Spawn),
    typeof(GameObject), typeof(Transform), typeof(Vector3), typeof(Quaternion), typeof(bool))]
internal static class WeaverAttackPoolOwnerPatch
{
    private static void Postfix(GameObject __result)
    {
        WeaverAttackSpawnOwnerPatch.Register(__result);
    }
}


[HarmonyPatch(typeof(TransitionPoint), "TryDoTransition")]
internal static class WeaverBackstepTransitionPatch
{
    private static void Prefix(TransitionPoint __instance, Collider2D heroCollider)
    {
        HeroController hero = HeroController.instance;
        // Door transitions and colliders that do not belong to the current hero are ignored.
        if (hero == null || heroCollider == null || __instance.isADoor ||
            heroCollider.GetComponentInParent<HeroController>() != hero)
        {
            return;
        }

        if (WeaverCombat.For(hero) != null)
        {
            WeaverCombat.For(hero).PrepareBackstepSceneGate();
        }
    }
}

internal static class WeaverContactDamageMute
{
    /// <summary>
    /// toggledDamagedHeroes is a static field on DamageHero, read by passing null as the instance.
    /// </summary>
    private static readonly FieldInfo ToggledDamagedHeroesField =
        AccessTools.Field(typeof(DamageHero), "toggledDamagedHeroes");

    internal static HashSet<DamageHero> GetRecordedDamagers()
    {
        if (ToggledDamagedHeroesField == null)
        {
            return null;
        }

        return ToggledDamagedHeroesField.GetValue(null) as HashSet<DamageHero>;
    }

    /// <summary>
    /// The damager is also removed from the game's recorded set, so the reset below does not set
    /// enabled back to true.
    /// </summary>
    internal static void SetEnabled(DamageHero damager, bool enabled)
    {
        if (damager == null)
        {
            return;
        }

        damager.enabled = enabled;
        HashSet<DamageHero> recorded = GetRecordedDamagers();
        if (recorded != null)
        {
            recorded.Remove(damager);
        }
    }
}

[HarmonyPatch(typeof(DamageHero), "ResetRecordedDamagers")]
internal static class DamageHeroResetRecordedDamagersPatch
{
    /// <summary>
    /// Only the first re-enable failure is logged as a warning, to keep the log from filling up.
    /// </summary>
    private static bool loggedFailure;

    private static bool Prefix()
    {
        try
        {
            // Returning false skips the native ResetRecordedDamagers; returning true runs it.
            return RunSafeReset();
        }
        catch (Exception exception)
        {
            // The replacement is only a hardening layer over native behavior.
            // If it fails for any reason, the game's own reset remains intact.
            WeaverCrestPlugin.ModLog.LogError($"Safe DamageHero reset failed; deferring to the native one: {exception}");
            return true;
        }
    }

    private static bool RunSafeReset()
    {
        HashSet<DamageHero> recordedDamagers = WeaverContactDamageMute.GetRecordedDamagers();
        if (recordedDamagers == null)
        {
            // If the field cannot be read or does not hold a HashSet, the native reset runs
            // instead.
            return true;
        }

        int rejected = 0;
        foreach (DamageHero damager in recordedDamagers)
        {
            // Unity's overloaded == makes destroyed components compare equal to null, so they are
            // counted and skipped.
            if (damager == null)
            {
                rejected++;
                continue;
            }

            try
            {
                damager.enabled = true;
            }
            catch (Exception exception)
            {
                rejected++;
                if (!loggedFailure)
                {
                    loggedFailure = true;
                    WeaverCrestPlugin.ModLog.LogWarning("Could not re-enable a recorded DamageHero: " + exception.Message);
                }
            }
        }

        // Every entry is cleared once the pass is done, including rejected ones, so they are never
        // visited again.
        recordedDamagers.Clear();
        if (rejected > 0)
        {
            WeaverCrestPlugin.ModLog.LogInfo($"Dropped {rejected} destroyed DamageHero entries from the game's recorded-damager reset.");
        }

        return false;
    }
}

[HarmonyPatch(typeof(CallMethodProper), nameof(CallMethodProper.OnEnter))]
internal static class WeaverCounterGrabQueryPatch
{
    /// <summary>
    /// Before a grab-check method called on the hero's object runs, the FSM owner is passed to
    /// WeaverCounterGuardGate.
    /// </summary>
    private static void Prefix(CallMethodProper __instance)
    {
        string method = __instance.methodName != null ? __instance.methodName.Value : null;
        if (method != "CanBeGrabbed" && method != "CanBeBarnacleGrabbed")
        {
            return;
        }

        GameObject target = __instance.Fsm.GetOwnerDefaultTarget(__instance.gameObject);
        if (target == null || target.GetComponentInParent<HeroController>() == null)
        {
            return;
        }

        // The value Blocks returns is not used here.
        WeaverCounterGuardGate.Blocks(__instance.Owner);
    }
}

[HarmonyPatch(typeof(CreateObject), nameof(CreateObject.OnEnter))]
internal static class WeaverNativeAttackSpawnSourcePatch
{
    /// <summary>
    /// CreateObject's stored result is registered against its owner as well, in addition to the
    /// stack-based spawn owner patch that also hooks CreateObject.OnEnter.
    /// </summary>
    private static void Postfix(CreateObject __instance)
    {
        // This runs only when the action has a storeObject variable; its Value is passed as it is.
        if (__instance.storeObject != null)
        {
            WeaverAttackSourceRegistry.Register(__instance.Owner, __instance.storeObject.Value);
        }
    }
}
