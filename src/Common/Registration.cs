/*
 * Holds a key, a Format value and a pinned flag in an immutable struct whose equality and hash
 * depend on the key alone.
 */
namespace Common
{
    internal readonly struct Registration
    {
        public readonly IKey Key;
        public readonly Format Value;
        public readonly bool IsPinned;

        public Registration(IKey key, Format value, bool isPinned = false)
        {
            this.Key = key;
            this.Value = value;
            this.IsPinned = isPinned;
        }

        /// <summary>
        /// Registrations with matching keys are equal even when Value or IsPinned differ.
        /// </summary>
        public static bool operator ==(Registration a, Registration b) => a.Key == b.Key;

        public static bool operator !=(Registration a, Registration b) => !(a == b);

        public override bool Equals(object obj)
        {
            if (obj is Registration other)
            {
                return this == other;
            }
            return false;
        }

        /// <summary>
        /// Hashing only Key keeps equal registrations hashing alike.
        /// </summary>
        public override int GetHashCode() => Key.GetHashCode();
    }
}
