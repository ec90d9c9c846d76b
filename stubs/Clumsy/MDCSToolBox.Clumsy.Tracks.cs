// Stand-in for the maker's MDCSToolBox.Clumsy.Tracks (closed, not available): line, Bezier and arc tracks,
// each sampled to a polyline (mm) with a speed (m/s, <= 0: the controller's base speed) and a car-direction bias (deg).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace MDCSToolBox.Clumsy.Tracks
{
    public abstract class AbstractTrack
    {
        public float Speed = -1;
        public float CarDirectionBias;
        public List<Vector2> Points = new List<Vector2>();

        public float Length()
        {
            float len = 0;
            for (int i = 1; i < Points.Count; i++) len += Vector2.Distance(Points[i - 1], Points[i]);
            return len;
        }

        /// <summary>The point of the track closest to p, the track heading there (deg), p's signed offset to the
        /// left of the track (mm) and the distance along the track to that point (mm).</summary>
        public (Vector2, float, float, float) QueryTangentPoint(Vector2 p)
        {
            Vector2 best = Points[0], dir = Vector2.UnitX;
            float bestD = float.MaxValue, along = 0, bestAlong = 0;
            for (int i = 1; i < Points.Count; i++)
            {
                Vector2 a = Points[i - 1], seg = Points[i] - a;
                float len = seg.Length();
                if (len < 1e-6f) continue;
                float t = Math.Clamp(Vector2.Dot(p - a, seg) / (len * len), 0, 1);
                Vector2 q = a + seg * t;
                float d = Vector2.Distance(p, q);
                if (d < bestD) { bestD = d; best = q; dir = seg / len; bestAlong = along + t * len; }
                along += len;
            }
            Vector2 off = p - best;
            float side = dir.X * off.Y - dir.Y * off.X;
            return (best, (float)(Math.Atan2(dir.Y, dir.X) * 180 / Math.PI), side, bestAlong);
        }

        /// <summary>A copy of this track given in the frame of the pose (pos mm, th deg), expressed in the world.</summary>
        public AbstractTrack ToWorld(Vector2 pos, float th)
        {
            var copy = (AbstractTrack)MemberwiseClone();
            copy.Points = Points.Select(p => CommonUsage.Mathematics.CommonMath.Transform2D(pos, th, p)).ToList();
            return copy;
        }

        /// <summary>The point at distance s along the track; beyond the end it goes on along the last heading.</summary>
        public Vector2 PointAt(float s)
        {
            for (int i = 1; i < Points.Count; i++)
            {
                float len = Vector2.Distance(Points[i - 1], Points[i]);
                if (s <= len || i == Points.Count - 1)
                    return Points[i - 1] + (Points[i] - Points[i - 1]) * (len < 1e-6f ? 1 : s / len);
                s -= len;
            }
            return Points[Points.Count - 1];
        }
    }

    public class LineTrack : AbstractTrack
    {
        public LineTrack(Vector2 src, Vector2 dst) { Points = new List<Vector2> { src, dst }; }
    }

    public class BezierTrack : AbstractTrack
    {
        public BezierTrack(List<Vector2> ctrlPts, int resolution = 100)
        {
            for (int k = 0; k <= resolution; k++)
            {
                var p = ctrlPts.ToArray();
                float t = (float)k / resolution;
                for (int n = p.Length - 1; n > 0; n--)
                    for (int i = 0; i < n; i++) p[i] = Vector2.Lerp(p[i], p[i + 1], t);
                Points.Add(p[0]);
            }
        }
    }

    /// <summary>An arc around center from startDeg to endDeg; direction 1 = counter-clockwise, -1 = clockwise.</summary>
    public class CircularArcTrack : AbstractTrack
    {
        public CircularArcTrack(Vector2 center, float radius, float startDeg, float endDeg, int direction)
        {
            float sweep = endDeg - startDeg;
            if (direction >= 0 && sweep < 0) sweep += 360;
            if (direction < 0 && sweep > 0) sweep -= 360;
            int n = Math.Max(2, (int)(Math.Abs(sweep) / 2));
            for (int k = 0; k <= n; k++)
            {
                double a = (startDeg + sweep * k / n) * Math.PI / 180;
                Points.Add(center + radius * new Vector2((float)Math.Cos(a), (float)Math.Sin(a)));
            }
        }
    }
}
