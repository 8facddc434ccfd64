/*
 * Harmony patches tie the hero's native recoil, hit and jump handling to combat state, and a small
 * state machine tracks the three-step normal combo. While the air spin locks actions, CanRecoil
 * reports false and RecoilDown is skipped. Every hit on a HealthManager first gets the blink
 * backstab bonus, and hero damage also releases the decoy and may set the shared unblockable flag.
 * That flag is restored to its earlier value afterwards, even if Hit throws. The move controller
 * advances comboStep on each BeginNormal, counts confirmed hits from the first two steps, and lets
 * slash callbacks move Phase through Startup, Active and Recovery for buffering.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Fabric;
using GlobalEnums;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    [HarmonyPatch(typeof(HeroController), "CanRecoil")]
    internal static class AirSpinNoRecoilPatch
    {
        /// <summary>
        /// With no combat state, or no action lock, the native method runs unchanged.
        /// </summary>
        private static bool Prefix(HeroController __instance, ref bool __result)
        {
            WeaverCombat combat = WeaverCombat.For(__instance);
            if (combat == null || !combat.IsAirSpinLockingActions())
                return true;
            // Recoil is denied while the air spin locks actions; this Prefix skips the native body.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(HeroController), "RecoilDown")]
    internal static class AirSpinNoRecoilDownPatch
    {
        /// <summary>
        /// Returning false skips the native RecoilDown only while the air spin locks actions.
        /// </summary>
        private static bool Prefix(HeroController __instance)
        {
            WeaverCombat combat = WeaverCombat.For(__instance);
            return combat == null || !combat.IsAirSpinLockingActions();
        }
    }

    [HarmonyPatch(typeof(HealthManager), "Hit", new Type[] { typeof(HitInstance) })]
    internal static class BlinkBackstabPatch
    {
        private static void Prefix(
            HealthManager __instance,
            ref HitInstance hitInstance,
            out bool __state
        )
        {
            // Saves the flag's earlier value so it returns to whatever it was before this hit.
            __state = WeaverCombat.UnblockableSkillHitInProgress;
            HeroController hero = HeroController.instance;
            WeaverCombat combat = hero != null ? WeaverCombat.For(hero) : null;
            if (combat != null)
            {
                // Only hero damage inside the blink window sets the flag; other hits leave it as
                // it was.
                if (hitInstance.IsHeroDamage && combat.HasBlinkUnblockableWindow())
                    WeaverCombat.UnblockableSkillHitInProgress = true;
                // Runs for every hit, and the instance is passed by ref so any change reaches the
                // native Hit.
                combat.ApplyBlinkBackstabBonus(ref hitInstance);
                // A decoy is released only by hero damage, on the HealthManager being hit.
                if (hitInstance.IsHeroDamage)
                    combat.ReleaseBlinkDecoy(__instance);
            }
        }

        private static void Postfix(bool __state)
        {
            // Restores the saved value after a normal return.
            WeaverCombat.UnblockableSkillHitInProgress = __state;
        }

        private static void Finalizer(bool __state)
        {
            // Harmony finalizers also run when Hit throws. Restoring again after the postfix is
            // harmless, and a void finalizer leaves the exception to be rethrown.
            WeaverCombat.UnblockableSkillHitInProgress = __state;
        }
    }

    // Native jump paths release the Down Dive slide immediately.
    [HarmonyPatch]
    internal static class WeaverDownDiveNativeJumpInterruptPatch
    {
        /// <summary>
        /// Covers both HeroJump overloads and HeroJumpNoEffect.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(HeroController), "HeroJump", new Type[0]);
            yield return AccessTools.Method(typeof(HeroController), "HeroJump", new Type[] { typeof(bool) });
            yield return AccessTools.Method(typeof(HeroController), "HeroJumpNoEffect");
        }

        private static void Prefix(HeroController __instance)
        {
            WeaverCombat.For(__instance).ReleaseDownDiveSlideForNativeJump();
        }
    }

    // It does not inspect inputs; the caller chooses light or heavy.
    internal sealed class WeaverMoveController
    {
        /// <summary>
        /// 0 when idle, 1 or 2 after that step has begun; it resets to 0 as soon as step 3 begins.
        /// </summary>
        private int comboStep;
        /// <summary>
        /// Hits confirmed by steps 1 and 2 in order; step 3 requires 2 of them.
        /// </summary>
        private int confirmedComboHits;
        /// <summary>
        /// The step currently attacking; it is 0 after a dash confirm or a reset, so
        /// ConfirmNormalHit ignores hits then.
        /// </summary>
        private int activeNormalStep;
        private bool activeNormalStepConfirmed;
        private float lastNormalAttack;
        private NailSlash activeSlash;
        /// <summary>
        /// Time until which BeginNormal skips the combo-window timeout; 0 when nothing is buffered.
        /// </summary>
        private float normalBufferExpires;

        internal int ActiveNormalStep { get { return activeNormalStep; } }

        internal WeaverMoveDefinition ActiveNormalMove { get; private set; }
        internal WeaverMovePhase Phase { get; private set; }

        internal WeaverMoveDefinition BeginNormal(float now, float comboWindow)
        {
            // The combo clock starts when the attack begins. Action-buffer preservation is a
            // separate failsafe window.
            bool preserved = normalBufferExpires >= now;
            // This attack uses up the buffer whether or not it needed it.
            normalBufferExpires = 0f;
            // Example: with comboWindow 0.5, the last start at 1.0 and now at 1.7, the combo
            // resets unless a buffer taken during recovery is still live.
            if (now - lastNormalAttack > comboWindow && !preserved) ResetNormalCombo();
            // Trace: hit, hit and then a third press yield steps 1, 2 and 3. If step 1 or 2
            // missed, the third press has fewer than 2 hits and restarts at step 1.
            if (comboStep == 0) comboStep = 1;
            else if (comboStep == 1) comboStep = 2;
            else if (confirmedComboHits >= 2) comboStep = 3;
            else { ResetNormalCombo(); comboStep = 1; }
            activeNormalStep = comboStep;
            activeNormalStepConfirmed = false;
            lastNormalAttack = now;
            WeaverMoveDefinition move = ResolveNormal(comboStep);
            ActiveNormalMove = move;
            Phase = WeaverMovePhase.Startup;
            // Step 3 ends the sequence, so the next attack starts again at step 1;
            // ActiveNormalMove still holds the heavy move.
            if (comboStep == 3) { comboStep = 0; confirmedComboHits = 0; }
            return move;
        }

        internal void ConfirmNormalHit()
        {
            // A move must contribute at most one combo step to Quick Cast.
            if (activeNormalStepConfirmed) return;
            // Only active normal slashes may confirm Quick Cast. Dash spears and recovery hits must
            // not consume this sequence even when they happen inside its short window.
            if (activeNormalStep == 1 && confirmedComboHits == 0) { confirmedComboHits = 1; activeNormalStepConfirmed = true; }
            else if (activeNormalStep == 2 && confirmedComboHits == 1) { confirmedComboHits = 2; activeNormalStepConfirmed = true; }
        }

        internal bool ConsumeHeavyForQuickCast(float now, float window)
        {
            // Requires step 2 to be the last step started, both hits confirmed and the call within
            // window seconds of step 2's start; success clears the combo.
            if (comboStep != 2 || confirmedComboHits < 2 || now - lastNormalAttack > window) return false;
            ResetNormalCombo();
            return true;
        }

        internal void ConfirmDashAsNormalOne(float now, float bufferSeconds)
        {
            // A dash is already an authored hit, so one additional slash is the second strike.
            comboStep = 1;
            // Puts the controller where a confirmed step 1 would leave it, so the next BeginNormal
            // gives step 2 and a hit from it completes the two-hit count.
            confirmedComboHits = 1;
            // No normal is active, so hits before the next slash do not count.
            activeNormalStep = 0;
            activeNormalStepConfirmed = false;
            lastNormalAttack = now;
            // The buffer lets the follow-up slash keep the combo after comboWindow has passed,
            // until now + bufferSeconds.
            normalBufferExpires = now + bufferSeconds;
            ActiveNormalMove = null;
            activeSlash = null;
            Phase = WeaverMovePhase.None;
        }

        internal void OnSlashStarted(NailSlash slash)
        {
            // Slashes are tracked only while a normal move is active; any other slash leaves Phase
            // as it is.
            if (ActiveNormalMove == null || slash == null) return;
            activeSlash = slash;
            Phase = WeaverMovePhase.Startup;
        }

        internal void OnSlashAnimationEvent(NailSlash slash)
        {
            // Events from any slash other than the tracked one are ignored.
            if (slash == null || slash != activeSlash) return;
            // Slash out means Active; the next event after that, with the slash no longer out,
            // means Recovery.
            if (slash.IsSlashOut) Phase = WeaverMovePhase.Active;
            else if (Phase == WeaverMovePhase.Active) Phase = WeaverMovePhase.Recovery;
        }

        internal void OnSlashEnded(NailSlash slash)
        {
            if (slash != null && slash == activeSlash) { activeSlash = null; Phase = WeaverMovePhase.None; }
        }

        /// <summary>
        /// Outside Recovery this does nothing; inside it, the next BeginNormal within BufferSeconds
        /// (0.15 s for the normals) keeps the combo.
        /// </summary>
        internal void TryBufferNormal(float now)
        {
            // Buffer only during authored recovery.
            if (ActiveNormalMove != null && Phase == WeaverMovePhase.Recovery)
                normalBufferExpires = now + ActiveNormalMove.BufferSeconds;
        }

        internal void ResetNormalCombo()
        {
            comboStep = 0;
            confirmedComboHits = 0;
            activeNormalStep = 0;
            activeNormalStepConfirmed = false;
            ActiveNormalMove = null;
            activeSlash = null;
            normalBufferExpires = 0f;
            Phase = WeaverMovePhase.None;
        }

        /// <summary>
        /// Any step other than 2 or 3 maps to the first normal.
        /// </summary>
        private static WeaverMoveDefinition ResolveNormal(int step)
        {
            if (step == 2) return WeaverMoveDefinitions.NormalTwo;
            if (step == 3) return WeaverMoveDefinitions.NormalThree;
            return WeaverMoveDefinitions.NormalOne;
        }
    }
}
