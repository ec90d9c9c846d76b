/*
 * Holds two basic multi-wheel chassis moves, each with a MovementTest wrapper that runs it in a
 * DriveTask and waits for it. MultiForwardTest resends a fixed X speed until its duration ends,
 * then sends zero. MultiRotateToWorldAngle first sends zero-rate rotate commands until every steer
 * wheel reads within WheelAlignDeg of its sent angle. It then spins toward a world heading taken
 * from the localisation pose and stops with PredefinedDriveStop. Both moves clear the chassis
 * origin bias before commanding it.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using System;
using System.Collections.Generic;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC
{
    /// <summary>
    /// 多舵轮基础移动自测——沿 X 以 Speed 前进、持续 DurationSeconds 秒后停车
    /// </summary>
    public class MultiForwardTest : MovementDefinition
    {
        public float Speed = 0.2f; // m/s
        public float DurationSeconds = 2.0f;

        public override IEnumerable<bool> Get()
        {
            MultiWheelChassis chassis = (MultiWheelChassis)BasicPilotBase.Chassis;
            chassis.SetOriginBias(0, 0, 0);
            // The iterator body starts on the first MoveNext, so the duration is measured from
            // then, not from construction.
            var end = DateTime.Now.AddSeconds(DurationSeconds);
            while (DateTime.Now < end)
            {
                // The speed is sent again on every tick rather than once, for as long as the time
                // window lasts.
                chassis.SendMotion(Speed, 0, 0, null, 0, 0, 0, 0);
                yield return true;
            }
            // After the zero command the iterator simply ends, with no final false.
            chassis.SendMotion(0, 0, 0, null, 0, 0, 0, 0);
        }
    }

    [MovementTest(name = "多舵轮-前进2秒")]
    public class MultiForwardMovementTest : MovementTest
    {
        private DriveTask _task;
        public override void Test()
        {
            _task = new DriveTask(new MultiForwardTest().Get());
            _task.Wait();
        }
        public override void TestStop()
        {
            _task?.Stop();
        }
    }

    /// <summary>
    /// 多舵轮原地旋转到目标世界航向：
    /// 先下发零角速度的旋转指令，等各舵轮转角到位；
    /// 再按目标航向与当前航向之差的符号以 RotSpeed 自旋，差值进入 ArriveDeg 内停车。
    /// </summary>
    public class MultiRotateToWorldAngle : MovementDefinition
    {
        public float TargetWorldDeg;
        public float RotSpeed = 30f;         // |th| deg/s
        public float ArriveDeg = 1.0f;
        public float WheelAlignDeg = 2.0f;

        public override IEnumerable<bool> Get()
        {
            MultiWheelChassis chassis = (MultiWheelChassis)BasicPilotBase.Chassis;
            chassis.SetOriginBias(0, 0, 0);

            // 前置：各舵轮转到旋转姿态并对齐
            while (true)
            {
                // The zero-rate rotate command is repeated on every tick until the wheels align.
                // There is no timeout.
                chassis.SendRotateMotion(0, null, 0, 0, 0);
                if (WheelsAligned(chassis, WheelAlignDeg))
                {
                    break;
                }
                yield return true;
            }

            // 主体：按航向差自旋直至到达
            float target = CommonMath.RoundTh(TargetWorldDeg);
            while (true)
            {
                float cur = CommonMath.RoundTh((float)DetourInterface.getCartLocation().th);
                float diff = CommonMath.ThDiff(target, cur);
                if (System.Math.Abs(diff) <= ArriveDeg)
                {
                    break;
                }
                // The magnitude stays fixed at RotSpeed with no slow-down near the target. Only
                // the sign follows the error: diff -40 with RotSpeed 30 sends -30, and
                // overshooting past ArriveDeg reverses the sign on the next tick.
                chassis.SendRotateMotion(Math.Sign(diff) * RotSpeed, null, 0, 0, 0);
                yield return true;
            }
            chassis.PredefinedDriveStop();
        }

        /// <summary>
        /// Returns false on the first wheel whose read angle differs from its sent angle by more
        /// than tolDeg. An empty wheel list returns true.
        /// </summary>
        private static bool WheelsAligned(MultiWheelChassis chassis, float tolDeg)
        {
            var wheels = chassis.GetSteerWheels();
            foreach (var w in wheels)
                if (Math.Abs(CommonMath.ThDiff(w.ReadAngle(), w.GetSendAngle())) > tolDeg) return false;
            return true;
        }
    }

    [MovementTest(name = "多舵轮-原地旋转到目标角度")]
    public class MultiRotateMovementTest : MovementTest
    {
        private DriveTask _task;
        public override void Test()
        {
            // Target, speed and both tolerances are read from configuration each time the test
            // starts.
            _task = new DriveTask(new MultiRotateToWorldAngle
            {
                TargetWorldDeg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateTargetWorldDeg,
                RotSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateSpeed,
                ArriveDeg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateArriveDeg,
                WheelAlignDeg = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.InPlaceRotateWheelAlignDeg
            }.Get());
            _task.Wait();
        }
        /// <summary>
        /// PredefinedDriveStop is called directly because a stopped enumeration never reaches the
        /// stop call at the end of Get.
        /// </summary>
        public override void TestStop()
        {
            _task?.Stop();
            ((MultiWheelChassis)BasicPilotBase.Chassis).PredefinedDriveStop();
        }
    }
}
