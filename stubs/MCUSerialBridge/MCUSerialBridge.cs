// Stand-in for MCUSerialBridgeCLR.MCUSerialBridge, the maker's driver of the MCU serial bridge, and for what hangs on
// the MCU (neither is available). The MCU is simulated: its IO byte, CAN port 0 with ten CiA-402 drives (0x201-0x208 the
// eight wheels of the four differential steer modules, 0x209/0x20A the clamp arms) and the modules' four steering
// encoders, and the battery's BMS answering Modbus on serial port 3. Frames travel as the MCU's wire bytes
// (CANMessage.ToBytes / FromBytes); feedback comes on the bridge's own thread, every 10 ms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MCUSerialBridgeCLR
{
    /// <summary>
    /// Open accepts only the attached port. Configure then records one port type for each config (1
    /// serial, 2 CAN, taken from byte 0 of each 16-byte config), and only its first success starts
    /// the feedback thread. Reset clears those types, so every CAN and serial port call answers
    /// PortNotConfigured until Configure runs again. WriteCAN applies each frame at once to the
    /// drives under the shared lock: NMT start or stop, then controlword steps through the CiA-402
    /// states, none of which leave fault except the fault reset, with a target speed taken only
    /// once the drive is switched on or enabled. On each tick the thread, under the same lock,
    /// integrates wheel turns, module steering and charge, collects feedback frames, and then hands
    /// them to the CAN callback outside the lock, printing any exception; its loop stops once Close
    /// clears the open flag. A well-formed Modbus read on serial port 3 queues a battery answer for
    /// ReadSerial to dequeue later.
    /// </summary>
    public enum MCUSerialBridgeError : uint
    {
        OK = 0,
        NoData = 1,
        InvalidParameter = 0x80000001,
        PortNotFound = 0x80000002,
        NotOpen = 0x80000003,
        PortNotConfigured = 0x80000004,
    }

    public static class MCUSerialBridgeErrorExtensions
    {
        public static string ToDescription(this MCUSerialBridgeError error) => error switch
        {
            MCUSerialBridgeError.OK => "OK",
            MCUSerialBridgeError.NoData => "no data received",
            MCUSerialBridgeError.InvalidParameter => "invalid parameter",
            MCUSerialBridgeError.PortNotFound => "serial port not found or no MCU on it",
            MCUSerialBridgeError.NotOpen => "bridge not open",
            MCUSerialBridgeError.PortNotConfigured => "port not configured for this use",
            _ => $"0x{(uint)error:X8}"
        };
    }

    public class MCUSerialBridge
    {
        // The port the simulated MCU hangs on.
        public static string AttachedPort = "COM4";

        public class Drive
        {
            public bool Operational;        // NMT
            public int Status = 0x0040;     // CiA-402 status word: 0x40 switch on disabled, 0x21 ready, 0x23 switched on, 0x27 enabled, 0x08 fault
            public int ErrorCode;           // a non-zero code puts the drive in fault until a fault reset
            public float TargetRpm, Rpm;
            public double Revolutions;
        }

        public Drive[] Drives = Enumerable.Range(0, 10).Select(i => new Drive()).ToArray();
        public double[] SteerAngles = new double[4];   // deg: left front, right front, left rear, right rear
        public byte InputByte = 0x10;                  // bit0 start, bit1 reset, bit2 mode, bit3 brake, bit4 E-stop circuit closed
        public byte OutputByte;                        // bit1 drive power (not E-stop), bits 2-4 lights
        public double Soc = 80, Soh = 98;              // battery, %
        public bool SerialNoise;                       // a disturbed line corrupts the battery's answers

        const double HalfModuleTrack = 0.1;            // m, module centre to each of its wheels
        readonly object _sync = new object();
        bool _open;
        byte[] _portTypes;
        Action<CANMessage> _canCallback;
        readonly Dictionary<byte, Queue<byte[]>> _serialIn = new Dictionary<byte, Queue<byte[]>>();
        Thread _thread;
        DateTime _lastTick, _lastHeartbeat;

        public MCUSerialBridgeError Open(string port, uint baud)
        {
            if (string.IsNullOrEmpty(port) || baud == 0) return MCUSerialBridgeError.InvalidParameter;
            if (port != AttachedPort) return MCUSerialBridgeError.PortNotFound;
            _open = true;
            return MCUSerialBridgeError.OK;
        }

        public void Close()
        {
            _open = false;
        }

        public MCUSerialBridgeError Reset(uint timeout)
        {
            if (!_open) return MCUSerialBridgeError.NotOpen;
            lock (_sync) _portTypes = null;
            return MCUSerialBridgeError.OK;
        }

        public MCUSerialBridgeError GetVersion(out VersionInfo version, uint timeout)
        {
            version = new VersionInfo { ProductionName = "MCUSerialBridge", GitTag = "sim", GitCommit = "stand-in", BuildTime = "-" };
            return _open ? MCUSerialBridgeError.OK : MCUSerialBridgeError.NotOpen;
        }

        public MCUSerialBridgeError GetState(out MCUState state, uint timeout)
        {
            state = new MCUState { Substate0 = (byte)(_portTypes == null ? 0x00 : 0x01), Mode = 0 };
            return _open ? MCUSerialBridgeError.OK : MCUSerialBridgeError.NotOpen;
        }

        public MCUSerialBridgeError Configure(IEnumerable<PortConfig> configs, uint timeout)
        {
            if (!_open) return MCUSerialBridgeError.NotOpen;
            var bytes = configs.Select(c => c.ToBytes()).ToList();
            if (bytes.Count == 0 || bytes.Count > 4 || bytes.Any(b => b.Length != 16 || (b[0] != 1 && b[0] != 2) || BitConverter.ToUInt32(b, 1) == 0))
                return MCUSerialBridgeError.InvalidParameter;
            lock (_sync) _portTypes = bytes.Select(b => b[0]).ToArray();
            if (_thread == null)
            {
                _lastTick = _lastHeartbeat = DateTime.Now;
                _thread = new Thread(Run) { IsBackground = true, Name = "MCUSerialBridge" };
                _thread.Start();
            }
            return MCUSerialBridgeError.OK;
        }

        MCUSerialBridgeError CheckPort(byte port, byte type)
        {
            if (!_open) return MCUSerialBridgeError.NotOpen;
            var types = _portTypes;
            return types != null && port < types.Length && types[port] == type ? MCUSerialBridgeError.OK : MCUSerialBridgeError.PortNotConfigured;
        }

        public MCUSerialBridgeError ReadInput(out byte[] input, uint timeout)
        {
            input = new byte[] { InputByte, 0, 0, 0 };
            return _open ? MCUSerialBridgeError.OK : MCUSerialBridgeError.NotOpen;
        }

        public MCUSerialBridgeError WriteOutput(byte[] output, uint timeout)
        {
            if (!_open) return MCUSerialBridgeError.NotOpen;
            if (output == null || output.Length == 0) return MCUSerialBridgeError.InvalidParameter;
            OutputByte = output[0];
            return MCUSerialBridgeError.OK;
        }

        public MCUSerialBridgeError RegisterCANPortCallback(byte port, Action<CANMessage> callback)
        {
            var result = CheckPort(port, 2);
            if (result == MCUSerialBridgeError.OK) _canCallback = callback;
            return result;
        }

        public MCUSerialBridgeError RegisterSerialPortCallback(byte port, Action<byte[]> callback)
        {
            // Nothing is attached to serial port 1: the callback stays silent.
            return CheckPort(port, 1);
        }

        public MCUSerialBridgeError WriteCAN(byte port, CANMessage message, uint timeout)
        {
            var result = CheckPort(port, 2);
            if (result != MCUSerialBridgeError.OK) return result;
            var wire = message.ToBytes();
            var frame = CANMessage.FromBytes(wire, (uint)wire.Length);
            lock (_sync) Receive(frame);
            return MCUSerialBridgeError.OK;
        }

        public MCUSerialBridgeError WriteSerial(byte port, byte[] data, uint timeout)
        {
            var result = CheckPort(port, 1);
            if (result != MCUSerialBridgeError.OK) return result;
            // Battery BMS on port 3: Modbus RTU, slave 1, read holding registers 3..6.
            if (port == 3 && data.Length == 8 && Crc(data, 6) == (data[6] | data[7] << 8)
                && data[0] == 0x01 && data[1] == 0x03 && data[3] == 0x03 && data[5] == 0x04)
            {
                var answer = BatteryAnswer();
                if (SerialNoise) answer[4] ^= 0x5A;
                lock (_sync)
                {
                    if (!_serialIn.TryGetValue(port, out var queue)) _serialIn[port] = queue = new Queue<byte[]>();
                    queue.Enqueue(answer);
                }
            }
            return MCUSerialBridgeError.OK;
        }

        public MCUSerialBridgeError ReadSerial(byte port, out byte[] data, uint timeout)
        {
            data = null;
            var result = CheckPort(port, 1);
            if (result != MCUSerialBridgeError.OK) return result;
            lock (_sync)
                if (_serialIn.TryGetValue(port, out var queue) && queue.Count > 0)
                    data = queue.Dequeue();
            return data == null ? MCUSerialBridgeError.NoData : MCUSerialBridgeError.OK;
        }

        // A frame from the MCU to the CAN bus.
        void Receive(CANMessage frame)
        {
            if (frame.ID == 0x000 && frame.DLC >= 2)
            {
                // NMT: 0x01 start, anything else back to pre-operational; node 0 = all.
                for (int n = 0; n < Drives.Length; n++)
                    if (frame.Payload[1] == 0 || frame.Payload[1] == n + 1)
                        Drives[n].Operational = frame.Payload[0] == 0x01;
                return;
            }
            if (frame.ID < 0x201 || frame.ID > 0x20A || frame.DLC < 8) return;
            var drive = Drives[frame.ID - 0x201];
            if (!drive.Operational) return;
            switch (frame.Payload[1])
            {
                case 0x86:
                    if (drive.Status == 0x0008) { drive.ErrorCode = 0; drive.Status = 0x0040; }
                    break;
                case 0x06:
                    if (drive.Status != 0x0008) drive.Status = 0x0021;
                    break;
                case 0x07:
                    if (drive.Status == 0x0021 || drive.Status == 0x0023 || drive.Status == 0x0027) drive.Status = 0x0023;
                    break;
                case 0x0F:
                    if (drive.Status == 0x0023 || drive.Status == 0x0027)
                    {
                        drive.Status = 0x0027;
                        drive.TargetRpm = BitConverter.ToInt32(frame.Payload, 3) * 1875f / 512f / 10000f;
                    }
                    break;
            }
        }

        void Run()
        {
            while (_open)
            {
                Thread.Sleep(10);
                var frames = new List<CANMessage>();
                Action<CANMessage> callback;
                lock (_sync)
                {
                    Tick(frames);
                    callback = _open ? _canCallback : null;
                }
                if (callback == null) continue;
                foreach (var frame in frames)
                {
                    var wire = frame.ToBytes();
                    try { callback(CANMessage.FromBytes(wire, (uint)wire.Length)); }
                    catch (Exception ex) { Console.WriteLine($"CAN callback 0x{frame.ID:X3}: {ex.Message}"); }
                }
            }
        }

        void Tick(List<CANMessage> frames)
        {
            var now = DateTime.Now;
            var dt = (now - _lastTick).TotalSeconds;
            _lastTick = now;
            bool powered = (OutputByte & 0x02) != 0;
            for (int n = 0; n < Drives.Length; n++)
            {
                var d = Drives[n];
                if (d.ErrorCode != 0) d.Status = 0x0008;
                d.Rpm = d.Status == 0x0027 && powered ? d.TargetRpm : 0;
                d.Revolutions += d.Rpm / 60.0 * dt;
            }
            // Each module turns with the difference of its wheels (the right motors are mounted mirrored).
            for (int m = 0; m < 4; m++)
            {
                double left = WheelSpeed(Drives[2 * m].Rpm), right = -WheelSpeed(Drives[2 * m + 1].Rpm);
                SteerAngles[m] += (right - left) / (2 * HalfModuleTrack) * dt * 180 / Math.PI;
            }
            var current = BatteryCurrent();
            Soc = Math.Max(0, Soc - current * dt / 3600);   // 100 Ah: 1 Ah is 1 %

            for (int n = 0; n < Drives.Length; n++)
            {
                var d = Drives[n];
                if (!d.Operational) continue;
                var speedRaw = (int)Math.Round(d.Rpm * 512 * 10000 / 1875);
                frames.Add(Frame(0x281 + n, BitConverter.GetBytes((int)(d.Revolutions * 10000)).Concat(BitConverter.GetBytes(speedRaw)).ToArray()));
                var milliAmps = (short)(Math.Abs(WheelSpeed(d.Rpm)) * 4000);
                frames.Add(Frame(0x181 + n, BitConverter.GetBytes((short)d.Status).Concat(BitConverter.GetBytes((short)d.ErrorCode))
                    .Concat(new byte[] { 0 }).Concat(BitConverter.GetBytes(milliAmps)).Concat(new byte[] { 0 }).ToArray()));
            }
            if (Drives[0].Operational)   // the encoders start with the same NMT broadcast
                for (int m = 0; m < 4; m++)
                {
                    // 4096 counts per encoder turn, 5 turns per module turn; negative angles wrap below 0x17FFF.
                    var counts = (int)Math.Round(SteerAngles[m] / 360 * 5 * 4096);
                    frames.Add(Frame(0x18B + m, BitConverter.GetBytes(counts >= 0 ? counts : counts + 98303)));
                }
            if ((now - _lastHeartbeat).TotalMilliseconds >= 100)
            {
                _lastHeartbeat = now;
                for (int n = 0; n < Drives.Length; n++)
                    frames.Add(Frame(0x701 + n, new byte[] { (byte)(Drives[n].Operational ? 0x05 : 0x7F) }));
            }
        }

        static CANMessage Frame(int id, byte[] payload)
        {
            return new CANMessage { ID = (ushort)id, DLC = (byte)payload.Length, Payload = payload };
        }

        static double WheelSpeed(float rpm)
        {
            return rpm / 10.5 / 60 * Math.PI * 0.085;   // gear 10.5, wheel 85 mm
        }

        double BatteryCurrent()
        {
            return 1.5 + Drives.Sum(d => Math.Abs(WheelSpeed(d.Rpm))) * 4;   // A: idle draw and 4 A per m/s of each motor
        }

        byte[] BatteryAnswer()
        {
            var current = BatteryCurrent();
            var volts = 46 + 8 * Soc / 100 - current * 0.05;
            var registers = new[] { volts * 10, Soc, Soh, -current * 10 }.Select(r => (short)Math.Round(r)).ToArray();
            var answer = new byte[13];
            answer[0] = 0x01; answer[1] = 0x03; answer[2] = 8;
            for (int i = 0; i < 4; i++)
            {
                answer[3 + 2 * i] = (byte)(registers[i] >> 8);
                answer[4 + 2 * i] = (byte)registers[i];
            }
            var crc = Crc(answer, 11);
            answer[11] = (byte)crc;
            answer[12] = (byte)(crc >> 8);
            return answer;
        }

        static int Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}
