// Stand-in for the game's Walker: an enemy that walks left and right.
using UnityEngine;

public class Walker : MonoBehaviour
{
    public float walkSpeed = 1f;
    public int walkDirection;

    private float rightScale = 1f;

    public void Go(int direction)
    {
        walkDirection = direction;
        Vector3 scale = transform.localScale;
        scale.x = direction > 0 ? rightScale : -rightScale;
        transform.localScale = scale;
    }

    private void Update()
    {
        if (walkDirection != 0)
        {
            transform.position += new Vector3(walkDirection * walkSpeed * Time.deltaTime, 0f, 0f);
        }
    }
}
