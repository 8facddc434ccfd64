/*
 * Builds and drives the visuals for the Brutal Smash skill. It decides whether a struck enemy
 * counts as airborne and, after a delay, kills it and plays a death clip. It spawns the projectile
 * sprite, or a LineRenderer shape when the embedded sprite is missing, along with afterimages, the
 * final energy overlay and splash, explosions, star flashes and the Eva Heal aim marker. Most
 * effects are plain GameObjects whose fades and frame swaps run as coroutines on this component,
 * timed with unscaled time. brutalSmashFallGeneration lets a cancel invalidate pending drops, and
 * the aim-marker fields are cleared together on teardown or hand-off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TeamCherry.NestedFadeGroup;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// A target counts as flying only if it is not a final-execution boss, has no stun FSM, and has
    /// a dynamic Rigidbody2D on itself or a parent. It must also have no ground within 2.5 units
    /// below its target point, and either near-zero gravity or a vertical speed above -0.2. For
    /// example, with gravity 1, no ground and vy -0.1 it counts as flying; with vy -3 it does not.
    /// </summary>
    private bool IsBrutalSmashFlyingTarget(HealthManager target)
    {
        if (target == null || IsFinalExecutionBoss(target) || HasBrutalSmashStunController(target)) return false;
        Rigidbody2D body = target != null ? target.GetComponentInParent<Rigidbody2D>() : null;
        if (body == null || body.bodyType != RigidbodyType2D.Dynamic) return false;
        // GetMask returns 0 when none of these layers exist, and in that case gravity scale alone
        // decides.
        int groundMask = LayerMask.GetMask("Terrain", "Soft Terrain", "Hero Platform", "Platform");
        if (groundMask == 0) return body.gravityScale <= 0.01f;
        RaycastHit2D ground = Physics2D.Raycast(target.TargetPoint, Vector2.down, 2.5f, groundMask);
        return ground.collider == null && (body.gravityScale <= 0.01f || body.linearVelocity.y > -0.2f);
    }

    /// <summary>
    /// Inactive children are searched too. A single FSM named "Stun Control" or "Stun", or one
    /// declaring a "Stun Damage" float, is enough to exclude the target from the flying drop.
    /// </summary>
    private static bool HasBrutalSmashStunController(HealthManager target)
    {
        PlayMakerFSM[] fsms = target.GetComponentsInChildren<PlayMakerFSM>(true);
        for (int index = 0; index < fsms.Length; index++)
        {
            if (fsms[index].FsmName == "Stun Control" || fsms[index].FsmName == "Stun" ||
                fsms[index].FsmVariables.FindFsmFloat("Stun Damage") != null) return true;
        }
        return false;
    }

    /// <summary>
    /// The generation is captured when the coroutine starts. CancelBrutalSmashSkill increments
    /// brutalSmashFallGeneration unless it is preserving a released projectile, so after a cancel
    /// the check after the wait fails and the drop is skipped.
    /// </summary>
    private IEnumerator DropBrutalSmashFlyingTarget(HealthManager target, int fallGeneration)
    {
        // The wait ends 0.45 seconds before the hold time runs out.
        yield return Wait(BrutalSmashHoldSeconds - 0.45f);
        if (target == null || fallGeneration != brutalSmashFallGeneration) yield break;
        // The damage always exceeds the remaining health: hp 30 with overflow 5 applies 36.
        target.ApplyExtraDamage(target.hp + target.overFlowHp + 1);
        target.SetGeoSmall(0);
        target.SetGeoMedium(0);
        target.SetGeoLarge(0);
        PlayBrutalSmashFallAnimation(target);
    }

    /// <summary>
    /// Scans every sprite animator under the target, including inactive ones, for a clip whose name
    /// contains "death" or "die" in any case. The return stops the whole search at the first match,
    /// so at most one animator plays a clip. If nothing matches, no animation changes.
    /// </summary>
    private static void PlayBrutalSmashFallAnimation(HealthManager target)
    {
        tk2dSpriteAnimator[] animators = target.GetComponentsInChildren<tk2dSpriteAnimator>(true);
        foreach (tk2dSpriteAnimator animator in animators)
        {
            tk2dSpriteAnimation library = animator != null ? animator.Library : null;
            if (library == null || library.clips == null) continue;
            for (int index = 0; index < library.clips.Length; index++)
            {
                tk2dSpriteAnimationClip clip = library.clips[index];
                if (clip == null) continue;
                if (clip.name.IndexOf("death", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    clip.name.IndexOf("die", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    animator.Play(clip);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The root's local +X faces the flight direction. The scaled child holds the glow sprite and
    /// the grandchild core inherits that scale, with sorting offsets 5 and 6 placing the core above
    /// the glow. The method never destroys what it builds, so the caller owns the returned root's
    /// lifetime.
    /// </summary>
    private GameObject CreateBrutalSmashProjectileVisual(Vector2 position, Vector2 direction)
    {
        Sprite sprite = GetEmbeddedBrutalSmashProjectileSprite();
        if (sprite == null) return CreateBrutalSmashProjectileCodeFallback(position, direction);
        GameObject root = new GameObject("Weaver Brutal Smash Projectile (white crescent)");
        root.transform.position = position;
        root.transform.right = direction;
        GameObject embeddedArt = new GameObject("Widened white blade-wave art");
        embeddedArt.transform.SetParent(root.transform, false);
        embeddedArt.transform.localScale = new Vector3(
            BrutalSmashProjectileVisualScaleX,
            BrutalSmashProjectileVisualScaleY,
            1f);
        SpriteRenderer outerGlow = embeddedArt.AddComponent<SpriteRenderer>();
        outerGlow.sprite = GetEmbeddedBrutalSmashProjectileGlowSprite();
        outerGlow.color = new Color(1f, 1f, 1f, CounterGuardWindow);
        SetBrutalSmashRendererSorting(outerGlow, 5);
        GameObject embeddedCore = new GameObject("White blade-wave core");
        embeddedCore.transform.SetParent(embeddedArt.transform, false);
        SpriteRenderer core = embeddedCore.AddComponent<SpriteRenderer>();
        core.sprite = sprite;
        core.color = Color.white;
        SetBrutalSmashRendererSorting(core, 6);
        return root;
    }

    /// <summary>
    /// The energy object is parented to the projectile so it travels with it. The back and front
    /// renderers use the same frame array, with the front two frames ahead, and sorting offsets 4
    /// and 8 sit either side of the projectile's 5 and 6. The animation coroutine ends on its own
    /// once the projectile hierarchy is destroyed.
    /// </summary>
    private void AttachBrutalSmashFinalSuperjumpEnergy(Transform projectileRoot)
    {
        Sprite[] frames = GetEmbeddedBrutalSmashFinalSuperjumpEnergyFrames();
        if (projectileRoot == null || frames == null || frames.Length == 0) return;
        // The flag keeps this info message to one line per component instance, however many
        // projectiles are fired.
        if (!brutalSmashFinalSuperjumpEnergyPlayedLogged)
        {
            brutalSmashFinalSuperjumpEnergyPlayedLogged = true;
            WeaverCrestPlugin.ModLog.LogInfo(
                "Brutal Smash projectile: playing the verified Abyss Cocoon " +
                "final_superjump_hornet_energy_effect front/back sequence.");
        }
        GameObject energy = new GameObject("LOST_LACE final_superjump_hornet_energy_effect");
        energy.transform.SetParent(projectileRoot, false);
        // Because of this -90° turn, the energy's local X runs along the projectile's vertical
        // axis.
        energy.transform.localRotation = Quaternion.Euler(0f, 0f, -90f);
        ApplyBrutalSmashFinalEnergyTransform(energy.transform);

        GameObject back = new GameObject("final_superjump_energy back");
        back.transform.SetParent(energy.transform, false);
        back.transform.localPosition = new Vector3(0.057429f, -0.7629693f, 0.084754f);
        back.transform.localScale = new Vector3(-0.9842595f, 1.1375f, 1f);
        SpriteRenderer backRenderer = back.AddComponent<SpriteRenderer>();
        backRenderer.sprite = frames[0];
        backRenderer.color = new Color(1f, 1f, 1f, 157f / 255f);
        SetBrutalSmashRendererSorting(backRenderer, 4);

        GameObject front = new GameObject("final_superjump_energy front");
        front.transform.SetParent(energy.transform, false);
        front.transform.localPosition = new Vector3(0.057429f, -1.71f, -0.04f);
        front.transform.localScale = new Vector3(-0.9842595f, 1.4645313f, 1f);
        SpriteRenderer frontRenderer = front.AddComponent<SpriteRenderer>();
        frontRenderer.sprite = frames[2];
        frontRenderer.color = new Color(1f, 1f, 1f, 157f / 255f);
        SetBrutalSmashRendererSorting(frontRenderer, 8);
        AttachBrutalSmashFinalWaterSplash(energy.transform);
        StartCoroutine(AnimateBrutalSmashFinalSuperjumpEnergy(energy, backRenderer, frontRenderer, frames));
    }

    /// <summary>
    /// Each config entry falls back to a default when it is null: 0 for the offsets and 1 for the
    /// scales. The axes are swapped on purpose to match the -90° turn, so stretchY scales local X.
    /// For example, overall 2 with stretchY 1.5 gives X ≈ 1.3136 × 2 × 1.5 ≈ 3.94 and Y ≈ 2.58. The
    /// animation calls this every frame, so config edits apply live.
    /// </summary>
    private static void ApplyBrutalSmashFinalEnergyTransform(Transform effect)
    {
        if (effect == null) return;
        float offsetX = WeaverCrestPlugin.BrutalSmashFinalEnergyOffsetX != null
            ? WeaverCrestPlugin.BrutalSmashFinalEnergyOffsetX.Value
            : 0f;
        float offsetY = WeaverCrestPlugin.BrutalSmashFinalEnergyOffsetY != null
            ? WeaverCrestPlugin.BrutalSmashFinalEnergyOffsetY.Value
            : 0f;
        float overallScale = WeaverCrestPlugin.BrutalSmashFinalEnergyOverallScale != null
            ? WeaverCrestPlugin.BrutalSmashFinalEnergyOverallScale.Value
            : 1f;
        float stretchX = WeaverCrestPlugin.BrutalSmashFinalEnergyStretchX != null
            ? WeaverCrestPlugin.BrutalSmashFinalEnergyStretchX.Value
            : 1f;
        float stretchY = WeaverCrestPlugin.BrutalSmashFinalEnergyStretchY != null
            ? WeaverCrestPlugin.BrutalSmashFinalEnergyStretchY.Value
            : 1f;
        effect.localPosition = new Vector3(offsetX, offsetY, 0f);
        effect.localScale = new Vector3(
            1.3136036f * overallScale * stretchY,
            1.2883418f * overallScale * stretchX,
            1.0619f * overallScale);
    }

    /// <summary>
    /// Does nothing when no splash template has been set. The clone is placed at the effect's
    /// origin and activated, then every particle system in it is played, including inactive
    /// children. It is destroyed along with its parent hierarchy.
    /// </summary>
    private void AttachBrutalSmashFinalWaterSplash(Transform effect)
    {
        if (effect == null || brutalSmashFinalWaterSplashTemplate == null) return;
        GameObject splash = UnityEngine.Object.Instantiate(brutalSmashFinalWaterSplashTemplate);
        if (splash == null) return;
        splash.name = "Final_Superjump_waterburst particle_barrel_splash (native trial)";
        splash.transform.SetParent(effect, false);
        splash.transform.localPosition = Vector3.zero;
        splash.transform.localRotation = Quaternion.identity;
        splash.SetActive(true);
        ParticleSystem[] systems = splash.GetComponentsInChildren<ParticleSystem>(true);
        for (int index = 0; index < systems.Length; index++)
        {
            if (systems[index] != null) systems[index].Play(true);
        }
    }

    /// <summary>
    /// Runs until the effect or either renderer is destroyed, stepping 25 frames per unscaled
    /// second. For example, at 0.5 s with 4 frames, floor(12.5) = 12 and 12 % 4 = 0, so the back
    /// shows frame 0 and the front frame 2.
    /// </summary>
    private IEnumerator AnimateBrutalSmashFinalSuperjumpEnergy(
        GameObject effect,
        SpriteRenderer back,
        SpriteRenderer front,
        Sprite[] frames)
    {
        float elapsed = 0f;
        while (effect != null && back != null && front != null)
        {
            ApplyBrutalSmashFinalEnergyTransform(effect.transform);
            int phase = Mathf.FloorToInt(elapsed * 25f) % frames.Length;
            back.sprite = frames[phase];
            front.sprite = frames[(phase + 2) % frames.Length];
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// The four points are in local space, so the shape turns with the root: a narrow arrowhead
    /// from -0.46 behind to 0.85 ahead. CreateBrutalSmashLine fades the colour to zero alpha along
    /// the line.
    /// </summary>
    private GameObject CreateBrutalSmashProjectileCodeFallback(Vector2 position, Vector2 direction)
    {
        GameObject root = new GameObject("Weaver Brutal Smash Projectile (code fallback)");
        root.transform.position = position;
        root.transform.right = direction;
        LineRenderer outerGlow = CreateBrutalSmashLine(
            root.transform,
            "White Outer",
            new Color(1f, 1f, 1f, 0.94f),
            AirSpinCooldown,
            0.05f,
            false);
        outerGlow.positionCount = 4;
        outerGlow.SetPositions(new[]
        {
            new Vector3(-0.46f, 0f, 0f),
            new Vector3(-0.04f, 0.42f, 0f),
            new Vector3(0.85f, 0f, 0f),
            new Vector3(-0.04f, WeaverBackstepBurstVerticalOffset, 0f)
        });
        return root;
    }

    /// <summary>
    /// Returns null when the embedded sprite is unavailable. The afterimage is unparented and stays
    /// where it was spawned. It matches the projectile's scale, sorts below it at offset 3, and is
    /// destroyed by its fade coroutine.
    /// </summary>
    private GameObject SpawnBrutalSmashProjectileAfterimage(Vector2 position, Vector2 direction, float peakAlpha)
    {
        Sprite sprite = GetEmbeddedBrutalSmashProjectileSprite();
        if (sprite == null) return null;

        GameObject afterimage = new GameObject("Weaver Brutal Smash projectile afterimage");
        afterimage.transform.position = position;
        afterimage.transform.right = direction;
        afterimage.transform.localScale = new Vector3(
            BrutalSmashProjectileVisualScaleX,
            BrutalSmashProjectileVisualScaleY,
            1f);

        SpriteRenderer renderer = afterimage.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.color = new Color(1f, 1f, 1f, peakAlpha);
        SetBrutalSmashRendererSorting(renderer, 3);
        StartCoroutine(FadeBrutalSmashProjectileAfterimage(afterimage, renderer, peakAlpha));
        return afterimage;
    }

    /// <summary>
    /// Over 0.14 unscaled seconds, alpha eases from the peak to 0 and scale shrinks linearly to
    /// 92%. At 0.07 s, progress 0.5 gives half the peak alpha and a scale of 0.96. The object is
    /// destroyed when the fade ends, unless something else removed it first.
    /// </summary>
    private IEnumerator FadeBrutalSmashProjectileAfterimage(
        GameObject afterimage,
        SpriteRenderer renderer,
        float peakAlpha)
    {
        float elapsed = 0f;
        const float duration = 0.14f;
        Vector3 initialScale = afterimage != null ? afterimage.transform.localScale : Vector3.one;
        while (afterimage != null && renderer != null && elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / duration);
            float fade = 1f - Mathf.SmoothStep(0f, 1f, progress);
            renderer.color = new Color(1f, 1f, 1f, peakAlpha * fade);
            afterimage.transform.localScale = initialScale * Mathf.Lerp(1f, 0.92f, progress);
            yield return null;
        }
        if (afterimage != null) UnityEngine.Object.Destroy(afterimage);
    }

    /// <summary>
    /// Prefers the native handmaiden explosion prefab. If Instantiate throws, the exception is
    /// logged and the line version is drawn instead. The native copy has its hero damage stripped
    /// and is removed after 2.05 seconds.
    /// </summary>
    private void CreateBrutalSmashExplosionVisual(Vector2 position)
    {
        GameObject handmaidenPrefab = GetBrutalSmashHandmaidenExplosionPrefab();
        if (handmaidenPrefab != null)
        {
            GameObject native = null;
            try { native = UnityEngine.Object.Instantiate(handmaidenPrefab, position, Quaternion.identity); }
            catch (Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Brutal Smash: native handmaiden explosion spawn failed: " + exception.Message);
            }
            if (native != null)
            {
                native.transform.position = position;
                StripBrutalSmashExplosionDamage(native);
                UnityEngine.Object.Destroy(native, 2.05f);
                return;
            }
        }
        GameObject root = new GameObject("Weaver Brutal Smash Explosion (code fallback)");
        root.transform.position = position;
        LineRenderer ring = CreateBrutalSmashLine(root.transform, "Explosion", new Color(1f, 1f, 1f, 0.92f), 0.38f, 0.02f, false);
        // The 24 points form one continuous polyline that zigzags between radius 0.25 and 1.4,
        // drawing a 12-spoke burst. At index 3 the angle is 90°, giving the points (0, 0.25) and
        // (0, 1.4).
        ring.positionCount = 24;
        for (int index = 0; index < 12; index++)
        {
            float angle = index / 12f * Mathf.PI * 2f;
            Vector3 offset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            ring.SetPosition(index * 2, offset * 0.25f);
            ring.SetPosition(index * 2 + 1, offset * 1.4f);
        }
        UnityEngine.Object.Destroy(root, 0.12f);
    }

    /// <summary>
    /// Every DamageHero in the explosion, including inactive ones, is disabled together with the
    /// colliders and FSMs on the same object, so the copy cannot hurt the hero. ActiveRecycler is
    /// matched by type name and disabled as well, which leaves removal to the caller's Destroy
    /// timer.
    /// </summary>
    private static void StripBrutalSmashExplosionDamage(GameObject explosion)
    {
        DamageHero[] hazards = explosion.GetComponentsInChildren<DamageHero>(true);
        foreach (DamageHero hazard in hazards)
        {
            if (hazard == null) continue;
            hazard.enabled = false;
            Collider2D[] colliders = hazard.GetComponents<Collider2D>();
            foreach (Collider2D collider in colliders) collider.enabled = false;
            PlayMakerFSM[] fsms = hazard.GetComponents<PlayMakerFSM>();
            foreach (PlayMakerFSM fsm in fsms) fsm.enabled = false;
        }
        MonoBehaviour[] behaviours = explosion.GetComponentsInChildren<MonoBehaviour>(true);
        foreach (MonoBehaviour behaviour in behaviours)
        {
            if (behaviour == null) continue;
            if (string.Equals(behaviour.GetType().Name, "ActiveRecycler", StringComparison.Ordinal))
            {
                behaviour.enabled = false;
            }
        }
    }

    /// <summary>
    /// The end colour keeps the RGB but drops alpha to 0, so each line fades toward its end. The
    /// hero renderer's shared material is borrowed when it exists; otherwise the LineRenderer keeps
    /// its default. The sorting order is a fixed 30 rather than going through scene sorting.
    /// </summary>
    private LineRenderer CreateBrutalSmashLine(
        Transform parent,
        string name,
        Color colour,
        float startWidth,
        float endWidth,
        bool useWorldSpace = true)
    {
        GameObject lineObject = new GameObject(name);
        lineObject.transform.SetParent(parent, false);
        LineRenderer line = lineObject.AddComponent<LineRenderer>();
        line.useWorldSpace = useWorldSpace;
        line.startWidth = startWidth;
        line.endWidth = endWidth;
        line.startColor = colour;
        line.endColor = new Color(colour.r, colour.g, colour.b, 0f);
        line.numCapVertices = 4;
        line.numCornerVertices = 3;
        line.sortingOrder = 30;
        Renderer renderer = hero != null ? hero.GetComponent<Renderer>() : null;
        if (renderer != null && renderer.sharedMaterial != null) line.sharedMaterial = renderer.sharedMaterial;
        return line;
    }

    /// <summary>
    /// Every Brutal Smash sprite sorts through here, so the offsets stay relative to whatever
    /// SetWeaverSceneSorting picks.
    /// </summary>
    private void SetBrutalSmashRendererSorting(Renderer renderer, int orderOffset)
    {
        SetWeaverSceneSorting(renderer, orderOffset);
    }

    /// <summary>
    /// Builds three layers that all start transparent and share one material: the outer star, a
    /// smaller core and a wider, offset haze. finalScale makes the sprite's width equal
    /// worldDiameter: a sprite 2 units wide with diameter 6 gives 3, and the flash starts at 3 ×
    /// 0.82 = 2.46. The 0.01 floor avoids dividing by a near-zero width.
    /// </summary>
    private void CreateBrutalSmashFlash(Vector2 position, float worldDiameter, float peakAlpha, float duration, string phase)
    {
        Sprite sprite = GetBrutalSmashStarFlashSprite();
        if (sprite == null)
        {
            WeaverCrestPlugin.ModLog.LogWarning(
                "Brutal Smash " + phase + " flash: generated cinematic star texture was unavailable.");
            return;
        }

        GameObject root = new GameObject("Weaver Brutal Smash cinematic star glow (" + phase + ")");
        root.transform.position = new Vector3(position.x, position.y, -0.02f);
        root.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(-8.5f, 8.5f));
        float scaleFactor = Mathf.Max(0.01f, sprite.bounds.size.x);
        Vector3 finalScale = Vector3.one * (worldDiameter / scaleFactor);
        root.transform.localScale = finalScale * 0.82f;

        SpriteRenderer outer = root.AddComponent<SpriteRenderer>();
        outer.sprite = sprite;
        outer.color = new Color(1f, 1f, 1f, 0f);
        if (brutalSmashFlashMaterial != null) outer.sharedMaterial = brutalSmashFlashMaterial;
        else
        {
            Renderer heroRenderer = hero != null ? hero.GetComponent<Renderer>() : null;
            if (heroRenderer != null) outer.sharedMaterial = heroRenderer.sharedMaterial;
        }
        SetBrutalSmashRendererSorting(outer, 9);

        GameObject coreObject = new GameObject("overexposed star core");
        coreObject.transform.SetParent(root.transform, false);
        coreObject.transform.localScale = new Vector3(0.46f, 0.54f, 1f);
        SpriteRenderer core = coreObject.AddComponent<SpriteRenderer>();
        core.sprite = sprite;
        core.color = new Color(1f, 1f, 1f, 0f);
        core.sharedMaterial = outer.sharedMaterial;
        SetBrutalSmashRendererSorting(core, 10);

        GameObject hazeObject = new GameObject("irregular wide elliptical bloom");
        hazeObject.transform.SetParent(root.transform, false);
        hazeObject.transform.localPosition = new Vector3(0.035f, -0.018f, 0f);
        hazeObject.transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(-3.5f, 3.5f));
        hazeObject.transform.localScale = new Vector3(1.34f, 1.18f, 1f);
        SpriteRenderer haze = hazeObject.AddComponent<SpriteRenderer>();
        haze.sprite = GetBrutalSmashEllipticalBloomSprite();
        haze.color = new Color(1f, 1f, 1f, 0f);
        haze.sharedMaterial = outer.sharedMaterial;
        SetBrutalSmashRendererSorting(haze, 8);

        StartCoroutine(AnimateBrutalSmashFlash(root, outer, core, haze, finalScale, peakAlpha, duration));
        // This timed Destroy removes the flash even if the coroutine stops running before it
        // finishes.
        UnityEngine.Object.Destroy(root, duration + 0.08f);
    }

    /// <summary>
    /// Intensity eases up over the first 18% of the duration and back down over the remaining 82%,
    /// while scale grows from 82% to 108% of finalScale. With duration 0.5 at 0.045 s, progress is
    /// 0.09 and intensity is 0.5. With peakAlpha 0.9, the core peaks at 1 and the haze at 0.486.
    /// </summary>
    private IEnumerator AnimateBrutalSmashFlash(
        GameObject root,
        SpriteRenderer outer,
        SpriteRenderer hotCore,
        SpriteRenderer haze,
        Vector3 finalScale,
        float peakAlpha,
        float duration)
    {
        float elapsed = 0f;
        while (root != null && outer != null && hotCore != null && haze != null && elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / duration);
            float intensity = progress < 0.18f
                ? Mathf.SmoothStep(0f, 1f, progress / 0.18f)
                : 1f - Mathf.SmoothStep(0f, 1f, (progress - 0.18f) / 0.82f);
            outer.color = new Color(1f, 1f, 1f, peakAlpha * intensity);
            hotCore.color = new Color(1f, 1f, 1f, Mathf.Min(1f, peakAlpha * 1.12f) * intensity);
            haze.color = new Color(1f, 1f, 1f, Mathf.Min(0.62f, peakAlpha * 0.54f) * intensity);
            root.transform.localScale = finalScale * Mathf.Lerp(0.82f, 1.08f, Mathf.SmoothStep(0f, 1f, progress));
            yield return null;
        }
        if (root != null) UnityEngine.Object.Destroy(root);
    }

    /// <summary>
    /// Destroying the root takes its child marker objects with it. All the references are cleared
    /// even if the root is already gone, so later updates find nothing to touch.
    /// </summary>
    private void DestroyBrutalSmashAimMarker()
    {
        if (brutalSmashAimRoot != null) UnityEngine.Object.Destroy(brutalSmashAimRoot);
        brutalSmashAimRoot = null;
        brutalSmashNativeAimMarker = null;
        brutalSmashEvaHealRenderer = null;
        brutalSmashAimLine = null;
        brutalSmashAimReticle = null;
    }

    /// <summary>
    /// When preserveReleasedProjectile is set and the projectile is already out, the silk cast is
    /// not cancelled and the fall generation is left alone, so pending drops still happen.
    /// Otherwise the generation bump makes waiting DropBrutalSmashFlyingTarget coroutines exit. In
    /// both cases the routines, aim marker and aim lock are torn down.
    /// </summary>
    private void CancelBrutalSmashSkill(bool preserveReleasedProjectile = false)
    {
        if (!preserveReleasedProjectile || !brutalSmashProjectileReleased)
            CancelWeaverSilkSkillCast(ref brutalSmashCastGeneration, "brutal smash cancelled");
        if (!preserveReleasedProjectile) brutalSmashFallGeneration++;
        if (brutalSmashReleaseRoutine != null)
        {
            StopCoroutine(brutalSmashReleaseRoutine);
            brutalSmashReleaseRoutine = null;
        }
        if (brutalSmashRoutine != null)
        {
            StopCoroutine(brutalSmashRoutine);
            brutalSmashRoutine = null;
        }
        DestroyBrutalSmashAimMarker();
        EndBrutalSmashAimLock();
        brutalSmashActive = false;
    }

    /// <summary>
    /// Returns null when fewer than four frames exist. It records the start time that
    /// UpdateEmbeddedEvaHealAimFrame measures from and keeps the renderer in a field for that
    /// update.
    /// </summary>
    private GameObject CreateEmbeddedEvaHealAimMarker(Transform parent)
    {
        Sprite[] frames = GetEmbeddedEvaHealFrames();
        if (frames == null || frames.Length < 4) return null;
        GameObject marker = new GameObject("Eva Heal Silk_Recharge_glow (embedded original)");
        marker.transform.SetParent(parent, false);
        marker.transform.localScale = Vector3.one * BrutalSmashEvaHealScale;
        brutalSmashEvaHealRenderer = marker.AddComponent<SpriteRenderer>();
        brutalSmashEvaHealRenderer.sprite = frames[0];
        brutalSmashEvaHealRenderer.color = new Color(1f, 1f, 1f, 179f / 255f);
        SetWeaverSceneSorting(brutalSmashEvaHealRenderer, 1);
        brutalSmashEvaHealAnimationStartedAt = Time.unscaledTime;
        return marker;
    }

    /// <summary>
    /// During the first 0.14 s, frames 0 to 3 step in while alpha and marker scale ease from 45% up
    /// to full. After that, frames 2 and 3 alternate 12 times per second while alpha and scale
    /// pulse twice per second. At 0.39 s, floor(0.25 × 12) % 2 = 1 selects frame 3, and a pulse of
    /// 0.5 gives alpha 0.68 and a scale factor of 0.99.
    /// </summary>
    private void UpdateEmbeddedEvaHealAimFrame()
    {
        if (brutalSmashEvaHealRenderer == null || brutalSmashEvaHealFrames == null ||
            brutalSmashEvaHealFrames.Length < 4) return;
        float elapsed = Mathf.Max(0f, Time.unscaledTime - brutalSmashEvaHealAnimationStartedAt);
        int frame;
        if (elapsed < 0.14f)
        {
            float progress = elapsed / 0.14f;
            // The Min keeps the intro index at 3 or below as progress approaches 1.
            frame = Mathf.Min(3, Mathf.FloorToInt(progress * 4f));
            brutalSmashEvaHealRenderer.color = new Color(
                1f,
                1f,
                1f,
                (179f / 255f) * Mathf.SmoothStep(0f, 1f, progress));
            brutalSmashNativeAimMarker.transform.localScale = Vector3.one *
                (BrutalSmashEvaHealScale * Mathf.Lerp(0.45f, 1f, Mathf.SmoothStep(0f, 1f, progress)));
        }
        else
        {
            frame = 2 + Mathf.FloorToInt((elapsed - 0.14f) * 12f) % 2;
            float pulse = 0.5f + 0.5f * Mathf.Sin((elapsed - 0.14f) * Mathf.PI * 4f);
            brutalSmashEvaHealRenderer.color = new Color(
                1f,
                1f,
                1f,
                Mathf.Lerp(0.58f, 0.78f, pulse));
            brutalSmashNativeAimMarker.transform.localScale = Vector3.one *
                (BrutalSmashEvaHealScale * Mathf.Lerp(0.94f, 1.04f, pulse));
        }
        brutalSmashEvaHealRenderer.sprite = brutalSmashEvaHealFrames[frame];
    }

    /// <summary>
    /// The marker is detached with its world pose kept, so destroying the aim root leaves it in
    /// place. Clearing the fields stops the per-frame update and DestroyBrutalSmashAimMarker from
    /// touching it, and ownership passes to the coroutine.
    /// </summary>
    private void StartEmbeddedEvaHealDisappear()
    {
        if (brutalSmashNativeAimMarker == null || brutalSmashEvaHealRenderer == null) return;
        GameObject marker = brutalSmashNativeAimMarker;
        SpriteRenderer renderer = brutalSmashEvaHealRenderer;
        marker.transform.SetParent(null, true);
        brutalSmashNativeAimMarker = null;
        brutalSmashEvaHealRenderer = null;
        StartCoroutine(PlayEmbeddedEvaHealDisappear(marker, renderer));
    }

    /// <summary>
    /// Over 0.12 s, alpha eases from 179/255 to 0 and scale lerps from its starting value toward
    /// PhantomDiveTelegraphDuration times it. The loop draws the fully faded state once before it
    /// breaks and destroys the marker.
    /// </summary>
    private IEnumerator PlayEmbeddedEvaHealDisappear(GameObject marker, SpriteRenderer renderer)
    {
        float startedAt = Time.unscaledTime;
        const float duration = 0.12f;
        Vector3 initialScale = marker != null ? marker.transform.localScale : Vector3.one;
        while (marker != null && renderer != null)
        {
            float progress = Mathf.Clamp01((Time.unscaledTime - startedAt) / duration);
            // Eva Heal end animation: frame index 4, then frame 0 while fading.
            renderer.sprite = progress < 0.48f
                ? brutalSmashEvaHealFrames[4]
                : brutalSmashEvaHealFrames[0];
            renderer.color = new Color(
                1f,
                1f,
                1f,
                (179f / 255f) * (1f - Mathf.SmoothStep(0f, 1f, progress)));
            marker.transform.localScale =
                initialScale * Mathf.Lerp(1f, PhantomDiveTelegraphDuration, progress);
            if (progress >= 1f) break;
            yield return null;
        }
        if (marker != null) UnityEngine.Object.Destroy(marker);
    }
}
