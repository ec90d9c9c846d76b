using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsySim;
using MultiWheelC;
using Xunit;

namespace Tests.Pilot
{
    // Tire / two-leg detection on the simulated lidars, following tires under a vehicle and leaving it, run
    // from the host's runner on a scene each test writes. Poses in mm and degrees; tires are posts of radius 80 mm,
    // found to within 50 mm (a leg is the middle of the span the lidar sees of it).
    [Collection("Pilot")]
    public class LidarTests : IDisposable
    {
        readonly PilotFixture _f;
        /// <summary>
        /// A directory of its own per test instance, deleted in Dispose.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "lidar-tests-" + Guid.NewGuid().ToString("N"));

        public LidarTests(PilotFixture f)
        {
            _f = f;
            Directory.CreateDirectory(_dir);
            // A 1200 mm box reaches ±600 mm around its centre.
            _f.Conf.TireFilterWidth = _f.Conf.TwoLegFilterWidth = 1200;  // the default 600 mm box cannot hold legs 800 mm apart
            _f.Conf.TireFollowingMaxSpeed = 0.6f;
        }

        public void Dispose()
        {
            var d = new PilotConfig();
            foreach (var name in new[] { "TireFilterWidth", "TwoLegFilterWidth", "TireFollowingMaxSpeed", "TireFollowingStage1GuessX", "TireFollowingStage2GuessX",
                         "TireFollowingWalkBlindSwitchingDistance", "TireFollowingLeaveCarWalkBlindSwitchingDistance", "TireFollowingLeaveCarBackLidarPathTransformationX" })
                typeof(PilotConfig).GetField(name).SetValue(_f.Conf, typeof(PilotConfig).GetField(name).GetValue(d));
            // An empty scene, so later tests see no legs.
            _f.Host.Cart.Scene = new SimScene();
            Directory.Delete(_dir, true);
        }

        /// <summary>Writes a scene (the cart's lidars and these legs, world mm) under the test's dir and shows it to the lidars.</summary>
        void Scene(params (float x, float y)[] legs)
        {
            // x and y in mm, th and fov in degrees.
            string Lidar(string name, int x, int y, int th, int fov) => $"{{ \"name\": \"{name}\", \"x\": {x}, \"y\": {y}, \"th\": {th}, \"fov\": {fov} }}";
            var lidars = new[] { Lidar("frontlidar", 750, 0, 0, 270), Lidar("leftlidar", -750, 300, 180, 360), Lidar("rightlidar", -750, -300, 180, 360),
                Lidar("rear_left_lidar_1", -750, 300, 180, 360), Lidar("rear_right_lidar_1", -750, -300, 180, 360) };
            string path = Path.Combine(_dir, "scene.json");
            File.WriteAllText(path, $"{{ \"lidars\": [ {string.Join(", ", lidars)} ], " +
                                    $"\"legs\": [ {string.Join(", ", legs.Select(l => $"{{ \"x\": {l.x}, \"y\": {l.y}, \"r\": 80 }}"))} ] }}");
            _f.Host.Cart.Scene = SimScene.Load(path);
        }

        /// <summary>Starts a test that runs until stopped and types the answers at its prompts.</summary>
        void Start(string line, params string[] answers)
        {
            // Counted before the command, so a prompt left open by an earlier test is not
            // answered.
            int asked = ClumsyCore.UI.Asked;
            Assert.StartsWith("started", _f.Host.Handle(line));
            foreach (var a in answers)
            {
                var watch = Stopwatch.StartNew();
                // Waits for a new prompt: Asked has moved on and a prompt is open.
                while (ClumsyCore.UI.Asked == asked || ClumsyCore.UI.Prompt == null)
                {
                    Assert.True(watch.ElapsedMilliseconds < 5000, $"'{line}' asked nothing");
                    Thread.Sleep(5);
                }
                asked = ClumsyCore.UI.Asked;
                _f.Host.Handle(a);
            }
        }

        /// <summary>The line the painter draws from the car to the detected pair's middle, once it draws one.</summary>
        static Vector2? Shown(string painter, int ms)
        {
            var p = ClumsyCore.UI.GetPainter(painter);
            var watch = Stopwatch.StartNew();
            while (p.LastLine == null && watch.ElapsedMilliseconds < ms) Thread.Sleep(10);
            // Each test clears LastLine before starting, so a line here comes from this test's
            // run.
            return p.LastLine?[1];
        }

        void StopCleanly()
        {
            Assert.StartsWith("stop sent", _f.Host.Handle("stop"));
            Assert.True(_f.Host.WaitTest(5000), "the test did not end after stop");
            Assert.StartsWith("finished", _f.Host.LastResult);
        }

        ClumsyCore.Interfaces.Location Settled() => _f.AtRest();

        [Fact]
        public void TireDetectShowsThePairAheadInTheCarFrameUntilStopped()
        {
            _f.ResetPose();
            // Legs at x = 600 and 1400 are 800 mm apart, centred on the car's x of 1000.
            _f.Host.Cart.SetPose(1000, 500, 90);  // facing +y: the pair 2000 mm ahead stands at world y = 2500
            Scene((1400, 2500), (600, 2500));
            ClumsyCore.UI.GetPainter("TwoLegDetectTest").LastLine = null;
            Start("test 轮胎检测", "1");
            var mid = Shown("TwoLegDetectTest", 3000);
            Assert.NotNull(mid);
            Assert.InRange(mid.Value.X, 2000 - 50, 2000 + 50);
            // The pair lies on the car's heading, so its middle has Y ≈ 0 in the car frame.
            Assert.InRange(mid.Value.Y, -50, 50);
            Assert.InRange(float.Parse(ClumsyCore.UI.GetPainter("TwoLegDetectTest").LastText), 2000 - 50, 2000 + 50);  // the distance shown
            StopCleanly();
        }

        [Fact]
        public void TireDetectWithNothingInRangeKeepsWaitingAndStopsCleanly()
        {
            _f.ResetPose();
            Scene((2000, 400), (2000, -400));  // ahead only: the rear lidars look for a pair behind
            ClumsyCore.UI.GetPainter("TwoLegDetectTest").LastLine = null;
            Start("test 轮胎检测", "2");
            // No line at all within a second.
            Assert.Null(Shown("TwoLegDetectTest", 1000));
            Assert.NotNull(_f.Host.RunningName);
            StopCleanly();
        }

        [Fact]
        public void TwoLegDetectShowsTheTrayInWorldAxesAtTheCar()
        {
            _f.ResetPose();
            _f.Host.Cart.SetPose(0, 0, 90);  // ClumsyGlobalDelta: world axes at the car, so the tray 2000 mm east is (2000, 0)
            Scene((2000, 400), (2000, -400));
            ClumsyCore.UI.GetPainter("MultiWheelTwoLegDetect").LastLine = null;
            Start("test 多舵轮-2腿检测");
            var mid = Shown("MultiWheelTwoLegDetect", 3000);
            Assert.NotNull(mid);
            Assert.InRange(mid.Value.X, 2000 - 50, 2000 + 50);
            Assert.InRange(mid.Value.Y, -50, 50);
            StopCleanly();
        }

        [Fact]
        public void TwoLegDetectFindsOnlyThePairInsideTheFilterBox()
        {
            _f.ResetPose();
            Scene((1000, 400), (1000, -400), (3400, 400), (3400, -400));
            // A filter box at each pair's x in turn.
            var far = TwoLegDetect.Detect("rear_left_lidar_1,rear_right_lidar_1", 3400, TwoLegDetect.SetFilters(3400, 0));
            Assert.NotNull(far);
            Assert.InRange(far.Src.X, 3400 - 50, 3400 + 50);
            Assert.InRange(far.Dst.X, 3400 - 50, 3400 + 50);
            // The legs stand 800 mm apart.
            Assert.InRange(Math.Abs(far.Src.Y - far.Dst.Y), 800 - 50, 800 + 50);
            var near = TwoLegDetect.Detect("rear_left_lidar_1,rear_right_lidar_1", 3400, TwoLegDetect.SetFilters(1000, 0));
            Assert.NotNull(near);
            Assert.InRange((near.Src.X + near.Dst.X) / 2, 1000 - 50, 1000 + 50);  // the far pair, nearer the guess, is filtered out
            // At 2200 each pair is 1200 mm from the box centre, beyond the box's ±600 mm.
            Assert.Null(TwoLegDetect.Detect("rear_left_lidar_1,rear_right_lidar_1", 2200, TwoLegDetect.SetFilters(2200, 0)));  // box between the pairs
        }

        [Fact]
        public void FollowTireDrivesUnderTheVehicleAndStopsPastItsFrontTires()
        {
            _f.ResetPose();
            Scene((1300, 400), (1300, -400), (4000, 400), (4000, -400));
            _f.Conf.TireFollowingStage1GuessX = 1300;  // follows the tires to 1200 mm before the goal, then walks blind
            Assert.StartsWith("finished", _f.Run("test 钻车测试", 20000, "1"));
            var p = Settled();
            // tire line + TireFollowingFrontLidarPathTransformation (253, 13): between the vehicle's axles
            Assert.InRange(p.x, 1553 - 80, 1553 + 80);
            Assert.InRange(p.y, 13 - 12, 13 + 12);
            Assert.InRange(p.th, -1 - 1, -1 + 1);  // the blind walk keeps the tires' heading + TireFollowingFrontLidarWalkBlindTh on wheel odometry
        }

        [Fact]
        public void FollowTireWithNoTiresInRangeWaitsInPlaceAndStopsCleanly()
        {
            _f.ResetPose();
            Scene();
            Start("test 钻车测试", "1");
            // Gives it a second in which it would have moved.
            Thread.Sleep(1000);
            Assert.NotNull(_f.Host.RunningName);
            StopCleanly();
            var p = Settled();
            // It never moved.
            Assert.InRange(p.x, -5, 5);
            Assert.InRange(p.y, -5, 5);
        }

        [Fact]
        public void LeaveCarBacksOutPastTheRearTires()
        {
            _f.ResetPose();
            Scene((-600, 400), (-600, -400), (2100, 400), (2100, -400));  // the cart stands under the vehicle
            _f.Conf.TireFollowingStage2GuessX = 600;
            // With rear tires at x = -600, this puts the end at -600 - 1000 = -1600.
            _f.Conf.TireFollowingLeaveCarBackLidarPathTransformationX = 1000;
            _f.Conf.TireFollowingLeaveCarWalkBlindSwitchingDistance = 600;
            Assert.StartsWith("finished", _f.Run("test 离车测试", 20000));
            var p = Settled();
            Assert.InRange(p.x, -1600 - 80, -1600 + 80);  // 1000 mm behind the rear tires: out from under the vehicle
            Assert.InRange(p.y, -40, 40);
            Assert.InRange(p.th, -5, 5);  // backed out, not turned round
        }

        [Fact]
        public void LeaveCarThenDstTrackerLeavesAndDrivesToThePickedPoint()
        {
            _f.ResetPose();
            Scene((-600, 400), (-600, -400), (2100, 400), (2100, -400));
            _f.Conf.TireFollowingStage2GuessX = 600;
            _f.Conf.TireFollowingLeaveCarBackLidarPathTransformationX = 1000;
            _f.Conf.TireFollowingWalkBlindSwitchingDistance = 600;
            Assert.StartsWith("finished", _f.Run("test 测试先离车再终点跟踪", 30000, "-1600 0", "-1900 0"));
            var p = Settled();
            // The last typed point, (-1900, 0).
            Assert.InRange(p.x, -1900 - 60, -1900 + 60);
            Assert.InRange(p.y, -40, 40);
            Assert.InRange(p.th, -5, 5);
        }
    }
}
