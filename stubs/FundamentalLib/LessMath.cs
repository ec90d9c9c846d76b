// Stand-in for the maker's FundamentalLib.LessMath (not available): only the two members CommonUsage's CommonMath
// lacks (the other LessMath calls go to CommonMath). Poses in mm and degrees.
using System;
using System.Numerics;

namespace FundamentalLib
{
    public static class LessMath
    {
        /// <summary>The point (dx, dy) of the frame at srcPos turned by srcTh + dth, in the world.</summary>
        public static Vector2 Transform2D(Vector2 srcPos, float srcTh, float dx, float dy, float dth)
        {
            double th = (srcTh + dth) / 180.0 * Math.PI;
            return new Vector2((float)(srcPos.X + dx * Math.Cos(th) - dy * Math.Sin(th)), (float)(srcPos.Y + dx * Math.Sin(th) + dy * Math.Cos(th)));
        }

        /// <summary>The point p of the frame (x, y, th + dth), in the world.</summary>
        public static Vector2 Transform2D(float x, float y, float th, Vector2 p, float dth) => Transform2D(new Vector2(x, y), th, p.X, p.Y, dth);
    }
}
