/*
 * Runs the adapter's cyclic IO between a cart model and the MCU serial bridge: each call to
 * Operation updates the wheel-speed logger, counts calls that repeat the same iteration as a link
 * watchdog, and, while that count stays below 30, does the bridge work. That work registers a
 * port-0 CAN callback that routes frames by ID into cart fields (wheel speeds and positions, drive
 * state, error and current, steering angles, remote codes), registers a serial port 1 callback,
 * and polls a Modbus battery on serial port 3 every 20th iteration. It then reads and writes one
 * digital IO byte and steps _operationTime through drive reset and mode switching before sending
 * clamped speed frames. The CAN and serial callbacks write into the same inherited cart object
 * that Operation reads, so speed feedback reaches the cart only through the dispatch table, never
 * by polling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CartActivator;
using FundamentalLib;
using MCUSerialBridgeCLR;
using MDCSToolBox.Medulla.Chassis;

namespace MedullaAdapter
{
    /// <summary>
    /// Inherits the cart instance from LadderLogic; every method here reads and writes that shared
    /// cart field rather than keeping its own copy of the vehicle state.
    /// </summary>
    public class MCURoutine : LadderLogic<DiverCartDefinition>
    {
        /// <summary>
        /// _lastIteration and _count form the link watchdog: Operation may be called several times
        /// with the same iteration value, and _count holds how many repeated calls have been seen
        /// since the value last changed.
        /// </summary>
        private int _lastIteration = 0;
        private int _count = 0;
        /// <summary>
        /// Values 0 to 6 select one startup step per call; 7 and above is the running state that
        /// sends speed commands. A reset request sets it back to 0, and the fault checks send it
        /// back to 1.
        /// </summary>
        private int _operationTime = 0;//1启动自检清故障// 2读取模式线程进行 // 3故障检测
        /// <summary>
        /// Each code goes into byte 1 of an 8-byte frame that starts with 0xFD; the frames are
        /// rebuilt from these fields on every call.
        /// </summary>
        private byte _resetCode = 0x86;//复位指令134
        private byte _enableCode1 = 0x06;//切换工作模式1电流模式
        private byte _enableCode2 = 0x07;//切换工作模式2速度模式
        private byte _enableCode3 = 0x0F;//切换工作模式4电压模式
        /// <summary>
        /// Set by DisableFromM/DisableFromC and cleared only by the reset branch; while true, the
        /// eight wheel drives receive the mode-1 frame in place of speed frames.
        /// </summary>
        bool _driversDisabled = false;
        /// <summary>
        /// io_bit0 to io_bit4 map to masks 0x01 to 0x10 of output byte 0. They are recomputed on
        /// every call before being packed.
        /// </summary>
        bool io_bit0 = false;
        bool io_bit1 = false;//急停
        bool io_bit2 = false;//亮灯
        bool io_bit3 = false;//报警灯
        bool io_bit4 = false;//音响报警
        /// <summary>
        /// Both registration flags are set only when the bridge reports OK, so a failed
        /// registration is tried again on the next Operation call.
        /// </summary>
        private bool _canCallbackRegistered;
        private bool _serialCallbackRegistered;
        /// <summary>
        /// Receives every per-wheel CAN speed sample and one snapshot per running cycle;
        /// UpdateWheelSpeedDiagnosticState starts and stops it.
        /// </summary>
        private readonly WheelSpeedDiagnosticLogger _wheelSpeedLogger = new WheelSpeedDiagnosticLogger();
        /// <summary>
        /// The same serial port index is used for the battery request write and for the response
        /// read.
        /// </summary>
        private const byte BatteryPortIndex = 3;
        /// <summary>
        /// Built once when the type is initialized, with its CRC already appended, so each poll
        /// sends the same eight bytes.
        /// </summary>
        private static readonly byte[] BatteryRequest = BuildBatteryRequest();

        // add ModBus
        void TryUpdateBatteryData(byte[] msg)
        {
            
                // The expected response is slave ID, function, byte count, four big-endian
                // registers and a two-byte CRC, 13 bytes in all. Shorter replies are dropped
                // without changing any cart value.
                const int minLen = 1 + 1 + 1 + 4 * 2 + 2; // slaveID+func+len+8bytes+2crc=13
                if (msg.Length >= minLen)
                {
                    // 再验CRC
                    ushort recvCrc = (ushort)(msg[msg.Length - 2] | (msg[msg.Length - 1] << 8));
                    // The CRC covers everything except the last two bytes, and the trailer holds
                    // it low byte first. For that reason recvCrc is assembled as msg[len-2] |
                    // msg[len-1] << 8.
                    ushort calcCrc = ComputeModbusCrc(msg, msg.Length - 2);
                    if (recvCrc == calcCrc)
                    {
                        // Only a reply from slave 1 to function 0x03 carrying at least 8 data
                        // bytes is decoded; an exception reply or another slave's frame leaves the
                        // battery fields unchanged.
                        if (msg[0] == 0x01 && msg[1] == 0x03 && msg[2] >= 0x08)
                        {
                            // The first register is signed, in tenths of a volt: bytes 0x02 0x08
                            // give 520, which becomes 52.0 V. SOC and SOH are taken raw from the
                            // next two unsigned registers.
                            cart.Voltage = ReadInt16BE(msg, 3) * 0.1f;
                            cart.Soc = ReadUInt16BE(msg, 5);
                            cart.SOH = ReadUInt16BE(msg, 7);
                            // The fourth register is signed tenths with its sign flipped: bytes
                            // 0x00 0x19 (25) give -2.5, and 0xFF 0xE7 (-25) gives +2.5.
                            cart.ElectricCurrent = -ReadInt16BE(msg, 9) * 0.1f;
                        }
                    }
                }
        }

        /// <summary>
        /// Builds a Modbus RTU read-holding-registers request for slave 1, start register 3, count
        /// 4. The two trailing zero bytes are placeholders that get overwritten with the CRC.
        /// </summary>
        private static byte[] BuildBatteryRequest()
        {
            byte[] frame = new byte[] { 0x01, 0x03, 0x00, 0x03, 0x00, 0x04, 0x00, 0x00 };
            ushort crc = ComputeModbusCrc(frame, 6);
            // Modbus RTU sends the CRC low byte first, so frame[6] receives the low byte and
            // frame[7] the high byte.
            frame[6] = (byte)(crc & 0xFF);
            frame[7] = (byte)(crc >> 8 & 0xFF);
            return frame;
        }
        /// <summary>
        /// Modbus CRC-16: it starts at 0xFFFF, and for each byte it XORs the byte in and shifts
        /// right eight times, XORing 0xA001 whenever the bit shifted out was 1. The length argument
        /// lets callers leave out a trailing CRC.
        /// </summary>
        private static ushort ComputeModbusCrc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    // The low bit is tested before the shift because that bit decides whether the
                    // polynomial is applied after shifting.
                    bool lsb = (crc & 0x0001) != 0;
                    crc >>= 1;
                    if (lsb) crc ^= 0xA001;
                }
            }
            return crc;
        }
        /// <summary>
        /// Combines two bytes with the high byte first. The short cast makes values of 0x8000 and
        /// above negative, so 0xFF 0x9C reads as -100.
        /// </summary>
        private static short ReadInt16BE(byte[] data, int offset)
        {
            return (short)((data[offset] << 8) | data[offset + 1]);
        }

        /// <summary>
        /// Same byte order without the sign, so 0xFF 0x9C reads as 65436.
        /// </summary>
        private static ushort ReadUInt16BE(byte[] data, int offset)
        {
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }
        #region 速度转换
        /// <summary>
        /// Divides by the π·85 circumference and multiplies by 10.5 and by 60·1000. For 1 m/s: 1 /
        /// 267.035 = 0.0037448, times 10.5 = 0.039320, times 60000 ≈ 2359.2 rpm.
        /// </summary>
        static float ConvertMps2Rpm(float mps)//米转换为转
        {
            //主动轮周长267.0353755551324
            //轴直径:85
            return (float)((mps / (Math.PI * 85)) * 10.5 * 60 * 1000);//转换值
        }
        /// <summary>
        /// Inverse of ConvertMps2Rpm: 2359.2 / 10.5 / 60 = 3.7448, times 267.035 / 1000 ≈ 1.0 m/s.
        /// </summary>
        static float ConvertRpm2Mps(float rpm)//转换为米
        {
            return (float)((rpm / 10.5f / 60f) * (Math.PI * 85) / 1000);
        }
        /// <summary>
        /// Turns r into millimetres with the same 10.5 divisor and π·85 circumference: 10.5 turns
        /// give about 267.0 mm. Callers pass the raw position divided by 10000.
        /// </summary>
        float ConvertR2MM(float r)//转换为毫米
        {
            return (float)((r / 10.5f) * (Math.PI * 85));
        }

        /// <summary>
        /// Reads a signed 32-bit value in host byte order from payload bytes offset to offset+3;
        /// every handler passes offset 4. Operation's speed frames use the exact inverse scaling
        /// (×512 ×10000 /1875).
        /// </summary>
        private static float DecodeRpmFromPayload(byte[] payload, int offset = 4)
        {
            // 协议单位：0.0001 rpm/LSB，换算到系统 rpm 需要 /512 /10000 * 1875
            int rawRpm = BitConverter.ToInt32(payload, offset);
            // Example: raw 5,120,000 gives 5,120,000 × 1875 / 512 / 10000 = 1875 rpm, and a
            // negative raw value gives a negative rpm.
            return rawRpm * 1875.0f / 512.0f / 10000.0f;
        }
        #endregion

        /// <summary>
        /// Keeps the logger in step with cart.WheelSpeedDiagnosticEnabled on every cycle. It starts
        /// the logger only on a false-to-true change, stops it only on a true-to-false change, and
        /// reports each outcome in WheelSpeedDiagnosticStatus.
        /// </summary>
        private void UpdateWheelSpeedDiagnosticState()
        {
            if (cart is null) return;

            // The IsRunning checks in both branches mean repeated calls with an unchanged flag do
            // nothing.
            if (cart.WheelSpeedDiagnosticEnabled)
            {
                if (_wheelSpeedLogger.IsRunning) return;
                try
                {
                    // An empty or blank directory falls back to logs\wheel-speed, and any relative
                    // path is resolved against AppContext.BaseDirectory, so the location does not
                    // depend on the process working directory.
                    string directory = string.IsNullOrWhiteSpace(cart.WheelSpeedDiagnosticDirectory) ? "logs\\wheel-speed" : cart.WheelSpeedDiagnosticDirectory;
                    string fullDirectory = Path.IsPathRooted(directory) ? directory : Path.Combine(AppContext.BaseDirectory, directory);
                    _wheelSpeedLogger.Start(fullDirectory, cart.CarNum);
                    cart.WheelSpeedDiagnosticStatus = "记录中：" + _wheelSpeedLogger.SnapshotLogPath;
                }
                catch (Exception ex)
                {
                    // Clearing the enable flag on failure stops every later cycle from retrying
                    // the start until the flag is set again.
                    cart.WheelSpeedDiagnosticEnabled = false;
                    cart.WheelSpeedDiagnosticStatus = "启动失败：" + ex.Message;
                    Console.WriteLine("轮速诊断启动失败：" + ex.Message);
                }
            }
            else
            {
                if (!_wheelSpeedLogger.IsRunning) return;
                try
                {
                    // The snapshot path is read before Stop, so the saved status names the file
                    // the logger was writing when it was stopped.
                    string logPath = _wheelSpeedLogger.SnapshotLogPath;
                    _wheelSpeedLogger.Stop();
                    cart.WheelSpeedDiagnosticStatus = "已保存：" + logPath;
                }
                catch (Exception ex)
                {
                    cart.WheelSpeedDiagnosticStatus = "停止失败：" + ex.Message;
                    Console.WriteLine("轮速诊断停止失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Accepts 0x05 with or without the 0x80 bit set; any other remote code, including one
        /// never received, counts as not operational.
        /// </summary>
        private static bool IsNodeOperational(byte remoteCode)
        {
            return remoteCode == 0x05 || remoteCode == 0x85;
        }

        /// <summary>
        /// Returns true only if all ten remote codes (eight wheels and two arms), filled by the
        /// 0x0701–0x070A handlers, pass IsNodeOperational.
        /// </summary>
        private bool AreAllNodesOperational()
        {
            return IsNodeOperational(cart.LFLRemoteCode) && IsNodeOperational(cart.LFRRemoteCode) && IsNodeOperational(cart.RFLRemoteCode) && IsNodeOperational(cart.RFRRemoteCode)
                && IsNodeOperational(cart.LRLRemoteCode) && IsNodeOperational(cart.LRRRemoteCode) && IsNodeOperational(cart.RRLRemoteCode) && IsNodeOperational(cart.RRRRemoteCode)
                && IsNodeOperational(cart.LArmRemoteCode) && IsNodeOperational(cart.RArmRemoteCode);
        }

        /// <summary>
        /// Sends an empty remote-request frame on port 0 to each of the ten IDs 0x0709, 0x070A and
        /// 0x0701–0x0708, with a timeout of 2. The send results are discarded, and replies come
        /// back through the 0x07xx entries of the dispatch table.
        /// </summary>
        private static void SendNodeGuardRequests(Func<byte, ushort, byte[], bool, uint, MCUSerialBridgeError> sendCan)
        {
            sendCan(0, 0x0709, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x070A, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0701, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0702, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0703, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0704, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0705, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0706, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0707, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0708, Array.Empty<byte>(), true, 2);
        }

        /// <summary>
        /// Wraps cart.Bridge.WriteCAN. A null data argument becomes an empty payload, and the
        /// result is returned, though every caller in Operation discards it.
        /// </summary>
        private MCUSerialBridgeError WriteCan(byte port, ushort id, byte[] data, bool RTR = false, uint timeout = 2)
        {
            CANMessage message = new CANMessage();
            message.ID = id;
            message.RTR = RTR;
            // DLC is always 8 for data frames, whatever the payload length; remote frames get DLC
            // 0.
            message.DLC = RTR ? (byte)0 : (byte)8;
            message.Payload = data ?? new byte[0];
            return cart.Bridge.WriteCAN(port, message, timeout);
        }

        #region CAN原始报文表
        /// <summary>
        /// Maps CAN IDs on port 0 to handlers: 0x0281–0x028A speed and position feedback,
        /// 0x0181–0x018A drive state, error and current, 0x018B–0x018E steering angle,
        /// 0x0701–0x070A remote codes. Every handler returns without effect when the payload is
        /// null or too short.
        /// </summary>
        private Dictionary<ushort, Action<CANMessage>> BuildCanDispatchTable()
        {
            return new Dictionary<ushort, Action<CANMessage>>
            {
            [0x0281] = (msg) =>//轮车速度反馈
                {
                    // Feedback layout: bytes 0–3 hold the position in 1/10000 turn and bytes 4–7
                    // the speed, both signed 32-bit.
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 8) return;

                    float rpm = DecodeRpmFromPayload(r, 4);
                    float mps = ConvertRpm2Mps(rpm);
                    cart.ActualSpeedLeftFrontLeft = mps;
                    _wheelSpeedLogger.RecordCanFeedback(0x0281, "LFL", rpm, mps);

                    // Example: raw position 105,000 gives 10.5 turns, which ConvertR2MM turns into
                    // about 267.0 mm.
                    cart.LFLActualPos = ConvertR2MM(BitConverter.ToInt32(r, 0) / 10000.0f);


                },
            [0x0282] = (msg) =>//轮车速度反馈
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 8) return;

                    float rpm = DecodeRpmFromPayload(r, 4);
                    // For the right-hand wheel of each pair (0x0282, 0x0284, 0x0286, 0x0288),
                    // speed and position are negated. Operation negates the same four wheels
                    // before sending, so a command and its feedback carry the same sign.
                    float mps = -ConvertRpm2Mps(rpm);
                    cart.ActualSpeedLeftFrontRight = mps;
                    _wheelSpeedLogger.RecordCanFeedback(0x0282, "LFR", rpm, mps);

                    cart.LFRActualPos = ConvertR2MM(-BitConverter.ToInt32(r, 0) / 10000.0f);

                },
            [0x0283] = (msg) =>//轮车速度反馈
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 8) return;

                    float rpm = DecodeRpmFromPayload(r, 4);
                    float mps = ConvertRpm2Mps(rpm);
                    cart.ActualSpeedRightFrontLeft = mps;
                    _wheelSpeedLogger.RecordCanFeedback(0x0283, "RFL", rpm, mps);

                    cart.RFLActualPos = ConvertR2MM(BitConverter.ToInt32(r, 0) / 10000.0f);

                },
            [0x0284] = (msg) =>/*右前右车速度反馈*/
                {
                    byte[] data = msg.Payload;
                    if (data == null || data.Length < 8) return;

                    float rpm = DecodeRpmFromPayload(data, 4);
                    float mps = -ConvertRpm2Mps(rpm);
                    cart.ActualSpeedRightFrontRight = mps;
                    _wheelSpeedLogger.RecordCanFeedback(0x0284, "RFR", rpm, mps);

                    cart.RFRActualPos = ConvertR2MM(-BitConverter.ToInt32(data, 0) / 10000.0f);

                },
            [0x0285] = (msg) =>/*左后左车速度反馈*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 8) return;

                    float rpm = DecodeRpmFromPayload(r, 4);
                    float mps = ConvertRpm2Mps(rpm);
                    cart.ActualSpeedLeftRearLeft = mps;
                    _wheelSpeedLogger.RecordCanFeedback(0x0285, "LRL", rpm, mps);

                    cart.LRLActualPos = ConvertR2MM(BitConverter.ToInt32(r, 0) / 10000.0f);

                },
            [0x0286] = (msg) =>/*左后右车速度反馈*/
                {
                    byte[] data = msg.Payload;
                    if (data == null || data.Length < 8) return;

                    float rpm = DecodeRpmFromPayload(data, 4);
                    float mps = -ConvertRpm2Mps(rpm);
                    cart.ActualSpeedLeftRearRight = mps;
                    _wheelSpeedLogger.RecordCanFeedback(0x0286, "LRR", rpm, mps);

                    cart.LRRActualPos = ConvertR2MM(-BitConverter.ToInt32(data, 0) / 10000.0f);

                },
            [0x0287] = (msg) =>/*右后左车速度反馈*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 8) return;

                    float rpm = DecodeRpmFromPayload(r, 4);
                    float mps = ConvertRpm2Mps(rpm);
                    cart.ActualSpeedRightRearLeft = mps;
                    _wheelSpeedLogger.RecordCanFeedback(0x0287, "RRL", rpm, mps);

                    cart.RRLActualPos = ConvertR2MM(BitConverter.ToInt32(r, 0) / 10000.0f);

                },

            [0x0288] = (msg) =>/*右后右车速度反馈*/
                {
                    byte[] data = msg.Payload;
                    if (data == null || data.Length < 8) return;

                    float rpm = DecodeRpmFromPayload(data, 4);
                    float mps = -ConvertRpm2Mps(rpm);
                    cart.ActualSpeedRightRearRight = mps;
                    _wheelSpeedLogger.RecordCanFeedback(0x0288, "RRR", rpm, mps);

                    cart.RRRActualPos = ConvertR2MM(-BitConverter.ToInt32(data, 0) / 10000.0f);

                },
            [0x0289] = (msg) =>/*左臂轮车速度反馈*/
                {
                    // The arm handlers are neither negated nor passed to the wheel-speed logger.
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(r, 4);
                    cart.ActualSpeedLeftArm = ConvertRpm2Mps(rpm);
                    cart.ActualPosLeftArm = ConvertR2MM(BitConverter.ToInt32(r, 0) / 10000.0f);
                },
            [0x028A] = (msg) =>/*右臂轮车速度反馈*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 8) return;

                    float rpm = DecodeRpmFromPayload(r, 4);
                    cart.ActualSpeedRightArm = ConvertRpm2Mps(rpm);
                    cart.ActualPosRightArm = ConvertR2MM(BitConverter.ToInt32(r, 0) / 10000.0f);

                },

            [0x0181] = (msg) =>/*左前左状态*/
                {
                    // State layout: bytes 0–1 state code and bytes 2–3 error code (host-order
                    // Int16), then bytes 5–6 current in thousandths. Byte 4 is not read.
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.LeftFrontLeftStateCode = BitConverter.ToInt16(result, 0);
                    cart.LeftFrontLeftErrorCode = BitConverter.ToInt16(result, 2);
                    // Current is updated only when at least 7 bytes arrive; a 4- to 6-byte frame
                    // updates the codes and keeps the previous current. Example: raw 1500 becomes
                    // 1.5.
                    if (result.Length >= 7) cart.LeftFrontLeftElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;


                },
            [0x0182] = (msg) =>/*左前右状态*/
                {
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.LeftFrontRightStateCode = BitConverter.ToInt16(result, 0);
                    cart.LeftFrontRightErrorCode = BitConverter.ToInt16(result, 2);
                    if (result.Length >= 7) cart.LeftFrontRightElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;
                },
            [0x0183] = (msg) =>/*右前左状态*/
                {
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.RightFrontLeftStateCode = BitConverter.ToInt16(result, 0);
                    cart.RightFrontLeftErrorCode = BitConverter.ToInt16(result, 2);
                    if (result.Length >= 7) cart.RightFrontLeftElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;
                },
            [0x0184] = (msg) =>/*右前右状态*/
                {
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.RightFrontRightStateCode = BitConverter.ToInt16(result, 0);
                    cart.RightFrontRightErrorCode = BitConverter.ToInt16(result, 2);
                    if (result.Length >= 7) cart.RightFrontRightElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;
                },
            [0x0185] = (msg) =>/*左后左状态*/
                {
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.LeftRearLeftStateCode = BitConverter.ToInt16(result, 0);
                    cart.LeftRearLeftErrorCode = BitConverter.ToInt16(result, 2);
                    if (result.Length >= 7) cart.LeftRearLeftElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;
                },
            [0x0186] = (msg) =>/*左后右状态*/
                {
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.LeftRearRightStateCode = BitConverter.ToInt16(result, 0);
                    cart.LeftRearRightErrorCode = BitConverter.ToInt16(result, 2);
                    if (result.Length >= 7) cart.LeftRearRightElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;
                },
            [0x0187] = (msg) =>/*右后左状态*/
                {
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.RightRearLeftStateCode = BitConverter.ToInt16(result, 0);
                    cart.RightRearLeftErrorCode = BitConverter.ToInt16(result, 2);
                    if (result.Length >= 7) cart.RightRearLeftElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;
                },
            [0x0188] = (msg) =>/*右后右状态*/
                {
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.RightRearRightStateCode = BitConverter.ToInt16(result, 0);
                    cart.RightRearRightErrorCode = BitConverter.ToInt16(result, 2);
                    if (result.Length >= 7) cart.RightRearRightElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;
                },
            [0x0189] = (msg) =>/*左臂轮状态*/
                {
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.LeftArmStateCode = BitConverter.ToInt16(result, 0);
                    cart.LeftArmErrorCode = BitConverter.ToInt16(result, 2);
                    if (result.Length >= 7) cart.LeftArmElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;
                },
            [0x018A] = (msg) =>/*右臂轮状态*/
                {
                    byte[] result = msg.Payload;
                    if (result == null || result.Length < 4) return;
                    cart.RightArmStateCode = BitConverter.ToInt16(result, 0);
                    cart.RightArmErrorCode = BitConverter.ToInt16(result, 2);
                    if (result.Length >= 7) cart.RightArmElectric = (BitConverter.ToInt16(result, 5)) * 1f / 1000f;
                },

            [0x018b] = (msg) =>/*左前轮转向实际角度*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 4) return;
                    int thPos = BitConverter.ToInt32(r, 0);
                    // The steering value is a signed 32-bit count with 4096·5 counts per 360°.
                    // Below 16384 it scales directly: 4096 gives 72° minus the bias. At 16384 and
                    // above, 98303 is subtracted first: 98303 gives 0° and 94207 gives -72°, each
                    // before subtracting the bias.
                    cart.ActualThLeftFront = thPos >= 16384 ? (thPos - 98303) / 4096f / 5f * 360f - cart.ThBiasLeftFront : thPos / 4096f / 5f * 360f - cart.ThBiasLeftFront;
                },
            [0x018c] = (msg) =>/*右前轮转向实际角度*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 4) return;
                    int thPos = BitConverter.ToInt32(r, 0);
                    cart.ActualThRightFront = thPos >= 16384 ? (thPos - 98303) / 4096f / 5f * 360f - cart.ThBiasRightFront : thPos / 4096f / 5f * 360f - cart.ThBiasRightFront;
                },

            [0x018d] = (msg) =>/*左后轮转向实际角度*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 4) return;
                    int thPos = BitConverter.ToInt32(r, 0);
                    cart.ActualThLeftRear = thPos >= 16384 ? (thPos - 98303) / 4096f / 5f * 360f - cart.ThBiasLeftRear : thPos / 4096f / 5f * 360f - cart.ThBiasLeftRear;
                },
            [0x018e] = (msg) =>/*右后轮转向实际角度*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 4) return;
                    int thPos = BitConverter.ToInt32(r, 0);
                    cart.ActualThRightRear = thPos >= 16384 ? (thPos - 98303) / 4096f / 5f * 360f - cart.ThBiasRightRear : thPos / 4096f / 5f * 360f - cart.ThBiasRightRear;
                },

            [0x0701] = (msg) =>/*远程1工况*/
                {
                    // Byte 0 of the remote reply is stored unchanged; IsNodeOperational interprets
                    // it.
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.LFLRemoteCode = r[0];
                },
            [0x0702] = (msg) =>/*远程2工况*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.LFRRemoteCode = r[0];
                },
            [0x0703] = (msg) =>/*远程3工况*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.RFLRemoteCode = r[0];
                },
            [0x0704] = (msg) =>/*远程4工况*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.RFRRemoteCode = r[0];
                },
            [0x0705] = (msg) =>/*远程5工况*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.LRLRemoteCode = r[0];
                },
            [0x0706] = (msg) =>/*远程6工况*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.LRRRemoteCode = r[0];
                },
            [0x0707] = (msg) =>/*远程7工况*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.RRLRemoteCode = r[0];
                },
            [0x0708] = (msg) =>/*远程8工况*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.RRRRemoteCode = r[0];
                },
            [0x0709] = (msg) =>/*远程9工况*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.LArmRemoteCode = r[0];
                },
            [0x070A] = (msg) =>/*远程10工况*/
                {
                    byte[] r = msg.Payload;
                    if (r == null || r.Length < 1) return;
                    cart.RArmRemoteCode = r[0];
                },
            };
        }

        /// <summary>
        /// Registers one callback for CAN port 0 that looks up each frame's ID in the dispatch
        /// table and ignores IDs not in the table and null messages. The table is captured by the
        /// closure, and a new one is built on each registration attempt.
        /// </summary>
        private void EnsureCanCallbacksRegistered()
        {
            if (_canCallbackRegistered) return;
            if (cart?.Bridge == null) return;

            var dispatch = BuildCanDispatchTable();

            // 通道 0 的报文按 ID 分发处理
            var regResult = cart.Bridge.RegisterCANPortCallback(
                0,
                (msg) =>
                {
                    if (msg == null) return;

                    // The handler runs wherever the bridge invokes the callback and writes
                    // straight into cart fields that Operation also reads.
                    if (dispatch.TryGetValue(msg.ID, out Action<CANMessage> handler))
                    {
                        handler(msg);
                    }
                });

            // Only an OK result marks registration done, so a failure is retried on the next cycle
            // while the bridge exists.
            _canCallbackRegistered = regResult == MCUSerialBridgeError.OK;
        }

        /// <summary>
        /// Registers serial port 1 with a callback that shows the received bytes as hex text
        /// through Zalsazo.ToastText; nothing is parsed. The registration result is also shown on
        /// each attempt until one succeeds.
        /// </summary>
        private void EnsureSerialCallbacksRegistered()
        {
            if (_serialCallbackRegistered) return;
            if (cart?.Bridge == null) return;

            // 注册串口1回调
            var serial1Result = cart.Bridge.RegisterSerialPortCallback(1, (msg) =>
            {
                if (msg == null) return;

                Zalsazo.ToastText(@"Callback Serial 1 Callback Received: " + BitConverter.ToString(msg), "Serial 1");
            });

            Zalsazo.ToastText(String.Format($@"Register Serial 1: {serial1Result}"), "Register Serial");
            _serialCallbackRegistered = serial1Result == MCUSerialBridgeCLR.MCUSerialBridgeError.OK;
        }

        /// <summary>
        /// Writes the battery request and then reads once from the same port, passing the reply to
        /// TryUpdateBatteryData. Write and read errors are shown, NoData is silently skipped, and
        /// an empty reply is ignored.
        /// </summary>
        private void PollBatterySerial(int iteration)
        {
            // Polling runs only when iteration is a multiple of 20 (0, 20, 40 and so on), once for
            // each Operation call that carries such a value.
            if (cart?.Bridge == null) return;

            // 每20次调用循环轮询一次
            if (iteration % 20 != 0) return;

            // 60 is passed as the write timeout and 40 as the read timeout; a failed write skips
            // the read for this cycle.
            MCUSerialBridgeError err = cart.Bridge.WriteSerial(BatteryPortIndex, BatteryRequest, 60);
            if (err != MCUSerialBridgeError.OK)
            {
                Zalsazo.ToastText($"Battery write err: {err}", "Serial 2");
                return;
            }

            MCUSerialBridgeError readErr = cart.Bridge.ReadSerial(BatteryPortIndex, out byte[] resp, 40);
            // Returning quietly on NoData keeps a missing reply from being reported on every poll.
            if (readErr == MCUSerialBridgeError.NoData) return;

            if (readErr != MCUSerialBridgeError.OK)
            {
                Zalsazo.ToastText($"Battery read err: {readErr}", "Serial 2");
                return;
            }

            if (resp == null || resp.Length == 0) return;

            Zalsazo.ToastText("Serial 2 RX: " + BitConverter.ToString(resp), "Serial 2");
            TryUpdateBatteryData(resp);
        }
        #endregion
        /// <summary>
        /// Per-cycle entry point. It updates the diagnostics, then the watchdog, and, while fewer
        /// than 30 repeated calls have been counted, runs bridge registration, battery polling, IO,
        /// the startup sequence and speed output, in that order.
        /// </summary>
        public override void Operation(int iteration)
        {
            UpdateWheelSpeedDiagnosticState();

            #region 与MCU通讯守门线程 每次循环会增加_count_1000.;第15次循环后报警
            // Example: iteration stuck at 100. The first call stores 100 with _count 0, and each
            // further call with 100 adds 1. The 15th repeat raises LostConnection, and from the
            // 30th on the whole bridge block below is skipped, so no CAN frames are sent at all.
            if (_lastIteration == iteration)
                _count++;
            else
            {
                _lastIteration = iteration;
                _count = 0;
            }
            // The alarm is set again on every call at or above 15, and nothing here clears it when
            // iteration moves on; only the reset branch below returns AlarmLevel to None.
            if (_count >= 15)
            {
                cart.AlarmLevel = (int)AlarmLevel.LostConnection;
                Console.WriteLine("mcu lost connection \n");
            }
            #endregion
            #region CAN模式+Serial：通过 CAN/PortBridge 来更新数据
            // 第31次循环对控制指令重新赋值
            if (_count < 30)
            {
                // Without a bridge the method returns here, after the watchdog has run but before
                // any IO, so _operationTime does not advance.
                if (cart?.Bridge == null) return;
                EnsureCanCallbacksRegistered();
                EnsureSerialCallbacksRegistered();
                PollBatterySerial(iteration);
                // 读取模式详见设计任务书
                #region//信捷 reading
                byte[] xjinput = new byte[4];
                // ReadInput supplies its own array through the out parameter, so the 4-byte
                // allocation above is replaced. Only byte 0 is decoded; for example, 0x13 gives
                // Start and Reset true, mode 0, no brake, and no emergency because 0x10 is set.
                var readResult = cart.Bridge.ReadInput(out xjinput, 20);
                if (readResult == MCUSerialBridgeError.OK)
                {
                    cart.test = xjinput[0];
                    //0bit启动1 复位2，模式4，制动5（防止滑动），急停反馈6，第二路启动信号
                    cart.Start = (xjinput[0] & 0x01) != 0;
                    // These flags are written on every successful read, so they follow the inputs
                    // directly.
                    cart.ResetPressed = (xjinput[0] & 0x02) != 0;
                    cart.ChassisMode = (xjinput[0] & 0x04) == 0 ? 0 : 1;
                    cart.BrakeEnable = (xjinput[0] & 0x08) != 0;
                    // A low 0x10 bit latches EmergencyPressed to 1; this block never sets it back
                    // to 0, and only the reset branch does.
                    if ((xjinput[0] & 0x10) == 0)
                    {
                        cart.EmergencyPressed = 1;
                    }
                }
                else
                {
                    Console.WriteLine("IO Read FAILED");
                }
                #endregion

                #region//信捷 writing
                byte[] xjoutput = new byte[4];
                // Bit 0 follows ChargePort, and bit 1 is high while the emergency latch is not
                // set.
                io_bit0 = cart.ChargePort;
                io_bit1 = cart.EmergencyPressed != 1;
                //灯，0,停车全关;1 multi停车全开;2前进，3后退，4应急
                if (cart.MultiVehicleLightSync == 0)
                {
                    // A sync value of 0 turns all three lamp bits off and 1 lights only bit 3. Any
                    // other value hands the choice to LightMode: 2 sets bit 2, 3 sets bit 4, 1
                    // sets bit 3, and anything else sets none.
                    io_bit2 = false;
                    io_bit3 = false;
                    io_bit4 = false;
                }
                else if (cart.MultiVehicleLightSync == 1)
                {
                    io_bit2 = false;
                    io_bit3 = true;
                    io_bit4 = false;
                }
                else
                {
                    if (cart.LightMode == 2)
                    {
                        io_bit2 = true;
                        io_bit3 = false;
                        io_bit4 = false;
                    }
                    else if (cart.LightMode == 3)
                    {
                        io_bit2 = false;
                        io_bit3 = false;
                        io_bit4 = true;
                    }
                    else if (cart.LightMode == 1)
                    {
                        io_bit2 = false;
                        io_bit3 = true;
                        io_bit4 = false;
                    }
                    else
                    {
                        io_bit2 = false;
                        io_bit3 = false;
                        io_bit4 = false;
                    }
                }

                // Example: ChargePort true, no emergency, sync 2 and LightMode 2 give 0x01 | 0x02
                // | 0x04 = 0x07. Bytes 1–3 are always written as zero.
                xjoutput[0] = (byte)(
                    (io_bit0 ? 0x01 : 0) |
                    (io_bit1 ? 0x02 : 0) |
                    (io_bit2 ? 0x04 : 0) |
                    (io_bit3 ? 0x08 : 0) |
                    (io_bit4 ? 0x10 : 0)
                );
                // A failed write is only logged, and the cycle carries on to the drive commands.
                var writeResult = cart.Bridge.WriteOutput(xjoutput, 20);
                if (writeResult != MCUSerialBridgeError.OK)
                {
                    Console.WriteLine("IO Write FAILED");
                }
                #endregion

                // 反馈平均速度（2个轮速的平均）
                cart.ActualSpeedLeftFront = (cart.ActualSpeedLeftFrontLeft + cart.ActualSpeedLeftFrontRight) / 2;
                // Each pair's right wheel is already negated in its CAN handler, so equal motion
                // averages to that value; for example, 0.5 and 0.5 give 0.5. The snapshot is taken
                // after the averages so it includes them.
                cart.ActualSpeedLeftRear = (cart.ActualSpeedLeftRearLeft + cart.ActualSpeedLeftRearRight) / 2;
                cart.ActualSpeedRightFront = (cart.ActualSpeedRightFrontLeft + cart.ActualSpeedRightFrontRight) / 2;
                cart.ActualSpeedRightRear = (cart.ActualSpeedRightRearLeft + cart.ActualSpeedRightRearRight) / 2;
                _wheelSpeedLogger.RecordSnapshot(cart);

                // Command frames are 0xFD, the code byte, then six zero bytes. Which one goes out
                // depends on _operationTime.
                byte[] resetFrame = new byte[] { 0xFD, _resetCode, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                byte[] enableFrame1 = new byte[] { 0xFD, _enableCode1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                byte[] enableFrame2 = new byte[] { 0xFD, _enableCode2, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                byte[] enableFrame3 = new byte[] { 0xFD, _enableCode3, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                FundamentalLib.Zalsazo.ToastText($@"_operationTime:{_operationTime}", "OperationTime"); 
                // Step 0 sends the 8-byte data frame 0x01 followed by zeros to CAN ID 0x0000, then
                // advances. Like every WriteCan result in this method, its outcome is ignored.
                if (_operationTime == 0)//启动1s内切换轮毂机模式,开始前减去初始化誤關 节点保活
                {
                    WriteCan(0, 0x0000, new byte[] { 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00}, false);
                    _operationTime++;
                }
                else if (_operationTime == 1)//只发送复位命令
                {
                    // Step 1 sends the mode-1 frame followed by the reset frame to each drive
                    // whose last reported error code is non-zero, at ID 0x0200 plus its index
                    // 1–10. Drives reporting 0 get nothing.
                    if (cart.LeftFrontLeftErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x0201, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0201, data: resetFrame);
                    }
                    if (cart.LeftFrontRightErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x0202, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0202, data: resetFrame);
                    }
                    if (cart.RightFrontLeftErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x0203, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0203, data: resetFrame);
                    }
                    if (cart.RightFrontRightErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x0204, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0204, data: resetFrame);
                    }
                    if (cart.LeftRearLeftErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x0205, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0205, data: resetFrame);
                    }
                    if (cart.LeftRearRightErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x0206, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0206, data: resetFrame);
                    }
                    if (cart.RightRearLeftErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x0207, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0207, data: resetFrame);
                    }
                    if (cart.RightRearRightErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x0208, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0208, data: resetFrame);
                    }
                    if (cart.LeftArmErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x0209, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0209, data: resetFrame);
                    }
                    if (cart.RightArmErrorCode != 0)
                    {
                        WriteCan(port: 0, id: 0x020A, data: enableFrame1);
                        WriteCan(port: 0, id: 0x020A, data: resetFrame);
                    }
                    _operationTime++;
                }
                else if (_operationTime == 2)
                {
                    // Step 2 sends nothing and only advances, so step 3's error-code check happens
                    // at least one call after the resets were sent.
                    _operationTime++;
                }
                else if (_operationTime == 3)
                {
                    // If any of the ten error codes is still non-zero, the sequence returns to
                    // step 1 and resends resets. This loop continues for as long as a fault is
                    // reported.
                    if ((cart.LeftFrontLeftErrorCode != 0) || (cart.LeftFrontRightErrorCode != 0) || (cart.LeftRearLeftErrorCode != 0) || (cart.LeftRearRightErrorCode != 0) ||
                                (cart.RightFrontLeftErrorCode != 0) || (cart.RightFrontRightErrorCode != 0) || (cart.RightRearLeftErrorCode != 0) || (cart.RightRearRightErrorCode != 0)
                                || (cart.LeftArmErrorCode != 0) || (cart.RightArmErrorCode != 0))
                    {
                        _operationTime = 1;
                    }
                    else
                        _operationTime++;
                }
                // 无错误时清故障
                else if (_operationTime == 4)           //模式切换前清故障
                {
                    // Steps 4, 5 and 6 send the mode-1, mode-2 and mode-3 frames to all ten
                    // drives, one mode per call, in that order.
                    WriteCan(port: 0, id: 0x0201, data: enableFrame1);
                    WriteCan(port: 0, id: 0x0202, data: enableFrame1);
                    WriteCan(port: 0, id: 0x0203, data: enableFrame1);
                    WriteCan(port: 0, id: 0x0204, data: enableFrame1);
                    WriteCan(port: 0, id: 0x0205, data: enableFrame1);
                    WriteCan(port: 0, id: 0x0206, data: enableFrame1);
                    WriteCan(port: 0, id: 0x0207, data: enableFrame1);
                    WriteCan(port: 0, id: 0x0208, data: enableFrame1);
                    WriteCan(port: 0, id: 0x0209, data: enableFrame1);
                    WriteCan(port: 0, id: 0x020A, data: enableFrame1);
                    _operationTime++;
                }
                else if (_operationTime == 5)
                {
                    // Mode-2 frame to all ten drives; it always follows step 4 by exactly one
                    // call.
                    WriteCan(port: 0, id: 0x0201, data: enableFrame2);
                    WriteCan(port: 0, id: 0x0202, data: enableFrame2);
                    WriteCan(port: 0, id: 0x0203, data: enableFrame2);
                    WriteCan(port: 0, id: 0x0204, data: enableFrame2);
                    WriteCan(port: 0, id: 0x0205, data: enableFrame2);
                    WriteCan(port: 0, id: 0x0206, data: enableFrame2);
                    WriteCan(port: 0, id: 0x0207, data: enableFrame2);
                    WriteCan(port: 0, id: 0x0208, data: enableFrame2);
                    WriteCan(port: 0, id: 0x0209, data: enableFrame2);
                    WriteCan(port: 0, id: 0x020A, data: enableFrame2);
                    _operationTime++;
                }
                else if (_operationTime == 6)
                {
                    // Mode-3 frame, the same code that each running-state speed frame carries in
                    // byte 1.
                    WriteCan(port: 0, id: 0x0201, data: enableFrame3);
                    WriteCan(port: 0, id: 0x0202, data: enableFrame3);
                    WriteCan(port: 0, id: 0x0203, data: enableFrame3);
                    WriteCan(port: 0, id: 0x0204, data: enableFrame3);
                    WriteCan(port: 0, id: 0x0205, data: enableFrame3);
                    WriteCan(port: 0, id: 0x0206, data: enableFrame3);
                    WriteCan(port: 0, id: 0x0207, data: enableFrame3);
                    WriteCan(port: 0, id: 0x0208, data: enableFrame3);
                    WriteCan(port: 0, id: 0x0209, data: enableFrame3);
                    WriteCan(port: 0, id: 0x020A, data: enableFrame3);
                    // 在转换中如果转换后发现发现有问题，则回到第一次
                    if ((cart.LeftFrontLeftErrorCode != 0) || (cart.LeftFrontRightErrorCode != 0) || (cart.LeftRearLeftErrorCode != 0) || (cart.LeftRearRightErrorCode != 0) ||
                                (cart.RightFrontLeftErrorCode != 0) || (cart.RightFrontRightErrorCode != 0) || (cart.RightRearLeftErrorCode != 0) || (cart.RightRearRightErrorCode != 0)
                                || (cart.LeftArmErrorCode != 0) || (cart.RightArmErrorCode != 0))
                    {
                        // A fault seen after the mode switches restarts from step 1, which sends
                        // resets again before repeating the three mode frames.
                        _operationTime = 1;
                    }
                    else
                    {
                        _operationTime++;
                    }
                }
                // 在转换中如果转换后没有发现有问题，则下发速度
                else
                {
                    // Any of the three reset sources clears the alarm, the emergency latch, the
                    // watchdog count and the disable flag, and restarts the sequence at step 0 on
                    // the next call. Only ResetFromM is cleared here; ResetPressed and ResetFromC
                    // keep their values.
                    if (cart.ResetPressed || cart.ResetFromM || cart.ResetFromC)
                    {
                        cart.AlarmLevel = (int)AlarmLevel.None;
                        cart.EmergencyPressed = 0;

                        // Zeroing _count here also takes the cart out of the watchdog's 15-call
                        // alarm range until iterations repeat again.
                        _count = 0;
                        _operationTime = 0;
                        _driversDisabled = false;
                        cart.WheelAbleState = true;  // 2026.4.20添加复位信号对轮子控制激活
                        cart.ResetFromM = false;
                    }

                    // Disabling takes effect in this same call. DisableFromM is cleared, while
                    // DisableFromC is left as it is.
                    if (cart.DisableFromM || cart.DisableFromC)
                    {
                        _driversDisabled = true;
                        cart.WheelAbleState = false; // 2026.4.20添加急停信号对轮子控制屏蔽
                        cart.DisableFromM = false;
                    }


                    // Keeps the sign and limits the magnitude to SendThresSpeed, or to 0 if that
                    // is negative. With a threshold of 0.8, -1.2 becomes -0.8 and 0.3 stays 0.3.
                    // The arm speeds are not limited this way.
                    float LF_L_Speed = Math.Sign(cart.SpeedLFL) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedLFL));
                    float LF_R_Speed = Math.Sign(cart.SpeedLFR) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedLFR));
                    float RF_L_Speed = Math.Sign(cart.SpeedRFL) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedRFL));
                    float RF_R_Speed = Math.Sign(cart.SpeedRFR) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedRFR));
                    float LR_L_Speed = Math.Sign(cart.SpeedLRL) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedLRL));
                    float LR_R_Speed = Math.Sign(cart.SpeedLRR) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedLRR));
                    float RR_L_Speed = Math.Sign(cart.SpeedRRL) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedRRL));
                    float RR_R_Speed = Math.Sign(cart.SpeedRRR) * Math.Min(Math.Max(0, cart.SendThresSpeed), Math.Abs(cart.SpeedRRR));


                    // The right wheel of each pair is negated before conversion, mirroring the
                    // feedback handlers.
                    float LF_L_SpeedRpm = ConvertMps2Rpm(LF_L_Speed);
                    float LF_R_SpeedRpm = ConvertMps2Rpm(-LF_R_Speed);
                    float RF_L_SpeedRpm = ConvertMps2Rpm(RF_L_Speed);
                    float RF_R_SpeedRpm = ConvertMps2Rpm(-RF_R_Speed);
                    float LR_L_SpeedRpm = ConvertMps2Rpm(LR_L_Speed);
                    float LR_R_SpeedRpm = ConvertMps2Rpm(-LR_R_Speed);
                    float RR_L_SpeedRpm = ConvertMps2Rpm(RR_L_Speed);
                    float RR_R_SpeedRpm = ConvertMps2Rpm(-RR_R_Speed);
                    float leftArmSpeedRpm = ConvertMps2Rpm(cart.SpeedLeftArm);
                    float rightArmSpeedRpm = ConvertMps2Rpm(cart.SpeedRightArm);

                    // 失联报警、等待启动或准备启动时速度清零
                    if (!(cart.AlarmLevel != (int)AlarmLevel.LostConnection && !cart.WaitStart) || cart.PreparaStart)
                    {                    
                        // All ten targets are zeroed when the alarm is LostConnection, when
                        // WaitStart is set, or when PreparaStart is set. The first condition
                        // reduces to LostConnection || WaitStart.
                        LF_L_SpeedRpm = LF_R_SpeedRpm = RF_L_SpeedRpm = RF_R_SpeedRpm = LR_L_SpeedRpm = LR_R_SpeedRpm = RR_L_SpeedRpm = RR_R_SpeedRpm = leftArmSpeedRpm = rightArmSpeedRpm = 0;
                    }
                    // Arm soft limits: a command is zeroed only when it would push further past a
                    // limit (at or below the lower position going negative, at or above the upper
                    // going positive), so motion back inside the range is still allowed.
                    if (((cart.ActualPosLeftArm <= cart.LeftArmLowerPos) && (cart.SpeedLeftArm < 0)) || ((cart.ActualPosLeftArm >= cart.LeftArmUpperPos) && (cart.SpeedLeftArm > 0)))
                    { leftArmSpeedRpm = 0; }
                    if (((cart.ActualPosRightArm <= cart.RightArmLowerPos) && (cart.SpeedRightArm < 0)) ||
                            ((cart.ActualPosRightArm >= cart.RightArmUpperPos) && (cart.SpeedRightArm > 0)))
                    { rightArmSpeedRpm = 0; }


                    // Exact inverse of DecodeRpmFromPayload, rounded to int: 1875 rpm becomes
                    // 5,120,000. A 1 m/s target (about 2359.2 rpm) becomes about 6,442,000; the
                    // bytes are in host order.
                    byte[] LF_L_SpeedRpmbytes = BitConverter.GetBytes((int)Math.Round((LF_L_SpeedRpm) * 512f * 10000f / 1875f));
                    byte[] LF_R_SpeedRpmbytes = BitConverter.GetBytes((int)Math.Round((LF_R_SpeedRpm) * 512f * 10000f / 1875f));
                    byte[] RF_L_SpeedRpmbytes = BitConverter.GetBytes((int)Math.Round((RF_L_SpeedRpm) * 512f * 10000f / 1875f));
                    byte[] RF_R_SpeedRpmbytes = BitConverter.GetBytes((int)Math.Round((RF_R_SpeedRpm) * 512f * 10000f / 1875f));
                    byte[] LR_L_SpeedRpmbytes = BitConverter.GetBytes((int)Math.Round((LR_L_SpeedRpm) * 512f * 10000f / 1875f));
                    byte[] LR_R_SpeedRpmbytes = BitConverter.GetBytes((int)Math.Round((LR_R_SpeedRpm) * 512f * 10000f / 1875f));
                    byte[] RR_L_SpeedRpmbytes = BitConverter.GetBytes((int)Math.Round((RR_L_SpeedRpm) * 512f * 10000f / 1875f));
                    byte[] RR_R_SpeedRpmbytes = BitConverter.GetBytes((int)Math.Round((RR_R_SpeedRpm) * 512f * 10000f / 1875f));
                    byte[] leftArmSpeedbytes = BitConverter.GetBytes((int)Math.Round((leftArmSpeedRpm) * 512f * 10000f / 1875f));
                    byte[] rightArmSpeedbytes = BitConverter.GetBytes((int)Math.Round((rightArmSpeedRpm) * 512f * 10000f / 1875f));

                    // While disabled, the eight wheel drives get the mode-1 frame with no speed
                    // bytes. The two arm drives are not in this branch and still receive the speed
                    // frames below.
                    if (_driversDisabled)
                    {
                        WriteCan(port: 0, id: 0x0201, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0202, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0203, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0204, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0205, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0206, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0207, data: enableFrame1);
                        WriteCan(port: 0, id: 0x0208, data: enableFrame1);
                    }
                    else
                    {
                        // Speed frame layout: 0xFD, the mode-3 code, 0x00, the four speed bytes,
                        // then 0x00.
                        WriteCan(port: 0, id: 0x0201, data: [0xFD, _enableCode3, 0x00, LF_L_SpeedRpmbytes[0], LF_L_SpeedRpmbytes[1], LF_L_SpeedRpmbytes[2], LF_L_SpeedRpmbytes[3], 0x00]);
                        WriteCan(port: 0, id: 0x0202, data: [0xFD, _enableCode3, 0x00, LF_R_SpeedRpmbytes[0], LF_R_SpeedRpmbytes[1], LF_R_SpeedRpmbytes[2], LF_R_SpeedRpmbytes[3], 0x00]);
                        WriteCan(port: 0, id: 0x0203, data: [0xFD, _enableCode3, 0x00, RF_L_SpeedRpmbytes[0], RF_L_SpeedRpmbytes[1], RF_L_SpeedRpmbytes[2], RF_L_SpeedRpmbytes[3], 0x00]);
                        WriteCan(port: 0, id: 0x0204, data: [0xFD, _enableCode3, 0x00, RF_R_SpeedRpmbytes[0], RF_R_SpeedRpmbytes[1], RF_R_SpeedRpmbytes[2], RF_R_SpeedRpmbytes[3], 0x00]);
                        WriteCan(port: 0, id: 0x0205, data: [0xFD, _enableCode3, 0x00, LR_L_SpeedRpmbytes[0], LR_L_SpeedRpmbytes[1], LR_L_SpeedRpmbytes[2], LR_L_SpeedRpmbytes[3], 0x00]);
                        WriteCan(port: 0, id: 0x0206, data: [0xFD, _enableCode3, 0x00, LR_R_SpeedRpmbytes[0], LR_R_SpeedRpmbytes[1], LR_R_SpeedRpmbytes[2], LR_R_SpeedRpmbytes[3], 0x00]);
                        WriteCan(port: 0, id: 0x0207, data: [0xFD, _enableCode3, 0x00, RR_L_SpeedRpmbytes[0], RR_L_SpeedRpmbytes[1], RR_L_SpeedRpmbytes[2], RR_L_SpeedRpmbytes[3], 0x00]);
                        WriteCan(port: 0, id: 0x0208, data: [0xFD, _enableCode3, 0x00, RR_R_SpeedRpmbytes[0], RR_R_SpeedRpmbytes[1], RR_R_SpeedRpmbytes[2], RR_R_SpeedRpmbytes[3], 0x00]);
                    }
                    // The arms are commanded on every running cycle whatever _driversDisabled is
                    // set to, with only the zeroing and soft-limit rules above applied.
                    WriteCan(port: 0, id: 0x0209, data: [0xFD, _enableCode3, 0x00, leftArmSpeedbytes[0], leftArmSpeedbytes[1], leftArmSpeedbytes[2], leftArmSpeedbytes[3], 0x00]);
                    WriteCan(port: 0, id: 0x020A, data: [0xFD, _enableCode3, 0x00, rightArmSpeedbytes[0], rightArmSpeedbytes[1], rightArmSpeedbytes[2], rightArmSpeedbytes[3], 0x00]);
                }
            }
            #endregion
        }
    }
}
