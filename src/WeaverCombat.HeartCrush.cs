/*
 * Coroutines for the heart grab finisher and the one-hit counter. HeartCrushBoss carries the held
 * victim down until it lands, then SlideHeartGrabVictim skids it along the floor.
 * HeartGrabPullCycle turns attack taps into yanks, DownDiveCarry lifts the hero off the victim,
 * and ReleaseHeartCrush applies the damage payload. While the victim is held, each frame reapplies
 * the same hold: it sets a body frame, holds gravity, zeroes hero velocity and keeps the victim
 * held and stunned, and every loop stops once IsHeartGrabRuntimeValid fails. PlayHeartCrushPop and
 * FadeHeartGrabSilkStream are self-contained effect timelines, and RunOneHitCounter sets the
 * execution fields and always clears them in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using HarmonyLib;
using InControl;
using BepInEx;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using System.Reflection.Emit;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.U2D;
using TeamCherry.NestedFadeGroup;
using TeamCherry.Localization;
namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Moves the held victim along the grab direction until a downward ray finds floor within
        /// reach, for at most 1.5 seconds. It then spawns a landing effect, shakes the camera and
        /// hands off to SlideHeartGrabVictim. If no counterGuardVictim is held, the grab becomes
        /// invalid or the victim stops being eligible, it ends without landing effects.
        /// </summary>
        private IEnumerator HeartCrushBoss(HealthManager victim)
        {
            // Read once, so every frame repositions this same victim even if the field is
            // reassigned later.
            CounterGuardVictim held = counterGuardVictim;
            if (held == null)
            {
                yield break;
            }
            float facingSign = hero.cState.facingRight ? 1f : -1f;
            Vector2 travelDirection = heartGrabTravelDirection;
            // Any direction that is not steeply downward (y above -0.35) becomes a fixed diagonal
            // dive of (±0.8, -0.6), which already has length 1. The side comes from the stored x
            // when it clears the small threshold, otherwise from hero facing. Example: stored
            // (0.2, 0.1) while facing right gives (0.8, -0.6).
            if (travelDirection.y > -0.35f)
            {
                float horizontalSign = Mathf.Abs(travelDirection.x) > CrossSlashSkillCaptureScanInterval
                    ? Mathf.Sign(travelDirection.x)
                    : facingSign;
                travelDirection = new Vector2(horizontalSign * 0.8f, -0.6f);
            }
            travelDirection.Normalize();
            // Speed is floored at 20 units per second, so a stored speed of 5 still travels at 20.
            float travelSpeed = Mathf.Max(heartGrabTravelSpeed, 20f);
            float bottomExtent = ComputeCounterRiposteBottomExtent(victim);
            Vector2 centre = victim.TargetPoint;
            bool landed = false;
            float elapsed = 0f;
            while (elapsed < 1.5f
                && IsHeartGrabRuntimeValid()
                && IsWeaverAttackTargetEligible(victim))
            {
                float frameTime = Time.deltaTime;
                elapsed += frameTime;
                Vector2 step = travelDirection * travelSpeed * frameTime;
                // The wall ray reaches half a unit plus this frame's sideways move. On a hit only
                // the horizontal part is dropped, so the victim keeps falling down the wall
                // instead of entering it.
                if (Mathf.Abs(step.x) > 0f && Helper.IsRayHittingNoTriggers(
                    centre,
                    new Vector2(Mathf.Sign(step.x), 0f),
                    0.5f + Mathf.Abs(step.x),
                    GlideCrestCache.EnvironmentLayerMask,
                    out _))
                {
                    step.x = 0f;
                }
                // The floor probe covers the victim's bottom plus this frame's drop plus a small
                // margin. A floor the victim would reach this frame therefore counts as a landing.
                float verticalProbeDistance = bottomExtent
                    + Mathf.Abs(step.y)
                    + CrossSlashSkillCaptureScanInterval;
                if (Helper.IsRayHittingNoTriggers(
                    centre,
                    Vector2.down,
                    verticalProbeDistance,
                    GlideCrestCache.EnvironmentLayerMask,
                    out RaycastHit2D floorHit))
                {
                    // Rests the victim's bottom a small gap above the hit point. The vertical step
                    // is discarded, and the horizontal step is kept.
                    centre = new Vector2(
                        centre.x + step.x,
                        floorHit.point.y + bottomExtent + CrossSlashSkillCaptureScanInterval);
                    landed = true;
                }
                else
                {
                    centre += step;
                }
                SetCounterRiposteVictimCentre(held, centre);
                heartGrabBody.SetFrameIndex("attach", 1, 0f);
                HoldHeartGrabGravity();
                heroBody.linearVelocity = Vector2.zero;
                HoldHeartGrabVictim(victim);
                MaintainCounterVictimStunPose();
                // The yield comes before the landed check, so the snapped landing position is
                // shown for one frame before the effects.
                yield return null;
                if (landed)
                {
                    break;
                }
            }
            // A timeout, an ineligible victim or a lost grab all skip the landing effects and the
            // slide.
            if (!landed || !IsHeartGrabRuntimeValid())
            {
                yield break;
            }
            // The landing point is the victim's bottom edge, at the hero's depth.
            Vector3 landingPoint = new Vector3(centre.x, centre.y - bottomExtent, hero.transform.position.z);
            if (hero.hardLandingEffectPrefab != null)
            {
                hero.hardLandingEffectPrefab.Spawn(landingPoint);
            }
            PlayPhantomDiveShake(GlobalSettings.Camera.AverageShakeQuick, 0.4f, 0.12f);
            // The impact speed is the horizontal share of travel. For example, (0.8, -0.6) at
            // speed 20 passes 16.
            yield return SlideHeartGrabVictim(victim, held, travelDirection.x * travelSpeed, centre, bottomExtent);
        }

        // Slides the grabbed victim along the floor after it lands, kicking up dust behind it
        // until it stops, meets a wall or runs out of floor.
        private IEnumerator SlideHeartGrabVictim(HealthManager victim, CounterGuardVictim held, float impactVelocityX, Vector2 centre, float bottom)
        {
            // Configured distance is clamped to 0..3; a value of 0 makes entrySpeed 0, so the
            // slide is skipped below.
            float distanceScale = Mathf.Clamp(WeaverCrestPlugin.HeartGrabSlideDistance.Value, 0f, 3f);
            float slideDirection = Mathf.Abs(impactVelocityX) > CrossSlashSkillCaptureScanInterval
                ? Mathf.Sign(impactVelocityX)
                : (hero.cState.facingRight ? 1f : -1f);
            // 60% of impact speed, clamped to 8..22, then scaled. An impact of 16 gives 9.6, and
            // 50 gives 22, which becomes 33 at a scale of 1.5.
            float entrySpeed = Mathf.Clamp(Mathf.Abs(impactVelocityX) * 0.6f, 8f, 22f) * distanceScale;
            if (entrySpeed <= 0.01f)
            {
                yield break;
            }
            RunEffects slideDust = SpawnHeartGrabSlideDust(held, centre, bottom);
            // The finally block detaches the dust from the victim, keeping its world position, and
            // stops it on every exit from the loop.
            try
            {
                float elapsed = 0f;
                while (elapsed < HeartGrabSlideSeconds
                    && IsHeartGrabRuntimeValid()
                    && IsWeaverAttackTargetEligible(victim))
                {
                    float frameTime = Time.deltaTime;
                    elapsed += frameTime;
                    // Quick deceleration so the slide reads as a skid.
                    float speed = entrySpeed * (1f - Mathf.Clamp01(elapsed / HeartGrabSlideSeconds));
                    Vector2 step = new Vector2(slideDirection * speed * frameTime, 0f);
                    // A wall ahead ends the slide instead of zeroing the step.
                    if (Helper.IsRayHittingNoTriggers(
                        centre,
                        new Vector2(slideDirection, 0f),
                        0.5f + Mathf.Abs(step.x),
                        GlideCrestCache.EnvironmentLayerMask,
                        out _))
                    {
                        break;
                    }
                    Vector2 slidPosition = new Vector2(centre.x + step.x, centre.y);
                    // Probes from half a unit above the next position down past the victim's
                    // bottom. No floor there means a ledge, and the slide stops rather than
                    // carrying the victim off it.
                    if (!Helper.IsRayHittingNoTriggers(
                            slidPosition + Vector2.up * 0.5f,
                            Vector2.down,
                            bottom + 1.2f,
                            GlideCrestCache.EnvironmentLayerMask,
                            out RaycastHit2D floor))
                    {
                        break;
                    }
                    // Re-rests the victim on the floor each frame, so it follows slopes within the
                    // probe range.
                    slidPosition.y = floor.point.y + bottom + CrossSlashSkillCaptureScanInterval;
                    centre = slidPosition;
                    SetCounterRiposteVictimCentre(held, centre);
                    heartGrabBody.SetFrameIndex("attach", 1, 0f);
                    HoldHeartGrabGravity();
                    heroBody.linearVelocity = Vector2.zero;
                    HoldHeartGrabVictim(victim);
                    MaintainCounterVictimStunPose();
                    yield return null;
                }
            }
            finally
            {
                if (slideDust != null)
                {
                    slideDust.transform.SetParent(null, true);
                    slideDust.Stop();
                }
            }
        }
        /// <summary>
        /// Holds the victim and turns attack presses into yanks, until pullsRequired yanks have
        /// finished playing or the grab or victim becomes invalid. Each yank that starts applies
        /// HeartGrabPullHitDamage when that value is positive.
        /// </summary>
        private IEnumerator HeartGrabPullCycle(HealthManager victim)
        {
            // Attack taps during this loop mash yanks onto the already grabbed victim.
            int pullsRequired = Mathf.Max(1, WeaverCrestPlugin.HeartGrabPullPresses.Value);
            int completedPulls = 0;
            bool pullQueued = false;
            // A negative value means no yank is playing; otherwise it is the seconds elapsed in
            // the current yank.
            float pullPhase = -1f;
            while (IsHeartGrabRuntimeValid() && IsWeaverAttackTargetEligible(victim))
            {
                // Tap while held or yanking queues exactly one pull.
                if (input != null && input.inputActions != null
                    && input.inputActions.Attack.WasPressed)
                {
                    pullQueued = true;
                }
                if (pullPhase < 0f && pullQueued)
                {
                    // The queued input becomes a pull only when no yank is playing.
                    pullQueued = false;
                    pullPhase = 0f;
                    // Counted when the yank starts, but the exit check waits for that yank to
                    // finish playing.
                    completedPulls++;
                    float pullDamage = WeaverCrestPlugin.HeartGrabPullHitDamage.Value;
                    if (pullDamage > 0f)
                    {
                        ApplyHeartGrabHit(victim, pullDamage, false, true);
                    }
                }
                if (pullPhase >= 0f)
                {
                    pullPhase += Time.deltaTime;
                    // A yank lasts 0.3 seconds across eight frames. Progress 0.5 shows frame 4,
                    // and progress 1 gives 8, which is capped to 7.
                    float progress = Mathf.Clamp01(pullPhase / 0.3f);
                    heartGrabBody.SetFrameIndex(
                        "yank",
                        Mathf.Min(7, Mathf.FloorToInt(progress * 8f)),
                        0f);
                    if (progress >= 1f)
                    {
                        pullPhase = -1f;
                        if (completedPulls >= pullsRequired)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    heartGrabBody.SetFrameIndex("attach", 5, 0f);
                }
                HoldHeartGrabGravity();
                heroBody.linearVelocity = Vector2.zero;
                HoldHeartGrabVictim(victim);
                MaintainCounterVictimStunPose();
                yield return null;
            }
            // Reached when the loop exits for any reason, including an ineligible victim.
            ClearSuppressedAttackQueue();
        }

        // Moves the hero backwards and upwards off the held victim while the pull frames play.
        private IEnumerator DownDiveCarry(HealthManager victim)
        {
            float sign = hero.cState.facingRight ? 1f : -1f;
            Vector2 start = heroBody.position;
            // The end point lies DownDiveBladeHeight behind the facing direction and 3.1 units up.
            Vector2 end = start + new Vector2(-sign * DownDiveBladeHeight, 3.1f);
            float attachDuration = 0.27f;
            // The carry lasts 0.515 seconds in total. For the first 0.27 seconds, pull frames 0 to
            // 2 advance every 0.09 seconds. After that, frames count up from 3 every
            // HeartGrabTumbleFrameSeconds, capped at 9.
            float totalDuration = attachDuration + 0.245f;
            float elapsed = 0f;
            while (elapsed < totalDuration && IsHeartGrabRuntimeValid())
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / totalDuration);
                int tumbleFrame = elapsed < attachDuration
                    ? Mathf.Min(2, Mathf.FloorToInt(elapsed / 0.09f))
                    : Mathf.Min(9, 3
                        + Mathf.FloorToInt((elapsed - attachDuration) / HeartGrabTumbleFrameSeconds));
                heartGrabBody.SetFrameIndex("pull", tumbleFrame, 0f);
                // SmoothStep eases the carry in and out, so the hero starts and stops gently.
                Vector2 position = Vector2.Lerp(start, end, Mathf.SmoothStep(0f, 1f, progress));
                HoldHeartGrabGravity();
                heroBody.linearVelocity = Vector2.zero;
                // The body and the transform are both written, so the two agree within the frame.
                heroBody.position = position;
                hero.transform.position = new Vector3(
                    position.x, position.y, hero.transform.position.z);
                // Unlike the other loops, this one does not hold the victim. It only keeps the
                // victim suppressed while the victim is still eligible and held.
                if (IsWeaverAttackTargetEligible(victim) && counterGuardVictim != null)
                {
                    EnforceCounterGuardVictimSuppression(counterGuardVictim);
                }
                MaintainCounterVictimStunPose();
                yield return null;
            }
        }

        // Release payload. Regular enemies take their remaining health in one counter hit;
        // bosses receive cancel events followed by a rapid run of small hits.
        private IEnumerator ReleaseHeartCrush(HealthManager victim)
        {
            if (!IsWeaverAttackTargetEligible(victim))
            {
                yield break;
            }
            // The execution-boss check decides between the single lethal hit and the boss barrage.
            bool executionTarget = IsFinalExecutionBoss(victim);
            WeaverCrestPlugin.ModLog.LogInfo(
                $"Heart grab payload on '{victim.gameObject.name}' (boss={executionTarget}).");
            if (!executionTarget)
            {
                // A regular target with readable, positive health takes exactly that much as
                // direct counter damage. Only when health cannot be read does it fall back to a
                // 6-damage heart grab hit.
                if (TryReadFinalExecutionHealth(victim, out int regularRiposteHealth)
                    && regularRiposteHealth > 0)
                {
                    ApplyDirectWeaverCounterDamage(victim, regularRiposteHealth, true);
                    yield break;
                }
                ApplyHeartGrabHit(victim, 6f, true, false);
                yield break;
            }
            // Bosses get cancel events first. Then come eight hits of 0.55 damage spaced 0.07
            // seconds apart, about 0.56 seconds in all. Only the eighth hit passes true as the
            // third argument, as the regular fallback hit does.
            SendCrossSlashEnemyCancelEvents(victim.gameObject);
            for (int press = 0; press < 8; press++)
            {
                if (!IsWeaverAttackTargetEligible(victim))
                {
                    yield break;
                }
                ApplyHeartGrabHit(victim, 0.55f, press == 7, false);
                yield return WaitHeartGrab(0.07f, victim);
            }
        }

        // Plays the short heart crush pop at the given position, then removes it.
        private IEnumerator PlayHeartCrushPop(Vector2 position)
        {
            GameObject popObject = new GameObject("Weaver Heart Crush");
            popObject.transform.position = position;
            SpriteRenderer popRenderer = popObject.AddComponent<SpriteRenderer>();
            SetWeaverSceneSorting(popRenderer, 2);
            // Up to four frames at 0.0625 seconds each, waited in realtime so time scaling does
            // not stretch the pop.
            for (int frame = 0; frame < 4; frame++)
            {
                Sprite sprite = null;
                try
                {
                    sprite = WeaverImportedHornetBody.LoadSprite("WeaverCrest.Assets.Imported.JellyPop.", "pop", frame);
                }
                catch (Exception ex)
                {
                    WeaverCrestPlugin.ModLog.LogWarning($"Heart crush frame {frame} unavailable: {ex.Message}");
                }
                // A missing frame ends the animation early, and the object is still destroyed
                // afterwards.
                if (sprite == null)
                {
                    break;
                }
                popRenderer.sprite = sprite;
                yield return new WaitForSecondsRealtime(0.0625f);
            }
            Destroy(popObject);
        }

        // Grows the silk stream jet in, fades it out, stops its particle loops and finally
        // destroys the stream once the particles have had time to settle.
        private IEnumerator FadeHeartGrabSilkStream(GameObject root, List<ParticleSystem> loops, SpriteRenderer jet, bool realtime)
        {
            // Scale is clamped to 0.2..1.5 whatever the configuration holds.
            float streamScale = Mathf.Clamp(WeaverCrestPlugin.HeartGrabSilkStreamScale.Value, 0.2f, 1.5f);
            // Keeps the jet's existing mirror sign, since the scale is rewritten every frame
            // below.
            float facing = jet != null && jet.transform.localScale.x < 0f ? -1f : 1f;
            float elapsed = 0f;
            while (elapsed < SilkStreamGushSeconds && root != null)
            {
                // In realtime mode, unscaled time keeps the timeline at full speed during
                // slowdowns.
                elapsed += realtime ? Time.unscaledDeltaTime : Time.deltaTime;
                if (jet != null)
                {
                    // The jet grows in over 0.07 seconds, and its fade runs from 0.25 to 0.75
                    // seconds. At 0.5 seconds, grow is 1 and fade is 0.5, giving a size of 0.875
                    // times the scale and an alpha of 0.5. The Max keeps the size above zero on
                    // the first frame.
                    float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.07f));
                    float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - 0.25f) / 0.5f));
                    float size = streamScale * Mathf.Max(CrossSlashSkillCaptureScanInterval, grow) * Mathf.Lerp(0.75f, 1f, fade);
                    jet.transform.localScale = new Vector3(facing * size, size, 1f);
                    Color colour = jet.color;
                    colour.a = fade;
                    jet.color = colour;
                }
                yield return null;
            }
            for (int i = 0; i < loops.Count; i++)
            {
                if (loops[i] != null)
                {
                    // StopEmitting lets live particles finish; the half-second linger below gives
                    // them time before the root is destroyed.
                    loops[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            if (jet != null)
            {
                jet.enabled = false;
            }
            float linger = 0f;
            while (linger < 0.5f && root != null)
            {
                linger += realtime ? Time.unscaledDeltaTime : Time.deltaTime;
                yield return null;
            }
            // The root may already have been destroyed elsewhere, and Unity's null check covers
            // that.
            if (root != null)
            {
                Destroy(root);
            }
        }

        // One-hit counter: pass through the target, then land six timed slashes on it.
        private IEnumerator RunOneHitCounter(HealthManager target)
        {
            // If there is no usable target, link time ends and no execution state is touched.
            if (!IsExecutionTargetAvailable(target))
            {
                EndLinkTime();
                yield break;
            }
            ResolveOneHitCounterAssets();
            // Needs one loaded sprite for every body sprite name, or the counter is cancelled
            // before anything is set.
            if (oneHitBodySprites == null || oneHitBodySprites.Length != OneHitBodySpriteNames.Length)
            {
                WeaverCrestPlugin.ModLog.LogError("One-hit counter cancelled: required heart_death_hornet body frames are unavailable.");
                EndLinkTime();
                yield break;
            }
            // The execution fields are set here, before the try block, and the finally block
            // releases them.
            executionActive = true;
            oneHitCounterSceneGeneration = combatSceneGeneration;
            oneHitCounterSceneHandle = hero.gameObject.scene.handle;
            executionTarget = target;
            executionTargetCaptured = false;
            executionPinsTargetToHero = false;
            bool damageApplied = false;
            bool completed = false;
            try
            {
                // Turns off damage on pending nail and flurry slashes, so only the counter's own
                // hits land.
                hero.CancelAttack();
                DisableSlashDamage(NormalSlashField.GetValue(hero) as NailSlash);
                DisableSlashDamage(AlternateSlashField.GetValue(hero) as NailSlash);
                DisableSlashDamage(flurrySlash);
                PlayCounterOpeningHornetVoice();
                WeaverCrestPlugin.ModLog.LogInfo(
                    "One-hit counter timing: antic=" + OneHitCounterAnticDuration.ToString("0.###")
                    + "s, passSpeed=" + OneHitCounterTravelSpeed.ToString("0.###")
                    + ", pass=" + OneHitCounterMinTravelDuration.ToString("0.###")
                    + "-" + OneHitCounterMaxTravelDuration.ToString("0.###")
                    + "s, postPass=" + OneHitCounterDamageDelay.ToString("0.###")
                    + "s, hitInterval=" + OneHitCounterHitInterval.ToString("0.###") + "s.");
                yield return PlayOneHitCounterPassThrough(target);
                // If the target is gone after the pass, the slashes fall back to the hero's
                // position.
                Vector2 slashPoint = IsExecutionTargetAvailable(target)
                    ? (Vector2)target.TargetPoint
                    : (Vector2)hero.transform.position;
                yield return WaitOneHitCounterBeat(OneHitCounterDamageDelay, oneHitCounterTravelDirection);
                // Each hit re-reads the target point. Once the target is unavailable, the slashes
                // still appear at the last point but deal no damage. A scene change ends the loop,
                // and the finally block still runs.
                for (int hit = 0; hit < OneHitCounterHitCount; hit++)
                {
                    if (!IsOneHitCounterSceneValid())
                    {
                        yield break;
                    }
                    bool targetAvailable = IsExecutionTargetAvailable(target);
                    if (targetAvailable)
                    {
                        slashPoint = target.TargetPoint;
                        SpawnOneHitCounterSlash(slashPoint);
                        ApplyOneHitCounterDamage(target, hit);
                        damageApplied = true;
                    }
                    else
                    {
                        SpawnOneHitCounterSlash(slashPoint);
                    }
                    // No interval wait follows the last hit; the slash lifetime wait below takes
                    // its place.
                    if (hit + 1 < OneHitCounterHitCount)
                    {
                        yield return WaitOneHitCounterBeat(OneHitCounterHitInterval, oneHitCounterTravelDirection);
                    }
                }
                yield return WaitOneHitCounterBeat(OneHitCounterSlashLifetime, oneHitCounterTravelDirection);
                completed = true;
            }
            finally
            {
                // Scene validity is read before cleanup, and it decides the recovery voice, the
                // facing lock and the cooldown.
                bool sceneValid = IsOneHitCounterSceneValid();
                CleanupOneHitCounterVisuals();
                ReleaseExecutionTarget();
                EndLinkTime();
                ClearCounterResidualHeroMotion();
                if (completed && sceneValid)
                {
                    PlayCounterRecoveryHornetVoice();
                }
                // The facing lock is set only in a valid scene; otherwise it is reset to 0.
                oneHitCounterFacingLockUntil = sceneValid ? Time.unscaledTime + OneHitCounterFacingRecoveryLock : 0f;
                if (sceneValid)
                {
                    MaintainOneHitCounterFacing(oneHitCounterTravelDirection);
                }
                if (damageApplied && sceneValid)
                {
                    // Max keeps any longer invulnerability window that is already running, and
                    // adds at least one second from now only when damage landed.
                    counterRecoveryInvulnerabilityUntil = Mathf.Max(counterRecoveryInvulnerabilityUntil, Time.unscaledTime + 1f);
                    StartWeaverTimeCooldown();
                }
                executionRoutine = null;
            }
        }
    }
}
