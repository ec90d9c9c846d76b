using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Xunit;

namespace Tests.Pilot
{
    // The arc, S-curve and crab commands drive the simulated cart to the end of their track. Their lengths are the
    // commands' public fields, set as the host's test panel sets them; the controller's look-ahead and turn rate are config.
    [Collection("Pilot")]
    public class TrajectoryTests : IDisposable
    {
        readonly PilotFixture _f;
        readonly float _lookAhead, _maxRotate;

        /// <summary>
        /// Saves the two config values for Dispose. Every test then starts at the origin with the
        /// wheels aligned forward, which the commands need before they start.
        /// </summary>
        public TrajectoryTests(PilotFixture f)
        {
            _f = f;
            _lookAhead = f.Conf.PowerSteeringLookAhead;
            _maxRotate = f.Conf.MaxRotateSpeedCurveLimit;
            f.Conf.PowerSteeringLookAhead = 120;
            f.Conf.MaxRotateSpeedCurveLimit = 45;
            f.ResetPose();
            Assert.StartsWith("finished", f.Run("test AlignWheelsForwardTest"));
        }

        public void Dispose()
        {
            _f.Conf.PowerSteeringLookAhead = _lookAhead;
            _f.Conf.MaxRotateSpeedCurveLimit = _maxRotate;
        }

        void AssertEndPose(double x, double y, double th, double posTol, double thTol)
        {
            // Let the cart come to rest before reading the end pose.
            Thread.Sleep(300);
            var p = _f.Host.Cart.GetLocation();
            // Position is checked as a planar distance, so the error may point in any direction.
            Assert.True(Vector2.Distance(new Vector2((float)p.x, (float)p.y), new Vector2((float)x, (float)y)) <= posTol,
                $"end ({p.x:F0},{p.y:F0}) is not within {posTol} mm of ({x},{y})");
            Assert.True(Math.Abs(p.th - th) <= thTol, $"end heading {p.th:F1}° is not within {thTol}° of {th}°");
        }

        [Fact]
        public void LeftArcEndsAQuarterTurnLater()  // R 800: end (800, 800), heading 90°; 40 mm, 5°
        {
            Assert.StartsWith("finished", _f.Run("test TestArcMovement RadiusMillimeters=800"));
            AssertEndPose(800, 800, 90, 40, 5);
        }

        [Fact]
        public void SCurveSwingsBothWaysAndEndsOnTheLine()  // 1.6 m, ±80 mm: end (1600, 0), heading 0°; 40 mm, 5°
        {
            var started = DateTime.Now;
            Assert.StartsWith("finished", _f.Run("test TestSCurve4m LengthMillimeters=1600 LateralOffsetMillimeters=80"));
            AssertEndPose(1600, 0, 0, 40, 5);

            // the recorder's file holds the way there: first left of the line, then right of it
            var file = new DirectoryInfo(Path.Combine("logs", "tracking")).GetFiles("LegacyGeometricController_LegacySCurve4m_A80mm_*.csv")
                .Where(f => f.LastWriteTime >= started).OrderBy(f => f.LastWriteTime).Last();
            // Column 2 is y, after the two header lines.
            var ys = File.ReadLines(file.FullName).Skip(2).Select(l => double.Parse(l.Split(',')[2], System.Globalization.CultureInfo.InvariantCulture)).ToList();
            // The ±80 mm swing should appear on both sides. 50 to 130 mm allows for tracking
            // error.
            Assert.InRange(ys.Max(), 50, 130);
            Assert.InRange(ys.Min(), -130, -50);
        }

        [Fact]
        public void CrabStraightGoesSidewaysAndBackToTheBodyFrame()  // 0.8 m to the left: end (0, 800), heading 0°; 40 mm, 1°
        {
            Assert.StartsWith("finished", _f.Run("test TestCrabForward4m DistanceMillimeters=800 CruiseSpeed=0.5"));
            AssertEndPose(0, 800, 0, 40, 1);
            // Crab motion shifts the chassis origin bias. It must be back at zero afterwards.
            Assert.Equal(Vector3.Zero, _f.Host.Cart.Chassis.GetOriginBias());
        }

        [Fact]
        public void CrabLeftArcEndsAQuarterTurnLater()  // R 1.2 m sideways: end (-1200, 1200), heading 90°; 50 mm, 5°
        {
            Assert.StartsWith("finished", _f.Run("test TestCrabLeftArc90 RadiusMillimeters=1200 CruiseSpeed=0.4"));
            AssertEndPose(-1200, 1200, 90, 50, 5);
        }

        [Fact]
        public void ArcAndSCurveDoNotStartWithWheelsTurned()
        {
            // With all wheels at 30°, both commands must refuse to start.
            _f.Host.Cart.Chassis.GetSteerWheels().ForEach(w => w.WriteAngle(30));
            Thread.Sleep(400);
            Assert.StartsWith("finished", _f.Run("test TestArcMovement RadiusMillimeters=800"));
            Assert.StartsWith("finished", _f.Run("test TestSCurve4m LengthMillimeters=1600 LateralOffsetMillimeters=80"));
            // Refused commands leave the cart at the origin within 1 mm and 0.1°.
            AssertEndPose(0, 0, 0, 1, 0.1);
        }
    }
}
