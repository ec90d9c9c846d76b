/*
 * A movement test runs one TireFollowing step with a single detector, configured for leaving the
 * car with CarDirection 180, and waits on it. It logs before and after under the TireFollowing
 * tag.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.Pilot;
using FundamentalLib;
using static MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<MultiWheelC.PilotConfig, MultiWheelC.PilotDefinition>;
using MDCSToolBox.Clumsy;

namespace MultiWheelC
{
    /// <summary>
    /// 离车用后雷达识别 独立测试
    /// </summary>
    [MovementTest(name = "离车测试")]
    public class LeaveCar : MovementTest
    {
        private DriveTask _dt;

        public override void TestStop()
        {
            _dt?.Stop();
        }

        public override void Test()
        {
            DLog.Log("开始离车测试，用后雷达识别", "TireFollowing");

            // Each guess range is half the matching filter dimension; a filter length of 1000
            // gives a GuessRangeX of 500. The controller delegate builds a new ChassisController
            // every time it is invoked.
            var following = new TireFollowing
            {
                GetController = () => new ChassisController().Get(),
                GuessRangeX = Conf.TireFilterLength / 2,
                GuessRangeY = Conf.TireFilterWidth / 2,
                detectors = new List<TireFollowing.DetectorDefinition>{
                    new TireFollowing.DetectorDefinition
                    {
                        // The first delegate argument is discarded; only the last detected x and
                        // the filters go to TireDetect.Detect. The starting guess x is the negated
                        // stage-2 value. The path transformation takes its x from the leave-car
                        // setting but its y from the general back-lidar setting.
                        DetectFunction = (_, lastDetectX, filters) => TireDetect.Detect(lastDetectX, filters),
                        StartGuessingX = -Conf.TireFollowingStage2GuessX,
                        StartGuessingY = 0,
                        SwitchWalkBlindCondition = rd => rd <= Conf.TireFollowingLeaveCarWalkBlindSwitchingDistance,
                        FinishWalkBlindCondition = rd => rd <= Conf.TireFollowingWalkBlindFinishDistance,
                        PathTransformation = new Tuple<float, float, float>(Conf.TireFollowingLeaveCarBackLidarPathTransformationX, Conf.TireFollowingBackLidarPathTransformationY, 0)
                    }
                },
                CarDirection = 180,
                SlowDistance = Conf.TireFollowingSlowDistance,
                MaxSpeed = Conf.TireFollowingMaxSpeed,
                WalkBlindTh = 0,
                TireNum = 1
            };

            _dt = new DriveTask(following.Get());
            _dt.Wait();

            DLog.Log("结束离车测试", "TireFollowing");
        }






    }
}
