// Stand-in for the game's EnemyJournalManager: only the members the mod calls.
using System.Collections.Generic;
using UnityEngine;

public class EnemyJournalManager : MonoBehaviour
{
    private static EnemyJournalManager instance;

    [SerializeField] private List<EnemyJournalRecord> records = new List<EnemyJournalRecord>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static List<EnemyJournalRecord> GetAllEnemies()
    {
        return instance != null ? new List<EnemyJournalRecord>(instance.records) : new List<EnemyJournalRecord>();
    }

    public static EnemyJournalRecord GetRecord(string recordName)
    {
        if (instance == null)
        {
            return null;
        }
        foreach (EnemyJournalRecord record in instance.records)
        {
            if (record != null && record.name == recordName)
            {
                return record;
            }
        }
        return null;
    }
}
