using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// Custom claw arcs of the normal combo. Each tuned move ("normal_1" to "normal_3") shows its
    /// arc sprite on a child of the NailSlash, placed by the move's tuning, and the stock slash
    /// renderer is hidden while the arc shows. A move without tuning keeps the stock slash.
    /// </summary>
    internal static class WeaverSlashSkin
    {
        private const string ArtPrefix = "WeaverCrest.Assets.Slashes.";
        private const float PixelsPerUnit = 64f;

        private sealed class MoveTuning
        {
            internal Vector2 Offset;
            internal Vector2 Scale;
            internal Quaternion Rotation;
        }

        private static readonly Dictionary<string, MoveTuning> Tunings = new Dictionary<string, MoveTuning>();
        private static readonly Dictionary<string, Sprite> Arts = new Dictionary<string, Sprite>();
        private static readonly Dictionary<NailSlash, SpriteRenderer> Arcs = new Dictionary<NailSlash, SpriteRenderer>();
        /// <summary>
        /// Slashes whose arc was applied by the start now running. MaintainStockHidden takes the
        /// entry, so an arc left from an earlier start is recognised and removed.
        /// </summary>
        private static readonly HashSet<NailSlash> AppliedThisStart = new HashSet<NailSlash>();

        /// <summary>Turns the custom arcs on or off; TransformHitboxPath does not read it.</summary>
        internal static bool Enabled { get; set; } = true;

        internal static void SetRuntimeTuning(
            string moveId,
            float offsetX,
            float offsetY,
            float overallScale,
            float horizontalScale,
            float verticalScale,
            float rotationDegrees,
            bool flipHorizontal)
        {
            // The flip mirrors the source art before the stretch and rotation, so it is the sign
            // of the x scale. The stretch values multiply the overall scale.
            Tunings[moveId] = new MoveTuning
            {
                Offset = new Vector2(offsetX, offsetY),
                Scale = new Vector2((flipHorizontal ? -1f : 1f) * overallScale * horizontalScale, overallScale * verticalScale),
                Rotation = Quaternion.Euler(0f, 0f, rotationDegrees)
            };
        }

        internal static void Apply(NailSlash slash, string moveId)
        {
            MoveTuning tuning;
            if (!Enabled || slash == null || moveId == null || !Tunings.TryGetValue(moveId, out tuning)) return;
            SpriteRenderer arc = Prewarm(slash, moveId);
            // Unity's order on the child is the one TransformHitboxPath follows: scale (with the
            // flip), then rotation, then offset.
            arc.transform.localPosition = tuning.Offset;
            arc.transform.localRotation = tuning.Rotation;
            arc.transform.localScale = new Vector3(tuning.Scale.x, tuning.Scale.y, 1f);
            Renderer stock = slash.GetComponent<Renderer>();
            WeaverCombat.ApplyHeroEffectSorting(arc, stock, 1);
            arc.gameObject.SetActive(true);
            if (stock != null) stock.enabled = false;
            AppliedThisStart.Add(slash);
        }

        /// <summary>
        /// Loads the move's arc and builds the slash's child ahead of the first swing; the child
        /// stays inactive until Apply.
        /// </summary>
        internal static SpriteRenderer Prewarm(NailSlash slash, string moveId)
        {
            if (slash == null || moveId == null) return null;
            SpriteRenderer arc;
            if (!Arcs.TryGetValue(slash, out arc) || arc == null)
            {
                var holder = new GameObject("Weaver Slash Skin");
                holder.layer = slash.gameObject.layer;
                holder.transform.SetParent(slash.transform, false);
                holder.SetActive(false);
                arc = holder.AddComponent<SpriteRenderer>();
                Arcs[slash] = arc;
            }
            arc.sprite = LoadArt(moveId);
            return arc;
        }

        /// <summary>
        /// Runs after the native start has shown its own sprite. The start that applied the arc
        /// hides the stock sprite again; any other start gives the stock slash back.
        /// </summary>
        internal static void MaintainStockHidden(NailSlash slash)
        {
            if (!AppliedThisStart.Remove(slash))
            {
                Restore(slash);
                return;
            }
            Renderer stock = slash.GetComponent<Renderer>();
            if (stock != null) stock.enabled = false;
        }

        internal static void Restore(NailSlash slash)
        {
            SpriteRenderer arc;
            if (slash == null || !Arcs.TryGetValue(slash, out arc) || arc == null || !arc.gameObject.activeSelf) return;
            arc.gameObject.SetActive(false);
            Renderer stock = slash.GetComponent<Renderer>();
            if (stock != null) stock.enabled = true;
        }

        internal static void RestoreAll()
        {
            // Every slash gets its stock sprite back and loses its child, so a later hero starts
            // from nothing.
            foreach (KeyValuePair<NailSlash, SpriteRenderer> entry in Arcs)
            {
                Restore(entry.Key);
                if (entry.Value != null) UnityEngine.Object.Destroy(entry.Value.gameObject);
            }
            Arcs.Clear();
            AppliedThisStart.Clear();
        }

        /// <summary>
        /// Maps a path drawn on the move's arc into NailSlash space with the move's tuning, so the
        /// hitbox follows the arc. Moves without tuning keep their points.
        /// </summary>
        internal static Vector2[] TransformHitboxPath(string moveId, Vector2[] points)
        {
            MoveTuning tuning;
            if (points == null || moveId == null || !Tunings.TryGetValue(moveId, out tuning)) return points;
            var transformed = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 scaled = new Vector3(points[i].x * tuning.Scale.x, points[i].y * tuning.Scale.y, 0f);
                transformed[i] = tuning.Offset + (Vector2)(tuning.Rotation * scaled);
            }
            return transformed;
        }

        private static Sprite LoadArt(string moveId)
        {
            Sprite art;
            if (Arts.TryGetValue(moveId, out art) && art != null) return art;
            // A clear texture is the blank arc kept when the move's art is not packaged; LoadImage
            // resizes it to the decoded image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.SetPixels32(new Color32[4]);
            texture.Apply();
            using (Stream stream = typeof(WeaverSlashSkin).Assembly.GetManifestResourceStream(ArtPrefix + moveId + ".png"))
            using (var bytes = new MemoryStream())
            {
                if (stream != null)
                {
                    stream.CopyTo(bytes);
                    ImageConversion.LoadImage(texture, bytes.ToArray(), false);
                }
            }
            texture.name = "Weaver Slash Skin " + moveId;
            texture.wrapMode = TextureWrapMode.Clamp;
            art = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), PixelsPerUnit, 0u, SpriteMeshType.FullRect);
            art.name = texture.name;
            Arts[moveId] = art;
            return art;
        }
    }
}
