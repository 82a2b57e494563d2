/*
 * Declares the native bindings for the Vector XL driver library and the Windows configuration
 * manager, along with packed structs that mirror the driver's memory layouts. xlOpenPort returns a
 * port handle, and the channel, transmit and receive calls take that handle together with a
 * channel access mask. The driver configuration is read as one large block, and each channel entry
 * is decoded only when GetChannel asks for it. USB presence is checked separately by scanning the
 * system device ID list for the Vector vendor prefix.
 */
using System.Runtime.InteropServices;

namespace Cytetec.Hardware.Vector;

internal static class VectorNative
{
    // USB vendor ID prefix of Vector hardware.
    internal const string VectorUsbHardwareIdPrefix = "USB\\VID_1248";

    // XL driver error-code values exposed in vxlapi.h.
    internal const int XL_SUCCESS = 0;
    internal const int XL_ERR_QUEUE_IS_EMPTY = 10;
    internal const int XL_ERR_PORT_IS_OFFLINE = 113;
    internal const int XL_ERR_INVALID_PORT = 118;
    internal const int XL_ERR_HW_NOT_READY = 120;
    internal const int XL_ERR_CMD_TIMEOUT = 121;
    internal const int XL_ERR_HW_NOT_PRESENT = 129;
    internal const int XL_ERR_CONNECTION_BROKEN = 210;
    internal const int XL_ERR_CONNECTION_CLOSED = 211;
    internal const int XL_ERR_CONNECTION_FAILED = 213;
    // vxlapi interface structs are Pack 1.

    // XL-Interface driver-network constants (vxlapi.h).
    internal const byte XL_HWTYPE_VIRTUAL = 1;
    internal const uint XL_BUS_TYPE_CAN = 0x00000001;
    internal const uint XL_BUS_ACTIVE_CAP_CAN = 0x00010000;

    // XL-Interface port constants (vxlapi.h).
    internal const uint XL_INTERFACE_VERSION = 3;
    internal const byte XL_OUTPUT_MODE_SILENT = 0x0;
    internal const byte XL_OUTPUT_MODE_NORMAL = 0x1;
    internal const byte XL_RECEIVE_MSG = 0x0001;
    internal const byte XL_TRANSMIT_MSG = 0x0a;

    // XL-Interface CAN-message constants (vxlapi.h).
    // XL_CAN_EXT_MSG_ID is the Vector CAN-message extended-identifier flag.
    internal const uint XL_CAN_EXT_MSG_ID = 0x80000000;
    internal const ushort XL_CAN_MSG_FLAG_ERROR_FRAME = 0x0001;
    internal const ushort XL_CAN_MSG_FLAG_OVERRUN = 0x0002;
    internal const ushort XL_CAN_MSG_FLAG_REMOTE_FRAME = 0x0010;
    internal const ushort XL_CAN_MSG_FLAG_TX_COMPLETED = 0x0040;
    internal const ushort XL_CAN_MSG_FLAG_TX_REQUEST = 0x0080;

    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlOpenDriver();

    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlCloseDriver();

    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlGetDriverConfig(ref XLdriverConfig pDriverConfig);

    /// <summary>
    /// pPortHandle receives the handle that xlClosePort, the channel calls, xlCanTransmit and
    /// xlReceive take afterwards.
    /// </summary>
    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlOpenPort(
        ref int pPortHandle,
        string userName,
        ulong accessMask,
        ref ulong pPermissionMask,
        uint rxQueueSize,
        uint xlInterfaceVersion,
        uint busType);

    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlClosePort(int portHandle);

    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlCanSetChannelBitrate(
        int portHandle,
        ulong accessMask,
        uint bitrate);

    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlCanSetChannelOutput(
        int portHandle,
        ulong accessMask,
        byte mode);

    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlActivateChannel(
        int portHandle,
        ulong accessMask,
        uint busType,
        uint flags);

    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlDeactivateChannel(
        int portHandle,
        ulong accessMask);

    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlCanTransmit(
        int portHandle,
        ulong accessMask,
        ref uint eventCount,
        ref XlEvent xlEvent);

    /// <summary>
    /// The event list is passed by reference to its first element, so the caller supplies an
    /// XlEvent as the start of the list.
    /// </summary>
    [DllImport("vxlapi64.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int xlReceive(
        int portHandle,
        ref uint pEventCount,
        ref XlEvent pEventList);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_List_SizeW", CharSet = CharSet.Unicode)]
    private static extern uint CmGetDeviceIdListSize(out uint length, string? filter, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_ListW", CharSet = CharSet.Unicode)]
    private static extern uint CmGetDeviceIdList(
        string? filter,
        [Out] char[] buffer,
        uint bufferLength,
        uint flags);

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct XLdriverConfig
    {
        /// <summary>
        /// Each channel entry is 227 bytes, and up to 64 entries are held, so the raw buffer is 227
        /// * 64 = 14528 bytes.
        /// </summary>
        internal const int ChannelConfigSize = 227;
        internal const int ChannelCountMaximum = 64;

        public uint dllVersion;
        public uint channelCount;
        public fixed uint reserved[10];

        // Channel configs are kept as raw bytes and decoded on demand.
        private fixed byte channel[ChannelConfigSize * ChannelCountMaximum];

        public unsafe VectorChannelConfig GetChannel(int index)
        {
            // Casting to uint turns a negative index into a huge value, so -1 becomes 4294967295
            // and fails the same single check. Bounding by the smaller of channelCount and 64
            // keeps a reported count above 64 from reading past the buffer.
            if ((uint)index >= Math.Min(channelCount, ChannelCountMaximum))
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            fixed (byte* pchannel = channel)
            {
                // An entry starts at index * 227, so index 2 begins at byte 454.
                var pc = pchannel + (index * ChannelConfigSize);
                // Fields are read at fixed byte offsets inside the entry. The name is the first 32
                // ASCII bytes with trailing NULs and spaces trimmed. The remaining bytes are
                // hardware type 32, hardware index 33, hardware channel 34, config error 39–40,
                // channel index 41, mask 42–49 and bus capabilities 54–57. Because the entries are
                // packed, the multi-byte fields are assembled byte by byte.
                return new VectorChannelConfig(
                    System.Text.Encoding.ASCII.GetString(new ReadOnlySpan<byte>(pc, 32))
                        .TrimEnd('\0', ' '),
                    pc[32],
                    pc[41],
                    ReadUInt64(pc + 42),
                    ReadUInt32(pc + 54),
                    pc[33],
                    pc[34],
                    (ushort)(pc[39] | (pc[40] << 8)));
            }
        }

        /// <summary>
        /// The value is assembled little-endian, so the bytes 01 02 00 00 give 0x0201 = 513. The
        /// cast keeps the bit pattern even when byte 3 sets the sign bit of the int.
        /// </summary>
        private static unsafe uint ReadUInt32(byte* source) =>
            (uint)(source[0] | (source[1] << 8) | (source[2] << 16) | (source[3] << 24));

        /// <summary>
        /// The low four bytes form the lower half and the next four bytes are shifted into the
        /// upper 32 bits.
        /// </summary>
        private static unsafe ulong ReadUInt64(byte* source) =>
            ReadUInt32(source) | ((ulong)ReadUInt32(source + 4) << 32);
    }

    internal readonly record struct VectorChannelConfig(
        string Name,
        byte HardwareType,
        byte ChannelIndex,
        ulong ChannelMask,
        uint ChannelBusCapabilities,
        byte HardwareIndex = 0,
        byte HardwareChannel = 0,
        ushort ConfigError = 0);

    /// <summary>
    /// With Pack = 1 the message is 4 + 2 + 2 + 8 + 8 + 8 = 32 bytes, which fits the 32-byte
    /// XlTagData.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct XlCanMsg
    {
        public uint Id;
        public ushort Flags;
        public ushort Dlc;
        public UInt64 Res1;

        public fixed byte Data[8];

        public UInt64 Res2;
    }

    /// <summary>
    /// The header is 16 bytes (1 + 1 + 2 + 2 + 1 + 1 + 8), and the 32-byte tag data follows it at
    /// offset 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct XlEvent
    {
        public byte Tag;
        public byte ChannelIndex;
        public ushort TransactionId;
        public ushort PortHandle;
        public byte Flags;
        public byte Reserved;
        public ulong TimeStamp;
        public XlTagData TagData;
    }

    /// <summary>
    /// The explicit size fixes the union area at 32 bytes, so the XlEvent layout does not depend on
    /// which member is used.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    internal struct XlTagData
    {
        [FieldOffset(0)]
        public XlCanMsg Msg;
    }

    /// <summary>
    /// Only the error-frame bit excludes a message, while the remote, overrun and transmit bits do
    /// not. For example, flags 0x0040 gives true and 0x0041 gives false.
    /// </summary>
    internal static bool IsCanDataMessage(ushort flags) =>
        (flags & XL_CAN_MSG_FLAG_ERROR_FRAME) == 0;

    internal static bool IsAvailable() => VectorDiscovery.IsAvailable;

    internal static bool TryGetVectorUsbDevicePresence(out bool isPresent)
    {
        isPresent = false;
        // A failed size query, or a list shorter than two characters, is reported as a failed
        // check, and isPresent stays false.
        if (CmGetDeviceIdListSize(out var length, null, 0x0000_0100) != 0 || length < 2)
        {
            return false;
        }
        var buffer = new char[length];
        if (CmGetDeviceIdList(null, buffer, length, 0x0000_0100) != 0)
        {
            return false;
        }
        // The buffer holds NUL-separated IDs, and empty entries are dropped. A match on the prefix
        // is case-insensitive, so a lowercase "usb\vid_1248..." also counts.
        isPresent = new string(buffer)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Any(id => id.StartsWith(
                VectorUsbHardwareIdPrefix,
                StringComparison.OrdinalIgnoreCase));
        // Returning true means the device query succeeded, whatever isPresent holds.
        return true;
    }
}
