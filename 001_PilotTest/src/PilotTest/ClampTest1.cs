/*
 * Two movement tests drive both clamp arms with a ClampToTarget step: ClampTest1 targets the upper
 * arm positions and ClampTest2 the lower ones. Each waits on a DriveTask and zeroes the arm speeds
 * when stopped.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot;
using static MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<MultiWheelC.PilotConfig, MultiWheelC.PilotDefinition>;

namespace MultiWheelC
{
    [MovementTest(name = "抱夹关闭")]
    public class ClampTest1 : MovementTest
    {
        private DriveTask _dt;

        public override void TestStop()
        {
            // The null-conditional is there because TestStop can run before Test has created the
            // task; the arm speeds are zeroed either way.
            _dt?.Stop();
            Self.SpeedLeftArm = 0;
            Self.SpeedRightArm = 0;
        }


        public override void Test()
        {
            // Both targets are read from Self once, when the step is built.
            _dt = new DriveTask(new ClampToTarget()
            {
                LeftClampTarget = Self.LeftArmUpperPos,
                RightClampTarget = Self.RightArmUpperPos

            }.Get());
            _dt.Wait();
        }
    }

    [MovementTest(name = "抱夹打开")]
    public class ClampTest2 : MovementTest
    {
        private DriveTask _dt;

        public override void TestStop()
        {
            _dt?.Stop();
            Self.SpeedLeftArm = 0;
            Self.SpeedRightArm = 0;
        }


        public override void Test()
        {
            _dt = new DriveTask(new ClampToTarget()
            {
                LeftClampTarget = Self.LeftArmLowerPos,
                RightClampTarget = Self.RightArmLowerPos
            }.Get());
            _dt.Wait();

        }
    }



}
