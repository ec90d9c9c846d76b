/*
 * Runs a two-stage tire-following drive after the operator picks which lidar to use. Input 1
 * selects the front lidar; any other whole number selects the rear. The rear choice flips the sign
 * of each stage's starting X guess, turns CarDirection to 180, and picks the rear-lidar path
 * offsets and blind-walk threshold. Each stage detects through TireDetect.Detect, so detection
 * settings are shared with the standalone tire detection test. The drive runs in a DriveTask that
 * Test waits on.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.ClumsyDance.Detectors;
using FundamentalLib;
using MDCSToolBox.Clumsy.MotionControllers;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace MultiWheelC
{
    [MovementTest(name = "钻车测试")]
    public class FollowTire : MovementTest
    {
        /// <summary>
        /// Stored so TestStop can stop the drive while Test is waiting on it; it stays null if the
        /// input could not be parsed.
        /// </summary>
        private DriveTask _dt;

        public override void TestStop()
        {
            _dt?.Stop();
        }

        public override void Test()
        {
            // Non-numeric input ends the test before any logging or driving.
            if (!int.TryParse(UI.GetInput("1是用前雷达识别，2是用后雷达识别", ""), out int Lidar)) return;

            string LidarName = Lidar == 1 ? "前雷达" : "后雷达";
            DLog.Log($"开始钻车测试，用{LidarName}识别", "TireFollowing") ;
            var proc = new TireFollowing()
            {
                GetController = () => new ChassisController().Get(),
                GuessRangeX = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterLength / 2.0f,
                GuessRangeY = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterWidth / 2.0f,
                detectors = new List<TireFollowing.DetectorDefinition>()
            {
                //第一阶段
                new TireFollowing.DetectorDefinition ()
                {
                    // The first lambda argument is ignored; only the last detected X and the
                    // filters reach the detector, along with the lidar choice.
                    DetectFunction = (_, lastDetectX, filters)=>
                    TireDetect.Detect(lastDetectX, filters, Lidar == 1),

                    StartGuessingX =  Lidar==1?MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingStage1GuessX :  -MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingStage1GuessX,
                    StartGuessingY = 0,
                    SwitchWalkBlindCondition = rd => rd <= MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingWalkBlindSwitchingDistance,
                    FinishWalkBlindCondition = rd => rd <= MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingWalkBlindFinishDistance,
                    PathTransformation = new Tuple<float, float, float>(Lidar==1?MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingFrontLidarPathTransformationX :MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingBackLidarPathTransformationX, Lidar==1?MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingFrontLidarPathTransformationY:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingBackLidarPathTransformationY, 0), // 激光系到车体系的量
                },
                //第二阶段
                new TireFollowing.DetectorDefinition ()
                {
                    DetectFunction = (_, lastDetectX, filters)=>
                    TireDetect.Detect( lastDetectX, filters, Lidar == 1),
                    StartGuessingX = Lidar == 1?MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingStage2GuessX : -MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingStage2GuessX,
                    StartGuessingY = 0,
                    SwitchWalkBlindCondition = rd => rd <= MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingWalkBlindSwitchingDistance,
                    FinishWalkBlindCondition = rd => rd <= MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingWalkBlindFinishDistance,
                    PathTransformation = new Tuple<float, float, float>(Lidar==1?MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingFrontLidarPathTransformationX :MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingBackLidarPathTransformationX, Lidar==1?MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingFrontLidarPathTransformationY:MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingBackLidarPathTransformationY, 0), // 激光系到车体系的量
                }
            },
                CarDirection = Lidar == 1?0: 180,//0车头朝前
                SlowDistance = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingSlowDistance,
                MaxSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingMaxSpeed,

                TireNum = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingTireNum,// 多圈跟随检测圈数
 
                WalkBlindTh = Lidar == 1? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingFrontLidarWalkBlindTh : MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFollowingBackLidarWalkBlindTh,
            };
            // The closing log line is written only after Wait returns.
            _dt = new DriveTask(proc.Get(), null, true);
            _dt.Wait();
            DLog.Log("结束钻车测试", "TireFollowing");
        }
    }
}
