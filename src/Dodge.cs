/*
 * Draws two short-lived visual effects that hold no gameplay state: red silhouettes copied from a
 * hero renderer that fade out, and ripple rings that warp the scene already rendered to the
 * screen. Each effect keeps a static list of live instances and evicts the oldest once a spawn
 * would pass its cap (8 afterimages, 24 ripples). Each afterimage is its own GameObject that fades
 * in its own Update and unregisters in OnDestroy. Ripples are plain data drawn by one component on
 * the current main camera. That component re-records a command buffer every LateUpdate: it expires
 * old ripples, copies the screen into a grab texture and draws each ripple's polar mesh sampling
 * that copy.
 */
using System.Collections.Generic;
using Fabric;
using GlobalEnums;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaverCrestMod
{
    // A red-flash silhouette of the hero's current frame that fades out over its lifetime.
    // Capped: the oldest one is recycled when a new one is needed, so rapid dodging never
    // accumulates clones.
    internal sealed class WeaverDodgeAfterimage : MonoBehaviour
    {
        // Live ghosts in spawn order; only ever touched on the main thread.
        private static readonly List<WeaverDodgeAfterimage> live = new List<WeaverDodgeAfterimage>();

        /// <summary>
        /// Per-ghost copy of the source material; this ghost owns it and destroys it in OnDestroy.
        /// </summary>
        private Material material;
        /// <summary>
        /// Copy of the source mesh, set only on the mesh path and null on the sprite path.
        /// </summary>
        private Mesh mesh;
        private Renderer image;
        /// <summary>
        /// Set only on the sprite path; Update uses it to choose between tinting the renderer and
        /// tinting the material.
        /// </summary>
        private SpriteRenderer spriteImage;
        /// <summary>
        /// Unscaled spawn time, fade duration and starting alpha; Update derives the current alpha
        /// from these three.
        /// </summary>
        private float born;
        private float lifetime;
        private float opacity;

        internal static void Spawn(Renderer source, float duration, float alpha)
        {
            // Nothing is spawned without a renderer and material, or with an alpha of zero or
            // below, which would leave the ghost invisible for its whole life.
            if (source == null || source.sharedMaterial == null || alpha <= 0f) return;
            // The ghost gets its red look only by setting the flash properties, so a shader
            // without _FlashAmount yields no ghost.
            if (!source.sharedMaterial.HasProperty("_FlashAmount")) return;
            // Cap by count so repeated dodges cannot pile up ghosts.
            while (live.Count >= 8)
            {
                // The front of the list is the oldest ghost. A destroyed entry compares equal to
                // null and is just dropped; removing it here first means its later OnDestroy finds
                // nothing left to remove.
                WeaverDodgeAfterimage oldest = live[0];
                live.RemoveAt(0);
                if (oldest != null)
                {
                    // Deactivating hides the ghost at once, because Destroy only takes effect at
                    // the end of the frame.
                    oldest.gameObject.SetActive(false);
                    Destroy(oldest.gameObject);
                }
            }

            var ghostObject = new GameObject("Weaver Confirmed Dodge Afterimage");
            // The ghost has no parent, so the source's world scale becomes its local scale and it
            // lies exactly over the source.
            ghostObject.layer = source.gameObject.layer;
            ghostObject.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            ghostObject.transform.localScale = source.transform.lossyScale;
            // The component is added before any early return below, so OnDestroy also frees the
            // material when the ghost is abandoned.
            var ghost = ghostObject.AddComponent<WeaverDodgeAfterimage>();
            // Copy the current frame first, then replace only the silhouette colour.
            ghost.material = new Material(source.sharedMaterial);
            // Full flash amount in red, set on the copy only; the source's shared material is not
            // changed.
            ghost.material.SetFloat("_FlashAmount", 1f);
            ghost.material.SetColor("_FlashColor", Color.red);
            var sprite = source as SpriteRenderer;
            if (sprite != null)
            {
                // Matching the source's exact sprite reproduces its pivot and footprint.
                if (sprite.sprite == null) { Destroy(ghostObject); return; }
                ghost.spriteImage = ghostObject.AddComponent<SpriteRenderer>();
                ghost.spriteImage.sprite = sprite.sprite;
                ghost.spriteImage.flipX = sprite.flipX;
                ghost.spriteImage.flipY = sprite.flipY;
                // The copied material is pointed at the same texture the sprite samples.
                ghost.material.mainTexture = sprite.sprite.texture;
                // image is the renderer that both paths share for material and sorting setup.
                ghost.image = ghost.spriteImage;
            }
            else
            {
                // Copying the source mesh avoids converting an atlased sprite into its texture rect.
                MeshFilter sourceMesh = source.GetComponent<MeshFilter>();
                if (sourceMesh == null || sourceMesh.sharedMesh == null) { Destroy(ghostObject); return; }
                // Instantiate makes an owned copy, so the ghost keeps this frame's geometry if the
                // source mesh changes later; OnDestroy frees it.
                ghost.mesh = Instantiate(sourceMesh.sharedMesh);
                ghostObject.AddComponent<MeshFilter>().sharedMesh = ghost.mesh;
                ghost.image = ghostObject.AddComponent<MeshRenderer>();
            }
            ghost.image.sharedMaterial = ghost.material;
            // Sorting is derived from the source through the shared helper, with an offset of -2.
            WeaverCombat.ApplyHeroEffectSorting(ghost.image, source, -2);
            // Unscaled time keeps the fade running at real speed when the game's time scale
            // changes.
            ghost.born = Time.unscaledTime;
            ghost.lifetime = duration;
            ghost.opacity = alpha;
            live.Add(ghost);
            // Apply the first fade step in this frame too.
            ghost.Update();
        }

        private void Update()
        {
            // Normalised age. Example: lifetime 0.3 s, alpha 0.6 and 0.15 s elapsed give t = 0.5
            // and alpha 0.3. A lifetime of zero or below is treated as 0.01 s, so the ghost
            // vanishes almost at once.
            float t = (Time.unscaledTime - this.born) / Mathf.Max(0.01f, this.lifetime);
            // Destroy leads to OnDestroy, which unregisters the ghost and frees its copies.
            if (t >= 1f) { Destroy(this.gameObject); return; }
            // White leaves the flash colour as it is; only alpha fades, falling linearly to zero.
            Color c = new Color(1f, 1f, 1f, this.opacity * (1f - t));
            // The mesh path has no renderer colour, so it fades through the material's colour
            // instead.
            if (this.spriteImage != null) this.spriteImage.color = c;
            else if (this.material != null) this.material.color = c;
        }

        /// <summary>
        /// Runs on every removal path: end of fade, eviction, abandoned spawn or scene unload.
        /// Materials and meshes made with new or Instantiate are not freed with the GameObject, so
        /// they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            live.Remove(this);
            if (this.material != null) Destroy(this.material);
            if (this.mesh != null) Destroy(this.mesh);
        }
    }

    // A screen distortion ring centred on a point: a dense polar mesh samples the grabbed scene
    // at radially displaced positions. Built-in pipeline CommandBuffer, drawn after transparent
    // geometry. Up to MaxLive ripples draw at once; the oldest is dropped beyond that.
    internal sealed class WeaverRippleDistortion : MonoBehaviour
    {
        /// <summary>
        /// Per-ripple state in world units and unscaled seconds; the arrays are reused every frame
        /// to rewrite the same mesh.
        /// </summary>
        private sealed class Ripple
        {
            internal Vector2 Centre;
            internal float Born;
            internal float Lifetime;
            internal float StartRadius;
            internal float EndRadius;
            internal float Strength;
            internal Mesh Mesh;
            internal Vector3[] Vertices;
            internal Vector2[] Uvs;
        }

        /// <summary>
        /// Shared by all renderer instances, so ripples stay listed when the renderer is rebound to
        /// a new camera.
        /// </summary>
        private static readonly List<Ripple> live = new List<Ripple>();
        private const int MaxLive = 24;
        /// <summary>
        /// Grid size: 15 rings of 41 vertices each (615 vertices), and 14 x 40 quads drawn with 12
        /// indices each (6720 indices).
        /// </summary>
        private const int Rings = 14;
        private const int Segments = 40;
        /// <summary>
        /// Recorded commands run after transparent geometry in the forward pass, so the grab
        /// includes that geometry.
        /// </summary>
        private const CameraEvent Event = CameraEvent.AfterForwardAlpha;

        /// <summary>
        /// The single renderer, bound to whichever camera was Camera.main at the last spawn.
        /// </summary>
        private static WeaverRippleDistortion instance;
        private static Shader shader;
        /// <summary>
        /// Limits the missing-shader warning to one log.
        /// </summary>
        private static bool shaderLookupFailedLogged;

        private Camera cam;
        /// <summary>
        /// The camera the buffer is currently added to, or null; this keeps each add paired with
        /// one remove.
        /// </summary>
        private Camera attachedTo;
        private CommandBuffer buffer;
        private RenderTexture grab;
        private Material material;
        /// <summary>
        /// Kept per instance, so a rebind to another camera logs again.
        /// </summary>
        private bool diagnosticsLogged;

        // `startSize`/`endSize` are DIAMETERS in world units; equal values pin the front.
        internal static bool Spawn(Vector2 position, float startSize, float endSize, float lifetime, float strength)
        {
            // A zero start size is allowed, so the ring grows from a point. A non-positive end
            // size, lifetime or strength, or a missing shader, rejects the spawn with false.
            if (strength <= 0f || lifetime <= 0f || endSize <= 0f || !EnsureShader()) return false;
            WeaverRippleDistortion owner = EnsureRenderer();
            if (owner == null) return false;
            // Eviction frees the oldest mesh before dropping it, so at most 24 ripples stay live.
            while (live.Count >= MaxLive) { DestroyRipple(live[0]); live.RemoveAt(0); }
            var ripple = new Ripple();
            ripple.Centre = position;
            ripple.Born = Time.unscaledTime;
            ripple.Lifetime = lifetime;
            // Sizes are diameters: startSize 2 and endSize 6 give radii 1 and 3.
            ripple.StartRadius = startSize * 0.5f;
            ripple.EndRadius = endSize * 0.5f;
            ripple.Strength = strength;
            // The arrays are sized here but filled only in LateUpdate, just before the first draw.
            ripple.Mesh = BuildPolarMesh(out ripple.Vertices, out ripple.Uvs);
            live.Add(ripple);
            return true;
        }

        // Resolve the built-in shader during load. The renderer and its GPU resources still wait
        // for the first ripple.
        internal static void Prewarm()
        {
            EnsureShader();
        }

        /// <summary>
        /// Caches the shader. While the lookup fails it is retried on every call, and the warning
        /// is logged once.
        /// </summary>
        private static bool EnsureShader()
        {
            if (shader != null) return true;
            shader = Shader.Find("Unlit/Texture");
            if (shader == null && !shaderLookupFailedLogged)
            {
                shaderLookupFailedLogged = true;
                WeaverCrestPlugin.ModLog.LogWarning("Ripple distortion: built-in 'Unlit/Texture' not found; ripples disabled.");
            }
            return shader != null;
        }

        /// <summary>
        /// Returns the renderer on the current main camera and creates it on first use; it returns
        /// null when there is no main camera, which also makes Spawn fail.
        /// </summary>
        private static WeaverRippleDistortion EnsureRenderer()
        {
            Camera main = Camera.main;
            if (main == null) return null;
            if (instance != null && instance.cam == main) return instance;
            // The main camera can be replaced (scene loads); rebind rather than fight it.
            if (instance != null) Destroy(instance);
            instance = main.gameObject.AddComponent<WeaverRippleDistortion>();
            instance.cam = main;
            return instance;
        }

        private void Awake()
        {
            // One buffer per component, cleared and re-recorded every LateUpdate.
            buffer = new CommandBuffer();
            buffer.name = "Weaver Ripple Distortion";
        }

        private void LateUpdate()
        {
            if (cam == null || buffer == null) return;
            buffer.Clear();
            float now = Time.unscaledTime;
            // Iterates backwards so that RemoveAt does not skip the element after a removed one.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                if (now - live[i].Born >= live[i].Lifetime)
                {
                    DestroyRipple(live[i]);
                    live.RemoveAt(i);
                }
            }
            // Tracks attachment so the buffer is added only once and is removed when idle, which
            // leaves the camera with no extra work while no ripple is live.
            bool wasAttached = attachedTo == cam;
            if (live.Count == 0)
            {
                if (wasAttached) { cam.RemoveCommandBuffer(Event, buffer); attachedTo = null; }
                return;
            }
            // The grab texture and material must exist before any command refers to them.
            EnsureGrab();
            if (!wasAttached) { cam.AddCommandBuffer(Event, buffer); attachedTo = cam; }
            LogDiagnosticsOnce();
            // Copies what the camera has rendered so far. The ripples then draw over the camera
            // target while sampling this copy, because they cannot read the target they are
            // writing to.
            buffer.Blit(BuiltinRenderTextureType.CurrentActive, grab);
            buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // Uses the camera's own view and projection so world-space vertices land where the
            // scene is; the draw matrix is identity because the vertices are already in world
            // space.
            buffer.SetViewProjectionMatrices(cam.worldToCameraMatrix, cam.projectionMatrix);
            for (int i = 0; i < live.Count; i++)
            {
                // Each mesh is rewritten for this frame before it is recorded.
                UpdateRippleMesh(live[i], now);
                buffer.DrawMesh(live[i].Mesh, Matrix4x4.identity, material);
            }
        }

        private void EnsureGrab()
        {
            // Clamped to 1 so a zero-size camera never creates an empty texture; a change in size
            // recreates the grab.
            int w = Mathf.Max(1, cam.pixelWidth), h = Mathf.Max(1, cam.pixelHeight);
            if (grab == null || grab.width != w || grab.height != h)
            {
                // Release frees the GPU surface before the object itself is destroyed.
                if (grab != null) { grab.Release(); Destroy(grab); }
                // Match the camera's HDR choice so the grab keeps the scene's range.
                grab = new RenderTexture(w, h, 0, cam.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
                grab.name = "Weaver Ripple Grab";
                grab.filterMode = FilterMode.Bilinear;
                grab.wrapMode = TextureWrapMode.Clamp;
                grab.Create();
            }
            // The material is created once but repointed at the grab on every call, since the grab
            // may have been replaced.
            if (material == null)
            {
                material = new Material(shader);
                material.name = "Weaver Ripple Distortion";
            }
            material.mainTexture = grab;
        }

        private void UpdateRippleMesh(Ripple ripple, float now)
        {
            // Normalised age clamped to 0..1 and eased out: t = 0.5 gives et = 0.75, so radii from
            // 1 to 3 give R = 2.5 halfway through.
            float t = Mathf.Clamp01((now - ripple.Born) / ripple.Lifetime);
            float et = 1f - (1f - t) * (1f - t);
            float R = Mathf.Lerp(ripple.StartRadius, ripple.EndRadius, et);
            // The warp ramps in over the first 8% of the lifetime, then decays quadratically.
            float A = ripple.Strength * (1f - t) * (1f - t) * Mathf.Clamp01(t / 0.08f);
            // Example with strength 0.2: at t = 0.04 the ramp is 0.5 and A is about 0.092; at t =
            // 0.5, A = 0.05. A missing flip setting counts as off.
            bool flipRippleSource = WeaverCrestPlugin.BrutalSmashRippleFlipY != null && WeaverCrestPlugin.BrutalSmashRippleFlipY.Value;
            int v = 0;
            for (int k = 0; k <= Rings; k++)
            {
                // rn runs from 0 at the centre to 1 at the front; the rings are spread evenly over
                // the current radius R.
                float rn = k / (float)Rings;
                float vertexR = rn * R;
                // Where the profile is positive, each vertex samples the scene at a smaller
                // radius, and where it is negative at a larger one, so content bulges outward at
                // the crest. The clamp keeps samples from crossing the centre.
                float sampleR = Mathf.Max(0f, vertexR - A * RingProfile(rn));
                // s runs up to Segments inclusive, so the last column repeats angle 0 at 2π. Each
                // ring then has 41 vertices and the seam gets its own indices.
                for (int s = 0; s <= Segments; s++)
                {
                    float theta = s / (float)Segments * Mathf.PI * 2f;
                    var radial = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta));
                    Vector2 vertex = ripple.Centre + radial * vertexR;
                    Vector2 sample = ripple.Centre + radial * sampleR;
                    ripple.Vertices[v] = new Vector3(vertex.x, vertex.y, 0f);
                    // Viewport coordinates span 0..1 over the view, which matches the UV range of
                    // the screen-sized grab; z of 0 puts every point in the 2D world plane.
                    Vector3 vp = cam.WorldToViewportPoint(new Vector3(sample.x, sample.y, 0f));
                    // The optional flip inverts only V.
                    ripple.Uvs[v] = new Vector2(vp.x, flipRippleSource ? 1f - vp.y : vp.y);
                    v++;
                }
            }
            ripple.Mesh.vertices = ripple.Vertices;
            ripple.Mesh.uv = ripple.Uvs;
            // Bounds follow the growing radius; stale bounds could cull the mesh.
            ripple.Mesh.RecalculateBounds();
        }

        // 0 at the centre and edges, one positive outward crest near 72% of the radius, and a
        // smaller inward countercrest to its inside.
        private static float RingProfile(float rn)
        {
            // Examples: rn 0.72 gives about 1.0 (outer peak, inner near 0, window 1), and rn 0.42
            // gives about -0.5 (inner peak). rn 0 and rn 1 give 0, because the window falls to 0
            // over the first 15% and the last 10% of the radius.
            float outer = Mathf.Exp(-Sq((rn - 0.72f) / 0.11f));
            float inner = Mathf.Exp(-Sq((rn - 0.42f) / 0.09f));
            float window = Mathf.Clamp01((1f - rn) / 0.10f) * Mathf.Clamp01(rn / 0.15f);
            return (outer - 0.5f * inner) * window;
        }

        private static float Sq(float v) { return v * v; }

        private static Mesh BuildPolarMesh(out Vector3[] vertices, out Vector2[] uvs)
        {
            // A vertex index is ring k times stride plus segment s, matching the fill order in
            // UpdateRippleMesh.
            int stride = Segments + 1;
            vertices = new Vector3[(Rings + 1) * stride];
            uvs = new Vector2[vertices.Length];
            // Both windings, so the mesh draws regardless of culling.
            int[] tris = new int[Rings * Segments * 12];
            int t = 0;
            for (int k = 0; k < Rings; k++)
            {
                for (int s = 0; s < Segments; s++)
                {
                    // The corners of one quad: i0 and i1 on ring k, with i2 and i3 directly
                    // outward from them on ring k + 1.
                    int i0 = k * stride + s, i1 = i0 + 1, i2 = i0 + stride, i3 = i2 + 1;
                    tris[t++] = i0; tris[t++] = i2; tris[t++] = i1;
                    tris[t++] = i1; tris[t++] = i2; tris[t++] = i3;
                    // The same two triangles again with their order reversed.
                    tris[t++] = i0; tris[t++] = i1; tris[t++] = i2;
                    tris[t++] = i1; tris[t++] = i3; tris[t++] = i2;
                }
            }
            var mesh = new Mesh();
            mesh.name = "Weaver Ripple Mesh";
            // Marked dynamic because the vertices and UVs are rewritten every frame.
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = tris;
            return mesh;
        }

        private static void DestroyRipple(Ripple ripple)
        {
            // Only the mesh is a Unity object that needs destroying; the garbage collector takes
            // the arrays.
            if (ripple != null && ripple.Mesh != null) Destroy(ripple.Mesh);
        }

        // Diagnostics for "does the filter draw anywhere": says which camera the command buffer
        // attached to and every other camera that is rendering, so a missing result can be placed.
        private void LogDiagnosticsOnce()
        {
            // Logs once per component.
            if (diagnosticsLogged) return;
            diagnosticsLogged = true;
            string others = "";
            foreach (Camera c in Camera.allCameras)
            {
                // Lists every rendering camera other than the attached one, with its depth and
                // clear flags.
                if (c != cam) others += " [" + c.name + " depth=" + c.depth + " clear=" + c.clearFlags + "]";
            }
            WeaverCrestPlugin.ModLog.LogInfo("Ripple distortion: drawing on camera '" + cam.name
                + "' (depth=" + cam.depth + ", " + cam.pixelWidth + "x" + cam.pixelHeight
                + ", hdr=" + cam.allowHDR + ", msaa=" + cam.allowMSAA
                + ", target=" + (cam.targetTexture != null ? cam.targetTexture.name : "screen")
                + ", ortho=" + cam.orthographic + "). Other cameras:" + (others.Length > 0 ? others : " none"));
        }

        private void OnDestroy()
        {
            // Removes the buffer only from the camera it is actually on.
            if (cam != null && attachedTo == cam && buffer != null)
                cam.RemoveCommandBuffer(Event, buffer);
            attachedTo = null;
            if (buffer != null) buffer.Release();
            if (grab != null) { grab.Release(); Destroy(grab); }
            if (material != null) Destroy(material);
            // Clears the singleton only if it still points here, so a replacement created in
            // EnsureRenderer stays registered.
            if (instance == this) instance = null;
            // Frees every live ripple mesh and empties the shared list.
            for (int i = 0; i < live.Count; i++) DestroyRipple(live[i]);
            live.Clear();
        }
    }
}
