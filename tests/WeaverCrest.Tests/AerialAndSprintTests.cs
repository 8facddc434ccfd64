/*
 * Drives the hero in the host scene through the Weaver crest's aerial and sprint moves by setting
 * input actions and stepping frames, then reads enemy health, silk, position, facing and sprint
 * states. Each test equips the crest through CurrentCrestID and builds an enemy box on layer 11
 * with a HealthManager, or a ground box on layer 8. In its finally block each test undoes the
 * flags, tool data or fields it changed; Reset then unequips the crest, destroys the objects made
 * and puts the hero back at the origin in the air. SprintMachine attaches a minimal sprint
 * PlayMakerFSM, and the sprint tests look for the crest's own Weaver Dash states in it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using InControl;
using UnityEngine;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    /// <summary>Air Spin, Down Dive, Silk Blink and the sprint dash attack.</summary>
    public class AerialAndSprintTests
    {
        /// <summary>
        /// The hero's normalSlash field, read and written through reflection; the spin test swaps
        /// in the config group's slash and puts the old value back afterwards.
        /// </summary>
        private static readonly FieldInfo NormalSlash = AccessTools.Field(typeof(HeroController), "normalSlash");

        [Fact]
        public void AttackInTheAirSpinsAndHitsTheEnemySeveralTimes()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            // Behind the hero, where only the spin's full turn reaches.
            GameObject enemy = Enemy(new Vector2(-1.5f, 5f));
            HealthManager health = enemy.GetComponent<HealthManager>();
            // 1000 hp keeps the enemy alive through every spin hit, so the stun total can count
            // how many landed.
            health.hp = 1000;
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            data.hasDoubleJump = true;
            // The game's part: the hero holds its config group's slash, which the spin borrows.
            object slash = NormalSlash.GetValue(hero);
            NormalSlash.SetValue(hero, hero.CurrentConfigGroup.NormalSlash);
            try
            {
                // The spin needs a landing, then the minimum time in the air.
                Place(hero, new Vector2(0f, 5f), true);
                HostScene.Step(2);
                hero.cState.onGround = false;
                HostScene.Step(10);
                // The press lasts one frame. The checks then read the slowest time scale over the
                // next 30 frames and the stun total, where 0.2 lies between one hit's 0.15 and two
                // hits' 0.30.
                Press(InputHandler.Instance.inputActions.Attack);
                // Its hits pause time.
                Assert.True(WeaverTimeRuleTests.Slowest(30) < 1f);
                // Each spin hit carries 0.15 stun: more than one hit landed.
                Assert.True(health.stunDamageTaken > 0.2f);
            }
            finally
            {
                data.hasDoubleJump = false;
                data.SetToolData("Weaver_Learned_AirSpin", default);
                // The saved slash goes back so later tests see the hero's own field value.
                NormalSlash.SetValue(hero, slash);
                Reset(hero, data, enemy);
            }
        }

        [Fact]
        public void BlinkChordSpendsSilkAndLandsBehindTheEnemyFacingIt()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            HeroActions actions = InputHandler.Instance.inputActions;
            GameObject enemy = Enemy(new Vector2(3f, 0f));
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            data.defeatedFirstWeaver = true;
            int silk = data.silk;
            // Five silk, so after one blink the expected silk is 5 minus the configured
            // BlinkSilkCost.
            data.silk = 5;
            Place(hero, Vector2.zero, true);
            try
            {
                // Up and Down held together with a Dash press form the blink chord; both stay held
                // through the 60 frames and are released in finally.
                actions.Up.IsPressed = actions.Down.IsPressed = true;
                Press(actions.Dash);
                HostScene.Step(60);
                Assert.Equal(5 - WeaverCrestPlugin.BlinkSilkCost.Value, data.silk);
                // The enemy stands at x 3, so the hero must end past x 4 on its far side and face
                // left, back toward it.
                Assert.True(hero.transform.position.x > enemy.transform.position.x + 1f);
                Assert.False(hero.cState.facingRight);
            }
            finally
            {
                actions.Up.IsPressed = actions.Down.IsPressed = false;
                data.defeatedFirstWeaver = false;
                data.silk = silk;
                data.SetToolData("Weaver_Learned_Blink", default);
                Reset(hero, data, enemy);
            }
        }

        [Fact]
        public void DownAttackInTheAirDivesAtTheEnemyBelowAndHitsIt()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            HeroActions actions = InputHandler.Instance.inputActions;
            GameObject enemy = Enemy(new Vector2(2.5f, 0f));
            HealthManager health = enemy.GetComponent<HealthManager>();
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            // She starts four units above the enemy's row and not grounded, so Down with Attack is
            // taken as an air attack.
            Place(hero, new Vector2(0f, 4f), false);
            try
            {
                HostScene.Step(2);
                actions.Down.IsPressed = true;
                Press(actions.Attack);
                HostScene.Step(60);
                // The live dive strikes the first enemy it reaches and bounces off it.
                Assert.True(health.hp < 10);
                Assert.True(hero.cState.bouncing);
            }
            finally
            {
                actions.Down.IsPressed = false;
                // Reset clears bouncing, which a dive that hits leaves set.
                Reset(hero, data, enemy);
            }
        }

        [Fact]
        public void AttackWhileSprintingRunsTheWeaverDashAndHitsTheEnemyAhead()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            HeroActions actions = InputHandler.Instance.inputActions;
            // SprintMachine also points hero.sprintFSM at the new machine, which finally clears
            // before destroying it.
            PlayMakerFSM sprint = SprintMachine(hero);
            GameObject enemy = Enemy(new Vector2(3f, 0f));
            HealthManager health = enemy.GetComponent<HealthManager>();
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            Place(hero, Vector2.zero, true);
            try
            {
                HostScene.Step(1);
                // The machine is forced into the right-hand ground sprint, as if the hero were
                // already running.
                sprint.SetState("Ground Sprint R");
                // Dash is held while Attack is pressed, which is the combination treated as
                // attacking mid-sprint.
                actions.Dash.IsPressed = true;
                Press(actions.Attack);
                // The state right after the press is recorded too, then the state after each of 60
                // frames, so short-lived states like the antic are caught.
                HashSet<string> states = new HashSet<string> { sprint.ActiveStateName };
                for (int i = 0; i < 60; i++)
                {
                    HostScene.Step(1);
                    states.Add(sprint.ActiveStateName);
                }
                Assert.Contains("Weaver Dash Antic", states);
                Assert.Contains("Weaver Dash Attack", states);
                Assert.True(health.hp < 10);
                // By the end the machine must be in no state whose name contains Weaver Dash.
                Assert.DoesNotContain("Weaver Dash", sprint.ActiveStateName);
            }
            finally
            {
                actions.Dash.IsPressed = false;
                hero.sprintFSM = null;
                Reset(hero, data, enemy);
                Object.DestroyImmediate(sprint);
            }
        }

        [Fact]
        public void SprintDashThatMissesSkidsOnTheGroundOnceDashIsReleased()
        {
            Loaded.Ensure();
            HeroController hero = HostScene.Hero;
            PlayerData data = PlayerData.instance;
            HeroActions actions = InputHandler.Instance.inputActions;
            PlayMakerFSM sprint = SprintMachine(hero);
            // A 60-wide ground box on layer 8 whose top is at y −0.65, under the hero at the
            // origin, for the skid to run on.
            GameObject ground = new GameObject("Ground") { layer = 8 };
            ground.transform.position = new Vector2(0f, -1.15f);
            ground.AddComponent<BoxCollider2D>().size = new Vector2(60f, 1f);
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            Place(hero, Vector2.zero, true);
            try
            {
                HostScene.Step(1);
                // The left-hand sprint; the position check expects the dash to carry her past x −1
                // in that direction.
                sprint.SetState("Ground Sprint L");
                actions.Dash.IsPressed = true;
                Press(actions.Attack);
                // Dash is released straight after the press, so the missed dash ends in the skid.
                actions.Dash.IsPressed = false;
                HashSet<string> states = new HashSet<string>();
                // 90 frames, longer than the 60 above, leave room for the skid after the attack.
                for (int i = 0; i < 90; i++)
                {
                    HostScene.Step(1);
                    states.Add(sprint.ActiveStateName);
                }
                Assert.Contains("Weaver Dash Attack", states);
                Assert.Contains("Weaver Dash Skid", states);
                // The dash keeps the direction of the run it interrupts.
                Assert.True(hero.transform.position.x < -1f);
                Assert.DoesNotContain("Weaver Dash", sprint.ActiveStateName);
            }
            finally
            {
                hero.sprintFSM = null;
                // Reset destroys the ground box in place of an enemy.
                Reset(hero, data, ground);
                Object.DestroyImmediate(sprint);
            }
        }

        // The game's part: the hero's sprint machine, whose ground sprint states go to the dash stab on ATTACK.
        private static PlayMakerFSM SprintMachine(HeroController hero)
        {
            PlayMakerFSM sprint = hero.gameObject.AddComponent<PlayMakerFSM>();
            sprint.Fsm.Name = "Sprint";
            sprint.Fsm.States = new[] { "Idle", "Ground Sprint R", "Ground Sprint L", "Dash Stab Dir" }
                .Select(name => new FsmState(sprint.Fsm) { Name = name }).ToArray();
            foreach (FsmState state in sprint.Fsm.States.Where(state => state.Name.StartsWith("Ground Sprint")))
            {
                // Only the two ground sprint states get the ATTACK transition; Idle and Dash Stab
                // Dir have none.
                state.Transitions = new[] { new FsmTransition { FsmEvent = FsmEvent.GetFsmEvent("ATTACK"), ToState = "Dash Stab Dir" } };
            }
            hero.sprintFSM = sprint;
            return sprint;
        }

        private static GameObject Enemy(Vector2 position)
        {
            GameObject enemy = new GameObject("Enemy") { layer = 11 };
            enemy.transform.position = position;
            enemy.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1f);
            enemy.AddComponent<HealthManager>();
            return enemy;
        }

        private static void Place(HeroController hero, Vector2 position, bool onGround)
        {
            hero.transform.position = position;
            // Velocity is zeroed so motion left from an earlier test does not carry over.
            hero.rb2d.linearVelocity = Vector2.zero;
            hero.cState.onGround = onGround;
            // Every placement faces right, which the facing and direction checks rely on.
            hero.FaceRight();
        }

        // One press: the action reads as pressed on the next frame only.
        private static void Press(PlayerAction action)
        {
            action.IsPressed = action.WasPressed = true;
            HostScene.Step(1);
            // Both flags drop after the step, so a later press starts from released.
            action.WasPressed = false;
            action.IsPressed = false;
        }

        private static void Reset(HeroController hero, PlayerData data, params GameObject[] created)
        {
            // The crest is unequipped and a frame stepped before the created objects are
            // destroyed.
            data.CurrentCrestID = string.Empty;
            HostScene.Step(1);
            foreach (GameObject item in created)
            {
                Object.DestroyImmediate(item);
            }
            // bouncing is cleared by hand since the dive test leaves it set.
            hero.cState.bouncing = false;
            Place(hero, Vector2.zero, false);
        }
    }
}
