// Stand-in for the game's ProjectileVelocityManager: keeps a projectile body at its desired velocity.
using UnityEngine;

public class ProjectileVelocityManager : MonoBehaviour
{
    public Vector2 DesiredVelocity;
}
