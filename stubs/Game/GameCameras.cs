// Stand-in for the game's camera rig: GameCameras, its CameraController and scene colour manager, and the camera helpers the mod names.
using UnityEngine;

public class GameCameras : MonoBehaviour
{
    public static GameCameras instance;

    public CameraController cameraController;
    public SceneColorManager sceneColorManager;
    public CameraShakeManager cameraShakeManager;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void StopCameraShake()
    {
        if (cameraShakeManager != null)
        {
            cameraShakeManager.CancelAllShakes();
        }
    }
}

public class CameraController : MonoBehaviour
{
    public enum CameraMode
    {
        FOLLOWING,
        LOCKED,
        FROZEN
    }

    public Camera cam;
    public CameraMode mode;
    public bool frozen;

    public void SetMode(CameraMode newMode)
    {
        mode = newMode;
    }

    public void SnapTo(float xMin, float xMax, float yMin, float yMax)
    {
        transform.position = new Vector3((xMin + xMax) * 0.5f, (yMin + yMax) * 0.5f, transform.position.z);
    }

    public void FreezeInPlace(bool freezeTarget)
    {
        frozen = true;
        mode = CameraMode.FROZEN;
    }
}

public class SceneColorManager : MonoBehaviour
{
}

public class PanCameraController : MonoBehaviour
{
    public enum LockModes
    {
        Chaser
    }

    public Vector2 lockedPosition;
    public LockModes lockMode;
    public bool isLocked;

    public void ResetAndLockCamera(Vector2 position, LockModes mode)
    {
        lockedPosition = position;
        lockMode = mode;
        isLocked = true;
    }
}

public static class SceneColliderWatcher
{
    public static float[] camera_locks_HOG = new float[4];
}
