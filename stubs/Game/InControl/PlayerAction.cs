// Stand-in for the input library's player actions: a named action holding its pressed state and its bindings.
using System.Collections.Generic;

namespace InControl
{
    public class PlayerActionSet
    {
    }

    public class PlayerAction
    {
        private readonly List<BindingSource> bindings = new List<BindingSource>();

        public PlayerAction(string name, PlayerActionSet owner)
        {
            Name = name;
            Owner = owner;
        }

        public string Name { get; }
        public PlayerActionSet Owner { get; }
        /// <summary>
        /// These are plain settable values in this stub; in the input library they are read-only
        /// and computed from the bound inputs on each update.
        /// </summary>
        public bool IsPressed { get; set; }
        public bool WasPressed { get; set; }

        public bool AddBinding(BindingSource binding)
        {
            if (binding == null || bindings.Contains(binding)) return false;
            bindings.Add(binding);
            return true;
        }

        public void RemoveBinding(BindingSource binding)
        {
            bindings.Remove(binding);
        }

        public BindingSource FindBinding(BindingSource binding)
        {
            int index = bindings.IndexOf(binding);
            return index >= 0 ? bindings[index] : null;
        }
    }
}
