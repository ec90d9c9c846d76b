/*
 * Extends SteerWheel with separate left and right speed writers for a wheel pair spaced
 * WheelDistance apart. It remembers the last value sent to each side, so that value can be read
 * back without calling a reader.
 */
using System;
using System.Numerics;

namespace CommonUsage.Chassis
{
    public class DiffSteerWheel : SteerWheel
    {
        public float WheelDistance;
        
        private readonly Action<float> _leftSpeedWriter, _rightSpeedWriter;
        private float _leftSendSpeed, _rightSendSpeed;
        
        public DiffSteerWheel(
            float wheelDistance, 
            Vector2 position, 
            float angleLowerLimit, float angleUpperLimit,
            Action<float> speedWriter, Func<float> speedReader, 
            Action<float> angleWriter, Func<float> angleReader,
            Action<float> leftSpeedWriter, Action<float> rightSpeedWriter,
            float angleLimitMarginDeg = 15f) : base(position, 
            angleLowerLimit, angleUpperLimit,
            speedWriter, speedReader, angleWriter, angleReader,
            angleLimitMarginDeg)
        {
            _leftSpeedWriter = leftSpeedWriter;
            _rightSpeedWriter = rightSpeedWriter;
            WheelDistance = wheelDistance;
        }

        public float GetLeftSendSpeed() => _leftSendSpeed;
        public float GetRightSendSpeed() => _rightSendSpeed;

        /// <summary>
        /// The field is assigned before the writer is called, so GetLeftSendSpeed reflects the
        /// request even if the writer throws; WriteRightSpeed works the same way.
        /// </summary>
        public void WriteLeftSpeed(float speed) => _leftSpeedWriter(_leftSendSpeed = speed);

        public void WriteRightSpeed(float speed) => _rightSpeedWriter(_rightSendSpeed = speed);
     }
}
