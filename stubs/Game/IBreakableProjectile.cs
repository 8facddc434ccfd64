// Stand-in for the game's IBreakableProjectile: a projectile that can be broken.
public interface IBreakableProjectile
{
    struct HitInfo
    {
        public bool isWall;
    }

    void QueueBreak(HitInfo hitInfo);
}
