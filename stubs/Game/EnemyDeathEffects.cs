// Stand-in for the game's EnemyDeathEffects: what an enemy leaves behind when it dies.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnemyDeathEffects : MonoBehaviour
{
    public GameObject corpsePrefab;

    private EnemyJournalRecord journalRecord;
    private List<AudioEvent> deathSounds = new List<AudioEvent>();
    private AudioEvent enemyDeathSwordAudio;

    public event Action<GameObject> CorpseEmitted;

    public void ReceiveDeathEvent()
    {
        GameObject corpse = corpsePrefab != null
            ? UnityEngine.Object.Instantiate(corpsePrefab, transform.position, transform.rotation)
            : null;
        if (CorpseEmitted != null)
        {
            CorpseEmitted(corpse);
        }
    }
}
