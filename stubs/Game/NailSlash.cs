// Stand-in for the game's NailSlash: one nail slash of the hero.
using UnityEngine;

public class NailSlash : NailAttackBase
{
    private PolygonCollider2D poly;

    private void Awake()
    {
        poly = GetComponent<PolygonCollider2D>();
    }

    public void StartSlash()
    {
        gameObject.SetActive(true);
        if (poly != null)
        {
            poly.enabled = true;
        }
        OnPlaySlash();
    }

    public void CancelAttack(bool forceHide)
    {
        EndSlash();
        if (poly != null)
        {
            poly.enabled = false;
        }
        if (forceHide)
        {
            gameObject.SetActive(false);
        }
    }

    public void OnAnimationEventTriggered()
    {
        if (poly != null)
        {
            poly.enabled = IsSlashOut;
        }
    }
}
