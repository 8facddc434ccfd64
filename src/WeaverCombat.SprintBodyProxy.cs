/*
 * Draws the hero through a separate proxy sprite during sprint execution, cross slash, phantom
 * dive or counter guard. The real hero sprite is made transparent but stays the frame source. Each
 * update copies its current frame onto the proxy, which is rotated along the travel direction and
 * stretched. Blur samples are spawned between two positions, tracked in a list, faded by
 * coroutines and destroyed, and a throttled scene sweep removes leftover objects whose names or
 * materials match sprint blur patterns. Clip resolution runs once, pulling strike, fly and
 * hit-effect clips from the Witch crest config and the hero animator library and logging what it
 * finds. Invincibility is acquired and released around the execution, and the per-tick driver
 * sequences sustained-sprint upkeep and cleanup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Maps a configured key to one of the hero's audio tables and plays a single clip at the given
    /// position. An empty key, "None" or any key not in the switch leaves the table null, so
    /// nothing plays. "TakeHit" goes through the hero audio controller instead of a table.
    /// </summary>
    private void PlaySprintSelectedSound(string key, Vector3 position)
    {
        if (hero == null || string.IsNullOrEmpty(key) || key == "None") return;
        if (key == "TakeHit")
        {
            if (hero.AudioCtrl != null) hero.AudioCtrl.PlaySound(GlobalEnums.HeroSounds.TAKE_HIT);
            return;
        }
        RandomAudioClipTable table = null;
        switch (key)
        {
            case "WoundVoice": table = hero.woundAudioTable; break;
            case "WoundHeavyVoice": table = hero.woundHeavyAudioTable; break;
            case "WoundFrostVoice": table = hero.woundFrostAudioTable; break;
            case "HazardDamage": table = hero.hazardDamageAudioTable; break;
            case "PitFall": table = hero.pitFallAudioTable; break;
            case "DeathVoice": table = hero.deathAudioTable; break;
            case "Grunt": table = hero.gruntAudioTable; break;
            case "Attack": table = hero.attackAudioTable; break;
        }
        if (table != null) table.SpawnAndPlayOneShot(position);
    }

    /// <summary>
    /// Falls back to the key "None" when the plugin's config entry is absent.
    /// </summary>
    private static string SprintExecFeedbackEvent =>
        WeaverCrestPlugin.DashExecFeedbackEvent != null ? WeaverCrestPlugin.DashExecFeedbackEvent.Value : "None";

    /// <summary>
    /// Leftover proxy and blur objects are destroyed first. The hero sprite's current color is
    /// saved before its alpha is zeroed so that EndSprintBodyProxy can restore it. The hidden flag
    /// is set only after a proxy sprite exists, so if proxy creation fails the hero is left visible
    /// and untouched.
    /// </summary>
    private void BeginSprintBodyProxy()
    {
        DestroyNamedSprintBlurObjects();
        sprintExecHeroSprite = ResolveSprintHeroSprite();
        if (sprintExecHeroSprite == null || sprintExecHeroSprite.Collection == null) return;
        sprintExecHeroSpriteColor = sprintExecHeroSprite.color;
        EnsureSprintBodyProxy();
        if (sprintBodyProxySprite == null) return;
        sprintExecHeroSpriteHidden = true;

        // Only alpha changes, so the hero sprite keeps serving as the frame source that
        // UpdateSprintBodyProxy copies from each call.
        Color hiddenSourceColor = sprintExecHeroSprite.color;
        hiddenSourceColor.a = 0f;
        sprintExecHeroSprite.color = hiddenSourceColor;
        // An intensity of 0 means no stretch or squash. The proxy starts at the hero's scale and
        // faces the hero's facing side.
        UpdateSprintBodyProxy(hero != null && hero.cState.facingRight ? Vector2.right : Vector2.left, 0f);
    }

    /// <summary>
    /// Prefers a tk2dSprite on the hero root and otherwise takes the first one among its children,
    /// inactive ones included.
    /// </summary>
    private tk2dSprite ResolveSprintHeroSprite()
    {
        if (hero == null) return null;
        tk2dSprite sprite = hero.GetComponent<tk2dSprite>();
        if (sprite != null) return sprite;
        return hero.GetComponentInChildren<tk2dSprite>(true);
    }

    /// <summary>
    /// Creates the proxy object only when it or its sprite reference is missing, so repeated calls
    /// reuse one proxy for the whole move.
    /// </summary>
    private void EnsureSprintBodyProxy()
    {
        if (sprintBodyProxy != null && sprintBodyProxySprite != null) return;
        sprintBodyProxy = new GameObject("Weaver Sprint Body Proxy");
        sprintBodyProxySprite = sprintBodyProxy.AddComponent<tk2dSprite>();
        sprintBodyProxyRenderer = sprintBodyProxy.GetComponent<Renderer>();
    }

    /// <summary>
    /// Does nothing unless one of the four move flags is set. Re-resolves the hero sprite if
    /// EndSprintBodyProxy has cleared it. Each call syncs the frame, position, rotation and scale,
    /// and sets full alpha relative to the base color. The proxy renderer gets sorting offset 1,
    /// while blur samples get negative offsets.
    /// </summary>
    private void UpdateSprintBodyProxy(Vector2 direction, float intensity)
    {
        if (!sprintExecActive && !crossSlashSkillActive && !phantomDiveActive && !counterGuardActive) return;
        if (sprintExecHeroSprite == null) sprintExecHeroSprite = ResolveSprintHeroSprite();
        if (sprintExecHeroSprite == null || sprintExecHeroSprite.Collection == null) return;
        EnsureSprintBodyProxy();
        if (sprintBodyProxy == null || sprintBodyProxySprite == null) return;

        CopySprintBodySpriteFrame(sprintExecHeroSprite, sprintBodyProxySprite);
        sprintBodyProxy.transform.position = sprintExecHeroSprite.transform.position;
        ApplySprintBodyVisualTransform(sprintBodyProxy.transform, sprintExecHeroSprite.transform, direction, intensity);
        sprintBodyProxySprite.color = GetSprintBodyColor(1f);
        SyncSprintVisualRenderer(sprintBodyProxyRenderer, sprintExecHeroSprite.GetComponent<Renderer>(), 1);
    }

    /// <summary>
    /// A near-zero direction falls back to the hero's facing side. The angle comes from atan2. For
    /// leftward directions (beyond ±90°) it is shifted by CounterThrowArcDegrees, and the x scale
    /// is negated through facingSign. For example, (-1,0) gives 180°, which becomes 180 minus
    /// CounterThrowArcDegrees, with facingSign -1, while (0,1) gives exactly 90°, which is not
    /// shifted, with facingSign +1.
    /// </summary>
    private void ApplySprintBodyVisualTransform(Transform target, Transform source, Vector2 direction, float intensity)
    {
        if (target == null || source == null) return;
        if (direction.sqrMagnitude < 0.0001f)
            direction = hero != null && hero.cState.facingRight ? Vector2.right : Vector2.left;
        Vector2 normalizedDirection = direction.normalized;
        float angle = Mathf.Atan2(normalizedDirection.y, normalizedDirection.x) * Mathf.Rad2Deg;
        float facingSign = normalizedDirection.x >= 0f ? 1f : -1f;
        if (angle > 90f) angle -= CounterThrowArcDegrees;
        else if (angle < -90f) angle += CounterThrowArcDegrees;
        // Scale is taken from the source's world scale and written as local scale. The targets are
        // parentless objects made in this code, so both are the same. Each axis is floored at 0.01
        // so a flipped or zero source scale can't collapse the target.
        Vector3 sourceScale = source.lossyScale;
        float sourceX = Mathf.Max(0.01f, Mathf.Abs(sourceScale.x));
        float sourceY = Mathf.Max(0.01f, Mathf.Abs(sourceScale.y));
        float sourceZ = Mathf.Max(0.01f, Mathf.Abs(sourceScale.z));
        // Negative intensity is treated as 0. At intensity 0, stretch and squash are both 1.
        // Squash never drops below 0.34 however large the intensity.
        float stretch = 1f + SprintBodyVisualStretch * Mathf.Max(0f, intensity);
        float squash = Mathf.Max(0.34f, 1f - SprintBodyVisualSquash * Mathf.Max(0f, intensity));
        target.rotation = Quaternion.Euler(0f, 0f, angle);
        target.localScale = new Vector3(
            facingSign * sourceX * stretch,
            sourceY * squash,
            sourceZ
        );
    }

    /// <summary>
    /// Spawns blur copies of the hero frame between from and to. Moves shorter than
    /// CrossSlashSkillCaptureScanInterval spawn nothing.
    /// </summary>
    private void SpawnSprintBodyMotionBlur(Vector2 from, Vector2 to, float intensity)
    {
        if (sprintExecHeroSprite == null || (!sprintExecActive && !crossSlashSkillActive && !phantomDiveActive && !counterGuardActive)) return;
        Vector2 delta = to - from;
        float distance = delta.magnitude;
        if (distance < CrossSlashSkillCaptureScanInterval || sprintExecHeroSprite.Collection == null) return;

        Vector2 normalizedDirection = delta / distance;
        // Roughly one sample per SprintBodyBlurSpacing of distance, kept between 1 and
        // SprintBodyBlurMaxSamples.
        int sampleCount = Mathf.Clamp(Mathf.CeilToInt(distance / SprintBodyBlurSpacing), 1, SprintBodyBlurMaxSamples);
        Renderer sourceRenderer = sprintExecHeroSprite.GetComponent<Renderer>();
        for (int i = 0; i < sampleCount; i++)
        {
            // The samples sit strictly between the endpoints. With 3 samples, t is 0.25, 0.5 and
            // 0.75.
            float t = (i + 1f) / (sampleCount + 1f);
            // Samples nearer to `to` are brighter. At t = 0.25 the lerp factor is 0.35 + 0.65 ×
            // 0.25 = 0.5125. Intensity below 0.35 is raised to 0.35, so faint moves still leave a
            // trail.
            float trailAlpha = SprintBodyBlurAlpha * Mathf.Max(0.35f, intensity) * Mathf.Lerp(0.35f, 1f, t);
            if (trailAlpha <= 0.01f) continue;

            GameObject sample = new GameObject("Weaver Sprint Body Blur Sample");
            // The sample is registered before it is configured, so
            // ClearTrackedSprintMotionBlurObjects can remove it even if a later step fails.
            sprintMotionBlurObjects.Add(sample);
            sample.transform.position = Vector2.Lerp(from, to, t);
            // The stretch factor grows from CocoonWeaveEndFraction toward 1.18 along the trail, so
            // samples nearer the destination are stretched more.
            ApplySprintBodyVisualTransform(sample.transform, sprintExecHeroSprite.transform, normalizedDirection, intensity * Mathf.Lerp(CocoonWeaveEndFraction, 1.18f, t));

            tk2dSprite sprite = sample.AddComponent<tk2dSprite>();
            CopySprintBodySpriteFrame(sprintExecHeroSprite, sprite);
            // The requested alpha is capped at 0.44 before GetSprintBodyColor multiplies it by the
            // base alpha.
            Color color = GetSprintBodyColor(Mathf.Min(0.44f, trailAlpha));
            sprite.color = color;
            Renderer renderer = sample.GetComponent<Renderer>();
            // The offsets -1, -2, -3… place each later sample one step further behind the one
            // before it.
            SyncSprintVisualRenderer(renderer, sourceRenderer, -1 - i);
            StartCoroutine(FadeSprintMotionBlurSample(sample, sprite, color.a));
        }
    }

    /// <summary>
    /// Calls SetSprite only when the collection or sprite id differs, so an unchanged frame is not
    /// reapplied on every update.
    /// </summary>
    private static void CopySprintBodySpriteFrame(tk2dSprite source, tk2dSprite target)
    {
        if (source == null || target == null || source.Collection == null) return;
        if (target.Collection != source.Collection || target.spriteId != source.spriteId)
            target.SetSprite(source.Collection, source.spriteId);
    }

    /// <summary>
    /// Copies sorting and the shared material from the source when it exists. The renderer is
    /// enabled even when the source is null.
    /// </summary>
    private static void SyncSprintVisualRenderer(Renderer renderer, Renderer source, int sortingOffset)
    {
        if (renderer == null) return;
        if (source != null)
        {
            ApplyHeroEffectSorting(renderer, source, sortingOffset);
            if (source.sharedMaterial != null) renderer.sharedMaterial = source.sharedMaterial;
        }
        renderer.enabled = true;
    }

    /// <summary>
    /// Lowers alpha linearly from startAlpha to 0 over 0.12 seconds of scaled time, so the fade
    /// follows Time.timeScale. If the sample is destroyed elsewhere first, the coroutine just
    /// stops. The tracked list may then still hold the dead entry, which the null check in
    /// ClearTrackedSprintMotionBlurObjects skips.
    /// </summary>
    private IEnumerator FadeSprintMotionBlurSample(GameObject sample, tk2dSprite sprite, float startAlpha)
    {
        const float duration = 0.12f;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (sample == null || sprite == null) yield break;
            elapsed += Time.deltaTime;
            float alpha = startAlpha * Mathf.Clamp01(1f - elapsed / duration);
            Color color = sprite.color;
            color.a = alpha;
            sprite.color = color;
            yield return null;
        }
        if (sample != null)
        {
            sprintMotionBlurObjects.Remove(sample);
            Destroy(sample);
        }
    }

    /// <summary>
    /// Restores the saved color only if BeginSprintBodyProxy actually hid the hero. Clearing the
    /// references makes the next Begin or Update resolve the hero sprite again and build a new
    /// proxy.
    /// </summary>
    private void EndSprintBodyProxy()
    {
        if (sprintExecHeroSpriteHidden && sprintExecHeroSprite != null)
            sprintExecHeroSprite.color = sprintExecHeroSpriteColor;
        sprintExecHeroSpriteHidden = false;
        sprintExecHeroSprite = null;
        if (sprintBodyProxy != null) Destroy(sprintBodyProxy);
        sprintBodyProxy = null;
        sprintBodyProxySprite = null;
        sprintBodyProxyRenderer = null;
    }

    /// <summary>
    /// Destroys the samples this component tracked, then sweeps the scene for any other matching
    /// objects.
    /// </summary>
    private void ClearSprintMotionBlurObjects()
    {
        ClearTrackedSprintMotionBlurObjects();
        DestroyNamedSprintBlurObjects();
    }

    /// <summary>
    /// Walks backwards so that RemoveAt never shifts entries that have not been visited yet.
    /// </summary>
    private void ClearTrackedSprintMotionBlurObjects()
    {
        for (int i = sprintMotionBlurObjects.Count - 1; i >= 0; i--)
        {
            GameObject obj = sprintMotionBlurObjects[i];
            sprintMotionBlurObjects.RemoveAt(i);
            if (obj != null) Destroy(obj);
        }
    }

    /// <summary>
    /// Scans every active GameObject in the scene, while inactive ones are skipped, so the cost
    /// grows with scene size. TickWeaverSprintSlash runs it at most every 0.75 seconds, and only
    /// when no move is active.
    /// </summary>
    private static void DestroyNamedSprintBlurObjects()
    {
        GameObject[] objects = FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < objects.Length; i++)
        {
            if (objects[i] != null && IsLegacySprintBlurObject(objects[i])) Destroy(objects[i]);
        }
    }

    /// <summary>
    /// An object matches if it has one of two exact names or one of the listed name prefixes. It
    /// also matches if it is a LineRenderer whose name contains sprint text, or a MeshRenderer
    /// whose name or shared material name does. The live proxy's own name is one of the exact
    /// matches, so running this sweep mid-move would destroy the proxy.
    /// </summary>
    private static bool IsLegacySprintBlurObject(GameObject obj)
    {
        string objectName = obj.name != null ? obj.name : "";
        if (string.Equals(objectName, "Weaver Sprint Body Proxy", System.StringComparison.Ordinal)
            || string.Equals(objectName, "Weaver Sustained Sprint Retreat Body", System.StringComparison.Ordinal))
            return true;
        if (IsSprintBlurObjectName(objectName)) return true;
        Renderer renderer = obj.GetComponent<Renderer>();
        string materialName = renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "";
        bool sprintMaterial = IsSprintBlurMaterialText(materialName);
        bool sprintName = IsSprintBlurText(objectName);
        if (obj.GetComponent<LineRenderer>() != null && sprintName) return true;
        if (obj.GetComponent<MeshRenderer>() != null && (sprintName || sprintMaterial)) return true;
        return false;
    }

    /// <summary>
    /// These are case-sensitive ordinal prefix checks. The text checks below are case-insensitive
    /// substring searches.
    /// </summary>
    private static bool IsSprintBlurObjectName(string name)
    {
        return StartsWithSprintBlurName(name, "Weaver Sprint Directional Blur")
            || StartsWithSprintBlurName(name, "Weaver Sprint Body Motion Blur Sample")
            || StartsWithSprintBlurName(name, "Weaver Sprint Body Blur Sample")
            || StartsWithSprintBlurName(name, "Blur Line")
            || StartsWithSprintBlurName(name, "Blur Wedge");
    }

    private static bool StartsWithSprintBlurName(string name, string prefix)
    {
        return !string.IsNullOrEmpty(name) && name.StartsWith(prefix, System.StringComparison.Ordinal);
    }

    private static bool IsSprintBlurText(string text)
    {
        return !string.IsNullOrEmpty(text)
            && (text.IndexOf("Weaver Sprint", System.StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Blur Wedge", System.StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Blur Line", System.StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static bool IsSprintBlurMaterialText(string text)
    {
        return !string.IsNullOrEmpty(text)
            && (text.IndexOf("Weaver Sprint", System.StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("WeaverCrest", System.StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// While the hero is hidden, the saved original color is used, because the live sprite's alpha
    /// is 0. A base alpha of 0 is treated as 1 so the proxy never inherits invisibility. For
    /// example, a base alpha of 0.8 with a requested alpha of 0.5 gives 0.4.
    /// </summary>
    private Color GetSprintBodyColor(float alpha)
    {
        Color color = sprintExecHeroSpriteHidden ? sprintExecHeroSpriteColor : sprintExecHeroSprite != null ? sprintExecHeroSprite.color : Color.white;
        if (color.a <= 0f) color.a = 1f;
        Color clamped = color;
        clamped.a = Mathf.Clamp01(alpha * color.a);
        return clamped;
    }

    /// <summary>
    /// Runs once per component because the flag is set before any lookup, so a failed lookup is not
    /// retried. The strike clip is searched in the Witch crest config first and then in the hero's
    /// animator library, and the fly clip in the library only. The effect clip is the best-scoring
    /// animator clip under the Witch config group's slash objects.
    /// </summary>
    private void ResolveSprintExecutionClips()
    {
        if (sprintExecClipsResolved) return;
        sprintExecClipsResolved = true;
        tk2dSpriteAnimator heroAnimator = hero.GetComponent<tk2dSpriteAnimator>();
        tk2dSpriteAnimation witchLibrary = heroAnimator != null ? heroAnimator.Library : null;
        HeroControllerConfig witchConfig = null;
        try
        {
            ToolCrest witch = GlobalSettings.Gameplay.WitchCrest;
            witchConfig = witch != null ? witch.HeroConfig : null;
        }
        catch (System.Exception ex) { WeaverCrestPlugin.ModLog.LogInfo("Sprint execution: Witch crest lookup failed: " + ex.Message); }

        // The names are tried in order, and each loop stops at the first name that returns a clip.
        string[] strikeNames = { "Downspike Followup", "Down Slash", "DownSlash", "Down Spike", "DownSpike", "Slash Down", "Down Attack" };
        for (int i = 0; i < strikeNames.Length && sprintExecStrikeClip == null; i++)
        {
            if (witchConfig != null) sprintExecStrikeClip = witchConfig.GetAnimationClip(strikeNames[i]);
        }
        for (int i = 0; i < strikeNames.Length && sprintExecStrikeClip == null; i++)
        {
            if (witchLibrary != null) sprintExecStrikeClip = witchLibrary.GetClipByName(strikeNames[i]);
        }
        string[] flyNames = { "Silk Charge", "Umbrella Dash", "Sprint", "Dash", "Airborne" };
        for (int i = 0; i < flyNames.Length && sprintExecFlyClip == null; i++)
        {
            if (witchLibrary != null) sprintExecFlyClip = witchLibrary.GetClipByName(flyNames[i]);
        }
        HeroController.ConfigGroup witchGroup = FindSprintExecConfigGroup(witchConfig);
        string effectSource = "none";
        if (witchGroup != null)
        {
            GameObject followupObject = null;
            if (witchGroup.ActiveRoot != null)
            {
                Transform f = witchGroup.ActiveRoot.transform.Find("Followup Slash");
                followupObject = f != null ? f.gameObject : null;
            }
            // The candidate roots are the ActiveRoot child "Followup Slash" and both down-slash
            // objects. Any of them that is missing is skipped.
            GameObject[] slashRoots = { followupObject, witchGroup.DownSlashObject, witchGroup.AltDownSlashObject };
            int witchBestScore = int.MinValue;
            for (int slashRootIndex = 0; slashRootIndex < slashRoots.Length; slashRootIndex++)
            {
                if (slashRoots[slashRootIndex] == null) continue;
                tk2dSpriteAnimator[] animators = slashRoots[slashRootIndex].GetComponentsInChildren<tk2dSpriteAnimator>(true);
                for (int animatorIndex = 0; animatorIndex < animators.Length; animatorIndex++)
                {
                    if (animators[animatorIndex] == null || animators[animatorIndex].Library == null) continue;
                    tk2dSpriteAnimationClip candidateClip = null;
                    NailSlash nailSlash = animators[animatorIndex].GetComponent<NailSlash>();
                    if (nailSlash != null && !string.IsNullOrEmpty(nailSlash.animName))
                        candidateClip = animators[animatorIndex].GetClipByName(nailSlash.animName);
                    // Each animator's clip is tried in order: the NailSlash animName, then the
                    // animator's default clip, then a library clip found by the "slash" search.
                    if (!IsUsableDeltaruneClip(candidateClip)) candidateClip = animators[animatorIndex].DefaultClip;
                    if (!IsUsableDeltaruneClip(candidateClip))
                        candidateClip = FindAllOutClip(animators[animatorIndex].Library, new[] { "slash" }, true);
                    if (!IsUsableDeltaruneClip(candidateClip)) continue;
                    // The score comes from keywords in the lowercased hierarchy path. For example,
                    // ".../followup slash/whip effect" scores 4 + 3 + 3 = 10. An animator sitting
                    // on the root object itself loses 2. Because the comparison is strictly
                    // greater, ties keep the earlier candidate.
                    string path = GetRendererPath(animators[animatorIndex].transform).ToLowerInvariant();
                    int score = 0;
                    if (path.Contains("whip")) score += 4;
                    if (path.Contains("follow")) score += 3;
                    if (path.Contains("effect")) score += 3;
                    if (path.Contains("witch") || path.Contains("aoe") || path.Contains("circle")
                        || path.Contains("spin") || path.Contains("burst") || path.Contains("extra")) score += 2;
                    if (animators[animatorIndex].gameObject == slashRoots[slashRootIndex]) score -= 2;
                    WeaverCrestPlugin.ModLog.LogInfo("Sprint execution: witch effect candidate '"
                        + GetRendererPath(animators[animatorIndex].transform) + "' clip='"
                        + candidateClip.name + "' frames=" + (candidateClip.frames != null ? candidateClip.frames.Length : 0)
                        + " score=" + score + ".");
                    if (score > witchBestScore)
                    {
                        witchBestScore = score;
                        sprintExecEffectLibrary = animators[animatorIndex].Library;
                        sprintExecEffectClip = candidateClip;
                        effectSource = GetRendererPath(animators[animatorIndex].transform);
                    }
                }
            }
        }
        WeaverCrestPlugin.ModLog.LogInfo("Sprint execution: strike clip='" + (sprintExecStrikeClip != null ? sprintExecStrikeClip.name : "?")
            + "', fly clip='" + (sprintExecFlyClip != null ? sprintExecFlyClip.name : "?")
            + "', witch effect clip='" + (sprintExecEffectClip != null ? sprintExecEffectClip.name : "?")
            + "' (source='" + effectSource + "').");
        DumpSprintExecDiscovery(witchConfig, witchGroup);

        List<string> missingHitEffects = new List<string>();
        // Starts at index 1, so the first option is excluded from both the availability check and
        // the logged count.
        for (int i = 1; i < SprintHitEffectOptions.Length; i++)
            if (ResolveSprintHitEffectPrefab(SprintHitEffectOptions[i]) == null)
                missingHitEffects.Add(SprintHitEffectOptions[i]);
        WeaverCrestPlugin.ModLog.LogInfo("Sprint execution: " + (SprintHitEffectOptions.Length - 1) + " hit-effect options; "
            + (missingHitEffects.Count == 0 ? "all available." : "unavailable: " + string.Join(", ", missingHitEffects.ToArray()) + "."));
    }

    /// <summary>
    /// Logs configuration, hierarchy and FSM details for diagnosis only. Any exception is caught
    /// and logged, so the dump cannot abort clip resolution. The override library is read from a
    /// private field through Harmony's AccessTools reflection.
    /// </summary>
    private void DumpSprintExecDiscovery(HeroControllerConfig witchConfig, HeroController.ConfigGroup witchGroup)
    {
        try
        {
            if (witchConfig != null)
            {
                WeaverCrestPlugin.ModLog.LogInfo("Discovery: witch DownSlashType=" + witchConfig.DownSlashType
                    + ", DownSlashEvent='" + witchConfig.DownSlashEvent + "'.");
                FieldInfo animLibField = AccessTools.Field(typeof(HeroControllerConfig), "heroAnimOverrideLib");
                tk2dSpriteAnimation witchAnimLib = animLibField != null ? animLibField.GetValue(witchConfig) as tk2dSpriteAnimation : null;
                if (witchAnimLib != null && witchAnimLib.clips != null)
                {
                    List<string> clipNames = new List<string>();
                    for (int i = 0; i < witchAnimLib.clips.Length; i++)
                        if (witchAnimLib.clips[i] != null && !string.IsNullOrEmpty(witchAnimLib.clips[i].name))
                            clipNames.Add(witchAnimLib.clips[i].name);
                    LogSprintChunks("witch anim lib clips", clipNames);
                }
                else
                    WeaverCrestPlugin.ModLog.LogInfo("Discovery: witch heroAnimOverrideLib is null.");
            }
            if (witchGroup != null)
            {
                DumpSprintHierarchy(witchGroup.ActiveRoot, "witch ActiveRoot");
                DumpSprintHierarchy(witchGroup.DownSlashObject, "witch DownSlashObject");
            }
            DumpSprintFsm(hero != null ? hero.crestAttacksFSM : null, "crestAttacksFSM");
            DumpSprintFsm(hero != null ? hero.damageEffectFSM : null, "damageEffectFSM");
            if (hero != null)
                WeaverCrestPlugin.ModLog.LogInfo("Discovery: takeHitSingle='" + (hero.takeHitSingleEffectPrefab != null ? hero.takeHitSingleEffectPrefab.name : "null")
                    + "', takeHitDouble='" + (hero.takeHitDoubleEffectPrefab != null ? hero.takeHitDoubleEffectPrefab.name : "null") + "'.");
        }
        catch (System.Exception ex)
        {
            WeaverCrestPlugin.ModLog.LogInfo("Discovery dump failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Logs the FSM's state names and event names, skipping null entries. Large lists are split
    /// across several lines by LogSprintChunks.
    /// </summary>
    private void DumpSprintFsm(PlayMakerFSM fsm, string label)
    {
        if (fsm == null || fsm.Fsm == null) { WeaverCrestPlugin.ModLog.LogInfo("Discovery: " + label + " is null."); return; }
        List<string> stateNames = new List<string>();
        FsmState[] states = fsm.Fsm.States;
        if (states != null) for (int i = 0; i < states.Length; i++) if (states[i] != null) stateNames.Add(states[i].Name);
        LogSprintChunks(label + " ('" + fsm.FsmName + "') states", stateNames);
        List<string> eventNames = new List<string>();
        FsmEvent[] events = fsm.Fsm.Events;
        if (events != null) for (int i = 0; i < events.Length; i++) if (events[i] != null) eventNames.Add(events[i].Name);
        LogSprintChunks(label + " events", eventNames);
    }

    /// <summary>
    /// GetComponentsInChildren includes the root and inactive children. The output stops at 120
    /// paths.
    /// </summary>
    private void DumpSprintHierarchy(GameObject root, string label)
    {
        if (root == null) { WeaverCrestPlugin.ModLog.LogInfo("Discovery: " + label + " is null."); return; }
        List<string> paths = new List<string>();
        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length && paths.Count < 120; i++)
            if (transforms[i] != null) paths.Add(GetRendererPath(transforms[i]));
        LogSprintChunks(label + " hierarchy", paths);
    }

    private void LogSprintChunks(string label, List<string> items)
    {
        // An empty list produces a single "(empty)" line, and the logged ranges are inclusive.
        if (items.Count == 0) { WeaverCrestPlugin.ModLog.LogInfo("Discovery: " + label + ": (empty)"); return; }
        const int chunk = 12;
        for (int start = 0; start < items.Count; start += chunk)
        {
            // 30 items give ranges [0-11], [12-23], [24-29].
            int count = Mathf.Min(chunk, items.Count - start);
            string joined = string.Join(" | ", items.GetRange(start, count).ToArray());
            WeaverCrestPlugin.ModLog.LogInfo("Discovery: " + label + " ["
                + start + "-" + (start + count - 1) + "]: " + joined);
        }
    }

    /// <summary>
    /// Reads HeroController's private "configs" array by reflection. It returns the group whose
    /// Config is the same object as the one passed in, or null if none matches or the lookup
    /// throws.
    /// </summary>
    private HeroController.ConfigGroup FindSprintExecConfigGroup(HeroControllerConfig config)
    {
        if (config == null || hero == null) return null;
        try
        {
            FieldInfo fi = AccessTools.Field(typeof(HeroController), "configs");
            HeroController.ConfigGroup[] groups = fi != null ? fi.GetValue(hero) as HeroController.ConfigGroup[] : null;
            if (groups != null)
                for (int i = 0; i < groups.Length; i++)
                    if (groups[i] != null && groups[i].Config == config) return groups[i];
        }
        catch (System.Exception ex) { WeaverCrestPlugin.ModLog.LogInfo("Sprint execution: config group lookup failed: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// Plays the resolved Witch effect clip at the target's TargetPoint, or at the hero's position
    /// when there is no target. The field is toggled on every spawn, so consecutive effects
    /// alternate between mirrored and normal.
    /// </summary>
    private void SpawnSprintExecutionEffect(HealthManager target)
    {
        if (sprintExecEffectLibrary == null || !IsUsableDeltaruneClip(sprintExecEffectClip)) return;
        GameObject wrapper = new GameObject("Weaver Sprint Exec Effect");
        wrapper.transform.position = target != null ? target.TargetPoint : hero.transform.position;
        sprintExecEffectFlip = !sprintExecEffectFlip;
        float flip = sprintExecEffectFlip ? 1f : -1f;
        wrapper.transform.localScale = new Vector3(flip, 1f, 1f);
        tk2dSprite s = wrapper.AddComponent<tk2dSprite>();
        tk2dSpriteAnimator animator = wrapper.AddComponent<tk2dSpriteAnimator>();
        animator.Library = sprintExecEffectLibrary;
        animator.playAutomatically = false;
        // The first frame is set before Play so the sprite shows the clip's frame from the start.
        s.SetSprite(sprintExecEffectClip.frames[0].spriteCollection, sprintExecEffectClip.frames[0].spriteId);
        Renderer renderer = wrapper.GetComponent<Renderer>();
        if (renderer != null) SetWeaverSceneSorting(renderer, 2);
        animator.Play(sprintExecEffectClip);
        // The effect lives for the clip duration plus 0.05 seconds, with a minimum of 0.15
        // seconds. A 0.4-second clip lasts 0.45 seconds, and a 0.05-second clip lasts 0.15
        // seconds.
        StartCoroutine(DestroySprintExecutionEffect(wrapper, Mathf.Max(0.15f, sprintExecEffectClip.Duration + 0.05f)));
    }

    private IEnumerator DestroySprintExecutionEffect(GameObject go, float delay)
    {
        yield return new WaitForSeconds(delay);
        if (go != null) Destroy(go);
    }

    /// <summary>
    /// The flag guard keeps a repeated call from overwriting the saved original value with true and
    /// from acquiring "sprint" protection twice.
    /// </summary>
    private void EnableSprintExecutionInvincibility()
    {
        if (PlayerData.instance == null || sprintExecSetPlayerInvincible) return;
        AcquireWeaverProtection("sprint");
        sprintExecOriginalPlayerInvincible = PlayerData.instance.isInvincible;
        PlayerData.instance.isInvincible = true;
        sprintExecSetPlayerInvincible = true;
    }

    /// <summary>
    /// Acts only after EnableSprintExecutionInvincibility has set the flag. It releases the
    /// "sprint" protection and clears the flag.
    /// </summary>
    private void RestoreSprintExecutionInvincibility()
    {
        if (!sprintExecSetPlayerInvincible) return;
        ReleaseWeaverProtection("sprint");
        sprintExecSetPlayerInvincible = false;
    }

    /// <summary>
    /// During the held part of a sustained sprint this returns false. It returns true in normal
    /// mode, or once the sustained sprint is exiting.
    /// </summary>
    internal bool IsSprintExecutionActive()
    {
        return sprintExecActive && (!sprintSustainMode || sprintSustainExiting);
    }

    /// <summary>
    /// Native-attack preemption runs before input capture, so on a tick where a native attack was
    /// triggered, sustained-sprint input is not captured.
    /// </summary>
    internal void TickWeaverSprintSlash()
    {
        ReleaseWeaverDashSkidForJump();
        MaintainSustainedSprintPostRetreatProtection();
        bool nativeAttackTriggered = TryPreemptNativeSprintAttack();
        if (sprintExecActive && sprintSustainMode && !sprintSustainExiting)
        {
            if (!nativeAttackTriggered) CaptureSustainedSprintInput();
            MaintainSustainedSprintMotion();
            MaintainSustainedSprintEnemySlow();
        }
        // The orphan sweep runs only when no move is active, because it would otherwise destroy
        // the live proxy, which it matches by name. It is throttled to once per 0.75 seconds of
        // unscaled time, so pauses and time-scale changes don't alter its rate.
        if (!sprintExecActive && !crossSlashSkillActive && !phantomDiveActive && !counterGuardActive
            && Time.unscaledTime >= nextSprintBlurOrphanCleanupTime)
        {
            nextSprintBlurOrphanCleanupTime = Time.unscaledTime + 0.75f;
            DestroyNamedSprintBlurObjects();
        }
    }
}
