// Stand-in for the game's HeroBox: the hero's hurtbox that turns enemy contact into damage.
using GlobalEnums;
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
        HeroController hero = HeroController.instance;
        if (hero == null || damageHero == null)
        {
            return;
        }
        CollisionSide side = damagingObject != null && damagingObject.transform.position.x > hero.transform.position.x
            ? CollisionSide.right
            : CollisionSide.left;
        hero.TakeDamage(damagingObject, side, damageHero.damageDealt, damageHero.hazardType, DamagePropertyFlags.None);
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
