// Stand-in for the game's hero audio controller: remembers the last sound asked for.
using GlobalEnums;
using UnityEngine;

public class HeroAudioController : MonoBehaviour
{
    public HeroSounds lastSound;
    public int footstepCount;
    public bool footstepsGrace;

    public void PlaySound(HeroSounds soundEffect)
    {
        lastSound = soundEffect;
    }

    public void PlayFootstep()
    {
        footstepCount++;
    }

    public void AllowFootstepsGrace()
    {
        footstepsGrace = true;
    }
}
