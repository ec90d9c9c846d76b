// Stand-in for the Medulla host's cart definitions MDCSToolBox.Medulla.Chassis(.MultiWheel) (not available):
// the fields the cart plug-in and its routines read and write, and the chassis of four differential steer modules.
using System;
using System.Numerics;
using CommonUsage.Chassis;

namespace MDCSToolBox.Medulla.Chassis
{
    public enum AlarmLevel
    {
        None,
        LostConnection
    }

    public class BasicCartDefinition
    {
        public bool GhostMode = false;     // no hardware: CommunicationInit returns at once
        public int State = -1;             // -1 communication not ready, 0 ready
        public int AlarmLevel = 0;        // (int)AlarmLevel

        public float Voltage, Soc, ElectricCurrent;
        public float SendThresSpeed = 1.0f;    // m/s, largest wheel speed sent
        public bool WaitStart = false, PreparaStart = false;
        public bool Start, ResetPressed, BrakeEnable, ChargePort;
        public int ChassisMode;
        public int EmergencyPressed;

        public float ManualMode = -1;          // 0 Normal, 1 Crab, 2 Spin, -1 none
        public float ManualThetaPow = 1.0f;    // stick -> steer angle exponent
        public float MaxManualTheta = 30.0f;   // deg

        public virtual void CommunicationInit()
        {
        }
    }
}

namespace MDCSToolBox.Medulla.Chassis.MultiWheel
{
    public class MultiWheelCartDefinition : BasicCartDefinition
    {
        public MultiWheelChassis Chassis;

        public float ActualSpeedLeftFrontLeft, ActualSpeedLeftFrontRight, ActualSpeedRightFrontLeft, ActualSpeedRightFrontRight,
            ActualSpeedLeftRearLeft, ActualSpeedLeftRearRight, ActualSpeedRightRearLeft, ActualSpeedRightRearRight;
        public float ActualSpeedLeftFront, ActualSpeedLeftRear, ActualSpeedRightFront, ActualSpeedRightRear;
        public float ActualThLeftFront, ActualThRightFront, ActualThLeftRear, ActualThRightRear;
        public float ThBiasLeftFront, ThBiasRightFront, ThBiasLeftRear, ThBiasRightRear;

        public int LeftFrontLeftStateCode, LeftFrontRightStateCode, RightFrontLeftStateCode, RightFrontRightStateCode,
            LeftRearLeftStateCode, LeftRearRightStateCode, RightRearLeftStateCode, RightRearRightStateCode;
        public int LeftFrontLeftErrorCode, LeftFrontRightErrorCode, RightFrontLeftErrorCode, RightFrontRightErrorCode,
            LeftRearLeftErrorCode, LeftRearRightErrorCode, RightRearLeftErrorCode, RightRearRightErrorCode;
        public float LeftFrontLeftElectric, LeftFrontRightElectric, RightFrontLeftElectric, RightFrontRightElectric,
            LeftRearLeftElectric, LeftRearRightElectric, RightRearLeftElectric, RightRearRightElectric;

        // Modules at (±500, ±350) mm, wheels 100 mm either side of the module's centre, steering -180..180°.
        // The steer angle and module speed are read from the fields above; what the chassis writes stays on the
        // wheel (GetSendAngle, GetLeftSendSpeed, GetRightSendSpeed) for the cart's own routines to turn into wheel speeds.
        public void InitChassis()
        {
            var chassis = new MultiWheelChassis();
            chassis.AddWheel(Module(500, 350, () => ActualThLeftFront, () => ActualSpeedLeftFront));
            chassis.AddWheel(Module(500, -350, () => ActualThRightFront, () => ActualSpeedRightFront));
            chassis.AddWheel(Module(-500, 350, () => ActualThLeftRear, () => ActualSpeedLeftRear));
            chassis.AddWheel(Module(-500, -350, () => ActualThRightRear, () => ActualSpeedRightRear));
            chassis.Initialize();
            Chassis = chassis;
        }

        static DiffSteerWheel Module(float x, float y, Func<float> angleReader, Func<float> speedReader)
        {
            return new DiffSteerWheel(100, new Vector2(x, y), -180, 180,
                s => { }, speedReader, a => { }, angleReader, l => { }, r => { });
        }
    }
}
