/*
 * Provides shared pre-test helpers and two test entries. One test turns all wheels forward. The
 * other drives 4 m straight with the existing geometric tracker while recording the run. The
 * helpers either run PrepareWheelsForward as a blocking DriveTask or only check whether the wheels
 * already face the body front. The straight test refuses to start unless that check passes and the
 * Detour pose is finite.
 */
using MDCSToolBox.Clumsy;
using System;
using ClumsyCore.Pilot;
using ClumsyCore;
using MDCSToolBox.Clumsy.MotionControllers;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System.Numerics;

namespace MultiWheelC
{
    internal static class MovementTestPreparation
    {
        /// <summary>
        /// Returns true only when PrepareWheelsForward reports Completed. A timeout or other
        /// exception from Wait is printed and turns into false.
        /// </summary>
        public static bool AlignWheelsForward(ref DriveTask activeTask)
        {
            var definition=new PrepareWheelsForward();
            var task=new ClumsyCore.DriveTask(definition.Get());
            // The task is published through the ref before Wait blocks, so the owning test's
            // TestStop can stop it while it runs.
            activeTask=task;
            try
            {
                task.Wait();
                return definition.Completed;
            }
            catch(Exception ex)
            {
                Console.WriteLine("测试前舵轮回正失败："+ex.Message);
                return false;
            }
            finally
            {
                task.Stop();
                // The ref is cleared only if it still holds this task, so a task that replaced it
                // is left alone.
                if(ReferenceEquals(activeTask,task))activeTask=null;
            }
        }

        /// <summary>
        /// Only checks the wheel angles against body heading 0 and sends nothing. Any exception,
        /// including one from creating the adapter, is printed and treated as not aligned.
        /// </summary>
        public static bool AreWheelsForward(
            float toleranceDegrees=2)
        {
            var chassis=MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis as CommonUsage.Chassis.MultiWheelChassis;
            if(chassis==null)
            {
                Console.WriteLine("当前底盘不是MultiWheelChassis，无法检查舵轮方向。");
                return false;
            }

            try
            {
                var adapter=new GallaZa.Shared.MultiWheelChassisAdapter(
                    chassis,MultiWheelPilotDefinition<PilotConfig,PilotDefinition>.Self.CarNum);
                double toleranceRadians=
                    toleranceDegrees*Math.PI/180.0;
                if(adapter.AreParallelWheelsAligned(0,toleranceRadians))
                {
                    return true;
                }

                Console.WriteLine(
                    "四个舵轮尚未与车头方向一致，请先执行"+
                    "“准备：四个舵轮与车头方向一致”。");
                return false;
            }
            catch(Exception ex)
            {
                Console.WriteLine("检查舵轮方向失败："+ex.Message);
                return false;
            }
        }
    }

    [MovementTest(name = "准备：四个舵轮与车头方向一致")]
    public class AlignWheelsForwardTest:MovementTest
    {
        private DriveTask _task;
        public override void Test()
        {
            MovementTestPreparation.AlignWheelsForward(ref _task);
        }

        public override void TestStop()
        {
            _task?.Stop();
            _task=null;
        }
    }


    [MovementTest(name = "SendMotion：连续前进4m")]
    public class TestForward4m : MovementTest
    {
        public float DistanceMillimeters = 4000;
        public float CruiseSpeed = 0.30f;
        public int TrialNumber = 1;

        private DriveTask _task;
        private TrackingExperimentRecorder _recorder;

        public override void Test()
        {
            // 用现有几何控制器前进，并记录Detour状态与控制器命令。
            if(!MovementTestPreparation.AreWheelsForward(2f))
            {
                // Without forward-facing wheels the test ends without moving the robot.
                return;
            }

            var location=ClumsyCore.Interfaces.DetourInterface.getCartLocation();
            if(double.IsNaN(location.x)||double.IsInfinity(location.x)||
               double.IsNaN(location.y)||double.IsInfinity(location.y)||
               double.IsNaN(location.th)||double.IsInfinity(location.th))
            {
                Console.WriteLine("Detour当前位姿无效，取消连续前进4m测试。");
                return;
            }

            var src=new System.Numerics.Vector2((float)location.x,(float)location.y);
            double currentBodyYaw=location.th*Math.PI/180.0;
            // The destination is DistanceMillimeters ahead along the current heading, which is
            // converted from degrees.
            var dst=new System.Numerics.Vector2(
                src.X+DistanceMillimeters*(float)Math.Cos(currentBodyYaw),
                src.Y+DistanceMillimeters*(float)Math.Sin(currentBodyYaw));

            // Recording starts before the drive, so the log covers the whole run.
            _recorder=new TrackingExperimentRecorder(
                "LegacyGeometricController","LegacyStraight4m",TrialNumber,
                src,dst,CruiseSpeed,0,50);
            _recorder.Start();

            try
            {
                // 直接使用现有几何控制器，而不是自行把车体速度转成轮组命令。
                var tracker=new DstTracker
                {
                    Src=src,
                    Dst=dst,
                    CarDirectionBias=0,
                    MaxSpeed=CruiseSpeed
                };

                // Wait blocks until the tracker ends.
                _task=new ClumsyCore.DriveTask(tracker.Get());
                _task.Wait();

                // 等待位姿再更新一次后再停止记录。
                System.Threading.Thread.Sleep(300);
            }
            finally
            {
                // The finally block stops the task, records a zero command and saves the log even
                // when the drive throws. It then clears the fields so a later TestStop finds
                // nothing left.
                _task?.Stop();
                _recorder?.UpdateCommand(0,0);
                _recorder?.StopAndSave();
                _task=null;
                _recorder=null;
            }
        }

        /// <summary>
        /// Lets an outside stop end the drive and save the recording while Test is still blocked in
        /// Wait.
        /// </summary>
        public override void TestStop()
        {
            _task?.Stop();
            _recorder?.UpdateCommand(0,0);
            _recorder?.StopAndSave();
        }
    }
}
