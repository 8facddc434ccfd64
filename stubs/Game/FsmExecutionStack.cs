// Stand-in for PlayMaker's FsmExecutionStack: the FSMs currently running, innermost last.
using System.Collections.Generic;

namespace HutongGames.PlayMaker
{
    public static class FsmExecutionStack
    {
        private static readonly List<Fsm> stack = new List<Fsm>();

        public static int StackCount
        {
            get { return stack.Count; }
        }

        public static Fsm ExecutingFsm
        {
            get { return stack.Count > 0 ? stack[stack.Count - 1] : null; }
        }

        public static void PushFsm(Fsm fsm)
        {
            stack.Add(fsm);
        }

        public static void PopFsm()
        {
            if (stack.Count > 0)
            {
                stack.RemoveAt(stack.Count - 1);
            }
        }
    }
}
