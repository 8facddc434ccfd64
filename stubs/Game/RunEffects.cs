// Stand-in for the game's RunEffects: the dust effect played while the hero runs.
using UnityEngine;

public class RunEffects : MonoBehaviour
{
    public bool isPlaying;
    public bool isHeroEffect;
    public bool isSprint;

    public void StartEffect(bool isHero, bool doSprint)
    {
        isHeroEffect = isHero;
        isSprint = doSprint;
        isPlaying = true;
    }

    public void Stop()
    {
        isPlaying = false;
    }
}
