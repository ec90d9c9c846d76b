/*
 * Tests the angle and twist maths, then a chassis adapter wrapped around a four-wheel chassis
 * whose wheel speeds and steering angles live in two plain arrays. The adapter's commands land in
 * those arrays, so a test reads them to see what was sent and writes into them to fake a module
 * that has not turned. xunit builds a new class instance for each test, so both arrays start at
 * zero every time.
 */
extern alias pilot;
using System;
using System.Linq;
using System.Numerics;
using CommonUsage.Chassis;
using pilot::GallaZa.Shared;
using Xunit;

namespace Tests.Pilot
{
    // The rules the crab and S-curve/arc commands rest on: frame maths, the adapter's motion frame, wheel alignment.
    [Collection("Pilot")]
    public class MotionFrameTests
    {
        /// <summary>
        /// Slot i belongs to the wheel placed at at[i] in Chassis; angles are in degrees, while the
        /// adapter is given radians.
        /// </summary>
        readonly float[] _speeds = new float[4], _angles = new float[4];

        /// <summary>
        /// Wheels sit at ±500 mm and ±350 mm from the centre and steer between -135 and 135
        /// degrees; Initialize is called only once all four have been added.
        /// </summary>
        MultiWheelChassis Chassis()
        {
            var c = new MultiWheelChassis();
            var at = new[] { new Vector2(500, 350), new Vector2(500, -350), new Vector2(-500, 350), new Vector2(-500, -350) };
            for (int i = 0; i < 4; i++)
            {
                // The copy matters: a C# for loop shares one i across iterations, so lambdas
                // capturing i would all see 4 once the loop ends and index past the arrays.
                int k = i;  // the steering follows at once
                c.AddWheel(new DiffSteerWheel(100, at[k], -135, 135, s => _speeds[k] = s, () => _speeds[k],
                    a => _angles[k] = a, () => _angles[k], l => _speeds[k] = l, r => { }));
            }
            c.Initialize();
            return c;
        }

        [Fact]
        public void FrameTransformWrapsAnglesAndTurnsTwistsIntoTheBody()
        {
            // Angles wrap into [-π, π): 3π/2 becomes -π/2 and π itself becomes -π.
            Assert.Equal(-Math.PI / 2, FrameTransform2D.NormalizeAngle(3 * Math.PI / 2), 9);
            Assert.Equal(-Math.PI, FrameTransform2D.NormalizeAngle(Math.PI), 9);
            // The difference crosses the ±π seam the short way, 0.2 rad, rather than 2π − 0.2.
            Assert.Equal(0.2, FrameTransform2D.ShortestAngleDifference(-Math.PI + 0.1, Math.PI - 0.1), 9);
            Assert.Throws<ArgumentOutOfRangeException>(() => FrameTransform2D.NormalizeAngle(double.NaN));

            // forward in the crab frame (turned 90° in the body) is to the body's left; omega stays
            var body = FrameTransform2D.TransformTwistAtSamePoint(new Pose2D(0, 0, Math.PI / 2), new Twist2D(0.3, 0.1, 0.2));
            // Rotating (0.3, 0.1) by 90°: vx = 0.3·cos90 − 0.1·sin90 = −0.1 and vy = 0.3·sin90 +
            // 0.1·cos90 = 0.3.
            Assert.Equal(-0.1, body.VxMetersPerSecond, 9);
            Assert.Equal(0.3, body.VyMetersPerSecond, 9);
            Assert.Equal(0.2, body.OmegaRadiansPerSecond, 9);
        }

        [Fact]
        public void AdapterTakesItsGeometryFromTheWheels()
        {
            // Half wheelbase 0.5 m and half track 0.35 m come from the 500/350 mm wheel positions;
            // the largest radius is the corner distance √(0.25 + 0.1225) ≈ 0.610 m.
            var adapter = new MultiWheelChassisAdapter(Chassis(), 3);
            Assert.Equal(3, adapter.VehicleId);
            Assert.Equal(0.5, adapter.HalfWheelBaseMeters, 6);
            Assert.Equal(0.35, adapter.HalfTrackWidthMeters, 6);
            Assert.Equal(Math.Sqrt(0.5 * 0.5 + 0.35 * 0.35), adapter.MaximumWheelRadiusMeters, 6);
        }

        [Fact]
        public void AdapterSendsOnlyInTheBodyFrameAndForItsOwnCar()
        {
            var chassis = Chassis();
            var adapter = new MultiWheelChassisAdapter(chassis, 1);
            var forward = new ChassisCommand(1, new Twist2D(0.2, 0, 0));

            // A π/2 motion frame shows up as a -90 degree yaw bias on the chassis, and while it is
            // active both Send and PrepareParallelDirection throw without writing any wheel speed.
            adapter.ActivateMotionFrame(Math.PI / 2);
            Assert.Equal(new Vector3(0, 0, -90), chassis.GetOriginBias());
            Assert.Throws<InvalidOperationException>(() => adapter.Send(forward, TimeSpan.FromSeconds(1)));
            Assert.Throws<InvalidOperationException>(() => adapter.PrepareParallelDirection(0));
            Assert.All(_speeds, s => Assert.Equal(0, s));

            adapter.ResetToBodyFrame();
            Assert.Equal(Vector3.Zero, chassis.GetOriginBias());
            // Once back in the body frame, a command addressed to vehicle 2 is still refused by
            // the adapter built for vehicle 1.
            Assert.Throws<InvalidOperationException>(() => adapter.Send(new ChassisCommand(2, forward.BodyTwist)));
            for (int i = 0; i < 3; i++) Assert.True(adapter.Send(forward, TimeSpan.FromSeconds(1)));
            Assert.All(_speeds, s => Assert.True(s > 0.05f, $"wheel speed {s}"));
        }

        [Fact]
        public void WheelsAreAlignedOnlyWhenEveryOneReadsTheDirection()
        {
            var adapter = new MultiWheelChassisAdapter(Chassis(), 1);
            Assert.True(adapter.AreParallelWheelsAligned(0, 0.01));
            Assert.False(adapter.PrepareParallelDirection(Math.PI * 0.8));  // 144°: past the wheels' limit
            // A refused direction leaves the wheels where they were.
            Assert.True(adapter.AreParallelWheelsAligned(0, 0.01));

            Assert.True(adapter.PrepareParallelDirection(Math.PI / 2));
            Assert.All(_angles, a => Assert.Equal(90, a, 3));
            // 85° is 5° off 90°: outside the 2° tolerance, inside the 6° one.
            _angles[2] = 85;  // one module lags
            Assert.False(adapter.AreParallelWheelsAligned(Math.PI / 2, 2 * Math.PI / 180));
            Assert.True(adapter.AreParallelWheelsAligned(Math.PI / 2, 6 * Math.PI / 180));
        }
    }
}
