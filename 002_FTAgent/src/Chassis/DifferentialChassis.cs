/*
 * Drives a two-wheel differential chassis. A linear speed and an angular speed in degrees per
 * second are split into left and right wheel targets, which are ramped under acceleration limits
 * before being written to the wheels. Geometric driving takes its angular speed from the single
 * control point's Theta, and rotation in place uses zero linear speed. SetLeftRightWheels must be
 * called before Initialize or any motion, and Initialize must run before
 * DefineGeometricWheelComputation can index the control point list.
 */
using System;
using System.Linq;
using System.Numerics;
using CommonUsage.Mathematics;
using FundamentalLib;

namespace CommonUsage.Chassis
{
    public class DifferentialChassis : AbstractChassis
    {
        private Wheel _leftWheel;
        private Wheel _rightWheel;

        private int _direction = 1;
        private float _halfWheelTrack;

        /// <summary>
        /// Last speeds actually written after ramping; _speedL and _speedR hold the unramped
        /// targets that GetCarSpeed(false) reports.
        /// </summary>
        private float _sendSpeedL, _sendSpeedR;
        private float _speedL;
        private float _speedR;

        public void SetLeftRightWheels(Wheel wheelL, Wheel wheelR)
        {
            _leftWheel = wheelL;
            _rightWheel = wheelR;
            // The half track is taken from the left wheel's lateral offset alone.
            _halfWheelTrack = Math.Abs(_leftWheel.Position.Y);
        }

        public override void Visualize()
        {
        }

        public override CarSpeed GetCarSpeed(bool isActual = false)
        {
            if (!isActual)
            {
                // Inverse of SendSpeed: targets 0.1 and 0.3 with wheels at Y = ±250 give 0.2/500
                // rad, which converted to degrees and scaled by 1000 is about 22.9 deg/s.
                return new CarSpeed()
                {
                    Vx = (_speedL + _speedR) / 2,
                    Vw = (_speedR - _speedL) / Math.Abs(_leftWheel.Position.Y - _rightWheel.Position.Y) /
                         (float)Math.PI * 180 /*turn to degree*/ * 1000f,
                    Vy = 0
                };
            }
            else
            {
                return new CarSpeed()
                {
                    Vx = GetLinearSpeed(),
                    Vw = (_rightWheel.ReadSpeed() - _leftWheel.ReadSpeed()) /
                         Math.Abs(_leftWheel.Position.Y - _rightWheel.Position.Y) /
                         (float)Math.PI * 180 /*turn to degree*/ * 1000f,
                    Vy = 0
                };
            }
        }

        public (Wheel left, Wheel right) GetWheels()
        {
            return (_leftWheel, _rightWheel);
        }

        public float GetLinearSpeed()
        {
            return (_leftWheel.ReadSpeed() + _rightWheel.ReadSpeed()) / 2f;
        }

        public override void Initialize()
        {
            GeometricControlPoints.Add(new GeometricControlPoint(new Vector2(0, 0)));
            Valid = true;
        }

        public override void AfterDirectionChanged()
        {
        }

        public override void PredefinedDriveStop()
        {
            if (!Valid)
                return;
            // The stop is immediate: targets and sent speeds are zeroed together, bypassing the
            // ramp.
            _sendSpeedR = _sendSpeedL = _speedR = _speedL = 0;
            _leftWheel.WriteSpeed(_sendSpeedL);
            _rightWheel.WriteSpeed(_sendSpeedR);
            GoingActive = false;
            RotatingActive = false;
        }

        protected override void DefineGeometricWheelComputation(float speed)
        {
            var curr = DateTime.Now;
            // On the first call after not driving, LastMoveTime is reset so the elapsed time given
            // to the ramp is zero, and the sent speeds stay unchanged on that call.
            if(!GoingActive)
                LastMoveTime = curr;
            SendSpeed(speed, GeometricControlPoints[0].Theta, curr-LastMoveTime);
            GoingActive = true;
            RotatingActive = false;
        }

        public override bool ComputeRotateWheels(float rotSpeed)
        {
            // Same reset as for driving, but no deltaTime is passed, so AccumulateSpeed measures
            // the time since LastMoveTime itself.
            if(!RotatingActive)
                LastMoveTime = DateTime.Now;
            SendSpeed(0, rotSpeed);
            GoingActive = false;
            RotatingActive = true;
            return true;
        }

        public override float CalculateTurningSpeedDecayFac(float turn)
        {
            // Turn is clamped only from above: with threshold 90 and factor 0.5, a turn of 45
            // gives 0.75, 90 or more gives 0.5, and -45 gives 1.25.
            return 1.0f - Math.Min(turn, MaxTurnThreshold)/MaxTurnThreshold*MinTurnSpeedFac;
        }

        public void SendSpeed(float linearSpeed, float angularSpeed, TimeSpan? deltaTime = null)
        {
            // Wheel offset speed from angular speed: 30 deg/s with half track 300 gives 0.5236 ×
            // 300 / 1000 ≈ 0.157, so linear 0.5 yields left 0.343 and right 0.657.
            float diffV = (float)(angularSpeed / 180f * Math.PI * _halfWheelTrack / 1000d);
            var leftV = linearSpeed - diffV;
            var rightV = linearSpeed + diffV;
            _speedL = leftV;
            _speedR = rightV;
            AccumulateSpeed(leftV, rightV,deltaTime);
            // Stamped after the ramp, so the next call without deltaTime measures time from this
            // send.
            LastMoveTime = DateTime.Now;
        }

        private void AccumulateSpeed(float vl,float vr, TimeSpan? deltaTime = null)
        {
           
            var elapsedSeconds = deltaTime?.TotalSeconds ?? (DateTime.Now - LastMoveTime).TotalSeconds;
            var velDiffL = vl - _sendSpeedL;
            var velDiffR = vr - _sendSpeedR;
            // The acceleration limit applies while a wheel's speed magnitude rises; otherwise the
            // deceleration limit applies.
            float accL = Math.Abs(vl) > Math.Abs(_sendSpeedL) ? AccPerSecond : DeAccPerSecond;
            float accR = Math.Abs(vr) > Math.Abs(_sendSpeedR) ? AccPerSecond : DeAccPerSecond;
            var allowedMaxVelL = accL * (float)elapsedSeconds;
            var allowedMaxVelR = accR * (float)elapsedSeconds;
            float lf = Math.Abs(velDiffL) > allowedMaxVelL ? allowedMaxVelL / Math.Abs(velDiffL) : 1;
            float rf = Math.Abs(velDiffR) > allowedMaxVelR ? allowedMaxVelR / Math.Abs(velDiffR) : 1;
            // Both wheels share the smaller factor, so both changes shrink by the same proportion.
            // From rest toward 0.343/0.657 over 0.1 s at 0.2 per second, the allowed 0.02 gives
            // factors 0.058 and 0.030, so 0.030 is used and the sent speeds become about 0.010 and
            // 0.020.
            var factor = Math.Min(lf,rf);
            _sendSpeedL += velDiffL * factor;
            _sendSpeedR += velDiffR * factor;
            _leftWheel.WriteSpeed(_sendSpeedL );
            _rightWheel.WriteSpeed(_sendSpeedR );
        }
    }
}
