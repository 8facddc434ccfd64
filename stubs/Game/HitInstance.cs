// Stand-in for the game's HitInstance: the data of one hit handed to a hit responder.
using UnityEngine;

public struct HitInstance
{
    public GameObject Source;
    public bool IsFirstHit;
    public AttackTypes AttackType;
    public SpecialTypes SpecialType;
    public NailElements NailElement;
    public ScriptableObject NailImbuement;
    public bool IsUsingNeedleDamageMult;
    public ToolItem RepresentingTool;
    public int DamageScalingLevel;
    public ToolDamageFlags ToolDamageFlags;
    public int DamageDealt;
    public float Direction;
    public float MagnitudeMultiplier;
    public float Multiplier;
    public EnemyHitEffectsProfile.EffectsTypes HitEffectsType;
    public HitSilkGeneration SilkGeneration;
    public float StunDamage;
    public bool IgnoreInvulnerable;
    public bool IsHeroDamage;
    public bool IsNailTag;
    public bool NonLethal;
    public bool CanTriggerBouncePod;
    public bool ForceNotWeakHit;
}
