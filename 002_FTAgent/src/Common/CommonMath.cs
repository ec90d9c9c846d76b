/*
 * A grab-bag of static 2D geometry, angle and pose helpers, plus a few small generic utilities.
 * The pose functions treat a tuple as (x, y, heading in degrees): Transform2D composes a pose with
 * a relative offset, SolveTransform2D recovers that offset, and ReverseTransform recovers the
 * source pose. Line fitting, projection, convex hull and point-in-polygon work on plain points.
 * Fast approximations of Exp and Sqrt are used by gaussmf and PerpendicularPosition. The other
 * helpers are stateless, except Clustering, which keeps its last result, and the two instance
 * methods CalcLine and TransformLngLatToXY, which need a CommonMath instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CommonUsage.Mathematics
{
    public class CommonMath
    {
        /// <summary>
        /// Builds ordered selections recursively from selections one shorter, appending each
        /// element not already contained; Contains uses equality, so repeated values in the list
        /// count as one. Expects length of at least 1; for [1,2,3] and length 2 it yields
        /// [1,2],[1,3],[2,1],[2,3],[3,1],[3,2].
        /// </summary>
        private static IEnumerable<IEnumerable<T>> GetPermutationsInternal<T>(IEnumerable<T> list, int length)
        {
            if (length == 1) return list.Select(t => new T[] { t });
            return GetPermutationsInternal(list, length - 1).SelectMany(t => list.Where(e => !t.Contains(e)), (t1, t2) => t1.Concat(new T[] { t2 }));
        }
        public static List<List<T>> GetPermutations<T>(List<T> list, int selectNum)
        {
            // Materialises the lazy nested sequences so callers get independent lists.
            return GetPermutationsInternal(list, selectNum).Select(ll => ll.ToList()).ToList();
        }
        //距离，投影点， 在线上的位置
        public static (float, System.Numerics.Vector2, float) Project2DLine(System.Numerics.Vector2 pnt, System.Numerics.Vector2 segSt, System.Numerics.Vector2 segEnd)
        {
            // If segSt equals segEnd this normalizes a zero vector and every output becomes NaN.
            var tangt = System.Numerics.Vector2.Normalize(segEnd - segSt);
            var endPos = System.Numerics.Vector2.Dot(pnt - segSt, tangt);
            var projPoint = segSt + endPos * tangt;
            // The cross product of the unit direction with pnt - segSt: positive when pnt lies
            // left of the direction, negative to the right.
            var directedDist = (tangt.X) * (pnt.Y - segSt.Y)
                - (pnt.X - segSt.X) * (tangt.Y);
            return (directedDist, projPoint, endPos);
        }

        public static (float, System.Numerics.Vector2, float) Project2DLine(System.Numerics.Vector2 pnt, System.Numerics.Vector2 segSt, float tangent)
        {
            // The direction comes from a heading in degrees: heading 90, pnt (1,2), segSt (0,0)
            // give along-line position 2, projection (0,2) and signed distance -1.
            var tangt = new System.Numerics.Vector2((float)Math.Cos(tangent / 180 * Math.PI), (float)Math.Sin(tangent / 180 * Math.PI));
            var endPos = System.Numerics.Vector2.Dot(pnt - segSt, tangt);
            var projPoint = segSt + endPos * tangt;
            var directedDist = (tangt.X) * (pnt.Y - segSt.Y)
                - (pnt.X - segSt.X) * (tangt.Y);
            return (directedDist, projPoint, endPos);
        }

        /// <summary>
        /// Similarity transform produced by GetTransformLngLatToXY and applied by
        /// TransformLngLatToXY; rad is in radians.
        /// </summary>
        public struct LngLatToXY
        {
            public double scale;
            public double rad;
            public double biasX;
            public double biasY;
        }

        /// <summary>
        /// CalcLine fills only A, B, C, ln, midX and midY; the remaining fields stay at their
        /// defaults there.
        /// </summary>
        public class LineEqu
        {
            public double A;
            public double B;
            public double C;
            public double ln;
            public double dAB;

            public double px1;
            public double px2;

            public double py1;
            public double py2;

            public float midX;
            public float midY;
        }

        /// <summary>
        /// Total-least-squares line: takes the eigenvector of the 2x2 covariance for its largest
        /// eigenvalue as the direction, so the fit minimises perpendicular rather than vertical
        /// error.
        /// </summary>
        public LineEqu CalcLine(IEnumerable<System.Numerics.Vector2> tls)
        {

            var con = tls as System.Numerics.Vector2[] ?? tls.ToArray();
            var mx = con.Average(f => f.X);
            var my = con.Average(f => f.Y);
            var dxx = con.Average(f => f.X * f.X);
            var dxy = con.Average(f => f.X * f.Y);
            var dyy = con.Average(f => f.Y * f.Y);
            // Means of products minus products of means give the variances and covariance.
            var dxx2 = dxx - mx * mx;
            var dxy2 = dxy - mx * my;
            var dyy2 = dyy - my * my;
            double m1 = (dxx2 - dyy2);
            double m2 = Math.Sqrt(m1 * m1 + 4 * dxy2 * dxy2);
            // vxy1 / 2 is the larger eigenvalue of the covariance.
            var vxy1 = dxx2 + dyy2 + m2;
            var vxy2 = dxx2 + dyy2 - m2;
            double A, B;
            // Two equivalent forms of the eigenvector exist; the branch uses the one with the
            // larger component so it does not collapse to zero. For (0,0),(1,1),(2,2): variances
            // and covariance are 2/3, the eigenvalue is 4/3, and the else branch gives (2/3, 2/3).
            if (Math.Abs(dxx2 - vxy1 / 2) > Math.Abs(dyy2 - vxy1 / 2))
            {
                A = dxy2;
                B = vxy1 / 2 - dxx2;
            }
            else
            {
                A = vxy1 / 2 - dyy2;
                B = dxy2;
            }

            // When all points coincide, A and B are zero and this division yields NaN.
            var p3 = Math.Sqrt(A * A + B * B);
            A = A / p3;
            B = B / p3;
            // (u, v) is the normal of the direction, and C makes u*midX + v*midY + C equal zero,
            // so the line passes through the centroid; the example above gives 0.707x - 0.707y =
            // 0.
            var u = B;
            var v = -A;
            var C = A * my - B * mx;
            var dAB = Math.Sqrt(u * u + v * v);
            var res = new LineEqu
            {
                A = u,
                B = v,
                C = C,
                ln = con.Average(p => Math.Abs(p.X * u + p.Y * v + C) / dAB),
                midX = mx,
                midY = my
            };
            return res;
        }

        /// <summary>
        /// Returns a sub-sample peak offset in [-1, 1] for three neighbouring scores. A strictly
        /// largest end score returns -1 or 1; ties for the maximum return 0.
        /// </summary>
        public static double QuadInterp3(double[] confsF)
        {
            if (confsF[0] > confsF[1] && confsF[0] > confsF[2])
            {
                return -1.0f;
            }
            else if (confsF[1] > confsF[0] && confsF[1] > confsF[2])
            {
                // Vertex of the parabola through (-1,f0), (0,f1), (1,f2): for [1,3,2] this is -1 /
                // 2 / -2.9999, about 0.167.
                return -(confsF[2] - confsF[0]) / 2.0f / (confsF[0] + confsF[2] - 2 * confsF[1] + 0.0001f);
            }
            else if (confsF[2] > confsF[0] && confsF[2] > confsF[1])
            {
                return 1.0f;
            }
            else return 0;
        }





        /// <summary>
        /// Z component of (A - O) x (B - O); positive when O, A, B turn counterclockwise with Y
        /// pointing up.
        /// </summary>
        public static double cross(System.Drawing.PointF O, System.Drawing.PointF A, System.Drawing.PointF B)
        {
            return (A.X - O.X) * (B.Y - O.Y) - (A.Y - O.Y) * (B.X - O.X);
        }

        /// <summary>
        /// Monotone-chain hull. The input list is sorted in place, and for zero or one point the
        /// same list instance comes back.
        /// </summary>
        public static List<System.Drawing.PointF> GetConvexHull(List<System.Drawing.PointF> points)
        {
            if (points == null)
                return null;


            if (points.Count() <= 1)
                return points;

            int n = points.Count();
            int k = 0;
            // A hull holds at most 2n entries including the repeated start point, so H is sized up
            // front and k marks its live length.
            List<System.Drawing.PointF> H = new List<System.Drawing.PointF>(new System.Drawing.PointF[2 * n]);

            points.Sort((a, b) =>
                a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));

            // Build lower hull 
            for (int i = 0; i < n; ++i)
            {
                // Using <= 0 pops collinear points, so only corner vertices remain.
                while (k >= 2 && cross(H[k - 2], H[k - 1], points[i]) <= 0)
                    k--;
                H[k++] = points[i];
            }

            // Build upper hull 
            for (int i = n - 2, t = k + 1; i >= 0; i--)
            {
                while (k >= t && cross(H[k - 2], H[k - 1], points[i]) <= 0)
                    k--;
                H[k++] = points[i];
            }
            // The last entry repeats the first point and is dropped; for two points the result is
            // those two points.
            return H.Take(k - 1).ToList();
        }

        /// <summary>
        /// Even-odd ray cast toward smaller X: each edge crossing the horizontal through testPoint
        /// left of it toggles the result. An empty array returns false.
        /// </summary>
        public static bool IsPointInPolygon4(System.Drawing.PointF[] polygon, System.Drawing.PointF testPoint)
        {
            bool result = false;
            int j = polygon.Count() - 1;
            for (int i = 0; i < polygon.Count(); i++)
            {
                // The half-open test (< on one end, >= on the other) counts a vertex at exactly
                // testPoint.Y once and guarantees the two Y values differ, so the division below
                // is never by zero.
                if ((polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y)
                    || (polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y))
                {
                    if (polygon[i].X + (testPoint.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X)
                    {
                        result = !result;
                    }
                }
                j = i;
            }
            return result;
        }

        /// <summary>
        /// Approximate e^val built from bits: a linear function of val becomes the upper 32 bits of
        /// a double with zero low bits. Outside [-20, 20] it returns fixed clamp values.
        /// </summary>
        public static double Exp(double val)
        {
            if (val < -20) return 0.0000001; if (val > 20) return 99999999999999.0;
            long tmp = (long)(1512775 * val + 1072632447);
            return BitConverter.Int64BitsToDouble(tmp << 32);
        }
        /// <summary>
        /// Gaussian membership with peak near 1 at x == c, using the approximate Exp.
        /// </summary>
        public static double gaussmf(double x, double sig, double c)
        {
            return Exp(-(x - c) * (x - c) / (2 * sig * sig));
        }

        /// <summary>
        /// Computes (1 + x/64)^64 with six squarings; x = 0 gives exactly 1. Outside [-10, 10] it
        /// returns 0 or a large constant.
        /// </summary>
        public static float Exp(float x)
        {
            if (x < -10) return 0; if (x > 10) return 100000000000000.0f;
            x = 1.0f + x / 64.0f;
            x *= x; x *= x; x *= x; x *= x;
            x *= x; x *= x;
            return x;
        }

        public static float gaussmf(float x, float sig, float c)
        {
            return Exp(-(x - c) * (x - c) / (2.0f * sig * sig));
        }

        /// <summary>
        /// Composes pose src with an offset t given in src's frame: t's X/Y is rotated by src's
        /// heading and added, and headings add without wrapping. src (1,0,90) with t (1,0,0) gives
        /// (1,1,90).
        /// </summary>
        public static Tuple<double, double, double> Transform2D(Tuple<double, double, double> src, Tuple<double, double, double> t)
        {
            var th = src.Item3 / 180 * Math.PI;
            var nx = src.Item1 + Math.Cos(th) * t.Item1 - Math.Sin(th) * t.Item2;
            var ny = src.Item2 + Math.Sin(th) * t.Item1 + Math.Cos(th) * t.Item2;
            var nth = src.Item3 + t.Item3;
            return Tuple.Create(nx, ny, nth);
        }

        /// <summary>
        /// Fits scale, rotation and translation from two point pairs so that lnglat1 maps exactly
        /// to xy1. Identical lnglat points make the scale a float division by zero.
        /// </summary>
        public static LngLatToXY GetTransformLngLatToXY(System.Numerics.Vector2 lnglat1, System.Numerics.Vector2 xy1, System.Numerics.Vector2 lnglat2, System.Numerics.Vector2 xy2)
        {
            //先求缩放
            var scale = (xy1 - xy2).Length() / (lnglat1 - lnglat2).Length();
            var seg1 = (xy1 - xy2);
            var seg2 = (lnglat1 - lnglat2);
            // The rotation is the angle from the lnglat segment to the xy segment.
            var angle = Math.Atan2(seg1.Y, seg1.X) - Math.Atan2(seg2.Y, seg2.X);
            var tmp = lnglat1 * scale;
            var xx1 = tmp.X * Math.Cos(angle) - tmp.Y * Math.Sin(angle);
            var yy1 = tmp.X * Math.Sin(angle) + tmp.Y * Math.Cos(angle);
            // The bias is whatever remains after scaling and rotating lnglat1, which pins lnglat1
            // onto xy1.
            var b1 = xy1.X - xx1;
            var b2 = xy1.Y - yy1;
            return new LngLatToXY { rad = angle, biasX = b1, biasY = b2, scale = scale };
        }

        //通过求出来的这个系数， 得到应该在的pos是什么
        public System.Numerics.Vector2 TransformLngLatToXY(System.Numerics.Vector2 lnglat, LngLatToXY t)
        {
            // Applies the same scale, rotate and bias steps as GetTransformLngLatToXY; lnglat2
            // maps to xy2 up to float rounding.
            var tmp = (lnglat * (float)t.scale);
            

            return new System.Numerics.Vector2(
                    (float)(tmp.X * Math.Cos(t.rad) - tmp.Y * Math.Sin(t.rad) + t.biasX),
                    (float)(tmp.X * Math.Sin(t.rad) + tmp.Y * Math.Cos(t.rad) + t.biasY));
        }


        //这个是反向的过程
        public static Tuple<double, double, double> ReverseTransform(Tuple<double, double, double> dest, Tuple<double, double, double> t)
        {
            // dest minus t's heading gives src's heading, which is then used to unrotate t's
            // offset. dest (1,1,90) and t (1,0,0) give back (1,0,90).
            var th = (dest.Item3 - t.Item3) / 180 * Math.PI;

            var nx = dest.Item1 - Math.Cos(th) * t.Item1 + Math.Sin(th) * t.Item2;
            var ny = dest.Item2 - Math.Sin(th) * t.Item1 - Math.Cos(th) * t.Item2;

            var nth = dest.Item3 - t.Item3;
            return Tuple.Create(nx, ny, nth);
        }

        /// <summary>
        /// Returns the t for which Transform2D(src, t) equals dest: the position delta is rotated
        /// into src's frame.
        /// </summary>
        public static Tuple<double, double, double> SolveTransform2D(Tuple<double, double, double> src, Tuple<double, double, double> dest)
        {
            var nth = dest.Item3 - src.Item3;
            // Wraps the heading difference into [-180, 180]; Math.Round rounds halves to even, so
            // 180 stays 180 and 540 becomes -180.
            nth -= (Math.Round(nth / 360)) * 360;
            var th = src.Item3 / 180 * Math.PI;
            var nx = (dest.Item1 - src.Item1) * Math.Cos(th) + (dest.Item2 - src.Item2) * Math.Sin(th);
            var ny = -(dest.Item1 - src.Item1) * Math.Sin(th) + (dest.Item2 - src.Item2) * Math.Cos(th);
            return Tuple.Create(nx, ny, nth);
        }

        /// <summary>
        /// Float version of the double overload; trig is done in double and cast back.
        /// </summary>
        public static Tuple<float, float, float> Transform2D(Tuple<float, float, float> src, Tuple<float, float, float> t)
        {
            var th = src.Item3 / 180 * Math.PI;
            var nx = (float)(src.Item1 + Math.Cos(th) * t.Item1 - Math.Sin(th) * t.Item2);
            var ny = (float)(src.Item2 + Math.Sin(th) * t.Item1 + Math.Cos(th) * t.Item2);
            var nth = src.Item3 + t.Item3;
            return Tuple.Create(nx, ny, nth);
        }
        public static System.Numerics.Vector2 Transform2D(Vector3 src, System.Numerics.Vector3 t)
        {
            // X, Y and Z are read as x, y and heading in degrees; only the resulting position is
            // returned.
            var ret = Transform2D(Tuple.Create(src.X, src.Y, src.Z), Tuple.Create(t.X, t.Y, t.Z));
            return new System.Numerics.Vector2(ret.Item1, ret.Item2);
        }
        public static System.Numerics.Vector2 Transform2D(Vector2 srcPos, float srcTh, System.Numerics.Vector2 dt, float dth = 0)
        {
            var ret = Transform2D(Tuple.Create(srcPos.X, srcPos.Y, srcTh), Tuple.Create(dt.X, dt.Y, dth));
            return new System.Numerics.Vector2(ret.Item1, ret.Item2);
        }

        public static Tuple<float, float, float> ReverseTransform(Tuple<float, float, float> dest, Tuple<float, float, float> t)
        {
            var th = (dest.Item3 - t.Item3) / 180 * Math.PI;

            var nx = (float)(dest.Item1 - Math.Cos(th) * t.Item1 + Math.Sin(th) * t.Item2);
            var ny = (float)(dest.Item2 - Math.Sin(th) * t.Item1 - Math.Cos(th) * t.Item2);

            var nth = dest.Item3 - t.Item3;
            return Tuple.Create(nx, ny, nth);
        }

        public static Tuple<float, float, float> SolveTransform2D(Tuple<float, float, float> src, Tuple<float, float, float> dest)
        {
            var nth = dest.Item3 - src.Item3;
            nth = (float)(nth - Math.Round(nth / 360) * 360);
            var th = src.Item3 / 180 * Math.PI;
            var nx = (float)((dest.Item1 - src.Item1) * Math.Cos(th) + (dest.Item2 - src.Item2) * Math.Sin(th));
            var ny = (float)(-(dest.Item1 - src.Item1) * Math.Sin(th) + (dest.Item2 - src.Item2) * Math.Cos(th));
            return Tuple.Create(nx, ny, nth);
        }
        /// <summary>
        /// dt is passed as the destination position, so the result is dt expressed in the frame at
        /// srcPos rotated by srcTh.
        /// </summary>
        public static System.Numerics.Vector2 SolveTransform2D(Vector2 srcPos, float srcTh, System.Numerics.Vector2 dt, float dth = 0)
        {
            var ret = SolveTransform2D(Tuple.Create(srcPos.X, srcPos.Y, srcTh), Tuple.Create(dt.X, dt.Y, dth));
            return new System.Numerics.Vector2(ret.Item1, ret.Item2);
        }
        public static double dist(double x1, double y1, double x2, double y2)//算距离
        {
            return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
        }


        /// <summary>
        /// Overlaps a float and an int so the float's bit pattern can be edited as an integer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatIntUnion
        {
            [FieldOffset(0)] public float f;
            [FieldOffset(0)] public int tmp;
        }
        /// <summary>
        /// Approximate square root done in the integer domain. For z = 4 the bits 0x40800000 become
        /// 0x40000000, which is exactly 2; other inputs are only close.
        /// </summary>
        public static float Sqrt(float z)
        {
            FloatIntUnion u;
            u.tmp = 0; u.f = z;
            u.tmp -= 1 << 23; /* Subtract the diff */
            u.tmp >>= 1; /* Divide by 2 */
            u.tmp += 1 << 29; /* Add the overall div */

            return u.f;
        }
        /// <summary>
        /// Squared distance, which avoids a square root when only comparisons are needed; d2
        /// computes the same value.
        /// </summary>
        public static float dist2(float x1, float y1, float x2, float y2)//算距离2
        {
            return (x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2);
        }
        public static float d2(float x1, float y1, float x2, float y2)
        {
            return (x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2);
        }

        /// <summary>
        /// Circular mean: wrapped differences from the first angle are averaged and added back. For
        /// [350, 10] the differences are 0 and 20, giving 360, which wraps to 0. An empty list
        /// throws on angles[0].
        /// </summary>
        public static float ThAverage(List<float> angles)
        {
            var first = angles[0];
            var total = 0.0f;
            foreach (var ang in angles) total += ThDiff(ang, first);
            var step = first + total / angles.Count;
            return RoundTh(step);
        }

        /// <summary>
        /// Wrapped difference in [-180, 180]; for 10 and 350 it is 20.
        /// </summary>
        public static float ThDiff(float th1, float th2)
        {
            return (float)((th1 - th2) - Math.Round((th1 - th2) / 360) * 360);
        }
        public static double ThDiff(double th1, double th2)
        {
            return (th1 - th2) - Math.Round((th1 - th2) / 360) * 360;
        }

        /// <summary>
        /// Identity inside (-1, 1). Beyond that, a logistic curve that matches value 1 and slope 1
        /// at the joins and saturates toward +2 or -2.
        /// </summary>
        public static double refine(double x)
        {
            if (x < 1 && x > -1) return x;
            if (x >= 1) return 2 / (1 + Math.Exp(-(x - 1) * 2));
            else return 2 / (1 + Math.Exp(-(x + 1) * 2)) - 2;
        }


        public static double Point2LineDist(double x, double y, double x1, double y1, double x2, double y2)
        {
            //x1 y1 在直线上的一点坐标 
            var A = -(y1 - y2) / 10.0;
            var B = (x1 - x2) / 10.0;
            // The line through both points in Ax + By + C = 0 form. The shared /10 scales A, B and
            // C alike, so it cancels in the ratio below; identical points give 0/0.
            var C = (x1 * (y1 - y2) - y1 * (x1 - x2)) / 10.0;
            return Math.Abs(A * x + B * y + C) / Math.Sqrt(A * A + B * B);
        }
        public static double Point2LineDist(System.Numerics.Vector2 p, LineSegment ll)
        {
            //x1 y1 在直线上的一点坐标 
            double A = -(ll.Src.Y - ll.Dst.Y) / 10.0f;
            double B = (ll.Src.X - ll.Dst.X) / 10.0f;
            double C = (ll.Src.X * (ll.Src.Y - ll.Dst.Y) - ll.Src.Y * (ll.Src.X - ll.Dst.X)) / 10.0f;
            return Math.Abs(A * p.X + B * p.Y + C) / Math.Sqrt(A * A + B * B);
        }


        public static double AngleBetweenLines(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4)
        {
            var vec1 = new System.Numerics.Vector2((float)(x2 - x1), (float)(y2 - y1));
            var vec2 = new System.Numerics.Vector2((float)(x4 - x3), (float)(y4 - y3));
            // The absolute cosine folds the result into [0, 90] degrees, ignoring line direction;
            // a zero-length segment gives NaN.
            return Math.Acos(Math.Abs(System.Numerics.Vector2.Dot(vec1, vec2) / vec1.Length() / vec2.Length())) / Math.PI * 180;
        }
        public static double AngleBetweenLines(LineSegment ls1, LineSegment ls2)
        {
            return AngleBetweenLines(ls1.Src.X, ls1.Src.Y, ls1.Dst.X, ls1.Dst.Y, ls2.Src.X, ls2.Src.Y, ls2.Dst.X, ls2.Dst.Y);
        }

        public static double AngleBetweenVectors(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4)
        {
            var vec1 = new System.Numerics.Vector2((float)(x2 - x1), (float)(y2 - y1));
            var vec2 = new System.Numerics.Vector2((float)(x4 - x3), (float)(y4 - y3));

            // Without the absolute value the result spans [0, 180] degrees and depends on the
            // direction of both vectors.
            return Math.Acos(System.Numerics.Vector2.Dot(vec1, vec2) / vec1.Length() / vec2.Length()) / Math.PI * 180;
        }
        public static double AngleBetweenVectors(System.Numerics.Vector2 vec1, System.Numerics.Vector2 vec2)
        {
            return Math.Acos((System.Numerics.Vector2.Dot(vec1, vec2) / vec1.Length() / vec2.Length())) / Math.PI * 180;
        }
        public static double AngleBetweenVectors(System.Numerics.Vector3 vector1, System.Numerics.Vector3 vector2)
        {
            var dot_product = System.Numerics.Vector3.Dot(vector1, vector2);
            var vector1_modulus = vector1.Length();
            var vector2_modulus = vector2.Length();
            var angle_cosine = (dot_product / (vector1_modulus * vector2_modulus));
            return Math.Acos(angle_cosine) / Math.PI * 180;
        }

        /// <summary>
        /// Foot of the perpendicular on the infinite line. k is not clamped, so the point can lie
        /// beyond either endpoint. p (1,1) on (0,0)-(2,0) gives k 0.5 and (1,0).
        /// </summary>
        public static (double, double) PerpendicularPoint(double x, double y, double x1, double y1, double x2, double y2)
        {
            //构成直线方程
            var l_x = x2 - x1;
            var l_y = y2 - y1;
            var lxy2 = l_x * l_x + l_y * l_y;
            //k代表（起始点到垂足的向量）除以（向量起始点到终点）的模
            var k = ((x - x1) * l_x + (y - y1) * l_y) / lxy2;
            //根据垂足求出对应的坐标
            return (x1 + k * l_x, y1 + k * l_y);
        }
        public static System.Numerics.Vector2 PerpendicularPoint(System.Numerics.Vector2 p, LineSegment ls)
        {
            //构成直线方程
            double l_x = ls.Dst.X - ls.Src.X;
            double l_y = ls.Dst.Y - ls.Src.Y;
            var lxy2 = l_x * l_x + l_y * l_y;
            //k代表（起始点到垂足的向量）除以（向量起始点到终点）的模
            var k = ((p.X - ls.Src.X) * l_x + (p.Y - ls.Src.Y) * l_y) / lxy2;
            //根据垂足求出对应的坐标
            return new System.Numerics.Vector2((float)(ls.Src.X + k * l_x), (float)(ls.Src.Y + k * l_y));
        }


        /// <summary>
        /// Signed distance along the line from (x1,y1), using the approximate Sqrt. For line
        /// (0,0)-(4,0) the length is exactly 4, so point (3,5) gives 3.
        /// </summary>
        public static double PerpendicularPosition(double x, double y, double x1, double y1, double x2, double y2)
        {
            //构成直线方程
            var l_x = x2 - x1;
            var l_y = y2 - y1;
            var length = Sqrt((float)(l_x * l_x + l_y * l_y));
            l_x /= length;
            l_y /= length;
            return l_x * (x - x1) + l_y * (y - y1);
        }



        /// <summary>
        /// Fits both y = kx + b and x = k2*y + b3 by ordinary least squares and keeps the fit with
        /// the smaller summed perpendicular distance. The endpoints are the projections of the
        /// outermost points. maxDist2Line of -1 disables the distance check; otherwise any point
        /// farther than it fails the chosen fit.
        /// </summary>
        public static (bool, System.Numerics.Vector2, System.Numerics.Vector2) FitLineSegment(List<System.Numerics.Vector2> pts, double maxDist2Line = -1)
        {
            if (pts.Count < 2)
            {
                Console.WriteLine($"Points too Few! {pts.Count}! Cannot perform line fitting!", System.Reflection.MethodBase.GetCurrentMethod()?.Name ?? "FitLine");
                return (false, System.Numerics.Vector2.Zero, System.Numerics.Vector2.Zero);
            }
            double ax1 = 0.0d, ax2=0.0d, ay1=0.0d, ay2 = 0.0d;
            double a = 0.0d, b = 0.0d, c = 0.0d, d = 0.0d, k1 = 0.0d;
            foreach (var p in pts)
            {
                a += p.X * p.X;
                b += p.X;
                c += p.X * p.Y;
                d += p.Y;
            }
            // Normal-equation determinant; it is zero when all X are equal, and the resulting NaN
            // error hands the choice to the second fit.
            k1 = a * pts.Count - (b * b);
            double k = (c * pts.Count - b * d) / k1;
            double b2 = (a * d - c * b) / k1;
            // Two points on the fitted line at x = 0 and x = 1000 define its direction for
            // projection.
            ax1 = 0.0;
            ay1 = k * ax1 + b2;
            ax2 = 1000.0;
            ay2 = k * ax2 + b2;
            bool fail = false;
            System.Numerics.Vector2 p1 = default, p2 = default;
            var err1 = ProjectPointsOntoLine(ref fail, ref p1, ref p2, ref ax1, ref ay1, ref ax2, ref ay2, in pts, maxDist2Line);

            a = 0.0d; b = 0.0d; c = 0.0d; d = 0.0d;
            foreach (var p in pts)
            {
                a += p.X * p.Y;
                b += p.Y * p.Y;
                c += p.Y;
                d += p.X;
            }
            // Regression of x on y, with the determinant's sign flipped and the numerators flipped
            // to match.
            k1 = c * c - b * pts.Count;
            var k2 = (c * d - a * pts.Count) / k1;
            var b3 = (a * c - b * d) / k1;
            ay1 = 0.0f;
            ax1 = k2 * ay1 + b3;
            ay2 = 1000.0f;
            ax2 = k2 * ay2 + b3;
            bool fail2 = false;
            System.Numerics.Vector2 q1 = default;
            System.Numerics.Vector2 q2 = default;
            var err2 = ProjectPointsOntoLine(ref fail2, ref q1, ref q2, ref ax1, ref ay1, ref ax2, ref ay2, in pts, maxDist2Line);

            var finalP = p1;
            var finalQ = p2;
            // The second fit wins on lower error or a NaN first error; only the fail flag of the
            // winning fit is checked.
            if (err2 < err1 || double.IsNaN(err1))
            {
                if (fail2) return (false, default, default);
                finalP = q1;
                finalQ = q2;
            }
            else if (fail) return (false, default, default);
            return (true, finalP, finalQ);
        }

        /// <summary>
        /// Projects each point onto the line through (x1,y1) and (x2,y2) and returns the sum of
        /// unsquared distances. The endpoints come from the smallest and largest projection
        /// parameter. fail is only ever set to true, so callers pass false. Empty pts leave the
        /// endpoints untouched and return 0.
        /// </summary>
        private static double ProjectPointsOntoLine(ref bool fail, ref System.Numerics.Vector2 endP, ref System.Numerics.Vector2 endQ, ref double x1, ref double y1, ref double x2, ref double y2, in List<System.Numerics.Vector2> pts, double maxDist2Line)
        {
            double o = 0.0d;
            double l_x = x2 - x1;
            double l_y = y2 - y1;
            var lxy2 = l_x * l_x + l_y * l_y;
            double minT = Double.MaxValue, maxT = double.MinValue;
            foreach (var p in pts)
            {
                //投影过程
                var k = ((p.X - x1) * l_x + (p.Y - y1) * l_y) / lxy2;
                var perP = new System.Numerics.Vector2((float)(x1 + k * l_x), (float)(y1 +  k * l_y));
                if (k < minT)
                {
                    endP = perP; minT = k;
                }
                if (k > maxT)
                {
                    endQ = perP; maxT = k;
                }
                var dist2 = dist(perP.X, perP.Y, p.X, p.Y);
                // Despite its name, dist2 is the plain distance, not its square.
                if (maxDist2Line > -1 && dist2 > maxDist2Line) fail = true;
                o += dist2;
            }
            return o;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int toId(int x, int y, int z)
        {
            // + binds tighter than ^, so this XORs three linear terms, one per coordinate. Integer
            // overflow wraps in the default unchecked context.
            return x * 1140671485 + 12820163 ^ y * 134775813 + 1 ^ z * 1103515245 + 12345;
        }

        /// <summary>
        /// Intersects the infinite lines AB and CD by Cramer's rule. A(0,0), B(2,2), C(0,2), D(2,0)
        /// give determinant -8 and point (1,1).
        /// </summary>
        public static (bool, System.Numerics.Vector2) TwoLinesIntersection(System.Numerics.Vector2 A, System.Numerics.Vector2 B, System.Numerics.Vector2 C, System.Numerics.Vector2 D)
        {
            double a1 = B.Y - A.Y;
            double b1 = A.X - B.X;
            double c1 = a1 * A.X + b1 * A.Y;
            double a2 = D.Y - C.Y;
            double b2 = C.X - D.X;
            double c2 = a2 * C.X + b2 * C.Y;
            double determinant = a1 * b2 - a2 * b1;
            // Parallel or coincident lines have a zero determinant and report no intersection.
            if (determinant == 0)
            {
                return (false, default);
            }
            var x = (b2 * c1 - b1 * c2) / determinant;
            var y = (a1 * c2 - a2 * c1) / determinant;
            return (true, new System.Numerics.Vector2((float)x, (float)y));
        }

        public static bool IsAtLeft(System.Numerics.Vector2 anchor, System.Numerics.Vector2 dest, System.Numerics.Vector2 p)
        {
            var v1 = new System.Numerics.Vector3(anchor - p, 0);
            var v2 = new System.Numerics.Vector3(dest - p, 0);
            // Positive Z means p lies strictly left of the directed line anchor to dest with Y up;
            // collinear points return false.
            return System.Numerics.Vector3.Cross(v1, v2).Z > 0;
        }

        /// <summary>
        /// Visits every item once in a scattered order by stepping with a prime stride.
        /// </summary>
        public class PrimeEnumerator<T>
        {
            int[] primes = { 29, 23, 19, 17, 13 };

            readonly int _n;
            readonly int _a, _b;
            List<T> _items;
            readonly Func<T, bool> _process;
            public PrimeEnumerator(List<T> items, Func<T, bool> process)
            {
                _n = items.Count;
                _items = items;
                _process = process;
                // Takes the first prime that does not divide n; being prime, it is then coprime
                // with n, so (i * _a + _b) % n is a permutation of 0..n-1.
                foreach (var p in primes)
                {
                    if (_n % p != 0)
                    {
                        _a = p;
                        _b = 11;
                        break;
                    }
                }
            }

            public void Enumerate()
            {
                // Iterating forces the lazy Get sequence; the booleans from _process are
                // discarded.
                foreach (var v in Get()) ;
            }
            IEnumerable<bool> Get()
            {
                for (var i = 0; i < _n; i++)
                {
                    var id = (i * _a + _b) % _n;
                    yield return _process(_items[id]);
                }
            }
        }

        /// <summary>
        /// Leader-style clustering: inRange decides membership against a center, and average
        /// recomputes a center from its members.
        /// </summary>
        public class Clustering<T>
        {
            public Func<T, T, bool> inRange;
            public Func<List<T>, T> average;

            private Dictionary<T, List<T>> _clusters = new Dictionary<T, List<T>>();
            private readonly List<T> _inputData;
            public int numIteration = 3;
            public int itemNumThreshold = 10;

            public Clustering(List<T> data, Func<T, T, bool> inRange, Func<List<T>, T> average)
            {
                _inputData = data;
                this.inRange = inRange;
                this.average = average;
            }

            public Dictionary<T, List<T>> GetClusters()
            {
                var initCenters = new List<(T, List<T>)>();
                for(var _ = 0; _ < numIteration; _++)
                {
                    // Clusters with more than itemNumThreshold members survive, re-centred on
                    // their average with empty membership; the first pass starts with none.
                    initCenters = initCenters.Where(cluster => cluster.Item2.Count > itemNumThreshold)
                        .Select(cluster => (average.Invoke(cluster.Item2), new List<T>())).ToList();
                    foreach (var d in _inputData)
                    {
                        var found = false;
                        // Each item joins the first center in range, so list order matters.
                        // Clusters created earlier in the same pass can absorb later items.
                        foreach (var center in initCenters)
                        {
                            if (inRange.Invoke(center.Item1, d))
                            {
                                center.Item2.Add(d);
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            // An unmatched item seeds a new cluster with itself as the center.
                            initCenters.Add((d, new List<T>() { d }));
                        }
                    }
                }

                // Clusters are keyed by center; two equal centers would make ToDictionary throw.
                _clusters = initCenters.Where(cluster => cluster.Item2.Count > itemNumThreshold)
                    .ToDictionary(cluster => cluster.Item1, cluster => cluster.Item2);

                return _clusters;
            }
        }

        /// <summary>
        /// Wraps an angle into [-180, 180] with the same half-to-even rounding as SolveTransform2D.
        /// </summary>
        public static double RoundTh(double th)
        {
            return th - Math.Round(th / 360) * 360;
        }
        public static float RoundTh(float th)
        {
            return th - (float)Math.Round(th / 360) * 360;
        }
    }
}
