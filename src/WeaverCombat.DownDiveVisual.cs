/*
 * Finds and caches a down dive blade animation, a body stab clip and a swing sound, then builds a
 * two-layer sprite (a blade plus a scaled black back edge) that follows the hero and steps through
 * the blade frames on unscaled time, recolored by a white alpha mask. The static resolvers set
 * their flags before working, so each search runs once and fills static fields that
 * CreateDownDiveVisual, UpdateDownDiveVisual and ApplyDownDiveBladePalette read. The same partial
 * runs the execution grab and link rush coroutines on realtime waits, ducks and restores music,
 * and decides which enemies can be executed.
 */
using System;
using System.Collections;
using System.IO;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Loads the listed bundles, takes the blade clip from one prefab and the "Stab" clip from a
    /// second, then releases the bundles. If the blade clip is still missing, it falls back to any
    /// loaded animation library. A swing sound is taken only when a loaded clip matches the
    /// configured name.
    /// </summary>
    private static void ResolveDownDiveNativeAssets()
    {
        if (downDiveNativeAssetsResolved) return;
        // The flag is set before loading, so a load that throws or finds nothing is not retried on
        // later calls.
        downDiveNativeAssetsResolved = true;
        try
        {
            LoadAllOutBundles(DownDiveNativeBundleFiles);
            GameObject prefab = LoadDownDiveNativeAsset(DownDiveNativeAnimationAsset, typeof(GameObject)) as GameObject;
            if (prefab != null)
            {
                downDiveNativeBladeLibrary = prefab.GetComponentInChildren<tk2dSpriteAnimation>(true);
                downDiveNativeBladeClip = FindDownDiveNativeBladeClip(downDiveNativeBladeLibrary);
            }
            GameObject bodyPrefab = LoadDownDiveNativeAsset(DownDiveNativeBodyAnimationAsset, typeof(GameObject)) as GameObject;
            downDiveNativeBodyStabClip = FindDownDiveNativeClip(FindTk2dAnimation(bodyPrefab), "Stab");
        }
        catch (Exception e)
        {
            WeaverCrestPlugin.ModLog.LogWarning("Down dive native Blade Spider Hang asset load failed: " + e.Message);
        }
        finally
        {
            // Runs whether or not the loads above threw, so the bundle handles opened at the start
            // are always handed back.
            ReleaseAllOutDiskBundles(DownDiveNativeBundleFiles);
        }
        // FindObjectsOfTypeAll also returns loaded assets that are not in the current scene. The
        // first library whose blade clip passes the frame checks wins.
        if (downDiveNativeBladeClip == null)
        {
            // Fall back to any already loaded animation library that holds the blade clip.
            tk2dSpriteAnimation[] libraries = UnityEngine.Resources.FindObjectsOfTypeAll<tk2dSpriteAnimation>();
            for (int i = 0; i < libraries.Length; i++)
            {
                tk2dSpriteAnimationClip clip = FindDownDiveNativeBladeClip(libraries[i]);
                if (clip != null)
                {
                    downDiveNativeBladeLibrary = libraries[i];
                    downDiveNativeBladeClip = clip;
                    break;
                }
            }
        }
        // An empty or missing configured name leaves downDiveNativeSwingClip null, because the
        // IsNullOrEmpty test fails for every clip.
        if (downDiveNativeSwingClip == null)
        {
            AudioClip[] loadedClips = UnityEngine.Resources.FindObjectsOfTypeAll<AudioClip>();
            string configured = WeaverCrestPlugin.DownDiveSwingClip != null ? WeaverCrestPlugin.DownDiveSwingClip.Value : null;
            for (int i = 0; i < loadedClips.Length; i++)
                if (!string.IsNullOrEmpty(configured) && loadedClips[i] != null && string.Equals(loadedClips[i].name, configured, StringComparison.OrdinalIgnoreCase))
                {
                    downDiveNativeSwingClip = loadedClips[i];
                    break;
                }
        }
        WeaverCrestPlugin.ModLog.LogInfo($"Down dive native assets: Blade Spider Hang clip='{(downDiveNativeBladeClip != null ? downDiveNativeBladeClip.name : "missing")}', frames={(downDiveNativeBladeClip != null && downDiveNativeBladeClip.frames != null ? downDiveNativeBladeClip.frames.Length : 0)}, audio='{(downDiveNativeSwingClip != null ? downDiveNativeSwingClip.name : "missing")}'.");
    }

    /// <summary>
    /// Stricter than FindDownDiveNativeClip: besides the name, it requires a first frame with a
    /// sprite collection. CreateDownDiveVisual and ResolveDownDiveBladeWhiteMask read
    /// frames[0].spriteCollection without checking it again.
    /// </summary>
    private static tk2dSpriteAnimationClip FindDownDiveNativeBladeClip(tk2dSpriteAnimation library)
    {
        if (library == null || library.clips == null) return null;
        for (int i = 0; i < library.clips.Length; i++)
        {
            tk2dSpriteAnimationClip clip = library.clips[i];
            if (clip != null && string.Equals(clip.name, DownDiveNativeBladeClipName, StringComparison.OrdinalIgnoreCase)
                && clip.frames != null && clip.frames.Length > 0 && clip.frames[0] != null && clip.frames[0].spriteCollection != null)
                return clip;
        }
        return null;
    }

    /// <summary>
    /// Case-insensitive name match only, and the first match in clip order wins. A null library or
    /// clip array yields null.
    /// </summary>
    private static tk2dSpriteAnimationClip FindDownDiveNativeClip(tk2dSpriteAnimation library, string name)
    {
        if (library == null || library.clips == null) return null;
        for (int i = 0; i < library.clips.Length; i++)
        {
            tk2dSpriteAnimationClip clip = library.clips[i];
            if (clip != null && string.Equals(clip.name, name, StringComparison.OrdinalIgnoreCase)) return clip;
        }
        return null;
    }

    /// <summary>
    /// Tries the exact path through LoadAllOutAsset and keeps the result only if it has the
    /// requested type. Otherwise it scans every loaded bundle for an asset with the same full path
    /// or the same file stem. For example, "a/b/foo.prefab" also matches "x/foo.asset", but
    /// LoadAsset with the type filter returns null when the type differs, so the scan goes on.
    /// </summary>
    private static UnityEngine.Object LoadDownDiveNativeAsset(string assetPath, Type type)
    {
        UnityEngine.Object exact = LoadAllOutAsset(assetPath);
        if (exact != null && type.IsInstanceOfType(exact)) return exact;
        string fileName = Path.GetFileNameWithoutExtension(assetPath);
        foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
        {
            // Streamed scene bundles hold scenes rather than loadable assets, so they are skipped
            // instead of queried.
            if (bundle == null || bundle.isStreamedSceneAssetBundle) continue;
            try
            {
                foreach (string name in bundle.GetAllAssetNames())
                {
                    if (string.Equals(name, assetPath, StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileNameWithoutExtension(name).Equals(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        UnityEngine.Object asset = bundle.LoadAsset(name, type);
                        if (asset != null) return asset;
                    }
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Picks the swing sound in priority order: the configured clip name, then the native swing
    /// clip, then swing.wav beside the plugin, then the first loaded clip whose name contains a
    /// swing-like keyword. The resolved flag is set first, so the result is cached even when it is
    /// null.
    /// </summary>
    private static AudioClip ResolveDownDiveSwingClip()
    {
        if (downDiveSwingResolved) return downDiveSwingClip;
        downDiveSwingResolved = true;

        // This one snapshot of loaded clips is reused by the keyword fallback at the end.
        AudioClip[] loadedClips = UnityEngine.Resources.FindObjectsOfTypeAll<AudioClip>();
        string configured = WeaverCrestPlugin.DownDiveSwingClip != null ? WeaverCrestPlugin.DownDiveSwingClip.Value : null;
        if (!string.IsNullOrEmpty(configured))
            for (int i = 0; i < loadedClips.Length; i++)
                if (loadedClips[i] != null && string.Equals(loadedClips[i].name, configured, StringComparison.OrdinalIgnoreCase))
                {
                    downDiveSwingClip = loadedClips[i];
                    WeaverCrestPlugin.ModLog.LogInfo("Down dive swing SFX: using configured clip '" + loadedClips[i].name + "'.");
                    return downDiveSwingClip;
                }

        ResolveDownDiveNativeAssets();
        if (downDiveNativeSwingClip != null)
        {
            downDiveSwingClip = downDiveNativeSwingClip;
            WeaverCrestPlugin.ModLog.LogInfo("Down dive swing SFX: using native Blade Spider Hang clip '" + downDiveSwingClip.name + "'.");
            return downDiveSwingClip;
        }

        try
        {
            // Resolves to <plugin assembly folder>/Assets/Audio/DownDive/swing.wav.
            string audioDir = Path.Combine(Path.GetDirectoryName(typeof(WeaverCrestPlugin).Assembly.Location), "Assets", "Audio", "DownDive");
            string wav = Path.Combine(audioDir, "swing.wav");
            if (File.Exists(wav))
            {
                downDiveSwingClip = LoadPcmWave(wav, "Weaver Down Dive Swing");
                WeaverCrestPlugin.ModLog.LogInfo("Down dive swing SFX: loaded user-provided swing.wav.");
                return downDiveSwingClip;
            }
        }
        catch (Exception e)
        {
            // A malformed wav or a failed clip creation is logged, and resolution falls through to
            // the keyword search.
            WeaverCrestPlugin.ModLog.LogWarning("Down dive swing wav load failed: " + e);
        }

        if (downDiveSwingClip == null)
        {
            for (int i = 0; i < loadedClips.Length; i++)
            {
                if (loadedClips[i] == null || string.IsNullOrEmpty(loadedClips[i].name)) continue;
                // Lowercased so the keyword tests ignore case; "Hero_Slash_01" becomes
                // "hero_slash_01" and matches "slash". The winner depends on the order
                // FindObjectsOfTypeAll returns clips.
                string n = loadedClips[i].name.ToLowerInvariant();
                if (n.Contains("swoosh") || n.Contains("woosh") || n.Contains("whoosh")
                    || n.Contains("swing") || n.Contains("nail_art") || n.Contains("nailart") || n.Contains("slash"))
                {
                    downDiveSwingClip = loadedClips[i];
                    WeaverCrestPlugin.ModLog.LogInfo("Down dive swing SFX: native clip not found; using generic swing '" + loadedClips[i].name + "'.");
                    break;
                }
            }
        }
        if (downDiveSwingClip != null)
            WeaverCrestPlugin.ModLog.LogInfo("Down dive swing SFX: using '" + downDiveSwingClip.name + "'.");
        else
            WeaverCrestPlugin.ModLog.LogWarning("Down dive swing SFX: no usable clip found.");
        return downDiveSwingClip;
    }

    /// <summary>
    /// Minimal RIFF/WAVE reader that accepts only uncompressed 16-bit PCM. It walks the chunks,
    /// keeps the format fields and the data bytes, and converts them to interleaved floats for a
    /// new AudioClip. Any other layout throws.
    /// </summary>
    private static AudioClip LoadPcmWave(string path, string clipName)
    {
        using (FileStream file = File.OpenRead(path))
        using (BinaryReader reader = new BinaryReader(file))
        {
            if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Missing RIFF header.");
            // Skips the RIFF size field; the loop bounds come from the stream length instead.
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Missing WAVE header.");
            short audioFormat = 0, channels = 0, bits = 0;
            int sampleRate = 0;
            byte[] data = null;
            // Runs only while a full 8-byte chunk header (id plus size) remains.
            while (file.Position + 8 <= file.Length)
            {
                string chunkId = new string(reader.ReadChars(4));
                int chunkSize = reader.ReadInt32();
                // RIFF pads odd-sized chunks to an even length, so a 7-byte chunk starts at offset
                // 8 after its header.
                long next = file.Position + chunkSize + (chunkSize & 1);
                if (chunkId == "fmt ")
                {
                    audioFormat = reader.ReadInt16();
                    channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    // Skips the byte rate, and the next read skips the block align; neither is
                    // needed to rebuild the samples.
                    reader.ReadInt32();
                    reader.ReadInt16();
                    bits = reader.ReadInt16();
                }
                else if (chunkId == "data")
                {
                    data = reader.ReadBytes(chunkSize);
                }
                // Seeking to the computed offset skips format extension bytes and unknown chunks
                // such as LIST.
                file.Position = next;
            }
            // Format 1 is plain PCM. Compressed, 8-bit, 24-bit or float files are rejected here,
            // as are files with no data chunk.
            if (audioFormat != 1 || channels <= 0 || sampleRate <= 0 || bits != 16 || data == null || data.Length == 0)
                throw new InvalidDataException("Expected non-empty 16-bit PCM WAV.");
            // Two bytes per sample; a trailing odd byte is dropped.
            int total = data.Length / 2;
            float[] samples = new float[total];
            for (int i = 0; i < total; i++)
            {
                // Little-endian assembly: bytes 0x00,0x80 give -32768, which maps to -1.0, and
                // 0xFF,0x7F give 32767, which maps to about 0.99997.
                short pcm = (short)(data[i * 2] | (data[i * 2 + 1] << 8));
                samples[i] = pcm / 32768f;
            }
            // The length is in frames per channel, so 88200 interleaved stereo samples give a
            // 44100-frame clip.
            AudioClip clip = AudioClip.Create(clipName, total / channels, channels, sampleRate, false);
            if (!clip.SetData(samples, 0))
            {
                // The half-built clip is destroyed so that a failed load leaves no orphan object.
                UnityEngine.Object.Destroy(clip);
                throw new InvalidOperationException("AudioClip.SetData returned false.");
            }
            return clip;
        }
    }

    /// <summary>
    /// Prefers playing the native body "Stab" clip directly on the hero's tk2dSpriteAnimator.
    /// Otherwise it plays the first listed name that the animation controller can resolve. If none
    /// resolves, the current animation keeps playing.
    /// </summary>
    private void PlayDownDiveAnim()
    {
        if (hero == null || hero.AnimCtrl == null) return;
        ResolveDownDiveNativeAssets();
        tk2dSpriteAnimator heroAnimator = hero.GetComponent<tk2dSpriteAnimator>();
        if (heroAnimator != null && downDiveNativeBodyStabClip != null)
        {
            heroAnimator.Play(downDiveNativeBodyStabClip);
            return;
        }
        string[] names = { "Stab", "DownSpike", "Down Spike", "Spike", "Airborne", "Jump" };
        for (int i = 0; i < names.Length; i++)
        {
            if (hero.AnimCtrl.GetClip(names[i]) != null)
            {
                hero.AnimCtrl.PlayClipForced(names[i]);
                return;
            }
        }
    }
    /// <summary>
    /// Rebuilds the visual from scratch, destroying any previous one first, so only one root exists
    /// at a time. Without a usable native blade clip, it logs, destroys the empty root and returns
    /// with every visual field null.
    /// </summary>
    private void CreateDownDiveVisual()
    {
        DestroyDownDiveVisual();
        ResolveDownDiveNativeAssets();
        downDiveVisualRoot = new GameObject("Weaver Down Dive Knight DownSlashEffect");

        Renderer swingRenderer;
        if (downDiveNativeBladeLibrary != null && downDiveNativeBladeClip != null
            && downDiveNativeBladeClip.frames != null && downDiveNativeBladeClip.frames.Length > 0)
        {
            tk2dSprite sprite = downDiveVisualRoot.AddComponent<tk2dSprite>();
            downDiveBladeAnimator = downDiveVisualRoot.AddComponent<tk2dSpriteAnimator>();
            downDiveBladeAnimator.Library = downDiveNativeBladeLibrary;
            // Both animators are kept from playing on their own; MaintainDownDiveBladeVisualFrame
            // picks the frame instead.
            downDiveBladeAnimator.playAutomatically = false;
            sprite.SetSprite(downDiveNativeBladeClip.frames[0].spriteCollection, downDiveNativeBladeClip.frames[0].spriteId);
            sprite.color = Color.white;
            downDiveBladeRenderer = downDiveVisualRoot.GetComponent<Renderer>();
            swingRenderer = downDiveBladeRenderer;
            // Freeze the animator and drive the same clip frame-by-frame after transform setup.
            downDiveBladeAnimator.enabled = false;

            // A child of the blade root, so it inherits the root's mirroring, rotation and scale,
            // on top of its own DownDiveBlackLayerScale.
            GameObject inner = new GameObject("Weaver Down Dive Black Back Edge");
            inner.transform.SetParent(downDiveVisualRoot.transform, false);
            inner.transform.localScale = Vector3.one * DownDiveBlackLayerScale;
            tk2dSprite innerSprite = inner.AddComponent<tk2dSprite>();
            downDiveBladeInnerAnimator = inner.AddComponent<tk2dSpriteAnimator>();
            downDiveBladeInnerAnimator.Library = downDiveNativeBladeLibrary;
            downDiveBladeInnerAnimator.playAutomatically = false;
            innerSprite.SetSprite(downDiveNativeBladeClip.frames[0].spriteCollection, downDiveNativeBladeClip.frames[0].spriteId);
            // The same frames tinted black form the back edge behind or around the white blade.
            innerSprite.color = Color.black;
            downDiveBladeInnerRenderer = inner.GetComponent<Renderer>();
            downDiveBladeInnerAnimator.enabled = false;
        }
        else
        {
            swingRenderer = null;
            WeaverCrestPlugin.ModLog.LogWarning("Down dive visual: native DownSlashEffect clip unavailable; visual omitted.");
            DestroyDownDiveVisual();
            return;
        }
        if (swingRenderer != null) SetWeaverSceneSorting(swingRenderer, 2);
        if (downDiveBladeInnerRenderer != null) SetWeaverSceneSorting(downDiveBladeInnerRenderer, 3);
        // Unscaled time keeps the frame cycle running during hitstop or slowed time.
        downDiveBladeVisualStartedAt = Time.unscaledTime;
        // Places the new visual and sets its first frame immediately, instead of leaving it at the
        // origin until the next update.
        UpdateDownDiveVisual();
    }

    /// <summary>
    /// Call each frame while the dive runs. It places the root beside the hero, mirrors it for the
    /// current direction, advances the frame and reapplies the mask texture.
    /// </summary>
    private void UpdateDownDiveVisual()
    {
        if (downDiveVisualRoot == null || hero == null) return;
        // During the swing motion the stored swing direction wins over the hero's facing, so
        // turning mid-swing does not flip the blade.
        float direction = downDiveSwingMotionActive ? downDiveSwingDirection : (hero.cState.facingRight ? 1f : -1f);
        // A direction of -1 mirrors the X offset; the same sign flips the X scale and the rotation
        // angle below.
        downDiveVisualRoot.transform.position = hero.transform.position + new Vector3(DownDiveVisualOffsetX * direction, DownDiveVisualOffsetY, EffectDepthStep);
        if (downDiveBladeAnimator != null)
            downDiveVisualRoot.transform.localScale = new Vector3(direction * DownDiveVisualScale * DownDiveVisualStretchX, DownDiveVisualScale * DownDiveVisualStretchY, 1f);
        downDiveVisualRoot.transform.rotation = Quaternion.Euler(0f, 0f, DownDiveVisualRotation * direction);
        MaintainDownDiveBladeVisualFrame();
        if (downDiveBladeInnerAnimator != null)
        {
            // The child offset and scale are reset on every update, so changes made elsewhere do
            // not persist.
            downDiveBladeInnerAnimator.transform.localPosition = new Vector3(DownDiveBlackLayerOffsetX, DownDiveBlackLayerOffsetY, EffectDepthStep);
            downDiveBladeInnerAnimator.transform.localScale = Vector3.one * DownDiveBlackLayerScale;
        }
        ApplyDownDiveBladePalette();
    }

    // The blade and its black back edge share the native DownSlashEffect clip
    // and are kept on the same frame.
    private void MaintainDownDiveBladeVisualFrame()
    {
        // Cycles through at most the first three frames at 24 per second. At 0.1 s elapsed,
        // floor(2.4) = 2, so frame 2 shows; at 0.125 s, 3 % 3 = 0 wraps back to frame 0. A
        // two-frame clip cycles over two.
        if (downDiveNativeBladeClip == null || downDiveNativeBladeClip.frames == null || downDiveNativeBladeClip.frames.Length == 0) return;
        int frameCount = Mathf.Min(3, downDiveNativeBladeClip.frames.Length);
        int frame = Mathf.FloorToInt((Time.unscaledTime - downDiveBladeVisualStartedAt) * 24f) % frameCount;
        tk2dSpriteAnimationFrame current = downDiveNativeBladeClip.frames[frame];
        tk2dSprite swingSprite = downDiveBladeAnimator != null ? downDiveBladeAnimator.GetComponent<tk2dSprite>() : null;
        tk2dSprite innerSprite = downDiveBladeInnerAnimator != null ? downDiveBladeInnerAnimator.GetComponent<tk2dSprite>() : null;
        if (swingSprite != null) swingSprite.SetSprite(current.spriteCollection, current.spriteId);
        if (innerSprite != null) innerSprite.SetSprite(current.spriteCollection, current.spriteId);
    }

    /// <summary>
    /// Unity's Destroy is deferred until the end of the frame, but the references are cleared at
    /// once, so later calls see no visual. The property block is also dropped, so the next visual
    /// builds a fresh one.
    /// </summary>
    private void DestroyDownDiveVisual()
    {
        if (downDiveVisualRoot != null)
        {
            UnityEngine.Object.Destroy(downDiveVisualRoot);
            downDiveVisualRoot = null;
        }
        downDiveBladeAnimator = null;
        downDiveBladeInnerAnimator = null;
        downDiveBladeRenderer = null;
        downDiveBladeInnerRenderer = null;
        downDiveBladeMaterialBlock = null;
    }

    /// <summary>
    /// Swaps each renderer's main texture for the white mask through a MaterialPropertyBlock, so
    /// the shared sprite collection material itself is left unchanged. Nothing is swapped when
    /// there is no blade or the mask could not be built.
    /// </summary>
    private void ApplyDownDiveBladePalette()
    {
        if (downDiveBladeAnimator == null) return;
        Texture2D whiteMask = ResolveDownDiveBladeWhiteMask();
        if (whiteMask == null) return;
        if (downDiveBladeMaterialBlock == null) downDiveBladeMaterialBlock = new MaterialPropertyBlock();
        ApplyDownDiveBladePalette(downDiveBladeRenderer, whiteMask);
        ApplyDownDiveBladePalette(downDiveBladeInnerRenderer, whiteMask);
    }

    private void ApplyDownDiveBladePalette(Renderer renderer, Texture2D mask)
    {
        if (renderer == null || renderer.sharedMaterial == null || !renderer.sharedMaterial.HasProperty("_MainTex")) return;
        // GetPropertyBlock refills the block with this renderer's existing overrides, so only
        // _MainTex is replaced and the rest are kept.
        downDiveBladeMaterialBlock.Clear();
        renderer.GetPropertyBlock(downDiveBladeMaterialBlock);
        downDiveBladeMaterialBlock.SetTexture("_MainTex", mask);
        renderer.SetPropertyBlock(downDiveBladeMaterialBlock);
    }

    /// <summary>
    /// Builds the mask once from the texture of the first blade frame's material. It keeps each
    /// pixel's alpha and forces RGB to white. The flag is set first, so a failure is not retried on
    /// every update.
    /// </summary>
    private static Texture2D ResolveDownDiveBladeWhiteMask()
    {
        if (downDiveBladeWhiteMaskResolved) return downDiveBladeWhiteMask;
        downDiveBladeWhiteMaskResolved = true;
        try
        {
            if (downDiveNativeBladeClip == null || downDiveNativeBladeClip.frames == null
                || downDiveNativeBladeClip.frames.Length == 0 || downDiveNativeBladeClip.frames[0] == null
                || downDiveNativeBladeClip.frames[0].spriteCollection == null
                || downDiveNativeBladeClip.frames[0].spriteCollection.material == null) return null;
            Texture source = downDiveNativeBladeClip.frames[0].spriteCollection.material.mainTexture;
            if (source == null || source.width <= 0 || source.height <= 0) return null;

            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            try
            {
                // Blitting into a RenderTexture and reading it back works even when the source
                // texture is not CPU-readable.
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                Texture2D mask = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, which is why the temporary target is
                // made active just before.
                mask.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                Color32[] pixels = mask.GetPixels32();
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, pixels[i].a);
                mask.SetPixels32(pixels);
                // Passing true for makeNoLongerReadable frees the CPU copy of the pixels once they
                // are uploaded.
                mask.Apply(false, true);
                mask.name = "Weaver Blade Spider Hang White Mask";
                downDiveBladeWhiteMask = mask;
                return downDiveBladeWhiteMask;
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temporary); }
        }
        catch (Exception e)
        {
            WeaverCrestPlugin.ModLog.LogWarning("Down dive palette: could not create Blade Spider Hang alpha mask: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Runs the grab: it marks the execution active, prepares the hero and target, and holds the
    /// pose. Then it lands up to five hits, numbered 2 to 6, each 0.16 s apart in realtime. If the
    /// target survives, a finisher follows.
    /// </summary>
    private System.Collections.IEnumerator ExecuteGrab(HealthManager target)
    {
        executionActive = true;
        executionTarget = target;
        hero.CancelAttack();
        PrepareExecutionState(target, true, false);
        StartCoroutine(GameManager.instance.FreezeMoment(0.02f, BrutalSmashProjectileRadius, 0.1f,
            HeartGrabLeapAnticFrameSeconds, null));
        try
        {
            HoldExecutionPose();
            yield return new WaitForSecondsRealtime(0.1f);
            // Each pass waits 0.045 s, applies 0.33 damage scale, then waits 0.115 s; a full
            // series takes 0.1 + 5 × 0.16 = 0.9 s before the finisher branch.
            for (int hit = 2; hit <= 6; hit++)
            {
                // Unequipping the crest, or the target dying, deactivating or being cleared, ends
                // the series early.
                if (!IsWeaverEquipped() || executionTarget == null || executionTarget.GetIsDead() || !executionTarget.gameObject.activeInHierarchy) break;
                HoldExecutionPose();
                StartExecutionVisual(hit, false);
                yield return new WaitForSecondsRealtime(0.045f);
                ApplyExecutionHit(executionTarget, 0.33f, false);
                yield return new WaitForSecondsRealtime(0.115f);
            }
            if (IsWeaverEquipped() && executionTarget != null && !executionTarget.GetIsDead() && executionTarget.gameObject.activeInHierarchy)
            {
                yield return new WaitForSecondsRealtime(DownDiveEnemyExitDuration);
                HoldExecutionPose();
                yield return PlayExecutionFinisher(executionTarget, 0.5f);
            }
        }
        finally
        {
            // Runs on both early and normal exits of the try block, so the target is released and
            // the routine slot is cleared.
            ReleaseExecutionTarget();
            executionRoutine = null;
        }
    }

    /// <summary>
    /// Runs the link rush: it marks link time, ducks music and holds a start hitstop. It then
    /// launches the hero by a ground dash, an air scuttle or an air spike toward the target, and
    /// tracks the travel window on unscaled time. It hands off to SettleAfterLinkHit if the target
    /// survives, or to EndLinkTime if not.
    /// </summary>
    private System.Collections.IEnumerator ExecuteLinkRush(HealthManager target)
    {
        linkTimeActive = true;
        linkRushStarted = true;
        linkTarget = target;
        hero.CancelAttack();
        PrepareExecutionState(target, false, true);
        DuckMusicForLinkTime();
        BeginLinkRushHeroFrames();
        yield return new WaitForSecondsRealtime(LinkStartHitstop);
        EnterHeroLogicFrame();
        FinishLinkRushHeroFrames();
        float travelTime = LinkTravelDuration;
        if (target != null && target.gameObject.activeInHierarchy)
        {
            Vector3 currentPosition = hero.transform.position;
            // With this gap, a target 2.25 units away gets half the travel time (2.25 / 4.5),
            // unless LinkShortTravelScale is larger. Any gap of 4.5 units or more keeps the full
            // LinkTravelDuration.
            float gap = Mathf.Abs(target.transform.position.x - currentPosition.x);
            // Very near foes read better as a short slide than a dash-length
            // line through their feet; the distance ramp keeps full-field gaps.
            travelTime *= Mathf.Clamp(gap / 4.5f, LinkShortTravelScale, 1f);
        }

        // Clears the dash cooldown, bounce and recoil flags before dashing, so that none of them
        // blocks or bends the forced ground dash at LinkDashSpeed.
        if (hero.cState.onGround)
        {
            PrimeSideDashLaunchPose(true);
            hero.DASH_SPEED = LinkDashSpeed;
            hero.cState.dashCooldownTimer = 0f;
            hero.cState.shadowDashing = false;
            hero.dashingDown = false;
            hero.CancelBounce();
            hero.cState.bouncing = false;
            hero.cState.recoiling = false;
            hero.CancelRecoilHorizontal();
            hero.cState.recoilingLeft = false;
            hero.cState.recoilingRight = false;
            hero.cState.recoilDashing = false;
            hero.cState.recoilFrozen = false;
            hero.cState.attackDashCooldown = false;
            hero.readyToAttack = false;
            PlayMakerFSM dashFsm = null;
            // Uses the first PlayMaker FSM named "Dash". Without one, the hero's own DashStart is
            // called instead.
            foreach (PlayMakerFSM fsm in hero.GetComponents<PlayMakerFSM>())
            {
                if (fsm.FsmName == "Dash")
                {
                    dashFsm = fsm;
                    break;
                }
            }
            if (dashFsm != null)
            {
                dashFsm.SetState("Ground Dash");
                TriggerEvents(dashFsm, "DASH", "GROUND DASH", "DASH PRESSED");
                PatchLinkGroundDash(dashFsm);
            }
            else
            {
                hero.DashStart();
            }
            linkStartedFromScuttle = false;
        }
        else
        {
            // Air branch. The target is dereferenced here without a null check, unlike the
            // travel-time scaling above.
            float deltaY = target.transform.position.y - hero.transform.position.y;
            float horizontalGap = Mathf.Abs(target.transform.position.x - hero.transform.position.x);
            // Because && binds tighter than ||, this reads: speed under the scuttle limit AND
            // (target less than 5.2 units below, OR more than 12.6 units below while touching a
            // wall). Max keeps the division finite if LinkTravelDuration is zero.
            if (horizontalGap / Mathf.Max(LinkTravelDuration, 0.001f) < GetBlackThreadScuttleLimit() && (deltaY > -5.2f || deltaY < -12.6f && hero.CheckTouchingWall()))
            {
                travelTime = LinkAirScuttleDuration;
                PrepareAirScuttle(target);
                linkStartedFromScuttle = true;
            }
            else
            {
                PrepareAirSpike(target);
                linkStartedFromScuttle = false;
            }
        }

        // The enter calls run two frames after the dash or air preparation above was set up.
        yield return null;
        yield return null;
        if (linkStartedFromScuttle) EnterAirScuttle(target);
        else if (!hero.cState.onGround) EnterAirSpike(target);
        if (!hero.cState.onGround && !linkStartedFromScuttle) PrepareAirSpikeProbe();
        WeaverEnemyControlLease.BeginControlFrame();
        // Steps on unscaled delta, so the window lasts travelTime in real seconds regardless of
        // time scale. The loop exits early on the same executionTarget checks as the grab.
        for (float elapsed = 0f; elapsed < travelTime; elapsed += Time.unscaledDeltaTime)
        {
            if (!IsWeaverEquipped() || executionTarget == null || executionTarget.GetIsDead() || !executionTarget.gameObject.activeInHierarchy) break;
            bool grounded = hero.cState.onGround;
            if (!grounded)
            {
                EnforceAirAttackTarget(executionTarget);
                if (!linkStartedFromScuttle) ApplyLinkAirProtection(elapsed);
            }
            else linkGroundedSince = elapsed;
            yield return null;
        }
        if (windStepRunning) CancelWindStepLandingDash();
        StopLinkProtection();
        linkGroundedSince = -1f;
        if (IsWeaverEquipped() && executionTarget != null && !executionTarget.GetIsDead() && executionTarget.gameObject.activeInHierarchy)
        {
            // A scuttle start ends with a jump before settling.
            if (linkStartedFromScuttle) hero.HeroJumpNoEffect();
            linkTarget = null;
            StartCoroutine(SettleAfterLinkHit());
        }
        else
        {
            EndLinkTime();
        }
    }

    /// <summary>
    /// Eligibility here is exactly IsWeaverAttackTargetEligible.
    /// </summary>
    private bool IsExecutionTargetAvailable(HealthManager target)
    {
        if (!IsWeaverAttackTargetEligible(target)) return false;
        return true;
    }

    internal bool IsExecutionActive()
    {
        return executionActive;
    }

    /// <summary>
    /// Resets all link rush state: it disarms the dodge probe, releases the time control, and
    /// restores the hero animator's realtime flag to the saved value. Music is restored last. Safe
    /// to call when no link was running, since each release checks for null.
    /// </summary>
    private void EndLinkTime()
    {
        DisarmPerfectDodgeProbe();
        EnterHeroLogicFrame();
        weaverTimeSkillCasting = false;
        ReleaseWeaverTimeCastPhysics();
        weaverTimeSkillGeneration = -1;
        StopLinkProtection();
        if (linkTimeControl != null)
        {
            linkTimeControl.Release();
            linkTimeControl = null;
        }
        if (linkHeroAnimator != null)
        {
            AnimatorRealtimeField.SetValue(linkHeroAnimator, linkHeroWasRealtime);
        }
        linkHeroAnimator = null;
        linkTarget = null;
        linkTimeActive = false;
        linkRushStarted = false;
        linkStartedFromScuttle = false;
        linkAwaitingLanding = false;
        linkAttackBuffered = false;
        linkGroundedSince = -1f;
        linkCounterReadyAt = 0f;
        RestoreMusicAfterLinkTime();
    }

    private void ClearCounterResidualHeroMotion()
    {
        if (heroBody != null) heroBody.linearVelocity = Vector2.zero;
    }

    /// <summary>
    /// Saves each music source's volume in a parallel array, then scales it; with a multiplier of
    /// 0.5, a volume of 0.8 drops to 0.4. A missing AudioManager or source list leaves nothing
    /// saved, so the restore does nothing.
    /// </summary>
    private void DuckMusicForLinkTime()
    {
        AudioManager audio = ManagerSingleton<AudioManager>.UnsafeInstance;
        if (audio == null) return;
        AudioSource[] sources = audio.MusicSources;
        if (sources == null) return;
        duckedMusicSources = sources;
        duckedMusicVolumes = new float[sources.Length];
        for (int i = 0; i < sources.Length; i++)
        {
            // Null slots keep a 0 in the saved array; the restore skips them too.
            if (sources[i] == null) continue;
            duckedMusicVolumes[i] = sources[i].volume;
            sources[i].volume = sources[i].volume * MusicDuckMultiplier;
        }
    }

    private void RestoreMusicAfterLinkTime()
    {
        if (duckedMusicSources == null || duckedMusicVolumes == null) return;
        // Bounded by both arrays, so a length mismatch cannot index past either one. Clearing them
        // afterwards makes a second call a no-op.
        for (int i = 0; i < duckedMusicSources.Length && i < duckedMusicVolumes.Length; i++)
        {
            if (duckedMusicSources[i] != null) duckedMusicSources[i].volume = duckedMusicVolumes[i];
        }
        duckedMusicSources = null;
        duckedMusicVolumes = null;
    }

    /// <summary>
    /// Returns true when the enemy cannot be moved or is excluded by name. That covers no
    /// Rigidbody2D in its parents, a static body, or both position axes frozen. It also covers a
    /// fixed enemy name on the object or any parent, a "Control" FSM in a phase state, or a
    /// configured comma-separated name fragment.
    /// </summary>
    internal static bool IsExecutionBlacklisted(HealthManager target)
    {
        if (target == null) return false;
        Rigidbody2D body = target.GetComponentInParent<Rigidbody2D>();
        // In RigidbodyConstraints2D, FreezePositionX is 1 and FreezePositionY is 2. FreezeAll (7)
        // gives 7 & 3 = 3 and is blacklisted; FreezeRotation (4) gives 0 and passes.
        if (body == null || body.bodyType == RigidbodyType2D.Static || ((int) body.constraints & 3) == 3) return true;
        for (Transform node = target.transform; node != null; node = node.parent)
            if (IsFixedEnemyName(node.name)) return true;
        foreach (PlayMakerFSM fsm in body.GetComponentsInChildren<PlayMakerFSM>())
            if (fsm.FsmName == "Control" && WeaverEnemyControlLease.IsPhaseState(fsm.ActiveStateName)) return true;
        string configured = WeaverCrestPlugin.ExecutionBlacklist != null ? WeaverCrestPlugin.ExecutionBlacklist.Value : null;
        if (string.IsNullOrEmpty(configured)) return false;
        string name = target.gameObject.name.ToLowerInvariant();
        // Entries are trimmed and lowercased, and empty ones are skipped, so " Moss , ,x" yields
        // "moss" and "x". Each entry matches as a substring of the lowercased object name, so
        // "moss" hits "Moss Knight(Clone)".
        string[] entries = configured.Split(',');
        for (int i = 0; i < entries.Length; i++)
        {
            string pattern = entries[i].Trim().ToLowerInvariant();
            if (pattern.Length > 0 && name.IndexOf(pattern, StringComparison.Ordinal) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive substring match, so numbered or cloned instances such as "Giant Centipede
    /// (1)" are still caught.
    /// </summary>
    private static bool IsFixedEnemyName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        string[] fixedNames = { "Bell Eater", "Bell Centipede", "Giant Centipede", "Flower Queen", "Nyleth" };
        for (int i = 0; i < fixedNames.Length; i++)
            if (name.IndexOf(fixedNames[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}
