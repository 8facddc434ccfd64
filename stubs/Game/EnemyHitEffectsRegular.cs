// Stand-in for the game's EnemyHitEffectsRegular: an enemy's regular hit effects.
using UnityEngine;

public class EnemyHitEffectsRegular : MonoBehaviour, IHitEffectReciever
{
    public Vector3 EffectOrigin;
    public int hitEffectsReceived;

    public void ReceiveHitEffect(HitInstance hitInstance)
    {
        hitEffectsReceived++;
    }
}
