// Stand-in for the game's LineOfSightDetector: whether an enemy can see the hero past the terrain.
using UnityEngine;

public class LineOfSightDetector : MonoBehaviour
{
    public bool CanSeeHero
    {
        get
        {
            HeroController hero = HeroController.instance;
            if (hero == null || !isActiveAndEnabled)
            {
                return false;
            }
            RaycastHit2D hit = Physics2D.Linecast(transform.position, hero.transform.position, 1 << 8);
            return hit.collider == null;
        }
    }
}
