/*
 * Shows the counter attack's blade thrust as a sprite animation. On first use, every frame_*.png
 * in the counter_thrust folder beside the assembly is loaded once, in ordinal name order ignoring
 * case, into a mipmapped texture and sprite with a shared pivot and scale. Spawn places a new
 * object with a SpriteRenderer showing the first frame, then hands the frames and Duration to a
 * WeaverCounterThrustSlashPlayer. Loading is tried only once; after a failure, Spawn returns null
 * and IsAvailable returns false.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// Frame-by-frame blade thrust visual for the counter attack. Frames are loaded from disk
    /// once and cached for every later spawn.
    /// </summary>
    internal static class WeaverCounterThrustSlashVisual
    {
        private static readonly string FrameRoot = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            "Assets", "Slashes", "counter_thrust");

        /// <summary>
        /// Total play time in seconds handed to each spawned player.
        /// </summary>
        internal const float Duration = 0.29f;

        private const float PixelsPerUnit = 200f;
        /// <summary>
        /// The pivot is a fraction of each frame's size, shared by every frame so they stay aligned
        /// as they change.
        /// </summary>
        private static readonly Vector2 Pivot = new Vector2(0.35f, 0.56f);

        /// <summary>
        /// Set before loading starts, so a missing folder or a decode error is logged once and
        /// never retried.
        /// </summary>
        private static bool loadAttempted;
        private static Sprite[] frames;

        internal static bool IsAvailable()
        {
            EnsureLoaded();
            return frames != null && frames.Length > 0;
        }

        internal static GameObject Spawn(
            Vector2 position,
            float facing,
            float angleDegrees,
            bool mirrorVertically,
            float scale,
            int sortingLayerId,
            int sortingOrder,
            float alpha)
        {
            EnsureLoaded();
            if (frames == null || frames.Length == 0) return null;

            var holder = new GameObject("Weaver Counter Thrust Slash");
            holder.transform.position = new Vector3(position.x, position.y, 0f);
            // For a negative facing, the angle is negated and the x scale flipped, so the thrust
            // mirrors horizontally. Facing -1 with 30 degrees gives a -30 degree rotation and x
            // scale -scale. Zero counts as facing right.
            holder.transform.rotation = Quaternion.Euler(0f, 0f, angleDegrees * (facing >= 0f ? 1f : -1f));
            holder.transform.localScale = new Vector3(
                (facing >= 0f ? 1f : -1f) * scale,
                (mirrorVertically ? -1f : 1f) * scale,
                scale);

            var renderer = holder.AddComponent<SpriteRenderer>();
            renderer.sprite = frames[0];
            // Alpha is clamped to 0..1 and the colour stays white so the frame keeps its own
            // colours.
            renderer.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
            renderer.sortingLayerID = sortingLayerId;
            renderer.sortingOrder = sortingOrder;

            WeaverCounterThrustSlashPlayer player = holder.AddComponent<WeaverCounterThrustSlashPlayer>();
            player.Frames = frames;
            player.Duration = Duration;
            return holder;
        }

        private static void EnsureLoaded()
        {
            if (loadAttempted) return;
            loadAttempted = true;
            try
            {
                if (!Directory.Exists(FrameRoot))
                {
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Counter thrust frames unavailable: missing " + FrameRoot);
                    return;
                }
                string[] files = Directory.GetFiles(FrameRoot, "frame_*.png");
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                if (files.Length == 0)
                {
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Counter thrust frames unavailable: no frame_*.png in " + FrameRoot);
                    return;
                }

                var loaded = new Sprite[files.Length];
                for (int i = 0; i < files.Length; i++)
                {
                    var source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // The decoded texture is destroyed before throwing so a failed file does not
                    // leave it behind.
                    if (!ImageConversion.LoadImage(source, File.ReadAllBytes(files[i]), false))
                    {
                        UnityEngine.Object.Destroy(source);
                        throw new InvalidDataException("Unity could not decode " + files[i]);
                    }
                    // Pixels are copied into a second texture created with mipmaps, which the
                    // decoded texture lacks, enabling the trilinear filtering set below.
                    var texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                    texture.name = "WeaverCounterThrustTex_" + i.ToString("D3");
                    texture.SetPixels32(source.GetPixels32());
                    UnityEngine.Object.Destroy(source);
                    texture.filterMode = FilterMode.Trilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.mipMapBias = 0.2f;
                    // Apply(true, true) builds the mipmaps and then drops the CPU copy of the
                    // pixels, so these textures can no longer be read from script.
                    texture.Apply(true, true);
                    var sprite = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        Pivot,
                        PixelsPerUnit);
                    sprite.name = "WeaverCounterThrustSprite_" + i.ToString("D3");
                    loaded[i] = sprite;
                }

                frames = loaded;
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Loaded Weaver counter thrust visual (" + frames.Length + " frames, pivot=" + Pivot + ").");
            }
            catch (Exception e)
            {
                // Any failure discards partly loaded frames, leaving the visual unavailable for
                // the session.
                frames = null;
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Counter thrust frames could not be loaded: " + e.Message);
            }
        }
    }
}
