/*
 * Replaces the Web Shot's "SnipeShot Trail" with short-lived visual copies laid along a chain of
 * up to six targets. TryReplaceNativeTrail builds the chain from a point ahead of the hero. It
 * records the enabled state of the trail's colliders and renderers, turns the colliders off and
 * clones the trail once per hop. It then passes the records to a
 * WeaverSacredHeartWebShotSuppression component on the trail. A static flag and a marker component
 * make calls for the clones themselves return true without any work.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod;

// Avec Tisseur Sacré, la traînée vanilla du Web Shot est remplacée par des segments
// visuels repliés le long d'une chaîne de cibles. Chaque segment vit 0,32 s et ses
// DamageEnemies et colliders sont désactivés ; la traînée d'origine voit ses colliders
// coupés puis confiés à WeaverSacredHeartWebShotSuppression.
internal static class WeaverSacredHeartWebShotWeaver
{
    /// <summary>
    /// True only while SpawnFoldedTrail runs.
    /// </summary>
    private static bool creatingVisualSegments;

    internal static bool TryReplaceNativeTrail(DamageEnemies damager, ToolItem tool)
    {
        // Any call made while segments are being cloned returns early as handled.
        if (creatingVisualSegments)
        {
            return true;
        }

        // Damagers inside a cloned segment are identified by the marker component and also count
        // as handled.
        if (damager != null &&
            damager.GetComponentInParent<WeaverSacredHeartWebShotVisualSegment>() != null)
        {
            return true;
        }

        if (damager == null ||
            tool == null ||
            !string.Equals(
                damager.gameObject.name,
                "SnipeShot Trail",
                System.StringComparison.Ordinal))
        {
            return false;
        }

        // Falls back to the global hero when the trail is not parented under a HeroController.
        HeroController hero = damager.GetComponentInParent<HeroController>();
        if (hero == null)
        {
            hero = HeroController.SilentInstance;
        }

        if (hero == null)
        {
            return false;
        }

        Vector2 origin = hero.transform.position;
        // The chain starts 1.1 units ahead of the hero in its facing direction and 0.35 units up.
        origin.x += hero.cState.facingRight ? 1.1f : -1.1f;
        origin.y += 0.35f;

        List<HealthManager> targets = WeaverSacredHeart.BuildTargetChain(origin, 6);
        // With no targets it reports true but leaves the trail untouched.
        if (targets.Count == 0)
        {
            return true;
        }

        GameObject trailObject = damager.gameObject;
        Collider2D[] originalColliders =
            trailObject.GetComponentsInChildren<Collider2D>(true);
        // States are captured before any collider is disabled, so the records hold the values the
        // trail had.
        bool[] originalColliderStates = new bool[originalColliders.Length];
        for (int i = 0; i < originalColliders.Length; i++)
        {
            originalColliderStates[i] =
                originalColliders[i] != null && originalColliders[i].enabled;
        }

        // Renderer states are only recorded here; no renderer is changed in this method.
        Renderer[] originalRenderers =
            trailObject.GetComponentsInChildren<Renderer>(true);
        bool[] originalRendererStates = new bool[originalRenderers.Length];
        for (int i = 0; i < originalRenderers.Length; i++)
        {
            originalRendererStates[i] =
                originalRenderers[i] != null && originalRenderers[i].enabled;
        }

        for (int i = 0; i < originalColliders.Length; i++)
        {
            if (originalColliders[i] != null)
            {
                originalColliders[i].enabled = false;
            }
        }

        creatingVisualSegments = true;
        // The finally resets the flag even if cloning throws, so later calls are not treated as
        // nested.
        try
        {
            SpawnFoldedTrail(trailObject, origin, targets);
        }
        finally
        {
            creatingVisualSegments = false;
        }

        // An existing suppression component on the trail is reused and configured again.
        WeaverSacredHeartWebShotSuppression suppression =
            trailObject.GetComponent<WeaverSacredHeartWebShotSuppression>();
        if (suppression == null)
        {
            suppression = trailObject.AddComponent<WeaverSacredHeartWebShotSuppression>();
        }

        suppression.Configure(
            damager,
            targets,
            originalColliders,
            originalColliderStates,
            originalRenderers,
            originalRendererStates);

        return true;
    }

    private static void SpawnFoldedTrail(
        GameObject template,
        Vector2 origin,
        List<HealthManager> targets)
    {
        Vector2 current = origin;
        // Segments run from the origin to the first target, then from each target to the next.
        // With origin (0,0) and targets (3,4) then (3,4.02), the first segment is 5 long. The
        // second is under 0.05 and is skipped, but the chain still moves on.
        for (int i = 0; i < targets.Count; i++)
        {
            Vector2 next = targets[i].TargetPoint;
            Vector2 delta = next - current;
            float length = delta.magnitude;
            if (length < 0.05f)
            {
                current = next;
                continue;
            }

            // Each segment clones the whole trail object, which at this point already has its
            // colliders switched off.
            GameObject segment = Object.Instantiate(template);
            segment.name = "Weaver Sacred Heart WebShot Segment";
            segment.AddComponent<WeaverSacredHeartWebShotVisualSegment>();
            segment.transform.SetParent(null, false);
            segment.transform.position = new Vector3(current.x, current.y, template.transform.position.z);
            segment.transform.rotation = Quaternion.Euler(0f, 0f, delta.DirectionToAngle());
            // The x scale equals the hop length, 5 in the example above.
            segment.transform.localScale = new Vector3(length, 1f, 1f);

            DamageEnemies[] damagers = segment.GetComponentsInChildren<DamageEnemies>(true);
            for (int j = 0; j < damagers.Length; j++)
            {
                if (damagers[j] != null)
                {
                    damagers[j].enabled = false;
                }
            }

            Collider2D[] colliders = segment.GetComponentsInChildren<Collider2D>(true);
            for (int j = 0; j < colliders.Length; j++)
            {
                if (colliders[j] != null)
                {
                    colliders[j].enabled = false;
                }
            }

            // Each segment is destroyed 0.32 s after it is created.
            Object.Destroy(segment, 0.32f);
            current = next;
        }
    }
}

/// <summary>
/// Empty marker added to each cloned segment so its damagers can be found with
/// GetComponentInParent.
/// </summary>
internal sealed class WeaverSacredHeartWebShotVisualSegment : MonoBehaviour
{
}
