namespace Core
{
    /// <summary>
    /// Unit tangent, left unit normal and length of a dimension line. The 001 code names it Frame
    /// and reads the three through A(), a() and B().
    /// </summary>
    internal readonly struct EdgeFrame
    {
        public EdgeFrame(Point2d tangent, Point2d normal, double length)
        {
            Tangent = tangent;
            Normal = normal;
            Length = length;
        }

        public Point2d Tangent { get; }

        public Point2d Normal { get; }

        public double Length { get; }

        public Point2d A() => Tangent;

        public Point2d a() => Normal;

        public double B() => Length;
    }
}
