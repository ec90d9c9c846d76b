using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CommonUsage.Mathematics;
using MultiWheelC;
using Xunit;

namespace Tests.Pilot
{
    // Two cars as a fleet. The fixture's host is the master (car 1, "/"); the member (car 2) is a second
    // Clumsy host process with its own config and port. Layout TestCarSyncDistance = 2400: car 1 at (1200, 0, 0),
    // car 2 at (-1200, 0, 180), the fleet centre at the origin.
    [Collection("Pilot")]
    public class FleetTests : IDisposable
    {
        /// <summary>
        /// Distance between the two cars; each stands D/2 = 1200 mm from the fleet centre.
        /// </summary>
        const float D = 2400;
        readonly PilotFixture _f;
        Member _member;
        readonly float _radius;

        public FleetTests(PilotFixture f)
        {
            _f = f;
            // Conf is the static pilot config, so Dispose puts every value set here back.
            f.Conf.TestCarSyncDistance = D;
            f.Conf.FleetCrabStartSyncTimeoutSec = 8;
            f.Conf.FleetRotateTargetDeltaDeg = 30;
            // A 30 deg target at 20 deg/s is about 1.5 s of turning.
            f.Conf.FleetRotateOmega = 20;
            f.Conf.FleetCrabLengthMm = 400;
            f.Conf.FleetCrabStartAccel = 0.2f;
            f.Conf.FleetCrabSlowDistance = 100;
            f.Conf.FleetCurveSlowDistance = 100;
            f.ResetPose();
            f.Host.Cart.SetPose(D / 2, 0, 0);
            // Saved so Dispose can restore it.
            _radius = f.Host.Cart.Chassis.ControlPointRadius;
        }

        public void Dispose()
        {
            _member?.Dispose();
            _f.Host.Cart.Chassis.SetOriginBias(0, 0, 0);  // the fleet loop leaves the master's chassis in the layout
            // A fresh PilotConfig holds the defaults.
            var d = new PilotConfig();  // the shared config back as the other pilot tests find it
            _f.Conf.TestCarSyncDistance = d.TestCarSyncDistance;
            _f.Conf.FleetCrabStartSyncTimeoutSec = d.FleetCrabStartSyncTimeoutSec;
            _f.Conf.FleetRotateTargetDeltaDeg = d.FleetRotateTargetDeltaDeg;
            _f.Conf.FleetRotateOmega = d.FleetRotateOmega;
            _f.Conf.FleetCrabLengthMm = d.FleetCrabLengthMm;
            _f.Conf.FleetCrabStartAccel = d.FleetCrabStartAccel;
            _f.Conf.FleetCrabSlowDistance = d.FleetCrabSlowDistance;
            _f.Conf.FleetCurveSlowDistance = d.FleetCurveSlowDistance;
            _f.Conf.MultiVehicleSyncUseDetour = d.MultiVehicleSyncUseDetour;
            _f.Host.Cart.Chassis.ControlPointRadius = _radius;
        }

        /// <summary>The second car: a Clumsy host process, driven over its stdin.</summary>
        sealed class Member : IDisposable
        {
            /// <summary>
            /// The member's host port, also written as its MultiVehicleSelfEndpoint.
            /// </summary>
            public readonly int Port = PilotFixture.FreePort();
            readonly Process _p;
            readonly List<string> _lines = new List<string>();

            public Member(int masterPort, float startY = 0, string conf = "")
            {
                string dir = Directory.CreateTempSubdirectory("fleet-member").FullName;
                // conf is pasted inside the JSON object after the endpoints, so a non-empty one
                // must begin with a comma.
                File.WriteAllText(Path.Combine(dir, "pilot.json"),
                    $"{{ \"MultiVehicleMasterEndpoint\": \"127.0.0.1:{masterPort}\", \"MultiVehicleSelfEndpoint\": \"127.0.0.1:{Port}\"{conf} }}");
                var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
                foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "ClumsyHost.dll"), "--config", "pilot.json",
                             "--port", Port.ToString(), "--car", "2", "--pose", $"{-D / 2},{startY},180" })
                    psi.ArgumentList.Add(a);
                _p = Process.Start(psi);
                _p.OutputDataReceived += (_, e) =>
                {
                    // Only the start line and pose answers are kept, so Next scans a short list.
                    if (e.Data != null && (e.Data.StartsWith("pose ") || e.Data.StartsWith("pilot started"))) lock (_lines) _lines.Add(e.Data);
                };
                _p.BeginOutputReadLine();
                // Blocks until the member has started, so the master's test never begins without
                // it.
                Next(0, "pilot started");
            }

            string Next(int from, string prefix)
            {
                var watch = Stopwatch.StartNew();
                while (true)
                {
                    // Lines before index from are skipped, so an earlier pose answer is never
                    // taken for this one.
                    lock (_lines)
                        if (_lines.Skip(from).FirstOrDefault(l => l.StartsWith(prefix)) is string line) return line;
                    // Fails after 15 s, or at once if the member process has exited.
                    Assert.True(watch.ElapsedMilliseconds < 15000 && !_p.HasExited, $"member host did not answer '{prefix}'");
                    Thread.Sleep(20);
                }
            }

            /// <summary>The member's simulated pose: x, y (mm), th (deg).</summary>
            public double[] Pose()
            {
                int n;
                // The count is taken before the request is written, so the answer cannot land
                // before n and be skipped.
                lock (_lines) n = _lines.Count;
                _p.StandardInput.WriteLine("pose");
                // Splits each "key=value" after the "pose" word. Invariant culture keeps the
                // decimal point independent of the machine's locale.
                return Next(n, "pose ").Split(' ').Skip(1).Select(kv => double.Parse(kv.Split('=')[1], CultureInfo.InvariantCulture)).ToArray();
            }

            /// <summary>The pose once the member has come to rest: it stops a while after the master's notifications end.</summary>
            public double[] StillPose()
            {
                var s = Pose();
                for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 3000;)
                {
                    Thread.Sleep(100);
                    var t = Pose();
                    // Still means under 1 mm (|dx| + |dy|) and under 0.1 deg of change in 100 ms.
                    bool still = Math.Abs(t[0] - s[0]) + Math.Abs(t[1] - s[1]) < 1 && Math.Abs(CommonMath.ThDiff(t[2], s[2])) < 0.1;
                    s = t;
                    if (still) break;
                }
                // After 3 s the last pose is returned even if the car is still moving; the
                // caller's asserts judge it.
                return s;
            }

            public void Dispose()
            {
                try { _p.Kill(); } catch (InvalidOperationException) { }
                _p.Dispose();
            }
        }

        /// <summary>Both cars keep the fleet layout: D apart, opposite headings, car 1 ahead along its heading, within
        /// 150 mm and 8 deg. The member drives open-loop on the master's notifications, which reach it every sync interval
        /// (50 ms) and later on a loaded machine (its own process, just started): at 20 deg/s a few intervals late is a few
        /// degrees and, 2.4 m apart, tens of mm. Cars that separate by metres or do not turn together still fail.
        /// Returns the fleet centre and heading.</summary>
        double[] AssertLayout()
        {
            // Lets the master's last notifications reach the member before it is polled.
            Thread.Sleep(600);
            var s = _member.StillPose();
            var m = _f.Host.Cart.GetLocation();
            double dx = m.x - s[0], dy = m.y - s[1];
            Assert.InRange(Math.Sqrt(dx * dx + dy * dy), D - 150, D + 150);
            // The member faces opposite the master.
            Assert.InRange(CommonMath.ThDiff(s[2], m.th + 180), -8, 8);
            // The bearing from member to master equals the master's heading: car 1 is ahead.
            Assert.InRange(CommonMath.ThDiff(Math.Atan2(dy, dx) * 180 / Math.PI, m.th), -8, 8);
            // The centre is the midpoint of the two cars; the fleet heading is the master's.
            return new[] { (m.x + s[0]) / 2, (m.y + s[1]) / 2, m.th };
        }

        [Fact]
        public void MemberRegistersAndTheFleetRotatesInPlace()
        {
            _member = new Member(_f.Host.Port);
            Assert.StartsWith("started", _f.Host.Handle("test 车队联动-原地旋转"));
            var watch = Stopwatch.StartNew();
            while (true)  // the active master holds itself and the registered member
            {
                // MultiVehicleFleet is read under the same FleetLock the pilot holds.
                lock (_f.Self.FleetLock)
                    if (_f.Self.MultiVehicleFleet.TryGetValue(2, out var car2) && car2.Port == _member.Port && _f.Self.MultiVehicleFleet.ContainsKey(1)) break;
                Assert.True(watch.ElapsedMilliseconds < 3000, "member never showed up in the master's MultiVehicleFleet");
                Thread.Sleep(10);
            }
            Assert.True(_f.Host.WaitTest(20000));
            Assert.StartsWith("finished", _f.Host.LastResult);
            var c = AssertLayout();
            // The 30 deg rotate target, with a little slack either side.
            Assert.InRange(c[2], 26, 32);
            // Rotating in place keeps the centre within 50 mm of the origin.
            Assert.InRange(Math.Sqrt(c[0] * c[0] + c[1] * c[1]), 0, 50);
        }

        [Fact]
        public void TheFleetCrabsAlongItsPath()
        {
            _member = new Member(_f.Host.Port);
            Assert.StartsWith("finished", _f.Run("test 车队联动-自动蟹行"));
            var c = AssertLayout();  // 400 mm at 45 deg to the heading, the heading kept
            // 400 mm at 45 deg gives 400 × cos 45° ≈ 283 mm on each axis.
            Assert.InRange(c[0], 283 - 40, 283 + 40);
            Assert.InRange(c[1], 283 - 40, 283 + 40);
            Assert.InRange(c[2], -2, 2);
        }

        [Fact]
        public void WithDetourTheMemberCorrectsItsPlaceWhileCrabbing()
        {
            _f.Conf.MultiVehicleSyncUseDetour = true;
            try
            {
                _f.Conf.FleetCrabLengthMm = 1000;
                // startY = 150 puts the member 150 mm off its place in y. Its own config turns the
                // detour on too.
                _member = new Member(_f.Host.Port, 150, ", \"MultiVehicleSyncUseDetour\": true");  // 150 mm off its place
                Assert.StartsWith("finished", _f.Run("test 车队联动-自动蟹行"));
                Thread.Sleep(600);
                Assert.InRange(_f.Host.Cart.GetLocation().y - _member.StillPose()[1], -60, 60);  // 150 mm at the start
            }
            finally { _f.Conf.MultiVehicleSyncUseDetour = false; }
        }

        [Fact]
        public void TheFleetWalksTheCurveThroughTheTypedPoints()
        {
            _member = new Member(_f.Host.Port);
            Assert.StartsWith("finished", _f.Run("test 车队联动-曲线行走", 20000, "0 0", "500 0", "900 100", "1200 400"));
            // Near the last point: the master's controller tracks its dead-reckoned ideal centre, not the cars' poses, so the
            // fleet ends short of the point by what the steering and the member's lag cost (60-170 mm seen). One that did not
            // walk the curve would be 1265 mm off.
            var c = AssertLayout();
            Assert.InRange(Math.Sqrt((c[0] - 1200) * (c[0] - 1200) + (c[1] - 400) * (c[1] - 400)), 0, 250);
            Assert.InRange(c[2], 30, 47);  // turned with the curve's tangent (0 -> 45)
        }

        [Fact]
        public void MasterRefusesToStartWithoutItsMember()
        {
            _f.Conf.FleetCrabStartSyncTimeoutSec = 1;
            var watch = Stopwatch.StartNew();
            // Giving up on a missing member still ends the test as finished.
            Assert.StartsWith("finished", _f.Run("test 车队联动-自动蟹行"));
            // At least the 1 s sync timeout.
            Assert.InRange(watch.ElapsedMilliseconds, 900, 4000);
            Thread.Sleep(300);
            var m = _f.Host.Cart.GetLocation();
            // Still at (1200, 0) within 2 mm: the master never drove.
            Assert.InRange(Math.Abs(m.x - D / 2) + Math.Abs(m.y), 0, 2);
        }

        [Fact]
        public void MasterStopsTheFleetWhenTheMemberGoesSilent()
        {
            // Long enough that the crab is still under way when the member is killed.
            _f.Conf.FleetCrabLengthMm = 3000;
            _member = new Member(_f.Host.Port);
            Assert.StartsWith("started", _f.Host.Handle("test 车队联动-自动蟹行"));
            try
            {
                var watch = Stopwatch.StartNew();
                // Waits until the fleet is clearly moving (100 mm along y) before silencing the
                // member.
                while (_f.Host.Cart.GetLocation().y < 100)
                {
                    Assert.True(watch.ElapsedMilliseconds < 10000, "the fleet never moved");
                    Thread.Sleep(20);
                }
                _member.Dispose();  // silent from now on
                watch.Restart();  // member TTL 500 ms, then the ramp stop: about 1 s, later on a loaded machine
                for (var a = _f.Host.Cart.GetLocation(); ;)
                {
                    Thread.Sleep(300);
                    var b = _f.Host.Cart.GetLocation();
                    // Under 2 mm in 300 ms counts as stopped.
                    if (Math.Abs(b.x - a.x) + Math.Abs(b.y - a.y) <= 2) break;
                    Assert.True(watch.ElapsedMilliseconds < 5000, "the master drove on without its member");  // 1 m at its speed
                    a = b;
                }
                // The silent member has been dropped from the fleet.
                lock (_f.Self.FleetLock) Assert.False(_f.Self.MultiVehicleFleet.ContainsKey(2));
                Assert.NotNull(_f.Host.RunningName);  // the command itself still runs: the fleet loop held it
            }
            finally
            {
                // Already disposed; nulled so the class's Dispose does not dispose it again.
                _member = null;
                _f.Host.Handle("stop");
                Assert.True(_f.Host.WaitTest(5000));
            }
        }

        // The dispatcher's fleet walks through the host's `agv` path: the master locks dst, frees src.
        [Fact]
        public void AgvFleetCrabWalkCrabsTheFleetToDst()
        {
            _member = new Member(_f.Host.Port);
            // The master holds src 81 before the walk.
            _f.Run("agv TryLock 81");
            Assert.Equal("done AGV.FleetCrabWalk", _f.Run("agv FleetCrabWalk 0 0 81 300 300 82 0.2"));
            var c = AssertLayout();
            // dst at (300, 300).
            Assert.InRange(c[0], 300 - 40, 300 + 40);
            Assert.InRange(c[1], 300 - 40, 300 + 40);
            Assert.InRange(c[2], -2, 2);
            Assert.Equal("AGV.TryLock -> True", _f.Run("agv TryLock 82"));
            // A fresh AGV can take 81, so the master freed src.
            Assert.True(new MultiWheelC.AGV().TryLock(81));
            // Releases dst so later tests find it free.
            _f.Run("agv Leave 82");
        }

        [Fact]
        public void AgvFleetCurveWalkFollowsTheBezierToDst()
        {
            _member = new Member(_f.Host.Port);
            Assert.Equal("done AGV.FleetCurveWalk", _f.Run("agv FleetCurveWalk 0 0 -1 1200 400 -1 0.2 2 3 500 0 900 100 1100 250"));
            var c = AssertLayout();  // short of dst by what the open-loop ideal centre costs, as in the curve walk test
            Assert.InRange(Math.Sqrt((c[0] - 1200) * (c[0] - 1200) + (c[1] - 400) * (c[1] - 400)), 0, 250);
        }
    }
}
