/*
 * Drives a fleet of multi-wheel vehicles from the master vehicle along a straight line that starts
 * at the current fleet center, while turning the body toward a fixed target heading. Get is an
 * iterator that runs one control cycle per yield. It checks the chassis type and the master role,
 * reads the fleet center, and derives the path angle, end point and target heading. It then holds
 * zero speed with the wheels turned toward the path until the fleet reports startup sync or a
 * timeout passes. The main loop shapes speed, steers back toward the path, splits a heading
 * correction between front and rear wheels, and writes the command into the MultiVehicleAuto
 * fields of the shared PilotDefinition.Self. On finish, failure or Stop it sends zero speed at the
 * last wheel angles for a short hold, then Cleanup clears all script and auto fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using FundamentalLib;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
namespace MultiWheelC;
public class FleetCrabWalk : MovementDefinition
{
    /// <summary>
    /// Set by Stop and cleared at the start of Get; every loop in Get tests it before each cycle,
    /// so a Stop takes effect the next time the iterator resumes.
    /// </summary>
    bool _stopping;
    /// <summary>
    /// Returns the shared command state to idle: zero script velocities in Normal mode, zero auto
    /// speed and wheel angles, no ideal center, and both script and auto control disabled. Called
    /// by Stop, on warmup timeout, and after the final hold.
    /// </summary>
    void Cleanup()
    {
        var self = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        self.MultiVehicleScriptVx = 0f;
        self.MultiVehicleScriptVy = 0f;
        self.MultiVehicleScriptVth = 0f;
        self.MultiVehicleScriptMode = (int)MultiWheelChassis.MoveMode.Normal;
        self.MultiVehicleScriptEnabled = false;
        self.MultiVehicleAutoVx = 0f;
        self.MultiVehicleAutoFrontTh = 0f;
        self.MultiVehicleAutoRearTh = 0f;
        self.MultiVehicleAutoHasIdeal = false;
        self.MultiVehicleAutoEnabled = false;
    }
    /// <summary>
    /// The flag is set before clearing the fields. When Get resumes, it leaves its loop, skips the
    /// hold phase and runs Cleanup again.
    /// </summary>
    public void Stop()
    {
        _stopping = true;
        Cleanup();
    }
    /// <summary>
    /// If min is greater than max, the result is max, because the outer Math.Min is applied last.
    /// </summary>
    private static float Clamp(float value, float min, float max)
    {
        return Math.Min(max, Math.Max(min, value));
    }
    /// <summary>
    /// Symmetric limit around zero, and the sign of limit is ignored. A limit of 0 means no limit,
    /// so ClampAbs(30, 10) and ClampAbs(30, -10) give 10, but ClampAbs(30, 0) gives 30. A zero
    /// BiasThreshold or FleetCrabDthLinearThreshold therefore disables that clamp.
    /// </summary>
    private static float ClampAbs(float value, float limit)
    {
        var safeLimit = Math.Abs(limit);
        if (safeLimit <= 0f)
            return value;

        return Math.Min(safeLimit, Math.Max(-safeLimit, value));
    }
    /// <summary>
    /// Moves current toward target by at most maxDelta per call. For example, current 0.10, target
    /// 0.20 and maxDelta 0.02 give 0.12. A non-positive maxDelta jumps straight to target.
    /// </summary>
    private static float Slew(float current, float target, float maxDelta)
    {
        if (maxDelta <= 0f)
            return target;

        if (target > current + maxDelta)
            return current + maxDelta;
        if (target < current - maxDelta)
            return current - maxDelta;
        return target;
    }
    /// <summary>
    /// The midpoint is built from rearTh plus half of CommonMath.ThDiff of the pair, not from
    /// (front + rear) / 2, and is then normalised by RoundTh. If ThDiff returns front minus rear,
    /// front 10 and rear 20 give 15.
    /// </summary>
    private static float AverageAngle(float frontTh, float rearTh)
    {
        var diff = (float)CommonMath.ThDiff(frontTh, rearTh);
        return (float)CommonMath.RoundTh(rearTh + diff / 2f);
    }
    /// <summary>
    /// Maps a raw front/rear wheel command onto one that respects the steering limit. When the
    /// average wheel angle lies beyond ±limit, both wheels are turned by 180 degrees and the speed
    /// is negated, which drives along the same line in reverse. Each wheel is then clamped to
    /// ±limit. rawBaseTh reports the average before any flip. Example with limit 95: front 120 and
    /// rear 110 average 115, so the outputs are front -60, rear -70, the speed is negated and
    /// reverseEquivalent is true.
    /// </summary>
    private static void ResolveCrabDriveEquivalent(
        float speed,
        float rawFrontTh,
        float rawRearTh,
        float steerLimit,
        out float driveSpeed,
        out float frontTh,
        out float rearTh,
        out bool reverseEquivalent,
        out float rawBaseTh)
    {
        // Bounds the limit to 1..179 degrees whatever the sign or size of steerLimit, so ±limit
        // always leaves a usable window on each side of zero.
        var safeLimit = Math.Min(179f, Math.Max(1f, Math.Abs(steerLimit)));
        rawBaseTh = AverageAngle(rawFrontTh, rawRearTh);
        driveSpeed = speed;
        frontTh = rawFrontTh;
        rearTh = rawRearTh;
        reverseEquivalent = false;

        if (rawBaseTh > safeLimit)
        {
            frontTh = (float)CommonMath.RoundTh(frontTh - 180f);
            rearTh = (float)CommonMath.RoundTh(rearTh - 180f);
            driveSpeed = -driveSpeed;
            reverseEquivalent = true;
        }
        else if (rawBaseTh < -safeLimit)
        {
            frontTh = (float)CommonMath.RoundTh(frontTh + 180f);
            rearTh = (float)CommonMath.RoundTh(rearTh + 180f);
            driveSpeed = -driveSpeed;
            reverseEquivalent = true;
        }

        // Clamping also applies when no flip happened. Front 100 and rear 80 average 90, which is
        // within 95, yet a limit of 85 would still cut front to 85.
        frontTh = ClampAbs(frontTh, safeLimit);
        rearTh = ClampAbs(rearTh, safeLimit);
    }
    /// <summary>
    /// Replaces a speed of about zero with 1, so the sign probes below always see a definite drive
    /// direction. Any non-zero speed keeps its sign.
    /// </summary>
    private static float ProbeSpeed(float speed)
    {
        return Math.Abs(speed) > 0.0001f ? speed : 1f;
    }
    /// <summary>
    /// Treats the front axle as a point at (+r, 0) and the rear axle as a point at (-r, 0). For
    /// each, a second point is placed one unit away along its wheel angle plus 90 degrees. Where
    /// these two lines cross, the body turns about that point. Which side of the X axis that point
    /// lies on, times the drive direction, gives the yaw sign. Wheels at nearly equal angles give
    /// no crossing, and the method returns false.
    /// </summary>
    private static bool TryGetMotionYawSign(float frontTh, float rearTh, float driveSpeed, float controlRadius, out float yawSign)
    {
        yawSign = 0f;
        if (Math.Abs(CommonMath.ThDiff(frontTh, rearTh)) <= 0.001f)
            return false;

        var radius = Math.Max(1f, Math.Abs(controlRadius));
        var frontCenter = new Vector2(radius, 0f);
        var rearCenter = new Vector2(-radius, 0f);
        var frontDir = CommonMath.Transform2D(frontCenter, frontTh + 90f, Vector2.UnitX, 0f);
        var rearDir = CommonMath.Transform2D(rearCenter, rearTh + 90f, Vector2.UnitX, 0f);
        var (ok, motionCenter) = CommonMath.TwoLinesIntersection(frontCenter, frontDir, rearCenter, rearDir);
        if (!ok)
            return false;

        // Points with Y up to 1 count as the negative side, not only those below 0.
        var centerSign = motionCenter.Y > 1f ? 1f : -1f;
        var driveSign = driveSpeed >= 0f ? 1f : -1f;
        yawSign = driveSign * centerSign;
        return true;
    }
    /// <summary>
    /// Probes which way the body yaws when the front wheel is 1 degree above baseTh and the rear
    /// wheel 1 degree below. This is the same shape as a positive dth in Get, passed through the
    /// same reverse mapping as the real command. Get multiplies the heading error by this sign, so
    /// a positive correction turns the body the intended way even when driving in reverse. Returns
    /// 1 when no turning point is found.
    /// </summary>
    private static float GetYawSplitSign(float baseTh, float speed, float steerLimit, float controlRadius)
    {
        ResolveCrabDriveEquivalent(
            ProbeSpeed(speed),
            baseTh + 1f,
            baseTh - 1f,
            steerLimit,
            out var driveSpeed,
            out var frontTh,
            out var rearTh,
            out _,
            out _);

        return TryGetMotionYawSign(frontTh, rearTh, driveSpeed, controlRadius, out var yawSign) ? yawSign : 1f;
    }
    /// <summary>
    /// The chassis moves along body heading plus the average wheel angle, turned around when the
    /// drive speed is negative. The result is the unit direction's component along pathLeft, not
    /// scaled by speed. Positive means the motion drifts to the left of the path.
    /// </summary>
    private static float EstimateLateralVelocity(float bodyTh, float frontTh, float rearTh, float driveSpeed, Vector2 pathLeft)
    {
        var chassisYaw = (float)CommonMath.RoundTh(bodyTh + AverageAngle(frontTh, rearTh));
        var yawRad = chassisYaw / 180f * Math.PI;
        var forward = new Vector2((float)Math.Cos(yawRad), (float)Math.Sin(yawRad));
        if (driveSpeed < 0f)
            forward = -forward;

        return Vector2.Dot(forward, pathLeft);
    }
    /// <summary>
    /// Shifts both wheels by the same probe angle, so the body moves sideways without yaw. It
    /// applies the reverse mapping and scores the resulting lateral drift against the current
    /// offset. With lateral +50 (left of the path), a future lateral of -0.02 scores +0.02: higher
    /// scores mean motion back toward the path.
    /// </summary>
    private static float ScoreBiasSign(float baseTh, float bodyTh, float speed, float steerLimit, Vector2 pathLeft, float lateral, float biasProbe)
    {
        ResolveCrabDriveEquivalent(
            ProbeSpeed(speed),
            baseTh + biasProbe,
            baseTh + biasProbe,
            steerLimit,
            out var driveSpeed,
            out var frontTh,
            out var rearTh,
            out _,
            out _);

        var futureLateral = EstimateLateralVelocity(bodyTh, frontTh, rearTh, driveSpeed, pathLeft);
        return -Math.Sign(lateral) * futureLateral;
    }
    /// <summary>
    /// Chooses whether a positive or negative wheel offset reduces the lateral error by comparing
    /// probes at +1 and -1 degree. Ties and offsets within 0.001 mm return +1; in that case the
    /// bias angle computed in Get is near zero anyway.
    /// </summary>
    private static float GetLateralBiasSign(float baseTh, float bodyTh, float speed, float steerLimit, Vector2 pathLeft, float lateral)
    {
        if (Math.Abs(lateral) <= 0.001f)
            return 1f;

        var plusScore = ScoreBiasSign(baseTh, bodyTh, speed, steerLimit, pathLeft, lateral, 1f);
        var minusScore = ScoreBiasSign(baseTh, bodyTh, speed, steerLimit, pathLeft, lateral, -1f);
        return plusScore >= minusScore ? 1f : -1f;
    }
    /// <summary>
    /// Prefers the center derived from fleet members and falls back to the SLAM-based center. The
    /// source string is used only for logging.
    /// </summary>
    private static bool TryGetControlFleetCenter(PilotDefinition self, out float centerX, out float centerY, out float centerTh, out string source)
    {
        if (self.TryGetFleetCenterFromMembers(out centerX, out centerY, out centerTh))
        {
            source = "fleet";
            return true;
        }

        if (self.TryGetFleetCenterFromSlam(out centerX, out centerY, out centerTh))
        {
            source = "slam";
            return true;
        }

        source = "none";
        return false;
    }
    /// <summary>路径角 CrabAngleDeg（度）：相对起始车队中心朝向的偏移角，车队中心从当前位置沿该方向直行到终点。</summary>
    public float CrabAngleDeg = 45f;
    /// <summary>车身夹角 BodyToPathAngleDeg（度）：目标车身朝向 = 路径方向 − 本值。可为 0（车头沿路径）。</summary>
    public float BodyToPathAngleDeg = 45f;
    /// <summary>
    /// Path length in mm measured from the start center along phi; the loop compares distance
    /// travelled along the path against it.
    /// </summary>
    public float CrabLengthMm = 2000f;
    /// <summary>
    /// Cruise speed, in the same unit as FleetCrabFinishSpeed. Only its magnitude is used, and
    /// direction comes from phi and the reverse mapping.
    /// </summary>
    public float CrabSpeed = 0.2f;
    /// <summary>车队蟹形平滑：加速度（m/s²），启动 5 秒后使用。默认 0.2。</summary>
    public float FleetCrabAccel = 0.2f;
    /// <summary>车队蟹形启动加速度（m/s²）。前 5 秒缓慢提升速度，避免整列刚启动时抖动。</summary>
    public float FleetCrabStartAccel = 0.01f;
    /// <summary>车队蟹形减速距离阈值（mm）。剩余路径小于该值时开始降速。</summary>
    public float FleetCrabSlowDistance = 2000f;
    /// <summary>车队蟹形终点判定距离（mm）：沿当前路径方向剩余小于该值即结束。</summary>
    public float FleetCrabFinishDistance = 20f;
    /// <summary>车队蟹形终点速度（m/s）：减速阶段最终达到的速度，默认 0.02。</summary>
    public float FleetCrabFinishSpeed = 0.02f;
    /// <summary>车队蟹形减速曲线幂次：slowRatio = (remain/slowDistance)^slowingPow。</summary>
    public float FleetCrabSlowingPow = 0.8f;
    /// <summary>车队蟹形转向角限位（度，取绝对值，限制在 1~179）：平均轮角超出时改为等效的反向行驶。</summary>
    public float GcpThetaThreshold = 95;
    /// <summary>
    /// Each yield return true ends one control cycle. The action ends at a yield break or when the
    /// final hold and Cleanup have run.
    /// </summary>
    public override IEnumerable<bool> Get()
    {
        var self = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        var conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
        var chassis = BasicPilotBase.Chassis as MultiWheelChassis;
        if (chassis == null)
        {
            DLog.Log("ABORT: FleetCrabWalk requires MultiWheelChassis.", "FleetCrabDbg");
            yield break;
        }
        // Clears any flag left from an earlier Stop, so this run does not end at once.
        _stopping = false;

        DLog.Log(
            $"ENTER master?={conf.MultiVehicleMasterEndpoint == "/"} endpoint={conf.MultiVehicleMasterEndpoint} " +
            $"fleetNum={conf.MultiVehicleFleetNum} useDetect={conf.MultiVehicleUseDetect} " +
            $"syncUseDetour={conf.MultiVehicleSyncUseDetour} useIdealCenter={conf.MultiVehicleAutoUseIdealCenter} " +
            $"autoFields=true pathMode=relative pathAngle={CrabAngleDeg:0.0} " +
            $"bodyToPath={BodyToPathAngleDeg:0.0} gcpLimit={GcpThetaThreshold:0.0} " +
            $"biasFac={conf.BiasFac:0.00} fleetCrabDthFac={conf.FleetCrabDthLinearFac:0.00}", "FleetCrabDbg");

        // Only the master, whose endpoint is "/", computes the fleet command; every other vehicle
        // aborts with a toast.
        if (conf.MultiVehicleMasterEndpoint != "/")
        {
            DLog.Log($"ABORT: 非主车 (endpoint={conf.MultiVehicleMasterEndpoint})", "FleetCrabDbg");
            Hedingben.ToastText("车队蟹行需在主车(主车端点=\"/\")运行", "FleetCrab");
            yield break;
        }

        DLog.Log("主车校验通过，开始读取车队中心 (getCartLocation 无定位会阻塞)…", "FleetCrabDbg");
        if (!TryGetControlFleetCenter(self, out var zeroX, out var zeroY, out var zeroTh, out var centerSource))
        {
            DLog.Log("ABORT: TryGetFleetCenterFromSlam 返回 false (无定位)", "FleetCrabDbg");
            Hedingben.ToastText("车队蟹行需要主车 Detour 定位", "FleetCrab");
            yield break;
        }
        DLog.Log($"CENTER 车队中心=({zeroX:0},{zeroY:0},{zeroTh:0.0})", "FleetCrabDbg");

        DLog.Log($"CENTER_SOURCE source={centerSource} center=({zeroX:0},{zeroY:0},{zeroTh:0.0})", "FleetCrabDbg");

        var src = new Vector2(zeroX, zeroY);                                    // 运输中心在全局的位置
        var length = CrabLengthMm;                                       // 前进长度
        // Example: start heading 30 and CrabAngleDeg 45 give phi 75. With BodyToPathAngleDeg 45
        // the target body heading is 30, so the body keeps its start heading while moving along 75
        // degrees.
        var phi = CommonMath.RoundTh(zeroTh + CrabAngleDeg);                   // 【路径全局角】= 起始车身角 + 用户给的相对车身偏移角
        var dst = CommonMath.Transform2D(src, phi, new Vector2(length, 0f), 0f); // 终点（从 src 沿 phi 方向移动 length mm 的位置）
        var targetBody = CommonMath.RoundTh(phi - BodyToPathAngleDeg);                    // 车身 = 路径方向 − 夹角
        var phiRad = phi / 180d * Math.PI;
        var pathForward = new Vector2((float)Math.Cos(phiRad), (float)Math.Sin(phiRad));
        // pathLeft is pathForward turned +90 degrees, so a positive lateral offset means the
        // center is to the left of the path.
        var pathLeft = new Vector2(-pathForward.Y, pathForward.X);
        DLog.Log(
            $"START center=({zeroX:0},{zeroY:0},{zeroTh:0.0}) pathMode=relative " +
            $"src=({src.X:0},{src.Y:0}) pathAngle={CrabAngleDeg:0.0} bodyToPath={BodyToPathAngleDeg:0.0} " +
            $"phi={phi:0.0} targetBody={targetBody:0.0} " +
            $"len={length:0} dst=({dst.X:0},{dst.Y:0}) speed={CrabSpeed:0.000} startAccel={FleetCrabStartAccel:0.000} accel={FleetCrabAccel:0.000} " +
            $"slow={FleetCrabSlowDistance:0} finishDist={FleetCrabFinishDistance:0} " +
            $"finishSpeed={FleetCrabFinishSpeed:0.000} slowingPow={FleetCrabSlowingPow:0.00}", "FleetCrabDbg");

        // Floors the limit at 1 degree; ResolveCrabDriveEquivalent also caps it at 179.
        var gcpLimit = Math.Max(1f, Math.Abs(GcpThetaThreshold));
        // Half the sync distance, at least 1, is used as the distance from the middle to each
        // modelled axle point when probing the yaw sign.
        var switchSyncDistance = Math.Max(1f, Math.Abs(conf.TestCarSyncDistance) / 2f);

        // 起始阶段：推进命令保持 0，轮角先摆到路径方向（相对当前车身），等待车队启动同步。
        ResolveCrabDriveEquivalent(0f, (float)CommonMath.ThDiff(phi, zeroTh), (float)CommonMath.ThDiff(phi, zeroTh), gcpLimit,
            out _, out var holdFrontTh, out var holdRearTh, out _, out _);
        var warmStart = DateTime.Now;
        // The start time and this sequence base are both passed to IsFleetMotionWarmupReady, so
        // they are taken before the warmup command is first written.
        var warmSeqBase = self.BeginFleetMotionWarmup();
        self.MultiVehicleScriptEnabled = false;                     // 蟹行起始前清掉主循环遗留脚本，确保 auto 字段生效
        self.MultiVehicleScriptMode = (int)MultiWheelChassis.MoveMode.Normal;
        self.MultiVehicleScriptVx = 0f;
        self.MultiVehicleScriptVy = 0f;
        self.MultiVehicleScriptVth = 0f;
        self.MultiVehicleAutoEnabled = true;                        // 起始先进入 auto 字段：速度 0，保持起始轮角
        self.MultiVehicleAutoVx = 0f;
        self.MultiVehicleAutoFrontTh = holdFrontTh;
        self.MultiVehicleAutoRearTh = holdRearTh;
        self.MultiVehicleAutoIdealX = zeroX;                        // 起始补中心轨迹状态，避免发给从车的是 HasIdeal=false 的空包
        self.MultiVehicleAutoIdealY = zeroY;
        self.MultiVehicleAutoIdealTh = targetBody;
        self.MultiVehicleAutoHasIdeal = true;
        self.MultiVehicleAutoCmdTime = DateTime.Now;
        self.PrimeMasterAutoFromSlam();
        DLog.Log(
            $"WARMUP auto fields enabled, waiting for fleet startup sync seqBase={warmSeqBase} " +
            $"hold=({holdFrontTh:0.00},{holdRearTh:0.00})", "FleetCrabDbg");

        // The wait lasts at least one second, whatever the configured timeout.
        var warmDeadline = warmStart.AddSeconds(Math.Max(1f, conf.FleetCrabStartSyncTimeoutSec));
        var warmIter = 0;
        var warmReady = false;
        var warmDetail = "";
        // Each pass rewrites the whole zero-speed hold command with a fresh CmdTime before
        // checking readiness. The check uses TestCarSyncTh and TestCarSyncDistance.
        while (!_stopping && DateTime.Now < warmDeadline)
        {
            warmIter++;
            self.MultiVehicleScriptEnabled = false;
            self.MultiVehicleScriptMode = (int)MultiWheelChassis.MoveMode.Normal;
            self.MultiVehicleAutoEnabled = true;
            self.MultiVehicleAutoVx = 0f;
            self.MultiVehicleAutoFrontTh = holdFrontTh;
            self.MultiVehicleAutoRearTh = holdRearTh;
            self.MultiVehicleAutoIdealX = zeroX;                    // 刷新状态时间戳，防止从车在起始同步期状态过期
            self.MultiVehicleAutoIdealY = zeroY;
            self.MultiVehicleAutoIdealTh = targetBody;
            self.MultiVehicleAutoHasIdeal = true;
            self.MultiVehicleAutoCmdTime = DateTime.Now;
            self.PrimeMasterAutoFromSlam();
            var warmSnap = self.GetFleetCenterSnapshot();
            var warmSentCount = 0;
            // The fleet count is read under FleetLock and is used only in the log below.
            lock (self.FleetLock)
                warmSentCount = self.MultiVehicleFleet.Count;
            // Logged every fifth pass; warmDetail still holds the result of the previous readiness
            // check.
            if (warmIter % 5 == 0)
                DLog.Log($"WARMUP#{warmIter} 快照=({warmSnap.X:0},{warmSnap.Y:0},{warmSnap.Th:0.0}) tick={warmSnap.Tick} " +
                    $"autoEn={self.MultiVehicleAutoEnabled} scriptEn={self.MultiVehicleScriptEnabled} cnt={warmSentCount}/{conf.MultiVehicleFleetNum} " +
                    $"detail=" + warmDetail, "FleetCrabDbg");
            // On success the loop breaks without yielding, so the rebase and the first motion
            // cycle run in the same resume.
            if (self.IsFleetMotionWarmupReady(warmStart, warmSeqBase, conf.TestCarSyncTh, conf.TestCarSyncDistance, out warmDetail))
            {
                warmReady = true;
                DLog.Log($"WARMUP done iter={warmIter} 快照=({warmSnap.X:0},{warmSnap.Y:0},{warmSnap.Th:0.0}) cnt={warmSentCount} detail={warmDetail}", "FleetCrabDbg");
                break;
            }

            yield return true;          // 从车未就绪时继续等待，不开蟹行
        }

        // Reached after a timeout or after Stop. In both cases the command is cleared and the
        // action ends.
        if (!warmReady)
        {
            DLog.Log($"WARMUP timeout: fleet startup sync failed, abort action. detail={warmDetail}", "FleetCrabDbg");
            Hedingben.ToastText("车队蟹行启动同步超时，已取消", "FleetCrab");
            Cleanup();
            yield break;
        }

        Hedingben.ToastText($"车队蟹行 路径{phi:0.0}° 车身夹角{BodyToPathAngleDeg:0.0}° 长度{length:0}mm", "FleetCrab");

        if (warmReady)
        {
            // Rebuilds the path from the member-derived center measured after the wheels have
            // turned, repeating the derivations made at the start. If member data is not
            // available, the path from before warmup is kept, and the SLAM fallback is not used
            // here.
            if (self.TryGetFleetCenterFromMembers(out var freshX, out var freshY, out var freshTh))
            {
                zeroX = freshX;
                zeroY = freshY;
                zeroTh = freshTh;
                src = new Vector2(zeroX, zeroY);
                phi = CommonMath.RoundTh(zeroTh + CrabAngleDeg);
                dst = CommonMath.Transform2D(src, phi, new Vector2(length, 0f), 0f);
                targetBody = CommonMath.RoundTh(phi - BodyToPathAngleDeg);
                phiRad = phi / 180d * Math.PI;
                pathForward = new Vector2((float)Math.Cos(phiRad), (float)Math.Sin(phiRad));
                pathLeft = new Vector2(-pathForward.Y, pathForward.X);
                self.MultiVehicleAutoIdealX = zeroX;
                self.MultiVehicleAutoIdealY = zeroY;
                self.MultiVehicleAutoIdealTh = targetBody;
                self.MultiVehicleAutoCmdTime = DateTime.Now;
                DLog.Log($"WARMUP_REBASE source=fleet center=({zeroX:0},{zeroY:0},{zeroTh:0.0}) phi={phi:0.0} targetBody={targetBody:0.0} dst=({dst.X:0},{dst.Y:0})", "FleetCrabDbg");
            }
        }

        var iter = 0;
        var lastLog = DateTime.MinValue;
        var finishDist = Math.Max(0f, FleetCrabFinishDistance);
        // The slow zone always extends at least 1 mm beyond the finish zone, so the slow-down
        // ratio never divides by zero.
        var slowDist = Math.Max(finishDist + 1f, FleetCrabSlowDistance);
        var baseSpeed = Math.Abs(CrabSpeed);
        // The finish speed is never above cruise speed, so the slow-down curve only decreases.
        var finishSpeed = Math.Min(baseSpeed, Math.Abs(FleetCrabFinishSpeed));
        var slowingPow = Math.Max(0.01f, FleetCrabSlowingPow);
        var accel = Math.Abs(FleetCrabAccel);
        var startAccel = Math.Abs(FleetCrabStartAccel);
        // The speed ramp starts from rest, and rampStart begins after warmup, so the 5-second
        // start phase covers only motion.
        var smoothedSpeed = 0f;
        var lastRampLoopTime = DateTime.Now;
        var rampStart = DateTime.Now;
        var stopReason = "done";
        while (!_stopping)
        {
            iter++;
            // The center is read again every cycle. Losing it ends the loop with a reason, and the
            // hold phase still runs.
            if (!TryGetControlFleetCenter(self, out var curX, out var curY, out var curTh, out var ctrlSource))
            {
                stopReason = "fleet center invalid";
                DLog.Log("ABORT: TryGetControlFleetCenter returned false during auto crab.", "FleetCrabDbg");
                break;
            }
            var rel = new Vector2(curX - src.X, curY - src.Y);
            var along = Vector2.Dot(rel, pathForward);
            var lateral = Vector2.Dot(rel, pathLeft);
            // Example: src (0,0), phi 0 and center (1500, 30) give along 1500, lateral 30 and
            // remain 500. Overshooting the end makes remain negative, which also ends the loop.
            var remain = length - along;
            if (remain <= finishDist) break;

            var baseSlowRatio = 1f;
            var targetV = baseSpeed;
            if (remain < slowDist)
            {
                // Example: remain 500, slowDist 2000 and pow 0.8 give a ratio of 0.25^0.8 ≈ 0.330.
                // With cruise 0.2 and finish 0.02, targetV = 0.330 × 0.18 + 0.02 ≈ 0.079.
                baseSlowRatio = (float)Math.Pow(Clamp(Math.Max(0f, remain) / slowDist, 0f, 1f), slowingPow);
                targetV = baseSlowRatio * (baseSpeed - finishSpeed) + finishSpeed;
            }
            var now = DateTime.Now;
            // dt is floored at 1 ms, so a fast resume still allows some change.
            var dt = Math.Max(0.001f, (float)(now - lastRampLoopTime).TotalSeconds);
            lastRampLoopTime = now;
            var rampT = (now - rampStart).TotalSeconds;
            var currentAccel = rampT < 5d ? startAccel : accel;
            // Example: startAccel 0.01 and dt 0.05 allow a change of 0.0005 per cycle. An
            // acceleration of zero jumps straight to targetV.
            var dV = currentAccel > 0f ? Slew(smoothedSpeed, targetV, currentAccel * dt) : targetV;
            smoothedSpeed = dV;
            var baseTh = (float)CommonMath.ThDiff(phi, curTh);                                                 // 路径方向相对当前车身
            var targetGapErr = (float)CommonMath.ThDiff(targetBody, curTh);
            var reverseGapErr = (float)CommonMath.ThDiff(curTh, targetBody);
            var targetBodyToPath = (float)CommonMath.ThDiff(phi, targetBody);
            // The angle is atan(BiasFac × lateral in metres / speed), in degrees. The speed floor
            // of 0.3 stops the angle from growing as the fleet slows. Example: BiasFac 1, lateral
            // 100 mm and speed 0.2 give atan(0.1 / 0.3) ≈ 18.4 degrees.
            var motionSteerOffBase = (float)(Math.Atan(conf.BiasFac * Math.Abs(lateral) / 1000f / Math.Max(dV, 0.3f)) / Math.PI * 180d);  // 横向偏差补偿角（度）
            var motionSteerOffBaseSign = GetLateralBiasSign(baseTh, curTh, dV, gcpLimit, pathLeft, lateral);
            var motionSteerOffBaseNow = motionSteerOffBase * motionSteerOffBaseSign;                  // 加上方向关系
            var steerOffBase = ClampAbs(motionSteerOffBaseNow, conf.BiasThreshold);                      // + 计算后补偿角限制
            // The yaw probe uses the biased angle, because that is the base both wheels will
            // actually share.
            var yawSign = GetYawSplitSign(baseTh + steerOffBase, dV, gcpLimit, (float)switchSyncDistance);
            // Example: FleetCrabDthLinearFac 0.5, heading error 10 and yawSign 1 give 5 degrees
            // before the threshold clamp.
            var rawBaseDth = conf.FleetCrabDthLinearFac * targetGapErr * yawSign;
            var baseDth = ClampAbs(rawBaseDth, conf.FleetCrabDthLinearThreshold);
            // The common angle (path plus bias) moves the body sideways, and the opposite ±dth on
            // front and rear turns it.
            var frontThRaw = baseTh + steerOffBase + baseDth;
            var rearThRaw = baseTh + steerOffBase - baseDth;
            var driveSpeed = 0f;
            var frontThOut = 0f;
            var rearThOut = 0f;
            // driveSpeed becomes negative when the wheels were flipped to stay within the limit.
            ResolveCrabDriveEquivalent(dV, frontThRaw, rearThRaw, gcpLimit, out driveSpeed, out frontThOut, out rearThOut, out var reverseEquivalent, out var rawBaseThEq);
            // The last command sent is kept so the stop phase can hold these wheel angles.
            holdFrontTh = frontThOut;
            holdRearTh = rearThOut;
            // Projects the current center onto the path, clamped to the segment, so the ideal
            // center sent to the fleet has no lateral offset.
            var alongCmd = Clamp(along, 0f, length);
            var idealCenter = src + pathForward * alongCmd;
            self.MultiVehicleScriptEnabled = false;                                 // 确保 fTh/rTh 走 auto 字段
            self.MultiVehicleScriptMode = (int)MultiWheelChassis.MoveMode.Normal;
            self.MultiVehicleScriptVx = 0f;
            self.MultiVehicleScriptVy = 0f;
            self.MultiVehicleScriptVth = 0f;
            self.MultiVehicleAutoEnabled = true;                                    // 启用 auto 字段
            self.MultiVehicleAutoVx = driveSpeed;
            self.MultiVehicleAutoFrontTh = frontThOut;
            self.MultiVehicleAutoRearTh = rearThOut;
            self.MultiVehicleAutoIdealX = idealCenter.X;
            self.MultiVehicleAutoIdealY = idealCenter.Y;
            self.MultiVehicleAutoIdealTh = targetBody;
            self.MultiVehicleAutoHasIdeal = true;
            self.MultiVehicleAutoCmdTime = DateTime.Now;

            if ((DateTime.Now - lastLog).TotalMilliseconds >= 300) // 每 300ms 输出一次日志
            {
                lastLog = DateTime.Now;
                var snap = self.GetFleetCenterSnapshot();
                var sentCount = 0;
                lock (self.FleetLock)
                    sentCount = self.MultiVehicleFleet.Count;
                DLog.Log(
                    $"ITER#{iter} centerSrc={ctrlSource} center=({curX:0},{curY:0},{curTh:0.0}) snap=({snap.X:0},{snap.Y:0},{snap.Th:0.0}) " +
                    $"along={along:0} lateral={lateral:0} remain={remain:0} headingErr={targetGapErr:0.0} " +
                    $"baseTh={baseTh:0.0} bias={steerOffBase:0.0} dth={baseDth:0.0} " +
                    $"slowRatio={baseSlowRatio:0.000} targetV={targetV:0.000} rampT={rampT:0.0} accel={currentAccel:0.000} " +
                    $"auto=(vx:{driveSpeed:0.000},fTh:{frontThOut:0.0},rTh:{rearThOut:0.0}) " +
                    $"ideal=({idealCenter.X:0},{idealCenter.Y:0},{targetBody:0.0}) scriptEn={self.MultiVehicleScriptEnabled} " +
                    $"cnt={sentCount}/{conf.MultiVehicleFleetNum}", "FleetCrabDbg");
                DLog.Log(
                    $"CTRL iter={iter} centerSrc:{ctrlSource} phi:{phi:0.00} targetBody:{targetBody:0.00} startTheta:{zeroTh:0.00} " +
                    $"cth:{curTh:0.00} crabAngle:{CrabAngleDeg:0.00} bodyToPathCfg:{BodyToPathAngleDeg:0.00} " +
                    $"targetBodyToPath:{targetBodyToPath:0.00} bodyToPathNow:{baseTh:0.00} " +
                    $"headingErr(target-current):{targetGapErr:0.00} reverse(current-target):{reverseGapErr:0.00} yawSign:{yawSign:0} " +
                    $"fleetCrabDthFac:{conf.FleetCrabDthLinearFac:0.000} rawDth:{rawBaseDth:0.00} dth:{baseDth:0.00} dthLimit:{conf.FleetCrabDthLinearThreshold:0.00} " +
                    $"lateral:{lateral:0.0} biasFac:{conf.BiasFac:0.000} biasSign:{motionSteerOffBaseSign:0} rawBias:{motionSteerOffBaseNow:0.00} bias:{steerOffBase:0.00} biasLimit:{conf.BiasThreshold:0.00} " +
                    $"baseTh:{baseTh:0.00} rawBase:{rawBaseThEq:0.00} rawOut(f:{frontThRaw:0.00},r:{rearThRaw:0.00}) " +
                    $"out(f:{frontThOut:0.00},r:{rearThOut:0.00}) gcpLimit:{gcpLimit:0.00} revEq:{reverseEquivalent} " +
                    $"speedRaw:{dV:0.000} speed:{driveSpeed:0.000} rampT:{rampT:0.0} accel:{currentAccel:0.000} along:{along:0.0} remain:{remain:0.0} " +
                    $"ideal=({idealCenter.X:0.0},{idealCenter.Y:0.0},{targetBody:0.00})", "FleetCrabHeadingDbg");
            }
            yield return true;
        }

        // Stop takes precedence in the logged reason over a normal finish or a lost center.
        if (_stopping) stopReason = "stop";
        self.MultiVehicleAutoVx = 0f;                           // 速度清零
        self.MultiVehicleAutoFrontTh = holdFrontTh;             // 保持最后的轮角
        self.MultiVehicleAutoRearTh = holdRearTh;               // 保持最后的轮角
        self.MultiVehicleAutoCmdTime = DateTime.Now;
        DLog.Log($"STOP_HOLD iter={iter} reason={stopReason} hold=(fTh:{holdFrontTh:0.0},rTh:{holdRearTh:0.0}) cmdSpeed={smoothedSpeed:0.000}", "FleetCrabDbg");
        // The hold lasts three sync intervals, taken as milliseconds, and at least 100 ms. For
        // example, an interval of 50 gives 150 ms and an interval of 20 gives 100 ms.
        var holdDeadline = DateTime.Now.AddMilliseconds(Math.Max(100, conf.MultiVehicleSyncInterval * 3));

        // Skipped entirely after Stop, because Stop has already cleared the command.
        while (!_stopping && DateTime.Now < holdDeadline)
        {
            self.MultiVehicleScriptEnabled = false;
            self.MultiVehicleScriptMode = (int)MultiWheelChassis.MoveMode.Normal;
            self.MultiVehicleAutoEnabled = true;                // 保持轮角发送速度 0 帧；结束后由 Cleanup 关闭
            self.MultiVehicleAutoVx = 0f;
            self.MultiVehicleAutoFrontTh = holdFrontTh;         // 保持最后的轮角
            self.MultiVehicleAutoRearTh = holdRearTh;           // 保持最后的轮角
            self.MultiVehicleAutoCmdTime = DateTime.Now;
            yield return true;
        }

        // Turns off auto control only after the zero-speed frames have been sent for the hold
        // period.
        Cleanup();
        Hedingben.ToastText("车队蟹行完成", "FleetCrab");
        DLog.Log($"DONE iter={iter} reason={stopReason}", "FleetCrabDbg");
    }
}
