// Stand-in for Unity's coroutines and yield instructions: run by Frame.Step at Unity's points of the frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f)
                {
                    waitUntil = Time.realtimeSinceStartup + waitTime;
                }
                bool wait = Time.realtimeSinceStartup < waitUntil;
                if (!wait)
                {
                    waitUntil = -1f;
                }
                return wait;
            }
        }

    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Stage
        {
            Fixed,
            Update,
            EndOfFrame
        }

        internal static readonly List<Coroutine> running = new List<Coroutine>();

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private readonly List<Coroutine> waiters = new List<Coroutine>();
        private object waitingFor;
        private int yieldFrame;
        private float resumeTime;
        private bool advancing;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        internal void Advance()
        {
            if (advancing)
            {
                return;
            }
            advancing = true;
            waitingFor = null;
            try
            {
                while (!finished && stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    bool more;
                    try
                    {
                        more = top.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        advancing = false;
                        Stop();
                        return;
                    }
                    if (finished)
                    {
                        return;
                    }
                    if (!more)
                    {
                        stack.Pop();
                        continue;
                    }
                    object current = top.Current;
                    if (current is IEnumerator nested)
                    {
                        stack.Push(nested);
                        continue;
                    }
                    if (current is Coroutine child)
                    {
                        if (child.finished)
                        {
                            continue;
                        }
                        waitingFor = child;
                        child.waiters.Add(this);
                        return;
                    }
                    waitingFor = current;
                    yieldFrame = Time.frameCount;
                    if (current is WaitForSeconds seconds)
                    {
                        resumeTime = Time.time + seconds.seconds;
                    }
                    return;
                }
            }
            finally
            {
                advancing = false;
            }
            Stop();
        }

        internal void Stop()
        {
            if (finished)
            {
                return;
            }
            finished = true;
            running.Remove(this);
            owner.coroutines.Remove(this);
            foreach (Coroutine waiter in waiters.ToArray())
            {
                if (!waiter.finished && ReferenceEquals(waiter.waitingFor, this))
                {
                    waiter.Advance();
                }
            }
            waiters.Clear();
        }

        private bool Ready(Stage stage)
        {
            object w = waitingFor;
            if (w is Coroutine)
            {
                return false;
            }
            if (w is WaitForFixedUpdate)
            {
                return stage == Stage.Fixed;
            }
            if (w is WaitForEndOfFrame)
            {
                return stage == Stage.EndOfFrame;
            }
            if (stage != Stage.Update || Time.frameCount <= yieldFrame)
            {
                return false;
            }
            if (w is WaitForSeconds)
            {
                return Time.time >= resumeTime;
            }
            // Any other yielded value resumes at the next frame's Update, including an
            // AsyncOperation, which Unity holds until the operation completes.
            return true;
        }

        internal static void RunStage(Stage stage)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (!c.finished && c.Ready(stage))
                {
                    c.Advance();
                }
            }
        }
    }
}
