/*
 * Drives the host's AGV through PilotFixture.Run with "agv" commands and checks the pilot's
 * fields, the simulated cart's pose and arms, and point locks. The fixture is shared across the
 * Pilot collection. Tests that change config, scene, size or pose therefore reset the pose first
 * or restore the changes in finally blocks. Moving commands are checked by tolerances around the
 * target. Locking tests make a second AGV to hold or probe a point and release the points they
 * take.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ClumsySim;
using MDCSToolBox.Clumsy.AgvInterfaces;
using MultiWheelC;
using Xunit;

namespace Tests.Pilot
{
    // The dispatcher's calls on the car's AGV, typed as `agv METHOD ARGS...` in the host.
    [Collection("Pilot")]
    public class AgvTests
    {
        readonly PilotFixture _f;
        public AgvTests(PilotFixture f) { _f = f; }

        /// <summary>
        /// The reply text is what the tests match: "done AGV.&lt;Method&gt;" for a completed call,
        /// "AGV.TryLock -&gt; True/False" for a returned value, an error text otherwise.
        /// </summary>
        string Agv(string call) => _f.Run("agv " + call);

        [Fact]
        public void WrongMethodOrArgumentsAreErrors()
        {
            Assert.StartsWith("no AGV method", Agv("Nope"));
            // A wrong argument count is reported with how many were given, both for none and for
            // too many.
            Assert.Contains("0 given", Agv("Sleep"));
            Assert.Contains("3 given", Agv("SwitchLidarArea 1 2 3"));
            // A count that matches but does not parse gives an error prefixed with the method
            // name.
            Assert.StartsWith("AGV.Sleep:", Agv("Sleep abc"));
        }

        [Fact]
        public void SleepWaits()
        {
            var watch = Stopwatch.StartNew();
            Assert.Equal("done AGV.Sleep", Agv("Sleep 0.2"));
            // 0.2 s means at least 200 ms; the upper bound only catches a hang.
            Assert.InRange(watch.ElapsedMilliseconds, 200, 5000);
        }

        [Fact]
        public void SettingsLandInThePilotFields()
        {
            Assert.Equal("done AGV.ControlChargePort", Agv("ControlChargePort true"));
            Assert.True(_f.Self.OpenChargeByClumsy);
            Agv("SwitchLidarArea 3");
            Assert.Equal(3, _f.Self.AreaChoose);
            Agv("SwitchIoArea 2");
            Agv("SwitchIoArea -1");  // -1 keeps the area
            Assert.Equal(2, _f.Self.IOObstacleArea);
            Agv("ChangeAvoidanceDistance 800 400.5");
            Assert.Equal(800, _f.Self.StopDistance);
            Assert.Equal(400.5f, _f.Self.SlowDistance);
            // Car size is kept and written back because these fields outlive this test on the
            // shared fixture.
            var size = (_f.Self.CarLength, _f.Self.CarWidth);
            try
            {
                Agv("ChangeAvoidanceParam 1500 900");
                Assert.Equal(1500, _f.Self.CarLength);
                Assert.Equal(900, _f.Self.CarWidth);
            }
            finally { (_f.Self.CarLength, _f.Self.CarWidth) = size; }
        }

        [Fact]
        public void RotateToTargetTurnsTheCart()
        {
            _f.ResetPose();
            var c = _f.Conf;
            // Gains and limits are set for this run, proportional only since the integral gain is
            // 0, and put back in finally. The heading must end within the dead zone plus 1° of
            // 15°.
            var keep = (c.TireFollowingThkp, c.TireFollowingThki, c.TireFollowingThThresh, c.TireFollowingThSpeedAccPerSec);
            (c.TireFollowingThkp, c.TireFollowingThki, c.TireFollowingThThresh, c.TireFollowingThSpeedAccPerSec) = (2f, 0f, 30f, 60f);
            try
            {
                Assert.Equal("done AGV.RotateToTarget", Agv("RotateToTarget 15"));
                Assert.InRange(_f.Host.Cart.GetLocation().th, 15 - c.TireFollowingThDeadZone - 1, 15 + c.TireFollowingThDeadZone + 1);
            }
            finally { (c.TireFollowingThkp, c.TireFollowingThki, c.TireFollowingThThresh, c.TireFollowingThSpeedAccPerSec) = keep; }
        }

        [Fact]
        public void DriversAreDisabledAndEnabled()
        {
            Assert.Equal("done AGV.DriverDisable", Agv("DriverDisable"));
            Assert.False(_f.Self.WheelAbleState);
            Assert.Equal("done AGV.DriverAble", Agv("DriverAble"));
            Assert.True(_f.Self.WheelAbleState);
        }

        [Fact]
        public void ClampsCloseAndOpen()
        {
            var cart = _f.Host.Cart;
            Assert.Equal("done AGV.ClamptoTarget", Agv("ClamptoTarget true"));
            // Closing brings the left arm within 5 below its upper limit; opening brings the right
            // arm within 5 above its lower limit, with its speed back at 0.
            Assert.InRange(_f.Self.ActualPosLeftArm, cart.LeftArmUpperPos - 5, cart.LeftArmUpperPos);
            Agv("ClamptoTarget false");
            Assert.InRange(_f.Self.ActualPosRightArm, cart.RightArmLowerPos, cart.RightArmLowerPos + 5);
            Assert.Equal(0, _f.Self.SpeedRightArm);
        }

        [Fact]
        public void SetLocationRelocalisesThroughDetour()
        {
            _f.ResetPose();
            try
            {
                Assert.Equal("done AGV.SetLocation", Agv("SetLocation 1000 -500 90"));
                var watch = Stopwatch.StartNew();
                // The pose reaches the cart through Detour after SetLocation has answered, so the
                // test polls for up to 3 s.
                while (_f.Host.Cart.GetLocation().x != 1000)
                {
                    Assert.True(watch.ElapsedMilliseconds < 3000, "Detour never got the pose");
                    Thread.Sleep(20);
                }
                var l = _f.Host.Cart.GetLocation();
                Assert.Equal((1000.0, -500.0, 90.0), (l.x, l.y, l.th));
            }
            finally { Thread.Sleep(1200); _f.ResetPose(); }  // the queued loop asks again until localised
        }

        [Fact]
        public void LineTrackingWaitsForItsPointThenDrives()
        {
            _f.ResetPose();
            _f.Run("agv Sleep 0");  // the host's AGV exists
            var other = new AGV();
            // A second AGV holds point 42, so the call below has to wait for it.
            Assert.True(other.TryLock(42));
            var call = Task.Run(() => Agv("LineTracking 41 0 0 42 -200 0"));  // backward, as when leaving a car
            Thread.Sleep(300);
            // After 300 ms the call is still blocked and the cart has not left x = 0.
            Assert.False(call.IsCompleted);
            Assert.Equal(0, _f.Host.Cart.GetLocation().x, 1);
            other.Leave(42);
            Assert.True(call.Wait(10000));
            Assert.Equal("done AGV.LineTracking", call.Result);
            // -200 ± 30 mm: the backward move given in the call.
            Assert.InRange(_f.Host.Cart.GetLocation().x, -230, -170);
            // The host's AGV now holds 42, so the test frees it for later tests.
            Assert.False(other.TryLock(42));
            _f.Host.Agv.Leave(42);
        }

        /// <summary>Runs the call with the lidars seeing these tire posts (world mm) and the config fields set; restores both.</summary>
        string WithTires(string call, (float x, float y)[] legs, params (string name, float value)[] conf)
        {
            var scene = new SimScene();
            // The front lidar sits 750 mm ahead facing forward with a 270° view; two rear lidars
            // sit 300 mm to each side facing back with a full view.
            foreach (var (name, x, y, th, fov) in new[] { ("frontlidar", 750, 0, 0, 270), ("leftlidar", -750, 300, 180, 360), ("rightlidar", -750, -300, 180, 360) })
                scene.lidars.Add(new SimScene.Lidar { name = name, x = x, y = y, th = th, fov = fov });
            foreach (var (x, y) in legs) scene.legs.Add(new SimScene.Leg { x = x, y = y, r = 80 });
            // Config fields are looked up by name on PilotConfig, so any numeric setting can be
            // overridden. The old values are kept in the same order and written back.
            var fields = Array.ConvertAll(conf, c => typeof(PilotConfig).GetField(c.name));
            var keep = Array.ConvertAll(fields, f => f.GetValue(_f.Conf));
            for (int i = 0; i < conf.Length; i++) fields[i].SetValue(_f.Conf, conf[i].value);
            _f.Host.Cart.Scene = scene;
            try { return Agv(call); }
            finally
            {
                for (int i = 0; i < conf.Length; i++) fields[i].SetValue(_f.Conf, keep[i]);
                // The scene is reset to an empty one rather than to the scene that was there
                // before.
                _f.Host.Cart.Scene = new SimScene();
            }
        }

        [Fact]
        public void TireFollowingDrivesUnderTheVehicleAndLeavesItsSrc()
        {
            _f.ResetPose();
            _f.Run("agv TryLock 51");  // the dispatcher's car holds its src
            Assert.Equal("done AGV.TireFollowing", WithTires("TireFollowing 1 true 51 52",
                new[] { (1300f, 400f), (1300f, -400f), (4000f, 400f), (4000f, -400f) },
                ("TireFilterWidth", 1200), ("TireFollowingMaxSpeed", 0.6f), ("TireFollowingStage1GuessX", 1300)));
            Thread.Sleep(500);
            var p = _f.Host.Cart.GetLocation();
            Assert.InRange(p.x, 1553 - 80, 1553 + 80);  // tire line + the front lidar's path transformation
            Assert.InRange(p.y, 13 - 40, 13 + 40);
            var other = new AGV();
            // After the call the host holds 52 and has freed 51, so another AGV is refused 52 but
            // gets 51.
            Assert.False(other.TryLock(52));
            Assert.True(other.TryLock(51));
            other.Leave(51);
            _f.Host.Agv.Leave(52);
        }

        [Fact]
        public void LeaveCarBacksOutAndDrivesToItsDst()
        {
            _f.ResetPose();
            // Tires at x = -600 and 2100 put the cart between the axles; it has to back out and
            // end at -1900 on y = 0 with a heading near 0.
            Assert.Equal("done AGV.LeaveCar", WithTires("LeaveCar 61 -1600 0 62 -1900 0",
                new[] { (-600f, 400f), (-600f, -400f), (2100f, 400f), (2100f, -400f) },  // the cart stands under the vehicle
                ("TireFilterWidth", 1200), ("TireFollowingStage2GuessX", 600),
                ("TireFollowingLeaveCarBackLidarPathTransformationX", 1000), ("TireFollowingLeaveCarWalkBlindSwitchingDistance", 600)));
            Thread.Sleep(500);
            var p = _f.Host.Cart.GetLocation();
            Assert.InRange(p.x, -1900 - 60, -1900 + 60);
            Assert.InRange(p.y, -40, 40);
            Assert.InRange(p.th, -5, 5);
            Assert.False(new AGV().TryLock(62));
            _f.Host.Agv.Leave(62);
        }

        [Fact]
        public void APointIsHeldByOneCarUntilLeft()
        {
            var a = new AGV();
            var b = new AGV();
            Assert.True(a.TryLock(7));
            Assert.True(a.TryLock(7));   // the holder may ask again
            Assert.False(b.TryLock(7));
            b.Leave(7);                  // only the holder frees it
            Assert.False(b.TryLock(7));
            a.Leave(7);
            Assert.True(b.TryLock(7));
            // The host's AGV is refused while b holds 7, and the result comes back as text.
            Assert.Equal("AGV.TryLock -> False", Agv("TryLock 7"));
            b.Leave(7);
            Assert.Equal("AGV.TryLock -> True", Agv("TryLock 7"));
            // Frees the host's hold so that a can lock 7 again.
            Agv("Leave 7");
            Assert.True(a.TryLock(7));
            a.Leave(7);
        }
    }
}
