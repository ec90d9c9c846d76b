/*
 * Defines the shared contract and tuning state for a robot chassis. Subclasses supply
 * initialization, wheel computation for driving and for rotating on the spot, and a stop routine.
 * The base class holds the ramp and turn-decay parameters, the geometric control point list and
 * the reported state. Callers drive through ComputeWheelsGeometrically, which logs its caller and
 * then hands off to the subclass, and stop through DriveStop, which runs the subclass stop before
 * an optional custom hook. In DifferentialChassis, Initialize fills GeometricControlPoints and
 * sets Valid, and its motion and stop code depend on both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using FundamentalLib;

namespace CommonUsage.Chassis
{
    public abstract class AbstractChassis
    {
        public class CarSpeed
        {
            public float Vx, Vy, Vw;
        }

        public enum ChassisState
        {
            Standby,
            Running,
            // On some condition might take place,
            // like waiting for a response from lower layer.
            // For STM to safely build upper layer on.
            AbnormalFeedback,
            ExceedMotionAbility
            // If the robot is settled on a curb and couldn't 
            // move further even turn.
        }

        public bool Debug = false;
        /// <summary>
        /// Largest change per second in a wheel's sent speed while that speed's magnitude is
        /// growing; DeAccPerSecond is the limit while it shrinks (see
        /// DifferentialChassis.AccumulateSpeed).
        /// </summary>
        public float AccPerSecond = 0.2f;
        public float DeAccPerSecond = 0.2f;
        public float MaxSpeed = 1.0f;
        /// <summary>
        /// Used with MaxTurnThreshold by CalculateTurningSpeedDecayFac: a turn at or above the
        /// threshold scales speed by 1 minus this factor.
        /// </summary>
        public float MinTurnSpeedFac = 0.5f;
        public float MaxTurnThreshold = 90f;
        public float GcpThetaPerSecond = 10f;
        /// <summary>
        /// Time base for speed ramping; DifferentialChassis resets it when motion starts and stamps
        /// it after each send.
        /// </summary>
        public DateTime LastMoveTime = DateTime.MinValue;
        /// <summary>
        /// Set to true by Initialize in DifferentialChassis, whose stop does nothing while it is
        /// false.
        /// </summary>
        protected bool Valid = false;
        protected List<GeometricControlPoint> GeometricControlPoints = new List<GeometricControlPoint>();
        protected bool RotatingActive = false, GoingActive = false, GoingWheelAligned = false;
        protected float _originBiasY = 0, _originBiasX = 0, _originBiasTh = 0;
        public Action CustomDriveStop = null;
        protected ChassisState State;
        protected string StateDescription;
        private float _lastDirectionAngle = 0;

        protected AbstractChassis()
        {
            Valid = false;
        }

        [Obsolete]
        public float DirectionAngle
        {
            get => _originBiasTh;
            // AfterDirectionChanged runs only when the new value differs from the previous
            // assignment, so repeated equal writes trigger no callback.
            set
            {
                _originBiasTh = value;
                if (_originBiasTh != _lastDirectionAngle)
                    AfterDirectionChanged();
                _lastDirectionAngle = _originBiasTh;
            }
        }

        public Vector3 GetOriginBias()
        {
            return new Vector3(_originBiasX, _originBiasY, _originBiasTh);
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller's change to a point's Theta is seen by
        /// the next wheel computation.
        /// </summary>
        public List<GeometricControlPoint> GetGeometricControlPoints()
        {
            return GeometricControlPoints;
        }

        public abstract void Initialize();
        public abstract void Visualize();

        public abstract void AfterDirectionChanged();

        public abstract CarSpeed GetCarSpeed(bool isActual = false);
        public void ComputeWheelsGeometrically(float speed)
        {
            // StackTrace(true) requests file and line data, and frame 1 is the immediate caller;
            // the file name can be null when no symbols are available, and the log still runs.
            var stackTrace = new StackTrace(true);
            var callerFrame = stackTrace.GetFrame(1);
            if (callerFrame != null)
            {
                var callerFileName = callerFrame.GetFileName();
                var callerLineNumber = callerFrame.GetFileLineNumber();
                DLog.Log($"s:{speed:00.000} from {callerFileName} ln.{callerLineNumber}", "WheelComputeCaller");
            }
            
            DefineGeometricWheelComputation(speed);
        }

        protected abstract void DefineGeometricWheelComputation(float speed);
        public abstract void PredefinedDriveStop();
        /// <summary>
        /// The subclass stop always runs before the optional custom hook.
        /// </summary>
        public void DriveStop()
        {
            PredefinedDriveStop();
            CustomDriveStop?.Invoke();
        }

        /// <summary>
        /// Compute wheel when chassis is rotating on one point.
        /// </summary>
        /// <param name="rotSpeed">Rotating speed, standard is degree per second.</param>
        /// <returns></returns>
        public abstract bool ComputeRotateWheels(float rotSpeed);

        public abstract float CalculateTurningSpeedDecayFac(float turn);
        public (ChassisState stat,string desc) GetChassisState()
        {
            return (State,StateDescription);
        }
    }
}
