// Stand-in for the game's RandomAudioClipTable: a set of clips from which one is picked and played.
using UnityEngine;

public class RandomAudioClipTable : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];
    public float pitchMin = 1f;
    public float pitchMax = 1f;
    public float volume = 1f;

    private AudioClip lastClip;

    public AudioClip SelectClipIgnoreProbability(bool forceNew)
    {
        if (clips == null || clips.Length == 0)
        {
            return null;
        }
        AudioClip clip = clips[Random.Range(0, clips.Length)];
        if (forceNew && clips.Length > 1)
        {
            while (clip == lastClip)
            {
                clip = clips[Random.Range(0, clips.Length)];
            }
        }
        lastClip = clip;
        return clip;
    }

    public AudioSource SpawnAndPlayOneShot(Vector3 position)
    {
        AudioEvent audioEvent = new AudioEvent
        {
            Clip = SelectClipIgnoreProbability(false),
            PitchMin = pitchMin,
            PitchMax = pitchMax,
            Volume = volume
        };
        return audioEvent.SpawnAndPlayOneShot(position, null);
    }
}
