// Stand-in for the game's TinkEffect: a surface that deflects attacks with a tink.
using UnityEngine;

public class TinkEffect : MonoBehaviour, IHitResponder
{
    public bool IsActive = true;
    public bool RecoilHero = true;
    public int tinkCount;
    public Vector2 lastReactionPoint;

    public IHitResponder.HitResponse Hit(HitInstance hitInstance)
    {
        if (!IsActive || hitInstance.Source == null)
        {
            return IHitResponder.Response.None;
        }
        tinkCount++;
        DamageEnemies damager = hitInstance.Source.GetComponent<DamageEnemies>();
        if (damager != null)
        {
            int cardinal = DirectionUtils.GetCardinalDirection(hitInstance.Direction);
            if (cardinal == 0)
            {
                damager.OnBounceableTinkRight();
            }
            else if (cardinal == 1)
            {
                damager.OnBounceableTinkUp();
            }
            else if (cardinal == 2)
            {
                damager.OnBounceableTinkLeft();
            }
            else
            {
                damager.OnBounceableTinkDown();
            }
        }
        return IHitResponder.Response.None;
    }

    public bool TryDoTinkReactionNoDamager(GameObject obj, bool doCameraShake, bool doSound, bool doRecoil, ref Vector2 position)
    {
        if (!IsActive || obj == null)
        {
            return false;
        }
        tinkCount++;
        lastReactionPoint = position;
        return true;
    }
}
