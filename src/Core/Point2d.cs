namespace Core
{
    /// <summary>
    /// A point or vector in the drawing plane, compared by value. The 001 code names it
    /// PlanarPoint and reads its coordinates through A() and a().
    /// </summary>
    internal readonly record struct Point2d(double X, double Y)
    {
        public double A() => X;

        public double a() => Y;
    }
}
