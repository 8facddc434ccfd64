// Stand-in for the game's HealthManager: an enemy's health, hits, invincibility and death.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HealthManager : MonoBehaviour, IHitResponder
{
    public enum EnemySize
    {
        Small,
        Medium,
        Large
    }

    private static readonly List<HealthManager> activeEnemies = new List<HealthManager>();

    public int hp = 10;
    public bool isDead;
    public int overFlowHp;
    public bool IsInvincible;
    public int InvincibleFromDirection = -1;
    public Vector3 EffectOrigin;
    public float stunDamageTaken;
    public int smallGeoDrops;
    public int mediumGeoDrops;
    public int largeGeoDrops;
    public int shellShardDrops;
    public List<GameObject> itemDrops = new List<GameObject>();

    private int initHp;
    private EnemySize enemySize;
    private bool bigEnemyDeath;
    private Collider2D boxCollider;
    private BattleScene battleScene;
    private GameObject slashImpactPrefab;

    public event Action OnDeath;

    public Vector3 TargetPoint
    {
        get
        {
            Collider2D collider = boxCollider != null ? boxCollider : GetComponent<Collider2D>();
            return collider != null ? collider.bounds.center : transform.position;
        }
    }

    private void Awake()
    {
        initHp = hp;
        boxCollider = GetComponent<Collider2D>();
    }

    private void OnEnable()
    {
        if (!activeEnemies.Contains(this))
        {
            activeEnemies.Add(this);
        }
    }

    private void OnDisable()
    {
        activeEnemies.Remove(this);
    }

    public static IEnumerable<HealthManager> EnumerateActiveEnemies()
    {
        return activeEnemies.ToArray();
    }

    public bool GetIsDead()
    {
        return isDead;
    }

    public IHitResponder.HitResponse Hit(HitInstance hitInstance)
    {
        if (isDead)
        {
            return IHitResponder.Response.None;
        }
        int cardinal = DirectionUtils.GetCardinalDirection(hitInstance.Direction);
        if (!hitInstance.IgnoreInvulnerable && IsBlockingByDirection(cardinal, hitInstance.AttackType, hitInstance.SpecialType))
        {
            return IHitResponder.Response.Invincible;
        }
        int damage = Mathf.RoundToInt(hitInstance.DamageDealt * hitInstance.Multiplier);
        if (damage <= 0)
        {
            return IHitResponder.Response.GeneralDamage;
        }
        ApplyStunDamage(hitInstance.StunDamage);
        TakeDamage(damage, hitInstance.NonLethal);
        return IHitResponder.Response.DamageEnemy;
    }

    public bool IsBlockingByDirection(int cardinalDirection, AttackTypes attackType, SpecialTypes specialType)
    {
        if (!IsInvincible)
        {
            return false;
        }
        return InvincibleFromDirection < 0 || InvincibleFromDirection == cardinalDirection;
    }

    public void ApplyExtraDamage(int damageAmount)
    {
        if (!isDead)
        {
            TakeDamage(damageAmount, false);
        }
    }

    public void ApplyExtraDamage(HitInstance hitInstance)
    {
        if (!isDead)
        {
            TakeDamage(Mathf.RoundToInt(hitInstance.DamageDealt * hitInstance.Multiplier), hitInstance.NonLethal);
        }
    }

    public bool ApplyTagDamage(DamageTag.DamageTagInstance damageTagInstance)
    {
        if (isDead || damageTagInstance.amount <= 0)
        {
            return false;
        }
        TakeDamage(damageTagInstance.amount, false);
        return true;
    }

    public void ApplyStunDamage(float stunDamage)
    {
        stunDamageTaken += stunDamage;
    }

    public void StopStun()
    {
        stunDamageTaken = 0f;
    }

    public void SetGeoSmall(int amount)
    {
        smallGeoDrops = amount;
    }

    public void SetGeoMedium(int amount)
    {
        mediumGeoDrops = amount;
    }

    public void SetGeoLarge(int amount)
    {
        largeGeoDrops = amount;
    }

    public void SetShellShards(int amount)
    {
        shellShardDrops = amount;
    }

    public void ClearItemDropsBattleScene()
    {
        itemDrops.Clear();
    }

    /// <summary>
    /// The geo and shell shard counts set above are only stored, and this Die spawns nothing from
    /// them, while the game's HealthManager spawns its drops when the enemy dies.
    /// </summary>
    public void Die()
    {
        if (isDead)
        {
            return;
        }
        isDead = true;
        hp = 0;
        if (battleScene != null)
        {
            battleScene.DecrementEnemy();
        }
        EnemyDeathEffects deathEffects = GetComponent<EnemyDeathEffects>();
        if (deathEffects != null)
        {
            deathEffects.ReceiveDeathEvent();
        }
        if (OnDeath != null)
        {
            OnDeath();
        }
    }

    private void TakeDamage(int damage, bool nonLethal)
    {
        hp -= damage;
        if (hp <= 0)
        {
            if (nonLethal)
            {
                hp = 1;
            }
            else
            {
                Die();
            }
        }
    }
}
