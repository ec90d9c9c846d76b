/*
 * Three movement tests each run one chassis step in a DriveTask and wait on it: driver disable,
 * driver reset through DriverAble, and an in-place rotation to an angle the operator types in.
 * Only the rotation test keeps its task, so only it can be ended from TestStop.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using CommonUsage.Chassis;
using MDCSToolBox.Commons.Controllers;
using static MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<MultiWheelC.PilotConfig, MultiWheelC.PilotDefinition>;




namespace MultiWheelC
{
    /// <summary>
    /// 驱动器下使能
    /// </summary>
    [MovementTest(name = "驱动器下使能测试")]
    public class DriverDisableTest : MovementTest
    {
        public override void TestStop()
        { 
        }

        public override void Test()
        {
            // The task is not stored in a field, so TestStop has nothing to stop here.
            new DriveTask(new DriverDisable().Get()).Wait();

        }
    }

    /// <summary>
    /// 驱动器复位
    /// </summary>
    [MovementTest(name = "驱动器复位测试")]
    public class DriverAbleTest : MovementTest
    {
        public override void TestStop()
        {
        }

        public override void Test()
        {
            new DriveTask(new DriverAble().Get()).Wait();

        }
    }

    /// <summary>
    /// 底盘旋转测试
    /// </summary>
    [MovementTest(name = "底盘旋转测试")]
    public class RotateToAngleTest : MovementTest
    {
        private DriveTask _task;

        public override void TestStop()
        {
            _task?.Stop();
        }

        public override void Test()
        {
            // A non-numeric entry such as "abc" ends the test without driving, while "90" gives an
            // AngleTarget of 90.
            string input = UI.GetInput("输入旋转角度：","");
            if (!float.TryParse(input, out float angle)) return;
            // The task is assigned to _task inside the expression before Wait is called, so
            // TestStop can stop the rotation mid-run. PidparamsRead is a delegate, so the Conf PID
            // values are read whenever the step invokes it rather than copied here.
            MultiWheelChassis Chassis =(MultiWheelChassis)BasicPilotBase.Chassis;
            (_task = new DriveTask(new MultiWheelRotateInPlace
            {
                AngleTarget = angle,
                PidparamsRead = () => new PIDParams
                {
                    Kp = Conf.TireFollowingThkp,
                    Ki = Conf.TireFollowingThki,
                    Kd = Conf.TireFollowingThkd,
                    DeadZone = Conf.TireFollowingThDeadZone,
                    SpeedAccPerSec = Conf.TireFollowingThSpeedAccPerSec,
                    OutputUpperThreshold = Conf.TireFollowingThThresh,
                    MaxI = Conf.TireFollowingThMaxI,
                }
            }.Get())).Wait();
        }

    }


}
