namespace Support
{
    internal enum Size { Small, Medium, Large, Huge }

    /// <summary>
    /// The same test as <see cref="FloatMath.IsZero"/>.
    /// </summary>
    internal static class Tolerance
    {
        public static bool IsZero(double value) => FloatMath.IsZero(value);
    }

    /// <summary>
    /// The same hash as <see cref="Hasher.Combine"/>.
    /// </summary>
    internal static class HashHelper
    {
        public static int Combine<T1, T2>(T1 first, T2 second) => Hasher.Combine(first, second);
    }

    internal sealed class ItemInfo { }

    internal sealed class FlagInfo { }

    internal sealed class CacheEntry { }

    internal sealed class ModelInfo { }
}
