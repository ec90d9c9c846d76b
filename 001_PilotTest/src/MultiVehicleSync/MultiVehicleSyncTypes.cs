/*
 * Defines two data classes: one for a single vehicle's sync state and one for fleet-wide
 * notifications, both with JSON names. It also provides a binary codec that packs them into
 * compact packets. Every packet starts with an 8-byte header (4-byte magic, version byte, type
 * byte, zero ushort); BinaryWriter writes numbers little-endian. A register packet carries an int
 * and one info record; a notification packet carries a sequence number, a flag word, scalars, a
 * string and an integer-keyed map of info records. Decoders read fields in the exact order the
 * encoders write them and reject any bytes left over.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MultiWheelC
{
    /// <summary>
    /// Fields carry no tags or names on the wire, so any change to the order in an encoder must be
    /// made in the matching decoder too.
    /// </summary>
    internal static class VehicleSyncBinaryCodec
    {
        /// <summary>
        /// Written as raw bytes with no length prefix; ReadHeader compares them one at a time.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MVS1");
        /// <summary>
        /// Encoders always stamp this version, while ReadHeader accepts every version from 1 up to
        /// it.
        /// </summary>
        private const byte Version = 2;
        /// <summary>
        /// The type byte stops a register payload being decoded as a notification, and the reverse.
        /// </summary>
        private const byte RegisterType = 1;
        private const byte NotificationType = 2;

        /// <summary>
        /// Layout is the 8-byte header, a 4-byte int, then one info record, so an info record with
        /// empty strings gives 8 + 4 + 44 = 56 bytes.
        /// </summary>
        public static byte[] EncodeRegister(int carNum, VehicleSyncInfo info)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                WriteHeader(writer, RegisterType);
                writer.Write(carNum);
                WriteInfo(writer, info);
                // Pushes anything the writer holds into the stream before ToArray copies the
                // buffer.
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A null payload throws ArgumentNullException; a payload too short for its fields throws
        /// EndOfStreamException from the reader.
        /// </summary>
        public static (int carNum, VehicleSyncInfo info) DecodeRegister(byte[] payload)
        {
            using (var stream = new MemoryStream(payload ?? throw new ArgumentNullException(nameof(payload))))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // The version read from the header is passed on so version 1 records, which lack
                // the applied sequence, still decode.
                byte version = ReadHeader(reader, RegisterType);
                int carNum = reader.ReadInt32();
                var info = ReadInfo(reader, version);
                // Rejects a payload that decodes fully but has extra bytes after the last field.
                EnsureFullyRead(stream);
                return (carNum, info);
            }
        }

        /// <summary>
        /// The notification must not be null, because its fields are read directly; a null Fleet is
        /// allowed.
        /// </summary>
        public static byte[] EncodeNotification(VehicleSyncNotification notification)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                WriteHeader(writer, NotificationType);
                writer.Write(notification.Seq);
                // The nine booleans travel as bits of one ushort, built by BuildNotificationFlags
                // and undone by ApplyNotificationFlags.
                writer.Write(BuildNotificationFlags(notification));
                // From here the order of fields must match the reads in DecodeNotification one for
                // one.
                writer.Write(notification.Mode);
                writer.Write(notification.FleetStopSourceCar);
                writer.Write(notification.CenterX);
                writer.Write(notification.CenterY);
                writer.Write(notification.CenterTh);
                writer.Write(notification.FleetVx);
                writer.Write(notification.FleetFrontTh);
                writer.Write(notification.FleetRearTh);
                writer.Write(notification.FleetOmega);
                writer.Write(notification.RequestedFleetOmega);
                writer.Write(notification.SyncTh);
                writer.Write(notification.SyncDistance);
                writer.Write(notification.DeltaDetectCenter);
                writer.Write(notification.RotateActiveOmega);
                writer.Write(notification.RotateCompXyFac);
                writer.Write(notification.RotateCompXyIFac);
                writer.Write(notification.RotateCompXyMax);
                writer.Write(notification.RotateCompThFac);
                writer.Write(notification.RotateCompThIFac);
                writer.Write(notification.RotateCompThMax);
                writer.Write(notification.RotateCompTangentFrac);
                writer.Write(notification.RotateStartWheelAlignDeg);
                writer.Write(notification.RotateActiveWheelAlignDeg);
                writer.Write(notification.IdealX);
                writer.Write(notification.IdealY);
                writer.Write(notification.IdealTh);
                WriteString(writer, notification.FleetStopReason);

                // A null map is written as a count of zero, so it decodes as an empty dictionary.
                var fleet = notification.Fleet ?? new Dictionary<int, VehicleSyncInfo>();
                // The count prefix is a ushort, so at most 65535 records fit; more throws before
                // any of them is written.
                if (fleet.Count > ushort.MaxValue)
                {
                    throw new InvalidOperationException($"Fleet count {fleet.Count} exceeds binary protocol limit.");
                }
                writer.Write((ushort)fleet.Count);
                // Records follow dictionary enumeration order; the decoder rebuilds by key, so
                // order does not matter.
                foreach (var item in fleet)
                {
                    writer.Write(item.Key);
                    WriteInfo(writer, item.Value);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads the same header, then the fields in encoding order, ending with the counted map;
        /// truncated input throws EndOfStreamException.
        /// </summary>
        public static VehicleSyncNotification DecodeNotification(byte[] payload)
        {
            using (var stream = new MemoryStream(payload ?? throw new ArgumentNullException(nameof(payload))))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                byte version = ReadHeader(reader, NotificationType);
                // The initializer starts from class defaults, but every field is then overwritten
                // from the payload, including FleetMotionReleased whose default is true.
                var notification = new VehicleSyncNotification
                {
                    Seq = reader.ReadInt64()
                };
                ApplyNotificationFlags(notification, reader.ReadUInt16());
                notification.Mode = reader.ReadInt32();
                notification.FleetStopSourceCar = reader.ReadInt32();
                notification.CenterX = reader.ReadSingle();
                notification.CenterY = reader.ReadSingle();
                notification.CenterTh = reader.ReadSingle();
                notification.FleetVx = reader.ReadSingle();
                notification.FleetFrontTh = reader.ReadSingle();
                notification.FleetRearTh = reader.ReadSingle();
                notification.FleetOmega = reader.ReadSingle();
                notification.RequestedFleetOmega = reader.ReadSingle();
                notification.SyncTh = reader.ReadSingle();
                notification.SyncDistance = reader.ReadSingle();
                notification.DeltaDetectCenter = reader.ReadSingle();
                notification.RotateActiveOmega = reader.ReadSingle();
                notification.RotateCompXyFac = reader.ReadSingle();
                notification.RotateCompXyIFac = reader.ReadSingle();
                notification.RotateCompXyMax = reader.ReadSingle();
                notification.RotateCompThFac = reader.ReadSingle();
                notification.RotateCompThIFac = reader.ReadSingle();
                notification.RotateCompThMax = reader.ReadSingle();
                notification.RotateCompTangentFrac = reader.ReadSingle();
                notification.RotateStartWheelAlignDeg = reader.ReadSingle();
                notification.RotateActiveWheelAlignDeg = reader.ReadSingle();
                notification.IdealX = reader.ReadSingle();
                notification.IdealY = reader.ReadSingle();
                notification.IdealTh = reader.ReadSingle();
                notification.FleetStopReason = ReadString(reader);

                // Widened to int so the loop counter and the dictionary capacity use the same
                // type.
                int count = reader.ReadUInt16();
                notification.Fleet = new Dictionary<int, VehicleSyncInfo>(count);
                for (int i = 0; i < count; i++)
                {
                    int key = reader.ReadInt32();
                    // Uses the indexer, so a repeated key in the payload replaces the earlier
                    // record instead of throwing.
                    notification.Fleet[key] = ReadInfo(reader, version);
                }

                EnsureFullyRead(stream);
                return notification;
            }
        }

        /// <summary>
        /// Always 8 bytes: 4 of magic, 1 version, 1 type, and a 2-byte reserved field written as
        /// zero.
        /// </summary>
        private static void WriteHeader(BinaryWriter writer, byte type)
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(type);
            writer.Write((ushort)0);
        }

        /// <summary>
        /// Checks the header in write order and returns the version so later reads can adapt to it.
        /// </summary>
        private static byte ReadHeader(BinaryReader reader, byte expectedType)
        {
            for (int i = 0; i < Magic.Length; i++)
            {
                // Stops at the first byte that differs; a payload shorter than the magic throws
                // EndOfStreamException instead.
                if (reader.ReadByte() != Magic[i])
                {
                    throw new InvalidDataException("Invalid multi-vehicle sync binary magic.");
                }
            }

            byte version = reader.ReadByte();
            // With Version 2, only 1 and 2 pass; 0 or 3 throws.
            if (version < 1 || version > Version)
            {
                throw new InvalidDataException($"Unsupported multi-vehicle sync binary version {version}.");
            }

            byte type = reader.ReadByte();
            if (type != expectedType)
            {
                throw new InvalidDataException($"Unexpected multi-vehicle sync packet type {type}.");
            }

            // A non-zero reserved field is treated as a bad packet, not ignored.
            ushort reserved = reader.ReadUInt16();
            if (reserved != 0)
            {
                throw new InvalidDataException("Invalid multi-vehicle sync binary reserved field.");
            }
            return version;
        }

        /// <summary>
        /// Layout is flags (2), Ip string, Port (4), six floats (24), two strings, then the
        /// sequence (8); with all strings empty that is 2 + 2 + 4 + 24 + 2 + 2 + 8 = 44 bytes.
        /// </summary>
        private static void WriteInfo(BinaryWriter writer, VehicleSyncInfo info)
        {
            writer.Write(BuildInfoFlags(info));
            WriteString(writer, info.Ip);
            writer.Write(info.Port);
            writer.Write(info.X);
            writer.Write(info.Y);
            writer.Write(info.Th);
            writer.Write(info.LayoutX);
            writer.Write(info.LayoutY);
            writer.Write(info.LayoutTh);
            WriteString(writer, info.MotionInfeasibleReason);
            WriteString(writer, info.RotateWheelAlignDetail);
            writer.Write(info.AppliedNotificationSeq);
        }

        /// <summary>
        /// Reads fields in the same order WriteInfo writes them; only the last field depends on the
        /// version.
        /// </summary>
        private static VehicleSyncInfo ReadInfo(BinaryReader reader, byte version)
        {
            var info = new VehicleSyncInfo();
            ApplyInfoFlags(info, reader.ReadUInt16());
            info.Ip = ReadString(reader);
            info.Port = reader.ReadInt32();
            info.X = reader.ReadSingle();
            info.Y = reader.ReadSingle();
            info.Th = reader.ReadSingle();
            info.LayoutX = reader.ReadSingle();
            info.LayoutY = reader.ReadSingle();
            info.LayoutTh = reader.ReadSingle();
            info.MotionInfeasibleReason = ReadString(reader);
            info.RotateWheelAlignDetail = ReadString(reader);
            // Version 1 records end after the detail string, so -1 stands in, matching the class
            // default.
            info.AppliedNotificationSeq = version >= 2 ? reader.ReadInt64() : -1L;
            return info;
        }

        /// <summary>
        /// Each boolean gets one bit; for example Master and DetectOk set give 1 | 8 = 9.
        /// </summary>
        private static ushort BuildInfoFlags(VehicleSyncInfo info)
        {
            ushort flags = 0;
            if (info.Master) flags |= 1;
            if (info.PosAvailable) flags |= 2;
            if (info.Aligned) flags |= 4;
            if (info.DetectOk) flags |= 8;
            if (info.MotionFeasible) flags |= 16;
            if (info.RotateWheelsAligned) flags |= 32;
            return flags;
        }

        /// <summary>
        /// All six properties are set from the bits, so defaults of true for MotionFeasible and
        /// RotateWheelsAligned do not survive a cleared bit; bits above 32 are ignored.
        /// </summary>
        private static void ApplyInfoFlags(VehicleSyncInfo info, ushort flags)
        {
            info.Master = (flags & 1) != 0;
            info.PosAvailable = (flags & 2) != 0;
            info.Aligned = (flags & 4) != 0;
            info.DetectOk = (flags & 8) != 0;
            info.MotionFeasible = (flags & 16) != 0;
            info.RotateWheelsAligned = (flags & 32) != 0;
        }

        /// <summary>
        /// Bits 1 through 256 cover nine booleans; PosAvailable, HasIdeal and UseDetourCorrection
        /// set give 1 + 64 + 256 = 321.
        /// </summary>
        private static ushort BuildNotificationFlags(VehicleSyncNotification notification)
        {
            ushort flags = 0;
            if (notification.PosAvailable) flags |= 1;
            if (notification.Aligned) flags |= 2;
            if (notification.FleetMotionReleased) flags |= 4;
            if (notification.FleetStopActive) flags |= 8;
            if (notification.AutoEnabled) flags |= 16;
            if (notification.ManualEnabled) flags |= 32;
            if (notification.HasIdeal) flags |= 64;
            if (notification.RotateParamsValid) flags |= 128;
            if (notification.UseDetourCorrection) flags |= 256;
            return flags;
        }

        /// <summary>
        /// Any bit that is clear sets its property to false, and unused high bits are ignored.
        /// </summary>
        private static void ApplyNotificationFlags(VehicleSyncNotification notification, ushort flags)
        {
            notification.PosAvailable = (flags & 1) != 0;
            notification.Aligned = (flags & 2) != 0;
            notification.FleetMotionReleased = (flags & 4) != 0;
            notification.FleetStopActive = (flags & 8) != 0;
            notification.AutoEnabled = (flags & 16) != 0;
            notification.ManualEnabled = (flags & 32) != 0;
            notification.HasIdeal = (flags & 64) != 0;
            notification.RotateParamsValid = (flags & 128) != 0;
            notification.UseDetourCorrection = (flags & 256) != 0;
        }

        /// <summary>
        /// Uses its own ushort length prefix rather than BinaryWriter.Write(string), so ReadString
        /// must be used to read it back; null is written as an empty string.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            // The limit counts UTF-8 bytes, not characters, so a string of 40000 two-byte
            // characters (80000 bytes) fails here.
            if (bytes.Length > ushort.MaxValue)
            {
                throw new InvalidOperationException($"String payload length {bytes.Length} exceeds binary protocol limit.");
            }
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the
            // length is checked by hand.
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException("Truncated multi-vehicle sync string payload.");
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Called after the last field so a payload longer than its fields is rejected.
        /// </summary>
        private static void EnsureFullyRead(MemoryStream stream)
        {
            if (stream.Position != stream.Length)
            {
                throw new InvalidDataException("Unexpected trailing bytes in multi-vehicle sync packet.");
            }
        }
    }

    /// <summary>
    /// State for one vehicle, used as a register payload and as each value in a notification's
    /// fleet map; JSON names match the property names.
    /// </summary>
    public class VehicleSyncInfo
    {
        [JsonProperty("Master")] public bool Master { get; set; }
        [JsonProperty("PosAvailable")] public bool PosAvailable { get; set; }
        [JsonProperty("X")] public float X { get; set; }
        [JsonProperty("Y")] public float Y { get; set; }
        [JsonProperty("Th")] public float Th { get; set; }
        [JsonProperty("LayoutX")] public float LayoutX { get; set; }
        [JsonProperty("LayoutY")] public float LayoutY { get; set; }
        [JsonProperty("LayoutTh")] public float LayoutTh { get; set; }
        [JsonProperty("Ip")] public string Ip { get; set; } = "";
        /// <summary>
        /// Newtonsoft leaves the initializer value in place when the JSON omits a property, so a
        /// missing Port stays 8008; the binary form always carries it.
        /// </summary>
        [JsonProperty("Port")] public int Port { get; set; } = 8008;
        [JsonProperty("Aligned")] public bool Aligned { get; set; }
        [JsonProperty("DetectOk")] public bool DetectOk { get; set; }
        /// <summary>
        /// This default, and RotateWheelsAligned's, only applies when the object is built or
        /// deserialized from JSON; binary decoding sets both from flag bits.
        /// </summary>
        [JsonProperty("MotionFeasible")] public bool MotionFeasible { get; set; } = true;
        [JsonProperty("MotionInfeasibleReason")] public string MotionInfeasibleReason { get; set; } = "";
        [JsonProperty("RotateWheelsAligned")] public bool RotateWheelsAligned { get; set; } = true;
        [JsonProperty("RotateWheelAlignDetail")] public string RotateWheelAlignDetail { get; set; } = "";
        /// <summary>
        /// -1 also comes out of ReadInfo for version 1 records, which carry no sequence.
        /// </summary>
        [JsonProperty("AppliedNotificationSeq")] public long AppliedNotificationSeq { get; set; } = -1;
    }

    /// <summary>
    /// Fleet-wide message carrying a sequence number, shared pose, mode and rotation parameters,
    /// plus an info record for each vehicle in Fleet.
    /// </summary>
    public class VehicleSyncNotification
    {
        [JsonProperty("PosAvailable")] public bool PosAvailable { get; set; }
        [JsonProperty("CenterX")] public float CenterX { get; set; }
        [JsonProperty("CenterY")] public float CenterY { get; set; }
        [JsonProperty("CenterTh")] public float CenterTh { get; set; }
        [JsonProperty("Aligned")] public bool Aligned { get; set; }
        [JsonProperty("FleetVx")] public float FleetVx { get; set; }
        [JsonProperty("FleetFrontTh")] public float FleetFrontTh { get; set; }
        [JsonProperty("FleetRearTh")] public float FleetRearTh { get; set; }
        [JsonProperty("Mode")] public int Mode { get; set; }
        [JsonProperty("FleetOmega")] public float FleetOmega { get; set; }
        [JsonProperty("RequestedFleetOmega")] public float RequestedFleetOmega { get; set; }
        [JsonProperty("FleetStopActive")] public bool FleetStopActive { get; set; }
        [JsonProperty("FleetStopSourceCar")] public int FleetStopSourceCar { get; set; }
        [JsonProperty("AutoEnabled")] public bool AutoEnabled { get; set; }
        [JsonProperty("ManualEnabled")] public bool ManualEnabled { get; set; }
        [JsonProperty("UseDetourCorrection")] public bool UseDetourCorrection { get; set; }
        [JsonProperty("SyncTh")] public float SyncTh { get; set; }
        [JsonProperty("SyncDistance")] public float SyncDistance { get; set; }
        [JsonProperty("DeltaDetectCenter")] public float DeltaDetectCenter { get; set; }
        [JsonProperty("RotateParamsValid")] public bool RotateParamsValid { get; set; }
        [JsonProperty("RotateActiveOmega")] public float RotateActiveOmega { get; set; }
        [JsonProperty("RotateCompXyFac")] public float RotateCompXyFac { get; set; }
        [JsonProperty("RotateCompXyIFac")] public float RotateCompXyIFac { get; set; }
        [JsonProperty("RotateCompXyMax")] public float RotateCompXyMax { get; set; }
        [JsonProperty("RotateCompThFac")] public float RotateCompThFac { get; set; }
        [JsonProperty("RotateCompThIFac")] public float RotateCompThIFac { get; set; }
        [JsonProperty("RotateCompThMax")] public float RotateCompThMax { get; set; }
        [JsonProperty("RotateCompTangentFrac")] public float RotateCompTangentFrac { get; set; }
        [JsonProperty("RotateStartWheelAlignDeg")] public float RotateStartWheelAlignDeg { get; set; }
        [JsonProperty("RotateActiveWheelAlignDeg")] public float RotateActiveWheelAlignDeg { get; set; }
        /// <summary>
        /// Encoded as the first field after the header; VehicleSyncInfo.AppliedNotificationSeq
        /// holds a value of the same type.
        /// </summary>
        [JsonProperty("Seq")] public long Seq { get; set; }
        [JsonProperty("HasIdeal")] public bool HasIdeal { get; set; }
        [JsonProperty("IdealX")] public float IdealX { get; set; }
        [JsonProperty("IdealY")] public float IdealY { get; set; }
        [JsonProperty("IdealTh")] public float IdealTh { get; set; }
        /// <summary>
        /// Starts non-null; the encoder still accepts null and sends it as an empty map.
        /// </summary>
        [JsonProperty("Fleet")] public Dictionary<int, VehicleSyncInfo> Fleet { get; set; } = new Dictionary<int, VehicleSyncInfo>();
        /// <summary>
        /// Defaults to true only for new objects and JSON; a binary notification without bit 4
        /// decodes as false.
        /// </summary>
        [JsonProperty("FleetMotionReleased")] public bool FleetMotionReleased { get; set; } = true;
        [JsonProperty("FleetStopReason")] public string FleetStopReason { get; set; } = "";
    }
}
