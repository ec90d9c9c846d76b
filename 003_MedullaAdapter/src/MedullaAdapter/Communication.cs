/*
 * Packs host-side configuration and CAN data into the byte layouts exchanged with an MCU bridge,
 * and names the raw bytes of its status and version records. Port configs are copied into packed
 * C-style structs and turned into bytes through unmanaged memory by StructToBytes. CANMessage
 * encodes and decodes a two-byte header followed by the payload bytes. Callers pick
 * SerialPortConfig or CANPortConfig through the PortConfig base, whose PortType byte becomes the
 * first byte of the serialized struct.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace MCUSerialBridgeCLR
{
    internal static class PortStructHelper
    {
        /// <summary>
        /// Marshals the struct into a scratch unmanaged buffer of its marshaled size and copies
        /// that buffer out, freeing it in finally even if marshaling throws. fDeleteOld is false
        /// because the buffer is freshly allocated and holds no earlier structure.
        /// </summary>
        public static byte[] StructToBytes<T>(T str) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);

            try
            {
                Marshal.StructureToPtr(str, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return bytes;
        }

        /// <summary>
        /// Pack = 1 removes padding, so the layout is 1 + 4 + 4 + 7 = 16 bytes: type byte, baud,
        /// retry time, reserved. ToBytes always supplies a new zeroed seven-byte array for the
        /// reserved field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CANPortConfigC
        {
            public byte port_type;
            public uint baud;
            public uint retry_time_ms;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] reserved;
        }

        /// <summary>
        /// The same 16-byte packed layout as the CAN config, with the receive frame time in the
        /// third field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SerialPortConfigC
        {
            public byte port_type;
            public uint baud;
            public uint receive_frame_ms;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] reserved;
        }
    }

    public struct VersionInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string ProductionName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string GitTag;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string GitCommit;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string BuildTime;

        public override string ToString()
        {
            return $"Product: {ProductionName}, Tag: {GitTag}, Commit: {GitCommit}, Built: {BuildTime}";
        }
    }

    /// <summary>
    /// Overlays the four state bytes on one 32-bit value: bytes 0 to 2 are sub-states and byte 3 is
    /// the mode, whose top bit is clear for Bridge and set for DIVER. Assigning RawValue sets all
    /// four named bytes at once, in host byte order.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct MCUState
    {
        [FieldOffset(0)]
        public uint RawValue;

        [FieldOffset(0)]
        public byte Substate0;
        [FieldOffset(1)]
        public byte Substate1;
        [FieldOffset(2)]
        public byte Substate2;
        [FieldOffset(3)]
        public byte Mode;

        public bool IsBridge => (Mode & 0x80) == 0;
        public bool IsDIVER => (Mode & 0x80) != 0;

        public override string ToString()
        {
            string modeStr = IsBridge ? "Bridge" : "DIVER";
            // The three sub-state bytes are joined low byte first into a 24-bit code. For example
            // Substate0 = 0x0F with the others zero gives 0x00000F, reported as Running; a code
            // not listed is printed as six hex digits.
            string stateStr = (uint)(Substate0 | (Substate1 << 8) | (Substate2 << 16)) switch
            {
                0x000000 => "Idle",
                0x0000F or 0x8000000F => "Running",
                0x0000FF or 0x800000FF => "Error",
                0x000001 => "Configured",
                _ => $"Unknown (0x{Substate0 | (Substate1 << 8) | (Substate2 << 16):X6})"
            };
            return modeStr + ": " + stateStr;
        }
    }
    
    public abstract class PortConfig
    {
        public abstract byte PortType { get; }

        public abstract byte[] ToBytes();
    }

    public class SerialPortConfig : PortConfig
    {
        public SerialPortConfig(uint baud, uint receiveFrameMs)
        {
            Baud = baud;
            ReceiveFrameMs = receiveFrameMs;
        }

        /// <summary>
        /// Type code 1 marks a serial port; CANPortConfig uses 2.
        /// </summary>
        public override byte PortType => 1;

        public uint Baud { get; set; }
        public uint ReceiveFrameMs { get; set; }

        public override byte[] ToBytes()
        {
            var config = new PortStructHelper.SerialPortConfigC
            {
                port_type = PortType,
                baud = Baud,
                receive_frame_ms = ReceiveFrameMs,
                reserved = new byte[7]
            };

            return PortStructHelper.StructToBytes(config);
        }
    }

    public class CANPortConfig : PortConfig
    {
        public CANPortConfig(uint baud, uint retryTimeMs)
        {
            Baud = baud;
            RetryTimeMs = retryTimeMs;
        }

        public override byte PortType => 2;

        public uint Baud { get; set; }
        public uint RetryTimeMs { get; set; }

        public override byte[] ToBytes()
        {
            var config = new PortStructHelper.CANPortConfigC
            {
                port_type = PortType,
                baud = Baud,
                retry_time_ms = RetryTimeMs,
                reserved = new byte[7]
            };

            return PortStructHelper.StructToBytes(config);
        }
    }

    /// <summary>
    /// Classic CAN frame with a standard identifier. For IDs up to 0x7FF and DLC 0 to 8, FromBytes
    /// reads back what ToBytes writes.
    /// </summary>
    public class CANMessage
    {
        // 11位标准ID（0-2047）
        public ushort ID { get; set; }

        // 是否远程帧
        public bool RTR { get; set; }

        // 数据长度（0-8）
        public byte DLC { get; set; }

        // 实际负载
        public byte[] Payload { get; set; }

        public byte[] ToBytes()
        {
            // DLC is checked before encoding so an out-of-range length is never masked down into
            // the four header bits; a DLC of zero accepts a null payload.
            if (DLC > 8)
                throw new ArgumentOutOfRangeException(nameof(DLC), "DLC must be 0-8");

            if (DLC > 0 && (Payload is null || Payload.Length != DLC))
                throw new ArgumentException("Payload length must equal DLC");

            // 构建 16bit header
            ushort header = 0;

            // 低11位：ID
            header |= (ushort)(ID & 0x7FF);

            // 第12位：RTR
            if (RTR) header |= 0x0800;

            // 第13~16位：DLC
            header |= (ushort)((DLC & 0x0F) << 12);

            // 总长度 = 2字节头 + DLC字节
            byte[] result = new byte[2 + DLC];

            // 写入 header (LSB first)
            byte[] headerBytes = BitConverter.GetBytes(header);
            // Example: ID 0x123, RTR off, DLC 2 gives header 0x123 | (2 << 12) = 0x2123. On a
            // little-endian host BitConverter yields 0x23 then 0x21, followed by the two payload
            // bytes.
            result[0] = headerBytes[0];
            result[1] = headerBytes[1];

            // 写入数据
            if (DLC > 0)
                Buffer.BlockCopy(Payload, 0, result, 2, DLC);

            return result;
        }

        /// <summary>
        /// length is the count of valid bytes in data, which may be a larger reusable buffer. It
        /// must cover at least the two header bytes and may not exceed the array; the header is
        /// read with BitConverter in host byte order, matching ToBytes.
        /// </summary>
        public static CANMessage FromBytes(byte[] data, uint length)
        {
            if (data is null || length > (uint)data.Length || length < 2)
                throw new ArgumentException("Data must be at least 2 bytes");

            // 读取 header
            ushort header = BitConverter.ToUInt16(data, 0);

            // 解析字段
            var msg = new CANMessage
            {
                ID = (ushort)(header & 0x7FF),
                RTR = (header & 0x0800) != 0,
                DLC = (byte)((header >> 12) & 0x0F)
            };

            // 解析负载
            if (msg.DLC > 0)
            {
                // DLC comes from four header bits, so the payload check is against 2 + DLC of the
                // valid length; bytes after the payload are ignored.
                if (length < 2 + msg.DLC)
                    throw new ArgumentException("Data length less than DLC");

                msg.Payload = new byte[msg.DLC];
                Buffer.BlockCopy(data, 2, msg.Payload, 0, msg.DLC);
            }
            else
            {
                // An empty array rather than null, so ToString and a later ToBytes with DLC 0 both
                // get a usable payload.
                msg.Payload = Array.Empty<byte>();
            }

            return msg;
        }

        public override string ToString()
        {
            // Null and empty payloads both print as [].
            string payloadStr = (Payload is { Length: > 0 })
                ? "0x[" + string.Join(" ", Payload.Select(b => $"{b:X2}")) + "]"
                : "[]";

            return $"CANMessage(ID=0x{ID:X3}, RTR={RTR}, DLC={DLC}, Payload={payloadStr})";
        }
    }
}
