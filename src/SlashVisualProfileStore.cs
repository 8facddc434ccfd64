/*
 * Tilts the slash for dash profiles, keeping each slash's original local rotation in a dictionary
 * so Restore can put it back and forget it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
	internal static class SlashVisualProfileStore
	{
		private static readonly Dictionary<NailSlash, Quaternion> Rotations = new Dictionary<NailSlash, Quaternion>();

		internal static void Apply(NailSlash slash, WeaverAttackProfile profile, HeroController hero)
		{
			if (slash == null || hero == null) return;
			// Restoring first makes the tilt start from the untouched rotation, so repeated calls
			// do not stack.
			Restore(slash);
			if (profile != WeaverAttackProfile.Dash &&
				profile != WeaverAttackProfile.DashFlurry)
				return;

			Rotations[slash] = slash.transform.localRotation;
			// The tilt alternates with the attack count: even counts tilt 16 degrees and odd ones
			// -16, so a count of 3 gives -16.
			var angle = hero.cState.attackCount % 2 == 0 ? 16f : -16f;
			slash.transform.localRotation = Rotations[slash] * Quaternion.Euler(0f, 0f, angle);
		}

		internal static void Restore(NailSlash slash)
		{
			if (slash == null) return;
			Quaternion rotation;
			if (Rotations.TryGetValue(slash, out rotation))
			{
				slash.transform.localRotation = rotation;
				Rotations.Remove(slash);
			}
		}
	}

	internal sealed class DamageHeroState
	{
		internal DamageHero Component;
		internal bool WasEnabled;
		internal int OriginalDamage;
	}

	internal sealed class CollisionIgnoreState
	{
		internal Collider2D HeroCollider;
		internal Collider2D EnemyCollider;
		internal bool WasIgnored;
	}
}
