/*
 * Mirrors the power-up sequence for power-down. It raises DisableFromC on the shared pilot
 * instance and polls until WheelAbleState reads false or WaitTimeoutMs has passed, yielding true
 * after each poll where the wheels are still enabled. It then lowers the flag, prints the outcome
 * and yields a final false.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.Pilot;
using System.Threading;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC
{
    /// <summary>
    /// DriverDisable
    /// </summary>
    public class DriverDisable : MovementDefinition
    {
        // 等待轮下电的超时(ms)与轮询间隔(ms)
        public int WaitTimeoutMs = 3000;
        public int PollIntervalMs = 20;

        public override IEnumerable<bool> Get()
        {
            Console.WriteLine($"驱动器下使能");
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.DisableFromC = true;
            var start = DateTime.Now;
            // Same clamping as power-up: a negative timeout checks once, and a zero interval
            // becomes 1 ms. With the defaults, about 150 polls of 20 ms fit in 3000 ms.
            int timeoutMs = Math.Max(0, WaitTimeoutMs);
            int pollMs = Math.Max(1, PollIntervalMs);
            bool success = !MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.WheelAbleState;
            while (!success && (DateTime.Now - start).TotalMilliseconds < timeoutMs)
            {
                // Thread.Sleep blocks whatever thread advances this enumerator for the whole
                // interval.
                Thread.Sleep(pollMs);
                success = !MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.WheelAbleState;
                if (!success) yield return true;
            }
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.DisableFromC = false;
            if (success) Console.WriteLine($"驱动器下使能完成，WheelAbleState={MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.WheelAbleState}");
            else Console.WriteLine($"驱动器下使能超时，WheelAbleState={MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.WheelAbleState}，等待{timeoutMs}ms");
            yield return false;
        }
    }
}
