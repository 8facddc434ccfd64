/*
 * Drives the timed, per-frame parts of the Weaver crest's blink, Brutal Smash and counter-guard
 * moves as Unity coroutines that the rest of WeaverCombat starts. Most loops run on unscaled time,
 * so they keep going through freeze frames and time-scale changes; each re-checks its exit
 * conditions every frame. The Brutal Smash coroutines capture a generation number and stop as soon
 * as brutalSmashFallGeneration no longer matches it. The counter-guard path sets up control,
 * gravity and protection first, then steps through antic, stance and either a stance end or a
 * parry and riposte, and CleanupCounterGuard runs in a finally block on every exit from that try.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using tk2dRuntime.TileMap;
using UObject = UnityEngine.Object;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Holds the hero at a fixed point for the given seconds while showing a twirl pose. It
        /// picks the ground or air twirl clip, falling back to the air clip, and then sets sprite
        /// frames by hand instead of letting the animator run.
        /// </summary>
        private IEnumerator PlayBlinkTwirl(float seconds, Vector2 hold, bool attackCancels)
        {
            tk2dSpriteAnimator animator = hero.GetComponent<tk2dSpriteAnimator>();
            tk2dSprite sprite = hero.GetComponent<tk2dSprite>();
            tk2dSpriteAnimationClip clip = animator != null
                ? animator.GetClipByName(hero.cState.onGround ? "BindCharge Twirl Ground" : "BindCharge Twirl Air")
                : null;
            if (clip == null && animator != null)
                clip = animator.GetClipByName("BindCharge Twirl Air");
            if (clip != null && animator != null)
            {
                // Playing and then stopping the clip makes it current without letting the animator
                // advance it, so the manual SetSprite calls below are not overwritten.
                animator.Play(clip);
                animator.Stop();
            }

            float elapsed = 0f;
            while (elapsed < seconds)
            {
                elapsed += Time.deltaTime;
                if (clip != null && sprite != null && clip.frames != null && clip.frames.Length > 0)
                {
                    // Frames 1 to 6 of the clip are spread evenly over the hold; shorter clips
                    // shrink this range, and a one-frame clip uses frame 0 throughout. With 10
                    // frames: last 6, first 1, count 6, and at half the duration floor(0.5*6)=3
                    // gives index 4.
                    int lastFrame = Mathf.Min(6, clip.frames.Length - 1);
                    int firstFrame = Mathf.Min(1, lastFrame);
                    int frameCount = lastFrame - firstFrame + 1;
                    // Clamping to frameCount - 1 keeps progress 1.0 from indexing one frame past
                    // the last chosen frame.
                    int frameIndex = firstFrame + Mathf.Min(frameCount - 1,
                        Mathf.FloorToInt(Mathf.Clamp01(elapsed / seconds) * frameCount));
                    tk2dSpriteAnimationFrame frame = clip.frames[frameIndex];
                    sprite.SetSprite(frame.spriteCollection, frame.spriteId);
                }
                // Velocity and position are pinned again on every frame so gravity or other
                // movement cannot drift the hero during the hold.
                heroBody.linearVelocity = Vector2.zero;
                heroBody.position = hold;
                blinkAttackCancelable = attackCancels;
                yield return null;
            }
            // Attack cancelling is allowed only while the hold is running and is cleared once the
            // loop finishes.
            blinkAttackCancelable = false;
        }

        /// <summary>
        /// Animates a blink flash for 0.36 s and then removes it. Renderers 0 and 1 play the
        /// generic flash, 2 plays the Hornet flash, and 3 and 4 are glows, so the list needs at
        /// least five entries. Afterwards all renderers are hidden, and root is destroyed 0.85 s
        /// later.
        /// </summary>
        private IEnumerator AnimateWeaverBlinkFlash(GameObject root, List<SpriteRenderer> renderers)
        {
            float elapsed = 0f;
            while (elapsed < 0.36f && root != null)
            {
                elapsed += Time.deltaTime;
                // Flash frames advance at 24 per second, e.g. 0.1 s elapsed gives frame 2.
                int frame = Mathf.FloorToInt(elapsed * 24f);
                SetBlinkFrame(renderers[0], blinkGenericFlash, frame);
                SetBlinkFrame(renderers[1], blinkGenericFlash, frame);
                SetBlinkFrame(renderers[2], blinkHornetFlash, frame);
                // Glow alpha rises linearly to 1 over the first 0.06 s and then falls to 0 over
                // the next 0.3 s; at 0.21 s it is 1 - 0.15/0.3 = 0.5.
                float glowAlpha = elapsed < 0.06f
                    ? elapsed / 0.06f
                    : 1f - Mathf.Clamp01((elapsed - 0.06f) / 0.3f);
                for (int i = 3; i < 5; i++)
                {
                    SpriteRenderer glow = renderers[i];
                    if (glow != null)
                    {
                        glow.sprite = blinkGlow;
                        // The inner glow is drawn at 0.9 of that alpha and the outer one at 0.35.
                        glow.color = new Color(1f, 1f, 1f, glowAlpha * (i == 3 ? 0.9f : 0.35f));
                    }
                }
                yield return null;
            }

            // If root was destroyed during the animation, there is nothing left to hide or
            // destroy.
            if (root == null)
                yield break;

            for (int i = 0; i < renderers.Count; i++)
            {
                if (renderers[i] != null)
                    renderers[i].enabled = false;
            }
            // WaitForSeconds uses scaled time, unlike the unscaled timing in the rest of these
            // coroutines.
            yield return new WaitForSeconds(0.85f);
            if (root != null)
                Destroy(root);
        }

        /// <summary>
        /// Pops a Brutal Smash visual into view over the configured duration. A zero or negative
        /// duration skips the effect. Base colours are cached, including those of inactive
        /// children, so alpha can be faded from them and restored exactly at the end.
        /// </summary>
        private IEnumerator BrutalSmashAppear(GameObject visual)
        {
            float appearDuration = WeaverCrestPlugin.BrutalSmashAppearDuration.Value;
            if (visual == null || appearDuration <= 0f)
                yield break;

            SpriteRenderer[] renderers = visual.GetComponentsInChildren<SpriteRenderer>(true);
            Color[] baseColours = new Color[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
                baseColours[i] = renderers[i].color;

            float timer = 0f;
            while (visual != null && timer < appearDuration)
            {
                // The timer is advanced after use, so the first frame draws at progress 0.
                float progress = Mathf.Clamp01(timer / appearDuration);
                float overshoot = 1.9f;
                float backOffset = progress - 1f;
                // Back-ease-out curve with overshoot 1.9: progress 0 gives 0, which the floor
                // below raises; progress 0.5 gives 1 - 0.3625 + 0.475 = 1.1125; progress 1 gives
                // exactly 1.
                float elasticScale = 1f +
                                     (overshoot + 1f) * backOffset * backOffset * backOffset +
                                     overshoot * backOffset * backOffset;
                // The width starts stretched at 1.6 and settles to 1, easing faster near the end
                // because progress is squared.
                float horizontal = Mathf.Lerp(1.6f, 1f, progress * progress);
                float vertical = Mathf.Max(CrossSlashSkillCaptureScanInterval, elasticScale);

                visual.transform.localScale = new Vector3(horizontal, vertical, 1f);

                // Alpha reaches full strength by 45% of the duration and stays there.
                float fadeIn = Mathf.Clamp01(progress / 0.45f);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null)
                        continue;
                    Color colour = baseColours[i];
                    colour.a *= fadeIn;
                    renderers[i].color = colour;
                }

                timer += Time.unscaledDeltaTime;
                yield return null;
            }

            if (visual == null)
                yield break;

            // Snaps to the final scale and colours, since the last frame of the loop stops short
            // of progress 1.
            visual.transform.localScale = Vector3.one;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                    renderers[i].color = baseColours[i];
            }
        }

        /// <summary>
        /// Runs the Brutal Smash blast at centre for the configured damage window, or with defaults
        /// of radius 5 and 0.5 s when those config entries are null. On each frame it scans the
        /// layer-11 bit for enemies and damages each HealthManager once, with a factor of 3. It
        /// then scans every layer except layer 2 for world objects to interact with. The loop stops
        /// when the generation changes, the hero is gone, or the Weaver crest is unequipped.
        /// </summary>
        private IEnumerator ExplodeBrutalSmash(Vector2 centre, NailSlash interactionSlash,
            DamageEnemies interactionDamager, Collider2D interactionCollider,
            HashSet<int> interactedObjects, int explosionGeneration)
        {
            CreateBrutalSmashExplosionVisual(centre);

            int explosionMask = 2048;
            float explosionRadius = WeaverCrestPlugin.BrutalSmashExplosionRadius != null
                ? WeaverCrestPlugin.BrutalSmashExplosionRadius.Value : 5f;
            float explosionDamageDuration = WeaverCrestPlugin.BrutalSmashExplosionDamageDuration != null
                ? WeaverCrestPlugin.BrutalSmashExplosionDamageDuration.Value : 0.5f;
            HashSet<HealthManager> enemiesHit = new HashSet<HealthManager>();
            bool freezeMomentRequested = false;
            float explosionStart = Time.unscaledTime;
            while (explosionGeneration == brutalSmashFallGeneration
                   && hero != null
                   && IsWeaverEquipped())
            {
                Collider2D[] explosionHits = WeaverAttackQueries.OverlapCircleAll(
                    centre, explosionRadius, explosionMask, float.NegativeInfinity, float.PositiveInfinity,
                    "ExplodeBrutalSmash");
                for (int i = 0; i < explosionHits.Length; i++)
                {
                    HealthManager target;
                    if (!TryGetWeaverAttackTarget(explosionHits[i], out target))
                        continue;

                    // HashSet.Add returns false for a target already hit, so a target found on
                    // later frames or through several colliders takes damage once.
                    if (enemiesHit.Add(target))
                    {
                        ApplyBrutalSmashDamage(target, 3f, centre, false);
                        // A successful smash gets one extra-heavy impact freeze.
                        if (!freezeMomentRequested && GameManager.instance != null)
                        {
                            freezeMomentRequested = true;
                            GameManager.instance.FreezeMoment(
                                GlobalEnums.FreezeMomentTypes.ExtraHitFreeze, null);
                        }
                    }
                }
                Collider2D[] worldHits = WeaverAttackQueries.OverlapCircleAll(
                    centre, explosionRadius, -5, float.NegativeInfinity, float.PositiveInfinity,
                    "ExplodeBrutalSmash");
                for (int i = 0; i < worldHits.Length; i++)
                {
                    HealthManager target;
                    // Colliders that resolve to an attack target were handled by the enemy pass,
                    // so they are skipped as world interactions.
                    if (TryGetWeaverAttackTarget(worldHits[i], out target))
                        continue;
                    TryApplyBrutalSmashWorldInteraction(
                        worldHits[i], centre, interactionSlash,
                        interactionDamager, interactionCollider, interactedObjects);
                }
                // A non-positive damage duration gives exactly one scan pass.
                if (explosionDamageDuration <= 0f)
                    break;
                yield return null;
                // The elapsed check comes after the yield, so each pass is followed by a frame
                // before the window is tested; time is counted from before the first scan.
                if (Time.unscaledTime - explosionStart >= explosionDamageDuration)
                    break;
            }
        }

        /// <summary>
        /// Pulls a hit enemy down and damages it when it lands after a long enough fall. The
        /// enemy's start height and gravity are saved, gravity is raised to at least
        /// DownDiveBladeWidth, horizontal speed is cut to 15% and a downward speed of 2 is set. The
        /// coroutine then polls for ground for up to 2.4 s of unscaled time.
        /// </summary>
        private IEnumerator WaitForBrutalSmashSlamThenExplode(
            HealthManager target, int fallGeneration)
        {
            if (!IsWeaverAttackTargetEligible(target))
                yield break;
            Rigidbody2D body = target.GetComponentInParent<Rigidbody2D>();
            if (body == null)
                yield break;

            float enemyStart = target.TargetPoint.y;
            float initialGravity = body.gravityScale;
            PlayBrutalSmashFallAnimation(target);
            body.gravityScale = Mathf.Max(DownDiveBladeWidth, initialGravity);
            body.linearVelocity = new Vector2(body.linearVelocity.x * 0.15f, -2f);

            float elapsed = 0f;
            bool impacted = false;
            // GetMask returns 0 when none of these layers exist; then no ray is cast, impact never
            // happens and the loop only times out.
            int groundMask = LayerMask.GetMask("Terrain", "Soft Terrain", "Hero Platform", "Platform");
            try
            {
                while (fallGeneration == brutalSmashFallGeneration
                       && elapsed < 2.4f
                       && IsWeaverAttackTargetEligible(target))
                {
                    elapsed += Time.unscaledDeltaTime;
                    if (groundMask != 0)
                    {
                        // Ground counts only within 0.6 units below the target point, and only
                        // while the body is not rising faster than 0.5.
                        RaycastHit2D contact = Physics2D.Raycast(
                            target.TargetPoint, Vector2.down,
                            0.6f, groundMask);
                        if (contact.collider != null && body.linearVelocity.y <= 0.5f)
                        {
                            impacted = true;
                            break;
                        }
                    }
                    yield return null;
                }

                // Measure only height lost after the entity begins the smash this coroutine triggered.
                float verticalDrop = Mathf.Max(0f, enemyStart - target.TargetPoint.y);
                // Damage needs the same generation, a detected impact, a drop of at least
                // BrutalSmashMinimumFallHeight and a still-eligible target; a timeout or a
                // cancelled smash deals nothing.
                if (fallGeneration == brutalSmashFallGeneration
                    && impacted
                    && verticalDrop >= BrutalSmashMinimumFallHeight
                    && IsWeaverAttackTargetEligible(target))
                {
                    // Apply damage on impact, scaled by the height fallen.
                    float bonus = 1f + verticalDrop
                        * BrutalSmashFallDamagePerUnit;
                    ApplyBrutalSmashDamage(target, bonus, target.TargetPoint, true);
                }
            }
            finally
            {
                // The finally block restores gravity whichever way the loop ended: impact,
                // timeout, generation change or an ineligible target.
                if (body != null)
                {
                    // Restore the gravity the enemy had before the smash.
                    body.gravityScale = initialGravity;
                }
            }
        }

        /// <summary>
        /// Runs a full counter guard: setup, a 0.09 s antic, a stance lasting up to 0.4 s in total,
        /// and then either a stance end when nothing was blocked or a facing turn, parry sound,
        /// shake, 0.07 s freeze and riposte.
        /// </summary>
        private IEnumerator CounterGuardRoutine()
        {
            try
            {
                EnsureCounterAssets();
                hero.CancelAttack();
                // Control is taken only if the hero still has it, and
                // counterGuardRelinquishedControl records that this routine was the one that took
                // it.
                if (!hero.controlReqlinquished)
                {
                    // The allow flag is raised only for the RelinquishControl call and is dropped
                    // even if that call throws.
                    scriptedSkillControlChangeAllowed = true;
                    try
                    {
                        hero.RelinquishControl();
                    }
                    finally
                    {
                        scriptedSkillControlChangeAllowed = false;
                    }
                    counterGuardRelinquishedControl = true;
                }
                if (heroBody != null)
                    heroBody.linearVelocity = Vector2.zero;
                hero.AffectedByGravity(false);
                counterGuardAnimationControlVersion = AcquireWeaverAnimationControl();
                StartCounterGuardProtection();
                StartNativeCounterGuardStance();
                BeginCounterImportedBody();

                float stanceTime = 0f;
                // Three antic frames of 0.03 s each (0.09 / 3); their time also counts toward the
                // 0.4 s stance limit. This loop detects a block through counterGuardTriggered
                // rather than through the scan's return value.
                for (int anticFrame = 0; anticFrame < 3 && !counterGuardTriggered; anticFrame++)
                {
                    SetCounterImportedFrame("stance_antic", anticFrame);
                    float frameTime = 0f;
                    while (!counterGuardTriggered && frameTime < 0.09f / 3f)
                    {
                        frameTime += Time.unscaledDeltaTime;
                        stanceTime += Time.unscaledDeltaTime;
                        ScanCounterGuardContacts();
                        MaintainCounterImportedBody();
                        HoldCounterHeroGrounded();
                        MaintainCounterGuardProtection();
                        yield return null;
                    }
                }

                int stanceFrame = 0;
                float stanceFrameTime = 0f;
                while (!counterGuardTriggered && stanceTime < 0.4f)
                {
                    SetCounterImportedFrame("stance", stanceFrame);
                    float delta = Time.unscaledDeltaTime;
                    stanceTime += delta;
                    stanceFrameTime += delta;
                    if (ScanCounterGuardContacts())
                        break;
                    // The stance advances one frame per 1/12 s and stops at frame 3, holding it;
                    // the timer is reset to 0, so any leftover time is dropped.
                    if (stanceFrameTime >= 1f / 12f)
                    {
                        stanceFrameTime = 0f;
                        stanceFrame = Mathf.Min(3, stanceFrame + 1);
                    }
                    MaintainCounterImportedBody();
                    HoldCounterHeroGrounded();
                    MaintainCounterGuardProtection();
                    yield return null;
                }

                if (!counterGuardTriggered)
                {
                    WeaverCrestPlugin.ModLog.LogInfo("Counter guard: stance ended with nothing blocked.");
                    EndNativeCounterGuardStance(false);
                    SetCounterImportedFrame("stance_end", 0);
                    // Each of the two stance_end frames is held for 0.09 s before the routine
                    // exits through the finally block.
                    yield return WaitCounterGuard(0.09f, false);
                    SetCounterImportedFrame("stance_end", 1);
                    yield return WaitCounterGuard(0.09f, false);
                    yield break;
                }

                EndNativeCounterGuardStance(true);
                FaceCounterGuardAttacker();
                SetCounterImportedFrame("swing_antic", 0);
                // The parry sound plays at the rigidbody position when there is one, otherwise at
                // the hero transform.
                PlayCounterNativeParrySound(heroBody != null
                    ? heroBody.position
                    : (Vector2)hero.transform.position);
                PlayPhantomDiveShake(GlobalSettings.Camera.AverageShakeQuick, ChargedWhipInputClose, 0.12f);
                yield return FreezeCounterThrow(0.07f);
                yield return PlayCounterRiposte();
            }
            finally
            {
                CleanupCounterGuard();
            }
        }

        /// <summary>
        /// Dashes the hero toward a counter target unless it is already within
        /// CounterRushThreshold, in which case the hero only turns to face it. The stop point is
        /// CounterTargetDistance short of the target along the line, or 0.5 units before any
        /// environment wall the ray hits.
        /// </summary>
        private IEnumerator RushToCounterGuardTarget(HealthManager target, tk2dSpriteAnimator bodyAnimator)
        {
            Vector2 start = heroBody != null ? heroBody.position : (Vector2)hero.transform.position;
            Vector2 targetPoint = target.TargetPoint;
            Vector2 offset = targetPoint - start;
            if (offset.magnitude <= CounterRushThreshold)
            {
                FaceCounterGuardTarget(target);
                yield break;
            }

            Vector2 direction = offset.normalized;
            Vector2 destination = targetPoint - direction * CounterTargetDistance;
            RaycastHit2D wallHit = Physics2D.Raycast(
                start, direction, Mathf.Max(0f, Vector2.Distance(start, destination)), GlideCrestCache.EnvironmentLayerMask);
            if (wallHit.collider != null)
                destination = wallHit.point - direction * 0.5f;
            // The dash takes distance / CounterRushSpeed seconds, clamped to 0.075–0.24 s, so very
            // short and very long rushes still take a set range of time.
            float duration = Mathf.Clamp(Vector2.Distance(start, destination) / CounterRushSpeed, 0.075f, 0.24f);
            PlayPhantomDiveRiseAnimation(bodyAnimator);
            BeginSprintBodyProxy();
            try
            {
                float elapsed = 0f;
                Vector2 previous = start;
                while (elapsed < duration && IsCounterGuardTargetAvailable(target))
                {
                    elapsed += Time.unscaledDeltaTime;
                    float progress = Mathf.Clamp01(elapsed / duration);
                    // SmoothStep eases the movement in and out, and the sign of direction.x sets
                    // the facing.
                    Vector2 position = Vector2.Lerp(start, destination, Mathf.SmoothStep(0f, 1f, progress));
                    SetCrossSlashHeroPosition(position, direction.x >= 0f);
                    UpdateSprintBodyProxy(position - previous, 0f);
                    SpawnSprintBodyMotionBlur(previous, position, 0.75f);
                    previous = position;
                    MaintainCounterGuardProtection();
                    yield return null;
                }
                // The hero is placed on the destination after the loop even if the target stopped
                // being available partway through.
                SetCrossSlashHeroPosition(destination, direction.x >= 0f);
            }
            finally
            {
                EndSprintBodyProxy();
            }
        }

        /// <summary>
        /// Sweeps a riposte beat from "from" to "to" over 0.34 s per unit of range; for example 0
        /// to 0.5 lasts 0.17 s, and a range of zero or less does not run at all.
        /// </summary>
        private IEnumerator SweepCounterRiposte(string sequence, int beat, float from, float to, float facing)
        {
            float duration = 0.34f * (to - from);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                float delta = Time.unscaledDeltaTime;
                float sweep = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
                // Only the catches appended by this frame's call, from the old count onward, are
                // hit, so earlier catches are not struck again.
                int firstNewCatch = counterRiposteCatches.Count;
                if (CatchCounterRiposteTargets(sequence, beat, facing, sweep) > 0)
                {
                    for (int i = firstNewCatch; i < counterRiposteCatches.Count; i++)
                        HitCounterRiposteCatch(counterRiposteCatches[i], beat, facing);
                }
                MaintainCounterRiposteFrame(sweep, facing);
                yield return null;
                // The delta read before the yield is added after it, so the first frame samples
                // the sweep exactly at "from".
                elapsed += delta;
            }
        }
    }
}
