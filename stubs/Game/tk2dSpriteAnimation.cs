// Stand-in for tk2d's sprite animation library, clips and frames: clip data and lookup by name.
using System.Collections.Generic;
using UnityEngine;

public class tk2dSpriteAnimationFrame
{
    public tk2dSpriteCollectionData spriteCollection;
    public int spriteId;
    public bool triggerEvent;
    public string eventInfo = "";

    public void CopyTriggerFrom(tk2dSpriteAnimationFrame source)
    {
        triggerEvent = source.triggerEvent;
        eventInfo = source.eventInfo;
    }
}

public class tk2dSpriteAnimationClip
{
    public enum WrapMode
    {
        Loop,
        Once
    }

    public string name = "";
    public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
    public float fps = 30f;
    public WrapMode wrapMode = WrapMode.Loop;

    public tk2dSpriteAnimationClip()
    {
    }

    public tk2dSpriteAnimationClip(tk2dSpriteAnimationClip source)
    {
        name = source.name;
        fps = source.fps;
        wrapMode = source.wrapMode;
        frames = new tk2dSpriteAnimationFrame[source.frames != null ? source.frames.Length : 0];
        for (int i = 0; i < frames.Length; i++)
        {
            tk2dSpriteAnimationFrame from = source.frames[i];
            frames[i] = new tk2dSpriteAnimationFrame();
            if (from != null)
            {
                frames[i].spriteCollection = from.spriteCollection;
                frames[i].spriteId = from.spriteId;
                frames[i].CopyTriggerFrom(from);
            }
        }
    }

    public float Duration
    {
        get { return fps > 0f && frames != null ? frames.Length / fps : 0f; }
    }
}

public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];

    private Dictionary<string, tk2dSpriteAnimationClip> lookup;

    public void ValidateLookup()
    {
        lookup = new Dictionary<string, tk2dSpriteAnimationClip>();
        if (clips == null)
        {
            return;
        }
        foreach (tk2dSpriteAnimationClip clip in clips)
        {
            if (clip != null && clip.name != null && !lookup.ContainsKey(clip.name))
            {
                lookup[clip.name] = clip;
            }
        }
    }

    public tk2dSpriteAnimationClip GetClipByName(string name)
    {
        if (lookup == null)
        {
            ValidateLookup();
        }
        tk2dSpriteAnimationClip clip;
        return name != null && lookup.TryGetValue(name, out clip) ? clip : null;
    }
}
