// Stand-in for the game's HeroTalkAnimation: whether the hero is in a talking pose, and whether that is blocked.
using UnityEngine;

public class HeroTalkAnimation : MonoBehaviour
{
    private static HeroTalkAnimation _instance;

    private bool isBlocked;
    private bool isTalking;

    private void Awake()
    {
        _instance = this;
    }

    public static void SetTalking(bool setTalking, bool forceUpdate)
    {
        if (_instance == null || (_instance.isBlocked && setTalking))
        {
            return;
        }
        _instance.isTalking = setTalking;
    }

    public static void SetBlocked(bool value)
    {
        if (_instance == null)
        {
            return;
        }
        _instance.isBlocked = value;
        if (value)
        {
            _instance.isTalking = false;
        }
    }
}
