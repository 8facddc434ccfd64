// Stand-in for tk2d's sprite animator: plays clips of a library and steps their frames on Update.
using System;
using UnityEngine;

public class tk2dSpriteAnimator : MonoBehaviour
{
    [SerializeField]
    private tk2dSpriteAnimation library;
    [SerializeField]
    private int defaultClipId;
    [SerializeField]
    private bool isRealtime;

    private tk2dSpriteAnimationClip currentClip;
    private float clipTime;
    private float clipFps;
    private int currentFrame;
    private bool playing;

    public bool playAutomatically = true;

    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> AnimationCompleted;

    public tk2dSpriteAnimation Library
    {
        get { return library; }
        set { library = value; }
    }

    public tk2dSpriteAnimationClip DefaultClip
    {
        get
        {
            if (library == null || library.clips == null || defaultClipId < 0 || defaultClipId >= library.clips.Length)
            {
                return null;
            }
            return library.clips[defaultClipId];
        }
    }

    public tk2dSpriteAnimationClip CurrentClip
    {
        get { return currentClip; }
    }

    public int CurrentFrame
    {
        get { return currentFrame; }
    }

    public float ClipFps
    {
        get { return clipFps; }
        set { clipFps = value; }
    }

    public bool Playing
    {
        get { return playing && !Paused; }
    }

    public bool Paused { get; set; }

    public tk2dSpriteAnimationClip GetClipByName(string name)
    {
        return library != null ? library.GetClipByName(name) : null;
    }

    public void Play(string name)
    {
        Play(GetClipByName(name));
    }

    public void Play(tk2dSpriteAnimationClip clip)
    {
        Play(clip, 0f, -1f);
    }

    public void Play(tk2dSpriteAnimationClip clip, float clipStartTime, float overrideFps)
    {
        if (clip == null)
        {
            return;
        }
        currentClip = clip;
        clipFps = overrideFps > 0f ? overrideFps : clip.fps;
        clipTime = clipStartTime * clipFps;
        playing = true;
        Paused = false;
        ShowFrame(Mathf.FloorToInt(clipTime));
    }

    public void PlayFrom(tk2dSpriteAnimationClip clip, float clipStartTime)
    {
        Play(clip, clipStartTime, -1f);
    }

    public void PlayFromFrame(int frame)
    {
        PlayFromFrame(currentClip ?? DefaultClip, frame);
    }

    public void PlayFromFrame(tk2dSpriteAnimationClip clip, int frame)
    {
        if (clip == null)
        {
            return;
        }
        Play(clip);
        clipTime = frame;
        ShowFrame(frame);
    }

    public bool IsPlaying(string name)
    {
        return Playing && currentClip != null && currentClip.name == name;
    }

    public void Stop()
    {
        playing = false;
    }

    public void Pause()
    {
        Paused = true;
    }

    public void Resume()
    {
        Paused = false;
    }

    /// <summary>
    /// triggerEvent is ignored in this stub, and no frame event is raised here or in
    /// UpdateAnimation. In tk2d, passing true fires the event set on that frame.
    /// </summary>
    public void SetFrame(int frame, bool triggerEvent)
    {
        if (currentClip == null)
        {
            currentClip = DefaultClip;
        }
        clipTime = frame;
        ShowFrame(frame);
    }

    private void Start()
    {
        if (playAutomatically && currentClip == null)
        {
            Play(DefaultClip);
        }
    }

    private void Update()
    {
        UpdateAnimation(isRealtime ? Time.unscaledDeltaTime : Time.deltaTime);
    }

    public void UpdateAnimation(float deltaTime)
    {
        if (!playing || Paused || currentClip == null || currentClip.frames == null || currentClip.frames.Length == 0)
        {
            return;
        }
        clipTime += deltaTime * clipFps;
        int next = Mathf.FloorToInt(clipTime);
        int count = currentClip.frames.Length;
        if (currentClip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once && next >= count)
        {
            ShowFrame(count - 1);
            playing = false;
            if (AnimationCompleted != null)
            {
                AnimationCompleted(this, currentClip);
            }
            return;
        }
        ShowFrame(next % count);
    }

    private void ShowFrame(int frame)
    {
        if (currentClip == null || currentClip.frames == null || currentClip.frames.Length == 0)
        {
            return;
        }
        currentFrame = Mathf.Clamp(frame, 0, currentClip.frames.Length - 1);
        tk2dSpriteAnimationFrame data = currentClip.frames[currentFrame];
        tk2dBaseSprite sprite = GetComponent<tk2dBaseSprite>();
        if (data != null && sprite != null)
        {
            sprite.SetSprite(data.spriteCollection, data.spriteId);
        }
    }
}
