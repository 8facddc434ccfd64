// Stand-in for the game's IHitEffectReciever: something that shows the effects of a hit.
public interface IHitEffectReciever
{
    void ReceiveHitEffect(HitInstance hitInstance);
}
