// Stand-in for the game's DamageEnemies: a hitbox that hands a HitInstance to the enemies it touches.
using System;
using System.Collections.Generic;
using GlobalEnums;
using UnityEngine;
using UnityEngine.Events;

public class DamageEnemies : MonoBehaviour
{
    public enum DirectionSourceOverrides
    {
        None
    }

    public AttackTypes attackType = AttackTypes.Generic;
    public SpecialTypes specialType = SpecialTypes.None;
    public bool useNailDamage;
    public float nailDamageMultiplier = 1f;
    public bool useHeroDamageAffectors;
    public int damageDealt;
    public int damageDealtOffset;
    public float DamageMultiplier = 1f;
    public float direction;
    public bool CircleDirection;
    public bool ignoreInvuln;
    public float magnitudeMult = 1f;
    public float stunDamage = 1f;
    public bool manualTrigger;
    public bool multiHitter;
    public int stepsPerHit = 1;
    public bool hitOnceUntilEnd;
    public bool canWeakHit;
    public bool endDamageEnemyExit;
    public bool AwardJournalKill = true;
    public GameObject[] slashEffectOverrides = new GameObject[0];
    public ToolItem RepresentingTool;
    public UnityEvent DealtDamage = new UnityEvent();
    public UnityEvent Tinked = new UnityEvent();

    private float[] damageMultPerHit = new float[0];
    private FreezeMomentTypes firstHitFreeze;
    private DirectionSourceOverrides directionSourceOverride;
    private HitSilkGeneration silkGeneration = HitSilkGeneration.Full;
    private bool onlyDamageEnemies;
    private bool preventDamage;
    private readonly List<GameObject> enemiesHit = new List<GameObject>();

    public event Action<GameObject> DamagedEnemyGameObject;
    public event Action<HealthManager> DamagedEnemyHealthManager;
    public event Action<Collider2D> WillDamageEnemyCollider;

    private void OnEnable()
    {
        ClearLists();
    }

    private void Start()
    {
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        if (!manualTrigger)
        {
            TryDoDamage(col, true);
        }
    }

    public void SetDirection(float newDirection)
    {
        direction = newDirection;
    }

    public void SetSilkGenerationNone()
    {
        silkGeneration = HitSilkGeneration.None;
    }

    public void setOnlyDamageEnemies(bool onlyDamageEnemies)
    {
        this.onlyDamageEnemies = onlyDamageEnemies;
    }

    public void ClearLists()
    {
        enemiesHit.Clear();
    }

    public void ClearPreventDamage()
    {
        preventDamage = false;
    }

    public void StartDamage()
    {
        preventDamage = false;
        ClearLists();
    }

    public bool TryDoDamage(Collider2D target, bool isFirstHit)
    {
        if (target == null || !isActiveAndEnabled || preventDamage)
        {
            return false;
        }
        return DoDamage(target, isFirstHit);
    }

    public bool DoDamage(Collider2D col, bool isFirstHit)
    {
        if (col == null)
        {
            return false;
        }
        if (WillDamageEnemyCollider != null)
        {
            WillDamageEnemyCollider(col);
        }
        return DoDamage(col.gameObject, isFirstHit);
    }

    public bool DoDamage(GameObject target, bool isFirstHit)
    {
        if (target == null || preventDamage)
        {
            return false;
        }
        HealthManager health = target.GetComponent<HealthManager>();
        if (health == null)
        {
            health = target.GetComponentInParent<HealthManager>();
        }
        GameObject hitObject = health != null ? health.gameObject : target;
        if (!multiHitter && enemiesHit.Contains(hitObject))
        {
            return false;
        }
        HitInstance hit = CreateHitInstance(isFirstHit);
        TinkEffect tink = target.GetComponent<TinkEffect>();
        if (tink != null && !onlyDamageEnemies)
        {
            enemiesHit.Add(hitObject);
            tink.Hit(hit);
            return false;
        }
        if (health == null)
        {
            return false;
        }
        enemiesHit.Add(hitObject);
        IHitResponder.Response response = health.Hit(hit);
        if (response != IHitResponder.Response.DamageEnemy)
        {
            return false;
        }
        if (DamagedEnemyGameObject != null)
        {
            DamagedEnemyGameObject(health.gameObject);
        }
        if (DamagedEnemyHealthManager != null)
        {
            DamagedEnemyHealthManager(health);
        }
        if (DealtDamage != null)
        {
            DealtDamage.Invoke();
        }
        return true;
    }

    public void OnBounceableTink()
    {
        OnTinked();
    }

    public void OnBounceableTinkDown()
    {
        OnTinked();
    }

    public void OnBounceableTinkUp()
    {
        OnTinked();
    }

    public void OnBounceableTinkLeft()
    {
        OnTinked();
    }

    public void OnBounceableTinkRight()
    {
        OnTinked();
    }

    private void OnTinked()
    {
        if (Tinked != null)
        {
            Tinked.Invoke();
        }
    }

    private HitInstance CreateHitInstance(bool isFirstHit)
    {
        int damage = damageDealt + damageDealtOffset;
        if (useNailDamage && PlayerData.instance != null)
        {
            damage = Mathf.RoundToInt(PlayerData.instance.nailDamage * nailDamageMultiplier);
        }
        int step = enemiesHit.Count;
        float stepMultiplier = multiHitter && damageMultPerHit != null && step < damageMultPerHit.Length ? damageMultPerHit[step] : 1f;
        return new HitInstance
        {
            Source = gameObject,
            IsFirstHit = isFirstHit,
            AttackType = attackType,
            SpecialType = specialType,
            RepresentingTool = RepresentingTool,
            DamageDealt = damage,
            Direction = direction,
            MagnitudeMultiplier = magnitudeMult,
            Multiplier = DamageMultiplier * stepMultiplier,
            SilkGeneration = silkGeneration,
            StunDamage = stunDamage,
            IgnoreInvulnerable = ignoreInvuln,
            IsHeroDamage = GetComponentInParent<HeroController>() != null,
            IsNailTag = attackType == AttackTypes.Nail,
            HitEffectsType = EnemyHitEffectsProfile.EffectsTypes.Full
        };
    }
}
