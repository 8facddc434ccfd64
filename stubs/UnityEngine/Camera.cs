// Stand-in for Unity's Camera: projection settings and world/viewport/screen conversions; nothing is rendered.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        private static readonly List<Camera> cameras = new List<Camera>();
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> commandBuffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        private float? fixedAspect;

        public static CameraCallback onPreCull;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }

        public Camera()
        {
            cameras.Add(this);
        }

        public static Camera main
        {
            get
            {
                foreach (Camera camera in LiveCameras())
                {
                    if (camera.gameObject.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get { return LiveCameras().ToArray(); }
        }

        public int pixelWidth
        {
            get { return (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width); }
        }

        public int pixelHeight
        {
            get { return (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height); }
        }

        public float aspect
        {
            get { return fixedAspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); }
            set { fixedAspect = value; }
        }

        public Matrix4x4 worldToCameraMatrix
        {
            get { return Matrix4x4.WorldToCamera(transform.position, transform.rotation); }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (orthographic)
                {
                    float h = orthographicSize;
                    float w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : local.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * aspect;
            if (halfHeight == 0f)
            {
                return new Vector3(0.5f, 0.5f, local.z);
            }
            return new Vector3(local.x / halfWidth * 0.5f + 0.5f, local.y / halfHeight * 0.5f + 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfHeight = orthographic ? orthographicSize : position.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * aspect;
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * halfWidth, (position.y - 0.5f) * 2f * halfHeight, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            float screenWidth = targetTexture != null ? targetTexture.width : Screen.width;
            float screenHeight = targetTexture != null ? targetTexture.height : Screen.height;
            return new Vector3(
                (rect.x + viewport.x * rect.width) * screenWidth,
                (rect.y + viewport.y * rect.height) * screenHeight,
                viewport.z);
        }

        public void CopyFrom(Camera other)
        {
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            depth = other.depth;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            rect = other.rect;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            fixedAspect = other.fixedAspect;
            if (transform != null && other.transform != null)
            {
                transform.position = other.transform.position;
                transform.rotation = other.transform.rotation;
            }
        }

        /// <summary>
        /// In this stub, onPreCull is raised only from here, and nothing is culled or drawn. Unity
        /// raises it before culling each camera it renders, every frame or through Render, and then
        /// draws the scene into the camera's target.
        /// </summary>
        public void Render()
        {
            if (onPreCull != null)
            {
                onPreCull(this);
            }
        }

        /// <summary>
        /// The buffers are only stored here and never run. Unity executes them at the given camera
        /// event while rendering.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!commandBuffers.TryGetValue(evt, out List<CommandBuffer> list))
            {
                list = new List<CommandBuffer>();
                commandBuffers.Add(evt, list);
            }
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (commandBuffers.TryGetValue(evt, out List<CommandBuffer> list))
            {
                list.Remove(buffer);
            }
        }

        private static List<Camera> LiveCameras()
        {
            cameras.RemoveAll(c => c == null);
            List<Camera> live = new List<Camera>();
            foreach (Camera camera in cameras)
            {
                if (camera.gameObject != null && camera.isActiveAndEnabled)
                {
                    live.Add(camera);
                }
            }
            return live;
        }
    }
}
