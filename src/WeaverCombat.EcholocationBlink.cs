/*
 * Implements a blink teleport for the hero and its visual effects. Box-cast probes measure how far
 * a hero-sized box can travel before it meets solid colliders on layers 8 and 13, a scene
 * transition or the scene edge. The PlayBlink coroutine hides the hero, moves it and shows it
 * again, and EndBlink undoes its control, gravity and visibility changes when it finishes or is
 * cancelled. A decoy keeps nearby enemies facing the way they faced when the blink began, and the
 * flash effect builds its own sprite and particle objects. Shared fields such as blinkActive,
 * blinkRoutine, blinkHiddenRenderer and blinkDecoyHolds carry the state between these methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Gives the hero collider's box as an offset from the rigidbody position and a size stretched
    /// by SprintBodyVisualStretch. With no collider it returns false with a zero offset and a 0.5
    /// by 1.2 box. The callers here use the out values whatever it returns, so that fallback box is
    /// what gets probed.
    /// </summary>
    private bool GetBlinkBox(out Vector2 offset, out Vector2 size)
    {
        var collider = hero.GetComponent<Collider2D>();
        if (collider == null)
        {
            offset = Vector2.zero;
            size = new Vector2(0.5f, 1.2f);
            return false;
        }
        // The offset is taken relative to the body position, so adding it to any candidate
        // position gives where the collider's centre would sit there.
        offset = (Vector2)collider.bounds.center - heroBody.position;
        size = (Vector2)collider.bounds.size * SprintBodyVisualStretch;
        return true;
    }

    /// <summary>
    /// A spot is free when the box placed there overlaps no non-trigger collider on layers 8 or 13.
    /// Trigger volumes never count as blocking.
    /// </summary>
    private bool IsBlinkSpotFree(Vector2 position)
    {
        GetBlinkBox(out Vector2 offset, out Vector2 size);
        var overlaps = Physics2D.OverlapBoxAll(position + offset, size, 0f,
            (1 << 8) | (1 << 13));
        for (var i = 0; i < overlaps.Length; i++)
        {
            if (overlaps[i] && !overlaps[i].isTrigger)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns how far the box can travel, as the smallest of three limits: the solid hits, the
    /// transition margin and the scene bounds. For example, with a distance of 6 and a wall hit at
    /// 4.0 the limit becomes 3.92. A transition hit at 5 then lowers it to 3.5, and if that end
    /// point is outside the bounds it is cut back in 0.25 steps.
    /// </summary>
    private float GetBlinkClearDistance(Vector2 origin, Vector2 direction, float distance)
    {
        GetBlinkBox(out Vector2 offset, out Vector2 size);
        var hits = Physics2D.BoxCastAll(origin + offset, size,
            0f, direction, distance, (1 << 8) | (1 << 13));
        var cleared = distance;
        for (var i = 0; i < hits.Length; i++)
        {
            if (hits[i].collider && !hits[i].collider.isTrigger)
            {
                // Stops 0.08 short of the surface, and at zero when the cast starts already
                // touching.
                cleared = Mathf.Min(cleared, Mathf.Max(0f, hits[i].distance - 0.08f));
            }
        }
        // A scene-exit transition is a trigger, so the probe must ask for triggers explicitly.
        cleared = Mathf.Min(cleared,
            GetBlinkExitDistance(origin + offset, size, direction, distance));
        // The step is measured in multiples of direction, so it is 0.25 world units only for a
        // unit direction. The final Max turns an overshoot such as 0.1 - 0.25 = -0.15 into 0.
        while (cleared > 0f && !IsInsideBlinkSceneBounds(origin + direction * cleared))
        {
            cleared -= 0.25f;
        }
        return Mathf.Max(0f, cleared);
    }

    /// <summary>
    /// Briefly turns on the global queriesHitTriggers setting and restores it in finally, so a
    /// throwing cast cannot leave it changed. The cast has no layer mask and reaches 1.5 past the
    /// distance, so it catches transitions just beyond the end. Any hit under a TransitionPoint
    /// caps the result at 1.5 before it: with a distance of 4 and a transition at 5, the result is
    /// 3.5.
    /// </summary>
    private static float GetBlinkExitDistance(Vector2 from, Vector2 size, Vector2 direction, float distance)
    {
        var wasTouchingTriggers = Physics2D.queriesHitTriggers;
        RaycastHit2D[] hits;
        try
        {
            Physics2D.queriesHitTriggers = true;
            hits = Physics2D.BoxCastAll(from, size, 0f, direction, distance + 1.5f);
        }
        finally
        {
            Physics2D.queriesHitTriggers = wasTouchingTriggers;
        }

        var cleared = distance;
        for (var i = 0; i < hits.Length; i++)
        {
            var collider = hits[i].collider;
            if (collider && collider.GetComponentInParent<TransitionPoint>())
            {
                cleared = Mathf.Min(cleared, Mathf.Max(0f, hits[i].distance - 1.5f));
            }
        }
        return cleared;
    }

    /// <summary>
    /// A point counts as inside only when it is more than 1 unit within every edge of the rectangle
    /// from (0,0) to the scene size; with a sceneWidth of 40, x must lie in (1, 39). With no
    /// GameManager, or a width or height of 1 or less, every point counts as inside.
    /// </summary>
    private static bool IsInsideBlinkSceneBounds(Vector2 point)
    {
        var gameManager = GameManager.instance;
        if (!gameManager || gameManager.sceneWidth <= 1f || gameManager.sceneHeight <= 1f)
        {
            return true;
        }
        return point.x > 1f && point.x < gameManager.sceneWidth - 1f
            && point.y > 1f && point.y < gameManager.sceneHeight - 1f;
    }

    /// <summary>
    /// Moves shorter than 0.01 (a squared length under 0.0001) count as open without any checks.
    /// Otherwise a single ray is tested against layers 8 and 13, and then a half-size box is tested
    /// for transitions.
    /// </summary>
    private bool IsBlinkPathOpen(Vector2 from, Vector2 to)
    {
        var delta = to - from;
        if (delta.sqrMagnitude < 0.0001f)
        {
            return true;
        }
        if (Helper.IsRayHittingNoTriggers(from, delta.normalized, delta.magnitude,
                (1 << 8) | (1 << 13)))
        {
            return false;
        }

        GetBlinkBox(out _, out var size);
        // The exit distance reaches the full length, within 0.01, only when no transition is hit
        // closer than about the move length plus 1.5.
        var exitDistance = GetBlinkExitDistance(from, size * 0.5f, delta.normalized, delta.magnitude);
        return IsInsideBlinkSceneBounds(to) && exitDistance >= delta.magnitude - 0.01f;
    }

    /// <summary>
    /// Runs the blink as a coroutine. It hides the hero at the origin, plays the out frames, moves
    /// the hero, then plays the in frames and shows it again. The destination argument is only a
    /// fallback that a point behind the target can replace. EndBlink in finally restores state when
    /// the coroutine runs to the end. CancelBlink also calls EndBlink itself after stopping the
    /// routine.
    /// </summary>
    private IEnumerator PlayBlink(Vector2 destination, HealthManager target)
    {
        blinkActive = true;
        ResolveBlinkAssets();
        try
        {
            hero.CancelAttack();
            ClearSuppressedAttackQueue();
            // Control is taken only when the hero still has it, and blinkRelinquishedControl
            // records this so EndBlink gives back only what this blink took.
            if (!hero.controlReqlinquished)
            {
                // The flag is raised only for the duration of the call and lowered in finally,
                // even if the call throws.
                scriptedSkillControlChangeAllowed = true;
                try { hero.RelinquishControl(); }
                finally { scriptedSkillControlChangeAllowed = false; }
                blinkRelinquishedControl = true;
            }
            hero.AffectedByGravity(false);
            heroBody.linearVelocity = Vector2.zero;
            // The version returned here is what EndBlink releases; -1 means nothing is held.
            blinkAnimationControlVersion = AcquireWeaverAnimationControl();

            var origin = heroBody.position;
            PlayBlinkSound(origin);
            FlashBlinkHero(0.066f, 0.054f, 0.01f);
            yield return PlayBlinkTwirl(0.12f, origin, false);
            SetBlinkHeroHidden(true);
            BeginBlinkDecoy(origin);
            SpawnWeaverBlinkFlash(origin);
            yield return PlayBlinkTeleFrames("tele_out", 5, 9, origin);

            // The target is checked again after the out frames, so the behind point uses the
            // target's state at that moment.
            if (target && IsWeaverAttackTargetEligible(target))
            {
                if (TryFindBehindBlinkPoint(origin, target, out var exact))
                {
                    destination = exact;
                }
            }
            // Both the rigidbody and the transform are set, so the new position shows at once
            // instead of waiting for the physics step to sync it.
            heroBody.position = destination;
            // Both windows last 0.12 plus the configured seconds of unscaled time, so a window of
            // 0.3 gives 0.42. The unblockable window is set even with no target, and the backstab
            // window only with an eligible one.
            blinkUnblockableUntil = Time.unscaledTime + 0.12f + WeaverCrestPlugin.BlinkBackstabWindow.Value;
            hero.transform.position = new Vector3(destination.x, destination.y, hero.transform.position.z);
            if (target && IsWeaverAttackTargetEligible(target))
            {
                // Turns the hero toward the target, and a target at exactly the same x counts as
                // on the right.
                if (target.TargetPoint.x >= destination.x) { hero.FaceRight(); }
                else { hero.FaceLeft(); }
                blinkBackstabUntil = Time.unscaledTime + 0.12f + WeaverCrestPlugin.BlinkBackstabWindow.Value;
            }
            PlayBlinkClip(blinkArriveSound, destination);
            SpawnWeaverBlinkFlash(destination);
            yield return PlayBlinkTeleFrames("tele_in", 0, 2, destination);
            SetBlinkHeroHidden(false);
            FlashBlinkHero(1f / 1000f, 0.03f, 0.096f);
            yield return PlayBlinkTwirl(0.12f, destination, true);
        }
        finally
        {
            EndBlink();
        }
    }

    /// <summary>
    /// Shows frames first to last inclusive on a temporary object, so 5 to 9 is five frames, each
    /// held for BlinkTeleFrameSeconds. The object sits 0.01 in front of the hero in z, uses the
    /// hero's sorting and is mirrored in x when the hero faces right. Velocity is zeroed on every
    /// tick so the hero stays put with gravity off.
    /// </summary>
    private IEnumerator PlayBlinkTeleFrames(string sequence, int first, int last, Vector2 at)
    {
        var node = new GameObject("Weaver Blink Thread");
        node.transform.position = new Vector3(at.x, at.y, hero.transform.position.z - 0.01f);
        node.transform.localScale = new Vector3(hero.cState.facingRight ? -1f : 1f, 1f, 1f);
        var renderer = node.AddComponent<SpriteRenderer>();
        var heroRenderer = hero.GetComponent<Renderer>();
        if (heroRenderer)
        {
            renderer.sortingLayerID = heroRenderer.sortingLayerID;
            renderer.sortingOrder = heroRenderer.sortingOrder;
        }
        try
        {
            for (var frame = first; frame <= last; frame++)
            {
                Sprite sprite = null;
                try
                {
                    sprite = WeaverImportedHornetBody.LoadSprite(BlinkTelePrefix, sequence, frame);
                }
                catch (Exception exception)
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Blink thread frame " + sequence + " "
                        + frame + " unavailable: " + exception.Message);
                }
                renderer.sprite = sprite;
                var elapsed = 0f;
                while (elapsed < BlinkTeleFrameSeconds)
                {
                    elapsed += Time.deltaTime;
                    heroBody.linearVelocity = Vector2.zero;
                    yield return null;
                }
            }
        }
        finally
        {
            // Runs when the loop ends or the iterator is disposed, so the temporary object does
            // not outlive the sequence.
            Destroy(node);
        }
    }

    private void FlashBlinkHero(float timeUp, float stay, float timeDown)
    {
        var flash = hero.GetComponent<SpriteFlash>();
        if (flash)
        {
            flash.Flash(Color.white, 1f, timeUp, stay, timeDown, 0f, false, 0, 0, false);
        }
    }

    /// <summary>
    /// Hides the tk2dSprite's renderer when there is one, otherwise the hero's own Renderer. It
    /// remembers a renderer only if it turned it off itself, so unhiding re-enables just that one.
    /// With nothing remembered, unhiding does nothing, which lets EndBlink call it unconditionally.
    /// </summary>
    private void SetBlinkHeroHidden(bool hidden)
    {
        if (hidden)
        {
            var managedSprite = hero.GetComponent<tk2dSprite>();
            var renderer = managedSprite ? managedSprite.GetComponent<Renderer>()
                : hero.GetComponent<Renderer>();
            if (renderer && renderer.enabled)
            {
                renderer.enabled = false;
                blinkHiddenRenderer = renderer;
            }
        }
        else if (blinkHiddenRenderer)
        {
            blinkHiddenRenderer.enabled = true;
            blinkHiddenRenderer = null;
        }
    }

    /// <summary>
    /// Shared cleanup for a finished or cancelled blink. Hero calls are skipped when the hero is
    /// gone, but the flags are still reset and the invulnerability window still starts. A negative
    /// configured time gives zero seconds. The hero's attack cooldown field is set to zero.
    /// </summary>
    private void EndBlink()
    {
        SetBlinkHeroHidden(false);
        if (hero)
        {
            if (blinkAnimationControlVersion >= 0)
            {
                ReleaseWeaverAnimationControl(blinkAnimationControlVersion);
            }
            hero.AffectedByGravity(true);
            if (blinkRelinquishedControl)
            {
                hero.RegainControl();
            }
            AttackCooldownField.SetValue(hero, 0f);
        }
        blinkAnimationControlVersion = -1;
        blinkRelinquishedControl = false;
        blinkAttackCancelable = false;
        blinkInvulnerableUntil = Time.unscaledTime + Mathf.Max(0f, WeaverCrestPlugin.BlinkInvulnerability.Value);
        if (hero)
        {
            hero.ResetHardLandingTimer();
        }
        blinkActive = false;
        blinkRoutine = null;
    }

    /// <summary>
    /// Drops any earlier holds, then records the current facing sign of each eligible target within
    /// 12 units. The HashSet keeps a target with several colliders to one entry. A zero x scale is
    /// skipped because it has no sign to keep. Settings of zero seconds or less leave the list
    /// empty.
    /// </summary>
    private void BeginBlinkDecoy(Vector2 spot)
    {
        blinkDecoyHolds.Clear();
        var seconds = WeaverCrestPlugin.BlinkDecoySeconds.Value;
        if (seconds <= 0f)
        {
            return;
        }
        blinkDecoyUntil = Time.unscaledTime + 0.12f + seconds;
        var overlaps = Physics2D.OverlapCircleAll(spot, 12f);
        var remembered = new HashSet<HealthManager>();
        for (var i = 0; i < overlaps.Length; i++)
        {
            var collider = overlaps[i];
            if (!collider || !IsAirSpinHittableLayer(collider.gameObject)
                || collider.transform.IsChildOf(hero.transform)
                || WeaverNeedolinCharm.IsCharmedSource(collider.gameObject)
                || !TryGetWeaverAttackTarget(collider, out var target)
                || !IsWeaverAttackTargetEligible(target)
                || !remembered.Add(target))
            {
                continue;
            }
            var root = target.transform;
            var sign = root.localScale.x;
            if (Mathf.Abs(sign) < 0.0001f)
            {
                continue;
            }
            blinkDecoyHolds.Add(new BlinkDecoyHold { Target = target, Root = root, Sign = Mathf.Sign(sign) });
        }
    }

    /// <summary>
    /// Each call flips a held root's x scale back whenever its sign has changed, keeping the facing
    /// recorded at the blink's start. Holds whose root is gone or whose target is no longer
    /// eligible are removed, and all holds go when the window ends.
    /// </summary>
    internal void MaintainBlinkDecoy()
    {
        if (blinkDecoyHolds.Count == 0)
        {
            return;
        }
        if (Time.unscaledTime > blinkDecoyUntil)
        {
            blinkDecoyHolds.Clear();
            return;
        }
        // The loop runs backward so RemoveAt does not skip the entry that moves into the freed
        // slot.
        for (var i = blinkDecoyHolds.Count - 1; i >= 0; i--)
        {
            var hold = blinkDecoyHolds[i];
            if (!hold.Root || !IsWeaverAttackTargetEligible(hold.Target))
            {
                blinkDecoyHolds.RemoveAt(i);
                continue;
            }
            var scale = hold.Root.localScale;
            if (Mathf.Sign(scale.x) != hold.Sign)
            {
                scale.x = -scale.x;
                hold.Root.localScale = scale;
            }
        }
    }

    /// <summary>
    /// Removes every hold for the given target, so that target can turn freely again.
    /// </summary>
    internal void ReleaseBlinkDecoy(HealthManager target)
    {
        for (var i = blinkDecoyHolds.Count - 1; i >= 0; i--)
        {
            if (blinkDecoyHolds[i].Target == target)
            {
                blinkDecoyHolds.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Logs which moves were active, then cancels each one in turn, and does nothing when none is
    /// running.
    /// </summary>
    internal void EndWeaverMovesForWater()
    {
        var anyMoveActive = airSpinActive || downDiveActive || heartGrabActive || blinkActive;
        if (!anyMoveActive)
        {
            return;
        }
        WeaverCrestPlugin.ModLog.LogInfo("Entered water: ending air spin="
            + airSpinActive + ", down dive=" + downDiveActive + ", heart grab="
            + heartGrabActive + ", blink=" + blinkActive + ".");
        if (airSpinActive) { CancelAirSpinSlash(); }
        if (downDiveActive) { CancelDownDive(); }
        if (heartGrabActive) { CancelHeartGrab(); }
        if (blinkActive) { CancelBlink(); }
    }

    /// <summary>
    /// Stopping the routine first keeps it from running again after cleanup. The blinkActive check
    /// keeps EndBlink from running twice when the routine has already finished.
    /// </summary>
    private void CancelBlink()
    {
        if (blinkRoutine != null)
        {
            StopCoroutine(blinkRoutine);
            blinkRoutine = null;
        }
        if (blinkActive)
        {
            EndBlink();
        }
    }

    private static void PlayBlinkSound(Vector2 position)
    {
        PlayBlinkClip(blinkSound, position);
    }

    /// <summary>
    /// Does nothing for a missing clip; otherwise plays it once at the position with a pitch
    /// between 0.97 and 1.05.
    /// </summary>
    private static void PlayBlinkClip(AudioClip clip, Vector2 position)
    {
        if (!clip)
        {
            return;
        }
        var effect = new AudioEvent();
        effect.Clip = clip;
        effect.PitchMin = 0.97f;
        effect.PitchMax = 1.05f;
        effect.Volume = 1f;
        effect.SpawnAndPlayOneShot(position, null);
    }

    /// <summary>
    /// Builds the flash 0.2 above the position and 0.1 in front of the hero in z. It has five
    /// sprite layers plus strand and mote particles. Every renderer takes the hero's sorting order
    /// at spawn time, and the order arguments become depth ranks. The sprite renderers start with
    /// no sprite and go to AnimateWeaverBlinkFlash.
    /// </summary>
    private void SpawnWeaverBlinkFlash(Vector2 position)
    {
        var root = new GameObject("Weaver Blink Flash");
        root.transform.position = new Vector3(position.x, position.y + 0.2f,
            hero.transform.position.z - 0.1f);
        var layer = GetHeroSortingLayer();
        var order = 0;
        blinkFlashSortingOrder = GetHeroSortingOrder();
        var renderers = new List<SpriteRenderer>();
        renderers.Add(AddBlinkSprite(root, "generic_flash", Vector3.one * 1.55f, 0f, layer, order + 3));
        renderers.Add(AddBlinkSprite(root, "generic_flash (1)", new Vector3(0.55f, 1.68f, 1f), 62.8f, layer, order + 2));
        renderers.Add(AddBlinkSprite(root, "hornet_flash_effect", new Vector3(1.24f, 0.97f, 1f), 2.8f, layer, order + 4));
        renderers.Add(AddBlinkSprite(root, "glow", Vector3.one * 1.07f, 82.6f, layer, order + 1));
        renderers.Add(AddBlinkSprite(root, "glow (1)", Vector3.one * 6.07f, 82.6f, layer, order));
        AddBlinkStrands(root, layer, order + 5);
        AddBlinkMotes(root, layer, order + 6);
        StartCoroutine(AnimateWeaverBlinkFlash(root, renderers));
    }

    /// <summary>
    /// All flash renderers share one sorting order, so their depth sets which draws in front: rank
    /// 4 sits at local z -0.004 and rank 0 at 0.
    /// </summary>
    private static void SetBlinkFlashSorting(Renderer renderer, int layer, int rank)
    {
        renderer.sortingLayerID = layer;
        renderer.sortingOrder = blinkFlashSortingOrder;
        var localPosition = renderer.transform.localPosition;
        localPosition.z = -rank * 0.001f;
        renderer.transform.localPosition = localPosition;
    }

    private static SpriteRenderer AddBlinkSprite(GameObject root, string name, Vector3 scale,
        float rotation, int layer, int order)
    {
        var node = new GameObject(name);
        node.transform.SetParent(root.transform, false);
        node.transform.localScale = scale;
        node.transform.localRotation = Quaternion.Euler(0f, 0f, rotation);
        var renderer = node.AddComponent<SpriteRenderer>();
        SetBlinkFlashSorting(renderer, layer, order);
        return renderer;
    }

    /// <summary>
    /// Disables the renderer for a missing array, an index past the end or an empty slot, so gaps
    /// in the frame list show as nothing.
    /// </summary>
    private static void SetBlinkFrame(SpriteRenderer renderer, Sprite[] frames, int frame)
    {
        if (!renderer)
        {
            return;
        }
        if (frames == null || frame >= frames.Length || !frames[frame])
        {
            renderer.enabled = false;
            return;
        }
        renderer.enabled = true;
        renderer.sprite = frames[frame];
    }

    /// <summary>
    /// Returns null without the strand material. The system is stopped and cleared before setup
    /// because Unity rejects some main-module changes, such as duration, while a system is playing.
    /// </summary>
    private static ParticleSystem AddBlinkStrands(GameObject root, int layer, int order)
    {
        if (!silkStreamWispyMaterial)
        {
            return null;
        }
        var node = new GameObject("Strands");
        node.transform.SetParent(root.transform, false);
        var particles = node.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        // A 0.1 s non-looping burst at 800 per second emits about 80 particles, which matches
        // maxParticles.
        main.duration = 0.1f;
        main.loop = false;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 30f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.7f);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(0.5f, 0.75f);
        main.maxParticles = 80;
        main.startColor = new Color(0.84f, 0.84f, 0.84f, 1f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = particles.emission;
        emission.rateOverTime = 800f;
        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 2.964f;
        shape.arc = AirSpinSweepDegrees;
        var velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        velocity.y = new ParticleSystem.MinMaxCurve(5f, 15f);
        velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        var limit = particles.limitVelocityOverLifetime;
        limit.enabled = true;
        limit.limit = 1f;
        limit.dampen = 0.12f;
        var force = particles.forceOverLifetime;
        force.enabled = true;
        force.space = ParticleSystemSimulationSpace.World;
        force.x = new ParticleSystem.MinMaxCurve(-6f, 6f);
        force.y = new ParticleSystem.MinMaxCurve(-6f, 6f);
        force.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        var rotation = particles.rotationOverLifetime;
        rotation.enabled = true;
        rotation.z = new ParticleSystem.MinMaxCurve(-2.618f, 2.618f);
        var gradient = new Gradient();
        // Alpha stays full until 76% of each particle's life and then fades to zero.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.76f), new GradientAlphaKey(0f, 1f) });
        var color = particles.colorOverLifetime;
        color.enabled = true;
        color.color = new ParticleSystem.MinMaxGradient(gradient);
        var sheet = particles.textureSheetAnimation;
        sheet.enabled = true;
        sheet.numTilesX = 1;
        // Each particle takes one random row of a 1 by 4 sheet, so its look varies.
        sheet.numTilesY = 4;
        sheet.animation = ParticleSystemAnimationType.SingleRow;
        sheet.rowMode = ParticleSystemAnimationRowMode.Random;
        var renderer = node.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = silkStreamWispyMaterial;
        renderer.maxParticleSize = 0.5f;
        SetBlinkFlashSorting(renderer, layer, order);
        particles.Play(true);
        return particles;
    }

    /// <summary>
    /// Returns null without the orb material. At 1000 per second over 0.1 s it would emit 100
    /// particles, but maxParticles caps it at 50.
    /// </summary>
    private static ParticleSystem AddBlinkMotes(GameObject root, int layer, int order)
    {
        if (!blinkOrbMaterial)
        {
            return null;
        }
        var node = new GameObject("Particle Rest");
        node.transform.SetParent(root.transform, false);
        var particles = node.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.duration = 0.1f;
        main.loop = false;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 50f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
        // Negative gravity makes the motes drift upward.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.5f);
        main.maxParticles = 50;
        main.startColor = new ParticleSystem.MinMaxGradient(Color.white);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = particles.emission;
        emission.rateOverTime = 1000f;
        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 1f;
        shape.arc = AirSpinSweepDegrees;
        // A y scale of 0.01 flattens the circle into a thin band 3.18 wide.
        shape.scale = new Vector3(3.18f, 0.01f, 1.32f);
        var limit = particles.limitVelocityOverLifetime;
        limit.enabled = true;
        limit.limit = 1f;
        limit.dampen = 0.3f;
        var force = particles.forceOverLifetime;
        force.enabled = true;
        force.space = ParticleSystemSimulationSpace.World;
        force.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        force.y = new ParticleSystem.MinMaxCurve(0f, 2f);
        force.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        // Each mote grows from 0.12 to 0.99 of its size in the first 15% of its life, holds near
        // full size, then shrinks to nothing at the end.
        var scale = new AnimationCurve();
        scale.AddKey(0f, 0.12f);
        scale.AddKey(0.15f, 0.99f);
        scale.AddKey(0.83f, 0.95f);
        scale.AddKey(1f, 0f);
        var size = particles.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, scale);
        var renderer = node.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = blinkOrbMaterial;
        renderer.maxParticleSize = 0.5f;
        SetBlinkFlashSorting(renderer, layer, order);
        particles.Play(true);
        return particles;
    }
}
