// Stand-in for the game's FlingUtils: spawns objects and throws them out at random speeds and angles.
using System.Collections.Generic;
using UnityEngine;

public static class FlingUtils
{
    public struct Config
    {
        public GameObject Prefab;
        public int AmountMin;
        public int AmountMax;
        public float SpeedMin;
        public float SpeedMax;
        public float AngleMin;
        public float AngleMax;
        public float OriginVariationX;
        public float OriginVariationY;
    }

    public static GameObject[] SpawnAndFling(Config config, Transform spawnPoint, Vector3 positionOffset, List<GameObject> addToList = null)
    {
        if (config.Prefab == null || spawnPoint == null)
        {
            return new GameObject[0];
        }
        int amount = Random.Range(config.AmountMin, config.AmountMax + 1);
        GameObject[] spawned = new GameObject[amount];
        for (int i = 0; i < amount; i++)
        {
            Vector3 position = spawnPoint.position + positionOffset + new Vector3(
                Random.Range(-config.OriginVariationX, config.OriginVariationX),
                Random.Range(-config.OriginVariationY, config.OriginVariationY),
                0f);
            GameObject obj = Object.Instantiate(config.Prefab, position, Quaternion.identity);
            float speed = Random.Range(config.SpeedMin, config.SpeedMax);
            float angle = Random.Range(config.AngleMin, config.AngleMax) * Mathf.Deg2Rad;
            Rigidbody2D body = obj.GetComponent<Rigidbody2D>();
            if (body != null)
            {
                body.linearVelocity = new Vector2(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed);
            }
            spawned[i] = obj;
            if (addToList != null)
            {
                addToList.Add(obj);
            }
        }
        return spawned;
    }
}
