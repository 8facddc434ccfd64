// Stand-in for the game's global attack enums and physics layer constants: only the members the mod names.
public enum AttackTypes
{
    Generic,
    Nail
}

public enum SpecialTypes
{
    None
}

public enum PhysicsLayers
{
    DEFAULT = 0,
    TERRAIN = 8
}

public static class PhysicsConstants
{
    public const int ALL_TERRAIN_LAYER = 1 << 8;
}
