/*
 * Moves a multi-vehicle fleet along a Bezier curve from the master endpoint. Get checks its
 * preconditions, reads the fleet centre, and places the chassis' first two geometric control
 * points at plus and minus half the sync distance. A warm-up then holds the fleet at the curve's
 * tangent point until it reports sync. After that, a synchronised geometric controller tracks the
 * curve, and zero speed is held briefly so the fleet settles. Cleanup runs from Stop, on warm-up
 * timeout and in the finally block; it clears the script and auto command fields and restores the
 * control points.
 */
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using FundamentalLib;
using MDCSToolBox.Clumsy.MotionControllers;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Clumsy.Tracks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace MultiWheelC
{
    public class FleetCurveWalk : MovementDefinition
    {
        /// <summary>
        /// Used only when Track is null. It is copied before the curve is built and needs at least
        /// three points.
        /// </summary>
        public List<Vector2> ControlPoints = new List<Vector2>();
        /// <summary>
        /// Only the magnitude is used. A magnitude of 0.0001 or less aborts Get.
        /// </summary>
        public float CurveSpeed = 0.200f;
        public float CarDirectionBias = 0f;
        /// <summary>
        /// Values below 2 are raised to 2.
        /// </summary>
        public int BezierResolution = 100;
        /// <summary>
        /// Raised to at least FinishDistance + 1 before it reaches the controller.
        /// </summary>
        public float SlowDistance = 2000f;
        public float FinishDistance = 20f;
        /// <summary>
        /// Capped at the base speed: with CurveSpeed 0.2 and FinishSpeed 0.5, the finish speed is
        /// 0.2.
        /// </summary>
        public float FinishSpeed = 0.02f;
        public float SlowingPow = 0.8f;
        /// <summary>
        /// Its magnitude is used, with a floor of 1. It limits both the controller and the initial
        /// hold angle.
        /// </summary>
        public float GcpThetaThreshold = 95f;
        /// <summary>
        /// The warm-up lasts at least one second.
        /// </summary>
        public float StartSyncTimeoutSec = 8f;
        /// <summary>
        /// When set, it is used instead of ControlPoints, and its CarDirectionBias and Speed are
        /// overwritten by this step's values.
        /// </summary>
        public BezierTrack Track;
        /// <summary>
        /// Set by Stop and checked by every loop in Get. Get resets it to false on entry.
        /// </summary>
        private bool _stopping;
        private MultiWheelGeometricController _controller;
        private MultiWheelChassis _chassis;
        /// <summary>
        /// True between the first ApplyFleetControlPointRadius call and the matching restore. It
        /// keeps repeated applies from overwriting the saved originals.
        /// </summary>
        private bool _savedControlPoints;
        private float _savedControlRadius;
        private Vector2 _savedGcp0;
        private Vector2 _savedGcp1;

        /// <summary>
        /// May be called while Get is being enumerated. It zeroes the commands right away, and the
        /// finally block in Get runs Cleanup again when the enumerator ends.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            if (_controller != null)
                _controller.BreakAndHold = true;
            Cleanup();
        }

        /// <summary>
        /// Points are separated by ';' or '|', and coordinates within a point by comma, space or
        /// tab. For example, "0,0;1000 500|2000,0" gives three points. The parse fails on a point
        /// without exactly two numbers or with fewer than three points in total; points then holds
        /// whatever was parsed before the failure.
        /// </summary>
        public static bool TryParsePointList(string text, out List<Vector2> points, out string error)
        {
            points = new List<Vector2>();
            error = "";
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "empty control point list";
                return false;
            }

            string[] parts = text.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string[] xy = parts[i].Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (xy.Length != 2)
                {
                    error = string.Format("invalid point #{0}: {1}", i + 1, parts[i]);
                    return false;
                }
                float x, y;
                if (!TryParseFloat(xy[0], out x) || !TryParseFloat(xy[1], out y))
                {
                    error = string.Format("invalid number in point #{0}: {1}", i + 1, parts[i]);
                    return false;
                }
                points.Add(new Vector2(x, y));
            }

            if (points.Count < 3)
            {
                error = "Bezier curve requires at least 3 control points";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prepends the local origin unless the first point lies within 1 of it, then pads the list
        /// to three points with (1000,0) and (2000,0). For example, [(1000,500)] becomes
        /// [(0,0),(1000,500),(2000,0)], and null or empty becomes [(0,0),(1000,0),(2000,0)]. Each
        /// point is then mapped through CommonMath.Transform2D with start and startTh.
        /// </summary>
        public static List<Vector2> BuildRelativeControlPoints(Vector2 start, float startTh, List<Vector2> relativePoints)
        {
            List<Vector2> rel = relativePoints ?? new List<Vector2>();
            List<Vector2> local = new List<Vector2>();
            if (rel.Count == 0 || Vector2.Distance(rel[0], Vector2.Zero) > 1f)
                local.Add(Vector2.Zero);
            for (int i = 0; i < rel.Count; i++)
                local.Add(rel[i]);
            if (local.Count < 2)
                local.Add(new Vector2(1000f, 0f));
            if (local.Count < 3)
                local.Add(new Vector2(2000f, 0f));

            List<Vector2> absolute = new List<Vector2>();
            for (int i = 0; i < local.Count; i++)
                absolute.Add(CommonMath.Transform2D(start, startTh, local[i]));
            return absolute;
        }

        /// <summary>
        /// With no coordinates, the result is src, the midpoint and dst. An odd count throws. Inner
        /// points are returned unchanged when there are at least three of them and their ends lie
        /// within 10 of src and dst. Otherwise they are wrapped: src (0,0), dst (1000,0) and
        /// coordinates (500,300) give [(0,0),(500,300),(1000,0)].
        /// </summary>
        public static List<Vector2> BuildAgvControlPoints(float srcX, float srcY, float dstX, float dstY, params float[] controlPointCoords)
        {
            Vector2 src = new Vector2(srcX, srcY);
            Vector2 dst = new Vector2(dstX, dstY);
            List<Vector2> points = new List<Vector2>();

            if (controlPointCoords == null || controlPointCoords.Length == 0)
            {
                points.Add(src);
                points.Add((src + dst) / 2f);
                points.Add(dst);
                return points;
            }

            if (controlPointCoords.Length % 2 != 0)
                throw new ArgumentException("FleetCurve controlPointCoords must contain x,y pairs.");

            List<Vector2> inner = new List<Vector2>();
            for (int i = 0; i < controlPointCoords.Length; i += 2)
                inner.Add(new Vector2(controlPointCoords[i], controlPointCoords[i + 1]));

            if (inner.Count >= 3 && Vector2.Distance(inner[0], src) <= 10f && Vector2.Distance(inner[inner.Count - 1], dst) <= 10f)
                return inner;

            points.Add(src);
            for (int i = 0; i < inner.Count; i++)
                points.Add(inner[i]);
            points.Add(dst);
            if (points.Count < 3)
                points.Insert(1, (src + dst) / 2f);
            return points;
        }

        /// <summary>
        /// The invariant culture is tried first, so "1.5" parses whatever the machine locale is.
        /// The current culture is the fallback.
        /// </summary>
        private static bool TryParseFloat(string text, out float value)
        {
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            return float.TryParse(text, out value);
        }

        /// <summary>
        /// The sign of the limit is ignored, and a limit of zero returns the value unchanged. With
        /// a limit of 95, -120 becomes -95.
        /// </summary>
        private static float ClampAbs(float value, float limit)
        {
            float positiveLimit = Math.Abs(limit);
            if (positiveLimit <= 0f)
                return value;
            if (value > positiveLimit)
                return positiveLimit;
            if (value < -positiveLimit)
                return -positiveLimit;
            return value;
        }

        /// <summary>
        /// Prefers the centre computed from fleet members and falls back to SLAM. The source label
        /// is used only in logs.
        /// </summary>
        private static bool TryGetControlFleetCenter(PilotDefinition self, out float centerX, out float centerY,
            out float centerTh, out string source)
        {
            if (self.TryGetFleetCenterFromMembers(out centerX, out centerY, out centerTh))
            {
                source = "fleet";
                return true;
            }
            if (self.TryGetFleetCenterFromSlam(out centerX, out centerY, out centerTh))
            {
                source = "slam";
                return true;
            }
            source = "none";
            return false;
        }

        /// <summary>
        /// Disables both script and auto modes and zeroes their speeds and angles. It then restores
        /// the chassis control points if they were changed.
        /// </summary>
        private void Cleanup()
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            pilot.MultiVehicleScriptVx = 0f;
            pilot.MultiVehicleScriptVy = 0f;
            pilot.MultiVehicleScriptVth = 0f;
            pilot.MultiVehicleScriptMode = 0;
            pilot.MultiVehicleScriptEnabled = false;
            pilot.MultiVehicleAutoVx = 0f;
            pilot.MultiVehicleAutoFrontTh = 0f;
            pilot.MultiVehicleAutoRearTh = 0f;
            pilot.MultiVehicleAutoHasIdeal = false;
            pilot.MultiVehicleAutoEnabled = false;
            RestoreControlPointRadius();
        }

        /// <summary>
        /// On the first call, saves the chassis' radius and the positions of its first two
        /// geometric control points. Every call then places those two points at (+radius, 0) and
        /// (-radius, 0), but only when the chassis has at least two.
        /// </summary>
        private void ApplyFleetControlPointRadius(MultiWheelChassis chassis, float radius)
        {
            if (!_savedControlPoints)
            {
                _chassis = chassis;
                _savedControlRadius = chassis.ControlPointRadius;
                List<GeometricControlPoint> gcps = chassis.GetGeometricControlPoints();
                if (gcps.Count >= 2)
                {
                    _savedGcp0 = gcps[0].Position;
                    _savedGcp1 = gcps[1].Position;
                }
                _savedControlPoints = true;
            }

            chassis.ControlPointRadius = radius;
            List<GeometricControlPoint> cps = chassis.GetGeometricControlPoints();
            if (cps.Count >= 2)
            {
                cps[0].Position = new Vector2(radius, 0f);
                cps[1].Position = new Vector2(-radius, 0f);
            }
        }

        /// <summary>
        /// Does nothing unless a save is pending. Clearing the flag means that a Stop followed by
        /// the finally block restores only once.
        /// </summary>
        private void RestoreControlPointRadius()
        {
            if (!_savedControlPoints || _chassis == null)
                return;

            _chassis.ControlPointRadius = _savedControlRadius;
            List<GeometricControlPoint> cps = _chassis.GetGeometricControlPoints();
            if (cps.Count >= 2)
            {
                cps[0].Position = _savedGcp0;
                cps[1].Position = _savedGcp1;
            }
            _savedControlPoints = false;
        }

        /// <summary>
        /// Turns script mode off and auto mode on with zero forward speed, the given front and rear
        /// angles and an ideal pose, stamping the command time with the current time.
        /// </summary>
        private static void WriteWarmupAuto(PilotDefinition self, Vector2 idealPos, float idealTh, float frontTh,
            float rearTh)
        {
            self.MultiVehicleScriptEnabled = false;
            self.MultiVehicleScriptMode = 0;
            self.MultiVehicleScriptVx = 0f;
            self.MultiVehicleScriptVy = 0f;
            self.MultiVehicleScriptVth = 0f;

            self.MultiVehicleAutoEnabled = true;
            self.MultiVehicleAutoVx = 0f;
            self.MultiVehicleAutoFrontTh = frontTh;
            self.MultiVehicleAutoRearTh = rearTh;
            self.MultiVehicleAutoIdealX = idealPos.X;
            self.MultiVehicleAutoIdealY = idealPos.Y;
            self.MultiVehicleAutoIdealTh = idealTh;
            self.MultiVehicleAutoHasIdeal = true;
            self.MultiVehicleAutoCmdTime = DateTime.Now;
        }

        /// <summary>
        /// The early yield breaks happen before the control points are changed, so they need no
        /// cleanup. Everything after ApplyFleetControlPointRadius sits inside try/finally.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            PilotDefinition self = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            PilotConfig conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            MultiWheelChassis chassis = BasicPilotBase.Chassis as MultiWheelChassis;

            _stopping = false;
            if (chassis == null)
            {
                DLog.Log("ABORT: FleetCurveWalk requires MultiWheelChassis.", "FleetCurveDbg");
                yield break;
            }
            // Only the endpoint "/" is accepted as master.
            if (conf.MultiVehicleMasterEndpoint != "/")
            {
                DLog.Log("ABORT: FleetCurveWalk must run on master endpoint, endpoint=" + conf.MultiVehicleMasterEndpoint, "FleetCurveDbg");
                Hedingben.ToastText("FleetCurve requires master vehicle", "FleetCurve");
                yield break;
            }
            if (Track == null && (ControlPoints == null || ControlPoints.Count < 3))
            {
                DLog.Log("ABORT: FleetCurveWalk requires a BezierTrack or at least 3 control points.", "FleetCurveDbg");
                Hedingben.ToastText("FleetCurve requires track or >=3 control points", "FleetCurve");
                yield break;
            }

            float x0, y0, theta;
            string initialCenterSource;
            if (!TryGetControlFleetCenter(self, out x0, out y0, out theta, out initialCenterSource))
            {
                DLog.Log("ABORT: FleetCurveWalk failed to read fleet center.", "FleetCurveDbg");
                Hedingben.ToastText("FleetCurve requires master localization", "FleetCurve");
                yield break;
            }

            float baseSpeed = Math.Abs(CurveSpeed);
            if (baseSpeed <= 0.0001f)
            {
                DLog.Log("ABORT: FleetCurveWalk speed is zero.", "FleetCurveDbg");
                yield break;
            }

            int resolution = Math.Max(2, BezierResolution);
            float speedFinish = Math.Min(baseSpeed, Math.Abs(FinishSpeed));
            float gcpLimit = Math.Max(1f, Math.Abs(GcpThetaThreshold));
            // Half the configured sync distance, with a floor of 1. A TestCarSyncDistance of 3000
            // gives a radius of 1500.
            float controlRadius = Math.Max(1f, Math.Abs(conf.TestCarSyncDistance) / 2f);
            ApplyFleetControlPointRadius(chassis, controlRadius);

            try
            {
                BezierTrack track = Track;
                string trackSource = "external";
                if (track == null)
                {
                    // Copied so that later edits to ControlPoints do not change the running curve.
                    List<Vector2> points = new List<Vector2>(ControlPoints);
                    track = new BezierTrack(points, resolution);
                    trackSource = "controlPoints";
                }
                track.CarDirectionBias = CarDirectionBias;
                track.Speed = baseSpeed;

                Vector2 center = new Vector2(x0, y0);
                (Vector2 idealPos, float idealAngle, float bias, float pd) =
                    track.QueryTangentPoint(center);
                // The body heading is converted to the travel direction by removing
                // CarDirectionBias. The tangent angle minus that direction gives the hold angle,
                // clamped to the GCP limit: with a limit of 95, a difference of 120 becomes 95.
                float carDirection = (float)CommonMath.ThDiff(theta, CarDirectionBias);
                float holdTh = ClampAbs((float)CommonMath.ThDiff(idealAngle, carDirection), gcpLimit);
                // The body heading the fleet should hold at the tangent point. RoundTh normalises
                // the tangent angle plus the bias.
                float targetBodyTh = (float)CommonMath.RoundTh(idealAngle + CarDirectionBias);

                DLog.Log(string.Format("START center=({0:0},{1:0},{2:0.0}) source={3} ", x0, y0, theta, initialCenterSource) +
                    string.Format("track={0} trackSource={1} controls={2} ", track.GetType().Name, trackSource,
                        ControlPoints == null ? 0 : ControlPoints.Count) +
                    string.Format("len={0:0} speed={1:0.000} bias={2:0.0} ", track.Length(), baseSpeed, CarDirectionBias) +
                    string.Format("query=({0:0},{1:0}) tangent={2:0.0} targetBody={3:0.0} ", idealPos.X, idealPos.Y,
                        idealAngle, targetBodyTh) +
                    string.Format("pathBias={0:0.0} pd={1:0.0} hold={2:0.0} radius={3:0}", bias, pd, holdTh, controlRadius),
                    "FleetCurveDbg");

                DateTime warmStart = DateTime.Now;
                // The returned baseline and warmStart are passed to IsFleetMotionWarmupReady.
                long warmSeqBaseline = self.BeginFleetMotionWarmup();
                // One command is written before the loop, so the fleet has a target before the
                // first yield.
                WriteWarmupAuto(self, idealPos, targetBodyTh, holdTh, holdTh);
                self.PrimeMasterAutoFromSlam();
                DateTime warmEnd = warmStart.AddSeconds(Math.Max(1f, StartSyncTimeoutSec));
                int warmIter = 0;
                bool warmReady = false;
                string warmDetail = "";
                while (!_stopping && DateTime.Now < warmEnd)
                {
                    warmIter++;
                    WriteWarmupAuto(self, idealPos, targetBodyTh, holdTh, holdTh);
                    self.PrimeMasterAutoFromSlam();
                    // Logs every fifth iteration. warmDetail there comes from the previous
                    // iteration's readiness check.
                    if (warmIter % 5 == 0)
                    {
                        PilotDefinition.FleetCenterSnapshot snap = self.GetFleetCenterSnapshot();
                        int cnt;
                        // The fleet count is read under FleetLock.
                        lock (self.FleetLock) { cnt = self.MultiVehicleFleet.Count; }
                        DLog.Log(string.Format("WARMUP#{0} snap=({1:0},{2:0},{3:0.0}) ", warmIter, snap.X, snap.Y, snap.Th) +
                            string.Format("cnt={0}/{1} detail={2}", cnt, conf.MultiVehicleFleetNum, warmDetail),
                            "FleetCurveDbg");
                    }

                    if (self.IsFleetMotionWarmupReady(warmStart, warmSeqBaseline, conf.TestCarSyncTh,
                        conf.TestCarSyncDistance, out warmDetail))
                    {
                        warmReady = true;
                        DLog.Log(string.Format("WARMUP done iter={0} detail={1}", warmIter, warmDetail), "FleetCurveDbg");
                        break;
                    }

                    yield return true;
                }

                // A Stop during warm-up ends Get here, and the finally block still runs Cleanup.
                if (_stopping)
                    yield break;
                if (!warmReady)
                {
                    DLog.Log("WARMUP timeout: fleet startup sync failed, abort curve action. detail=" + warmDetail,
                        "FleetCurveDbg");
                    Hedingben.ToastText("FleetCurve startup sync timeout", "FleetCurve");
                    // Cleanup runs again in finally; the control points are restored only once
                    // because the saved flag has been cleared.
                    Cleanup();
                    yield break;
                }

                _controller = new ChassisController() { BaseSpeed = baseSpeed }.Get();
                _controller.MultiVehicleSync = true;
                _controller.BaseSpeed = baseSpeed;
                // With FinishDistance 20 and SlowDistance 10, the slow-down distance becomes 21.
                _controller.SlowDistance = Math.Max(FinishDistance + 1f, SlowDistance);
                _controller.FinishDistance = Math.Max(0f, FinishDistance);
                _controller.FinishSpeed = speedFinish;
                _controller.SlowingPow = Math.Max(0.01f, SlowingPow);
                _controller.GcpThetaThreshold = gcpLimit;
                _controller.AddTrack(track, "FleetCurve");

                Hedingben.ToastText(string.Format("FleetCurve len {0:0}mm speed {1:0.00}", track.Length(), baseSpeed), "FleetCurve");
                // Ends when Stop is called or the controller yields false. Leaving the foreach
                // disposes the controller's enumerator.
                foreach (bool running in _controller.Track(false, CoordinateSystem.World))
                {
                    if (_stopping)
                        break;
                    if (!running)
                        break;
                    yield return true;
                }

                // Holds zero forward speed, with a fresh command time each frame, for max(100, 3 ×
                // MultiVehicleSyncInterval) ms: an interval of 50 gives 150, and an interval of 20
                // gives 100.
                if (!_stopping)
                {
                    self.MultiVehicleAutoVx = 0f;
                    self.MultiVehicleAutoCmdTime = DateTime.Now;
                    DateTime settleEnd = DateTime.Now.AddMilliseconds(
                        Math.Max(100, conf.MultiVehicleSyncInterval * 3));
                    while (!_stopping && DateTime.Now < settleEnd)
                    {
                        self.MultiVehicleAutoEnabled = true;
                        self.MultiVehicleAutoVx = 0f;
                        self.MultiVehicleAutoCmdTime = DateTime.Now;
                        yield return true;
                    }
                }

                DLog.Log(string.Format("DONE stopping={0}", _stopping), "FleetCurveDbg");
            }
            finally
            {
                // Also runs when the caller disposes the enumerator early, because an iterator's
                // finally blocks run on Dispose. Clearing _controller stops a later Stop from
                // touching a finished controller.
                Cleanup();
                _controller = null;
            }
        }
    }
}
