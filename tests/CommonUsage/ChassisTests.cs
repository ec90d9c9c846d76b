/*
 * Tests the chassis library on IdealChassis: four differential steer modules whose setters and
 * getters are closures over plain arrays. Every command is visible at once, and the steering angle
 * reads back exactly as written. Each test sends one kind of motion, repeated over 100 ms ticks
 * where the ramp matters, then checks send angles, averaged speeds or the separate motor values.
 * The last two tests cover DifferentialChassis splitting linear and angular speed under its
 * deceleration limit, and CommonMath's refine and lng/lat-to-map transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using Xunit;

namespace Tests.CommonUsage
{
    // Four differential steer modules at (±600, ±400) mm whose steering reaches the written angle
    // by the next read, as a real module does once it has settled.
    class IdealChassis
    {
        public readonly MultiWheelChassis Chassis = new MultiWheelChassis();
        /// <summary>
        /// Index i is the i-th wheel added, in positions' order: front left (600, 400), front right
        /// (600, -400), rear left (-600, 400), rear right (-600, -400). +x is forward and +y is
        /// left.
        /// </summary>
        public readonly float[] Angle = new float[4], Left = new float[4], Right = new float[4];
        static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(100);

        public IdealChassis(float lower = -120, float upper = 120)
        {
            var positions = new[] { new Vector2(600, 400), new Vector2(600, -400), new Vector2(-600, 400), new Vector2(-600, -400) };
            for (int i = 0; i < 4; i++)
            {
                // k is copied per iteration so each closure keeps its own index; capturing the
                // shared loop variable i would give all of them 4.
                int k = i;
                // Setting a speed writes both motors, and the read speed is their mean, so Speeds
                // also reflects differential commands.
                Chassis.AddWheel(new DiffSteerWheel(200, positions[k], lower, upper,
                    s => Left[k] = Right[k] = s, () => (Left[k] + Right[k]) / 2, a => Angle[k] = a, () => Angle[k],
                    l => Left[k] = l, r => Right[k] = r));
            }
            // Called once, after all four wheels are added.
            Chassis.Initialize();
        }

        public List<SteerWheel> Wheels => Chassis.GetSteerWheels();
        public float[] SendAngles => Wheels.Select(w => w.GetSendAngle()).ToArray();
        public float[] Speeds => Wheels.Select(w => w.ReadSpeed()).ToArray();

        /// <summary>
        /// Every tick runs even after a failed send. ok is true only if all of them succeeded.
        /// </summary>
        public bool Repeat(Func<TimeSpan, bool> send, int ticks)
        {
            bool ok = true;
            for (int i = 0; i < ticks; i++) ok &= send(Tick);
            return ok;
        }
    }

    public class ChassisTests
    {
        [Fact]
        public void SendMotion_SteersFrontAndRearAxlesAndRampsUpOnceAligned()
        {
            var c = new IdealChassis();
            Assert.True(c.Chassis.SendMotion(0.3f, 10, -10, TimeSpan.FromMilliseconds(100)));
            // The front pair turns positive and the rear pair mirrors it. The left module steers
            // more, as the inner module of a left turn must.
            Assert.Equal(new[] { 13.8f, 10.5f, -13.8f, -10.5f }, c.SendAngles.Select(a => MathF.Round(a, 1)));
            Assert.All(c.Speeds, s => Assert.Equal(0, s));          // not aligned yet: no drive

            c.Repeat(dt => c.Chassis.SendMotion(0.3f, 10, -10, dt), 3);
            Assert.All(c.Speeds, s => Assert.InRange(s, 0.05f, 0.07f)); // 0.2 m/s² for 3 ticks of 0.1 s
            for (int i = 0; i < 4; i++)                               // turning left: each module's right motor runs faster
                Assert.True(c.Left[i] < c.Right[i]);
        }

        [Fact]
        public void SendRotateMotion_PointsWheelsTangentAndSpinsAboutTheCentre()
        {
            var c = new IdealChassis();
            c.Repeat(dt => c.Chassis.SendRotateMotion(20, dt), 4);
            Assert.True(c.Chassis.LastRotateAligned);
            // 56.3° is atan(600/400). The front left tangent, 33.7 + 90 = 123.7°, is past the ±120
            // limit, so that module points at -56.3° and drives backwards. The dot product below
            // uses the signed speed, so reversed modules still pass.
            Assert.All(c.SendAngles, a => Assert.Equal(56.3, Math.Abs(a), 1));
            // every wheel moves along +90° of its radius: v · (-y, x) > 0 for a counter-clockwise turn
            foreach (var w in c.Wheels)
            {
                var th = (w.GetSendAngle()) * MathF.PI / 180;
                var v = new Vector2(MathF.Cos(th), MathF.Sin(th)) * w.ReadSpeed();
                Assert.True(Vector2.Dot(v, new Vector2(-w.Position.Y, w.Position.X)) > 0);
            }
        }

        [Fact]
        public void SendXYThSpeed_CrabsSidewaysAndForward()
        {
            var c = new IdealChassis();
            c.Repeat(dt => c.Chassis.SendXYThSpeed(0, 0.5f, 0, dt), 3);
            Assert.All(c.SendAngles, a => Assert.Equal(90, a, 1));
            Assert.All(c.Speeds, s => Assert.InRange(s, 0.01f, 0.5f));

            var f = new IdealChassis();
            f.Repeat(dt => f.Chassis.SendXYThSpeed(0.5f, 0, 0, dt), 3);
            // Angles start at 0, already aligned for forward, so the ramp starts on the first
            // tick, unlike the crab case.
            Assert.All(f.SendAngles, a => Assert.Equal(0, a, 1));
            Assert.All(f.Speeds, s => Assert.Equal(0.06f, s, 3));     // 0.2 m/s² from the first tick
        }

        [Fact]
        public void Stops_RampDownGraduallyOrCutAtOnce()
        {
            var c = new IdealChassis();
            c.Repeat(dt => c.Chassis.SendXYThSpeed(0.5f, 0, 0, dt), 6);
            var before = c.Speeds[0];
            c.Chassis.RampStop(TimeSpan.FromMilliseconds(100));
            // After six ticks before is 0.12. One 100 ms ramp step at 0.2 m/s² takes off 0.02,
            // leaving 0.10.
            Assert.All(c.Speeds, s => Assert.Equal(before - 0.02f, s, 3));

            c.Chassis.StopXYThDrivePreserveSteeringState();
            Assert.All(c.Speeds, s => Assert.Equal(0, s));
            // Steering stays where it was, here at the 0° of the forward run.
            Assert.All(c.SendAngles, a => Assert.Equal(0, a, 1));

            c.Repeat(dt => c.Chassis.SendMotion(0.3f, 0, 0, dt), 4);
            Assert.All(c.Speeds, s => Assert.True(s > 0));
            c.Chassis.DriveStop();
            // DriveStop zeroes the motors themselves, both sides of every module.
            Assert.All(c.Left.Concat(c.Right), s => Assert.Equal(0, s));
        }

        [Fact]
        public void WheelBeyondItsAngleLimitIsReversed()
        {
            var c = new IdealChassis(-120, 120);
            c.Repeat(dt => c.Chassis.SendXYThSpeed(-0.5f, 0, 0, dt), 3);  // 180° is past the limit: 0° backwards
            Assert.All(c.SendAngles, a => Assert.Equal(0, a, 1));
            Assert.All(c.Speeds, s => Assert.True(s < 0));
        }

        [Fact]
        public void InfeasibleAngleFailsTheDecompositionAndSaysWhy()
        {
            var c = new IdealChassis(-10, 10);    // 15° margin can never be met
            // Crab needs 90°, and its reverse, -90°, is also outside ±10°. The request fails and
            // nothing is driven.
            Assert.False(c.Chassis.SendXYThSpeed(0, 0.5f, 0, TimeSpan.FromMilliseconds(100)));
            Assert.Contains("infeasible", c.Chassis.LastMotionDecomposeFailureReason);
            Assert.All(c.Speeds, s => Assert.Equal(0, s));

            var nan = new IdealChassis();
            nan.Angle[0] = float.NaN;
            // A single NaN angle fails even a forward request that needs no steering.
            Assert.False(nan.Chassis.SendXYThSpeed(0.5f, 0, 0, TimeSpan.FromMilliseconds(100)));
            Assert.Contains("angle feedback is invalid", nan.Chassis.LastMotionDecomposeFailureReason);
        }

        [Fact]
        public void DifferentialChassis_SplitsLinearAndAngularSpeedWithinAcceleration()
        {
            float l = 0, r = 0;
            var chassis = new DifferentialChassis();
            chassis.SetLeftRightWheels(new Wheel(new Vector2(0, 300), s => l = s, () => l), new Wheel(new Vector2(0, -300), s => r = s, () => r));
            chassis.Initialize();
            // The 10 s step lets the 0.2 m/s² limit allow 2 m/s, so both targets are reached at
            // once.
            chassis.SendSpeed(0.5f, 0, TimeSpan.FromSeconds(10));
            Assert.Equal(0.5f, l, 3);
            Assert.Equal(0.5f, r, 3);
            chassis.SendSpeed(0.5f, 30, TimeSpan.FromSeconds(10));   // 30°/s over a 0.3 m half track: ±0.157 m/s
            Assert.Equal(0.5f - 0.157f, l, 3);
            Assert.Equal(0.5f + 0.157f, r, 3);
            // From (0.343, 0.657) to (0, 0), the 0.5 s step allows 0.1 m/s. Right drops 0.1 to
            // 0.557, left is scaled by the same 0.1/0.657 to 0.291, and the ratio stays 0.522.
            chassis.SendSpeed(0, 0, TimeSpan.FromSeconds(0.5));        // decelerates at 0.2 m/s², both sides scaled together
            Assert.Equal(0.5f + 0.157f - 0.1f, r, 3);                  // the larger change takes the whole 0.1 m/s
            Assert.Equal((0.5f - 0.157f) / (0.5f + 0.157f), l / r, 2);
        }

        [Fact]
        public void CommonMath_RefineIsContinuousAtOneAndTheMapTransformTurnsAsItsReferencePoints()
        {
            Assert.Equal(1, CommonMath.refine(1), 6);
            // the map is the lng/lat frame turned 90 degrees counter-clockwise and moved to (10, 10)
            var t = CommonMath.GetTransformLngLatToXY(new Vector2(0, 0), new Vector2(10, 10), new Vector2(1, 0), new Vector2(10, 11));
            // (0, 1) sits 1 north of the first reference. Turned 90° counter-clockwise it becomes
            // (-1, 0), and moved to (10, 10) it gives (9, 10). The same rule sends (1, 0) to (10,
            // 11), matching the second reference.
            var p = new CommonMath().TransformLngLatToXY(new Vector2(0, 1), t);
            Assert.Equal(9, p.X, 3);
            Assert.Equal(10, p.Y, 3);
        }
}
}
