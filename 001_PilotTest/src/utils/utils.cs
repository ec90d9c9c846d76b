/*
 * Statistical helpers for (range, theta, yaw) samples with yaw in degrees. They remove samples
 * that lie too far from the mean. Range and theta use ordinary mean and deviation, while yaw uses
 * a circular mean and angular distances so that angles on either side of the wrap-around stay
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MultiWheelC
{
    public class utils
    {
        /// <summary>
        /// A point survives only if all three components lie within threshold standard deviations
        /// of their means. An empty list makes Average throw an InvalidOperationException.
        /// </summary>
        public static List<(float range, float theta, float yaw)> RemoveOutliers(List<(float range, float theta, float yaw)> data, float threshold = 2)
        {
            var means = CalculateMean(data);
            var stdDevs = CalculateStandardDeviation(data, means);

            return data.Where(point =>
                Math.Abs(point.range - means.range) <= threshold * stdDevs.range &&
                Math.Abs(point.theta - means.theta) <= threshold * stdDevs.theta &&
                AngularDistance(point.yaw, means.yaw) <= threshold * stdDevs.yaw
            ).ToList();
        }


        public static (float range, float theta, float yaw) CalculateMean(List<(float range, float theta, float yaw)> data)
        {
            var rangeMean = data.Average(point => point.range);
            var thetaMean = data.Average(point => point.theta);
            
            
            // Calculate the mean yaw using sine and cosine to handle circular data
            var sinSum = data.Sum(point => (float)Math.Sin(DegreeToRadian(point.yaw)));
            var cosSum = data.Sum(point => (float)Math.Cos(DegreeToRadian(point.yaw)));

            // For yaws of 350 and 10, the sines cancel and the cosines sum to about 1.97, so atan2
            // gives 0. A plain average would give 180.
            var yawMean = RadianToDegree((float)Math.Atan2(sinSum, cosSum));

            return (rangeMean, thetaMean, yawMean);
        }


        public static (float range, float theta, float yaw) CalculateStandardDeviation(List<(float range, float theta, float yaw)> data, (float range,float theta, float yaw) means)
        {
            // These are population deviations, dividing by N. If every value is identical the
            // deviation is 0, and only exact matches pass the filter.
            var rangeStdDev = Math.Sqrt(data.Average(point => (point.range - means.range) * (point.range - means.range)));
            var thetaStdDev = Math.Sqrt(data.Average(point => (point.theta - means.theta) * (point.theta - means.theta)));
            var yawStdDev = Math.Sqrt(data.Average(point => AngularDistance(point.yaw, means.yaw) * AngularDistance(point.yaw, means.yaw)));

            return ((float)rangeStdDev, (float)thetaStdDev, (float)yawStdDev);
        }

        public static float DegreeToRadian(float degree)
        {
            return (float)(degree * Math.PI / 180.0);
        }

        public static float RadianToDegree(float radian)
        {
            return (float)(radian * 180.0 / Math.PI);
        }

        public static float AngularDistance(float angle1,float angle2)
        {
            return CommonUsage.Mathematics.CommonMath.ThDiff(angle1, angle2);
        }
    }
}
