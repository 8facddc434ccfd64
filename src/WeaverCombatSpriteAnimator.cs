/*
 * Plays short sprite-frame effects and adds a dark inner arc to native nail slashes.
 * WeaverCounterThrustSlashPlayer steps through its Frames over Duration seconds of unscaled time
 * and then destroys its own GameObject. WeaverNativeUpSlashVisual copies a slash's current tk2d
 * clip onto a smaller, black child object that plays in step with it. It tracks each child in a
 * dictionary keyed by slash, so it can remove one child or all of them, and a repeated Apply
 * replaces the child instead of stacking another.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

namespace WeaverCrestMod
{
    internal sealed class WeaverCounterThrustSlashPlayer : MonoBehaviour
    {
        internal Sprite[] Frames;
        internal float Duration = 0.29f;
        private SpriteRenderer spriteRenderer;
        private int lastFrame = -1;
        private float elapsed;

        private void Awake() => spriteRenderer = GetComponent<SpriteRenderer>();

        private void Update()
        {
            // A player with no renderer or no frames removes itself rather than lingering as an
            // empty object.
            if (spriteRenderer == null || Frames == null || Frames.Length == 0)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            // Unscaled time keeps the effect length fixed when the game's time scale is slowed or
            // paused.
            elapsed += Time.unscaledDeltaTime;
            float progress = Duration > 0f ? Mathf.Clamp01(elapsed / Duration) : 1f;
            // With 6 frames and elapsed 0.15 of 0.29, progress is about 0.517 and 0.517*6 floors
            // to frame 3. The clamp maps progress 1 to index 5, and a zero Duration jumps straight
            // to the last frame.
            int frame = Mathf.Clamp(Mathf.FloorToInt(progress * Frames.Length), 0, Frames.Length - 1);
            // The sprite is reassigned only when the frame index changes.
            if (frame != lastFrame)
            {
                spriteRenderer.sprite = Frames[frame];
                lastFrame = frame;
            }

            if (elapsed >= Duration)
                UnityEngine.Object.Destroy(gameObject);
        }
    }

    internal static class WeaverNativeUpSlashVisual
    {
        private const float InnerScale = 0.82f;
        /// <summary>
        /// Maps each slash to the inner-arc child created for it.
        /// </summary>
        private static readonly Dictionary<NailSlash, GameObject> Active =
            new Dictionary<NailSlash, GameObject>();
        /// <summary>
        /// Makes the warning below appear once per session instead of on every slash.
        /// </summary>
        private static bool warnedMissingNativeClip;

        internal static void Apply(NailSlash slash)
        {
            if (slash == null) return;
            // Clears any earlier child of this slash first, so repeated calls replace it instead
            // of stacking another.
            Remove(slash);
            var root = slash.GetComponent<tk2dSpriteAnimator>();
            var rootSprite = slash.GetComponent<tk2dSprite>();
            tk2dSpriteAnimationClip clip = root != null
                ? root.CurrentClip
                : null;
            // Falls back to the clip named by the slash when the animator has no current clip.
            if (clip == null && root != null)
                clip = root.GetClipByName(slash.animName);
            if (root == null || rootSprite == null || clip == null
                || clip.frames == null || clip.frames.Length == 0)
            {
                if (!warnedMissingNativeClip)
                {
                    warnedMissingNativeClip = true;
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Up slash visual: the active native UpSlash clip could not " +
                        "be copied; leaving the stock arc unchanged.");
                }
                return;
            }

            var inner = new GameObject("Weaver Native Up Slash Inner Arc");
            inner.layer = slash.gameObject.layer;
            inner.transform.SetParent(slash.transform, false);
            // Places the arc slightly lower and slightly forward on z from the slash origin.
            inner.transform.localPosition = new Vector3(0f, -0.04f, -0.001f);
            inner.transform.localRotation = Quaternion.identity;
            inner.transform.localScale = Vector3.one * InnerScale;

            var sprite = inner.AddComponent<tk2dSprite>();
            var animator = inner.AddComponent<tk2dSpriteAnimator>();
            animator.Library = root.Library;
            animator.playAutomatically = false;
            // Shows the clip's first frame at once, since playAutomatically is off.
            sprite.SetSprite(clip.frames[0].spriteCollection, clip.frames[0].spriteId);
            sprite.color = Color.black;

            var rootRenderer = slash.GetComponent<Renderer>();
            var innerRenderer = inner.GetComponent<Renderer>();
            if (rootRenderer != null && innerRenderer != null)
            {
                WeaverCombat.ApplyHeroEffectSorting(innerRenderer, rootRenderer, 1);
                if (rootRenderer.sharedMaterial != null)
                    innerRenderer.sharedMaterial = rootRenderer.sharedMaterial;
            }

            animator.Play(clip);
            // Copies the root's playback rate after Play so both arcs advance together.
            animator.ClipFps = root.ClipFps;
            Active[slash] = inner;
        }

        internal static void Restore(NailSlash slash) => Remove(slash);

        internal static void RestoreAll()
        {
            var slashes = new NailSlash[Active.Count];
            // Copies the keys first, because Remove edits the dictionary and enumerating it
            // directly would throw.
            Active.Keys.CopyTo(slashes, 0);
            for (int i = 0; i < slashes.Length; i++) Remove(slashes[i]);
        }

        private static void Remove(NailSlash slash)
        {
            if (slash == null || !Active.TryGetValue(slash, out var inner))
                return;
            // The child may already be gone, for example when Unity destroyed it with its parent,
            // yet the entry is still dropped.
            if (inner != null) UnityEngine.Object.Destroy(inner);
            Active.Remove(slash);
        }
    }
}
