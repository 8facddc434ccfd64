// Stand-in for the game's BattleSceneEnemy: an enemy kept hidden until its battle wave starts.
using UnityEngine;

public class BattleSceneEnemy : MonoBehaviour
{
    public void SetActive(bool value)
    {
        gameObject.SetActive(value);
    }
}
