/*
 * A movement test picks and draws a start and a destination, then drives a LineTracking step with
 * handover enabled, followed by a DstTracker step. Both steps are chained in one local iterator
 * that forwards the running flags and yields false at the end.
 */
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
    /// 测试先直行再终点跟踪
    /// </summary>
    [MovementTest(name = "测试先直行再终点跟踪")]
    public class LineTrackThenDstTrackerTest: MovementTest

    {

        /// <summary>
        /// Public field that is passed into DstTracker.CarDirectionBias when run builds the step.
        /// </summary>
        public float carDirectionBias = 0;

        readonly Painter _painter = UI.GetPainter("LineTrackThenDstTrackerTest");

        private DriveTask _dt;
 
        public override void TestStop()
        {
            _dt?.Stop();
            _painter?.Clear();
        }

        public override void Test()
        {
            //先取两点
            var src = UI.GetPoint("请在上位机选择起点(src)");
            var dst = UI.GetPoint("请在上位机选择终点(dst)");


            // 1) 清空并绘制起点/终点/直线
            _painter.Clear();

            _painter.DrawLine(Color.Cyan, src.X, src.Y, dst.X, dst.Y, false, false, 3, false);

            // 画点：起点 + 终点
            _painter.DrawCircle(Color.LimeGreen, src.X, src.Y, 80f, segments: 100); //src point
            _painter.DrawCircle(Color.OrangeRed, dst.X, dst.Y, 80f, segments: 100); //dst point

            // 画文字标注
            _painter.DrawText(Color.LimeGreen, "src", src.X + 80f, src.Y + 80f);
            _painter.DrawText(Color.OrangeRed, "dst", dst.X + 80f, dst.Y + 80f);


            _dt = new DriveTask(run());
            _dt.Wait();

            // 3) 先直行，再自动做终点跟踪（DstTracker）
            IEnumerable<bool> run()
            {
                // Target is the line distance added to the mean of the two wheel positions. It is
                // read when run first executes, not when the points were picked. With positions
                // 1000 and 1020 and a distance of 3000, the target is 4010.
                var straight = new LineTracking()
                {
                    Target = Conf.LineTrackDistance + (Self.LFLActualPos + Self.LFRActualPos) / 2, //LFL左车轮里程，LFR右车轮里程
                    EnableHandover = true,
                    HandoverDistance = 200,
                    HandoverSpeed = 0.3f,
                }.Get();


                foreach (var running in straight)
                {
                    // Stopping on false drops that value, so the tracker step still runs.
                    if (!running) break;
                    yield return true;
                }


                // InitialSendSpeed of 0.3 is set equal to the line step's HandoverSpeed.
                foreach (var running in new DstTracker()
                {

                    Src = (Vector2)src,
                    Dst = (Vector2)dst,
                    CarDirectionBias = carDirectionBias,
                    InitialSendSpeed = 0.3f
                }.Get())
                {
                    if (!running) break;
                    yield return true;
                }

                yield return false;
            }
        }
    }
}
