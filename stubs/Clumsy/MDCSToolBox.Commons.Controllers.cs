// Stand-in for the maker's MDCSToolBox.Commons.Controllers (closed, not available): a PID controller and its parameters.
using System;

namespace MDCSToolBox.Commons.Controllers
{
    public class PIDParams
    {
        public float Kp, Ki, Kd, MaxI, DeadZone;
        public float OutputUpperThreshold = -1, SpeedAccPerSec = -1;  // -1: no limit
    }

    /// <summary>PID on target - feedback(); output limited to ±OutputUpperThreshold and rate-limited by SpeedAccPerSec
    /// (-1: no limit); zero inside DeadZone, where it counts as arrived.</summary>
    public class PIDController
    {
        readonly Func<float> _feedback;
        float _kp, _ki, _kd, _maxI, _deadZone, _upper;
        public float SpeedAccPerSec;
        float _integral, _lastError, _lastOutput, _error = float.MaxValue;
        DateTime _lastTime = DateTime.MinValue;

        public PIDController(Func<float> feedback, float kp, float ki, float kd, float maxI, float deadZone, float outputUpperThreshold, float speedAccPerSec = -1)
        {
            _feedback = feedback;
            ChangeParameters(kp, ki, kd, maxI, deadZone, outputUpperThreshold, speedAccPerSec);
        }

        public void ChangeParameters(float kp, float ki, float kd, float maxI, float deadZone, float outputUpperThreshold, float speedAccPerSec)
        {
            _kp = kp; _ki = ki; _kd = kd; _maxI = maxI; _deadZone = deadZone; _upper = outputUpperThreshold; SpeedAccPerSec = speedAccPerSec;
        }

        public float GetResponse(float target, bool angleMode = false, bool oneWay = false)
        {
            var now = DateTime.Now;
            float dt = _lastTime == DateTime.MinValue ? 0 : (float)(now - _lastTime).TotalSeconds;
            _lastTime = now;
            float error = target - _feedback();
            if (angleMode) error = (float)(error - Math.Round(error / 360.0) * 360.0);
            float output = 0;
            if (Math.Abs(error) <= _deadZone) _integral = 0;
            else
            {
                _integral += error * dt;
                if (_maxI > 0) _integral = Math.Clamp(_integral, -_maxI, _maxI);
                float derivative = dt > 0 && _error != float.MaxValue ? (error - _lastError) / dt : 0;
                output = _kp * error + _ki * _integral + _kd * derivative;
                if (oneWay && Math.Sign(output) != Math.Sign(error)) output = 0;
            }
            _error = error;
            _lastError = error;
            if (Math.Abs(error) <= _deadZone) return _lastOutput = 0;
            if (_upper > 0) output = Math.Clamp(output, -_upper, _upper);
            if (SpeedAccPerSec > 0)  // from the last output, the first one too (dt 0)
                output = _lastOutput + Math.Clamp(output - _lastOutput, -SpeedAccPerSec * dt, SpeedAccPerSec * dt);
            return _lastOutput = output;
        }

        public bool IsArrived(float tolerance = 0) => Math.Abs(_error) <= Math.Max(_deadZone, tolerance);
    }
}
