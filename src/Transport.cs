/*
 * Defines the spectrum container filled by API, plus fixed-layout structs and int-backed enums for
 * binary messages. Each explicit-layout struct spans 16 bytes, with every field at a set byte
 * offset, so the layouts do not depend on runtime packing.
 */
using System;
using System.Runtime.InteropServices;

namespace ThermoAddon
{
    /// <summary>
    /// Both API producers allocate mz and intensity with count elements, and mz[i] pairs with
    /// intensity[i].
    /// </summary>
    public struct SpectraData
    {
        public int count;
        public double[] mz;
        public double[] intensity;
    }

    internal enum DeviceType: int
    {
        Undefined = 0,
        Agilent = 1,
        Thermo = 2
    }

    internal enum ConnectionType: int
    {
        Unknown = -1,
        Inbound = 0,
        Outbound = 1
    }

    internal enum ErrorCode: int
    {
        NoError = 0,
        ErrorUnsupportedCommand = 1
    }

    internal enum CommandType: int
    {
        CommandTypeSetAutoMode = 0,
        CommandTypeGetAutoMode = 1,
        CommandTypeGetSpectrum = 2,
        CommandTypeSetParameter = 3,
        CommandTypeGetParameter = 4,
        CommandGetAgilentDataAtom = 5,
        CommandSetAgilentCalibration = 6,
        CommandGetAgilentCalibrarion = 7,
        CommandSetInstrumentState = 8,
    }

    /// <summary>
    /// API stores these numbers in scanTypeInt: 1 for MS1, 2 for MS2.
    /// </summary>
    internal enum ScanType : int
    {
        Unknown = 0,
        MS1 = 1,
        MS2 = 2
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct CommandHeader
    {
        /// <summary>
        /// Four 4-byte fields sit at offsets 0, 4, 8 and 12; the enums are int-backed, so each
        /// fills exactly four bytes.
        /// </summary>
        [FieldOffset(0)] public Int32 Len;
        [FieldOffset(4)] public CommandType Type;
        [FieldOffset(8)] public ErrorCode StatusCode;
        [FieldOffset(12)] public UInt32 ReqID;
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct ConnectionHeader
    {
        [FieldOffset(0)] public ConnectionType Direction;
        [FieldOffset(4)] public DeviceType Instrument;
        /// <summary>
        /// After the two 4-byte enums, single bytes at offsets 8 to 15 hold reserved slots and
        /// version numbers.
        /// </summary>
        [FieldOffset(8)] public Byte Reserved1;
        [FieldOffset(9)] public Byte ProtocolMajorVersion;
        [FieldOffset(10)] public Byte ProtocolMinorVersion;
        [FieldOffset(11)] public Byte ProtocolBuildVersion;
        [FieldOffset(12)] public Byte Reserved2;
        [FieldOffset(13)] public Byte AddonMajorVersion;
        [FieldOffset(14)] public Byte AddonMinorVersion;
        [FieldOffset(15)] public Byte AddonBuildVersion;
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct TransportAutoMode
    {
        [FieldOffset(0)] public Int32 Mode;
        [FieldOffset(4)] public Int32 Reserved1;
        [FieldOffset(8)] public Int32 Reserved2;
        [FieldOffset(12)] public Int32 Reserved3;
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct TransportSpectrum
    {
        /// <summary>
        /// One m/z and intensity pair stored as two 8-byte doubles, 16 bytes in all.
        /// </summary>
        [FieldOffset(0)] public Double Mz;
        [FieldOffset(8)] public Double Intensity;
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct TransportInstrumentState
    {
        [FieldOffset(0)] public Int32 InstrumentState;
        /// <summary>
        /// ScanType holds the same values as scanTypeInt, while InstrumentState and SystemMode are
        /// plain ints rather than enums.
        /// </summary>
        [FieldOffset(4)] public ScanType ScanType;
        [FieldOffset(8)] public Int32 SystemMode;
        [FieldOffset(12)] public Int32 Reserved1;
    }
}
