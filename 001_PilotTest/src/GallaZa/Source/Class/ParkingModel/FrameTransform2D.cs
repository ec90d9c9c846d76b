/*
 * Converts 2D points, direction vectors, poses and velocities between coordinate frames, and keeps
 * angles in radians within [-π, π). Every transform reads the pose's yaw through cos/sin and does
 * not require the yaw to be normalized first. NormalizeAngle is the shared step:
 * ShortestAngleDifference, Compose and Inverse all wrap their angle results through it. Compose
 * and Inverse build new poses from rotated positions, and TransformPose is the same operation as
 * Compose.
 */
using System;

namespace GallaZa.Shared
{
    /// <summary>
    /// Source表示“源坐标系”在“目标坐标系”中的位姿（等价于 T_target_source）。
    /// 点向量按列向量x=[x,y]ᵀ左乘旋转矩阵完成坐标变换。
    /// </summary>
    public static class FrameTransform2D
    {
        private const double TwoPi = Math.PI * 2.0;

        /// <summary>
        /// Wraps any finite angle into [-π, π): for example, 3π/2 becomes -π/2, π becomes -π, and
        /// -π stays -π.
        /// </summary>
        public static double NormalizeAngle(double angleRadians)
        {
            // Non-finite input is rejected because % on NaN or infinity would yield NaN instead of
            // a wrapped angle.
            if (double.IsNaN(angleRadians) || double.IsInfinity(angleRadians))
            {
                throw new ArgumentOutOfRangeException(nameof(angleRadians), "角度必须是有限数值。");
            }

            // C# % keeps the sign of the dividend, so the remainder lies in (-2π, 2π). A single
            // shift in either direction is then enough.
            angleRadians %= TwoPi;
            if (angleRadians >= Math.PI) angleRadians -= TwoPi;
            if (angleRadians < -Math.PI) angleRadians += TwoPi;
            return angleRadians;
        }

        /// <summary>
        /// Wraps the raw difference into [-π, π), so the result takes the short way round. For
        /// example, target 170° and current -170° give 340°, which becomes -20°.
        /// </summary>
        public static double ShortestAngleDifference(double targetRadians, double currentRadians)
        {
            return NormalizeAngle(targetRadians - currentRadians);
        }

        /// <summary>
        /// Computes R(yaw)·p + t. For example, pose (1, 0, π/2) maps source point (1, 0) to target
        /// point (1, 1).
        /// </summary>
        public static Point2D TransformPoint(Pose2D sourcePoseInTarget, Point2D pointInSource)
        {
            var cos = Math.Cos(sourcePoseInTarget.YawRadians);
            var sin = Math.Sin(sourcePoseInTarget.YawRadians);
            return new Point2D(
                sourcePoseInTarget.XMeters + cos * pointInSource.XMeters - sin * pointInSource.YMeters,
                sourcePoseInTarget.YMeters + sin * pointInSource.XMeters + cos * pointInSource.YMeters);
        }

        /// <summary>
        /// Exact inverse of TransformPoint, computed as Rᵀ·(p − t). Target point (1, 1) with pose
        /// (1, 0, π/2) gives back (1, 0).
        /// </summary>
        public static Point2D InverseTransformPoint(Pose2D sourcePoseInTarget, Point2D pointInTarget)
        {
            var translatedX = pointInTarget.XMeters - sourcePoseInTarget.XMeters;
            var translatedY = pointInTarget.YMeters - sourcePoseInTarget.YMeters;
            var cos = Math.Cos(sourcePoseInTarget.YawRadians);
            var sin = Math.Sin(sourcePoseInTarget.YawRadians);
            return new Point2D(
                cos * translatedX + sin * translatedY,
                -sin * translatedX + cos * translatedY);
        }

        /// <summary>
        /// Rotation only, without translation, so it suits velocities and offsets rather than
        /// positions.
        /// </summary>
        public static Point2D TransformVector(Pose2D sourcePoseInTarget, Point2D vectorInSource)
        {
            var cos = Math.Cos(sourcePoseInTarget.YawRadians);
            var sin = Math.Sin(sourcePoseInTarget.YawRadians);
            return new Point2D(
                cos * vectorInSource.XMeters - sin * vectorInSource.YMeters,
                sin * vectorInSource.XMeters + cos * vectorInSource.YMeters);
        }

        /// <summary>
        /// Chains T_parent_middle·T_middle_child: the child origin is moved into the parent frame
        /// and the yaws add, then wrap. For example, π/2 + π/2 gives π, which wraps to -π.
        /// </summary>
        public static Pose2D Compose(Pose2D parentFromMiddle, Pose2D middleFromChild)
        {
            var position = TransformPoint(parentFromMiddle, middleFromChild.Position);
            var yaw = NormalizeAngle(parentFromMiddle.YawRadians + middleFromChild.YawRadians);
            return new Pose2D(position.XMeters, position.YMeters, yaw);
        }

        /// <summary>
        /// The position is −Rᵀ·t, so Compose(p, Inverse(p)) returns the origin with zero yaw, up to
        /// rounding.
        /// </summary>
        public static Pose2D Inverse(Pose2D childPoseInParent)
        {
            var cos = Math.Cos(childPoseInParent.YawRadians);
            var sin = Math.Sin(childPoseInParent.YawRadians);
            return new Pose2D(
                -cos * childPoseInParent.XMeters - sin * childPoseInParent.YMeters,
                sin * childPoseInParent.XMeters - cos * childPoseInParent.YMeters,
                NormalizeAngle(-childPoseInParent.YawRadians));
        }

        public static Pose2D TransformPose(Pose2D sourcePoseInTarget, Pose2D poseInSource)
        {
            return Compose(sourcePoseInTarget, poseInSource);
        }

        /// <summary>
        /// 将同一点在源坐标系中的速度旋转到目标坐标系，角速度保持不变。
        /// </summary>
        public static Twist2D TransformTwistAtSamePoint(
            Pose2D sourcePoseInTarget,
            Twist2D twistInSource)
        {
            // Only the linear part is rotated and the pose translation is ignored, because the
            // velocity stays at the same physical point.
            var vector = TransformVector(
                sourcePoseInTarget,
                new Point2D(
                    twistInSource.VxMetersPerSecond,
                    twistInSource.VyMetersPerSecond));
            return new Twist2D(
                vector.XMeters,
                vector.YMeters,
                twistInSource.OmegaRadiansPerSecond);
        }
    }
}
