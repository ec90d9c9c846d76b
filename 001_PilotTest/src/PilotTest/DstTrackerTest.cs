/*
 * Two movement tests run a DstTracker step between two points picked in the UI. They differ only
 * in the carDirectionBias they pass: 0 for the forward test and 180 for the reverse one. Each
 * clears its painter before driving and again when stopped. Each also keeps the task in a field so
 * that TestStop can end it.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using System.Numerics;
using static MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<MultiWheelC.PilotConfig, MultiWheelC.PilotDefinition>;
using ClumsyCore.Utilities;



namespace MultiWheelC
{
    /// <summary>
    /// 测试前进终点跟踪动作
    /// </summary>
    [MovementTest(name = "测试终点跟踪动作-前进")]
    public class DstTrackerForward : MovementTest

    {
        //用于判断是否通过鼠标取点
        public bool UseInteractivePick = true;

        /// <summary>
        /// Passed unchanged to DstTracker.CarDirectionBias when Test builds the step.
        /// </summary>
        public float carDirectionBias = 0;


        public float srcX;
        public float srcY;
        public float dstX;
        public float dstY;


        /// <summary>
        /// Both tests request a painter under the same name.
        /// </summary>
        readonly Painter _painter = UI.GetPainter("DstTrackerTest");

        private DriveTask _dt;

        public override void TestStop()
        {
            _dt?.Stop();
            _painter?.Clear();
        }

        public override void Test()
        {
            // The points are requested in order, start then destination, and converted to Vector2
            // for the tracker.
            var src = UI.GetPoint("point1");
            var dst = UI.GetPoint("point2");
            _painter.Clear();
            _dt = new DriveTask(new DstTracker()
            {
                Src = (Vector2)src,
                Dst = (Vector2)dst,
                CarDirectionBias = carDirectionBias,

            }.Get());
            
            _dt.Wait();
        }
    }


    /// <summary>
    /// 测试后退终点跟踪动作
    /// </summary>
    [MovementTest(name = "测试终点跟踪动作-后退")]
    public class DstTrackerhoutui : MovementTest

    {
        //用于判断是否通过鼠标取点
        public bool UseInteractivePick = true;

        /// <summary>
        /// This value is the only one that differs from DstTrackerForward.
        /// </summary>
        public float carDirectionBias = 180;

        public float srcX;
        public float srcY;
        public float dstX;
        public float dstY;

        readonly Painter _painter = UI.GetPainter("DstTrackerTest");

        private DriveTask _dt;

        public override void TestStop()
        {
            _dt?.Stop();
            _painter?.Clear();
        }

        public override void Test()
        {
            var src = UI.GetPoint("point1");
            var dst = UI.GetPoint("point2");
            _painter.Clear();
            _dt = new DriveTask(new DstTracker()
            {
                Src = (Vector2)src,
                Dst = (Vector2)dst,
                CarDirectionBias = carDirectionBias,
            }.Get());

            _dt.Wait();
        }
    }

}
