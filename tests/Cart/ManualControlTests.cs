/*
 * Drives the cart with typed remote frames on rigs whose host steps the routines itself, and
 * judges the outcome by the simulated modules' speeds and steering angles. The get ManualMode
 * checks show Normal as 0, Crab as 1 and Spin as 2. A mode change must stop the modules before
 * they turn to the new angles. The transmitter speed is capped by its upper limit. Silence stops
 * the cart, and the lights follow the direction of travel and the emergency input.
 */
using System;
using System.Linq;
using Xunit;

namespace Tests.Cart
{
    // The transmitter through Remote, MotorRoutine and MCURoutine on the simulated drives, all run by the host.
    public class ManualControlTests
    {
        /// <summary>
        /// With scan: true nothing here calls Scan; tests only send frames and poll the fields.
        /// </summary>
        static CartRig Manual()
        {
            var cart = new CartRig(scan: true);
            cart.Do("set Chassis.AccPerSecond 2");
            cart.Do("set Chassis.DeAccPerSecond 2");
            return cart;
        }

        static bool All(float[] values, Func<float, bool> condition) => values.All(condition);

        // Samples while holding `frame` until done; fails if a module drives while its wheels are still off `aligned`.
        static void AlignThenMove(CartRig cart, string frame, Func<float[], bool> aligned, Func<float[], bool> moving)
        {
            // While the steer angles are off target, every module speed must stay below 0.01 in
            // magnitude. Once they are aligned, only moving is awaited, within Hold's 5 s default.
            Assert.True(cart.Hold(frame, () =>
            {
                var speeds = cart.ModuleSpeeds();
                if (!aligned(cart.SteerAngles())) Assert.True(All(speeds, s => Math.Abs(s) < 0.01f), "moved before the wheels were aligned");
                return moving(speeds);
            }));
        }

        [Fact]
        public void NormalModeDrivesForwardAndSteers()
        {
            using var cart = Manual();
            Assert.True(cart.Hold("remote Normal 0 1", () => All(cart.ModuleSpeeds(), s => s > 0.29f)));
            Assert.Equal("0", cart.Do("get ManualMode"));
            Assert.True(cart.Hold("remote Normal 0.5 1", () =>
            {
                var th = cart.SteerAngles();
                return th[0] < -12 && th[1] < -12 && th[2] > 10 && th[3] > 10;   // front left, rear right: ±15° at the control points
            }));
            // LFLActualPos must exceed 100, so the drive's position really advanced and not just
            // its reported speed.
            Assert.True(cart.Num("LFLActualPos") > 100);
        }

        [Fact]
        public void CrabModeAlignsTheWheelsTo90DegreesThenMovesSideways()
        {
            using var cart = Manual();
            // All four modules must come within 2° of 90 before any of them drives.
            AlignThenMove(cart, "remote Crab 0 1", th => All(th, a => Math.Abs(a - 90) < 2), v => All(v, s => s > 0.29f));
            Assert.Equal("1", cart.Do("get ManualMode"));
        }

        [Fact]
        public void SpinModeAlignsAndTurnsInPlaceWithinMaxSpinAngularSpeed()
        {
            using var cart = Manual();
            cart.Do("set TransmitterSpeed 1");
            cart.Do("set MaxSpinAngularSpeedDegreesPerSecond 10");
            // Modules at (±0.5, ±0.35) m, tangent to the circle of radius 0.61 m; 10°/s there is 0.1066 m/s.
            Func<float[], bool> tangent = th => new[] { 125f, 55f, -125f, -55f }.Zip(th, (t, a) => Math.Abs(t - a) < 2).All(ok => ok);
            AlignThenMove(cart, "remote Spin 0 1", tangent, v => All(v, s => s > 0.1f));
            // A false result means no speed passed 0.107 for 500 ms, just above the 0.1066 m/s
            // that 10°/s gives at 0.61 m.
            Assert.False(cart.Hold("remote Spin 0 1", () => cart.ModuleSpeeds().Any(s => s > 0.107f), 500));
            Assert.Equal("2", cart.Do("get ManualMode"));
        }

        [Fact]
        public void AModeChangeStopsRealignsThenMoves()
        {
            using var cart = Manual();
            Assert.True(cart.Hold("remote Normal 0 1", () => All(cart.ModuleSpeeds(), s => s > 0.29f)));
            // Switching to Crab while driving forward must bring every module below 0.01 within
            // 300 ms, before the wheels swing to 90°.
            Assert.True(cart.Hold("remote Crab 0 1", () => All(cart.ModuleSpeeds(), s => Math.Abs(s) < 0.01f), 300));
            AlignThenMove(cart, "remote Crab 0 1", th => All(th, a => Math.Abs(a - 90) < 2), v => All(v, s => s > 0.29f));
        }

        [Fact]
        public void TransmitterSpeedAndSticksAreHeldWithinTheirLimits()
        {
            using var cart = Manual();
            cart.Do("set TransmitterSpeedUpperLimit 0.2");
            cart.Do("set TransmitterSpeed 0.9");
            // With the upper limit 0.2, a set TransmitterSpeed of 0.9 reads back as 0.2. A stick
            // value of 5 still drives no module past 0.205.
            Assert.True(cart.Hold("remote Normal 0 5", () => All(cart.ModuleSpeeds(), s => s > 0.19f)));
            Assert.False(cart.Hold("remote Normal 0 5", () => cart.ModuleSpeeds().Any(s => s > 0.205f), 500));
            Assert.Equal("0.2", cart.Do("get TransmitterSpeed"));
        }

        [Fact]
        public void TheCartStopsWhenTheTransmitterFallsSilent()
        {
            using var cart = Manual();
            Assert.True(cart.Hold("remote Normal 0 1", () => All(cart.ModuleSpeeds(), s => s > 0.29f)));
            // Hold returned as soon as the speeds passed 0.29, so no frame follows this moment.
            var silent = DateTime.Now;
            Assert.True(cart.Until(() => All(cart.ModuleSpeeds(), s => Math.Abs(s) < 0.005f)));
            Assert.True(DateTime.Now - silent > TimeSpan.FromMilliseconds(400));   // after Remote's 0.5 s timeout
        }

        [Fact]
        public void LightsFollowTheMotionAndTheEmergencyInput()
        {
            using var cart = Manual();
            Assert.Equal("0", cart.Do("get LightMode"));
            Assert.True(cart.Hold("remote Normal 0 1", () => cart.Do("get LightMode") == "2"));
            // 6 is 0x02 power plus 0x04, the forward light bit, against 0x10 for backward below.
            Assert.True(cart.Until(() => cart.Do("get Bridge.OutputByte") == "6", 1000));   // power, forward light
            Assert.True(cart.Hold("remote Normal 0 -1", () => cart.Do("get LightMode") == "3"));
            Assert.True(cart.Until(() => cart.Do("get Bridge.OutputByte") == "18", 1000));   // power, backward light

            // Clearing the input byte opens the E-stop circuit. LightMode goes to 4 and the output
            // byte to 0, power bit included.
            cart.Do("set Bridge.InputByte 0x00");
            Assert.True(cart.Hold("remote Normal 0 -1", () => cart.Do("get LightMode") == "4" && cart.Do("get Bridge.OutputByte") == "0"));
            Assert.True(cart.Hold("remote Normal 0 -1", () => All(cart.ModuleSpeeds(), s => s == 0)));   // E-stop cuts the drives' power
        }
    }
}
