/*
 * Produces the sound and visuals of a final execution hit. Audio is found lazily: WAV files beside
 * the plugin are tried first, then clips already loaded in the game, then named asset bundles.
 * Results are kept in static fields with "attempted" flags, so a search that finds nothing is not
 * run again. Visuals are either a native hit-effect prefab or a generated burst of white-pixel
 * sprites animated by a coroutine. Before an enemy hit, a snapshot of visible renderers is taken
 * so that hit effects the game spawns near the target can be told apart and moved onto the final
 * stage's sorting layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Returns a random cached taunt and avoids repeating the previous pick when more than one clip
    /// exists. For example, with 3 clips and a previous index of 1, a roll of 1 becomes (1+1)%3 =
    /// 2. On first use it fills the cache from the bundled WAVs, or failing those from up to 4 game
    /// clips matching the taunt names.
    /// </summary>
    private static AudioClip LoadRuntimeFinalTaunt()
    {
        if (runtimeFinalTauntClips != null && runtimeFinalTauntClips.Length > 0)
        {
            int index = UnityEngine.Random.Range(0, runtimeFinalTauntClips.Length);
            // A single step forward can never land back on the previous index when there are at
            // least two clips, so no loop is needed.
            if (runtimeFinalTauntClips.Length > 1 && index == previousFinalTauntIndex)
            {
                index = (index + 1) % runtimeFinalTauntClips.Length;
            }
            previousFinalTauntIndex = index;
            return runtimeFinalTauntClips[index];
        }
        // Once a search has run and left the cache empty, this returns null immediately instead of
        // scanning the game's assets again on every hit.
        if (runtimeFinalTauntAttempted)
        {
            return null;
        }

        runtimeFinalTauntAttempted = true;
        runtimeFinalTauntClips = LoadBundledFinalTaunts();
        if (runtimeFinalTauntClips != null && runtimeFinalTauntClips.Length > 0)
        {
            // The cache is now non-empty, so this recursive call always returns through the first
            // branch and cannot recurse again.
            return LoadRuntimeFinalTaunt();
        }

        string[] tauntNames =
        {
            "hornet_taunt_silk",
            "hornet_taunt_beast",
            "Hornet_poshanka",
            "hornet_small_wake_sharp"
        };
        runtimeFinalTauntClips = FindRuntimeFinalAudioClips(tauntNames, new string[]
        {
            "sfxdynamic_assets_shared.bundle",
            "sfxstatic_assets_shared.bundle"
        }, 4);
        if (runtimeFinalTauntClips == null || runtimeFinalTauntClips.Length == 0)
        {
            WeaverCrestPlugin.ModLog.LogInfo("Final execution: no runtime Hornet taunt clip found in local game audio bundles.");
            return null;
        }
        return LoadRuntimeFinalTaunt();
    }

    /// <summary>
    /// Uses the same cached, no-immediate-repeat scheme as the taunts, but skips the bundled-WAV
    /// stage. It looks for up to 6 clips whose names contain any of the dialogue names, searching
    /// loaded clips and then four shared and Hornet bundles.
    /// </summary>
    private static AudioClip LoadRuntimeFinalDialogueVoice()
    {
        if (runtimeFinalDialogueClips != null && runtimeFinalDialogueClips.Length > 0)
        {
            int index = UnityEngine.Random.Range(0, runtimeFinalDialogueClips.Length);
            if (runtimeFinalDialogueClips.Length > 1 && index == previousFinalDialogueIndex)
            {
                index = (index + 1) % runtimeFinalDialogueClips.Length;
            }
            previousFinalDialogueIndex = index;
            return runtimeFinalDialogueClips[index];
        }
        if (runtimeFinalDialogueAttempted)
        {
            return null;
        }

        runtimeFinalDialogueAttempted = true;
        string[] dialogueNames =
        {
            "hornet_talk",
            "hornet_dialogue",
            "hornet_speak",
            "hornet_speech",
            "hornet_conversation",
            "npc_hornet",
            "hornet_npc",
            "hornet_voice"
        };
        runtimeFinalDialogueClips = FindRuntimeFinalAudioClips(dialogueNames, new string[]
        {
            "sfxdynamic_assets_shared.bundle",
            "sfxstatic_assets_shared.bundle",
            "sfxdynamic_assets_hornet.bundle",
            "sfxstatic_assets_hornet.bundle"
        }, 6);
        if (runtimeFinalDialogueClips == null || runtimeFinalDialogueClips.Length == 0)
        {
            WeaverCrestPlugin.ModLog.LogInfo("Final execution: no runtime Hornet dialogue clip found; using final taunt fallback.");
            return null;
        }
        return LoadRuntimeFinalDialogueVoice();
    }

    /// <summary>
    /// Loads t1.wav to t3.wav from the plugin's Assets/Audio/FinalTaunt folder. Missing files are
    /// skipped, and files that fail to decode are logged and skipped. The result may be empty but
    /// is never null. Clip names keep the file number, so t2.wav becomes "Hornet Final Taunt 2"
    /// even when t1.wav is absent.
    /// </summary>
    private static AudioClip[] LoadBundledFinalTaunts()
    {
        string pluginDir = Path.GetDirectoryName(typeof(WeaverCrestPlugin).Assembly.Location);
        string folder = Path.Combine(pluginDir, "Assets", "Audio", "FinalTaunt");
        string[] paths =
        {
            Path.Combine(folder, "t1.wav"),
            Path.Combine(folder, "t2.wav"),
            Path.Combine(folder, "t3.wav")
        };

        List<AudioClip> clips = new List<AudioClip>();
        for (int i = 0; i < paths.Length; i++)
        {
            if (!File.Exists(paths[i]))
            {
                continue;
            }

            try
            {
                clips.Add(LoadPcmWave(paths[i], "Hornet Final Taunt " + (i + 1)));
            }
            catch (Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogWarning(
                    "Final execution: taunt WAV failed to load '" + paths[i] + "': " + exception.Message);
            }
        }
        return clips.ToArray();
    }

    /// <summary>
    /// Plays the boss hit sound exactly once on either path: the native branch calls it here, and
    /// the generated burst calls it inside SpawnSynthesizedFinalHitEffect.
    /// </summary>
    private void SpawnExecutionEffect(Vector3 position)
    {
        if (finalStageForceEffectSilhouette)
        {
            // During the custom final scene, use the generated effect instead
            // of a native prefab.
            SpawnSynthesizedFinalHitEffect(position);
            return;
        }

        GameObject prefab = FindExecutionEffectPrefab(FinalHitEffectName);
        if (prefab != null)
        {
            PlayBossFinalHitSfx();
            SpawnNativeExecutionEffect(prefab, position);
        }
        else
        {
            SpawnSynthesizedFinalHitEffect(position);
        }
    }

    /// <summary>
    /// Convenience overload that logs when no prefab is found.
    /// </summary>
    private GameObject FindExecutionEffectPrefab(string requestedName)
    {
        return FindExecutionEffectPrefab(requestedName, true);
    }

    /// <summary>
    /// Tries the requested name first, then a fixed list of fallback effect names, matching whole
    /// names without regard to case. Only prefab assets count, meaning objects whose scene is not
    /// valid. Only a hit on the requested name, or on the first default when none is requested, is
    /// cached. If the requested effect is missing but "Final Burst" exists, "Final Burst" is
    /// returned yet every later call scans again.
    /// </summary>
    private GameObject FindExecutionEffectPrefab(string requestedName, bool logMiss)
    {
        // A null request becomes "" so the ordinal cache-key comparison treats null and empty
        // alike.
        string requested = requestedName ?? "";
        if (cachedExecutionEffectPrefab != null &&
            string.Equals(cachedExecutionEffectRequest, requested, StringComparison.Ordinal))
        {
            return cachedExecutionEffectPrefab;
        }

        string[] exactNames = string.IsNullOrEmpty(requestedName)
            ? new[]
              {
                  "Boss Death FinalHit",
                  "Final Burst",
                  "Sharp Flash",
                  "White Flash R",
                  "White Wave",
                  "Appear Burst",
                  "NeedleThrow Effect"
              }
            : new[]
              {
                  requestedName,
                  // Fall back when the selected effect is unavailable.
                  "Boss Death FinalHit",
                  "Final Burst",
                  "Sharp Flash",
                  "White Flash R",
                  "White Wave",
                  "Appear Burst",
                  "NeedleThrow Effect"
              };

        // FindObjectsOfTypeAll also returns unloaded assets and inactive objects, which is what
        // lets prefabs be found here. It is called once per uncached lookup.
        GameObject[] roots = Resources.FindObjectsOfTypeAll<GameObject>();
        for (int nameIndex = 0; nameIndex < exactNames.Length; nameIndex++)
        {
            string wanted = exactNames[nameIndex];
            if (string.IsNullOrEmpty(wanted))
            {
                continue;
            }

            for (int i = 0; i < roots.Length; i++)
            {
                GameObject go = roots[i];
                // Only consider objects outside any loaded scene (prefabs).
                if (go == null ||
                    go.scene.IsValid() ||
                    !string.Equals(go.name, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Caching is limited to the first candidate so that a later fallback cannot hide
                // the requested prefab if that prefab loads afterwards.
                if (nameIndex == 0)
                {
                    cachedExecutionEffectPrefab = go;
                    cachedExecutionEffectRequest = requested;
                }
                return go;
            }
        }

        // No exact match: fall back to a partial name match on the requested effect.
        if (!string.IsNullOrEmpty(requestedName))
        {
            // Substring match on the requested name only, lowercased on both sides. The first
            // matching prefab in the returned array wins.
            string requestedLower = requestedName.ToLowerInvariant();
            for (int i = 0; i < roots.Length; i++)
            {
                GameObject go = roots[i];
                if (go != null &&
                    !go.scene.IsValid() &&
                    go.name.ToLowerInvariant().IndexOf(requestedLower, StringComparison.Ordinal) >= 0)
                {
                    return go;
                }
            }
        }

        if (logMiss)
        {
            WeaverCrestPlugin.ModLog.LogInfo(
                "No loaded native execution-hit prefab matched '" +
                (string.IsNullOrEmpty(requestedName) ? "<auto>" : requestedName) +
                "'; using generated Weaver final-hit burst.");
        }
        return null;
    }

    /// <summary>
    /// Loads the bundled WAVs ahead of the hit. The attempted flags are set only when something
    /// loaded, so an empty folder still leaves the lazy paths free to search the game's own audio
    /// later.
    /// </summary>
    private void PrewarmFinalExecutionAudio()
    {
        if (!runtimeFinalTauntAttempted && (runtimeFinalTauntClips == null || runtimeFinalTauntClips.Length == 0))
        {
            AudioClip[] customTaunts = LoadBundledFinalTaunts();
            if (customTaunts != null && customTaunts.Length > 0)
            {
                runtimeFinalTauntAttempted = true;
                runtimeFinalTauntClips = customTaunts;
            }
        }
        if (!bossFinalHitAttempted)
        {
            AudioClip bundled = LoadBundledBossFinalHitClip();
            if (bundled != null)
            {
                bossFinalHitClip = bundled;
                bossFinalHitAttempted = true;
            }
        }
    }

    /// <summary>
    /// Spawns the prefab at the hit's x and y but keeps the prefab's own z depth. The copy is
    /// activated and then forced to play from its start. Unlike the generated burst, it is not
    /// added to finalOwnedEffectRoots and is destroyed by its 4 second timer alone.
    /// </summary>
    private GameObject SpawnNativeExecutionEffect(GameObject prefab, Vector3 position)
    {
        Vector3 spawnPosition = position;
        spawnPosition.z = prefab.transform.position.z;

        GameObject effect = Instantiate(prefab, spawnPosition, Quaternion.identity);
        effect.SetActive(true);
        WeaverCrestPlugin.ModLog.LogInfo("Execution final-hit effect: spawned native prefab '" + prefab.name + "'.");

        MonoBehaviour[] behaviours = effect.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < behaviours.Length; i++)
        {
            MonoBehaviour behaviour = behaviours[i];
            if (behaviour == null)
            {
                continue;
            }
            Type type = behaviour.GetType();
            // Disable visibility/camera gates and deparenting components.
            if (type.GetField("visibilityCheck", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null ||
                type.GetField("requireNotVisible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null ||
                type.GetField("deparentOnDeactivate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null)
            {
                behaviour.enabled = false;
            }
        }

        Renderer[] renderers = effect.GetComponentsInChildren<Renderer>(true);
        // Each renderer gets the base order plus its index. With five renderers and the effect in
        // front of the hero, they get 30200 to 30204, which keeps the prefab's internal layering
        // order.
        int effectBaseOrder = finalHitEffectsBehindHero ? 30120 : 30200;
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null)
            {
                continue;
            }
            renderers[i].sortingLayerID = finalStageSortingLayer;
            renderers[i].sortingOrder = effectBaseOrder + i;
            if (finalStageForceEffectSilhouette)
            {
                ApplyFinalSilhouette(renderers[i], finalStageSilhouetteColor);
            }
        }

        ConfigureFinalHitEffectRealtime(effect);

        Animator[] animators = effect.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++)
        {
            if (animators[i] != null && animators[i].runtimeAnimatorController != null)
            {
                // Rebind followed by Update(0) resets each animator to the start of its state, so
                // a prefab copied mid-animation starts fresh.
                animators[i].Rebind();
                animators[i].Update(0f);
            }
        }

        ParticleSystem[] particles = effect.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < particles.Length; i++)
        {
            if (particles[i] != null)
            {
                // Clearing before Play, children included, removes any particles carried over from
                // the prefab's state so the burst starts from zero.
                particles[i].Clear(true);
                particles[i].Play(true);
            }
        }

        Destroy(effect, 4f);
        return effect;
    }

    /// <summary>
    /// Builds the burst under one root, which is registered in finalOwnedEffectRoots until the
    /// animation removes it. Sorting orders are handed out in sequence: with a base of 30500, the
    /// five bars take 30500 to 30504, the first arc 30506 to 30517, the second arc 30522 to 30533,
    /// and the 18 shards 30537 to 30554.
    /// </summary>
    private void SpawnSynthesizedFinalHitEffect(Vector3 position)
    {
        // The generated burst still plays the boss impact sound.
        PlayBossFinalHitSfx();
        GameObject root = new GameObject("Weaver Generated Final Hit Burst");
        root.transform.position = position;
        finalOwnedEffectRoots.Add(root);

        List<FinalEffectSprite> pieces = new List<FinalEffectSprite>();
        int order = finalHitEffectsBehindHero ? 30120 : 30500;
        AddFinalSprite(root, pieces, "horizontal glow", new Vector3(0f, 0f, 0f), new Vector3(24f, 1.45f, 1f), 0f, new Color(1f, 0.92f, 0.55f, 0.58f), order++);
        AddFinalSprite(root, pieces, "horizontal core", new Vector3(0f, 0f, 0f), new Vector3(24f, 0.25f, 1f), 0f, new Color(1f, 0.98f, 0.82f, 1f), order++);
        AddFinalSprite(root, pieces, "impact body", new Vector3(0f, 0f, 0f), new Vector3(4.2f, 0.72f, 1f), 0f, new Color(1f, 0.97f, 0.76f, 0.95f), order++);
        AddFinalSprite(root, pieces, "impact star vertical", new Vector3(0f, 0f, 0f), new Vector3(0.42f, 7.2f, 1f), -28f, new Color(1f, 0.96f, 0.72f, 0.98f), order++);
        AddFinalSprite(root, pieces, "impact star diagonal", new Vector3(0f, 0f, 0f), new Vector3(0.28f, 10f, 1f), -48f, new Color(1f, 0.98f, 0.84f, 0.88f), order++);
        AddFinalArc(root, pieces, 4.8f, 3.2f, -118f, 40f, 12, new Color(1f, 0.96f, 0.72f, 0.96f), 0.13f, order);
        // AddFinalArc uses order+1 through order+segments, so stepping by 16 after a 12-segment
        // arc leaves spare orders and keeps the next group from overlapping.
        order += 16;
        AddFinalArc(root, pieces, 5.5f, 2.35f, 164f, 312f, 12, new Color(0.62f, 0.82f, 1f, 0.58f), 0.10f, order);
        order += 16;

        // 18 shards spaced 20 degrees apart, each jittered by up to ±0.18 rad, placed 1.4 to 5.8
        // units out. Their y is squashed by 0.45 so the ring is a flat ellipse, and each shard is
        // rotated to its angle. The drift pushes a shard further outward by 0.6 to 1.8 units over
        // the animation.
        for (int i = 0; i < 18; i++)
        {
            float angle = (Mathf.PI * 2f) * i / 18f + UnityEngine.Random.Range(-0.18f, 0.18f);
            float distance = UnityEngine.Random.Range(1.4f, 5.8f);
            Vector3 localPosition = new Vector3(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance * 0.45f, 0f);
            FinalEffectSprite sparkle = AddFinalSprite(root, pieces, "bright shard", localPosition, new Vector3(UnityEngine.Random.Range(0.34f, 0.86f), 0.09f, 1f), angle * Mathf.Rad2Deg, new Color(1f, 0.96f, 0.78f, 1f), order++);
            sparkle.Drift = localPosition.normalized * UnityEngine.Random.Range(0.6f, 1.8f);
        }

        // The burst's lifetime reuses the AirSpinCooldown value. If that value is zero or less,
        // the loop never runs and the root is destroyed at once.
        StartCoroutine(AnimateSynthesizedFinalHitEffect(root, pieces, AirSpinCooldown));
    }

    /// <summary>
    /// The sprite is a 1×1 pixel at 1 pixel per unit, so localScale is its size in world units; for
    /// example, (24, 0.25) draws a 24 by 0.25 streak. The base position, scale and color are
    /// recorded so the animation can scale from them without compounding.
    /// </summary>
    private FinalEffectSprite AddFinalSprite(GameObject root, List<FinalEffectSprite> pieces,
        string name, Vector3 localPosition, Vector3 scale, float rotation,
        Color color, int order)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = localPosition;
        go.transform.localRotation = Quaternion.Euler(0f, 0f, rotation);
        go.transform.localScale = scale;

        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = GetFinalWhitePixelSprite();
        // In silhouette mode the sprite takes the silhouette color but keeps its alpha.
        Color spriteColor = finalStageForceEffectSilhouette
            ? new Color(finalStageSilhouetteColor.r, finalStageSilhouetteColor.g, finalStageSilhouetteColor.b, color.a)
            : color;
        renderer.color = spriteColor;
        renderer.sortingLayerID = finalStageSortingLayer;
        renderer.sortingOrder = order;

        FinalEffectSprite piece = new FinalEffectSprite();
        piece.Renderer = renderer;
        piece.BaseColor = spriteColor;
        piece.BaseScale = scale;
        piece.BasePosition = localPosition;
        piece.Drift = Vector3.zero;
        pieces.Add(piece);
        return piece;
    }

    /// <summary>
    /// Approximates an elliptical arc with straight bars. Each bar spans two consecutive points on
    /// the ellipse: it sits at their midpoint, is stretched to the chord's length, and is rotated
    /// to the chord's angle. From -118 to 40 degrees in 12 segments, each step is about 13.17
    /// degrees. An end angle larger than the start, as in 164 to 312, works the same way.
    /// </summary>
    private void AddFinalArc(GameObject root, List<FinalEffectSprite> pieces,
        float radiusX, float radiusY, float startDegrees, float endDegrees,
        int segments, Color color, float width, int order)
    {
        Vector3 start = FinalArcPoint(radiusX, radiusY, startDegrees);
        for (int i = 1; i <= segments; i++)
        {
            float t = (float)i / segments;
            float degrees = Mathf.Lerp(startDegrees, endDegrees, t);
            Vector3 end = FinalArcPoint(radiusX, radiusY, degrees);
            Vector3 delta = end - start;
            Vector3 midpoint = (end + start) * 0.5f;
            float length = delta.magnitude;
            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            AddFinalSprite(root, pieces, "curved slash", midpoint,
                new Vector3(length, width, 1f), angle, color, order + i);
            start = end;
        }
    }

    /// <summary>
    /// Point on an axis-aligned ellipse: 0 degrees lies at (radiusX, 0) and 90 degrees at (0,
    /// radiusY).
    /// </summary>
    private static Vector3 FinalArcPoint(float radiusX, float radiusY, float degrees)
    {
        float radians = degrees * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(radians) * radiusX, Mathf.Sin(radians) * radiusY, 0f);
    }

    /// <summary>
    /// Creates the shared white pixel once and reuses it for every generated sprite. Apply(false,
    /// true) drops the CPU copy and makes the texture unreadable, so it cannot be edited with
    /// SetPixel afterwards.
    /// </summary>
    private Sprite GetFinalWhitePixelSprite()
    {
        if (finalWhitePixelSprite != null)
        {
            return finalWhitePixelSprite;
        }

        finalWhitePixelTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        finalWhitePixelTexture.name = "Weaver Final Hit White Pixel";
        finalWhitePixelTexture.SetPixel(0, 0, Color.white);
        finalWhitePixelTexture.Apply(false, true);
        finalWhitePixelSprite = Sprite.Create(finalWhitePixelTexture,
            new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
        return finalWhitePixelSprite;
    }

    /// <summary>
    /// Uses a quadratic ease-out, so progress 0.5 gives eased 0.75. Over the duration each piece
    /// moves by its full drift, grows to 1.28 times its base size in x and y, and fades to zero
    /// alpha. If the root is destroyed elsewhere the loop stops without touching the pieces again.
    /// Time.deltaTime is scaled time, so the burst follows the game's time scale.
    /// </summary>
    private IEnumerator AnimateSynthesizedFinalHitEffect(GameObject root, List<FinalEffectSprite> pieces, float duration)
    {
        float elapsedTime = 0f;
        while (elapsedTime < duration && root != null)
        {
            elapsedTime += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsedTime / duration);
            float eased = 1f - (1f - progress) * (1f - progress);
            for (int i = 0; i < pieces.Count; i++)
            {
                FinalEffectSprite piece = pieces[i];
                if (piece.Renderer == null)
                {
                    continue;
                }
                piece.Renderer.transform.localPosition = piece.BasePosition + piece.Drift * eased;
                float scaleMultiplier = 1f + eased * 0.28f;
                piece.Renderer.transform.localScale = new Vector3(
                    piece.BaseScale.x * scaleMultiplier,
                    piece.BaseScale.y * scaleMultiplier,
                    piece.BaseScale.z);
                Color color = piece.BaseColor;
                color.a *= 1f - eased;
                piece.Renderer.color = color;
            }
            yield return null;
        }
        if (root != null)
        {
            finalOwnedEffectRoots.Remove(root);
            Destroy(root);
        }
    }

    /// <summary>
    /// The stage is cleaned up first, then the shared sprite and texture are freed. Nulling them
    /// lets GetFinalWhitePixelSprite build them again if another burst is spawned later.
    /// </summary>
    private void DestroyFinalEffectResources()
    {
        CleanupFinalExecutionStage();
        if (finalWhitePixelSprite != null)
        {
            Destroy(finalWhitePixelSprite);
            finalWhitePixelSprite = null;
        }
        if (finalWhitePixelTexture != null)
        {
            Destroy(finalWhitePixelTexture);
            finalWhitePixelTexture = null;
        }
    }

    /// <summary>
    /// The clip is looked up only once: first the bundled WAV, then the first clip whose name
    /// contains boss_final_hit, among loaded clips or in the boss bundle. The flag is set before
    /// the search, so a miss is not retried. Nothing plays if the hero has no AudioSource.
    /// </summary>
    private void PlayBossFinalHitSfx()
    {
        if (!bossFinalHitAttempted)
        {
            bossFinalHitAttempted = true;
            bossFinalHitClip = LoadBundledBossFinalHitClip();
            if (bossFinalHitClip == null)
            {
                string[] candidates = { "boss_final_hit" };
                AudioClip[] fallback = FindRuntimeFinalAudioClips(candidates, new[] { "sfxstatic_assets_boss.bundle" }, 1);
                if (fallback != null && fallback.Length > 0)
                {
                    bossFinalHitClip = fallback[0];
                }
            }
        }
        if (bossFinalHitClip == null)
        {
            return;
        }
        AudioSource source = hero.GetComponent<AudioSource>();
        if (source != null)
        {
            source.PlayOneShot(bossFinalHitClip, 1f);
        }
    }

    /// <summary>
    /// Returns null when the WAV is absent or fails to decode; a decode failure is also logged.
    /// </summary>
    private static AudioClip LoadBundledBossFinalHitClip()
    {
        string pluginDir = Path.GetDirectoryName(typeof(WeaverCrestPlugin).Assembly.Location);
        string path = Path.Combine(pluginDir, "Assets", "Audio", "Execution", "boss_final_hit.wav");
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return LoadPcmWave(path, "Boss Final Hit");
        }
        catch (Exception exception)
        {
            WeaverCrestPlugin.ModLog.LogWarning("Final execution: boss_final_hit.wav failed to load: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Loaded clips are scanned first, and bundles are scanned only if fewer than maxClips were
    /// found. So loaded clips always come first in the result. A bundle that throws while listing
    /// its clips is logged and skipped, and the others are still scanned.
    /// </summary>
    private static AudioClip[] FindRuntimeFinalAudioClips(string[] candidateNames,
        string[] bundleFiles, int maxClips)
    {
        List<AudioClip> matches = new List<AudioClip>();

        AddNamedRuntimeFinalAudioClips(matches, Resources.FindObjectsOfTypeAll<AudioClip>(), candidateNames, maxClips);
        if (matches.Count >= maxClips)
        {
            return matches.ToArray();
        }

        LoadAllOutBundles(bundleFiles);
        for (int i = 0; i < bundleFiles.Length && matches.Count < maxClips; i++)
        {
            AssetBundle bundle = GetAllOutBundle(bundleFiles[i], false);
            if (bundle == null)
            {
                continue;
            }

            try
            {
                AddNamedRuntimeFinalAudioClips(matches, bundle.LoadAllAssets<AudioClip>(), candidateNames, maxClips);
            }
            catch (Exception exception)
            {
                WeaverCrestPlugin.ModLog.LogInfo(
                    "Final execution: audio scan failed for '" + bundleFiles[i] + "': " + exception.Message);
            }
        }
        return matches.ToArray();
    }

    /// <summary>
    /// Both sides are lowercased and stripped of spaces and underscores before a substring test.
    /// For example, "Hornet_Taunt_Silk_02" becomes "hornettauntsilk02", which contains
    /// "hornettauntsilk". A clip already in the list is skipped, and scanning stops once maxClips
    /// is reached.
    /// </summary>
    private static void AddNamedRuntimeFinalAudioClips(List<AudioClip> matches,
        AudioClip[] clips, string[] candidateNames, int maxClips)
    {
        if (clips == null)
        {
            return;
        }

        for (int i = 0; i < clips.Length && matches.Count < maxClips; i++)
        {
            AudioClip clip = clips[i];
            if (clip == null || string.IsNullOrEmpty(clip.name) || matches.Contains(clip))
            {
                continue;
            }

            string loweredName = clip.name.ToLowerInvariant().Replace(" ", "").Replace("_", "");
            for (int c = 0; c < candidateNames.Length; c++)
            {
                string candidate = candidateNames[c].ToLowerInvariant().Replace(" ", "").Replace("_", "");
                if (loweredName.IndexOf(candidate, StringComparison.Ordinal) >= 0)
                {
                    matches.Add(clip);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the reaction-clip list only when the target changes. The same target returns early
    /// even if its last collection found nothing. The execution enemy root is preferred over the
    /// target's own object when it is set. Clips are chosen by substring tests on their lowercased
    /// names, and clips without frames are skipped.
    /// </summary>
    private void EnsureBossStunClips(HealthManager target)
    {
        if (finalBossStunTarget == target)
        {
            return;
        }

        finalBossStunTarget = target;
        finalBossStunClips.Clear();
        finalBossAnimator = null;
        GameObject enemyRoot = executionEnemyRoot != null ? executionEnemyRoot
            : (target != null ? target.gameObject : null);
        if (enemyRoot == null)
        {
            return;
        }

        tk2dSpriteAnimator animator = enemyRoot.GetComponentInChildren<tk2dSpriteAnimator>(true);
        if (animator == null || animator.Library == null || animator.Library.clips == null)
        {
            return;
        }

        finalBossAnimator = animator;
        foreach (tk2dSpriteAnimationClip clip in animator.Library.clips)
        {
            if (clip == null || string.IsNullOrEmpty(clip.name) || clip.frames == null || clip.frames.Length == 0)
            {
                continue;
            }
            string lowered = clip.name.ToLowerInvariant();
            // Include both damage and stun-adjacent flinch clips.
            if (lowered.Contains("stun") || lowered.Contains("hurt") || lowered.Contains("recoil") ||
                lowered.Contains("daze") || lowered.Contains("stagger") || lowered.Contains("reel") ||
                lowered.Contains("flinch") || lowered.Contains("hit"))
            {
                finalBossStunClips.Add(clip);
            }
        }
        WeaverCrestPlugin.ModLog.LogInfo(
            "Final execution: collected " + finalBossStunClips.Count +
            " boss reaction clips for '" + (target != null ? target.gameObject.name : "?") + "'.");
    }

    /// <summary>
    /// Returns false when no animator or reaction clip was found, so the caller can tell that no
    /// pose was played.
    /// </summary>
    private bool PlayRandomBossStunPose(HealthManager target)
    {
        EnsureBossStunClips(target);
        if (finalBossAnimator == null || finalBossStunClips.Count == 0)
        {
            return false;
        }
        tk2dSpriteAnimationClip clip = finalBossStunClips[UnityEngine.Random.Range(0, finalBossStunClips.Count)];
        SetAnimatorRealtime(finalBossAnimator);
        finalBossAnimator.Play(clip);
        return true;
    }

    /// <summary>
    /// Sends a 1-damage, non-lethal nail hit straight to the enemy's hit-effect receiver, looking
    /// on the target and then on its children, inactive ones included. Direction is 0 for left to
    /// right and CounterThrowArcDegrees otherwise. Before the stage exists, the renderer snapshot
    /// is retaken so that effects spawned by this hit show up as new in PromoteNewFinalHitEffects.
    /// </summary>
    private void PlayFinalEnemyHitFeedback(HealthManager target, bool leftToRight)
    {
        if (!finalStageCreated)
        {
            RefreshFinalKnownRenderers();
        }
        HitInstance damage = new HitInstance
        {
            Source = hero.gameObject,
            IsFirstHit = false,
            AttackType = AttackTypes.Nail,
            NailElement = NailElements.None,
            DamageDealt = 1,
            Direction = leftToRight ? 0f : CounterThrowArcDegrees,
            MagnitudeMultiplier = 0f,
            Multiplier = 1f,
            IgnoreInvulnerable = true,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Full,
            SilkGeneration = HitSilkGeneration.None,
            IsHeroDamage = true,
            IsNailTag = true,
            NonLethal = true,
            ForceNotWeakHit = true
        };

        IHitEffectReciever receiver = target.GetComponent<IHitEffectReciever>() ??
                                      target.GetComponentInChildren<IHitEffectReciever>(true);
        if (receiver != null)
        {
            receiver.ReceiveHitEffect(damage);
            // Effects are moved above the overlay only once the final stage exists; before that
            // they are only recorded and set to realtime.
            PromoteNewFinalHitEffects(target.TargetPoint, finalStageCreated);
        }

        if (finalStageCreated)
        {
            // Only send the damage event on some beats so others stay still.
            if (UnityEngine.Random.value <= 0.5f)
            {
                FSMUtility.SendEventToGameObject(target.gameObject, "TOOK DAMAGE", false);
            }
            PlayRandomBossStunPose(target);
        }
        ReinforceFinalStageSilhouettes();
    }

    /// <summary>
    /// Records the instance id and world position of every enabled renderer in an active hierarchy.
    /// PromoteNewFinalHitEffects compares against these positions.
    /// </summary>
    private void RefreshFinalKnownRenderers()
    {
        finalKnownActiveRendererIds.Clear();
        finalKnownRendererPositions.Clear();
        Renderer[] renderers = Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null && renderers[i].enabled && renderers[i].gameObject.activeInHierarchy)
            {
                finalKnownActiveRendererIds.Add(renderers[i].GetInstanceID());
                finalKnownRendererPositions[renderers[i].GetInstanceID()] = renderers[i].transform.position;
            }
        }
    }

    /// <summary>
    /// Picks out renderers that appeared near the target since the last snapshot. It skips
    /// presentation renderers, the hero, and the execution enemy, and anything more than 8 units
    /// from the target in x and y. It also skips anything that was already within 8 units before.
    /// Comparing positions, not just ids, means a pooled effect parked far away and moved to the
    /// target still counts as new.
    /// </summary>
    private void PromoteNewFinalHitEffects(Vector3 targetPoint, bool promoteAboveOverlay)
    {
        Renderer[] renderers = Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        int order = finalHitEffectsBehindHero ? 30120 : 31000;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            int id = renderer.GetInstanceID();
            Vector3 currentPosition = renderer.transform.position;
            bool existedBeforeFinalHit = finalKnownRendererPositions.TryGetValue(id, out Vector3 previousPosition);
            // Each visible renderer's position is updated here, whether or not it is promoted, so
            // the next beat compares against this frame.
            finalKnownActiveRendererIds.Add(id);
            finalKnownRendererPositions[id] = currentPosition;

            if (IsAllOutPresentationRenderer(renderer) ||
                renderer.transform.IsChildOf(hero.transform) ||
                (executionEnemyRoot != null && renderer.transform.IsChildOf(executionEnemyRoot.transform)) ||
                Vector2.Distance(currentPosition, targetPoint) > 8f ||
                (existedBeforeFinalHit && Vector2.Distance(previousPosition, targetPoint) <= 8f))
            {
                continue;
            }
            // The pooled root is used when one is found, so that the whole effect, and not just
            // one renderer, is set to realtime and tracked.
            GameObject root = FindFinalPooledRoot(renderer.gameObject);
            root = root != null ? root : renderer.gameObject;
            if (IsUnwantedFinalEffect(root) || IsUnwantedFinalEffect(renderer.gameObject))
            {
                continue;
            }

            finalHitEffectRoots.Add(root);
            ConfigureFinalHitEffectRealtime(root);
            if (promoteAboveOverlay)
            {
                // The renderer's state is stored before its layer, order and color are changed.
                // Orders climb from 31000, or from 30120 when effects sit behind the hero.
                StoreFinalRendererState(renderer);
                renderer.sortingLayerID = finalStageSortingLayer;
                renderer.sortingOrder = order++;
                ApplyFinalSilhouette(renderer, finalStageSilhouetteColor);
            }
        }
    }

    /// <summary>
    /// Filters out movement and landing effects by lowercase substrings in the object's name. A
    /// null object is not treated as unwanted.
    /// </summary>
    private static bool IsUnwantedFinalEffect(GameObject go)
    {
        if (go == null)
        {
            return false;
        }
        string name = go.name.ToLowerInvariant();
        return name.Contains("dust") || name.Contains("dash") || name.Contains("speed") ||
               name.Contains("line") || name.Contains("spike") || name.Contains("trail") ||
               name.Contains("pebble") || name.Contains("wind") || name.Contains("hardland") ||
               name.Contains("softland") || name.Contains("run effect") || name.Contains("runeffect");
    }
}
