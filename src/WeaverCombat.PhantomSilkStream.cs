/*
 * Builds the phantom silk stream effect, plays combat sounds and movement visuals, and tracks
 * native silk skill casts. SpawnPhantomSilkStream first resolves shared static assets, which
 * happens only once. It then builds particle emitters and a jet sprite under one root and plays
 * two clips. A coroutine takes the root from there: it fires the jet, stops the looping emitters
 * and destroys the root. Voice and dash sounds come from embedded 16-bit PCM WAV resources, all
 * decoded by one parser and cached in static or ref-passed fields. The native skill members decide
 * whether a cast becomes a quick cast, read the hero's skill FSM through a cached reflection
 * field, and speed up its antic and recovery states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GlobalEnums;
using GlobalSettings;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// Builds one stream rooted at the wound. It makes an emitter for each SilkStreamEmitters
        /// entry whose material resolved, adds a jet sprite mirrored by towardPositiveX, and plays
        /// the burst and gout clips. With finalStage, the root joins allOutPresentationRoots, every
        /// emitter runs on unscaled time and the coroutine waits in real time.
        /// </summary>
        private void SpawnPhantomSilkStream(Vector3 wound, bool towardPositiveX,
            bool finalStage = false)
        {
            // Must run before any material, sprite or clip field is read; it does its work only on
            // its first call.
            ResolveSilkStreamAssets();
            // The config value is clamped, so 3 becomes 1.5 and 0.1 becomes 0.2. It multiplies
            // emitter speed, size, gravity and radius, and the jet's scale.
            var scale = Mathf.Clamp(WeaverCrestPlugin.HeartGrabSilkStreamScale.Value, 0.2f, 1.5f);
            var root = new GameObject("Weaver Phantom Silk Stream");
            root.transform.position = wound;
            // The final cast also outranks everything else the scene spawns.
            var sortingLayer = finalStage ? finalStageSortingLayer : GetTopSortingLayerId();
            // Emitter i draws at sortingOrder + 1 + i, so the jet, which draws at sortingOrder,
            // sits beneath every emitter. With the final-stage base of 31300, the first emitter
            // gets 31301.
            var sortingOrder = finalStage ? 31300 : SkillEffectBaseSortingOrder + 139;
            if (finalStage)
            {
                allOutPresentationRoots.Add(root);
            }

            var loops = new List<ParticleSystem>();
            for (var i = 0; i < SilkStreamEmitters.Length; i++)
            {
                var spec = SilkStreamEmitters[i];
                var material = spec.Wispy ? silkStreamWispyMaterial : silkStreamWebMaterial;
                // An emitter whose material failed to resolve is skipped entirely, so loops may
                // hold fewer systems than SilkStreamEmitters has entries.
                if (material == null)
                {
                    continue;
                }

                var particles = BuildSilkStreamEmitter(root.transform, spec, material,
                    towardPositiveX, scale, sortingLayer, sortingOrder + 1 + i);
                if (finalStage)
                {
                    // The final cast runs in unscaled time.
                    var main = particles.main;
                    main.useUnscaledTime = true;
                }
                // Only looping emitters need an explicit stop; a non-looping system stops emitting
                // once its duration runs out.
                if (spec.Looping)
                {
                    loops.Add(particles);
                }
            }

            // This is null when the jet sprite failed to load, and it is passed to the coroutine
            // as is.
            var jet = BuildSilkStreamJet(root.transform, towardPositiveX, scale, sortingLayer, sortingOrder);

            PlaySilkStreamClip(silkStreamBurstClip, wound, 0.8f);
            PlaySilkStreamClip(silkStreamGoutClip, wound, 1f);

            // The root is destroyed by RunPhantomSilkStream, not here.
            StartCoroutine(RunPhantomSilkStream(root, loops, jet, finalStage));
        }

        /// <summary>
        /// Creates one child emitter configured from spec and starts it with Play(true). Speeds,
        /// sizes, gravity and shape radius are multiplied by scale, and the emission arc is rotated
        /// so it opens in the cast direction.
        /// </summary>
        private static ParticleSystem BuildSilkStreamEmitter(Transform parent, SilkStreamEmitter spec,
            Material material, bool towardPositiveX, float scale, int sortingLayer, int sortingOrder)
        {
            var emitter = new GameObject(spec.Name);
            emitter.transform.SetParent(parent, false);
            // Emission faces local +x; mirroring the arc keeps the silk flowing in the caster's direction.
            var rotation = towardPositiveX
                ? CounterThrowArcDegrees - spec.ArcStart - spec.Arc
                : spec.ArcStart;
            // The circle arc spans from local +x counter-clockwise by spec.Arc, so unmirrored it
            // covers ArcStart to ArcStart+Arc. For example, ArcStart 10 and Arc 30 cover 10 to 40
            // degrees. Mirrored, the arc covers CounterThrowArcDegrees-40 to
            // CounterThrowArcDegrees-10, which is the reflection about half of
            // CounterThrowArcDegrees.
            emitter.transform.localRotation = Quaternion.Euler(0f, 0f, rotation);

            var particles = emitter.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before configuration because Unity does not
            // allow changing main.duration while a system is playing.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.duration = spec.Duration;
            main.loop = spec.Looping;
            main.prewarm = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(spec.LifeMin, spec.LifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(spec.SpeedMin * scale, spec.SpeedMax * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(spec.SizeMin * scale, spec.SizeMax * scale);
            // Each particle gets a random start angle between 0 and 6.109 radians, just short of a
            // full turn.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.109f);
            main.gravityModifier = (float)(spec.Gravity * scale);
            main.maxParticles = spec.MaxParticles;
            main.startColor = new Color(0.6764706f, 0.6764706f, 0.6764706f, 1f);
            // World simulation leaves particles that were already emitted where they were born,
            // instead of dragging them along with the root.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Shape scaling applies transform scale only to the emission shape, which is why speed
            // and size are scaled by hand above.
            main.scalingMode = ParticleSystemScalingMode.Shape;

            var emission = particles.emission;
            emission.enabled = true;
            emission.rateOverTime = (float)spec.Rate;

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = spec.ShapeRadius * scale;
            shape.radiusThickness = 1f;
            shape.arc = spec.Arc;

            if (spec.SideJitter)
            {
                // Side jitter adds a random local x drift of up to 0.2 in either direction, while
                // y and z stay zero.
                var velocity = particles.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.x = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                velocity.y = new ParticleSystem.MinMaxCurve(0f, 0f);
                velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            }

            if (spec.SpinRadians > 0f)
            {
                var rotationOverLifetime = particles.rotationOverLifetime;
                rotationOverLifetime.enabled = true;
                // Spin is a random rate between -SpinRadians and +SpinRadians. A zero or negative
                // SpinRadians leaves this module off.
                rotationOverLifetime.z = new ParticleSystem.MinMaxCurve(-spec.SpinRadians, spec.SpinRadians);
            }

            if (spec.SizeCurve != null)
            {
                var curve = new AnimationCurve();
                // SizeCurve is a flat list of time,value pairs, so {0, 0.5, 1, 1} gives keys (0,
                // 0.5) and (1, 1). The i + 1 bound ignores an odd trailing entry.
                for (var i = 0; i + 1 < spec.SizeCurve.Length; i += 2)
                {
                    curve.AddKey(spec.SizeCurve[i], spec.SizeCurve[i + 1]);
                }
                var sizeOverLifetime = particles.sizeOverLifetime;
                sizeOverLifetime.enabled = true;
                // The curve is scaled by a multiplier of 0.6, so a key value of 1 yields 60
                // percent of the start size.
                sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(0.6f, curve);
            }

            var gradient = new Gradient();
            // Alpha fades in over the first 12 percent of life. With FullAlphaHold it stays at 1
            // until 85 percent; otherwise it eases to 0.74 by 84 percent. Both versions end at 0.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                spec.FullAlphaHold
                    ? new[]
                    {
                        new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                        new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f)
                    }
                    : new[]
                    {
                        new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                        new GradientAlphaKey(0.74f, 0.84f), new GradientAlphaKey(0f, 1f)
                    });
            var colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);

            var textureSheet = particles.textureSheetAnimation;
            textureSheet.enabled = true;
            textureSheet.numTilesX = 1;
            textureSheet.numTilesY = 4;
            // The sheet is four rows of one tile. With RandomRow each particle shows a single
            // randomly chosen row; otherwise it steps through all four tiles once over its life.
            textureSheet.animation = spec.RandomRow
                ? ParticleSystemAnimationType.SingleRow
                : ParticleSystemAnimationType.WholeSheet;
            textureSheet.rowMode = ParticleSystemAnimationRowMode.Random;
            textureSheet.cycleCount = 1;

            var emitterRenderer = emitter.GetComponent<ParticleSystemRenderer>();
            emitterRenderer.sharedMaterial = material;
            emitterRenderer.renderMode = spec.Stretch ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            // lengthScale stretches particles along their velocity in Stretch mode, and
            // velocityScale 0 keeps that length independent of speed.
            emitterRenderer.lengthScale = spec.Stretch ? 1.5f : 2f;
            emitterRenderer.velocityScale = 0f;
            // maxParticleSize caps a particle's on-screen size as a fraction of the viewport.
            emitterRenderer.maxParticleSize = 0.5f;
            emitterRenderer.sortingLayerID = sortingLayer;
            emitterRenderer.sortingOrder = sortingOrder;

            particles.Play(true);
            return particles;
        }

        /// <summary>
        /// Creates the jet sprite child at the root's origin, or returns null without creating
        /// anything when the sprite is missing. Its scale is 0.05 times the stream scale, which is
        /// 0.05 at scale 1. A negative x scale flips it for positive-x casts, mirroring it about
        /// the sprite's pivot.
        /// </summary>
        private static SpriteRenderer BuildSilkStreamJet(Transform parent, bool towardPositiveX,
            float scale, int sortingLayer, int sortingOrder)
        {
            if (silkStreamJetSprite == null)
            {
                return null;
            }

            var streamBase = new GameObject("stream_base");
            streamBase.transform.SetParent(parent, false);
            var streamScale = 0.05f * scale;
            streamBase.transform.localScale = new Vector3(
                towardPositiveX ? -streamScale : streamScale,
                streamScale,
                1f);

            var renderer = streamBase.AddComponent<SpriteRenderer>();
            renderer.sprite = silkStreamJetSprite;
            renderer.sortingLayerID = sortingLayer;
            renderer.sortingOrder = sortingOrder;
            return renderer;
        }

        /// <summary>
        /// Each entry of the tick list is awaited in turn, for tick / SilkStreamTick seconds. The
        /// values 18, 70 and 80 also act as markers: after the 18 wait the jet fires, after the 70
        /// wait the loops stop, and after the 80 wait the timeline ends. Counted cumulatively, that
        /// is 48 ticks to the jet, 289 to the stop and 819 to the end. Entries are matched by
        /// value, so giving another entry one of those values would trigger its action early.
        /// </summary>
        private IEnumerator RunPhantomSilkStream(GameObject root, List<ParticleSystem> loops,
            SpriteRenderer jet, bool realtime = false)
        {
            // Under the final cast's timeScale 0, scaled waits would never finish, so that cast waits in real time.
            Func<float, object> wait = seconds => realtime
                ? (object)new WaitForSecondsRealtime(seconds)
                : new WaitForSeconds(seconds);
            foreach (var tick in new[]
            {
                30, 018, 58, 008, 105, 070, 60, 060, 28, 090, 50, 050, 42, 040, 30, 080, 0
            })
            {
                yield return wait((float)tick / SilkStreamTick);
                if (tick == 18)
                {
                    SpawnPhantomSilkJet(jet);
                    jet = null;
                }
                else if (tick == 70)
                {
                    StopSilkStreamLoops(loops);
                    loops = null;
                }
                else if (tick == 80)
                {
                    break;
                }
            }
            StopSilkStreamLoops(loops);
            // Once the loops stop, this wait runs before every sprite renderer under the root,
            // inactive ones included, is hidden.
            yield return wait(SilkTextColorEnduranceSeconds);
            foreach (var jetRenderer in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                jetRenderer.enabled = false;
            }
            // The root lives for SilkStreamAudioCleanupSeconds more and is then destroyed along
            // with its emitters.
            yield return wait(SilkStreamAudioCleanupSeconds);
            Destroy(root);
        }

        /// <summary>
        /// Plays a one-shot at the given position with pitch randomised between 0.97 and 1.03. A
        /// clip that failed to load is skipped without a message.
        /// </summary>
        private static void PlaySilkStreamClip(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null)
            {
                return;
            }

            var effect = default(AudioEvent);
            effect.Clip = clip;
            effect.PitchMin = 0.97f;
            effect.PitchMax = 1.03f;
            effect.Volume = volume;
            effect.SpawnAndPlayOneShot(position, null);
        }

        /// <summary>
        /// Fills the shared static materials, jet sprite and clips. The flag is set before the try,
        /// so this runs only once even if it throws partway through: whatever was assigned before
        /// the failure stays, and nothing is retried.
        /// </summary>
        private static void ResolveSilkStreamAssets()
        {
            if (silkStreamAssetsResolved)
            {
                return;
            }

            silkStreamAssetsResolved = true;
            try
            {
                // Prefer the game's own already-loaded web and wispy-web particle materials; the embedded
                // textures on a Sprites/Default material are the fallback.
                foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (material == null)
                    {
                        continue;
                    }
                    // The first material with each exact name wins, and later duplicates are
                    // ignored.
                    if (silkStreamWebMaterial == null && material.name == "Particle_web")
                    {
                        silkStreamWebMaterial = material;
                    }
                    else if (silkStreamWispyMaterial == null && material.name == "Particle_wispy web")
                    {
                        silkStreamWispyMaterial = material;
                    }
                }
                // These are recorded before the fallbacks fill the fields, so the log below can
                // tell native materials from embedded ones.
                var nativeWebMaterial = silkStreamWebMaterial != null;
                var nativeWispyMaterial = silkStreamWispyMaterial != null;
                if (silkStreamWebMaterial == null)
                {
                    silkStreamWebMaterial = CreateSilkStreamFallbackMaterial("web_particle.png");
                }
                if (silkStreamWispyMaterial == null)
                {
                    silkStreamWispyMaterial = CreateSilkStreamFallbackMaterial("wispy_silk_particle.png");
                }

                var jetTexture = LoadSilkStreamTexture("silk_blood_stream.png");
                if (jetTexture != null)
                {
                    // The pivot (0.96, 0.03) anchors the sprite near its bottom-right corner, so
                    // before any flip the jet extends left and up from the wound.
                    silkStreamJetSprite = Sprite.Create(jetTexture,
                        new Rect(0f, 0f, jetTexture.width, jetTexture.height), new Vector2(0.96f, 0.03f),
                        SilkBulletPixelsPerUnit, 0u, SpriteMeshType.FullRect);
                }

                // Audio is read from loose WAV files under an Assets folder beside the plugin
                // assembly, not from embedded resources. A missing file just leaves that clip
                // null.
                var modDirectory = Path.GetDirectoryName(typeof(WeaverCrestPlugin).Assembly.Location);
                silkStreamGoutClip = TryLoadSilkStreamWave(Path.Combine(modDirectory,
                    Path.Combine("Assets", Path.Combine("Imported",
                        Path.Combine("PhantomSilkStream", "heart_death_gout_loop.wav")))), "heart_death_gout_loop");
                silkStreamBurstClip = TryLoadSilkStreamWave(Path.Combine(modDirectory,
                    Path.Combine("Assets", Path.Combine("Audio",
                        Path.Combine("SilkShot", "silk_break_heavy_3.wav")))), "silk_break_heavy_3");

                WeaverCrestPlugin.ModLog.LogInfo($"Phantom silk stream assets: webMaterial={(nativeWebMaterial ? "native" : silkStreamWebMaterial != null ? "fallback" : "missing")}, wispyMaterial={(nativeWispyMaterial ? "native" : silkStreamWispyMaterial != null ? "fallback" : "missing")}, jet={silkStreamJetSprite != null}, burstSfx={silkStreamBurstClip != null}, goutSfx={silkStreamGoutClip != null}.");
            }
            catch (Exception error)
            {
                // The whole exception is logged, and the once-only flag stays set.
                WeaverCrestPlugin.ModLog.LogWarning($"Phantom silk stream assets failed: {error}");
            }
        }

        /// <summary>
        /// Returns null when the embedded texture or the Sprites/Default shader is unavailable, and
        /// the stream then skips emitters of that kind.
        /// </summary>
        private static Material CreateSilkStreamFallbackMaterial(string file)
        {
            var texture = LoadSilkStreamTexture(file);
            var shader = Shader.Find("Sprites/Default");
            if (texture == null || shader == null)
            {
                return null;
            }
            return new Material(shader) { name = "Weaver " + file, mainTexture = texture };
        }

        private static Texture2D LoadSilkStreamTexture(string file)
        {
            // The resource name is SilkStreamPrefix plus the file name. A missing resource logs a
            // warning and yields null.
            using (var stream = typeof(WeaverCombat).Assembly
                .GetManifestResourceStream(SilkStreamPrefix + file))
            {
                if (stream == null)
                {
                    WeaverCrestPlugin.ModLog.LogWarning($"Phantom silk stream: missing {file}.");
                    return null;
                }
                byte[] pngBytes;
                // LoadImage takes a byte array, so the resource stream is copied into memory
                // first.
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    pngBytes = buffer.ToArray();
                }
                // LoadImage resizes this texture to match the decoded image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Bytes that cannot be decoded yield null.
                if (!texture.LoadImage(pngBytes))
                {
                    return null;
                }
                texture.filterMode = FilterMode.Bilinear;
                // Clamp wrapping stops bilinear sampling from bleeding the opposite edge into the
                // border pixels.
                texture.wrapMode = TextureWrapMode.Clamp;
                return texture;
            }
        }

        /// <summary>
        /// Returns null both for a missing file and for a decode error. Only the error is logged,
        /// and only with its message.
        /// </summary>
        private static AudioClip TryLoadSilkStreamWave(string path, string name)
        {
            try
            {
                return File.Exists(path) ? LoadPcmWave(path, name) : null;
            }
            catch (Exception error)
            {
                WeaverCrestPlugin.ModLog.LogWarning($"Phantom silk stream audio '{name}' failed: {error.Message}");
                return null;
            }
        }

        /// <summary>
        /// Decodes the dash sound once and keeps it in a static field. No exception is caught here,
        /// so a decode error reaches the caller and leaves the field null for the next attempt.
        /// </summary>
        private static void PrewarmImportedHornetDashSound()
        {
            if (importedHornetDashSound != null)
            {
                return;
            }

            var resource = "WeaverCrest.Assets.Imported.HK1HornetSfx.hornet_dash.wav";
            using (var stream = typeof(WeaverCombat).Assembly.GetManifestResourceStream(resource))
            {
                importedHornetDashSound = LoadEmbeddedPcmWave(stream, "HK1 hornet_dash", 1f);
            }
        }

        /// <summary>
        /// Decodes the sound on first use, then plays it at the hero's position at full volume.
        /// </summary>
        private void PlayImportedHornetDashSound()
        {
            PrewarmImportedHornetDashSound();

            var effect = AudioEvent.Default;
            effect.Clip = importedHornetDashSound;
            effect.PitchMin = 1f; // One copy of the source, with no pitch randomisation.
            effect.PitchMax = 1f;
            effect.Volume = 1f;
            effect.SpawnAndPlayOneShot(hero.transform.position, null);
        }

        private void PlayCounterOpeningHornetVoice()
        {
            // Opening voices decode and play at a gain and volume of 1.
            PlayEmbeddedHornetVoice(ref counterOpeningVoices, CounterOpeningVoiceFiles,
                "counter opening", 1f, 1f);
        }

        private void PlayCounterRecoveryHornetVoice()
        {
            // The recovery pool decodes at a gain of 2.5, which engages the soft knee in
            // LoadEmbeddedPcmWave, and plays at 0.85 volume.
            PlayEmbeddedHornetVoice(ref counterRecoveryVoices, CounterRecoveryVoiceFiles,
                "counter recovery", 2.5f, 0.85f);
        }

        // Chance and the file pick are both rolled per backstep.
        private void TryPlayBackstepHornetVoice()
        {
            // Random.value lies in [0, 1], so a chance of 0 never plays and a chance of 0.25 plays
            // on roughly a quarter of backsteps.
            if (UnityEngine.Random.value >= BackstepVoiceChance)
            {
                return;
            }

            PlayEmbeddedHornetVoice(ref backstepVoices, BackstepVoiceFiles, "backstep", 1f, 1f);
        }

        /// <summary>
        /// Picks a random clip from a lazily loaded pool and plays it at the hero's position. The
        /// pool is passed by ref so the caller's own field receives it.
        /// </summary>
        private void PlayEmbeddedHornetVoice(ref AudioClip[] cache, string[] files, string context,
            float decodeGain, float playbackVolume)
        {
            if (hero == null)
            {
                return;
            }

            // Only a successful load is cached: a stream missing at the very first trigger (say a dash right
            // after the scene's first fade-in) must not silence that cue for the rest of the session.
            if (cache == null)
            {
                cache = LoadEmbeddedHornetVoicePool(files, decodeGain);
            }
            // A pool built from zero files stays empty and plays nothing.
            if (cache == null || cache.Length == 0)
            {
                return;
            }

            // The int overload of Random.Range excludes its maximum, so every index from 0 to
            // Length-1 can be chosen.
            var clip = cache[UnityEngine.Random.Range(0, cache.Length)];
            if (clip == null)
            {
                return;
            }

            var effect = AudioEvent.Default;
            effect.Clip = clip;
            effect.PitchMin = 1f;
            effect.PitchMax = 1f;
            effect.Volume = playbackVolume;
            effect.SpawnAndPlayOneShot(hero.transform.position, null);
            WeaverCrestPlugin.ModLog.LogDebug("HK1 Hornet voice (" + context + "): " + clip.name + ".");
        }

        /// <summary>
        /// Loads every file or nothing. One missing resource or failed decode returns null without
        /// keeping the clips decoded so far, so the caller retries the whole pool later. Clip names
        /// drop the extension, so a file named voice_a.wav yields voice_a.
        /// </summary>
        private static AudioClip[] LoadEmbeddedHornetVoicePool(string[] files, float decodeGain)
        {
            // Each clip keeps its own resource stream and its own source name for the console.
            var clips = new AudioClip[files.Length];
            var assembly = typeof(WeaverCombat).Assembly;
            for (var i = 0; i < files.Length; i++)
            {
                var resource = Hk1HornetVoiceResourcePrefix + files[i];
                using (var stream = assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        WeaverCrestPlugin.ModLog.LogError($"Missing embedded HK1 Hornet voice '{resource}'.");
                        return null;
                    }
                    try
                    {
                        clips[i] = LoadEmbeddedPcmWave(stream, Path.GetFileNameWithoutExtension(files[i]), decodeGain);
                    }
                    catch (Exception error)
                    {
                        WeaverCrestPlugin.ModLog.LogError("Failed to decode HK1 Hornet voice '" + files[i] + "': " + error);
                        return null;
                    }
                }
            }

            return clips;
        }

        internal static AudioClip LoadEmbeddedWave(Stream stream, string clipName)
        {
            // Loads a clip at a gain of 1 for callers outside this class.
            return LoadEmbeddedPcmWave(stream, clipName, 1f);
        }

        // decodeGain multiplies each sample before it reaches AudioClip.SetData; only the counter recovery
        // voice decodes with a gain above 1.
        private static AudioClip LoadEmbeddedPcmWave(Stream stream, string clipName, float decodeGain)
        {
            // Disposing the reader also closes the caller's stream. The stream must be seekable,
            // because chunks are walked by Position and Length.
            using (var reader = new BinaryReader(stream))
            {
                if (new string(reader.ReadChars(4)) != "RIFF")
                {
                    throw new InvalidDataException("Missing RIFF header.");
                }
                // The RIFF size field is skipped, and the chunk walk below bounds itself by the
                // stream length instead.
                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE")
                {
                    throw new InvalidDataException("Missing WAVE header.");
                }

                short audioFormat = 0;
                short channels = 0;
                int sampleRate = 0;
                short bits = 0;
                byte[] sampleBytes = null;
                // Each pass reads an 8-byte header and seeks to the next chunk, which skips
                // unknown chunks and any extra fmt bytes.
                while (stream.Position + 8 <= stream.Length)
                {
                    var chunkId = new string(reader.ReadChars(4));
                    var chunkSize = reader.ReadInt32();
                    // Chunks are padded to even length, so a 17-byte chunk advances 18 bytes past
                    // its header.
                    var next = stream.Position + chunkSize + (chunkSize & 1);
                    if (chunkId == "fmt ")
                    {
                        audioFormat = reader.ReadInt16();
                        channels = reader.ReadInt16();
                        sampleRate = reader.ReadInt32();
                        // The byte rate and block align fields are skipped.
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bits = reader.ReadInt16();
                    }
                    else if (chunkId == "data")
                    {
                        // If several data chunks occur, the last one read is kept.
                        sampleBytes = reader.ReadBytes(chunkSize);
                    }
                    stream.Position = next;
                }

                // Only uncompressed PCM (format 1) at 16 bits is accepted. Any other format, or a
                // file lacking fmt or data, throws.
                if (audioFormat != 1 || channels <= 0 || sampleRate <= 0 || bits != 16 ||
                    sampleBytes == null || sampleBytes.Length == 0)
                {
                    throw new InvalidDataException("Expected non-empty 16-bit PCM WAV.");
                }

                var sampleCount = sampleBytes.Length / 2;
                var samples = new float[sampleCount];
                for (var i = 0; i < sampleCount; i++)
                {
                    // Samples are little-endian 16-bit: bytes 0x00, 0x80 form -32768, which maps
                    // to -1.0 before gain. The division above drops a trailing odd byte.
                    var value = (short)(sampleBytes[i * 2] | (sampleBytes[i * 2 + 1] << 8));
                    var sample = (value / 32768f) * decodeGain;
                    // An amplified sample would clip; soft-knee anything past 0.85, then hard-limit
                    // before it reaches SetData: sign(x) * (0.85 + (|x| - 0.85) * 0.25).
                    var magnitude = Mathf.Abs(sample);
                    // At gain 2.5, a sample of 16384 becomes 1.25 and the knee compresses it to
                    // 0.95. A sample of 32767 becomes about 2.5, compresses to about 1.26 and is
                    // then clamped to 0.98. At gain 1 the knee never applies and only the clamp
                    // acts.
                    if (decodeGain > 1f && magnitude > 0.85f)
                    {
                        magnitude = 0.85f + (magnitude - 0.85f) * 0.25f;
                        sample = Mathf.Sign(sample) * magnitude;
                    }
                    samples[i] = Mathf.Clamp(sample, -0.98f, 0.98f);
                }

                // Samples are interleaved, so the frame count is the sample total divided by
                // channels; 1000 stereo samples make 500 frames.
                var clip = AudioClip.Create(clipName, sampleCount / channels, channels, sampleRate, false);
                if (!clip.SetData(samples, 0))
                {
                    Destroy(clip);
                    throw new InvalidOperationException("AudioClip.SetData returned false.");
                }

                return clip;
            }
        }

        /// <summary>
        /// Restarts the sprint visuals. Any previous dust and lines are ended first so their
        /// references are not overwritten while they still play. Then the hero's dash effect, run
        /// dust parented to the hero, and the sprint-burst object are started.
        /// </summary>
        private void BeginWeaverSprintEffects(float direction)
        {
            EndWeaverSprintEffects();

            hero.StartDashEffect();

            if (hero.runEffectPrefab != null)
            {
                weaverSprintDust = hero.runEffectPrefab.Spawn<RunEffects>();
                weaverSprintDust.transform.SetParent(hero.transform, false);
                weaverSprintDust.StartEffect(true, false);
            }

            weaverSprintLines = FindHunterSprintAttackBurst();
            if (weaverSprintLines != null)
            {
                // Cycle inactive so the effect's particles restart.
                weaverSprintLines.SetActive(false);
                weaverSprintLines.SetActive(true);
            }
        }

        /// <summary>
        /// Prefers the object held by the sprint FSM's 'Hunter SprintAttackBurst' variable.
        /// Otherwise it takes the first child with that name in the hero's hierarchy, inactive
        /// children included. Returns null when neither exists.
        /// </summary>
        private GameObject FindHunterSprintAttackBurst()
        {
            if (hero == null)
            {
                return null;
            }

            if (hero.sprintFSM != null)
            {
                var fsmEffect = hero.sprintFSM.FsmVariables.FindFsmGameObject("Hunter SprintAttackBurst");
                if (fsmEffect != null && fsmEffect.Value != null)
                {
                    return fsmEffect.Value;
                }
            }

            foreach (var transform in hero.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == "Hunter SprintAttackBurst")
                {
                    return transform.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Stops the dust and hides the lines if they are present, then clears both fields, so a
        /// repeat call does nothing.
        /// </summary>
        private void EndWeaverSprintEffects()
        {
            if (weaverSprintDust != null)
            {
                weaverSprintDust.Stop();
            }

            weaverSprintDust = null;

            if (weaverSprintLines != null)
            {
                weaverSprintLines.SetActive(false);
            }

            weaverSprintLines = null;
        }

        /// <summary>
        /// Creates a standalone tk2d sprite showing the clip's first frame and plays the clip on
        /// it; the clip needs at least one frame. Clips with Once wrap mode destroy the object when
        /// they finish, and for other wrap modes the caller ends its lifetime. Sorting comes from
        /// the hero's renderer through ApplyHeroEffectSorting with -2.
        /// </summary>
        private GameObject CreateWeaverMovementSprite(tk2dSpriteAnimationClip clip, string name)
        {
            var effect = new GameObject(name);
            var sprite = effect.AddComponent<tk2dSprite>();
            sprite.SetSprite(clip.frames[0].spriteCollection, clip.frames[0].spriteId);
            var animator = effect.AddComponent<tk2dSpriteAnimator>();
            animator.Play(clip);
            if (clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once)
            {
                animator.AnimationCompleted = delegate { Destroy(effect); };
            }

            ApplyHeroEffectSorting(effect.GetComponent<Renderer>(), ResolveHeroRenderer(hero), -2);
            return effect;
        }

        /// <summary>
        /// Loads the Lace 'AirDash Burst' clip from its asset bundles at most once per
        /// SceneLoadGeneration. A clip that is found is kept for good. A miss is remembered for the
        /// current generation and retried only after the generation changes.
        /// </summary>
        private static tk2dSpriteAnimationClip EnsureLaceDownstabBurst()
        {
            if (laceDownstabBurst != null || laceDownstabBurstLoadGeneration == SceneLoadGeneration)
            {
                return laceDownstabBurst;
            }

            laceDownstabBurstLoadGeneration = SceneLoadGeneration;
            var bundles = new[]
            {
                "textures_assets_laceboss.bundle",
                "materials_assets_laceboss.bundle",
                "tk2dcollections_assets_laceboss.bundle",
                "tk2danimations_assets_laceboss.bundle"
            };
            LoadAllOutBundles(bundles);
            try
            {
                var lace = LoadAllOutAsset("Assets/Animations/Hornet Enemies/Lace Anim.prefab") as GameObject;
                laceDownstabBurst = FindCrossSlashClip(FindTk2dAnimation(lace), "AirDash Burst");
            }
            finally
            {
                // Bundles are released even when the prefab lookup throws.
                ReleaseAllOutDiskBundles(bundles);
            }

            if (laceDownstabBurst == null)
            {
                WeaverCrestPlugin.ModLog.LogWarning("Lace 'AirDash Burst' clip not found; the down dive plays without it.");
            }

            return laceDownstabBurst;
        }

        private void SpawnLaceDownstabBurst(Vector2 direction)
        {
            if (EnsureLaceDownstabBurst() == null || hero == null)
            {
                return;
            }

            var burst = CreateWeaverMovementSprite(laceDownstabBurst, "Weaver Lace Downstab Burst");
            // The burst sits 2.6 units behind the hero along direction and slightly back in z. A
            // downward (0, -1) dive puts it 2.6 units above the hero, rotated to -90 degrees.
            burst.transform.position = hero.transform.position - (Vector3)(direction * 2.6f) +
                new Vector3(0f, 0f, 0.002f);
            burst.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
            // The lifetime is one pass of the clip plus 0.05 seconds; 10 frames at 20 fps gives
            // 0.55 seconds. Max(1, fps) keeps a zero fps from dividing by zero.
            Destroy(burst,
                laceDownstabBurst.frames.Length / Mathf.Max(1f, laceDownstabBurst.fps) + 0.05f);
        }

        /// <summary>
        /// Reads the hero's skill FSM through the reflection field until the result is non-null,
        /// then reuses that value.
        /// </summary>
        private PlayMakerFSM NativeSkillFsm
        {
            get
            {
                if (cachedNativeSkillFsm == null && hero != null)
                {
                    cachedNativeSkillFsm = NativeSkillFsmField.GetValue(hero) as PlayMakerFSM;
                }

                return cachedNativeSkillFsm;
            }
        }

        /// <summary>
        /// Returns the active combat instance only while a weaver time-skill cast and a native silk
        /// cast are both running and fsm is the hero's own skill FSM. In that case it enters the
        /// hero logic frame before returning. Every other case returns null without side effects.
        /// </summary>
        internal static WeaverCombat EnterNativeSkillPhysics(Fsm fsm)
        {
            var combat = activeCombat;
            if (combat == null || !combat.weaverTimeSkillCasting || !combat.nativeSilkCastRunning)
            {
                return null;
            }

            var nativeFsm = combat.NativeSkillFsm;
            if (nativeFsm == null || nativeFsm.Fsm != fsm)
            {
                return null;
            }

            combat.EnterHeroLogicFrame();
            return combat;
        }

        /// <summary>
        /// For the active combat's hero, the cached FSM is returned. Any other hero is read through
        /// reflection on every call, and a null owner gives null.
        /// </summary>
        internal static PlayMakerFSM ResolveNativeSkillFsm(HeroController owner)
        {
            var combat = activeCombat;
            if (combat != null && owner != null && combat.hero == owner)
            {
                return combat.NativeSkillFsm;
            }
            return owner == null
                ? null
                : NativeSkillFsmField.GetValue(owner) as PlayMakerFSM;
        }

        internal void BeginNativeSilkCast(ToolItem tool)
        {
            // Marks a native silk cast as running, recording the frame and a deadline six unscaled
            // seconds ahead.
            nativeSilkCastRunning = true;
            nativeSilkCastFrame = Time.frameCount;
            nativeSilkCastDeadline = Time.unscaledTime + 6f;
            var isSilkSkill = tool.name == "Silk Spear"
                || tool.name == "Silk Charge"
                || tool.name == "Silk Boss Needle"
                || tool.name == "Silk Bomb";
            // Because of the &&, the heavy finisher is consumed only for the four silk skills; any
            // other tool never calls ConsumeHeavyForQuickCast.
            nativeQuickCast = isSilkSkill &&
                moveController.ConsumeHeavyForQuickCast(normalComboClock, WeaverCrestPlugin.ComboWindow.Value);
            if (nativeQuickCast)
            {
                // A quick cast drops the pending normal attack advance and its animation holds.
                StopNormalAttackAdvance(false);
                CancelNormalNativeToolThrowAnimation();
                CancelNormalThreeBodyAnimationHold();
                RestoreNormalBodyAnimationControl();
                WeaverCrestPlugin.ModLog.LogInfo($"Converted heavy finisher to quick cast: {tool.name}");
            }
        }

        // A quick cast runs its antic and recovery states at 2.5x; every other state keeps 1x.
        private float NativeCastRate
        {
            get
            {
                if (!nativeQuickCast)
                {
                    return 1f;
                }
                var fsm = NativeSkillFsm;
                var state = fsm != null ? fsm.ActiveStateName : "";
                // Antic and Recover match anywhere in the state name, while the three other states
                // need an exact match. A missing FSM gives an empty name and therefore 1x.
                return state.Contains("Antic") || state.Contains("Recover")
                    || state == "Needle Catch" || state == "Silk Bomb Start"
                    || state == "Silk Bomb End" ? 2.5f : 1f;
            }
        }

        /// <summary>
        /// Returns true when the skill FSM's active state starts with any
        /// NativeSkillCastStatePrefixes entry. A missing FSM or an empty state name counts as not
        /// casting.
        /// </summary>
        internal bool IsNativeSkillFsmCasting()
        {
            var fsm = NativeSkillFsm;
            var state = fsm != null ? fsm.ActiveStateName : null;
            if (string.IsNullOrEmpty(state))
            {
                return false;
            }

            for (var i = 0; i < NativeSkillCastStatePrefixes.Length; i++)
            {
                if (state.StartsWith(NativeSkillCastStatePrefixes[i]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
