/*
 * Asks the wheel drives to power up by raising ResetFromC on the shared pilot instance. It then
 * polls WheelAbleState until it reads true or WaitTimeoutMs has passed, yielding true after each
 * poll that still fails. On both outcomes the flag is lowered and the result is printed, and the
 * sequence ends with one false.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.Pilot;
using System.Threading;
using ClumsyCore.DTools;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC
{
    /// <summary>
    /// DriverAble
    /// </summary>
    public class DriverAble : MovementDefinition
    {
        // 等待轮上电的超时(ms)与轮询间隔(ms)
        public int WaitTimeoutMs = 2000;
        public int PollIntervalMs = 50;

        public override IEnumerable<bool> Get()
        {
            Console.WriteLine($"驱动器上使能");
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ResetFromC = true;
            var start = DateTime.Now;
            // A negative timeout becomes 0, so the loop never runs and only the first read counts.
            // The interval is at least 1 ms, so the loop always sleeps; with the defaults, about
            // 40 polls of 50 ms fit in 2000 ms.
            int timeoutMs = Math.Max(0, WaitTimeoutMs);
            int pollMs = Math.Max(1, PollIntervalMs);
            bool success = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.WheelAbleState;
            while (!success && (DateTime.Now - start).TotalMilliseconds < timeoutMs)
            {
                Thread.Sleep(pollMs);
                success = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.WheelAbleState;
                if (!success) yield return true;
            }
            // Cleared on timeout as well, so the reset request never stays raised.
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ResetFromC = false;
            if (success) Console.WriteLine($"驱动器上使能完成，WheelAbleState={MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.WheelAbleState}");
            else Console.WriteLine($"驱动器上使能超时，WheelAbleState={MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.WheelAbleState}，等待{timeoutMs}ms");
            yield return false;
        }
    }
}
