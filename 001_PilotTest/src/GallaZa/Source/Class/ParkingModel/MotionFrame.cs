/*
 * Defines the immutable value types used by the frame math and the chassis commands: points and
 * vectors, poses, planar velocities, single-vehicle commands, vehicle placements within a fleet,
 * and fleet-level motion requests. Lengths are in meters, angles in radians, and speeds in meters
 * or radians per second. None of the constructors validate or normalize their values, so a yaw
 * outside [-π, π) or a non-finite number is stored as given.
 */
namespace GallaZa.Shared
{
    /// <summary>
    /// Serves both as a position and as a free vector, as in FrameTransform2D.TransformVector.
    /// </summary>
    public readonly struct Point2D
    {
        public Point2D(double xMeters, double yMeters)
        {
            XMeters = xMeters;
            YMeters = yMeters;
        }

        public double XMeters { get; }
        public double YMeters { get; }

        public static Point2D Zero => new Point2D(0, 0);
    }

    /// <summary>
    /// The yaw is stored as passed; only FrameTransform2D results are normalized.
    /// </summary>
    public readonly struct Pose2D
    {
        public Pose2D(double xMeters, double yMeters, double yawRadians)
        {
            XMeters = xMeters;
            YMeters = yMeters;
            YawRadians = yawRadians;
        }

        public double XMeters { get; }
        public double YMeters { get; }
        public double YawRadians { get; }
        /// <summary>
        /// A new point is built on each read from the stored X and Y.
        /// </summary>
        public Point2D Position => new Point2D(XMeters, YMeters);
        public static Pose2D Identity => new Pose2D(0, 0, 0);
    }

    /// <summary>
    /// Holds linear velocity components along X and Y plus an angular rate. The frame these
    /// components belong to is set by whoever holds the value.
    /// </summary>
    public readonly struct Twist2D
    {
        public Twist2D(
            double vxMetersPerSecond,
            double vyMetersPerSecond,
            double omegaRadiansPerSecond)
        {
            VxMetersPerSecond = vxMetersPerSecond;
            VyMetersPerSecond = vyMetersPerSecond;
            OmegaRadiansPerSecond = omegaRadiansPerSecond;
        }

        public double VxMetersPerSecond { get; }
        public double VyMetersPerSecond { get; }
        public double OmegaRadiansPerSecond { get; }
        public static Twist2D Zero => new Twist2D(0, 0, 0);
    }

    /// <summary>
    /// 发送给单台AGV的连续速度命令。
    /// BodyTwist使用AGV本体坐标系。
    /// </summary>
    public readonly struct ChassisCommand
    {
        public ChassisCommand(int vehicleId, Twist2D bodyTwist)
        {
            VehicleId = vehicleId;
            BodyTwist = bodyTwist;
        }

        public int VehicleId { get; }
        public Twist2D BodyTwist { get; }
        /// <summary>
        /// A zero twist for the given vehicle, so a stop still carries the vehicle ID that adapters
        /// check.
        /// </summary>
        public static ChassisCommand Stop(int vehicleId) => new ChassisCommand(vehicleId, Twist2D.Zero);
    }

    /// <summary>
    /// Pairs a vehicle ID with that vehicle's pose in the fleet frame.
    /// </summary>
    public readonly struct VehicleLayout
    {
        public VehicleLayout(int vehicleId, Pose2D poseInFleet)
        {
            VehicleId = vehicleId;
            PoseInFleet = poseInFleet;
        }

        public int VehicleId { get; }
        public Pose2D PoseInFleet { get; }
    }

    /// <summary>
    /// 表示车队指定参考点在车队坐标系中的期望速度。
    /// </summary>
    public readonly struct FleetMotionCommand
    {
        public FleetMotionCommand(Point2D referencePointInFleet, Twist2D twistAtReferencePoint)
        {
            ReferencePointInFleet = referencePointInFleet;
            TwistAtReferencePoint = twistAtReferencePoint;
        }

        public Point2D ReferencePointInFleet { get; }
        public Twist2D TwistAtReferencePoint { get; }

        /// <summary>
        /// Zero linear velocity at the reference point makes that point the center of pure rotation
        /// at the given angular rate.
        /// </summary>
        public static FleetMotionCommand RotateAround(Point2D rotationCenterInFleet, double omegaRadiansPerSecond)
        {
            return new FleetMotionCommand(
                rotationCenterInFleet,
                new Twist2D(0, 0, omegaRadiansPerSecond));
        }

        public static FleetMotionCommand Stop() => new FleetMotionCommand(Point2D.Zero, Twist2D.Zero);
    }
}
