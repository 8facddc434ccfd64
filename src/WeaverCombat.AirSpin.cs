using System;
using UnityEngine;

namespace WeaverCrestMod;

internal sealed partial class WeaverCombat : MonoBehaviour
{
    /// <summary>
    /// Layers the spin reaches: Default (grass, breakables, pickups), Terrain and Soft Terrain
    /// (tinks), Enemies, projectiles, hazards and interactive objects, and enemy attacks.
    /// </summary>
    private const int AirSpinContactLayerMask =
        (1 << 0) | (1 << 8) | (1 << 11) | (1 << 13) | (1 << 17) | (1 << 19) | (1 << 22);

    internal void InterruptAirSpinFromDamage()
    {
        if (airSpinActive)
        {
            CancelAirSpinSlash();
        }
    }

    private void CancelAirSpinSlash()
    {
        if (airSpinRoutine != null)
        {
            StopCoroutine(airSpinRoutine);
            airSpinRoutine = null;
        }
        if (!airSpinActive)
        {
            return;
        }

        // A stopped coroutine never reaches its finally block, so the spin's restore runs here in
        // the same order: the damager is put back before the active flag drops. The animation is
        // only handed back, since whatever cancelled the spin plays its own.
        EndAirSpinSceneSweep();
        EndAirSpinMotion();
        RestoreAirSpinAnimationControl();
        DestroyAirSpinVisual();
        airSpinNextTargetHitTimes.Clear();
        airSpinTargetHitCounts.Clear();
        airSpinChargeTicks = 0;
        airSpinChargeHitIndices.Clear();
        airSpinSceneInteractions.Clear();
        airSpinAdhesionTarget = null;
        RestoreAirSpinDamageBackend();
        airSpinActive = false;
        if (hero != null)
        {
            hero.cState.attacking = false;
            AttackCooldownField.SetValue(hero, 0.08f);
        }
    }

    private void DestroyAirSpinResources()
    {
        CancelAirSpinSlash();
        if (airSpinSilkSweepRoutine != null)
        {
            StopCoroutine(airSpinSilkSweepRoutine);
            airSpinSilkSweepRoutine = null;
        }
        StopAirSpinBounceProbe(true);
        if (airSpinSweepObject != null)
        {
            Destroy(airSpinSweepObject);
        }
        airSpinSweepObject = null;
        airSpinSweepBody = null;
        airSpinSweepCollider = null;
    }

    private void TurnDuringAirSpin()
    {
        if (input == null || input.inputActions == null)
        {
            return;
        }
        // Only a single held direction turns the hero; both or neither keep the facing.
        bool left = input.inputActions.Left.IsPressed;
        bool right = input.inputActions.Right.IsPressed;
        if (right && !left && !hero.cState.facingRight)
        {
            hero.FaceRight();
        }
        else if (left && !right && hero.cState.facingRight)
        {
            hero.FaceLeft();
        }
    }

    private void PlayAirSpinChargeSfx()
    {
        if (!airSpinSfxResolved)
        {
            // Looked up once: a loaded clip table named for a spin, otherwise the swinging-blade
            // clip the down dive resolves.
            airSpinSfxResolved = true;
            foreach (RandomAudioClipTable table in Resources.FindObjectsOfTypeAll<RandomAudioClipTable>())
            {
                if (table != null && table.name.IndexOf("spin", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    airSpinSfxTable = table;
                    break;
                }
            }
            if (airSpinSfxTable == null)
            {
                airSpinSfxClip = ResolveDownDiveSwingClip();
            }
        }

        Vector3 position = hero.transform.position;
        if (airSpinSfxTable != null)
        {
            airSpinSfxTable.SpawnAndPlayOneShot(position);
            return;
        }
        if (airSpinSfxClip == null)
        {
            return;
        }
        AudioEvent charge = AudioEvent.Default;
        charge.Clip = airSpinSfxClip;
        charge.PitchMin = 0.97f;
        charge.PitchMax = 1.05f;
        charge.Volume = 1f;
        charge.SpawnAndPlayOneShot(position);
    }

    /// <summary>
    /// Builds the blade fan once: a wedge of AirSpinBladeArcDegrees centred on +x, from the inner
    /// radius out to a radius of one unit. Alpha rises toward the leading (counter-clockwise) edge
    /// and toward the rim, so the blade trails off behind its edge.
    /// </summary>
    private static Sprite GetAirSpinFanSprite()
    {
        if (airSpinFanSprite != null)
        {
            return airSpinFanSprite;
        }

        const int size = 128;
        float half = size * 0.5f;
        float inner = AirSpinBladeInnerRadius / DownDiveBladeWidth;
        float halfArc = AirSpinBladeArcDegrees * 0.5f;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "Weaver Air Spin Fan",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x + 0.5f - half) / half;
                float dy = (y + 0.5f - half) / half;
                float rho = Mathf.Sqrt(dx * dx + dy * dy);
                float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                float alpha = 0f;
                if (rho >= inner && rho <= 1f && Mathf.Abs(angle) <= halfArc)
                {
                    float sweep = Mathf.InverseLerp(-halfArc, halfArc, angle);
                    alpha = sweep * sweep * rho;
                }
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }
        texture.Apply(false, false);
        airSpinFanTexture = texture;
        airSpinFanSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size),
            new Vector2(0.5f, 0.5f), half, 0u, SpriteMeshType.FullRect);
        airSpinFanSprite.name = "Weaver Air Spin Fan";
        return airSpinFanSprite;
    }

    private void CreateAirSpinVisual()
    {
        airSpinVisualRoot = new GameObject("Weaver Air Spin Blade");
        SpriteRenderer renderer = airSpinVisualRoot.AddComponent<SpriteRenderer>();
        renderer.sprite = GetAirSpinFanSprite();
        SetWeaverSceneSorting(renderer, 1);
        UpdateAirSpinVisual(0f);
    }

    private void UpdateAirSpinVisual(float t)
    {
        if (airSpinVisualRoot == null || hero == null)
        {
            return;
        }
        float radius = AirSpinBladeVisualRadius;
        Transform root = airSpinVisualRoot.transform;
        root.position = hero.transform.position + new Vector3(0f, 0f, -EffectDepthStep);
        // The fan is one unit in radius. Facing left, the y flip mirrors it so its fade still
        // trails behind the blade, which then turns clockwise.
        root.localScale = new Vector3(radius, hero.cState.facingRight ? radius : -radius, 1f);
        root.rotation = Quaternion.Euler(0f, 0f, GetAirSpinBladeWorldAngle());
        // The blade fades out over the last fifth of the spin.
        SpriteRenderer renderer = airSpinVisualRoot.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.color = new Color(1f, 1f, 1f, Mathf.Clamp01((1f - t) * 5f));
        }
    }

    private void DestroyAirSpinVisual()
    {
        if (airSpinVisualRoot != null)
        {
            Destroy(airSpinVisualRoot);
            airSpinVisualRoot = null;
        }
        if (airSpinBody != null)
        {
            airSpinBody.Dispose();
            airSpinBody = null;
        }
    }

    private void CreateAirSpinBody(bool facingRight)
    {
        airSpinBody = new WeaverImportedHornetBody(hero, facingRight ? 1f : -1f,
            WeaverImportedHornetBody.AirSpinPrefix);
    }

    private void UpdateAirSpinBody(float t, bool facingRight)
    {
        if (airSpinBody == null)
        {
            return;
        }
        airSpinBody.SetFacing(facingRight ? 1f : -1f);
        // A lunge loops the middle of the twelve spin frames; a plain spin plays them once.
        if (airSpinLunge)
        {
            airSpinBody.SetFrameIndex("spin", GetAirSpinLungeBodyFrame(t, AirSpinDuration), 0f);
        }
        else
        {
            airSpinBody.SetFrame("spin", AirSpinBodyFrameCount, t, false, 0f);
        }
    }

    /// <summary>
    /// The blade turns counter-clockwise facing right and is mirrored facing left.
    /// </summary>
    private float GetAirSpinBladeWorldAngle()
    {
        return hero != null && !hero.cState.facingRight ? 180f - airSpinBladeAngle : airSpinBladeAngle;
    }

    /// <summary>
    /// Enemy-like colliders get the target point leeway on top of the blade radius, the same 0.85
    /// that the broad queries add.
    /// </summary>
    private static float GetAirSpinBladeReach(bool looksLikeEnemy)
    {
        return AirSpinBladeRadius + (looksLikeEnemy ? AirSpinTargetPointLeeway : 0f);
    }

    private bool DoesColliderOverlapAirSpinDisc(Collider2D collider, Vector2 centre, bool looksLikeEnemy)
    {
        if (collider == null)
        {
            return false;
        }
        float reach = GetAirSpinBladeReach(looksLikeEnemy);
        return (collider.ClosestPoint(centre) - centre).sqrMagnitude <= reach * reach;
    }

    private bool IsPointInsideAirSpinWedge(Vector2 point, Vector2 centre, float reach)
    {
        Vector2 offset = point - centre;
        float distance = offset.magnitude;
        if (distance > reach)
        {
            return false;
        }
        // Inside the inner radius the angle is unstable; the hub counts at every angle.
        if (distance <= AirSpinBladeInnerRadius)
        {
            return true;
        }
        float angle = Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
        return Mathf.Abs(Mathf.DeltaAngle(GetAirSpinBladeWorldAngle(), angle)) <= AirSpinBladeArcDegrees * 0.5f;
    }

    private bool IsColliderInsideAirSpinBlade(Collider2D collider, Vector2 centre, bool looksLikeEnemy)
    {
        if (!DoesColliderOverlapAirSpinDisc(collider, centre, looksLikeEnemy))
        {
            return false;
        }
        // Once the spin is over the blade has swept the whole turn, so the disc alone decides.
        if (!airSpinActive)
        {
            return true;
        }
        float reach = GetAirSpinBladeReach(looksLikeEnemy);
        if (IsPointInsideAirSpinWedge(collider.ClosestPoint(centre), centre, reach))
        {
            return true;
        }

        // The nearest point can lie outside the wedge while another part of the collider lies
        // inside it, so the wedge is sampled every 11° of arc and every 0.5 units of radius, with
        // the rim itself as the last ring.
        float first = GetAirSpinBladeWorldAngle() - AirSpinBladeArcDegrees * 0.5f;
        int rings = Mathf.CeilToInt((reach - AirSpinBladeInnerRadius) / AirSpinWedgeSampleStepRadius);
        for (float arc = 0f; arc <= AirSpinBladeArcDegrees; arc += AirSpinWedgeSampleStepDegrees)
        {
            float radians = (first + arc) * Mathf.Deg2Rad;
            Vector2 direction = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
            for (int ring = 0; ring <= rings; ring++)
            {
                float radius = Mathf.Min(reach, AirSpinBladeInnerRadius + ring * AirSpinWedgeSampleStepRadius);
                if (collider.OverlapPoint(centre + direction * radius))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private bool IsTargetInsideAirSpinBlade(HealthManager target, Vector2 centre)
    {
        if (target == null)
        {
            return false;
        }
        // A body wider or taller than 8.5 units is judged by its own collider, since its target
        // point can sit far from the part the blade reaches.
        Collider2D body = target.GetComponent<Collider2D>();
        if (body != null &&
            Mathf.Max(body.bounds.size.x, body.bounds.size.y) > AirSpinLargeColliderLimit)
        {
            return IsColliderInsideAirSpinBlade(body, centre, true);
        }
        return IsPointInsideAirSpinWedge(target.TargetPoint, centre,
            AirSpinBladeRadius + AirSpinTargetPointLeeway);
    }

    private static bool IsColliderBelowAirSpinCentre(Collider2D collider, Vector2 centre)
    {
        return collider != null && collider.ClosestPoint(centre).y < centre.y;
    }

    private static bool IsAirSpinContactLayer(GameObject gameObject)
    {
        return gameObject != null && (AirSpinContactLayerMask & (1 << gameObject.layer)) != 0;
    }

    /// <summary>
    /// Enemy hurtboxes sit on layer 11.
    /// </summary>
    private static bool IsAirSpinHittableLayer(GameObject gameObject)
    {
        return gameObject != null && gameObject.layer == 11;
    }

    private static bool IsTerrainLayer(int layer)
    {
        return (GlideCrestCache.EnvironmentLayerMask & (1 << layer)) != 0;
    }

    private static bool IsTerrainCollider(Collider2D collider)
    {
        return collider != null && !collider.isTrigger && IsTerrainLayer(collider.gameObject.layer);
    }

    /// <summary>
    /// Targets off screen are left alone; without a camera every target counts as visible.
    /// </summary>
    private static bool IsAirSpinTargetVisible(HealthManager target)
    {
        if (target == null)
        {
            return false;
        }
        if (airSpinCachedCamera == null)
        {
            airSpinCachedCamera = Camera.main;
        }
        if (airSpinCachedCamera == null)
        {
            return true;
        }
        Vector3 viewport = airSpinCachedCamera.WorldToViewportPoint(target.TargetPoint);
        return viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f &&
            viewport.y >= 0f && viewport.y <= 1f;
    }

    /// <summary>
    /// Returns false when the responder was already consumed in this spin.
    /// </summary>
    private bool RememberAirSpinSceneInteraction(GameObject responder)
    {
        return responder != null && airSpinSceneInteractions.Add(responder.GetInstanceID());
    }

    /// <summary>
    /// The small parry effect answers parries, the full one clashes, and the terrain thunk marks
    /// blade strikes on walls and floors. Resolved again until all three are loaded.
    /// </summary>
    private static void EnsureAirSpinFeedbackPrefabs()
    {
        if (airSpinFeedbackResolved)
        {
            return;
        }
        airSpinParryFxPrefab = GlobalSettings.Effects.NailClashParryEffectSmall;
        airSpinClashFxPrefab = GlobalSettings.Effects.NailClashParryEffect;
        airSpinTerrainFxPrefab = GlobalSettings.Effects.EnemyNailTerrainThunk;
        airSpinFeedbackResolved = airSpinParryFxPrefab != null && airSpinClashFxPrefab != null &&
            airSpinTerrainFxPrefab != null;
    }

    private void SpawnAirSpinSceneFeedback(GameObject prefab, Vector2 point)
    {
        // Scene effects are spaced at least 0.11 s apart in unscaled time, so a blade grinding
        // along a wall or a row of hazards does not spawn one every frame.
        if (prefab == null || Time.unscaledTime < airSpinNextSceneFxTime)
        {
            return;
        }
        airSpinNextSceneFxTime = Time.unscaledTime + AirSpinSceneFxMinGap;
        prefab.Spawn(new Vector3(point.x, point.y, hero != null ? hero.transform.position.z : 0f),
            Quaternion.identity);
    }

    /// <summary>
    /// Terrain and shields answer the blade with a tink, once per spin for each piece. A tink
    /// responder plays its own reaction; bare terrain gets the terrain effect.
    /// </summary>
    private bool TryTinkAirSpinTerrain(Collider2D collider, Vector2 centre)
    {
        if (collider == null || airSpinDamageSlash == null)
        {
            return false;
        }
        TinkEffect tink = collider.GetComponentInParent<TinkEffect>();
        if (!IsAirSpinTerrainTink(collider, tink) && !IsSethShieldCarrier(collider))
        {
            return false;
        }
        if (!RememberAirSpinSceneInteraction(tink != null ? tink.gameObject : collider.gameObject))
        {
            return true;
        }

        Vector2 point = collider.ClosestPoint(centre);
        if (tink != null && tink.IsActive)
        {
            // No recoil: the spin keeps its own motion.
            tink.TryDoTinkReactionNoDamager(airSpinDamageSlash.gameObject, true, true, false, ref point);
        }
        else
        {
            EnsureAirSpinFeedbackPrefabs();
            SpawnAirSpinSceneFeedback(airSpinTerrainFxPrefab, point);
        }
        return true;
    }
}
