// Stand-in for the maker's LineSegment (FundamentalLib, not available): a 2D segment from Src to Dst, in mm.
using System.Numerics;

public class LineSegment
{
    public Vector2 Src, Dst;

    public LineSegment(Vector2 src, Vector2 dst)
    {
        Src = src;
        Dst = dst;
    }
}
