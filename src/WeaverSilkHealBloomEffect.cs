/*
 * Creates a short-lived burst of procedural sprites that drifts toward the hero and destroys
 * itself. Spawn makes a host object, and Initialise builds six layered renderers and 24 sparks,
 * each sorted relative to the hero's renderer. Update drives scale, colour alpha and spark motion
 * from unscaled elapsed time, then destroys the host after 0.85 seconds. Three textures are drawn
 * once into static sprites shared by all instances. PrewarmAssets lets them be built before the
 * first spawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    /// <summary>
    /// Bright, expanding bloom burst that follows the hero.
    /// </summary>
    internal sealed class WeaverSilkHealBloomEffect : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled seconds. Every layer's progress is derived from this or from its
        /// own shorter timeline.
        /// </summary>
        private const float Duration = 0.85f;
        /// <summary>
        /// Static and shared by every instance. EnsureSprites creates them only when one is
        /// missing.
        /// </summary>
        private static Sprite bloomDiscSprite;
        private static Sprite bloomRingSprite;
        private static Sprite flareRaySprite;
        private Transform targetHero;
        private float startTime;
        private SpriteRenderer outerRing;
        private SpriteRenderer outerWave;
        private SpriteRenderer innerGlow;
        private SpriteRenderer flashCore;
        private SpriteRenderer flareH;
        private SpriteRenderer flareV;
        /// <summary>
        /// Parallel lists: the spark at index i moves by the velocity at index i.
        /// </summary>
        private List<Transform> sparkNodes;
        private List<Vector2> sparkVelocities;

        internal static void Spawn(Vector3 origin, HeroController hero)
        {
            // A null hero creates nothing.
            if (hero == null) return;
            var go = new GameObject("Weaver Silk Heal Bloom");
            go.transform.position = origin;
            var effect = go.AddComponent<WeaverSilkHealBloomEffect>();
            effect.Initialise(hero);
        }

        /// <summary>
        /// Order offsets above the hero's sorting stack the layers: flash 16, flares 15, sparks 14,
        /// inner glow 12, ring 11, wave 10.
        /// </summary>
        private void Initialise(HeroController hero)
        {
            targetHero = hero.transform;
            startTime = Time.unscaledTime;
            EnsureSprites();

            // Inner bright core glow
            var innerGo = new GameObject("InnerGlow");
            innerGo.transform.SetParent(transform, false);
            innerGlow = innerGo.AddComponent<SpriteRenderer>();
            innerGlow.sprite = bloomDiscSprite;
            innerGlow.color = new Color(0.94f, 0.98f, 1.00f, 0.98f);
            CopyHeroSorting(innerGlow, hero, 12);
            innerGo.transform.localScale = Vector3.one * 2.0f;

            // Primary outer bloom ring
            var ringGo = new GameObject("OuterRing");
            ringGo.transform.SetParent(transform, false);
            outerRing = ringGo.AddComponent<SpriteRenderer>();
            outerRing.sprite = bloomRingSprite;
            outerRing.color = new Color(0.88f, 0.97f, 1.00f, 1.0f);
            CopyHeroSorting(outerRing, hero, 11);
            ringGo.transform.localScale = Vector3.one * 0.6f;

            // Trailing wave ring
            var waveGo = new GameObject("OuterWave");
            waveGo.transform.SetParent(transform, false);
            outerWave = waveGo.AddComponent<SpriteRenderer>();
            outerWave.sprite = bloomRingSprite;
            outerWave.color = new Color(0.78f, 0.94f, 1.00f, 0.85f);
            CopyHeroSorting(outerWave, hero, 10);
            waveGo.transform.localScale = Vector3.one * 0.3f;

            // Intense short-lived central white flash
            var flashGo = new GameObject("FlashCore");
            flashGo.transform.SetParent(transform, false);
            flashCore = flashGo.AddComponent<SpriteRenderer>();
            flashCore.sprite = bloomDiscSprite;
            flashCore.color = new Color(1f, 1f, 1f, 1.0f);
            CopyHeroSorting(flashCore, hero, 16);
            flashGo.transform.localScale = Vector3.one * 1.0f;

            // Cross star flares
            var flareHGo = new GameObject("FlareH");
            flareHGo.transform.SetParent(transform, false);
            flareH = flareHGo.AddComponent<SpriteRenderer>();
            flareH.sprite = flareRaySprite;
            flareH.color = new Color(1f, 1f, 1f, 1.0f);
            CopyHeroSorting(flareH, hero, 15);
            flareHGo.transform.localScale = new Vector3(4.0f, 0.6f, 1.0f);

            var flareVGo = new GameObject("FlareV");
            flareVGo.transform.SetParent(transform, false);
            flareV = flareVGo.AddComponent<SpriteRenderer>();
            flareV.sprite = flareRaySprite;
            flareV.color = new Color(1f, 1f, 1f, 1.0f);
            CopyHeroSorting(flareV, hero, 15);
            flareVGo.transform.localScale = new Vector3(0.6f, 4.0f, 1.0f);

            // 24 outward shards radiating and bending upward
            sparkNodes = new List<Transform>();
            sparkVelocities = new List<Vector2>();
            const int sparkCountConst = 24;
            for (int i = 0; i < sparkCountConst; i++)
            {
                var sparkGo = new GameObject("Spark_" + i);
                sparkGo.transform.SetParent(transform, false);
                var spark = sparkGo.AddComponent<SpriteRenderer>();
                spark.sprite = bloomDiscSprite;
                spark.color = new Color(0.92f, 0.98f, 1.00f, 0.95f);
                CopyHeroSorting(spark, hero, 14);
                // Spark scale is random between 0.2 and 0.45.
                sparkGo.transform.localScale = Vector3.one * (0.2f + (Random.value * 0.25f));

                // Sparks are spaced evenly around the circle with ±0.2 rad of jitter. For example,
                // i = 6 gives about π/2.
                float baseAngle = (i / (float)sparkCountConst) * Mathf.PI * 2.0f +
                                  Random.Range(-0.2f, 0.2f);
                float speed = Random.Range(3.5f, 8.5f);
                // X is stretched by 1.1, Y is squashed by 0.8, and 4.5 is added upward. For
                // example, angle π/2 at speed 5 gives (0, 8.5), while angle 0 at speed 5 gives
                // (5.5, 4.5).
                sparkVelocities.Add(new Vector2(
                    Mathf.Cos(baseAngle) * speed * 1.1f,
                    Mathf.Sin(baseAngle) * speed * 0.8f + 4.5f));

                sparkNodes.Add(sparkGo.transform);
            }
        }

        private void Update()
        {
            // Unscaled time keeps the effect running at full speed during slow motion.
            float elapsed = Time.unscaledTime - startTime;
            if (elapsed >= Duration)
            {
                Destroy(gameObject);
                return;
            }

            // Goes from 0 to just under 1, because elapsed at or past Duration destroys the object
            // above.
            float progress = elapsed / Duration;

            // Stick to hero position gently
            if (targetHero != null)
            {
                // Exponential follow: at 60 fps the factor is about 0.1, so roughly 10% of the gap
                // closes each frame and the burst trails the hero.
                transform.position = Vector3.Lerp(
                    transform.position, targetHero.position, Time.unscaledDeltaTime * 6.0f);
            }

            // ── Primary Outer Ring update ──
            if (outerRing != null)
            {
                // The square root front-loads growth. At progress 0.25, sqrt gives 0.5 and the
                // scale is 5.05. Alpha falls off with the square of the remaining progress.
                float scale = Mathf.Lerp(0.6f, 9.5f, Mathf.Sqrt(progress));
                outerRing.transform.localScale = new Vector3(scale, scale, 1f);

                float alpha = (1f - progress) * (1f - progress) * 0.95f;
                outerRing.color = new Color(0.88f, 0.97f, 1.00f, alpha);
            }

            // ── Trailing Outer Shock Wave update ──
            if (outerWave != null)
            {
                // The wave's progress runs 15% faster and reaches 1 at about progress 0.87, so it
                // has fully faded before the host is destroyed.
                float progWave = Mathf.Clamp01(progress * 1.15f);
                float scale = Mathf.Lerp(0.3f, 14.0f, Mathf.Sqrt(progWave));
                outerWave.transform.localScale = new Vector3(scale, scale, 1f);

                float alpha = (1f - progWave) * (1f - progWave) * 0.75f;
                outerWave.color = new Color(0.78f, 0.94f, 1.00f, alpha);
            }

            // ── Inner core glow pulse ──
            if (innerGlow != null)
            {
                // Sine easing grows from 2.0 toward 6.5 while alpha fades in a straight line.
                float scale = Mathf.Lerp(2.0f, 6.5f, Mathf.Sin(progress * Mathf.PI * 0.5f));
                innerGlow.transform.localScale = new Vector3(scale, scale, 1f);
                float alpha = (1f - progress) * 0.9f;
                innerGlow.color = new Color(0.94f, 0.98f, 1.00f, alpha);
            }

            // ── Crisp central flash emission ──
            if (flashCore != null)
            {
                // The flash runs on its own 0.28-second timeline and stays clamped at 1, which is
                // invisible, afterwards.
                var progFlash = Mathf.Clamp01(elapsed / 0.28f);
                float scale = Mathf.Lerp(1.0f, 3.8f, progFlash);
                flashCore.transform.localScale = new Vector3(scale, scale, 1f);
                float alpha = (1f - progFlash) * (1f - progFlash);
                flashCore.color = new Color(1f, 1f, 1f, alpha);
            }

            // ── Star flares ──
            const float flareDuration = 0.35f;
            // Both flares share a 0.35-second timeline, growing longer (4 to 11) and thinner (0.6
            // to 0.08) as they fade.
            var progFlare = Mathf.Clamp01(elapsed / flareDuration);
            var flareAlpha = (1f - progFlare) * 0.95f;
            if (flareH != null)
            {
                float fw = Mathf.Lerp(4.0f, 11.0f, progFlare);
                float fh = Mathf.Lerp(0.6f, 0.08f, progFlare);
                flareH.transform.localScale = new Vector3(fw, fh, 1f);
                flareH.color = new Color(1f, 1f, 1f, flareAlpha);
            }
            if (flareV != null)
            {
                float fw = Mathf.Lerp(0.6f, 0.08f, progFlare);
                float fh = Mathf.Lerp(4.0f, 11.0f, progFlare);
                flareV.transform.localScale = new Vector3(fw, fh, 1f);
                flareV.color = new Color(1f, 1f, 1f, flareAlpha);
            }

            // ── Outward radiating sparks bending upward ──
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < sparkNodes.Count; i++)
            {
                var node = sparkNodes[i];
                if (node == null) continue;

                var vel = sparkVelocities[i];
                // Sparks move in local space, so they also follow the host's drift toward the
                // hero.
                node.localPosition += (Vector3)vel * dt;

                // Ease spark velocity toward an upward drift
                sparkVelocities[i] = Vector2.Lerp(vel, Vector2.up * 3.0f, dt * 3.5f);

                var sparkRenderer = node.GetComponent<SpriteRenderer>();
                if (sparkRenderer != null)
                {
                    // Every spark uses the same fade as the overall progress.
                    float alpha = (1f - progress) * 0.92f;
                    sparkRenderer.color = new Color(0.92f, 0.98f, 1.00f, alpha);
                }
            }
        }

        /// <summary>
        /// Sorting layer and order are passed to WeaverCombat, using the hero renderer it resolves.
        /// </summary>
        private static void CopyHeroSorting(Renderer renderer, HeroController hero, int orderOffset)
        {
            if (renderer == null || hero == null) return;
            Renderer heroRenderer = WeaverCombat.ResolveHeroRenderer(hero);
            WeaverCombat.ApplyHeroEffectSorting(renderer, heroRenderer, orderOffset);
        }

        internal static void PrewarmAssets()
        {
            EnsureSprites();
        }

        /// <summary>
        /// Rebuilds all three sprites if any one is missing.
        /// </summary>
        private static void EnsureSprites()
        {
            if (bloomDiscSprite != null && bloomRingSprite != null && flareRaySprite != null)
                return;

            // White glow disc with smooth radial gradient
            var discTex = new Texture2D(128, 128, TextureFormat.ARGB32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
            };
            // A centre of 63.5 makes distances symmetric across pixels 0–127. The distance is
            // normalised so it is 1 at the midpoint of an edge and goes above 1 in the corners,
            // where alpha clamps to 0.
            float center = 63.5f;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dist = Mathf.Sqrt((x - center)*(x - center) + (y - center)*(y - center)) / center;
                    float alpha = Mathf.Clamp01(1f - dist);
                    // The falloff is sharper than quadratic. For example, distance 0.5 gives a =
                    // 0.5, so 0.25 × 0.8 = 0.2.
                    alpha = alpha * alpha * (0.6f + 0.4f * alpha);
                    discTex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            discTex.Apply();
            // Pivot is centred and 100 pixels make one unit, so a 128-pixel sprite spans 1.28
            // units at scale 1.
            bloomDiscSprite = Sprite.Create(discTex,
                new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            bloomDiscSprite.hideFlags = HideFlags.HideAndDontSave;

            // White arc ring mask
            var ringTex = new Texture2D(128, 128, TextureFormat.ARGB32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
            };
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dist = Mathf.Sqrt((x - center)*(x - center) + (y - center)*(y - center)) / center;
                    // The ring peaks at radius 0.72 and fades to zero 0.26 to either side, across
                    // 0.46 to 0.98. Cubing narrows the bright band.
                    float dWidth = Mathf.Abs(dist - 0.72f);
                    float alpha = Mathf.Clamp01(1f - dWidth / 0.26f);
                    alpha = alpha * alpha * alpha;
                    ringTex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            ringTex.Apply();
            bloomRingSprite = Sprite.Create(ringTex,
                new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            bloomRingSprite.hideFlags = HideFlags.HideAndDontSave;

            // Star flare streak
            var flareTex = new Texture2D(128, 32, TextureFormat.ARGB32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
            };
            float half = 63.5f;
            float vHalf = 15.5f;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // The streak's alpha is the product of horizontal and vertical linear
                    // falloffs, squared, so it is brightest at the centre and tapers to points.
                    float dx = Mathf.Abs(x - half) / half;
                    float dy = Mathf.Abs(y - vHalf) / vHalf;
                    float alpha = Mathf.Clamp01(1.0f - dx) * Mathf.Clamp01(1.0f - dy);
                    alpha = alpha * alpha;
                    flareTex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            flareTex.Apply();
            flareRaySprite = Sprite.Create(flareTex,
                new Rect(0, 0, 128, 32), new Vector2(0.5f, 0.5f), 100f);
            flareRaySprite.hideFlags = HideFlags.HideAndDontSave;
        }
    }
}
