/*
 * Runs fleet coordination for multi-wheel cars that move together as one rigid body. StandardInit
 * registers two binary HTTP handlers and starts a background thread that calls TickMultiVehicle
 * once per sync interval. The master car, whose master endpoint is "/", builds the fleet command
 * from manual, script or auto input. It infers the fleet center from the members' registered poses
 * and pushes a notification to every member. Each other car registers its own state with the
 * master every tick and follows the latest fresh notification. Each tick checks the stop and
 * alignment gates, then sends either an in-place rotation or a steer/crab motion with local pose
 * compensation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using CommonUsage;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using FundamentalLib;
using FundamentalLib.Utilities;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC
{
    /// <summary>
    /// One instance per car. The fleet loop thread, the HTTP handlers and outside callers all read
    /// and write these fields, so the shared ones are guarded by FleetLock,
    /// _multiVehicleNotificationLock or _neighborDetectLock.
    /// </summary>
    public class PilotDefinition:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>
    {
        #region Multi-vehicle coordination (元车队链路)

        /// <summary>
        /// Body length used only when MultiVehicleLoop starts, to build the rectangle drawn for
        /// each fleet member; MultiVehicleLoop copies it once, so changing it later does not redraw
        /// the contour.
        /// </summary>
        public float CarLength = 1472;
        public float CarWidth = 948;

        /// <summary>
        /// Manual fleet enable from IO. In TickMultiVehicle it is OR'ed with
        /// MultiVehicleScriptEnabled, and on followers also with the master's ManualEnabled flag,
        /// so clearing it alone does not always stop manual control.
        /// </summary>
        [AsLowerIO(desc = "启用（手动）多车联动")]
        public bool MultiVehicleManualEnabled = false;
        /// <summary>
        /// Manual fleet mode: 2 is in-place rotation, 1 is crab motion with front and rear at the
        /// same angle, and any other value is mode-0 steering with the rear angle mirroring the
        /// front.
        /// </summary>
        [AsLowerIO(desc = "（手动）多车联动模式")]
        public int MultiVehicleManualMode = 0;
        [FieldMember(desc = "多车联动已同步")]
        public bool MultiVehicleAligned = false;
        /// <summary>
        /// Remote-control ratios. When not script-driven they are clamped to [-1, 1] and scaled by
        /// the FleetManualMax* settings; Vy is used only in crab mode and Vth as either the steer
        /// or the rotate ratio.
        /// </summary>
        [AsLowerIO(desc = "多车联动：遥控器Vx比例")]
        public float MultiVehicleManualVx = 0;
        [AsLowerIO(desc = "多车联动：遥控器Vy比例")]
        public float MultiVehicleManualVy = 0;
        [AsLowerIO(desc = "多车联动：遥控器Vth比例")]
        public float MultiVehicleManualVth = 0;
        /// <summary>
        /// Remote hold. It applies only on the master and only when not script-driven; it forces
        /// mode 0 and zeroes every command for that tick.
        /// </summary>
        [AsLowerIO(desc = "多车联动：遥控暂停")]
        public bool MultiVehicleHold = false;
        /// <summary>
        /// When set, the script mode and velocities replace the manual IO values and are used
        /// unscaled, so Vx is a speed, Vy a crab angle and Vth a steer angle or omega.
        /// </summary>
        [FieldMember(desc = "多车联动：脚本驱动使能")]
        public bool MultiVehicleScriptEnabled = false;
        [FieldMember(desc = "多车联动：脚本驱动模式")]
        public int MultiVehicleScriptMode = 0;
        [FieldMember(desc = "多车联动：脚本驱动Vx")]
        public float MultiVehicleScriptVx = 0;
        [FieldMember(desc = "多车联动：脚本驱动Vy")]
        public float MultiVehicleScriptVy = 0;
        [FieldMember(desc = "多车联动：脚本驱动Vth")]
        public float MultiVehicleScriptVth = 0;
        /// <summary>
        /// Auto-drive switch, read only on the master. TickMultiVehicle clears it on idle, on an
        /// auto-command timeout, or when no fleet member has a Detour pose; followers overwrite it
        /// from each notification.
        /// </summary>
        [AsUpperIO(desc = "多车联动：自动驾驶", timeOutReset = true)]
        public bool MultiVehicleAutoEnabled = false;
        /// <summary>
        /// Auto commands are used only while MultiVehicleAutoCmdTime is within the auto timeout, so
        /// a writer must refresh that time with every command or the fleet stops and auto is
        /// disabled.
        /// </summary>
        [FieldMember(desc = "多车联动：自动驾驶Vx")]
        public float MultiVehicleAutoVx = 0;
        [FieldMember(desc = "多车联动：自动驾驶FrontTh")]
        public float MultiVehicleAutoFrontTh = 0;
        [FieldMember(desc = "多车联动：自动驾驶RearTh")]
        public float MultiVehicleAutoRearTh = 0;
        /// <summary>
        /// Last notification applied from the master. ApplyVehicleSyncNotification replaces it
        /// together with _multiVehicleLastNotifyTime under _multiVehicleNotificationLock, and the
        /// tick reads it under the same lock.
        /// </summary>
        public VehicleSyncNotification MultiVehicleNotification = null;
        // Published fleet-center pose: inferred from the members on the master, taken from the
        // master's notification on the other cars.
        [FieldMember(desc = "多车联动：车队姿态x")]
        public float CenterX = 0;
        [FieldMember(desc = "多车联动：车队姿态y")]
        public float CenterY = 0;
        [FieldMember(desc = "多车联动：车队姿态th")]
        public float CenterTh = 0;
        /// <summary>
        /// Ideal fleet pose from the auto source. The master publishes it as the center instead of
        /// the inferred one only in auto mode with MultiVehicleAutoUseIdealCenter set, and forwards
        /// it to followers in the notification.
        /// </summary>
        public bool MultiVehicleAutoHasIdeal = false;
        public float MultiVehicleAutoIdealX = 0;
        public float MultiVehicleAutoIdealY = 0;
        public float MultiVehicleAutoIdealTh = 0;
        /// <summary>
        /// Incremented once per notification the master builds; BeginFleetMotionWarmup reads it
        /// with Interlocked.Read as a baseline that followers must pass.
        /// </summary>
        private long _multiVehicleNotifySeq = 0;
        [AsUpperIO(desc = "左夹臂下发速度")]
        public float SpeedLeftArm;
        [AsUpperIO(desc = "右夹臂下发速度")]
        public float SpeedRightArm;
        [AsLowerIO(desc = "左夹臂实际位置")]
        public float ActualPosLeftArm;
        [AsLowerIO(desc = "右夹臂实际位置")]
        public float ActualPosRightArm;
        [AsLowerIO(desc = "左前左轮实际位置")]
        public float LFLActualPos;
        [AsLowerIO(desc = "左前右轮实际位置")]
        public float LFRActualPos;
        [AsLowerIO(desc = "右前左轮实际位置")]
        public float RFLActualPos;
        [AsLowerIO(desc = "右前右轮实际位置")]
        public float RFRActualPos;
        [AsLowerIO(desc = "左后左轮实际位置")]
        public float LRLActualPos;
        [AsLowerIO(desc = "左后右轮实际位置")]
        public float LRRActualPos;
        [AsLowerIO(desc = "右后左轮实际位置")]
        public float RRLActualPos;
        [AsLowerIO(desc = "右后右轮实际位置")]
        public float RRRActualPos;
        [AsLowerIO(desc = "左夹臂低限位")]
        public float LeftArmLowerPos;
        [AsLowerIO(desc = "左夹臂高限位")]
        public float LeftArmUpperPos;
        [AsLowerIO(desc = "右夹臂低限位")]
        public float RightArmLowerPos;
        [AsLowerIO(desc = "右夹臂高限位")]
        public float RightArmUpperPos;
        /// <summary>
        /// Current ramped steer angle for mode 0. It moves toward the target at SyncThAccPerSec,
        /// and the other modes, hold and idle reset it to 0 so steering restarts from straight.
        /// </summary>
        private float _multiVehicleAccumulateTh = 0;
        private bool _multiVehicleSyncInitialized = false;
        /// <summary>
        /// True after any active tick, so the ramp stop and the stop log on the way back to idle
        /// happen once, not on every idle tick.
        /// </summary>
        private bool _multiVehicleWasActive = false;
        /// <summary>
        /// Previous-tick rotate flag, used to detect the tick on which rotate mode is entered and
        /// clear both readiness flags then.
        /// </summary>
        private bool _multiVehicleRotateModeActive = false;
        /// <summary>
        /// Fallback tangent fraction used when a configured or received value is NaN, infinite or
        /// negative.
        /// </summary>
        private const float DefaultRotateCompTangentFrac = 0.1f;
        /// <summary>
        /// Last valid neighbour detection, kept only for the debug line; the values stay from the
        /// previous valid detection when the current one fails.
        /// </summary>
        private float _mvLastDetCenterX;
        private float _mvLastDetCenterY;
        private float _mvLastDetDir;
        private float _mvLastDetDist;
        /// <summary>
        /// Rotate compensation sent on the last rotate tick, zeroed in other modes; kept only for
        /// logging.
        /// </summary>
        private float _mvRotCompVx;
        private float _mvRotCompVy;
        private float _mvRotCompOmega;
        /// <summary>
        /// Rotation-center drift tracking: the start pose is taken on the first logged sample of a
        /// rotate episode and cleared by ResetMultiVehicleRotateCenterDrift.
        /// </summary>
        private bool _mvRotateCenterDriftActive = false;
        private float _mvRotateCenterStartX;
        private float _mvRotateCenterStartY;
        private float _mvRotateCenterStartTh;
        private float _mvRotateCenterMaxDrift;
        // In-place rotation PI integrators.
        private float _rotIntegX;
        private float _rotIntegY;
        private float _rotIntegTh;
        /// <summary>
        /// Largest |omega| seen in the current rotation episode. The compensation is scaled by
        /// current/peak, so it fades as the command ramps down, and the value is reset to 0
        /// whenever rotation stops.
        /// </summary>
        private float _rotOmegaPeak;
        // In-place rotation pose-displacement diagnostics.
        private float _rotPosePrevYaw1 = 0;
        private float _rotPosePrevYaw2 = 0;
        private bool _rotPoseEpisode = false;
        private float _rotPoseMid0X;
        private float _rotPoseMid0Y;
        /// <summary>
        /// All throttle timestamps start at MinValue, so the first call of each throttled log
        /// always writes.
        /// </summary>
        private DateTime _mvDbgLastLog = DateTime.MinValue;
        private DateTime _mvRotateCompLimitLastLog = DateTime.MinValue;
        private DateTime _mvRotateCenterLastLog = DateTime.MinValue;
        private DateTime _rotPiLastTime = DateTime.MinValue;
        private DateTime _rotPoseLastLog = DateTime.MinValue;
        private DateTime _rotPosePrevTime = DateTime.MinValue;
        private DateTime _mvDiskLastLog = DateTime.MinValue;
        private DateTime _mvRemoteInputLastLog = DateTime.MinValue;
        private DateTime _mvRemoteDecisionLastLog = DateTime.MinValue;
        private DateTime _mvNotifyApplyLastLog = DateTime.MinValue;
        private DateTime _mvRotateWheelOutputLastLog = DateTime.MinValue;
        /// <summary>
        /// Guards _neighborDetects and the guess fields; DetectNeighborBias is the only reader and
        /// writer shown.
        /// </summary>
        private readonly object _neighborDetectLock = new object();
        /// <summary>
        /// Each record holds the detection time and the two endpoints of the detected segment;
        /// records older than 1 s are dropped and at most the 10 newest are kept.
        /// </summary>
        private readonly List<(DateTime, Vector2, Vector2)> _neighborDetects = new List<(DateTime, Vector2, Vector2)>();
        /// <summary>
        /// Midpoint of the last detected segment, reused as the next search guess for 1 s after it
        /// was seen.
        /// </summary>
        private DateTime _neighborGuessTime = DateTime.MinValue;
        private System.Numerics.Vector2 _neighborGuess;
        private bool _neighborGuessValid = false;

        /// <summary>
        /// Called once per pilot start; the _multiVehicleSyncInitialized check inside keeps
        /// repeated calls from registering the handlers or starting the thread twice.
        /// </summary>
        public override void StandardInit()
        {
            InitMultiVehicleCoordination();
        }

        /// <summary>
        /// Immutable by convention: PublishFleetCenter always builds a new instance, so a reader
        /// holding one sees a consistent x/y/th and can age it by Tick.
        /// </summary>
        public sealed class FleetCenterSnapshot
        {
            public float X;
            public float Y;
            public float Th;
            public long Tick;
        }

        /// <summary>
        /// Volatile so that a new snapshot reference written on the tick thread is seen by other
        /// threads without a lock.
        /// </summary>
        private volatile FleetCenterSnapshot _fleetCenter = new FleetCenterSnapshot();
        public FleetCenterSnapshot GetFleetCenterSnapshot() => _fleetCenter;

        /// <summary>Publish the fleet-center pose as ONE atomic snapshot, so cross-thread readers never see
        /// a torn x/y/th mix. Fields stay legacy-visible for existing callers.</summary>
        private void PublishFleetCenter(float x, float y, float th)
        {
            // The legacy fields are written one by one and can be read half-updated; only the
            // snapshot reference is swapped in one step.
            CenterX = x; CenterY = y; CenterTh = th;
            _fleetCenter = new FleetCenterSnapshot { X = x, Y = y, Th = th, Tick = DateTime.Now.Ticks };
        }
        /// <summary>
        /// Car number to sync info. On the master it holds the master's own entry plus the
        /// registered members; on a follower ApplyVehicleSyncNotification replaces the whole
        /// dictionary. Readers must therefore take FleetLock and must not keep the reference across
        /// ticks.
        /// </summary>
        public Dictionary<int, VehicleSyncInfo> MultiVehicleFleet = new Dictionary<int, VehicleSyncInfo>();
        public readonly object FleetLock = new object();
        /// <summary>
        /// Last refresh time per car, used by PruneStaleFleetMembers for its time-to-live and by
        /// IsFleetMotionWarmupReady to require updates newer than the warmup start.
        /// </summary>
        private readonly Dictionary<int, DateTime> _multiVehicleFleetSeen = new Dictionary<int, DateTime>();
        /// <summary>
        /// Time of the last auto command; the master treats the auto velocities as stale once this
        /// is older than the auto timeout.
        /// </summary>
        public DateTime MultiVehicleAutoCmdTime = DateTime.MinValue;
        /// <summary>
        /// Seq of the last applied notification; -1 means none. It is reported back in
        /// BuildSelfInfo so the master's warmup check can confirm that each follower applied a
        /// newer notification.
        /// </summary>
        private long _multiVehicleAppliedSeq = -1;

        [AsLowerIO(desc = "车号")]
        public int CarNum = 1;

        /// <summary>
        /// Time base for the mode-0 steer ramp; every branch that resets the ramp also resets this,
        /// so the first ramp step after a reset uses a short dt.
        /// </summary>
        private DateTime _multiVehicleLastThTime = DateTime.Now;

        private readonly object _multiVehicleNotificationLock = new object();
        private DateTime _multiVehicleLastNotifyTime = DateTime.MinValue;

        /// <summary>
        /// Whether this car's steer wheels match the rotate targets. It is cleared on entering
        /// rotate mode, on a fleet stop in rotate mode, and when the active tolerance is broken,
        /// and it is reported to the master as RotateWheelsAligned.
        /// </summary>
        [FieldMember(desc = "多车联动：原地旋转本车舵轮已对齐")]
        public bool MultiVehicleRotateWheelsReady = true;

        /// <summary>
        /// Whether every fleet member reports aligned wheels while in rotate mode. Non-rotate modes
        /// force it true; the integrators only accumulate while it and the local flag are both set.
        /// </summary>
        [FieldMember(desc = "多车联动：原地旋转整队舵轮已对齐")]
        public bool MultiVehicleRotateFleetReady = true;

        [AsUpperIO(desc = "夹臂不同步报警")]
        public bool ClampOutOfSync = false;
        [AsUpperIO(desc = "从C往驱动器下使能")]
        public bool DisableFromC = false;
        [AsUpperIO(desc = "从C上复位")]
        public bool ResetFromC = false;
        [AsLowerIO(desc = "驱动轮使能状态")]
        public bool WheelAbleState = true;

        /// <summary>
        /// Result of the last chassis send. It is reported to the master, and any member reporting
        /// false adds a fleet stop on every car that sees it.
        /// </summary>
        private bool _multiVehicleMotionFeasible = true;
        private string _multiVehicleMotionInfeasibleReason = "";
        private DateTime _multiVehicleStopLastLog = DateTime.MinValue;
        /// <summary>
        /// Last rotation direction (+1 or -1), used to pre-align the wheels in the right sense when
        /// the requested omega is too small to give a direction.
        /// </summary>
        private float _multiVehicleRotateDirectionHint = 1f;
        private string _multiVehicleRotateAlignDetail = "";
        private DateTime _multiVehicleRotateAlignLastLog = DateTime.MinValue;

        /// <summary>
        /// Every diagnostic line is prefixed with the car number so that the logs of several cars
        /// can be merged.
        /// </summary>
        private void FleetDiag(string msg)
        {
            DLog.Log($"car{CarNum} {msg}", "FleetDiagClumsy");
        }

        /// <summary>
        /// Logs at most once per 200 ms the raw IO next to the effective values after the script
        /// override, so operator input can be told apart from what the tick actually used.
        /// </summary>
        private void LogMultiVehicleRemoteInput(bool isMaster, bool scriptOn, bool manualEnabled, bool autoEnabled,
            int manualMode, float manualVx, float manualVy, float manualVth)
        {
            DateTime now = DateTime.Now;
            if ((now - _mvRemoteInputLastLog).TotalMilliseconds < 200)
                return;
            _mvRemoteInputLastLog = now;

            int fleetCnt;
            lock (FleetLock)
            {
                fleetCnt = MultiVehicleFleet.Count;
            }
            // -1 marks "no notification yet"; it also makes notifFresh false, because freshness
            // needs a non-negative age.
            double notifyAgeMs = _multiVehicleLastNotifyTime == DateTime.MinValue
                ? -1
                : (now - _multiVehicleLastNotifyTime).TotalMilliseconds;
            // The same freshness window as TickMultiVehicle: with a 50 ms sync interval the window
            // is max(300, 250) = 300 ms, and with 100 ms it is 500 ms.
            bool notifFresh = notifyAgeMs >= 0 &&
                              notifyAgeMs < Math.Max(300, Conf.MultiVehicleSyncInterval * 5);
            DLog.Log(
                $"INPUT master={isMaster} " +
                $"endpoint={Conf.MultiVehicleMasterEndpoint} selfEndpoint={Conf.MultiVehicleSelfEndpoint} " +
                $"car={CarNum} " +
                $"rawEn={MultiVehicleManualEnabled} rawHold={MultiVehicleHold} " +
                $"rawMode={MultiVehicleManualMode} rawVx={MultiVehicleManualVx:0.000} " +
                $"rawVy={MultiVehicleManualVy:0.000} rawVth={MultiVehicleManualVth:0.000} " +
                $"scriptOn={scriptOn} effEn={manualEnabled} effMode={manualMode} " +
                $"effVx={manualVx:0.000} effVy={manualVy:0.000} effVth={manualVth:0.000} " +
                $"auto={autoEnabled} notifFresh={notifFresh} notifAgeMs={notifyAgeMs:0} " +
                $"fleetCnt={fleetCnt}/{Conf.MultiVehicleFleetNum}",
                "MultiVehicleRemoteDbg");
        }

        /// <summary>
        /// Decision log throttled to 200 ms. force bypasses the throttle but still moves the
        /// timestamp, so a forced line also delays the next unforced one.
        /// </summary>
        private void LogMultiVehicleRemoteDecision(string msg, bool force = false)
        {
            DateTime now = DateTime.Now;
            if (!force && (now - _mvRemoteDecisionLastLog).TotalMilliseconds < 200)
                return;
            _mvRemoteDecisionLastLog = now;
            DLog.Log($"car{CarNum} {msg}", "MultiVehicleRemoteDbg");
        }

        /// <summary>
        /// Dumps each steer wheel's target and read angle. Differential wheels show their left and
        /// right send speeds and other wheels a single speed, so wheel-level output can be checked
        /// during a rotation.
        /// </summary>
        private void LogRotateWheelOutputs(MultiWheelChassis chassis, string phase, float omega, bool force = false)
        {
            DateTime now = DateTime.Now;
            if (!force && (now - _mvRotateWheelOutputLastLog).TotalMilliseconds < 300)
                return;
            _mvRotateWheelOutputLastLog = now;

            List<SteerWheel> wheels = chassis.GetSteerWheels();
            List<string> parts = new List<string>();
            for (int i = 0; i < wheels.Count; i++)
            {
                SteerWheel wheel = wheels[i];
                if (wheel is DiffSteerWheel diff)
                {
                    parts.Add($"w{i}:tgt={diff.GetSendAngle():0.0} read={diff.ReadAngle():0.0} " +
                              $"L={diff.GetLeftSendSpeed():0.000} R={diff.GetRightSendSpeed():0.000}");
                }
                else
                {
                    parts.Add($"w{i}:tgt={wheel.GetSendAngle():0.0} read={wheel.ReadAngle():0.0} " +
                              $"v={wheel.GetSendSpeed():0.000}");
                }
            }

            DLog.Log($"car{CarNum} phase={phase} omega={omega:0.000} " + string.Join(" | ", parts),
                "MultiVehicleRotateWheelOutput");
        }

        /// <summary>
        /// The reason is stored only when the motion is infeasible and is forced to "" when
        /// feasible, so a stale reason is never reported after recovery.
        /// </summary>
        private void SetMultiVehicleMotionFeasible(bool feasible, string reason = "")
        {
            _multiVehicleMotionFeasible = feasible;
            _multiVehicleMotionInfeasibleReason = feasible ? "" : (reason ?? "");
        }

        /// <summary>
        /// Plain range clamp, used to bound the remote ratios to [-1, 1] before they are scaled.
        /// </summary>
        private static float ClampFloat(float value, float min, float max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Keeps the rotate readiness flags in step with the mode. Outside rotate mode the fleet
        /// flag is forced true, and both flags are cleared on the tick rotate mode is entered.
        /// Example: with ActiveOmega 0.5, a request of -3 sets the hint to -1, while a request of
        /// 0.2 leaves the hint unchanged.
        /// </summary>
        private void UpdateMultiVehicleRotateModeState(int fleetMode, bool active, float requestedOmega,
            RotateControlParams rotateParams)
        {
            bool rotateActive = active && fleetMode == 2;
            if (!rotateActive)
            {
                _multiVehicleRotateModeActive = false;
                // Only a fully inactive fleet resets the local wheel flag; an active non-rotate
                // mode keeps the value set by its own alignment check after SendMotion.
                if (!active)
                {
                    MultiVehicleRotateWheelsReady = true;
                    _multiVehicleRotateAlignDetail = "";
                }
                // Non-rotate modes do not participate in the fleet rotate release gate.
                // Keep them releasable even if a rotate alignment flag was already cleaned.
                MultiVehicleRotateFleetReady = true;
                _multiVehicleRotateDirectionHint = 1f;
                return;
            }

            // Clearing both flags on entry makes the fleet hold omega at 0 until every car has
            // re-aligned its wheels for rotation.
            if (!_multiVehicleRotateModeActive)
            {
                MultiVehicleRotateWheelsReady = false;
                MultiVehicleRotateFleetReady = false;
                _multiVehicleRotateAlignDetail = "rotate mode just entered";
            }
            _multiVehicleRotateModeActive = true;
            if (Math.Abs(requestedOmega) > rotateParams.ActiveOmega)
                _multiVehicleRotateDirectionHint = Math.Sign(requestedOmega);
        }

        /// <summary>
        /// Sends a rotate pose so the wheels turn toward their in-place targets, then checks
        /// alignment against the start tolerance. The return value is only whether the chassis
        /// accepted the motion; the alignment result goes to MultiVehicleRotateWheelsReady and the
        /// align detail.
        /// </summary>
        private bool PrepareMultiVehicleRotateWheels(MultiWheelChassis chassis, float requestedOmega,
            RotateControlParams rotateParams,
            float localCompensateX = 0f, float localCompensateY = 0f, float localCompensateTh = 0f,
            bool rampStop = true)
        {
            // Example: a request of -5 with ActiveOmega 0.5 gives hint -1; a request of 0 after a
            // previous hint of -1 keeps -1; a hint of 0 becomes +1 on the next line.
            int hint = Math.Abs(requestedOmega) > rotateParams.ActiveOmega ? Math.Sign(requestedOmega) : Math.Sign(_multiVehicleRotateDirectionHint);
            if (hint == 0) hint = 1;
            _multiVehicleRotateDirectionHint = hint;

            if (rampStop)
            {
                chassis.RampStop();
            }
            // When no rotation is requested, use a vanishing alignment speed in the hinted
            // direction so the wheel headings can still be solved while the body barely moves.
            float alignOmega = Math.Abs(requestedOmega) > rotateParams.ActiveOmega
                ? requestedOmega
                : 0.01f * hint;
            // With a request of 0 and hint -1, alignOmega is -0.01. The alignment check runs after
            // this send, so it compares the read angles with this tick's targets.
            bool ok = chassis.SendRotateMotion(alignOmega, TimeSpan.Zero, localCompensateX, localCompensateY, localCompensateTh);
            bool wheelAligned = TryCheckRotateWheelAlignment(chassis, rotateParams.StartWheelAlignDeg,
                out _multiVehicleRotateAlignDetail);
            bool ready = ok && wheelAligned;
            // On a failed send, the chassis decomposition reason, when present, replaces the
            // alignment detail, so the reported cause is the decomposition failure.
            if (!ok)
                _multiVehicleRotateAlignDetail = string.IsNullOrWhiteSpace(chassis.LastMotionDecomposeFailureReason)
                    ? _multiVehicleRotateAlignDetail
                    : chassis.LastMotionDecomposeFailureReason;
            MultiVehicleRotateWheelsReady = ready;

            DateTime now = DateTime.Now;
            // Throttled to 200 ms; the same summary goes to the debug log and the fleet
            // diagnostics.
            if ((now - _multiVehicleRotateAlignLastLog).TotalMilliseconds >= 200)
            {
                _multiVehicleRotateAlignLastLog = now;
                DLog.Log($"car{CarNum} ROTATE_PREPARE omegaReq={requestedOmega:0.000} alignOmega={alignOmega:0.000} " +
                         $"hint={hint} comp=({localCompensateX:0.0},{localCompensateY:0.0},{localCompensateTh:0.000}) " +
                         $"rampStop={rampStop} startTol={rotateParams.StartWheelAlignDeg:0.0} ok={ok} aligned={ready} detail={_multiVehicleRotateAlignDetail} " +
                         $"chassisReason={chassis.LastMotionDecomposeFailureReason}",
                    "MultiVehicleRemoteDbg");
                FleetDiag($"ROTATE_PREPARE omegaReq={requestedOmega:0.000} alignOmega={alignOmega:0.000} hint={hint} " +
                          $"comp=({localCompensateX:0.0},{localCompensateY:0.0},{localCompensateTh:0.000}) " +
                          $"startTol={rotateParams.StartWheelAlignDeg:0.0} ok={ok} aligned={ready} detail={_multiVehicleRotateAlignDetail}");
            }
            Hedingben.ToastText(ready
                    ? "车队原地旋转舵轮已对齐"
                    : "车队原地旋转舵轮预对齐中 " + _multiVehicleRotateAlignDetail,
                $"MultiVehicle{CarNum}-rotate-align");
            return ok;
        }

        /// <summary>
        /// Returns true when the largest absolute angle error over all steer wheels is within the
        /// tolerance. Example: errors 1.2 and 3.5 degrees with tolerance 3 give maxDth 3.5 and
        /// false. An empty wheel list gives 0 and true. If reading fails, the chassis' own
        /// LastRotateAligned is returned.
        /// </summary>
        private static bool TryCheckRotateWheelAlignment(MultiWheelChassis chassis, float toleranceDeg, out string detail)
        {
            try
            {
                List<SteerWheel> wheels = chassis.GetSteerWheels();
                float maxDiff = 0;
                List<string> parts = new List<string>();
                for (int i = 0; i < wheels.Count; i++)
                {
                    SteerWheel wheel = wheels[i];
                    float diff = (float)Math.Abs(CommonMath.ThDiff(wheel.ReadAngle(), wheel.GetSendAngle()));
                    maxDiff = Math.Max(maxDiff, diff);
                    parts.Add($"w{i}:{diff:0.0}");
                }
                detail = $"maxDth={maxDiff:0.0} tol={toleranceDeg:0.0} {string.Join(",", parts)}";
                return maxDiff <= toleranceDeg;
            }
            catch (Exception ex)
            {
                detail = $"read alignment failed: {ex.Message}";
                return chassis.LastRotateAligned;
            }
        }

        /// <summary>
        /// Stop log throttled to 500 ms unless forced. Each call logs to two channels and raises a
        /// toast.
        /// </summary>
        private void LogMultiVehicleStop(string reason, bool force = false)
        {
            DateTime now = DateTime.Now;
            if (!force && (now - _multiVehicleStopLastLog).TotalMilliseconds < 500)
                return;
            _multiVehicleStopLastLog = now;
            string msg = $"FLEET_STOP car={CarNum} reason={reason}";
            DLog.Log(msg, "MultiVehicleSafety");
            FleetDiag(msg);
            Hedingben.ToastText("Fleet stop: " + reason, $"MultiVehicle{CarNum}-stop");
        }

        // Detect the neighbor's two-leg segment and derive the bias relative to the expected position.
        // Detections are buffered for 1s (at most 10 records) and averaged; the last detection seeds
        // the next guess. No detection within 1s → no valid result.
        private (bool valid, float dx, float dy, float dth, float dist) DetectNeighborBias(float detectDistance)
        {
            // The search starts from the last detected midpoint when one was seen within 1 s;
            // otherwise it falls back to (TwoLegGuessX, 0).
            Vector2 defaultGuess = new Vector2(Conf.TwoLegGuessX, 0);
            DateTime now = DateTime.Now;
            Vector2 guess = (_neighborGuessValid && (now - _neighborGuessTime).TotalSeconds < 1.0)
                ? _neighborGuess
                : defaultGuess;
            LineSegment seg = TwoLegDetect.Detect(Conf.TwoLegLidarName, guess.X, TwoLegDetect.SetFilters(guess.X, guess.Y));

            Vector2 neighborCenter, myCenter, direction;
            float dir;
            Vector2 relCenter;
            float dx;
            float dy;
            float dth;
            float dist;
            lock (_neighborDetectLock)
            {
                if (seg != null)
                {
                    // Only successful detections are buffered and move the guess; a failed
                    // detection falls through to the averaging of the records still in the buffer.
                    _neighborDetects.Add((now, seg.Src, seg.Dst));
                    _neighborGuess = (seg.Src + seg.Dst) / 2f;
                    _neighborGuessValid = true;
                    _neighborGuessTime = now;
                }
                // Records older than 1 s are dropped every call, so a run of failures empties the
                // buffer after about 1 s and the result turns invalid.
                _neighborDetects.RemoveAll(r => (now - r.Item1).TotalSeconds > 1);
                int count = _neighborDetects.Count;
                if (count == 0)
                {
                    // The guess is invalidated too, so the next call searches from the default
                    // guess.
                    _neighborGuessValid = false;
                    Hedingben.ToastText($"邻车未检到 (guess x:{guess.X:F0} y:{guess.Y:F0})",
                        $"MultiVehicle{CarNum}-detect");
                    return (false, 0, 0, 0, 0);
                }
                // Records are appended in time order, so removing from the front keeps the 10
                // newest.
                if (count > 10) _neighborDetects.RemoveRange(0, count - 10);

                // Src endpoints are averaged into neighborCenter and Dst endpoints into myCenter,
                // which smooths single-scan noise over up to 10 records.
                neighborCenter = new Vector2(_neighborDetects.Average(r => r.Item2.X),
                    _neighborDetects.Average(r => r.Item2.Y));
                myCenter = new Vector2(_neighborDetects.Average(r => r.Item3.X),
                    _neighborDetects.Average(r => r.Item3.Y));
            }

            // dir is the segment direction in degrees plus 90, so a segment running from (2000,
            // 400) to (2000, -400) gives direction (0, -800), atan2 -90, dir 0 and dth 0, with
            // relCenter (2000, 0) and dist 2000.
            direction = myCenter - neighborCenter;
            relCenter = (neighborCenter + myCenter) / 2;
            dir = (float)(CommonMath.RoundTh(Math.Atan2(direction.Y, direction.X) / Math.PI * 180 + 90));
            // The bias point is relCenter moved by detectDistance along dir; its coordinates
            // become the x/y bias that the tick compares with the precision settings.
            Vector2 biasPoint = LessMath.Transform2D(relCenter, dir, detectDistance, 0, 0);
            dx = biasPoint.X;
            dy = biasPoint.Y;
            dth = (float)CommonMath.ThDiff(dir, 0);
            dist = relCenter.Length();

            // Stored for the periodic debug line, which prints the last valid detection even when
            // the current one failed.
            _mvLastDetCenterX = relCenter.X;
            _mvLastDetCenterY = relCenter.Y;
            _mvLastDetDir = dir;
            _mvLastDetDist = dist;

            Painter dp = UI.GetPainter("MultiVehicleDetectBias");
            dp.Clear();
            dp.DrawLine(Color.DeepPink, relCenter, biasPoint, false, false, 2);
            dp.DrawText(Color.Yellow, $"dx:{dx:F0} dy:{dy:F0} dth:{dth:F2}", relCenter.X, relCenter.Y);
            Hedingben.ToastText(
                $"[联动检测] lidar:{Conf.TwoLegLidarName} guess x:{guess.X:F0} y:{guess.Y:F0} | " +
                $"中心 x:{relCenter.X:F0} y:{relCenter.Y:F0} dir:{dir:F1} dist:{dist:F0} | 偏差 dx:{dx:F0} dy:{dy:F0} dth:{dth:F2}",
                $"MultiVehicle{CarNum}-detect");

            return (true, dx, dy, dth, dist);
        }

        /// <summary>
        /// Sets up networking once: both handlers decode binary bodies and hand them to the Apply
        /// methods, and the loop thread is started last. The HttpClient is shared by all sends and
        /// has a 2 s timeout.
        /// </summary>
        private void InitMultiVehicleCoordination()
        {
            if (_multiVehicleSyncInitialized) return;
            _multiVehicleSyncInitialized = true;

            HttpClient hc = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // Members post their state here every tick. A decode failure is logged and then
            // rethrown, so the server call fails instead of answering "ok".
            PicoHttpServer.AddPostByteHandler<string>("/multi-vehicle-register-bin", body =>
            {
                try
                {
                    (int registerCarNum, VehicleSyncInfo registerInfo) = VehicleSyncBinaryCodec.DecodeRegister(body);
                    ApplyVehicleSyncRegister(registerCarNum, registerInfo);
                    return "ok";
                }
                catch (Exception ex)
                {
                    DLog.Log("/multi-vehicle-register-bin error: " + ex.FormatEx(), "MultiVehicle");
                    throw;
                }
            });
            // The master posts notifications here; the handler answers "stale" for rejected
            // sequence numbers and "ok" otherwise.
            PicoHttpServer.AddPostByteHandler<string>("/multi-vehicle-notify-bin", body =>
            {
                try
                {
                    VehicleSyncNotification n = VehicleSyncBinaryCodec.DecodeNotification(body);
                    return ApplyVehicleSyncNotification(n);
                }
                catch (Exception ex)
                {
                    DLog.Log("/multi-vehicle-notify-bin error: " + ex.FormatEx(), "MultiVehicle");
                    throw;
                }
            });
            DLog.Log("MultiVehicle coordination initialized, starting loop thread", "MultiVehicle");
            Console.WriteLine($"[MultiVehicle] coordination initialized, starting loop thread");
            // A background thread, so it does not keep the process alive on shutdown.
            new Thread(() => MultiVehicleLoop(hc)) { Name = "MultiVehicle", IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on the HTTP handler thread; repeated registrations overwrite the entry and refresh
        /// its seen time, so the newest state always wins.
        /// </summary>
        private void ApplyVehicleSyncRegister(int carNum, VehicleSyncInfo info)
        {
            lock (FleetLock)
            {
                MultiVehicleFleet[carNum] = info;
                _multiVehicleFleetSeen[carNum] = DateTime.Now;
            }
        }

        /// <summary>
        /// Rejects a seq within 100 of the last applied one or below it. Seq 0 is always applied.
        /// Example: after 50 is applied, 50 and 30 are stale and 51 is applied. After 500, a seq of
        /// 3 is accepted because it is more than 100 below, so a sequence that restarts from a low
        /// value is taken again.
        /// </summary>
        private string ApplyVehicleSyncNotification(VehicleSyncNotification notification)
        {
            if (notification.Seq != 0 && notification.Seq <= _multiVehicleAppliedSeq &&
                notification.Seq > _multiVehicleAppliedSeq - 100)
                return "stale";
            _multiVehicleAppliedSeq = notification.Seq;
            MultiVehicleAligned = notification.Aligned;
            lock (FleetLock)
            {
                // A follower's fleet view comes only from the master: the dictionary is replaced
                // (null becomes empty) and every listed car is marked as seen now.
                MultiVehicleFleet = notification.Fleet ?? new Dictionary<int, VehicleSyncInfo>();
                DateTime now = DateTime.Now;
                foreach (int key in MultiVehicleFleet.Keys)
                    _multiVehicleFleetSeen[key] = now;
            }
            lock (_multiVehicleNotificationLock)
            {
                MultiVehicleNotification = notification;
                _multiVehicleLastNotifyTime = DateTime.Now;
            }

            // The apply log is throttled to 200 ms and records the rotate parameters so that
            // follower behaviour can be matched to what the master sent.
            DateTime applyNow = DateTime.Now;
            if ((applyNow - _mvNotifyApplyLastLog).TotalMilliseconds >= 200)
            {
                _mvNotifyApplyLastLog = applyNow;
                DLog.Log($"car{CarNum} NOTIFY_APPLY seq={notification.Seq} mode={notification.Mode} " +
                         $"omega={notification.FleetOmega:0.000} reqOmega={notification.RequestedFleetOmega:0.000} " +
                         $"released={notification.FleetMotionReleased} stop={notification.FleetStopActive} " +
                         $"reason={notification.FleetStopReason} useDetourCorr={notification.UseDetourCorrection} " +
                         $"rotParam(valid={notification.RotateParamsValid} xyP={notification.RotateCompXyFac:0.###} " +
                         $"xyI={notification.RotateCompXyIFac:0.###} xyMax={notification.RotateCompXyMax:0.#} " +
                         $"thP={notification.RotateCompThFac:0.###} thI={notification.RotateCompThIFac:0.###} " +
                         $"thMax={notification.RotateCompThMax:0.#} frac={notification.RotateCompTangentFrac:0.###} " +
                         $"startTol={notification.RotateStartWheelAlignDeg:0.#} activeTol={notification.RotateActiveWheelAlignDeg:0.#})",
                    "MultiVehicleRemoteDbg");
            }
            return "ok";
        }

        /// <summary>
        /// Builds the body rectangle centered on the car, hooks the chassis send-motion drawing to
        /// a painter, and then ticks forever. An exception in one tick is logged and the loop
        /// continues after the usual sleep.
        /// </summary>
        private void MultiVehicleLoop(HttpClient hc)
        {
            float carLength = CarLength;
            float carWidth = CarWidth;
            // Corners in order front-left, rear-left, rear-right, front-right; VisualizeFleet
            // relies on this order for its edges and diagonals.
            var contour = new List<Vector2>
            {
                new Vector2(carLength / 2, carWidth / 2),
                new Vector2(-carLength / 2, carWidth / 2),
                new Vector2(-carLength / 2, -carWidth / 2),
                new Vector2(carLength / 2, -carWidth / 2)
            };
            MultiWheelChassis chassis = (MultiWheelChassis)Chassis;
            Painter sendMotionPainter = UI.GetPainter("MultiWheelChassis-SendMotionVis");
            chassis.SendMotionVisualizer = new Visualizer
            {
                LineAction = (color, src, dst, startArrow, endArrow, width) => sendMotionPainter.DrawLine(color, src, dst, startArrow, endArrow, width),
                TextAction = (color, str, pos) => sendMotionPainter.DrawText(color, str, (ClumsyCore.Utilities.Vector)pos),
                Clear = () => sendMotionPainter.Clear()
            };
            DLog.Log("MultiVehicleLoop thread running", "MultiVehicle");
            Console.WriteLine($"[MultiVehicle] loop thread running");
            long tickCounter = 0;

            while (true)
            {
                try
                {
                    TickMultiVehicle(hc, chassis, contour, sendMotionPainter);
                }
                catch (Exception ex)
                {
                    DLog.Log($"MultiVehicle loop error: {ex.FormatEx()}", "MultiVehicle");
                }
                // The heartbeat is written roughly every 5 s: with a 50 ms interval, 5000 / 50 =
                // 100, so ticks 0, 100, 200 and so on log; the Max(1, ...) guards keep a zero
                // interval from dividing by zero.
                if (tickCounter++ % Math.Max(1, 5000 / Math.Max(1, Conf.MultiVehicleSyncInterval)) == 0)
                    DLog.Log($"MultiVehicleLoop heartbeat #{tickCounter}", "MultiVehicle");
                Thread.Sleep(Conf.MultiVehicleSyncInterval);
            }
        }

        /// <summary>
        /// One control cycle. It resolves the inputs, leaves through the idle path when nothing is
        /// enabled, and builds the commands as master or copies them from the master's
        /// notification. It then infers the center, evaluates detection, collects the stop reasons
        /// and the rotate gates, and sends a rotate or steer motion. Finally the master notifies
        /// the members or the follower registers with the master.
        /// </summary>
        private void TickMultiVehicle(HttpClient hc, MultiWheelChassis chassis, List<Vector2> contour, Painter sendMotionPainter)
        {
            bool isMaster = IsMultiVehicleMaster();
            bool autoEnabled = false;
            bool scriptOn = MultiVehicleScriptEnabled;
            // Script mode overrides every manual input, and the remote hold is ignored while a
            // script is driving.
            bool manualEnabled = MultiVehicleManualEnabled || scriptOn;
            int manualMode = scriptOn ? MultiVehicleScriptMode : MultiVehicleManualMode;
            float manualVx = scriptOn ? MultiVehicleScriptVx : MultiVehicleManualVx;
            float manualVy = scriptOn ? MultiVehicleScriptVy : MultiVehicleManualVy;
            float manualVth = scriptOn ? MultiVehicleScriptVth : MultiVehicleManualVth;
            bool manualHold = !scriptOn && MultiVehicleHold;
            VehicleSyncNotification remote = null;
            if (isMaster)
            {
                autoEnabled = MultiVehicleAutoEnabled;
            }
            else
            {
                // A follower uses the notification only while it is fresh; a stale one leaves
                // remote null, so the follower neither moves nor changes commands, it only prunes
                // and registers.
                lock (_multiVehicleNotificationLock)
                {
                    if ((DateTime.Now - _multiVehicleLastNotifyTime).TotalMilliseconds < Math.Max(300, Conf.MultiVehicleSyncInterval * 5) &&
                        MultiVehicleNotification != null)
                    {
                        remote = MultiVehicleNotification;
                        autoEnabled = MultiVehicleNotification.AutoEnabled;
                        manualEnabled = manualEnabled || MultiVehicleNotification.ManualEnabled;
                    }
                }
            }
            // The master uses its local rotate settings; a follower uses the parameters from the
            // master's fresh notification when they are marked valid, so all cars share one
            // tuning.
            RotateControlParams rotateParams = BuildRotateControlParams(isMaster ? null : remote);
            LogMultiVehicleRemoteInput(isMaster, scriptOn, manualEnabled, autoEnabled, manualMode, manualVx, manualVy, manualVth);

            if ((DateTime.Now - _mvDiskLastLog).TotalMilliseconds >= 300)
            {
                _mvDiskLastLog = DateTime.Now;
                int entryFleetCnt;
                lock (FleetLock)
                {
                    entryFleetCnt = MultiVehicleFleet.Count;
                }
                bool entryNotifFresh = (DateTime.Now - _multiVehicleLastNotifyTime).TotalMilliseconds <
                                       Math.Max(300, Conf.MultiVehicleSyncInterval * 5);
                FleetDiag($"ENTRY master={isMaster} | IO: ManualEn={MultiVehicleManualEnabled} Mode={MultiVehicleManualMode} " +
                          $"Hold={MultiVehicleHold} Vx={MultiVehicleManualVx:0.000} Vy={MultiVehicleManualVy:0.000} Vth={MultiVehicleManualVth:0.0} AutoEn(IO)={MultiVehicleAutoEnabled} " +
                          $"| SCRIPT en={MultiVehicleScriptEnabled} mode={MultiVehicleScriptMode} Vx={MultiVehicleScriptVx:0.000} Vy={MultiVehicleScriptVy:0.000} Vth={MultiVehicleScriptVth:0.0} " +
                          $"| gate: manualEnabled={manualEnabled} autoEnabled={autoEnabled} notifFresh={entryNotifFresh} " +
                          "notifManualEn=" + (MultiVehicleNotification != null ? MultiVehicleNotification.ManualEnabled.ToString() : "null") + " " +
                          $"fleetCnt={entryFleetCnt}/{Conf.MultiVehicleFleetNum} useDetect={Conf.MultiVehicleUseDetect} " +
                          $"useDetour={Conf.MultiVehicleSyncUseDetour} manualDetour={Conf.MultiVehicleManualUseDetourCorrection}");
            }

            // Idle path: ramp-stops once after activity, clears the fleet view and auto state, and
            // resets the applied seq to -1 so the next notification is accepted. A follower still
            // registers an idle entry with the master.
            if (!manualEnabled && !autoEnabled)
            {
                if (_multiVehicleWasActive)
                {
                    chassis.RampStop();
                    SetMultiVehicleMotionFeasible(true);
                    LogMultiVehicleStop("fleet control disabled; ramp stop previous fleet command", true);
                }
                _multiVehicleWasActive = false;
                UpdateMultiVehicleRotateModeState(0, false, 0f, rotateParams);
                ResetMultiVehicleRotateCenterDrift();
                LogMultiVehicleRemoteDecision($"RETURN_IDLE master={isMaster} rawEn={MultiVehicleManualEnabled} scriptOn={scriptOn} auto={autoEnabled} " +
                                              $"rawHold={MultiVehicleHold} rawMode={MultiVehicleManualMode} rawVx={MultiVehicleManualVx:0.000} rawVy={MultiVehicleManualVy:0.000} rawVth={MultiVehicleManualVth:0.000}");
                UI.GetPainter("MultiVehicleFleet-vis").Clear();
                sendMotionPainter.Clear();
                lock (FleetLock)
                {
                    MultiVehicleFleet.Clear();
                    _multiVehicleFleetSeen.Clear();
                }
                MultiVehicleAutoEnabled = false;
                MultiVehicleAutoHasIdeal = false;
                _multiVehicleAppliedSeq = -1;
                _multiVehicleAccumulateTh = 0f;
                _multiVehicleLastThTime = DateTime.Now;
                if (!isMaster)
                    FireAndForgetRegister(hc, BuildSelfInfo(false, false, 0, 0, 0, 0, 0, 0, false));
                return;
            }

            _multiVehicleWasActive = true;
            // Auto alone needs at least one member with a Detour pose to infer a center; without
            // one, auto is switched off and the car ramp-stops.
            if (isMaster && autoEnabled && !manualEnabled && !FleetHasPosAvailable())
            {
                MultiVehicleAutoEnabled = false;
                chassis.RampStop();
                SetMultiVehicleMotionFeasible(true);
                LogMultiVehicleStop("auto mode requires at least one Detour-positioned fleet member", true);
                Hedingben.ToastText("自动多车联动需要至少一台车有 Detour 定位", "MultiVehicle-auto-gate");
                return;
            }

            // Auto mode counts only when manual control is off; manual always takes priority.
            bool autoMode = autoEnabled && !manualEnabled;
            bool rotateUsesDetourHeading = isMaster && scriptOn && manualMode == 2 && Conf.FleetRotateUseDetourHeading;
            bool remoteDetourCorrection = !isMaster && remote != null && remote.UseDetourCorrection;
            // Detour correction needs MultiVehicleSyncUseDetour. In auto it is always used; in
            // manual it needs the manual-correction setting, a master script rotation with
            // FleetRotateUseDetourHeading, or the master's UseDetourCorrection flag.
            bool wantDetourCorrection = manualEnabled &&
                                        (Conf.MultiVehicleManualUseDetourCorrection || rotateUsesDetourHeading || remoteDetourCorrection);
            bool useDetourCorrection = Conf.MultiVehicleSyncUseDetour && (!manualEnabled || wantDetourCorrection);
            // The SLAM pose is read when Detour correction is on, and also on the master in auto
            // mode, where it feeds center inference even without correction.
            bool useSlam = useDetourCorrection || isMaster && autoMode;
            float selfX = 0f, selfY = 0f, selfTh = 0f;
            if (useSlam)
            {
                Location loc = DetourInterface.getCartLocation();
                selfX = (float)loc.x;
                selfY = (float)loc.y;
                selfTh = (float)loc.th;
            }
            // A follower later replaces this with the master's PosAvailable, so it reflects the
            // fleet's localization rather than only its own.
            bool fleetPosAvailable = useSlam;
            float syncTh = Conf.TestCarSyncTh;
            float syncDistance = Conf.TestCarSyncDistance;
            float deltaDetectCenter = Conf.DeltaDetectCenter;
            float cmdVx = 0f, cmdFrontTh = 0f, cmdRearTh = 0f, cmdOmega = 0f;
            int fleetMode = 0;
            bool autoTimeout = false;
            bool masterStopActive = false;
            string masterStopReason = "";
            int masterStopSourceCar = 0;
            float remoteRequestedOmega = 0f;
            bool motionReleased = true;
            float crabSpeed = 0f, crabSteerRatio = 0f, crabRaw = 0f, crabLimit = 0f;
            bool crabReversed = false;

            if (isMaster)
            {
                if (manualEnabled)
                {
                    // Manual mode always lays the fleet out at angle 0, ignoring TestCarSyncTh.
                    syncTh = 0f;
                    fleetMode = manualMode;
                    bool scaled = !scriptOn;
                    if (fleetMode == 2)
                    {
                        // Example: a ratio of 0.5 with FleetManualMaxRotateOmegaDegPerSec 10 gives
                        // 5 deg/s, and a ratio of 2 clamps to 10; a script gives Vth directly.
                        cmdOmega = scaled
                            ? ClampFloat(manualVth, -1f, 1f) * Math.Max(0f, Conf.FleetManualMaxRotateOmegaDegPerSec)
                            : manualVth;
                        cmdVx = 0f;
                        cmdFrontTh = 0f;
                        cmdRearTh = 0f;
                        _multiVehicleAccumulateTh = 0f;
                        _multiVehicleLastThTime = DateTime.Now;
                    }
                    else if (fleetMode == 1)
                    {
                        // Example: Vx 0.5 with FleetManualMaxSpeed 400 gives 200 and Vy 0.8 with
                        // FleetManualMaxCrabAngleDeg 100 gives 80 degrees; with a crab limit of
                        // 60, 80 becomes -100 and the speed becomes -200, which is the same
                        // direction with the wheels turned the other way.
                        float crabVx = scaled ? ClampFloat(manualVx, -1f, 1f) * Math.Max(0f, Conf.FleetManualMaxSpeed) : manualVx;
                        float steerRatio = scaled ? ClampFloat(manualVy, -1f, 1f) : 0f;
                        float crabTh = scaled ? steerRatio * Math.Abs(Conf.FleetManualMaxCrabAngleDeg) : manualVy;
                        crabSpeed = crabVx;
                        crabSteerRatio = scaled ? steerRatio : crabTh;
                        crabRaw = crabTh;
                        // The crab limit is bounded to [1, 179] degrees so that a bad setting
                        // cannot make flipping happen on every angle or never.
                        crabLimit = Math.Min(179f, Math.Max(1f, Math.Abs(Conf.MultiVehicleCrabSteerLimitDeg)));
                        if (crabTh > crabLimit)
                        {
                            crabTh -= 180f;
                            crabVx = -crabVx;
                            crabReversed = true;
                        }
                        else if (crabTh < -crabLimit)
                        {
                            crabTh += 180f;
                            crabVx = -crabVx;
                            crabReversed = true;
                        }
                        cmdVx = crabVx;
                        cmdFrontTh = crabTh;
                        cmdRearTh = crabTh;
                        _multiVehicleAccumulateTh = 0f;
                        _multiVehicleLastThTime = DateTime.Now;
                    }
                    else
                    {
                        cmdVx = scaled ? ClampFloat(manualVx, -1f, 1f) * Math.Max(0f, Conf.FleetManualMaxSpeed) : manualVx;
                        float targetTh = scaled ? ClampFloat(manualVth, -1f, 1f) * Math.Abs(Conf.FleetManualMaxSteerAngleDeg) : manualVth;
                        DateTime thNow = DateTime.Now;
                        // dt is capped at 0.2 s, so a stalled loop cannot make one large steer
                        // jump. Example: target 20, current 0, SyncThAccPerSec 30, dt 0.05 s gives
                        // a 1.5 degree step; the steps stop exactly at the target.
                        float thDt = (float)Math.Min(0.2, Math.Max(0, (thNow - _multiVehicleLastThTime).TotalSeconds));
                        _multiVehicleLastThTime = thNow;
                        int thDir = Math.Sign(targetTh - _multiVehicleAccumulateTh);
                        _multiVehicleAccumulateTh += thDir * Math.Min(Math.Abs(targetTh - _multiVehicleAccumulateTh),
                            Conf.SyncThAccPerSec * thDt);
                        cmdFrontTh = _multiVehicleAccumulateTh;
                        // The rear mirrors the front, which steers the fleet as one body with
                        // opposite front and rear wheel angles.
                        cmdRearTh = -cmdFrontTh;
                    }
                    if (manualHold)
                    {
                        fleetMode = 0;
                        cmdVx = 0f;
                        cmdFrontTh = 0f;
                        cmdRearTh = 0f;
                        cmdOmega = 0f;
                        _multiVehicleAccumulateTh = 0f;
                        _multiVehicleLastThTime = DateTime.Now;
                    }
                }
                else
                {
                    // Default timeout: max(200, 4 × sync interval), so 200 ms at a 50 ms interval
                    // and 400 ms at 100 ms; a positive MultiVehicleAutoCmdTimeoutMs overrides it.
                    int autoTimeoutMs = Conf.MultiVehicleAutoCmdTimeoutMs > 0
                        ? Conf.MultiVehicleAutoCmdTimeoutMs
                        : Math.Max(200, Conf.MultiVehicleSyncInterval * 4);
                    bool autoCmdFresh = (DateTime.Now - MultiVehicleAutoCmdTime).TotalMilliseconds < autoTimeoutMs;
                    if (autoCmdFresh)
                    {
                        cmdVx = MultiVehicleAutoVx;
                        cmdFrontTh = MultiVehicleAutoFrontTh;
                        cmdRearTh = MultiVehicleAutoRearTh;
                    }
                    else
                    {
                        // A timeout clears the auto velocities, the ideal pose and the auto
                        // switch, so auto must be enabled again explicitly after the controller
                        // resumes.
                        autoTimeout = true;
                        cmdVx = cmdFrontTh = cmdRearTh = 0f;
                        MultiVehicleAutoVx = MultiVehicleAutoFrontTh = MultiVehicleAutoRearTh = 0f;
                        MultiVehicleAutoHasIdeal = false;
                        MultiVehicleAutoEnabled = false;
                        Hedingben.ToastText("自动速度命令超时，已停车（路径结束/控制器停发）", "MultiVehicle-auto-timeout");
                    }
                }
            }
            else if (remote != null)
            {
                // A follower takes the layout geometry, center, commands, release and stop state
                // and ideal pose from the master, so every car runs the same command on its own
                // layout.
                syncTh = remote.SyncTh;
                syncDistance = remote.SyncDistance;
                deltaDetectCenter = remote.DeltaDetectCenter;
                PublishFleetCenter(remote.CenterX, remote.CenterY, remote.CenterTh);
                fleetPosAvailable = remote.PosAvailable;
                MultiVehicleAutoEnabled = remote.AutoEnabled;
                cmdVx = remote.FleetVx;
                cmdFrontTh = remote.FleetFrontTh;
                cmdRearTh = remote.FleetRearTh;
                fleetMode = remote.Mode;
                cmdOmega = remote.FleetOmega;
                remoteRequestedOmega = remote.RequestedFleetOmega;
                motionReleased = remote.FleetMotionReleased;
                masterStopActive = remote.FleetStopActive;
                masterStopReason = remote.FleetStopReason ?? "";
                masterStopSourceCar = remote.FleetStopSourceCar;
                MultiVehicleAutoHasIdeal = remote.HasIdeal;
                MultiVehicleAutoIdealX = remote.IdealX;
                MultiVehicleAutoIdealY = remote.IdealY;
                MultiVehicleAutoIdealTh = remote.IdealTh;
            }
            else
            {
                // Neither master nor fresh notification: the follower only drops members it has
                // not heard about within the time-to-live; the commands stay at zero.
                lock (FleetLock) PruneStaleFleetMembers();
            }

            // A follower in rotate mode takes the master's requested omega whenever it is nonzero
            // or motion is not released. While holding, the master sends FleetOmega 0, and this
            // request still carries the direction for pre-alignment.
            float requestedOmega = !isMaster && fleetMode == 2 &&
                                   (Math.Abs(remoteRequestedOmega) > 1e-6f || !motionReleased)
                ? remoteRequestedOmega
                : cmdOmega;
            UpdateMultiVehicleRotateModeState(fleetMode, manualEnabled || autoEnabled, requestedOmega, rotateParams);
            (float layoutX, float layoutY, float layoutTh) = GetLayoutPose(syncTh, syncDistance);
            bool centerInferred = false;
            float inferredX = 0f, inferredY = 0f, inferredTh = 0f;
            Tuple<float, float, float> supposedPose = null;
            // The master first puts itself in the fleet as aligned so that center inference and
            // the count include it; the entry is rewritten with the real alignment and detection
            // state at the end of the tick.
            if (isMaster)
            {
                lock (FleetLock)
                {
                    MultiVehicleFleet[CarNum] = BuildSelfInfo(true, useSlam, selfX, selfY, selfTh, layoutX, layoutY, layoutTh, true);
                    _multiVehicleFleetSeen[CarNum] = DateTime.Now;
                    PruneStaleFleetMembers();
                }
                if (TryInferFleetCenter(out float fleetCenterX, out float fleetCenterY, out float fleetCenterTh))
                {
                    centerInferred = true;
                    inferredX = fleetCenterX;
                    inferredY = fleetCenterY;
                    inferredTh = fleetCenterTh;
                    PublishFleetCenter(fleetCenterX, fleetCenterY, fleetCenterTh);
                }
                // In auto with the ideal-center option, the ideal pose replaces the inferred
                // center just published, so corrections track the planned pose.
                if (!manualEnabled && MultiVehicleAutoEnabled && Conf.MultiVehicleAutoUseIdealCenter && MultiVehicleAutoHasIdeal)
                    PublishFleetCenter(MultiVehicleAutoIdealX, MultiVehicleAutoIdealY, MultiVehicleAutoIdealTh);
            }

            bool selfAligned = !Conf.MultiVehicleUseDetect;
            bool detectValid = false;
            float detDx = 0f, detDy = 0f, detDth = 0f;
            float spacing = float.NaN;
            if (Conf.MultiVehicleUseDetect)
            {
                (bool valid, float dx, float dy, float dth, float dist) = DetectNeighborBias(syncDistance - deltaDetectCenter);
                detectValid = valid;
                if (valid)
                {
                    detDx = dx;
                    detDy = dy;
                    detDth = dth;
                    spacing = dist + deltaDetectCenter;
                    // Self-alignment needs x, y and heading all within the single-car precision;
                    // when detection is off, the car counts as aligned.
                    selfAligned = Math.Abs(dx) < Conf.SingleCarSyncPrecisionXy &&
                                  Math.Abs(dy) < Conf.SingleCarSyncPrecisionXy &&
                                  Math.Abs(dth) < Conf.SingleCarSyncPrecisionTh;
                }
                else
                {
                    selfAligned = false;
                }
            }
            // Without a valid detection, the spacing falls back to the SLAM distance to the
            // nearest other positioned member, or stays NaN and is shown as N/A.
            if (float.IsNaN(spacing) && useSlam)
                spacing = TryGetSlamSpacing(selfX, selfY);
            if (float.IsNaN(spacing))
                Hedingben.ToastText($"间距 当前:N/A 目标:{syncDistance:F0}mm", $"MultiVehicle{CarNum}-spacing");
            else
                Hedingben.ToastText($"间距 当前:{spacing:F0}mm 目标:{syncDistance:F0}mm 差:{spacing - syncDistance:F0}mm",
                    $"MultiVehicle{CarNum}-spacing");

            lock (FleetLock)
            {
                // The fleet counts as aligned only with exactly MultiVehicleFleetNum members, all
                // reporting aligned; a follower also receives this flag from each notification.
                MultiVehicleAligned = MultiVehicleFleet.Count == Conf.MultiVehicleFleetNum &&
                                      MultiVehicleFleet.Values.All(v => v.Aligned);
            }
            bool fleetReady = false;
            int fleetCnt = 0;
            lock (FleetLock)
            {
                fleetCnt = MultiVehicleFleet.Count;
                // Readiness needs the exact configured count, so a missing member or an extra one
                // both keep the fleet from moving.
                fleetReady = fleetCnt == Conf.MultiVehicleFleetNum;
            }
            bool selfDetectOk = !Conf.MultiVehicleUseDetect || detectValid;
            bool othersDetectOk;
            string lostDetectCars;
            List<KeyValuePair<int, VehicleSyncInfo>> infeasibleCars;
            List<KeyValuePair<int, VehicleSyncInfo>> unalignedCars;
            lock (FleetLock)
            {
                // All member-derived lists are taken under one lock so that they describe the same
                // fleet contents.
                othersDetectOk = MultiVehicleFleet.Where(kv => kv.Key != CarNum).All(kv => kv.Value.DetectOk);
                lostDetectCars = string.Join(",", MultiVehicleFleet
                    .Where(kv => kv.Key != CarNum && !kv.Value.DetectOk)
                    .Select(kv => kv.Key.ToString()));
                infeasibleCars = MultiVehicleFleet.Where(kv => kv.Key != CarNum && !kv.Value.MotionFeasible).ToList();
                unalignedCars = MultiVehicleFleet.Where(kv => !kv.Value.RotateWheelsAligned).ToList();
            }
            // This car's entry can lag its current flag (the master writes its own entry early in
            // the tick), so a not-ready local flag is added here if it is missing.
            if (!MultiVehicleRotateWheelsReady && unalignedCars.All(kv => kv.Key != CarNum))
            {
                unalignedCars.Add(new KeyValuePair<int, VehicleSyncInfo>(CarNum, new VehicleSyncInfo
                {
                    RotateWheelsAligned = false,
                    RotateWheelAlignDetail = _multiVehicleRotateAlignDetail
                }));
            }
            string unalignedCarList = string.Join(",", unalignedCars.Select(kv => kv.Key.ToString()));
            // Outside rotate mode this is always true; in rotate mode it needs a full fleet with
            // no unaligned member.
            bool rotateFleetAligned = fleetMode != 2 || fleetReady && unalignedCars.Count == 0;
            MultiVehicleRotateFleetReady = rotateFleetAligned;

            bool fleetStopActive = false;
            string fleetStopReason = "";
            int fleetStopSourceCar = 0;

            // Collects stop reasons: the first reason starts the list and later ones are appended
            // with " | ". The source car is the first nonzero car given; blank reasons are
            // ignored.
            void AddFleetStop(string reason, int sourceCar = 0)
            {
                if (string.IsNullOrWhiteSpace(reason)) return;
                if (!fleetStopActive)
                {
                    fleetStopReason = reason;
                    fleetStopSourceCar = sourceCar;
                }
                else
                {
                    fleetStopReason = fleetStopReason + " | " + reason;
                    if (fleetStopSourceCar == 0) fleetStopSourceCar = sourceCar;
                }
                fleetStopActive = true;
            }

            // Every reason below stops the whole fleet, including an infeasible motion on any
            // member, so one car that cannot move halts all cars.
            if (!fleetReady)
                AddFleetStop($"member not ready/stale fleetCnt={fleetCnt}/{Conf.MultiVehicleFleetNum}");
            if (autoTimeout)
                AddFleetStop("auto command timeout");
            if (Conf.MultiVehicleUseDetect && !selfDetectOk)
                AddFleetStop("own two-leg detection lost", CarNum);
            if (Conf.MultiVehicleUseDetect && !othersDetectOk)
                AddFleetStop("other two-leg detection lost cars=[" + lostDetectCars + "]");
            if (masterStopActive)
                AddFleetStop($"master stop from car{masterStopSourceCar}: {masterStopReason}", masterStopSourceCar);
            if (!_multiVehicleMotionFeasible)
                AddFleetStop($"car{CarNum} motion infeasible: {_multiVehicleMotionInfeasibleReason}", CarNum);
            foreach (KeyValuePair<int, VehicleSyncInfo> infeasible in infeasibleCars)
                AddFleetStop($"car{infeasible.Key} motion infeasible: {infeasible.Value.MotionInfeasibleReason}", infeasible.Key);

            bool canMove = !fleetStopActive;
            // In auto mode with MultiVehicleAutoRequireFleetCenter set, a follower needs the
            // master's PosAvailable, and the master also needs at least one positioned member to
            // infer a center from.
            if (canMove && autoMode && Conf.MultiVehicleAutoRequireFleetCenter)
            {
                bool centerValid = fleetPosAvailable && (!isMaster || TryInferFleetCenter(out _, out _, out _));
                if (!centerValid)
                {
                    AddFleetStop("auto fleet center invalid/localization lost", CarNum);
                    canMove = false;
                    Hedingben.ToastText("自动模式无有效车队中心（定位丢失），已停车", $"MultiVehicle{CarNum}-autostop");
                }
            }
            // A stop zeroes the commands before any send, so the notification and the local send
            // both carry zeros.
            if (!canMove)
            {
                cmdVx = 0f;
                cmdFrontTh = 0f;
                cmdRearTh = 0f;
                cmdOmega = 0f;
                Hedingben.ToastText("车队停车：" + (!selfDetectOk ? "本车" : "其它车") + "2腿检测丢失（速度已置零）",
                    $"MultiVehicle{CarNum}-stop");
            }
            else
            {
                Hedingben.ToastText("车队检测正常", $"MultiVehicle{CarNum}-stop");
            }

            bool rotateHoldAlign = false;
            // Two hold stages in rotate mode: a follower first waits for the master's release,
            // then every car waits until all wheels are aligned; in both, omega is held at 0 while
            // the wheels are pre-aligned.
            if (fleetMode == 2 && fleetReady && !fleetStopActive && !motionReleased)
            {
                rotateHoldAlign = true;
                cmdOmega = 0f;
                Hedingben.ToastText("车队原地旋转等待主车释放速度", $"MultiVehicle{CarNum}-rotate-align");
                LogMultiVehicleRemoteDecision($"ROTATE_HOLD_RELEASE master={isMaster} manual={manualEnabled} auto={autoEnabled} " +
                                              $"requestedOmega={requestedOmega:0.000}", true);
            }
            else if (fleetMode == 2 && fleetReady && !fleetStopActive && !rotateFleetAligned)
            {
                rotateHoldAlign = true;
                cmdOmega = 0f;
                Hedingben.ToastText("车队原地旋转舵轮预对齐中 car=[" + unalignedCarList + "]", $"MultiVehicle{CarNum}-rotate-align");
                LogMultiVehicleRemoteDecision($"ROTATE_HOLD_ALIGN master={isMaster} manual={manualEnabled} auto={autoEnabled} " +
                                              $"requestedOmega={requestedOmega:0.000} unalignedCars=[{unalignedCarList}]", true);
            }
            if (fleetStopActive)
                LogMultiVehicleStop(fleetStopReason);
            VisualizeFleet(contour, layoutX, layoutY, layoutTh);

            float detCompX = 0f, detCompY = 0f, detCompTh = 0f;
            float posCompX = 0f, posCompY = 0f, posCompTh = 0f;
            float posBiasX = 0f, posBiasY = 0f, posBiasTh = 0f;
            if (!fleetReady)
                LogMultiVehicleRemoteDecision($"NO_SEND_NOT_READY master={isMaster} manual={manualEnabled} auto={autoEnabled} " +
                                              $"fleetCnt={fleetCnt}/{Conf.MultiVehicleFleetNum} canMove={canMove} mode={fleetMode} " +
                                              $"cmdVx={cmdVx:0.000} cmdFTh={cmdFrontTh:0.00} cmdRTh={cmdRearTh:0.00} omega={cmdOmega:0.000}");
            // On a stop the feasibility flag is cleared so the next send re-evaluates it, and in
            // rotate mode the readiness flags are dropped so that alignment is redone before
            // moving again.
            if (fleetStopActive)
            {
                chassis.RampStop();
                SetMultiVehicleMotionFeasible(true);
                if (fleetMode == 2)
                {
                    MultiVehicleRotateWheelsReady = false;
                    MultiVehicleRotateFleetReady = false;
                    _multiVehicleRotateAlignDetail = "fleet stop: " + fleetStopReason;
                }
                LogMultiVehicleRemoteDecision($"RAMP_STOP master={isMaster} manual={manualEnabled} auto={autoEnabled} ready={fleetReady} " +
                                              "reason=" + fleetStopReason, true);
            }

            if (fleetReady && !fleetStopActive)
            {
                // Commands are given for the fleet frame: the layout pose sets this car's origin
                // offset, and the control radius is half the spacing, which puts the control point
                // at the fleet center.
                chassis.SetOriginBias(layoutX, layoutY, layoutTh);
                float controlRadius = syncDistance / 2f;
                chassis.ControlPointRadius = controlRadius;
                chassis.RotateCompTangentFrac = rotateParams.CompTangentFrac;
                if (canMove && Conf.MultiVehicleUseDetect)
                {
                    // Each axis has a deadband, a factor and a clamp. Example: detDx 40 with
                    // precision 20, factor 0.5 and threshold 15 gives 20, clamped to 15; detDx 10
                    // gives 0.
                    detCompX = Math.Abs(detDx) > Conf.SingleCarSyncPrecisionXy ? detDx * Conf.MultiVehicleDetectBiasXFac : 0f;
                    detCompY = Math.Abs(detDy) > Conf.SingleCarSyncPrecisionXy ? detDy * Conf.MultiVehicleDetectBiasYFac : 0f;
                    detCompTh = Math.Abs(detDth) > Conf.SingleCarSyncPrecisionTh ? detDth * Conf.MultiVehicleDetectBiasThFac : 0f;
                    detCompX = ClampBias(detCompX, Conf.MultiVehicleDetectBiasXThreshold);
                    detCompY = ClampBias(detCompY, Conf.MultiVehicleDetectBiasYThreshold);
                    detCompTh = ClampBias(detCompTh, Conf.MultiVehicleDetectBiasThThreshold);
                }
                // The pose correction needs a fleet center that can currently be inferred; the
                // car's expected pose is the published center composed with its layout.
                if (canMove && useDetourCorrection && useSlam && TryInferFleetCenter(out _, out _, out _))
                {
                    Tuple<float, float, float> supposed = CommonMath.Transform2D(
                        Tuple.Create(CenterX, CenterY, CenterTh),
                        Tuple.Create(layoutX, layoutY, layoutTh));
                    supposedPose = supposed;
                    // The bias is the expected pose expressed relative to this car's SLAM pose,
                    // then passed through the same deadband, factor and clamp as the detection
                    // bias.
                    Tuple<float, float, float> bias = CommonMath.SolveTransform2D(Tuple.Create(selfX, selfY, selfTh), supposed);
                    posBiasX = bias.Item1;
                    posBiasY = bias.Item2;
                    posBiasTh = bias.Item3;
                    posCompX = Math.Abs(bias.Item1) > Conf.SingleCarSyncPrecisionXy
                        ? ClampBias(bias.Item1 * Conf.MultiVehiclePosBiasXFac, Conf.MultiVehiclePosBiasXThreshold)
                        : 0f;
                    posCompY = Math.Abs(bias.Item2) > Conf.SingleCarSyncPrecisionXy
                        ? ClampBias(bias.Item2 * Conf.MultiVehiclePosBiasYFac, Conf.MultiVehiclePosBiasYThreshold)
                        : 0f;
                    posCompTh = Math.Abs(bias.Item3) > Conf.SingleCarSyncPrecisionTh
                        ? ClampBias(bias.Item3 * Conf.MultiVehiclePosBiasThFac, Conf.MultiVehiclePosBiasThThreshold)
                        : 0f;
                }
                sendMotionPainter.Clear();

                if (fleetMode == 2)
                {
                    float compVx = 0f;
                    float compVy = 0f;
                    float compOmega = 0f;
                    DateTime piNow = DateTime.Now;
                    // The first tick of a rotation gets dt 0, so the integrators do not jump; dt
                    // is capped at 0.2 s.
                    float piDt = _rotPiLastTime == DateTime.MinValue
                        ? 0f
                        : (float)Math.Min(0.2, Math.Max(0, (piNow - _rotPiLastTime).TotalSeconds));
                    _rotPiLastTime = piNow;
                    bool rotating = Math.Abs(cmdOmega) > rotateParams.ActiveOmega;
                    bool rotateOk;
                    if (canMove && rotating)
                    {
                        // The integrators accumulate only while the chassis, this car and the
                        // whole fleet report alignment and no hold is active, so error collected
                        // while the wheels are still turning is not stored.
                        bool allowIntegrate = chassis.LastRotateAligned && MultiVehicleRotateWheelsReady &&
                                              MultiVehicleRotateFleetReady && !rotateHoldAlign;
                        // Detection and pose biases are summed into one error per axis; either is
                        // 0 when its source is disabled or unavailable.
                        float errX = detDx + posBiasX;
                        float errY = detDy + posBiasY;
                        float errTh = detDth + posBiasTh;
                        compVx = RotatePiTerm(errX, ref _rotIntegX, Conf.SingleCarSyncPrecisionXy,
                            rotateParams.CompXyFac, rotateParams.CompXyIFac, rotateParams.CompXyMax, piDt, allowIntegrate);
                        compVy = RotatePiTerm(errY, ref _rotIntegY, Conf.SingleCarSyncPrecisionXy,
                            rotateParams.CompXyFac, rotateParams.CompXyIFac, rotateParams.CompXyMax, piDt, allowIntegrate);
                        compOmega = RotatePiTerm(errTh, ref _rotIntegTh, Conf.SingleCarSyncPrecisionTh,
                            rotateParams.CompThFac, rotateParams.CompThIFac, rotateParams.CompThMax, piDt, allowIntegrate);
                        float absOmega = Math.Abs(cmdOmega);
                        _rotOmegaPeak = Math.Max(_rotOmegaPeak, absOmega);
                        if (_rotOmegaPeak > 0.001f)
                        {
                            // The compensation scales with the current omega relative to the
                            // episode peak. Example: a peak of 10 and a current 4 scale it by 0.4,
                            // so the correction fades as the rotation ramps down.
                            float omegaScale = Math.Min(1f, absOmega / _rotOmegaPeak);
                            compVx *= omegaScale;
                            compVy *= omegaScale;
                            compOmega *= omegaScale;
                        }
                        LimitRotateCompensation(ref compVx, ref compVy, ref compOmega, absOmega, controlRadius,
                            rotateParams.CompTangentFrac);
                    }
                    else
                    {
                        // Leaving rotation clears the PI state, so the next episode starts from
                        // zero integrators and a fresh peak.
                        _rotIntegX = _rotIntegY = _rotIntegTh = 0f;
                        _rotPiLastTime = DateTime.MinValue;
                        _rotOmegaPeak = 0f;
                    }
                    _mvRotCompVx = compVx;
                    _mvRotCompVy = compVy;
                    _mvRotCompOmega = compOmega;

                    // Three cases: a fleet-level hold pre-aligns with a ramp stop, active rotation
                    // sends omega while the local wheels are ready, and a small or zero omega
                    // keeps the wheels in rotate pose.
                    if (rotateHoldAlign)
                    {
                        rotateOk = PrepareMultiVehicleRotateWheels(chassis, requestedOmega, rotateParams, compVx, compVy, compOmega, true);
                    }
                    else if (rotating)
                    {
                        // When the local wheels are not ready, the car pre-aligns without the ramp
                        // stop inside Prepare, then ramp-stops and holds this tick's omega at 0
                        // until alignment is reported.
                        if (!MultiVehicleRotateWheelsReady)
                        {
                            rotateOk = PrepareMultiVehicleRotateWheels(chassis, requestedOmega, rotateParams, compVx, compVy, compOmega, false);
                            rotateHoldAlign = true;
                            cmdOmega = 0f;
                            chassis.RampStop();
                            if (!rotateOk || !MultiVehicleRotateWheelsReady)
                                LogMultiVehicleRemoteDecision($"ROTATE_HOLD_LOCAL_ALIGN master={isMaster} manual={manualEnabled} auto={autoEnabled} " +
                                                              $"requestedOmega={requestedOmega:0.000} align={_multiVehicleRotateAlignDetail}", true);
                            else
                                LogMultiVehicleRemoteDecision($"ROTATE_HOLD_LOCAL_READY master={isMaster} manual={manualEnabled} auto={autoEnabled} " +
                                                              $"requestedOmega={requestedOmega:0.000} align={_multiVehicleRotateAlignDetail}", true);
                        }
                        else
                        {
                            rotateOk = chassis.SendRotateMotion(cmdOmega, null, compVx, compVy, compOmega);
                            float activeTol = rotateParams.ActiveWheelAlignDeg;
                            // While rotating, the wheels are checked against the active tolerance,
                            // which falls back to the start tolerance when not set positive;
                            // breaking it drops back to a full hold.
                            bool activeAligned = TryCheckRotateWheelAlignment(chassis, activeTol, out _multiVehicleRotateAlignDetail);
                            if (!rotateOk)
                                MultiVehicleRotateWheelsReady = false;
                            // The re-hold clears the PI state and all compensation, then
                            // pre-aligns with a ramp stop and zero compensation, so the next start
                            // begins cleanly.
                            if (rotateOk && !activeAligned)
                            {
                                MultiVehicleRotateWheelsReady = false;
                                MultiVehicleRotateFleetReady = false;
                                rotateHoldAlign = true;
                                cmdOmega = 0f;
                                _rotIntegX = _rotIntegY = _rotIntegTh = 0f;
                                _rotPiLastTime = DateTime.MinValue;
                                _rotOmegaPeak = 0f;
                                compVx = compVy = compOmega = 0f;
                                _mvRotCompVx = _mvRotCompVy = _mvRotCompOmega = 0f;
                                rotateOk = PrepareMultiVehicleRotateWheels(chassis, requestedOmega, rotateParams, 0f, 0f, 0f, true);
                                LogMultiVehicleRemoteDecision($"ROTATE_ACTIVE_REHOLD master={isMaster} manual={manualEnabled} auto={autoEnabled} " +
                                                              $"requestedOmega={requestedOmega:0.000} activeTol={activeTol:0.0} " +
                                                              "align=" + _multiVehicleRotateAlignDetail, true);
                            }
                        }
                    }
                    else
                    {
                        // Even with no rotation requested, the rotate pose is sent so that the
                        // wheels stay aligned, and readiness is re-checked against the start
                        // tolerance.
                        rotateOk = chassis.SendRotateMotion(cmdOmega, null, compVx, compVy, compOmega);
                        MultiVehicleRotateWheelsReady = rotateOk &&
                                                        TryCheckRotateWheelAlignment(chassis, rotateParams.StartWheelAlignDeg,
                                                            out _multiVehicleRotateAlignDetail);
                    }

                    // A failed send marks this car infeasible and adds a stop now; the master's
                    // notification built later in this tick then carries the stop.
                    SetMultiVehicleMotionFeasible(rotateOk, rotateOk ? "" : chassis.LastMotionDecomposeFailureReason);
                    if (!rotateOk)
                    {
                        AddFleetStop($"car{CarNum} chassis rotate infeasible: {chassis.LastMotionDecomposeFailureReason}", CarNum);
                        canMove = false;
                        LogMultiVehicleStop(fleetStopReason, true);
                    }
                    LogRotateWheelOutputs(chassis, rotateHoldAlign ? "hold-align" : rotating ? "rotate" : "idle", cmdOmega);
                    // Center drift is logged only while the fleet position is known; otherwise the
                    // episode anchor is cleared so that drift is measured from a valid start.
                    if (fleetPosAvailable)
                        LogMultiVehicleRotateCenterDrift(isMaster, manualEnabled, autoEnabled, fleetReady, canMove, rotating,
                            CenterX, CenterY, CenterTh, requestedOmega, cmdOmega, compVx, compVy, compOmega);
                    else
                        ResetMultiVehicleRotateCenterDrift();
                    LogMultiVehicleRemoteDecision(
                        $"SEND_ROTATE master={isMaster} manual={manualEnabled} canMove={canMove} ready={fleetReady} ok={rotateOk} " +
                        $"holdAlign={rotateHoldAlign} wheelReady={MultiVehicleRotateWheelsReady} fleetReady={MultiVehicleRotateFleetReady} " +
                        $"mode={fleetMode} omegaReq={requestedOmega:0.000} omega={cmdOmega:0.000} " +
                        $"comp=({compVx:0.0},{compVy:0.0},{compOmega:0.000}) align={_multiVehicleRotateAlignDetail} " +
                        $"rotParam(xyP={rotateParams.CompXyFac:0.###} xyI={rotateParams.CompXyIFac:0.###} " +
                        $"xyMax={rotateParams.CompXyMax:0.#} thP={rotateParams.CompThFac:0.###} " +
                        $"thI={rotateParams.CompThIFac:0.###} thMax={rotateParams.CompThMax:0.#} " +
                        $"frac={rotateParams.CompTangentFrac:0.###} activeOmega={rotateParams.ActiveOmega:0.###} " +
                        $"startTol={rotateParams.StartWheelAlignDeg:0.#} activeTol={rotateParams.ActiveWheelAlignDeg:0.#}) " +
                        $"fleetCnt={fleetCnt}/{Conf.MultiVehicleFleetNum}");
                    if (isMaster && Conf.MultiVehicleRotatePoseWebApiDiagEnabled)
                        LogRotatePoseSample();
                }
                else
                {
                    _mvRotCompVx = 0f;
                    _mvRotCompVy = 0f;
                    _mvRotCompOmega = 0f;
                    MultiVehicleRotateFleetReady = true;
                    _rotIntegX = _rotIntegY = _rotIntegTh = 0f;
                    _rotPiLastTime = DateTime.MinValue;
                    _rotPoseEpisode = false;
                    _rotPosePrevTime = DateTime.MinValue;
                    ResetMultiVehicleRotateCenterDrift();
                    bool motionOk = chassis.SendMotion(cmdVx, cmdFrontTh, cmdRearTh, null, controlRadius,
                        detCompX + posCompX, detCompY + posCompY, detCompTh + posCompTh);
                    if (motionOk)
                    {
                        // After a successful send, the wheels are checked against the crab start
                        // tolerance (at least 0.1 degree); this result is what members report as
                        // RotateWheelsAligned.
                        MultiVehicleRotateWheelsReady = TryCheckRotateWheelAlignment(chassis,
                            Math.Max(0.1f, Conf.FleetCrabStartWheelAlignDeg), out _multiVehicleRotateAlignDetail);
                    }
                    else
                    {
                        MultiVehicleRotateWheelsReady = false;
                        _multiVehicleRotateAlignDetail = chassis.LastMotionDecomposeFailureReason;
                    }
                    MultiVehicleRotateFleetReady = true;
                    SetMultiVehicleMotionFeasible(motionOk, motionOk ? "" : chassis.LastMotionDecomposeFailureReason);
                    if (!motionOk)
                    {
                        AddFleetStop($"car{CarNum} chassis motion infeasible: {chassis.LastMotionDecomposeFailureReason}", CarNum);
                        canMove = false;
                        LogMultiVehicleStop(fleetStopReason, true);
                    }
                    LogMultiVehicleRemoteDecision(
                        $"SEND_MOTION master={isMaster} manual={manualEnabled} canMove={canMove} ready={fleetReady} ok={motionOk} " +
                        $"mode={fleetMode} vx={cmdVx:0.000} fTh={cmdFrontTh:0.00} rTh={cmdRearTh:0.00} " +
                        $"comp=({detCompX + posCompX:0.0},{detCompY + posCompY:0.0},{detCompTh + posCompTh:0.000}) " +
                        $"wheelReady={MultiVehicleRotateWheelsReady} align={_multiVehicleRotateAlignDetail} " +
                        $"fleetCnt={fleetCnt}/{Conf.MultiVehicleFleetNum}");
                }
            }

            // The full state dump is throttled to 300 ms. baseTh is the mean of front and rear:
            // front 10 and rear -10 give a difference of 20, a split of 10 and a base of 0.
            if ((DateTime.Now - _mvDbgLastLog).TotalMilliseconds >= 300)
            {
                _mvDbgLastLog = DateTime.Now;
                string spacingText = float.IsNaN(spacing) ? "NaN" : spacing.ToString("F0");
                float totalCompX = detCompX + posCompX;
                float totalCompY = detCompY + posCompY;
                float totalCompTh = detCompTh + posCompTh;
                // The center inferred on this tick is preferred; otherwise the published center,
                // which a follower takes from the master, is used for the heading error.
                float actualTh = centerInferred ? inferredTh : CenterTh;
                float idealHeadingErr = (float)CommonMath.ThDiff(MultiVehicleAutoIdealTh, actualTh);
                float idealHeadingErrReverse = (float)CommonMath.ThDiff(actualTh, MultiVehicleAutoIdealTh);
                float frontRearDiff = (float)CommonMath.ThDiff(cmdFrontTh, cmdRearTh);
                float split = frontRearDiff / 2f;
                float baseTh = (float)CommonMath.RoundTh(cmdRearTh + split);
                string supposedText = supposedPose == null
                    ? "N/A"
                    : $"({supposedPose.Item1:0},{supposedPose.Item2:0},{supposedPose.Item3:0.0})";
                string crabText = isMaster && manualEnabled && fleetMode == 1
                    ? $"| CRAB speed:{crabSpeed:F3} steerRatio:{crabSteerRatio:F3} raw:{crabRaw:F2} limit:{crabLimit:F1} rev:{crabReversed} "
                    : "";
                string dbg =
                    $"car{CarNum} master:{isMaster} manual:{manualEnabled} auto:{autoEnabled} slam:{useSlam} corr:{useDetourCorrection} fleetPos:{fleetPosAvailable} " +
                    $"ready:{fleetReady}({fleetCnt}/{Conf.MultiVehicleFleetNum}) canMove:{canMove} stop:{fleetStopActive} stopReason:{fleetStopReason} useDetect:{Conf.MultiVehicleUseDetect} " +
                    $"| BASE vx:{cmdVx:F3} fTh:{cmdFrontTh:F2} rTh:{cmdRearTh:F2} " +
                    crabText +
                    $"| DETECT valid:{detectValid} center({_mvLastDetCenterX:F0},{_mvLastDetCenterY:F0}) dir:{_mvLastDetDir:F1} ndist:{_mvLastDetDist:F0} " +
                    $"dx:{detDx:F0} dy:{detDy:F0} dth:{detDth:F2} spacing:{spacingText}/{syncDistance:F0} delta:{deltaDetectCenter:F0} guessX:{Conf.TwoLegGuessX:F0} outBias({Conf.TwoLegOutputBiasX:F0},{Conf.TwoLegOutputBiasY:F0}) " +
                    $"-> comp x:{detCompX:F1} y:{detCompY:F1} th:{detCompTh:F2} " +
                    $"fac({Conf.MultiVehicleDetectBiasXFac:F2},{Conf.MultiVehicleDetectBiasYFac:F2},{Conf.MultiVehicleDetectBiasThFac:F2}) " +
                    $"lim({Conf.MultiVehicleDetectBiasXThreshold:F1},{Conf.MultiVehicleDetectBiasYThreshold:F1},{Conf.MultiVehicleDetectBiasThThreshold:F1}) " +
                    $"| POS self({selfX:F0},{selfY:F0},{selfTh:F1}) center({CenterX:F0},{CenterY:F0},{CenterTh:F1}) " +
                    $"bias({posBiasX:F0},{posBiasY:F0},{posBiasTh:F1}) -> comp x:{posCompX:F1} y:{posCompY:F1} th:{posCompTh:F2} " +
                    $"fac({Conf.MultiVehiclePosBiasXFac:F2},{Conf.MultiVehiclePosBiasYFac:F2},{Conf.MultiVehiclePosBiasThFac:F2}) " +
                    $"lim({Conf.MultiVehiclePosBiasXThreshold:F1},{Conf.MultiVehiclePosBiasYThreshold:F1},{Conf.MultiVehiclePosBiasThThreshold:F1}) " +
                    $"| LAYOUT({layoutX:F0},{layoutY:F0},{layoutTh:F0}) R:{syncDistance / 2f:F0} " +
                    $"| SEND mode:{fleetMode} omega:{cmdOmega:F1} vx:{cmdVx:F3} fTh:{cmdFrontTh:F2} rTh:{cmdRearTh:F2} cx:{totalCompX:F1} cy:{totalCompY:F1} cth:{totalCompTh:F2} " +
                    $"rotComp(vx:{_mvRotCompVx:F1} vy:{_mvRotCompVy:F1} om:{_mvRotCompOmega:F2}) " +
                    $"| ROT_ALIGN hold:{rotateHoldAlign} wheelReady:{MultiVehicleRotateWheelsReady} fleetReady:{MultiVehicleRotateFleetReady} " +
                    $"unaligned:[{unalignedCarList}] reqOmega:{requestedOmega:F1} detail:{_multiVehicleRotateAlignDetail}";
                DLog.Log(dbg, "MultiVehicleDbg");
                FleetDiag(dbg);
                if (autoMode || autoEnabled || MultiVehicleAutoEnabled)
                    DLog.Log($"APPLY car{CarNum} master:{isMaster} autoMode:{autoMode} manual:{manualEnabled} " +
                             $"cmd(vx:{cmdVx:0.000},f:{cmdFrontTh:0.00},r:{cmdRearTh:0.00},base:{baseTh:0.00},split:{split:0.00},f-r:{frontRearDiff:0.00}) " +
                             $"ideal(has:{MultiVehicleAutoHasIdeal},x:{MultiVehicleAutoIdealX:0},y:{MultiVehicleAutoIdealY:0},th:{MultiVehicleAutoIdealTh:0.00}) " +
                             $"centerPublished({CenterX:0},{CenterY:0},{CenterTh:0.00}) " +
                             $"centerInferred(valid:{centerInferred},x:{inferredX:0},y:{inferredY:0},th:{inferredTh:0.00}) " +
                             $"idealHeadingErr(target-actual):{idealHeadingErr:0.00} reverse(actual-target):{idealHeadingErrReverse:0.00} " +
                             $"layout({layoutX:0},{layoutY:0},{layoutTh:0.00}) self({selfX:0},{selfY:0},{selfTh:0.00}) supposed:{supposedText} " +
                             $"detectDth:{detDth:0.00}->comp:{detCompTh:0.00} " +
                             $"posBiasTh:{posBiasTh:0.00}->comp:{posCompTh:0.00} " +
                             $"totalLocalComp(x:{totalCompX:0.0},y:{totalCompY:0.0},th:{totalCompTh:0.00}) " +
                             $"useDetourCorr:{useDetourCorrection} slam:{useSlam} fleetPos:{fleetPosAvailable} ready:{fleetReady}",
                        "FleetCrabHeadingDbg");
                Hedingben.ToastText($"BASE vx{cmdVx:F3} fTh{cmdFrontTh:F1} | SEND vx{cmdVx:F3} c({totalCompX:F0},{totalCompY:F0},{totalCompTh:F1}) " +
                                    $"| ready{fleetReady} canMove{canMove} stop{fleetStopActive}",
                    $"MultiVehicle{CarNum}-dbg");
                Hedingben.ToastText($"DET v{detectValid} dx{detDx:F0} dy{detDy:F0} dth{detDth:F1} cmp({detCompX:F0},{detCompY:F0},{detCompTh:F1}) " +
                                    $"| POS bias({posBiasX:F0},{posBiasY:F0},{posBiasTh:F1}) cmp({posCompX:F0},{posCompY:F0},{posCompTh:F1})",
                    $"MultiVehicle{CarNum}-dbg2");
            }

            // The master rewrites its own entry with the real alignment and detection state, so
            // the notification and the next tick's gates see it.
            if (isMaster)
            {
                lock (FleetLock)
                {
                    MultiVehicleFleet[CarNum] = BuildSelfInfo(true, useSlam, selfX, selfY, selfTh, layoutX, layoutY, layoutTh,
                        selfAligned, selfDetectOk);
                }
                // Notifications go out when the fleet is complete or when a stop is active, so
                // members learn about a stop even while the fleet is incomplete.
                if (fleetReady || fleetStopActive)
                {
                    VehicleSyncNotification notification;
                    lock (FleetLock)
                    {
                        notification = new VehicleSyncNotification
                        {
                            PosAvailable = useSlam,
                            CenterX = CenterX,
                            CenterY = CenterY,
                            CenterTh = CenterTh,
                            Aligned = MultiVehicleAligned,
                            Fleet = new Dictionary<int, VehicleSyncInfo>(MultiVehicleFleet),
                            FleetVx = fleetStopActive ? 0f : cmdVx,
                            FleetFrontTh = fleetStopActive ? 0f : cmdFrontTh,
                            FleetRearTh = fleetStopActive ? 0f : cmdRearTh,
                            Mode = fleetMode,
                            FleetOmega = fleetStopActive ? 0f : cmdOmega,
                            RequestedFleetOmega = fleetMode == 2 && !fleetStopActive ? requestedOmega : 0f,
                            FleetMotionReleased = !fleetStopActive && !(fleetMode == 2 && rotateHoldAlign),
                            FleetStopActive = fleetStopActive,
                            FleetStopReason = fleetStopReason,
                            FleetStopSourceCar = fleetStopSourceCar,
                            AutoEnabled = MultiVehicleAutoEnabled,
                            ManualEnabled = manualEnabled,
                            UseDetourCorrection = useDetourCorrection,
                            SyncTh = syncTh,
                            SyncDistance = syncDistance,
                            DeltaDetectCenter = deltaDetectCenter,
                            Seq = ++_multiVehicleNotifySeq,
                            HasIdeal = !manualEnabled && MultiVehicleAutoEnabled && Conf.MultiVehicleAutoUseIdealCenter &&
                                       MultiVehicleAutoHasIdeal,
                            IdealX = MultiVehicleAutoIdealX,
                            IdealY = MultiVehicleAutoIdealY,
                            IdealTh = MultiVehicleAutoIdealTh
                        };
                        FillRotateNotificationParams(notification, rotateParams);
                    }
                    LogMultiVehicleRemoteDecision($"NOTIFY_SEND seq={notification.Seq} mode={notification.Mode} " +
                                                  $"omega={notification.FleetOmega:0.000} reqOmega={notification.RequestedFleetOmega:0.000} " +
                                                  $"released={notification.FleetMotionReleased} stop={notification.FleetStopActive} " +
                                                  $"reason={notification.FleetStopReason} useDetourCorr={notification.UseDetourCorrection} " +
                                                  $"fleetCnt={notification.Fleet.Count}/{Conf.MultiVehicleFleetNum} " +
                                                  $"rotParam(valid={notification.RotateParamsValid} xyP={notification.RotateCompXyFac:0.###} " +
                                                  $"xyI={notification.RotateCompXyIFac:0.###} xyMax={notification.RotateCompXyMax:0.#} " +
                                                  $"thP={notification.RotateCompThFac:0.###} thI={notification.RotateCompThIFac:0.###} " +
                                                  $"thMax={notification.RotateCompThMax:0.#} frac={notification.RotateCompTangentFrac:0.###} " +
                                                  $"startTol={notification.RotateStartWheelAlignDeg:0.#} activeTol={notification.RotateActiveWheelAlignDeg:0.#})");
                    // Every member with a known IP except this car gets the notification; a member
                    // without a port falls back to the local web API port.
                    foreach (KeyValuePair<int, VehicleSyncInfo> member in notification.Fleet)
                    {
                        string memberIp = member.Value.Ip;
                        int memberPort = member.Value.Port > 0 ? member.Value.Port : ClumsyCore.Interfaces.WebAPI.port;
                        if (string.IsNullOrWhiteSpace(memberIp) || member.Key == CarNum)
                            continue;
                        FireAndForgetNotify(hc, memberIp, memberPort, notification);
                    }
                }
            }
            else
            {
                // A follower registers every active tick; the master's time-to-live prune drops it
                // when these stop arriving.
                FireAndForgetRegister(hc, BuildSelfInfo(false, useSlam, selfX, selfY, selfTh, layoutX, layoutY, layoutTh,
                    selfAligned, selfDetectOk));
            }
        }

        /// <summary>
        /// Master role is set only by configuration: the master endpoint must be exactly "/".
        /// </summary>
        private bool IsMultiVehicleMaster() => Conf.MultiVehicleMasterEndpoint == "/";

        /// <summary>
        /// The caller must hold FleetLock; both call sites do. This car is never pruned, and a
        /// member with no seen time is pruned at once.
        /// </summary>
        private void PruneStaleFleetMembers()
        {
            // member TTL = dedicated config, else 6 × sync interval (at least 500 ms)
            int ttlMs = Conf.MultiVehicleMemberTtlMs > 0 ? Conf.MultiVehicleMemberTtlMs
                      : Math.Max(500, Conf.MultiVehicleSyncInterval * 6);
            DateTime now = DateTime.Now;
            List<int> stale = MultiVehicleFleet.Keys
                .Where(k => k != CarNum && (!_multiVehicleFleetSeen.TryGetValue(k, out DateTime t) ||
                                            (now - t).TotalMilliseconds > ttlMs))
                .ToList();
            foreach (int k in stale)
            {
                MultiVehicleFleet.Remove(k);
                _multiVehicleFleetSeen.Remove(k);
                Hedingben.ToastText($"剔除掉线成员 car{k}（{ttlMs}ms 未刷新）", $"MultiVehicle{CarNum}-prune");
            }
        }

        private bool FleetHasPosAvailable()
        {
            lock (FleetLock)
            {
                return MultiVehicleFleet.Values.Any(v => v.PosAvailable);
            }
        }

        /// <summary>
        /// Returns the straight-line distance to the nearest other member with a pose, or NaN when
        /// there is none.
        /// </summary>
        private float TryGetSlamSpacing(float selfX, float selfY)
        {
            List<VehicleSyncInfo> others;
            lock (FleetLock)
            {
                others = MultiVehicleFleet.Where(kv => kv.Key != CarNum && kv.Value.PosAvailable)
                    .Select(kv => kv.Value).ToList();
            }
            if (others.Count == 0)
                return float.NaN;
            return others.Min(o => (float)Math.Sqrt((o.X - selfX) * (o.X - selfX) + (o.Y - selfY) * (o.Y - selfY)));
        }

        /// <summary>
        /// Each positioned member yields its own estimate of the center; x and y are averaged
        /// arithmetically and heading as unit vectors. Example: 179 and -179 average to ±180
        /// instead of the 0 that a plain mean would give.
        /// </summary>
        private bool TryInferFleetCenter(out float centerX, out float centerY, out float centerTh)
        {
            centerX = centerY = centerTh = 0f;
            List<VehicleSyncInfo> cars;
            lock (FleetLock)
            {
                cars = MultiVehicleFleet.Values.Where(v => v.PosAvailable).ToList();
            }
            if (cars.Count == 0) return false;

            List<(float X, float Y, float Th)> candidates = cars.Select(InferFleetCenterFromCar).ToList();
            centerX = candidates.Average(c => c.X);
            centerY = candidates.Average(c => c.Y);
            double sin = candidates.Average(c => Math.Sin(c.Th * Math.PI / 180.0));
            double cos = candidates.Average(c => Math.Cos(c.Th * Math.PI / 180.0));
            centerTh = (float)(Math.Atan2(sin, cos) * 180.0 / Math.PI);
            return true;
        }

        public bool TryGetFleetCenterFromMembers(out float centerX, out float centerY, out float centerTh)
        {
            return TryInferFleetCenter(out centerX, out centerY, out centerTh);
        }

        /// <summary>
        /// Expresses the fleet origin in the car's layout frame, then composes the car's map pose
        /// with it, which gives where the fleet center must be if this car sits exactly on its
        /// layout slot.
        /// </summary>
        private static (float X, float Y, float Th) InferFleetCenterFromCar(VehicleSyncInfo car)
        {
            var self = Tuple.Create((double)car.LayoutX, (double)car.LayoutY, (double)car.LayoutTh);
            var layoutFromFleet = CommonMath.SolveTransform2D(self, Tuple.Create(0.0, 0.0, 0.0));
            var center = CommonMath.Transform2D(
                Tuple.Create((double)car.X, (double)car.Y, (double)car.Th),
                layoutFromFleet);
            return ((float)center.Item1, (float)center.Item2, (float)center.Item3);
        }

        /// <summary>
        /// Uses only this car's SLAM pose and the configured layout; it always returns true and
        /// does not check localization quality.
        /// </summary>
        public bool TryGetFleetCenterFromSlam(out float centerX, out float centerY, out float centerTh)
        {
            centerX = centerY = centerTh = 0f;
            Location carPose = DetourInterface.getCartLocation();
            return TryGetFleetCenterFromPose((float)carPose.x, (float)carPose.y, (float)carPose.th,
                out centerX, out centerY, out centerTh);
        }

        /// <summary>
        /// Always returns true: it builds a temporary entry from the given pose and the configured
        /// layout and infers the center from this one car.
        /// </summary>
        public bool TryGetFleetCenterFromPose(float carX, float carY, float carTh,
            out float centerX, out float centerY, out float centerTh)
        {
            centerX = centerY = centerTh = 0f;
            (float layoutX, float layoutY, float layoutTh) = GetLayoutPose(Conf.TestCarSyncTh, Conf.TestCarSyncDistance);
            VehicleSyncInfo self = new VehicleSyncInfo
            {
                X = carX,
                Y = carY,
                Th = carTh,
                LayoutX = layoutX,
                LayoutY = layoutY,
                LayoutTh = layoutTh
            };
            var center = InferFleetCenterFromCar(self);
            centerX = center.X;
            centerY = center.Y;
            centerTh = center.Th;
            return true;
        }

        /// <summary>
        /// Seeds auto mode before any tick: publishes the center inferred from this car's SLAM pose
        /// and puts the master into the fleet as not yet aligned, so the auto gates can pass.
        /// </summary>
        public bool PrimeMasterAutoFromSlam()
        {
            Location self = DetourInterface.getCartLocation();
            (float layoutX, float layoutY, float layoutTh) = GetLayoutPose(Conf.TestCarSyncTh, Conf.TestCarSyncDistance);
            VehicleSyncInfo selfInfo = BuildSelfInfo(
                true,
                true,
                (float)self.x,
                (float)self.y,
                (float)self.th,
                layoutX,
                layoutY,
                layoutTh,
                false);

            var center = InferFleetCenterFromCar(selfInfo);
            PublishFleetCenter(center.X, center.Y, center.Th);
            lock (FleetLock)
            {
                MultiVehicleFleet[CarNum] = selfInfo;
                _multiVehicleFleetSeen[CarNum] = DateTime.Now;
            }
            return true;
        }

        public long BeginFleetMotionWarmup()
        {
            // Re-arm the rotate release gate and return the notification sequence seen before the warmup.
            MultiVehicleRotateWheelsReady = false;
            MultiVehicleRotateFleetReady = false;
            _multiVehicleRotateAlignDetail = "fleet motion warmup pending";
            // Interlocked.Read gives a whole 64-bit value while the loop thread increments the
            // counter; callers pass this baseline to IsFleetMotionWarmupReady.
            return System.Threading.Interlocked.Read(ref _multiVehicleNotifySeq);
        }

        /// <summary>
        /// Ready only when the fleet has exactly the required count and each member was refreshed
        /// after warmStartTime. Each layout must match the expected one within 1 unit and 1 degree,
        /// with motion feasible and wheels aligned, and each other car must have applied a
        /// notification newer than the baseline. All failures are listed in detail.
        /// </summary>
        public bool IsFleetMotionWarmupReady(DateTime warmStartTime, long notificationSeqBaseline,
            float syncTh, float syncDistance, out string detail)
        {
            List<string> issues = new List<string>();
            // At least one member is always required, even when MultiVehicleFleetNum is 0 or
            // negative.
            int required = Math.Max(1, Conf.MultiVehicleFleetNum);
            lock (FleetLock)
            {
                if (MultiVehicleFleet.Count != required)
                    issues.Add($"fleetCnt={MultiVehicleFleet.Count}/{required}");

                foreach (KeyValuePair<int, VehicleSyncInfo> kv in MultiVehicleFleet.OrderBy(k => k.Key))
                {
                    int car = kv.Key;
                    VehicleSyncInfo info = kv.Value;
                    if (!_multiVehicleFleetSeen.TryGetValue(car, out DateTime seenTime) ||
                        seenTime < warmStartTime)
                    {
                        issues.Add($"car{car}:notFresh");
                    }

                    var expectedLayout = GetLayoutPoseForCar(car, syncTh, syncDistance);
                    if (Math.Abs(info.LayoutX - expectedLayout.LayoutX) > 1f ||
                        Math.Abs(info.LayoutY - expectedLayout.LayoutY) > 1f ||
                        Math.Abs(CommonMath.ThDiff(info.LayoutTh, expectedLayout.LayoutTh)) > 1f)
                    {
                        issues.Add($"car{car}:layout=({info.LayoutX:0},{info.LayoutY:0},{info.LayoutTh:0.0})");
                    }

                    if (!info.MotionFeasible)
                        issues.Add($"car{car}:motion={info.MotionInfeasibleReason}");

                    if (!info.RotateWheelsAligned)
                        issues.Add($"car{car}:wheel={info.RotateWheelAlignDetail}");

                    if (car != CarNum && info.AppliedNotificationSeq <= notificationSeqBaseline)
                        issues.Add($"car{car}:seq={info.AppliedNotificationSeq}<={notificationSeqBaseline}");
                }
            }

            detail = issues.Count == 0
                ? $"ready seqBase={notificationSeqBaseline}"
                : string.Join("; ", issues);
            return issues.Count == 0;
        }

        private (float LayoutX, float LayoutY, float LayoutTh) GetLayoutPose(float syncTh, float syncDistance)
        {
            return GetLayoutPoseForCar(CarNum, syncTh, syncDistance);
        }

        /// <summary>
        /// Car 1 sits at +half the spacing along syncTh and every other car at minus half, facing
        /// the opposite way. Example: syncTh 0 and spacing 3000 give car 1 (1500, 0, 0) and car 2
        /// (-1500, 0, 180); syncTh 90 gives (0, 1500, 90) and (0, -1500, 270).
        /// </summary>
        private static (float LayoutX, float LayoutY, float LayoutTh) GetLayoutPoseForCar(int carNum,
            float syncTh, float syncDistance)
        {
            double th = syncTh / 180f * Math.PI;
            float sign = carNum == 1 ? 1 : -1;
            float layoutX = (float)(Math.Cos(th) * syncDistance / 2 * sign);
            float layoutY = (float)(Math.Sin(th) * syncDistance / 2 * sign);
            float layoutTh = syncTh + (carNum == 1 ? 0 : 180);
            return (layoutX, layoutY, layoutTh);
        }

        /// <summary>
        /// Snapshot of this car for the master: the pose and layout passed in plus the current
        /// feasibility, rotate alignment and applied seq, with the self endpoint attached so the
        /// master can send notifications back.
        /// </summary>
        private VehicleSyncInfo BuildSelfInfo(bool master, bool posAvailable, float x, float y, float th,
            float layoutX, float layoutY, float layoutTh, bool aligned, bool detectOk = true)
        {
            ResolveMultiVehicleSelfEndpoint(out string selfIp, out int selfPort);
            return new VehicleSyncInfo
            {
                Master = master,
                Ip = selfIp,
                Port = selfPort,
                PosAvailable = posAvailable,
                X = x,
                Y = y,
                Th = th,
                LayoutX = layoutX,
                LayoutY = layoutY,
                LayoutTh = layoutTh,
                Aligned = aligned,
                DetectOk = detectOk
                ,
                MotionFeasible = _multiVehicleMotionFeasible,
                MotionInfeasibleReason = _multiVehicleMotionInfeasibleReason,
                RotateWheelsAligned = MultiVehicleRotateWheelsReady,
                RotateWheelAlignDetail = _multiVehicleRotateAlignDetail,
                AppliedNotificationSeq = _multiVehicleAppliedSeq
            };
        }

        /// <summary>
        /// Draws every member relative to this car's layout pose, so this car appears at the
        /// origin; the master is drawn red and the others orange, each with both diagonals to mark
        /// it.
        /// </summary>
        private void VisualizeFleet(List<Vector2> contour, float egoLayoutX, float egoLayoutY, float egoLayoutTh)
        {
            Painter fleetPainter = UI.GetPainter("MultiVehicleFleet-vis");
            Dictionary<int, VehicleSyncInfo> snap;
            lock (FleetLock) { snap = new Dictionary<int, VehicleSyncInfo>(MultiVehicleFleet); }
            Tuple<double, double, double> egoLayout = Tuple.Create((double)egoLayoutX, (double)egoLayoutY, (double)egoLayoutTh);
            fleetPainter.Clear();
            foreach (KeyValuePair<int, VehicleSyncInfo> kv in snap)
            {
                Color c = kv.Value.Master ? Color.Red : Color.Orange;
                Tuple<double, double, double> rel = SolveFromRef(kv.Value.LayoutX, kv.Value.LayoutY, kv.Value.LayoutTh);
                DrawLayer(c, rel);
                fleetPainter.DrawText(c, $"{kv.Key}", new ClumsyCore.Utilities.Vector((float)rel.Item1, (float)rel.Item2));
            }

            // Member pose expressed in this car's layout frame, using the same solve as the pose
            // bias.
            Tuple<double, double, double> SolveFromRef(float mx, float my, float mth) =>
                CommonMath.SolveTransform2D(egoLayout, Tuple.Create((double)mx, (double)my, (double)mth));

            void DrawLayer(Color color, Tuple<double, double, double> pose)
            {
                List<Vector2> corners = contour
                    .Select(pp => LessMath.Transform2D((float)pose.Item1, (float)pose.Item2, (float)pose.Item3, pp, 0f))
                    .ToList();
                for (int k = 0; k < 4; k++)
                    fleetPainter.DrawLine(color, corners[k], corners[(k + 1) % 4], false, false, 1);
                fleetPainter.DrawLine(color, corners[0], corners[2], false, false, 1);
                fleetPainter.DrawLine(color, corners[1], corners[3], false, false, 1);
            }
        }

        /// <summary>
        /// Posts this car's state to the master without waiting; encoding errors are logged here
        /// and send errors inside PostBinaryAsync, so a failed post never stops the tick.
        /// </summary>
        private void FireAndForgetRegister(HttpClient hc, VehicleSyncInfo info)
        {
            try
            {
                ParseMasterEndpoint(out string ip, out int port);
                byte[] payload = VehicleSyncBinaryCodec.EncodeRegister(CarNum, info);
                string url = $"http://{ip}:{port}/multi-vehicle-register-bin";
                _ = PostBinaryAsync(hc, url, payload, "register");
            }
            catch (Exception ex)
            {
                DLog.Log("register binary encode failed: " + ex.GetBaseException().Message, "MultiVehicle");
            }
        }

        /// <summary>
        /// Same fire-and-forget pattern for one member. There is no retry; the next tick's
        /// notification replaces a lost one.
        /// </summary>
        private void FireAndForgetNotify(HttpClient hc, string ip, int port, VehicleSyncNotification notification)
        {
            try
            {
                byte[] payload = VehicleSyncBinaryCodec.EncodeNotification(notification);
                string url = $"http://{ip}:{port}/multi-vehicle-notify-bin";
                _ = PostBinaryAsync(hc, url, payload, $"notify {ip}:{port}");
            }
            catch (Exception ex)
            {
                DLog.Log($"notify {ip}:{port} binary encode failed: {ex.GetBaseException().Message}", "MultiVehicle");
            }
        }

        /// <summary>
        /// Any non-success status and any exception, including the 2 s client timeout, are only
        /// logged; the task is discarded by its callers.
        /// </summary>
        private static async Task PostBinaryAsync(HttpClient hc, string url, byte[] payload, string description)
        {
            try
            {
                using (ByteArrayContent content = new ByteArrayContent(payload))
                {
                    content.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    using (HttpResponseMessage response = await hc.PostAsync(url, content).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            DLog.Log($"{description} binary failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
                                "MultiVehicle");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DLog.Log(description + " binary failed: " + ex.GetBaseException().Message, "MultiVehicle");
            }
        }

        private void ResolveMultiVehicleSelfEndpoint(out string ip, out int port)
        {
            ip = "127.0.0.1";
            port = ClumsyCore.Interfaces.WebAPI.port > 0 ? ClumsyCore.Interfaces.WebAPI.port : 8008;

            string endpoint = Conf.MultiVehicleSelfEndpoint;
            if (string.IsNullOrWhiteSpace(endpoint)) return;
            string[] parts = endpoint.Trim().Split(':');
            if (parts.Length >= 1 && !string.IsNullOrWhiteSpace(parts[0])) ip = parts[0].Trim();
            if (parts.Length >= 2 && int.TryParse(parts[1], out int parsedPort) && parsedPort > 0) port = parsedPort;
        }

        private void ParseMasterEndpoint(out string ip, out int port)
        {
            ip = "127.0.0.1";
            port = 8008;
            string endpoint = Conf.MultiVehicleMasterEndpoint ?? "/";
            if (endpoint == "/") return;
            string[] parts = endpoint.Split(':');
            if (parts.Length >= 1 && !string.IsNullOrWhiteSpace(parts[0])) ip = parts[0];
            if (parts.Length >= 2 && int.TryParse(parts[1], out int parsedPort)) port = parsedPort;
        }

        /// <summary>
        /// Symmetric clamp: 25 with threshold 15 gives 15, -25 gives -15, and values inside the
        /// band pass unchanged.
        /// </summary>
        private static float ClampBias(float value, float threshold) =>
            Math.Sign(value) * Math.Min(Math.Abs(value), threshold);

        /// <summary>
        /// Rotate tuning shared across the fleet: the activity threshold for omega, PI gains and
        /// limits for x/y and heading, the tangent fraction, and the start and active wheel
        /// tolerances.
        /// </summary>
        private struct RotateControlParams
        {
            public float ActiveOmega;
            public float CompXyFac;
            public float CompXyIFac;
            public float CompXyMax;
            public float CompThFac;
            public float CompThIFac;
            public float CompThMax;
            public float CompTangentFrac;
            public float StartWheelAlignDeg;
            public float ActiveWheelAlignDeg;
        }

        /// <summary>
        /// Starts from local configuration and, when a valid notification is given, takes the
        /// master's values. Only the tangent fraction and the wheel tolerances are normalized; a
        /// bad active tolerance falls back to the start tolerance.
        /// </summary>
        private RotateControlParams BuildRotateControlParams(VehicleSyncNotification notification)
        {
            RotateControlParams parameters = new RotateControlParams
            {
                ActiveOmega = Conf.MultiVehicleRotateActiveOmega,
                CompXyFac = Conf.MultiVehicleRotateCompXyFac,
                CompXyIFac = Conf.MultiVehicleRotateCompXyIFac,
                CompXyMax = Conf.MultiVehicleRotateCompXyMax,
                CompThFac = Conf.MultiVehicleRotateCompThFac,
                CompThIFac = Conf.MultiVehicleRotateCompThIFac,
                CompThMax = Conf.MultiVehicleRotateCompThMax,
                CompTangentFrac = NormalizeRotateCompTangentFrac(Conf.MultiVehicleRotateCompTangentFrac),
                StartWheelAlignDeg = Conf.InPlaceRotateWheelAlignDeg,
                ActiveWheelAlignDeg = NormalizeRotateWheelAlignDeg(
                    Conf.InPlaceRotateActiveWheelAlignDeg, Conf.InPlaceRotateWheelAlignDeg)
            };

            if (notification == null || !notification.RotateParamsValid)
                return parameters;

            parameters.ActiveOmega = notification.RotateActiveOmega;
            parameters.CompXyFac = notification.RotateCompXyFac;
            parameters.CompXyIFac = notification.RotateCompXyIFac;
            parameters.CompXyMax = notification.RotateCompXyMax;
            parameters.CompThFac = notification.RotateCompThFac;
            parameters.CompThIFac = notification.RotateCompThIFac;
            parameters.CompThMax = notification.RotateCompThMax;
            parameters.CompTangentFrac = NormalizeRotateCompTangentFrac(notification.RotateCompTangentFrac);
            parameters.StartWheelAlignDeg = NormalizeRotateWheelAlignDeg(
                notification.RotateStartWheelAlignDeg, Conf.InPlaceRotateWheelAlignDeg);
            parameters.ActiveWheelAlignDeg = NormalizeRotateWheelAlignDeg(
                notification.RotateActiveWheelAlignDeg, parameters.StartWheelAlignDeg);
            return parameters;
        }

        /// <summary>
        /// The master always marks its parameters valid, so followers with a fresh notification use
        /// them instead of their own configuration.
        /// </summary>
        private static void FillRotateNotificationParams(VehicleSyncNotification notification,
            RotateControlParams parameters)
        {
            notification.RotateParamsValid = true;
            notification.RotateActiveOmega = parameters.ActiveOmega;
            notification.RotateCompXyFac = parameters.CompXyFac;
            notification.RotateCompXyIFac = parameters.CompXyIFac;
            notification.RotateCompXyMax = parameters.CompXyMax;
            notification.RotateCompThFac = parameters.CompThFac;
            notification.RotateCompThIFac = parameters.CompThIFac;
            notification.RotateCompThMax = parameters.CompThMax;
            notification.RotateCompTangentFrac = parameters.CompTangentFrac;
            notification.RotateStartWheelAlignDeg = parameters.StartWheelAlignDeg;
            notification.RotateActiveWheelAlignDeg = parameters.ActiveWheelAlignDeg;
        }

        /// <summary>
        /// A non-positive or non-finite tolerance is replaced by the fallback, so a zero from a
        /// sender never makes alignment impossible.
        /// </summary>
        private static float NormalizeRotateWheelAlignDeg(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
                return fallback;
            return value;
        }

        /// <summary>
        /// Negative or non-finite fractions become 0.1; 0 is kept and allows no compensation.
        /// </summary>
        private static float NormalizeRotateCompTangentFrac(float frac)
        {
            if (float.IsNaN(frac) || float.IsInfinity(frac) || frac < 0f)
                return DefaultRotateCompTangentFrac;
            return frac;
        }

        /// <summary>
        /// Bounds the compensation to a fraction of the rotation itself. Example: omega 10 deg/s,
        /// radius 1500 and frac 0.1 give a tangent of about 261.8 and an x/y limit of 26.2. A
        /// compensation of (30, 40), norm 50, is scaled by 0.524 to about (15.7, 20.9), keeping its
        /// direction, and heading compensation is clamped to 1.0.
        /// </summary>
        private void LimitRotateCompensation(ref float compVx, ref float compVy, ref float compOmega,
            float absOmega, float controlRadius, float tangentFrac)
        {
            // 以原地旋转的切向速度/角速度为参照，按 frac 限制平移补偿和角速度补偿。
            float frac = NormalizeRotateCompTangentFrac(tangentFrac);
            if (frac < 0f || absOmega <= 1e-6f)
                return;

            float rawVx = compVx;
            float rawVy = compVy;
            float rawOmega = compOmega;
            float inPlaceTangent = absOmega / 180f * (float)Math.PI *
                                   Math.Max(1.0f, Math.Abs(controlRadius));
            float xyLimit = inPlaceTangent * frac;
            float vectorNorm = (float)Math.Sqrt(compVx * compVx + compVy * compVy);
            if (vectorNorm > xyLimit && vectorNorm > 1e-6f)
            {
                float scale = xyLimit / vectorNorm;
                compVx *= scale;
                compVy *= scale;
            }

            float omegaLimit = absOmega * frac;
            compOmega = ClampBias(compOmega, omegaLimit);

            // Only changes larger than 0.001 are logged, with a 200 ms throttle, so an unclamped
            // compensation produces no log line.
            bool changed = Math.Abs(rawVx - compVx) > 1e-3f ||
                           Math.Abs(rawVy - compVy) > 1e-3f ||
                           Math.Abs(rawOmega - compOmega) > 1e-3f;
            DateTime now = DateTime.Now;
            if (changed && (now - _mvRotateCompLimitLastLog).TotalMilliseconds >= 200)
            {
                _mvRotateCompLimitLastLog = now;
                DLog.Log($"car{CarNum} ROTATE_COMP_LIMIT frac={frac:0.00} omega={absOmega:0.000} radius={controlRadius:0} " +
                         $"tan={inPlaceTangent:0.0} xyLimit={xyLimit:0.0} omLimit={omegaLimit:0.000} " +
                         $"raw=({rawVx:0.0},{rawVy:0.0},{rawOmega:0.000}) " +
                         $"limited=({compVx:0.0},{compVy:0.0},{compOmega:0.000})",
                    "MultiVehicleRemoteDbg");
            }
        }

        /// <summary>
        /// Clears the anchor so that the next logged sample starts a new drift episode.
        /// </summary>
        private void ResetMultiVehicleRotateCenterDrift()
        {
            _mvRotateCenterDriftActive = false;
            _mvRotateCenterMaxDrift = 0f;
            _mvRotateCenterLastLog = DateTime.MinValue;
        }

        /// <summary>
        /// Measures how far the published fleet center moves during a rotation, from the first
        /// sample of the episode: it tracks the current and largest distance and the heading
        /// change, and logs at most every 250 ms.
        /// </summary>
        private void LogMultiVehicleRotateCenterDrift(bool isMaster, bool manualEnabled, bool autoEnabled,
            bool fleetReady, bool canMove, bool rotating, float centerX, float centerY, float centerTh,
            float requestedOmega, float fleetOmega, float compVx, float compVy, float compOmega)
        {
            if (!_mvRotateCenterDriftActive)
            {
                // Anchor drift at the first sample of the rotation episode.
                _mvRotateCenterDriftActive = true;
                _mvRotateCenterStartX = centerX;
                _mvRotateCenterStartY = centerY;
                _mvRotateCenterStartTh = centerTh;
                _mvRotateCenterMaxDrift = 0f;
                _mvRotateCenterLastLog = DateTime.MinValue;
            }

            float driftX = centerX - _mvRotateCenterStartX;
            float driftY = centerY - _mvRotateCenterStartY;
            float driftDist = (float)Math.Sqrt(driftX * driftX + driftY * driftY);
            _mvRotateCenterMaxDrift = Math.Max(_mvRotateCenterMaxDrift, driftDist);
            float driftTh = (float)CommonMath.ThDiff(centerTh, _mvRotateCenterStartTh);

            DateTime now = DateTime.Now;
            if ((now - _mvRotateCenterLastLog).TotalMilliseconds < 250)
                return;
            _mvRotateCenterLastLog = now;

            DLog.Log($"car{CarNum} CTRL master={isMaster} manual={manualEnabled} auto={autoEnabled} " +
                     $"ready={fleetReady} canMove={canMove} rotating={rotating} " +
                     $"center=({centerX:0.0},{centerY:0.0},{centerTh:0.00}) " +
                     $"start=({_mvRotateCenterStartX:0.0},{_mvRotateCenterStartY:0.0},{_mvRotateCenterStartTh:0.00}) " +
                     $"drift=({driftX:0.0},{driftY:0.0}) dist={driftDist:0.0} max={_mvRotateCenterMaxDrift:0.0} dth={driftTh:0.00} " +
                     $"omegaReq={requestedOmega:0.000} omega={fleetOmega:0.000} comp=({compVx:0.0},{compVy:0.0},{compOmega:0.000})",
                "FleetRotateCenterDbg");
        }
        #endregion

        #region In-place rotation PI + pose-displacement diagnostics

        // One PI step with deadband, conditional integration and output clamp.
        private static float RotatePiTerm(float err, ref float integ,
            float deadband, float pFac, float iFac, float max, float dt, bool allowIntegrate = true)
        {
            // Inside the deadband no P term is applied and the integrator is frozen, but its
            // stored contribution is still output, so a settled bias is held.
            if (Math.Abs(err) < deadband)
                return ClampBias(integ * iFac, max);

            float pUnsat = err * pFac + integ * iFac;
            // Conditional integration: the integrator does not grow while the unclamped output is
            // already at the limit in the direction of the error. Example: err 50, pFac 0.2, iFac
            // 0.1, max 30, integ 0 and dt 0.1 give 10, so integ becomes 5 and the output is 10.5.
            bool drivesSaturation = Math.Abs(pUnsat) >= max && Math.Sign(pUnsat) == Math.Sign(err);
            if (allowIntegrate && !drivesSaturation)
                integ += err * dt;
            float iTerm = integ * iFac;
            // Anti-windup: cap the integrator so the I contribution stays within +/- max.
            if (iFac > 1e-9f)
            {
                float iCap = max / iFac;
                if (integ > iCap) integ = iCap;
                else if (integ < -iCap) integ = -iCap;
                iTerm = integ * iFac;
            }
            return ClampBias(err * pFac + iTerm, max);
        }

        // Rotation pose-displacement diagnostic from the playground web API: car2's pose in car1's frame,
        // the drift of the two-car midpoint since the first sample of the episode, and per-car yaw rates.
        // Throttled to ~200 ms.
        private void LogRotatePoseSample()
        {
            // Runs only with the diagnostic enabled and a distinct neighbour robot name; web API
            // failures are shown as a toast and never stop the tick.
            if (!Conf.MultiVehicleRotatePoseWebApiDiagEnabled) return;
            DateTime now = DateTime.Now;
            if ((now - _rotPoseLastLog).TotalMilliseconds < 200) return;
            _rotPoseLastLog = now;
            string otherRobot = Conf.PlaygroundNeighborRobotName;
            if (string.IsNullOrWhiteSpace(otherRobot) || otherRobot == Conf.PlaygroundRobotName) return;
            try
            {
                PlaygroundWebApi.Pose p1 = PlaygroundWebApi.GetPose(Conf.PlaygroundWebApiUrl, Conf.PlaygroundRobotName);
                PlaygroundWebApi.Pose p2 = PlaygroundWebApi.GetPose(Conf.PlaygroundWebApiUrl, otherRobot);
                // car2's pose expressed in car1's frame.
                float relx = p2.X - p1.X, rely = p2.Y - p1.Y;
                float yaw = p1.YawDeg * (float)Math.PI / 180f;
                float cos = (float)Math.Cos(yaw), sin = (float)Math.Sin(yaw);
                // Rotates the offset by -yaw of car 1, so relinX is along car 1's heading and
                // relinY to its left.
                float relinX = relx * cos + rely * sin;
                float relinY = -relx * sin + rely * cos;
                // Yaw difference measured from facing opposite: yaws 0 and 180 give 0, which
                // matches the 180-degree offset of car 2 in the layout.
                float dyaw = (float)CommonMath.ThDiff(p2.YawDeg - p1.YawDeg, 180);
                float dist = (float)Math.Sqrt(relx * relx + rely * rely);
                // Midpoint drift relative to the first sample of the episode.
                float midX = (p1.X + p2.X) / 2f, midY = (p1.Y + p2.Y) / 2f;
                // The midpoint of the first sample anchors the episode; the translate branch
                // resets _rotPoseEpisode so the next rotation starts a new anchor.
                if (!_rotPoseEpisode) { _rotPoseEpisode = true; _rotPoseMid0X = midX; _rotPoseMid0Y = midY; }
                float midDX = midX - _rotPoseMid0X, midDY = midY - _rotPoseMid0Y;
                // Per-car yaw rate since the previous sample.
                float w1 = 0f, w2 = 0f, dW = 0f;
                if (_rotPosePrevTime != DateTime.MinValue)
                {
                    double elapsedSec = (now - _rotPosePrevTime).TotalSeconds;
                    if (elapsedSec > 1e-3)
                    {
                        // Yaw rates use the wrapped angle difference over the real elapsed time.
                        // Example: 10 to 12 degrees over 0.2 s gives 10 deg/s; gaps under 1 ms
                        // leave the rates at 0.
                        w1 = (float)CommonMath.ThDiff(p1.YawDeg, _rotPosePrevYaw1) / (float)elapsedSec;
                        w2 = (float)CommonMath.ThDiff(p2.YawDeg, _rotPosePrevYaw2) / (float)elapsedSec;
                        dW = w1 - w2;
                    }
                }
                _rotPosePrevTime = now;
                _rotPosePrevYaw1 = p1.YawDeg;
                _rotPosePrevYaw2 = p2.YawDeg;
                DLog.Log($"car1({p1.X:F0},{p1.Y:F0},{p1.YawDeg:F2}) car2({p2.X:F0},{p2.Y:F0},{p2.YawDeg:F2}) " +
                         $"| rel_in1(x:{relinX:F0} y:{relinY:F0} dyaw:{dyaw:F2}) dist:{dist:F0} " +
                         $"| mid({midX:F0},{midY:F0}) midDrift(dx:{midDX:F0} dy:{midDY:F0} |d|:{Math.Sqrt(midDX * midDX + midDY * midDY):F0}) " +
                         $"| w1:{w1:F2} w2:{w2:F2} dw:{dW:F2}",
                    "RotatePoseDbg");
            }
            catch (Exception ex)
            {
                Hedingben.ToastText("RotatePose WebAPI err: " + ex.Message, $"MultiVehicle{CarNum}-rotpose");
            }
        }
        #endregion

    }
}
