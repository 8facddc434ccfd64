// Stand-in for the game's BreakableObject: scenery that breaks when an attack touches it.
using UnityEngine;

public class BreakableObject : MonoBehaviour
{
    public bool isBroken;

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!isBroken && collision != null && collision.GetComponentInParent<DamageEnemies>() != null)
        {
            isBroken = true;
        }
    }
}
