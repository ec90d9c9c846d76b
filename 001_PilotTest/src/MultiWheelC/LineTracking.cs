/*
 * Drives the chassis straight along X under PID control until the mean of LFLActualPos and
 * LFRActualPos reaches Target. Each tick sends the PID output as the X speed and yields true,
 * until the PID reports arrival. With EnableHandover set, the loop instead ends on entering the
 * handover window: it sends HandoverSpeed once and yields before leaving. On either exit,
 * LeaveSrcFunction is called with SrcId when both are set, and a final false is yielded.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.Pilot;
using CommonUsage;
using FundamentalLib;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Commons.Controllers;
using MDCSToolBox.Clumsy.Tracks;
using System.Linq;
using ClumsyCore.Interfaces;
using CommonUsage.Mathematics;
using CommonUsage.Chassis;

namespace MultiWheelC
{
    /// <summary>
    /// LineTracking
    /// </summary>
    public class LineTracking : MovementDefinition
    {
        public float Target;
        /// <summary>
        /// These defaults are read from configuration when the instance is constructed. Setting the
        /// fields afterwards only takes effect if done before Get runs.
        /// </summary>
        public float MaxSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackMaxSpeed;
        public float Kp = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackKp;
        public float Ki = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackKi;
        public float Kd = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackKd;
        public float DeadZone = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.LineTrackDeadZone;
        public int SrcId = -1;
        public int DstId = -1;
        public Action<int> LeaveSrcFunction = null;
        // 车队联动段切换：到点前 HandoverDistance 内以 HandoverSpeed 下发后交棒
        public bool EnableHandover = false;
        public float HandoverDistance = 80f;
        public float HandoverSpeed = 0.15f;
        private PIDController pid;
        public override IEnumerable<bool> Get()
        {
            // A new controller is built on each Get from the current gains. Its measurement lambda
            // reads the same two-wheel mean as the loop.
            pid = new PIDController(() =>
            {
                return (MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFLActualPos + MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFRActualPos) / 2.0f;
            }, Kp, Ki, Kd, 0, DeadZone, MaxSpeed);
            pid.SpeedAccPerSec = MaxSpeed / 2;
            var chassis = (MultiWheelChassis)BasicPilotBase.Chassis;
            DLog.Log($"直线行驶距离:{Target}", "TireFollowing");
            while (true)
            {
                var current = (MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFLActualPos + MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFRActualPos) / 2.0f;
                float remain = Target - current;
                // 到点前 HandoverDistance 内按剩余方向下发 HandoverSpeed 一帧后交棒
                if (EnableHandover && Math.Abs(remain) <= Math.Max(1f, HandoverDistance))
                {
                    int handoverSign = Math.Sign(remain);
                    if (handoverSign == 0) handoverSign = 1;
                    var handoverSpeed = Math.Abs(HandoverSpeed) * handoverSign;
                    Console.WriteLine($"handover speed: {handoverSpeed:F3}, remain: {remain:F2}");
                    chassis.SendXYThSpeed(handoverSpeed, 0, 0);
                    // The single handover command gets one tick before the loop breaks. No zero
                    // command follows, so that speed is the last one this method sends.
                    yield return true;
                    break;
                }
                var speed = pid.GetResponse(Target);
                Console.WriteLine($"output: {speed}  current: {(MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFLActualPos + MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFRActualPos) / 2.0f}");
                chassis.SendXYThSpeed(speed, 0, 0);
                // Arrival is checked after the speed is sent, so the final PID output is still
                // sent before leaving.
                if (pid.IsArrived())
                {
                    break;
                }
                yield return true;
            }
            // Runs after both the arrival exit and the handover exit.
            if (SrcId != -1 && LeaveSrcFunction != null)
            {
                LeaveSrcFunction(SrcId);
                DLog.Log($"释放放车点{SrcId}", "TireFollowing");
            }

            yield return false;
        }
    }
}
