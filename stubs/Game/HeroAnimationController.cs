// Stand-in for the game's HeroAnimationController: plays the hero's clips by name.
using UnityEngine;

public class HeroAnimationController : MonoBehaviour
{
    public tk2dSpriteAnimator animator;
    public bool controlEnabled = true;

    public bool IsPlayingHurtAnim { get; private set; }

    private bool toolThrowing;

    private void Awake()
    {
        if (animator == null)
        {
            animator = GetComponent<tk2dSpriteAnimator>();
        }
    }

    private void Update()
    {
        if (controlEnabled)
        {
            UpdateAnimation();
        }
    }

    public tk2dSpriteAnimationClip GetClip(string clipName)
    {
        if (animator == null)
        {
            return null;
        }
        HeroController hero = GetComponent<HeroController>();
        HeroController.ConfigGroup group = hero != null ? hero.CurrentConfigGroup : null;
        tk2dSpriteAnimationClip clip = group != null && group.Config != null ? group.Config.GetAnimationClip(clipName) : null;
        return clip ?? animator.GetClipByName(clipName);
    }

    public float GetClipDuration(string clipName)
    {
        tk2dSpriteAnimationClip clip = GetClip(clipName);
        if (clip == null || clip.fps <= 0f)
        {
            return 0f;
        }
        return clip.frames.Length / clip.fps;
    }

    public void PlayClipForced(string clipName)
    {
        tk2dSpriteAnimationClip clip = GetClip(clipName);
        if (clip != null)
        {
            animator.Play(clip);
        }
    }

    public void StopToolThrow()
    {
        toolThrowing = false;
    }

    /// <summary>
    /// Only four states pick a clip in this stub; the game's controller also plays idle, running
    /// and other clips.
    /// </summary>
    public void UpdateAnimation()
    {
        HeroController hero = GetComponent<HeroController>();
        if (hero == null || animator == null)
        {
            return;
        }
        if (hero.cState.isToolThrowing && !toolThrowing)
        {
            toolThrowing = true;
            PlayClipForced("ToolThrow Q");
        }
        else if (hero.cState.attacking)
        {
            PlayClipForced(hero.cState.altAttack ? "SlashAlt" : "Slash");
        }
        else if (hero.cState.dashing)
        {
            PlayClipForced("Dash");
        }
        else if (!hero.cState.onGround)
        {
            PlayClipForced("Airborne");
        }
    }
}
