// Stand-in for the game's IProjectile: a projectile told when its velocity was set from outside.
public interface IProjectile
{
    void VelocityWasSet();
}
