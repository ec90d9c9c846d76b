/*
 * Runs the pilot inside the shared fixture host and checks it through its outside surfaces. Binary
 * fleet messages are posted to its HTTP port, and named tests are started by typing them.
 * Afterwards the test reads back the fleet table, cart pose, wheel odometry, steering angles and
 * driver flags. Every test shares the one host and its static state. Tests that depend on position
 * therefore call ResetPose first, and a test that changes a cart setting puts it back in a
 * finally.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using MultiWheelC;
using Xunit;

namespace Tests.Pilot
{
    // The pilot starts in the Clumsy host stand-in, its fleet service answers, the first commands work.
    [Collection("Pilot")]
    public class PilotHostTests
    {
        readonly PilotFixture _f;
        public PilotHostTests(PilotFixture f) { _f = f; }

        /// <summary>
        /// Blocks on each async call and folds the reply into "status body", so tests can compare
        /// against strings such as "200 ok" or "200 stale".
        /// </summary>
        string Post(string path, byte[] body)
        {
            using var hc = new HttpClient();
            var res = hc.PostAsync($"http://127.0.0.1:{_f.Host.Port}{path}", new ByteArrayContent(body)).Result;
            return $"{(int)res.StatusCode} {res.Content.ReadAsStringAsync().Result}";
        }

        [Fact]
        public void StandardInitServesTheFleetEndpointsAndRunsTheLoop()
        {
            var info = new VehicleSyncInfo { Ip = "127.0.0.1", Port = 9999, X = 12 };
            bool seen = false;
            for (int i = 0; i < 20 && !seen; i++)  // a member re-registers every tick; the idle master clears the fleet each tick
            {
                Assert.Equal("200 ok", Post("/multi-vehicle-register-bin", VehicleSyncBinaryCodec.EncodeRegister(2, info)));
                // The fleet is read under FleetLock, and the entry must carry the posted port and
                // X, not just exist.
                lock (_f.Self.FleetLock)
                    seen = _f.Self.MultiVehicleFleet.TryGetValue(2, out var got) && got.Port == 9999 && got.X == 12;
            }
            Assert.True(seen, "registered member never showed up in MultiVehicleFleet");

            var watch = Stopwatch.StartNew();  // the MultiVehicle loop is alive: as idle master it clears the fleet again
            while (true)
            {
                lock (_f.Self.FleetLock)
                    if (_f.Self.MultiVehicleFleet.Count == 0) break;
                Assert.True(watch.ElapsedMilliseconds < 2000, "MultiVehicle loop does not tick");
                Thread.Sleep(10);
            }

            bool stale = false;
            // Each round posts a fresh seq twice and expects the second post to be stale. If a
            // tick falls between the two posts, the second is accepted again, so the loop retries
            // with a new seq, up to 20 rounds.
            for (int seq = 1000; seq < 1040 && !stale; seq += 2)  // the idle loop also forgets the applied seq each tick
            {
                var n = VehicleSyncBinaryCodec.EncodeNotification(new VehicleSyncNotification { Seq = seq });
                Assert.Equal("200 ok", Post("/multi-vehicle-notify-bin", n));
                stale = Post("/multi-vehicle-notify-bin", n) == "200 stale";
            }
            Assert.True(stale, "a repeated notification was never answered stale");
            // A three-byte body that cannot be decoded as a register message gets a 500 status.
            Assert.StartsWith("500", Post("/multi-vehicle-register-bin", new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void ForwardTwoSecondsMovesTheCartAbout400mm()
        {
            _f.ResetPose();
            // ResetPose put the cart at the origin heading 0, so pose.x afterwards is the distance
            // driven, and the odometry delta can be compared with it directly in mm.
            float odo = _f.Self.RRRActualPos;
            Assert.StartsWith("finished", _f.Run("test 多舵轮-前进2秒"));
            var pose = _f.AtRest();
            Assert.InRange(pose.x, 250, 500);  // about 0.4 m; less when a loaded machine starves the drives
            Assert.InRange(pose.y, -10, 10);
            Assert.InRange(pose.th, -0.5, 0.5);
            Assert.InRange(_f.Self.RRRActualPos - odo - pose.x, -5, 5);  // wheel odometry follows
        }

        [Fact]
        public void AlignWheelsForwardTurnsEverySteerWheelToZero()
        {
            var wheels = _f.Host.Cart.Chassis.GetSteerWheels();
            foreach (var w in wheels) w.WriteAngle(40);
            var watch = Stopwatch.StartNew();     // steering follows at a finite rate
            while (!wheels.All(w => Math.Abs(w.ReadAngle() - 40) < 1) && watch.ElapsedMilliseconds < 3000) Thread.Sleep(20);
            // Checking that the wheels really reached 40° first means the alignment test below has
            // to turn them back.
            Assert.All(wheels, w => Assert.InRange(w.ReadAngle(), 39, 41));
            Assert.StartsWith("finished", _f.Run("test 准备：四个舵轮与车头方向一致"));
            Assert.All(wheels, w => Assert.InRange(w.ReadAngle(), -2, 2));
        }

        [Fact]
        public void DriversAreDisabledAndResetThroughTheCartIO()
        {
            // The disable test leaves the drives disabled and clears DisableFromC; running the
            // reset afterwards restores WheelAbleState, so later tests find the drives enabled.
            Assert.StartsWith("finished", _f.Run("test DriverDisableTest"));
            Assert.False(_f.Self.WheelAbleState);
            Assert.False(_f.Self.DisableFromC);
            Assert.StartsWith("finished", _f.Run("test 驱动器复位测试"));
            Assert.True(_f.Self.WheelAbleState);
            Assert.False(_f.Self.ResetFromC);
        }

        [Fact]
        public void DriverDisableTimesOutWhenTheCartDoesNotAnswer()
        {
            // The cart is set to ignore commands, so the disable request goes unanswered. The
            // elapsed-time bounds, 2.9 to 6 s, expect a timeout of about 3 s. The drives stay
            // enabled, and the finally turns answering back on for the other tests on this host.
            _f.Host.Cart.Answering = false;
            try
            {
                var watch = Stopwatch.StartNew();
                Assert.StartsWith("finished", _f.Run("test 驱动器下使能测试"));
                Assert.InRange(watch.ElapsedMilliseconds, 2900, 6000);
                Assert.True(_f.Self.WheelAbleState);
                Assert.False(_f.Self.DisableFromC);
            }
            finally { _f.Host.Cart.Answering = true; }
        }
    }
}
