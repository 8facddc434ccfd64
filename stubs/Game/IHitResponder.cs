// Stand-in for the game's IHitResponder: something that answers a hit.
public interface IHitResponder
{
    enum Response
    {
        None = 0,
        DamageEnemy = 1,
        Damaged = DamageEnemy,
        HitSuccessful = DamageEnemy,
        GenericHit = DamageEnemy,
        GeneralDamage = 2,
        Invincible = 3,
        Unhittable = 4
    }

    struct HitResponse
    {
        public Response response;

        public HitResponse(Response response)
        {
            this.response = response;
        }

        public static implicit operator Response(HitResponse hitResponse)
        {
            return hitResponse.response;
        }

        public static implicit operator HitResponse(Response response)
        {
            return new HitResponse(response);
        }
    }

    HitResponse Hit(HitInstance hitInstance);
}
