// Stand-in for the maker's MDCSToolBox.Clumsy.MotionControllers (closed, not available): the geometric track
// follower that drives a MultiWheelChassis along queued tracks on the Detour pose. A compact follower: look-ahead
// steering on the track's polyline, heading to the track tangent + CarDirectionBias, slow-down and finish profile.
// In fleet mode (MultiVehicleSync) the fleet centre is dead-reckoned from the motion sent (the master publishes it back
// as the ideal centre, up to a loop period late) and the turn goes out as front/rear headings of the control points.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using MDCSToolBox.Clumsy.Tracks;

namespace MDCSToolBox.Clumsy.MotionControllers
{
    public abstract class AbstractGeometricController
    {
    }

    public class MultiWheelGeometricController : AbstractGeometricController
    {
        public AbstractChassis Chassis;
        public float BaseSpeed = 0.3f, SlowDistance = 500, SlowingPow = 0.5f, FinishDistance = 20, FinishSpeed = 0.03f;
        public float FirstThAccuracy = 3, FirstRotateSpeedFac = 1, FirstRotateMaxSpeed = 20, NotContinuousAngle = 30;
        public float PowerSteeringLookAhead = 300, SpeedLookAhead, SpeedLookAheadCurveDiff, SpeedLookBackCurveDiff;
        public float SpeedLimitCurveDiffMin, SpeedLimitCurveMin, MaxRotateSpeed = 20, MaxRotateAcc = 40;
        public float GcpThetaThreshold = 60, DthLinearFac = 1, DthLinearThreshold = 10, BiasFac = 1, BiasThreshold = 300;
        public bool DebugMode, DebugCurvature, SkipInitialRotate, MultiVehicleSync, BreakAndHold;
        public float InitialSendSpeed;
        /// <summary>Fleet mode output: speed (m/s), front/rear heading in the body frame (deg), ideal point and heading.</summary>
        public Action<float, float, float, Vector2, float> MultiVehicleSendMotion;
        public Func<Location> MultiVehicleGetFleetPos;

        readonly object _lock = new object();
        List<AbstractTrack> _tracks = new List<AbstractTrack>();
        bool _updated;

        public bool AddTrack(AbstractTrack track, string name = null)
        {
            if (track == null || track.Points.Count < 2 || track.Length() <= 0) return false;
            lock (_lock) { _tracks.Add(track); _updated = true; }
            return true;
        }

        /// <summary>Replaces the tracks while Track() runs.</summary>
        public void UpdateTracks(List<AbstractTrack> tracks)
        {
            lock (_lock) { _tracks = tracks.Where(t => t != null && t.Points.Count > 1).ToList(); _updated = true; }
        }

        Location Pose() => MultiVehicleSync && MultiVehicleGetFleetPos != null ? MultiVehicleGetFleetPos() : DetourInterface.getCartLocation();

        /// <summary>Follows the tracks; car-frame tracks are placed in the world at the pose where they are handed over.
        /// Ends on arrival (never when FinishDistance is float.MinValue).</summary>
        public IEnumerable<bool> Track(bool carFrame = false, CoordinateSystem cs = CoordinateSystem.World)
        {
            var chassis = Chassis as MultiWheelChassis;
            bool inCar = carFrame || cs == CoordinateSystem.Car;
            bool rotated = SkipInitialRotate || FirstRotateMaxSpeed <= 0 || MultiVehicleSync;
            List<AbstractTrack> tracks = new List<AbstractTrack>();
            int k = 0;
            Vector2 refPos = default;
            float refTh = float.NaN;
            DateTime last = DateTime.Now;
            try
            {
                while (true)
                {
                    var loc = Pose();
                    var pos = new Vector2((float)loc.x, (float)loc.y);
                    float th = (float)loc.th;
                    if (MultiVehicleSync && float.IsNaN(refTh)) (refPos, refTh) = (pos, th);
                    else if (MultiVehicleSync) (pos, th) = (refPos, refTh);
                    float dt = Math.Min(0.2f, (float)(DateTime.Now - last).TotalSeconds);
                    last = DateTime.Now;
                    lock (_lock)
                        if (_updated)
                        {
                            tracks = _tracks.Select(t => inCar ? t.ToWorld(pos, th) : t).ToList();
                            _updated = false;
                            k = 0;
                        }
                    if (tracks.Count == 0 || BreakAndHold || float.IsNaN(th))
                    {
                        Output(chassis, 0, 0, 0, pos, th);
                        if (tracks.Count == 0 && FinishDistance != float.MinValue && !BreakAndHold) yield break;
                        yield return true;
                        continue;
                    }
                    var track = tracks[k];
                    var (near, tangent, side, along) = track.QueryTangentPoint(pos);
                    float remainHere = track.Length() - along;
                    if (k < tracks.Count - 1 && remainHere <= Math.Max(FinishDistance, 10)) { k++; continue; }
                    float remain = remainHere + tracks.Skip(k + 1).Sum(t => t.Length());
                    float dth = CommonMath.ThDiff(tangent + track.CarDirectionBias, th);
                    if (!rotated)
                    {
                        if (Math.Abs(dth) <= FirstThAccuracy) rotated = true;
                        else
                        {
                            chassis?.SendXYThSpeed(0, 0, Math.Clamp(dth * FirstRotateSpeedFac, -FirstRotateMaxSpeed, FirstRotateMaxSpeed));
                            yield return true;
                            continue;
                        }
                    }
                    if (FinishDistance != float.MinValue && remain <= FinishDistance) yield break;
                    float speed = track.Speed > 0 ? track.Speed : BaseSpeed;
                    if (SlowDistance > 0 && remain < SlowDistance)
                        speed = Math.Max(FinishSpeed, speed * (float)Math.Pow(Math.Max(remain, 0) / SlowDistance, SlowingPow));
                    Vector2 look = track.PointAt(along + Math.Max(PowerSteeringLookAhead, 100)) - pos;
                    float moveDir = (float)(Math.Atan2(look.Y, look.X) * 180 / Math.PI);
                    float vth = Math.Clamp(dth * DthLinearFac, -MaxRotateSpeed, MaxRotateSpeed);
                    if (MultiVehicleSync) (refPos, refTh) = (pos + Vector2.Normalize(look) * speed * 1000 * dt, CommonMath.RoundTh(th + vth * dt));
                    Output(chassis, speed, CommonMath.ThDiff(moveDir, th), vth, MultiVehicleSync ? refPos : near, MultiVehicleSync ? refTh : tangent);
                    yield return true;
                }
            }
            finally
            {
                if (!MultiVehicleSync) chassis?.SendXYThSpeed(0, 0, 0);
            }
        }

        void Output(MultiWheelChassis chassis, float speed, float bodyDir, float vth, Vector2 ideal, float idealAngle)
        {
            if (MultiVehicleSync)
            {
                // the rigid fleet body turning at vth: the velocity headings of its control points at +-ControlPointRadius
                double b = bodyDir * Math.PI / 180, w = vth * Math.PI / 180 * (chassis?.ControlPointRadius ?? 0) / 1000;
                float f = speed == 0 ? bodyDir : (float)(Math.Atan2(speed * Math.Sin(b) + w, speed * Math.Cos(b)) * 180 / Math.PI);
                float r = speed == 0 ? bodyDir : (float)(Math.Atan2(speed * Math.Sin(b) - w, speed * Math.Cos(b)) * 180 / Math.PI);
                MultiVehicleSendMotion?.Invoke(speed, f, r, ideal, idealAngle);
                return;
            }
            double a = bodyDir * Math.PI / 180;
            chassis?.SendXYThSpeed(speed * (float)Math.Cos(a), speed * (float)Math.Sin(a), speed == 0 ? 0 : vth);
        }
    }
}
