// Stand-in for the game's NailAttackBase: what every nail attack of the hero shares.
using UnityEngine;

public class NailAttackBase : MonoBehaviour
{
    public string animName;
    public bool IsSlashOut;

    private Vector3 scale = Vector3.one;
    private DamageEnemies enemyDamager;

    public DamageEnemies EnemyDamager
    {
        get
        {
            if (enemyDamager == null)
            {
                enemyDamager = GetComponent<DamageEnemies>();
            }
            return enemyDamager;
        }
    }

    public void OnPlaySlash()
    {
        IsSlashOut = true;
        transform.localScale = scale;
        DamageEnemies damager = EnemyDamager;
        if (damager != null)
        {
            damager.enabled = true;
            damager.StartDamage();
        }
        tk2dSpriteAnimator animator = GetComponent<tk2dSpriteAnimator>();
        if (animator != null && !string.IsNullOrEmpty(animName))
        {
            animator.Play(animName);
        }
    }

    protected void EndSlash()
    {
        IsSlashOut = false;
        DamageEnemies damager = EnemyDamager;
        if (damager != null)
        {
            damager.enabled = false;
        }
    }
}
