// Stand-in for the game's DashStabNailAttack: the hero's dash stab.
using UnityEngine;

public class DashStabNailAttack : NailAttackBase
{
    public int hitCount;

    public void OnSlashStarting()
    {
        gameObject.SetActive(true);
        OnPlaySlash();
    }

    public void OnAnimationEventTriggered()
    {
        EndSlash();
    }

    public void OnCancelAttack()
    {
        EndSlash();
    }

    public void FullCancelAttack()
    {
        EndSlash();
        gameObject.SetActive(false);
    }

    public void OnHitTrigger()
    {
        hitCount++;
    }
}
