/// <summary>
/// Combines the hash codes of two values.
/// </summary>
internal static class Hasher
{
	public static int Combine<T1, T2>(T1 first, T2 second)
	{
		return unchecked(EqualityComparer<T1>.Default.GetHashCode(first) * 397 ^ EqualityComparer<T2>.Default.GetHashCode(second));
	}
}

/// <summary>
/// Whether a value is zero within App.Outlines.Tolerances.Epsilon.
/// </summary>
internal static class FloatMath
{
	public static bool IsZero(double value)
	{
		return Math.Abs(value) <= App.Outlines.Tolerances.Epsilon;
	}
}
