/*
 * Runs in-place rotation commands through the fixture's host and checks the end pose, the headings
 * passed on the way, and the CSV the recorder writes under logs/tracking. RunWatched samples the
 * heading every 20 ms while a command runs. Tests change the shared config first, then call
 * ResetPose and optionally SetPose, and only then run the command. Dispose puts back the defaults
 * of every config field these tests change, so later tests in the collection do not inherit them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MultiWheelC;
using Xunit;

namespace Tests.Pilot
{
    // In-place rotation commands, run from the host's runner; headings in degrees.
    [Collection("Pilot")]
    public class RotateTests : IDisposable
    {
        readonly PilotFixture _f;
        public RotateTests(PilotFixture f) { _f = f; }

        public void Dispose()
        {
            // A fresh PilotConfig supplies the default values.
            var d = new PilotConfig();
            _f.Conf.InPlaceRotateTargetWorldDeg = d.InPlaceRotateTargetWorldDeg;
            _f.Conf.TireFollowingThkp = d.TireFollowingThkp;
            _f.Conf.TireFollowingThki = d.TireFollowingThki;
            _f.Conf.TireFollowingThDeadZone = d.TireFollowingThDeadZone;
            _f.Conf.TireFollowingThSpeedAccPerSec = d.TireFollowingThSpeedAccPerSec;
            _f.Conf.TireFollowingThThresh = d.TireFollowingThThresh;
        }

        /// <summary>Runs the line and returns the headings the cart passed through, with its end pose.</summary>
        (List<double> seen, ClumsyCore.Interfaces.Location end) RunWatched(string line, params string[] answers)
        {
            var seen = new List<double>();
            // The timer fires on pool threads from the start until the run returns, so the list is
            // locked; disposing the timer ends the sampling.
            using (new Timer(_ => { lock (seen) seen.Add(_f.Host.Cart.GetLocation().th); }, null, 0, 20))
                Assert.StartsWith("finished", _f.Run(line, 20000, answers));
            // The 500 ms wait lets the cart settle before the end pose is read.
            Thread.Sleep(500);
            lock (seen) return (seen.ToList(), _f.Host.Cart.GetLocation());
        }

        [Fact]
        public void Rotate90TurnsInPlaceWithinTheSpeedLimitAndSavesWhatItRecorded()
        {
            _f.ResetPose();
            var start = DateTime.Now;
            var (_, p) = RunWatched("test SendXYThSpeed：原地自转90°");
            Assert.InRange(p.th, 90 - 1.5, 90 + 1.5);  // InPlaceRotateArriveDeg 1
            Assert.InRange(p.x, -5, 5);
            Assert.InRange(p.y, -5, 5);

            // Only files written since this test started count, and the newest one wins; Last
            // throws if none was written.
            var file = new DirectoryInfo(Path.Combine("logs", "tracking")).GetFiles("InPlaceRotatePID_Rotate90_*.csv")
                .Where(fi => fi.LastWriteTime >= start).OrderBy(fi => fi.LastWriteTime).Last();
            var lines = File.ReadAllLines(file.FullName);
            Assert.Contains("trajectory=Rotate90", lines[0]);
            // The first two lines are skipped, and every later field is parsed with the invariant
            // culture.
            var rows = lines.Skip(2).Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
            // 20°/s × π/180 ≈ 0.349 rad/s; the largest value in column 7 must fall between 95% of
            // that and the limit plus 0.001.
            double limit = 20 * Math.PI / 180;  // MaxAngularSpeedDegreesPerSecond, as the PID's output limit, in rad/s
            Assert.InRange(rows.Max(r => r[7]), 0.95 * limit, limit + 1e-3);  // each commanded speed reached the recorder
            Assert.InRange(rows.Last()[3], p.th - 1, p.th + 1);
            // The last recorded command must be exactly zero speed.
            Assert.Equal(0, rows.Last()[7]);
        }

        // The defaults (0.1 deg/s at most) are below the wheels' speed deadband: the operator's config sets deg/s values.
        void DegreesPerSecondPid()
        {
            _f.Conf.TireFollowingThkp = 1.5f;
            _f.Conf.TireFollowingThki = 0;
            _f.Conf.TireFollowingThDeadZone = 1;
            _f.Conf.TireFollowingThSpeedAccPerSec = 30;
            _f.Conf.TireFollowingThThresh = 20;
        }

        [Fact]
        public void RotateToAngleTurnsToTheTypedHeadingTheShortWayAcross180()
        {
            DegreesPerSecondPid();
            _f.ResetPose();
            _f.Host.Cart.SetPose(0, 0, 170);
            // "-170" is typed at the prompt. From 170° the short way is +20° across ±180°, so
            // every sample stays at or beyond ±168°.
            var (seen, p) = RunWatched("test 底盘旋转测试", "-170");
            Assert.InRange(p.th, -171.5, -168.5);
            Assert.All(seen, th => Assert.True(Math.Abs(th) >= 168, $"passed through {th}"));  // +20 over 180, not -340
        }

        [Fact]
        public void RotateToAngleStopsTurningWhenTheOperatorStopsIt()
        {
            DegreesPerSecondPid();
            _f.ResetPose();
            // The counter is taken before the command starts, so the wait below sees a new prompt
            // and not an earlier one.
            int asked = ClumsyCore.UI.Asked;
            Assert.StartsWith("started", _f.Host.Handle("test 底盘旋转测试"));
            Assert.True(SpinWait.SpinUntil(() => ClumsyCore.UI.Asked > asked && ClumsyCore.UI.Prompt != null, 5000));
            _f.Host.Handle("90");
            Assert.True(SpinWait.SpinUntil(() => _f.Host.Cart.GetLocation().th > 10, 10000));
            // Stopping after 10° but well before 90° means the resting heading must lie between
            // 10° and 40°.
            _f.Host.Handle("stop");
            Assert.True(_f.Host.WaitTest(2000));
            Assert.InRange(_f.AtRest().th, 10, 40);
        }

        [Fact]
        public void MultiRotateTurnsToTheConfiguredWorldHeadingTheShortWayAcross180()
        {
            _f.Conf.InPlaceRotateTargetWorldDeg = 160;
            _f.ResetPose();
            _f.Host.Cart.SetPose(0, 0, -150);
            var (seen, p) = RunWatched("test 多舵轮-原地旋转到目标角度");
            Assert.InRange(p.th, 160 - 1.5, 160 + 1.5);  // InPlaceRotateArriveDeg 1
            // From -150° to 160°, the short way is -50° through ±180°, so |th| never drops below
            // 150°; 148 leaves margin.
            Assert.All(seen, th => Assert.True(Math.Abs(th) >= 148, $"passed through {th}"));  // -50 over 180
        }

        [Fact]
        public void InPlaceRotateRefusesInvalidParametersWithoutMoving()
        {
            _f.ResetPose();
            var console = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try
            {
                // A NaN angle and a zero speed limit should each print the refusal once, which
                // gives the count of 2. The finally block restores the console even if Test
                // throws.
                new TestRotate90 { RelativeAngleDegrees = float.NaN }.Test();
                new TestRotate180 { MaxAngularSpeedDegreesPerSecond = 0 }.Test();
            }
            finally { Console.SetOut(console); }
            Assert.Equal(2, text.ToString().Split('\n').Count(l => l.Contains("原地旋转测试参数无效。")));
            Thread.Sleep(300);
            var p = _f.Host.Cart.GetLocation();
            // After 300 ms the pose must still be exactly zero.
            Assert.Equal(0, p.th);
            Assert.Equal(0, p.x);
        }
    }
}
