// Stand-in for the game's GlobalEnums namespace: only the enums and members the mod names.
namespace GlobalEnums
{
    public enum ActorStates
    {
        idle,
        running,
        airborne,
        no_input
    }

    public enum AttackDirection
    {
        normal,
        upward,
        downward
    }

    public static class AttackTypes
    {
        public const global::AttackTypes Nail = global::AttackTypes.Nail;
    }

    public enum CollisionSide
    {
        top,
        left,
        right,
        bottom,
        other
    }

    public enum DamageMode
    {
        FULL_DAMAGE,
        HAZARD_ONLY,
        NO_DAMAGE
    }

    [System.Flags]
    public enum DamagePropertyFlags
    {
        None = 0,
        IgnoreInvuln = 1,
        Spiky = 2
    }

    public enum FreezeMomentTypes
    {
        None,
        Nail,
        NailSlashImpact,
        NailClashEffect,
        AttackStronger,
        ExtraHitFreeze,
        DownStrikeObject,
        CoreBoomerangHit,
        HeroSprintImpact,
        MigratoryBirdTrance01,
        Soltuer
    }

    public enum GameState
    {
        INACTIVE,
        PLAYING,
        PAUSED
    }

    public enum HazardType
    {
        NON_HAZARD,
        ENEMY,
        SPIKES,
        DEEP_SPIKES,
        ACID,
        LAVA,
        PIT,
        COAL,
        COAL_SPIKES,
        ZAP,
        STEAM,
        HOT_SPRING,
        TAR,
        SHADOW_DASH,
        EXPLOSION,
        TOLL
    }

    public enum HeroActionButton
    {
        ATTACK,
        DASH
    }

    public enum HeroSounds
    {
        TAKE_HIT
    }

    public enum PhysLayers
    {
        DEFAULT = 0,
        ENEMIES = 11
    }
}
