/*
 * Wraps one driven wheel behind caller-supplied speed writer and reader delegates. It keeps the
 * last written speed so GetSendSpeed returns the command, separately from the measured ReadSpeed.
 */
using System;
using System.Numerics;

namespace CommonUsage.Chassis
{
    public class Wheel
    {
        public Vector2 Position { get; set; }       // mm, chassis frame, x forward

        private readonly Action<float> _speedWriter;
        private readonly Func<float> _speedReader;
        /// <summary>
        /// 0 until the first WriteSpeed.
        /// </summary>
        private float _sendSpeed;

        public Wheel(Vector2 position, Action<float> speedWriter, Func<float> speedReader)
        {
            Position = position;
            _speedWriter = speedWriter;
            _speedReader = speedReader;
        }

        public float ReadSpeed() => _speedReader();     // m/s, signed

        public void WriteSpeed(float speed) => _speedWriter(_sendSpeed = speed);

        public float GetSendSpeed() => _sendSpeed;
    }
}
