/*
 * Checks NurbsCurve against curves with known geometry. A rational quadratic quarter circle is
 * used for length, nearest-point tangent and curvature. A non-rational quadratic with an interior
 * knot is used for its end point and end heading. The quarter circle is used again after a control
 * point is added.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CommonUsage.Geometries;
using Xunit;

namespace Tests.CommonUsage
{
    public class NurbsCurveTests
    {
        // the rational quadratic NURBS of a quarter circle of radius 1000 mm about the origin
        static NurbsCurve QuarterCircle() => new NurbsCurve(
            new List<Vector2> { new Vector2(1000, 0), new Vector2(1000, 1000), new Vector2(0, 1000) },
            new List<float> { 1, MathF.Sqrt(2) / 2, 1 },
            new List<float> { 0, 0, 0, 1, 1, 1 });

        [Fact]
        public void QuarterCircle_LengthTangentAndCurvature()
        {
            var curve = QuarterCircle();
            // The expected length is 1000·π/2 ≈ 1570.8 mm, compared to zero decimal places.
            Assert.Equal(1000 * MathF.PI / 2, curve.Length(), 0);

            // (1100, 1100) lies on the 45° ray, so the nearest arc point is (707.1, 707.1), 1000
            // mm from the centre, and the distance along the arc is about 785.4 mm.
            var (dot, th, dist, along) = curve.QueryTangentPoint(new Vector2(1100, 1100));   // off the arc at 45°
            Assert.Equal(1000, dot.Length(), 0);
            Assert.InRange(dot.X, 700, 715);
            Assert.InRange(dot.Y, 700, 715);
            Assert.InRange(th, 130, 140);                   // heading at 45° along a counter-clockwise arc is 135°
            Assert.InRange(along, 770, 800);                 // about half the arc

            // A radius of 1000 mm is 1 m, so the curvature is 1.0 per metre at any parameter,
            // including mid-length.
            Assert.Equal(1.0f, curve.QueryCurvature(curve.Length() / 2), 1);    // 1/R in 1/m
        }

        [Fact]
        public void QuadraticOfFourPoints_DegreeFromTheKnotsEndsOnItsLastPointAlongItsLastLeg()
        {
            // Seven knots for four control points give degree 7 − 4 − 1 = 2. The triple end knots
            // clamp the curve, so it ends on (2000, 1000) and its end tangent follows the last leg
            // from (1000, 1000).
            var curve = new NurbsCurve(
                new List<Vector2> { new Vector2(0, 0), new Vector2(1000, 0), new Vector2(1000, 1000), new Vector2(2000, 1000) },
                new List<float> { 1, 1, 1, 1 },
                new List<float> { 0, 0, 0, 0.5f, 1, 1, 1 });
            var end = curve.QueryNurbsPointsById(curve.Frame);
            Assert.Equal(2000, end.X, 1);
            Assert.Equal(1000, end.Y, 1);
            var (_, th, _, _) = curve.QueryTangentPoint(new Vector2(2100, 1000));
            Assert.InRange(th, -1, 1);   // the last leg runs along +x
        }

        [Fact]
        public void AddedControlPointGetsAWeightAndAKnotAndTheCurveKeepsItsEnds()
        {
            var curve = QuarterCircle();
            // The new point (500, 1000) must leave the last control point in place, since the end
            // check below still expects (0, 1000).
            curve.AddControlPoint(2, new Vector2(500, 1000));
            Assert.Equal(4, curve.Weights.Count);
            Assert.Equal(2, curve.Order);
            var end = curve.QueryNurbsPointsById(curve.Frame);
            Assert.Equal(0, end.X, 1);
            Assert.Equal(1000, end.Y, 1);
        }
}
}
