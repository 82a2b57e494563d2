/*
 * Binds the CANlib entry points and converts between CANlib values and CanFrame. KvaserDiscovery
 * finds and validates canlib32.dll, loads it, and routes this assembly's canlib32.dll imports to
 * the loaded handle. The factory checks IsAvailable before its first CANlib call, so the resolver
 * is in place by then.
 */
using System.Runtime.InteropServices;
using System.Text;
using Cytetec.Can;
using Cytetec.Can.VendorSecurity;

namespace Cytetec.Hardware.Kvaser;

internal static class KvaserNative
{
    private const string Library = "canlib32.dll";
    internal const int Ok = 0, NoMessage = -2;
    internal const int OpenAcceptVirtual = 0x20, ChannelDataName = 13;
    internal const uint DriverSilent = 1, DriverNormal = 4;
    /// <summary>canMSG_* flags of canRead/canWrite.</summary>
    internal const uint Rtr = 0x01, Standard = 0x02, Extended = 0x04, ErrorFrame = 0x20;

    // CANlib's C long and unsigned long are 32-bit on Windows.
    [DllImport(Library, EntryPoint = "canInitializeLibrary")] internal static extern void InitializeLibrary();
    [DllImport(Library, EntryPoint = "canGetNumberOfChannels")] internal static extern int GetNumberOfChannels(out int count);
    [DllImport(Library, EntryPoint = "canGetChannelData")] internal static extern int GetChannelData(int channel, int item, byte[] buffer, nuint size);
    [DllImport(Library, EntryPoint = "canOpenChannel")] internal static extern int OpenChannel(int channel, int flags);
    [DllImport(Library, EntryPoint = "canSetBusParams")] internal static extern int SetBusParams(int handle, int bitrate, uint tseg1, uint tseg2, uint sjw, uint samples, uint syncMode);
    [DllImport(Library, EntryPoint = "canSetBusOutputControl")] internal static extern int SetBusOutputControl(int handle, uint driverType);
    [DllImport(Library, EntryPoint = "canBusOn")] internal static extern int BusOn(int handle);
    [DllImport(Library, EntryPoint = "canBusOff")] internal static extern int BusOff(int handle);
    [DllImport(Library, EntryPoint = "canResetBus")] internal static extern int ResetBus(int handle);
    [DllImport(Library, EntryPoint = "canClose")] internal static extern int Close(int handle);
    [DllImport(Library, EntryPoint = "canRead")] internal static extern int Read(int handle, out int id, byte[] data, out uint dlc, out uint flags, out uint time);
    [DllImport(Library, EntryPoint = "canWrite")] internal static extern int Write(int handle, int id, byte[] data, uint dlc, uint flags);

    internal static string ChannelName(int channel)
    {
        // The name is read as ASCII and cut at the first NUL, since the fixed 256-byte buffer is
        // zero-padded past it. If the query fails, the fallback name uses the same one-based
        // number as the device id.
        var buffer = new byte[256];
        return GetChannelData(channel, ChannelDataName, buffer, (nuint)buffer.Length) == Ok
            ? Encoding.ASCII.GetString(buffer).Split('\0')[0]
            : $"Kvaser CH{channel + 1}";
    }

    /// <summary>CANlib's predefined canBITRATE_* constants; any other rate throws.</summary>
    internal static int MapBitrate(uint value) => value switch
    {
        1_000_000 => -1,
        500_000 => -2,
        250_000 => -3,
        125_000 => -4,
        100_000 => -5,
        62_500 => -6,
        50_000 => -7,
        83_333 => -8,
        10_000 => -9,
        _ => throw new NotSupportedException($"Kvaser Classical CAN bitrate {value} is not configured.")
    };

    /// <summary>
    /// For example, an extended remote frame gives 0x04 | 0x01 = 0x05, and a standard data frame
    /// gives 0x02.
    /// </summary>
    internal static uint WriteFlags(CanFrame frame)
        => (frame.IsExtendedId ? Extended : Standard) | (frame.IsRemoteFrame ? Rtr : 0u);

    /// <summary>A received message as an Rx frame; CANlib's timestamp is in milliseconds.</summary>
    internal static CanFrame ToFrame(long sequence, int id, byte[] data, uint dlc, uint flags, uint time)
    {
        // The DLC is capped at 8 so the slice stays inside the 8-byte receive buffer. A remote
        // frame keeps its length but gets no data bytes. ToArray copies the bytes, so the receive
        // loop can reuse its buffer.
        var length = (byte)Math.Min(dlc, 8u);
        return new CanFrame(sequence, System.Diagnostics.Stopwatch.GetTimestamp(), CanProtocol.ClassicalCan, (uint)id,
            (flags & Extended) != 0, (flags & Rtr) != 0, false, false, length, data.AsSpan(0, (flags & Rtr) != 0 ? 0 : length).ToArray(), CanDirection.Rx)
        {
            // The product is computed as ulong, so 4_000_000 ms becomes 4_000_000_000 µs without
            // the 32-bit wrap that uint arithmetic would hit.
            HardwareTimestampMicroseconds = time * 1000UL
        };
    }
}

internal static class KvaserDiscovery
{
    /// <summary>
    /// SyncLock serializes CheckSetup, so only one thread searches and loads at a time; _setup
    /// caches the last result.
    /// </summary>
    private static readonly object SyncLock = new();
    private static nint _loadedHandle;
    private static VendorApiSetup? _setup;

    /// <summary>
    /// IsAvailable calls CheckSetup each time, so while the state is not Ready every check searches
    /// the disk again.
    /// </summary>
    internal static bool IsAvailable => CheckSetup().State == VendorApiState.Ready;

    internal static VendorApiSetup CheckSetup()
    {
        lock (SyncLock)
        {
            // A loaded library is kept; any other result is searched again, so a later install is found.
            if (_setup?.State != VendorApiState.Ready) _setup = Resolve();
            return _setup;
        }
    }

    private static VendorApiSetup Resolve()
    {
        // The result starts as Missing, and each rejected candidate replaces it. When none loads,
        // the reason reported is that of the last file found.
        var setup = new VendorApiSetup(VendorApiState.Missing, "canlib32.dll not found in System32 or the CANlib install folder.");
        foreach (var candidate in GetCandidatePaths())
        {
            if (!File.Exists(candidate)) continue;
            var result = VendorSecurityPolicy.ValidateLibrary(candidate, PeArchitecture.X64, "Kvaser");
            if (!result.IsSuccess)
            {
                // An x86 build is reported as the wrong architecture, and any other validation
                // failure as unauthorized. The search then continues with the next path.
                setup = new(result.Architecture == PeArchitecture.X86 ? VendorApiState.WrongArchitecture : VendorApiState.Unauthorized, candidate + "; " + result.FailureReason);
                continue;
            }
            if (!VendorSecurityPolicy.SafeLoadVerifiedLibrary(result.ResolvedPath, out var handle, out _, out var loadFailure))
            {
                setup = new(VendorApiState.LoadFailed, candidate + "; " + loadFailure);
                continue;
            }
            // Every canlib32.dll DllImport binds to this verified handle.
            _loadedHandle = handle;
            // CheckSetup stops calling Resolve once the state is Ready, so the resolver is set at
            // most once; this matters because the runtime accepts one resolver per assembly.
            // Returning zero for other names leaves them to default probing.
            NativeLibrary.SetDllImportResolver(typeof(KvaserNative).Assembly, (name, _, _) =>
                string.Equals(name, "canlib32.dll", StringComparison.OrdinalIgnoreCase) ? _loadedHandle : nint.Zero);
            return new(VendorApiState.Ready, $"{result.ResolvedPath}; version={result.FileVersion}; architecture={result.Architecture}");
        }
        return setup;
    }

    private static IEnumerable<string> GetCandidatePaths()
    {
        // System32 is tried first, then the Canlib bin_x64 folder under the 32-bit Program Files
        // folder. An empty folder path is skipped.
        var sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (!string.IsNullOrEmpty(sys32))
            yield return Path.Combine(sys32, "canlib32.dll");
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrEmpty(programFiles))
            yield return Path.Combine(programFiles, "Kvaser", "Canlib", "bin_x64", "canlib32.dll");
    }
}
