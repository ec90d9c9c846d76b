/*
 * Turns chassis-level motion commands into a steering angle and a ramped drive speed for each
 * wheel of a chassis with two or more steerable wheels, including differential steer units. Three
 * command paths share the wheel list and the per-wheel arrays. SendMotion works from front and
 * rear control-point headings, SendRotateMotion and PrepareRotateWheels spin the body about its
 * origin, and SendXYThSpeed splits a body velocity into wheel velocities. Each path finds a legal
 * angle per wheel with TryResolveWheelAngle, writes it through SendTh, holds or derates speed
 * until the wheels reach it, and ramps speed through AccumulateSpeed. Initialize must run after
 * every AddWheel call; the GoingActive, RotatingActive and XYThActive flags decide when a path
 * switch resets direction and alignment state.
 */
using CommonUsage.Mathematics;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Text;
using static System.Math;

namespace CommonUsage.Chassis
    {
    /// <summary>
    /// Positions and compensation offsets are divided by 1000 wherever they meet speeds in metres
    /// per second, so they are in millimetres. Angles are in degrees, and each wheel's commanded
    /// angle is relative to that wheel's ZeroDirection.
    /// </summary>
    public class MultiWheelChassis: AbstractChassis
        {
        // ---------------------------------------
        // General Members
        // ---------------------------------------
        // 几何控制点
        private float _lastGcpTheta0 = 0;

        /// <summary>
        /// Rear counterpart of _lastGcpTheta0.
        /// </summary>
        private float _lastGcpTheta1 = 0;
        /// <summary>
        /// Instantaneous rotation center from the last SendMotion, in chassis coordinates. It stays
        /// (0,0) when the axes are parallel, and Visualize treats that value as having no center.
        /// </summary>
        private Vector2 _rotCenter;
        /// <summary>
        /// Largest and smallest wheel X values from CalculateAxes; they bound WheelBaseFraction in
        /// the parallel case.
        /// </summary>
        private float _frontBase;
        private float _rearBase;
        /// <summary>
        /// Each wheel's X in the same front-to-rear order as _steerWheels, so index i refers to the
        /// same wheel in both lists.
        /// </summary>
        private List<float> _wheelBases;
        private List<float> _sendSpeeds;
        private List<float> _targetSpeeds;
        /// <summary>
        /// The last angle written to each wheel by SendTh. Every alignment check compares feedback
        /// against it, and GetCarSpeed uses it for its commanded estimate.
        /// </summary>
        private List<float> _sendAngle;
        /// <summary>
        /// Each wheel's signed commanded speed before the alignment gate and the ramp; GetCarSpeed
        /// uses it when isActual is false.
        /// </summary>
        private List<float> _debugSpeeds;
        /// <summary>
        /// Per-wheel factor on the chassis speed in SendMotion. It is 1 for parallel axes;
        /// otherwise it is the wheel's distance to the rotation center over the origin's distance
        /// to it.
        /// </summary>
        private List<float> _speedRatios;
        /// <summary>
        /// +1 when a wheel drives forward at its resolved angle, -1 when it uses the angle turned
        /// by 180 and drives backward. TryResolveWheelAngle prefers the stored sign so a wheel does
        /// not flip every cycle.
        /// </summary>
        private List<int> _wheelDirs;
        /// <summary>
        /// Set from the alignment check in PrepareRotateWheels and SendRotateMotion;
        /// AdoptPreparedRotateWheelsForXYTh refuses to take over the wheels while it is false.
        /// </summary>
        public bool LastRotateAligned { get; private set; } = true;
        /// <summary>
        /// Empty after a successful command; FailMotionDecomposition fills it with the entry name
        /// and the reason.
        /// </summary>
        public string LastMotionDecomposeFailureReason { get; private set; } = "";

        /// <summary>
        /// One way of reaching a steering target. NormalizedAngle is the request moved into the
        /// wheel's limit window [Lower, Upper], Margin is its distance to the nearer limit, and
        /// Direction is the drive sign that goes with it.
        /// </summary>
        private readonly struct WheelAngleCandidate
            {
            public bool Valid { get; }
            public float RawAngle { get; }
            public float NormalizedAngle { get; }
            public float Margin { get; }
            public int Direction { get; }
            public float Lower { get; }
            public float Upper { get; }

            public WheelAngleCandidate( bool valid, float rawAngle, float normalizedAngle, float margin, int direction, float lower, float upper )
                {
                Valid = valid;
                RawAngle = rawAngle;
                NormalizedAngle = normalizedAngle;
                Margin = margin;
                Direction = direction;
                Lower = lower;
                Upper = upper;
                }
            }

        public enum MoveMode { Normal }

        public float MinimumTurningAngleForAckermann = 60;

        // 是否选择转角最小路径
        public bool PreferMinimumSteeringTravel { get; set; }

        /// <summary>
        /// Degrees of front/rear heading difference at or below which SendMotion treats the axes as
        /// parallel and blends the headings instead of computing a rotation center.
        /// </summary>
        public float ThConsistentThreshold = 1;

        // Visualizers
        public Visualizer MainVisualizer = null;
        public Visualizer SendMotionVisualizer = null;

        /// <summary>
        /// Distance of the two geometric control points from the origin along X, front at +radius
        /// and rear at -radius; SendMotion intersects lines drawn through these points.
        /// </summary>
        public float ControlPointRadius = 500;
        /// <summary>
        /// Limits the compensation velocity in SendRotateMotion to this fraction of each wheel's
        /// rotation velocity; a negative value turns the limit off.
        /// </summary>
        public float RotateCompTangentFrac = 0.5f;
        DateTime _rotDbgLast = DateTime.MinValue;
        List<SteerWheel> _steerWheels = new List<SteerWheel>();
        DateTime _sendMotionDetailLastLog = DateTime.MinValue;
        DateTime _geometricComputeLastLog = DateTime.MinValue;
        /// <summary>
        /// Width passed to gaussmf when speed is derated by steering error; values below 0.1 are
        /// raised to 0.1.
        /// </summary>
        public float SteeringAlignmentSigmaDegrees { get; set; } = 8f;
        /// <summary>
        /// In SendXYThSpeed, a wheel whose computed speed is below this keeps its current angle and
        /// gets zero speed; negative values act as 0.
        /// </summary>
        public float WheelDirectionDeadbandMetersPerSecond { get; set; } = 0.005f;

        // True while directional XYTh streaming owns the steer wheels.
        bool XYThActive = false;
        /// <summary>
        /// Latched true once every moving wheel was within 2 degrees in a single SendXYThSpeed
        /// call; until then that method sends zero speed.
        /// </summary>
        bool _xyThWheelsAligned = false;
        /// <summary>
        /// Rate limit for the XYTh diagnostics, at most one burst every 250 ms.
        /// </summary>
        DateTime _xyThDiagnosticsLastTime = DateTime.MinValue;

        // ---------------------------------------
        // Public Methods
        // ---------------------------------------
        public MultiWheelChassis()
            {
            }

        /// <summary>
        /// Wheels must be added before Initialize, which sorts them and sizes every per-wheel list;
        /// a wheel added later has no slot in those lists.
        /// </summary>
        public void AddWheel( SteerWheel wheel )
            {
            _steerWheels.Add(wheel);
            }

        /// <summary>
        /// Initialize(). Sorts the wheels and allocates the per-wheel state.
        /// </summary>
        public override void Initialize()
            {
            // Every per-wheel list below is indexed in this sorted order.
            _steerWheels = _steerWheels.OrderByDescending(( sw ) => sw.Position.X).ToList();   // Wheel from front to rear
            _targetSpeeds = new float[_steerWheels.Count].ToList();     // target speeds for each wheel, should be computed by target wheel angles. and may be adjusted to prevent sudden changes.
            _sendSpeeds = new float[_steerWheels.Count].ToList();       // send speeds for each wheel, abount to be written to the motor controller. The difference between target speeds and send speeds have considered the min sudden changes allowed for each wheel.
            _speedRatios = new float[_steerWheels.Count].ToList();
            _wheelDirs = Enumerable.Repeat(1, _steerWheels.Count).ToList();
            _sendAngle = new float[_steerWheels.Count].ToList();
            _debugSpeeds = new float[_steerWheels.Count].ToList();

            // The geometry needs a front and a rear wheel. With fewer than two, Valid stays false,
            // and SendMotion, SendRotateMotion, PrepareRotateWheels and SendXYThSpeed then fail at
            // their Valid check.
            if (_steerWheels.Count < 2)
                {
                System.Console.WriteLine($"steer wheel num: {_steerWheels.Count}. invalid!");
                Valid = false;
                return;
                }
            // CalculateAxes sorts again by the same key, fills the wheel bases and rebuilds the
            // two control points.
            CalculateAxes();
            Valid = true;
            }

        public override void Visualize()
            {
            MainVisualizer?.Clear();
            // A center of exactly (0,0) is how the parallel-axes case is stored, so it is not
            // drawn.
            if (_rotCenter != Vector2.Zero) MainVisualizer?.DrawText(Color.Chartreuse, $"({_rotCenter.X:f1}, {_rotCenter.Y:f2})", _rotCenter);
            for (int i = 0; i < _steerWheels.Count; i++)
                {
                var wheel = _steerWheels[i];
                // A differential unit is drawn as its pivot plus two sub-wheels, offset by
                // WheelDistance to the left (+90) and right (-90) of its heading, each labelled
                // with its own send speed.
                if (wheel is DiffSteerWheel diff)
                    {
                    var p0 = CommonMath.Transform2D(diff.Position, diff.ZeroDirection, new Vector2(200, 0));
                    MainVisualizer?.DrawLine(Color.Gray, diff.Position, p0, false, false, 1);
                    MainVisualizer?.DrawText(Color.Gray, $"{diff.GetSendSpeed():f2} {wheel.GetSendAngle():f2}", diff.Position);
                    var p1 = CommonMath.Transform2D(diff.Position, diff.GetAngleRelativeToChassis() + 90, new Vector2(diff.WheelDistance, 0));    //左轮计算角度
                    var p2 = CommonMath.Transform2D(p1, diff.GetAngleRelativeToChassis(), new Vector2(200, 0));
                    MainVisualizer?.DrawLine(Color.GreenYellow, p1, p2, false, true, 1);
                    MainVisualizer?.DrawText(Color.GreenYellow, $"{diff.GetLeftSendSpeed():0.00}", p1);
                    var p3 = CommonMath.Transform2D(diff.Position, diff.GetAngleRelativeToChassis() - 90, new Vector2(diff.WheelDistance, 0));   //右轮计算角度
                    var p4 = CommonMath.Transform2D(p3, diff.GetAngleRelativeToChassis(), new Vector2(200, 0));
                    MainVisualizer?.DrawLine(Color.DeepPink, p3, p4, false, true, 1);
                    MainVisualizer?.DrawText(Color.DeepPink, $"{diff.GetRightSendSpeed():0.00}", p3);
                    }
                else
                    {
                    MainVisualizer?.DrawLine(Color.Green, wheel.Position, CommonMath.Transform2D(wheel.Position, wheel.GetAngleRelativeToChassis(), new Vector2(200, 0)), false, true, 1);
                    MainVisualizer?.DrawText(Color.Chartreuse, $"{wheel.GetSendSpeed():f2} {wheel.GetAngleRelativeToChassis():f2}", wheel.Position);
                    }
                // The blue spokes from each wheel to the center show the lines the wheel headings
                // should be perpendicular to.
                if (_rotCenter != Vector2.Zero) MainVisualizer?.DrawLine(Color.DodgerBlue, wheel.Position, _rotCenter, false, false, 1);
                }
            }

        /// <summary>
        /// Recomputes every wheel's chassis position and zero direction from its physical mounting
        /// position through the current origin bias, then rebuilds the axes. Clearing
        /// GoingWheelAligned makes the next SendMotion hold speed at zero until the wheels reach
        /// their new angles.
        /// </summary>
        public override void AfterDirectionChanged()
            {
            Zalsazo.ToastText("AfterDirectionChanged", "MultiWheelChassis-AfterDirectionChanged");
            foreach (var wheel in _steerWheels)
                {
                wheel.Position = CommonMath.Transform2D(new System.Numerics.Vector2(_originBiasX, _originBiasY), _originBiasTh, wheel.PhysicalPosition);
                wheel.ZeroDirection = _originBiasTh;
                }
            CalculateAxes();
            GoingWheelAligned = false;
            }

        /// <summary>
        /// Ackermann path: rate-limits both control-point headings, then hands them to SendMotion
        /// and marks this path as owner of the wheels. ResetMotionState runs first, so LastMoveTime
        /// is now and the first smoothing step after entering this path is close to zero degrees.
        /// </summary>
        protected override void DefineGeometricWheelComputation( float speed )
            {
            // Starting a new Acker translation from another mode must not inherit
            // a stale wheel-alignment gate or stale wheel direction decisions.
            if (!GoingActive) ResetMotionState();

            // The values before smoothing are kept only for the log line below.
            var lastTh0 = _lastGcpTheta0;
            var lastTh1 = _lastGcpTheta1;
            SmoothGcpTheta(ref _lastGcpTheta0, GeometricControlPoints[0].Theta, 0);
            SmoothGcpTheta(ref _lastGcpTheta1, GeometricControlPoints[1].Theta, 1);

            // Logs at most once every 200 ms, so a fast control loop does not flood the log.
            if ((DateTime.Now - _geometricComputeLastLog).TotalMilliseconds >= 200)
                {
                _geometricComputeLastLog = DateTime.Now;
                DLog.Log(
                    $"ComputeWheelsGeometrically speed:{speed:F3} " +
                    $"targetGcp:({GeometricControlPoints[0].Theta:F1},{GeometricControlPoints[1].Theta:F1}) " +
                    $"smoothBefore:({lastTh0:F1},{lastTh1:F1}) " +
                    $"smoothAfter:({_lastGcpTheta0:F1},{_lastGcpTheta1:F1}) " +
                    $"originBias:({_originBiasX:F1},{_originBiasY:F1},{_originBiasTh:F1}) goingActive:{GoingActive}",
                    "MultiWheelGoDiag");
                }

            SendMotion(speed, _lastGcpTheta0, _lastGcpTheta1);

            // The flag is set after the call, so the !GoingActive check above resets state only on
            // the first call after another path.
            GoingActive = true;
            RotatingActive = false;
            XYThActive = false;
            }

        /// <summary>
        /// Rotation path: the first call after another path resets directions and timing, then
        /// SendRotateMotion runs without compensation and its result is returned.
        /// </summary>
        public override bool ComputeRotateWheels( float rotSpeed )
            {
            if (!RotatingActive) ResetMotionState();
            bool success = SendRotateMotion(rotSpeed);

            GoingActive = false;
            RotatingActive = true;
            XYThActive = false;
            return success;
            }

        /// <summary>
        /// Hard stop: writes zero to every drive at once, with no ramp, and clears all three path
        /// flags, so the next command on any path starts with ResetMotionState. Steering angles are
        /// left as they are.
        /// </summary>
        public override void PredefinedDriveStop()
            {
            if (!Valid) return;
            for (int i = 0; i < _steerWheels.Count; i++)
                {
                _sendSpeeds[i] = 0;
                _debugSpeeds[i] = 0;
                if (_steerWheels[i] is DiffSteerWheel wheel)
                    {
                    wheel.WriteLeftSpeed(0);
                    wheel.WriteRightSpeed(0);
                    }
                else _steerWheels[i].WriteSpeed(0);
                }
            GoingActive = false;
            RotatingActive = false;
            XYThActive = false;
            }

        /// <summary>
        /// Moves each wheel's send speed one ramp step toward zero at the deceleration limit, so
        /// reaching zero takes repeated calls. LastMoveTime is set afterwards so the next step
        /// measures time from this call.
        /// </summary>
        public void RampStop( TimeSpan? deltaTime = null )
            {
            if (!Valid) return;
            for (int i = 0; i < _steerWheels.Count; i++)
                {
                _debugSpeeds[i] = 0;
                // axisDiff false makes a differential unit drive both sides at the same speed
                // while it stops.
                AccumulateSpeed(i, 0, false, Vector2.Zero, deltaTime);
                }
            GoingActive = false;
            RotatingActive = false;
            XYThActive = false;
            LastMoveTime = DateTime.Now;
            }

        /// <summary>
        /// Stops only the directional streaming interface. The present wheel
        /// angles and the XYTh handoff result remain valid, so the next XYTh
        /// command can continue from the current steering state without an
        /// extra alignment gate. Other movement modes share wheel-direction
        /// state and therefore fall back to their normal predefined stop.
        /// </summary>
        public void StopXYThDrivePreserveSteeringState()
            {
            if (!Valid) return;

            // Only the XYTh path may keep its steering state; any other owner gets the ordinary
            // hard stop.
            if (!XYThActive)
                {
                PredefinedDriveStop();
                return;
                }

            for (int i = 0; i < _steerWheels.Count; i++)
                {
                // _targetSpeeds is cleared along with _sendSpeeds, so the next ramp starts from a
                // real standstill.
                _targetSpeeds[i] = 0;
                _sendSpeeds[i] = 0;
                _debugSpeeds[i] = 0;
                if (_steerWheels[i] is DiffSteerWheel wheel)
                    {
                    wheel.WriteLeftSpeed(0);
                    wheel.WriteRightSpeed(0);
                    }
                else _steerWheels[i].WriteSpeed(0);
                }

            GoingActive = false;
            RotatingActive = false;
            // XYThActive stays true, so the next SendXYThSpeed skips ResetMotionState and keeps
            // _wheelDirs. Clearing this latch makes that call check alignment again, and the check
            // passes at once if every moving wheel is still within 2 degrees.
            _xyThWheelsAligned = false;
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            }

        /// <summary>
        /// Moves a requested angle into the wheel's limit window and scores it. The window is
        /// [lower, upper] once upper has been wrapped past lower. The angle is shifted up by whole
        /// turns until it reaches lower, then down while one turn less still stays at or above
        /// lower. With rounded limits 90 and -90, upper becomes 270, and a request that rounds to
        /// -170 becomes 190 with margin min(100, 80) = 80.
        /// </summary>
        WheelAngleCandidate BuildWheelAngleCandidate( SteerWheel wheel, float rawAngle, int direction )
            {
            float lower = CommonMath.RoundTh(wheel.AngleLowerLimit);
            float upper = CommonMath.RoundTh(wheel.AngleUpperLimit);
            while (upper < lower) upper += 360;

            float normalized = CommonMath.RoundTh(rawAngle);
            while (normalized < lower) normalized += 360;
            while (normalized > upper && normalized - 360 >= lower) normalized -= 360;

            // An angle left outside the window gets a negative margin, so it fails the margin test
            // as well as the range test.
            float margin = Min(normalized - lower, upper - normalized);
            // A negative configured margin counts as zero, so an angle exactly on a limit is then
            // still valid.
            float requiredMargin = Max(0, wheel.AngleLimitMarginDeg);
            bool valid = normalized >= lower && normalized <= upper && margin >= requiredMargin;
            return new WheelAngleCandidate(valid, rawAngle, normalized, margin, direction, lower, upper);
            }

        /// <summary>
        /// Chooses between driving forward at the target and driving backward at target + 180. The
        /// order of preference is: the clearly shorter steering move when
        /// PreferMinimumSteeringTravel is on and both are legal; then the direction this wheel used
        /// last, if still legal; then forward; then reverse. Non-finite angle feedback skips the
        /// first rule.
        /// </summary>
        bool TryResolveWheelAngle( int wheelIndex, float targetAngle, string entry, out float angle, out int direction, out string reason )
            {
            var wheel = _steerWheels[wheelIndex];
            var forward = BuildWheelAngleCandidate(wheel, targetAngle, 1);
            var reverse = BuildWheelAngleCandidate(wheel, targetAngle + 180, -1);

            WheelAngleCandidate? selected = null;
            if (PreferMinimumSteeringTravel && forward.Valid && reverse.Valid)
                {
                float current = wheel.ReadAngle();
                if (!float.IsNaN(current) && !float.IsInfinity(current))
                    {
                    var currentCandidate = BuildWheelAngleCandidate(wheel, current, 1);
                    float forwardTravel = Abs(forward.NormalizedAngle - currentCandidate.NormalizedAngle);
                    float reverseTravel = Abs(reverse.NormalizedAngle - currentCandidate.NormalizedAngle);
                    // The 5 degree band keeps near-equal choices from flipping between cycles.
                    // Travel is measured inside the limit window: from current 10, forward 100 and
                    // reverse 280 give 90 against 270, so forward is chosen. Within 5 degrees
                    // neither is chosen and the later rules decide.
                    if (reverseTravel + 5 < forwardTravel) selected = reverse;
                    else if (forwardTravel + 5 < reverseTravel) selected = forward;
                    }
                }

            // Reusing the stored sign keeps a wheel from reversing its drive direction every cycle
            // while both candidates stay legal.
            if (_wheelDirs != null && wheelIndex < _wheelDirs.Count)
                {
                if (!selected.HasValue && _wheelDirs[wheelIndex] < 0 && reverse.Valid) selected = reverse;
                else if (!selected.HasValue && _wheelDirs[wheelIndex] >= 0 && forward.Valid) selected = forward;
                }

            if (!selected.HasValue)
                {
                if (forward.Valid) selected = forward;
                else if (reverse.Valid) selected = reverse;
                }

            if (selected.HasValue)
                {
                angle = selected.Value.NormalizedAngle;
                direction = selected.Value.Direction;
                reason = "";
                return true;
                }

            // On failure angle and direction are 0; every caller treats false as a failure of the
            // whole command.
            angle = 0;
            direction = 0;
            float requiredMargin = Max(0, wheel.AngleLimitMarginDeg);
            reason =
                $"{entry} infeasible wheel={wheelIndex} target={CommonMath.RoundTh(targetAngle):F1} " +
                $"reverse={CommonMath.RoundTh(targetAngle + 180):F1} limit=[{forward.Lower:F1},{forward.Upper:F1}] " +
                $"requiredMargin={requiredMargin:F1} forward(norm={forward.NormalizedAngle:F1},margin={forward.Margin:F1},valid={forward.Valid}) " +
                $"reverse(norm={reverse.NormalizedAngle:F1},margin={reverse.Margin:F1},valid={reverse.Valid})";
            return false;
            }

        /// <summary>
        /// Common failure exit: records the reason and reports it to the console, the log and a
        /// toast. It then takes one ramp step toward zero rather than cutting speed, and returns
        /// false so callers can return its result directly.
        /// </summary>
        bool FailMotionDecomposition( string entry, string reason, TimeSpan? deltaTime )
            {
            LastMotionDecomposeFailureReason = entry + ": " + reason;
            Console.WriteLine(LastMotionDecomposeFailureReason);
            DLog.Log(LastMotionDecomposeFailureReason, "MultiWheelMotionDecompose");
            Zalsazo.ToastText("Motion decompose failed: " + reason, "MultiWheelChassis-decompose");
            RampStop(deltaTime);
            return false;
            }

        public Vector2 GetRotCenter()
            {
            return _rotCenter;
            }

        /// <summary>
        /// Moves the control origin: each wheel's chassis position becomes its physical position
        /// transformed by (x, y, th), its zero direction becomes th, and the axes and control
        /// points are rebuilt. Unlike AfterDirectionChanged, it leaves the alignment gate
        /// unchanged.
        /// </summary>
        public void SetOriginBias( float x, float y, float th )
            {
            _originBiasX = x;
            _originBiasY = y;
            _originBiasTh = th;
            foreach (var wheel in _steerWheels)
                {
                wheel.Position = CommonMath.Transform2D(new System.Numerics.Vector2(_originBiasX, _originBiasY), _originBiasTh, wheel.PhysicalPosition);
                wheel.ZeroDirection = _originBiasTh;
                }
            CalculateAxes();
            }

        /// <summary>
        /// Core Ackermann decomposition. Optional local compensation first adjusts the speed and
        /// both headings. Then either a rotation center is found from the two control-point
        /// headings or, for near-parallel headings, each wheel gets a blend of them. All wheel
        /// angles are resolved before any is written, so one infeasible wheel aborts the whole
        /// command; speed is withheld until the wheels reach the sent angles, then ramped per
        /// wheel.
        /// </summary>
        public bool SendMotion( float speed, float frontTh, float rearTh, TimeSpan? deltaTime = null, float localControlRadius = 0, float localCompensateX = 0, float localCompensateY = 0, float localCompensateTh = 0 )
            {
            if (!Valid) return FailMotionDecomposition("SendMotion", "invalid chassis", deltaTime);
            // Cleared at the start so a reason left from an earlier call is not reported for this
            // one.
            LastMotionDecomposeFailureReason = "";

            // Debug dump of inputs
            float minputSpeed = speed;
            float minputFTh = frontTh;
            float minputRTh = rearTh;
            // These m-values feed only the detail log and stay 0 when no compensation runs.
            float mmotionTh = 0, mcompX = 0, mcompY = 0, mdSpeed = 0, mdTh = 0;

            // Local motion compensation
            if (localControlRadius > 0)
                {
                // motionTh = chassis heading
                float motionTh = ComputeMotionHeading(
                    frontTh,
                    rearTh
                );

                // -------- translate the caller-level error into the chassis (vehicle-forward) frame
                double cth = (motionTh - _originBiasTh) / 180f * Math.PI;  // the compensation is in the car frame (as SendRotateMotion takes it)
                // Rotates the compensation offset into the motion direction: along is its
                // projection on the heading motionTh minus the bias, and perp is the component to
                // the left of it. With heading 0, an offset of (30, 40) gives along 30 and perp
                // 40.
                float errorAlongChassis = (float)(localCompensateX * Math.Cos(cth) + localCompensateY * Math.Sin(cth));
                float errorPerpChassis = (float)(-localCompensateX * Math.Sin(cth) + localCompensateY * Math.Cos(cth));

                mmotionTh = motionTh;
                mcompX = errorAlongChassis;
                mcompY = errorPerpChassis;

                // Forward offset in metres → raises the speed.
                float dSpeedMps = errorAlongChassis / 1000f;
                // An along-track offset of 30 mm adds 0.03 to the speed.
                speed += dSpeedMps;
                mdSpeed = dSpeedMps;

                // -------- Perpendicular error → steering.
                int dir = Math.Abs(minputSpeed) > 0.0001f ? Math.Sign(minputSpeed) : 1;
                // The 0.05 floor keeps the angle finite at standstill, where a 50 mm side error
                // gives atan2(0.05, 0.05) = 45 degrees; at 0.5 m/s the same error gives about 5.7
                // degrees.
                float effSpeed = Math.Max(Math.Abs(speed), 0.05f);
                float dTh = (float)(Math.Atan2(errorPerpChassis / 1000f, effSpeed) / Math.PI * 180) * dir;
                mdTh = dTh;
                Zalsazo.ToastText($"s:{minputSpeed:F2} d:{dSpeedMps:F3}", "MultiWheelChassis-dSpeed");
                Zalsazo.ToastText($"F:{frontTh:F1} R:{rearTh:F1} d:{dTh:F1}", "MultiWheelChassis-dTh");
                // Both headings shift by the same angle, which moves the path sideways without
                // changing the front-rear difference.
                frontTh += dTh;
                rearTh += dTh;

                if (Math.Abs(localCompensateX) > 0.001f || Math.Abs(localCompensateY) > 0.001f || Math.Abs(localCompensateTh) > 0.001f)
                    DLog.Log(
                        $"SendMotionComp in speed:{minputSpeed:F3} fTh:{minputFTh:F1} rTh:{minputRTh:F1} " +
                        $"motionTh:{motionTh:F1} biasTh:{_originBiasTh:F1} comp({localCompensateX:F1},{localCompensateY:F1},{localCompensateTh:F2}) " +
                        $"along:{errorAlongChassis:F1} side:{errorPerpChassis:F1} dSpeed:{dSpeedMps:F3} dTh:{dTh:F1} " +
                        $"out speed:{speed:F3} fTh:{frontTh:F1} rTh:{rearTh:F1}",
                        "MultiWheelMotionComp");
                }

            // --------- Evaluation
            float delta = 1;
            var fTh = frontTh;
            var rTh = rearTh;
            bool run = true;
            List<float> tmpAngle = new List<float>();
            bool axisDiff = false;
            System.Numerics.Vector2 rotCenter = default;
            string ackerFail = "";
            // The loop body either breaks or returns on its first pass, so it runs once.
            while (run && delta > 0.1)
                {
                run = false;
                var ta = new List<float>();

                // ----- 计算瞬时中心
                var d = CommonMath.ThDiff(fTh, rTh);
                // Headings that differ by more than ThConsistentThreshold degrees define a
                // rotation center; otherwise the parallel blend further down is used.
                axisDiff = Abs(d) > ThConsistentThreshold;

                int sign = -1;
                if (axisDiff)
                    {
                    //左右轴不平行，计算瞬时中心

                    //控制点
                    var c0 = new System.Numerics.Vector2(ControlPointRadius, 0);
                    // Each control point's axle line passes through the point perpendicular to its
                    // heading (heading + 90); the instantaneous center is where the front and rear
                    // lines cross.
                    var c1 = new System.Numerics.Vector2(-ControlPointRadius, 0);

                    //直线端点
                    var c0_ = CommonMath.Transform2D(c0, fTh + 90, System.Numerics.Vector2.UnitX);
                    var c1_ = CommonMath.Transform2D(c1, rTh + 90, System.Numerics.Vector2.UnitX);
                    //计算瞬时中心
                    var (intersects, center) = CommonMath.TwoLinesIntersection(c0, c0_, c1, c1_);
                    // When the two lines do not meet, for example with headings 180 degrees apart,
                    // the command aborts.
                    if (!intersects) return FailMotionDecomposition("SendMotion",
                        $"front/rear axes do not intersect frontTh={fTh:F1} rearTh={rTh:F1}", deltaTime);
                    rotCenter = center;     // 计算得到的瞬时中心

                    // The sign sets which way wheel headings point around the center: +1 for a
                    // center more than 1 mm to the left (positive Y), -1 otherwise.
                    sign = rotCenter.Y > 1 ? 1 : -1;

                    // --------- Local compensation in the body frame, before inverse kinematics.
                    // The control points are attached to the chassis body; the heading error is
                    // added to their axis lines and the corrected instantaneous center is recomputed.
                    if (localControlRadius > 0 && localCompensateTh != 0)
                        {
                        // The compensation control points sit at ±localControlRadius along the
                        // body X axis, carried through the origin bias.
                        var bodyPos1 = CommonMath.Transform2D(
                            new Vector2(_originBiasX, _originBiasY),
                            _originBiasTh,
                            new Vector2(localControlRadius, 0)
                        );
                        var bodyPos2 = CommonMath.Transform2D(
                            new Vector2(_originBiasX, _originBiasY),
                            _originBiasTh,
                            new Vector2(-localControlRadius, 0)
                        );

                        var bodyCenter = new Vector2(bodyPos1.X - bodyPos2.X, bodyPos1.Y - bodyPos2.Y);
                        var bodyRefPoint = new Vector2(rotCenter.X - bodyPos2.X, rotCenter.Y - bodyPos2.Y);
                        // The sign of the cross product of the rear-to-front body vector and the
                        // rear-to-center vector tells whether the center lies left or right of the
                        // body axis, which fixes the sense of the tangents below.
                        float cross = bodyCenter.X * bodyRefPoint.Y - bodyCenter.Y * bodyRefPoint.X;
                        int rotationSign = cross > 0 ? 1 : -1;

                        // Tangent directions at the front and rear body points for rotation about
                        // the current center.
                        float bodyAxisLine = (float)(Math.Atan2(bodyPos1.Y - rotCenter.Y, bodyPos1.X - rotCenter.X) / Math.PI * 180) + 90 * rotationSign;
                        float bodyTargetLine = (float)(Math.Atan2(bodyPos2.Y - rotCenter.Y, bodyPos2.X - rotCenter.X) / Math.PI * 180) + 90 * rotationSign;
                        float lineDiff =
                            Math.Abs(CommonMath.ThDiff(bodyAxisLine, fTh)) +
                            Math.Abs(CommonMath.ThDiff(bodyTargetLine, rTh));
                        float oppositeLineDiff =
                            Math.Abs(CommonMath.ThDiff(bodyAxisLine + 180, fTh)) +
                            Math.Abs(CommonMath.ThDiff(bodyTargetLine + 180, rTh));
                        // Whichever is closer in total to the commanded headings, the tangent pair
                        // or the pair turned by 180 degrees, is kept, so compensation does not
                        // reverse the direction of travel.
                        if (oppositeLineDiff < lineDiff)
                            {
                            bodyAxisLine = CommonMath.RoundTh(bodyAxisLine + 180);
                            bodyTargetLine = CommonMath.RoundTh(bodyTargetLine + 180);
                            }

                        // The heading correction is applied in opposite senses at front and rear,
                        // so it turns the body. Multiplying by the speed sign keeps the turn sense
                        // when reversing, and a zero speed cancels the correction.
                        float newFTh = bodyAxisLine + localCompensateTh * Math.Sign(speed);
                        float newRTh = bodyTargetLine - localCompensateTh * Math.Sign(speed);

                        float compDiff = CommonMath.ThDiff(newFTh, newRTh);
                        axisDiff = Abs(compDiff) > ThConsistentThreshold;
                        // While still non-parallel, only the recomputed center is used and fTh and
                        // rTh keep their values. If compensation made the headings parallel, the
                        // compensated headings replace fTh and rTh and the wheels get the parallel
                        // blend instead.
                        if (axisDiff)
                            {
                            var compC0_ = CommonMath.Transform2D(bodyPos1, newFTh + 90, System.Numerics.Vector2.UnitX);
                            var compC1_ = CommonMath.Transform2D(bodyPos2, newRTh + 90, System.Numerics.Vector2.UnitX);
                            var (compIntersects, compCenter) = CommonMath.TwoLinesIntersection(bodyPos1, compC0_, bodyPos2, compC1_);
                            if (!compIntersects) return FailMotionDecomposition("SendMotion",
                                $"compensated axes do not intersect frontTh={newFTh:F1} rearTh={newRTh:F1}", deltaTime);
                            rotCenter = compCenter;
                            sign = rotCenter.Y > 1 ? 1 : -1;
                            }
                        else
                            {
                            fTh = newFTh;
                            rTh = newRTh;
                            d = compDiff;
                            }
                        }
                    }
                // Stored for Visualize, GetRotCenter and the ramp; it is (0,0) in the parallel
                // case.
                _rotCenter = rotCenter;

                Zalsazo.ToastText($"fTh:{frontTh:0.0}, rTh:{rearTh:0.0}, DA:{_originBiasTh:0.00}, " +
                    $"rc:({_rotCenter.X:0.0},{_rotCenter.Y:0.0}), _rb:{_rearBase}, _fb:{_frontBase}",
                    "rotCenter");

                // dis is the chassis origin's distance to the center. The commanded speed refers
                // to that point, so each wheel scales by its own distance over dis.
                float dis = _rotCenter.Length();
                bool hasSkipped = false;
                for (int i = 0; i < _steerWheels.Count; i++)
                    {
                    var wheel = _steerWheels[i];
                    float targetTh;
                    if (axisDiff)
                        {
                        // The direction from the center to the wheel, turned 90 degrees toward the
                        // motion, is the wheel's tangent; it is then made relative to the wheel's
                        // zero direction. With the center at (0, 2000) and a wheel at (1000, 0),
                        // the speed ratio is 2236/2000, about 1.12.
                        float th = (float)(Math.Atan2(wheel.Position.Y - _rotCenter.Y, wheel.Position.X - _rotCenter.X) / Math.PI * 180) + sign * 90;
                        targetTh = CommonMath.ThDiff(th, wheel.ZeroDirection);
                        var dd = System.Numerics.Vector2.Distance(wheel.Position, _rotCenter);
                        _speedRatios[i] = dd / (dis + 0.00001f);
                        }
                    else
                        {
                        // Each wheel's heading is interpolated by its X between rear and front.
                        // With rear base -1000, front base 1000, a wheel at X 0, rTh 10 and d 0.6,
                        // the heading is 10.3 degrees.
                        float th = rTh + d * WheelBaseFraction(_rearBase, _wheelBases[i], _frontBase);
                        _speedRatios[i] = 1;
                        targetTh = CommonMath.ThDiff(th, wheel.ZeroDirection);
                        }
                    // A wheel that cannot reach its angle either way ends the loop, and angles
                    // already resolved for earlier wheels are not written.
                    if (!TryResolveWheelAngle(i, targetTh, "SendMotion", out var angle, out var direction, out var reason))
                        {
                        hasSkipped = true;
                        run = true;
                        ackerFail = reason;
                        break;
                        }
                    _wheelDirs[i] = direction;
                    ta.Add(angle);
                    }

                if (run && hasSkipped)
                    {
                    return FailMotionDecomposition("SendMotion", ackerFail, deltaTime);
                    }
                else
                    {
                    tmpAngle = ta;
                    break;
                    }
                }

            if (tmpAngle.Count == _steerWheels.Count)
                {
                // Angles are written only after every wheel has resolved, so a failure never
                // leaves the wheels half-steered.
                for (int i = 0; i < _steerWheels.Count; i++) SendTh(i, tmpAngle[i]);
                }
            else
                {
                return FailMotionDecomposition("SendMotion",
                    $"unable to find valid wheel angles frontTh={frontTh:F1} rearTh={rearTh:F1}", deltaTime);
                }

            // Recorded before the alignment gate, so GetCarSpeed(false) reports the commanded
            // motion even while speed is held at zero.
            for (int i = 0; i < _steerWheels.Count; i++) _debugSpeeds[i] = _speedRatios[i] * speed * _wheelDirs[i];

            // only when wheel aligned, will the speed be accumulated, otherwise stop
            var speedBeforeGate = speed;
            // Until every wheel is within 1 degree of its sent angle, the target speed is 0. A
            // passing check lets speed through only from the next call. Once set, the flag stays
            // set; in this class only ResetMotionState and AfterDirectionChanged clear it.
            if (!GoingWheelAligned)
                {
                Zalsazo.ToastText("Wheel Not Aligned", "MultiWheelChassis-SendMotion-notAligned");
                speed = 0;
                bool allAligned = _steerWheels.Select((sw, i) => (sw, i)).All((ww) => Abs(CommonMath.ThDiff(ww.sw.ReadAngle(), _sendAngle[ww.i])) < 1);
                GoingWheelAligned = allAligned;
                }
            // Each wheel gets the speed times its ratio times its drive sign, ramped; the center
            // lets a differential unit split its left and right speeds.
            for (int i = 0; i < _steerWheels.Count; i++) AccumulateSpeed(i, _speedRatios[i] * speed * _wheelDirs[i], axisDiff, _rotCenter, deltaTime);

            // Full-data dump (modest rate so the log stays usable while diagnosing).
            if ((DateTime.Now - _sendMotionDetailLastLog).TotalMilliseconds >= 200)
                {
                // Same 200 ms throttle as the entry log.
                _sendMotionDetailLastLog = DateTime.Now;
                var sb = new System.Text.StringBuilder();
                sb.Append(
                    $"SendMotionDetail speed:{speed:F3} speedBeforeGate:{speedBeforeGate:F3} fTh:{frontTh:F1} rTh:{rearTh:F1} " +
                    $"curF:{fTh:F1} curR:{rTh:F1} " +
                    $"originBias:({_originBiasX:F1},{_originBiasY:F1},{_originBiasTh:F1}) " +
                    $"in(speed:{minputSpeed:F3},f:{minputFTh:F1},r:{minputRTh:F1}) " +
                    $"comp({localCompensateX:F1},{localCompensateY:F1},{localCompensateTh:F2}) " +
                    $"motionTh:{mmotionTh:F1} along:{mcompX:F1} side:{mcompY:F1} dSpeed:{mdSpeed:F3} dTh:{mdTh:F1} " +
                    $"axisDiff:{axisDiff} rotCenter:({_rotCenter.X:F1},{_rotCenter.Y:F1}) goingAligned:{GoingWheelAligned}"
                );
                for (int i = 0; i < _steerWheels.Count; i++)
                    {
                    var w = _steerWheels[i];
                    float actual = w.ReadAngle();
                    float tgt = _sendAngle[i];
                    float err = CommonMath.ThDiff(actual, tgt);
                    sb.Append($" | w{i} tgt:{tgt:F1} read:{actual:F1} err:{err:F1} " +
                              $"zero:{w.ZeroDirection:F1} rel:{w.GetAngleRelativeToChassis():F1} " +
                              $"dir:{_wheelDirs[i]} tmp:{_speedRatios[i]:F2} targetV:{_targetSpeeds[i]:F3} sendV:{_sendSpeeds[i]:F3} " +
                              $"lim:[{w.AngleLowerLimit:F1},{w.AngleUpperLimit:F1}]");
                    if (w is DiffSteerWheel d)
                        sb.Append($" diffSend(L:{d.GetLeftSendSpeed():F3},R:{d.GetRightSendSpeed():F3})");
                    else sb.Append($" wheelSend:{w.GetSendSpeed():F3}");
                    }
                DLog.Log(sb.ToString(), "MultiWheelMotionDetail");
                }

            // Updated last so the next ramp and smoothing steps measure time from this command.
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
            }

        /// <summary>
        /// Stops the drives and steers every wheel tangent to a circle about the chassis origin,
        /// ready for rotation in place, without sending any speed. It returns true once the angles
        /// are written, even if they have not arrived yet. Arrival within the tolerance, from one
        /// reading per wheel taken now, is reported through LastRotateAligned, so callers call
        /// again until it is true.
        /// </summary>
        public bool PrepareRotateWheels( float alignmentToleranceDegrees = 2 )
            {
            if (!Valid) return FailMotionDecomposition("PrepareRotateWheels", "invalid chassis", null);
            if (float.IsNaN(alignmentToleranceDegrees) || float.IsInfinity(alignmentToleranceDegrees) ||
                alignmentToleranceDegrees < 0)
                throw new ArgumentOutOfRangeException(nameof(alignmentToleranceDegrees),
                    "自转舵轮到位容差必须是非负有限值。");
            if (_steerWheels.Count == 0) return FailMotionDecomposition("PrepareRotateWheels", "no steer wheels", null);

            PredefinedDriveStop();

            var angles = new float[_steerWheels.Count];
            var directions = new int[_steerWheels.Count];
            for (int i = 0; i < _steerWheels.Count; i++)
                {
                var wheel = _steerWheels[i];
                double x = wheel.Position.X;
                double y = wheel.Position.Y;
                // atan2(x, -y) is the direction of (-y, x), the counterclockwise tangent at the
                // wheel: a wheel at (1000, 0) gets 90 degrees, one at (0, 1000) gets 180.
                float th = (float)(Math.Atan2(x, -y) / Math.PI * 180);
                th = CommonMath.ThDiff(th, wheel.ZeroDirection);
                // All wheels resolve before any is written, so one wheel without a legal angle
                // leaves every wheel untouched.
                if (!TryResolveWheelAngle(i, th, "PrepareRotateWheels", out angles[i], out directions[i], out var reason))
                    return FailMotionDecomposition("PrepareRotateWheels", reason, null);
                }

            for (int i = 0; i < _steerWheels.Count; i++)
                {
                _wheelDirs[i] = directions[i];
                SendTh(i, angles[i]);
                }

            bool aligned = true;
            for (int i = 0; i < _steerWheels.Count; i++)
                {
                float actual = _steerWheels[i].ReadAngle();
                float error = angles[i] - actual;
                // Non-finite feedback counts as not aligned.
                if (float.IsNaN(actual) || float.IsInfinity(actual) ||
                    Abs(error) > alignmentToleranceDegrees)
                    aligned = false;
                }
            LastRotateAligned = aligned;
            LastMotionDecomposeFailureReason = "";
            return true;
            }

        /// <summary>
        /// Accepts wheels already steered by <see cref="PrepareRotateWheels"/>
        /// without recomputing them and lets directional XYTh take over.
        /// </summary>
        public bool AdoptPreparedRotateWheelsForXYTh( float alignmentToleranceDegrees = 2 )
            {
            if (!Valid) return FailMotionDecomposition("AdoptPreparedRotateWheelsForXYTh", "invalid chassis", null);
            if (float.IsNaN(alignmentToleranceDegrees) || float.IsInfinity(alignmentToleranceDegrees) ||
                alignmentToleranceDegrees < 0)
                throw new ArgumentOutOfRangeException(nameof(alignmentToleranceDegrees),
                    "自转舵轮交接容差必须是非负有限值。");
            // Preparation must have reported aligned. Each wheel is then read again, since it may
            // have moved since, and compared with the angle that was sent.
            if (!LastRotateAligned)
                return FailMotionDecomposition("AdoptPreparedRotateWheelsForXYTh",
                    "rotate wheels have not been prepared and aligned", null);

            for (int i = 0; i < _steerWheels.Count; i++)
                {
                float actual = _steerWheels[i].ReadAngle();
                if (float.IsNaN(actual) || float.IsInfinity(actual))
                    {
                    LastRotateAligned = false;
                    return FailMotionDecomposition("AdoptPreparedRotateWheelsForXYTh",
                        $"wheel {i} angle feedback is invalid: {actual}", null);
                    }
                float error = _sendAngle[i] - actual;
                if (Abs(error) > alignmentToleranceDegrees)
                    {
                    LastRotateAligned = false;
                    return FailMotionDecomposition("AdoptPreparedRotateWheelsForXYTh",
                        $"wheel {i} is no longer aligned: " +
                        $"target={_sendAngle[i]:F1}, actual={actual:F1}, " +
                        $"error={error:F1}", null);
                    }
                }

            // Do not call ResetMotionState: that would require a second
            // alignment gate.
            XYThActive = true;
            // With both flags set, the next SendXYThSpeed neither resets _wheelDirs nor holds
            // speed, and TryResolveWheelAngle keeps the directions chosen during preparation as
            // long as they stay legal.
            _xyThWheelsAligned = true;
            GoingActive = false;
            RotatingActive = false;
            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
            }

        /// <summary>
        /// Spins the body about the chassis origin at rotSpeed degrees per second, optionally
        /// adding a translation and an extra rotation about the origin-bias point as compensation.
        /// Each wheel's velocity is the rotation field plus the limited compensation; its direction
        /// gives the steering target and its magnitude over 1000 gives the speed. Speed is released
        /// only when every wheel is within 2 degrees, and is then derated by the worst gaussmf
        /// factor.
        /// </summary>
        public bool SendRotateMotion( float rotSpeed, TimeSpan? deltaTime = null, float localCompensateX = 0, float localCompensateY = 0, float localCompensateTh = 0 )
            {
            if (!Valid) return FailMotionDecomposition("SendRotateMotion", "invalid chassis", deltaTime);
            LastMotionDecomposeFailureReason = "";

            // An all-zero command ramps down and marks the wheels aligned;
            // AdoptPreparedRotateWheelsForXYTh still checks the actual angles afterwards.
            if (Abs(rotSpeed) < 1e-6f &&
                Abs(localCompensateX) < 1e-6f &&
                Abs(localCompensateY) < 1e-6f &&
                Abs(localCompensateTh) < 1e-6f)
                {
                LastRotateAligned = true;
                RampStop(deltaTime);
                return true;
                }

            var ta = new float[_steerWheels.Count];
            var directions = new int[_steerWheels.Count];
            var speeds = new float[_steerWheels.Count];
            bool aligned = true;

            // The translation compensation is rotated by the origin-bias heading
            // before it is distributed to the wheels.
            double bodyYaw = _originBiasTh / 180d * Math.PI;
            double bodyCos = Math.Cos(bodyYaw);
            double bodySin = Math.Sin(bodyYaw);
            // Rotates the compensation by the bias heading: with a bias of 90, (100, 0) becomes
            // (0, 100).
            double effectiveX = localCompensateX * bodyCos - localCompensateY * bodySin;
            double effectiveY = localCompensateX * bodySin + localCompensateY * bodyCos;

            // Both rates become radians per second, so rate times position is a linear speed in
            // position units per second.
            double th = rotSpeed / 180d * Math.PI;
            double compTh = localCompensateTh / 180d * Math.PI;
            double cx = _originBiasX;
            double cy = _originBiasY;

            for (int i = 0; i < _steerWheels.Count; i++)
                {
                var w = _steerWheels[i];
                double x = w.Position.X;
                double y = w.Position.Y;

                // Rotation field plus compensation about the origin bias.
                double fbx = -th * y;
                double fby = th * x;
                // fd is the translation compensation plus the compensating rotation about the
                // origin-bias point; fb above is the commanded rotation about (0, 0), ω × p =
                // (-ω·y, ω·x).
                double fdx = effectiveX - compTh * (y - cy);
                double fdy = effectiveY + compTh * (x - cx);

                // Cap the compensation at a fraction of the rotation speed.
                if (RotateCompTangentFrac >= 0)
                    {
                    double frommag = Math.Sqrt(fbx * fbx + fby * fby);
                    double tangmag = Math.Sqrt(fdx * fdx + fdy * fdy);
                    // Example: fraction 0.5, a wheel 1000 mm from the origin and 30 deg/s give a
                    // rotation field of 523.6 and a limit of 261.8, so a compensation of 400 is
                    // scaled by about 0.65. With rotSpeed 0 the limit is 0 and any compensation is
                    // removed.
                    double tmax = RotateCompTangentFrac * frommag;
                    if (tangmag > tmax && tangmag > 1e-6)
                        {
                        double s = tmax / tangmag;
                        fdx *= s;
                        fdy *= s;
                        }
                    }

                double px = fbx + fdx;
                double py = fby + fdy;
                double vmag = Math.Sqrt(px * px + py * py);
                // Positions in millimetres make vmag mm/s, so dividing by 1000 gives m/s: 30 deg/s
                // at 1000 mm gives 0.52.
                speeds[i] = (float)(vmag / 1000);

                // When the velocity vanishes, the wheel is parked on the rotation tangent, as in
                // PrepareRotateWheels, instead of pointing in an undefined direction.
                double totalAngleDeg = vmag < 1e-6
                    ? Math.Atan2(x, -y) / Math.PI * 180
                    : Math.Atan2(py, px) / Math.PI * 180;

                float targetTh = CommonMath.ThDiff((float)totalAngleDeg, w.ZeroDirection);
                // Any wheel that fails aborts the command before anything is written.
                if (!TryResolveWheelAngle(i, targetTh, "SendRotateMotion", out ta[i], out directions[i], out var reason))
                    return FailMotionDecomposition("SendRotateMotion", reason, deltaTime);
                _wheelDirs[i] = directions[i];
                }

            for (int i = 0; i < _steerWheels.Count; i++) SendTh(i, ta[i]);

            // Hard gate (same semantics as SendMotion): drive must not
            // start until every wheel has finished its angle command. The
            // per-wheel gaussian derates the speed while wheels settle.
            float minAlignment = 1.0f;
            float bypassMaxDerr = 0f;
            for (int i = 0; i < _steerWheels.Count; i++)
                {
                float actual = _steerWheels[i].ReadAngle();
                float derr = Abs(ta[i] - actual);
                bypassMaxDerr = Math.Max(bypassMaxDerr, derr);
                minAlignment = Min(minAlignment,
                    CommonMath.gaussmf(derr,
                        Math.Max(SteeringAlignmentSigmaDegrees, 0.1f), 0));
                // Any wheel off by more than 2 degrees, or with invalid feedback, blocks all drive
                // output this cycle. Unlike SendMotion there is no latch, so the check repeats on
                // every call.
                if (float.IsNaN(actual) || float.IsInfinity(actual) || derr > 2)
                    aligned = false;
                }
            LastRotateAligned = aligned;
            // A worst error of 1.5 degrees passes the gate and derates speed by gaussmf(1.5,
            // sigma, 0); a 3 degree error on any wheel gives 0.
            float bypassScale = aligned ? minAlignment : 0f;

            // Passing axisDiff true with a center of (0,0) makes differential units split their
            // speed for rotation about the chassis origin.
            for (int i = 0; i < _steerWheels.Count; i++)
                AccumulateSpeed(i, speeds[i] * bypassScale * directions[i],
                    true, Vector2.Zero, deltaTime);

            // Throttled to one line every 300 ms.
            if ((DateTime.Now - _rotDbgLast).TotalMilliseconds >= 300)
                {
                _rotDbgLast = DateTime.Now;
                var rsb = new StringBuilder();
                rsb.Append($"SendRotateMotion in:{rotSpeed:F1} aligned:{aligned} maxDth:{bypassMaxDerr:F1} " +
                           $"slowFac:{minAlignment:F2} gate:{bypassScale:F2} biasTh:{_originBiasTh:F1} " +
                           $"comp(vx:{localCompensateX:F1} vy:{localCompensateY:F1} om:{localCompensateTh:F1})");
                for (int i = 0; i < _steerWheels.Count; i++)
                    {
                    var w = _steerWheels[i];
                    rsb.Append($" | w{i} tgt:{ta[i]:F1} read:{w.ReadAngle():F1} " +
                               $"dth:{Abs(CommonMath.ThDiff(ta[i], w.ReadAngle())):F1} dir:{directions[i]} " +
                               $"R:{w.Position.Length():F0} v:{(speeds[i] * bypassScale * directions[i]):F3} " +
                               $"send:{w.GetSendSpeed():F2}");
                    }
                DLog.Log(rsb.ToString(), "RotateDbg");
                }

            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
            }

        public override float CalculateTurningSpeedDecayFac( float turn )
            {
            // Linear slow-down with turn angle, capped at the threshold. With MaxTurnThreshold 90
            // and MinTurnSpeedFac 0.6, a turn of 45 gives 1 - 0.5 × 0.6 = 0.7, and any turn of 90
            // or more gives 0.4.
            return 1 - Min(turn, MaxTurnThreshold) / MaxTurnThreshold * MinTurnSpeedFac;
            }


        // ---------------------------------------
        // Private Methods
        // ---------------------------------------
        [Obsolete]
        public List<SteerWheel> GetSteerWheels()
            {
            // Returns a new list, so adding or removing entries does not change the chassis, but
            // the wheel objects themselves are shared.
            return _steerWheels.ToList();
            }

        // -------  Direct Accessors -------
        void SendTh( int i, float targetTh )
            {
            // Every angle write goes through here, so _sendAngle always matches the last command
            // that the alignment checks compare feedback against.
            _steerWheels[i].WriteAngle(targetTh);
            _sendAngle[i] = targetTh;
            }
        (int, float, float) DetermineWheelDirection( SteerWheel wheel )
            {
            // Picks a default drive sign from how much room the limit window, shifted by the zero
            // direction, leaves around 0 and around 180. Limits of -90 to 90 with zero direction 0
            // give room 90 at 0 and -90 at 180, so the result is (1, 90, -90); when neither has
            // positive room it returns 0.
            float lower = CommonMath.RoundTh(wheel.AngleLowerLimit + wheel.ZeroDirection);
            float upper = CommonMath.RoundTh(wheel.AngleUpperLimit + wheel.ZeroDirection);
            while (upper < lower)
                {
                upper += 360;
                }
            int zero = 0;
            int rev = 180;
            float zdiff = Math.Min(upper - zero, zero - lower);
            float rdiff = Math.Min(upper - rev, rev - lower);
            if (zdiff >= rdiff && zdiff > 0) return (1, zdiff, rdiff);
            else if (rdiff > zdiff && rdiff > 0) return (-1, zdiff, rdiff);
            return (0, zdiff, rdiff);   // 进入死区
            }
        /// <summary>
        /// Ramps one wheel's send speed toward v and writes it. The step is limited by AccPerSecond
        /// when the magnitude grows and by DeAccPerSecond otherwise, times the elapsed time:
        /// deltaTime, or else the time since LastMoveTime. With send 0.2, target 0.5, a limit of
        /// 0.5 per second and 0.1 s elapsed, the new send speed is 0.25.
        /// </summary>
        void AccumulateSpeed( int i, float v, bool axisDiff, System.Numerics.Vector2 rotCenter, TimeSpan? deltaTime = null )
            {
            _targetSpeeds[i] = v;
            var sign = Math.Sign(_targetSpeeds[i] - _sendSpeeds[i]);
            var acc = Math.Abs(_targetSpeeds[i]) > Math.Abs(_sendSpeeds[i]) ? AccPerSecond : DeAccPerSecond;
            // The step never overshoots, because it is the smaller of the remaining gap and the
            // allowed change.
            _sendSpeeds[i] += sign * Math.Min(Math.Abs(_targetSpeeds[i] - _sendSpeeds[i]), acc * (float)(deltaTime ?? DateTime.Now - LastMoveTime).TotalSeconds);
            if (_steerWheels[i] is DiffSteerWheel wheel)
                {
                if (axisDiff)
                    {
                    float wheelToCenter = System.Numerics.Vector2.Distance(rotCenter, wheel.Position);   // distance: wheel - rotCenter
                    float sendTh = _sendAngle[i];
                    var p1 = CommonMath.Transform2D(wheel.Position, sendTh + 90, new System.Numerics.Vector2(wheel.WheelDistance, 0));    // left wheel
                    var p3 = CommonMath.Transform2D(wheel.Position, sendTh - 90, new System.Numerics.Vector2(wheel.WheelDistance, 0));   // right wheel
                    // Each side is scaled by its distance to the center over the pivot's distance:
                    // with the pivot 2000 from the center and the outer side at 2200, the outer
                    // side runs 1.1 times the send speed.
                    wheel.WriteLeftSpeed(_sendSpeeds[i] / wheelToCenter * System.Numerics.Vector2.Distance(rotCenter, p1));  // distance: left wheel - rotCenter
                    wheel.WriteRightSpeed(_sendSpeeds[i] / wheelToCenter * System.Numerics.Vector2.Distance(rotCenter, p3));  // distance: right wheel - rotCenter
                    }
                else
                    {
                    wheel.WriteLeftSpeed(_sendSpeeds[i]);
                    wheel.WriteRightSpeed(_sendSpeeds[i]);
                    }
                }
            else
                {
                _steerWheels[i].WriteSpeed(_sendSpeeds[i]);
                }
            if (Debug) Console.WriteLine($"Ackermann wheel{i}: target:{_targetSpeeds[i]:0.00},send:{_sendSpeeds[i]:0.0}");
            }
        /// <summary>
        /// Sorts the wheels front to rear by X (the dot product with (1, 0)) and keeps those X
        /// values as wheel bases; every per-wheel list follows this order. It also replaces the
        /// control points with new ones at ±ControlPointRadius. At least one wheel is needed, since
        /// First and Last throw on an empty list.
        /// </summary>
        void CalculateAxes()
            {
            var sorted = _steerWheels
                .Select((sw) => (sw, Vector2.Dot(sw.Position, new System.Numerics.Vector2(1, 0))))
                .OrderByDescending((ax) => ax.Item2).ToList();
            _wheelBases = sorted.Select((ax) => ax.Item2).ToList();
            _steerWheels = sorted.Select((ax) => ax.sw).ToList();

            GeometricControlPoints = new List<GeometricControlPoint>()
                {
                new GeometricControlPoint(new System.Numerics.Vector2(ControlPointRadius, 0)),
                new GeometricControlPoint(new System.Numerics.Vector2(-ControlPointRadius, 0))
                };
            _frontBase = _wheelBases.First();
            _rearBase = _wheelBases.Last();
            }
        /// <summary>
        /// Runs when a path takes over the wheels. It restarts the time base so the first ramp step
        /// is near zero, re-arms the SendMotion alignment gate and sets every wheel back to forward
        /// drive.
        /// </summary>
        void ResetMotionState()
            {
            LastMoveTime = DateTime.Now;
            GoingWheelAligned = false;
            _wheelDirs = Enumerable.Repeat(1, _steerWheels.Count).ToList();
            }

        // -------  Tests -------
        public void AddTestFunction()
            {

            }

        /// <summary>
        /// Velocity of a point at pos (mm) for body speeds vx, vy (m/s) and vth (deg/s): v + ω × p
        /// with p in metres. For example, vth 90 at (1000, 0) adds (0, 1.571).
        /// </summary>
        System.Numerics.Vector2 VectorVelocity( System.Numerics.Vector2 pos, float vx, float vy, float vth, int i )
            {
            float vthLinearX = -vth / 180 * (float)Math.PI * pos.Y / 1000;
            float vthLinearY = vth / 180 * (float)Math.PI * pos.X / 1000;
            return new System.Numerics.Vector2(vx + vthLinearX, vy + vthLinearY);
            }
        (float, float) AngleAndSpeed( System.Numerics.Vector2 pos, float vx, float vy, float vth, int i )
            {
            // Converts that velocity into a chassis-frame heading in degrees and a non-negative
            // speed; TryResolveWheelAngle chooses the drive sign later.
            var p = VectorVelocity(pos, vx, vy, vth, i);
            return ((float)(Math.Atan2(p.Y, p.X) / Math.PI * 180), p.Length());
            }

        /// <summary>
        /// Direct streaming interface for separately supplied XY/Th speed
        /// commands. On its first activation after another drive owns the wheels,
        /// drive output is held until every active wheel has aligned with its
        /// computed XYTh target angle; the speed is then scaled by a Gaussian
        /// of the largest remaining angle error. A zero command stops the stream.
        /// </summary>
        public bool SendXYThSpeed( float vx, float vy, float vth, TimeSpan? deltaTime = null )
            {
            if (!Valid) return FailMotionDecomposition("SendXYThSpeed", "invalid chassis", deltaTime);

            // A zero command is a ramped stop that also gives up XYTh ownership, so the next
            // nonzero command starts with a reset and a new wait for alignment.
            if (Abs(vx) < 1e-6f && Abs(vy) < 1e-6f && Abs(vth) < 1e-6f)
                {
                RampStop(deltaTime);
                XYThActive = false;
                _xyThWheelsAligned = false;
                GoingActive = false;
                RotatingActive = false;
                LastMotionDecomposeFailureReason = "";
                return true;
                }

            if (!XYThActive)
                {
                // Entering the streaming mode from another mode.
                ResetMotionState();
                _xyThWheelsAligned = false;
                }
            XYThActive = true;
            GoingActive = false;
            RotatingActive = false;

            var speeds = new float[_steerWheels.Count];
            bool aligned = true;
            float maxAlignmentError = 0;
            float alignmentScale = 1;
            // Diagnostics run only when Debug is on and 250 ms have passed; the timestamp is
            // updated after the loop, so all wheels of one call log together.
            bool logDiagnostics = Debug &&
                (DateTime.Now - _xyThDiagnosticsLastTime).TotalMilliseconds >= 250;

            for (int i = 0; i < _steerWheels.Count; i++)
                {
                var wheel = _steerWheels[i];
                var (th, v) = AngleAndSpeed(wheel.Position, vx, vy, vth, i);
                float deadband = Max(WheelDirectionDeadbandMetersPerSecond, 0);
                if (v < deadband)
                    {
                    // A near-zero XYTh vector is interpreted as a command to
                    // keep the current wheel angle, not as a new request to
                    // snap to an arbitrary direction and a signed speed.
                    speeds[i] = 0;
                    if (logDiagnostics)
                        Zalsazo.ToastText(
                            $"hold-angle speed:{v:F4} deadband:{deadband:F4}",
                            $"{nameof(SendXYThSpeed)}-{i}");
                    // continue leaves this wheel out of the alignment check and the Gaussian
                    // scale, so a stationary wheel never blocks the others.
                    continue;
                    }

                // The alignment error uses the wheel's present physical
                // angle, not the last target already written.
                float currentAngle = wheel.ReadAngle();
                if (float.IsNaN(currentAngle) || float.IsInfinity(currentAngle))
                    return FailMotionDecomposition("SendXYThSpeed",
                        $"wheel {i} angle feedback is invalid: {currentAngle}", deltaTime);
                // The chassis-frame heading is made relative to the wheel's zero direction before
                // resolving, and a wheel with no legal angle fails the whole command.
                if (!TryResolveWheelAngle(i, CommonMath.ThDiff(th, wheel.ZeroDirection),
                    "SendXYThSpeed", out var targetAngle, out var direction, out var reason))
                    return FailMotionDecomposition("SendXYThSpeed", reason, deltaTime);
                // A reversed wheel drives at negative speed.
                v *= direction;
                _wheelDirs[i] = direction;
                speeds[i] = v;
                SendTh(i, targetAngle);
                float angleError = Abs(_sendAngle[i] - currentAngle);
                maxAlignmentError = Max(maxAlignmentError, angleError);
                alignmentScale = Min(alignmentScale, CommonMath.gaussmf(
                    angleError, Max(SteeringAlignmentSigmaDegrees, 0.1f), 0));
                // More than 2 degrees on any moving wheel keeps the latch closed for this call.
                if (angleError > 2) aligned = false;
                if (logDiagnostics)
                    Zalsazo.ToastText(
                        $"ready:{_xyThWheelsAligned} " +
                        $"err:{angleError:F1} scale:{alignmentScale:F2} " +
                        $"s:{v:F3} th:{_sendAngle[i]:F1} actualTh:{currentAngle:F1}",
                        $"{nameof(SendXYThSpeed)}-{i}");
                }

            // Once set, the latch stays set for the rest of the stream; later errors only derate
            // speed through alignmentScale.
            if (!_xyThWheelsAligned)
                {
                // Drive output is released once every wheel is within tolerance.
                if (aligned) _xyThWheelsAligned = true;
                }
            // With the latch set and a worst error of 0, speed goes out in full; before the latch
            // is set, every target is 0 and the ramp slows the wheels down.
            float alignmentProgress = _xyThWheelsAligned ? alignmentScale : 0;
            for (int i = 0; i < _steerWheels.Count; i++)
                AccumulateSpeed(i, alignmentProgress * speeds[i], false,
                    new System.Numerics.Vector2(0, 0), deltaTime);  // false: there is no axisDiff when SendXYThSpeed
            if (logDiagnostics)
                {
                _xyThDiagnosticsLastTime = DateTime.Now;
                Zalsazo.ToastText(
                    $"ready:{_xyThWheelsAligned} " +
                    $"maxErr:{maxAlignmentError:F1} scale:{alignmentProgress:F2} " +
                    $"cmd:({vx:F3},{vy:F3},{vth:F1})",
                    $"{nameof(SendXYThSpeed)}-alignment");
                }

            LastMoveTime = DateTime.Now;
            LastMotionDecomposeFailureReason = "";
            return true;
            }

        /// <summary>
        /// Estimates body velocity from the wheel vectors: each pair of wheels gives a rigid-body
        /// solution from CenterVelocityFromPoints, and the results are averaged (4 wheels give 6
        /// pairs). isActual uses measured angle and speed; otherwise the sent angle and the
        /// commanded speed before the gate are used. At least two wheels are needed because Average
        /// throws on an empty list. Vw is returned in degrees per second.
        /// </summary>
        public override CarSpeed GetCarSpeed( bool isActual = false )
            {
            List<float> vx = new List<float>();
            List<float> vy = new List<float>();
            List<float> vth = new List<float>();
            for (int i = 0; i < _steerWheels.Count; i++)
                {
                var c0 = _steerWheels[i];
                // Positions are converted to metres, so velocity differences over distances come
                // out in rad/s.
                var p0 = c0.Position / 1000;
                var angle0 = isActual ? c0.ReadAngle() / 180 * (float)Math.PI : _sendAngle[i] / 180 * (float)Math.PI;
                var speed0 = isActual ? c0.ReadSpeed() : _debugSpeeds[i];
                var vec0 = new System.Numerics.Vector2(speed0 * (float)Math.Cos(angle0), speed0 * (float)Math.Sin(angle0));
                for (int j = i + 1; j < _steerWheels.Count; j++)
                    {
                    var c1 = _steerWheels[j];

                    var p1 = c1.Position / 1000;
                    var angle1 = isActual ? c1.ReadAngle() / 180 * (float)Math.PI : _sendAngle[j] / 180 * (float)Math.PI;
                    var speed1 = isActual ? c1.ReadSpeed() : _debugSpeeds[j];
                    var vec1 = new System.Numerics.Vector2(speed1 * (float)Math.Cos(angle1), speed1 * (float)Math.Sin(angle1));

                    var (x, y, theta) = CenterVelocityFromPoints(p0, vec0, p1, vec1);
                    vx.Add(x);
                    vy.Add(y);
                    vth.Add(theta);
                    }
                }
            return new CarSpeed() { Vx = vx.Average(), Vy = vy.Average(), Vw = (float)(vth.Average() / Math.PI * 180) };
            }
        // Input: a (position), va (velocity), b (position), vb (velocity)
        // output: vx, vy, vth
        // way: select two points and compute
        static (float, float, float) CenterVelocityFromPoints( System.Numerics.Vector2 a, System.Numerics.Vector2 va, System.Numerics.Vector2 b, System.Numerics.Vector2 vb )
            {
            float th = 0;
            float x;
            float y;
            float norm;
            float split = (float)1E-07;
            if (Abs(a.Y - b.Y) > split)
                {
                // From v_p = v + ω × p, the X components of the two points differ by ω·(b.Y -
                // a.Y), so ω = (va.X - vb.X)/(b.Y - a.Y); this is defined only when the Y values
                // differ.
                th = (va.X - vb.X) / (b.Y - a.Y);
                }
            if (Abs(a.X - b.X) > split)
                {
                // The Y components give the same ω from the X spacing, used as a fallback.
                norm = (va.Y - vb.Y) / (a.X - b.X);
                }
            else norm = th;
            th = th == 0 ? norm : th;       // 如果th = 0，说明垂直于x轴，有va.Y=v0.Y，同理HV有va.X=v0.X                
            // Removes the rotation part at a to get the velocity of the origin. With a = (1, 0),
            // va = (0, 1), b = (-1, 0) and vb = (0, -1), th falls back to norm = 1 and the result
            // is (0, 0, 1): pure rotation at 1 rad/s.
            x = va.X + th * a.Y;
            y = va.Y - th * a.X;
            return (x, y, th);
            }

        // Helper function: moves the control point angle towards its target, limited by GcpThetaPerSecond
        void SmoothGcpTheta( ref float current, float target, int id )
            {
            // Moves current toward target by at most GcpThetaPerSecond times the time since
            // LastMoveTime, never past the target. From 0 toward 30 at 60 per second, 0.1 s gives
            // 6.
            current = current + Math.Sign(target - current) * Math.Min(Math.Abs(target - current), GcpThetaPerSecond * (float)(DateTime.Now - LastMoveTime).TotalSeconds);
            }
        // Mean heading of the two control-point directions; falls back to
        // left when the two directions cancel each other out.
        internal static float ComputeMotionHeading( float left, float right )
            {
            // Averages the headings as unit vectors so wrap-around is handled: 170 and -170 give
            // 180, not 0. Opposite headings sum to zero and fall back to left.
            double l = left / 180f * Math.PI;
            double r = right / 180f * Math.PI;
            double cosSum = Math.Cos(l) + Math.Cos(r);
            double sinSum = Math.Sin(l) + Math.Sin(r);
            if (Math.Abs(cosSum) < 1e-6 && Math.Abs(sinSum) < 1e-6) return CommonMath.RoundTh(left);
            return (float)CommonMath.RoundTh(Math.Atan2(sinSum, cosSum) / Math.PI * 180);
            }

        //Calculate the incrementation of each wheel, according to the incrementation of heading angle(represented as back)
        internal static float WheelBaseFraction( float left, float current, float right )
            {
            // Clamped linear position of current between left (0) and right (1). SendMotion passes
            // rear base, wheel X and front base, so the rearmost wheel gets rTh and the frontmost
            // gets rTh + d; when left equals right, the first test returns 0 before any division.
            if (current <= left) return 0;
            if (current >= right) return 1;
            return (current - left) / (right - left);
            }
        void DrawHeadingLine( Color color, System.Numerics.Vector2 point, float th, int width )
            {
            var p = CommonMath.Transform2D(point, th, new System.Numerics.Vector2(200, 0));
            SendMotionVisualizer?.DrawLine(color, point, p, false, false, width);
            }
        }
    }
