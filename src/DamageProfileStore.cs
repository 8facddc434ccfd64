/*
 * Temporarily rewrites the damage settings of every DamageEnemies component under a nail slash to
 * match an attack profile, and later puts the original values back. Apply saves each component's
 * prior values in a shared dictionary keyed by the component before changing them. Restore writes
 * the saved values back and drops the entry, so each component has at most one snapshot at a time.
 * RestoreSlash undoes one slash, and RestoreAll undoes every pending change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using GlobalEnums;

namespace WeaverCrestMod
{
	internal static class DamageProfileStore
	{
		/// <summary>
		/// The per-hit damage array and the first-hit freeze are read and written by name through
		/// reflection, not through properties.
		/// </summary>
		private static readonly FieldInfo DamagePerHitField = AccessTools.Field(typeof(DamageEnemies), "damageMultPerHit");
		private static readonly FieldInfo FirstHitFreezeField = AccessTools.Field(typeof(DamageEnemies), "firstHitFreeze");
		private static readonly Dictionary<DamageEnemies, DamageProfileSnapshot> Snapshots = new Dictionary<DamageEnemies, DamageProfileSnapshot>();

		internal static void Apply(NailSlash slash, WeaverAttackProfile profile, float normalDamageMultiplier)
		{
			// These profiles leave the damagers untouched, and they also do not restore values
			// left by an earlier profile.
			if (slash == null || profile == WeaverAttackProfile.None || profile == WeaverAttackProfile.Up || profile == WeaverAttackProfile.DownFirst || profile == WeaverAttackProfile.DashFlurry)
			{
				return;
			}

			var damagers = slash.GetComponentsInChildren<DamageEnemies>(true);
			foreach (var damager in damagers)
			{
				// Restoring first means a second Apply snapshots the true originals rather than
				// values left by the previous profile.
				Restore(damager);
				var snap = new DamageProfileSnapshot { DamageMultiplier = damager.DamageMultiplier, MultiHitter = damager.multiHitter, StepsPerHit = damager.stepsPerHit, DamagePerHit = DamagePerHitField.GetValue(damager) as float[], FirstHitFreeze = (FreezeMomentTypes)FirstHitFreezeField.GetValue(damager) };
				Snapshots[damager] = snap;

				if (profile == WeaverAttackProfile.Light)
				{
					// For example, an original multiplier of 1 with normalDamageMultiplier 1.5
					// becomes 1.5.
					damager.DamageMultiplier = snap.DamageMultiplier * normalDamageMultiplier;
				}
				else if (profile == WeaverAttackProfile.Heavy)
				{
					damager.DamageMultiplier = snap.DamageMultiplier;
					damager.multiHitter = true;
					damager.stepsPerHit = 1;
					// Heavy makes the slash a four-hit attack, one step per hit, using these
					// per-hit multipliers.
					DamagePerHitField.SetValue(damager, new[] { .5f, .6f, .6f, .8f });
					FirstHitFreezeField.SetValue(damager, (FreezeMomentTypes)(-1));
				}
				else if (profile == WeaverAttackProfile.Dash)
				{
					// Dash deals a third of the original as a single hit, so 2 becomes 0.66.
					damager.DamageMultiplier = snap.DamageMultiplier * 0.33f;
					damager.multiHitter = false;
					DamagePerHitField.SetValue(damager, null);
					FirstHitFreezeField.SetValue(damager, (FreezeMomentTypes)6);
				}
			}
		}

		internal static void RestoreSlash(NailSlash slash)
		{
			if (slash == null)
			{
				return;
			}

			var damagers = slash.GetComponentsInChildren<DamageEnemies>(true);
			foreach (var damager in damagers)
			{
				Restore(damager);
			}
		}

		internal static void Restore(DamageEnemies damager)
		{
			if (damager == null)
			{
				return;
			}

			DamageProfileSnapshot snap;
			if (!Snapshots.TryGetValue(damager, out snap))
			{
				return;
			}

			damager.DamageMultiplier = snap.DamageMultiplier;
			damager.multiHitter = snap.MultiHitter;
			damager.stepsPerHit = snap.StepsPerHit;
			DamagePerHitField.SetValue(damager, snap.DamagePerHit);
			FirstHitFreezeField.SetValue(damager, snap.FirstHitFreeze);
			Snapshots.Remove(damager);
		}

		internal static void RestoreAll()
		{
			// The keys are copied first because Restore removes entries, and removing entries
			// while enumerating the dictionary would throw.
			var keys = new DamageEnemies[Snapshots.Count];
			Snapshots.Keys.CopyTo(keys, 0);
			for (var i = 0; i < keys.Length; i++)
			{
				Restore(keys[i]);
			}
		}
	}

	/// <summary>
	/// A damager's original values, kept while a profile is applied.
	/// </summary>
	internal sealed class DamageProfileSnapshot
	{
		internal float DamageMultiplier;
		internal bool MultiHitter;
		internal int StepsPerHit;
		internal float[] DamagePerHit;
		internal FreezeMomentTypes FirstHitFreeze;
	}
}
