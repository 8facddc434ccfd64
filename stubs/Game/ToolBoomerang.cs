// Stand-in for the game's ToolBoomerang: only the members the mod reads or patches.
using UnityEngine;

public class ToolBoomerang : MonoBehaviour
{
    private enum States
    {
        Inactive,
        Thrown,
        Returning,
        Broken
    }

    [SerializeField] private Rigidbody2D body;

    private Vector2 bodyVelocity;
    private States currentState;

    private void OnEnable()
    {
        if (body == null)
        {
            body = GetComponent<Rigidbody2D>();
        }
        StartBodyControl();
    }

    private void StartBodyControl()
    {
        currentState = States.Thrown;
        if (body != null)
        {
            bodyVelocity = body.linearVelocity;
        }
    }

    private void FixedUpdate()
    {
        if (currentState == States.Thrown && body != null)
        {
            body.linearVelocity = bodyVelocity;
        }
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        Break();
    }

    public void Break()
    {
        currentState = States.Broken;
        bodyVelocity = Vector2.zero;
        if (body != null)
        {
            body.linearVelocity = Vector2.zero;
        }
        gameObject.SetActive(false);
    }
}
