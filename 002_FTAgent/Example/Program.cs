using System;
using System.Numerics;
using System.Threading;
using CommonUsage.Chassis;

// The library's example: a chassis of four differential steer modules at (±600, ±400) mm whose
// steering follows the written angle (as a real module does), driven forward with a steer angle.
namespace CommonUsage.Example
{
    public static class Program
    {
        public static void Main()
        {
            var chassis = new MultiWheelChassis();
            var angles = new float[4];
            var left = new float[4];
            var right = new float[4];
            var positions = new[] { new Vector2(600, 400), new Vector2(600, -400), new Vector2(-600, 400), new Vector2(-600, -400) };
            for (int i = 0; i < 4; i++)
            {
                int k = i;
                chassis.AddWheel(new DiffSteerWheel(200, positions[k], -120, 120,
                    s => left[k] = right[k] = s, () => (left[k] + right[k]) / 2, a => angles[k] = a, () => angles[k],
                    l => left[k] = l, r => right[k] = r));
            }
            chassis.Initialize();

            for (int tick = 0; tick < 10; tick++)
            {
                bool ok = chassis.SendMotion(0.3f, 10, -10, TimeSpan.FromMilliseconds(100));
                Console.Write($"tick {tick}: ok={ok}");
                foreach (DiffSteerWheel w in chassis.GetSteerWheels())
                    Console.Write($" | {w.Position.X:0},{w.Position.Y:0}: {w.GetSendAngle():0.0}° L={w.GetLeftSendSpeed():0.000} R={w.GetRightSendSpeed():0.000}");
                Console.WriteLine();
                Thread.Sleep(100);
            }
            chassis.DriveStop();
        }
    }
}
