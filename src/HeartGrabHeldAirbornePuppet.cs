using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod;

/// <summary>
/// The victim a heart grab carries down through the air, moved by the hero like a puppet. The rush
/// of air loops on it while it falls, the hero's triggers pass through it, and Dispose stops the
/// wind, lets the triggers touch it again and marks the landing with one slash sound.
/// </summary>
internal sealed class HeartGrabHeldAirbornePuppet : IDisposable
{
    private readonly GameObject root;
    private readonly Rigidbody2D body;
    private readonly AudioClip[] slashClips;
    private readonly AudioSource wind;
    private readonly List<KeyValuePair<Collider2D, Collider2D>> ignored = new List<KeyValuePair<Collider2D, Collider2D>>();

    internal HeartGrabHeldAirbornePuppet(GameObject root, Rigidbody2D body, AudioClip[] slashClips, AudioClip windClip)
    {
        this.root = root;
        this.body = body;
        this.slashClips = slashClips;
        if (windClip != null)
        {
            wind = root.AddComponent<AudioSource>();
            wind.clip = windClip;
            wind.loop = true;
            wind.Play();
        }
    }

    // The body's turn in degrees, or the root's when there is no body.
    internal float RotationZ => body != null ? body.rotation : root.transform.rotation.eulerAngles.z;

    // Pairs that were already ignored are left alone, so Dispose only undoes what this puppet did.
    internal void IgnoreHeroTriggers(HeroController hero)
    {
        Collider2D[] victimColliders = root.GetComponentsInChildren<Collider2D>(true);
        foreach (Collider2D heroCollider in hero.GetComponentsInChildren<Collider2D>(true))
        {
            if (!heroCollider.isTrigger)
            {
                continue;
            }
            foreach (Collider2D victimCollider in victimColliders)
            {
                if (Physics2D.GetIgnoreCollision(heroCollider, victimCollider))
                {
                    continue;
                }
                Physics2D.IgnoreCollision(heroCollider, victimCollider, true);
                ignored.Add(new KeyValuePair<Collider2D, Collider2D>(heroCollider, victimCollider));
            }
        }
    }

    public void Dispose()
    {
        foreach (KeyValuePair<Collider2D, Collider2D> pair in ignored)
        {
            if (pair.Key != null && pair.Value != null)
            {
                Physics2D.IgnoreCollision(pair.Key, pair.Value, false);
            }
        }
        ignored.Clear();
        if (wind != null)
        {
            UnityEngine.Object.Destroy(wind);
        }
        AudioClip slash = slashClips != null && slashClips.Length > 0
            ? slashClips[UnityEngine.Random.Range(0, slashClips.Length)]
            : null;
        if (slash != null)
        {
            AudioEvent landing = AudioEvent.Default;
            landing.Clip = slash;
            landing.PitchMin = 1f;
            landing.PitchMax = 1f;
            landing.Volume = 1f;
            landing.SpawnAndPlayOneShot(root.transform.position, null);
        }
    }
}
