/*
 * Defines a multi-wheel cart whose attributed fields expose its settings, IO and monitored values.
 * It brings up a serial-bridged MCU and turns manual stick input into chassis motions.
 * CommunicationInit opens, resets and queries the bridge, then configures its ports, and sets
 * State to 0 only if every step succeeds. ManualControl first passes through
 * EnsureManualModeReady, a handshake over several calls that stops the chassis and prepares the
 * wheels for the requested mode. It lets motion through only once the wheels are aligned.
 * GetChassisAdapter supplies the cached adapter that every motion path uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CartActivator;
using MCUSerialBridgeCLR;
using MDCSToolBox.Medulla.Chassis.MultiWheel;
using GallaZa.Shared;
namespace MedullaAdapter;

/// <summary>
/// Three ladder routines are attached; MCURoutine has a scan interval of 20 against 50 for the
/// alarm and motor routines.
/// </summary>
[UseLadderLogic(logic = typeof(AlarmRoutine), scanInterval = 50)]
[UseLadderLogic(logic = typeof(MotorRoutine), scanInterval = 50)]
[UseLadderLogic(logic = typeof(MCURoutine), scanInterval = 20)]
[UseManualController(manualController = typeof(Remote))]
public class DiverCartDefinition : MultiWheelCartDefinition
{
    internal ManualControlMode TransmitterControlMode = ManualControlMode.Normal;
    internal DateTime TransmitterLastTime = DateTime.Now;
    [AsLowerIO(desc = "驱动轮使能状态")]
    public bool WheelAbleState = true;
    [AsInitParam(desc = "车号"), AsLowerIO]
    public int CarNum = 1;
    [AsInitParam(desc = "MCU端口号")]
    public string MCUPort = "COM4";

    [AsInitParam(desc = "遥控器速度上限")]
    public float TransmitterSpeedUpperLimit = 1.0f;
    [AsInitParam(desc = "遥控器速度下限")]
    public float TransmitterSpeedLowerLimit = 0.0f;
    [AsInitParam(desc = "手动控制夹臂速度系数")]
    public float ManualArmSpeedFac = 1.0f;
    [AsInitParam(desc = "遥控转弯舵角同步限速宽度，单位为度")]
    public float ManualSteeringAlignmentSigmaDegrees = 8.0f;
    [AsInitParam(desc = "自转最大角速度，单位deg/s")]
    public float MaxSpinAngularSpeedDegreesPerSecond = 30.0f;

    [AsInitParam(desc = "轮速诊断日志相对目录")]
    public string WheelSpeedDiagnosticDirectory = @"logs\wheel-speed";

    [AsInitParam(desc = "左夹臂低限位"), AsLowerIO]
    public int LeftArmLowerPos = -10000;
    [AsInitParam(desc = "左夹臂高限位"), AsLowerIO]
    public int LeftArmUpperPos = 5927610;
    [AsInitParam(desc = "右夹臂低限位"), AsLowerIO]
    public int RightArmLowerPos = -17295;
    [AsInitParam(desc = "右夹臂高限位"), AsLowerIO]
    public int RightArmUpperPos = 5927610;

    [AsUpperIO(desc = "从C上复位")]
    public bool ResetFromC = false;
    [AsUpperIO(desc = "从C将驱动轮下使能")]
    public bool DisableFromC = false;


    [AsUpperIO(desc = "左夹臂下发速度", timeOutReset = true)]
    public float SpeedLeftArm = 0.0f;

    [AsUpperIO(desc = "右夹臂下发速度", timeOutReset = true)]
    public float SpeedRightArm = 0.0f;

    [AsUpperIO(desc = "夹臂不同步报警")]
    public bool ClampOutOfSync = false;

    [AsLowerIO(desc = "左前左轮实际位置")]
    public float LFLActualPos = 0.0f;
    [AsLowerIO(desc = "左前右轮实际位置")]
    public float LFRActualPos = 0.0f;
    [AsLowerIO(desc = "右前左轮实际位置")]
    public float RFLActualPos = 0.0f;
    [AsLowerIO(desc = "右前右轮实际位置")]
    public float RFRActualPos = 0.0f;

    [AsLowerIO(desc = "左后左轮实际位置")]
    public float LRLActualPos = 0.0f;
    [AsLowerIO(desc = "左后右轮实际位置")]
    public float LRRActualPos = 0.0f;
    [AsLowerIO(desc = "右后左轮实际位置")]
    public float RRLActualPos = 0.0f;
    [AsLowerIO(desc = "右后右轮实际位置")]
    public float RRRActualPos = 0.0f;

    [AsLowerIO(desc = "左夹臂实际速度")]
    public float ActualSpeedLeftArm = 0.0f;
    [AsLowerIO(desc = "右夹臂实际速度")]
    public float ActualSpeedRightArm = 0.0f;

    [AsLowerIO(desc = "左夹臂状态字")]
    public int LeftArmStateCode = 0;
    [AsLowerIO(desc = "右夹臂状态字")]
    public int RightArmStateCode = 0;
    [AsLowerIO(desc = "左夹臂错误字")]
    public int LeftArmErrorCode = 0;
    [AsLowerIO(desc = "右夹臂错误字")]
    public int RightArmErrorCode = 0;

    [AsLowerIO(desc = "左夹臂电流")]
    public float LeftArmElectric = 0.0f;
    [AsLowerIO(desc = "右夹臂电流")]
    public float RightArmElectric = 0.0f;

    [AsLowerIO(desc = "左夹臂实际位置")]
    public float ActualPosLeftArm = 0;
    [AsLowerIO(desc = "右夹臂实际位置")]
    public float ActualPosRightArm = 0;

    [AsLowerIO(desc = "电池健康状态")]
    public float SOH;

    [IOObjectMonitor(desc = "灯光模式")]
    public int LightMode = 0;
    [IOObjectMonitor(desc = "从M上复位")]
    public bool ResetFromM = false;
    [IOObjectMonitor(desc = "从M将驱动轮下使能")]
    public bool DisableFromM = false;
    [IOObjectMonitor(desc = "实体遥控器当前速度倍率")]
    public float TransmitterSpeed = 0.3f;
    [IOObjectMonitor(desc = "左前左轮PID修正后速度")]
    public float SpeedLFL = 0.0f;
    [IOObjectMonitor(desc = "左前右轮PID修正后速度")]
    public float SpeedLFR = 0.0f;
    [IOObjectMonitor(desc = "右前左轮PID修正后速度")]
    public float SpeedRFL = 0.0f;
    [IOObjectMonitor(desc = "右前右轮PID修正后速度")]
    public float SpeedRFR = 0.0f;
    [IOObjectMonitor(desc = "左后左轮PID修正后速度")]
    public float SpeedLRL = 0.0f;
    [IOObjectMonitor(desc = "左后右轮PID修正后速度")]
    public float SpeedLRR = 0.0f;
    [IOObjectMonitor(desc = "右后左轮PID修正后速度")]
    public float SpeedRRL = 0.0f;
    [IOObjectMonitor(desc = "右后右轮PID修正后速度")]
    public float SpeedRRR = 0.0f;

    [IOObjectMonitor(desc = "轮速诊断记录已启用")]
    public bool WheelSpeedDiagnosticEnabled = false;

    [IOObjectMonitor(desc = "轮速诊断记录状态")]
    public string WheelSpeedDiagnosticStatus = "未启动";

    [IOObjectMonitor(desc = "左前左驱动器远程帧701")]
    public byte LFLRemoteCode = 0;
    [IOObjectMonitor(desc = "左前右驱动器远程帧702")]
    public byte LFRRemoteCode = 0;
    [IOObjectMonitor(desc = "右前左驱动器远程帧703")]
    public byte RFLRemoteCode = 0;
    [IOObjectMonitor(desc = "右前右驱动器远程帧704")]
    public byte RFRRemoteCode = 0;
    [IOObjectMonitor(desc = "左后左驱动器远程帧705")]
    public byte LRLRemoteCode = 0;
    [IOObjectMonitor(desc = "左后右驱动器远程帧706")]
    public byte LRRRemoteCode = 0;
    [IOObjectMonitor(desc = "右后左驱动器远程帧707")]
    public byte RRLRemoteCode = 0;
    [IOObjectMonitor(desc = "右后右驱动器远程帧708")]
    public byte RRRRemoteCode = 0;
    [IOObjectMonitor(desc = "左夹臂驱动器远程帧709")]
    public byte LArmRemoteCode = 0;
    [IOObjectMonitor(desc = "右夹臂驱动器远程帧70A")]
    public byte RArmRemoteCode = 0;

    [AsUpperIO(desc = "多车灯光同步兼容值，-1使用本车灯光")]
    public int MultiVehicleLightSync = -1;

    /// <summary>
    /// Cached by GetChassisAdapter and rebuilt whenever its VehicleId no longer matches CarNum.
    /// </summary>
    private MultiWheelChassisAdapter _chassisAdapter;

    internal enum ManualControlMode
    {
        Normal,
        Crab,
        Spin
    }

    [AsLowerIO(desc = "MCU原始输入字节")]
    public float test;
    /// <summary>
    /// Mode whose wheel preparation has started but whose alignment is not yet confirmed; null when
    /// no preparation is in progress.
    /// </summary>
    private ManualControlMode? _pendingManualMode;
    /// <summary>
    /// Mode confirmed aligned and ready to drive; both fields start null, so the first call for any
    /// mode goes through preparation.
    /// </summary>
    private ManualControlMode? _activeManualMode;

    [IOObjectUtility]
    public void WheelReset()
    {
        this.ResetFromM = true;
    }
    [IOObjectUtility]
    public void WheelDisable()
    {
        this.DisableFromM = true;
    }

    [IOObjectUtility]
    public void StartWheelSpeedDiagnostic()
    {
        // Only sets the flag and status text; no log file is created here.
        WheelSpeedDiagnosticEnabled = true;
        WheelSpeedDiagnosticStatus = "等待创建日志文件";
    }

    [IOObjectUtility]
    public void StopWheelSpeedDiagnostic()
    {
        WheelSpeedDiagnosticEnabled = false;
        WheelSpeedDiagnosticStatus = "等待停止并刷新日志";
    }

    public MCUSerialBridgeCLR.MCUSerialBridge Bridge;

    public override void CommunicationInit()
    {
        if (GhostMode)
            return;

        // -1 marks communication as not ready; every early return below leaves it there, so only a
        // complete bring-up reaches State = 0.
        State = -1;
        Bridge = new();



        var result = Bridge.Open(MCUPort, 1000000);
        if (result != MCUSerialBridgeError.OK)
        {
            Console.WriteLine($"MCU Open FAILED: {result.ToDescription()}");
            return;
        }
        else
        {
            Console.WriteLine($"MCU Open OK");
        }

        result = Bridge.Reset(200);
        if (result != MCUSerialBridgeError.OK)
        {
            Console.WriteLine($"MCU Reset FAILED: {result.ToDescription()}");
            return;
        }

        // Gives the MCU 500 ms after the reset before the version and state requests are sent.
        Thread.Sleep(500);
        Console.WriteLine($"MCU Reset OK");

        result = Bridge.GetVersion(out var version, 100);
        if (result != MCUSerialBridgeError.OK)
        {
            Console.WriteLine($"MCU GetVersion FAILED: {result.ToDescription()}");
            return;
        }
        Console.WriteLine($"MCU GetVersion OK: {version}");

        result = Bridge.GetState(out var state, 100);
        if (result != MCUSerialBridgeError.OK)
        {
            Console.WriteLine($"MCU GetState FAILED: {result.ToDescription()}");
            return;
        }

        Console.WriteLine($"MCU GetState OK: {state}");
        try
        {
            // List order fixes the port indices: index 0 is the CAN port and indices 1 to 3 are
            // the serial ports, matching the printout below.
            var portCfgs = new List<PortConfig>();

            // 配置CAN端口
            for (int i = 0; i < 1; i++)
            {
                portCfgs.Add(new CANPortConfig(500000, 10));
            }
            // 配置3个串口
            for (int i = 0; i < 3; i++)
            {
                portCfgs.Add(new SerialPortConfig(9600, 10));
            }


            // 打印配置信息
            Console.WriteLine("=== Port Configuration ===");
            for (int i = 0; i < portCfgs.Count; i++)
            {
                if (portCfgs[i] is SerialPortConfig serial)
                {
                    Console.WriteLine($"Port {i}: Serial, Baud={serial.Baud}, ReceiveFrameMs={serial.ReceiveFrameMs}");
                }
                else if (portCfgs[i] is CANPortConfig can)
                {
                    Console.WriteLine($"Port {i}: CAN, Baud={can.Baud}, RetryTimeMs={can.RetryTimeMs}");
                }
            }

            // 调用Configure方法
            var configureResult = Bridge.Configure(portCfgs, 200);
            if (configureResult != MCUSerialBridgeError.OK)
            {
                Console.WriteLine($"MCU Configure FAILED: {configureResult.ToDescription()}");
                return;
            }

            Console.WriteLine($"MCU Configure OK");
            Console.WriteLine($"MCU Configure {(configureResult == MCUSerialBridgeError.OK ? "OK" : $"FAILED: 0x{(uint)configureResult:X8}")}");
        }
        catch (Exception ex)
        {
            // An exception while building or configuring ports is only logged; State stays -1.
            Console.WriteLine($"Configure Exception: {ex.Message}");
            return;
        }

        State = 0;
    }

    /// <summary>
    /// Maps stick input to a chassis motion in the given mode. Example with ManualThetaPow 2 and
    /// MaxManualTheta 30: x = -0.5 gives normalizedX -0.25 and commandedWheelAngle 7.5.
    /// </summary>
    internal void ManualControl(ManualControlMode mode, float x, float y, float frontDirection,
        float speedThreshold, TimeSpan? interval = null)
    {
        if (Chassis == null) return;
        var chassisAdapter = GetChassisAdapter();
        if (chassisAdapter == null) return;
        // Until the requested mode is aligned, each call halts the chassis instead of driving.
        if (!EnsureManualModeReady(mode, interval))
        {
            chassisAdapter.StopImmediately();
            return;
        }
        // y scales speedThreshold linearly, so y = 0.5 with a threshold of 1.0 gives forward 0.5.
        var forward = speedThreshold * y;
        // The power curve softens small stick deflections, and Math.Sign restores the direction
        // that Math.Abs removed.
        var normalizedX = (float)(Math.Pow(Math.Abs(x), ManualThetaPow) * Math.Sign(x));
        var commandedWheelAngle = -normalizedX * MaxManualTheta;
        // beta receives the commanded angle and delta its negation.
        var beta = commandedWheelAngle;
        var delta = -commandedWheelAngle;
        // Stores the enum value: 0 for Normal, 1 for Crab, 2 for Spin.
        ManualMode = (int)mode;

        switch (mode)
        {
            case ManualControlMode.Normal:
                Chassis.SendMotion(forward, beta, delta, interval);
                break;
            case ManualControlMode.Crab:
                // Degrees go to radians, and tan is scaled by half-track over half-wheelbase. With
                // a ratio of 1, 10° gives a 10° body angle, and 45° is clamped to 30° (π/6).
                var commandedAngle = commandedWheelAngle * Math.PI / 180.0;
                var tangent = chassisAdapter.HalfTrackWidthMeters / chassisAdapter.HalfWheelBaseMeters *
                              Math.Tan(commandedAngle);
                var bodyAngle = Math.Atan(tangent);
                var maxBodyAngle = Math.PI / 6.0;
                bodyAngle = Math.Max(-maxBodyAngle, Math.Min(maxBodyAngle, bodyAngle));
                // Drives in a motion frame rotated by π/2, matching the frame that
                // EnsureManualModeReady activates for Crab.
                if (!chassisAdapter.SendVirtualAckermannMotion(Math.PI / 2.0, forward, bodyAngle, interval))
                {
                    chassisAdapter.StopImmediately();
                    Console.WriteLine("蟹行SendMotion命令分解失败，车辆已经停车：" + chassisAdapter.LastFailureReason);
                }
                break;
            case ManualControlMode.Spin:
                // A near-zero command halts the drive with StopXYThDrivePreserveSteeringState
                // rather than StopImmediately.
                if (Math.Abs(forward) < 1e-6f)
                {
                    chassisAdapter.StopXYThDrivePreserveSteeringState();
                    break;
                }
                // forward是车辆轮边的切线速度，需要先除以外轮半径转成角速度。
                var spinOmega = forward / chassisAdapter.MaximumWheelRadiusMeters;
                var maxSpinOmega = Math.Max(0f, MaxSpinAngularSpeedDegreesPerSecond) * Math.PI / 180.0;
                var limitedSpinOmega = Math.Max(-maxSpinOmega, Math.Min(maxSpinOmega, spinOmega));
                // Zero linear velocity with only an angular rate makes the command a rotation in
                // place.
                if (!chassisAdapter.Send(new ChassisCommand(CarNum, new Twist2D(0, 0, limitedSpinOmega)), interval))
                {
                    chassisAdapter.StopImmediately();
                    Console.WriteLine("SendXYThSpeed原地自转命令分解失败，车辆已经停车：" + chassisAdapter.LastFailureReason);
                }
                break;
            default:
                // An unknown mode marks ManualMode as -1 and stops the chassis.
                ManualMode = -1f;
                chassisAdapter.StopImmediately();
                break;
        }
    }

    /// <summary>
    /// Returns true only when mode is active. The first call for a new mode stops, resets the
    /// frame, clears the active mode, starts preparation, stores it as pending and returns false.
    /// Later calls with the same pending mode stop again and check alignment within 2°. Once
    /// aligned, they adopt the mode's frame, make it active and clear pending.
    /// </summary>
    private bool EnsureManualModeReady(ManualControlMode mode, TimeSpan? interval)
    {
        var chassisAdapter = GetChassisAdapter();
        if (chassisAdapter == null) return false;

        // Fast path: an already active mode with nothing pending drives without stopping.
        if (_activeManualMode == mode && !_pendingManualMode.HasValue)
        {
            return true;
        }

        // Also true when pending is null, or when a different mode was pending, so switching
        // mid-preparation restarts the handshake for the new mode.
        if (_pendingManualMode != mode)
        {
            chassisAdapter.StopImmediately();
            chassisAdapter.ResetToBodyFrame();
            _activeManualMode = null;

            var prepared = mode switch
            {
                ManualControlMode.Normal => chassisAdapter.PrepareParallelDirection(0),
                ManualControlMode.Crab => chassisAdapter.PrepareParallelDirection(Math.PI / 2.0),
                ManualControlMode.Spin => chassisAdapter.PrepareSpin(interval),
                _ => false
            };
            // Clearing pending makes the next call retry preparation instead of waiting for
            // alignment that was never started.
            if (!prepared)
            {
                _pendingManualMode = null;
                return false;
            }
            _pendingManualMode = mode;
            return false;
        }

        // Every waiting call stops the chassis, so nothing drives while the wheels are still
        // steering.
        chassisAdapter.StopImmediately();
        // The tolerance 2.0 * π / 180 is about 0.0349 rad. Spin re-runs PrepareSpin before
        // checking alignment; Crab checks against π/2 and Normal against 0.
        var aligned = mode == ManualControlMode.Spin
            ? chassisAdapter.PrepareSpin(interval) && chassisAdapter.AreSpinWheelsAligned
            : chassisAdapter.AreParallelWheelsAligned(
                mode == ManualControlMode.Crab ? Math.PI / 2.0 : 0.0,
                2.0 * Math.PI / 180.0);
        if (!aligned) return false;
        if (mode == ManualControlMode.Spin)
        {
            // If adoption fails, the mode stays pending and the next call repeats the alignment
            // check.
            if (!chassisAdapter.AdoptPreparedSpinForXYTh(2.0 * Math.PI / 180.0))
            {
                return false;
            }
        }
        else if (mode == ManualControlMode.Crab)
        {
            // The Crab frame is activated here, so SendVirtualAckermannMotion later works in the
            // rotated frame.
            chassisAdapter.ActivateMotionFrame(Math.PI / 2.0);
        }
        else
        {
            chassisAdapter.ResetToBodyFrame();
        }
        _activeManualMode = mode;
        _pendingManualMode = null;
        return true;
    }

    /// <summary>
    /// Sends a body-frame twist for CarNum without going through EnsureManualModeReady or changing
    /// the manual mode fields. If decomposition fails, the chassis stops and the reason is logged.
    /// </summary>
    internal void SendBodyCommand(double vx, double vy, double omegaRadiansPerSecond, TimeSpan? interval = null)
    {
        var chassisAdapter = GetChassisAdapter();
        if (chassisAdapter == null) return;
        var command = new ChassisCommand(
            CarNum,
            new Twist2D(vx, vy, omegaRadiansPerSecond));
        if (!chassisAdapter.Send(command, interval))
        {
            chassisAdapter.StopImmediately();
            Console.WriteLine("底盘命令分解失败，车辆已经停车：" + chassisAdapter.LastFailureReason);
        }
    }

    /// <summary>
    /// Returns null when no Chassis exists, and callers treat that as "do nothing". The adapter is
    /// reused across calls until CarNum changes, and the alignment width is refreshed every call so
    /// that edits to the setting take effect.
    /// </summary>
    private MultiWheelChassisAdapter GetChassisAdapter()
    {
        if (Chassis == null) return null;
        if (_chassisAdapter == null || _chassisAdapter.VehicleId != CarNum)
        {
            _chassisAdapter = new MultiWheelChassisAdapter(Chassis, CarNum);
        }

        _chassisAdapter.SteeringAlignmentSigmaDegrees = Math.Max(ManualSteeringAlignmentSigmaDegrees, 0.1f);
        return _chassisAdapter;
    }
}
