using InControl;
using UnityEngine;
using WeaverCrestMod;
using Xunit;
using static WeaverCrest.Tests.ComboAndDodgeTests;

namespace WeaverCrest.Tests
{
    /// <summary>The rules under Weaver Time and two of its editable settings.</summary>
    public class WeaverTimeRuleTests
    {
        [Fact]
        public void WithWeaverTimeOffAPerfectDodgeStillKeepsTheHitOffButTimeNeverSlows()
        {
            Start(out HeroController hero, out PlayerData data, out HeroActions actions);
            GameObject enemy = Enemy(new Vector2(4f, 0f));
            GameObject box = HeroBox(hero);
            WeaverCrestPlugin.WeaverTimeEnabled.Value = false;
            try
            {
                Assert.Equal(1f, PerfectDodge(hero, actions, enemy));
            }
            finally
            {
                WeaverCrestPlugin.WeaverTimeEnabled.Value = true;
                hero.heroBox = null;
                Object.DestroyImmediate(box);
                Finish(hero, data, enemy);
            }
        }

        [Fact]
        public void OnlyACounterStartsTheCooldownAndNoDodgeSlowsTimeUntilItRunsOut()
        {
            Start(out HeroController hero, out PlayerData data, out HeroActions actions);
            GameObject enemy = Enemy(new Vector2(4f, 0f));
            GameObject box = HeroBox(hero);
            try
            {
                // Without an attack the window closes and time comes back.
                PerfectDodge(hero, actions, enemy);
                Slowest(300, untilTimeIsBack: true);

                // No cooldown followed, so the next dodge slows time again; its counter starts one.
                Assert.True(PerfectDodge(hero, actions, enemy) < 0.5f);
                HostScene.Step(40);
                Press(actions.Attack);
                Slowest(300, untilTimeIsBack: true);
                // A dodge by contact during the cooldown (a hit on the hero is no dodge while the counter's
                // recovery keeps her invulnerable) leaves time alone; once the cooldown runs out one slows it.
                Assert.Equal(1f, PerfectDodge(hero, actions, enemy));
                HostScene.Step(60);
                Assert.True(PerfectDodge(hero, actions, enemy) < 0.5f);
            }
            finally
            {
                hero.heroBox = null;
                Object.DestroyImmediate(box);
                Finish(hero, data, enemy);
            }
        }

        [Fact]
        public void WithHitPauseOffTheHeavyFinisherHitsWithoutFreezingTime()
        {
            Start(out HeroController hero, out PlayerData data, out HeroActions actions);
            GameObject enemy = Enemy(new Vector2(1.5f, 0f));
            HealthManager health = enemy.GetComponent<HealthManager>();
            WeaverCrestPlugin.HeavyFinisherHitPause.Value = false;
            try
            {
                Press(actions.Attack);
                HostScene.Step(20);
                Press(actions.Attack);
                HostScene.Step(20);
                int before = health.hp;
                Press(actions.Attack);
                Assert.True(WeaverCombat.HeavyFinisherActive);
                Assert.Equal(1f, Slowest(60));
                // The finisher's hits still land.
                Assert.True(health.hp <= before - 4);
            }
            finally
            {
                WeaverCrestPlugin.HeavyFinisherHitPause.Value = true;
                Finish(hero, data, enemy);
            }
        }

        // Backstep; inside the dodge window, past the backstep's own invulnerability, an enemy attack lands on the
        // hero and is dodged. Returns the slowest time scale over the next two frames.
        private static float PerfectDodge(HeroController hero, HeroActions actions, GameObject enemy)
        {
            Backstep(actions);
            Assert.True(hero.cState.evading);
            HostScene.Step(10);
            GameObject attack = Attack(enemy, hero.transform.position, Vector2.one).gameObject;
            int health = PlayerData.instance.health;
            float slowest = Slowest(2);
            Object.DestroyImmediate(attack);
            Assert.Equal(health, PlayerData.instance.health);
            return slowest;
        }

        // The game's hurtbox child of the hero.
        internal static GameObject HeroBox(HeroController hero)
        {
            GameObject box = new GameObject("HeroBox") { layer = 20 };
            box.transform.SetParent(hero.transform, false);
            BoxCollider2D collider = box.AddComponent<BoxCollider2D>();
            collider.size = new Vector2(0.5f, 1.2f);
            collider.isTrigger = true;
            hero.heroBox = box.AddComponent<HeroBox>();
            return box;
        }

        // Steps frames and returns the slowest time scale seen after any of them.
        internal static float Slowest(int frames, bool untilTimeIsBack = false)
        {
            float slowest = Time.timeScale;
            for (int i = 0; i < frames; i++)
            {
                HostScene.Step(1);
                slowest = Mathf.Min(slowest, Time.timeScale);
                if (untilTimeIsBack && Time.timeScale >= 1f)
                {
                    break;
                }
            }
            return slowest;
        }
    }
}
