// Stand-in for the game's DamageHero: a hitbox that hurts the hero on contact.
using System.Collections.Generic;
using GlobalEnums;
using UnityEngine;

public class DamageHero : MonoBehaviour
{
    private static readonly HashSet<DamageHero> toggledDamagedHeroes = new HashSet<DamageHero>();

    public int damageDealt = 1;
    public HazardType hazardType = HazardType.ENEMY;
    public bool canClashTink;
    public bool forceParry;
    public bool noClashFreeze;
    public bool noBounceCooldown;
    public bool isSpikes;

    private Collider2D collider;
    private HealthManager healthManager;
    private float cooldownTimer;

    public bool CanCauseDamage
    {
        get { return isActiveAndEnabled && cooldownTimer <= 0f; }
    }

    private void Awake()
    {
        collider = GetComponent<Collider2D>();
        healthManager = GetComponentInParent<HealthManager>();
    }

    private void OnEnable()
    {
        cooldownTimer = 0f;
    }

    private void OnDisable()
    {
    }

    private void OnDestroy()
    {
        toggledDamagedHeroes.Remove(this);
    }

    private void Update()
    {
        if (cooldownTimer > 0f)
        {
            cooldownTimer -= Time.deltaTime;
        }
    }

    public bool IsDamagerSpikes()
    {
        return isSpikes || hazardType == HazardType.SPIKES;
    }

    public void SetCooldown(float cooldown)
    {
        cooldownTimer = cooldown;
    }

    public void Test()
    {
        HeroController hero = HeroController.instance;
        if (hero == null || !CanCauseDamage || damageDealt <= 0)
        {
            return;
        }
        if (hero.CheckParry(this))
        {
            return;
        }
        CollisionSide side = transform.position.x > hero.transform.position.x ? CollisionSide.right : CollisionSide.left;
        hero.TakeDamage(gameObject, side, damageDealt, hazardType, DamagePropertyFlags.None);
    }

    public bool TryClashTinkCollider(Collider2D otherCollider)
    {
        if (!canClashTink || otherCollider == null || !isActiveAndEnabled)
        {
            return false;
        }
        SetCooldown(0.1f);
        return true;
    }

    public static void ResetRecordedDamagers()
    {
        foreach (DamageHero damager in toggledDamagedHeroes)
        {
            if (damager != null)
            {
                damager.enabled = true;
            }
        }
        toggledDamagedHeroes.Clear();
    }
}
