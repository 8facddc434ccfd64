/*
 * Harmony patches that route the hero's per-frame loops, control loss, damage, parry, contact and
 * dash entry points through the per-hero WeaverCombat object returned by WeaverCombat.For and a
 * set of static registries. A prefix that returns false skips the native method, so the order of
 * checks inside each prefix decides which absorber claims an event first. Update and FixedUpdate
 * are each bracketed by EnterHeroLogicFrame in the prefix and ExitHeroLogicFrame in the postfix.
 * The TakeDamage and DoSpecialDamage patches create a WeaverTakeDamageState in the prefix and hand
 * it to their postfix and finalizer, which end any Mask Shard settlement the prefix began.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod;

/// Per-call damage settlement state shared between a damage prefix and its
/// postfix and finalizer.
internal sealed class WeaverTakeDamageState
{
    /// <summary>
    /// Set only after WeaverDamageSettlement.Begin has run, so closing is a no-op for hits that
    /// were vetoed or never planned.
    /// </summary>
    internal bool SettlementOpen;
    /// <summary>
    /// The postfix and the finalizer both call CloseSettlement on a normal return, so this flag
    /// keeps WeaverDamageSettlement.End to a single call per Begin.
    /// </summary>
    internal bool Ended;
}

/// Normal slash choreography state.
internal sealed class SlashStartState
{
    internal Vector3 OriginalScale;
    internal WeaverCombat Combat;
    internal WeaverAttackProfile Profile;
    internal tk2dSpriteAnimationClip Clip;
    internal float OriginalFps;
}

[HarmonyPatch(typeof(ToolItemManager), "Awake")]
internal static class ToolItemManagerAwakePatch
{
    /// <summary>
    /// Runs after the native Awake so that every Weaver item and skill is registered against the
    /// same manager instance, with the crest registered first.
    /// </summary>
    private static void Postfix(ToolItemManager __instance)
    {
        WeaverCrestRegistry.Register(__instance);
        WeaverSacredHeart.Register(__instance);
        WeaverCrossSlashSkill.Register(__instance);
        WeaverPhantomDiveSkill.Register(__instance);
        WeaverBrutalSmashSkill.Register(__instance);
        WeaverThreadNeedle.Register(__instance);
        WeaverCocoonSkill.Register(__instance);
    }
}

[HarmonyPatch(typeof(HeroController), "Update")]
internal static class HeroControllerLinkTimeInputPatch
{
    /// <summary>
    /// Order matters: the global ticks and the protection upkeep run before EnterHeroLogicFrame,
    /// and all input captures run inside the frame, before native Update reads input.
    /// </summary>
    private static void Prefix(HeroController __instance)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        // Equipment is checked before any combat tick so the ticks below see the hero's current
        // configuration.
        WeaverHeroConfigGroupPatch.EnsureEquipped(__instance);

        WeaverMaskArmor.Tick();
        WeaverMaskHud.Tick();
        WeaverParriedAttackRegistry.Tick();
        combat.TickScriptedMoveWatchdog();
        combat.MaintainLinkProtection();
        combat.MaintainCrossSlashProtection();
        combat.MaintainPhantomDiveProtection();
        combat.MaintainCounterGuardProtection();
        combat.EnterHeroLogicFrame();
        combat.CaptureBlinkInput();
        combat.CaptureAirSpinLungeDashInput();
        combat.CaptureWeaverBackstepInputBuffer();
        combat.SynchronizeWeaverSprintStates();
        combat.TickWeaverSprintSlash();
        combat.TickPerfectDodgeNearMiss();
        combat.CaptureLinkTimeInput();
        combat.UpdateSuppressedAttackInput();
        combat.CaptureChargedWhipChargeRelease();
        combat.CaptureHeartGrabInput();
        combat.CaptureMoveInput();
        combat.TickWeaverSlashParryWindow();
    }

    private static void Postfix(HeroController __instance)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        // The near-miss and parry-window ticks run again after native Update, so state changed by
        // this frame's Update is seen within the same frame.
        combat.TickPerfectDodgeNearMiss();
        combat.TickWeaverSlashParryWindow();
        // Attacks suppressed during this frame are dropped here so they cannot carry over into the
        // next frame.
        combat.ClearSuppressedAttackQueue();
        // If HeroController.Update leaves before its own Backstep branch — a scripted
        // move, pause, death, or another Update exit — dispose the one-frame press
        // after native dodge startup has had its chance to consume it.
        combat.ConsumeBackstepDashPress();
        // Closes the frame opened by EnterHeroLogicFrame in the prefix.
        combat.ExitHeroLogicFrame();
    }
}

[HarmonyPatch(typeof(HeroController), nameof(HeroController.RelinquishControl))]
internal static class HeroControllerLinkTimeControlLossPatch
{
    /// <summary>
    /// Returning false skips RelinquishControl, keeping control with the player while Link Time or
    /// a skill's invulnerability blocks it; with no combat object the native call runs.
    /// </summary>
    private static bool Prefix(HeroController __instance)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        return combat == null ||
            (!combat.ShouldBlockControlLossDuringLinkTime() &&
             !combat.ShouldBlockControlLossDuringSkillInvulnerability());
    }
}

[HarmonyPatch(typeof(HeroController), nameof(HeroController.RelinquishControlNotVelocity))]
internal static class HeroControllerWeaverSkillControlLossNotVelocityPatch
{
    /// <summary>
    /// Same veto as the RelinquishControl patch, applied to the variant that leaves velocity alone.
    /// </summary>
    private static bool Prefix(HeroController __instance)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        return combat == null ||
            (!combat.ShouldBlockControlLossDuringLinkTime() &&
             !combat.ShouldBlockControlLossDuringSkillInvulnerability());
    }
}

[HarmonyPatch(typeof(HeroController), nameof(HeroController.CanTakeDamage))]
internal static class HeroControllerWeaverSkillCanTakeDamagePatch
{
    /// <summary>
    /// Only ever turns the native answer to false; it never grants damage eligibility the native
    /// code refused.
    /// </summary>
    private static void Postfix(HeroController __instance, ref bool __result)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        if (combat != null && combat.HasTrueSkillInvulnerability()) __result = false;
    }
}

[HarmonyPatch(typeof(HeroController), nameof(HeroController.CanBeGrabbed), new[] { typeof(bool) })]
internal static class HeroControllerWeaverSkillGrabImmunityPatch
{
    // Skill invulnerability also blocks grabs; a native false is never overridden to true.
    private static void Postfix(HeroController __instance, ref bool __result)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        if (combat != null && combat.HasTrueSkillInvulnerability()) __result = false;
    }
}

[HarmonyPatch(typeof(HeroController), nameof(HeroController.CanBeBarnacleGrabbed))]
internal static class HeroControllerWeaverSkillBarnacleImmunityPatch
{
    /// <summary>
    /// Same one-way override for barnacle grabs.
    /// </summary>
    private static void Postfix(HeroController __instance, ref bool __result)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        if (combat != null && combat.HasTrueSkillInvulnerability()) __result = false;
    }
}

[HarmonyPatch(typeof(BlackThreadState), "HandleDamagerSpawn")]
internal static class WeaverAttackSourceSpawnPatch
{
    /// <summary>
    /// Records which owner spawned each damager so later damage can be traced back to its attack
    /// source.
    /// </summary>
    private static void Postfix(GameObject owner, GameObject spawned)
    {
        WeaverAttackSourceRegistry.Register(owner, spawned);
    }
}

/// An enemy attack touching the hero proxy's collider is reported to Counter Guard
/// grab handling and Perfect Dodge confirmation; the native handler always runs.
[HarmonyPatch(typeof(PlayMakerUnity2DProxy), "OnTriggerEnter2D", typeof(Collider2D))]
internal static class WeaverPerfectDodgeTriggerEnterPatch
{
    /// <summary>
    /// Always returns true, so the native trigger handler runs after the mod has observed the
    /// contact.
    /// </summary>
    private static bool Prefix(PlayMakerUnity2DProxy __instance, Collider2D coll)
    {
        return HandleEnemyAttackContact(__instance, coll, "native trigger enter");
    }

    internal static bool HandleEnemyAttackContact(
        PlayMakerUnity2DProxy proxy, Collider2D other, string route)
    {
        // Only a contact whose collider sits on layer 20 against a proxy on layer 22 is examined;
        // any other pair passes through unchanged.
        if (proxy == null || other == null || other.gameObject.layer != 20 ||
            proxy.gameObject.layer != 22) return true;
        WeaverCombat combat = WeaverCombat.For(HeroController.instance);
        if (combat == null) return true;
        Collider2D heroCollider = proxy.GetComponent<Collider2D>();
        // The results of both checks are ignored here; the HeroBox patch is the one that acts on
        // them to skip damage.
        combat.TryCounterGuardGrabContact(heroCollider);
        combat.TryConfirmPerfectDodgeNativeContact(heroCollider, route);
        return true;
    }
}

[HarmonyPatch(typeof(PlayMakerUnity2DProxy), "OnTriggerStay2D", typeof(Collider2D))]
internal static class WeaverPerfectDodgeTriggerStayPatch
{
    private static bool Prefix(PlayMakerUnity2DProxy __instance, Collider2D coll)
    {
        // Stay events take the same path as enter events, tagged with a different route name for
        // logging.
        return WeaverPerfectDodgeTriggerEnterPatch.HandleEnemyAttackContact(
            __instance, coll, "native trigger stay");
    }
}

/// HeroBox's native query calls `CheckForDamage(GameObject)` while an enemy trigger
/// is already present. A Counter Guard grab contact or a confirmed Perfect Dodge
/// contact skips the native damage query for that object.
[HarmonyPatch(typeof(HeroBox), "CheckForDamage", typeof(GameObject))]
internal static class WeaverPerfectDodgeHeroBoxContactPatch
{
    private static bool Prefix(HeroBox __instance, GameObject otherGameObject)
    {
        if (otherGameObject == null) return true;
        WeaverCombat combat = WeaverCombat.For(HeroController.instance);
        Collider2D otherCollider = otherGameObject.GetComponent<Collider2D>();
        // A Counter Guard grab contact is checked first and, when claimed, the Perfect Dodge check
        // is not reached.
        if (combat != null && combat.TryCounterGuardGrabContact(otherCollider))
            return false;
        // Returns false only when Perfect Dodge confirms the contact, which skips native damage
        // for that object.
        return combat == null ||
            !combat.TryConfirmPerfectDodgeNativeContact(
                otherCollider, "native HeroBox contact");
    }
}

[HarmonyPatch(typeof(DamageHero), nameof(DamageHero.Test))]
internal static class DamageHeroWeaverSlashParryPatch
{
    private static bool Prefix(DamageHero __instance)
    {
        // A projectile the hero has reflected never runs the native damage test.
        if (WeaverReflectedProjectile.IsReflectedSource(__instance.gameObject)) return false;
        WeaverCombat combat = WeaverCombat.For(HeroController.instance);
        // A successful parry replaces the native damage test for this attack.
        return combat == null || !combat.TryParryIncomingAttack(__instance);
    }
}

[HarmonyPatch(typeof(NailSlash), "OnAnimationEventTriggered")]
internal static class NailSlashAnimationEventPhasePatch
{
    private static void Postfix(NailSlash __instance)
    {
        // Slashes find their hero through the parent hierarchy; the event is forwarded only while
        // the Weaver crest is equipped.
        HeroController hero = __instance.GetComponentInParent<HeroController>();
        WeaverCombat combat = WeaverCombat.For(hero);
        if (combat != null && WeaverCombat.IsWeaverEquipped())
            combat.SlashAnimationEvent(__instance);
    }
}

[HarmonyPatch(typeof(HeroController), "HeroDashPressed")]
internal static class HeroControllerScuttleDodgePatch
{
    private static bool Prefix(HeroController __instance)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        // An active Blink or a held Blink dash chord suppresses the native dash.
        if (combat.IsBlinkActive() || combat.IsBlinkDashChordHeld()) return false;
        // The buffered plain Backstep dash may be consumed before its grounded branch
        // runs. Once its combat lock has released, no later branch can turn that
        // same press into the native Scuttle Dodge.
        if (combat.ConsumeWeaverBackstepForwardDashDispatch()) return true;
        // A one-frame Backstep press consumed here suppresses the native dash instead of becoming
        // a second action.
        if (combat.ConsumeBackstepDashPress()) return false;
        // Releasing Backstep recovery into a native dash lets the native dash run.
        if (combat.TryReleaseBackstepRecoveryForNativeDash()) return true;
        // Buffering a Backstep re-entry or starting a new Backstep uses this press, so the native
        // dash is skipped.
        if (combat.TryBufferWeaverBackstepReentry() || combat.TryStartWeaverBackstep()) return false;
        // Nothing above claimed the press: Scuttle Dodge is armed and the native dash runs.
        combat.TryArmScuttleDodge();
        return true;
    }
}

[HarmonyPatch(typeof(HeroController), "FixedUpdate")]
internal static class HeroControllerLinkTimePhysicsPatch
{
    /// <summary>
    /// Opens a logic frame for the physics step, closed again in the postfix.
    /// </summary>
    private static void Prefix(HeroController __instance)
    {
        WeaverCombat.For(__instance).EnterHeroLogicFrame();
        // A jump initiated this physics step cancels a prior Down Dive's remaining
        // slide before the hero ascends.
        WeaverCombat.For(__instance).InterruptDownDiveSlideForJump();
        WeaverCombat.For(__instance).TickPerfectDodgeProbePhysics();
    }

    private static void Postfix(HeroController __instance)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        // These physics ticks run after native FixedUpdate, so mod-driven movement is applied on
        // top of the native step.
        combat.TickWeaverSprintSlashPhysics();
        combat.TickWeaverBackstepPhysics();
        combat.TickNormalAttackAdvancePhysics();
        combat.MaintainTargetedDownDivePhysics();
        combat.TickAirSpinBouncePhysics();
        combat.TickAirSpinMotionPhysics();
        combat.ExitHeroLogicFrame();
    }
}

[HarmonyPatch(typeof(HeroController), "DoAttack")]
internal static class HeroControllerLinkTimeAttackPatch
{
    private static bool Prefix(HeroController __instance)
    {
        WeaverCombat combat = WeaverCombat.For(__instance);
        // Link Time or Counter Guard suppression skips the native attack and also drops any queued
        // attack so it does not fire later.
        bool suppress = combat.ShouldSuppressAttackDuringLinkTime() ||
            combat.ShouldSuppressAttackDuringCounterGuard();
        if (suppress) combat.ClearSuppressedAttackQueue();
        return !suppress;
    }
}

/// Routes native hero damage through the mod's absorbers (charmed sources, parried
/// sources, Air Spin, Counter Guard, Cocoon, Cross Slash and skill invulnerability)
/// and opens a Mask Shard settlement for hits that pass through.
[HarmonyPatch(typeof(HeroController), nameof(HeroController.TakeDamage), new[]
{
    typeof(GameObject), typeof(GlobalEnums.CollisionSide), typeof(int),
    typeof(GlobalEnums.HazardType), typeof(GlobalEnums.DamagePropertyFlags)
})]
internal static class HeroControllerPerfectDodgePatch
{
    // Private HeroBox fields looked up by reflection; each may be null if the field is not found,
    // and every use checks for that.
    private static readonly FieldInfo HeroBoxIsHitBufferedField =
        AccessTools.Field(typeof(HeroBox), "isHitBuffered");
    private static readonly FieldInfo HeroBoxLastDamagingObjectField =
        AccessTools.Field(typeof(HeroBox), "lastDamagingObject");
    private static readonly FieldInfo HeroBoxLastDamageHeroField =
        AccessTools.Field(typeof(HeroBox), "lastDamageHero");

    // A throw from a mod-owned branch can leave HeroBox with a buffered hit that
    // is replayed every frame; absorb the exception with a bounded log, drop the
    // buffered state, and let the Finalizer close any open settlement window.
    private static bool loggedTakeDamageFailure;

    private static bool Prefix(
        HeroController __instance, GameObject go, ref int damageAmount,
        GlobalEnums.HazardType hazardType,
        GlobalEnums.DamagePropertyFlags damagePropertyFlags,
        out WeaverTakeDamageState __state)
    {
        // The state is created before any early return, so the postfix and finalizer always
        // receive a non-null object.
        __state = new WeaverTakeDamageState();
        WeaverNeedolinCharm.LogHeroDamageSource(go, "HeroController.TakeDamage");
        WeaverNeedolinCharm.LogHeroDamageCallStackForSuspect(go, "TakeDamage");
        // Charmed sources and friendly FSM execution never damage the hero.
        if (WeaverNeedolinCharm.IsCharmedSource(go) || WeaverNeedolinCharm.IsFriendlyFsmExecuting())
            return false;
        WeaverCombat combat = WeaverCombat.For(__instance);
        if (combat == null) return true;
        // An already parried source deals no further damage.
        if (WeaverParriedAttackRegistry.ContainsSource(go)) return false;

        // Absorbers are tried in order (Air Spin, Counter Guard, Cocoon); the first to claim the
        // hit skips native damage.
        if (combat.TryAirSpinPreemptDamage(go, hazardType)) return false;

        if (combat.TryCounterGuardDamage(go, hazardType)) return false;
        if (combat.TryCocoonAbsorbDamage(go, hazardType)) return false;

        // This runs for every hit that reaches it and does not veto damage by itself.
        combat.ConfirmBackstepDamagePrevented(go, damageAmount, hazardType);

        // One-hit Cross Slash is independent of Mask Shards.
        bool normalSkillDamageRequested;
        if (combat.IsCrossSlashSkillActive())
        {
            // While Cross Slash is active, only its own interrupt decides whether normal damage
            // follows.
            normalSkillDamageRequested = combat.InterruptCrossSlashReadyFromDamage();
        }
        else
        {
            // A normal hero damage source cancels the Backstep and the charged whip
            // before the current frame releases its action.
            combat.InterruptWeaverBackstepFromDamage();
            combat.InterruptChargedWhipFromDamage();
            // Damage proceeds only when no sprint execution, execution or true skill
            // invulnerability is in effect.
            normalSkillDamageRequested = !combat.IsSprintExecutionActive() &&
                !combat.HasTrueSkillInvulnerability() && !combat.IsExecutionActive();
        }

        // Vetoed hits skip native TakeDamage; with no settlement opened, the postfix has nothing
        // to close.
        if (!normalSkillDamageRequested) return false;

        OpenWeaverMaskSettlement(__state, ref damageAmount, hazardType,
                                 damagePropertyFlags);
        return true;
    }

    private static void OpenWeaverMaskSettlement(
        WeaverTakeDamageState state, ref int damageAmount,
        GlobalEnums.HazardType hazardType,
        GlobalEnums.DamagePropertyFlags damagePropertyFlags)
    {
        // Settlements do not nest, and one is opened only while the Weaver crest is equipped;
        // otherwise the native hit keeps its original damage.
        if (WeaverDamageSettlement.Active || !WeaverCombat.IsWeaverEquipped()) return;

        int desiredRemoval;
        // When no plan is produced, damageAmount is left as passed in and the native damage
        // applies normally.
        if (!WeaverMaskArmor.TryPlanDirectDamage(
            damageAmount, hazardType, damagePropertyFlags, out desiredRemoval)) return;

        // Native HeroController.TakeDamage receives a one-point hit; the settlement
        // carries the planned removal.
        damageAmount = 1;
        // For example, a native hit of 2 with a planned removal of 3 reaches native code as 1,
        // while the settlement is opened with 3.
        WeaverDamageSettlement.Begin(desiredRemoval);
        state.SettlementOpen = true;
    }

    private static void Postfix(WeaverTakeDamageState __state)
    {
        CloseSettlement(__state);
    }

    // Returning null swallows the exception, so a failing TakeDamage does not propagate; the
    // settlement is closed first either way.
    private static Exception Finalizer(
        Exception __exception, HeroController __instance,
        WeaverTakeDamageState __state)
    {
        CloseSettlement(__state);
        if (__exception == null) return null;
        // The first failure is logged as an error with the full exception; later ones log only the
        // exception type to keep the log bounded.
        if (!loggedTakeDamageFailure)
        {
            loggedTakeDamageFailure = true;
            WeaverCrestPlugin.ModLog.LogError(
                "HeroController.TakeDamage threw; dropping the buffered hit " +
                "rather than letting HeroBox replay it every frame: " + __exception);
        }
        else
        {
            WeaverCrestPlugin.ModLog.LogWarning(
                "HeroController.TakeDamage threw again (" +
                __exception.GetType().Name + ").");
        }
        ClearHeroBoxBufferedHit(__instance);
        return null;
    }

    private static void ClearHeroBoxBufferedHit(HeroController hero)
    {
        // A missing hero or HeroBox leaves nothing to clear.
        HeroBox box = hero != null ? hero.heroBox : null;
        if (box == null) return;
        // Reflection errors are caught and logged so the finalizer itself cannot throw.
        try
        {
            if (HeroBoxIsHitBufferedField != null)
                HeroBoxIsHitBufferedField.SetValue(box, false);
            if (HeroBoxLastDamagingObjectField != null)
                HeroBoxLastDamagingObjectField.SetValue(box, null);
            if (HeroBoxLastDamageHeroField != null)
                HeroBoxLastDamageHeroField.SetValue(box, null);
        }
        catch (Exception e)
        {
            WeaverCrestPlugin.ModLog.LogWarning(
                "Could not clear the HeroBox hit buffer: " + e.Message);
        }
    }

    private static void CloseSettlement(WeaverTakeDamageState state)
    {
        // Closes only a settlement this call opened, and only once.
        if (state == null || state.Ended || !state.SettlementOpen) return;
        state.Ended = true;
        WeaverDamageSettlement.End();
    }
}

/// Decides whether the native parry check may run for an incoming attack.
[HarmonyPatch(typeof(HeroController), nameof(HeroController.CheckParry), typeof(DamageHero))]
internal static class HeroControllerWeaverCounterForceParryPatch
{
    /// <summary>
    /// Returning false skips the native parry check; charmed damage and attacks already parried
    /// never reach it.
    /// </summary>
    private static bool Prefix(HeroController __instance, DamageHero damageHero)
    {
        if (WeaverNeedolinCharm.IsCharmedDamage(damageHero)) return false;
        WeaverCombat combat = WeaverCombat.For(__instance);
        if (combat == null) return true;
        // A parried instance must not be given a second parry.
        if (WeaverParriedAttackRegistry.Contains(damageHero)) return false;
        // Counter Guard gets the attack before Cocoon, and Cocoon is given it as a non-hazard hit
        // from the damager's object.
        if (combat.TryCounterGuardParry(damageHero)) return false;

        GameObject source = damageHero != null ? damageHero.gameObject : null;
        if (source != null && combat.TryCocoonAbsorbDamage(
            source, GlobalEnums.HazardType.NON_HAZARD)) return false;
        // True skill invulnerability also disables the native parry check.
        return !combat.HasTrueSkillInvulnerability();
    }
}

/// Special damage passes Counter Guard, Cocoon grace, skill invulnerability and
/// Mask downgrade before a Mask Shard settlement opens.
[HarmonyPatch(typeof(HeroController), nameof(HeroController.DoSpecialDamage),
    typeof(int), typeof(bool), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(bool))]
internal static class HeroControllerWeaverSkillSpecialDamagePatch
{
    /// <summary>
    /// Unlike TakeDamage, the damage amount is not rewritten here; the native call receives the
    /// original value.
    /// </summary>
    private static bool Prefix(
        HeroController __instance, int damageAmount, bool isFrostDamage,
        out WeaverTakeDamageState __state)
    {
        __state = new WeaverTakeDamageState();
        WeaverCombat combat = WeaverCombat.For(__instance);
        if (combat == null) return true;
        // Counter Guard is asked with no source object, as special damage has none passed to this
        // patch.
        if (combat.TryCounterGuardDamage(null, GlobalEnums.HazardType.NON_HAZARD))
            return false;
        // Cocoon grace and invulnerability veto special damage.
        if (combat.IsCocoonAbsorbGraceActive()) return false;
        if (combat.HasTrueSkillInvulnerability()) return false;
        // Frost damage bypasses the Mask downgrade and never opens a settlement.
        if (!isFrostDamage && WeaverMaskDowngrade.Absorb(null)) return false;
        OpenWeaverMaskSpecialSettlement(__state, damageAmount, isFrostDamage);
        return true;
    }

    private static void OpenWeaverMaskSpecialSettlement(
        WeaverTakeDamageState state, int damageAmount, bool isFrostDamage)
    {
        if (isFrostDamage || WeaverDamageSettlement.Active || !WeaverCombat.IsWeaverEquipped()) return;
        int desiredRemoval;
        if (!WeaverMaskArmor.TryPlanDirectDamage(
            damageAmount, GlobalEnums.HazardType.NON_HAZARD,
            GlobalEnums.DamagePropertyFlags.None, out desiredRemoval)) return;
        WeaverDamageSettlement.Begin(desiredRemoval);
        state.SettlementOpen = true;
    }

    private static void Postfix(WeaverTakeDamageState __state)
    {
        CloseSettlement(__state);
    }

    /// <summary>
    /// The settlement is closed, then the exception is returned unchanged so it still propagates.
    /// </summary>
    private static Exception Finalizer(
        Exception __exception, WeaverTakeDamageState __state)
    {
        CloseSettlement(__state);
        return __exception;
    }

    private static void CloseSettlement(WeaverTakeDamageState state)
    {
        if (state == null || state.Ended || !state.SettlementOpen) return;
        state.Ended = true;
        WeaverDamageSettlement.End();
    }
}

/// Direct health removal passes Counter Guard, Cocoon grace, skill invulnerability
/// and Mask downgrade.
[HarmonyPatch(typeof(HeroController), nameof(HeroController.TakeHealth), typeof(int))]
internal static class HeroControllerWeaverSkillDirectHealthPatch
{
    /// <summary>
    /// Direct health removal uses the same veto chain as special damage but never opens a Mask
    /// Shard settlement.
    /// </summary>
    private static bool Prefix(HeroController __instance, int amount)
    {
        WeaverNeedolinCharm.LogHeroDamageCallStack("TakeHealth/amount=" + amount);
        WeaverCombat combat = WeaverCombat.For(__instance);
        if (combat == null) return true;
        if (combat.TryCounterGuardDamage(null, GlobalEnums.HazardType.NON_HAZARD))
            return false;
        if (combat.IsCocoonAbsorbGraceActive()) return false;
        if (combat.HasTrueSkillInvulnerability()) return false;
        return !WeaverMaskDowngrade.Absorb(null);
    }
}

[HarmonyPatch(typeof(HutongGames.PlayMaker.Actions.DamageHeroDirectly), "OnEnter")]
internal static class WeaverSkillDamageHeroDirectlyPatch
{
    /// <summary>
    /// Every veto below calls Finish before returning false so the FSM's action completes instead
    /// of waiting on an OnEnter that was skipped.
    /// </summary>
    private static bool Prefix(HutongGames.PlayMaker.Actions.DamageHeroDirectly __instance)
    {
        GameObject source = __instance.Fsm.GetOwnerDefaultTarget(__instance.damager);
        if (WeaverReflectedProjectile.IsReflectedSource(source) ||
            WeaverReflectedProjectile.IsReflectedSource(__instance.Owner))
        {
            __instance.Finish();
            return false;
        }
        WeaverNeedolinCharm.LogHeroDamageSource(source,
            "DamageHeroDirectly/" + (__instance.Owner != null ?
                __instance.Owner.name : "<no owner>"));
        // With no damage amount set, the action is treated as dealing 1.
        int amount = __instance.damageAmount != null
            ? __instance.damageAmount.Value : 1;
        // Damage that is redirected, or that comes from a recruit, is finished without hurting the
        // hero.
        if (WeaverNeedolinCharm.TryRedirectDirectDamage(source, __instance, amount) ||
            WeaverNeedolinCharm.IsDirectDamageFromRecruit(source, __instance))
        {
            __instance.Finish();
            return false;
        }
        WeaverCombat combat = WeaverCombat.For(HeroController.instance);
        if (combat == null) return true;
        // Both the damager and the FSM owner are checked against parried script sources.
        if (WeaverParriedAttackRegistry.ContainsScriptSource(source) ||
            WeaverParriedAttackRegistry.ContainsScriptSource(__instance.Owner))
        {
            __instance.Finish();
            return false;
        }
        if (combat.TryCounterGuardDamage(
            source, GlobalEnums.HazardType.NON_HAZARD))
        {
            __instance.Finish();
            return false;
        }
        // Direct scripted damage has the same spent-Cocoon contract.
        if (combat.TryCocoonAbsorbDamage(source, GlobalEnums.HazardType.NON_HAZARD))
        {
            __instance.Finish();
            return false;
        }
        // With no absorber claiming the hit, only true skill invulnerability still stops the
        // native damage.
        if (!combat.HasTrueSkillInvulnerability()) return true;
        __instance.Finish();
        return false;
    }
}
