/*
 * Loads, generates and caches the sprites, textures and prefab used by the brutal smash effect,
 * and runs the charged whip attack. Embedded PNG frames are read from the assembly's manifest
 * resources into RGBA32 textures and wrapped as centre-pivot sprites. Two white alpha-mask glows
 * are computed pixel by pixel, and an explosion prefab, a screen material and a water-splash
 * template are pulled from asset bundles that are loaded and then released around the lookup. Each
 * getter keeps its result in static fields, and PrewarmBrutalSmashAimMarker calls them all up
 * front. The charged whip side samples the native charge timer on attack release and runs a
 * versioned coroutine through swing, optional follow-up and fade phases; the version number stops
 * a superseded run from tearing down a newer attack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using GlobalEnums;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Loads five frames, frame_000 through frame_004, into parallel texture and sprite arrays
        /// and returns the cached sprite array once a load has succeeded. Any frame that fails
        /// returns null for the whole set.
        /// </summary>
        private static Sprite[] GetEmbeddedEvaHealFrames()
        {
            if (brutalSmashEvaHealFrames != null) return brutalSmashEvaHealFrames;
            // The attempt flag is set before any resource is read, so after a failed load every
            // later call returns null at once, without reading resources or logging again.
            if (brutalSmashEvaHealFramesLoadAttempted) return null;
            brutalSmashEvaHealFramesLoadAttempted = true;
            Sprite[] frames = new Sprite[5];
            Texture2D[] textures = new Texture2D[5];
            Assembly assembly = typeof(WeaverCombat).Assembly;
            for (int frame = 0; frame < 5; frame++)
            {
                // The "000" format pads the index to three digits, so frame 3 reads
                // "WeaverCrest.Assets.Effects.EvaHeal.frame_003.png".
                string resourceName = "WeaverCrest.Assets.Effects.EvaHeal.frame_" + frame.ToString("000") + ".png";
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        WeaverCrestPlugin.ModLog.LogWarning("Brutal Smash: missing embedded Eva Heal frame " + resourceName + ".");
                        return null;
                    }
                    // Stream.Read may return fewer bytes than requested, so the loop keeps filling
                    // the unread tail until the buffer is full or a read returns 0 at end of
                    // stream.
                    byte[] bytes = new byte[stream.Length];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }
                    // If the stream ends before its reported Length, the frame is rejected, and
                    // with it the whole set.
                    if (offset != bytes.Length) return null;
                    // LoadImage resizes the texture to the decoded PNG, so the initial 2x2 size
                    // does not reach the result; false here means no mip chain, and false in
                    // LoadImage leaves the texture readable.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, bytes, false))
                    {
                        // A texture that fails to decode is destroyed before the whole set is
                        // abandoned.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    texture.name = "Eva Heal original frame " + frame.ToString("000");
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    textures[frame] = texture;
                    // The sprite covers the full texture, pivots at its centre, maps
                    // SilkBulletPixelsPerUnit pixels to one world unit and uses a FullRect quad,
                    // so its mesh is not trimmed to the opaque pixels.
                    frames[frame] = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        SilkBulletPixelsPerUnit,
                        0u,
                        SpriteMeshType.FullRect);
                    // Sprite names pad to four digits, unlike the three-digit resource names, so
                    // frame 2 becomes "Silk_Recharge_glow0002".
                    frames[frame].name = "Silk_Recharge_glow" + frame.ToString("0000");
                }
            }
            // The arrays are published only after all five frames succeed, so callers never
            // receive a partly filled array.
            brutalSmashEvaHealTextures = textures;
            brutalSmashEvaHealFrames = frames;
            return brutalSmashEvaHealFrames;
        }

        /// <summary>
        /// Calls each asset getter once so resource reads, per-pixel generation and bundle loading
        /// happen here rather than the first time the effect is shown. Return values are dropped
        /// because every getter stores its result in static fields.
        /// </summary>
        private void PrewarmBrutalSmashAimMarker()
        {
            GetEmbeddedEvaHealFrames();
            GetEmbeddedBrutalSmashProjectileSprite();
            GetEmbeddedBrutalSmashProjectileGlowSprite();
            GetEmbeddedBrutalSmashFinalSuperjumpEnergyFrames();
            GetBrutalSmashStarFlashSprite();
            GetBrutalSmashEllipticalBloomSprite();
            GetBrutalSmashHandmaidenExplosionPrefab();
        }

        /// <summary>
        /// Same load pattern as GetEmbeddedEvaHealFrames, for four frames. One attempt flag covers
        /// the whole set, and the warning logs the frame index rather than the resource name.
        /// </summary>
        private static Sprite[] GetEmbeddedBrutalSmashFinalSuperjumpEnergyFrames()
        {
            if (brutalSmashFinalSuperjumpEnergyFrames != null) return brutalSmashFinalSuperjumpEnergyFrames;
            if (brutalSmashFinalSuperjumpEnergyLoadAttempted) return null;
            brutalSmashFinalSuperjumpEnergyLoadAttempted = true;
            Assembly assembly = typeof(WeaverCombat).Assembly;
            Sprite[] frames = new Sprite[4];
            Texture2D[] textures = new Texture2D[4];
            for (int frame = 0; frame < 4; frame++)
            {
                string resourceName = "WeaverCrest.Assets.Effects.FinalSuperjumpEnergy.frame_" +
                    frame.ToString("000") + ".png";
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        WeaverCrestPlugin.ModLog.LogWarning(
                            "Brutal Smash: missing verified final_superjump_energy frame " + frame + ".");
                        return null;
                    }
                    byte[] bytes = new byte[stream.Length];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }
                    if (offset != bytes.Length) return null;
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, bytes, false))
                    {
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    // There is no separator before the index, so frame 1 is named "Embedded
                    // final_superjump_energy001".
                    texture.name = "Embedded final_superjump_energy" + frame.ToString("000");
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    textures[frame] = texture;
                    frames[frame] = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        SilkBulletPixelsPerUnit,
                        0u,
                        SpriteMeshType.FullRect);
                    frames[frame].name = "final_superjump_energy" + frame.ToString("000");
                }
            }
            brutalSmashFinalSuperjumpEnergyTextures = textures;
            brutalSmashFinalSuperjumpEnergyFrames = frames;
            return brutalSmashFinalSuperjumpEnergyFrames;
        }

        /// <summary>
        /// Loads the single projectile image once. It uses BrutalSmashProjectilePixelsPerUnit
        /// instead of SilkBulletPixelsPerUnit, so the same pixel size gives a different world size
        /// than the frame sequences.
        /// </summary>
        private static Sprite GetEmbeddedBrutalSmashProjectileSprite()
        {
            if (brutalSmashProjectileSprite != null) return brutalSmashProjectileSprite;
            if (brutalSmashProjectileLoadAttempted) return null;
            brutalSmashProjectileLoadAttempted = true;
            Assembly assembly = typeof(WeaverCombat).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream("WeaverCrest.Assets.Effects.BrutalSmashProjectile.projectile.png"))
            {
                if (stream == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Brutal Smash: missing embedded white projectile texture.");
                    return null;
                }
                byte[] bytes = new byte[stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                if (offset != bytes.Length) return null;
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, bytes, false))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                texture.name = "Brutal Smash white blade-wave";
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // The texture is kept in its own static field next to the sprite built on it.
                brutalSmashProjectileTexture = texture;
                brutalSmashProjectileSprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    BrutalSmashProjectilePixelsPerUnit,
                    0u,
                    SpriteMeshType.FullRect);
                brutalSmashProjectileSprite.name = "Brutal Smash white crescent projectile";
            }
            return brutalSmashProjectileSprite;
        }

        /// <summary>
        /// Loads the projectile glow image. The sprite is cached only on success, and no attempt
        /// flag is kept, so after a failure each call opens the resource again and logs the warning
        /// again.
        /// </summary>
        private static Sprite GetEmbeddedBrutalSmashProjectileGlowSprite()
        {
            if (brutalSmashProjectileGlowSprite != null) return brutalSmashProjectileGlowSprite;
            Assembly assembly = typeof(WeaverCombat).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream("WeaverCrest.Assets.Effects.BrutalSmashProjectile.projectile_glow.png"))
            {
                if (stream == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning("Brutal Smash: missing embedded projectile glow texture.");
                    return null;
                }
                byte[] bytes = new byte[stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                if (offset != bytes.Length) return null;
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, bytes, false))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                texture.name = "Brutal Smash soft projectile glow";
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                brutalSmashProjectileGlowTexture = texture;
                brutalSmashProjectileGlowSprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    BrutalSmashProjectilePixelsPerUnit,
                    0u,
                    SpriteMeshType.FullRect);
                brutalSmashProjectileGlowSprite.name = "Brutal Smash Gaussian glow";
            }
            return brutalSmashProjectileGlowSprite;
        }

        /// <summary>
        /// Generates a 512x256 white texture whose alpha alone forms a four-point glow: a
        /// horizontal streak, a narrow vertical streak, a centre blob and a wider elliptical halo.
        /// The sprite is built on the first call and returned from the cache afterwards.
        /// </summary>
        private static Sprite GetBrutalSmashStarFlashSprite()
        {
            if (brutalSmashStarFlashSprite != null) return brutalSmashStarFlashSprite;
            Texture2D texture = new Texture2D(
                512,
                256,
                TextureFormat.RGBA32,
                false);
            Color32[] pixels = new Color32[512 * 256];
            for (int y = 0; y < 256; y++)
            {
                // Row centres are scaled by BrutalSmashProjectilePixelsPerUnit and mapped with
                // *2-1 into a signed vertical coordinate; ay is its distance from the horizontal
                // axis.
                float py = ((y + 0.5f) / BrutalSmashProjectilePixelsPerUnit) * 2f - 1f;
                float ay = Mathf.Abs(py);
                for (int x = 0; x < 512; x++)
                {
                    // Columns map to roughly -1..1 across the width: column 0 gives (0.5/512)*2-1
                    // ≈ -0.998 and column 511 gives about 0.998.
                    float px = ((x + 0.5f) / 512f) * 2f - 1f;
                    float axial = Mathf.Abs(px);
                    // The falloff is 1 at the horizontal centre and 0 at the left and right edges.
                    // The exponent 0.42 keeps it high most of the way out, so axial 0.5 still
                    // gives 0.5^0.42 ≈ 0.747.
                    float axialFalloff = Mathf.Pow(Mathf.Max(0f, 1f - axial), 0.42f);
                    // The streak's vertical radius grows with axialFalloff, so the horizontal
                    // streak is thickest in the middle and tapers toward its tips.
                    float radius = AirSpinHitFreezeHold + DownDiveHitstopHold * axialFalloff;
                    // A Gaussian in vertical distance gives the horizontal streak; multiplying by
                    // axialFalloff fades its tips to zero.
                    float bodyGlow = Mathf.Exp(
                        -Mathf.Pow(ay / radius, 2f)) * axialFalloff;
                    // The same construction with the axes swapped gives a vertical streak whose
                    // half-width runs from 0.018, where innerFalloff is 0, to 0.073, where it is
                    // 1.
                    float innerFalloff = Mathf.Pow(Mathf.Max(0f, 1f - ay / ChargedWhipSweepRadius), 0.42f);
                    float innerRadius = 0.018f + 0.055f * innerFalloff;
                    float innerGlow = Mathf.Exp(
                        -Mathf.Pow(axial / innerRadius, 2f)) * innerFalloff;
                    // An elliptical Gaussian with horizontal scale 0.115 and vertical scale 0.16,
                    // sharpened by 1.7. It equals 1 at the origin, which forces the centre pixel
                    // to full alpha whatever the other terms are.
                    float centerGlow = Mathf.Exp(
                        -(Mathf.Pow(px / 0.115f, 2f) +
                          Mathf.Pow(py / 0.16f, 2f)) *
                        1.7f);
                    // A further elliptical Gaussian whose axis scales, sharpness and strength all
                    // come from named constants.
                    float edgeGlow = Mathf.Exp(
                        -(Mathf.Pow(px / AirSpinCooldown, 2f) +
                          Mathf.Pow(py / DownDiveEnemyExitDuration, 2f)) *
                        ChargedWhipEllipseRadiusY) * ChargedWhipSweepRadius;
                    // The terms are combined as a screen blend, 1 minus the product of their
                    // complements, so overlaps brighten without simply summing. With bodyGlow 0.5
                    // and the rest 0, alpha = 1-(1-0.48) = 0.48, which becomes byte 122 after
                    // clamping and *255.
                    float alpha = 1f - (1f - bodyGlow * 0.96f) *
                        (1f - innerGlow * 0.96f) *
                        (1f - centerGlow) *
                        (1f - edgeGlow);
                    // Pixels are stored row-major at y*512+x; row 0 is the bottom row in Unity's
                    // SetPixels32 layout.
                    pixels[y * 512 + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Apply(false, true) uploads without mipmaps and marks the texture non-readable, so
            // its pixels cannot be read back on the CPU afterwards.
            texture.Apply(false, true);
            texture.name = "Brutal Smash cinematic four-point glow";
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            brutalSmashStarFlashTexture = texture;
            brutalSmashStarFlashSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, 512f, BrutalSmashProjectilePixelsPerUnit),
                new Vector2(0.5f, 0.5f),
                SilkBulletPixelsPerUnit,
                0u,
                SpriteMeshType.FullRect);
            brutalSmashStarFlashSprite.name = "Brutal Smash cinematic four-point glow";
            return brutalSmashStarFlashSprite;
        }

        /// <summary>
        /// Generates a 512x256 white alpha mask shaped as a deliberately uneven elliptical bloom.
        /// The sprite is cached after the first call.
        /// </summary>
        private static Sprite GetBrutalSmashEllipticalBloomSprite()
        {
            if (brutalSmashEllipticalBloomSprite != null) return brutalSmashEllipticalBloomSprite;
            Texture2D texture = new Texture2D(
                512,
                256,
                TextureFormat.RGBA32,
                false);
            Color32[] pixels = new Color32[512 * 256];

            for (int y = 0; y < 256; y++)
            {
                float py = ((y + 0.5f) / BrutalSmashProjectilePixelsPerUnit) * 2f - 1f;
                for (int x = 0; x < 512; x++)
                {
                    float px = ((x + 0.5f) / 512f) * 2f - 1f;
                    // Atan2 gives the pixel's angle around the texture centre in radians, in (-π,
                    // π]; the angular modulation below uses it to bend the outline.
                    float angle = Mathf.Atan2(py, px);
                    // These deliberately irregular terms distort the generated ellipse.
                    float longAxis = px - HeartGrabTumbleFrameSeconds + 0.026f * Mathf.Sin(py * 7.1f + 0.8f);
                    // The vertical axis is shifted by AirSpinHitFreezeHold and rippled by a
                    // 0.018-amplitude sine of x.
                    float shortAxis = py + AirSpinHitFreezeHold + 0.018f * Mathf.Sin(px * 8.7f - 1.2f);
                    // Elliptical distance: it equals 1 on an ellipse with horizontal semi-axis
                    // 0.91 and vertical semi-axis SprintBodyVisualSquash, before modulation.
                    float irregular = Mathf.Sqrt(
                        Mathf.Pow(longAxis / 0.91f, 2f) +
                        Mathf.Pow(shortAxis / SprintBodyVisualSquash, 2f));
                    // Three sine harmonics of the angle scale the effective radius. The 3-lobe
                    // term alone moves it by up to ±0.075, so some directions reach further than
                    // others.
                    float angularModulation = 1f +
                        0.075f * Mathf.Sin(angle * 3f + 0.45f) +
                        0.045f * Mathf.Sin(angle * 7f - CounterThrustVerticalOffset) +
                        CounterRiposteAnticFrameSeconds * Mathf.Sin(angle * AirSpinWedgeSampleStepDegrees + 2.1f);
                    // Dividing by the modulation stretches the ellipse where modulation exceeds 1;
                    // the Max sets CounterGuardWindow as a lower bound on the divisor.
                    float normalized = irregular / Mathf.Max(
                        CounterGuardWindow,
                        angularModulation);
                    // Core falloff: at normalized 1, core = e^-2.35 ≈ 0.095.
                    float core = Mathf.Exp(
                        -Mathf.Pow(normalized, 1.55f) *
                        2.35f);
                    // A tighter term reaches e^-1.6 ≈ 0.202 already at normalized 0.56 and drops
                    // quickly beyond it.
                    float beam = Mathf.Exp(
                        -Mathf.Pow(normalized / 0.56f, 1.8f) *
                        1.6f);
                    // A multiplicative ripple around 0.91 made of two diagonal sine patterns
                    // breaks up the smooth radial falloff.
                    float edgeNoise = 0.91f +
                        0.055f *
                        Mathf.Sin(px * 13.3f + py * 7.7f) +
                        HeartGrabTumbleFrameSeconds *
                        Mathf.Sin(
                            px * 5.1f -
                            py * 15.9f +
                            1.4f);
                    // Weighted sum of core and beam, times the ripple, clamped to [0,1] before it
                    // becomes the byte alpha.
                    float mask = Mathf.Clamp01((core * CounterGuardWindow + beam * DownDiveEnemyExitDuration) * edgeNoise);
                    pixels[y * 512 + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(mask * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            texture.name = "Brutal Smash irregular elliptical bloom";
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            brutalSmashEllipticalBloomTexture = texture;
            brutalSmashEllipticalBloomSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, 512f, BrutalSmashProjectilePixelsPerUnit),
                new Vector2(0.5f, 0.5f),
                SilkBulletPixelsPerUnit,
                0u,
                SpriteMeshType.FullRect);
            brutalSmashEllipticalBloomSprite.name = "Brutal Smash irregular wide bloom";
            return brutalSmashEllipticalBloomSprite;
        }
        /// <summary>
        /// Loads the named bundle set once, takes the explosion prefab, the "Sprites-Screen"
        /// material and a water-splash particle template from it, then releases the bundles. A
        /// single attempt flag covers all three lookups, so none of them is tried again after the
        /// first call, even if some came back null.
        /// </summary>
        private static GameObject GetBrutalSmashHandmaidenExplosionPrefab()
        {
            if (brutalSmashHandmaidenExplosionPrefab != null) return brutalSmashHandmaidenExplosionPrefab;
            if (brutalSmashHandmaidenExplosionLoadAttempted) return null;
            brutalSmashHandmaidenExplosionLoadAttempted = true;
            // Bundles are loaded before the try, so the release in finally is paired with this
            // load even when a lookup throws.
            LoadAllOutBundles(BrutalSmashHandmaidenExplosionBundles);
            try
            {
                brutalSmashHandmaidenExplosionPrefab =
                    LoadAllOutAsset("Assets/Prefabs/Hornet Enemies/handmaiden_spear_silk_explosion.prefab") as GameObject;
                brutalSmashFlashMaterial = FindPhantomDiveMaterialAnywhere(
                    "materials_assets_shared.bundle",
                    "Sprites-Screen");
                GameObject needleExplosion = LoadAllOutAsset("Assets/Prefabs/Heroes/Effects/Tool_pinpilo_explosion.prefab") as GameObject;
                if (needleExplosion != null)
                {
                    // The true argument includes inactive children, so disabled particle systems
                    // in the prefab are searched too.
                    ParticleSystem[] systems = needleExplosion.GetComponentsInChildren<ParticleSystem>(true);
                    for (int i = 0; i < systems.Length; i++)
                    {
                        ParticleSystem system = systems[i];
                        // Only systems whose object is named exactly (ordinal match)
                        // "particle_barrel_splash" are considered; every other system is skipped.
                        if (system == null ||
                            !string.Equals(system.gameObject.name, "particle_barrel_splash",
                                StringComparison.Ordinal)) continue;
                        Transform current = system.transform;
                        // Walks up the parents until one is named "Tool_pinpilo_explosion_water";
                        // reaching the root gives null and the system is skipped.
                        while (current != null &&
                               !string.Equals(current.gameObject.name, "Tool_pinpilo_explosion_water",
                                   StringComparison.Ordinal))
                        {
                            current = current.parent;
                        }
                        if (current != null)
                        {
                            // The first matching system's game object is stored as the template,
                            // and the search stops there.
                            brutalSmashFinalWaterSplashTemplate = system.gameObject;
                            break;
                        }
                    }
                }
            }
            finally
            {
                // Runs whether or not the lookups above succeeded or threw.
                ReleaseAllOutDiskBundles(BrutalSmashHandmaidenExplosionBundles);
            }
            // Each result is logged as a separate boolean, so a partial success, such as a prefab
            // found without its material, shows up in the log.
            WeaverCrestPlugin.ModLog.LogInfo(
                "Brutal Smash explosion: cached native SONG_HANDMAIDEN spear-silk prefab=" +
                (brutalSmashHandmaidenExplosionPrefab != null) +
                ", fourPointScreenMaterial=" +
                (brutalSmashFlashMaterial != null) +
                ", finalWaterSplash=" +
                (brutalSmashFinalWaterSplashTemplate != null) + ".");
            return brutalSmashHandmaidenExplosionPrefab;
        }
        internal bool IsChargedWhipActive()
        {
            return chargedWhipActive;
        }

        /// <summary>
        /// Finds the frame on which the attack button goes from held to released by comparing it
        /// with the state stored on the previous call, so it has to be called every frame to see
        /// that change. On release with a full native charge, it tries to start the charged
        /// execution attack and logs either the timer values or why the start was refused.
        /// </summary>
        internal void CaptureChargedWhipChargeRelease()
        {
            if (hero == null || input == null || !IsWeaverEquipped())
            {
                // Clearing the stored held state here means a button held while the crest was
                // unequipped cannot later produce a false release.
                chargedWhipAttackHeldLastFrame = false;
                return;
            }
            bool heldNow = input.inputActions.Attack.IsPressed;
            // True only on the first call after a held state: the sequence held, held, released
            // gives true on the third call only.
            bool releasedNow = chargedWhipAttackHeldLastFrame && !heldNow;
            chargedWhipAttackHeldLastFrame = heldNow;
            // Returns without a charge check while an attack is already active or either reflected
            // timer member is unavailable.
            if (!releasedNow || chargedWhipActive || ChargedWhipNailChargeTimerField == null ||
                ChargedWhipCurrentChargeTimeGetter == null) return;
            float timer;
            float required;
            try
            {
                // Reflection reads the hero's private timer and calls the charge-time getter. A
                // failing call or a non-float result throws, which the catch turns into a logged
                // skip of this release.
                timer = (float)ChargedWhipNailChargeTimerField.GetValue(hero);
                required = (float)ChargedWhipCurrentChargeTimeGetter.Invoke(hero, null);
            }
            catch (Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Charged silk lash could not sample the native charge timer: " +
                    exception.GetType().Name + ".");
                return;
            }
            // The release counts only while the native charge is still running and the timer is at
            // least required minus HeartGrabLeapAnticFrameSeconds.
            if (!hero.cState.nailCharging || timer + HeartGrabLeapAnticFrameSeconds < required) return;
            if (StartChargedExecutionAttack())
            {
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Charged silk lash dispatched from the attack release edge (timer=" +
                    timer.ToString("0.000") + ", required=" +
                    required.ToString("0.000") + ").");
                return;
            }
            WeaverCrestPlugin.ModLog.LogWarning(
                "Charged silk lash release was ready but its local start gate rejected it: " +
                DescribeChargedWhipStartBlock() + ".");
        }
        /// <summary>
        /// Stops the game's own nail charge, preferring its cancel method through reflection. If
        /// the method handle is null, or the call throws (as Invoke does with a null target), it
        /// clears nailCharging and zeroes the timer field directly.
        /// </summary>
        private void CancelNativeNailChargeForChargedWhip()
        {
            try
            {
                if (ChargedWhipCancelNailChargeMethod != null)
                {
                    ChargedWhipCancelNailChargeMethod.Invoke(hero, null);
                    return;
                }
            }
            catch (Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Charged silk lash native charge cleanup fell back after " +
                    exception.GetType().Name + ".");
            }
            if (hero != null) hero.cState.nailCharging = false;
            if (hero != null && ChargedWhipNailChargeTimerField != null)
                ChargedWhipNailChargeTimerField.SetValue(hero, 0f);
        }
        /// <summary>
        /// Acts only on the frame Attack was pressed while the lash is casting. It returns true
        /// even when the press falls outside the follow-up window and RequestChargedWhipFollowup
        /// ignores it, so the caller still treats the press as handled.
        /// </summary>
        internal bool TryCaptureChargedWhipFollowupInput()
        {
            if (!chargedWhipCastingActive || input == null || !input.inputActions.Attack.WasPressed)
                return false;
            RequestChargedWhipFollowup();
            return true;
        }
        /// <summary>
        /// While casting, every attack the caller would process becomes a follow-up request and
        /// reports as consumed; outside casting it returns false and leaves the queue untouched.
        /// </summary>
        internal bool TryConsumeChargedWhipAttack()
        {
            if (!chargedWhipCastingActive) return false;
            RequestChargedWhipFollowup();
            // Consume the attack input while the charged silk lash state is active.
            ClearSuppressedAttackQueue();
            return true;
        }
        private void RequestChargedWhipFollowup()
        {
            // Elapsed time is unscaled and counted from the attack start, so time-scale changes do
            // not move the window. Only presses inside the inclusive range [ChargedWhipInputOpen,
            // ChargedWhipInputClose] are kept; others are dropped silently.
            float elapsed = Time.unscaledTime - chargedWhipStartedAt;
            if (elapsed >= ChargedWhipInputOpen && elapsed <= ChargedWhipInputClose)
            {
                // Only the first accepted press is logged; later presses inside the window leave
                // the flag true without logging again.
                if (!chargedWhipFollowupRequested)
                    WeaverCrestPlugin.ModLog.LogInfo("Charged silk lash follow-up accepted at " +
                        elapsed.ToString("0.000") + "s.");
                chargedWhipFollowupRequested = true;
            }
        }
        /// <summary>
        /// Refuses to start while any other move's flag is set, then resets per-attack state,
        /// builds the visuals and starts the coroutine. The flags it checks are the same ones
        /// DescribeChargedWhipStartBlock reports.
        /// </summary>
        private bool BeginChargedWhipAttack()
        {
            if (hero == null || !IsWeaverEquipped() || chargedWhipActive || dashRushActive ||
                executionActive || finalExecutionActive || crossSlashSkillActive ||
                phantomDiveActive || sprintExecActive || airSpinActive || downDiveActive ||
                brutalSmashActive || linkTimeActive ||
                counterGuardActive || suppressAttackUntilRelease) return false;
            ResolveChargedWhipNeedleVisual();
            ResetNormalCombo();
            // The version increases before the coroutine starts, so any older run still in flight
            // fails IsChargedWhipVersionLive and its finally leaves this attack's state alone.
            chargedWhipVersion++;
            int version = chargedWhipVersion;
            chargedWhipActive = true;
            chargedWhipCastingActive = true;
            chargedWhipFollowupRequested = false;
            chargedWhipStartedAt = Time.unscaledTime;
            chargedWhipLoggedFirstHit = false;
            // Hit records from an earlier attack are cleared so they do not carry over into this
            // one.
            chargedWhipMainHitTargets.Clear();
            chargedWhipSceneHitTargets.Clear();
            chargedWhipSatellites.Clear();
            CreateChargedWhipVisuals();
            // Facing is fixed once as +1 or -1, so turning during the attack does not mirror it;
            // the coroutine handle is kept in chargedWhipRoutine.
            chargedWhipRoutine = StartCoroutine(RunChargedWhipAttack(version, hero.cState.facingRight ? 1f : -1f));
            // The log shows which needle visual ResolveChargedWhipNeedleVisual found: the pooled
            // sprite or the procedural one.
            WeaverCrestPlugin.ModLog.LogInfo(chargedWhipNeedleSourceSprite != null
                ? "Started charged silk lash with the BossNeedle Cast pooled needle visual."
                : "Started charged silk lash with the procedural needle fallback.");
            return true;
        }

        private string DescribeChargedWhipStartBlock()
        {
            // Diagnostic only; this never changes the local ownership gates above.
            if (hero == null) return "hero=null";
            // When no PlayerData instance exists, the text "<no PlayerData>" takes the place of
            // the crest ID.
            if (!IsWeaverEquipped()) return "crest=" + (PlayerData.instance != null ? PlayerData.instance.CurrentCrestID : "<no PlayerData>");
            // Lists each gate flag in the same order as BeginChargedWhipAttack checks them, so a
            // refused start can be matched against the log.
            return "active=" + chargedWhipActive + ", dashRush=" + dashRushActive +
                ", execution=" + executionActive + ", finalExecution=" + finalExecutionActive +
                ", crossSlash=" + crossSlashSkillActive + ", phantomDive=" + phantomDiveActive +
                ", sprint=" + sprintExecActive + ", airSpin=" + airSpinActive +
                ", downDive=" + downDiveActive + ", brutalSmash=" + brutalSmashActive + ", linkTime=" + linkTimeActive + ", counter=" +
                counterGuardActive + ", suppressUntilRelease=" + suppressAttackUntilRelease;
        }
        /// <summary>
        /// Drives the attack in phases: the swing, a wait for a follow-up request, an optional
        /// three-part follow-up (reverse arc, thrust, return), a fade of the main line, then
        /// waiting for satellites. Every loop also stops as soon as this version is no longer live,
        /// and the finally runs when the iterator finishes or a step throws.
        /// </summary>
        private IEnumerator RunChargedWhipAttack(int version, float facing)
        {
            // Starting from the hand makes the first frame's motion vector point from the hand to
            // the first ellipse point.
            Vector2 previousNeedle = GetChargedWhipHand(facing);
            try
            {
                // Phase 1: the needle follows an ellipse around the hand while the tether stays attached.
                float phaseStart = Time.unscaledTime;
                while (IsChargedWhipVersionLive(version))
                {
                    // Progress is clamped to 1, and the loop breaks only after drawing a frame at
                    // 1, so the final pose is always drawn once even when a frame lands past the
                    // duration.
                    float progress = Mathf.Clamp01((Time.unscaledTime - phaseStart) / ChargedWhipSwingDuration);
                    Vector2 needle = EvaluateChargedWhipEllipse(progress, facing);
                    // needle - previousNeedle is this frame's travel, which the tether and the
                    // needle pose use as the direction of motion.
                    Vector3[] tether = UpdateChargedWhipTether(progress, facing, needle, needle - previousNeedle);
                    SetChargedWhipNeedlePose(needle, needle - previousNeedle);
                    // Both the previous and current positions are passed, so the sweep covers the
                    // whole segment moved this frame. false marks first-swing sweeps; the
                    // follow-up phases pass true.
                    SweepChargedWhipMainNeedle(previousNeedle, needle, false);
                    SweepChargedWhipThread(tether, false);
                    UpdateChargedWhipSatellites();
                    previousNeedle = needle;
                    if (progress >= 1f) break;
                    yield return null;
                }

                // Wait for a follow-up request until the input window closes.
                while (IsChargedWhipVersionLive(version) &&
                       !chargedWhipFollowupRequested &&
                       Time.unscaledTime - chargedWhipStartedAt <= ChargedWhipInputClose)
                {
                    // Satellites keep updating while the coroutine waits for a follow-up request.
                    UpdateChargedWhipSatellites();
                    yield return null;
                }

                // The window is measured from the attack start, not from the end of the swing, so
                // the wait lasts ChargedWhipInputClose minus the swing's elapsed time, or nothing
                // at all if the swing ran past it.
                if (IsChargedWhipVersionLive(version) && chargedWhipFollowupRequested)
                {
                    // Hit records are cleared again so targets struck by the first swing can be
                    // struck by the follow-up.
                    chargedWhipMainHitTargets.Clear();
                    chargedWhipSceneHitTargets.Clear();
                    // Unlike the first swing, the follow-up samples the hand again every frame, so
                    // the arcs follow the hero if they move.
                    Vector2 catchHand = GetChargedWhipHand(facing);
                    previousNeedle = catchHand;
                    phaseStart = Time.unscaledTime;
                    while (IsChargedWhipVersionLive(version))
                    {
                        float progress = Mathf.Clamp01(
                            (Time.unscaledTime - phaseStart) / ChargedWhipReverseArcDuration);
                        Vector2 hand = GetChargedWhipHand(facing);
                        // Eased progress starts fast and slows at the end: progress 0.5 becomes
                        // 0.875.
                        Vector2 needle = EvaluateChargedWhipSecondOutArc(
                            hand, facing, EaseOutCubic(progress));
                        Vector3[] tether = UpdateChargedWhipFollowupTether(
                            hand, needle, needle - previousNeedle, facing, -0.72f);
                        SetChargedWhipNeedlePose(needle, needle - previousNeedle);
                        SweepChargedWhipMainNeedle(previousNeedle, needle, true);
                        SweepChargedWhipThread(tether, true);
                        UpdateChargedWhipSatellites();
                        previousNeedle = needle;
                        if (progress >= 1f) break;
                        yield return null;
                    }
                    phaseStart = Time.unscaledTime;
                    while (IsChargedWhipVersionLive(version))
                    {
                        float progress = Mathf.Clamp01(
                            (Time.unscaledTime - phaseStart) / ChargedWhipThrustDuration);
                        Vector2 hand = GetChargedWhipHand(facing);
                        Vector2 needle = EvaluateChargedWhipSecondThrust(
                            hand, facing, EaseOutCubic(progress));
                        Vector3[] tether = UpdateChargedWhipFollowupTether(
                            hand, needle, needle - previousNeedle, facing, -0.16f);
                        SetChargedWhipNeedlePose(needle, needle - previousNeedle);
                        SweepChargedWhipMainNeedle(previousNeedle, needle, true);
                        SweepChargedWhipThread(tether, true);
                        UpdateChargedWhipSatellites();
                        previousNeedle = needle;
                        if (progress >= 1f) break;
                        yield return null;
                    }
                    phaseStart = Time.unscaledTime;
                    while (IsChargedWhipVersionLive(version))
                    {
                        float progress = Mathf.Clamp01(
                            (Time.unscaledTime - phaseStart) / ChargedWhipReturnArcDuration);
                        Vector2 hand = GetChargedWhipHand(facing);
                        // The return arc uses linear progress, unlike the eased reverse arc and
                        // thrust.
                        Vector2 needle = EvaluateChargedWhipSecondReturn(hand, facing, progress);
                        Vector3[] tether = UpdateChargedWhipFollowupTether(
                            hand, needle, needle - previousNeedle, facing, CocoonBubbleStartFraction);
                        SetChargedWhipNeedlePose(needle, needle - previousNeedle);
                        SweepChargedWhipMainNeedle(previousNeedle, needle, true);
                        SweepChargedWhipThread(tether, true);
                        UpdateChargedWhipSatellites();
                        previousNeedle = needle;
                        if (progress >= 1f) break;
                        yield return null;
                    }
                }

                // Casting ends before the fade, so follow-up capture and attack consumption stop
                // from here on while chargedWhipActive stays true until cleanup.
                chargedWhipCastingActive = false;
                // Short fade of the main needle line.
                phaseStart = Time.unscaledTime;
                while (IsChargedWhipVersionLive(version) && Time.unscaledTime - phaseStart < ChargedWhipFadeDuration)
                {
                    // Alpha falls linearly (0.5 halfway through), and the loop exits before it
                    // reaches 0; HideChargedWhipMainVisual then hides the line.
                    float alpha = 1f - (Time.unscaledTime - phaseStart) / ChargedWhipFadeDuration;
                    ApplyChargedWhipMainLineAlpha(alpha);
                    UpdateChargedWhipSatellites();
                    yield return null;
                }
                HideChargedWhipMainVisual();
                // Let the satellites finish their travel unless the state ends underneath us.
                while (IsChargedWhipVersionLive(version) && chargedWhipSatellites.Count > 0)
                {
                    // This loop ends only when chargedWhipSatellites is empty or the attack stops
                    // being live.
                    UpdateChargedWhipSatellites();
                    yield return null;
                }
            }
            finally
            {
                // Only the run whose version is still current calls FinishChargedWhipAttack; a run
                // replaced by a newer BeginChargedWhipAttack exits without touching the new state.
                if (version == chargedWhipVersion) FinishChargedWhipAttack();
            }
        }

        /// <summary>
        /// Unequipping the crest, losing the hero or clearing chargedWhipActive makes every phase
        /// loop exit on its next check and go to cleanup.
        /// </summary>
        private bool IsChargedWhipVersionLive(int version)
        {
            return chargedWhipActive && version == chargedWhipVersion && hero != null && IsWeaverEquipped();
        }

        /// <summary>
        /// Computes 1-(1-t)^3 on the clamped input, so 0 gives 0, 1 gives 1, 0.5 gives 0.875, and
        /// values outside [0,1] act like the nearest end.
        /// </summary>
        private static float EaseOutCubic(float value)
        {
            float inverse = 1f - Mathf.Clamp01(value);
            return 1f - inverse * inverse * inverse;
        }
    }
}
