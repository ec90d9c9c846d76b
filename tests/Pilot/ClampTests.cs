using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MultiWheelC;
using Xunit;

namespace Tests.Pilot
{
    // The clamp arms go to their limits through ClampToTarget and the cart's arm IO.
    [Collection("Pilot")]
    public class ClampTests
    {
        readonly PilotFixture _f;
        public ClampTests(PilotFixture f) { _f = f; }

        void ArmsAt(float left, float right)
        {
            _f.Host.Cart.ActualPosLeftArm = left;
            _f.Host.Cart.ActualPosRightArm = right;
            Until(() => _f.Self.ActualPosLeftArm == left && _f.Self.ActualPosRightArm == right);  // the cart reports them back
        }

        /// <summary>Waits (at most 2 s) for the cart's next IO exchanges to make it true.</summary>
        static void Until(Func<bool> done)
        {
            // Returns silently after 2 s, so a condition that never comes true surfaces in the
            // asserts that follow.
            for (var watch = Stopwatch.StartNew(); !done() && watch.ElapsedMilliseconds < 2000;) Thread.Sleep(10);
        }

        // ClampTest1/2 close to the upper and open to the lower limits; TestClampOpenMovement ("夹臂关闭测试") goes to
        // the lower and TestClampCloseMovement ("夹臂启动测试") to the upper limits.
        [Theory]
        [InlineData("抱夹关闭", true)]
        [InlineData("抱夹打开", false)]
        [InlineData("TestClampOpenMovement", false)]
        [InlineData("TestClampCloseMovement", true)]
        public void ArmsReachTheLimitAndStop(string test, bool upper)
        {
            var cart = _f.Host.Cart;
            // Start at the opposite limit so the arms have their whole stroke to travel.
            if (upper) ArmsAt(cart.LeftArmLowerPos, cart.RightArmLowerPos);
            else ArmsAt(cart.LeftArmUpperPos, cart.RightArmUpperPos);
            Assert.StartsWith("finished", _f.Run("test " + test, 5000));
            float dz = _f.Conf.ClampControlDeadZone;
            // Anywhere within ±ClampControlDeadZone of the limit counts as reached.
            Assert.InRange(_f.Self.ActualPosLeftArm - (upper ? cart.LeftArmUpperPos : cart.LeftArmLowerPos), -dz, dz);
            Assert.InRange(_f.Self.ActualPosRightArm - (upper ? cart.RightArmUpperPos : cart.RightArmLowerPos), -dz, dz);
            // Wait for an IO exchange to carry the stopped speed back before asserting it.
            Until(() => cart.SpeedRightArm == 0);
            Assert.Equal(0, _f.Self.SpeedLeftArm);
            Assert.Equal(0, cart.SpeedRightArm);
        }

        [Fact]
        public void StalledArmsStopAtTheTimeout()
        {
            var cart = _f.Host.Cart;
            ArmsAt(cart.LeftArmLowerPos, cart.RightArmLowerPos);
            cart.ArmMmPerMps = 0;  // the arms do not move
            // The arm rate goes back even when an assert fails, because the fixture's cart is
            // shared by every pilot test.
            try
            {
                var watch = Stopwatch.StartNew();
                var run = Task.Run(() => new TestClampCloseMovement { TimeoutSeconds = 0.5f }.Test());
                Assert.True(run.Wait(5000), "no timeout");
                // At least the 0.5 s timeout, less 50 ms of slack.
                Assert.InRange(watch.ElapsedMilliseconds, 450, 3000);
                Until(() => cart.SpeedLeftArm == 0 && cart.SpeedRightArm == 0);
                // With a zero arm rate the arm never left the lower limit.
                Assert.Equal(cart.LeftArmLowerPos, _f.Self.ActualPosLeftArm);
                Assert.Equal(0, cart.SpeedLeftArm);
                Assert.Equal(0, cart.SpeedRightArm);
            }
            finally { cart.ArmMmPerMps = 1000; }
        }
    }
}
