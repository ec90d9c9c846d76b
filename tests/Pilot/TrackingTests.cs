using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MultiWheelC;
using Xunit;

namespace Tests.Pilot
{
    // Destination tracking (DstTracker on the geometric controller) and line tracking by wheel odometry,
    // run from the host's runner with the points typed at the prompts. Poses in mm and degrees.
    [Collection("Pilot")]
    public class TrackingTests : IDisposable
    {
        readonly PilotFixture _f;
        public TrackingTests(PilotFixture f) { _f = f; }

        /// <summary>
        /// Restores the defaults of a fresh PilotConfig that these tests change on the shared
        /// config.
        /// </summary>
        public void Dispose()
        {
            var d = new PilotConfig();
            _f.Conf.LineTrackDistance = d.LineTrackDistance;
            _f.Conf.DstTrackerMaxSpeed = d.DstTrackerMaxSpeed;
        }

        ClumsyCore.Interfaces.Location Settled() => _f.AtRest();

        [Fact]
        public void DstTrackerForwardArrivesAtTheTypedPointFacingAlongTheLine()
        {
            _f.ResetPose();
            // The answers go to the two prompts: start point, then end point, each as "x y" in mm.
            Assert.StartsWith("finished", _f.Run("test 测试终点跟踪动作-前进", 20000, "0 0", "400 200"));
            var p = Settled();
            Assert.InRange(p.x, 370, 430);  // within the controller's finish distance (20 mm) and the stop
            Assert.InRange(p.y, 170, 230);
            Assert.InRange(p.th, 26.6 - 3, 26.6 + 3);  // atan(300/600)
        }

        [Fact]
        public void DstTrackerBackwardDrivesTailFirstKeepingTheHeading()
        {
            _f.ResetPose();
            Assert.StartsWith("finished", _f.Run("test 测试终点跟踪动作-后退", 20000, "0 0", "-600 0"));
            var p = Settled();
            Assert.InRange(p.x, -630, -570);
            Assert.InRange(p.y, -30, 30);
            Assert.InRange(p.th, -2, 2);  // bias 180: it backs up, it does not turn round
        }

        [Fact]
        public void LineTrackingGoesForwardTheConfiguredDistanceByWheelOdometry()
        {
            _f.ResetPose();
            _f.Conf.LineTrackDistance = 300;
            // Mean of the two LF wheel positions. The drive is measured as its change, because the
            // odometer keeps counting across tests.
            float odo = (_f.Self.LFLActualPos + _f.Self.LFRActualPos) / 2;
            Assert.StartsWith("finished", _f.Run("test 测试前进基于轮里程"));
            var p = Settled();
            Assert.InRange(p.x, 300 - 60, 300 + 60);  // dead zone 50 mm, then the last command lapses
            Assert.InRange(p.y, -5, 5);
            // Wheel odometry must agree with the simulated travel within 5 mm.
            Assert.InRange((_f.Self.LFLActualPos + _f.Self.LFRActualPos) / 2 - odo, p.x - 5, p.x + 5);
        }

        [Fact]
        public void ReverseLineTrackingBacksTheConfiguredDistance()
        {
            _f.ResetPose();
            _f.Conf.LineTrackDistance = 300;
            Assert.StartsWith("finished", _f.Run("test 测试后退基于轮里程"));
            var p = Settled();
            Assert.InRange(p.x, -300 - 60, -300 + 60);
            Assert.InRange(p.y, -5, 5);
            Assert.InRange(p.th, -1, 1);
        }

        [Fact]
        public void LineTrackingInsideTheDeadZoneDoesNotMove()
        {
            _f.ResetPose();
            _f.Conf.LineTrackDistance = 30;  // LineTrackDeadZone is 50
            // Nothing should move, so a short timeout is enough.
            Assert.StartsWith("finished", _f.Run("test 测试前进基于轮里程", 2000));
            var p = Settled();
            Assert.InRange(p.x, -1, 1);
        }

        [Fact]
        public void LineTrackThenDstTrackerHandsOverAndArrives()
        {
            _f.ResetPose();
            _f.Conf.LineTrackDistance = 400;  // straight until 200 mm before, then the destination tracker
            Assert.StartsWith("finished", _f.Run("test 测试先直行再终点跟踪", 20000, "0 0", "600 0"));
            var p = Settled();
            Assert.InRange(p.x, 570, 630);
            Assert.InRange(p.y, -30, 30);
            Assert.InRange(p.th, -3, 3);
        }

        [Fact]
        public void Forward4mWaitsForTheWheelsForwardThenDrivesAlongTheHeadingAndRecords()
        {
            _f.ResetPose();
            _f.Conf.DstTrackerMaxSpeed = 0.1f;  // the command's CruiseSpeed (0.3 m/s) is the tracker's MaxSpeed, not this
            foreach (var w in _f.Host.Cart.Chassis.GetSteerWheels()) w.WriteAngle(30);
            // Steering is rate-limited, so give the wheels time to reach 30°.
            Thread.Sleep(400);
            Assert.StartsWith("finished", _f.Run("test SendMotion：连续前进4m", 2000));  // wheels not forward: refused
            // The refused command must not have moved the cart at all.
            Assert.InRange(Settled().x, -1, 1);

            Assert.StartsWith("finished", _f.Run("test 准备：四个舵轮与车头方向一致", 5000));
            var start = DateTime.Now;
            // Handle returns at once with "started", unlike Run, so the test can stop the command
            // while it drives.
            Assert.StartsWith("started", _f.Host.Handle("test SendMotion：连续前进4m"));
            Thread.Sleep(2000);
            _f.Host.Handle("stop");  // 4 m is too long for a test: the stop reaches the tracker's own task
            Assert.True(_f.Host.WaitTest(3000));
            var p = Settled();
            Assert.InRange(p.x, 300, 800);  // about 2 s at 0.3 m/s (at 0.1 m/s it would be under 200)
            Assert.InRange(p.y, -5, 5);
            Assert.InRange(p.th, -1, 1);
            // 300 ms later the cart must still be within 1 mm, proving the tracker's task really
            // ended.
            Thread.Sleep(300);
            Assert.InRange(_f.Host.Cart.GetLocation().x, p.x - 1, p.x + 1);  // stopped

            var file = new DirectoryInfo(Path.Combine("logs", "tracking")).GetFiles("LegacyGeometricController_LegacyStraight4m_*.csv")
                .Where(fi => fi.LastWriteTime >= start).OrderBy(fi => fi.LastWriteTime).Last();
            var lines = File.ReadAllLines(file.FullName);
            Assert.Contains("trajectory=LegacyStraight4m", lines[0]);
            var rows = lines.Skip(2).Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
            Assert.True(rows.Count > 10, "too few samples");
            // Column 1 is x. It must pass 100 mm but never exceed where the cart actually stopped.
            Assert.InRange(rows.Max(r => r[1]), 100, p.x + 1);  // the recorded x follows the cart
        }
    }
}
