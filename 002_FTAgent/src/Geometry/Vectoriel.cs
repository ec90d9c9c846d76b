/*
 * Wraps a 2D vector together with its unit direction, length and angle in degrees, all computed
 * once at construction and read through properties. It converts implicitly to Vector2 and
 * explicitly from it.
 */
using System;
using System.Numerics;
using FundamentalLib;

namespace CommonUsage.Geometries
{
    public class Vectoriel
    {
        private Vector2 _vec2;
        private Vector2 _dir2;
        private float _len;
        private float _angle;
        public Vectoriel()
        {
            _vec2 = Vector2.Zero;
            _dir2 = Vector2.Zero;
            _len = _vec2.Length();
            _angle = (float)(Math.Atan2(_vec2.Y,_vec2.X)/Math.PI*180);
        }
        public Vectoriel(Vector2 vec)
        {
            _vec2 = vec;
            // A zero vector keeps a zero direction instead of being normalized, and Math.Atan2(0,
            // 0) gives an angle of 0.
            _dir2 = _vec2 == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(_vec2);
            _len = _vec2.Length();
            _angle = (float)(Math.Atan2(_vec2.Y, _vec2.X) / Math.PI * 180);
        }
        public static Vectoriel FromXY(float x, float y)
        {
            return new Vectoriel(new Vector2(x, y));
        }
        public static Vectoriel FromAngleLen(float angle, float len)
        {
           
            // The angle is in degrees; 90 and length 2 give roughly (0, 2).
            double radians = angle / 180f * Math.PI;
            return new Vectoriel(new Vector2((float)Math.Cos(radians), (float)Math.Sin(radians)) * len);
        }
        public static implicit operator Vector2(Vectoriel vec)
        {
            return vec._vec2;
        }
        public static explicit operator Vectoriel(Vector2 vec)
        {
            return Vectoriel.FromXY(vec.X,vec.Y);
        }
        public Vector2 Direction => _dir2;
        public float Length => _len;
        public float Angle => _angle;
    }
}
