namespace Core
{
    /// <summary>
    /// A point or vector in the drawing plane, compared by value.
    /// </summary>
    internal readonly record struct Point2d(double X, double Y);
}
