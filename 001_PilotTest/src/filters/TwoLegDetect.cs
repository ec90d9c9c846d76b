/*
 * Runs a repeating lidar detection of a two-leg tray and keeps following it by feeding each
 * detected center back in as the next search guess. Test loops until TestStop clears the flag.
 * Each pass builds a rectangular point filter around the guess with SetFilters, then runs Detect,
 * which configures the detector from the shared pilot config and shifts its result with
 * ApplyOutputBias. Every found segment is drawn, and its center and distance are shown as a toast.
 */
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyDance.Detectors;
using ClumsyDance.ClumsyWalk.Detectors;
using FundamentalLib;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace MultiWheelC
{
    [MovementTest(name = "多舵轮-2腿检测")]
    public class TwoLegDetect : MovementTest
    {
        /// <summary>
        /// TestStop clears this flag and the loop only reads it at the top of each pass, so a stop
        /// takes effect after the current detection and sleep. Test sets it back to true on entry
        /// so the test can be run again.
        /// </summary>
        private bool _running = true;

        public override void TestStop() => _running = false;

        private ClumsyCore.DTools.Painter _painter;

        public override void Test()
        {
            _running = true;
            _painter = ClumsyCore.UI.GetPainter("MultiWheelTwoLegDetect");
            _painter.Clear();
            var lidarName = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TwoLegLidarName;
            var guessX = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TwoLegGuessX;
            // The first search sits on the X axis at the configured distance. After each success
            // both coordinates are replaced by the last detected center.
            var guessY = 0f;

            // 每次迭代以上一帧的中心作为 guess，并用方框 filter 约束搜索范围。
            while (_running)
            {
                var det = Detect(lidarName, guessX, SetFilters(guessX, guessY));
                // A failed detection leaves the guess and box unchanged, so the same area is
                // searched again every 100 ms.
                if (det == null)
                {
                    Thread.Sleep(100);
                    continue;
                }
                // The center is the midpoint of the segment. For example, Src (1000,-200) and Dst
                // (1000,200) give a center of (1000,0) and a dist of 1000.
                var center = (det.Src + det.Dst) / 2;
                var dist = Vector2.Distance(Vector2.Zero, center);
                _painter.Clear();
                _painter.DrawLine(Color.Cyan, Vector2.Zero, center, false, false, 2);
                // Halving the center places the distance label at the midpoint of the cyan line.
                _painter.DrawText(Color.Yellow, $"{dist:F1}", center.X / 2, center.Y / 2);
                Hedingben.ToastText(
                    $"[Test检测] lidar:{lidarName} guess x:{guessX:F0} y:{guessY:F0} | " +
                    $"中心 x:{center.X:F0} y:{center.Y:F0} dist:{dist:F0}",
                    "MultiWheelTwoLegDetect-test");

                //以当前结果为下一轮的 guess
                guessX = center.X;
                guessY = center.Y;
                Thread.Sleep(100);
            }
            _painter.Clear();
        }

        /// <summary>
        /// 用 Lidar2dDetect2LegTray 在 guess 附近检测两腿托盘，并施加输出偏置。
        /// </summary>
        public static LineSegment Detect(string lidarName, float guessX, List<DetectFilter> filters)
        {
            var cf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            var det = new Lidar2dDetect2LegTray
            {
                BlobDist      = cf.TwoLegBlobDist,
                BlobPtCount   = cf.TwoLegBlobPtCount,
                BlobSize      = cf.TwoLegBlobSize,
                CenterChange  = Tuple.Create(cf.TwoLegCenterChangeX, 0f, 0f),
                LegWidth      = cf.TwoLegWidth,
                LegWidthErr   = cf.TwoLegWidthErr,
                Padding       = cf.TwoLegPadding,
                PillarFindingScope = cf.TwoLegPillarFindingScope,
                SgnDir        = cf.TwoLegSgnDir
            };
            // Only guessX goes into the guess line, which runs from (guessX,0) to the origin. A
            // sideways shift of the guess reaches the detector only through the filter box.
            var guessLine = new LineSegment(new Vector2(guessX, 0), Vector2.Zero);
            var result = det.DetectWithGuess(lidarName, guessLine,
                CoordinateSystem.ClumsyGlobalDelta,
                CoordinateSystem.ClumsyGlobalDelta,
                filters);
            // A null result from the detector passes through unchanged, and Test takes it as a
            // failed detection.
            return ApplyOutputBias(result);
        }

        /// <summary>
        /// 把检测结果整体平移 (TwoLegOutputBiasX, TwoLegOutputBiasY)。
        /// </summary>
        private static LineSegment ApplyOutputBias(LineSegment result)
        {
            if (result == null) return null;
            var cfg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            // When both bias components are effectively zero, the same instance is returned
            // instead of a copy.
            if (Math.Abs(cfg.TwoLegOutputBiasX) < 1e-6f && Math.Abs(cfg.TwoLegOutputBiasY) < 1e-6f)
                return result;
            var diff = new Vector2(cfg.TwoLegOutputBiasX, cfg.TwoLegOutputBiasY);
            // Both endpoints get the same offset, so the segment keeps its length and direction
            // and only its position moves.
            return new LineSegment(result.Src + diff, result.Dst + diff);
        }
        public static List<DetectFilter> SetFilters(float guessCenterX,float guessCenterY)
        {
            var cfg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            var painter = ClumsyCore.UI.GetPainter("MultiWheelTwoLegDetect.Filter");
            painter.Clear();
            // The box is axis-aligned, with length along X and width along Y. For a guess of
            // (1000,0), length 400 and width 200, the corners are (800,-100), (1200,-100),
            // (1200,100) and (800,100).
            var box = new[]{
                new Vector2(guessCenterX - cfg.TwoLegFilterLength / 2,
                            guessCenterY - cfg.TwoLegFilterWidth / 2),
                 new Vector2(guessCenterX + cfg.TwoLegFilterLength / 2,
                             guessCenterY - cfg.TwoLegFilterWidth / 2),
                 new Vector2(guessCenterX + cfg.TwoLegFilterLength / 2,
                             guessCenterY + cfg.TwoLegFilterWidth / 2),
                 new Vector2(guessCenterX - cfg.TwoLegFilterLength / 2,
                             guessCenterY + cfg.TwoLegFilterWidth / 2)
                };
            // The modulo joins the last corner back to the first, which closes the outline.
            for (int i = 0; i < box.Length; i++)
                painter.DrawLine(Color.DarkOliveGreen, box[i], box[(i + 1) % box.Length], false, false, 1);
            // Only points inside the four-corner box are kept. The corners are read from the
            // captured array each time a point is tested.
            return new List<DetectFilter>
        {
            new DetectFilter(CoordinateSystem.ClumsyGlobalDelta, p =>
                CommonUsage.Mathematics.CommonMath.IsPointInPolygon4(
                    box.Select(v => new PointF(v.X, v.Y)).ToArray(),
                    new PointF(p.X, p.Y)))
        };
        }
    }
}
