/*
 * Finds a pair of tire legs in lidar data without moving, and draws what it finds so the detection
 * can be tuned. Test loops until TestStop clears _running. Each pass builds a rectangular filter
 * around the last guess and calls Detect. When a segment comes back, it draws a line from the car
 * origin to the segment's midpoint, labels the distance, and uses that midpoint as the next guess.
 * Detect is public and static, and FollowTire calls it with the same configuration, so changes to
 * it affect both tests.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.ClumsyDance.Detectors;
using FundamentalLib;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading; 
using MDCSToolBox.Clumsy.MotionControllers;

namespace MultiWheelC
{
    /// <summary>
    /// 只检测轮胎位置，不进行任何运动控制，用于调试轮胎检测沿。
    /// </summary>
    [MovementTest(name = "轮胎检测")]
    public class TireDetect : MovementTest
    {
        private Painter _painter;
        /// <summary>
        /// Cleared by TestStop; the loop in Test checks it once per pass, so a stop ends the loop
        /// after the current pass finishes.
        /// </summary>
        private bool _running = true;

        public override void TestStop()
        {
            _running = false;
        }

        public override void Test()
        {
            _painter = UI.GetPainter("TwoLegDetectTest");
            _painter.Clear();
            var input = UI.GetInput("1是用前雷达识别，2是用后雷达识别","");
            if (!int.TryParse(input, out int Lidar)) return;
            // The first guess is the stage 1 X setting ahead of the car, negated for any choice
            // other than the front lidar, with Y at 0.
            float _lastDetectX = Lidar == 1 ? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingStage1GuessX : -MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingStage1GuessX;
            float _lastDetectY = 0;
            while (_running)
            {
                var detected = Detect(_lastDetectX, SetFilters(_lastDetectX, _lastDetectY), Lidar == 1);

                // With no detection the guess is left as it was and the next pass starts straight
                // away.
                if (detected is null)
                    continue;
                _painter.Clear();
                // Example: a segment from (1800,-300) to (2200,300) gives a midpoint (2000,0) at
                // distance 2000; the label sits at (1000,0), halfway along the drawn line.
                var pos_mid = (detected.Src + detected.Dst) / 2;
                var pos_mid_len = Vector2.Distance(Vector2.Zero, pos_mid);
                var drawLocationB = pos_mid / 2;
                _painter.DrawLine(Color.Cyan, Vector2.Zero, pos_mid, false, false, 2);
                _painter.DrawText(Color.Yellow, $"{pos_mid_len:F3}", drawLocationB.X, drawLocationB.Y);
                _lastDetectX = pos_mid.X;
                _lastDetectY = pos_mid.Y;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Only guessX reaches the detector, as a segment from (guessX,0) to the origin in car
        /// coordinates; the guess's Y acts only through the filters. The front lidar reads the
        /// "frontlidar" source, and any other choice reads the left and right lidars together.
        /// BlobPtCount and LegWidthErr take the same setting for either lidar.
        /// </summary>
        public static LineSegment Detect(float guessX, List<DetectFilter> filters, bool frontlidar = false)
        {
            return new Lidar2dDetect2LegTray()
            {
                BlobDist = frontlidar? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFrontTwoLegBlobDist:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireBackTwoLegBlobDist,
                BlobPtCount = frontlidar? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireTwoLegBlobPtCount:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireTwoLegBlobPtCount,
                BlobSize = frontlidar? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFrontTwoLegBlobSize:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireBackTwoLegBlobSize,
                CenterChange = new Tuple<float, float, float>(frontlidar? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFrontTwoLegCenterChangeX:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireBackTwoLegCenterChangeX, 0, 0), //这里的Change都是激光系的量
                LegWidth =MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireTwoLegWidth,
                LegWidthErr = frontlidar? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireTwoLegWidthErr:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireTwoLegWidthErr,
                Padding =  frontlidar? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFrontPadding:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireBackPadding,
                PillarFindingScope = frontlidar? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFrontTwoLegPillarFindingScope:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireBackTwoLegPillarFindingScope,
                SgnDir = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TwoLegSgnDir
            }
                .DetectWithGuess(
                    frontlidar ? "frontlidar" : "leftlidar,rightlidar",
                    new LineSegment(new Vector2(guessX, 0), Vector2.Zero),
                    CoordinateSystem.Car,
                    CoordinateSystem.Car,
                    filters
                );
        }

        private List<DetectFilter> SetFilters(float guessCenterX, float guessCenterY)
        {
            var painter = UI.GetPainter("GeneralFollowing.SetFilters");
            painter.Clear();
            painter.Clear(3000);
            // The box is centered on the guess and spans the filter length along X and the filter
            // width along Y. With guess (2000,0), length 1000 and width 600, the corners are
            // (1500,-300), (2500,-300), (2500,300) and (1500,300). They are listed in order around
            // the rectangle, so the polygon test and the drawing both follow its edges.
            var box = new Vector2[] {
                    new Vector2(guessCenterX-MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterLength/2,guessCenterY-MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterWidth/2),
                    new Vector2(guessCenterX+MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterLength/2,guessCenterY-MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterWidth/2),
                    new Vector2(guessCenterX+MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterLength/2,guessCenterY+MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterWidth/2),
                    new Vector2(guessCenterX-MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterLength/2,guessCenterY+MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterWidth/2)
                };
            for (int i = 0; i < box.Length; i++)
                painter.DrawLine(Color.DarkOliveGreen, box[i], box[(i + 1) % 4]);
            // The single filter keeps only those points, in car coordinates, that lie inside the
            // four-corner box.
            List<DetectFilter> filters = new List<DetectFilter>
        {
            new DetectFilter(
                CoordinateSystem.Car,
                p => CommonUsage.Mathematics.CommonMath.IsPointInPolygon4(box.Select(v => new PointF(v.X, v.Y)).ToArray(), new PointF(p.X, p.Y))
            )
        };
            return filters;
        }
    }
}
