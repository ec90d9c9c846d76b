// Stand-in for the maker's MDCSToolBox.Clumsy.MotionControllers (closed, not available): the geometric track
// follower that drives a MultiWheelChassis along queued tracks on the Detour pose. A compact follower: look-ahead
// steering on the track's polyline, heading to the track tangent + CarDirectionBias, slow-down and finish profile.
// In fleet mode (MultiVehicleSync) the fleet centre is dead-reckoned from the motion sent and handed on as the ideal
// centre; when the fleet pose read back is one of those ideal centres (the master publishes them, up to a loop period
// late), the dead-reckoned one is used, any other fleet pose (measured) starts it anew.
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
            var handedOn = new Queue<Vector2>();
            try
            {
                while (true)
                {
                    var loc = Pose();
                    var pos = new Vector2((float)loc.x, (float)loc.y);
                    float th = (float)loc.th;
                    if (MultiVehicleSync && (float.IsNaN(refTh) || !handedOn.Contains(pos))) (refPos, refTh) = (pos, th);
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
                        Output(chassis, 0, null, pos, th);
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
                    // Move towards the track point a look-ahead further; turn so that the body has the track heading
                    // (+ bias) there when it gets there. The control points' headings follow from that motion.
                    float lookAhead = Math.Max(PowerSteeringLookAhead, 100);
                    Vector2 aheadPoint = track.PointAt(along + lookAhead), look = aheadPoint - pos;
                    float moveDir = CommonMath.ThDiff((float)(Math.Atan2(look.Y, look.X) * 180 / Math.PI), th);
                    float aheadDth = CommonMath.ThDiff(track.QueryTangentPoint(aheadPoint).Item2 + track.CarDirectionBias, th);
                    float vth = Math.Clamp(aheadDth * DthLinearFac * speed * 1000 / lookAhead, -MaxRotateSpeed, MaxRotateSpeed);
                    var gcps = chassis.GetGeometricControlPoints();
                    var gcpTh = new float[2];
                    for (int i = 0; i < 2; i++)
                    {
                        Vector2 v = speed * 1000 * new Vector2((float)Math.Cos(moveDir * Math.PI / 180), (float)Math.Sin(moveDir * Math.PI / 180))
                            + (float)(vth * Math.PI / 180) * new Vector2(-gcps[i].Position.Y, gcps[i].Position.X);
                        gcpTh[i] = (float)(Math.Atan2(v.Y, v.X) * 180 / Math.PI);
                    }
                    if (MultiVehicleSync) (refPos, refTh) = (pos + Vector2.Normalize(look) * speed * 1000 * dt, CommonMath.RoundTh(th + vth * dt));
                    if (MultiVehicleSync) handedOn.Enqueue(refPos);
                    if (handedOn.Count > 20) handedOn.Dequeue();
                    Output(chassis, Math.Abs(CommonMath.ThDiff(track.CarDirectionBias, 0f)) > 90 ? -speed : speed, gcpTh,
                        MultiVehicleSync ? refPos : near, MultiVehicleSync ? refTh : tangent);
                    yield return true;
                }
            }
            finally
            {
                if (!MultiVehicleSync) chassis?.SendXYThSpeed(0, 0, 0);
            }
        }

        /// <summary>Sets the control points' headings (body frame, deg) and drives at the centre speed (m/s); backwards
        /// (a track driven with the car turned round, bias 180) as a negative speed. Fleet mode hands the same to MultiVehicleSendMotion.</summary>
        void Output(MultiWheelChassis chassis, float speed, float[] gcpTh, Vector2 ideal, float idealAngle)
        {
            var gcps = chassis.GetGeometricControlPoints();
            if (gcpTh != null)
                for (int i = 0; i < 2; i++)
                    gcps[i].Theta = Math.Clamp(CommonMath.ThDiff(gcpTh[i] + (speed < 0 ? 180 : 0), 0f), -GcpThetaThreshold, GcpThetaThreshold);
            if (MultiVehicleSync)
            {
                MultiVehicleSendMotion?.Invoke(speed, gcps[0].Theta, gcps[1].Theta, ideal, idealAngle);
                return;
            }
            chassis.ComputeWheelsGeometrically(speed);
        }
    }
}
