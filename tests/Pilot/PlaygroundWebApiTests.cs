/*
 * Each test starts its own PlaygroundServer on a free port with one robot, points the shared
 * fixture's config at it, and places the robot at (1000, 2000) facing 90°. It then runs one web
 * API command through the fixture and checks the robot's pose or the server's motion state.
 * Dispose stops the server.
 */
using System;
using Playground;
using Xunit;

namespace Tests.Pilot
{
    // The Playground web API commands drive the robot of the Playground simulator stand-in.
    [Collection("Pilot")]
    public class PlaygroundWebApiTests : IDisposable
    {
        readonly PilotFixture _f;
        readonly PlaygroundServer _pg;
        readonly PlaygroundServer.Robot _robot;

        public PlaygroundWebApiTests(PilotFixture f)
        {
            _f = f;
            int port = PilotFixture.FreePort();
            _pg = new PlaygroundServer(port, new[] { "agv_multi_1" });
            _pg.Start();
            // The config is shared across the collection, so each constructor writes it again;
            // this also undoes the robot name that the 404 test changes.
            _f.Conf.PlaygroundWebApiUrl = $"http://127.0.0.1:{port}";
            _f.Conf.PlaygroundRobotName = "agv_multi_1";
            // These step sizes give the expected deltas: 100 mm per move and 5° per turn.
            _f.Conf.WebApiTranslateMm = 100;
            _f.Conf.WebApiRotateDeg = 5;
            _robot = _pg.Robots["agv_multi_1"];
            _robot.X = 1000;
            _robot.Y = 2000;
            _robot.YawDeg = 90;
        }

        public void Dispose() => _pg.Stop();

        void AssertPose(float x, float y, float yawDeg)
        {
            // A tolerance of ±0.01 allows for float rounding in the server's pose update.
            Assert.InRange(_robot.X, x - 0.01f, x + 0.01f);
            Assert.InRange(_robot.Y, y - 0.01f, y + 0.01f);
            Assert.InRange(_robot.YawDeg, yawDeg - 0.01f, yawDeg + 0.01f);
        }

        [Fact]
        public void ForwardMovesAlongTheRobotsHeading()
        {
            Assert.StartsWith("finished", _f.Run("test 多舵轮-WebAPI前移"));
            // Facing 90°, forward is +y, so (1000, 2000) becomes (1000, 2100).
            AssertPose(1000, 2100, 90);
        }

        [Fact]
        public void LeftMovesToTheRobotsLeft()
        {
            Assert.StartsWith("finished", _f.Run("test 多舵轮-WebAPI左移"));
            // Facing 90°, the robot's left is -x, so x goes from 1000 to 900.
            AssertPose(900, 2000, 90);
        }

        [Fact]
        public void RotateTurnsInPlace()
        {
            Assert.StartsWith("finished", _f.Run("test 多舵轮-WebAPI旋转"));
            AssertPose(1000, 2000, 95);
        }

        [Fact]
        public void PauseStopsTheSimulationsMotionWithZeroFeedback()
        {
            Assert.StartsWith("finished", _f.Run("test 多舵轮-WebAPI暂停运动"));
            Assert.False(_pg.MotionEnabled);
            Assert.Equal("zero", _pg.Feedback);
        }

        [Fact]
        public void ResumeEnablesTheSimulationsMotion()
        {
            _pg.MotionEnabled = false;
            Assert.StartsWith("finished", _f.Run("test 多舵轮-WebAPI恢复运动"));
            Assert.True(_pg.MotionEnabled);
        }

        [Fact]
        public void AnUnknownRobotFailsTheCommandWith404()
        {
            _f.Conf.PlaygroundRobotName = "agv_multi_9";
            var result = _f.Run("test 多舵轮-WebAPI前移");
            Assert.StartsWith("failed", result);
            Assert.Contains("404", result);
            // The failed request must leave the pose exactly where the constructor put it.
            AssertPose(1000, 2000, 90);
        }
    }
}
