/*
 * Exercises DamageProfileStore on one NailSlash whose child DamageEnemies starts with multiplier 2
 * and three steps per hit. The private per-hit multiplier array and first-hit freeze are read by
 * reflection. Apply is chained across profiles to show each one starts from a snapshot of the
 * originals, RestoreSlash reinstates those originals (the very same array instance), and a profile
 * that leaves damage alone takes no snapshot.
 */
using GlobalEnums;
using HarmonyLib;
using UnityEngine;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class DamageProfileStoreTests
    {
        /// <summary>
        /// A null result means the damager has no per-hit multipliers at all.
        /// </summary>
        private static float[] PerHit(DamageEnemies damager) =>
            (float[])AccessTools.Field(typeof(DamageEnemies), "damageMultPerHit").GetValue(damager);

        private static FreezeMomentTypes Freeze(DamageEnemies damager) =>
            (FreezeMomentTypes)AccessTools.Field(typeof(DamageEnemies), "firstHitFreeze").GetValue(damager);

        private static (NailSlash, DamageEnemies) Slash()
        {
            var slash = new GameObject("Slash").AddComponent<NailSlash>();
            var child = new GameObject("Damager");
            child.transform.SetParent(slash.transform);
            // The damager sits on an inactive child, so the test also shows Apply reaches
            // components that are not active.
            child.SetActive(false);
            var damager = child.AddComponent<DamageEnemies>();
            damager.DamageMultiplier = 2f;
            damager.stepsPerHit = 3;
            return (slash, damager);
        }

        [Fact]
        public void ProfilesChangeOnlyTheirDamagersAndRestorePutsTheOriginalsBack()
        {
            var (slash, damager) = Slash();
            float[] original = PerHit(damager);

            // The 0.5 argument is the same in every Apply here; Heavy keeps the multiplier at 2
            // but makes the damager a four-hit multihitter with one step per hit.
            DamageProfileStore.Apply(slash, WeaverAttackProfile.Heavy, 0.5f);
            Assert.Equal(2f, damager.DamageMultiplier);
            Assert.True(damager.multiHitter);
            Assert.Equal(1, damager.stepsPerHit);
            Assert.Equal(new[] { .5f, .6f, .6f, .8f }, PerHit(damager));
            Assert.Equal((FreezeMomentTypes)(-1), Freeze(damager));

            // A second profile starts from the originals, not from the heavy values.
            DamageProfileStore.Apply(slash, WeaverAttackProfile.Light, 0.5f);
            // Light gives 1 from the original 2 and brings back stepsPerHit 3 and multiHitter
            // false, which would fail if it had been layered on Heavy's values.
            Assert.Equal(1f, damager.DamageMultiplier);
            Assert.False(damager.multiHitter);
            Assert.Equal(3, damager.stepsPerHit);

            DamageProfileStore.Apply(slash, WeaverAttackProfile.Dash, 0.5f);
            // Compared to three decimals; Dash sets 0.66, clears the per-hit array and sets a
            // freeze type.
            Assert.Equal(0.66f, damager.DamageMultiplier, 3);
            Assert.Null(PerHit(damager));
            Assert.Equal((FreezeMomentTypes)6, Freeze(damager));

            DamageProfileStore.RestoreSlash(slash);
            Assert.Equal(2f, damager.DamageMultiplier);
            // Same rather than Equal: the store keeps a reference to the original array and puts
            // that exact object back.
            Assert.Same(original, PerHit(damager));
            Assert.Equal(3, damager.stepsPerHit);

            // Profiles that leave damage alone take no snapshot, so a later restore changes nothing.
            damager.DamageMultiplier = 5f;
            DamageProfileStore.Apply(slash, WeaverAttackProfile.Up, 0.5f);
            DamageProfileStore.RestoreAll();
            Assert.Equal(5f, damager.DamageMultiplier);
        }
    }
}
