// Stand-in for the game's FireballProjectile: a fireball thrown by an enemy.
using UnityEngine;

public class FireballProjectile : MonoBehaviour
{
}
