// Stand-in for the game's AlertRange: the zone in which an enemy notices the hero.
using System.Collections.Generic;
using UnityEngine;

public class AlertRange : MonoBehaviour
{
    public bool ChecksLineOfSight;

    public static AlertRange Find(GameObject root, string childName)
    {
        if (root == null)
        {
            return null;
        }
        foreach (AlertRange range in root.GetComponentsInChildren<AlertRange>(true))
        {
            if (range.gameObject.name == childName)
            {
                return range;
            }
        }
        return null;
    }

    public bool IsHeroInRange()
    {
        HeroController hero = HeroController.instance;
        if (hero == null || !isActiveAndEnabled)
        {
            return false;
        }
        Vector2 heroPosition = hero.transform.position;
        foreach (Collider2D collider in GetComponents<Collider2D>())
        {
            if (collider.enabled && collider.OverlapPoint(heroPosition))
            {
                return true;
            }
        }
        return false;
    }
}
