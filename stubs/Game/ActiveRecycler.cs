// Stand-in for the game's ActiveRecycler: gives a spawned object back to the pool after a set time.
using UnityEngine;

public class ActiveRecycler : MonoBehaviour
{
    public float recycleTime;

    private float timer;

    private void OnEnable()
    {
        timer = recycleTime;
    }

    private void Update()
    {
        if (recycleTime <= 0f)
        {
            return;
        }
        timer -= Time.deltaTime;
        if (timer <= 0f)
        {
            gameObject.Recycle();
        }
    }
}
