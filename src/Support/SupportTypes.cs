namespace Support
{
    internal enum Size { Small, Medium, Large, Huge }

    /// <summary>
    /// Hands on to <see cref="FloatMath"/>.
    /// </summary>
    internal static class Tolerance
    {
        public static bool IsZero(double value) => FloatMath.IsZero(value);
    }

    /// <summary>
    /// Hands on to <see cref="Hasher"/>.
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
