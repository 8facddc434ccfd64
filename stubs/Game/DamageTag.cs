// Stand-in for the game's DamageTag: a kind of lingering damage put on an enemy.
using UnityEngine;

public class DamageTag : ScriptableObject
{
    public struct DamageTagInstance
    {
        public int amount;
    }
}
