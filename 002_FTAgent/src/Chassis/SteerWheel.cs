/*
 * A Wheel that also steers. Speed goes through the base class and the angle through its own writer
 * and reader delegates. WriteAngle keeps the last commanded angle so callers can compare it with
 * the measured ReadAngle. Angles are in the wheel's frame; GetAngleRelativeToChassis adds
 * ZeroDirection to give the measured angle as a chassis heading.
 */
using System;
using System.Numerics;

namespace CommonUsage.Chassis
{
    public class SteerWheel : Wheel
    {
        /// <summary>
        /// Fixed at construction, while the inherited Position has a public setter and can later
        /// move away from the mounting point.
        /// </summary>
        public Vector2 PhysicalPosition { get; }    // mm, where the module is mounted
        public float ZeroDirection { get; set; }    // deg, chassis heading of the wheel's 0°
        public float AngleLowerLimit, AngleUpperLimit;  // deg, wheel frame
        public float AngleLimitMarginDeg;

        private readonly Action<float> _angleWriter;
        private readonly Func<float> _angleReader;
        private float _sendAngle;

        public SteerWheel(Vector2 position,
            float angleLowerLimit, float angleUpperLimit,
            Action<float> speedWriter, Func<float> speedReader,
            Action<float> angleWriter, Func<float> angleReader,
            float angleLimitMarginDeg = 15f) : base(position, speedWriter, speedReader)
        {
            PhysicalPosition = position;
            AngleLowerLimit = angleLowerLimit;
            AngleUpperLimit = angleUpperLimit;
            _angleWriter = angleWriter;
            _angleReader = angleReader;
            AngleLimitMarginDeg = angleLimitMarginDeg;
        }

        public float ReadAngle() => _angleReader();

        /// <summary>
        /// The value is stored before it is passed on, so GetSendAngle returns the last command,
        /// not the measured angle.
        /// </summary>
        public void WriteAngle(float angle) => _angleWriter(_sendAngle = angle);

        public float GetSendAngle() => _sendAngle;

        /// <summary>
        /// e.g. ZeroDirection 90 and a measured 30 give 120 in the chassis frame.
        /// </summary>
        public float GetAngleRelativeToChassis() => ZeroDirection + ReadAngle();
    }
}
