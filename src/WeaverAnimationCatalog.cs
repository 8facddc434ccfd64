/*
 * Chooses and plays the hero's body animation for a Weaver move, and reports its length for
 * timing. Move normal_3 plays a cached copy of the warrior crest's "Slash_Charged" clip, trimmed
 * of its first three frames and retimed to last 0.25 seconds. When that copy or the animator is
 * unavailable, normal_3 falls through to the general path. Every other move plays its named clip
 * from the hero's library. If that clip is missing, a copy of the move's fallback clip is appended
 * to the library under the wanted name, with frames loaded from packaged image files when they
 * exist. PrewarmBody runs the same creation ahead of time. Static sets make each fallback and
 * override message log once per key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// Plays Weaver body animations. normal_3 reuses the tail of the Beast crest's charged
    /// slash; other moves clone their fallback clip into the hero's animation library and
    /// swap in packaged external frames when they are present.
    /// </summary>
    internal static class WeaverAnimationCatalog
    {
        /// <summary>
        /// Per-move options read from animation.cfg, with defaults filled in by ReadSettings.
        /// </summary>
        private sealed class AnimationSettings
        {
            internal float Fps;
            internal float PixelsPerUnit;
            internal float PivotX;
            internal float PivotY;
        }

        /// <summary>
        /// Resolved once, relative to the folder holding the executing assembly. Each move reads
        /// its frames from a subfolder named by its Id.
        /// </summary>
        private static readonly string AnimationRoot = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            "Assets", "Animations");

        /// <summary>
        /// Keyed by body animation name in ReportFallback and by move Id in ReportBodyOverride.
        /// Set.Add returning false suppresses repeat messages.
        /// </summary>
        private static readonly HashSet<string> ReportedFallbacks =
            new HashSet<string>();
        private static readonly HashSet<string> ReportedBodyOverrides =
            new HashSet<string>();
        private const int NormalThreeChargedSlashReleaseStartFrame = 3;
        private const float NormalThreeChargedSlashReleaseDuration = 0.25f;
        /// <summary>
        /// Set once the trimmed copy is built and reused for the rest of the session.
        /// </summary>
        private static tk2dSpriteAnimationClip normalThreeChargedSlashRelease;

        /// <summary>
        /// Returns true when some clip was started. False means the hero, move or name is missing,
        /// or no fallback clone could be made.
        /// </summary>
        internal static bool TryPlayBody(HeroController hero, WeaverMoveDefinition move)
        {
            if (hero == null || move == null ||
                string.IsNullOrEmpty(move.BodyAnimationName)) return false;

            HeroAnimationController animation = hero.AnimCtrl;
            tk2dSpriteAnimationClip warrior;
            if (animation != null && string.Equals(move.Id, "normal_3", StringComparison.Ordinal))
            {
                // Only a successfully played trimmed clip returns here. Otherwise control
                // continues to the name-based lookup below.
                warrior = GetNormalThreeChargedSlashRelease();
                var animator = animation.GetComponent<tk2dSpriteAnimator>();
                if (animator != null && warrior != null)
                {
                    animator.Play(warrior);
                    ReportBodyOverride(move, warrior.name);
                    return true;
                }
            }

            tk2dSpriteAnimationClip clip = animation != null
                ? animation.GetClip(move.BodyAnimationName) : null;
            // Cloning happens only when the named clip is absent, so later calls find the appended
            // clip and skip creating another one.
            if (clip == null) clip = CreateFallbackAlias(animation, move);
            if (clip == null)
            {
                ReportFallback(move, "could not create its fallback alias");
                return false;
            }
            // Played by name rather than by clip, which relies on the alias having been added to
            // the library under BodyAnimationName.
            animation.PlayClipForced(move.BodyAnimationName);
            ReportBodyOverride(move, move.BodyAnimationName);
            return true;
        }

        /// <summary>
        /// Duration in seconds as frame count divided by fps: a 7-frame clip at 28 fps gives 0.25.
        /// It returns 0 when no usable clip or frame rate exists. For normal_3 this measures the
        /// trimmed copy, so it agrees with what TryPlayBody plays.
        /// </summary>
        internal static float GetBodyAnimationDuration(HeroController hero, WeaverMoveDefinition move)
        {
            if (hero == null || move == null || string.IsNullOrEmpty(move.BodyAnimationName)) return 0f;
            tk2dSpriteAnimationClip clip = string.Equals(move.Id, "normal_3", StringComparison.Ordinal)
                ? GetNormalThreeChargedSlashRelease()
                : hero.AnimCtrl != null ? hero.AnimCtrl.GetClip(move.BodyAnimationName) : null;
            if (clip == null || clip.fps <= 0f || clip.frames == null) return 0f;
            return clip.frames.Length / clip.fps;
        }

        /// <summary>
        /// Builds the clip the move will need ahead of its first use, so the cloning or file
        /// loading does not happen at play time.
        /// </summary>
        internal static void PrewarmBody(HeroController hero, WeaverMoveDefinition move)
        {
            if (hero == null || move == null || string.IsNullOrEmpty(move.BodyAnimationName)) return;
            if (string.Equals(move.Id, "normal_3", StringComparison.Ordinal))
            {
                GetNormalThreeChargedSlashRelease();
                return;
            }
            HeroAnimationController animation = hero.AnimCtrl;
            if (animation == null || animation.GetClip(move.BodyAnimationName) != null) return;
            CreateFallbackAlias(animation, move);
        }

        private static void ReportBodyOverride(WeaverMoveDefinition move, string clipName)
        {
            if (move == null || !ReportedBodyOverrides.Add(move.Id)) return;
            WeaverCrestPlugin.ModLog.LogInfo(
                "Normal combo body animation: " + move.Id + " -> '" + clipName + "'.");
        }

        /// <summary>
        /// Any exception while reaching the crest configuration is logged and turned into null, so
        /// callers just see a missing clip.
        /// </summary>
        private static tk2dSpriteAnimationClip GetBeastChargedSlash()
        {
            try
            {
                ToolCrest warrior = GlobalSettings.Gameplay.WarriorCrest;
                HeroControllerConfig heroConfig = warrior != null ? warrior.HeroConfig : null;
                return heroConfig != null ? heroConfig.GetAnimationClip("Slash_Charged") : null;
            }
            catch (Exception ex)
            {
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Normal combo: Beast charged-slash lookup failed: " + ex.Message);
                return null;
            }
        }

        private static tk2dSpriteAnimationClip GetNormalThreeChargedSlashRelease()
        {
            if (normalThreeChargedSlashRelease != null) return normalThreeChargedSlashRelease;
            tk2dSpriteAnimationClip source = GetBeastChargedSlash();
            // When there are too few frames to trim, the source clip is returned untrimmed and
            // nothing is cached, so the next call looks it up again.
            if (source == null || source.frames == null ||
                source.frames.Length <= NormalThreeChargedSlashReleaseStartFrame)
                return source;

            // Example: a 10-frame source keeps frames 3 to 9, 7 frames, and the fps becomes 7 /
            // 0.25 = 28 so the copy lasts exactly 0.25 seconds.
            int frameCount = source.frames.Length - NormalThreeChargedSlashReleaseStartFrame;
            // The copy gets a new frames array, so the source clip's array is not changed,
            // although both arrays refer to the same frame objects.
            var clip = new tk2dSpriteAnimationClip(source);
            clip.name = "Weaver Normal 3 Warrior Release";
            clip.frames = new tk2dSpriteAnimationFrame[frameCount];
            Array.Copy(source.frames, NormalThreeChargedSlashReleaseStartFrame,
                clip.frames, 0, frameCount);
            clip.fps = frameCount / NormalThreeChargedSlashReleaseDuration;
            normalThreeChargedSlashRelease = clip;
            WeaverCrestPlugin.ModLog.LogInfo("Normal combo body animation: normal_3 uses frames " +
                NormalThreeChargedSlashReleaseStartFrame + "-" + (source.frames.Length - 1) +
                " of '" + source.name + "' at " + clip.fps.ToString("0.##") +
                " FPS to match the 0.25s blade arc.");
            return normalThreeChargedSlashRelease;
        }

        /// <summary>
        /// Clones the fallback clip under the move's body animation name, tries to replace its
        /// frames from packaged files, and appends it to the animator's library. It returns null
        /// when the controller, fallback name, fallback clip or library is missing.
        /// </summary>
        private static tk2dSpriteAnimationClip CreateFallbackAlias(
            HeroAnimationController animation,
            WeaverMoveDefinition move)
        {
            if (animation == null || string.IsNullOrEmpty(move.FallbackBodyAnimationName)) return null;
            tk2dSpriteAnimationClip fallback = animation.GetClip(move.FallbackBodyAnimationName);
            var animator = animation.GetComponent<tk2dSpriteAnimator>();
            tk2dSpriteAnimation library = animator != null ? animator.Library : null;
            if (fallback == null || library == null) return null;

            var clip = new tk2dSpriteAnimationClip(fallback);
            clip.name = move.BodyAnimationName;
            bool externalLoaded = TryInstallExternalFrames(clip, fallback, move);
            // A library with a null clip array is treated as empty. The array is replaced by a new
            // one with the clone at the end, and existing entries keep their positions.
            tk2dSpriteAnimationClip[] clips = library.clips ?? new tk2dSpriteAnimationClip[0];
            var expanded = new tk2dSpriteAnimationClip[clips.Length + 1];
            Array.Copy(clips, expanded, clips.Length);
            expanded[clips.Length] = clip;
            library.clips = expanded;
            // Called after the array swap so the library's lookup matches the new clip list before
            // the clip is played by name.
            library.ValidateLookup();
            if (!externalLoaded) ReportFallback(move, "is using a cloned fallback");
            return clip;
        }

        /// <summary>
        /// Replaces target's frames with images from the move's packaged folder. It returns false
        /// when the folder has no frames or anything fails. target.frames is only assigned after
        /// every frame succeeds, so a failure leaves the cloned fallback frames in place.
        /// </summary>
        private static bool TryInstallExternalFrames(
            tk2dSpriteAnimationClip target,
            tk2dSpriteAnimationClip fallback,
            WeaverMoveDefinition move)
        {
            string moveDirectory = Path.Combine(AnimationRoot, move.Id);
            string[] files = WeaverPackagedAssets.Frames(moveDirectory);
            if (files.Length == 0) return false;
            try
            {
                AnimationSettings settings = ReadSettings(
                    Path.Combine(moveDirectory, "animation.cfg"), fallback.fps);
                var frames = new tk2dSpriteAnimationFrame[files.Length];
                for (int i = 0; i < files.Length; i++)
                {
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // Frame names are zero-padded to three digits, so move "x" frame 7 becomes
                    // "x_007". The same name is used as the sprite name looked up below.
                    texture.name = move.Id + "_" + i.ToString("D3",
                        CultureInfo.InvariantCulture);
                    // A decode failure throws into the catch below, which abandons the whole set
                    // rather than leaving a gap.
                    if (!ImageConversion.LoadImage(texture, WeaverPackagedAssets.ReadBytes(files[i]), false))
                        throw new InvalidDataException("Unity could not decode " + files[i]);
                    texture.filterMode = FilterMode.Point;
                    texture.wrapMode = TextureWrapMode.Clamp;

                    string frameName = texture.name;
                    // Each image becomes its own one-sprite collection covering the full texture,
                    // scaled by the configured pixels per unit and pivot.
                    var spriteData = tk2dSpriteCollectionData.CreateFromTexture(
                        texture,
                        tk2dSpriteCollectionSize.PixelsPerMeter(settings.PixelsPerUnit),
                        new[] { frameName },
                        new[] { new Rect(0f, 0f, texture.width, texture.height) },
                        new[] { new Vector2(settings.PivotX, settings.PivotY) });
                    spriteData.name = "WeaverCrest_" + frameName;
                    spriteData.Transient = true;

                    var frame = new tk2dSpriteAnimationFrame();
                    frame.spriteCollection = spriteData;
                    frame.spriteId = spriteData.GetSpriteIdByName(frameName);
                    frames[i] = frame;
                }
                // Trigger events from the fallback's frames are carried over so gameplay hooks
                // still fire on the new frames.
                CopyAnimationEvents(fallback.frames, frames);
                target.frames = frames;
                target.fps = settings.Fps;
                WeaverCrestPlugin.ModLog.LogInfo("Loaded " + frames.Length +
                    " external frames for " + move.Id + " at " +
                    settings.Fps.ToString("0.##", CultureInfo.InvariantCulture) + " FPS.");
                return true;
            }
            catch (Exception e)
            {
                WeaverCrestPlugin.ModLog.LogError(
                    "Could not load external frames for " + move.Id +
                    "; keeping fallback: " + e);
                return false;
            }
        }

        /// <summary>
        /// Moves each triggering frame to the proportionally matching destination index. With 5
        /// source and 9 destination frames, source frame 2 maps to round(2/4 * 8) = 4. A one-frame
        /// source maps to index 0.
        /// </summary>
        private static void CopyAnimationEvents(
            tk2dSpriteAnimationFrame[] source,
            tk2dSpriteAnimationFrame[] destination)
        {
            if (source == null || source.Length == 0 || destination == null ||
                destination.Length == 0) return;
            for (int i = 0; i < source.Length; i++)
            {
                if (!source[i].triggerEvent) continue;
                int mapped = source.Length == 1
                    ? 0 : Mathf.RoundToInt(
                        (float)i / (source.Length - 1) * (destination.Length - 1));
                destination[mapped].CopyTriggerFrom(source[i]);
            }
        }

        /// <summary>
        /// Starts from the fallback clip's fps, 64 pixels per unit and a centred pivot. Each valid
        /// "key = number" line then overrides one value. Keys ignore case and numbers parse with
        /// invariant culture.
        /// </summary>
        private static AnimationSettings ReadSettings(string path, float fallbackFps)
        {
            var settings = new AnimationSettings();
            settings.Fps = fallbackFps;
            settings.PixelsPerUnit = 64f;
            settings.PivotX = 0.5f;
            settings.PivotY = 0.5f;
            foreach (string raw in WeaverPackagedAssets.ReadLines(path))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # are skipped.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int separator = line.IndexOf('=');
                // A separator at index 0 or no = at all means no key, so the line is ignored.
                // Unparseable numbers are skipped too.
                if (separator <= 0) continue;
                string key = line.Substring(0, separator).Trim().ToLowerInvariant();
                float value;
                if (!float.TryParse(line.Substring(separator + 1).Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value)) continue;
                // fps and pixels_per_unit must be positive, while pivot values are taken as given.
                // Unknown keys are ignored.
                if (key == "fps" && value > 0f) settings.Fps = value;
                else if (key == "pixels_per_unit" && value > 0f) settings.PixelsPerUnit = value;
                else if (key == "pivot_x") settings.PivotX = value;
                else if (key == "pivot_y") settings.PivotY = value;
            }
            return settings;
        }

        private static void ReportFallback(WeaverMoveDefinition move, string reason)
        {
            if (!ReportedFallbacks.Add(move.BodyAnimationName)) return;
            WeaverCrestPlugin.ModLog.LogInfo("Weaver animation '" + move.BodyAnimationName +
                "' " + reason + " from '" + move.FallbackBodyAnimationName +
                "' for " + move.Id + ".");
        }
    }
}
