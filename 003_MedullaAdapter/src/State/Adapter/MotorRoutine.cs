/*
 * Turns each differential steer module's commanded wheel speeds into the eight speeds the cart
 * sends. The steer angle error is added to the right wheel and taken from the left, clamped to
 * ±0.2 m/s. The module's mounting position picks the cart fields that receive the pair. Modules of
 * other types are skipped.
 */
using System;
using CartActivator;
using CommonUsage.Chassis;

namespace MedullaAdapter
{
    // 差速舵轮：底盘给出每个模组的左右轮速度和目标舵角，按舵角偏差（目标-实际ActualTh）修正左右轮速差，得到下发的8个轮速
    public class MotorRoutine : LadderLogic<DiverCartDefinition>
    {
        private const float SteerKp = 0.01f;              // 每度舵角偏差的轮速修正 m/s
        private const float MaxSteerCorrection = 0.2f;    // 轮速修正上限 m/s

        public override void Operation(int iteration)
        {
            if (cart?.Chassis == null) return;
            foreach (var wheel in cart.Chassis.GetSteerWheels())
            {
                if (!(wheel is DiffSteerWheel module)) continue;
                // 右轮快于左轮时模组逆时针转（角度增大）
                float correction = Math.Max(-MaxSteerCorrection, Math.Min(MaxSteerCorrection, SteerKp * (module.GetSendAngle() - module.ReadAngle())));
                float left = module.GetLeftSendSpeed() - correction;
                float right = module.GetRightSendSpeed() + correction;
                // X > 0 counts as front and Y > 0 as left, so a module at exactly X = 0 is rear
                // and at Y = 0 is right.
                bool front = module.PhysicalPosition.X > 0;
                if (module.PhysicalPosition.Y > 0)
                {
                    if (front) { cart.SpeedLFL = left; cart.SpeedLFR = right; }
                    else { cart.SpeedLRL = left; cart.SpeedLRR = right; }
                }
                else
                {
                    if (front) { cart.SpeedRFL = left; cart.SpeedRFR = right; }
                    else { cart.SpeedRRL = left; cart.SpeedRRR = right; }
                }
            }
        }
    }
}
