/*
 * Fixed data for the hero's moves. Each immutable record pairs an attack profile with a slash
 * style, a body animation name with a fallback, a buffer duration and an optional hitbox. Four
 * static instances are defined here; the move controller resolves the three normals for combo
 * steps 1, 2 and 3, each with a 0.15 s buffer.
 */
using GlobalEnums;
using HarmonyLib;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed class WeaverMoveDefinition
    {
        /// <summary>
        /// Stores the values as given; the names and the hitbox may be null.
        /// </summary>
        internal WeaverMoveDefinition(
            string id,
            WeaverAttackProfile profile,
            bool useAlternateSlash,
            string bodyAnimationName,
            string fallbackBodyAnimationName,
            float bufferSeconds,
            WeaverHitboxDefinition hitbox
        )
        {
            Id = id;
            Profile = profile;
            UseAlternateSlash = useAlternateSlash;
            BodyAnimationName = bodyAnimationName;
            FallbackBodyAnimationName = fallbackBodyAnimationName;
            BufferSeconds = bufferSeconds;
            Hitbox = hitbox;
        }

        internal string Id { get; private set; }
        internal WeaverAttackProfile Profile { get; private set; }
        internal bool UseAlternateSlash { get; private set; }
        internal string BodyAnimationName { get; private set; }
        /// <summary>
        /// Alternative animation name; Up has neither name.
        /// </summary>
        internal string FallbackBodyAnimationName { get; private set; }
        /// <summary>
        /// Recovery buffer that the move controller's TryBufferNormal reads.
        /// </summary>
        internal float BufferSeconds { get; private set; }
        /// <summary>
        /// Null on every move here except normal_1.
        /// </summary>
        internal WeaverHitboxDefinition Hitbox { get; private set; }
    }

    internal static class WeaverMoveDefinitions
    {
        // The first Quick Cast hit confirms normal_1; the second confirms normal_2.
        internal static readonly WeaverMoveDefinition NormalOne = new WeaverMoveDefinition(
            "normal_1",
            WeaverAttackProfile.Light,
            false,
            "ToolThrow Q",
            "Slash",
            0.15f,
            new WeaverHitboxDefinition(new Vector2[]
            {
                new Vector2(-0.10f, 0.85f),
                new Vector2(-1.45f, 1.15f),
                new Vector2(-2.85f, 0.92f),
                new Vector2(-4.25f, 0.30f),
                new Vector2(-4.55f, -0.25f),
                new Vector2(-3.75f, -0.90f),
                new Vector2(-2.20f, -1.35f),
                new Vector2(-0.45f, -1.12f),
                new Vector2(0.12f, -0.55f)
            })
        );

        /// <summary>
        /// Step 2 uses the alternate slash and its own animations.
        /// </summary>
        internal static readonly WeaverMoveDefinition NormalTwo = new WeaverMoveDefinition(
            "normal_2",
            WeaverAttackProfile.Light,
            true,
            "ToolThrowAlt Q",
            "SlashAlt",
            0.15f,
            null
        );

        /// <summary>
        /// Step 3 uses the Heavy profile and shares the plain Slash fallback with step 1.
        /// </summary>
        internal static readonly WeaverMoveDefinition NormalThree = new WeaverMoveDefinition(
            "normal_3",
            WeaverAttackProfile.Heavy,
            false,
            "Weaver Beast Charged Slash",
            "Slash",
            0.15f,
            null
        );

        /// <summary>
        /// No animations, a zero buffer and no hitbox.
        /// </summary>
        internal static readonly WeaverMoveDefinition Up = new WeaverMoveDefinition(
            "up",
            WeaverAttackProfile.Up,
            false,
            null,
            null,
            0f,
            null
        );
    }
}
