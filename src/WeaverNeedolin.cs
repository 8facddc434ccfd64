/*
 * Holds two short-lived pieces of state. WeaverFriendlyActorLifetime is a flag that Claim sets and
 * that release or disabling clears. WeaverParriedAttackRegistry remembers recently parried attacks
 * by a root object for 0.6 seconds of unscaled time, answers whether a source, its descendants or
 * its owning HealthManager belongs to such an attack, and puts the live DamageHero components
 * involved on the same cooldown. Every query prunes the registry first.
 */
using System.Collections.Generic;
using UnityEngine;


namespace WeaverCrestMod
{
    internal sealed class WeaverFriendlyActorLifetime : MonoBehaviour
    {
        private bool friendly;

        internal bool IsFriendly => friendly;

        internal void Claim()
        {
            friendly = true;
        }

        internal void ReleaseForRecycle()
        {
            friendly = false;
        }

        /// <summary>
        /// Disabling clears the flag, so an object enabled again starts out unclaimed until Claim
        /// is called.
        /// </summary>
        private void OnDisable()
        {
            friendly = false;
        }
    }

    internal static class WeaverParriedAttackRegistry
    {
        private sealed class ParriedAttack
        {
            internal GameObject Root;
            internal int SceneHandle;
            internal float ExpiresAt;
            internal bool MatchDescendants;
            internal HealthManager Owner;
        }

        /// <summary>
        /// Static list shared by all callers; Clear empties it and Prune drops entries as they
        /// expire.
        /// </summary>
        private static readonly List<ParriedAttack> Attacks = new List<ParriedAttack>();

        /// <summary>
        /// Used both as the registry lifetime and as the DamageHero cooldown, so the two end
        /// together.
        /// </summary>
        internal const float SuppressionSeconds = 0.6f;

        /// <summary>
        /// Returns true only when a new root is added. A repeat parry of a known root keeps the
        /// later of the two expiry times, applies the cooldown again, and returns false. Null input
        /// or an unresolved root returns false.
        /// </summary>
        internal static bool Register(DamageHero damage)
        {
            if (damage == null)
            {
                return false;
            }

            Prune();
            GameObject root = ResolveAttackRoot(damage, out bool matchDescendants);
            if (root == null)
            {
                return false;
            }

            // Unscaled time makes the window last 0.6 real seconds whatever the time scale is.
            float expiresAt = Time.unscaledTime + SuppressionSeconds;
            for (int i = 0; i < Attacks.Count; i++)
            {
                ParriedAttack attack = Attacks[i];
                if (attack.Root == root)
                {
                    attack.ExpiresAt = Mathf.Max(attack.ExpiresAt, expiresAt);
                    CoolDownLiveDamagers(root, matchDescendants);
                    return false;
                }
            }

            // The scene handle is stored so that Prune can drop the entry once the root no longer
            // sits in that scene.
            Attacks.Add(new ParriedAttack
            {
                Root = root,
                SceneHandle = root.scene.handle,
                ExpiresAt = expiresAt,
                MatchDescendants = matchDescendants,
                Owner = damage.GetComponentInParent<HealthManager>() ??
                    WeaverAttackSourceRegistry.ResolveOwner(damage.gameObject)
            });
            CoolDownLiveDamagers(root, matchDescendants);
            return true;
        }

        internal static bool Contains(DamageHero damage)
        {
            return damage != null && ContainsSource(damage.gameObject);
        }

        /// <summary>
        /// Matches the root itself, or any object under it when MatchDescendants is set, since
        /// Transform.IsChildOf also counts the transform itself.
        /// </summary>
        internal static bool ContainsSource(GameObject source)
        {
            if (source == null)
            {
                return false;
            }

            Prune();
            Transform current = source.transform;
            for (int i = 0; i < Attacks.Count; i++)
            {
                ParriedAttack attack = Attacks[i];
                if (attack.Root == source)
                {
                    return true;
                }

                if (attack.MatchDescendants &&
                    current != null &&
                    current.IsChildOf(attack.Root.transform))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Also matches the GameObject of a parried attack's owning HealthManager, so scripts on
        /// the owner are treated as part of the attack.
        /// </summary>
        internal static bool ContainsScriptSource(GameObject source)
        {
            if (ContainsSource(source))
            {
                return true;
            }

            if (source == null)
            {
                return false;
            }

            Prune();
            for (int i = 0; i < Attacks.Count; i++)
            {
                HealthManager owner = Attacks[i].Owner;
                if (owner != null && owner.gameObject == source)
                {
                    return true;
                }
            }

            return false;
        }

        internal static void Tick()
        {
            Prune();
        }

        internal static void Clear()
        {
            Attacks.Clear();
        }

        /// <summary>
        /// When the damager sits below a HealthManager, climbs to the child directly under that
        /// HealthManager; in that branch matchDescendants comes out true. Example: Owner/Arm/Claw
        /// with the damager on Claw gives root Arm, and Claw matches by descent. Without an owner,
        /// or with the damager on the owner's own transform, only the damager's object is used.
        /// </summary>
        private static GameObject ResolveAttackRoot(
            DamageHero damage,
            out bool matchDescendants)
        {
            matchDescendants = false;
            Transform hierarchyRoot = damage.transform;
            HealthManager owner = damage.GetComponentInParent<HealthManager>();
            if (owner != null && hierarchyRoot != owner.transform)
            {
                while (hierarchyRoot.parent != null &&
                       hierarchyRoot.parent != owner.transform)
                {
                    hierarchyRoot = hierarchyRoot.parent;
                }
                matchDescendants = hierarchyRoot != owner.transform;
                return hierarchyRoot.gameObject;
            }
            return damage.gameObject;
        }

        private static void CoolDownLiveDamagers(GameObject root, bool includeDescendants)
        {
            if (root == null)
            {
                return;
            }

            // Inactive children are included in the lookup, but only active and enabled damagers
            // are given the cooldown.
            DamageHero[] damagers = includeDescendants
                ? root.GetComponentsInChildren<DamageHero>(true)
                : root.GetComponents<DamageHero>();
            foreach (DamageHero damage in damagers)
            {
                if (damage != null && damage.isActiveAndEnabled)
                {
                    damage.SetCooldown(SuppressionSeconds);
                }
            }
        }

        /// <summary>
        /// Removes entries whose root is destroyed, whose time has run out, or whose scene is
        /// invalid or differs from the one recorded. It walks backwards so removal is safe during
        /// the loop.
        /// </summary>
        private static void Prune()
        {
            float now = Time.unscaledTime;
            for (int i = Attacks.Count - 1; i >= 0; i--)
            {
                ParriedAttack attack = Attacks[i];
                if (attack.Root == null || now >= attack.ExpiresAt ||
                    !attack.Root.scene.IsValid() ||
                    attack.Root.scene.handle != attack.SceneHandle)
                {
                    Attacks.RemoveAt(i);
                }
            }
        }
    }
}
