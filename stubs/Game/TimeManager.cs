// Stand-in for the game's TimeManager: a time-scale control that can be released.
using UnityEngine;

public static class TimeManager
{
    public class TimeControlInstance
    {
        private readonly float previousScale;

        public TimeControlInstance(float timeScale)
        {
            previousScale = Time.timeScale;
            Time.timeScale = timeScale;
        }

        public bool IsReleased { get; private set; }

        public void Release()
        {
            if (IsReleased)
            {
                return;
            }
            IsReleased = true;
            Time.timeScale = previousScale;
        }
    }
}
