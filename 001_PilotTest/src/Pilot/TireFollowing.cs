using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk;
using ClumsyDance.ClumsyWalk.Detectors;
using MDCSToolBox;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Clumsy.Tracks;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using MDCSToolBox.Clumsy.MotionControllers;
using FundamentalLib;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot;

namespace MultiWheelC
{
    public class TireFollowing : MovementDefinition
    {
        /// <summary>
        /// Returns degrees, from atan(dx/dy) negated. For example, point1 (1,1) and point2 (0,0)
        /// give atan(1) = 45, so the result is -45. Equal Y values make the float division
        /// infinite, which gives ±90. Identical points give NaN.
        /// </summary>
        static float CalculateAngle2YAxis(Vector2 point1, Vector2 point2)
        {
            return -(float)(Math.Atan((point1.X - point2.X) / (point1.Y - point2.Y)) * 180 / Math.PI);
        }
        /// <summary>
        /// Sliding window of the last three remaining distances. Both modes share it, and it is
        /// cleared at every switch between stages and modes.
        /// </summary>
        private List<float> _remainDistanceList = new List<float>();
        /// <summary>
        /// Last ten accepted segment angles. Their mean becomes desiredTh, which seeds the blind
        /// heading.
        /// </summary>
        private List<float> _remainAngleList = new List<float>();
        /// <summary>
        /// Target Y values from frames that are both close and nearly aligned. The window size
        /// comes from TireFollowingYAverageFrameCount.
        /// </summary>
        private List<float> _targetYList = new List<float>();

        /// <summary>
        /// When 0, the blind target is placed at -3000 along car X; any other value gives +3000.
        /// The value also goes to DetectFunction and to every track's CarDirectionBias.
        /// </summary>
        public float CarDirection = 0;

        /// <summary>
        /// Settings for one stage, read by Get through detectorIndex. All stages before the last
        /// end in the first kind of blind move; the last stage ends in the final blind move.
        /// </summary>
        public class DetectorDefinition
        {
            /// <summary>
            /// Centre of the first search box for this stage. Get switches to it when the previous
            /// stage goes blind.
            /// </summary>
            public float StartGuessingX;
            public float StartGuessingY;
            /// <summary>
            /// Called as (CarDirection, guess X, filters). Returning null means nothing was found
            /// this frame.
            /// </summary>
            public Func<float, float, List<DetectFilter>, LineSegment> DetectFunction = null;
            /// <summary>
            /// Called with SrcId on every frame whose smoothed remaining distance is below
            /// TireFollowingReleaseDistance, and not just once. It is skipped when SrcId is -1 or
            /// the delegate is null.
            /// </summary>
            public Action<int> LeaveSrcFunction = null;
            public int SrcId = -1;
            public int DstId = -1;
            /// <summary>
            /// Passed straight to DetectorHelper.GetApproachPath together with the anchor distance.
            /// </summary>
            public Tuple<float, float, float> PathTransformation = Tuple.Create(0f, 0f, 0f);
            public float PathTransformationAnchorDistance = 0;
            /// <summary>
            /// Gets the smoothed remaining distance on each following frame. Returning true
            /// switches to blind mode. It must be non-null for every stage that reaches a path.
            /// </summary>
            public Func<float, bool> SwitchWalkBlindCondition = null;
            /// <summary>
            /// Gets the smoothed blind remaining distance on each blind frame. Returning true ends
            /// that blind move.
            /// </summary>
            public Func<float, bool> FinishWalkBlindCondition = null;
        }
        /// <summary>
        /// Builds an axis-aligned box with half-sizes GuessRangeX/GuessRangeY around the guess,
        /// draws it, and returns one car-frame filter that accepts only points inside it. For
        /// example, centre (500,0) with ranges 200 and 100 gives x from 300 to 700 and y from -100
        /// to 100.
        /// </summary>
        List<DetectFilter> SetFilters(float guessCenterX, float guessCenterY)
        {
            var painter = UI.GetPainter("GeneralFollowing.SetFilters");
            painter.Clear();
            painter.Clear(3000);
            var box = new[] {
                new Vector2(guessCenterX - GuessRangeX, guessCenterY - GuessRangeY),
                new Vector2(guessCenterX + GuessRangeX, guessCenterY - GuessRangeY),
                new Vector2(guessCenterX + GuessRangeX, guessCenterY + GuessRangeY),
                new Vector2(guessCenterX - GuessRangeX, guessCenterY + GuessRangeY),
            };
            // The (i + 1) % 4 wraps the last edge back to corner 0, which closes the box.
            for (int i = 0; i < 4; i++)
                painter.DrawLine(Color.DarkOliveGreen, box[i], box[(i + 1) % 4], false, false, 1);
            return new List<DetectFilter>()
            {
                new DetectFilter(CoordinateSystem.Car,  p=>CommonUsage.Mathematics.CommonMath.IsPointInPolygon4(box.Select(v=>new PointF(v.X,v.Y)).ToArray(),new PointF(p.X,p.Y)))
            };
        }

        /// <summary>
        /// Only has an effect once Get has created _dt.
        /// </summary>
        public void Stop()
        {
            _dt?.Stop();
        }

        /// <summary>
        /// Estimates planar body motion from two points and their displacements, using the
        /// small-rotation relation Δp = v + ω×p. The difference in X displacement divided by the Y
        /// separation gives ω. When the points share a Y, the Y displacements over the X separation
        /// are used instead. A result of exactly 0 from the first formula also falls back to the
        /// second. For example, a=(0,1) and b=(0,-1), both moved by (1,0), give ω=0 and a move of
        /// (1,0).
        /// </summary>
        private static (float X, float Y, float Th) CenterMoveFromPoints(Vector2 a, Vector2 aDelta, Vector2 b, Vector2 bDelta)
        {
            float omegaFromX = 0;
            float omegaFromY = 0;
            float omega = 0;
            float moveX = 0;
            float moveY = 0;
            double eps = 1e-7;
            if (Math.Abs(a.Y - b.Y) > eps)
                omegaFromX = (aDelta.X - bDelta.X) / (b.Y - a.Y);
            if (Math.Abs(a.X - b.X) > eps)
                omegaFromY = (aDelta.Y - bDelta.Y) / (a.X - b.X);
            // If the points coincide in both axes, both estimates stay 0 and ω is 0.
            omega = omegaFromX == 0 ? omegaFromY : omegaFromX;
            moveX = (aDelta.X + bDelta.X) / 2 - (a.Y - b.Y) / 2 * omega;
            moveY = (aDelta.Y + bDelta.Y) / 2 + (a.X - b.X) / 2 * omega;
            return (moveX, moveY, omega);
        }

        /// <summary>
        /// Stages in order. Get reads detectors[0] at once, so the list needs at least one entry.
        /// </summary>
        public List<DetectorDefinition> detectors = null;


        /// <summary>
        /// Copied to ctrl.SlowDistance during blind moves on the final stage, in single-detector
        /// runs, or when TireNum is 1.
        /// </summary>
        public float SlowDistance = 1000;
        public float MaxSpeed = 0.3f;
        /// <summary>
        /// During blind moves this replaces the slowdown with FinishSpeed 0.2 and FinishDistance
        /// 50. It also suppresses HardStop when a blind move finishes.
        /// </summary>
        public bool EnableHandover = false;
        public float HandoverDistance = 200;
        public float HandoverSpeed = 0.2f;

        /// <summary>
        /// A value of 1 makes the first blind move slow down and, without handover, stop when it
        /// finishes.
        /// </summary>
        public int TireNum = 1;

        /// <summary>
        /// Must return a MultiWheelGeometricController, because Get casts the result directly.
        /// </summary>
        public Func<AbstractGeometricController> GetController;



        /// <summary>
        /// Heading offset in degrees, added to the averaged segment angle to form the blind pose
        /// heading.
        /// </summary>
        public float WalkBlindTh = -1;
        public float GuessRangeX;
        public float GuessRangeY;
        public Func<bool> FinishCondition;
        /// <summary>
        /// Set true when a segment yields no approach path. Reset to false once a follow track is
        /// sent.
        /// </summary>
        public bool NoTarget = false;
        /// <summary>
        /// Created in Get and stopped by both Stop and HardStop.
        /// </summary>
        DriveTask _dt;
        private Painter _painter;

        /// <summary>
        /// Enumerate once per frame. Each step runs exactly one branch: blind update, detection
        /// wait, rejected segment, or path follow. A switch into blind mode continues without
        /// yielding, so the first blind update runs in the same step.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            _painter = UI.GetPainter("GeneralFollowing");
            float stGuessingX = detectors[0].StartGuessingX;
            float stGuessingY = detectors[0].StartGuessingY;

            int detectorIndex = 0;

            // BaseSpeed caps the tracking speed. The track from ctrl.Track is wrapped in the
            // DriveTask kept in _dt, and later UpdateTracks calls replace what it follows.
            var ctrl = (MultiWheelGeometricController)GetController();
            ctrl.BaseSpeed = MaxSpeed;
            ctrl.FinishDistance = float.MinValue;
            ctrl.FirstThAccuracy = 999;
            _dt = new DriveTask(ctrl.Track(true, CoordinateSystem.Car), null, true);
            // Blind-mode pose. It is seeded at each switch from the adjusted target point and
            // heading, then advanced by UpdatePosition. The value -1 is only a placeholder before
            // the first switch.
            float lastX = -1, lastY = -1, lastTh = -1;
            bool blindMove = false;
            bool blindMove2 = false;
            float desiredTh = -1;

            // Encoder snapshots from the last pose update. Each switch into blind mode re-reads
            // all eight, so the first odometry delta counts only from that moment.
            float _lastLFLEncoder = -1;
            float _lastLFREncoder = -1;
            float _lastRFLEncoder = -1;
            float _lastRFREncoder = -1;
            float _lastLRLEncoder = -1;
            float _lastLRREncoder = -1;
            float _lastRRLEncoder = -1;
            float _lastRRREncoder = -1;

            (float X, float Y, float th) UpdatePosition(float prevX, float prevY, float prevTh)
            {
                float LFLSelf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFLActualPos;
                float LFRSelf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFRActualPos;
                float RFLSelf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RFLActualPos;
                float RFRSelf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RFRActualPos;
                float LRLSelf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LRLActualPos;
                float LRRSelf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LRRActualPos;
                float RRLSelf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RRLActualPos;
                float RRRSelf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RRRActualPos;

                // Each wheel's travel is the mean of its L and R encoder changes. For example, LFL
                // moving 10 and LFR moving 12 gives deltaL1 = 11. The list order L1, R1, L2, R2 is
                // indexed by steer wheel, so it must match the order from GetSteerWheels.
                float deltaL1 = (LFLSelf - _lastLFLEncoder + LFRSelf - _lastLFREncoder) / 2;
                float deltaL2 = (LRLSelf - _lastLRLEncoder + LRRSelf - _lastLRREncoder) / 2;
                float deltaR1 = (RFLSelf - _lastRFLEncoder + RFRSelf - _lastRFREncoder) / 2;
                float deltaR2 = (RRLSelf - _lastRRLEncoder + RRRSelf - _lastRRREncoder) / 2;
                List<float> deltaWheel = new List<float>() { deltaL1, deltaR1, deltaL2, deltaR2 };
                List<float> listX = new List<float>();
                List<float> listY = new List<float>();
                List<float> listTh = new List<float>();

                // Every unordered pair of steer wheels gives one motion estimate: four wheels give
                // six pairs. deltaWheel has four entries, so more than four steer wheels would
                // index past it.
                var chassis = ((MultiWheelChassis)BasicPilotBase.Chassis);
                var sw = chassis.GetSteerWheels();
                for (int i = 0; i < sw.Count; i++)
                {
                    var wheel1 = sw[i];
                    Vector2 wheel1Pos = wheel1.Position;
                    // ReadAngle is in degrees and is converted to radians. The wheel's
                    // displacement is its travel along that heading.
                    float th1 = wheel1.ReadAngle() / 180 * (float)Math.PI;
                    float len = deltaWheel[i];
                    Vector2 move1 = new Vector2(len * (float)Math.Cos(th1), len * (float)Math.Sin(th1));
                    for (int j = i + 1; j < sw.Count; j++)
                    {
                        var wheel2 = sw[j];
                        Vector2 wheel2Pos = wheel2.Position;
                        float th2 = wheel2.ReadAngle() / 180 * (float)Math.PI;
                        float len2 = deltaWheel[j];
                        Vector2 move2 = new Vector2(len2 * (float)Math.Cos(th2), len2 * (float)Math.Sin(th2));
                        var pX = CenterMoveFromPoints(wheel1Pos, move1, wheel2Pos, move2);
                        var _deltaX = pX.X;
                        var _deltaY = pX.Y;
                        var _deltaTh = pX.Th;
                        Hedingben.ToastText($"{_deltaX:f2} {_deltaY:f2} {_deltaTh / Math.PI * 180:f2} ", $"{i}_{j}");
                        listX.Add(_deltaX);
                        listY.Add(_deltaY);
                        listTh.Add(_deltaTh);
                    }
                }

                // The pose delta is the mean over all pairs. With fewer than two steer wheels the
                // lists are empty, and Average throws InvalidOperationException.
                float deltaX = listX.Average();
                float deltaY = listY.Average();
                // Converted back to degrees to match lastTh, which comes from CalculateAngle2YAxis
                // in degrees.
                float deltaTh = listTh.Average() / (float)Math.PI * 180;

                var carDelta = Tuple.Create(deltaX, deltaY, deltaTh);
                // The previous pose and the car-frame delta go through SolveTransform2D. That
                // result goes through it again against a zero transform, and the output is the new
                // pose.
                var newPos = CommonUsage.Mathematics.CommonMath.SolveTransform2D(CommonUsage.Mathematics.CommonMath.SolveTransform2D(Tuple.Create(prevX, prevY, prevTh), carDelta), Tuple.Create<float, float, float>(0, 0, 0));

                // Snapshots are updated only after use, so the next call measures only the new
                // motion.
                _lastLFLEncoder = LFLSelf;
                _lastLFREncoder = LFRSelf;
                _lastRFLEncoder = RFLSelf;
                _lastRFREncoder = RFRSelf;
                _lastLRLEncoder = LRLSelf;
                _lastLRREncoder = LRRSelf;
                _lastRRLEncoder = RRLSelf;
                _lastRRREncoder = RRRSelf;
                return (newPos.Item1, newPos.Item2, newPos.Item3);
            }

            // Stops both the drive task and the chassis drive outputs.
            void HardStop()
            {
                _dt?.Stop();
                ((MultiWheelChassis)BasicPilotBase.Chassis).DriveStop();
                DLog.Log("Hard Stop!", nameof(TireFollowing));
            }

            while (true)
            {
                // detectorIndex advances after each finished first-kind blind move. Passing the
                // last stage throws here.
                if (detectorIndex > detectors.Count - 1)
                    throw new Exception("detector index out of range!");
                _painter.Clear();



                if (blindMove || blindMove2)
                {
                    // The slowdown applies on the final blind move, with a single detector, or
                    // when TireNum is 1. Otherwise the value set during following stays in place.
                    if ((blindMove2 == true || detectors.Count == 1) || TireNum == 1)
                    {
                        ctrl.SlowDistance = SlowDistance;
                        ctrl.SlowingPow = 0.7f;
                    }
                    // Runs after the block above, so with handover enabled its settings override
                    // the slowdown.
                    if (EnableHandover)
                    {
                        ctrl.SlowDistance = float.MinValue;
                        ctrl.FinishSpeed = 0.2f;
                        ctrl.FinishDistance = 50;
                    }

                    var pos = UpdatePosition(lastX, lastY, lastTh);
                    lastX = pos.X;
                    lastY = pos.Y;
                    lastTh = pos.th;
                    var curTh = Tuple.Create(lastX, lastY, lastTh);
                    // The far end of the blind line lies 3000 along the current pose's X axis.
                    // CarDirection picks the sign.
                    var blindDst = CommonUsage.Mathematics.CommonMath.Transform2D(curTh, Tuple.Create(CarDirection == 0 ? -3000 : 3000f, 0f, 0f));
                    var p1 = new Vector2(lastX, lastY);
                    var p2 = new Vector2(blindDst.Item1, blindDst.Item2);
                    var blindMoveSeg = new LineSegment(p2, p1);
                    DLog.Log($"盲走目标点:{blindMoveSeg.Src.X:F2} {blindMoveSeg.Src.Y:F2} {blindMoveSeg.Dst.X:F2} {blindMoveSeg.Dst.Y:F2}", nameof(TireFollowing));

                    _painter.DrawDot(Color.Purple, p1, 3);
                    _painter.DrawLine(Color.GreenYellow, blindMoveSeg.Src, blindMoveSeg.Dst, false, true, 2);

                    var blockTrack = new LineTrack(blindMoveSeg.Src, blindMoveSeg.Dst);
                    blockTrack.CarDirectionBias = CarDirection;
                    ctrl.UpdateTracks(new List<AbstractTrack>
                    {
                        blockTrack
                    });
                    // The car origin's perpendicular position along the blind line, smoothed over
                    // the last three frames. For example, 120, 100 and 80 average to 100.
                    float remainDist = (float)CommonUsage.Mathematics.CommonMath.PerpendicularPosition(0, 0, blindMoveSeg.Dst.X, blindMoveSeg.Dst.Y, blindMoveSeg.Src.X,
                        blindMoveSeg.Src.Y);
                    _remainDistanceList.Add(remainDist);
                    while (_remainDistanceList.Count > 3)
                        _remainDistanceList.RemoveAt(0);
                    remainDist = _remainDistanceList.Average();
                    DLog.Log($"盲走投影点剩余距离:{remainDist:0.0} ", nameof(TireFollowing));
                    if (detectors[detectorIndex].FinishWalkBlindCondition(remainDist))
                    {
                        // Finishing the first kind of blind move resets the windows and moves to
                        // the next detector. Only a single stage or TireNum 1 without handover
                        // stops here.
                        if (blindMove)
                        {
                            DLog.Log("达到第一次盲走停止距离，停下或开始钻第二对轮胎", nameof(TireFollowing));
                            blindMove = false;
                            _remainAngleList.Clear();
                            _remainDistanceList.Clear();
                            detectorIndex++;
                            if ((detectors.Count == 1 || TireNum == 1) && !EnableHandover)
                            {
                                HardStop();
                                yield return false;
                            }
                        }
                        else if (blindMove2)
                        {
                            DLog.Log("达到第二对轮胎处，停止移动", nameof(TireFollowing));
                            if (!EnableHandover)
                            {
                                HardStop();
                            }
                            yield return false;
                        }
                    }
                    yield return true; continue;
                }

                // The box filter follows the running guess, which moves to each accepted segment's
                // midpoint.
                LineSegment seg = detectors[detectorIndex].DetectFunction(CarDirection, stGuessingX, SetFilters(stGuessingX, stGuessingY));
                if (seg == null)
                {
                    // FirstRotateMaxSpeed stays 0 while nothing is detected and goes back to 5
                    // when a segment appears.
                    DLog.Log("无目标，等待下一帧", nameof(TireFollowing));
                    ctrl.FirstRotateMaxSpeed = 0;
                    yield return true;continue;
                }
                else ctrl.FirstRotateMaxSpeed = 5;


                float desiredThNow = CalculateAngle2YAxis(seg.Src, seg.Dst);
                var centerPoint = new Vector2((seg.Src.X + seg.Dst.X) / 2, (seg.Src.Y + seg.Dst.Y) / 2);
                float centerDistance = (float)Math.Sqrt(Math.Pow(centerPoint.X, 2) + Math.Pow(centerPoint.Y, 2));
                // A segment that is close but tilted beyond TireFollowingAngleIgnoreThr is ignored
                // for this frame. It does not enter any average.
                if (centerDistance < MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingCloseDistance && Math.Abs(desiredThNow) > MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingAngleIgnoreThr)
                {
                    yield return true;continue;
                }
                _remainAngleList.Add(desiredThNow);
                while (_remainAngleList.Count > 10)
                    _remainAngleList.RemoveAt(0);
                desiredTh = _remainAngleList.Average();

                var centerText = centerPoint / 2f;
                _painter.DrawLine(Color.Cyan, Vector2.Zero, centerPoint, false, false, 2);
                _painter.DrawText(Color.Yellow, $"{centerDistance:F3}", centerText.X, centerText.Y);

                // Asks for a 3000-long approach path in the car frame, shifted by the stage's
                // transformation.
                var path = DetectorHelper.GetApproachPath(seg, CoordinateSystem.Car,3000, detectors[detectorIndex].PathTransformation, detectors[detectorIndex].PathTransformationAnchorDistance);
                // With no path, the guess and the track stay as they were until a later frame
                // gives one.
                if (path == null)
                {
                    DLog.Log("no path!", nameof(TireFollowing));
                    NoTarget = true;
                }
                else
                {

                    // Centring the next search box on this midpoint keeps detection locked on the
                    // segment as the car moves.
                    stGuessingX = ((seg.Src + seg.Dst) / 2).X;
                    stGuessingY = ((seg.Src + seg.Dst) / 2).Y;

                    float targetY = path.CarPath.Dst.Y;
                    // Only close, well-aligned frames add to the Y average. Others use the stored
                    // mean if there is one. For example, a window of [10, 12] and a far frame with
                    // targetY 40 gives ay = 11.
                    if (Math.Abs(desiredThNow) < MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingAngleIgnoreThr && centerDistance < MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingCloseDistance)
                    {
                        _targetYList.Add(targetY);
                        while (_targetYList.Count > MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingYAverageFrameCount)
                            _targetYList.RemoveAt(0);
                    }

                    float ay = _targetYList.Count > 0 ? _targetYList.Average() : targetY;
                    Hedingben.ToastText($"target Y:{_targetYList.Count}  {ay}", "target Y");
                    // Keeps the path's end X but replaces its Y with the smoothed value.
                    var adjustY = new Vector2(path.CarPath.Dst.X, ay);
                    _painter.DrawLine(Color.GreenYellow, path.CarPath.Src, adjustY, false, true, 1);

                    // Remaining distance from the car origin along the adjusted path, smoothed
                    // over three frames like the blind distance.
                    float remainDist = (float)CommonUsage.Mathematics.CommonMath.PerpendicularPosition(0, 0, adjustY.X, adjustY.Y, path.CarPath.Src.X, path.CarPath.Src.Y);
                    _remainDistanceList.Add(remainDist);
                    while (_remainDistanceList.Count > 3)
                        _remainDistanceList.RemoveAt(0);
                    remainDist = _remainDistanceList.Average();



                    _painter.DrawText(Color.Green, $"{remainDist:F3}", centerText.X, centerText.Y - 200);
                    if (remainDist < MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingReleaseDistance)
                    {
                        if (detectors[detectorIndex].SrcId != -1 && detectors[detectorIndex].LeaveSrcFunction != null)
                        {
                            detectors[detectorIndex].LeaveSrcFunction(detectors[detectorIndex].SrcId);
                            DLog.Log($"释放预取车点{detectors[detectorIndex].SrcId}", nameof(TireFollowing));
                        }

                    }

                    // For stages before the last, SlowDistance is set to 1. A switch seeds the
                    // blind pose, snapshots the encoders and moves the search guess to the next
                    // stage's start point.
                    if (detectorIndex < detectors.Count - 1)
                    {
                        ctrl.SlowDistance = 1;
                        if (detectors[detectorIndex].SwitchWalkBlindCondition(remainDist))
                        {
                                blindMove = true;
                                lastX = adjustY.X;
                                lastY = adjustY.Y;
                                lastTh = desiredTh + WalkBlindTh;
                            DLog.Log($"切换至第一次盲走时刻目标点:{lastX:F2} " +
                                             $"{lastY:F2} " +
                                             $"{lastTh:F2}", nameof(TireFollowing));
                            _lastLFLEncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFLActualPos;
                            _lastLFREncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFRActualPos;
                            _lastRFLEncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RFLActualPos;
                            _lastRFREncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RFRActualPos;
                            _lastLRLEncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LRLActualPos;
                            _lastLRREncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LRRActualPos;
                            _lastRRLEncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RRLActualPos;
                            _lastRRREncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RRRActualPos;
                            _remainDistanceList.Clear();
                            _targetYList.Clear();
                            stGuessingX = detectors[detectorIndex + 1].StartGuessingX;
                            stGuessingY = detectors[detectorIndex + 1].StartGuessingY;
                            continue;
                        }
                    }
                    else if (detectorIndex == detectors.Count - 1)
                    {
                        if (detectors[detectorIndex].SwitchWalkBlindCondition(remainDist))
                        {
                            blindMove2 = true;
                            lastX = adjustY.X;
                            lastY = adjustY.Y;
                            lastTh = desiredTh + WalkBlindTh;
                            DLog.Log($"切换至最后一次盲走时刻目标点:{lastX:F2} " +
                                             $"{lastY:F2} " +
                                             $"{lastTh:F2}", nameof(TireFollowing));
                            if (detectors.Count == 1)
                            {
                                if (detectors[detectorIndex].SrcId != -1 && detectors[detectorIndex].LeaveSrcFunction != null)
                                {
                                    detectors[detectorIndex].LeaveSrcFunction(detectors[detectorIndex].SrcId);
                                    DLog.Log($"释放预取车点{detectors[detectorIndex].SrcId}", nameof(TireFollowing));
                                }
                            }
                            _lastLFLEncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFLActualPos;
                            _lastLFREncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LFRActualPos;
                            _lastRFLEncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RFLActualPos;
                            _lastRFREncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RFRActualPos;
                            _lastLRLEncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LRLActualPos;
                            _lastLRREncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LRRActualPos;
                            _lastRRLEncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RRLActualPos;
                            _lastRRREncoder = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RRRActualPos;
                            _remainDistanceList.Clear();
                            _targetYList.Clear();
                            continue;
                        }
                    }
                    DLog.Log($"投影点剩余距离:{remainDist:F2}", nameof(TireFollowing));
                    // The follow line runs from the path start to the Y-adjusted end, and replaces
                    // any previous track.
                    var followTrack = new LineTrack(path.CarPath.Src, adjustY);
                    followTrack.CarDirectionBias = CarDirection;
                    ctrl.UpdateTracks(new List<AbstractTrack>
                    {
                        followTrack
                    });
                    NoTarget = false;
                    followTrack = null;                    
                }
                
                // Yields true after every following frame, whether or not a path was found.
                yield return true;
                seg = null;
                path = null;
            }
        }
    }
}
