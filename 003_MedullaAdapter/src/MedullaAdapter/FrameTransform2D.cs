/*
 * Planar rigid-body math on Pose2D values: wrapping angles, moving points and direction vectors
 * between frames, chaining and inverting poses, and rotating twists. A pose named
 * sourcePoseInTarget maps source coordinates into target coordinates by rotating by its yaw and
 * then adding its translation. The inverse methods undo exactly that. Compose and Inverse pass
 * every yaw they produce through NormalizeAngle, so their results stay in [-π, π).
 */
using System;
using System.Numerics;

namespace GallaZa.Shared;

public static class FrameTransform2D
{
    private const double TwoPi = Math.PI * 2.0;

    public static double NormalizeAngle(double angleRadians)
    {
        // Rejecting non-finite input stops NaN from spreading silently into poses and device
        // commands.
        if (double.IsNaN(angleRadians) || double.IsInfinity(angleRadians))
        {
            throw new ArgumentOutOfRangeException(
                nameof(angleRadians),
                "角度必须是有限数值。");
        }

        // C# % keeps the dividend's sign, leaving a value in (-2π, 2π); the two shifts then map it
        // into [-π, π). Example: 3π/2 becomes -π/2, -3π/2 becomes π/2, and exactly π becomes -π.
        angleRadians %= TwoPi;

        if (angleRadians >= Math.PI)
        {
            angleRadians -= TwoPi;
        }

        if (angleRadians < -Math.PI)
        {
            angleRadians += TwoPi;
        }

        return angleRadians;
    }

    public static double ShortestAngleDifference(
        double targetRadians,
        double currentRadians)
    {
        // Wrapping the raw difference yields the smaller turn: target 170° and current -170°
        // differ by 340°, which wraps to -20°.
        return NormalizeAngle(targetRadians - currentRadians);
    }

    /// <summary>
    /// Rotates by the yaw, then translates. Example: pose (1, 0, π/2) maps point (1, 0) to (1, 1).
    /// </summary>
    public static Point2D TransformPoint(
        Pose2D sourcePoseInTarget,
        Point2D pointInSource)
    {
        var cos = Math.Cos(sourcePoseInTarget.YawRadians);
        var sin = Math.Sin(sourcePoseInTarget.YawRadians);

        var xMeters =
            sourcePoseInTarget.XMeters +
            cos * pointInSource.XMeters -
            sin * pointInSource.YMeters;

        var yMeters =
            sourcePoseInTarget.YMeters +
            sin * pointInSource.XMeters +
            cos * pointInSource.YMeters;

        return new Point2D(xMeters, yMeters);
    }

    /// <summary>
    /// Subtracts the translation, then rotates by minus the yaw (the transposed rotation), undoing
    /// TransformPoint for the same pose: (1, 1) under pose (1, 0, π/2) returns (1, 0).
    /// </summary>
    public static Point2D InverseTransformPoint(
        Pose2D sourcePoseInTarget,
        Point2D pointInTarget)
    {
        var deltaX =
            pointInTarget.XMeters - sourcePoseInTarget.XMeters;

        var deltaY =
            pointInTarget.YMeters - sourcePoseInTarget.YMeters;

        var cos = Math.Cos(sourcePoseInTarget.YawRadians);
        var sin = Math.Sin(sourcePoseInTarget.YawRadians);

        var xMeters =
            cos * deltaX + sin * deltaY;

        var yMeters =
            -sin * deltaX + cos * deltaY;

        return new Point2D(xMeters, yMeters);
    }

    /// <summary>
    /// Rotation only, with no translation, because velocities and directions do not depend on where
    /// a frame's origin sits.
    /// </summary>
    public static Point2D TransformVector(
        Pose2D sourcePoseInTarget,
        Point2D vectorInSource)
    {
        var cos = Math.Cos(sourcePoseInTarget.YawRadians);
        var sin = Math.Sin(sourcePoseInTarget.YawRadians);

        var xMeters =
            cos * vectorInSource.XMeters -
            sin * vectorInSource.YMeters;

        var yMeters =
            sin * vectorInSource.XMeters +
            cos * vectorInSource.YMeters;

        return new Point2D(xMeters, yMeters);
    }

    /// <summary>
    /// Chains two poses: the child's origin is moved into the parent frame and the yaws add.
    /// Composing a pose with its Inverse gives the identity up to rounding.
    /// </summary>
    public static Pose2D Compose(
        Pose2D parentFromMiddle,
        Pose2D middleFromChild)
    {
        var transformedPosition =
            TransformPoint(parentFromMiddle, middleFromChild.Position);

        return new Pose2D(
            transformedPosition.XMeters,
            transformedPosition.YMeters,
            NormalizeAngle(
                parentFromMiddle.YawRadians +
                middleFromChild.YawRadians));
    }

    /// <summary>
    /// Computes -(Rᵀ·t) with the negated yaw, which is the parent's pose expressed in the child
    /// frame.
    /// </summary>
    public static Pose2D Inverse(Pose2D childPoseInParent)
    {
        var cos = Math.Cos(childPoseInParent.YawRadians);
        var sin = Math.Sin(childPoseInParent.YawRadians);

        var xMeters =
            -cos * childPoseInParent.XMeters -
            sin * childPoseInParent.YMeters;

        var yMeters =
            sin * childPoseInParent.XMeters -
            cos * childPoseInParent.YMeters;

        return new Pose2D(
            xMeters,
            yMeters,
            NormalizeAngle(-childPoseInParent.YawRadians));
    }

    public static Pose2D TransformPose(
        Pose2D sourcePoseInTarget,
        Pose2D poseInSource)
    {
        return Compose(sourcePoseInTarget, poseInSource);
    }

    /// <summary>
    /// 将线速度旋转到目标坐标系，角速度保持不变。
    /// </summary>
    public static Twist2D TransformTwistAtSamePoint(
        Pose2D sourcePoseInTarget,
        Twist2D twistInSource)
    {
        // No ω×r term is added, so the result only describes motion at the same physical point;
        // the frame's translation plays no part.
        var linear =
            TransformVector(
                sourcePoseInTarget,
                new Point2D(
                    twistInSource.VxMetersPerSecond,
                    twistInSource.VyMetersPerSecond));

        return new Twist2D(
            linear.XMeters,
            linear.YMeters,
            twistInSource.OmegaRadiansPerSecond);
    }
}
