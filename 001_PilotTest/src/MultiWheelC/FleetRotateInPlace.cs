/*
 * Runs a fleet in-place rotation from the master vehicle by writing the shared MultiVehicleScript
 * velocity, mode and enable fields on the pilot instance, one value per yielded tick.
 * FleetRotateInPlace owns those fields while it runs and releases them through ClearScript, at its
 * end or when Stop is called. FleetRotateInPlaceTest fills every parameter from configuration,
 * runs the sequence in a DriveTask and, on TestStop, clears the script before stopping the task.
 * MultiScriptMode supplies the mode constant written during the run.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using FundamentalLib;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC
{
    /// <summary>
    /// 车队联动·原地旋转：仅在主车(主车端点=="/")运行。
    /// 阶段A：脚本速度置零、等车队舵轮预对齐；
    /// 阶段B：经脚本角速度 Vth 按梯形调速旋转 TargetDeltaDeg——
    /// 有航向反馈时按累计转角停止并记录车队中心漂移，否则按估算时长开环；
    /// 结束后保持零角速度 SettleSec 秒再释放脚本。
    /// </summary>
    public class FleetRotateInPlace : MovementDefinition
    {
        // ===== 参数 =====
        public float Omega = 15f;               // 旋转角速度幅值 deg/s
        public float TargetDeltaDeg = 90f;      // 目标自转角(度)，符号决定方向
        public float ArriveDeg = 1.5f;          // 到达判定(度)
        public float SlowDeg = 25f;             // 小于该剩余角开始减速（终点不急刹）
        public float MinOmega = 3f;             // 减速段最低角速度（防极慢停滞）
        public float AccelDegPerSec2 = 20f;     // 角加速度 deg/s²
        public bool UseDetourHeading = true;    // true：用车体航向反馈按总角度停止；否则按时长开环
        public float SettleSec = 0.5f;          // 结束后保持零角速度的缓冲时间(秒)

        /// <summary>
        /// Resets all three velocities to zero and disables the script. MultiVehicleScriptMode is
        /// left as it was.
        /// </summary>
        private void ClearScript()
        {
            var Self = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            Self.MultiVehicleScriptVx = 0f;
            Self.MultiVehicleScriptVy = 0f;
            Self.MultiVehicleScriptVth = 0f;
            Self.MultiVehicleScriptEnabled = false;
        }

        /// <summary>
        /// Lets an outside caller release the script fields. If enumeration is abandoned mid-run,
        /// the ClearScript call at the end of Get is never reached.
        /// </summary>
        public void Stop() => ClearScript();

        public override IEnumerable<bool> Get()
        {
            var Self = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            var conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;

            // Any other endpoint shows a toast and ends without writing any script field.
            if (conf.MultiVehicleMasterEndpoint != "/")
            {
                Hedingben.ToastText("车队原地旋转需在主车(主车端点=\"/\")运行", "FleetRotate");
                yield break;
            }

            int dir = Math.Sign(TargetDeltaDeg);
            // Only the sign of TargetDeltaDeg sets the direction. Zero is treated as positive, and
            // the magnitude is kept separately in targetMag.
            if (dir == 0) dir = 1;  // 角速度正负；目标角只表幅值
            float maxOmega = Math.Abs(Omega);
            // The slow-zone floor is capped at cruise speed. For example, with Omega 2 and
            // MinOmega 3, both become 2.
            float minOmega = Math.Min(Math.Abs(MinOmega), maxOmega);
            // Kept above zero because it divides remaining when desiredMag is computed.
            float slowDeg = Math.Max(0.001f, SlowDeg);
            // Not clamped. Any value at or below 1e-3, including a negative one, disables the ramp
            // so the command jumps straight to the desired rate.
            float accel = AccelDegPerSec2;
            float targetMag = Math.Abs(TargetDeltaDeg);
            bool hasPos = UseDetourHeading;

            // Only feeds the REQUEST log. Both prevTh and startTh are read again after the wheels
            // have aligned.
            float prevTh = hasPos ? (float)DetourInterface.getCartLocation().th : 0f;
            float startTh = prevTh;
            float accumulated = 0f;  // 已转角度（有符号累计）
            var start = DateTime.Now;
            var lastTime = start;
            var lastLog = DateTime.MinValue;
            var lastCenterLog = DateTime.MinValue;
            float cmdMag = 0f;  // 当前指令角速度幅值（梯形速度规划）
            bool centerTracking = false;
            float centerStartX = 0f, centerStartY = 0f, centerStartTh = 0f;
            float centerLastX = 0f, centerLastY = 0f, centerLastTh = 0f;
            float centerMaxDrift = 0f;

            // Open-loop time estimate. Cruise time is the angle divided by the rate, plus half the
            // ramp-up time, because the ramp covers half the distance of cruising. With the
            // defaults: 90/15 = 6 s, plus 15/(2*20) = 0.375 s, giving 6.375 s. A zero Omega gives
            // 0 s before the ramp term is added.
            float estDuration = maxOmega > 1e-3 ? targetMag / maxOmega : 0f;
            if (accel > 1e-3) estDuration += maxOmega / (2f * accel);
            DLog.Log($"REQUEST target={TargetDeltaDeg:0.0} dir={dir} omega={maxOmega:0.0} accel={accel:0.0} "
                   + $"slowDeg={slowDeg:0.0} minOmega={minOmega:0.0} useDetourHeading={hasPos} startTh={startTh:0.00} "
                   + $"estDuration={estDuration:0.00}s syncUseDetour={conf.MultiVehicleSyncUseDetour}", "FleetRotateDbg");

            // ===== 阶段A：零速中立，等车队舵轮预对齐 =====
            Self.MultiVehicleScriptVx = 0f;
            Self.MultiVehicleScriptVy = 0f;
            Self.MultiVehicleScriptMode = MultiScriptMode.DrainNeutral;
            Self.MultiVehicleScriptVth = 0f;
            Self.MultiVehicleScriptEnabled = true;
            // Both ready flags are cleared first, so a true left from an earlier run cannot skip
            // the alignment wait. Nothing in this method sets them back to true.
            Self.MultiVehicleRotateWheelsReady = false;
            Self.MultiVehicleRotateFleetReady = false;
            DLog.Log("WAIT_ALIGN fleet rotate wheels", "FleetRotateDbg");
            // The zero command is written again on every tick while waiting. There is no timeout:
            // the loop ends only when MultiVehicleRotateFleetReady turns true or enumeration
            // stops.
            while (!Self.MultiVehicleRotateFleetReady)
            {
                Self.MultiVehicleScriptVx = 0f;
                Self.MultiVehicleScriptVy = 0f;
                Self.MultiVehicleScriptMode = MultiScriptMode.DrainNeutral;
                Self.MultiVehicleScriptVth = 0f;
                Self.MultiVehicleScriptEnabled = true;
                Hedingben.ToastText("车队原地旋转舵轮预对齐中", "FleetRotate");
                yield return true;
            }

            float centerStartCarX = 0f, centerStartCarY = 0f, centerStartCarTh = 0f;
            // The pose is read after alignment, so heading accumulation starts from the aligned
            // pose. Center drift is tracked only if TryGetFleetCenterFromPose succeeds for this
            // starting pose.
            if (hasPos)
            {
                var startPos = DetourInterface.getCartLocation();
                centerStartCarX = (float)startPos.x;
                centerStartCarY = (float)startPos.y;
                centerStartCarTh = (float)startPos.th;
                prevTh = centerStartCarTh;
                startTh = prevTh;
                if (Self.TryGetFleetCenterFromPose(centerStartCarX, centerStartCarY, centerStartCarTh,
                        out centerStartX, out centerStartY, out centerStartTh))
                {
                    centerLastX = centerStartX;
                    centerLastY = centerStartY;
                    centerLastTh = centerStartTh;
                    centerMaxDrift = 0f;
                    centerTracking = true;
                }
            }

            // Timing and ramp state restart here, so time spent aligning counts toward neither
            // elapsed nor estDuration, and the ramp begins from zero.
            accumulated = 0f;
            start = DateTime.Now;
            lastTime = start;
            lastLog = DateTime.MinValue;
            lastCenterLog = DateTime.MinValue;
            cmdMag = 0f;
            DLog.Log($"START target={TargetDeltaDeg:0.0} dir={dir} omega={maxOmega:0.0} startTh={startTh:0.00} "
                   + $"fleetAligned={Self.MultiVehicleRotateFleetReady}", "FleetRotateDbg");
            if (centerTracking) DLog.Log($"START center=({centerStartX:0.0},{centerStartY:0.0},{centerStartTh:0.00}) "
                                        + $"car=({centerStartCarX:0.0},{centerStartCarY:0.0},{centerStartCarTh:0.00}) "
                                        + $"target={TargetDeltaDeg:0.0} omega={maxOmega:0.0}", "FleetRotateCenterDbg");
            string stopReason = "stop()";
            // ===== 阶段B：按剩余角梯形调速旋转 =====
            while (true)
            {
                var now = DateTime.Now;
                // dt is kept within 0 to 0.2 s, so one long gap between ticks can raise the
                // command by at most accel*0.2, which is 4 deg/s with the defaults.
                float dt = (float)Math.Min(0.2, Math.Max(0.0, (now - lastTime).TotalSeconds));
                lastTime = now;
                double elapsed = (now - start).TotalSeconds;

                float curTh = 0f, remaining = 0f, actualRate = 0f;
                float desiredMag;
                if (hasPos)
                {
                    var carPos = DetourInterface.getCartLocation();
                    curTh = (float)carPos.th;
                    // Progress is the sum of per-tick ThDiff steps between consecutive readings,
                    // not a single comparison against startTh.
                    float step = (float)CommonMath.ThDiff(curTh, prevTh);
                    accumulated += step;
                    actualRate = dt > 1e-3 ? step / dt : 0f;
                    prevTh = curTh;

                    // The magnitude of accumulated is used, so turned angle counts toward the
                    // target whatever its sign. Arrival ends the loop before any new command is
                    // sent.
                    remaining = targetMag - Math.Abs(accumulated);
                    if (remaining <= ArriveDeg) { stopReason = "arrived"; break; }

                    // 总角度定则：剩余进减速段后幅值比例下降；终点 minOmega 防停滞
                    desiredMag = remaining < slowDeg
                        ? Math.Max(minOmega, maxOmega * (remaining / slowDeg))
                        : maxOmega;

                    // The fleet center is recomputed from each new car pose. Drift is its
                    // straight-line distance from the start center, and the largest drift seen is
                    // kept. The detailed log is limited to one line every 250 ms.
                    if (centerTracking && Self.TryGetFleetCenterFromPose(
                            (float)carPos.x, (float)carPos.y, (float)carPos.th,
                            out centerLastX, out centerLastY, out centerLastTh))
                    {
                        float centerDx = centerLastX - centerStartX;
                        float centerDy = centerLastY - centerStartY;
                        float centerDrift = (float)Math.Sqrt(centerDx * centerDx + centerDy * centerDy);
                        centerMaxDrift = Math.Max(centerMaxDrift, centerDrift);
                        float centerDth = (float)CommonMath.ThDiff(centerLastTh, centerStartTh);
                        if ((now - lastCenterLog).TotalMilliseconds >= 250)
                        {
                            lastCenterLog = now;
                            DLog.Log($"ACTION t={elapsed:0.00}s center=({centerLastX:0.0},{centerLastY:0.0},{centerLastTh:0.00}) "
                                   + $"start=({centerStartX:0.0},{centerStartY:0.0},{centerStartTh:0.00}) "
                                   + $"drift=({centerDx:0.0},{centerDy:0.0}) dist={centerDrift:0.0} max={centerMaxDrift:0.0} dth={centerDth:0.00} "
                                   + $"cmdW={dir * cmdMag:0.000} actualW={actualRate:0.000} acc={accumulated:0.0} remain={remaining:0.0} "
                                   + $"wheelReady={Self.MultiVehicleRotateWheelsReady} fleetReady={Self.MultiVehicleRotateFleetReady}",
                                   "FleetRotateCenterDbg");
                        }
                    }
                }
                else
                {
                    // Without heading feedback, the rate stays at full speed and only the time
                    // estimate ends the rotation.
                    desiredMag = maxOmega;                      // 无反馈：全速到时长触顶
                    if (elapsed >= estDuration) { stopReason = "estDuration"; break; }
                }

                // The ramp applies only when speeding up; any lower desired rate takes effect at
                // once. With the defaults, a 0.05 s tick adds 1 deg/s, so 15 deg/s is reached
                // after about 0.75 s.
                if (accel > 1e-3)
                {
                    if (desiredMag > cmdMag) cmdMag = Math.Min(desiredMag, cmdMag + accel * dt);
                    else cmdMag = desiredMag;
                }
                else cmdMag = desiredMag;

                // The direction sign is applied only here; cmdMag itself always stays
                // non-negative.
                Self.MultiVehicleScriptVth = dir * cmdMag;
                // Debug lines are limited to one every 150 ms. The toast is updated on every tick.
                if ((now - lastLog).TotalMilliseconds >= 150)
                {
                    lastLog = now;
                    DLog.Log(hasPos
                        ? $"t={elapsed:0.00}s curTh={curTh:0.00} acc={accumulated:0.0} remain={remaining:0.0} "
                          + $"cmdW={dir * cmdMag:0.0} actualW={actualRate:0.0} (实际/指令={(Math.Abs(cmdMag) > 1e-3 ? actualRate / (dir * cmdMag) : 0f):0.00})"
                        : $"t={elapsed:0.00}s/{estDuration:0.00}s (无航向反馈,开环按时长) cmdW={dir * cmdMag:0.0}",
                        "FleetRotateDbg");
                }
                Hedingben.ToastText(hasPos
                    ? $"车队原地旋转 目标{TargetDeltaDeg:0.0}° 已转{accumulated:0.0}° 余{targetMag - Math.Abs(accumulated):0.0}° ω={cmdMag:0.0}"
                    : $"车队原地旋转(无定位,按时长) {elapsed:0.0}/{estDuration:0.0}s ω={cmdMag:0.0}", "FleetRotate");
                yield return true;
            }

            // The rate is zeroed while the script stays enabled. The script is released only after
            // SettleSec of zero-rate ticks; a negative value skips the wait.
            Self.MultiVehicleScriptVth = 0f;
            var settleEnd = DateTime.Now.AddSeconds(Math.Max(0f, SettleSec));
            while (DateTime.Now < settleEnd) yield return true;  // 零速缓冲 SettleSec
            ClearScript();
            DLog.Log($"DONE reason={stopReason} 累计转角={accumulated:0.0}° 目标={TargetDeltaDeg:0.0}° "
                   + $"用时={(DateTime.Now - start).TotalSeconds:0.00}s useDetourHeading={hasPos}", "FleetRotateDbg");
            if (centerTracking)
            {
                // The final drift uses the last center sample that succeeded inside the loop, not
                // a fresh pose read.
                float centerDx = centerLastX - centerStartX;
                float centerDy = centerLastY - centerStartY;
                float centerDrift = (float)Math.Sqrt(centerDx * centerDx + centerDy * centerDy);
                float centerDth = (float)CommonMath.ThDiff(centerLastTh, centerStartTh);
                DLog.Log($"DONE reason={stopReason} center=({centerLastX:0.0},{centerLastY:0.0},{centerLastTh:0.00}) "
                       + $"start=({centerStartX:0.0},{centerStartY:0.0},{centerStartTh:0.00}) "
                       + $"drift=({centerDx:0.0},{centerDy:0.0}) dist={centerDrift:0.0} max={centerMaxDrift:0.0} dth={centerDth:0.00} "
                       + $"acc={accumulated:0.0} target={TargetDeltaDeg:0.0}",
                       "FleetRotateCenterDbg");
            }
            Hedingben.ToastText($"车队原地旋转完成({stopReason}) 累计{accumulated:0.0}°", "FleetRotate");
        }
    }

    /// <summary>
    /// Every parameter comes from configuration each time the test starts. TestStop releases the
    /// script fields before stopping the task, so the fleet command does not stay enabled.
    /// </summary>
    [MovementTest(name = "车队联动-原地旋转")]
    public class FleetRotateInPlaceTest : MovementTest
    {
        private FleetRotateInPlace _proc;
        private DriveTask _task;
        public override void Test()
        {
            _proc = new FleetRotateInPlace
            {
                Omega = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetRotateOmega,
                TargetDeltaDeg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetRotateTargetDeltaDeg,
                ArriveDeg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetRotateArriveDeg,
                SlowDeg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetRotateSlowDeg,
                MinOmega = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetRotateMinOmega,
                AccelDegPerSec2 = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetRotateAccel,
                SettleSec = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetRotateSettleSec,
                UseDetourHeading = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.FleetRotateUseDetourHeading
            };
            _task = new DriveTask(_proc.Get());
            _task.Wait();
        }
        public override void TestStop()
        {
            _proc?.Stop();
            _task?.Stop();
        }
    }

    /// <summary>多车联动脚本模式（与 PilotDefinition 的 fleetMode 一致：2 = 原地旋转）</summary>
    public static class MultiScriptMode
    {
        public const int DrainNeutral = 2;
    }
}
