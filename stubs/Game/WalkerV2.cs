// Stand-in for the game's WalkerV2: a walking enemy that turns towards the hero in its aggro range.
using UnityEngine;

public class WalkerV2 : MonoBehaviour
{
    public AlertRange AggroRange;
    public float walkSpeed = 1f;
    public bool isWalking;
    public float direction = 1f;

    private Transform hero;

    private void Start()
    {
        if (hero == null && HeroController.instance != null)
        {
            hero = HeroController.instance.transform;
        }
    }

    public void StartWalking()
    {
        isWalking = true;
    }

    public void ForceDirection(float newDirection)
    {
        direction = Mathf.Sign(newDirection);
    }

    private void Update()
    {
        if (!isWalking)
        {
            return;
        }
        if (hero != null && AggroRange != null && AggroRange.IsHeroInRange())
        {
            direction = Mathf.Sign(hero.position.x - transform.position.x);
        }
        transform.position += new Vector3(direction * walkSpeed * Time.deltaTime, 0f, 0f);
    }
}
