// Stand-in for the game's AudioManager: the music sources the mod reads.
using UnityEngine;

public class AudioManager : ManagerSingleton<AudioManager>
{
    public AudioSource[] MusicSources = new AudioSource[0];
}
