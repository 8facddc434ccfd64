// Stand-in for the engine's player loop: the host calls Frame.Step(dt) to advance Time and run one frame.
namespace UnityEngine
{
    public static class Frame
    {
        public static void Step(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            while (Time.BeginFixedStep())
            {
                try
                {
                    RunStarts();
                    foreach (MonoBehaviour b in MonoBehaviour.live.ToArray())
                    {
                        if (b.enabledState && b.started && !b.destroyed)
                        {
                            b.InvokeMessage("FixedUpdate");
                        }
                    }
                    if (Physics2D.simulationMode == SimulationMode2D.FixedUpdate)
                    {
                        Physics2D.Simulate(Time.fixedDeltaTime);
                    }
                    Coroutine.RunStage(Coroutine.Stage.Fixed);
                }
                finally
                {
                    Time.EndFixedStep();
                }
            }
            RunStarts();
            foreach (MonoBehaviour b in MonoBehaviour.live.ToArray())
            {
                if (b.enabledState && b.started && !b.destroyed)
                {
                    b.InvokeMessage("Update");
                }
            }
            if (Physics2D.simulationMode == SimulationMode2D.Update)
            {
                Physics2D.Simulate(Time.deltaTime);
            }
            Coroutine.RunStage(Coroutine.Stage.Update);
            foreach (MonoBehaviour b in MonoBehaviour.live.ToArray())
            {
                if (b.enabledState && b.started && !b.destroyed)
                {
                    b.InvokeMessage("LateUpdate");
                }
            }
            // OnGUI runs once per frame with a Repaint event, whereas Unity also calls it for
            // layout and input events, so several times a frame.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour b in MonoBehaviour.live.ToArray())
            {
                if (b.enabledState && b.started && !b.destroyed)
                {
                    b.InvokeMessage("OnGUI");
                }
            }
            Event.current = null;
            Coroutine.RunStage(Coroutine.Stage.EndOfFrame);
            Object.FlushDestroyQueue();
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour b in MonoBehaviour.live.ToArray())
            {
                if (b.enabledState && !b.started && !b.destroyed)
                {
                    b.started = true;
                    b.InvokeMessage("Start");
                }
            }
        }
    }
}
