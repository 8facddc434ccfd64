/*
 * Draws an imported frame-by-frame body on its own SpriteRenderer in place of the hero's native
 * tk2d sprite, loading each frame as a sprite from an embedded PNG. The constructor copies the
 * native renderer's sorting settings and a clone of its material. SetFrame or SetFrameIndex then
 * picks a frame, and Maintain hides the native renderer and keeps the new one on the hero's
 * position, facing, tint and texture. Sprites and per-prefix pivot tables sit in static caches
 * shared by all instances, and PrewarmFrames can fill them early. Any load failure disposes the
 * body, which restores the native renderer's enabled state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>HK1-pixelled combat body. The native HeroController remains authoritative for
    /// movement, camera, invulnerability, and recovery; only its sprite rendering is shadowed.</summary>
    internal sealed class WeaverImportedHornetBody : IDisposable
    {
        /// <summary>
        /// A frame resource is named prefix + sequence + "_NN.png", and each prefix needs its own
        /// pivots.tsv beside its frames.
        /// </summary>
        internal const string CombatPrefix = "WeaverCrest.Assets.Imported.HK1HornetCombat.";
        internal const string CounterPrefix = "WeaverCrest.Assets.Imported.HK1HornetCounter.";
        internal const string HeartGrabPrefix = "WeaverCrest.Assets.Imported.HeartGrab.";
        internal const string JellyPopPrefix = "WeaverCrest.Assets.Imported.JellyPop.";
        internal const string AirSpinPrefix = "WeaverCrest.Assets.Effects.AirSpinBody.";
        /// <summary>
        /// World-unit width of the thrust box and extra reach past the blade tip, both used by
        /// TryGetThrustBladeBox.
        /// </summary>
        internal const float ThrustBladeWidth = 0.36f;
        internal const float ThrustBladeTipExtension = 0.25f;
        /// <summary>
        /// Keyed by prefix plus file, so one file under two prefixes gives two sprites; entries are
        /// never removed.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// One pivot table per prefix, read from its pivots.tsv on the first frame load under that
        /// prefix.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, float[]>> Pivots
            = new Dictionary<string, Dictionary<string, float[]>>();
        private readonly string prefix;
        private readonly HeroController hero;
        private readonly tk2dSprite sourceSprite;
        private readonly Renderer source;
        /// <summary>
        /// Written back to the native renderer by Dispose.
        /// </summary>
        private readonly bool sourceEnabled;
        private readonly GameObject root;
        private readonly SpriteRenderer renderer;
        private readonly Material material;
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        /// <summary>
        /// Negated into the x scale by Maintain: 1 gives scale x -1, and -1 gives +1.
        /// </summary>
        private float facing;
        private bool disposed;

        internal WeaverImportedHornetBody(HeroController owner, float direction)
            : this(owner, direction, CombatPrefix)
        {
        }

        internal WeaverImportedHornetBody(HeroController owner, float direction, string resourcePrefix)
        {
            hero = owner;
            facing = direction;
            prefix = resourcePrefix;
            sourceSprite = hero.GetComponent<tk2dSprite>();
            // Prefers the renderer beside the tk2d sprite, else any renderer on the hero; null is
            // allowed, and each later use checks for it.
            source = sourceSprite != null ? sourceSprite.GetComponent<Renderer>() :
                hero.GetComponent<Renderer>();
            sourceEnabled = source != null && source.enabled;
            root = new GameObject("Weaver HK1 Hornet Combat Body");
            renderer = root.AddComponent<SpriteRenderer>();
            if (source != null)
            {
                // Matching sorting layer and order puts the body where the native sprite drew.
                renderer.sortingLayerID = source.sortingLayerID;
                renderer.sortingOrder = source.sortingOrder;
                // A clone, so Maintain can change its texture without touching the native shared
                // material; Dispose destroys it.
                if (source.sharedMaterial != null) { material = new Material(source.sharedMaterial); renderer.sharedMaterial = material; }
            }
        }

        internal bool IsLive
        {
            // False until a frame has loaded, and after Dispose.
            get { return !disposed && renderer != null && renderer.sprite != null; }
        }

        internal void SetFrame(string sequence, int count, float progress, bool loop, float angle)
        {
            if (disposed) return;
            try
            {
                // count must be positive. With count 8: looping progress 1.3 gives floor(10.4) % 8
                // = 2; non-looping clamps to 1, giving min(7, 8) = 7.
                int index = loop ? Mathf.FloorToInt(progress * count) % count :
                    Mathf.Min(count - 1, Mathf.FloorToInt(Mathf.Clamp01(progress) * count));
                // A missing pivot row, missing resource or bad PNG throws here, and the catch
                // disposes the body.
                renderer.sprite = LoadFrame(prefix, sequence + "_" + index.ToString("00") + ".png");
                root.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                Maintain();
            }
            catch (Exception error)
            {
                // Failure is permanent: Dispose restores the native renderer, and every later call
                // returns at once.
                WeaverCrestPlugin.ModLog.LogError("HK1 combat body unavailable; retaining native body and attack: " + error);
                Dispose();
            }
        }

        internal void SetFrameIndex(string sequence, int index, float angle)
        {
            if (disposed) return;
            try
            {
                // Negative indices clamp to 0, so -3 loads _00.png.
                renderer.sprite = LoadFrame(prefix, sequence + "_" + Mathf.Max(0, index).ToString("00") + ".png");
                root.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                Maintain();
            }
            catch (Exception error)
            {
                WeaverCrestPlugin.ModLog.LogError("HK1 imported body unavailable; retaining native body: " + error);
                Dispose();
            }
        }

        /// <summary>
        /// Takes effect on the next Maintain.
        /// </summary>
        internal void SetFacing(float direction) { facing = direction; }

        internal bool TryGetThrustBladeBox(out Vector2 centre, out Vector2 size)
        {
            centre = Vector2.zero;
            size = Vector2.zero;
            // No box before the first frame or after Dispose.
            if (disposed || root == null || renderer.sprite == null) return false;
            // Updates the pose first so the sampled points match it.
            Maintain();
            // Fixed endpoints in body-local space; the -facing x scale mirrors them to the facing
            // side.
            Vector2 tip = (Vector2)root.transform.TransformPoint(new Vector3(-2.3f, -0.32f));
            Vector2 pommel = (Vector2)root.transform.TransformPoint(new Vector3(-0.5f, -0.22f));
            Vector2 towardTip = tip - pommel;
            // The guard skips a zero-length blade. At unit scale the points are about 1.803 apart,
            // so the extended length is about 2.053.
            if (towardTip.sqrMagnitude > 0.0001f) tip += towardTip.normalized * ThrustBladeTipExtension;
            centre = (tip + pommel) * 0.5f;
            // size.x is the fixed width and size.y the blade length; the blade's angle is not
            // returned.
            size = new Vector2(ThrustBladeWidth, Vector2.Distance(tip, pommel));
            return true;
        }

        internal void Maintain()
        {
            // Before the first frame the native renderer stays visible.
            if (disposed || hero == null || root == null || renderer.sprite == null) return;
            root.transform.position = hero.transform.position;
            root.transform.localScale = new Vector3(-facing, 1f, 1f);
            renderer.color = sourceSprite != null ? sourceSprite.color : Color.white;
            // Hidden on every call, so it stays hidden even if it is enabled again between calls;
            // its property block is read so its per-renderer values carry over.
            if (source != null) { source.enabled = false; source.GetPropertyBlock(properties); }
            if (material != null && material.HasProperty("_MainTex"))
            {
                // Also written into the block, because a block value overrides the material, and a
                // texture copied from the native block would otherwise win.
                material.SetTexture("_MainTex", renderer.sprite.texture);
                properties.SetTexture("_MainTex", renderer.sprite.texture);
            }
            renderer.SetPropertyBlock(properties);
        }

        internal static Sprite LoadSprite(string prefix, string sequence, int index)
        {
            // Same naming as SetFrameIndex: sequence "Slash" at index 3 loads Slash_03.png from
            // the shared cache.
            return LoadFrame(prefix, sequence + "_" + Mathf.Max(0, index).ToString("00") + ".png");
        }

        internal static System.Collections.IEnumerator PrewarmFrames(string resourcePrefix)
        {
            // Scans the assembly's resource names and decodes each PNG under the prefix;
            // pivots.tsv is skipped.
            string[] names = typeof(WeaverCombat).Assembly.GetManifestResourceNames();
            int decoded = 0;
            for (int index = 0; index < names.Length; index++)
            {
                string name = names[index];
                if (!name.StartsWith(resourcePrefix, StringComparison.Ordinal) ||
                    !name.EndsWith(".png", StringComparison.Ordinal)) continue;
                LoadFrame(resourcePrefix, name.Substring(resourcePrefix.Length));
                // Yields after every fourth file, spreading decoding over frames; cached files
                // count toward the four.
                if (++decoded % 4 == 0) yield return null;
            }
            yield break;
        }

        private static Sprite LoadFrame(string prefix, string file)
        {
            Sprite sprite;
            if (Cache.TryGetValue(prefix + file, out sprite)) return sprite;
            Assembly assembly = typeof(WeaverCombat).Assembly;
            Dictionary<string, float[]> framePivots;
            if (!Pivots.TryGetValue(prefix, out framePivots))
            {
                // Read throws before the Add on a missing or invalid table, so that prefix is
                // tried again on the next load.
                framePivots = WeaverImportedHornetFrameMetadata.Read(assembly.GetManifestResourceStream(prefix + "pivots.tsv"));
                Pivots.Add(prefix, framePivots);
            }
            float[] pivot;
            // A PNG with no pivot row cannot load.
            if (!framePivots.TryGetValue(file, out pivot)) throw new InvalidDataException("Missing HK1 frame pivot: " + file);
            // Normalized 0 to 1, the range Read enforces and the range Sprite.Create takes.
            Vector2 frameCenter = new Vector2(pivot[0], pivot[1]);
            using (Stream stream = assembly.GetManifestResourceStream(prefix + file))
            {
                if (stream == null) throw new InvalidDataException("Missing HK1 frame: " + file);
                byte[] data;
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    data = copy.ToArray();
                }
                // LoadImage resizes this 2x2 texture to the PNG's size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(data)) throw new InvalidDataException("Invalid HK1 frame: " + file);
                // Sprite.Create below uses 64 pixels per unit, so a 128-pixel-wide frame spans 2
                // world units.
                texture.filterMode = FilterMode.Bilinear;
                // Clamping keeps the transparent border from bleeding back onto the artwork edges.
                texture.wrapMode = TextureWrapMode.Clamp;
                // Anchor the sprite at the frame's explicit pivot.
                sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                    frameCenter, 64f, 0, SpriteMeshType.FullRect);
                Cache.Add(prefix + file, sprite);
                return sprite;
            }
        }

        public void Dispose()
        {
            // Safe to call repeatedly; only the first call acts.
            if (disposed) return;
            disposed = true;
            if (source != null) source.enabled = sourceEnabled;
            // Cached sprites and their textures outlive the body for reuse.
            if (root != null) UnityEngine.Object.Destroy(root);
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }

    /// <summary>Validated pivot metadata for the imported frame artwork.</summary>
    internal static class WeaverImportedHornetFrameMetadata
    {
        /// <summary>
        /// Rows are name, x and y separated by tabs, parsed in invariant culture, such as
        /// Slash_00.png, 0.5, 0.25. Blank lines are skipped. A bad row, a name not ending in .png,
        /// a non-finite or out-of-range value, a repeated name or an empty table rejects the whole
        /// resource.
        /// </summary>
        internal static Dictionary<string, float[]> Read(Stream stream)
        {
            if (stream == null) throw new InvalidDataException("Missing HK1 frame pivots resource.");
            var result = new Dictionary<string, float[]>(StringComparer.Ordinal);
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var fields = line.Split('\t');
                    float x, y;
                    if (fields.Length != 3 || !fields[0].EndsWith(".png", StringComparison.Ordinal) ||
                        !float.TryParse(fields[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x) ||
                        !float.TryParse(fields[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y) ||
                        float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y) || x < 0f || x > 1f || y < 0f || y > 1f || result.ContainsKey(fields[0]))
                        throw new InvalidDataException("Invalid HK1 frame pivot row: " + line);
                    result.Add(fields[0], new[] { x, y });
                }
            }
            if (result.Count == 0) throw new InvalidDataException("Empty HK1 frame pivots resource.");
            return result;
        }
    }
}
