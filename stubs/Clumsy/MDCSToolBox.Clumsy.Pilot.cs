// Stand-in for the maker's MDCSToolBox.Clumsy pilot base classes (closed, not available): BasicPilotBase (the
// pilot's chassis), MultiWheelPilotDefinition<,> (the pilot singleton Self and its config Conf), MultiWheelPilotConfig
// (the toolbox's motion-controller tunables). Called members only.
using CommonUsage.Chassis;

namespace MDCSToolBox.Clumsy.Pilot
{
    public class BasicPilotBase
    {
        /// <summary>The pilot's chassis, built by the host before StandardInit.</summary>
        public static AbstractChassis Chassis;
    }
}

namespace MDCSToolBox.Clumsy.Pilot.MultiWheel
{
    using MDCSToolBox.Clumsy.Pilot;

    public class MultiWheelPilotDefinition<TConf, TSelf> : BasicPilotBase
    {
        // Declared here (not on a base): `using static` on this class must see them.
        public static TSelf Self;
        public static TConf Conf;

        // Set by the dispatcher's calls (AGV); the host acts on them.
        public bool GhostMode, OpenChargeByClumsy;
        public int AreaChoose, IOObstacleArea = -1;
        public float SlowDistance, StopDistance;

        public virtual void StandardInit() { }
    }

    /// <summary>Tunables of the toolbox's geometric motion controller (mm, m/s, deg).</summary>
    public class MultiWheelPilotConfig
    {
        public float SlowDistance = 500f;
        public float SlowingPow = 0.5f;
        public float FinishDistance = 20f;
        public float FinishSpeed = 0.03f;
        public float FirstThAccuracy = 3f;
        public float FirstRotateSpeedFac = 1f;
        public float FirstRotateMaxSpeed = 20f;
        public float NotContinuousAngle = 30f;
        public bool MotionDebugPrint = false;
        public bool DebugCurvature = false;
        public float PowerSteeringLookAhead = 300f;
        public float SpeedLookAhead = 500f;
        public float SpeedLookAheadCurveDiff = 30f;
        public float SpeedLookBackCurveDiff = 30f;
        public float SpeedLimitCurveDiffMin = 10f;
        public float SpeedLimitCurveMin = 0.1f;
        public float MaxRotateSpeedCurveLimit = 20f;
        public float MaxRotateAccCurveLimit = 40f;
        public float GcpThetaThreshold = 60f;
        public float DthLinearFac = 1f;
        public float DthLinearThreshold = 10f;
        public float BiasFac = 1f;
        public float BiasThreshold = 300f;
    }
}
