/*
 * Loads a 17-frame PNG explosion sequence and an optional 16-bit PCM WAV from an
 * Assets/Effects/DeltaruneExplosion folder beside the mod assembly, then spawns a self-playing
 * sprite object on request. Spawn calls EnsureLoaded first, which does its disk work once and
 * caches the sprites and clip in static fields that every spawn shares. Each spawned root gets a
 * player component that steps through the shared frame array and destroys the root after the last
 * frame. Sound plays from a separate audio object that destroys itself on a timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WeaverCrestMod
{
    internal static class WeaverDeltaruneRealisticExplosion
    {
        const int FrameCount = 17;
        const float FramesPerSecond = 30f;
        /// <summary>
        /// Shared by every spawned explosion; stays null when loading fails, because the array is
        /// only assigned after all frames decode.
        /// </summary>
        static Sprite[] frames;
        static AudioClip sound;
        /// <summary>
        /// Set before any loading starts, so a missing or broken asset is logged once and never
        /// retried.
        /// </summary>
        static bool loadAttempted;

        /// <summary>
        /// 17 / 30 ≈ 0.567 seconds, the same point at which the player component destroys its
        /// object.
        /// </summary>
        internal static float Duration => FrameCount / FramesPerSecond;

        internal static GameObject Spawn(Vector3 position, float scale, Transform parent, int sortingLayerId, int sortingOrder, float volume)
        {
            EnsureLoaded();
            // Returns null rather than playing a partial animation, so callers must handle a null
            // result.
            if (frames == null || frames.Length != FrameCount || frames[0] == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Deltarune realistic explosion: missing one or more frame assets.");
                return null;
            }

            GameObject root = new GameObject("Weaver Deltarune Realistic Explosion");
            // worldPositionStays is true and the position is set right after, so the explosion
            // lands on the given world point whatever the parent's transform is.
            if (parent != null) root.transform.SetParent(parent, true);
            root.transform.position = position;
            // The 0.01 floor keeps a zero or negative scale from collapsing or mirroring the
            // sprite.
            root.transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);

            SpriteRenderer spriteRenderer = root.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = frames[0];
            spriteRenderer.sortingLayerID = sortingLayerId;
            spriteRenderer.sortingOrder = sortingOrder;

            WeaverDeltaruneRealisticExplosionPlayer player = root.AddComponent<WeaverDeltaruneRealisticExplosionPlayer>();
            player.Configure(spriteRenderer, frames, FramesPerSecond);

            if (sound != null && volume > 0f)
            {
                // Audio lives on its own unparented object, so it keeps playing if the visual root
                // or its parent is destroyed first.
                GameObject audio = new GameObject("Weaver Deltarune Explosion Audio");
                audio.transform.position = position;
                AudioSource source = audio.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                // Fully 2D, so volume does not depend on the listener's distance.
                source.spatialBlend = 0f;
                source.volume = Mathf.Clamp01(volume);
                source.PlayOneShot(sound);
                // Destroyed 0.1 s after the clip's length, which gives PlayOneShot time to finish.
                UnityEngine.Object.Destroy(audio, sound.length + 0.1f);
            }

            return root;
        }

        /// <summary>
        /// Default spawn: scale 1, no parent, sorting layer id 0 and order 0, full volume.
        /// </summary>
        internal static GameObject Spawn(Vector3 position)
        {
            return Spawn(position, 1f, null, 0, 0, 1f);
        }

        static void EnsureLoaded()
        {
            if (loadAttempted) return;
            loadAttempted = true;

            try
            {
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string folder = Path.Combine(assemblyDir, "Assets", "Effects", "DeltaruneExplosion");
                // Frames gather here and reach the static field only after all 17 load, so any
                // early return leaves frames null.
                List<Sprite> loaded = new List<Sprite>(FrameCount);
                for (int i = 0; i < FrameCount; i++)
                {
                    // Files use three-digit indices, from realistic_explosion_000.png to
                    // realistic_explosion_016.png.
                    string path = Path.Combine(folder, "realistic_explosion_" + i.ToString("D3") + ".png");
                    if (!File.Exists(path))
                    {
                        WeaverCrestPlugin.ModLog.LogWarning("Deltarune realistic explosion frame not found: " + path);
                        return;
                    }
                    // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG's
                    // real size.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = "WeaverDeltaruneExplosion_" + i.ToString("D3");
                    if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false))
                    {
                        UnityEngine.Object.Destroy(texture);
                        WeaverCrestPlugin.ModLog.LogWarning("Deltarune realistic explosion could not decode: " + path);
                        return;
                    }
                    // Point filtering keeps pixel edges sharp, and clamping stops edge pixels from
                    // bleeding across the border.
                    texture.filterMode = FilterMode.Point;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // Sizes the sprite so its longest side spans 2.8 world units at scale 1. For
                    // example, a 140×100 frame gets 50 pixels per unit and covers 2.8 × 2 units.
                    float pixelsPerUnit = Mathf.Max(texture.width, texture.height) / 2.8f;
                    loaded.Add(Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixelsPerUnit));
                }
                frames = loaded.ToArray();

                string wavePath = Path.Combine(folder, "realistic_explosion.wav");
                // Sound is optional: a missing or unreadable WAV still leaves the frames usable,
                // with sound set to null.
                if (File.Exists(wavePath))
                {
                    try
                    {
                        sound = LoadPcmWave(wavePath, "Weaver Deltarune Realistic Explosion");
                    }
                    catch (Exception ex)
                    {
                        sound = null;
                        WeaverCrestPlugin.ModLog.LogWarning("Deltarune realistic explosion sound could not be loaded: " + ex.Message);
                    }
                }
                WeaverCrestPlugin.ModLog.LogInfo("Deltarune realistic explosion ready: " + frames.Length + " frames, sound=" + (sound != null) + ".");
            }
            catch (Exception ex)
            {
                // An unexpected exception clears both caches, so Spawn sees a consistent
                // not-loaded state.
                frames = null;
                sound = null;
                WeaverCrestPlugin.ModLog.LogWarning("Deltarune realistic explosion failed to load: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks the RIFF chunks, keeping the "fmt " fields and the "data" bytes, and converts the
        /// little-endian 16-bit samples to floats in [-1, 1). Throws InvalidDataException for
        /// anything other than non-empty 16-bit PCM.
        /// </summary>
        static AudioClip LoadPcmWave(string path, string clipName)
        {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Missing RIFF header.");
                // This is the overall RIFF size; it isn't needed because the loop stops at the end
                // of the stream.
                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Missing WAVE header.");

                short format = 0, channels = 0, bits = 0;
                int sampleRate = 0;
                byte[] data = null;
                while (stream.Position + 8 <= stream.Length)
                {
                    string id = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    // RIFF chunks are padded to an even length, so a chunk of size 17 skips 18
                    // bytes.
                    long next = stream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        // Reads format, channels and sample rate, skips byte rate and block align,
                        // then reads bits per sample; any extra fmt bytes are skipped by the seek
                        // to next.
                        format = reader.ReadInt16(); channels = reader.ReadInt16(); sampleRate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16();
                    }
                    else if (id == "data")
                    {
                        data = reader.ReadBytes(size);
                    }
                    stream.Position = next;
                }
                if (format != 1 || channels <= 0 || sampleRate <= 0 || bits != 16 || data == null || data.Length == 0)
                    throw new InvalidDataException("Expected non-empty 16-bit PCM WAV.");
                int samples = data.Length / 2;
                float[] pcm = new float[samples];
                for (int i = 0; i < samples; i++)
                {
                    // Little-endian, low byte first: for example, bytes 0x00 0x80 give -32768,
                    // which maps to -1.0.
                    short value = (short)(data[i * 2] | (data[i * 2 + 1] << 8));
                    pcm[i] = value / 32768f;
                }
                // Samples are interleaved, so the clip's length in frames is the sample count
                // divided by channels; 88200 stereo samples make 44100 frames.
                AudioClip clip = AudioClip.Create(clipName, samples / channels, channels, sampleRate, false);
                if (!clip.SetData(pcm, 0))
                {
                    UnityEngine.Object.Destroy(clip);
                    throw new InvalidOperationException("AudioClip.SetData returned false.");
                }
                return clip;
            }
        }
    }

    /// <summary>
    /// Plays a sprite sequence at a given frame rate on one SpriteRenderer. It destroys its own
    /// GameObject once the sequence ends, or straight away if it was never configured.
    /// </summary>
    internal sealed class WeaverDeltaruneRealisticExplosionPlayer : MonoBehaviour
    {
        SpriteRenderer renderer;
        Sprite[] frames;
        float frameRate;
        float elapsed;

        internal void Configure(SpriteRenderer newRenderer, Sprite[] newFrames, float newFrameRate)
        {
            renderer = newRenderer;
            frames = newFrames;
            frameRate = newFrameRate;
        }

        void Update()
        {
            // Destroys the object rather than idling when Configure was never called, so an
            // unconfigured object does not linger.
            if (renderer == null || frames == null || frames.Length == 0 || frameRate <= 0f)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Unscaled time keeps the explosion at real speed during slow motion or while the time
            // scale is zero.
            elapsed += Time.unscaledDeltaTime;
            // The frame comes from total elapsed time, not a per-update counter, so a long frame
            // skips images rather than delaying them. For example, 0.1 s at 30 fps shows frame 3.
            int frame = Mathf.FloorToInt(elapsed * frameRate);
            if (frame >= frames.Length)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            renderer.sprite = frames[frame];
        }
    }
}
