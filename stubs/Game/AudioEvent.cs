// Stand-in for the game's AudioEvent: a clip with a pitch range and volume, played once at a point.
using System;
using UnityEngine;

[Serializable]
public struct AudioEvent
{
    public AudioClip Clip;
    public float PitchMin;
    public float PitchMax;
    public float Volume;

    public static AudioEvent Default
    {
        get { return new AudioEvent { PitchMin = 1f, PitchMax = 1f, Volume = 1f }; }
    }

    public AudioSource SpawnAndPlayOneShot(Vector3 position, Action onRecycled = null)
    {
        return SpawnAndPlayOneShot(null, position, onRecycled);
    }

    public AudioSource SpawnAndPlayOneShot(AudioSource prefab, Vector3 position, Action onRecycled = null)
    {
        if (Clip == null)
        {
            return null;
        }
        AudioSource source;
        if (prefab != null)
        {
            source = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        }
        else
        {
            GameObject holder = new GameObject("AudioEvent " + Clip.name);
            holder.transform.position = position;
            source = holder.AddComponent<AudioSource>();
        }
        source.pitch = UnityEngine.Random.Range(PitchMin, PitchMax);
        source.volume = Volume;
        source.PlayOneShot(Clip);
        return source;
    }
}
