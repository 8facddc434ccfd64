using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// With Scuttlebrace equipped, Down + Dash is left to its native scuttle dodge instead of the
    /// backstep. The tool is looked up once and kept.
    /// </summary>
    private bool IsScuttlebraceEquipped()
    {
        if (scuttlebraceTool == null)
        {
            scuttlebraceTool = ToolItemManager.GetToolByName("Scuttlebrace");
        }
        return scuttlebraceTool != null && scuttlebraceTool.IsEquipped;
    }

    /// <summary>
    /// Assets seen outside any move, cheap enough to load even while one runs: the four ability
    /// icons of the learned prompts and the crest inventory, and the clash, parry and terrain
    /// effects that every Weaver blade spawns.
    /// </summary>
    private List<AssetWarmupStep> BuildIdleAssetWarmupSteps()
    {
        List<AssetWarmupStep> steps = new List<AssetWarmupStep>();
        AddAssetWarmupStep(steps, "ability icons", () =>
        {
            for (int index = 0; index < 4; index++)
            {
                WeaverAbilityMarker.LoadIcon(index);
            }
        });
        AddAssetWarmupStep(steps, "blade feedback effects", () => EnsureAirSpinFeedbackPrefabs());
        return steps;
    }
}
