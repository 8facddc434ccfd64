// Stand-in for PlayMaker's FsmVariables: the named variables of an FSM, and the global ones.
namespace HutongGames.PlayMaker
{
    public class FsmVariables
    {
        public FsmFloat[] FloatVariables = new FsmFloat[0];
        public FsmInt[] IntVariables = new FsmInt[0];
        public FsmBool[] BoolVariables = new FsmBool[0];
        public FsmGameObject[] GameObjectVariables = new FsmGameObject[0];

        /// <summary>
        /// This starts empty and is never filled from PlayMaker's globals asset, which is where
        /// PlayMaker takes its global variables from.
        /// </summary>
        public static FsmVariables GlobalVariables { get; } = new FsmVariables();

        public FsmFloat FindFsmFloat(string name)
        {
            return Find(FloatVariables, name);
        }

        public FsmInt FindFsmInt(string name)
        {
            return Find(IntVariables, name);
        }

        public FsmBool FindFsmBool(string name)
        {
            return Find(BoolVariables, name);
        }

        public FsmGameObject FindFsmGameObject(string name)
        {
            return Find(GameObjectVariables, name);
        }

        private static T Find<T>(T[] variables, string name) where T : NamedVariable
        {
            if (variables == null)
            {
                return null;
            }
            for (int i = 0; i < variables.Length; i++)
            {
                if (variables[i] != null && variables[i].Name == name)
                {
                    return variables[i];
                }
            }
            return null;
        }
    }
}
