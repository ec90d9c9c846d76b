/*
 * Exposes blocking motion commands and configuration setters for one multi-wheel vehicle. Most
 * motion methods build a step generator (sleep, in-place rotation, tire following, destination
 * tracking, fleet crab or curve walk, clamping), wrap it in a DriveTask and block on Wait until it
 * ends. The setters write straight onto the shared PilotDefinition.Self state, and the motion code
 * reads its tuning from PilotDefinition.Conf. Motion methods that take a destination id spin on
 * TryLock until that point is locked, and release the source point with Leave, either through a
 * detector's LeaveSrcFunction or after the drive ends. SetLocation instead queues a job that polls
 * an HTTP endpoint.
 */
using ClumsyCore;
using ClumsyDance.ClumsyWalk;
using ClumsyDance.ClumsyWalk.Detectors;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using MDCSToolBox.Clumsy.AgvInterfaces;
using MDCSToolBox.Clumsy.MotionControllers;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Clumsy.Tracks;
using MDCSToolBox.Commons.Controllers;
using FundamentalLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Numerics;
using System.Threading;

namespace MultiWheelC
{
    /// <summary>
    /// 每个Agv都应该有一个独立的实例
    /// </summary>
    public partial class AGV : MultiWheelInterface
    {
        public float baseSpeed = 0;

        /// <summary>
        /// Builds a new controller from a fresh ChassisController on every call, so callers do not
        /// share one instance.
        /// </summary>
        public override AbstractGeometricController GetController()
        {
            return new ChassisController().Get();
        }

        /// <summary>
        /// Returns a new tracker on each call; no state carries over between callers.
        /// </summary>
        public override MultiWheelMagTracker GetMagController()
        {
            return new MultiWheelMagTracker();
        }

        /// <summary>
        /// Returns a new controller on each call, like the other factory overrides.
        /// </summary>
        public override NaiveMagnetController GetNaiveMagnetController()
        {
            return new NaiveMagnetController();
        }

        /// <summary>
        /// 睡眠 跑空步
        /// </summary>
        public void Sleep(float s)
        {
            // Wait blocks the calling thread until the Sleep generator has run for s seconds, so
            // later commands on this thread start only after it ends.
            var dt = new DriveTask(new Sleep { Second = s}.Get());
            dt.Wait();
        }

        /// <summary>
        /// 舵轮用不到
        /// </summary>
        public void ControlChargePort(bool open)
        {
            DLog.Log($"call ControlChargePort({open})");
            // Only records the request on the shared pilot state; nothing is driven here.
            PilotDefinition.Self.OpenChargeByClumsy = open;
        }

        public void SwitchLidarArea(int area)
        {
            DLog.Log($"call SwitchLidarArea({area})");
            // Stores the area on the shared pilot state without validation; whatever reads
            // AreaChoose applies it.
            PilotDefinition.Self.AreaChoose = area;
        }

        public void SwitchIoArea(int area)
        {
            // -1 leaves the current IO area unchanged; any other value, including other negatives,
            // is written through.
            if (area != -1)
                PilotDefinition.Self.IOObstacleArea = area;
        }

        /// <summary>
        /// 原地旋转至绝对角
        /// </summary>
        /// <param name="target">绝对角</param>
        public void RotateToTarget(float target)
        {
            // PidparamsRead is a lambda, so the TireFollowingTh* values are read from
            // PilotDefinition.Conf each time it is invoked, not when this object is built;
            // in-place rotation reuses the tire-following theta gains.
            var dt = new DriveTask(new MultiWheelRotateInPlace
            {
                AngleTarget = target,
                PidparamsRead = () => new PIDParams
                {
                    Kp = PilotDefinition.Conf.TireFollowingThkp,
                    Ki = PilotDefinition.Conf.TireFollowingThki,
                    Kd = PilotDefinition.Conf.TireFollowingThkd,
                    DeadZone = PilotDefinition.Conf.TireFollowingThDeadZone,
                    SpeedAccPerSec = PilotDefinition.Conf.TireFollowingThSpeedAccPerSec,
                    OutputUpperThreshold = PilotDefinition.Conf.TireFollowingThThresh,
                    MaxI = PilotDefinition.Conf.TireFollowingThMaxI,
                }
            }.Get());
            dt.Wait();
        }

        /// <summary>
        /// 钻对轮胎
        /// </summary>
        /// <param name="frontLidarDetect">true：前雷达钻对轮胎 false：后雷达钻对轮胎</param>
        /// <param name="srcId">放车点</param>
        /// <param name="dstId">取货点</param>
        public void TireFollowing(int tireNum, bool frontLidarDetect, int srcId, int dstId)
        {

            // Polls every 50 ms with no timeout. The lock is taken before tireNum is checked, so
            // it is held even when the call then returns without moving.
            while (!TryLock(dstId))
            {
                Thread.Sleep(50);
            }
            DLog.Log($"锁点{dstId}完成", "TireFollowing");

            string lidarName = frontLidarDetect ? "前雷达" : "后雷达";
            DLog.Log($"开始钻车动作，通过{lidarName}识别结果钻{tireNum}对轮胎", "TireFollowing");
            // Only 1 or 2 pairs are accepted; any other count logs and returns without driving or
            // releasing anything.
            if (tireNum != 1 && tireNum != 2)
            {
                DLog.Log($"TireNum必须是1或2 (当前输入:{tireNum})", "TireFollowing");
            }
            else if (PilotDefinition.Self.GhostMode)
            {
                // Ghost mode only simulates timing: it prints progress, sleeps 6 s in total (1000
                // + 1000 + 2000 + 2000 ms) and releases srcId, without creating a DriveTask.
                while (!TryLock(dstId))
                {
                    Console.WriteLine($"等待锁取货点中...");
                    Thread.Sleep(200);
                }
                Console.WriteLine($"锁点{dstId}完成");
                Thread.Sleep(1000);

                Console.WriteLine($"开始钻车动作，通过{lidarName}识别结果钻{tireNum}对轮胎");
                Thread.Sleep(1000);

                Leave(srcId);
                Console.WriteLine($"开始第一段盲走，此时释放预取货点{srcId}");
                Thread.Sleep(2000);

                Thread.Sleep(2000);
                Console.WriteLine($"结束钻车动作");
            }
            else
            {
                // One detector per tire pair. Only the first carries LeaveSrcFunction, SrcId and
                // DstId, so releasing the source is tied to the first stage. The guess X flips
                // sign with the lidar side: a Stage1GuessX of 1500 becomes -1500 when the back
                // lidar is used. The path transformation takes the front or back X/Y pair from
                // config, with zero rotation.
                var detectors = new List<TireFollowing.DetectorDefinition>()
                {
                    new TireFollowing.DetectorDefinition()
                    {
                        DetectFunction = (a, lastDetectX, filters) => TireDetect.Detect(lastDetectX, filters, frontLidarDetect),
                        StartGuessingX = frontLidarDetect ? PilotDefinition.Conf.TireFollowingStage1GuessX : -PilotDefinition.Conf.TireFollowingStage1GuessX,
                        StartGuessingY = 0,
                        SwitchWalkBlindCondition = (rd) => rd <= PilotDefinition.Conf.TireFollowingWalkBlindSwitchingDistance,
                        FinishWalkBlindCondition = (rd) => rd <= PilotDefinition.Conf.TireFollowingWalkBlindFinishDistance,
                        PathTransformation = new Tuple<float, float, float>(
                            frontLidarDetect ? PilotDefinition.Conf.TireFollowingFrontLidarPathTransformationX : PilotDefinition.Conf.TireFollowingBackLidarPathTransformationX,
                            frontLidarDetect ? PilotDefinition.Conf.TireFollowingFrontLidarPathTransformationY : PilotDefinition.Conf.TireFollowingBackLidarPathTransformationY,
                            0),
                        LeaveSrcFunction = Leave,
                        SrcId = srcId,
                        DstId = dstId
                    },
                    new TireFollowing.DetectorDefinition()
                    {
                        DetectFunction = (a, lastDetectX, filters) => TireDetect.Detect(lastDetectX, filters, frontLidarDetect),
                        StartGuessingX = frontLidarDetect ? PilotDefinition.Conf.TireFollowingStage2GuessX : -PilotDefinition.Conf.TireFollowingStage2GuessX,
                        StartGuessingY = 0,
                        SwitchWalkBlindCondition = (rd) => rd <= PilotDefinition.Conf.TireFollowingWalkBlindSwitchingDistance,
                        FinishWalkBlindCondition = (rd) => rd <= PilotDefinition.Conf.TireFollowingWalkBlindFinishDistance,
                        PathTransformation = new Tuple<float, float, float>(
                            frontLidarDetect ? PilotDefinition.Conf.TireFollowingFrontLidarPathTransformationX : PilotDefinition.Conf.TireFollowingBackLidarPathTransformationX,
                            frontLidarDetect ? PilotDefinition.Conf.TireFollowingFrontLidarPathTransformationY : PilotDefinition.Conf.TireFollowingBackLidarPathTransformationY,
                            0),
                    },
                };
                DLog.Log($"钻胎为{tireNum}", "TireFollowing");
                // The guess range is half the filter size on each axis: a TireFilterLength of 800
                // gives ±400 in X. CarDirection 0 means front lidar leading; 180 means back lidar
                // leading.
                var following = new TireFollowing
                {
                    GetController = () => new ChassisController().Get(),
                    GuessRangeX = PilotDefinition.Conf.TireFilterLength / 2,
                    GuessRangeY = PilotDefinition.Conf.TireFilterWidth / 2,
                    detectors = detectors,

                    SlowDistance = PilotDefinition.Conf.TireFollowingSlowDistance,
                    MaxSpeed = PilotDefinition.Conf.TireFollowingMaxSpeed,
                    TireNum = tireNum,
                    CarDirection = frontLidarDetect ? 0 : 180,

                    WalkBlindTh = frontLidarDetect ? PilotDefinition.Conf.TireFollowingFrontLidarWalkBlindTh : PilotDefinition.Conf.TireFollowingBackLidarWalkBlindTh,
                };

                // Blocks until the following generator completes.
                var dt = new DriveTask(following.Get());
                dt.Wait();
                DLog.Log("钻车动作结束", "TireFollowing");
            }
        }

        /// <summary>
        /// 离开车底
        /// </summary>
        public void LeaveCar(int srcId, float srcX, float srcY, int dstId, float dstX, float dstY)
        {
            // Same lock wait as TireFollowing: it polls every 50 ms until dstId is locked.
            while (!TryLock(dstId))
            {
                Thread.Sleep(50);
            }
            DLog.Log($"锁点{dstId}完成", "TireFollowing");

            DLog.Log("开始钻车动作，通过后雷达识别结果钻1对轮胎", "TireFollowing");
            // The cast throws if the chassis is not a MultiWheelChassis. The origin bias is zeroed
            // before following starts, so detection and tracking use the unbiased chassis origin.
            var chassis = (MultiWheelChassis)PilotDefinition.Chassis;
            chassis.SetOriginBias(0, 0, 0);

            // Uses a single back-lidar detector with its own switching distance and X transform,
            // but the regular back-lidar Y transform. The speed is capped at 0.25, handover is
            // enabled at 200 with speed 0.3, and WalkBlindTh is 0.
            var following = new TireFollowing
            {
                GetController = () => new ChassisController().Get(),
                GuessRangeX = PilotDefinition.Conf.TireFilterLength / 2,
                GuessRangeY = PilotDefinition.Conf.TireFilterWidth / 2,
                detectors = new List<TireFollowing.DetectorDefinition>()
                {
                    new TireFollowing.DetectorDefinition
                    {
                        DetectFunction = (a, lastDetectX, filters) => TireDetect.Detect(lastDetectX, filters, false),
                        StartGuessingX = -PilotDefinition.Conf.TireFollowingStage2GuessX,
                        StartGuessingY = 0,
                        SwitchWalkBlindCondition = (rd) => rd <= PilotDefinition.Conf.TireFollowingLeaveCarWalkBlindSwitchingDistance,
                        FinishWalkBlindCondition = (rd) => rd <= PilotDefinition.Conf.TireFollowingWalkBlindFinishDistance,
                        PathTransformation = new Tuple<float, float, float>(
                            PilotDefinition.Conf.TireFollowingLeaveCarBackLidarPathTransformationX,
                            PilotDefinition.Conf.TireFollowingBackLidarPathTransformationY,
                            0),
                        LeaveSrcFunction = Leave,
                        SrcId = srcId,
                        DstId = dstId
                    },
                },

                CarDirection = 180,
                SlowDistance = PilotDefinition.Conf.TireFollowingSlowDistance,
                MaxSpeed = 0.25f,

                EnableHandover = true,
                HandoverDistance = 200f,
                HandoverSpeed = 0.3f,

                WalkBlindTh = 0,
                TireNum = 1
            };

            // Chains two generators into one DriveTask. Each true step of the following stage is
            // passed on, and the first false ends that stage. DstTracker is then run the same way,
            // and a final false is yielded after both.
            IEnumerable<bool> LeaveThenTrack()
            {
                foreach (var item in following.Get())
                {
                    if (!item)
                        break;
                    yield return true;
                }

                DLog.Log($"释放锁点{srcId}完成", "TireFollowing");
                DLog.Log("离车TireFollowing结束，开始DstTracker", "TireFollowing");

                // Tracks from the given source to destination coordinates, with the same 180
                // direction bias the following stage used as CarDirection.
                foreach (var item in new DstTracker
                {
                    Src = new Vector2(srcX, srcY),
                    Dst = new Vector2(dstX, dstY),
                    CarDirectionBias = 180,
                    InitialSendSpeed = 0.3f,
                }.Get())
                {
                    if (!item)
                        break;
                    yield return true;
                }

                yield return false;
            }

            var dt = new DriveTask(LeaveThenTrack());
            dt.Wait();
            DLog.Log("离车动作1结束", "TireFollowing");
        }

        /// <summary>
        /// 离开车底
        /// </summary>
        public void LineTracking(int srcId, float srcX, float srcY, int dstId, float dstX, float dstY)
        {
            // Locks dstId first, then zeroes the origin bias before any tracking, as LeaveCar
            // does.
            while (!TryLock(dstId))
            {
                Thread.Sleep(50);
            }
            var chassis = (MultiWheelChassis)PilotDefinition.Chassis;
            chassis.SetOriginBias(0, 0, 0);
            DLog.Log($"锁点{dstId}完成", "TireFollowing");

            // Unlike LeaveCar, this iterator enumerates an inner DriveTask and forwards every item
            // unchanged, including false ones, then yields a final true.
            IEnumerable<bool> TrackToDst()
            {
                foreach (var item in new DriveTask(new DstTracker
                {
                    Src = new Vector2(srcX, srcY),
                    Dst = new Vector2(dstX, dstY),
                    CarDirectionBias = 180,
                    InitialSendSpeed = 0.3f,
                }.Get()))
                {
                    yield return item;
                }

                yield return true;
            }

            // The outer DriveTask drives the iterator, which in turn pulls items from the inner
            // DriveTask over DstTracker.
            DriveTask dt = new DriveTask(TrackToDst());
            dt.Wait();
            DLog.Log("离车动作2结束", "TireFollowing");
        }

        public void DriverAble()
        {
            // Blocks until the enable sequence completes; the log is written only after Wait
            // returns.
            DriveTask dt = new DriveTask(new DriverAble().Get());
            dt.Wait();
            DLog.Log("驱动器上使能完成", "TireFollowing");
        }

        public void DriverDisable()
        {
            // Blocks until the disable sequence completes, mirroring DriverAble.
            DriveTask dt = new DriveTask(new DriverDisable().Get());
            dt.Wait();
            DLog.Log("驱动器下使能完成", "TireFollowing");
        }

        public void ClamptoTarget(bool close)
        {
            // Ghost mode only waits 2 s and prints, with no arm motion. Otherwise close = true
            // drives both arms to their upper positions, and false drives them to their lower
            // positions.
            if (PilotDefinition.Self.GhostMode)
            {
                Thread.Sleep(2000);
                Console.WriteLine("夹抱完成");
            }
            else
            {
                new DriveTask(new ClampToTarget
                {
                    LeftClampTarget = close ? PilotDefinition.Self.LeftArmUpperPos : PilotDefinition.Self.LeftArmLowerPos,
                    RightClampTarget = close ? PilotDefinition.Self.RightArmUpperPos : PilotDefinition.Self.RightArmLowerPos,
                }.Get()).Wait();
            }
        }

        public void FleetCrabWalk(float srcX, float srcY, int srcId, float dstX, float dstY, int dstId, float speed)
        {
            // Straight-line distance in the same units as the coordinates. Anything up to 1 aborts
            // before locking or releasing: src (0,0) to dst (0.6,0.8) gives len 1 and returns.
            float dx = dstX - srcX;
            float dy = dstY - srcY;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len <= 1f)
            {
                DLog.Log($"FleetCrabWalk abort: path length is too short.", "FleetCrabDbg");
                return;
            }

            PilotDefinition p = PilotDefinition.Self;
            float centerX, centerY, centerTh;
            // Tries the center computed from fleet members first and falls back to SLAM. The walk
            // aborts only if both fail, and it does so before any point is locked.
            if (!p.TryGetFleetCenterFromMembers(out centerX, out centerY, out centerTh) &&
                !p.TryGetFleetCenterFromSlam(out centerX, out centerY, out centerTh))
            {
                DLog.Log($"FleetCrabWalk abort: failed to read fleet center.", "FleetCrabDbg");
                Hedingben.ToastText("FleetCrab requires master localization", "FleetCrab");
                return;
            }

            // Path heading in degrees from Atan2, normalized by RoundTh: dx = 0, dy = 1000 gives
            // 90. crabAngle is that heading diffed against the fleet center heading.
            // bodyToPathAngle diffs it against the configured world heading of the body.
            float pathAngle = (float)CommonMath.RoundTh((float)(Math.Atan2(dy, dx) / Math.PI * 180d));
            float crabAngle = (float)CommonMath.ThDiff(pathAngle, centerTh);
            float targetBodyWorldHeading = (float)CommonMath.RoundTh(PilotDefinition.Conf.FleetCrabBodyWorldHeadingDeg);
            float bodyToPathAngle = (float)CommonMath.ThDiff(pathAngle, targetBodyWorldHeading);
            DLog.Log($"call FleetCrabWalk(src=({srcX:0},{srcY:0},id:{srcId}), dst=({dstX:0},{dstY:0},id:{dstId}), " +
                $"len={len:0.0}, speed={speed:0.000}, pathAngle={pathAngle:0.0}, " +
                $"center=({centerX:0},{centerY:0},{centerTh:0.0}), crabAngle={crabAngle:0.0}, " +
                $"targetBodyWorld={targetBodyWorldHeading:0.0}, bodyToPath={bodyToPathAngle:0.0})",
                "FleetCrabDbg");

            // -1 means no destination point to lock.
            if (dstId != -1)
            {
                while (!TryLock(dstId))
                    Thread.Sleep(50);
                DLog.Log($"锁点{dstId}完成", "FleetCrabDbg");
            }

            // Crab geometry comes from the angles computed above; the acceleration, slowing and
            // finish behaviour all come from FleetCrab* config.
            var fleetCrabWalk = new FleetCrabWalk
            {
                CrabAngleDeg = crabAngle,
                BodyToPathAngleDeg = bodyToPathAngle,
                CrabLengthMm = len,
                CrabSpeed = speed,
                FleetCrabAccel = PilotDefinition.Conf.FleetCrabAccel,
                FleetCrabStartAccel = PilotDefinition.Conf.FleetCrabStartAccel,
                FleetCrabSlowDistance = PilotDefinition.Conf.FleetCrabSlowDistance,
                FleetCrabFinishDistance = PilotDefinition.Conf.FleetCrabFinishDistance,
                FleetCrabFinishSpeed = PilotDefinition.Conf.FleetCrabFinishSpeed,
                FleetCrabSlowingPow = PilotDefinition.Conf.FleetCrabSlowingPow,
                GcpThetaThreshold = PilotDefinition.Conf.FleetCrabGcpThetaThreshold,
            };

            // finally releases srcId even if the walk throws; srcId -1 skips the release.
            try
            {
                var dt = new DriveTask(fleetCrabWalk.Get());
                dt.Wait();
            }
            finally
            {
                if (srcId != -1)
                {
                    Leave(srcId);
                    DLog.Log($"释放放车点{srcId}", "FleetCrabDbg");
                }
            }
        }

        public void FleetCurveWalk(float srcX, float srcY, int srcId, float dstX, float dstY, int dstId,
            float speed, params float[] trackTypeInfo)
        {
            // Expected layout: [trackType, controlPointNum, then one x,y pair per control point].
            // Fewer than two entries, or a null array, aborts.
            if (trackTypeInfo == null || trackTypeInfo.Length < 2)
            {
                DLog.Log($"FleetCurveWalk abort: invalid trackTypeInfo, expected Bezier type info.", "FleetCurveDbg");
                Hedingben.ToastText("FleetCurve invalid trackTypeInfo", "FleetCurve");
                return;
            }

            // The float is truncated to int, so 2.7 also counts as type 2; only type 2 continues.
            int trackType = (int)trackTypeInfo[0];
            if (trackType != 2)
            {
                DLog.Log($"FleetCurveWalk abort: unsupported trackType={trackType}, only Bezier(type=2) is supported.", "FleetCurveDbg");
                Hedingben.ToastText("FleetCurve only supports Bezier trackType=2", "FleetCurve");
                return;
            }

            // Each control point takes two floats after the two header entries: 3 points need at
            // least 2 + 3*2 = 8 entries. Fewer than 3 points also aborts.
            int controlPointNum = (int)trackTypeInfo[1];
            int requiredLength = 2 + controlPointNum * 2;
            if (controlPointNum < 3 || trackTypeInfo.Length < requiredLength)
            {
                DLog.Log($"FleetCurveWalk abort: invalid Bezier trackTypeInfo. controlPointNum={controlPointNum}, " +
                    $"length={trackTypeInfo.Length}, expected>={requiredLength}.", "FleetCurveDbg");
                Hedingben.ToastText("FleetCurve invalid Bezier trackTypeInfo", "FleetCurve");
                return;
            }

            BezierTrack bezierTrack;
            // Any exception while building the track aborts the walk before any lock is taken.
            try
            {
                bezierTrack = ProcessTrackTypeInfo(srcX, srcY, dstX, dstY, trackTypeInfo) as BezierTrack;
            }
            catch (Exception ex)
            {
                DLog.Log("FleetCurveWalk abort: failed to process trackTypeInfo. " + ex.Message, "FleetCurveDbg");
                Hedingben.ToastText("FleetCurve failed to process track", "FleetCurve");
                return;
            }

            // The as cast yields null when another track type comes back, which aborts here.
            if (bezierTrack == null)
            {
                DLog.Log($"FleetCurveWalk abort: ProcessTrackTypeInfo did not return BezierTrack.", "FleetCurveDbg");
                Hedingben.ToastText("FleetCurve requires BezierTrack", "FleetCurve");
                return;
            }

            // Speed and a zero direction bias are set on the track and again on FleetCurveWalk
            // below.
            bezierTrack.Speed = speed;
            bezierTrack.CarDirectionBias = 0f;
            DLog.Log($"call FleetCurveWalk(src=({srcX:0},{srcY:0},id:{srcId}), dst=({dstX:0},{dstY:0},id:{dstId}), " +
                $"speed={speed:0.000}, trackType={trackType}, controls={controlPointNum}, track={bezierTrack.GetType().Name}, " +
                $"carDirectionBias=0.0)",
                "FleetCurveDbg");

            // As in FleetCrabWalk, dstId -1 skips locking; otherwise the method polls every 50 ms
            // until the lock is held.
            if (dstId != -1)
            {
                while (!TryLock(dstId))
                    Thread.Sleep(50);
                DLog.Log($"閿佺偣{dstId}瀹屾垚", "FleetCurveDbg");
            }

            // Slowing and finish settings come from FleetCurve* config, but the theta threshold
            // and start-sync timeout are read from FleetCrab* config.
            var fleetCurveWalk = new FleetCurveWalk
            {
                Track = bezierTrack,
                CurveSpeed = speed,
                CarDirectionBias = 0f,
                SlowDistance = PilotDefinition.Conf.FleetCurveSlowDistance,
                FinishDistance = PilotDefinition.Conf.FleetCurveFinishDistance,
                FinishSpeed = PilotDefinition.Conf.FleetCurveFinishSpeed,
                SlowingPow = PilotDefinition.Conf.FleetCurveSlowingPow,
                GcpThetaThreshold = PilotDefinition.Conf.FleetCrabGcpThetaThreshold,
                StartSyncTimeoutSec = PilotDefinition.Conf.FleetCrabStartSyncTimeoutSec,
            };

            // srcId is released in finally, whether the walk ends normally or throws, unless it is
            // -1.
            try
            {
                var dt = new DriveTask(fleetCurveWalk.Get());
                dt.Wait();
            }
            finally
            {
                if (srcId != -1)
                {
                    Leave(srcId);
                    DLog.Log($"release srcId={srcId}", "FleetCurveDbg");
                }
            }
        }

        /// <summary>
        /// 修改避障距离(停障距，限障距)
        /// </summary>
        public void ChangeAvoidanceDistance(float stopDistance, float slowDistance)
        {
            // Both distances are stored as given, with no range or order check between stop and
            // slow distance.
            DLog.Log($"call ChangeAvoidanceDistance({stopDistance},{slowDistance})");
            PilotDefinition.Self.SlowDistance = slowDistance;
            PilotDefinition.Self.StopDistance = stopDistance;
        }

        public void ChangeAvoidanceParam(float length = -1, float width = -1)
        {
            // The -1 defaults are written through as-is; how a negative size is treated is up to
            // whatever reads CarLength and CarWidth.
            PilotDefinition.Self.CarLength = length;
            PilotDefinition.Self.CarWidth = width;
        }

        public void SetLocation(float x, float y, float th)
        {
            DLog.Log($"call SetLocation({x},{y},{th})");
            Console.WriteLine($"call SetLocation({x},{y},{th})");
            // The work is queued, so SetLocation returns before the location is applied. Each pass
            // sends a blocking GET with a new HttpClient, waits 500 ms, then parses the reply. The
            // loop repeats until l_step equals 2. A null reply or any other step value repeats the
            // request, and a failed request throws out of the queued action.
            Queue(() =>
            {
                while (true)
                {
                    using var client = new HttpClient();
                    var result = client.GetStringAsync($"http://{PilotDefinition.Conf.DetourEndpoint}/setLocation?" +
                            $"x={x}&y={y}&th={th}").Result;

                    Thread.Sleep(500);
                    Console.WriteLine("SetLocation str="+ result);
                    var res = JsonConvert.DeserializeObject<SetLocationRes>(result);
                    Console.WriteLine(res?.l_step);
                    if (res != null && res.l_step == 2)
                        break;
                }
            });
        }
    }
}
