/*
 * Checks the Weaver crest's ground moves on the host scene's hero by pressing inputs for single
 * frames and reading the slash component, enemy health, time scale, player health and a HUD icon.
 * Start equips the crest, gives dash, stands the hero at the origin facing right and steps 70
 * frames. Finish releases Down, destroys the enemy, steps 120 frames, unequips the crest, clears
 * dash and the learned backstep record, and leaves the hero at the origin in the air. Start,
 * Finish, Backstep, Enemy, Attack and Press are internal so other test classes can share them.
 * Tests that add machines, tools, HUD objects or hurtboxes remove them in finally before calling
 * Finish.
 */
using System.Linq;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using InControl;
using UnityEngine;
using WeaverCrestMod;
using Xunit;

namespace WeaverCrest.Tests
{
    /// <summary>The three-hit combo, the backstep dodge, Weaver Time, the perfect dodge, the slash
    /// parry and the quick cast.</summary>
    public class ComboAndDodgeTests
    {
        /// <summary>
        /// A by-reference accessor to the hero's _slashComponent field, read right after a press to
        /// get the slash that attack uses.
        /// </summary>
        private static readonly AccessTools.FieldRef<HeroController, NailSlash> CurrentSlash =
            AccessTools.FieldRefAccess<HeroController, NailSlash>("_slashComponent");

        [Fact]
        public void ComboFirstSlashIsSkinnedHitboxedAndProfiledThenRestoredAndTheThirdIsHeavy()
        {
            Start(out HeroController hero, out PlayerData data, out HeroActions actions);
            GameObject enemy = Enemy(new Vector2(1.5f, 0f));
            HealthManager health = enemy.GetComponent<HealthManager>();
            try
            {
                Press(actions.Attack);
                NailSlash first = CurrentSlash(hero);
                Vector2[] native = first.GetComponent<PolygonCollider2D>().GetPath(0);
                Assert.True(first.transform.Find("Weaver Slash Skin").gameObject.activeSelf);
                // During the first hit the slash's collider takes the NormalOne points and its
                // damager a 0.7 multiplier.
                Assert.Equal(WeaverMoveDefinitions.NormalOne.Hitbox.Points, first.GetComponent<PolygonCollider2D>().points);
                Assert.Equal(0.7f, first.EnemyDamager.DamageMultiplier, 3);
                HostScene.Step(20);
                // The enemy starts at 100 hp, so 96 means exactly the first hit landed.
                Assert.Equal(100 - 4, health.hp);
                // The attack has ended through the hero's CancelAttack: skin, hitbox and damage are back.
                Assert.False(hero.cState.attacking);
                Assert.False(first.transform.Find("Weaver Slash Skin").gameObject.activeSelf);
                Assert.Equal(1f, first.EnemyDamager.DamageMultiplier);
                // The collider's own path is back, so its points no longer match NormalOne's.
                Assert.NotEqual(WeaverMoveDefinitions.NormalOne.Hitbox.Points, first.GetComponent<PolygonCollider2D>().points);

                // The second and third presses follow 20 frames apart, like the first, so the
                // third is the heavy finisher.
                Press(actions.Attack);
                HostScene.Step(20);
                Press(actions.Attack);
                Assert.True(WeaverCombat.HeavyFinisherActive);
                Assert.True(CurrentSlash(hero).EnemyDamager.multiHitter);
                // Its hits pause time.
                Assert.True(WeaverTimeRuleTests.Slowest(60) < 1f);
                // The first two hits of 4 each leave 92; any finisher hit must take the enemy
                // lower.
                Assert.True(health.hp < 100 - 4 - 4);
            }
            finally
            {
                Finish(hero, data, enemy);
            }
        }

        [Fact]
        public void ASilkSkillInsideTheComboWindowAfterTwoHitsRunsItsAnticAtTwoAndAHalfTimes()
        {
            Start(out HeroController hero, out PlayerData data, out HeroActions actions);
            GameObject enemy = Enemy(new Vector2(1.5f, 0f));
            // The crest's saved equips are kept to put back in finally.
            ToolCrestsData.Data save = data.ToolEquips.GetData(WeaverCrestPlugin.CrestId);
            // The game's part: a silk skill in the crest's neutral skill slot, and the hero's skills machine with
            // its antic timed by a Wait.
            ToolItemSkill charge = ScriptableObject.CreateInstance<ToolItemSkill>();
            charge.name = "Silk Charge";
            // The skill's type field is set through reflection.
            AccessTools.Field(typeof(ToolItem), "type").SetValue(charge, ToolItemType.Skill);
            ((ToolItemList)AccessTools.Field(typeof(ToolItemManager), "toolItems").GetValue(HostScene.Tools)).Add(charge);
            ToolCrestsData.Data equipped = save;
            // Slots is copied into a new list so replacing slot 0 leaves the saved data's list
            // untouched.
            equipped.Slots = save.Slots.ToList();
            equipped.Slots[0] = new ToolCrestsData.SlotData { EquippedTool = charge.name, IsUnlocked = true };
            data.ToolEquips.SetData(WeaverCrestPlugin.CrestId, equipped);
            PlayMakerFSM skills = WovenMaskTests.Machine(hero.gameObject, "Skills", "Idle", "Silk Charge Antic");
            // TimeWithWait gives the antic a Wait, so Frames can count its length.
            ThreadNeedleTests.TimeWithWait(skills, "Silk Charge Antic");
            // skillEventTarget sends the hero's skill events to this machine.
            hero.skillEventTarget = skills;
            try
            {
                // Pressed after the combo window, the skill keeps its 18 frames; inside it, 0.30 s at 2.5x is 8.
                Press(actions.Attack);
                HostScene.Step(20);
                Press(actions.Attack);
                // 60 frames after the second hit let the combo window close before the first cast.
                HostScene.Step(60);
                Assert.Equal(18, Cast(actions, skills));
                Press(actions.Attack);
                HostScene.Step(20);
                Press(actions.Attack);
                // Only 10 frames after the second hit, still inside the window.
                HostScene.Step(10);
                Assert.Equal(8, Cast(actions, skills));
            }
            finally
            {
                hero.skillEventTarget = null;
                Object.DestroyImmediate(skills);
                data.ToolEquips.SetData(WeaverCrestPlugin.CrestId, save);
                Object.DestroyImmediate(charge);
                Finish(hero, data, enemy);
            }
        }

        [Fact]
        public void DownDashOnGroundBackstepsInvulnerablyAndAConfirmedDodgeLeavesAfterimages()
        {
            Start(out HeroController hero, out PlayerData data, out HeroActions actions);
            GameObject enemy = Enemy(new Vector2(1.5f, 0f));
            // The hero gets a mesh renderer whose material has _FlashAmount at 0 before the dodge
            // afterimage is looked for.
            hero.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            Material material = new Material(Shader.Find("Sprites/Default"));
            material.SetFloat("_FlashAmount", 0f);
            hero.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            WeaverCrestPlugin.WeaverTimeEnabled.Value = false;
            try
            {
                Backstep(actions);
                Assert.True(hero.cState.evading);
                int health = data.health;
                // Damage taken while evading leaves health unchanged and counts as a confirmed
                // dodge.
                hero.TakeDamage(enemy, CollisionSide.right, 1, HazardType.ENEMY);
                Assert.Equal(health, data.health);
                HostScene.Step(2);
                // Two frames later an object with exactly this name must exist.
                Assert.NotNull(GameObject.Find("Weaver Confirmed Dodge Afterimage"));
                HostScene.Step(40);
                // 40 frames on, the step has carried her more than 3 units left, away from the way
                // she faced.
                Assert.True(hero.transform.position.x < -3f);
                Assert.False(hero.cState.evading);

                // An attack during the step leaves her facing the way she faced when it began.
                hero.transform.position = Vector3.zero;
                // A 30-frame gap separates each new backstep from the last.
                HostScene.Step(30);
                Backstep(actions);
                HostScene.Step(3);
                Press(actions.Attack);
                HostScene.Step(2);
                Assert.True(hero.cState.facingRight);

                // Dash tapped with Down released during the step turns into a forward dash when it ends.
                hero.transform.position = Vector3.zero;
                HostScene.Step(30);
                Backstep(actions);
                // Dash is pressed right after Backstep lets go of Down.
                Press(actions.Dash);
                HostScene.Step(10);
                Assert.True(hero.cState.dashing);
                Assert.True(hero.cState.facingRight);
            }
            finally
            {
                WeaverCrestPlugin.WeaverTimeEnabled.Value = true;
                Object.DestroyImmediate(hero.GetComponent<MeshRenderer>());
                Object.DestroyImmediate(hero.GetComponent<MeshFilter>());
                Finish(hero, data, enemy);
            }
        }

        [Fact]
        public void ConfirmedDodgeSlowsTimeAndAnAttackRunsTheOneHitCounterThenTheCooldownIconFills()
        {
            Start(out HeroController hero, out PlayerData data, out HeroActions actions);
            GameObject enemy = Enemy(new Vector2(1.5f, 0f));
            HealthManager health = enemy.GetComponent<HealthManager>();
            // The game's HUD slot for a tool, and the Cross Stitch tool the cooldown slot shows.
            ToolItemSkill parry = ScriptableObject.CreateInstance<ToolItemSkill>();
            parry.name = "Parry";
            ((ToolItemList)AccessTools.Field(typeof(ToolItemManager), "toolItems").GetValue(HostScene.Tools)).Add(parry);
            GameObject hud = new GameObject("Tool Icons");
            new GameObject("Tool Icon").AddComponent<ToolHudIcon>().transform.SetParent(hud.transform, false);
            try
            {
                // 70 frames before the HUD is read; Single fails unless exactly one icon named
                // Weaver Time Cooldown exists under Tool Icons.
                HostScene.Step(70);
                RadialHudIcon cooldown = hud.GetComponentsInChildren<ToolHudIcon>().Single(i => i.name == "Weaver Time Cooldown");
                Backstep(actions);
                hero.TakeDamage(enemy, CollisionSide.right, 1, HazardType.ENEMY);
                HostScene.Step(1);
                // One frame after the dodged hit, the time scale is below half.
                Assert.True(Time.timeScale < 0.5f);
                HostScene.Step(40);
                Press(actions.Attack);
                int frames = 0;
                // Steps until time is back to normal, capped at 300 frames so the loop ends even
                // if it never is.
                while (Time.timeScale < 1f && frames++ < 300)
                {
                    HostScene.Step(1);
                }
                Assert.True(health.hp < 100);
                HostScene.Step(1);
                // Just after the counter the cooldown icon is nearly empty, and 70 frames later it
                // is full.
                Assert.True(cooldown.FillAmount < 0.1f);
                HostScene.Step(70);
                Assert.Equal(1f, cooldown.FillAmount);
            }
            finally
            {
                Object.DestroyImmediate(parry);
                Object.DestroyImmediate(hud);
                Finish(hero, data, enemy);
            }
        }

        [Fact]
        public void AnAttackTouchingTheHeroDuringTheBackstepWindowIsAPerfectDodge()
        {
            Start(out HeroController hero, out PlayerData data, out HeroActions actions);
            GameObject enemy = Enemy(new Vector2(4f, 0f));
            // HeroBox gives the hero a hurtbox; finally clears hero.heroBox before destroying it.
            GameObject box = WeaverTimeRuleTests.HeroBox(hero);
            try
            {
                Backstep(actions);
                // Past the backstep's own invulnerability, inside the dodge window, an attack lands on the hero.
                HostScene.Step(10);
                // A 1×1 attack box on the hero's position, so it overlaps her.
                GameObject attack = Attack(enemy, hero.transform.position, Vector2.one).gameObject;
                int health = data.health;
                HostScene.Step(2);
                Assert.True(Time.timeScale < 0.5f);
                Assert.Equal(health, data.health);
                Object.DestroyImmediate(attack);
                // 120 frames after the attack is gone, time must be back to 1.
                HostScene.Step(120);
                Assert.Equal(1f, Time.timeScale);
            }
            finally
            {
                hero.heroBox = null;
                Object.DestroyImmediate(box);
                Finish(hero, data, enemy);
            }
        }

        [Fact]
        public void ASlashParriesAnAttackThatCanClashSoTheHeroKeepsHerHealthAndOneThatCannotStillHurts()
        {
            Start(out HeroController hero, out PlayerData data, out HeroActions actions);
            GameObject enemy = Enemy(new Vector2(6f, 0f));
            GameObject box = WeaverTimeRuleTests.HeroBox(hero);
            try
            {
                // The same attack is tried once able to clash and once not.
                foreach (bool canClash in new[] { true, false })
                {
                    // An enemy attack reaching from in front of the hero into her hurtbox as she slashes.
                    DamageHero attack = Attack(enemy, hero.transform.position + new Vector3(0.8f, 0f, 0f), new Vector2(1.5f, 1f));
                    // The 1.5×1 box centred 0.8 ahead spans x 0.05 to 1.55, covering her front.
                    attack.canClashTink = canClash;
                    int health = data.health;
                    Press(actions.Attack);
                    HostScene.Step(2);
                    Object.DestroyImmediate(attack.gameObject);
                    Assert.True(canClash ? data.health == health : data.health < health);
                    // 40 frames between rounds let the slash end before the next press.
                    HostScene.Step(40);
                }
            }
            finally
            {
                hero.heroBox = null;
                Object.DestroyImmediate(box);
                // Health is refilled since the non-clashing round hurts her.
                data.health = data.CurrentMaxHealth;
                Finish(hero, data, enemy);
            }
        }

        // The Weaver crest equipped, the hero standing at the origin facing right, Weaver Time ready.
        internal static void Start(out HeroController hero, out PlayerData data, out HeroActions actions)
        {
            Loaded.Ensure();
            hero = HostScene.Hero;
            data = PlayerData.instance;
            actions = InputHandler.Instance.inputActions;
            data.CurrentCrestID = WeaverCrestPlugin.CrestId;
            // Dash is granted so the Dash presses of the backstep tests act; Finish takes it away.
            data.hasDash = true;
            hero.transform.position = Vector3.zero;
            hero.rb2d.linearVelocity = Vector2.zero;
            hero.cState.onGround = true;
            hero.FaceRight();
            HostScene.Step(70);
        }

        internal static void Finish(HeroController hero, PlayerData data, GameObject enemy)
        {
            InputHandler.Instance.inputActions.Down.IsPressed = false;
            Object.DestroyImmediate(enemy);
            HostScene.Step(120);
            data.CurrentCrestID = string.Empty;
            data.hasDash = false;
            // The learned backstep record is cleared so no test starts with it.
            data.SetToolData("Weaver_Learned_Backstep", default);
            HostScene.Step(1);
            hero.transform.position = Vector3.zero;
            hero.rb2d.linearVelocity = Vector2.zero;
            // She is left in the air, as Reset in the aerial and sprint tests also does.
            hero.cState.onGround = false;
        }

        // The skill button; the game's skills machine enters the antic.
        private static int Cast(HeroActions actions, PlayMakerFSM skills)
        {
            Press(actions.QuickCast);
            // The state is entered by hand after the press, then Frames counts the antic's length.
            skills.SetState("Silk Charge Antic");
            return ThreadNeedleTests.Frames(skills, "Silk Charge Antic");
        }

        // Down + Dash on the ground; Down is released on the next frame.
        internal static void Backstep(HeroActions actions)
        {
            actions.Down.IsPressed = true;
            Press(actions.Dash);
            // Down is let go after the press frame so later inputs do not read it as held.
            actions.Down.IsPressed = false;
        }

        internal static GameObject Enemy(Vector2 position)
        {
            GameObject enemy = new GameObject("Enemy") { layer = 11 };
            enemy.transform.position = position;
            enemy.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1f);
            // 100 hp is the base the combo checks subtract from.
            enemy.AddComponent<HealthManager>().hp = 100;
            return enemy;
        }

        // An enemy's attack hitbox, a trigger child of the enemy, at the given place and size.
        internal static DamageHero Attack(GameObject enemy, Vector3 position, Vector2 size)
        {
            GameObject attack = new GameObject("Attack") { layer = 22 };
            attack.transform.SetParent(enemy.transform, false);
            attack.transform.position = position;
            BoxCollider2D collider = attack.AddComponent<BoxCollider2D>();
            collider.size = size;
            collider.isTrigger = true;
            return attack.AddComponent<DamageHero>();
        }

        // One press: the action reads as pressed on the next frame only.
        internal static void Press(PlayerAction action)
        {
            action.IsPressed = action.WasPressed = true;
            HostScene.Step(1);
            action.WasPressed = false;
            action.IsPressed = false;
        }
    }
}
