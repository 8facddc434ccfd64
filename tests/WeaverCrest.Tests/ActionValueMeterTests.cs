using HarmonyLib;
using UnityEngine;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    public class ActionValueMeterTests
    {
        [Fact]
        public void HeroHitsFillTheMeterAfterASpendAtMostTwiceASecond()
        {
            Loaded.Ensure();
            PlayerData data = PlayerData.instance;
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            GameObject enemy = new GameObject("Enemy") { layer = 11 };
            enemy.AddComponent<BoxCollider2D>();
            HealthManager health = enemy.AddComponent<HealthManager>();
            health.hp = 100;
            GameObject needle = new GameObject("Thrown Needle");
            try
            {
                HostScene.Step(1);
                WeaverCombat combat = WeaverCombat.For(HostScene.Hero);
                var meter = AccessTools.Field(typeof(WeaverCombat), "weaverActionValue");
                HostScene.Step(31);
                Assert.Equal(1f, (float)meter.GetValue(combat));
                Hit(health, needle);
                Assert.Equal(1f, (float)meter.GetValue(combat));

                // The only spender is the counter parry (Counter Guard, switched off in the release).
                Assert.True((bool)AccessTools.Method(typeof(WeaverCombat), "TryPayCounterParryCharge").Invoke(combat, null));
                float spent = (float)meter.GetValue(combat);
                Assert.True(spent < 1f);
                HostScene.Step(31);
                Hit(health, needle);
                Assert.Equal(spent + 0.04f, (float)meter.GetValue(combat), 4);
                Hit(health, needle);
                Assert.Equal(spent + 0.04f, (float)meter.GetValue(combat), 4);
                HostScene.Step(31);
                Hit(health, needle);
                Assert.Equal(spent + 0.08f, (float)meter.GetValue(combat), 4);
                meter.SetValue(combat, 1f);
            }
            finally
            {
                data.CurrentCrestID = string.Empty;
                Object.DestroyImmediate(enemy);
                Object.DestroyImmediate(needle);
            }
        }

        private static void Hit(HealthManager health, GameObject source)
        {
            health.Hit(new HitInstance { Source = source, DamageDealt = 1, Multiplier = 1f, IsHeroDamage = true });
        }
    }
}
