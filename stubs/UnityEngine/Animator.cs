// Stand-in for Unity's Animator: holds its controller, current state and state time; nothing is animated.
namespace UnityEngine
{
    public enum AnimatorUpdateMode
    {
        Normal = 0,
        UnscaledTime = 2
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public class Animator : Behaviour
    {
        private string stateName;
        private float startNormalizedTime;
        private float elapsed;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;
        public float speed { get; set; } = 1f;

        public void Play(string stateName, int layer, float normalizedTime)
        {
            this.stateName = stateName;
            startNormalizedTime = normalizedTime;
            elapsed = 0f;
        }

        public void Update(float deltaTime)
        {
            if (runtimeAnimatorController != null)
            {
                elapsed += deltaTime * speed;
            }
        }

        public void Rebind()
        {
            stateName = null;
            startNormalizedTime = 0f;
            elapsed = 0f;
        }
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class AnimationClip : Object
    {
        /// <summary>
        /// The body is empty in this stub, so the GameObject is left unchanged. Unity's
        /// SampleAnimation poses it as the clip stands at that time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
        }
    }
}
