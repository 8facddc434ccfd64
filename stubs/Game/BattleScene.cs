// Stand-in for the game's BattleScene: an arena fight made of waves of enemies.
using System.Collections.Generic;
using UnityEngine;

public class BattleScene : MonoBehaviour
{
    public List<BattleWave> waves = new List<BattleWave>();
    public int currentWave;
    public int enemiesLeft;

    private bool started;

    public void DecrementEnemy()
    {
        if (enemiesLeft > 0)
        {
            enemiesLeft--;
        }
    }

    public void CheckEnemies()
    {
        enemiesLeft = 0;
        BattleWave wave = currentWave >= 0 && currentWave < waves.Count ? waves[currentWave] : null;
        if (wave == null)
        {
            return;
        }
        foreach (HealthManager enemy in wave.GetComponentsInChildren<HealthManager>())
        {
            if (!enemy.GetIsDead())
            {
                enemiesLeft++;
            }
        }
    }
}
