// Stand-in for the game's HeroBox: the hero's hurtbox that hands enemy contact to the damager's test.
using UnityEngine;

public class HeroBox : MonoBehaviour
{
    public bool parryStance;
    public bool stunStance;

    private bool isHitBuffered;
    private GameObject lastDamagingObject;
    private DamageHero lastDamageHero;

    private void OnTriggerEnter2D(Collider2D otherCollider)
    {
        CheckForDamage(otherCollider.gameObject);
    }

    private void OnTriggerStay2D(Collider2D otherCollider)
    {
        CheckForDamage(otherCollider.gameObject);
    }

    private void LateUpdate()
    {
        if (isHitBuffered)
        {
            isHitBuffered = false;
            TakeDamageFromDamager(lastDamageHero, lastDamagingObject);
            lastDamageHero = null;
            lastDamagingObject = null;
        }
    }

    private void CheckForDamage(GameObject otherGameObject)
    {
        if (otherGameObject == null)
        {
            return;
        }
        DamageHero damageHero = otherGameObject.GetComponent<DamageHero>();
        if (damageHero == null || !damageHero.CanCauseDamage || damageHero.damageDealt <= 0)
        {
            return;
        }
        isHitBuffered = true;
        lastDamageHero = damageHero;
        lastDamagingObject = otherGameObject;
    }

    public void TakeDamageFromDamager(DamageHero damageHero, GameObject damagingObject)
    {
        // The damager's own test decides whether the hero is hurt, and hurts her.
        if (damageHero != null)
        {
            damageHero.Test();
        }
    }

    public void HeroBoxNormal()
    {
        parryStance = false;
        stunStance = false;
    }

    public void HeroBoxParryStance()
    {
        parryStance = true;
    }

    public void HeroBoxStunStance()
    {
        stunStance = true;
    }
}
