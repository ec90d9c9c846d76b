/*
 * Sets cart.LightMode each scan. An emergency stop, any alarm level or clamps out of sync gives
 * mode 4 and takes priority over motion. Otherwise the mean of the four module speeds picks
 * forward, reverse or off.
 */
using System;
using CartActivator;
using MDCSToolBox.Medulla.Chassis;

namespace MedullaAdapter
{
    // 灯光模式（见MCURoutine）：0停车全关，2前进，3后退，4应急
    public class AlarmRoutine : LadderLogic<DiverCartDefinition>
    {
        private const float MovingSpeed = 0.02f;   // m/s，模组平均速度超过它算在走

        public override void Operation(int iteration)
        {
            if (cart is null) return;
            if (cart.EmergencyPressed == 1 || cart.AlarmLevel != (int)AlarmLevel.None || cart.ClampOutOfSync)
            {
                cart.LightMode = 4;
                return;
            }
            float speed = (cart.ActualSpeedLeftFront + cart.ActualSpeedRightFront + cart.ActualSpeedLeftRear + cart.ActualSpeedRightRear) / 4;
            // The bounds are strict, e.g. speeds 0.03, 0.01, 0.02 and 0.02 average 0.02, which
            // gives 0 rather than 2.
            cart.LightMode = speed > MovingSpeed ? 2 : speed < -MovingSpeed ? 3 : 0;
        }
    }
}
