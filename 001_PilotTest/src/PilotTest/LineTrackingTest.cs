/*
 * Two movement tests drive a LineTracking step for Conf.LineTrackDistance past the current mean
 * wheel position: forward, or backward with the distance negated.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using static MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<MultiWheelC.PilotConfig, MultiWheelC.PilotDefinition>;


namespace MultiWheelC
{
    /// <summary>
    /// 测试前进程序
    /// </summary>
    [MovementTest(name = "测试前进基于轮里程")]
    public class LineTrackingTest : MovementTest
    {
        private DriveTask _dt;

        public override void TestStop()
        {
            _dt?.Stop();
        }

        public override void Test()
        {
            // Target is absolute and computed once here: with LFL 1000, LFR 1020 and a distance of
            // 3000, it is 4010.
            LineTracking bt = new LineTracking()
            {
                Target = Conf.LineTrackDistance + (Self.LFLActualPos + Self.LFRActualPos) / 2, //LFL左车轮里程，LFR右车轮里程
            };
            // Stored before Wait so that TestStop can stop it.
            _dt = new DriveTask(bt.Get());
            _dt.Wait();
        }

    }

    /// <summary>
    /// 测试后退程序
    /// </summary>
    [MovementTest(name = "测试后退基于轮里程")]
    public class ReverseLineTrackingTest : MovementTest
    {
        private DriveTask _dt;

        public override void TestStop()
        {
            _dt?.Stop();
        }

        public override void Test()
        {
            // The same positions give -3000 + 1010 = -1990, a target 3000 below the current mean.
            LineTracking bt = new LineTracking()
            {
                Target = -Conf.LineTrackDistance + (Self.LFLActualPos + Self.LFRActualPos) / 2, //LFL左车轮里程，LFR右车轮里程
            };
            _dt = new DriveTask(bt.Get());
            _dt.Wait();
        }

    }



}
