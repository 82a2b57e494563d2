/*
 * Finds present USB devices whose instance ID contains VID_1D50&PID_606F, resolves each to a
 * WinUSB interface path, and opens a chosen path into a CandleLightUsbDevice that holds its bulk
 * pipes. EnumerateDevices walks the SetupAPI device set, reads each device's instance ID and name,
 * gets its interface GUIDs from the registry, and uses FindInterfacePath to map each GUID back to
 * a path owned by that same instance. Open then takes one of those paths, creates an overlapped
 * file handle, initializes WinUSB on it and finds the bulk endpoints. Every SetupAPI set created
 * here is destroyed in a finally block, and the class also declares the transfer and timer imports
 * used elsewhere.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Cytetec.Hardware.CandleLight;

internal static class CandleLightNative
{
    /// <summary>
    /// Win32, SetupAPI and WinUSB constant values passed to the imports below; ErrorNoMoreItems
    /// ends the enumeration loops and ErrorInsufficientBuffer marks the expected size probe.
    /// </summary>
    private const uint DigcfPresent = 0x00000002;
    private const uint SpdrpFriendlyName = 0x0000000C;
    private const uint SpdrpDeviceDesc = 0x00000000;
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;
    private const uint FileAttributeNormal = 0x00000080;
    private const uint FileFlagOverlapped = 0x40000000;
    /// <summary>
    /// These error codes are internal so code outside this class can compare GetLastWin32Error
    /// results against them.
    /// </summary>
    internal const int ErrorIoPending = 997;
    internal const int ErrorIoIncomplete = 996;
    internal const int ErrorOperationAborted = 995;
    internal const int ErrorDeviceNotConnected = 1167;
    private const int ErrorNoMoreItems = 259;
    private const int ErrorInsufficientBuffer = 122;
    private const byte UsbdPipeTypeBulk = 2;
    private static readonly Guid UsbDeviceSetupClass = new("88BAE032-5A81-49F0-BC3D-A4FF138216D6");
    /// <summary>
    /// Returns an empty list when nothing matches; it throws IOException if the device set cannot
    /// be created or an instance ID cannot be read, and Win32Exception for any other enumeration
    /// error.
    /// </summary>
    internal static List<CandleLightDeviceInfo> EnumerateDevices()
    {
        var devices = new List<CandleLightDeviceInfo>();
        Guid usbDeviceGuid = UsbDeviceSetupClass;
        nint set = SetupDiGetClassDevs(ref usbDeviceGuid, null, 0, DigcfPresent);
        // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE, which is -1.
        if (set == new nint(-1)) throw LastIoException("Unable to enumerate USB devices");
        try
        {
            for (uint index = 0;; index++)
            {
                // SetupAPI rejects the structure unless Size is set to its marshalled size before
                // each call.
                var info = new SpDevInfoData { Size = (uint)Marshal.SizeOf<SpDevInfoData>() };
                if (!SetupDiEnumDeviceInfo(set, index, ref info))
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == ErrorNoMoreItems) break;
                    throw new Win32Exception(err);
                }
                string instanceId = GetInstanceId(set, ref info);
                // Devices of other vendors or products are skipped before any further native or
                // registry work.
                if (!instanceId.Contains("VID_1D50&PID_606F", StringComparison.OrdinalIgnoreCase)) continue;
                string name = GetProperty(set, ref info, SpdrpFriendlyName);
                // GetProperty returns an empty string on failure, so the name can still be empty
                // when both properties are missing.
                if (string.IsNullOrWhiteSpace(name)) name = GetProperty(set, ref info, SpdrpDeviceDesc);
                // A device with no DeviceInterfaceGUIDs value adds nothing, and a GUID whose path
                // cannot be found is skipped.
                foreach (Guid guid in GetInterfaceGuids(instanceId))
                {
                    var path = FindInterfacePath(guid, instanceId);
                    if (path != null) devices.Add(new CandleLightDeviceInfo(path, instanceId, name));
                }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        // Two GUIDs that resolve to the same path would add duplicate entries; grouping by path
        // case-insensitively keeps only the first one.
        return devices.GroupBy(x => x.DevicePath, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();
    }

    /// <summary>
    /// On success the file handle and WinUSB handle pass to the returned CandleLightUsbDevice; on
    /// any failure both are released before the exception leaves.
    /// </summary>
    internal static CandleLightUsbDevice Open(CandleLightDeviceInfo device)
    {
        // FileFlagOverlapped is required for the overlapped WinUsb_ReadPipe and WinUsb_WritePipe
        // calls made with this handle.
        SafeFileHandle file = CreateFile(device.DevicePath,
            GenericRead | GenericWrite,
            FileShareRead | FileShareWrite,
            nint.Zero, OpenExisting,
            FileAttributeNormal | FileFlagOverlapped,
            nint.Zero);
        if (file.IsInvalid) throw LastIoException("Unable to open the CandleLight WinUSB interface");
        if (!WinUsb_Initialize(file, out nint handle))
        {
            // The catch block below only covers failures after WinUSB is initialized, so the file
            // handle is disposed here.
            file.Dispose();
            throw LastIoException("WinUSB initialization failed");
        }
        try
        {
            if (!WinUsb_QueryInterfaceSettings(handle, 0, out UsbInterfaceDescriptor interfaceDescriptor))
                throw LastIoException("Unable to read CandleLight USB interface settings");
            byte bulkIn = 0, bulkOut = 0;
            ushort bulkInPacketSize = 0;
            // Only alternate setting 0 of the interface is scanned, and pipes that cannot be
            // queried are ignored.
            for (byte i = 0; i < interfaceDescriptor.NumEndpoints; i++)
            {
                if (!WinUsb_QueryPipe(handle, 0, i, out WinUsbPipeInformation pipe)) continue;
                if (pipe.PipeType != UsbdPipeTypeBulk) continue;
                // Bit 0x80 of a USB endpoint address marks the IN direction; if several bulk pipes
                // of one direction exist, the last one found wins.
                if ((pipe.PipeId & 0x80) != 0) { bulkIn = pipe.PipeId; bulkInPacketSize = pipe.MaximumPacketSize; }
                else bulkOut = pipe.PipeId;
            }
            if (bulkIn == 0 || bulkOut == 0) throw new IOException("CandleLight bulk USB endpoints were not found.");
            return new CandleLightUsbDevice(file, handle, bulkIn, bulkOut, bulkInPacketSize);
        }
        catch
        {
            WinUsb_Free(handle);
            file.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Fields follow the eight-byte USB setup packet order, and the packet is passed by value to
    /// WinUsb_ControlTransfer.
    /// </summary>
    internal struct WinUsbSetupPacket
    {
        internal byte RequestType;
        internal byte Request;
        internal ushort Value;
        internal ushort Index;
        internal ushort Length;
        internal WinUsbSetupPacket(byte requestType, byte request, ushort value, ushort index, ushort length)
        {
            RequestType = requestType; Request = request; Value = value; Index = index; Length = length;
        }
    }

    /// <summary>
    /// Reads the device's Device Parameters registry key, accepting a multi-string or a single
    /// string and skipping entries that do not parse. Because this is an iterator, the key is
    /// opened on first enumeration and disposed when iteration ends.
    /// </summary>
    private static IEnumerable<Guid> GetInterfaceGuids(string instanceId)
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine
            .OpenSubKey($"SYSTEM\\CurrentControlSet\\Enum\\{instanceId}\\Device Parameters");
        if (key?.GetValue("DeviceInterfaceGUIDs") is string[] values)
        {
            foreach (string value in values) if (Guid.TryParse(value, out Guid guid)) yield return guid;
        }
        else if (key?.GetValue("DeviceInterfaceGUIDs") is string single && Guid.TryParse(single, out Guid guid)) yield return guid;
    }

    private static string? FindInterfacePath(Guid interfaceGuid, string expectedInstanceId)
    {
        // 0x00000010 is the device-interface flag, so the set lists the interfaces of
        // interfaceGuid rather than devices.
        nint set = SetupDiGetClassDevs(ref interfaceGuid, null, 0, DigcfPresent | 0x00000010);
        // Returns null instead of throwing, so a failing GUID only drops that candidate.
        if (set == new nint(-1)) return null;
        try
        {
            for (uint index = 0;; index++)
            {
                var data = new SpDeviceInterfaceData { Size = (uint)Marshal.SizeOf<SpDeviceInterfaceData>() };
                if (!SetupDiEnumDeviceInterfaces(set, 0, ref interfaceGuid, index, ref data))
                {
                    // Any error other than end of list skips that index and continues with the
                    // next one.
                    if (Marshal.GetLastWin32Error() == ErrorNoMoreItems) return null;
                    continue;
                }
                var info = new SpDevInfoData { Size = (uint)Marshal.SizeOf<SpDevInfoData>() };
                // This first call passes no buffer; it is expected to fail with
                // ErrorInsufficientBuffer and report the size needed in required.
                SetupDiGetDeviceInterfaceDetail(set, ref data, 0, 0, out uint required, ref info);
                if (required == 0 || Marshal.GetLastWin32Error() != ErrorInsufficientBuffer) continue;
                nint detail = Marshal.AllocHGlobal((int)required);
                try
                {
                    // The cbSize of the detail structure must be 8 in a 64-bit process and 6 in a
                    // 32-bit process, not the allocated size.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (!SetupDiGetDeviceInterfaceDetail(set, ref data, detail, required, out _, ref info)) continue;
                    // The same interface GUID can be exposed by other devices, so only a path
                    // whose owning device has the expected instance ID is returned.
                    if (!GetInstanceId(set, ref info).Equals(expectedInstanceId, StringComparison.OrdinalIgnoreCase)) continue;
                    // The device path string starts right after the four-byte cbSize field.
                    return Marshal.PtrToStringUni(detail + 4);
                }
                finally { Marshal.FreeHGlobal(detail); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>
    /// The 512-character buffer is cut at the first NUL, or kept whole if none is found.
    /// </summary>
    private static string GetInstanceId(nint set, ref SpDevInfoData info)
    {
        var buffer = new char[512];
        if (!SetupDiGetDeviceInstanceId(set, ref info, buffer, buffer.Length, out _)) throw LastIoException("Unable to read USB instance ID");
        int end = Array.IndexOf(buffer, '\0');
        return new string(buffer, 0, end >= 0 ? end : buffer.Length);
    }

    private static string GetProperty(nint set, ref SpDevInfoData info, uint property)
    {
        var buffer = new byte[1024];
        if (!SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, buffer, (uint)buffer.Length, out _))
            return string.Empty;
        // The property is decoded as UTF-16 from the whole 1024-byte buffer, and TrimEnd removes
        // the NULs left in its unused tail.
        return System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');
    }

    private struct SpDevInfoData { internal uint Size; internal Guid ClassGuid; internal uint DevInst; internal nint Reserved; }
    private struct SpDeviceInterfaceData { internal uint Size; internal Guid InterfaceClassGuid; internal uint Flags; internal nint Reserved; }
    /// <summary>
    /// Pack = 1 matches the nine single-byte fields of the USB interface descriptor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct UsbInterfaceDescriptor
    {
        internal byte Length, DescriptorType, InterfaceNumber, AlternateSetting, NumEndpoints;
        internal byte InterfaceClass, InterfaceSubClass, InterfaceProtocol, Interface;
    }
    private struct WinUsbPipeInformation { internal int PipeType; internal byte PipeId; internal ushort MaximumPacketSize; internal byte Interval; }

    [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, nint hwndParent, uint flags);
    [DllImport("setupapi.dll", SetLastError=true)]
    private static extern bool SetupDiEnumDeviceInfo(nint set, uint memberIndex, ref SpDevInfoData info);
    [DllImport("setupapi.dll", SetLastError=true)]
    private static extern bool SetupDiEnumDeviceInterfaces(nint set, nint info, ref Guid guid, uint memberIndex, ref SpDeviceInterfaceData data);
    [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(nint set, ref SpDeviceInterfaceData data, nint detail, uint size, out uint required, ref SpDevInfoData info);
    [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceId(nint set, ref SpDevInfoData info, [Out] char[] id, int size, out int required);
    [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryProperty(nint set, ref SpDevInfoData info, uint property, out uint type, [Out] byte[] buffer, uint size, out uint required);
    [DllImport("setupapi.dll", SetLastError=true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("winusb.dll", SetLastError=true)]
    private static extern bool WinUsb_Initialize(SafeFileHandle file, out nint handle);
    [DllImport("winusb.dll", SetLastError=true)]
    internal static extern bool WinUsb_Free(nint handle);
    [DllImport("winusb.dll", SetLastError=true)]
    private static extern bool WinUsb_QueryInterfaceSettings(nint handle, byte setting, out UsbInterfaceDescriptor descriptor);
    [DllImport("winusb.dll", SetLastError=true)]
    private static extern bool WinUsb_QueryPipe(nint handle, byte setting, byte index, out WinUsbPipeInformation pipe);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_ControlTransfer(nint handle, WinUsbSetupPacket packet, byte[] buffer, int length, out int transferred, nint overlapped);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_ReadPipe(nint handle, byte pipe, byte[] buffer, int length, out int transferred, nint overlapped);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_ReadPipe(nint handle, byte pipe, nint buffer, int length, out int transferred, nint overlapped);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_GetOverlappedResult(nint handle, nint overlapped, out int transferred, bool wait);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_WritePipe(nint handle, byte pipe, byte[] buffer, int length, out int transferred, nint overlapped);
    [DllImport("winusb.dll", SetLastError = true)]
    internal static extern bool WinUsb_AbortPipe(nint handle, byte pipe);
    /// <summary>
    /// A timeBeginPeriod call should be paired with a timeEndPeriod call that passes the same
    /// period.
    /// </summary>
    [DllImport("winmm.dll")]
    internal static extern uint timeBeginPeriod(uint uPeriod);
    [DllImport("winmm.dll")]
    internal static extern uint timeEndPeriod(uint uPeriod);

    /// <summary>
    /// This must run right after the failing native call, before any other call can overwrite the
    /// last Win32 error.
    /// </summary>
    internal static IOException LastIoException(string message) =>
        new(message + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
}
