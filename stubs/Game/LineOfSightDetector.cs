// Stand-in for the game's LineOfSightDetector: whether an enemy can see the hero.
using UnityEngine;

public class LineOfSightDetector : MonoBehaviour
{
    private bool canSeeHero;

    public bool CanSeeHero
    {
        get { return canSeeHero; }
    }

    public void SetCanSeeHero(bool value)
    {
        canSeeHero = value;
    }
}
