// Stand-in for the game's HeroControllerConfig: a crest's hero settings and animation overrides.
using UnityEngine;

public class HeroControllerConfig : ScriptableObject
{
    public enum DownSlashTypes
    {
        DownSpike,
        Slash
    }

    [SerializeField]
    private tk2dSpriteAnimation heroAnimOverrideLib;

    public DownSlashTypes DownSlashType;
    public string DownSlashEvent = string.Empty;

    public tk2dSpriteAnimationClip GetAnimationClip(string clipName)
    {
        return heroAnimOverrideLib != null ? heroAnimOverrideLib.GetClipByName(clipName) : null;
    }
}
