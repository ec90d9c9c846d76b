/*
 * A movement test asks for a start and a destination point, draws them on its painter, then runs
 * one DriveTask. That task is built from a local iterator that chains a leave-car TireFollowing
 * step and a DstTracker step. The overlay stays until TestStop clears it. The chaining forwards
 * each step's running flags and moves on to the next step once a step yields false or ends. It
 * finishes with a single false.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using System.Numerics;
using static MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<MultiWheelC.PilotConfig, MultiWheelC.PilotDefinition>;
using ClumsyCore.Utilities;
using System.Drawing;

namespace MultiWheelC
{
    /// <summary>
    /// 测试先离车再终点跟踪
    /// </summary>
    [MovementTest(name = "测试先离车再终点跟踪")]
    public class LeaveCarThenDstTrackerTest : MovementTest
    {
        readonly Painter _painter = UI.GetPainter("LeaveCarThenDstTrackerTest");

        private DriveTask _dt;



        public override void TestStop()
        {
            _dt?.Stop();
            _painter?.Clear();
        }


        public override void Test()
        {
            //先取两点
            var src = UI.GetPoint("请在上位机选择离车后起点(src)");
            var dst = UI.GetPoint("请在上位机选择终点(dst)");

            // 1) 清空并绘制起点/终点/直线
            _painter.Clear();

            // Draws a cyan line from src to dst, then 80-unit circles, and puts each label 80
            // units off its point on both axes.
            _painter.DrawLine(Color.Cyan, src.X, src.Y, dst.X, dst.Y, false, false, 3, false);

            // 画点：起点 + 终点
            _painter.DrawCircle(Color.LimeGreen, src.X, src.Y, 80f, segments: 100); //src point
            _painter.DrawCircle(Color.OrangeRed, dst.X, dst.Y, 80f, segments: 100); //dst point

            // 画文字标注
            _painter.DrawText(Color.LimeGreen, "src", src.X + 80f, src.Y + 80f);
            _painter.DrawText(Color.OrangeRed, "dst", dst.X + 80f, dst.Y + 80f);


            // run is a local iterator, so nothing inside it, including building the TireFollowing
            // step, happens until the DriveTask enumerates it. src and dst are captured from this
            // method.
            _dt = new DriveTask(run());
            _dt.Wait();

            // 3) 先离车，再自动做终点跟踪（DstTracker）
            IEnumerable<bool> run()
            {
                // This is the same TireFollowing configuration as the standalone leave-car test:
                // one detector, CarDirection 180 and one tire.
                var following = new TireFollowing
                {
                    GetController = () => new ChassisController().Get(),
                    GuessRangeX = Conf.TireFilterLength / 2,
                    GuessRangeY = Conf.TireFilterWidth / 2,
                    detectors = new List<TireFollowing.DetectorDefinition>{
                    new TireFollowing.DetectorDefinition
                    {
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
                foreach (var running in following.Get())
                {
                    // A false from the step ends forwarding without passing that false on, so the
                    // sequence continues into the tracker.
                    if (!running) break;
                    yield return true;
                }

                // CarDirectionBias is fixed at 180 here.
                foreach (var running in new DstTracker()
                {

                    Src = (Vector2)src,
                    Dst = (Vector2)dst,
                    CarDirectionBias = 180f,

                }.Get())
                {
                    if (!running) break;
                    yield return true;
                }

                // Yielded once after both steps, as the final not-running value.
                yield return false;
            }

        }
    }
}
