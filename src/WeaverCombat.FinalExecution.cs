using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : MonoBehaviour
    {
        // ── Final execution: shared stage ───────────────────────────────────

        private static int GetWeaverEnemyMaximumHealth(HealthManager target)
        {
            // The health an enemy starts with is its maximum; an unreadable field counts as 0.
            return WeaverEnemyInitialHp != null ? (int)WeaverEnemyInitialHp.GetValue(target) : 0;
        }

        // The hero takes the shared stage colour like every other stage renderer.
        private void ApplyFinalStageColor()
        {
            ApplyFinalSilhouetteToRoot(hero != null ? hero.gameObject : null);
        }

        // The overlay is what blocks the camera's view of the scene behind the stage.
        private void EnableFinalCameraOverlayBlocker(bool enabled)
        {
            if (finalOverlay != null)
            {
                finalOverlay.SetActive(enabled);
            }
        }

        /// <summary>
        /// A white sheet over the whole view, above the overlay, fades out over 0.3 s of real time.
        /// It is owned by the stage while it shows, so cleanup removes it if the stage ends first.
        /// </summary>
        private IEnumerator FlashFinalOverlay()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                yield break;
            }

            GameObject flash = new GameObject("Weaver Final Overlay Flash");
            flash.transform.position = new Vector3(camera.transform.position.x, camera.transform.position.y,
                finalOverlay != null ? finalOverlay.transform.position.z : 0f);
            flash.transform.localScale = new Vector3(100f, 100f, 1f);
            SpriteRenderer sheet = flash.AddComponent<SpriteRenderer>();
            sheet.sprite = GetFinalWhitePixelSprite();
            sheet.sortingLayerID = finalStageSortingLayer;
            sheet.sortingOrder = FinalExecutionOverlayOrder + 2700;
            finalOwnedEffectRoots.Add(flash);
            for (float elapsed = 0f; elapsed < 0.3f && flash != null; elapsed += Time.unscaledDeltaTime)
            {
                sheet.color = new Color(1f, 1f, 1f, 1f - elapsed / 0.3f);
                yield return null;
            }
            finalOwnedEffectRoots.Remove(flash);
            Destroy(flash);
        }

        // The execution needle strikes a point: the execution burst there, drawn behind the hero
        // when asked, and the hero's slash with it when asked.
        private void StartExecutionNeedle(Vector2 position, bool behindHero, bool withSlash)
        {
            bool previousBehindHero = finalHitEffectsBehindHero;
            finalHitEffectsBehindHero = behindHero;
            SpawnExecutionEffect(position);
            finalHitEffectsBehindHero = previousBehindHero;
            if (withSlash)
            {
                StartExecutionVisual(7);
            }
        }

        // ── Final execution: All Out ────────────────────────────────────────

        private static Vector2 GetAllOutOrbitUnit(int index, int count)
        {
            // Attackers are spread evenly round the circle, the first straight above the centre.
            float radians = (90f + 360f * index / Mathf.Max(1, count)) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
        }

        private IEnumerator PlayAllOutPortraitCutins(List<AllOutAttacker> attackers)
        {
            return AllOutPresentationRoutine(attackers);
        }

        private IEnumerator PlayAllOutBlackoutAndPlatform(Vector2 victimPosition)
        {
            return AllOutFinalStageRoutine(victimPosition);
        }

        // An assist changing form mid-rush bursts silk where it will land, thrown the way it
        // faces, and flashes back to full colour, fading to silhouette again over 0.12 s.
        private void StartAllOutExecutionTransformation(Vector2 landing, FinalAssistSilhouette assist,
            bool faceRight, float angleDegrees)
        {
            SpawnPhantomSilkStream(landing, faceRight, true);
            StartCoroutine(PlayAllOutColorToSilhouette(
                new List<AllOutAttacker> { new AllOutAttacker { Name = assist.Name, Assist = assist } }, 0.12f));
        }

        // ── Final execution: Deltarune ──────────────────────────────────────

        // The camera stays frozen on the stage while the lock is on; lifting it hands the camera
        // and the scene colours back.
        private bool FinalStageCameraLockActive
        {
            set
            {
                if (GameCameras.instance != null)
                {
                    GameCameras.instance.cameraController.SetMode(value
                        ? CameraController.CameraMode.FROZEN
                        : CameraController.CameraMode.FOLLOWING);
                    GameCameras.instance.sceneColorManager.enabled = !value;
                }
            }
        }

        // The exit run leaves the screen the way the counter travelled, at the hero's height.
        private Vector2 ExitRunDestination
        {
            get
            {
                Camera camera = Camera.main;
                float halfWidth = camera != null ? camera.orthographicSize * camera.aspect : 8f;
                float centreX = camera != null ? camera.transform.position.x : hero.transform.position.x;
                return new Vector2(centreX + oneHitCounterTravelDirection * (halfWidth + 4f), hero.transform.position.y);
            }
        }

        // The scripted exit run gives control back once it arrives.
        private void reachPos()
        {
            hero.RegainControl();
        }

        // The scene's playable area, from the origin to the size the game manager reports.
        private static Bounds GetPlayArea()
        {
            GameManager gameManager = GameManager.instance;
            Vector3 size = gameManager != null ? new Vector3(gameManager.sceneWidth, gameManager.sceneHeight, 0f) : Vector3.zero;
            return new Bounds(size * 0.5f, size);
        }

        /// <summary>
        /// Sets the arena up: the enemy pinned at its home on the play area's centre, the Weaver
        /// standing right of the box, the board, the heart, the arrow art and the pixel view.
        /// </summary>
        private void BuildDeltaruneStage(HealthManager target, Vector2 enemyHome, Vector2 boxCentre, float boxHalf)
        {
            deltaruneStageActive = true;
            if (executionEnemyRoot != null)
            {
                deltaruneEnemyHome = enemyHome;
                deltaruneEnemyBaseScale = executionEnemyRoot.transform.localScale;
                deltaruneEnemyBaseScale.x = Mathf.Abs(deltaruneEnemyBaseScale.x) * ResolveDeltaruneEnemyFacingSign();
                deltaruneEnemyTransformLocked = true;
                StartCoroutine(MaintainDeltaruneEnemyTransform());
            }
            deltaruneHornetBasePosition = new Vector2(boxCentre.x + boxHalf + 2.6f, boxCentre.y - 0.4f);
            deltaruneHornetFaceRight = false;
            deltaruneHornet = CreateAllOutHeroSilhouette(boxCentre);
            CreateDeltaruneBoard(boxCentre, boxHalf);
            CreateDeltaruneHeart();
            deltaruneArrowSprite = CreateDeltarunePixelArtSprite(DeltaruneArrowRows, SilkBulletDefaultVolleyRange, "Weaver Deltarune Arrow");
            if (Camera.main != null)
            {
                CreateDeltarunePixelView(Camera.main);
            }
            RefreshFinalKnownRenderers();
        }

        // The Weaver drops in from above the view to her place beside the box, in her idle clip.
        private IEnumerator PlayDeltaruneHornetEntry()
        {
            if (deltaruneHornet == null || deltaruneHornet.Root == null)
            {
                yield break;
            }
            SetAllOutAssistVisible(deltaruneHornet, true);
            SetAllOutAssistColored(deltaruneHornet, true);
            PlayAllOutAssistClip(deltaruneHornet.Root, deltaruneHornet.IdleClip);
            Vector2 home = deltaruneHornetBasePosition;
            Vector2 from = home + new Vector2(0f, 12f);
            for (float elapsed = 0f; elapsed < 0.25f; elapsed += Time.unscaledDeltaTime)
            {
                deltaruneHornetBasePosition = Vector2.Lerp(from, home, Mathf.SmoothStep(0f, 1f, elapsed / 0.25f));
                yield return null;
            }
            deltaruneHornetBasePosition = home;
            StartCoroutine(PlayFinalStageShake(0.3f, 0.12f));
        }

        // Three quick lunges at the enemy, each with a counter voice and a stage shake.
        private IEnumerator PlayDeltaruneHornetExchange()
        {
            for (int exchange = 0; exchange < 3; exchange++)
            {
                yield return PlayDeltaruneHornetLunge(0.9f, 0.1f);
                PlayCounterSlashVoice();
                StartCoroutine(PlayFinalStageShake(0.4f, 0.12f));
                yield return new WaitForSecondsRealtime(0.15f);
            }
        }

        /// <summary>
        /// The assist grows in from nothing as it rises from rise units off its home (negative is
        /// below), its body turned by arc degrees at the start and upright on arrival.
        /// </summary>
        private IEnumerator GrowAssistInArc(FinalAssistSilhouette assist, float rise, float arc, Vector2 home, float duration)
        {
            float scale = assist.Scale;
            Vector2 from = home + new Vector2(0f, rise);
            for (float elapsed = 0f; elapsed < duration && assist.Root != null; elapsed += Time.unscaledDeltaTime)
            {
                float t = Mathf.Clamp01(elapsed / duration);
                assist.Scale = scale * t;
                deltaruneHornetBasePosition = Vector2.Lerp(from, home, Mathf.Sin(t * Mathf.PI * 0.5f));
                SetAllOutAssistPosition(assist, deltaruneHornetBasePosition, deltaruneHornetFaceRight, arc * (1f - t));
                yield return null;
            }
            assist.Scale = scale;
            deltaruneHornetBasePosition = home;
        }

        // Swings the given slash as the hero's current attack, so it draws and hits as a native one.
        private void PlayNail(NailSlash slash)
        {
            CurrentSlashField.SetValue(hero, slash);
            CurrentDamagerField.SetValue(hero, slash.EnemyDamager);
            slash.StartSlash();
        }
    }
}
