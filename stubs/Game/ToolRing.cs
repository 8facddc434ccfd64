// Stand-in for the game's ToolRing: only the members the mod reads or patches.
using UnityEngine;

public class ToolRing : MonoBehaviour
{
    [SerializeField] private float speed = 28f;
    [SerializeField] private int hitsLeft = 3;
    [SerializeField] private float breakTimer = 5f;
    [SerializeField] private GameObject inertCog;

    private void Update()
    {
        breakTimer -= Time.deltaTime;
        if (breakTimer <= 0f)
        {
            Break();
        }
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        hitsLeft--;
        if (hitsLeft <= 0)
        {
            Break();
        }
    }

    private void OnDamagedEnemy(GameObject enemy)
    {
        hitsLeft--;
        if (hitsLeft <= 0)
        {
            Break();
        }
    }

    private void Break()
    {
        if (inertCog != null)
        {
            inertCog.transform.position = transform.position;
            inertCog.SetActive(true);
        }
        gameObject.SetActive(false);
    }
}
