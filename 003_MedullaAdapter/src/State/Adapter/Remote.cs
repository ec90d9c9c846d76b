/*
 * Each scan, reads the transmitter input held by the base class (InputTime, Mode, X, Y) and adopts
 * the mode only when a newer input has arrived. It keeps the speed factor within its limits and
 * calls cart.ManualControl with the clamped stick values and the time since the previous scan.
 * Nothing happens until a first input exists.
 */
using System;
using CartActivator;

namespace MedullaAdapter
{
    // 实体遥控器：模式开关（Normal/Crab/Spin）和摇杆X（转向）Y（前后），按当前速度倍率手动控制底盘
    public class Remote : ManualController<DiverCartDefinition>
    {
        private static readonly TimeSpan InputTimeout = TimeSpan.FromMilliseconds(500);   // 超时没有遥控输入则松杆停车
        private DateTime _lastOperation = DateTime.MinValue;

        public override void Operation(int iteration)
        {
            if (cart is null || InputTime == DateTime.MinValue) return;
            DateTime now = DateTime.Now;
            // The first scan passes a zero interval because there is no previous scan to measure
            // from.
            TimeSpan interval = _lastOperation == DateTime.MinValue ? TimeSpan.Zero : now - _lastOperation;
            _lastOperation = now;

            if (InputTime > cart.TransmitterLastTime)
            {
                cart.TransmitterLastTime = InputTime;
                // Case-insensitive; a mode string that names no ManualControlMode leaves the
                // previous mode in place.
                if (Enum.TryParse(Mode, true, out DiverCartDefinition.ManualControlMode mode))
                    cart.TransmitterControlMode = mode;
            }
            // Applied every scan, so a factor set outside the limits elsewhere is pulled back
            // here.
            cart.TransmitterSpeed = Math.Max(cart.TransmitterSpeedLowerLimit, Math.Min(cart.TransmitterSpeedUpperLimit, cart.TransmitterSpeed));

            // e.g. the last input 600 ms ago is past the 500 ms timeout, so x and y become 0 and
            // the sticks count as released.
            bool alive = now - cart.TransmitterLastTime <= InputTimeout;
            float x = alive ? Math.Max(-1f, Math.Min(1f, X)) : 0;
            float y = alive ? Math.Max(-1f, Math.Min(1f, Y)) : 0;
            cart.ManualControl(cart.TransmitterControlMode, x, y, 0, cart.TransmitterSpeed, interval);
        }
    }
}
