using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        /// <summary>
        /// A responder is recorded under the TinkEffect's own object when one sits on the collider
        /// or any of its parents, and under the collider's object otherwise. The lookup must
        /// resolve the same way, so every child collider of one tinking object counts as already
        /// bounced.
        /// </summary>
        private bool WasAirSpinBounced(Collider2D collider)
        {
            TinkEffect tink = collider.GetComponentInParent<TinkEffect>();
            return airSpinBounceResponders.Contains(tink != null
                ? tink.gameObject.GetInstanceID()
                : collider.gameObject.GetInstanceID());
        }

        /// <summary>
        /// Returns true only when the reporting DamageEnemies is the backend that
        /// ResolveAirSpinTinkBounce has armed as the probe. Any other source, and null, gets false
        /// and leaves the flag alone. Downward reports are ORed in, so a single downward report
        /// during one probe makes that probe count as a bounce.
        /// </summary>
        internal static bool CaptureAirSpinTink(DamageEnemies source, bool downward)
        {
            if (source == null || source != airSpinTinkProbe) return false;
            airSpinTinkBounced |= downward;
            return true;
        }

        private void UpdateAirSpinBounceProbe(Vector2 centre)
        {
            // The probe object is created lazily and kept for reuse. Setting the radius to zero
            // here makes the shape check below build the polygon on first use.
            if (airSpinBounceObject == null)
            {
                airSpinBounceRadius = 0f;
                airSpinBounceObject = new GameObject("Weaver Air Spin Bounce Probe");
                // Inert rather than hidden: sensors must query the probe position
                // without ever creating an unsettled enemy/team contact pair.
                airSpinBounceObject.layer = 2;
                // A kinematic body with zero gravity scale keeps the physics step from moving the
                // probe, so only the code below sets its position.
                Rigidbody2D body = airSpinBounceObject.AddComponent<Rigidbody2D>();
                body.bodyType = RigidbodyType2D.Kinematic;
                body.gravityScale = 0f;
                airSpinBounceCollider = airSpinBounceObject.AddComponent<PolygonCollider2D>();
                airSpinBounceCollider.isTrigger = true;
                // Excluding every layer stops the trigger from forming contacts at all, matching
                // the comment above.
                airSpinBounceCollider.excludeLayers = ~0;
            }
            // StopAirSpinBounceProbe(false) only deactivates the object, so each update has to
            // switch it back on.
            airSpinBounceObject.SetActive(true);
            airSpinBounceObject.transform.position = new Vector3(
                centre.x, centre.y, hero.transform.position.z);
            // The rigidbody position is set together with the transform so the Distance query
            // below sees the new centre straight away.
            airSpinBounceCollider.attachedRigidbody.position = centre;
            // The cap polygon is rebuilt only when the blade radius has changed.
            // Mathf.Approximately keeps tiny float drift from forcing a rebuild each call.
            if (!Mathf.Approximately(airSpinBounceRadius, AirSpinBladeRadius))
            {
                airSpinBounceRadius = AirSpinBladeRadius;
                airSpinBounceCollider.points =
                    WeaverAttackGeometry.LowerBounceCap(airSpinBounceRadius);
            }
        }

        /// <summary>
        /// Tests whether a collider touches or overlaps the lower bounce cap placed at centre. The
        /// probe's own collider, null and inactive colliders are rejected first.
        /// </summary>
        private bool OverlapsAirSpinBounceCap(Collider2D collider, Vector2 centre)
        {
            if (collider == null || collider == airSpinBounceCollider ||
                !collider.isActiveAndEnabled)
            {
                return false;
            }
            UpdateAirSpinBounceProbe(centre);
            // Distance is negative when the shapes overlap and zero when they touch. A collider
            // 0.1 units away gives 0.1 and fails the test.
            ColliderDistance2D d = airSpinBounceCollider.Distance(collider);
            return d.isValid && d.distance <= 0f;
        }

        private bool ResolveAirSpinTinkBounce(TinkEffect tink, Collider2D collider, Vector2 centre)
        {
            // A non-null probe means a tink probe is already running, so this also stops nested
            // calls coming from inside tink.Hit.
            if (airSpinDamageBackend == null || airSpinTinkProbe != null) return false;
            float oldDirection = airSpinDamageBackend.direction;
            object oldSource = AirSpinTinkDirectionSource != null
                ? AirSpinTinkDirectionSource.GetValue(airSpinDamageBackend)
                : null;
            // Without the reflected direction-source field, a backend that uses CircleDirection
            // cannot be forced to a fixed direction, so no probe is attempted.
            if (AirSpinTinkDirectionSource == null && airSpinDamageBackend.CircleDirection)
            {
                return false;
            }
            // Arming the probe and clearing the flag lets CaptureAirSpinTink collect the result of
            // the tink.Hit call below.
            airSpinTinkProbe = airSpinDamageBackend;
            airSpinTinkBounced = false;
            try
            {
                // 270 degrees points straight down on the usual angle circle. Both the backend and
                // the hit get this angle so the tink reacts as it would to a downward strike.
                airSpinDamageBackend.direction = 270f;
                if (AirSpinTinkDirectionSource != null)
                {
                    AirSpinTinkDirectionSource.SetValue(airSpinDamageBackend,
                        Enum.ToObject(AirSpinTinkDirectionSource.FieldType, 0));
                }
                HitInstance hit = BuildAirSpinSceneHit(collider, centre);
                hit.Direction = 270f;
                tink.Hit(hit);
                return airSpinTinkBounced;
            }
            finally
            {
                // The finally block restores the backend's direction and source even if tink.Hit
                // throws. It then disarms the probe so later calls are not rejected.
                airSpinDamageBackend.direction = oldDirection;
                if (AirSpinTinkDirectionSource != null)
                {
                    AirSpinTinkDirectionSource.SetValue(airSpinDamageBackend, oldSource);
                }
                airSpinTinkProbe = null;
                airSpinTinkBounced = false;
            }
        }

        internal void TickAirSpinBouncePhysics()
        {
            // Physics is skipped while a bounce is already queued and while time scale sits below
            // the freeze threshold, such as during hit-stop.
            if (!airSpinActive || airSpinQueuedBounce || hero == null ||
                Time.timeScale < AirSpinFreezePauseThreshold) return;
            Vector2 centre = hero.transform.position;
            UpdateAirSpinBounceProbe(centre);
            // The loop breaks on the first collider that bounces, so each physics tick triggers at
            // most one bounce.
            foreach (Collider2D collider in Physics2D.OverlapCircleAll(
                centre, AirSpinBladeRadius))
            {
                if (IsAirSpinColliderEligible(collider) &&
                    TryBounceAirSpinHazard(collider, centre)) break;
            }
        }

        private bool TryAirSpinPreemptHazard(GameObject source, HazardType type)
        {
            // Only acid, lava and spike hazards are tried. Any other hazard type returns false so
            // normal damage handling goes on.
            if (type != HazardType.ACID && type != HazardType.LAVA &&
                type != HazardType.SPIKES) return false;
            // A running tink probe means this call came from inside ResolveAirSpinTinkBounce, so
            // nothing is resolved again.
            if (airSpinTinkProbe != null) return false;
            Vector2 centre = hero.transform.position;
            foreach (Collider2D collider in source.GetComponentsInChildren<Collider2D>())
            {
                if (IsAirSpinColliderEligible(collider) &&
                    TryBounceAirSpinHazard(collider, centre)) return true;
            }
            // GetComponentInParent can return a component on source itself. Those colliders were
            // already scanned above, so only a DamageHero on a true parent gets its own colliders
            // tried.
            DamageHero hazard = source.GetComponentInParent<DamageHero>();
            if (hazard == null || hazard.gameObject == source) return false;
            foreach (Collider2D collider in hazard.GetComponents<Collider2D>())
            {
                if (IsAirSpinColliderEligible(collider) &&
                    TryBounceAirSpinHazard(collider, centre)) return true;
            }
            return false;
        }

        /// <summary>
        /// With destroy false the probe is only deactivated and is kept for the next spin. With
        /// destroy true it is destroyed and every cached reference and the radius are reset, so the
        /// next update rebuilds it from scratch.
        /// </summary>
        private void StopAirSpinBounceProbe(bool destroy)
        {
            // Unity reports a destroyed object as null, so stale collider and radius values are
            // cleared here as well.
            if (airSpinBounceObject == null)
            {
                airSpinBounceCollider = null;
                airSpinBounceRadius = 0f;
                return;
            }
            airSpinBounceObject.SetActive(false);
            if (!destroy) return;
            UnityEngine.Object.Destroy(airSpinBounceObject);
            airSpinBounceObject = null;
            airSpinBounceCollider = null;
            airSpinBounceRadius = 0f;
        }

        private static bool IsAirSprintState(string state)
        {
            // Exact, case-sensitive matches against ten state names. Any other name, null
            // included, counts as not air sprinting.
            return state == "Start Speed 2" || state == "Air Dir" ||
                state == "Air Sprint L" || state == "Air Sprint R" ||
                state == "Allow Shuttlecock" || state == "Air Sprint Loop" ||
                state == "Air Dash Cancel" || state == "Restart Air Sprint" ||
                state == "Allow Air Jump" || state == "Allow Air Jump 2";
        }

        private void TrackAirSpinMotionState()
        {
            if (hero == null) return;
            // Landing re-arms the once-per-airtime hover.
            if (hero.cState.onGround)
            {
                airSpinHoverAvailable = true;
                return;
            }
            bool airSprinting = hero.sprintFSM != null && hero.sprintFSM.enabled &&
                IsAirSprintState(hero.sprintFSM.ActiveStateName);
            if (hero.cState.airDashing || airSprinting)
            {
                // Unscaled time keeps the timestamp correct across slow-motion and time-scale
                // changes.
                airSpinLastAirDashTime = Time.unscaledTime;
            }
        }

        /// <summary>
        /// A plain spin lasts plainDuration. A lunge that has not hit lasts the configured lunge
        /// duration. A connected lunge lasts the time of its first hit plus one plain duration; a
        /// hit at 0.2 s with a plain duration of 0.35 s gives 0.55 s.
        /// </summary>
        private float GetAirSpinDuration(float plainDuration)
        {
            if (!airSpinLunge) return plainDuration;
            return airSpinLungeConnected
                ? airSpinLungeHitElapsed + plainDuration
                : WeaverCrestPlugin.AirSpinLungeDuration.Value;
        }

        private float GetAirSpinRevolutions()
        {
            // Lunge revolutions come from config and are floored at one. A plain spin always makes
            // exactly one revolution.
            return airSpinLunge
                ? Mathf.Max(1f, WeaverCrestPlugin.AirSpinLungeRevolutions.Value)
                : 1f;
        }

        private float GetAirSpinBladeAngle(float elapsed, float plainDuration)
        {
            // After a lunge connects, the blade continues from the angle recorded at the hit and
            // sweeps once per plainDuration from then on, so the angle does not jump when the
            // total duration changes.
            if (airSpinLunge && airSpinLungeConnected)
            {
                return airSpinLungeHitAngle + AirSpinSweepDegrees *
                    (elapsed - airSpinLungeHitElapsed) /
                    Mathf.Max(0.01f, plainDuration);
            }
            float denominator = GetAirSpinDuration(plainDuration);
            // Otherwise the sweep is spread across the whole duration times the revolution count.
            // With 2 revolutions over 0.5 s, the blade at 0.25 s is one full sweep past the start
            // angle. The 0.01 floor guards against a zero duration.
            return AirSpinSweepStartDegrees + AirSpinSweepDegrees * GetAirSpinRevolutions() * elapsed /
                Mathf.Max(0.01f, denominator);
        }

        private int GetAirSpinLungeBodyFrame(float t, float plainDuration)
        {
            if (airSpinLungeConnected)
            {
                // While grinding, progress since the hit picks frames 2 to 11. A progress of 0
                // gives frame 2, 0.5 gives frame 7, and 0.9 or more gives frame 11.
                float grind = (airSpinElapsed - airSpinLungeHitElapsed) /
                    Mathf.Max(0.01f, plainDuration);
                return Mathf.Clamp(2 + Mathf.FloorToInt(
                    Mathf.Clamp01(grind) * 10f), 2, 11);
            }
            // Each revolution beyond the first adds 8 looping frames to the 12-frame sequence.
            // With 1 revolution there are 12 frames mapped one to one.
            int frames = 12 + Mathf.RoundToInt(
                (GetAirSpinRevolutions() - 1f) * 8f);
            int index = Mathf.Clamp(Mathf.FloorToInt(
                Mathf.Clamp01(t) * frames), 0, frames - 1);
            // With 2 revolutions there are 20 frames. Indexes 0 to 9 play directly, 10 to 17 loop
            // frames 2 to 9 through the modulo, and 18 and 19 become the closing frames 10 and 11.
            if (index < 10) return index;
            if (index >= frames - 2) return 10 + (index - (frames - 2));
            return 2 + (index - 10) % 8;
        }

        private void PrepareAirSpinMotion()
        {
            // Clears the per-spin motion flags. Hover availability is left as it was because it is
            // tracked across the whole airtime.
            airSpinElapsed = 0f;
            airSpinLungeConnected = false;
            airSpinHoverActive = false;
            airSpinLunge = false;
        }

        private float ReadAirSpinLungeDirection()
        {
            if (input != null && input.inputActions != null)
            {
                // Exactly one held direction wins. Both, neither, or no input device falls back to
                // the way the hero faces.
                bool left = input.inputActions.Left.IsPressed;
                bool right = input.inputActions.Right.IsPressed;
                if (right && !left) return 1f;
                if (left && !right) return -1f;
            }
            return hero.cState.facingRight ? 1f : -1f;
        }

        private void BeginAirSpinMotion()
        {
            // The start time is recorded even when there is no body, because the lunge dash-input
            // window is measured from it.
            airSpinStartedAt = Time.unscaledTime;
            if (heroBody == null) return;
            if (airSpinLunge)
            {
                StartAirSpinLungeMotion();
                WeaverCrestPlugin.ModLog.LogInfo("Air spin lunge started (dir=" +
                    airSpinLungeDirection + ").");
                return;
            }
            if (!WeaverCrestPlugin.AirSpinHoverEnabled.Value) return;
            // With once-per-airtime on, hover needs airSpinHoverAvailable, which landing and
            // damaging an enemy set back to true.
            if (WeaverCrestPlugin.AirSpinHoverOncePerAirtime.Value &&
                !airSpinHoverAvailable)
            {
                return;
            }
            airSpinHoverAvailable = false;
            airSpinHoverActive = true;
            Vector2 velocity = heroBody.linearVelocity;
            // Downward speed is cancelled. Upward speed is scaled by the rise-keep factor, so
            // rising at 8 with a keep of 0.5 leaves 4.
            velocity.y = velocity.y < 0f
                ? 0f
                : velocity.y * WeaverCrestPlugin.AirSpinHoverRiseKeep.Value;
            heroBody.linearVelocity = velocity;
        }

        private void StartAirSpinLungeMotion()
        {
            airSpinLungeTime = 0f;
            // The start X is what TickAirSpinLungeVelocity measures the straight-phase distance
            // against.
            airSpinLungeStartX = heroBody.position.x;
            airSpinLungePhase = AirSpinLungePhase.Windup;
            airSpinHoverActive = false;
            heroBody.linearVelocity = new Vector2(
                airSpinLungeDirection *
                    WeaverCrestPlugin.AirSpinLungeWindupSpeed.Value, 0f);
            // The hero's attack cooldown is set through reflection to the lunge duration plus 0.08
            // s. OnAirSpinEnemyDamaged sets it again when the lunge connects.
            AttackCooldownField.SetValue(hero,
                WeaverCrestPlugin.AirSpinLungeDuration.Value + 0.08f);
        }

        private void FaceAirSpinLunge()
        {
            // A zero direction changes neither facing.
            if (airSpinLungeDirection > 0f && !hero.cState.facingRight)
            {
                hero.FaceRight();
            }
            else if (airSpinLungeDirection < 0f && hero.cState.facingRight)
            {
                hero.FaceLeft();
            }
        }

        internal void CaptureAirSpinLungeDashInput()
        {
            // A dash press turns a running air spin into a lunge only when it comes after the
            // frame the spin started, within the configured input window, in the air, and with
            // lunges enabled.
            if (!airSpinActive || airSpinLunge || hero == null || heroBody == null ||
                !WeaverCrestPlugin.AirSpinLungeEnabled.Value || hero.cState.onGround ||
                input == null || input.inputActions == null ||
                !input.inputActions.Dash.WasPressed ||
                Time.unscaledTime <= airSpinStartedAt ||
                Time.unscaledTime - airSpinStartedAt >
                    WeaverCrestPlugin.AirSpinLungeInputWindow.Value)
            {
                return;
            }
            // The lunge spends the hero's air dash. It is refused if the reflected air-dashed
            // field is missing, the hero is dashing, or the air dash is already used.
            if (AirSpinAirDashedField == null || hero.cState.dashing ||
                (bool)AirSpinAirDashedField.GetValue(hero))
            {
                return;
            }

            AirSpinAirDashedField.SetValue(hero, true);
            airSpinLunge = true;
            airSpinLungeConnected = false;
            airSpinLungeDirection = ReadAirSpinLungeDirection();
            FaceAirSpinLunge();
            StartAirSpinLungeMotion();
            WeaverCrestPlugin.ModLog.LogInfo(
                "Air spin converted to lunge by dash press (dir=" +
                airSpinLungeDirection + ").");
        }

        internal bool ShouldBlockDashForAirSpinLunge()
        {
            // True for the whole lunge, including the grind after the first hit.
            return airSpinActive && airSpinLunge;
        }

        internal bool IsAirSpinLungeTravelling()
        {
            // True only before the lunge's first enemy hit.
            return airSpinActive && airSpinLunge && !airSpinLungeConnected;
        }

        private void OnAirSpinEnemyDamaged()
        {
            // Any enemy hit re-arms hover for the current airtime.
            airSpinHoverAvailable = true;
            if (airSpinLunge && !airSpinLungeConnected)
            {
                // The first hit of a travelling lunge switches to Grind and records the elapsed
                // time and blade angle that the duration, angle and frame helpers then continue
                // from.
                airSpinLungeConnected = true;
                airSpinLungePhase = AirSpinLungePhase.Grind;
                airSpinLungeHitElapsed = airSpinElapsed;
                airSpinLungeHitAngle = airSpinBladeAngle;
                // The attack cooldown is shortened to one plain spin duration plus 0.08 s, to fit
                // the grind.
                AttackCooldownField.SetValue(hero, AirSpinDuration + 0.08f);
            }
        }

        internal void TickAirSpinMotionPhysics()
        {
            if (!airSpinActive || airSpinQueuedBounce || heroBody == null ||
                hero == null || hero.cState.onGround || Time.timeScale < AirSpinFreezePauseThreshold)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;
            Vector2 velocity = heroBody.linearVelocity;
            // Gravity is turned into a positive downward acceleration taken from the world gravity
            // and the body's own gravity scale.
            float gravity = -Physics2D.gravity.y * heroBody.gravityScale;
            if (airSpinLunge)
            {
                velocity = TickAirSpinLungeVelocity(velocity, gravity, dt);
            }
            else if (airSpinHoverActive)
            {
                // Hover adds back part of gravity each step. With a hover scale of 0.25, three
                // quarters of gravity is cancelled, so the hero falls at a quarter of the normal
                // rate.
                velocity.y += gravity *
                    (1f - WeaverCrestPlugin.AirSpinHoverGravityScale.Value) * dt;
            }
            else return;
            heroBody.linearVelocity = velocity;
        }

        private Vector2 TickAirSpinLungeVelocity(Vector2 velocity, float gravity, float dt)
        {
            // The phase checks below run in order within one call, so a long step can pass through
            // Windup, Burst and Straight in a single tick.
            airSpinLungeTime += dt;
            float speed = WeaverCrestPlugin.AirSpinLungeSpeed.Value;
            float windupTime = WeaverCrestPlugin.AirSpinLungeWindupTime.Value;
            float acceleration = Mathf.Max(0.01f,
                WeaverCrestPlugin.AirSpinLungeAccelTime.Value);
            float windupSpeed = WeaverCrestPlugin.AirSpinLungeWindupSpeed.Value;

            if (airSpinLungePhase == AirSpinLungePhase.Grind)
            {
                // After the first connection, BrakeTime is the deliberate
                // horizontal deceleration timer for the remainder of the cut.
                float deceleration = speed /
                    Mathf.Max(0.01f, WeaverCrestPlugin.AirSpinLungeBrakeTime.Value);
                velocity.x = Mathf.MoveTowards(velocity.x,
                    airSpinLungeDirection *
                        WeaverCrestPlugin.AirSpinLungeHitSpeed.Value,
                    deceleration * dt);
                // During the grind, vertical motion gets the same reduced gravity as hover.
                velocity.y += gravity *
                    (1f - WeaverCrestPlugin.AirSpinHoverGravityScale.Value) * dt;
                return velocity;
            }

            if (airSpinLungePhase == AirSpinLungePhase.Windup &&
                airSpinLungeTime >= windupTime)
            {
                airSpinLungePhase = AirSpinLungePhase.Burst;
            }
            if (airSpinLungePhase == AirSpinLungePhase.Burst &&
                airSpinLungeTime >= windupTime + acceleration)
            {
                airSpinLungePhase = AirSpinLungePhase.Straight;
            }
            // The Straight phase lasts until the horizontal distance from the lunge start reaches
            // the configured straight distance. After that comes Arc, which is the default case
            // below.
            if (airSpinLungePhase == AirSpinLungePhase.Straight &&
                Mathf.Abs(heroBody.position.x - airSpinLungeStartX) >=
                    WeaverCrestPlugin.AirSpinLungeStraightDistance.Value)
            {
                airSpinLungePhase = AirSpinLungePhase.Arc;
            }

            switch (airSpinLungePhase)
            {
                case AirSpinLungePhase.Windup:
                    velocity.x = airSpinLungeDirection * windupSpeed;
                    // Windup, Burst and Straight all zero vertical speed each tick, so the hero
                    // flies level.
                    velocity.y = 0f;
                    break;
                case AirSpinLungePhase.Burst:
                {
                    // The blend is squared to ease in. Halfway through the acceleration time, the
                    // speed is a quarter of the way from windup speed to full speed.
                    float blend = Mathf.Clamp01((airSpinLungeTime - windupTime) /
                        acceleration);
                    velocity.x = airSpinLungeDirection *
                        Mathf.Lerp(windupSpeed, speed, blend * blend);
                    velocity.y = 0f;
                    break;
                }
                case AirSpinLungePhase.Straight:
                    velocity.x = airSpinLungeDirection * speed;
                    velocity.y = 0f;
                    break;
                default:
                    velocity.x = airSpinLungeDirection * speed;
                    // Arc keeps full horizontal speed and adds extra gravity on top of the
                    // engine's. A fall scale of 2 doubles the effective fall rate, and 1 adds
                    // nothing.
                    velocity.y -= gravity *
                        (WeaverCrestPlugin.AirSpinLungeFallGravityScale.Value - 1f) * dt;
                    break;
            }
            return velocity;
        }

        private void EndAirSpinMotion()
        {
            // Only a lunge clamps the exit speed. A speed of 25 with a cap of 12 leaves 12, and
            // -25 leaves -12.
            if (airSpinLunge && heroBody != null)
            {
                Vector2 velocity = heroBody.linearVelocity;
                float cap = WeaverCrestPlugin.AirSpinLungeExitSpeedCap.Value;
                velocity.x = Mathf.Clamp(velocity.x, -cap, cap);
                heroBody.linearVelocity = velocity;
            }
            airSpinLunge = false;
            airSpinLungeConnected = false;
            airSpinHoverActive = false;
        }
        /// <summary>
        /// Every root is registered so CleanupAllOutPresentation destroys it and
        /// IsAllOutPresentationRenderer recognises renderers under it.
        /// </summary>
        private GameObject NewAllOutPresentationRoot(string name, Vector3 position)
        {
            GameObject root = new GameObject(name);
            root.transform.position = position;
            allOutPresentationRoots.Add(root);
            return root;
        }

        /// <summary>
        /// Textures, meshes and materials made at runtime are not freed together with GameObjects,
        /// so they are tracked and destroyed separately. Entries that are already destroyed read as
        /// null and are skipped.
        /// </summary>
        private void CleanupAllOutPresentation()
        {
            for (int i = 0; i < allOutPresentationRoots.Count; i++)
            {
                if (allOutPresentationRoots[i] != null)
                {
                    UnityEngine.Object.Destroy(allOutPresentationRoots[i]);
                }
            }
            allOutPresentationRoots.Clear();
            for (int i = 0; i < allOutPresentationAssets.Count; i++)
            {
                if (allOutPresentationAssets[i] != null)
                {
                    UnityEngine.Object.Destroy(allOutPresentationAssets[i]);
                }
            }
            allOutPresentationAssets.Clear();
            // The hidden enemy renderer list is only emptied here; nothing is re-enabled.
            allOutHiddenEnemyRenderers.Clear();
        }

        /// <summary>
        /// Reports whether the renderer lies under any registered presentation root.
        /// </summary>
        private bool IsAllOutPresentationRenderer(Renderer renderer)
        {
            for (int i = 0; i < allOutPresentationRoots.Count; i++)
            {
                if (allOutPresentationRoots[i] != null &&
                    renderer.transform.IsChildOf(allOutPresentationRoots[i].transform))
                {
                    return true;
                }
            }
            return false;
        }

        private Texture2D LoadAllOutPortrait(string name)
        {
            // "Second Sentinel" maps to the key "sentinel". Every other name is lowercased and
            // used as the resource key.
            string key = name == "Second Sentinel" ? "sentinel" : name.ToLowerInvariant();
            using (Stream stream = typeof(WeaverCombat).Assembly.GetManifestResourceStream(
                "WeaverCrest.Assets.AllOut." + key + ".png"))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Missing All Out portrait: " + key);
                }
                byte[] bytes = new byte[(int)stream.Length];
                int total = 0;
                // A single Read call may return fewer bytes than asked, so reading loops until the
                // buffer is full. A read of zero before that point means the stream ended early.
                while (total < bytes.Length)
                {
                    int read = stream.Read(bytes, total, bytes.Length - total);
                    if (read == 0) throw new EndOfStreamException(key);
                    total += read;
                }
                // LoadImage resizes this 2×2 placeholder to the image size. The texture is
                // registered before loading so it is cleaned up even when loading throws.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                allOutPresentationAssets.Add(texture);
                if (!ImageConversion.LoadImage(texture, bytes, true))
                {
                    throw new InvalidOperationException("Invalid All Out portrait: " + key);
                }
                texture.name = "All Out " + name;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                return texture;
            }
        }

        /// <summary>
        /// Builds an octagon by cutting the four corners off a w by h rectangle centred on the
        /// origin, with each corner using its own random fraction for both of its edges. With w 10,
        /// h 6 and a 0.2, the bottom-left cut runs 2 along the bottom and 1.2 up the left side. The
        /// result is convex, which the triangle fan in AddAllOutPolygon needs.
        /// </summary>
        private static Vector2[] AllOutShardPolygon(float w, float h)
        {
            float a = UnityEngine.Random.Range(0.12f, 0.32f);
            float b = UnityEngine.Random.Range(0.12f, 0.32f);
            float c = UnityEngine.Random.Range(0.12f, 0.32f);
            float e = UnityEngine.Random.Range(0.12f, 0.32f);
            return new Vector2[]
            {
                new Vector2(-w * 0.5f + w * a, -h * 0.5f),
                new Vector2(w * 0.5f - w * b, -h * 0.5f),
                new Vector2(w * 0.5f, -h * 0.5f + h * b),
                new Vector2(w * 0.5f, h * 0.5f - h * c),
                new Vector2(w * 0.5f - w * c, h * 0.5f),
                new Vector2(-w * 0.5f + w * e, h * 0.5f),
                new Vector2(-w * 0.5f, h * 0.5f - h * e),
                new Vector2(-w * 0.5f, -h * 0.5f + h * a),
            };
        }

        /// <summary>
        /// Builds a one-off mesh from a convex polygon. The mesh and material are registered as
        /// presentation assets for cleanup.
        /// </summary>
        private MeshRenderer AddAllOutPolygon(GameObject root, Vector2[] polygon,
            Texture texture, Color color, int order, Vector2 imageSize)
        {
            GameObject mesh = new GameObject("glass polygon");
            mesh.transform.SetParent(root.transform, false);
            Vector3[] vertices = new Vector3[polygon.Length];
            Vector2[] uvs = new Vector2[polygon.Length];
            Color[] colors = new Color[polygon.Length];
            // Convex triangle fan.
            int[] triangles = new int[(polygon.Length - 2) * 3];
            for (int i = 0; i < polygon.Length; i++)
            {
                vertices[i] = polygon[i];
                // The UVs map centred polygon coordinates onto the image, so x = -imageSize.x/2
                // gives u 0 and x = +imageSize.x/2 gives u 1.
                uvs[i] = new Vector2(polygon[i].x / imageSize.x + 0.5f,
                    polygon[i].y / imageSize.y + 0.5f);
                colors[i] = Color.white;
            }
            for (int i = 0; i < polygon.Length - 2; i++)
            {
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = i + 1;
                triangles[i * 3 + 2] = i + 2;
            }
            Mesh meshData = new Mesh();
            meshData.name = "All Out convex glass";
            meshData.vertices = vertices;
            meshData.uv = uvs;
            meshData.colors = colors;
            meshData.triangles = triangles;
            meshData.RecalculateBounds();
            allOutPresentationAssets.Add(meshData);
            mesh.AddComponent<MeshFilter>().sharedMesh = meshData;
            Material material = new Material(Shader.Find("Sprites/Default"));
            // A null texture falls back to plain white, so the colour alone decides the tint.
            material.mainTexture = texture != null ? texture : Texture2D.whiteTexture;
            material.color = color;
            allOutPresentationAssets.Add(material);
            MeshRenderer renderer = mesh.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.sortingLayerID = finalStageSortingLayer;
            renderer.sortingOrder = order;
            return renderer;
        }

        private GameObject CreateAllOutGlassCracks(Vector3 centre, float hw, float hh)
        {
            GameObject root = NewAllOutPresentationRoot("All Out screen fracture", centre);
            // The fracture centre sits slightly right of and below the screen centre.
            Vector2 focus = new Vector2(hw * 0.08f, -hh * 0.08f);
            int rayCount = 11;
            for (int ray = 0; ray < rayCount; ray++)
            {
                float baseAngle = ray * Mathf.PI * 2f / AirSpinWedgeSampleStepDegrees;
                baseAngle += UnityEngine.Random.Range(-0.12f, 0.12f);
                Vector2 direction = new Vector2(Mathf.Cos(baseAngle), Mathf.Sin(baseAngle));
                Vector2 previous = focus;
                for (int segment = 1; segment <= 4; segment++)
                {
                    // Each ray has four segments reaching out to the sum of the half extents.
                    // Every joint is pushed sideways at random so the lines are jagged.
                    float radius = (hw + hh) * (float)segment / 4f;
                    Vector2 point = focus + direction * radius;
                    Vector2 normal = new Vector2(-direction.y, direction.x);
                    point += normal * UnityEngine.Random.Range(-0.18f, 0.18f);
                    AddAllOutCrackLine(root, previous, point, 0.026f);
                    // Only the second and third segments sprout a thinner side branch from their
                    // inner end.
                    if (segment == 2 || segment == 3)
                    {
                        Vector2 branch = previous + new Vector2(direction.y, -direction.x)
                            * hh * DownDiveEnemyExitDuration + direction * hh * 0.24f;
                        AddAllOutCrackLine(root, previous, branch, 0.014f);
                    }
                    previous = point;
                }
            }
            return root;
        }

        private void AddAllOutCrackLine(GameObject root, Vector2 a, Vector2 b, float width)
        {
            Vector2 delta = b - a;
            // The quad is twice width thick around the segment. A zero-length segment normalises
            // to a zero vector and gives a degenerate quad.
            Vector2 normal = new Vector2(-delta.y, delta.x).normalized * width;
            Vector2[] quad = new Vector2[]
            {
                a - normal, b - normal, b + normal, a + normal,
            };
            // A black copy offset down and right, at sort order 31350, sits beneath the pale line
            // drawn at 31351, so it reads as a drop shadow.
            MeshRenderer shadow = AddAllOutPolygon(root, quad, null, Color.black,
                31350, Vector2.one);
            shadow.transform.localPosition = new Vector3(0.035f, -0.035f, 0f);
            AddAllOutPolygon(root, quad, null, new Color(1f, 0.87f, 0.85f), 31351, Vector2.one);
        }

        private int AcquireWeaverAnimationControl()
        {
            // Only the first lease stops the hero's own animation control, and it keeps the
            // returned version for the eventual restore.
            if (animationLeases.Count == 0)
            {
                animationLeaseNativeVersion = hero.StopAnimationControlVersioned();
            }
            // Tokens increase with every call and are never reused, so a stale release cannot free
            // a newer lease.
            int token = ++animationLeaseSequence;
            animationLeases.Add(token);
            return token;
        }

        private void ReleaseWeaverAnimationControl(int token)
        {
            // An unknown token, or other leases still being held, leaves control with this code.
            // The last release restores the saved version and resets it to -1.
            if (!animationLeases.Remove(token) || animationLeases.Count != 0) return;
            if (hero != null)
            {
                hero.StartAnimationControl(animationLeaseNativeVersion);
            }
            animationLeaseNativeVersion = -1;
        }

        /// <summary>
        /// Drops every lease at once, whoever holds it.
        /// </summary>
        private void ReleaseAllWeaverControlLeases()
        {
            if (animationLeases.Count != 0)
            {
                animationLeases.Clear();
                if (hero != null)
                {
                    hero.StartAnimationControl(animationLeaseNativeVersion);
                }
                animationLeaseNativeVersion = -1;
            }
            if (protectionLeases.Count != 0)
            {
                protectionLeases.Clear();
                // The damage mode is restored only while it is still NO_DAMAGE, so a mode set
                // elsewhere in the meantime is not overwritten.
                if (hero != null && hero.damageMode == DamageMode.NO_DAMAGE)
                {
                    hero.damageMode = protectionOriginalDamageMode;
                }
                if (PlayerData.instance != null)
                {
                    PlayerData.instance.isInvincible = protectionOriginalInvincible;
                }
            }
        }

        /// <summary>
        /// The value rises by one on every scene load, so a caller can compare a saved value to
        /// tell that a load has happened since.
        /// </summary>
        internal static int SceneLoadGeneration
        {
            get { return sceneLoadGeneration; }
        }

        private static void InstallAssetWarmupHooks()
        {
            // The static flag keeps the handler from being subscribed more than once.
            if (sceneLoadHookInstalled) return;
            sceneLoadHookInstalled = true;
            SceneManager.sceneLoaded += OnAnySceneLoadedForAssetRetry;
        }

        private static void OnAnySceneLoadedForAssetRetry(Scene scene, LoadSceneMode mode)
        {
            sceneLoadGeneration++;
        }

        private void TickAssetWarmup()
        {
            // Only one warmup routine runs at a time. Checks are throttled to once every 0.5 s of
            // unscaled time.
            if (assetWarmupRoutine != null || Time.unscaledTime < nextAssetWarmupCheck) return;
            nextAssetWarmupCheck = Time.unscaledTime + 0.5f;
            // Warmup waits until assets are pending, the hero is ready, and no Weaver move is
            // running.
            if (!HasPendingAssetWarmup() || !IsHeroReadyForAssetWarmup() ||
                IsAnyWeaverMoveRunningForWarmup())
            {
                return;
            }
            assetWarmupRoutine = StartCoroutine(AssetWarmupRoutine());
        }

        private void StopAssetWarmup()
        {
            if (assetWarmupRoutine != null)
            {
                StopCoroutine(assetWarmupRoutine);
            }
            // The handle is cleared even when no routine was running, so TickAssetWarmup can start
            // a fresh one later.
            assetWarmupRoutine = null;
        }

        private bool HasPendingAssetWarmup()
        {
            // Assets are pending when any equipped skill, or the Weaver kit itself, has not yet
            // had its assets warmed.
            return (!weaverMoveAssetsWarmed && IsWeaverEquipped()) ||
                (!crossSlashAssetsWarmed && WeaverCrossSlashSkill.IsEquipped) ||
                (!phantomDiveAssetsWarmed && WeaverPhantomDiveSkill.IsEquipped) ||
                (!brutalSmashAssetsWarmed && WeaverBrutalSmashSkill.IsEquipped);
        }
    }
}
