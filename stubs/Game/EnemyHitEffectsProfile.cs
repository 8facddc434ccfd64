// Stand-in for the game's EnemyHitEffectsProfile: the kinds of effects an enemy shows when hit.
using UnityEngine;

public class EnemyHitEffectsProfile : ScriptableObject
{
    public enum EffectsTypes
    {
        None,
        Minimal,
        Standard,
        Full,
        Generic,
        Normal,
        NeutralLevel2
    }
}
