// Stand-in for the game's EnemyBullet: an enemy projectile that breaks on impact.
using UnityEngine;

public class EnemyBullet : MonoBehaviour
{
    public bool isBroken;

    public void Break()
    {
        isBroken = true;
        gameObject.SetActive(false);
    }
}
