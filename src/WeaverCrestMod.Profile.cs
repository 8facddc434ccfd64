/*
 * Declares two enums for attack profiles and move phases, each defaulting to None at zero.
 */
namespace WeaverCrestMod;

internal enum WeaverAttackProfile
{
    None = 0,
    Light = 1,
    Heavy = 2,
    Up = 3,
    DownFirst = 4,
    Dash = 5,
    DashFlurry = 6
}

internal enum WeaverMovePhase
{
    None = 0,
    Startup = 1,
    Active = 2,
    Recovery = 3
}
