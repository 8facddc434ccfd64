/*
 * Turns a web shot into a one-off damage pulse against a given list of enemies. Configure hides
 * the renderers at once and starts a coroutine that deals the damage one frame later. The collider
 * and renderer arrays arrive with their saved enabled states, which Restore writes back exactly
 * once, when the component is disabled or destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed class WeaverSacredHeartWebShotSuppression : MonoBehaviour
    {
        private DamageEnemies damager;
        private List<HealthManager> targets;
        private Collider2D[] colliders;
        private bool[] colliderStates;
        private Renderer[] renderers;
        private bool[] rendererStates;
        private bool configured;

        internal void Configure(DamageEnemies sourceDamager, List<HealthManager> sourceTargets,
            Collider2D[] sourceColliders, bool[] sourceColliderStates,
            Renderer[] sourceRenderers, bool[] sourceRendererStates)
        {
            damager = sourceDamager;
            targets = sourceTargets;
            colliders = sourceColliders;
            colliderStates = sourceColliderStates;
            renderers = sourceRenderers;
            rendererStates = sourceRendererStates;
            configured = true;

            // Only the renderers are switched off here; the colliders keep whatever state the
            // caller left them in until Restore.
            for (int i = 0; renderers != null && i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = false;
                }
            }

            StartCoroutine(ApplyDamageNextFrame());
        }

        private void OnDisable()
        {
            Restore();
        }

        private void OnDestroy()
        {
            Restore();
        }

        private void Restore()
        {
            if (!configured) return;
            configured = false;
            // Each loop stops at the shorter of an array and its state array, so mismatched
            // lengths are tolerated.
            for (int i = 0; colliders != null && colliderStates != null && i < colliders.Length && i < colliderStates.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = colliderStates[i];
                }
            }
            for (int i = 0; renderers != null && rendererStates != null && i < renderers.Length && i < rendererStates.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = rendererStates[i];
                }
            }
        }

        private IEnumerator ApplyDamageNextFrame()
        {
            yield return null;

            // configured is false if Restore has already run, which cancels the damage.
            if (!configured || damager == null || targets == null) yield break;

            // Clearing and restarting the damager lets it hit targets it has already struck or was
            // prevented from damaging.
            damager.ClearLists();
            damager.ClearPreventDamage();
            damager.StartDamage();
            for (int i = 0; i < targets.Count; i++)
            {
                HealthManager target = targets[i];
                if (!WeaverSacredHeart.IsValidTarget(target)) continue;
                // When damaging the enemy's own object returns false, the object of its first
                // child collider is tried instead.
                if (damager.DoDamage(target.gameObject, true)) continue;

                Collider2D childCollider = target.GetComponentInChildren<Collider2D>();
                if (childCollider != null)
                {
                    damager.DoDamage(childCollider.gameObject, true);
                }
            }
        }
    }
}
