/*
 * Runs manual motion trials on a multi-wheel chassis and logs each one for comparison: an in-place
 * PID rotation, an arc and an S-curve followed through the geometric track controller, a crab
 * straight line and a crab arc driven by a frame tracker, and clamp-arm moves. Each driving test
 * checks its parameters and the current Detour pose for NaN or infinity, then works out a
 * reference endpoint and starts a TrackingExperimentRecorder. It then blocks on a DriveTask, and a
 * finally block stops the task, records a zero command and saves. TestStop repeats that stop, zero
 * and save sequence through the shared _task and _recorder fields, which Test clears once it
 * finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using MDCSToolBox.Clumsy.MotionControllers;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Clumsy.Tracks;
using MDCSToolBox.Commons;
using MDCSToolBox.Commons.Controllers;

namespace MultiWheelC
{
    /// <summary>
    /// Holds the whole rotation procedure. Subclasses only pass in the relative angle and the
    /// trajectory name used for the log.
    /// </summary>
    public abstract class InPlaceRotateTestBase : MovementTest
    {
        /// <summary>
        /// Added to the heading measured at start, so the target is relative to the chassis's
        /// current orientation.
        /// </summary>
        public float RelativeAngleDegrees;
        /// <summary>
        /// Serves as the PID output upper limit in degrees per second. It is also given to the
        /// recorder in rad/s; for example, 20 deg/s becomes about 0.349 rad/s.
        /// </summary>
        public float MaxAngularSpeedDegreesPerSecond = 20.0f;
        public int TrialNumber = 1;
        /// <summary>
        /// This field and _recorder are shared with TestStop. They are set only while Test runs and
        /// are set back to null in its finally block.
        /// </summary>
        private DriveTask _task;
        private TrackingExperimentRecorder _recorder;
        private readonly string _trajectoryName;

        protected InPlaceRotateTestBase(float relativeAngleDegrees, string trajectoryName)
        {
            RelativeAngleDegrees = relativeAngleDegrees;
            _trajectoryName = trajectoryName;
        }

        public override void Test()
        {
            // Bad parameters end the test before a recorder is created, so no log is written for
            // them.
            if (float.IsNaN(RelativeAngleDegrees) || float.IsInfinity(RelativeAngleDegrees) ||
                float.IsNaN(MaxAngularSpeedDegreesPerSecond) || float.IsInfinity(MaxAngularSpeedDegreesPerSecond) ||
                MaxAngularSpeedDegreesPerSecond <= 0f)
            {
                Console.WriteLine("原地旋转测试参数无效。");
                return;
            }

            // The pose is read once. Every reference value below is derived from this snapshot.
            Location locationBeforeMove = DetourInterface.getCartLocation();
            if (double.IsNaN(locationBeforeMove.x) || double.IsInfinity(locationBeforeMove.x) ||
                double.IsNaN(locationBeforeMove.y) || double.IsInfinity(locationBeforeMove.y) ||
                double.IsNaN(locationBeforeMove.th) || double.IsInfinity(locationBeforeMove.th))
            {
                Console.WriteLine("Detour当前位姿无效，取消原地旋转测试。");
                return;
            }

            Vector2 sourcePosition = new Vector2((float)locationBeforeMove.x, (float)locationBeforeMove.y);
            // The heading is in degrees. For example, a heading of 170 plus 90 gives 260, which
            // normalizes to -100.
            float targetHeadingDegrees = NormalizeDegrees((float)locationBeforeMove.th + RelativeAngleDegrees);
            // The source position is passed as both start and reference because an in-place
            // rotation should end where it began. The reference linear speed is 0, and the angular
            // speed is converted to rad/s.
            _recorder = new TrackingExperimentRecorder(
                "InPlaceRotatePID",
                _trajectoryName,
                TrialNumber,
                sourcePosition,
                sourcePosition,
                0f,
                MaxAngularSpeedDegreesPerSecond * (float)Math.PI / 180f);
            _recorder.Start();
            try
            {
                // PidparamsRead is a lambda, so the gains are read from the config whenever the
                // rotation asks for them. The observer logs each commanded angular speed after
                // converting it to rad/s. It uses ?. so a call that arrives after the finally
                // block has cleared the recorder is ignored.
                _task = new DriveTask(new MultiWheelRotateInPlace
                {
                    AngleTarget = targetHeadingDegrees,
                    PidparamsRead = () => new PIDParams
                    {
                        Kp = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateKp,
                        Ki = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateKi,
                        Kd = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateKd,
                        DeadZone = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateArriveDeg,
                        SpeedAccPerSec = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateAcc,
                        OutputUpperThreshold = MaxAngularSpeedDegreesPerSecond,
                        MaxI = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateMaxI
                    },
                    CommandAngularSpeedObserver = commandAngularSpeed =>
                    {
                        // 记录实际进入底盘控制器的角速度，不使用估计值。
                        _recorder?.UpdateCommand(0f, commandAngularSpeed * (float)Math.PI / 180f);
                    }
                }.Get());
                // Wait blocks until the rotation task ends. The recorder then keeps running
                // another 300 ms before it is stopped.
                _task.Wait();
                Thread.Sleep(300);
            }
            finally
            {
                // The finally block also runs when Wait throws. The zero command is written before
                // StopAndSave so the saved log ends at rest.
                _task?.Stop();
                _recorder?.UpdateCommand(0f, 0f);
                _recorder?.StopAndSave();
                _task = null;
                _recorder = null;
            }
        }

        /// <summary>
        /// Does the same stop, zero and save as the finally block. Once Test has nulled the fields,
        /// every call here does nothing.
        /// </summary>
        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0f, 0f);
            _recorder?.StopAndSave();
        }

        /// <summary>
        /// Subtracts the nearest whole number of turns. Math.Round rounds halves to even, so 180
        /// stays 180 (0.5 rounds to 0) and 540 becomes -180 (1.5 rounds to 2).
        /// </summary>
        private static float NormalizeDegrees(float angleDegrees)
        {
            return (float)(angleDegrees - Math.Round(angleDegrees / 360.0) * 360.0);
        }
    }

    [MovementTest(name = "SendXYThSpeed：原地自转90°")]
    public sealed class TestRotate90 : InPlaceRotateTestBase
    {
        public TestRotate90()
            : base(90.0f, "Rotate90")
        {
        }
    }

    [MovementTest(name = "SendXYThSpeed：原地自转180°")]
    public sealed class TestRotate180 : InPlaceRotateTestBase
    {
        public TestRotate180()
            : base(180.0f, "Rotate180")
        {
        }
    }

    /// <summary>
    /// Drives a 90° left arc through the geometric controller, with the start and end points
    /// computed in closed form.
    /// </summary>
    [MovementTest(name = "SendMotion：左转90°半径2m圆弧")]
    public class TestArcMovement : MovementTest
    {
        public float RadiusMillimeters = 2000f;
        public float CruiseSpeed = 0.3f;
        public int TrialNumber = 1;
        private DriveTask _task;
        private TrackingExperimentRecorder _recorder;

        public override void Test()
        {
            if (float.IsNaN(RadiusMillimeters) || float.IsInfinity(RadiusMillimeters) || RadiusMillimeters <= 0f ||
                float.IsNaN(CruiseSpeed) || float.IsInfinity(CruiseSpeed) || CruiseSpeed <= 0f)
            {
                Console.WriteLine("圆弧运动测试参数无效。");
                return;
            }

            // When the wheels are not facing forward, the test returns without printing a message
            // of its own.
            if (!MovementTestPreparation.AreWheelsForward())
            {
                return;
            }

            Location locationBeforeMove = DetourInterface.getCartLocation();
            if (double.IsNaN(locationBeforeMove.x) || double.IsInfinity(locationBeforeMove.x) ||
                double.IsNaN(locationBeforeMove.y) || double.IsInfinity(locationBeforeMove.y) ||
                double.IsNaN(locationBeforeMove.th) || double.IsInfinity(locationBeforeMove.th))
            {
                Console.WriteLine("Detour当前位姿无效，取消圆弧运动测试。");
                return;
            }

            Vector2 sourcePosition = new Vector2((float)locationBeforeMove.x, (float)locationBeforeMove.y);
            // Detour gives th in degrees, while Math.Sin and Math.Cos need radians.
            double headingRadians = locationBeforeMove.th * Math.PI / 180.0;

            // 当前车头朝向的左侧法线作为圆心方向，前进90°后航向增加90°。
            Vector2 circleCenter = new Vector2(
                sourcePosition.X - RadiusMillimeters * (float)Math.Sin(headingRadians),
                sourcePosition.Y + RadiusMillimeters * (float)Math.Cos(headingRadians));
            // This is the angle from the circle center back to the start point. Example: at
            // heading 0 and origin (0,0) with R=2000, the center is (0,2000) and the start angle
            // is -90, which points back to (0,0).
            float startAngle = (float)locationBeforeMove.th - 90.0f;

            // Uses the configured cruise speed as the controller's base speed and sets FinishSpeed
            // to 0 at the end of the track.
            MultiWheelGeometricController controller = new ChassisController { BaseSpeed = CruiseSpeed }.Get();
            controller.FinishSpeed = 0f;

            // The sweep runs from startAngle to startAngle+90 degrees. The arc carries the same
            // cruise speed and no heading bias.
            CircularArcTrack arcTrack = new CircularArcTrack(circleCenter, RadiusMillimeters, startAngle, startAngle + 90.0f, 1)
            {
                Speed = CruiseSpeed,
                CarDirectionBias = 0f
            };
            // The end lies at the center plus R along the starting heading. In the example above
            // this is (2000,2000), which is the start moved 2000 forward and 2000 to the left.
            Vector2 circleAnalyticEndpoint = circleCenter + new Vector2(
                RadiusMillimeters * (float)Math.Cos(headingRadians),
                RadiusMillimeters * (float)Math.Sin(headingRadians));

            // If AddTrack fails, the test returns before the recorder exists, so nothing is
            // logged.
            if (!controller.AddTrack(arcTrack, "LeftArc90Degrees"))
            {
                Console.WriteLine("左转90°圆弧轨迹添加失败，取消测试。");
                return;
            }

            // The radius is formatted with no decimals in the trajectory name, for example
            // LegacyLeftArc90_R2000mm.
            _recorder = new TrackingExperimentRecorder(
                "LegacyGeometricController",
                $"LegacyLeftArc90_R{RadiusMillimeters:0}mm",
                TrialNumber,
                sourcePosition,
                circleAnalyticEndpoint,
                CruiseSpeed,
                0f);
            _recorder.Start();
            try
            {
                _task = new DriveTask(controller.Track(), null, true);
                _task.Wait();
                Thread.Sleep(300);
            }
            finally
            {
                _task?.Stop();
                _recorder?.UpdateCommand(0f, 0f);
                _recorder?.StopAndSave();
                _task = null;
                _recorder = null;
            }
        }

        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0f, 0f);
            _recorder?.StopAndSave();
        }
    }

    [MovementTest(name = "SendMotion：蟹行直线4m")]
    public class TestCrabForward4m : MovementTest
    {
        /// <summary>
        /// Moves sideways by the full distance along the direction 90° from the body heading, using
        /// the crab tracker.
        /// </summary>
        public float DistanceMillimeters = 4000f;
        public float CruiseSpeed = 0.2f;
        public int TrialNumber = 1;
        private DriveTask _task;
        private TrackingExperimentRecorder _recorder;

        public override void Test()
        {
            // When the pose read fails, the test ends here without creating a recorder.
            if (!TryReadStartPose(out Vector2 source, out double bodyYawRadians))
            {
                return;
            }

            // The reference is offset by heading +90°. At heading 0 from (0,0), a distance of 4000
            // puts it at (0,4000), to the left of the chassis.
            Vector2 reference = new Vector2(
                source.X + DistanceMillimeters * (float)Math.Cos(bodyYawRadians + Math.PI / 2.0),
                source.Y + DistanceMillimeters * (float)Math.Sin(bodyYawRadians + Math.PI / 2.0));
            // The tracker is given the same start point, heading and cruise speed as the recorder,
            // so its commands and the logged reference describe the same path.
            CrabMotionFrameTracker tracker = new CrabMotionFrameTracker
            {
                CommandBackend = CrabMotionFrameTracker.ChassisCommandBackend.SendMotion,
                PathKind = CrabMotionFrameTracker.ReferencePathKind.Straight,
                StartPosition = source,
                InitialBodyYawRadians = bodyYawRadians,
                LengthMillimeters = DistanceMillimeters,
                CruiseSpeed = CruiseSpeed
            };
            _recorder = new TrackingExperimentRecorder(
                "CrabSendMotionTracker",
                "CrabStraight4m",
                TrialNumber,
                source,
                reference,
                CruiseSpeed,
                0f,
                50,
                90f);
            // The observer logs each body-frame command (vx, vy, omega) the tracker produces. The
            // ?. skips any command that arrives after the recorder has been cleared.
            tracker.CommandObserver = (vx, vy, omega) => { _recorder?.UpdateBodyCommand(vx, vy, omega); };

            _recorder.Start();
            try
            {
                _task = new DriveTask(tracker.Get());
                _task.Wait();
                Thread.Sleep(300);
            }
            finally
            {
                _task?.Stop();
                _recorder?.UpdateBodyCommand(0f, 0f, 0f);
                _recorder?.StopAndSave();
                _task = null;
                _recorder = null;
            }
        }

        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateBodyCommand(0f, 0f, 0f);
            _recorder?.StopAndSave();
        }

        /// <summary>
        /// Returns false, after printing a message, if any pose component is NaN or infinite. The
        /// out values are zeroed on that path because C# requires every out parameter to be
        /// assigned.
        /// </summary>
        private static bool TryReadStartPose(out Vector2 source, out double bodyYawRadians)
        {
            Location locationBeforeMove = DetourInterface.getCartLocation();
            if (double.IsNaN(locationBeforeMove.x) || double.IsInfinity(locationBeforeMove.x) ||
                double.IsNaN(locationBeforeMove.y) || double.IsInfinity(locationBeforeMove.y) ||
                double.IsNaN(locationBeforeMove.th) || double.IsInfinity(locationBeforeMove.th))
            {
                Console.WriteLine("Detour当前位姿无效，取消蟹行直线测试。");
                source = Vector2.Zero;
                bodyYawRadians = 0.0;
                return false;
            }
            source = new Vector2((float)locationBeforeMove.x, (float)locationBeforeMove.y);
            // Converts the heading from degrees to radians for the trigonometry in Test.
            bodyYawRadians = locationBeforeMove.th * Math.PI / 180.0;
            return true;
        }
    }

    /// <summary>
    /// Follows a 90° left arc in crab mode. The arc geometry comes from the tracker itself.
    /// </summary>
    [MovementTest(name = "SendMotion：蟹行左转90°半径2m圆弧")]
    public class TestCrabLeftArc90 : MovementTest
    {
        public float RadiusMillimeters = 2000f;
        public float CruiseSpeed = 0.2f;
        public int TrialNumber = 1;
        private DriveTask _task;
        private TrackingExperimentRecorder _recorder;

        public override void Test()
        {
            Location loc = DetourInterface.getCartLocation();
            if (double.IsNaN(loc.x) || double.IsInfinity(loc.x) || double.IsNaN(loc.y) || double.IsInfinity(loc.y) ||
                double.IsNaN(loc.th) || double.IsInfinity(loc.th))
            {
                Console.WriteLine("Detour当前位姿无效，取消蟹行圆弧测试。");
                return;
            }
            // The start point and heading become the tracker's StartPosition and
            // InitialBodyYawRadians, both taken from the same pose read.
            Vector2 source = new Vector2((float)loc.x, (float)loc.y);
            double initialYaw = loc.th * Math.PI / 180.0;
            CrabMotionFrameTracker tracker = new CrabMotionFrameTracker
            {
                CommandBackend = CrabMotionFrameTracker.ChassisCommandBackend.SendMotion,
                PathKind = CrabMotionFrameTracker.ReferencePathKind.LeftArc,
                StartPosition = source,
                InitialBodyYawRadians = initialYaw,
                RadiusMillimeters = RadiusMillimeters,
                ArcSweepRadians = Math.PI / 2.0,
                CruiseSpeed = CruiseSpeed
            };
            // The logged endpoint comes from the tracker's own arc geometry. It must be read after
            // the radius, sweep, start point and yaw are set.
            Vector2 reference = tracker.GetArcDestination();
            _recorder = new TrackingExperimentRecorder(
                "CrabSendMotionTracker",
                $"CrabLeftArc90_R{RadiusMillimeters:0}mm",
                TrialNumber,
                source,
                reference,
                CruiseSpeed,
                0f,
                50,
                90f);
            // Logs each body-frame command through the same recorder that Test created just above.
            tracker.CommandObserver = (vx, vy, omega) => { _recorder?.UpdateBodyCommand(vx, vy, omega); };

            _recorder.Start();
            try
            {
                _task = new DriveTask(tracker.Get());
                _task.Wait();
                Thread.Sleep(300);
            }
            finally
            {
                _task?.Stop();
                _recorder?.UpdateBodyCommand(0f, 0f, 0f);
                _recorder?.StopAndSave();
                _task = null;
                _recorder = null;
            }
        }

        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateBodyCommand(0f, 0f, 0f);
            _recorder?.StopAndSave();
        }
    }

    /// <summary>
    /// Follows a single-period S shape along the starting heading, built from three Bezier tracks
    /// joined end to end.
    /// </summary>
    [MovementTest(name = "SendMotion：4m S型曲线")]
    public class TestSCurve4m : MovementTest
    {
        public float LengthMillimeters = 4000f;
        public float LateralOffsetMillimeters = 400f;
        public float CruiseSpeed = 0.3f;
        public int TrialNumber = 1;
        private DriveTask _task;
        private TrackingExperimentRecorder _recorder;

        public override void Test()
        {
            if (float.IsNaN(LengthMillimeters) || float.IsInfinity(LengthMillimeters) || LengthMillimeters <= 0f ||
                float.IsNaN(LateralOffsetMillimeters) || float.IsInfinity(LateralOffsetMillimeters) ||
                LateralOffsetMillimeters <= 0f ||
                float.IsNaN(CruiseSpeed) || float.IsInfinity(CruiseSpeed) || CruiseSpeed <= 0f)
            {
                Console.WriteLine("S型曲线测试参数无效。");
                return;
            }
            if (!MovementTestPreparation.AreWheelsForward())
            {
                return;
            }

            Location locationBeforeMove = DetourInterface.getCartLocation();
            if (double.IsNaN(locationBeforeMove.x) || double.IsInfinity(locationBeforeMove.x) ||
                double.IsNaN(locationBeforeMove.y) || double.IsInfinity(locationBeforeMove.y) ||
                double.IsNaN(locationBeforeMove.th) || double.IsInfinity(locationBeforeMove.th))
            {
                Console.WriteLine("Detour当前位姿无效，取消4m S型曲线测试。");
                return;
            }

            Vector2 sourcePosition = new Vector2((float)locationBeforeMove.x, (float)locationBeforeMove.y);
            double headingRadians = locationBeforeMove.th * Math.PI / 180.0;
            float totalLength = LengthMillimeters;
            float lateralOffset = LateralOffsetMillimeters;

            // 前1/4向左偏移，中间半程向右偏移，最后1/4回到中线，整体形成单周期S型。
            List<Vector2> firstSegmentControlPoints = new List<Vector2>
            {
                LocalToWorld(sourcePosition, headingRadians, 0f, 0f),
                LocalToWorld(sourcePosition, headingRadians, totalLength / 12.0f, 0f),
                LocalToWorld(sourcePosition, headingRadians, totalLength / 6.0f, lateralOffset),
                LocalToWorld(sourcePosition, headingRadians, totalLength * 0.25f, lateralOffset)
            };
            // With the same numbers this segment runs (1000,400), (1333,400), (2667,-400),
            // (3000,-400). It crosses the center line midway.
            List<Vector2> secondSegmentControlPoints = new List<Vector2>
            {
                LocalToWorld(sourcePosition, headingRadians, totalLength * 0.25f, lateralOffset),
                LocalToWorld(sourcePosition, headingRadians, totalLength / 3.0f, lateralOffset),
                LocalToWorld(sourcePosition, headingRadians, totalLength * 2.0f / 3.0f, -lateralOffset),
                LocalToWorld(sourcePosition, headingRadians, totalLength * 0.75f, -lateralOffset)
            };
            // This segment runs (3000,-400), (3333,-400), (3667,0), (4000,0), which returns to the
            // center line at the full length.
            List<Vector2> thirdSegmentControlPoints = new List<Vector2>
            {
                LocalToWorld(sourcePosition, headingRadians, totalLength * 0.75f, -lateralOffset),
                LocalToWorld(sourcePosition, headingRadians, totalLength * 5.0f / 6.0f, -lateralOffset),
                LocalToWorld(sourcePosition, headingRadians, totalLength * 11.0f / 12.0f, 0f),
                LocalToWorld(sourcePosition, headingRadians, totalLength, 0f)
            };

            BezierTrack firstTrack = new BezierTrack(firstSegmentControlPoints)
            {
                Speed = CruiseSpeed,
                CarDirectionBias = 0f
            };
            BezierTrack secondTrack = new BezierTrack(secondSegmentControlPoints)
            {
                Speed = CruiseSpeed,
                CarDirectionBias = 0f
            };
            BezierTrack thirdTrack = new BezierTrack(thirdSegmentControlPoints)
            {
                Speed = CruiseSpeed,
                CarDirectionBias = 0f
            };

            MultiWheelGeometricController controller = new ChassisController { BaseSpeed = CruiseSpeed }.Get();
            controller.FinishSpeed = 0f;

            // The || operator stops at the first failure, so later parts are not added. The test
            // then returns before any recording starts.
            if (!controller.AddTrack(firstTrack, "SCurve4m-Part1") ||
                !controller.AddTrack(secondTrack, "SCurve4m-Part2") ||
                !controller.AddTrack(thirdTrack, "SCurve4m-Part3"))
            {
                Console.WriteLine("4m S型曲线轨迹添加失败，取消测试。");
                return;
            }

            // This matches the last control point of the third segment: the full length straight
            // ahead with no lateral offset.
            Vector2 analyticEndpoint = LocalToWorld(sourcePosition, headingRadians, totalLength, 0f);
            _recorder = new TrackingExperimentRecorder(
                "LegacyGeometricController",
                $"LegacySCurve4m_A{LateralOffsetMillimeters:0}mm",
                TrialNumber,
                sourcePosition,
                analyticEndpoint,
                CruiseSpeed,
                0f);
            _recorder.Start();
            try
            {
                _task = new DriveTask(controller.Track(), null, true);
                _task.Wait();
                Thread.Sleep(300);
            }
            finally
            {
                _task?.Stop();
                _recorder?.UpdateCommand(0f, 0f);
                _recorder?.StopAndSave();
                _task = null;
                _recorder = null;
            }
        }

        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0f, 0f);
            _recorder?.StopAndSave();
        }

        /// <summary>
        /// Local x points along the heading and local y points to its left. Example: at heading
        /// 90°, local (1000,400) maps to origin + (-400,1000).
        /// </summary>
        private static Vector2 LocalToWorld(Vector2 origin, double headingRadians, float localX, float localY)
        {
            float cos = (float)Math.Cos(headingRadians);
            float sin = (float)Math.Sin(headingRadians);
            return new Vector2(
                origin.X + localX * cos - localY * sin,
                origin.Y + localX * sin + localY * cos);
        }
    }

    /// <summary>
    /// Moves both clamp arms to stored target positions. Close selects the upper positions when
    /// true and the lower ones when false.
    /// </summary>
    public abstract class ClampMovementTestBase : MovementTest
    {
        /// <summary>
        /// Passed to ClampToTarget as its time limit, in seconds.
        /// </summary>
        public float TimeoutSeconds = 30f;
        private DriveTask _task;

        protected abstract bool Close { get; }

        public override void Test()
        {
            float leftTarget = Close ? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LeftArmUpperPos
                                     : MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LeftArmLowerPos;
            float rightTarget = Close ? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RightArmUpperPos
                                      : MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RightArmLowerPos;
            // A non-finite target cancels the test before any arm task starts.
            if (float.IsNaN(leftTarget) || float.IsInfinity(leftTarget) ||
                float.IsNaN(rightTarget) || float.IsInfinity(rightTarget))
            {
                Console.WriteLine("夹臂目标位置无效，取消夹臂运动测试。");
                return;
            }

            // Clears any earlier clamp task and zeroes both arm speeds before the new move starts.
            TestStop();
            Console.WriteLine("开始夹臂" + (Close ? "夹紧" : "打开") + "测试：" +
                              String.Format("左目标={0}，右目标={1}", leftTarget, rightTarget));
            DriveTask task = new DriveTask(new ClampToTarget
            {
                LeftClampTarget = leftTarget,
                RightClampTarget = rightTarget,
                TimeoutSeconds = TimeoutSeconds
            }.Get());
            // The field lets TestStop reach the running task. The local variable lets the finally
            // block recognize this run's own task.
            _task = task;
            try
            {
                task.Wait();
            }
            finally
            {
                // Arm speeds are zeroed on every exit, including when Wait throws.
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0f;
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0f;
                // The field is cleared only if it still holds this run's task, so a task stored
                // later by another call is not lost.
                if (ReferenceEquals(_task, task)) _task = null;
            }
        }

        public override void TestStop()
        {
            // 停止任务，再清零左右臂速度。
            _task?.Stop();
            // The field is cleared after Stop so a second call does not stop the same task again.
            _task = null;
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0f;
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0f;
        }
    }

    [MovementTest(name = "夹臂关闭测试")]
    public sealed class TestClampOpenMovement : ClampMovementTestBase
    {
        protected override bool Close => false;
    }

    [MovementTest(name = "夹臂启动测试")]
    public sealed class TestClampCloseMovement : ClampMovementTestBase
    {
        protected override bool Close => true;
    }

    /// <summary>
    /// One logged row: elapsed time, the Detour pose (x, y, theta), and the commanded speeds, given
    /// both as speed plus angular speed and as vx, vy plus angular speed.
    /// </summary>
    public sealed class TrackingSample
    {
        public double ElapsedSeconds;
        public double DetourX;
        public double DetourY;
        public double DetourTheta;

        public float CommandSpeed;
        public float CommandVx;
        public float CommandVy;
        public float CommandAngularSpeed;
    }
}
