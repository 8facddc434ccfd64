// Stand-in for the game's ActionButtonIcon: only the members the mod reads.
using GlobalEnums;
using UnityEngine;

public class ActionButtonIcon : MonoBehaviour
{
    public HeroActionButton Action { get; private set; }

    public void SetAction(HeroActionButton action)
    {
        Action = action;
    }
}
