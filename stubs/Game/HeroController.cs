// Stand-in for the game's HeroController: only the members the mod calls or patches.
using System;
using GlobalEnums;
using UnityEngine;

public class HeroController : MonoBehaviour
{
    public class ConfigGroup
    {
        public HeroControllerConfig Config;
        public GameObject ActiveRoot;
        public NailSlash NormalSlash;
        public GameObject NormalSlashObject;
        public DamageEnemies NormalSlashDamager;
        public NailSlash AlternateSlash;
        public NailSlash DownSlash;
        public GameObject DownSlashObject;
        public DamageEnemies DownSlashDamager;
        public GameObject AltDownSlashObject;
        public GameObject ChargeSlash;
        public GameObject DashStab;
        public GameObject DashStabAlt;
    }

    public static HeroController instance;

    public static HeroController SilentInstance
    {
        get { return instance; }
    }

    public HeroControllerStates cState = new HeroControllerStates();
    public PlayerData playerData
    {
        get { return PlayerData.instance; }
    }

    public ActorStates hero_state;
    public DamageMode damageMode;
    public bool acceptingInput = true;
    public bool controlReqlinquished;
    public bool isHeroInPosition = true;
    public bool readyToAttack;
    public bool dashingDown;
    public float parryInvulnTimer;
    public float DASH_SPEED = 20f;
    public float RUN_SPEED = 8f;

    public Rigidbody2D rb2d;
    public HeroAnimationController AnimCtrl;
    public HeroAudioController AudioCtrl;
    public HeroBox heroBox;
    public InputHandler inputHandler;
    public SpriteFlash spriteFlasher;
    public HeroLight heroLight;
    public NailSlash doubleNailSlash;
    public PlayMakerFSM sprintFSM;
    public PlayMakerFSM silkSpecialFSM;
    public PlayMakerFSM damageEffectFSM;
    public PlayMakerFSM crestAttacksFSM;
    public PlayMakerFSM skillEventTarget;

    public RunEffects runEffectPrefab;
    public GameObject hardLandingEffectPrefab;
    public GameObject takeHitSingleEffectPrefab;
    public GameObject takeHitDoubleEffectPrefab;
    public GameObject takeHitDoubleFlameEffectPrefab;
    public GameObject takeHitDoubleBlackThreadEffectPrefab;
    public GameObject takeHitBlackHealthNullifyPrefab;
    public GameObject mossDamageEffectPrefab;
    public GameObject heroDeathPrefab;
    public GameObject spikeDeathPrefab;
    public GameObject acidDeathPrefab;
    public GameObject lavaDeathPrefab;
    public GameObject coalDeathPrefab;
    public GameObject coalSpikeDeathPrefab;
    public GameObject zapDeathPrefab;
    public GameObject sinkDeathPrefab;
    public GameObject steamDeathPrefab;
    public DashEffect backDashPrefab;
    public GameObject dashBurstPrefab;

    public RandomAudioClipTable attackAudioTable;
    public RandomAudioClipTable woundAudioTable;
    public RandomAudioClipTable woundHeavyAudioTable;
    public RandomAudioClipTable woundFrostAudioTable;
    public RandomAudioClipTable hazardDamageAudioTable;
    public RandomAudioClipTable pitFallAudioTable;
    public RandomAudioClipTable deathAudioTable;
    public RandomAudioClipTable gruntAudioTable;

    private ConfigGroup[] configs = new ConfigGroup[0];
    private ConfigGroup currentConfigGroup;
    private NailSlash _slashComponent;
    private DamageEnemies currentSlashDamager;
    private NailSlash normalSlash;
    private NailSlash alternateSlash;
    private NailSlash downSlash;
    private bool airDashed;
    private bool dashQueuing;
    private int dashQueueSteps;
    private float dash_timer;
    private float recoil_timer;
    private float nailChargeTimer;
    private float attack_time;
    private float attackDuration = 0.35f;
    private float attack_cooldown;
    private float toolThrowTime;
    private float toolThrowDuration = 0.3f;
    private int attackQueueSteps;
    private bool attackQueuing;
    private bool startWithAttack;
    private ToolItem willThrowTool;
    private double canThrowTime;
    private bool gravityOn = true;
    private int animationControlVersion;

    // How long a dash and a damage recoil last, and for how many physics steps a dash press waits.
    private const float DashTime = 0.2f;
    private const float RecoilTime = 0.1f;
    private const int DashQueueStepLimit = 8;

    public ConfigGroup CurrentConfigGroup
    {
        get { return currentConfigGroup; }
    }

    public float CurrentNailChargeTime
    {
        get { return nailChargeTimer; }
    }

    private void Awake()
    {
        instance = this;
        if (inputHandler == null)
        {
            inputHandler = InputHandler.Instance;
        }
        if (rb2d == null)
        {
            rb2d = GetComponent<Rigidbody2D>();
        }
        if (AnimCtrl == null)
        {
            AnimCtrl = GetComponent<HeroAnimationController>();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (parryInvulnTimer > 0f)
        {
            parryInvulnTimer -= Time.deltaTime;
        }
        if (attack_cooldown > 0f)
        {
            attack_cooldown -= Time.deltaTime;
        }
        if (cState.attacking)
        {
            attack_time += Time.deltaTime;
            if (attack_time >= attackDuration)
            {
                CancelAttack();
            }
        }
        if (cState.isToolThrowing)
        {
            toolThrowTime += Time.deltaTime;
            if (toolThrowTime >= toolThrowDuration)
            {
                ThrowToolEnd();
            }
        }
        if (inputHandler == null)
        {
            inputHandler = InputHandler.Instance;
        }
        if (!acceptingInput || controlReqlinquished || inputHandler == null || inputHandler.inputActions == null)
        {
            return;
        }
        HeroActions actions = inputHandler.inputActions;
        if (actions.Attack.WasPressed && CanAttack())
        {
            DoAttack();
        }
        if (actions.Dash.WasPressed)
        {
            HeroDashPressed();
        }
        if (actions.Jump.WasPressed && cState.onGround)
        {
            HeroJump();
        }
        if (actions.QuickCast.WasPressed && CanThrowTool(false))
        {
            // The tool bound to the pressed direction in the equipped crest's attack slots.
            AttackToolBinding pressed = actions.Up.IsPressed ? AttackToolBinding.Up : actions.Down.IsPressed ? AttackToolBinding.Down : AttackToolBinding.Neutral;
            ToolCrest crest = playerData != null ? ToolItemManager.GetCrestByName(playerData.CurrentCrestID) : null;
            System.Collections.Generic.List<ToolCrestsData.SlotData> slots = crest != null ? playerData.ToolEquips.GetData(crest.name).Slots : null;
            willThrowTool = null;
            for (int i = 0; slots != null && i < slots.Count && i < crest.Slots.Length && willThrowTool == null; i++)
            {
                if (crest.Slots[i].AttackBinding == pressed && (crest.Slots[i].Type == ToolItemType.Skill || crest.Slots[i].Type == ToolItemType.Red))
                {
                    willThrowTool = ToolItemManager.GetToolByName(slots[i].EquippedTool);
                }
            }
            ThrowTool(false);
        }
    }

    private void FixedUpdate()
    {
        if (cState.onGround)
        {
            airDashed = false;
        }
        if (cState.downspikeInvulnerabilitySteps > 0)
        {
            cState.downspikeInvulnerabilitySteps--;
        }
        if (cState.dashing)
        {
            dash_timer += Time.deltaTime;
            if (dash_timer >= DashTime)
            {
                CancelDash(false);
            }
        }
        else if (dashQueuing)
        {
            // A press that came while the hero could not dash starts the dash once she can, if it is still fresh.
            if (CanDash())
            {
                HeroDash();
            }
            else if (++dashQueueSteps > DashQueueStepLimit)
            {
                dashQueuing = false;
            }
        }
        if (cState.recoiling)
        {
            recoil_timer += Time.deltaTime;
            if (recoil_timer >= RecoilTime)
            {
                CancelDamageRecoilSimple();
            }
        }
    }

    public bool CanInput()
    {
        return acceptingInput && !controlReqlinquished;
    }

    public bool CanAttack()
    {
        return attack_cooldown <= 0f && !cState.attacking && !cState.dashing && !cState.dead && !controlReqlinquished;
    }

    public void DoAttack()
    {
        attack_cooldown = attackDuration;
        if (inputHandler != null && inputHandler.inputActions != null && inputHandler.inputActions.Up.IsPressed)
        {
            Attack(AttackDirection.upward);
        }
        else if (inputHandler != null && inputHandler.inputActions != null && inputHandler.inputActions.Down.IsPressed && !cState.onGround)
        {
            Attack(AttackDirection.downward);
        }
        else
        {
            Attack(AttackDirection.normal);
        }
    }

    public void Attack(AttackDirection attackDir)
    {
        if (currentConfigGroup != null)
        {
            normalSlash = currentConfigGroup.NormalSlash;
            alternateSlash = currentConfigGroup.AlternateSlash;
            downSlash = currentConfigGroup.DownSlash;
        }
        cState.attacking = true;
        cState.attackingUp = attackDir == AttackDirection.upward;
        cState.downAttacking = attackDir == AttackDirection.downward;
        cState.attackingDown = cState.downAttacking;
        cState.attackCount++;
        attack_time = 0f;
        if (attackDir == AttackDirection.upward)
        {
            _slashComponent = null;
        }
        else if (attackDir == AttackDirection.downward)
        {
            _slashComponent = downSlash;
        }
        else
        {
            _slashComponent = cState.altAttack ? alternateSlash : normalSlash;
            cState.altAttack = !cState.altAttack;
        }
        currentSlashDamager = _slashComponent != null ? _slashComponent.EnemyDamager : null;
        if (_slashComponent != null)
        {
            _slashComponent.StartSlash();
        }
    }

    public void CancelAttack()
    {
        cState.attacking = false;
        cState.attackingUp = false;
        cState.attackingDown = false;
        cState.downAttacking = false;
        attack_time = 0f;
        if (_slashComponent != null)
        {
            _slashComponent.CancelAttack(true);
        }
        _slashComponent = null;
        // A slash started outside this attack and still out ends with it.
        foreach (NailSlash slash in GetComponentsInChildren<NailSlash>())
        {
            if (slash.IsSlashOut)
            {
                slash.CancelAttack(true);
            }
        }
    }

    public bool CanDash()
    {
        return !cState.dashing && !cState.dead && cState.dashCooldownTimer <= 0f && !controlReqlinquished;
    }

    public void HeroDashPressed()
    {
        if (CanDash())
        {
            HeroDash();
        }
        else
        {
            dashQueuing = true;
            dashQueueSteps = 0;
        }
    }

    public void HeroDash()
    {
        DashStart();
    }

    public void DashStart()
    {
        cState.dashing = true;
        dash_timer = 0f;
        airDashed = !cState.onGround;
        cState.airDashing = airDashed;
        dashQueuing = false;
        if (rb2d != null)
        {
            rb2d.linearVelocity = new Vector2(cState.facingRight ? DASH_SPEED : -DASH_SPEED, 0f);
        }
    }

    public void CancelDash(bool sendEvent)
    {
        cState.dashing = false;
        cState.airDashing = false;
        cState.backDashing = false;
    }

    public void StartDashEffect()
    {
    }

    public void HeroJump()
    {
        HeroJump(true);
    }

    /// <summary>
    /// This stub only clears onGround; the game's jump also gives the hero upward velocity.
    /// </summary>
    public void HeroJump(bool checkFromGround)
    {
        cState.onGround = false;
    }

    public void HeroJumpNoEffect()
    {
        HeroJump(false);
    }

    public float GetRunSpeed()
    {
        return RUN_SPEED;
    }

    public void FaceLeft()
    {
        cState.facingRight = false;
        Vector3 scale = transform.localScale;
        scale.x = Mathf.Abs(scale.x);
        transform.localScale = scale;
    }

    public void FaceRight()
    {
        cState.facingRight = true;
        Vector3 scale = transform.localScale;
        scale.x = -Mathf.Abs(scale.x);
        transform.localScale = scale;
    }

    public void FlipSprite()
    {
        if (cState.facingRight)
        {
            FaceLeft();
        }
        else
        {
            FaceRight();
        }
    }

    public void RelinquishControl()
    {
        controlReqlinquished = true;
        acceptingInput = false;
        if (rb2d != null)
        {
            rb2d.linearVelocity = Vector2.zero;
        }
    }

    public void RelinquishControlNotVelocity()
    {
        controlReqlinquished = true;
        acceptingInput = false;
    }

    public void RegainControl()
    {
        controlReqlinquished = false;
        acceptingInput = true;
    }

    public void AffectedByGravity(bool gravityApplies)
    {
        gravityOn = gravityApplies;
        if (rb2d != null)
        {
            rb2d.gravityScale = gravityApplies ? 1f : 0f;
        }
    }

    public void ResetGravity()
    {
        AffectedByGravity(true);
    }

    public void SetDamageMode(DamageMode newDamageMode)
    {
        damageMode = newDamageMode;
    }

    public bool CanTakeDamage()
    {
        return damageMode != DamageMode.NO_DAMAGE && !cState.dead && !cState.invulnerable && !cState.transitioning
            && !cState.hazardDeath && !cState.hazardRespawning && cState.downspikeInvulnerabilitySteps <= 0
            && parryInvulnTimer <= 0f && (playerData == null || !playerData.isInvincible);
    }

    public void TakeDamage(GameObject go, CollisionSide damageSide, int damageAmount, HazardType hazardType, DamagePropertyFlags damagePropertyFlags = DamagePropertyFlags.None)
    {
        bool ignoreInvuln = (damagePropertyFlags & DamagePropertyFlags.IgnoreInvuln) != 0;
        if (!ignoreInvuln && !CanTakeDamage())
        {
            return;
        }
        if (damageMode == DamageMode.HAZARD_ONLY && hazardType == HazardType.ENEMY)
        {
            return;
        }
        if (damageAmount > 0)
        {
            TakeHealth(damageAmount);
            HeroDamaged();
            if (playerData != null && playerData.health <= 0)
            {
                cState.dead = true;
            }
            else if (hazardType == HazardType.ENEMY)
            {
                StartRecoil(damageSide, damageAmount);
            }
        }
    }

    public void DoSpecialDamage(int damageAmount, bool isFrostDamage, string damageTypeName, bool canDie, bool justTakeHealth, bool doFlash, bool doKnockback)
    {
        if (damageAmount <= 0 || cState.dead)
        {
            return;
        }
        TakeHealth(damageAmount);
        if (!justTakeHealth)
        {
            HeroDamaged();
        }
        if (playerData != null && playerData.health <= 0)
        {
            if (canDie)
            {
                cState.dead = true;
            }
            else
            {
                playerData.health = 1;
            }
        }
    }

    public void HeroDamaged()
    {
        cState.attacking = false;
    }

    public void TakeHealth(int amount)
    {
        if (playerData != null)
        {
            playerData.TakeHealth(amount, false, false);
        }
    }

    public void AddHealth(int amount)
    {
        if (playerData != null)
        {
            playerData.AddHealth(amount);
        }
    }

    public bool CanBind()
    {
        return playerData != null && playerData.silk >= playerData.SilkSkillCost && !cState.dead && CanInput();
    }

    public void TakeSilk(int amount)
    {
        if (playerData != null)
        {
            playerData.TakeSilk(amount);
        }
    }

    public void AddSilk(int amount, bool heroEffect)
    {
        if (playerData != null)
        {
            playerData.AddSilk(amount);
        }
    }

    public bool CanRecoil()
    {
        return !cState.recoilFrozen && !controlReqlinquished && !cState.dead;
    }

    public void StartRecoil(CollisionSide impactSide, int damageAmount)
    {
        if (!CanRecoil())
        {
            return;
        }
        cState.recoiling = true;
        recoil_timer = 0f;
        cState.recoilingLeft = impactSide == CollisionSide.right;
        cState.recoilingRight = impactSide == CollisionSide.left;
    }

    public void RecoilDown()
    {
        cState.recoiling = true;
        recoil_timer = 0f;
    }

    public bool CanCustomRecoil()
    {
        return CanRecoil();
    }

    public void CancelRecoilHorizontal()
    {
        cState.recoilingLeft = false;
        cState.recoilingRight = false;
    }

    public void CancelDamageRecoilSimple()
    {
        cState.recoiling = false;
        CancelRecoilHorizontal();
    }

    public void CancelBounce()
    {
        cState.bouncing = false;
    }

    public void DownspikeBounce(bool harpoonRecoil, object bounceConfig = null)
    {
        cState.bouncing = true;
        cState.downAttacking = false;
    }

    public void StartDownspikeInvulnerability()
    {
        cState.downspikeInvulnerabilitySteps = 5;
    }

    public void StartDownspikeInvulnerabilityLong()
    {
        cState.downspikeInvulnerabilitySteps = 15;
    }

    public void CrossStitchInvuln()
    {
        parryInvulnTimer = 0.5f;
    }

    public bool CheckParry(DamageHero damageHero)
    {
        return cState.parrying;
    }

    public void NailParry()
    {
        parryInvulnTimer = 0.25f;
    }

    public bool CanBeGrabbed(bool ignoreParryState)
    {
        return !cState.dead && !cState.transitioning && (ignoreParryState || !cState.parrying);
    }

    public bool CanBeBarnacleGrabbed()
    {
        return CanBeGrabbed(false);
    }

    public bool WillDoBellBindHit()
    {
        return false;
    }

    public bool CanCast()
    {
        return CanInput() && !cState.dead;
    }

    public bool CanDoSpecial()
    {
        return CanCast();
    }

    public bool CanNailArt()
    {
        return nailChargeTimer > 0f && !cState.dead;
    }

    public bool CanNailCharge()
    {
        return CanInput() && !cState.attacking;
    }

    public void CancelNailCharge()
    {
        nailChargeTimer = 0f;
        cState.nailCharging = false;
    }

    public bool CanTryHarpoonDash()
    {
        return CanInput();
    }

    public bool CanThrowTool(bool isAutoThrow)
    {
        return CanInput() && !cState.isToolThrowing && Time.timeAsDouble >= canThrowTime;
    }

    public bool CanThrowTool(ToolItem tool, AttackToolBinding binding, bool reportFailure)
    {
        return tool != null && CanThrowTool(false);
    }

    public void ThrowTool(bool isAutoThrow)
    {
        cState.isToolThrowing = true;
        cState.toolThrowCount++;
        toolThrowTime = 0f;
        // The next throw waits for the thrown tool's cooldown.
        canThrowTime = Time.timeAsDouble + (willThrowTool != null ? willThrowTool.Usage.ThrowCooldown : 0f);
    }

    public void ThrowToolEnd()
    {
        cState.isToolThrowing = false;
        cState.throwingToolVertical = 0;
        willThrowTool = null;
    }

    public bool CheckTouchingGround()
    {
        return cState.onGround;
    }

    /// <summary>
    /// Always false in this stub; the game's check looks for a wall beside the hero.
    /// </summary>
    public bool CheckTouchingWall()
    {
        return false;
    }

    /// <summary>
    /// Returns the start point unchanged in this stub; the game's version casts downward to find
    /// the ground.
    /// </summary>
    public Vector3 FindGroundPoint(Vector2 startPoint, bool useExtended)
    {
        return new Vector3(startPoint.x, startPoint.y, transform.position.z);
    }

    public void MoveTo(Vector2 position, Action onReached)
    {
        transform.position = new Vector3(position.x, position.y, transform.position.z);
        if (onReached != null)
        {
            onReached();
        }
    }

    public void ResetHardLandingTimer()
    {
    }

    public void ForceHardLanding()
    {
        cState.onGround = true;
    }

    public void FaultyStart()
    {
    }

    public void StartAnimationControl()
    {
        animationControlVersion++;
    }

    public void StartAnimationControl(int version)
    {
        if (version == animationControlVersion)
        {
            animationControlVersion++;
        }
    }

    public int StopAnimationControlVersioned()
    {
        return animationControlVersion;
    }

    public void StartAnimationControlToIdleForcePlay()
    {
        animationControlVersion++;
    }

    public void DetachHeroLight()
    {
        if (heroLight != null)
        {
            heroLight.transform.SetParent(null);
        }
    }

    public void ReattachHeroLight()
    {
        if (heroLight != null)
        {
            heroLight.transform.SetParent(transform);
        }
    }
}
