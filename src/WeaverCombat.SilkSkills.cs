using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        // --- Silk Waltz (Cross Slash) ---------------------------------------------------------

        private IEnumerator PlayCrossSlashRunDustWave(Vector3 impactPosition)
        {
            return CrossSlashDustWaveRoutine(impactPosition);
        }

        // The slam and its landing use the Stab and Stab Land clips; warming them here keeps the
        // first slam from loading their bundles mid-move.
        private void WarmWeaverSilkSlamClips()
        {
            EnsureCrossSlashSlamClips();
        }

        // --- Phantom Dive ---------------------------------------------------------------------

        private IEnumerator FadePhantomDiveDescentTrail(GameObject sample, tk2dSprite sprite, float startAlpha)
        {
            return new DescentTrailFadeRoutine(0) { owner = this, sample = sample, sprite = sprite, startAlpha = startAlpha };
        }

        // The dive's slam plays the same Stab clip as the Silk Waltz slam.
        private void WarmWeaverPhantomSlamClips()
        {
            EnsureCrossSlashSlamClips();
        }

        // --- Brutal Smash ---------------------------------------------------------------------

        /// <summary>
        /// Seconds a flying target is held after the smash; it is dropped 0.45 s before the end.
        /// </summary>
        private const float BrutalSmashHoldSeconds = 1.2f;

        // The smash coroutines run on unscaled time, so the impact freeze does not stretch them.
        private static WaitForSecondsRealtime Wait(float seconds)
        {
            return new WaitForSecondsRealtime(seconds);
        }

        private void LoadBrutalSmashAssets()
        {
            PrewarmBrutalSmashAimMarker();
        }

        // --- Silk stream ----------------------------------------------------------------------

        /// <summary>
        /// The stream's timetable is written in milliseconds.
        /// </summary>
        private const float SilkStreamTick = 1000f;
        /// <summary>
        /// After the loops stop, the jet stays drawn as long as the longest particle (0.4 s) lives.
        /// </summary>
        private const float SilkTextColorEnduranceSeconds = 0.4f;
        private const float SilkStreamAudioCleanupSeconds = 0.5f;

        /// <summary>
        /// Fires the jet: it holds, then fades out between 0.25 and 0.75 s while shrinking to 75%,
        /// and is hidden. Unscaled time keeps it moving under the final cast's timeScale 0.
        /// </summary>
        private void SpawnPhantomSilkJet(SpriteRenderer jet)
        {
            if (jet == null)
            {
                return;
            }

            StartCoroutine(FadeJet());

            IEnumerator FadeJet()
            {
                Vector3 fullScale = jet.transform.localScale;
                float elapsed = 0f;
                while (elapsed < 0.75f && jet != null)
                {
                    elapsed += Time.unscaledDeltaTime;
                    float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - 0.25f) / 0.5f));
                    float size = Mathf.Lerp(0.75f, 1f, fade);
                    jet.transform.localScale = new Vector3(fullScale.x * size, fullScale.y * size, fullScale.z);
                    Color colour = jet.color;
                    colour.a = fade;
                    jet.color = colour;
                    yield return null;
                }
                if (jet != null)
                {
                    jet.enabled = false;
                }
            }
        }

        // Emission stops but live particles keep running, so the silk dies out on its own. A null
        // list means the loops were already stopped.
        private static void StopSilkStreamLoops(List<ParticleSystem> loops)
        {
            if (loops == null)
            {
                return;
            }

            for (int i = 0; i < loops.Count; i++)
            {
                if (loops[i] != null)
                {
                    loops[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        // The air lunge checks this cooldown; it is stamped in unscaled time when a grab starts.
        private void StartPhantomDiveCooldown()
        {
            heartGrabCooldownUntil = Time.unscaledTime + HeartGrabCooldown;
        }

        // --- Voices ---------------------------------------------------------------------------

        /// <summary>
        /// The charged slash voice is the hero's effort grunt table.
        /// </summary>
        internal void ResolveChargedSlashVoice()
        {
            if (hero == null)
            {
                return;
            }

            chargeSlashVoiceTable = hero.gruntAudioTable;
            chargeSlashVoiceResolved = true;
        }

        private void PlayChargedSlashVoice()
        {
            if (hero == null)
            {
                return;
            }

            if (!chargeSlashVoiceResolved)
            {
                ResolveChargedSlashVoice();
            }
            RandomAudioClipTable table = chargeSlashVoiceTable;
            if (table == null)
            {
                // Without the grunt table the hero's attack voice stands in; said once.
                table = hero.attackAudioTable;
                if (!chargeSlashVoiceFallbackLogged)
                {
                    chargeSlashVoiceFallbackLogged = true;
                    WeaverCrestPlugin.ModLog.LogWarning(
                        "Charged slash voice: grunt table unavailable; using the attack voice.");
                }
            }
            if (table != null)
            {
                table.SpawnAndPlayOneShot(hero.transform.position);
            }
        }

        // Each quick counter slash voices with the hero's attack voice.
        private void PlayCounterSlashVoice()
        {
            if (hero != null && hero.attackAudioTable != null)
            {
                hero.attackAudioTable.SpawnAndPlayOneShot(hero.transform.position);
            }
        }
    }
}
