// Stand-in for the game's BindOrbHudFrame: only the members the mod reads.
using UnityEngine;

public class BindOrbHudFrame : MonoBehaviour
{
    [SerializeField] private AudioEvent hunterV2ChargedAudio = AudioEvent.Default;
}
