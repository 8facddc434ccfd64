// Stand-in for the input library's binding sources: a binding, and a keyboard binding of a key combination.
using System.Linq;

namespace InControl
{
    public abstract class BindingSource
    {
    }

    public class KeyBindingSource : BindingSource
    {
        public KeyBindingSource(params Key[] keys)
        {
            Keys = keys != null ? keys.ToArray() : new Key[0];
        }

        public Key[] Keys { get; }

        public override bool Equals(object obj)
        {
            return obj is KeyBindingSource other
                && Keys.Length == other.Keys.Length
                && Keys.All(k => other.Keys.Contains(k));
        }

        public override int GetHashCode()
        {
            int hash = 0;
            foreach (Key key in Keys)
            {
                hash ^= key.GetHashCode();
            }
            return hash;
        }

        public override string ToString()
        {
            return string.Join(" + ", Keys);
        }
    }
}
