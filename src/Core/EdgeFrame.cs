namespace Core
{
    /// <summary>
    /// Unit tangent, left unit normal and length of a dimension line.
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
    }
}
