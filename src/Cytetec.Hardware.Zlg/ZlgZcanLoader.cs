/*
 * Lazily finds, checks and loads the app-local x64 zlgcan.dll, declares its exports, and lists the
 * USB CAN adapter models to probe. ZlgZcanDiscovery runs its probe once, under a lock. On success
 * it installs a DllImport resolver so every ZlgNative import of zlgcan.dll binds to the already
 * loaded handle. ZlgNative.IsAvailable first checks that the marshalled struct sizes match the
 * native layout and then triggers that probe, so it belongs before any native call.
 * ZlgDeviceCatalog narrows which models to probe by reading the Windows list of present device
 * instance IDs, and encodes device addresses as "type:index:channel" strings.
 */
using System.Runtime.InteropServices;
using System.Text;
using Cytetec.Can.VendorSecurity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Cytetec.Hardware.Zlg;

/// <summary>
/// DeviceType is the numeric type code that Get looks up and that forms the first field of a device
/// ID.
/// </summary>
internal sealed record ZlgDeviceModel(
    uint DeviceType,
    string DisplayName,
    int ChannelCount,
    bool UsesCanFdController);

internal static class ZlgDeviceCatalog
{
    internal const uint MaximumProbedDeviceCount = 4;
    /// <summary>
    /// Matched case-insensitively as a prefix of present device instance IDs by
    /// TryGetUsbDevicePresence.
    /// </summary>
    internal const string UsbCanFd200UHardwareIdPrefix = @"USB\VID_3068&PID_0009";
    internal const string UsbCan2HardwareIdPrefix = @"USB\VID_0471&PID_1200";

    /// <summary>
    /// When either hardware ID is present, only the matching models are returned: type 4 for the
    /// USBCAN-II prefix and type 41 for the USBCANFD-200U prefix. If neither is seen, or the device
    /// list cannot be read, all eleven supported models are returned.
    /// </summary>
    internal static IEnumerable<ZlgDeviceModel> GetProbeModels()
    {
        var hasUsbCan2 = ZlgNative.IsPresentUsbDevice(UsbCan2HardwareIdPrefix);
        var hasUsbCanFd = ZlgNative.IsPresentUsbDevice(UsbCanFd200UHardwareIdPrefix);
        if (hasUsbCan2 || hasUsbCanFd)
        {
            return SelectProbeModels(hasUsbCan2, hasUsbCanFd);
        }

        return SupportedUsbModels;
    }

    /// <summary>
    /// Lazy iterator, so Get runs only during enumeration. USBCAN-II comes before USBCANFD-200U,
    /// and two false flags yield nothing.
    /// </summary>
    internal static IEnumerable<ZlgDeviceModel> SelectProbeModels(
        bool usbCan2Present,
        bool usbCanFdPresent)
    {
        if (usbCan2Present)
        {
            yield return Get(4);
        }

        if (usbCanFdPresent)
        {
            yield return Get(41);
        }
    }

    /// <summary>
    /// For example, (41, 0, 1) gives "41:0:1", which ParseDeviceId turns back into the same three
    /// values.
    /// </summary>
    internal static string FormatDeviceId(uint type, uint index, int channel)
        => $"{type}:{index}:{channel}";

    internal static ZlgDeviceAddress ParseDeviceId(string value)
    {
        // Format: "TypeCode:DeviceIndex:ChannelIndex" (e.g., "42:0:0")
        var parts = value.Split(':');
        // Missing or extra fields, non-numeric text or a negative channel all throw. "41:0" and
        // "41:0:-1" both fail, and uint parsing already rejects a negative type or index.
        if (parts.Length != 3 ||
            !uint.TryParse(parts[0], out var type) ||
            !uint.TryParse(parts[1], out var index) ||
            !int.TryParse(parts[2], out var channel) ||
            channel < 0)
        {
            throw new FormatException($"Invalid ZCAN device identifier '{value}'.");
        }

        return new ZlgDeviceAddress(type, index, channel);
    }

    /// <summary>
    /// Linear search over SupportedUsbModels. A code not in that list throws NotSupportedException
    /// instead of returning null.
    /// </summary>
    internal static ZlgDeviceModel Get(uint deviceType)
        => SupportedUsbModels.FirstOrDefault(model => model.DeviceType == deviceType)
            ?? throw new NotSupportedException($"ZCAN device type {deviceType} is not enabled by this adapter revision.");

    internal static readonly IReadOnlyList<ZlgDeviceModel> SupportedUsbModels =
    [
        // USB-CAN series (Classical CAN)
        new(4, "ZLG USBCAN-II", 2, false),
        new(20, "ZLG USBCAN-E-U", 1, false),
        new(21, "ZLG USBCAN-2E-U", 2, false),
        new(31, "ZLG USBCAN-4E-U", 4, false),
        new(34, "ZLG USBCAN-8E-U", 8, false),
        // USB-CANFD series
        new(42, "ZLG USBCANFD-100U", 1, true),
        new(41, "ZLG USBCANFD-200U", 2, true),
        new(43, "ZLG USBCANFD-MINI", 2, true),
        new(76, "ZLG USBCANFD-400U", 4, true),
        new(59, "ZLG USBCANFD-800U", 8, true),
        new(85, "ZLG USBCANFD-800H", 8, true)
    ];
}

internal static class ZlgNative
{
    /// <summary>
    /// The discovery resolver compares against this exact name, case-insensitively, to redirect
    /// imports to the verified handle.
    /// </summary>
    private const string Library = "zlgcan.dll";

    [DllImport(Library, EntryPoint = "ZCAN_OpenDevice", CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr OpenDevice(uint deviceType, uint deviceIndex, uint reserved);

    [DllImport(Library, EntryPoint = "ZCAN_CloseDevice", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint CloseDevice(IntPtr deviceHandle);

    [DllImport(Library, EntryPoint = "ZCAN_IsDeviceOnLine", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint IsDeviceOnline(IntPtr deviceHandle);

    /// <summary>
    /// Not every runtime exports this, so ReadDeviceInfo catches EntryPointNotFoundException and
    /// falls back to the older export.
    /// </summary>
    [DllImport(Library, EntryPoint = "ZCAN_GetDeviceInfoEx", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint GetDeviceInfoEx(IntPtr deviceHandle, ref DeviceInfoEx info);

    [DllImport(Library, EntryPoint = "ZCAN_GetDeviceInf", CallingConvention = CallingConvention.StdCall)]
    private static extern uint GetLegacyDeviceInfo(IntPtr deviceHandle, ref LegacyDeviceInfo info);

    [DllImport(Library, EntryPoint = "ZCAN_InitCAN", CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr InitCan(
        IntPtr deviceHandle,
        uint channelIndex,
        ref ChannelInitConfig configuration);

    [DllImport(Library, EntryPoint = "ZCAN_StartCAN", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint StartCan(IntPtr channelHandle);

    [DllImport(Library, EntryPoint = "ZCAN_ResetCAN", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint ResetCan(IntPtr channelHandle);

    [DllImport(Library, EntryPoint = "ZCAN_ClearBuffer", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint ClearBuffer(IntPtr channelHandle);

    [DllImport(Library, EntryPoint = "ZCAN_GetReceiveNum", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint GetReceiveNum(IntPtr channelHandle, byte type);

    [DllImport(Library, EntryPoint = "ZCAN_Transmit", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint Transmit(IntPtr channelHandle, ref TransmitData transmission, uint length);

    [DllImport(Library, EntryPoint = "ZCAN_Receive", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint Receive(IntPtr channelHandle, IntPtr data, uint length, int waitTimeMilliseconds);

    [DllImport(Library, EntryPoint = "ZCAN_ReadChannelErrInfo", CallingConvention = CallingConvention.StdCall)]
    internal static extern uint ReadChannelErrorInfo(IntPtr channelHandle, out ChannelErrorInfo errorInfo);

    /// <summary>
    /// Returns a pointer to a native function table that must be released with ReleaseIProperty, as
    /// SetAsciiValue does in its finally block.
    /// </summary>
    [DllImport(Library, EntryPoint = "GetIProperty", CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr GetIProperty(IntPtr deviceHandle);

    [DllImport(Library, EntryPoint = "ReleaseIProperty", CallingConvention = CallingConvention.StdCall)]
    private static extern uint ReleaseIProperty(IntPtr property);

    /// <summary>
    /// With the present-only flag, the returned length counts UTF-16 characters of a NUL-separated
    /// list ending in an extra NUL.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_List_SizeW", CharSet = CharSet.Unicode)]
    private static extern uint CmGetDeviceIdListSize(out uint length, string? filter, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_ListW", CharSet = CharSet.Unicode)]
    private static extern uint CmGetDeviceIdList(string? filter, [Out] char[] buffer, uint bufferLength, uint flags);

    /// <summary>
    /// Status is returned even when the call fails, while the name is decoded only on success. The
    /// extended path reports DeviceName and the legacy path reports HardwareType, so callers should
    /// check Status before trusting either field.
    /// </summary>
    internal static (uint Status, int ChannelCount, string HardwareType) ReadDeviceInfo(IntPtr deviceHandle)
    {
        try
        {
            var info = DeviceInfoEx.Create();
            var status = GetDeviceInfoEx(deviceHandle, ref info);
            return (
                status,
                info.CanChannelNumber,
                status == StatusOk ? DecodeText(info.DeviceName) : string.Empty);
        }
        catch (EntryPointNotFoundException)
        {
            var info = LegacyDeviceInfo.Create();
            var status = GetLegacyDeviceInfo(deviceHandle, ref info);
            return (
                status,
                info.CanChannelNumber,
                status == StatusOk ? DecodeText(info.HardwareType) : string.Empty);
        }
    }

    /// <summary>
    /// ValidateAbi throws PlatformNotSupportedException before any loading is tried if the struct
    /// sizes differ.
    /// </summary>
    internal static bool IsAvailable()
    {
        ValidateAbi();
        return ZlgZcanDiscovery.IsAvailable;
    }

    internal static bool IsPresentUsbDevice(string hardwareIdPrefix)
        => TryGetUsbDevicePresence(hardwareIdPrefix, out var isPresent) && isPresent;

    /// <summary>
    /// Returns false, with isPresent false, when the size query fails or reports under two
    /// characters, which is an empty list. It also returns false when the list call fails, for
    /// example if devices appear between the two calls and the buffer becomes too small. The
    /// checked cast throws OverflowException rather than wrapping for an oversized length.
    /// </summary>
    internal static bool TryGetUsbDevicePresence(string hardwareIdPrefix, out bool isPresent)
    {
        isPresent = false;
        const uint cmGetDeviceIdListPresent = 0x00000100;
        if (CmGetDeviceIdListSize(out var length, null, cmGetDeviceIdListPresent) != 0 || length < 2)
        {
            return false;
        }

        var buffer = new char[checked((int)length)];
        if (CmGetDeviceIdList(null, buffer, length, cmGetDeviceIdListPresent) != 0)
        {
            return false;
        }

        // RemoveEmptyEntries drops the empty strings produced by the trailing terminators.
        isPresent = new string(buffer)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Any(id => id.StartsWith(hardwareIdPrefix, StringComparison.OrdinalIgnoreCase));
        return true;
    }

    internal static void ValidateAbi()
    {
        // Expected sizes: ChannelInitConfig is fixed at 36 by its attribute. CanFrame is 4+4
        // single bytes+4+4 = 16, and TransmitData adds a uint to make 20. ReceiveData adds an
        // 8-byte-aligned ulong to make 24.
        if (Marshal.SizeOf<ChannelInitConfig>() != 36 ||
            Marshal.SizeOf<CanFrame>() != 16 ||
            Marshal.SizeOf<TransmitData>() != 20 ||
            Marshal.SizeOf<ReceiveData>() != 24)
        {
            throw new PlatformNotSupportedException("The managed ZCAN ABI layout does not match the x64 SDK header.");
        }
    }

    /// <summary>
    /// Stops at the first zero byte, then trims. For example, bytes "AB \0xyz" give "AB", and an
    /// array with no zero is decoded whole.
    /// </summary>
    internal static string DecodeText(byte[] bytes)
    {
        var terminator = Array.IndexOf(bytes, (byte)0);
        if (terminator < 0) terminator = bytes.Length;
        return Encoding.UTF8.GetString(bytes, 0, terminator).Trim();
    }

    /// <summary>
    /// Table of the two timing bytes that CreateClassical takes as timing0 and timing1. For
    /// example, 250000 maps to (0x01, 0x1C). Any rate not listed, such as 200000, throws
    /// NotSupportedException.
    /// </summary>
    internal static (byte Lsb, byte Msb) MapClassicalBitrate(uint value) => value switch
    {
        1000000 => ((byte)0x00, (byte)0x14),
        800000 => ((byte)0x00, (byte)0x16),
        500000 => ((byte)0x00, (byte)0x1C),
        250000 => ((byte)0x01, (byte)0x1C),
        125000 => ((byte)0x03, (byte)0x1C),
        100000 => ((byte)0x04, (byte)0x1C),
        50000 => ((byte)0x09, (byte)0x1C),
        20000 => ((byte)0x18, (byte)0x1C),
        10000 => ((byte)0x31, (byte)0x1C),
        5000 => ((byte)0xBF, (byte)0xFF),
        _ => throw new NotSupportedException($"ZCAN Classical CAN bitrate {value} is not configured.")
    };

    /// <summary>
    /// Returns StatusOk only when SetValue returns 1, and 0 when no property table is available or
    /// the set fails. The value is sent as NUL-terminated ASCII.
    /// </summary>
    internal static uint SetAsciiValue(IntPtr handle, string path, string value)
    {
        var property = GetIProperty(handle);
        if (property == IntPtr.Zero) return 0;
        try
        {
            // Marshals the native table's function pointers into the cdecl delegates of IProperty.
            var table = Marshal.PtrToStructure<IProperty>(property);
            return table.SetValue(path, Encoding.ASCII.GetBytes(value + '\0')) == 1 ? StatusOk : 0;
        }
        finally
        {
            ReleaseIProperty(property);
        }
    }

    /// <summary>
    /// Explicit offsets overlay two variants in one 36-byte block. Classical bytes 16–19 share
    /// storage with DataTiming, so each factory sets only one variant's fields.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 36)]
    internal struct ChannelInitConfig
    {
        [FieldOffset(0)] public uint CanType;
        [FieldOffset(4)] public uint AcceptanceCode;
        [FieldOffset(8)] public uint AcceptanceMask;
        [FieldOffset(12)] public uint ReservedOrArbitrationTiming;
        [FieldOffset(16)] public uint DataTiming;
        [FieldOffset(20)] public uint Brp;
        [FieldOffset(16)] public byte ClassicalFilter;
        [FieldOffset(17)] public byte Timing0;
        [FieldOffset(18)] public byte Timing1;
        [FieldOffset(19)] public byte ClassicalMode;
        [FieldOffset(24)] public byte CanFdFilter;
        [FieldOffset(25)] public byte CanFdMode;

        /// <summary>
        /// Accepts every frame with code 0 and an all-ones mask. Listen-only maps to mode 1 and
        /// normal to 0.
        /// </summary>
        internal static ChannelInitConfig CreateClassical(byte timing0, byte timing1, bool listenOnly)
            => new()
            {
                CanType = 0, // TYPE_CAN
                AcceptanceCode = 0,
                AcceptanceMask = uint.MaxValue,
                ClassicalFilter = 0,
                Timing0 = timing0,
                Timing1 = timing1,
                ClassicalMode = listenOnly ? (byte)1 : (byte)0
            };

        /// <summary>
        /// Only type, filter and mode are set. The timing words at offsets 12–23 stay zero here.
        /// </summary>
        internal static ChannelInitConfig CreateCanFdController(bool listenOnly)
            => new()
            {
                CanType = 1, // TYPE_CANFD
                AcceptanceCode = 0,
                AcceptanceMask = uint.MaxValue,
                CanFdFilter = 1,
                CanFdMode = listenOnly ? (byte)1 : (byte)0
            };
    }

    /// <summary>
    /// CanId carries the frame flags above the 29-bit identifier. Up to eight payload bytes are
    /// packed little-endian across DataLow and DataHigh.
    /// </summary>
    internal struct CanFrame
    {
        public uint CanId;
        public byte DataLengthCode;
        public byte Pad;
        public byte Reserved0;
        public byte Reserved1;
        public uint DataLow;
        public uint DataHigh;

        internal static CanFrame From(global::Cytetec.Can.CanFrame frame)
        {
            // The identifier is masked to 29 bits before the flags are added. For example,
            // extended ID 0x18DAF110 becomes 0x98DAF110.
            var identifier = frame.Id & ExtendedIdMask;
            if (frame.IsExtendedId) identifier |= ExtendedFrameFlag;
            if (frame.IsRemoteFrame) identifier |= RemoteFrameFlag;

            ulong payload = 0;
            var data = frame.Data.Span;
            for (var index = 0; index < data.Length; index++)
            {
                // Byte i lands at bits 8i. For example, data [0x11, 0x22] gives payload 0x2211, so
                // DataLow = 0x2211 and DataHigh = 0.
                payload |= (ulong)data[index] << (index * 8);
            }

            return new CanFrame
            {
                CanId = identifier,
                DataLengthCode = checked((byte)data.Length),
                DataLow = (uint)payload,
                DataHigh = (uint)(payload >> 32)
            };
        }

        /// <summary>
        /// Reverses From's byte order for the first length bytes, with the length supplied by the
        /// caller.
        /// </summary>
        internal byte[] GetPayload(int length)
        {
            var result = new byte[length];
            var payload = (ulong)DataLow | ((ulong)DataHigh << 32);
            for (var index = 0; index < length; index++)
            {
                result[index] = (byte)(payload >> (index * 8));
            }

            return result;
        }
    }

    internal struct DeviceInfoEx
    {
        public uint HardwareVersion;
        public uint FirmwareVersion;
        public uint DriverVersion;
        public uint LibraryVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] DeviceName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] HardwareType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] SerialNumber;
        public byte CanChannelNumber;
        public byte LinChannelNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 46)] public byte[] Reserved;
        public uint DeviceInfoVersion;

        /// <summary>
        /// Allocates every fixed array at its SizeConst length so the by-value marshalling has the
        /// buffers it declares.
        /// </summary>
        internal static DeviceInfoEx Create() => new()
        {
            DeviceName = new byte[128],
            HardwareType = new byte[40],
            SerialNumber = new byte[20],
            Reserved = new byte[46]
        };
    }

    /// <summary>
    /// Pack = 2 places the ushort fields on 2-byte boundaries, unlike the default layout used by
    /// DeviceInfoEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct LegacyDeviceInfo
    {
        public ushort HardwareVersion;
        public ushort FirmwareVersion;
        public ushort DriverVersion;
        public ushort LibraryVersion;
        public ushort InterruptNumber;
        public byte CanChannelNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] SerialNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public byte[] HardwareType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public ushort[] Reserved;

        internal static LegacyDeviceInfo Create() => new()
        {
            SerialNumber = new byte[20],
            HardwareType = new byte[40],
            Reserved = new ushort[4]
        };
    }

    internal struct ChannelErrorInfo
    {
        public uint ErrorCode;
        public byte PassiveError0;
        public byte PassiveError1;
        public byte PassiveError2;
        public byte ArbitrationLostError;
    }

    /// <summary>
    /// These table entries use cdecl, while the exports above use StdCall. Paths are marshalled as
    /// ANSI strings.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SetValueFunc([MarshalAs(UnmanagedType.LPStr)] string path, byte[] value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GetValueFunc([MarshalAs(UnmanagedType.LPStr)] string path);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GetPropertiesFunc([MarshalAs(UnmanagedType.LPStr)] string path, [MarshalAs(UnmanagedType.LPStr)] string value);

    // IProperty structure returned by GetIProperty SDK.
    internal struct IProperty
    {
        /// <summary>
        /// Field order must follow the native table order, because PtrToStructure reads the
        /// pointers in sequence.
        /// </summary>
        public SetValueFunc SetValue;
        public GetValueFunc GetValue;
        public GetPropertiesFunc GetProperties;
    }

    internal struct TransmitData
    {
        public CanFrame Frame;
        public uint TransmitType;
    }

    internal struct ReceiveData
    {
        public CanFrame Frame;
        public ulong TimestampMicroseconds;
    }

    /// <summary>
    /// Never assigned, so it stays zero, the same value OpenDevice and InitCan return as
    /// IntPtr.Zero.
    /// </summary>
    internal static readonly nint InvalidHandle;
    /// <summary>
    /// Native success code. ReadDeviceInfo and SetAsciiValue compare against it, and SetAsciiValue
    /// uses 0 for failure.
    /// </summary>
    internal const uint StatusOk = 1;
    internal const byte TypeCan = 0;
    internal const uint TransmitNormal = 0;
    /// <summary>
    /// Both flags sit above ExtendedIdMask, so they never collide with identifier bits.
    /// </summary>
    internal const uint ExtendedFrameFlag = 0x80000000;
    internal const uint RemoteFrameFlag = 0x40000000;
    internal const uint StandardIdMask = 0x7FF;
    internal const uint ExtendedIdMask = 0x1FFFFFFF;
}

internal static class ZlgZcanDiscovery
{
    private static readonly object SyncLock = new();
    private static volatile bool _initialized;
    private static bool _isAvailable;
    private static IntPtr _loadedHandle;
    /// <summary>
    /// Stays at its default until a library has been both validated and loaded.
    /// </summary>
    private static VendorValidationResult _validationResult;

    internal static VendorValidationResult ValidationResult
    {
        get { EnsureInitialized(); return _validationResult; }
    }

    internal static bool IsAvailable
    {
        get
        {
            EnsureInitialized();
            return _isAvailable;
        }
    }

    /// <summary>
    /// Read without EnsureInitialized, so before probing it still shows this default. Afterwards it
    /// holds the reason from the last candidate that failed.
    /// </summary>
    internal static string FailureReason { get; private set; } = "No matching x64 ZCAN runtime deployment found.";

    private static void EnsureInitialized()
    {
        // Double-checked initialization: the flag is set once probing has finished, even when it
        // throws, so a caller never reads the outcome early, a failed probe is never retried, and
        // later reads keep the first outcome and FailureReason.
        if (_initialized) return;
        lock (SyncLock)
        {
            if (_initialized) return;
            try { TryResolveAndHook(); }
            finally { _initialized = true; }
        }
    }

    /// <summary>
    /// Each candidate passes in order through existence, the kerneldlls sibling folder, vendor
    /// validation and the load. A failing step records its reason and moves on to the next
    /// candidate.
    /// </summary>
    private static void TryResolveAndHook()
    {
        foreach (var path in GetCandidatePaths())
        {
            if (!File.Exists(path)) continue;

            var deviceFolder = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(deviceFolder) ||
                !Directory.Exists(Path.Combine(deviceFolder, "kerneldlls")))
            {
                FailureReason = $"ZCAN dependency folder missing beside '{path}': kerneldlls.";
                continue;
            }

            var validation = VendorSecurityPolicy.ValidateLibrary(path, PeArchitecture.X64, "ZLG");
            if (!validation.IsSuccess)
            {
                FailureReason = $"ZCAN validation failed for '{path}': {validation.FailureReason}";
                continue;
            }
            // Loads validation.ResolvedPath, not the raw candidate path.
            if (VendorSecurityPolicy.SafeLoadVerifiedLibrary(
                    validation.ResolvedPath,
                    out var handle,
                    out var resolvedPath,
                    out var error))
            {
                _loadedHandle = handle;
                _validationResult = validation;
                _isAvailable = true;
                // Returning IntPtr.Zero for other names lets .NET use its default resolution for
                // them. A resolver can be set only once per assembly, so the return after it
                // matters.
                NativeLibrary.SetDllImportResolver(
                    typeof(ZlgNative).Assembly,
                    (libraryName, assembly, searchPath) =>
                        string.Equals(libraryName, "zlgcan.dll", StringComparison.OrdinalIgnoreCase)
                            ? _loadedHandle
                            : IntPtr.Zero);
                return;
            }
            FailureReason = $"ZCAN load failed: {error}";
        }
    }

    private static IEnumerable<string> GetCandidatePaths()
    {
        // App-local deployment only.
        yield return Path.Combine(AppContext.BaseDirectory, "zlgcan.dll");
    }

    /// <summary>
    /// Reads InstallPath from three HKLM keys and adds two candidates per hit: the install folder
    /// and its x64 subfolder. Missing keys, blank values and exceptions are skipped.
    /// </summary>
    private static IEnumerable<string> GetRegistryPaths()
    {
        var keys = new[]
        {
            @"SOFTWARE\ZLG\ZCANPRO",
            @"SOFTWARE\WOW6432Node\ZLG\ZCANPRO",
            @"SOFTWARE\ZHIYUAN\ZCANPRO"
        };
        var results = new List<string>();
        foreach (var subKey in keys)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
                var installDir = key?.GetValue("InstallPath") as string;
                if (!string.IsNullOrWhiteSpace(installDir))
                {
                    results.Add(Path.Combine(installDir, "zlgcan.dll"));
                    results.Add(Path.Combine(installDir, "x64", "zlgcan.dll"));
                }
            }
            catch
            {
                // ignore registry lookup failures
            }
        }

        return results;
    }
}
