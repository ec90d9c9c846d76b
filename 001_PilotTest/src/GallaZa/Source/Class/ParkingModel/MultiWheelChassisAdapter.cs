/*
 * Wraps a MultiWheelChassis for one vehicle. It checks that inputs are finite and fit in a float,
 * converts angular values from radians to degrees, and forwards meter-based speeds as floats.
 * State is shared through the chassis origin bias. ResetToBodyFrame or ActivateMotionFrame writes
 * the bias; the body-frame methods then require zero bias, and SendVirtualAckermannMotion requires
 * a bias matching its motion direction. Otherwise these methods throw before issuing any motion.
 * Every drive call that reports rejection is followed by PredefinedDriveStop.
 */
using System;
using CommonUsage.Chassis;
using System.Collections.Generic;

namespace GallaZa.Shared
{
    public sealed class MultiWheelChassisAdapter
    {
        private const double RadiansToDegrees = 180.0 / Math.PI;
        /// <summary>
        /// Bias X, Y and Th are compared against this tolerance in the chassis's own units, with Th
        /// in degrees.
        /// </summary>
        private const float BiasTolerance = 0.001f;
        private readonly MultiWheelChassis _chassis;

        public int VehicleId { get; }
        public double MaximumWheelRadiusMeters { get; }
        public double HalfWheelBaseMeters { get; }
        public double HalfTrackWidthMeters { get; }

        /// <summary>
        /// 包装底盘；半轴距、半轮距和最大轮半径（米）取自各舵轮的安装位置（毫米）。
        /// </summary>
        public MultiWheelChassisAdapter(MultiWheelChassis chassis, int vehicleId)
        {
            _chassis = chassis;
            VehicleId = vehicleId;
            // Takes the largest absolute X, the largest absolute Y and the largest distance from
            // center across all steer wheels. For example, a wheel at (800, -500) mm gives 0.8,
            // 0.5 and about 0.943 m. With no wheels, all three values stay 0.
            foreach (var steerWheel in chassis.GetSteerWheels())
            {
                var position = steerWheel.PhysicalPosition / 1000f;
                HalfWheelBaseMeters = Math.Max(HalfWheelBaseMeters, Math.Abs(position.X));
                HalfTrackWidthMeters = Math.Max(HalfTrackWidthMeters, Math.Abs(position.Y));
                MaximumWheelRadiusMeters = Math.Max(MaximumWheelRadiusMeters, position.Length());
            }
        }

        public double SteeringAlignmentSigmaDegrees
        {
            get => _chassis.SteeringAlignmentSigmaDegrees;
            set
            {
                // The value is stored as a float, so anything above float.MaxValue is rejected
                // along with zero, negative and non-finite values.
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value > float.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(value),
                        "Steering alignment sigma must be a positive finite value.");
                }

                _chassis.SteeringAlignmentSigmaDegrees = (float)value;
            }
        }

        /// <summary>
        /// The body frame is the motion frame with direction 0, which means zero X and Y bias and a
        /// Th of 0°.
        /// </summary>
        private void EnsureBodyFrameIsActive()
        {
            EnsureMotionFrameIsActive(0);
        }

        /// <summary>
        /// Throws if the chassis bias does not match the requested direction, so an out-of-date
        /// frame is never driven.
        /// </summary>
        private void EnsureMotionFrameIsActive(double motionDirectionRadians)
        {
            ValidateFinite(motionDirectionRadians, nameof(motionDirectionRadians));
            // The bias angle is the negated, normalized direction in degrees. For example, a
            // direction of π/2 requires Th = -90°.
            var targetOriginTh = (float)(-FrameTransform2D.NormalizeAngle(motionDirectionRadians) * RadiansToDegrees);
            var bias = _chassis.GetOriginBias();
            // Wrapping before comparing lets equivalent angles match: a stored Th of 270° against
            // a target of -90° gives a difference of 360°, which becomes 0.
            var thDifference = NormalizeDegrees(bias.Z - targetOriginTh);
            var isActive = Math.Abs(bias.X) <= BiasTolerance
                && Math.Abs(bias.Y) <= BiasTolerance
                && Math.Abs(thDifference) <= BiasTolerance;
            if (!isActive)
            {
                throw new InvalidOperationException(
                    "MultiWheelChassis当前运动坐标系与命令不一致。" +
                    $"当前偏置为X={bias.X}, Y={bias.Y}, Th={bias.Z}°，" +
                    $"期望Th={targetOriginTh}°。");
            }
        }

        /// <summary>
        /// Subtracts the nearest multiple of 360, giving a result in [-180, 180]. For example, 350
        /// becomes -10.
        /// </summary>
        private static float NormalizeDegrees(float degrees)
        {
            return (float)(degrees - Math.Round(degrees / 360.0) * 360.0);
        }

        private static void ValidateTwist(Twist2D twist)
        {
            ValidateFinite(twist.VxMetersPerSecond, nameof(twist.VxMetersPerSecond));
            ValidateFinite(twist.VyMetersPerSecond, nameof(twist.VyMetersPerSecond));
            ValidateFinite(twist.OmegaRadiansPerSecond, nameof(twist.OmegaRadiansPerSecond));
        }

        private static void ValidateFinite(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, "底盘速度命令不能是NaN或无穷大。");
            }
            // Values are later cast to float, so anything outside the float range is rejected here
            // rather than overflowing to infinity.
            if (value > float.MaxValue || value < float.MinValue)
            {
                throw new ArgumentOutOfRangeException(parameterName, "底盘速度命令超过float可表示范围。");
            }
        }

        public string LastFailureReason => _chassis.LastMotionDecomposeFailureReason;

        /// <summary>
        /// Call this before Send, SendRotateMotion, the parallel-wheel methods or the spin methods.
        /// Without it, they throw whenever a motion frame is active.
        /// </summary>
        public void ResetToBodyFrame()
        {
            ActivateMotionFrame(0);
        }

        /// <summary>
        /// Uses the same match test as EnsureMotionFrameIsActive and writes the bias only on a
        /// mismatch, so repeated calls with the same direction leave the chassis untouched.
        /// </summary>
        public void ActivateMotionFrame(double motionDirectionRadians)
        {
            ValidateFinite(motionDirectionRadians, nameof(motionDirectionRadians));
            var targetOriginTh = (float)(-FrameTransform2D.NormalizeAngle(motionDirectionRadians) * RadiansToDegrees);
            var bias = _chassis.GetOriginBias();
            var thDifference = NormalizeDegrees(bias.Z - targetOriginTh);
            var alreadyActive = Math.Abs(bias.X) <= BiasTolerance
                && Math.Abs(bias.Y) <= BiasTolerance
                && Math.Abs(thDifference) <= BiasTolerance;
            if (!alreadyActive)
            {
                _chassis.SetOriginBias(0, 0, targetOriginTh);
            }
        }

        /// <summary>
        /// Returns false on rejection, and the drive has then been stopped.
        /// </summary>
        public bool Send(ChassisCommand command, TimeSpan? interval = null)
        {
            // Refuses a command meant for another vehicle before anything is sent to the hardware.
            if (command.VehicleId != VehicleId)
            {
                throw new InvalidOperationException(
                    $"命令车辆编号{command.VehicleId}与适配器车辆编号" +
                    $"{VehicleId}不一致。");
            }

            ValidateTwist(command.BodyTwist);
            EnsureBodyFrameIsActive();
            // Linear speeds pass through unchanged as floats. Only the angular rate is converted,
            // from rad/s to deg/s.
            var vxCounts = (float)(command.BodyTwist.VxMetersPerSecond);
            var vyCounts = (float)(command.BodyTwist.VyMetersPerSecond);
            var omegaCounts = (float)(command.BodyTwist.OmegaRadiansPerSecond * RadiansToDegrees);
            var accepted = _chassis.SendXYThSpeed(vxCounts, vyCounts, omegaCounts, interval
            );

            if (!accepted)
            {
                _chassis.PredefinedDriveStop();
            }

            return accepted;
        }

        /// <summary>
        /// 在车体坐标系下让车体绕自身中心原地自转。
        /// </summary>
        public bool SendRotateMotion(double omegaRadiansPerSecond, TimeSpan? interval = null)
        {
            ValidateFinite(omegaRadiansPerSecond, nameof(omegaRadiansPerSecond));
            EnsureBodyFrameIsActive();
            var accepted = _chassis.SendRotateMotion(
                (float)(omegaRadiansPerSecond * RadiansToDegrees),
                interval,
                0,
                0,
                0);
            if (!accepted)
            {
                _chassis.PredefinedDriveStop();
            }

            return accepted;
        }

        /// <summary>
        /// Builds a body-frame twist of the given speed along the motion direction, with ω =
        /// v·tan(δ)/L. For example, speed 1, steering 0.1 rad and L 1 give ω ≈ 0.1003 rad/s. The
        /// command then goes through Send, so the body frame must be active.
        /// </summary>
        public bool SendVirtualAckermann(
            double motionDirectionRadians,
            double speedMetersPerSecond,
            double steeringRadians,
            double virtualHalfWheelBaseMeters,
            TimeSpan? interval = null)
        {
            ValidateFinite(motionDirectionRadians, nameof(motionDirectionRadians));
            ValidateFinite(speedMetersPerSecond, nameof(speedMetersPerSecond));
            ValidateFinite(steeringRadians, nameof(steeringRadians));
            ValidateFinite(virtualHalfWheelBaseMeters, nameof(virtualHalfWheelBaseMeters));
            if (virtualHalfWheelBaseMeters <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(virtualHalfWheelBaseMeters),
                    "虚拟阿克曼半轴距必须是正数。");
            }
            // Near ±90° the cosine approaches 0 and tan(δ) grows without bound, so angles with
            // |cos| below 1e-6 are rejected.
            var duty = Math.Cos(steeringRadians);
            if (Math.Abs(duty) < 1e-6)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(steeringRadians),
                    "虚拟阿克曼转向角不能达到正负90度。");
            }

            var vx = speedMetersPerSecond * Math.Cos(motionDirectionRadians);
            var vy = speedMetersPerSecond * Math.Sin(motionDirectionRadians);
            var omega = speedMetersPerSecond*Math.Tan(steeringRadians)/virtualHalfWheelBaseMeters;
            var command = new ChassisCommand(
                VehicleId,
                new Twist2D(vx, vy, omega));
            return Send(command, interval);
        }

        /// <summary>
        /// 在与运动方向一致且已激活的运动坐标系下，按速度和前后相反的转向角
        /// 下达虚拟阿克曼运动命令；运行时不改写坐标偏置。
        /// </summary>
        public bool SendVirtualAckermannMotion(
            double motionDirectionRadians,
            double speedMetersPerSecond,
            double steeringRadians,
            TimeSpan? interval = null)
        {
            ValidateFinite(motionDirectionRadians, nameof(motionDirectionRadians));
            ValidateFinite(speedMetersPerSecond, nameof(speedMetersPerSecond));
            ValidateFinite(steeringRadians, nameof(steeringRadians));
            // The frame check runs before the steering range check, so a frame mismatch is
            // reported first. ActivateMotionFrame must have been called with the same direction
            // beforehand.
            EnsureMotionFrameIsActive(motionDirectionRadians);
            if (Math.Abs(steeringRadians) >= Math.PI / 2.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(steeringRadians),
                    "虚拟阿克曼转向角必须位于正负90度以内。");
            }

            // The speed is sent as a float, and the steering angle is converted to degrees and
            // passed with opposite signs as the two angle arguments.
            var angleDegrees = (float)(steeringRadians * RadiansToDegrees);
            var accepted = _chassis.SendMotion(
                (float)speedMetersPerSecond,
                angleDegrees,
                -angleDegrees,
                interval,
                0,
                0,
                0,
                0);
            if (!accepted)
            {
                _chassis.PredefinedDriveStop();
            }

            return accepted;
        }

        public void RampStop(TimeSpan? interval = null)
        {
            _chassis.RampStop(interval);
        }

        public void StopImmediately()
        {
            _chassis.PredefinedDriveStop();
        }

        public void StopXYThDrivePreserveSteeringState()
        {
            _chassis.StopXYThDrivePreserveSteeringState();
        }

        /// <summary>
        /// Steers every wheel to one common angle in degrees within [-180, 180). For example, 3π/2
        /// becomes -90°. Returns false if there are no wheels or if any wheel's limits exclude the
        /// angle; both checks happen before anything is written.
        /// </summary>
        public bool PrepareParallelDirection(double directionRadians)
        {
            EnsureBodyFrameIsActive();
            var angle = (float)(FrameTransform2D.NormalizeAngle(directionRadians) * RadiansToDegrees);
            List<SteerWheel> steerWheels = _chassis.GetSteerWheels();
            if (steerWheels.Count == 0)
            {
                return false;
            }

            foreach (var steerWheel in steerWheels)
            {
                if (angle < steerWheel.AngleLowerLimit || angle > steerWheel.AngleUpperLimit)
                {
                    return false;
                }
            }

            // The drive is stopped before any wheel angle is written.
            _chassis.PredefinedDriveStop();
            foreach (var steerWheel in steerWheels)
            {
                steerWheel.WriteAngle(angle);
            }

            return true;
        }

        /// <summary>
        /// Compares each wheel's read angle against the target in degrees, using CommonMath.ThDiff.
        /// An empty wheel list yields true.
        /// </summary>
        public bool AreParallelWheelsAligned(double directionRadians, double toleranceRadians)
        {
            if (double.IsNaN(toleranceRadians) || double.IsInfinity(toleranceRadians) || toleranceRadians < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(toleranceRadians), "舵轮到位容差必须是非负有限值。");
            }

            EnsureBodyFrameIsActive();
            var targetDegrees = (float)(FrameTransform2D.NormalizeAngle(directionRadians) * RadiansToDegrees);
            var toleranceDegrees = (float)(Math.Abs(toleranceRadians) * RadiansToDegrees);
            var steerWheels = _chassis.GetSteerWheels();
            foreach (var steerWheel in steerWheels)
            {
                var difference = CommonUsage.Mathematics.CommonMath.ThDiff(targetDegrees, steerWheel.ReadAngle());
                if (Math.Abs(difference) > toleranceDegrees)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires the body frame, and stops the drive if the chassis reports that preparation
        /// failed.
        /// </summary>
        public bool PrepareSpin(TimeSpan? interval = null)
        {
            EnsureBodyFrameIsActive();
            var prepared = _chassis.PrepareRotateWheels(2f);
            if (!prepared)
            {
                _chassis.PredefinedDriveStop();
            }
            return prepared;
        }

        /// <summary>
        /// The default tolerance is π/90 rad, or 2°, and it is converted to degrees for the
        /// chassis. A rejected call stops the drive.
        /// </summary>
        public bool AdoptPreparedSpinForXYTh(double toleranceRadians = Math.PI / 90.0)
        {
            if (double.IsNaN(toleranceRadians) || double.IsInfinity(toleranceRadians) || toleranceRadians < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(toleranceRadians), "自转状态交接容差必须是非负有限值。");
            }

            EnsureBodyFrameIsActive();
            var accepted = _chassis.AdoptPreparedRotateWheelsForXYTh((float)(toleranceRadians * RadiansToDegrees));
            if (!accepted)
            {
                _chassis.PredefinedDriveStop();
            }
            return accepted;
        }

        /// <summary>
        /// Reads the chassis flag directly, with no frame check and no conversion.
        /// </summary>
        public bool AreSpinWheelsAligned => _chassis.LastRotateAligned;
    }
}
