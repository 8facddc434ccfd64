// Stand-in for the game's SilkSnare: a silk trap that blasts the enemies near it.
using System.Collections;
using UnityEngine;

public class SilkSnare : MonoBehaviour
{
    public bool hasBlasted;

    private Coroutine endRoutine;

    private void OnEnable()
    {
        hasBlasted = false;
        endRoutine = null;
    }

    private IEnumerator Blast()
    {
        hasBlasted = true;
        foreach (DamageEnemies damager in GetComponentsInChildren<DamageEnemies>(true))
        {
            damager.enabled = true;
            damager.StartDamage();
        }
        yield return null;
        gameObject.SetActive(false);
    }
}
