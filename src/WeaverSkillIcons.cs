/*
 * Turns PNG images embedded in the assembly into cached sprites and writes them into private
 * sprite fields of a tool through reflection. Apply writes nothing unless both the inventory and
 * HUD images load. It then sets the two main sprites and clears the poison variants to null. Only
 * ToolItemSkill tools also get their two glow sprites. A missing reflected field is logged and
 * skipped instead of failing.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod;

// Remplace par réflexion les sprites d'inventaire et de HUD d'un outil par des icônes
// PNG embarquées dans l'assembly ; les variantes poison sont vidées.
internal static class WeaverSkillIcons
{
    /// <summary>
    /// Resource names are this prefix plus the file name and ".png", for example the one ending in
    /// "cocoon_hud.png".
    /// </summary>
    private const string ResourcePrefix = "WeaverCrest.Assets.Icons.SilkSkills.";
    /// <summary>
    /// At 100 pixels per unit, a 100-pixel-wide icon spans one world unit.
    /// </summary>
    private const float PixelsPerUnit = 100f;

    /// <summary>
    /// Keys are joined with the suffixes _inventory, _hud, _hud_glow and _inv_glow.
    /// </summary>
    internal const string SilkWaltz = "silk_waltz";
    internal const string PhantomDive = "phantom_dive";
    internal const string BrutalSmash = "brutal_smash";
    internal const string Cocoon = "cocoon";

    /// <summary>
    /// Each lookup yields null if the game type has no such field; Set then logs a warning.
    /// </summary>
    private static readonly FieldInfo InventorySpriteField =
        AccessTools.Field(typeof(ToolItemBasic), "inventorySprite");
    private static readonly FieldInfo InventorySpritePoisonField =
        AccessTools.Field(typeof(ToolItemBasic), "inventorySpritePoison");
    private static readonly FieldInfo HudSpriteField =
        AccessTools.Field(typeof(ToolItemBasic), "hudSprite");
    private static readonly FieldInfo HudSpritePoisonField =
        AccessTools.Field(typeof(ToolItemBasic), "hudSpritePoison");
    private static readonly FieldInfo HudGlowSpriteField =
        AccessTools.Field(typeof(ToolItemSkill), "hudGlowSprite");
    private static readonly FieldInfo InvGlowSpriteField =
        AccessTools.Field(typeof(ToolItemSkill), "invGlowSprite");

    internal static void Apply(ToolItemBasic tool, string iconKey)
    {
        if (tool == null)
        {
            return;
        }

        Sprite inventory = Load(iconKey + "_inventory");
        Sprite hud = Load(iconKey + "_hud");
        // Both images are required, so a tool never ends up with only one replaced icon.
        if (inventory == null || hud == null)
        {
            WeaverCrestPlugin.ModLog.LogError($"Silk skill icon '{iconKey}' is missing from the assembly; {tool.name} keeps the template icon.");
            return;
        }

        Set(InventorySpriteField, tool, inventory);
        Set(HudSpriteField, tool, hud);
        Set(InventorySpritePoisonField, tool, null);
        Set(HudSpritePoisonField, tool, null);
        if (tool is ToolItemSkill)
        {
            // A missing glow image loads as null and is written as null, clearing the glow sprite.
            Set(HudGlowSpriteField, tool, Load(iconKey + "_hud_glow"));
            Set(InvGlowSpriteField, tool, Load(iconKey + "_inv_glow"));
        }
    }

    private static void Set(FieldInfo field, object instance, Sprite value)
    {
        if (field == null)
        {
            WeaverCrestPlugin.ModLog.LogWarning("Silk skill icon field is missing; game update?");
            return;
        }

        field.SetValue(instance, value);
    }

    /// <summary>
    /// Keyed by file name without prefix or extension.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

    private static Sprite Load(string name)
    {
        // A cached sprite is reused only while it still compares unequal to null.
        if (Cache.TryGetValue(name, out Sprite cached) && cached != null)
        {
            return cached;
        }

        using (Stream stream = typeof(WeaverSkillIcons).Assembly.GetManifestResourceStream(ResourcePrefix + name + ".png"))
        {
            if (stream == null)
            {
                return null;
            }

            byte[] bytes;
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                bytes = ms.ToArray();
            }

            // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG's own
            // dimensions.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, bytes))
            {
                return null;
            }

            texture.name = "Weaver_" + name;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // DontUnloadUnusedAsset keeps the texture and sprite from being freed by an
            // unused-asset sweep while no scene references them.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Les icônes phantom_dive utilisent leur propre densité de pixels.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                name.StartsWith("phantom_dive_") ? 84.745766f : PixelsPerUnit,
                0u,
                SpriteMeshType.FullRect);
            sprite.name = "Weaver_" + name;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Only successful loads are cached, so a missing or undecodable image is tried again
            // on every call.
            Cache[name] = sprite;
            return sprite;
        }
    }
}
