// Stand-in for the maker's ClumsyDance detectors (closed, not available): DetectFilter, DetectorHelper and the
// two-leg (tire pair / tray legs) detector on the named lidars' points (the simulated lidars of ClumsySim.SimCart).
// Frames: Car = car frame; ClumsyGlobalDelta = world axes at the car; World = world frame (mm, deg).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using CommonUsage.Mathematics;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    /// <summary>Keeps only the points for which Inside (in the filter's frame) is true.</summary>
    public class DetectFilter
    {
        public CoordinateSystem Cs;
        public Func<Vector2, bool> Inside;

        public DetectFilter(CoordinateSystem cs, Func<Vector2, bool> inside)
        {
            Cs = cs;
            Inside = inside;
        }
    }

    public class ApproachPath
    {
        public LineSegment CarPath;
    }

    public static class DetectorHelper
    {
        /// <summary>Car pose used for frame changes: the Detour pose.</summary>
        static (Vector2, float) Pose()
        {
            var l = DetourInterface.getCartLocation();
            return double.IsNaN(l.x) ? (Vector2.Zero, 0f) : (new Vector2((float)l.x, (float)l.y), (float)l.th);
        }

        public static Vector2 ToCar(Vector2 p, CoordinateSystem cs)
        {
            var (pos, th) = Pose();
            if (cs == CoordinateSystem.Car) return p;
            if (cs == CoordinateSystem.ClumsyGlobalDelta) return CommonMath.Transform2D(Vector2.Zero, -th, p);
            return CommonMath.Transform2D(Vector2.Zero, -th, p - pos);
        }

        public static Vector2 FromCar(Vector2 p, CoordinateSystem cs)
        {
            var (pos, th) = Pose();
            if (cs == CoordinateSystem.Car) return p;
            if (cs == CoordinateSystem.ClumsyGlobalDelta) return CommonMath.Transform2D(Vector2.Zero, th, p);
            return CommonMath.Transform2D(pos, th, p);
        }

        /// <summary>A straight path of the given length ending at the segment's middle, approaching it square on from the
        /// right of Src→Dst, moved by pathTransformation (dx, dy mm, dth deg) in the path's frame; in the segment's frame cs.</summary>
        public static ApproachPath GetApproachPath(LineSegment seg, CoordinateSystem cs, float length, Tuple<float, float, float> pathTransformation, float anchorDistance)
        {
            if (seg == null || Vector2.Distance(seg.Src, seg.Dst) < 1e-3f) return null;
            Vector2 mid = (seg.Src + seg.Dst) / 2, along = Vector2.Normalize(seg.Dst - seg.Src);
            Vector2 normal = new Vector2(along.Y, -along.X);
            float th = (float)(Math.Atan2(normal.Y, normal.X) * 180 / Math.PI);
            var t = pathTransformation ?? Tuple.Create(0f, 0f, 0f);
            Vector2 dst = CommonMath.Transform2D(mid, th, new Vector2(t.Item1, t.Item2));
            Vector2 src = CommonMath.Transform2D(dst, th + t.Item3, new Vector2(-length, 0));
            return new ApproachPath { CarPath = new LineSegment(src, dst) };
        }
    }
}

namespace ClumsyDance.ClumsyDance.Detectors
{
    using global::ClumsyDance.ClumsyWalk.Detectors;

    /// <summary>Finds two legs (blobs of lidar points) LegWidth ± LegWidthErr apart, the pair whose middle is nearest the guess line.</summary>
    public class Lidar2dDetect2LegTray
    {
        public float BlobDist = 50, BlobSize = 300, LegWidth = 1000, LegWidthErr = 100;
        public int BlobPtCount = 3, Padding, PillarFindingScope, SgnDir = 1;
        public Tuple<float, float, float> CenterChange = Tuple.Create(0f, 0f, 0f);

        public LineSegment DetectWithGuess(string lidarNames, LineSegment guess, CoordinateSystem guessCs, CoordinateSystem outCs, List<DetectFilter> filters)
        {
            var pts = ClumsySim.SimCart.Current?.ScanCar(lidarNames) ?? new List<Vector2>();
            // Src/Dst order (SgnDir) and CenterChange are in the frame of the first named lidar.
            float lidarTh = ClumsySim.SimCart.Current?.Scene.lidars.FirstOrDefault(l => l.name == lidarNames.Split(',')[0].Trim())?.th ?? 0;
            Vector2 ToLidar(Vector2 p) => CommonMath.Transform2D(Vector2.Zero, -lidarTh, p);
            pts = pts.Where(p => filters == null || filters.All(f => f.Inside(DetectorHelper.FromCar(p, f.Cs)))).ToList();
            var blobs = new List<List<Vector2>>();
            foreach (var p in pts)
            {
                var near = blobs.Where(b => b.Any(q => Vector2.Distance(p, q) <= BlobDist)).ToList();
                var blob = new List<Vector2> { p };
                foreach (var b in near) { blob.AddRange(b); blobs.Remove(b); }
                blobs.Add(blob);
            }
            // A leg: the middle of its blob's widest span (the blob's size).
            var legs = blobs.Where(b => b.Count >= BlobPtCount).Select(b => b.SelectMany(p => b.Select(q => (p, q))).MaxBy(e => Vector2.Distance(e.p, e.q)))
                .Where(e => BlobSize <= 0 || Vector2.Distance(e.p, e.q) <= BlobSize).Select(e => (e.p + e.q) / 2).ToList();
            Vector2 gSrc = guess == null ? Vector2.Zero : DetectorHelper.ToCar(guess.Src, guessCs);
            Vector2 gDst = guess == null ? Vector2.Zero : DetectorHelper.ToCar(guess.Dst, guessCs);
            LineSegment best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < legs.Count; i++)
                for (int j = i + 1; j < legs.Count; j++)
                {
                    if (Math.Abs(Vector2.Distance(legs[i], legs[j]) - LegWidth) > LegWidthErr) continue;
                    Vector2 mid = (legs[i] + legs[j]) / 2, g = gDst - gSrc;  // distance of the pair's middle to the guess line
                    float t = g.LengthSquared() < 1e-6f ? 0 : Math.Clamp(Vector2.Dot(mid - gSrc, g) / g.LengthSquared(), 0, 1);
                    float d = Vector2.Distance(mid, gSrc + g * t);
                    if (d >= bestD) continue;
                    bestD = d;
                    bool iFirst = (ToLidar(legs[i]).Y - ToLidar(legs[j]).Y) * (SgnDir >= 0 ? 1 : -1) < 0;
                    best = iFirst ? new LineSegment(legs[i], legs[j]) : new LineSegment(legs[j], legs[i]);
                }
            if (best == null) return null;
            var shift = CommonMath.Transform2D(Vector2.Zero, lidarTh, new Vector2(CenterChange.Item1, CenterChange.Item2));
            return new LineSegment(DetectorHelper.FromCar(best.Src + shift, outCs), DetectorHelper.FromCar(best.Dst + shift, outCs));
        }
    }
}
