/*
 * Exercises MCURoutine one scan at a time on rigs built with scan: false. Each test sets fields or
 * the simulated bridge by typed commands, then counts scans until the expected drive or cart
 * fields appear. The drive state codes read as CiA 402 statusword bits: 0x27 operation enabled,
 * 0x21 ready to switch on, 0x08 fault. The tests cover drive start-up and speed-to-travel, status
 * frames and callback registration, speed clamping and arm limits, the input and output bytes,
 * disable and reset, a stalled iteration, the battery answer and the wheel-speed log.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MCUSerialBridgeCLR;
using MedullaAdapter;
using Xunit;

namespace Tests.Cart
{
    public class McuRoutineTests
    {
        [Fact]
        public void McuRoutineStartsTheDrivesAndTurnsCommandedSpeedsIntoWheelMotion()
        {
            using var cart = new CartRig(scan: false);
            Assert.True(cart.ScanUntilEnabled());
            // 5 is the CANopen heartbeat state for operational, against 127 (0x7F) for
            // pre-operational in the reset test.
            Assert.Equal("5", cart.Do("get RArmRemoteCode"));
            cart.Do("set SpeedLFL 0.2");
            cart.Do("set SpeedLFR 0.2");
            Assert.True(cart.ScanUntil(() => Math.Abs(cart.Num("ActualSpeedLeftFrontLeft") - 0.2f) < 0.005f && Math.Abs(cart.Num("ActualSpeedLeftFrontRight") - 0.2f) < 0.005f, 30));
            float left = cart.Num("LFLActualPos"), right = cart.Num("LFRActualPos");
            // The ten scans are timed rather than taken as 10 × 20 ms, because each Operation call
            // and command adds time. For example, 0.22 s expects 44 mm, accepted from 29 to 59.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            cart.Scan(10);
            float travelled = 200 * (float)watch.Elapsed.TotalSeconds;   // mm at 0.2 m/s
            Assert.InRange(cart.Num("LFLActualPos") - left, travelled - 15, travelled + 15);
            Assert.InRange(cart.Num("LFRActualPos") - right, travelled - 15, travelled + 15);
            Assert.InRange(cart.Num("ActualThLeftFront"), -0.5f, 0.5f);   // equal wheel speeds keep the module's heading
        }

        [Fact]
        public void AShortStatusFrameStillSetsStateAndErrorCodes()
        {
            using var cart = new CartRig(scan: false);
            cart.Scan();
            cart.Do("set Bridge.Drives.0.Operational false");
            Thread.Sleep(50);
            // The callback the routine registered on the bridge is fetched by reflection, so a
            // hand-built frame goes where the bridge's received CAN frames go.
            var canCallback = (Action<CANMessage>)typeof(MCUSerialBridge).GetField("_canCallback", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cart.Host.Cart.Bridge);
            // Only four bytes, read little-endian: 0x08, 0x00 give state code 0x0008, and 0x10,
            // 0x23 give error code 0x2310.
            canCallback(new CANMessage { ID = 0x181, DLC = 4, Payload = new byte[] { 0x08, 0, 0x10, 0x23 } });
            Assert.Equal(0x2310, cart.Num("LeftFrontLeftErrorCode"));
        }

        [Fact]
        public void ACanCallbackRefusedByTheMcuIsRegisteredOnALaterScan()
        {
            using var cart = new CartRig(scan: false);
            cart.Host.Cart.Bridge.Reset(200);   // the MCU restarted: its ports are not configured yet
            // These scans run while the bridge is unconfigured. The later scans must still
            // register the callback once Configure restores a CAN port at 500000 and three serial
            // ports at 9600.
            cart.Scan(3);
            cart.Host.Cart.Bridge.Configure(new List<PortConfig> { new CANPortConfig(500000, 10), new SerialPortConfig(9600, 10), new SerialPortConfig(9600, 10), new SerialPortConfig(9600, 10) }, 200);
            Assert.True(cart.ScanUntil(() => cart.Do("get RArmRemoteCode") == "127", 10));   // the pre-operational drives' heartbeat
        }

        [Fact]
        public void SpeedsAreClampedToSendThresSpeedZeroedWhileWaitingAndArmsStopAtTheirLimit()
        {
            using var cart = new CartRig(false, "SendThresSpeed 0.1", "RightArmUpperPos 20");
            Assert.True(cart.ScanUntilEnabled());
            cart.Do("set SpeedRRL -0.5");
            cart.Do("set SpeedLeftArm 0.1");
            cart.Do("set SpeedRightArm 0.1");
            // SendThresSpeed 0.1 caps the commanded -0.5 at -0.1.
            Assert.True(cart.ScanUntil(() => Math.Abs(cart.Num("ActualSpeedRightRearLeft") + 0.1f) < 0.005f, 30));
            // The right arm stops at zero speed once its position reaches RightArmUpperPos 20.
            Assert.True(cart.ScanUntil(() => cart.Num("ActualSpeedRightArm") == 0 && cart.Num("ActualPosRightArm") >= 20, 30));
            // The left arm, given the same 0.1, still runs, so only the right arm was stopped.
            Assert.True(cart.Num("ActualSpeedLeftArm") > 0.09f);

            cart.Do("set WaitStart true");
            // WaitStart zeroes both the wheel and the arm speeds.
            Assert.True(cart.ScanUntil(() => cart.Num("ActualSpeedRightRearLeft") == 0 && cart.Num("ActualSpeedLeftArm") == 0, 30));
        }

        [Fact]
        public void TheInputByteSetsStartResetAndEmergencyAndTheOutputByteCarriesPowerAndLights()
        {
            using var cart = new CartRig(scan: false);
            // 0x13 sets bits 0x01, 0x02 and 0x10. 0x10 is the closed E-stop circuit, since 0x00
            // below trips the emergency.
            cart.Do("set Bridge.InputByte 0x13");
            cart.Do("set LightMode 3");
            cart.Scan();
            Assert.Equal(new[] { "True", "True", "0" }, new[] { "Start", "ResetPressed", "EmergencyPressed" }.Select(f => cart.Do("get " + f)));
            Assert.Equal("18", cart.Do("get Bridge.OutputByte"));   // power 0x02, backward light 0x10
            cart.Do("set MultiVehicleLightSync 1");
            cart.Scan();
            // 10 is 0x02 power plus 0x08. With light sync on, LightMode 3 puts out 0x08 in place
            // of 0x10.
            Assert.Equal("10", cart.Do("get Bridge.OutputByte"));

            cart.Do("set Bridge.InputByte 0x00");   // E-stop circuit open
            cart.Scan();
            cart.Do("set Bridge.InputByte 0x10");
            cart.Scan();
            Assert.Equal("1", cart.Do("get EmergencyPressed"));   // latched until a reset
            // 8: the 0x02 power bit drops while the emergency is latched, and the 0x08 light bit
            // stays.
            Assert.Equal("8", cart.Do("get Bridge.OutputByte"));
        }

        [Fact]
        public void ResetAndDisableFromTheUpperControllerSwitchWheelAbleState()
        {
            using var cart = new CartRig(scan: false);
            Assert.True(cart.ScanUntilEnabled());
            cart.Do("set DisableFromC true");
            // Only the wheel drives fall back to 0x21; the arm drives are checked to stay at 0x27.
            Assert.True(cart.ScanUntil(() => cart.Num("LeftFrontLeftStateCode") == 0x21, 30));
            Assert.Equal("False", cart.Do("get WheelAbleState"));
            Assert.Equal(0x27, cart.Num("LeftArmStateCode"));   // the arms stay enabled

            cart.Do("set DisableFromC false");
            // ResetFromC is held for one scan, and WheelAbleState is already True before the
            // drives re-enable.
            cart.Do("set ResetFromC true");
            cart.Scan();
            cart.Do("set ResetFromC false");
            Assert.Equal("True", cart.Do("get WheelAbleState"));
            Assert.True(cart.ScanUntilEnabled());
        }

        [Fact]
        public void ADriveErrorIsClearedByTheFaultResetOfTheStartUpSequence()
        {
            using var cart = new CartRig(scan: false);
            Assert.True(cart.ScanUntilEnabled());
            // Drive index 3 reports as RightFrontRight. Its fault shows as state 0x08 together
            // with the error code.
            cart.Do("set Bridge.Drives.3.ErrorCode 0x2310");
            Assert.True(cart.ScanUntil(() => cart.Num("RightFrontRightErrorCode") == 0x2310 && cart.Num("RightFrontRightStateCode") == 0x08, 30));
            // The button's reset runs the start-up sequence again, whose fault reset clears the
            // code within 20 scans.
            cart.Do("call WheelReset");
            Assert.True(cart.ScanUntil(() => cart.Num("RightFrontRightErrorCode") == 0 && cart.Num("RightFrontRightStateCode") == 0x27, 20));
        }

        [Fact]
        public void AStalledIterationRaisesLostConnectionAndZeroesTheSpeeds()
        {
            using var cart = new CartRig(scan: false);
            Assert.True(cart.ScanUntilEnabled());
            cart.Do("set SpeedLRL 0.2");
            Assert.True(cart.ScanUntil(() => cart.Num("ActualSpeedLeftRearLeft") > 0.19f, 30));
            // Fourteen repeats of the same iteration keep AlarmLevel 0, and two more raise it to
            // 1.
            cart.Scan(14, stall: true);
            Assert.Equal("0", cart.Do("get AlarmLevel"));
            cart.Scan(2, stall: true);
            Assert.Equal("1", cart.Do("get AlarmLevel"));
            Assert.True(cart.ScanUntil(() => cart.Num("ActualSpeedLeftRearLeft") == 0, 30));
        }

        [Fact]
        public void EveryTwentiethScanTheBatteryAnswerFillsTheCartAndABadCrcIsIgnored()
        {
            using var cart = new CartRig(scan: false);
            cart.Do("set Bridge.Soc 50");
            cart.Scan(20);
            Assert.Equal(new[] { "50", "98", "1.5" }, new[] { "Soc", "SOH", "ElectricCurrent" }.Select(f => cart.Do("get " + f)));
            // With these numbers it is 50 - 0.075 = 49.925 V.
            Assert.InRange(cart.Num("Voltage"), 49.8f, 50f);   // 46 V + 8 V * 50 % less 1.5 A * 0.05 Ω

            cart.Do("set Voltage 0");
            // With noise the answer fails its CRC and is dropped, so Voltage keeps the 0 set
            // above. The next clean answer refills it.
            cart.Do("set Bridge.SerialNoise true");
            cart.Scan(20);
            Assert.Equal("0", cart.Do("get Voltage"));
            cart.Do("set Bridge.SerialNoise false");
            cart.Scan(20);
            Assert.True(cart.Num("Voltage") > 49);
        }

        [Fact]
        public void ButtonsDisableAndResetTheWheelsAndWriteTheWheelSpeedLog()
        {
            // A fresh temp directory per run, so the log path cannot clash with an earlier run.
            var directory = Path.Combine(Path.GetTempPath(), "wheel-speed-" + Guid.NewGuid().ToString("N"));
            using var cart = new CartRig(false, "WheelSpeedDiagnosticDirectory " + directory);
            Assert.True(cart.ScanUntilEnabled());
            cart.Do("call WheelDisable");
            cart.Scan();
            Assert.Equal(new[] { "False", "False" }, new[] { "WheelAbleState", "DisableFromM" }.Select(f => cart.Do("get " + f)));
            cart.Do("call WheelReset");
            cart.Scan();
            Assert.Equal(new[] { "True", "False" }, new[] { "WheelAbleState", "ResetFromM" }.Select(f => cart.Do("get " + f)));
            Assert.True(cart.ScanUntilEnabled());

            cart.Do("set SpeedLFL 0.1");
            cart.Do("call StartWheelSpeedDiagnostic");
            cart.Scan(10);
            var status = cart.Do("get WheelSpeedDiagnosticStatus");
            // The status is a fixed prefix followed by the log path inside the chosen directory.
            // After stopping, the prefix changes and the path stays.
            Assert.StartsWith("记录中：" + directory, status);
            cart.Do("call StopWheelSpeedDiagnostic");
            cart.Scan();
            var path = status.Substring("记录中：".Length);
            Assert.Equal("已保存：" + path, cart.Do("get WheelSpeedDiagnosticStatus"));
            var log = File.ReadAllText(path);
            // The log holds a snapshot row and a row per CAN frame 0x281 for LFL, with speeds
            // written to four decimals.
            Assert.Contains(",snapshot,LFL,0.1000,0.1000,", log);
            Assert.Contains(",can 0x281,LFL,,0.1000,", log);
            Directory.Delete(directory, true);
        }
    }
}
