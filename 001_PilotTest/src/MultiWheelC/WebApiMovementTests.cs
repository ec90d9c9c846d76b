/*
 * Each test sends requests to the playground web API at the configured URL and shows a toast with
 * what it asked for. The move and rotate tests first read the robot's current pose, compute a
 * target from it, and send that target with Move. The pause and resume tests make a single call
 * with no pose. TestStop does nothing in any of them, since each Test makes its calls and returns
 * without keeping a task or loop.
 */
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System.Numerics;
using static CommonUsage.Mathematics.CommonMath;
using static FundamentalLib.Hedingben;

namespace MultiWheelC
{
    // 多舵轮测试车通过 WebAPI 平移、旋转、暂停与恢复运动。

    [MovementTest(name = "多舵轮-WebAPI前移")]
    public class WebApiForwardMoveTest : MovementTest
    {
        public override void Test()
        {
            var url = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.PlaygroundWebApiUrl;
            var robot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.PlaygroundRobotName;
            var dx = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.WebApiTranslateMm;
            var current = PlaygroundWebApi.GetPose(url, robot);
            // The body-frame offset (dx, 0) goes to Transform2D together with the current position
            // and yaw; the result is the target position, and the yaw is sent unchanged.
            var target = Transform2D(new Vector2(current.X, current.Y), current.YawDeg, new Vector2(dx, 0.0f));
            PlaygroundWebApi.Move(url, robot, target.X, target.Y, current.YawDeg);
            ToastText($"前移 {dx:f0}mm -> ({target.X:f0},{target.Y:f0})", "WebApiForward");
        }

        public override void TestStop()
        {
        }
    }

    [MovementTest(name = "多舵轮-WebAPI左移")]
    public class WebApiLeftMoveTest : MovementTest
    {
        public override void Test()
        {
            var url = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.PlaygroundWebApiUrl;
            var robot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.PlaygroundRobotName;
            var dy = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.WebApiTranslateMm;
            var current = PlaygroundWebApi.GetPose(url, robot);
            // Same as the forward test, but with the offset on the Y axis as (0, dy); both tests
            // share WebApiTranslateMm as their distance.
            var target = Transform2D(new Vector2(current.X, current.Y), current.YawDeg, new Vector2(0.0f, dy));
            PlaygroundWebApi.Move(url, robot, target.X, target.Y, current.YawDeg);
            ToastText($"左移 {dy:f0}mm -> ({target.X:f0},{target.Y:f0})", "WebApiLeft");
        }

        public override void TestStop()
        {
        }
    }

    [MovementTest(name = "多舵轮-WebAPI旋转")]
    public class WebApiRotateTest : MovementTest
    {
        public override void Test()
        {
            var url = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.PlaygroundWebApiUrl;
            var robot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.PlaygroundRobotName;
            var deg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.WebApiRotateDeg;
            var current = PlaygroundWebApi.GetPose(url, robot);
            // The yaw is added without wrapping: a current yaw of 170 and a setting of 30 sends
            // 200. The position is kept as read.
            var targetYaw = current.YawDeg + deg;
            PlaygroundWebApi.Move(url, robot, current.X, current.Y, targetYaw);
            ToastText($"旋转 {deg:f1}° -> {targetYaw:f1}°", "WebApiRotate");
        }

        public override void TestStop()
        {
        }
    }

    [MovementTest(name = "多舵轮-WebAPI恢复运动")]
    public class WebApiMotionResumeTest : MovementTest
    {
        public override void Test()
        {
            var url = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.PlaygroundWebApiUrl;
            PlaygroundWebApi.ResumeMotion(url);
            ToastText("已恢复车辆运动", "WebApiMotion");
        }

        public override void TestStop()
        {
        }
    }

    [MovementTest(name = "多舵轮-WebAPI暂停运动")]
    public class WebApiMotionPauseTest : MovementTest
    {
        public override void Test()
        {
            var url = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.PlaygroundWebApiUrl;
            // The pause call passes the mode string "zero", which the toast repeats.
            PlaygroundWebApi.PauseMotion(url, "zero");
            ToastText("已暂停车辆运动 (zero)", "WebApiMotion");
        }

        public override void TestStop()
        {
        }
    }
}
