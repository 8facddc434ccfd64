// Stand-in for the game's DashEffect: a dash burst effect that follows the hero it is played on.
using UnityEngine;

public class DashEffect : MonoBehaviour
{
    public GameObject heroObject;

    public void Play(GameObject hero)
    {
        heroObject = hero;
        if (hero != null)
        {
            transform.position = hero.transform.position;
        }
        gameObject.SetActive(true);
    }
}
