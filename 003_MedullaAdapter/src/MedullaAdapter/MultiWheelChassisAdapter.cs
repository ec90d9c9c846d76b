/*
 * Adapts body-frame commands in SI units to a MultiWheelChassis device library that works in
 * degrees, degrees per second and floats. Before acting, most calls check the chassis origin bias.
 * Send, SendRotateMotion, SendVirtualAckermann and the wheel preparation and alignment calls
 * require the body frame (zero bias), while SendVirtualAckermannMotion requires the frame rotated
 * to its motion direction. ResetToBodyFrame or ActivateMotionFrame must set that frame first, or
 * the check throws InvalidOperationException. When a drive send, spin preparation or spin adoption
 * reports failure, the adapter calls PredefinedDriveStop before returning false.
 */
using System;
using System.Numerics;
using CommonUsage.Chassis;

namespace GallaZa.Shared;

public sealed class MultiWheelChassisAdapter
{
    private const double RadiansToDegrees = 180.0 / Math.PI;
    /// <summary>
    /// Applies both to the X/Y bias and to the wrapped angle error in degrees.
    /// </summary>
    private const float BiasTolerance = 0.001f;

    private readonly MultiWheelChassis _chassis;

    public int VehicleId { get; }

    public double MaximumWheelRadiusMeters { get; }

    public double HalfWheelBaseMeters { get; }

    public double HalfTrackWidthMeters { get; }

    /// <summary>
    /// Only positive finite values that fit in a float are accepted, because the chassis stores the
    /// value as a float; the getter widens that float back to double.
    /// </summary>
    public double SteeringAlignmentSigmaDegrees
    {
        get => _chassis.SteeringAlignmentSigmaDegrees;
        set
        {
            if (double.IsNaN(value) ||
                double.IsInfinity(value) ||
                value <= 0.0 ||
                value > float.MaxValue)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value),
                    "Steering alignment sigma must be a positive finite value.");
            }

            _chassis.SteeringAlignmentSigmaDegrees = (float)value;
        }
    }

    /// <summary>
    /// Body frame means bias (0, 0, 0°), the same as the motion frame for direction zero.
    /// </summary>
    private void EnsureBodyFrameIsActive()
    {
        EnsureMotionFrameIsActive(0.0);
    }

    /// <summary>
    /// Throws instead of correcting the bias. The expected bias angle is the negated direction in
    /// degrees, so direction π/2 expects Th = -90°.
    /// </summary>
    private void EnsureMotionFrameIsActive(double motionDirectionRadians)
    {
        ValidateFinite(
            motionDirectionRadians,
            nameof(motionDirectionRadians));

        var expectedThetaDegrees = -(float)(
            FrameTransform2D.NormalizeAngle(motionDirectionRadians) *
            RadiansToDegrees);

        var bias = _chassis.GetOriginBias();

        // The wrapped difference treats -180° and +180° as equal: direction -π normalizes to -π
        // and expects +180°, and a stored -180° differs by -360°, which wraps to 0.
        var thetaError = NormalizeDegrees(bias.Z - expectedThetaDegrees);

        if (Math.Abs(bias.X) <= BiasTolerance &&
            Math.Abs(bias.Y) <= BiasTolerance &&
            Math.Abs(thetaError) <= BiasTolerance)
        {
            return;
        }

        throw new InvalidOperationException(
            $"MultiWheelChassis当前运动坐标系与命令不一致。" +
            $"当前偏置为X={bias.X}, Y={bias.Y}, Th={bias.Z}°，" +
            $"期望Th={expectedThetaDegrees}°。");
    }

    /// <summary>
    /// Subtracts the nearest multiple of 360: 350 becomes -10 and 725 becomes 5.
    /// </summary>
    private static float NormalizeDegrees(float degrees)
    {
        var normalized =
            degrees - Math.Round(degrees / 360.0) * 360.0;

        return (float)normalized;
    }

    private static void ValidateTwist(Twist2D twist)
    {
        ValidateFinite(
            twist.VxMetersPerSecond,
            nameof(twist.VxMetersPerSecond));

        ValidateFinite(
            twist.VyMetersPerSecond,
            nameof(twist.VyMetersPerSecond));

        ValidateFinite(
            twist.OmegaRadiansPerSecond,
            nameof(twist.OmegaRadiansPerSecond));
    }

    /// <summary>
    /// Values beyond ±float.MaxValue are rejected because the later float casts would turn them
    /// into infinity.
    /// </summary>
    private static void ValidateFinite(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "底盘速度命令不能是NaN或无穷大。");
        }

        if (value > float.MaxValue || value < -float.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "底盘速度命令超过float可表示范围。");
        }
    }

    /// <summary>
    /// Failure text the chassis recorded for its last failed motion decomposition.
    /// </summary>
    public string LastFailureReason => _chassis.LastMotionDecomposeFailureReason;

    public void ResetToBodyFrame()
    {
        ActivateMotionFrame(0.0);
    }

    /// <summary>
    /// Writes bias (0, 0, -direction in degrees) only when the current bias is off by more than the
    /// tolerance, so repeated calls with the same direction leave it alone. After a non-zero
    /// direction, the body-frame calls throw until ResetToBodyFrame is called.
    /// </summary>
    public void ActivateMotionFrame(double motionDirectionRadians)
    {
        ValidateFinite(
            motionDirectionRadians,
            nameof(motionDirectionRadians));

        var expectedThetaDegrees = -(float)(
            FrameTransform2D.NormalizeAngle(motionDirectionRadians) *
            RadiansToDegrees);

        var bias = _chassis.GetOriginBias();

        if (Math.Abs(bias.X) <= BiasTolerance &&
            Math.Abs(bias.Y) <= BiasTolerance &&
            Math.Abs(NormalizeDegrees(bias.Z - expectedThetaDegrees)) <=
            BiasTolerance)
        {
            return;
        }

        _chassis.SetOriginBias(0.0f, 0.0f, expectedThetaDegrees);
    }

    /// <summary>
    /// The vehicle id must match, the twist must be valid, and the body frame must be active before
    /// anything is sent; interval is forwarded unchanged.
    /// </summary>
    public bool Send(ChassisCommand command, TimeSpan? interval = null)
    {
        if (command.VehicleId != VehicleId)
        {
            throw new InvalidOperationException(
                $"命令车辆编号{command.VehicleId}与适配器车辆编号{VehicleId}不一致。");
        }

        ValidateTwist(command.BodyTwist);

        EnsureBodyFrameIsActive();

        var vx = (float)command.BodyTwist.VxMetersPerSecond;
        var vy = (float)command.BodyTwist.VyMetersPerSecond;

        // 内层设备库使用度每秒，上层仍坚持弧度每秒。
        var wz = (float)(
            command.BodyTwist.OmegaRadiansPerSecond *
            RadiansToDegrees);

        // A false result triggers PredefinedDriveStop before the false is returned to the caller.
        var sent = _chassis.SendXYThSpeed(vx, vy, wz, interval);

        if (!sent)
        {
            _chassis.PredefinedDriveStop();
        }

        return sent;
    }

    public bool SendRotateMotion(
        double omegaRadiansPerSecond,
        TimeSpan? interval = null)
    {
        // Example: 0.5 rad/s is sent as about 28.65 deg/s.
        ValidateFinite(omegaRadiansPerSecond, nameof(omegaRadiansPerSecond));

        EnsureBodyFrameIsActive();

        var sent = _chassis.SendRotateMotion(
            (float)(omegaRadiansPerSecond * RadiansToDegrees),
            interval);

        if (!sent)
        {
            _chassis.PredefinedDriveStop();
        }

        return sent;
    }

    public bool SendVirtualAckermann(
        double motionDirectionRadians,
        double speedMetersPerSecond,
        double steeringRadians,
        double virtualHalfWheelBaseMeters,
        TimeSpan? interval = null)
    {
        ValidateFinite(
            motionDirectionRadians,
            nameof(motionDirectionRadians));

        ValidateFinite(
            speedMetersPerSecond,
            nameof(speedMetersPerSecond));

        ValidateFinite(
            steeringRadians,
            nameof(steeringRadians));

        ValidateFinite(
            virtualHalfWheelBaseMeters,
            nameof(virtualHalfWheelBaseMeters));

        // Zero would divide by zero in the omega formula, and negative values are rejected too.
        if (virtualHalfWheelBaseMeters <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(virtualHalfWheelBaseMeters),
                "虚拟阿克曼半轴距必须是正数。");
        }

        // 虚拟阿克曼导数在正负90度处发散。
        // 数值接近正负90度时拒绝计算，
        // 不能继续生成角速度并让上层逼近理论上的无穷积分。
        var cosine = Math.Cos(steeringRadians);

        if (Math.Abs(cosine) < 1e-6)
        {
            throw new ArgumentOutOfRangeException(
                nameof(steeringRadians),
                "虚拟阿克曼转向角不能达到正负90度。");
        }

        // Speed is split along the motion direction in the body frame, and yaw rate follows ω =
        // v·tanδ / L. Example: v = 1 m/s, direction 0, δ = π/4, L = 0.5 m gives twist (1, 0, 2
        // rad/s), which Send passes on as about 114.6 deg/s.
        var vx =
            speedMetersPerSecond *
            Math.Cos(motionDirectionRadians);

        var vy =
            speedMetersPerSecond *
            Math.Sin(motionDirectionRadians);

        var omega =
            speedMetersPerSecond *
            Math.Tan(steeringRadians) /
            virtualHalfWheelBaseMeters;

        // Goes through Send, so the vehicle id check and the body-frame requirement also apply
        // here.
        return Send(
            new ChassisCommand(
                VehicleId,
                new Twist2D(vx, vy, omega)),
            interval);
    }

    public bool SendVirtualAckermannMotion(
        double motionDirectionRadians,
        double speedMetersPerSecond,
        double steeringRadians,
        TimeSpan? interval = null)
    {
        ValidateFinite(
            motionDirectionRadians,
            nameof(motionDirectionRadians));

        ValidateFinite(
            speedMetersPerSecond,
            nameof(speedMetersPerSecond));

        ValidateFinite(
            steeringRadians,
            nameof(steeringRadians));

        // Runs before the steering range test, so a frame mismatch is reported first; the caller
        // must have activated the motion frame for this same direction.
        EnsureMotionFrameIsActive(motionDirectionRadians);

        // 前驱舵轮接收正转向角，
        // 后驱舵轮接收反号角度。
        if (Math.Abs(steeringRadians) >= Math.PI / 2.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(steeringRadians),
                "虚拟阿克曼转向角必须位于正负90度以内。");
        }

        var steeringDegrees =
            (float)(steeringRadians * RadiansToDegrees);

        // Front and rear receive opposite angles, and exactly ±π/2 has already been rejected.
        // Example: δ = 0.2 rad gives about 11.46° at the front and -11.46° at the rear.
        var sent = _chassis.SendMotion(
            (float)speedMetersPerSecond,
            steeringDegrees,
            -steeringDegrees,
            interval);

        if (!sent)
        {
            _chassis.PredefinedDriveStop();
        }

        return sent;
    }

    /// <summary>
    /// Unlike the send methods, the stop calls make no frame check, so they work whatever bias is
    /// active.
    /// </summary>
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
    /// Wraps the direction to [-π, π) and converts it to degrees, so 3π/2 becomes -90°; a
    /// non-finite direction throws from NormalizeAngle. With no steer wheels it returns false.
    /// </summary>
    public bool PrepareParallelDirection(double directionRadians)
    {
        EnsureBodyFrameIsActive();

        // 方向调整逻辑仍使用弧度。
        var angleDegrees = (float)(
            FrameTransform2D.NormalizeAngle(directionRadians) *
            RadiansToDegrees);

        var wheels = _chassis.GetSteerWheels();

        if (wheels.Count == 0)
        {
            return false;
        }

        // Every wheel's limits are checked before any wheel is written, so an angle outside one
        // wheel's range leaves all of them untouched.
        foreach (var clockwiseWheel in wheels)
        {
            if (angleDegrees < clockwiseWheel.AngleLowerLimit ||
                angleDegrees > clockwiseWheel.AngleUpperLimit)
            {
                return false;
            }
        }

        // The drive is stopped only after the whole direction has passed the limit check, and
        // before any wheel angle is written.
        _chassis.PredefinedDriveStop();

        foreach (var clockwiseWheel in wheels)
        {
            clockwiseWheel.WriteAngle(angleDegrees);
        }

        return true;
    }

    /// <summary>
    /// Compares each wheel's read angle in degrees with the target; the first wheel outside
    /// tolerance returns false, and with no wheels the result is true.
    /// </summary>
    public bool AreParallelWheelsAligned(
        double directionRadians,
        double toleranceRadians)
    {
        if (double.IsNaN(toleranceRadians) ||
            double.IsInfinity(toleranceRadians) ||
            toleranceRadians < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(toleranceRadians),
                "舵轮到位容差必须是非负有限值。");
        }

        // 保留弧度容差接口。
        // 内部转换为设备库使用的度。
        EnsureBodyFrameIsActive();

        var desiredAngleDegrees = (float)(
            FrameTransform2D.NormalizeAngle(directionRadians) *
            180.0 /
            Math.PI);

        var toleranceDegrees = (float)(
            Math.Abs(toleranceRadians) *
            180.0 /
            Math.PI);

        var wheels = _chassis.GetSteerWheels();

        foreach (var wheel in wheels)
        {
            var actualAngleDegrees = wheel.ReadAngle();

            var error =
                desiredAngleDegrees - actualAngleDegrees;

            if (Math.Abs(error) > toleranceDegrees)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Requires the body frame; a failed preparation stops the drive and returns false.
    /// </summary>
    public bool PrepareSpin(TimeSpan? interval = null)
    {
        EnsureBodyFrameIsActive();

        var sent = _chassis.PrepareRotateWheels(2.0f);

        if (!sent)
        {
            _chassis.PredefinedDriveStop();
        }

        return sent;
    }

    /// <summary>
    /// The default tolerance is 2° given in radians (about 0.0349) and is converted back to degrees
    /// for the chassis. A negative or non-finite tolerance throws before the frame check.
    /// </summary>
    public bool AdoptPreparedSpinForXYTh(
        double toleranceRadians = 2.0 * Math.PI / 180.0)
    {
        if (double.IsNaN(toleranceRadians) ||
            double.IsInfinity(toleranceRadians) ||
            toleranceRadians < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(toleranceRadians),
                "自转状态交接容差必须是非负有限值。");
        }

        EnsureBodyFrameIsActive();

        // 交接容差仍以弧度进入上层。
        // 内部转换为设备库使用的度。
        var toleranceDegrees = (float)(
            toleranceRadians * RadiansToDegrees);

        var adopted =
            _chassis.AdoptPreparedRotateWheelsForXYTh(
                toleranceDegrees);

        if (!adopted)
        {
            _chassis.PredefinedDriveStop();
        }

        return adopted;
    }

    /// <summary>
    /// Reports the chassis' stored result from its most recent rotate alignment.
    /// </summary>
    public bool AreSpinWheelsAligned => _chassis.LastRotateAligned;
}
