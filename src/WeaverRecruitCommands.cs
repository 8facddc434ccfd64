/*
 * Handles the player's recruit commands. A recall first calls every ally back through
 * WeaverNeedolinCharm, then plays a bell call sound and, if it can, the hero's "Bellway Call"
 * animation as a coroutine. The weave command is passed to WeaverWovenAllies, and the on-screen
 * message and shortcut key-name helpers are shared with that class. The recall sound clips are
 * found once and then reused.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using InControl;
using HutongGames.PlayMaker.Actions;
using HarmonyLib;

namespace WeaverCrestMod
{
    internal static class WeaverRecruitCommands
    {
        private const string RecallClipName = "Bellway Call";
        /// <summary>
        /// Unscaled-time deadline that limits recalls to one per second, so a pause or time-scale
        /// change does not extend the cooldown.
        /// </summary>
        private static float nextRecallAt;
        /// <summary>
        /// Cache that stays null until at least one clip is found, so a failed lookup is tried
        /// again on the next recall.
        /// </summary>
        private static AudioClip[] recallSounds;

        internal static void TryRecall()
        {
            float now = Time.unscaledTime;
            HeroController hero = HeroController.instance;
            if (now < nextRecallAt || hero == null || hero.cState.dead || hero.cState.transitioning || !hero.isHeroInPosition) return;
            // The cooldown starts only after the hero checks pass, so an attempt that is refused
            // does not use up the next second.
            nextRecallAt = now + 1f;
            int called = WeaverNeedolinCharm.RecallAll();
            WeaverRecruitmentPerformance.Run(PlayRecallCall(hero));
            WeaverCrestPlugin.ModLog.LogInfo("Recruit recall: " + called + " ally/allies called back.");
        }

        /// <summary>
        /// The sound plays first, so it is still heard when the animation is missing or the hero
        /// cannot be stopped.
        /// </summary>
        private static IEnumerator PlayRecallCall(HeroController hero)
        {
            PlayRecallSound(hero);
            var animator = hero.GetComponent<tk2dSpriteAnimator>();
            var clip = animator != null ? animator.GetClipByName(RecallClipName) : null;
            if (clip == null || clip.frames == null || clip.frames.Length == 0)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Recruit recall: hero clip '" + RecallClipName + "' unavailable; playing the call sound only.");
                yield break;
            }
            // The animation is skipped when the hero is airborne, already has control taken away,
            // or cannot take input, so the routine never overrides another owner of control.
            if (!hero.cState.onGround || hero.controlReqlinquished || !hero.CanInput()) yield break;

            hero.RelinquishControl();
            // Records whether this routine actually took control, so the finally block gives back
            // only control it took.
            bool ownedLocally = hero.controlReqlinquished;
            // The version returned here is handed back to StartAnimationControl once the clip
            // ends.
            int playerAnimationVersion = hero.StopAnimationControlVersioned();
            var body = hero.GetComponent<Rigidbody2D>();
            // Only horizontal motion is stopped; vertical velocity is kept so gravity still
            // applies.
            if (body != null) body.linearVelocity = new Vector2(0f, body.linearVelocity.y);
            animator.Play(clip);
            // Clip length is frames divided by fps, with fps clamped to at least 1. For example,
            // 12 frames at 24 fps waits 0.5 s, and 12 frames at 0 fps waits 12 s.
            float end = Time.time + clip.frames.Length / Mathf.Max(1f, clip.fps);
            try
            {
                while (Time.time < end && hero != null && !hero.cState.dead && !hero.cState.recoiling && !hero.cState.transitioning) yield return null;
            }
            finally
            {
                if (hero != null) hero.StartAnimationControl(playerAnimationVersion);
                // Control is returned only if this routine took it and the hero is still locked,
                // alive and not in a scene transition.
                if (ownedLocally && hero != null && hero.controlReqlinquished && !hero.cState.dead && !hero.cState.transitioning)
                    hero.RegainControl();
            }
        }

        /// <summary>
        /// The resource name is built from a fixed prefix, the clip name and ".wav". A missing
        /// stream adds nothing, and an exception is logged so that one bad clip does not stop the
        /// next one loading.
        /// </summary>
        private static void LoadEmbeddedRecallSound(string name, List<AudioClip> found)
        {
            try
            {
                using (Stream stream = typeof(WeaverCombat).Assembly.GetManifestResourceStream("WeaverCrest.Assets.Imported.BellBeastCall." + name + ".wav"))
                {
                    var clip = stream != null ? WeaverCombat.LoadEmbeddedWave(stream, name) : null;
                    if (clip != null) found.Add(clip);
                }
            }
            catch (Exception e) { WeaverCrestPlugin.ModLog.LogWarning("Recruit recall sound '" + name + "' failed: " + e.Message); }
        }

        private static void PlayRecallSound(HeroController hero)
        {
            if (recallSounds == null)
            {
                var found = new List<AudioClip>();
                // Clips the game has already loaded are preferred; the embedded copies are loaded
                // only when no clip with the prefix is found.
                var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                for (int i = 0; i < clips.Length; i++)
                    if (clips[i] != null && clips[i].name.StartsWith("Hornet_Bell_Beast_Call_long", StringComparison.Ordinal)) found.Add(clips[i]);
                if (found.Count == 0)
                {
                    LoadEmbeddedRecallSound("Hornet_Bell_Beast_Call_long_01", found);
                    LoadEmbeddedRecallSound("Hornet_Bell_Beast_Call_long_02", found);
                }
                if (found.Count == 0) { WeaverCrestPlugin.ModLog.LogWarning("Recruit recall: Hornet_Bell_Beast_Call_long clips could not be loaded."); return; }
                recallSounds = found.ToArray();
            }
            // Random.Range with integer bounds excludes the upper bound, so each cached clip can
            // be picked.
            var sound = recallSounds[UnityEngine.Random.Range(0, recallSounds.Length)];
            var source = hero.GetComponent<AudioSource>();
            if (source != null && sound != null) source.PlayOneShot(sound);
        }

        internal static void TryWeaveFavourite() { WeaverWovenAllies.TryWeave(); }

        internal static void ShowMessage(string zh, string en)
        {
            try
            {
                // The message text follows the Chinese flag, while the log line below always uses
                // the English text and is written even if spawning the message fails.
                var item = new UIMsgDisplay { Name = WeaverAbilityMarker.Chinese ? zh : en, Icon = WeaverAbilityMarker.LoadIcon(3), IconScale = 1f };
                CollectableUIMsg.Spawn(item, null, false);
            }
            catch (Exception e) { WeaverCrestPlugin.ModLog.LogWarning("Recruit message failed: " + e.Message); }
            WeaverCrestPlugin.ModLog.LogInfo("Recruit message: " + en);
        }

        internal static string KeyName()
        {
            // Falls back to "I" when the config entry is missing; otherwise the configured key's
            // string form is used.
            return WeaverCrestPlugin.RecruitmentNeedolinShortcut == null ? "I" : WeaverCrestPlugin.RecruitmentNeedolinShortcut.Value.ToString();
        }
    }
}
