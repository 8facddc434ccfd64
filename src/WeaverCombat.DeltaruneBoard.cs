/*
 * Builds and tears down a low-resolution pixel-art battle stage for the final execution, and runs
 * the dialogue and slash sequence around it. CreateDeltarunePixelView points a hidden copy of the
 * scene camera at a small render texture and shows that texture on a quad parented to the real
 * camera, and MaintainDeltarunePixelView re-renders it every frame while deltaruneStageActive is
 * set. The board, heart and popups are sprites built from 'X'/'.' row strings on
 * finalStageSortingLayer. GameObjects are tracked in finalOwnedEffectRoots, and textures, sprites,
 * meshes and materials in deltaruneOwnedResources, which CleanupDeltaruneStage destroys.
 * TryStartNativeFinalDialogue saves dialogue-box sorting and talk state, and CleanupFinalDialogue
 * restores them.
 */
using GlobalEnums;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace WeaverCrestMod
{
    internal sealed partial class WeaverCombat : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Draws the box outline as four thin bars around boxCentre, each running the full side
        /// plus its own 0.16 thickness so the corners close. For boxHalf 2, the bars sit at ±2 and
        /// are 4.16 long, so they reach ±2.08, the outer edge of the crossing bar.
        /// </summary>
        private void CreateDeltaruneBoard(Vector2 boxCentre, float boxHalf)
        {
            // Registered in finalOwnedEffectRoots; CleanupDeltaruneStage later removes and
            // destroys it through DestroyDeltaruneObject, and the child bars go with it.
            this.deltaruneBoardRoot = new GameObject("Weaver Deltarune Board");
            this.deltaruneBoardRoot.transform.position = new Vector3(boxCentre.x, boxCentre.y, 0f);
            this.finalOwnedEffectRoots.Add(this.deltaruneBoardRoot);
            float barLength = boxHalf * 2f + 0.16f;
            this.AddDeltaruneBoardBar(new Vector3(0f, boxHalf, 0f), new Vector3(barLength, 0.16f, 1f));
            this.AddDeltaruneBoardBar(new Vector3(0f, -boxHalf, 0f), new Vector3(barLength, 0.16f, 1f));
            this.AddDeltaruneBoardBar(new Vector3(-boxHalf, 0f, 0f), new Vector3(0.16f, barLength, 1f));
            this.AddDeltaruneBoardBar(new Vector3(boxHalf, 0f, 0f), new Vector3(0.16f, barLength, 1f));
        }

        /// <summary>
        /// Bars are parented with worldPositionStays false, so localPosition is relative to the
        /// board centre and localScale stretches the white pixel sprite into a bar. Order 30040
        /// keeps them under the heart (30060) and the popups (30095).
        /// </summary>
        private void AddDeltaruneBoardBar(Vector3 localPosition, Vector3 localScale)
        {
            GameObject bar = new GameObject("Weaver Deltarune Board Bar");
            bar.transform.SetParent(this.deltaruneBoardRoot.transform, false);
            bar.transform.localPosition = localPosition;
            bar.transform.localScale = localScale;
            SpriteRenderer renderer = bar.AddComponent<SpriteRenderer>();
            renderer.sprite = GetFinalWhitePixelSprite();
            renderer.color = DeltaruneBoardColor;
            renderer.sortingLayerID = this.finalStageSortingLayer;
            renderer.sortingOrder = 30040;
        }

        /// <summary>
        /// Builds the heart sprite at 22 pixels per unit and leaves it inactive. If the rows yield
        /// no sprite, deltaruneHeart stays unset and the flash and shatter coroutines find nothing
        /// to do.
        /// </summary>
        private void CreateDeltaruneHeart()
        {
            Sprite sprite = CreateDeltarunePixelArtSprite(DeltaruneHeartRows, 22f, "Weaver Deltarune Heart");
            if (sprite == null) return;
            GameObject heartGo = new GameObject("Weaver Deltarune Heart");
            this.finalOwnedEffectRoots.Add(heartGo);
            this.deltaruneHeart = heartGo.AddComponent<SpriteRenderer>();
            this.deltaruneHeart.sprite = sprite;
            this.deltaruneHeart.color = DeltaruneHeartColor;
            this.deltaruneHeart.sortingLayerID = this.finalStageSortingLayer;
            this.deltaruneHeart.sortingOrder = 30060;
            heartGo.SetActive(false);
        }

        /// <summary>
        /// Blinks the heart white twice and nudges it by up to 0.25 units each time; the nudges add
        /// up, and the position is not put back. Realtime waits keep the timing independent of
        /// Time.timeScale, and the null check after each wait stops the loop if the heart was
        /// cleared in the meantime.
        /// </summary>
        private IEnumerator FlashDeltaruneHeart()
        {
            for (int i = 0; i < 2; i++)
            {
                if (this.deltaruneHeart == null) break;
                this.deltaruneHeart.color = Color.white;
                this.deltaruneHeart.transform.position += (Vector3)(UnityEngine.Random.insideUnitCircle * 0.25f);
                yield return new WaitForSecondsRealtime(CrossSlashSkillCaptureScanInterval);
                if (this.deltaruneHeart == null) break;
                this.deltaruneHeart.color = DeltaruneHeartColor;
                yield return new WaitForSecondsRealtime(HeartGrabLeapAnticFrameSeconds);
            }
        }

        /// <summary>
        /// Plays 14 frames 0.025 s apart, about 0.35 s of realtime, then destroys the heart object
        /// and clears the field.
        /// </summary>
        private IEnumerator ShatterDeltaruneHeart()
        {
            if (this.deltaruneHeart == null) {
                yield break;
            } else {
                Vector3 origin = this.deltaruneHeart.transform.position;
                for (int frame = 0; frame < 14; frame++) {
                    if (this.deltaruneHeart == null) {
                        break;
                    } else {
                        // collapseT runs from 0 to 1 over frames 0..13, while burstT stays 0 until
                        // frame 7 and then climbs to 6/7 by frame 13.
                        float collapseT = (float)frame / 13f;
                        float burstT = Mathf.Clamp01((float)(frame - 7) / 7f);
                        // The jitter radius shrinks from 0.16 to 0 as collapseT grows, and the
                        // drop below origin grows as 1.25*burstT, to about 1.07 units on the last
                        // frame.
                        this.deltaruneHeart.transform.position = origin + (Vector3)((UnityEngine.Random.insideUnitCircle * 0.16f * (float)(1.0 - (double)collapseT)) + UnityEngine.Vector2.down * (1.25f * burstT));
                        Color color = DeltaruneHeartColor;
                        // Red is raised by (2 - frame/13)*0.12, from +0.24 on frame 0 to +0.12 on
                        // frame 13, and is capped at 1.
                        color.r = Mathf.Min(1f, (float)((double)color.r + (2.0 - (double)(float)frame / 13.0) * 0.12));
                        this.deltaruneHeart.color = color;
                        // The heart squashes and then springs back: at frame 7 the scale is about
                        // (0.65, 0.71), and at frame 13 about (0.91, 1.11).
                        this.deltaruneHeart.transform.localScale = new UnityEngine.Vector3(1f - collapseT * 0.65f + burstT * 0.65f, 1.25f - collapseT + burstT, 1f);
                        yield return new WaitForSecondsRealtime(0.025f);
                    }
                }
                UnityEngine.Object.Destroy(this.deltaruneHeart.gameObject);
                this.deltaruneHeart = null;
                yield break;
            }
        }

        /// <summary>
        /// Spawns floating text built from the glyph table. Characters with no glyph are dropped,
        /// and if none remain, nothing is spawned. The sprite is made at 7 pixels per unit and then
        /// multiplied by scale.
        /// </summary>
        private void SpawnDeltarunePopup(string text, Vector2 position, Color color, float scale)
        {
            Sprite sprite = this.CreateDeltaruneTextSprite(text, 7f);
            if (sprite == null) return;
            GameObject popup = new GameObject("Weaver Deltarune Popup");
            popup.transform.position = new Vector3(position.x, position.y, 0f);
            popup.transform.localScale = Vector3.one * scale;
            SpriteRenderer renderer = popup.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = color;
            renderer.sortingLayerID = this.finalStageSortingLayer;
            renderer.sortingOrder = 30095;
            this.finalOwnedEffectRoots.Add(popup);
            // The popup is listed in finalOwnedEffectRoots and is also destroyed by its own
            // animation after 1.1 s.
            this.StartCoroutine(this.AnimateDeltarunePopup(popup, renderer, color));
        }

        /// <summary>
        /// Raises the popup 1.45 units and fades alpha from 1 to 0 over 1.1 s of unscaled time,
        /// then destroys it. The loop ends early if the object or renderer is destroyed. color is a
        /// value copy, so changing its alpha here does not touch the caller's colour.
        /// </summary>
        private IEnumerator AnimateDeltarunePopup(GameObject go, SpriteRenderer renderer, Color color)
        {
            if (go == null) {
                yield break;
            } else {
                Vector3 start = go.transform.position;
                for (float elapsed = 0f; elapsed < 1.1f && go != null && renderer != null; elapsed += UnityEngine.Time.unscaledDeltaTime) {
                    float t = Mathf.Clamp01(elapsed / 1.1f);
                    go.transform.position = start + UnityEngine.Vector3.up * (t * 1.45f);
                    color.a = 1f - t;
                    renderer.color = color;
                    yield return null;
                }
                UnityEngine.Object.Destroy(go);
                yield break;
            }
        }

        /// <summary>
        /// Turns row strings into a point-filtered sprite in which 'X' is opaque white and any
        /// other character, missing cell or null row is transparent; the tint comes from the
        /// SpriteRenderer colour. Width is the longest row, so shorter rows are padded on the
        /// right. Returns null for null, empty or all-empty input.
        /// </summary>
        private Sprite CreateDeltarunePixelArtSprite(string[] rows, float pixelsPerUnit, string label)
        {
            if (rows == null || rows.Length == 0) {
                return null;
            }
            int height = rows.Length;
            int width = 0;
            for (int y = 0; y < height; ++y) {
                string row = rows[y];
                width = Mathf.Max(width, row != null ? row.Length : 0);
            }
            if (width == 0) {
                return null;
            }
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = label;
            texture.filterMode = FilterMode.Point;
            Color clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < height; ++y) {
                string row = rows[y];
                for (int x = 0; x < width; ++x) {
                    bool filled = row != null && x < row.Length && row[x] == 'X';
                    // Texture rows count up from the bottom, so rows[0] is written to the top line
                    // (y = height - 1) to keep the strings reading top-down.
                    texture.SetPixel(x, height - 1 - y, filled ? Color.white : clear);
                }
            }
            // No mipmaps are built, and makeNoLongerReadable drops the CPU copy after upload, so
            // SetPixel can't be used on this texture again.
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0.0f, 0.0f, (float)width, (float)height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            // Both objects are tracked so that CleanupDeltaruneStage destroys them when the stage
            // ends.
            this.deltaruneOwnedResources.Add(texture);
            this.deltaruneOwnedResources.Add(sprite);
            return sprite;
        }

        /// <summary>
        /// Lays glyphs side by side with one transparent '.' column between them and renders the
        /// result. For "MISS", the width is 5+3+3+3 plus 3 gaps, or 17 pixels, by 5 rows.
        /// </summary>
        private Sprite CreateDeltaruneTextSprite(string text, float pixelsPerUnit)
        {
            if (string.IsNullOrEmpty(text)) {
                return null;
            }
            List<string[]> glyphs = new List<string[]>();
            for (int i = 0; i < text.Length; ++i) {
                // Unsupported characters are skipped silently, so "1x0" renders the same as "10".
                string[] glyph = WeaverCombat.GetDeltaruneGlyph(text[i]);
                if (glyph != null) {
                    glyphs.Add(glyph);
                }
            }
            if (glyphs.Count == 0) {
                return null;
            }
            // Every glyph has exactly 5 rows, and both this fixed row count and the glyphs[g][row]
            // lookup rely on that.
            string[] rows = new string[5];
            for (int row = 0; row < 5; ++row) {
                string line = "";
                for (int g = 0; g < glyphs.Count; ++g) {
                    if (g > 0) {
                        line += ".";
                    }
                    line += glyphs[g][row];
                }
                rows[row] = line;
            }
            return this.CreateDeltarunePixelArtSprite(rows, pixelsPerUnit, "Weaver Deltarune Text '" + text + "'");
        }

        private static string[] GetDeltaruneGlyph(char c)
        {
            char upperInvariant;
            upperInvariant = char.ToUpperInvariant(c);
            switch (upperInvariant) {
                case '0':
                    return new string[5]
                    {
                        "XXX",
                        "X.X",
                        "X.X",
                        "X.X",
                        "XXX"
                    };
                case '1':
                    return new string[5]
                    {
                        ".X.",
                        "XX.",
                        ".X.",
                        ".X.",
                        "XXX"
                    };
                case '2':
                    return new string[5]
                    {
                        "XXX",
                        "..X",
                        "XXX",
                        "X..",
                        "XXX"
                    };
                case '3':
                    return new string[5]
                    {
                        "XXX",
                        "..X",
                        "XXX",
                        "..X",
                        "XXX"
                    };
                case '4':
                    return new string[5]
                    {
                        "X.X",
                        "X.X",
                        "XXX",
                        "..X",
                        "..X"
                    };
                case '5':
                    return new string[5]
                    {
                        "XXX",
                        "X..",
                        "XXX",
                        "..X",
                        "XXX"
                    };
                case '6':
                    return new string[5]
                    {
                        "XXX",
                        "X..",
                        "XXX",
                        "X.X",
                        "XXX"
                    };
                case '7':
                    return new string[5]
                    {
                        "XXX",
                        "..X",
                        "..X",
                        "..X",
                        "..X"
                    };
                case '8':
                    return new string[5]
                    {
                        "XXX",
                        "X.X",
                        "XXX",
                        "X.X",
                        "XXX"
                    };
                case '9':
                    return new string[5]
                    {
                        "XXX",
                        "X.X",
                        "XXX",
                        "..X",
                        "XXX"
                    };
                case 'M':
                    return new string[5]
                    {
                        "X...X",
                        "XX.XX",
                        "X.X.X",
                        "X...X",
                        "X...X"
                    };
                case 'I':
                    return new string[5]
                    {
                        "XXX",
                        ".X.",
                        ".X.",
                        ".X.",
                        "XXX"
                    };
                case 'S':
                    return new string[5]
                    {
                        "XXX",
                        "X..",
                        "XXX",
                        "..X",
                        "XXX"
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sets up the low-resolution view. It returns false without creating anything when no
        /// material can be made. Otherwise it builds the render texture, a disabled copy of camera
        /// and a screen quad in front of camera, then starts MaintainDeltarunePixelView.
        /// </summary>
        private bool CreateDeltarunePixelView(Camera camera)
        {
            int pixelHeight = Mathf.Clamp(WeaverCombat.DeltarunePixelHeight, 72, 720);
            int screenHeight = Mathf.Max(UnityEngine.Screen.height, 1);
            // The screen is divided by a whole number so each texture pixel covers an exact block
            // of screen pixels. For example, a 1920x1080 screen with a requested height of 180
            // gives divisor 6 and a 320x180 texture.
            int scaleDivisor = Mathf.Max(1, Mathf.RoundToInt((float)screenHeight / (float)pixelHeight));
            // Height and width are recomputed from the divisor, so the requested height is only
            // approximate; the floors are 72 for height and 96 for width.
            pixelHeight = Mathf.Max(72, Mathf.CeilToInt((float)screenHeight / (float)scaleDivisor));
            int pixelWidth = Mathf.Max(96, Mathf.CeilToInt((float)Mathf.Max(UnityEngine.Screen.width, 1) / (float)scaleDivisor));
            Material material = null;
            // Copying the overlay's shared material keeps its shader, and setting mainTexture on
            // the copy below leaves the original untouched. Sprites/Default is the fallback.
            SpriteRenderer overlayRenderer = this.finalOverlay != null ? this.finalOverlay.GetComponent<SpriteRenderer>() : null;
            if (overlayRenderer != null && overlayRenderer.sharedMaterial != null) {
                material = new Material(overlayRenderer.sharedMaterial);
            } else {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null) {
                    material = new Material(shader);
                }
            }
            if (material == null) {
                return false;
            }
            // Uses a 16-bit depth buffer; point filtering keeps texels as hard blocks when they
            // are stretched over the screen.
            this.deltaruneRenderTexture = new RenderTexture(pixelWidth, pixelHeight, 16);
            this.deltaruneRenderTexture.name = "Weaver Deltarune Stage RT";
            this.deltaruneRenderTexture.filterMode = FilterMode.Point;
            this.deltarunePixelCameraGo = new GameObject("Weaver Deltarune Pixel Camera");
            this.deltarunePixelCameraGo.transform.SetParent(camera.transform, false);
            this.deltarunePixelCameraGo.transform.localPosition = UnityEngine.Vector3.zero;
            this.deltarunePixelCameraGo.transform.localRotation = Quaternion.identity;
            this.deltarunePixelCamera = this.deltarunePixelCameraGo.AddComponent<Camera>();
            this.deltarunePixelCamera.CopyFrom(camera);
            this.deltarunePixelCamera.targetTexture = this.deltaruneRenderTexture;
            this.deltarunePixelCamera.clearFlags = CameraClearFlags.Color;
            this.deltarunePixelCamera.backgroundColor = Color.black;
            this.deltarunePixelCamera.rect = new Rect(0.0f, 0.0f, 1f, 1f);
            // The aspect is taken from the texture size so the pixel view matches the texture
            // rather than the copied viewport.
            this.deltarunePixelCamera.aspect = (float)pixelWidth / (float)pixelHeight;
            // Disabled so Unity does not render it on its own; it draws only when
            // MaintainDeltarunePixelView calls Render once per frame.
            this.deltarunePixelCamera.enabled = false;
            this.deltaruneScreenQuad = new GameObject("Weaver Deltarune Pixel Screen");
            this.deltaruneScreenQuad.transform.SetParent(camera.transform, false);
            // Places the quad just past the near plane, kept between 0.1 and one unit short of the
            // far plane. With a near plane of 0.3, it sits at 0.8.
            float quadDepth = Mathf.Clamp(camera.nearClipPlane + 0.5f, 0.1f, Mathf.Max(camera.farClipPlane - 1f, 0.2f));
            this.deltaruneScreenQuad.transform.localPosition = new UnityEngine.Vector3(0.0f, 0.0f, quadDepth);
            this.deltaruneScreenQuad.transform.localRotation = Quaternion.identity;
            MeshFilter meshFilter = this.deltaruneScreenQuad.AddComponent<MeshFilter>();
            Mesh mesh = new Mesh();
            mesh.name = "Weaver Deltarune Screen Quad";
            // A unit quad centred on the origin in the xy plane; its size comes from localScale in
            // UpdateDeltaruneScreenQuadSize.
            mesh.vertices = new UnityEngine.Vector3[4]
            {
                new UnityEngine.Vector3(-0.5f, -0.5f, 0.0f),
                new UnityEngine.Vector3(0.5f, -0.5f, 0.0f),
                new UnityEngine.Vector3(-0.5f, 0.5f, 0.0f),
                new UnityEngine.Vector3(0.5f, 0.5f, 0.0f)
            };
            mesh.uv = new UnityEngine.Vector2[4]
            {
                new UnityEngine.Vector2(0.0f, 0.0f),
                new UnityEngine.Vector2(1f, 0.0f),
                new UnityEngine.Vector2(0.0f, 1f),
                new UnityEngine.Vector2(1f, 1f)
            };
            mesh.colors32 = new Color32[4]
            {
                new Color32((byte) 255, (byte) 255, (byte) 255, (byte) 255),
                new Color32((byte) 255, (byte) 255, (byte) 255, (byte) 255),
                new Color32((byte) 255, (byte) 255, (byte) 255, (byte) 255),
                new Color32((byte) 255, (byte) 255, (byte) 255, (byte) 255)
            };
            // The winding is clockwise as seen from the camera behind the quad, so both triangles
            // face it and are not culled.
            mesh.triangles = new int[6] { 0, 2, 1, 2, 3, 1 };
            meshFilter.sharedMesh = mesh;
            this.deltaruneScreenRenderer = this.deltaruneScreenQuad.AddComponent<MeshRenderer>();
            material.mainTexture = this.deltaruneRenderTexture;
            this.deltaruneScreenRenderer.sharedMaterial = material;
            this.deltaruneScreenRenderer.shadowCastingMode = ShadowCastingMode.Off;
            this.deltaruneScreenRenderer.receiveShadows = false;
            this.deltaruneScreenRenderer.sortingLayerID = this.finalStageSortingLayer;
            // 32600 is the highest order used here, above the dialogue box at 32400 to 32500 and
            // above the stage sprites.
            this.deltaruneScreenRenderer.sortingOrder = 32600;
            this.UpdateDeltaruneScreenQuadSize(camera);
            // CleanupDeltaruneStage destroys the mesh and material, and it destroys the two
            // GameObjects through DestroyDeltaruneObject.
            this.deltaruneOwnedResources.Add(mesh);
            this.deltaruneOwnedResources.Add(material);
            this.finalOwnedEffectRoots.Add(this.deltarunePixelCameraGo);
            this.finalOwnedEffectRoots.Add(this.deltaruneScreenQuad);
            this.StartCoroutine(this.MaintainDeltarunePixelView(camera));
            WeaverCrestPlugin.ModLog.LogInfo("Deltarune execution: pixel view " + pixelWidth.ToString() + "x" + pixelHeight.ToString() + " ready.");
            return true;
        }

        /// <summary>
        /// Scales the quad to fill the camera's view at the quad's depth. Orthographic views use
        /// orthographicSize; perspective views use tan(fov/2) times depth, so 60 degrees at depth
        /// 0.8 gives a half-height of about 0.46. The 2.04 factor is 2 for the full extent plus 2%,
        /// so the quad overlaps the view edges.
        /// </summary>
        private void UpdateDeltaruneScreenQuadSize(Camera camera)
        {
            if (this.deltaruneScreenQuad == null || camera == null) {
                return;
            }
            float halfHeight = camera.orthographic ? camera.orthographicSize : Mathf.Tan(camera.fieldOfView * 0.5f * ((float)Math.PI / 180f)) * this.deltaruneScreenQuad.transform.localPosition.z;
            float halfWidth = halfHeight * camera.aspect;
            this.deltaruneScreenQuad.transform.localScale = new Vector3(halfWidth * 2.04f, halfHeight * 2.04f, 1f);
        }

        /// <summary>
        /// Runs once per frame until deltaruneStageActive is cleared or the camera, pixel camera or
        /// screen renderer is gone. Zoom is copied every frame so the pixel view follows changes to
        /// camera.
        /// </summary>
        private IEnumerator MaintainDeltarunePixelView(Camera camera)
        {
            while (deltaruneStageActive && camera != null &&
                   deltarunePixelCamera != null &&
                   deltaruneScreenRenderer != null) {
                if (camera.orthographic) {
                    deltarunePixelCamera.orthographicSize = camera.orthographicSize;
                } else {
                    deltarunePixelCamera.fieldOfView = camera.fieldOfView;
                }
                UpdateDeltaruneScreenQuadSize(camera);
                // The assist is set back to its base position and facing every frame, before the
                // capture, so it appears fixed in the pixel view.
                if (deltaruneHornet != null && deltaruneHornet.Root != null) {
                    SetAllOutAssistPosition(deltaruneHornet, deltaruneHornetBasePosition, deltaruneHornetFaceRight, GetDeltaruneHeroAngle());
                }
                // The quad is hidden during the capture. Without this, the pixel camera, which
                // sees the same space, would draw the previous frame's texture back into itself.
                deltaruneScreenRenderer.enabled = false;
                deltarunePixelCamera.Render();
                deltaruneScreenRenderer.enabled = true;
                // Reasserted every frame so the quad stays at order 32600 on the final stage layer
                // even if these values were changed meanwhile.
                deltaruneScreenRenderer.sortingLayerID = finalStageSortingLayer;
                deltaruneScreenRenderer.sortingOrder = 32600;
                yield return null;
            }
        }

        /// <summary>
        /// Puts back the saved property block and sprite colour of every recorded renderer at or
        /// below root; IsChildOf also matches root itself. Null entries and destroyed renderers are
        /// skipped.
        /// </summary>
        private void RestoreFinalRendererTintUnder(Transform root)
        {
            if (root == null) return;
            for (int i = 0; i < this.finalRendererStates.Count; i++) {
                FinalRendererState state = this.finalRendererStates[i];
                if (state == null || state.Renderer == null) continue;
                if (!state.Renderer.transform.IsChildOf(root)) continue;
                state.Renderer.SetPropertyBlock(state.Properties);
                if (state.SpriteRenderer != null) {
                    state.SpriteRenderer.color = state.SpriteColor;
                }
            }
        }

        /// <summary>
        /// Picks the line by the name of the current language: any name starting with ZH, in any
        /// case, gets the Chinese line, and all others get the English one.
        /// </summary>
        private static string GetDeltaruneFinalDialogueLine()
        {
            string language = TeamCherry.Localization.Language.CurrentLanguage().ToString();
            return !string.IsNullOrEmpty(language) && language.StartsWith("ZH", StringComparison.OrdinalIgnoreCase)
                ? "这次躲不掉了。"
                : "Dodge THIS.";
        }

        /// <summary>
        /// Tears down the stage. Clearing deltaruneStageActive first makes
        /// MaintainDeltarunePixelView exit at its next check. The heart reference is only dropped
        /// here; its GameObject stays in finalOwnedEffectRoots.
        /// </summary>
        private void CleanupDeltaruneStage()
        {
            this.deltaruneStageActive = false;
            this.deltaruneEnemyTransformLocked = false;
            this.deltaruneHornet = null;
            this.deltaruneHeart = null;
            this.deltaruneArrowSprite = null;

            // The render texture is detached from the pixel camera before the texture is released
            // and destroyed below.
            if (this.deltarunePixelCamera != null) {
                this.deltarunePixelCamera.targetTexture = null;
            }
            this.DestroyDeltaruneObject(ref this.deltaruneScreenQuad);
            this.deltaruneScreenRenderer = null;

            this.DestroyDeltaruneObject(ref this.deltarunePixelCameraGo);
            this.deltarunePixelCamera = null;

            this.DestroyDeltaruneObject(ref this.deltaruneBoardRoot);

            // Release frees the GPU buffer, then Destroy removes the texture object itself.
            if (this.deltaruneRenderTexture != null) {
                this.deltaruneRenderTexture.Release();
                UnityEngine.Object.Destroy(this.deltaruneRenderTexture);
                this.deltaruneRenderTexture = null;
            }

            // Destroys every texture, sprite, mesh and material created for the stage. Entries
            // that were already destroyed compare equal to null and are skipped.
            for (int i = 0; i < this.deltaruneOwnedResources.Count; i++) {
                if (this.deltaruneOwnedResources[i] != null) {
                    UnityEngine.Object.Destroy(this.deltaruneOwnedResources[i]);
                }
            }
            this.deltaruneOwnedResources.Clear();
        }

        /// <summary>
        /// Takes the field by ref so the caller's field is nulled, and removes the object from
        /// finalOwnedEffectRoots so later sweeps of that list don't meet it again.
        /// </summary>
        private void DestroyDeltaruneObject(ref GameObject go)
        {
            if (go != null) {
                this.finalOwnedEffectRoots.Remove(go);
                UnityEngine.Object.Destroy(go);
            }
            go = null;
        }
        /// <summary>
        /// Shows text in the native dialogue box if possible and holds the hero in the talk pose
        /// until the dialogue completes or a timeout passes. If the box can't start, completed is
        /// set at once and the wait is skipped.
        /// </summary>
        private IEnumerator PlayFinalDialogueLine(string text)
        {
            bool completed = false;
            bool started = this.TryStartNativeFinalDialogue(text, delegate { completed = true; });
            if (!started) {
                completed = true;
            }
            if (this.hero != null && this.hero.AnimCtrl != null) {
                HeroTalkAnimation.SetTalking(true, false);
                this.hero.AnimCtrl.PlayClipForced("Talk Idle R");
            }

            const float readAllowanceSeconds = 5.2f;
            // The timeout is a base time plus 0.035 s per character, clamped to 1.85..4.8 s, plus
            // 5.2 s of reading time, giving 7.05 to 10.0 s; 40 characters add 1.4 s before the
            // clamp. It counts scaled Time.deltaTime.
            float timeout = Mathf.Clamp(CounterRiposteAnticFrameSeconds + (float)text.Length * 0.035f, 1.85f, 4.8f) + readAllowanceSeconds;
            for (float elapsed = 0f; !completed && elapsed < timeout; elapsed += UnityEngine.Time.deltaTime) {
                // Pause stays disabled on every frame of the wait, and the talk clip is forced
                // again each frame so other animation can't replace it.
                PlayerData.instance.disablePause = true;
                if (this.hero != null && this.hero.AnimCtrl != null) {
                    this.hero.AnimCtrl.PlayClipForced("Talk Idle R");
                }
                yield return null;
            }
            // Only a timed-out native conversation is ended here; this method does not clean up
            // after one that completed.
            if (started && !completed) {
                this.CleanupFinalDialogue();
            }
            yield break;
        }

        // Starts a native dialogue box conversation; onComplete runs once the
        // conversation ends or is skipped.
        private bool TryStartNativeFinalDialogue(string text, Action onComplete)
        {
            // The box is found through its private static _instance field. If that field is
            // missing or the box is inactive, nothing is changed.
            FieldInfo dialogueInstanceField = typeof(DialogueBox).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
            DialogueBox dialogueBox = dialogueInstanceField != null ? dialogueInstanceField.GetValue(null) as DialogueBox : null;
            if (dialogueBox == null || !dialogueBox.isActiveAndEnabled) {
                return false;
            }

            // A conversation already in progress is left alone; if the running flag can't be
            // found, this check is skipped.
            FieldInfo isDialogueRunningField = typeof(DialogueBox).GetField("isDialogueRunning", BindingFlags.Instance | BindingFlags.NonPublic);
            if (isDialogueRunningField != null && (bool)isDialogueRunningField.GetValue(dialogueBox)) {
                return false;
            }

            try {
                HudGlobalHide.IsHidden = false;
                Renderer[] renderers = dialogueBox.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in renderers) {
                    // Each renderer's layer and order are saved before they change, so
                    // CleanupFinalDialogue can put them back.
                    this.finalDialogueRenderers.Add(new FinalDialogueRenderer
                        {
                            Renderer = renderer,
                            Layer = renderer.sortingLayerID,
                            Order = renderer.sortingOrder
                        });
                    renderer.sortingLayerID = this.finalStageSortingLayer;
                    // Moves the box onto the final stage layer at 32400 while keeping its internal
                    // order within ±100, so order 5 becomes 32405 and order 250 becomes 32500.
                    renderer.sortingOrder = 32400 + Mathf.Clamp(renderer.sortingOrder, -100, 100);
                }

                // SortingGroups both inside and above the box override their children's orders, so
                // both kinds are moved; the Contains check keeps a group from being saved twice.
                List<SortingGroup> groups = new List<SortingGroup>(dialogueBox.GetComponentsInChildren<SortingGroup>(true));
                foreach (SortingGroup group in dialogueBox.GetComponentsInParent<SortingGroup>(true)) {
                    if (!groups.Contains(group))
                        groups.Add(group);
                }
                foreach (SortingGroup group in groups) {
                    this.finalDialogueGroups.Add(new FinalDialogueGroup
                        {
                            Group = group,
                            Layer = group.sortingLayerID,
                            Order = group.sortingOrder
                        });
                    group.sortingLayerID = this.finalStageSortingLayer;
                    group.sortingOrder = 32400;
                }

                this.finalDialogueSpeaker = new GameObject("Weaver Final Dialogue Speaker");
                NPCControlBase speaker = this.finalDialogueSpeaker.AddComponent<WeaverFinalDialogueSpeaker>();
                // The hero talk animation's blocked flag is read through private fields and saved
                // only if both fields are found. CleanupFinalDialogue restores it only when
                // finalDialogueTalkStateCaptured is set.
                FieldInfo talkInstanceField = typeof(HeroTalkAnimation).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
                FieldInfo talkBlockedField = typeof(HeroTalkAnimation).GetField("isBlocked", BindingFlags.Instance | BindingFlags.NonPublic);
                object talkAnimation = talkInstanceField != null ? talkInstanceField.GetValue(null) : null;
                if (talkAnimation != null && talkBlockedField != null) {
                    this.finalDialogueTalkWasBlocked = (bool)talkBlockedField.GetValue(talkAnimation);
                    this.finalDialogueTalkStateCaptured = true;
                    HeroTalkAnimation.SetBlocked(true);
                }

                // Set before the start so CleanupFinalDialogue will end this conversation. The
                // last callback clears it before calling onComplete, so a cleanup after that
                // callback has fired skips EndConversation.
                this.finalNativeDialogueOwned = true;
                string pagedText = "<hpage>" + text;
                DialogueBox.StartConversation(pagedText, speaker, false, DialogueBox.DisplayOptions.Default, onComplete, () => {
                            this.finalNativeDialogueOwned = false;
                            onComplete();
                        });
                WeaverCrestPlugin.ModLog.LogInfo("Final dialogue: native Hornet conversation started.");
                return true;
            } catch (Exception dialogueError) {
                WeaverCrestPlugin.ModLog.LogWarning("Final dialogue native start failed: " + dialogueError);
                this.CleanupFinalDialogue();
                return false;
            }
        }

        /// <summary>
        /// Undoes TryStartNativeFinalDialogue. Each part checks its own flag or list and then
        /// clears it, so a second call, or one after a partial start, only undoes what is still
        /// recorded.
        /// </summary>
        private void CleanupFinalDialogue()
        {
            if (this.finalNativeDialogueOwned) {
                // The conversation is forced closed only while this code still owns it.
                DialogueBox.EndConversation(true, null);
                this.finalNativeDialogueOwned = false;
            }

            if (this.finalDialogueTalkStateCaptured) {
                HeroTalkAnimation.SetTalking(false, false);
                HeroTalkAnimation.SetBlocked(this.finalDialogueTalkWasBlocked);
                this.finalDialogueTalkStateCaptured = false;
            }

            foreach (FinalDialogueRenderer renderer in this.finalDialogueRenderers) {
                if (renderer.Renderer != null) {
                    renderer.Renderer.sortingLayerID = renderer.Layer;
                    renderer.Renderer.sortingOrder = renderer.Order;
                }
            }
            this.finalDialogueRenderers.Clear();

            foreach (FinalDialogueGroup group in this.finalDialogueGroups) {
                if (group.Group != null) {
                    group.Group.sortingLayerID = group.Layer;
                    group.Group.sortingOrder = group.Order;
                }
            }
            this.finalDialogueGroups.Clear();

            if (this.finalDialogueSpeaker != null) {
                UnityEngine.Object.Destroy(this.finalDialogueSpeaker);
            }
            this.finalDialogueSpeaker = null;
        }
        /// <summary>
        /// Starts the execution only when the feature is on, the target is available, its HP can be
        /// read, it counts as a boss, and 0 &lt; HP &lt;= FinalExecutionHealthThreshold. Every
        /// check that gets as far as reading HP is logged.
        /// </summary>
        private bool ShouldStartFinalExecution(HealthManager target)
        {
            if (!WeaverFeatures.FinalExecution || !IsExecutionTargetAvailable(target))
                return false;

            int health;
            if (!TryReadFinalExecutionHealth(target, out health)) {
                WeaverCrestPlugin.ModLog.LogWarning("Final execution check could not read HP from '" + target.gameObject.name + "'.");
                return false;
            }

            bool boss = IsFinalExecutionBoss(target);
            bool trigger = boss && health > 0 && health <= FinalExecutionHealthThreshold;
            WeaverCrestPlugin.ModLog.LogInfo("Final execution check: target='" + target.gameObject.name + "', hp=" + health + ", boss=" + boss + ", trigger=" + trigger + ".");
            return trigger;
        }

        /// <summary>
        /// Reads HP through the HealthField reflection handle. Convert.ToInt32 throws on values it
        /// can't convert; that case is reported as false, with health left at 0.
        /// </summary>
        private static bool TryReadFinalExecutionHealth(HealthManager target, out int health)
        {
            health = 0;
            if (target == null || HealthField == null)
                return false;

            try {
                health = Convert.ToInt32(HealthField.GetValue(target));
                return true;
            } catch {
                return false;
            }
        }

        private static bool IsFinalExecutionBoss(HealthManager target)
        {
            if (target == null)
                return false;

            // A boss is a target with maximum HP above 300: 300 does not count, but 301 does.
            return GetWeaverEnemyMaximumHealth(target) > 300;
        }

        private static bool IsAllOutFinalExecutionSceneSelected()
        {
            // Compared without regard to case, so "allout" also selects this scene.
            return string.Equals(FinalExecutionScene, "AllOut", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the entrance and taunt, then 12 dashes through the target and a finishing blow. It
        /// stops early if the target is unavailable at the start of any dash.
        /// </summary>
        private IEnumerator PlayClassicFinalExecutionScene(HealthManager target)
        {
            yield return this.PlayFinalHeroEntrance(target);
            yield return this.PlayFinalExecutionTaunt();
            yield return new WaitForSecondsRealtime(0.48f);

            Vector2 centre = (Vector2)target.TargetPoint;
            for (int pass = 0; pass < 12; pass++) {
                if (!IsExecutionTargetAvailable(target))
                    yield break;

                // Direction alternates with each pass, and lane cycles through -1, 0 and 1. Pass 0
                // runs from (cx-8, cy-0.9) to (cx+8, cy+0.65), so each path crosses the target
                // diagonally.
                bool leftToRight = pass % 2 == 0;
                int lane = pass % 3 - 1;
                Vector2 from = new Vector2(centre.x + (leftToRight ? -8f : 8f), centre.y + lane * 0.9f);
                Vector2 to = new Vector2(centre.x + (leftToRight ? 8f : -8f), centre.y - lane * 0.65f);
                this.SetFinalHeroPosition(from, leftToRight);
                this.hero.AnimCtrl.PlayClipForced("Dash");

                // Each dash lasts 0.068 s of unscaled time, eased with smoothstep.
                const float dashSeconds = 0.068f;
                float elapsed = 0f;
                bool struck = false;
                while (elapsed < dashSeconds) {
                    elapsed += UnityEngine.Time.unscaledDeltaTime;
                    float progress = Mathf.Clamp01(elapsed / dashSeconds);
                    this.SetFinalHeroPosition(Vector2.Lerp(from, to, Mathf.SmoothStep(0f, 1f, progress)), leftToRight);
                    // The hit lands once per dash, when 43% of the dash time has passed. Passes 2,
                    // 5, 8 and 11 shake harder, 0.48 against 0.32, and the visual index runs from
                    // 1 to 12.
                    if (!struck && progress >= 0.43f) {
                        struck = true;
                        this.PlayCounterSlashVoice();
                        this.StartExecutionVisual(pass + 1, false);
                        this.PlayFinalEnemyHitFeedback(target, leftToRight);
                        this.StartCoroutine(this.PlayFinalStageShake(pass % 3 == 2 ? 0.48f : 0.32f, 0.16f));
                        // Waiting on the target shake pauses the dash. elapsed grows only by one
                        // frame when the loop resumes, so the hero finishes the path afterwards.
                        yield return this.ShakeFinalTarget(target, leftToRight ? 0.22f : -0.22f);
                    }
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(0.01f);
            }

            yield return new WaitForSecondsRealtime(0.34f);
            // For the finisher, the hero stands 3.2 units left of the target, facing right. The
            // effect spawns at the enemy root when there is one, otherwise at the target point.
            this.SetFinalHeroPosition(new Vector2(centre.x - 3.2f, centre.y - 0.4f), true);
            this.PlayChargedSlashVoice();
            this.SpawnExecutionEffect(this.executionEnemyRoot != null ? this.executionEnemyRoot.transform.position : target.TargetPoint);
            this.StartExecutionVisual(7, false);
            this.StartCoroutine(this.PlayFinalStageShake(1.45f, 0.5f));
            // The freeze and stage shake run as separate coroutines alongside the overlay flash
            // awaited below.
            this.StartCoroutine(GameManager.instance.FreezeMoment(0.025f, 1.35f, 0.08f, 0.035f, null));

            yield return this.FlashFinalOverlay();
            yield return new WaitForSecondsRealtime(0.22f);
        }
    }
}
