/*
 * Two fleet movement tests each build a walk process from configuration values, run it in a
 * DriveTask and block on it; TestStop stops the process and then the task. The curve test first
 * needs a fleet center, read from the members or, failing that, from SLAM. It then asks the
 * operator for control points and orders them so the walk starts at the end nearer the center.
 * Finally it wraps the points in a Bezier track. The crab test needs no points and no center, and
 * takes every setting straight from the configuration.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Pilot;
using FundamentalLib;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Clumsy.Tracks;

namespace MultiWheelC
{
    /// <summary>
    /// 车队联动曲线行走：通过手动输入若干点构建一条贝塞尔轨迹，引导车队沿轨迹行走。
    /// 先从车队成员读取车队中心，不可用时改用 SLAM 定位。
    /// </summary>
    [MovementTest(name = "车队联动-曲线行走")]
    public class FleetCurveWalkTest : MovementTest
    {
        /// <summary>
        /// Kept in fields so TestStop, which can run while Test is blocked in Wait, can reach the
        /// running process and task.
        /// </summary>
        private FleetCurveWalk _proc;
        private DriveTask _task;

        public override void Test()
        {
            var defn = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            // The SLAM read runs only when the member read fails; both write the same three out
            // variables, so whichever succeeds supplies the center in millimetres and degrees.
            if (!defn.TryGetFleetCenterFromMembers(out var centerXMm, out var centerYMm, out var centerThetaDeg)
                && !defn.TryGetFleetCenterFromSlam(out centerXMm, out centerYMm, out centerThetaDeg))
            {
                DLog.Log("FleetCurveWalkTest abort: failed to read fleet center.", "FleetCurveDbg");
                Hedingben.ToastText("FleetCurve requires master localization", "FleetCurve");
                // Returning here leaves _proc and _task null, which is why TestStop uses ?. on
                // both.
                return;
            }
            // A configured count below 3 is raised to 3, so a setting of 0 or 2 still asks the
            // operator for three points.
            int n = Math.Max(3, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCurveTestControlPointCount);
            var points = new List<Vector2>();
            for (int i = 0; i < n; i++)
                points.Add((Vector2)UI.GetPoint($"FleetCurve point {i + 1}/{n}", default(ClumsyWindowType)));

            // 起点（车队中心）应靠近第一个控制点；否则反转点序
            var start = new Vector2(centerXMm, centerYMm);
            // Example: with the center at (0,0), a first point at (5000,0) and a last at (100,0),
            // 5000 > 100, so the list is reversed and (100,0) becomes the first control point.
            // Only the center's position is used here; its heading is not.
            if (Vector2.Distance(start, points[0]) > Vector2.Distance(start, points[points.Count - 1]))
                points.Reverse();

            // Speed and a zero direction bias are set both on the track and on the walk process,
            // from the same configuration values.
            var track = new BezierTrack(points, 100)
            {
                Speed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCurveSpeed,
                CarDirectionBias = 0.0f,
            };
            _proc = new FleetCurveWalk
            {
                Track = track,
                CurveSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCurveSpeed,
                CarDirectionBias = 0.0f,
                SlowDistance = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCurveSlowDistance,
                FinishDistance = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCurveFinishDistance,
                FinishSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCurveFinishSpeed,
                SlowingPow = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCurveSlowingPow,
                GcpThetaThreshold = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabGcpThetaThreshold,
                StartSyncTimeoutSec = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabStartSyncTimeoutSec,
            };
            _task = new DriveTask(_proc.Get(), null, true);
            _task.Wait();
        }

        public override void TestStop()
        {
            _proc?.Stop();
            _task?.Stop();
        }
    }


    // 车队联动蟹行测试
    [MovementTest(name = "车队联动-自动蟹行")]
    public class FleetCrabWalkTest : MovementTest
    {
        private FleetCrabWalk _proc;
        private DriveTask _task;

        public override void Test()
        {
            // CrabAngleDeg and BodyToPathAngleDeg both take FleetCrabAngleDeg, and the theta
            // threshold is the same setting the curve test uses.
            _proc = new FleetCrabWalk
            {
                CrabAngleDeg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabAngleDeg,
                BodyToPathAngleDeg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabAngleDeg,
                CrabLengthMm = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabLengthMm,
                CrabSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabSpeed,
                FleetCrabAccel = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabAccel,
                FleetCrabStartAccel = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabStartAccel,
                FleetCrabSlowDistance = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabSlowDistance,
                FleetCrabFinishDistance = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabFinishDistance,
                FleetCrabFinishSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabFinishSpeed,
                FleetCrabSlowingPow = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabSlowingPow,
                GcpThetaThreshold = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetCrabGcpThetaThreshold,
            };
            _task = new DriveTask(_proc.Get(), null, true);
            _task.Wait();
        }

        public override void TestStop()
        {
            _proc?.Stop();
            _task?.Stop();
        }
    }
}
