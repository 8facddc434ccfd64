// Stand-in for the game's GrassCut: grass that is cut by attacks.
using UnityEngine;

public class GrassCut : MonoBehaviour
{
    public bool isCut;

    public static bool ShouldCut(Collider2D collision)
    {
        return collision != null && collision.GetComponentInParent<DamageEnemies>() != null;
    }

    public void Cut(Collider2D collision)
    {
        isCut = true;
    }
}
