// Stand-in for the game's SilkPossession: the effect of silk taking hold of an enemy.
using UnityEngine;

public class SilkPossession : MonoBehaviour
{
    public GameObject enemy;
    public float offsetY;
    public bool isPossessing;

    public void SetEnemy(GameObject enemyObject)
    {
        enemy = enemyObject;
    }

    public void SetOffsetY(float offset)
    {
        offsetY = offset;
    }

    public void PlayPossess()
    {
        isPossessing = true;
        if (enemy != null)
        {
            transform.position = enemy.transform.position + new Vector3(0f, offsetY, 0f);
        }
    }
}
