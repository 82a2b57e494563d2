/*
 * Declares the PCANBasic.dll entry points, status constants and marshalling structs that the
 * factory and channel use. It also provides helpers that map channel indexes and bitrates to
 * driver values and that classify device-loss statuses. PcanDiscovery finds a PCANBasic.dll once,
 * checks it through the vendor security policy and for the required exports, and registers a
 * DllImport resolver that hands the loaded handle to every PcanNative import.
 */
using System.Runtime.InteropServices;
using Cytetec.Can;

namespace Cytetec.Hardware.Pcan;

internal static class PcanNative
{
    internal const ushort UsbBus1 = 0x0051;
    internal const uint Ok = 0;
    internal const uint QueueEmpty = 0x20;
    internal const uint NoDriver = 0x00200;
    internal const uint IllegalHardware = 0x01400;
    internal const uint IllegalHandle = 0x01C00;
    internal const uint NotInitialized = 0x40000;
    internal const byte ChannelConditionParameter = 0x0D;
    internal const uint ChannelUnavailable = 0;
    internal const byte Standard = 0, Rtr = 1, Extended = 2;

    /// <summary>
    /// Packed with no padding: a 4-byte Id, the Type and Length bytes, and an 8-byte inline array,
    /// for 14 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] internal struct Message { public uint Id; public byte Type, Length;[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Data; }
    /// <summary>
    /// 8 bytes in total: the millisecond count, then the overflow word that PcanChannel shifts
    /// above it, then the microseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] internal struct Timestamp { public uint Millis; public ushort MillisOverflow, Micros; }

    /// <summary>
    /// Every import names PCANBasic.dll, which the resolver registered by PcanDiscovery maps to the
    /// verified handle that is already loaded.
    /// </summary>
    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Initialize")] internal static extern uint Initialize(ushort channel, ushort bitrate, uint hardwareType, uint ioPort, ushort interrupt);
    [DllImport("PCANBasic.dll", EntryPoint = "CAN_GetValue")] internal static extern uint GetValue(ushort channel, byte parameter, out uint value, uint size);
    [DllImport("PCANBasic.dll", EntryPoint = "CAN_GetStatus")] internal static extern uint GetStatus(ushort channel);
    [DllImport("PCANBasic.dll", EntryPoint = "CAN_SetValue")] internal static extern uint SetValue(ushort channel, byte parameter, ref uint value, uint size);
    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Uninitialize")] internal static extern uint Uninitialize(ushort channel);
    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Reset")] internal static extern uint Reset(ushort channel);
    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Read")] internal static extern uint Read(ushort channel, out Message message, out Timestamp timestamp);
    [DllImport("PCANBasic.dll", EntryPoint = "CAN_Write")] internal static extern uint Write(ushort channel, ref Message message);

    /// <summary>
    /// Indexes 0–7 map to 0x51–0x58 and indexes 8–15 map to 0x509–0x510. For example, index 10
    /// gives 0x509 + 2 = 0x50B.
    /// </summary>
    internal static ushort UsbHandle(int index) => index switch
    {
        >= 0 and <= 7 => (ushort)(UsbBus1 + index),
        >= 8 and <= 15 => (ushort)(0x0509 + (index - 8)),
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    internal static bool IsAvailable() => PcanDiscovery.IsAvailable;

    /// <summary>
    /// Only the listed bitrates, given in bit/s, are accepted. Any other value, such as 83,333,
    /// throws NotSupportedException before the driver is used.
    /// </summary>
    internal static ushort MapBitrate(uint value) => value switch
    {
        1_000_000 => 0x0014,
        800_000 => 0x0016,
        500_000 => 0x001C,
        250_000 => 0x011C,
        125_000 => 0x031C,
        100_000 => 0x432F,
        50_000 => 0x472F,
        20_000 => 0x532F,
        10_000 => 0x672F,
        5_000 => 0x7F7F,
        _ => throw new NotSupportedException($"PCAN Classical CAN bitrate {value} is not configured.")
    };

    internal static bool IsDeviceUnavailable(uint controllerStatus, uint conditionStatus, uint channelCondition)
    {
        // A constant matches only when all of its bits are set. For example, 0x1C00 matches both
        // IllegalHardware and IllegalHandle, while 0x1000 alone matches neither.
        static bool IsDeviceError(uint status)
            => (status & NoDriver) == NoDriver ||
               (status & IllegalHardware) == IllegalHardware ||
               (status & IllegalHandle) == IllegalHandle ||
               (status & NotInitialized) == NotInitialized;

        // A condition query that succeeds and still reports the unavailable value also counts as a
        // lost device, even when both statuses are clean.
        return IsDeviceError(controllerStatus) || IsDeviceError(conditionStatus) ||
               (conditionStatus == Ok && channelCondition == ChannelUnavailable);
    }
}

internal static class PcanDiscovery
{
    /// <summary>
    /// Guards probing and the setup fields. Reads through EnsureInitialized skip the lock once
    /// _initialized is set.
    /// </summary>
    private static readonly object SyncLock = new();
    private static bool _initialized;
    private static bool _isAvailable;
    private static nint _loadedHandle;
    private static Cytetec.Can.VendorSecurity.VendorValidationResult _validationResult;
    private static VendorApiSetup _setup = new(VendorApiState.Missing, "API not found in supported installation locations.");

    internal static Cytetec.Can.VendorSecurity.VendorValidationResult ValidationResult
    {
        get { EnsureInitialized(); return _validationResult; }
    }

    // ── Probe PCANBasic.dll at startup ──
    internal static bool IsAvailable
    {
        get { EnsureInitialized(); return _isAvailable; }
    }

    internal static VendorApiSetup CheckSetup()
    {
        lock (SyncLock)
        {
            // Once a library is available, the cached Ready result is returned. Otherwise
            // _initialized is cleared and the setup is reset, so each call rescans the candidate
            // paths.
            if (!_isAvailable)
            {
                _initialized = false; // Force re-check
                _setup = new VendorApiSetup(
                    VendorApiState.Missing,
                    "API not found in supported installation locations.");
            }

            EnsureInitialized();
            return _setup;
        }
    }

    private static void EnsureInitialized()
    {
        if (_initialized) return;

        lock (SyncLock)
        {
            if (_initialized) return;
            // Set before probing, so a probe that throws is not retried by later reads; only
            // CheckSetup retries, and only while nothing is available.
            _initialized = true;
            TryResolveAndHook();
        }
    }

    private static void TryResolveAndHook()
    {
        foreach (var candidate in GetCandidatePaths())
        {
            // Candidates are tried in order, and the first one that validates, loads and exports
            // the four required functions wins. A candidate that fails records its reason in
            // _setup, and the loop moves on.
            if (!File.Exists(candidate)) continue;
            nint handle = 0;
            var secureResult = Cytetec.Can.VendorSecurity.VendorSecurityPolicy.ValidateLibrary(candidate, Cytetec.Can.VendorSecurity.PeArchitecture.X64,"PEAK");
            if (!secureResult.IsSuccess) {
                // An x86 image is reported as a wrong architecture; any other validation failure
                // is reported as a load failure.
                _setup=new VendorApiSetup(secureResult.Architecture==Cytetec.Can.VendorSecurity.PeArchitecture.X86 ? VendorApiState.WrongArchitecture : VendorApiState.LoadFailed, candidate + "; " + secureResult.FailureReason);
                continue;
            }
            if (Cytetec.Can.VendorSecurity.VendorSecurityPolicy.SafeLoadVerifiedLibrary(secureResult.ResolvedPath,out handle,out _,out string loadFailure)) {
                // The handle is freed when an export is missing, so a rejected library does not
                // stay loaded.
                if (new[]{"CAN_Initialize","CAN_Uninitialize","CAN_Read","CAN_GetValue"}.Any(name => !NativeLibrary.TryGetExport(handle,name,out _))) { NativeLibrary.Free(handle); _setup=new VendorApiSetup(VendorApiState.LoadFailed,candidate+"; required API export missing."); continue; }
                // _isAvailable is set only here and is never cleared, so the resolver is
                // registered at most once, as .NET allows only one resolver per assembly.
                _setup = new VendorApiSetup(VendorApiState.Ready,$"{secureResult.ResolvedPath}; version={secureResult.FileVersion}; architecture={secureResult.Architecture}"); _loadedHandle = handle; _validationResult=secureResult; _isAvailable=true; NativeLibrary.SetDllImportResolver(typeof(PcanNative).Assembly,ResolveNativeLibrary); return;
            }
            // If every existing candidate fails, _setup keeps the last failure; if no file is
            // found, it keeps the Missing state.
            _setup = new VendorApiSetup(VendorApiState.LoadFailed, candidate + "; " + loadFailure);
        }
    }
    private static nint ResolveNativeLibrary(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        => string.Equals(libraryName,"PCANBasic.dll",StringComparison.OrdinalIgnoreCase) ? _loadedHandle : nint.Zero;

    /// <summary>
    /// Yields paths lazily, so probing stops at the first verified library. The order is System32,
    /// then the registry install paths, then two Program Files layouts, then the x86 system folder.
    /// </summary>
    private static IEnumerable<string> GetCandidatePaths()
    {
        // --- 1) System32 ---
        var sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (!string.IsNullOrEmpty(sys32))
            yield return Path.Combine(sys32, "PCANBasic.dll");

        // --- 2) Registry ---
        foreach (var reg in GetRegistryPaths())
            yield return reg;

        // --- 3) Program Files ---
        var progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(progFiles))
        {
            yield return Path.Combine(progFiles, "PCAN-Basic", "x64", "PCANBasic.dll");
            yield return Path.Combine(progFiles, "PEAK-System", "PCAN-Basic", "PCANBasic.dll");
        }

        // --- 4) SysWOW64 (for 32-bit OS support) ---
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "PCANBasic.dll");
    }

    private static IEnumerable<string> GetRegistryPaths()
    {
        var results = new List<string>();

        string[] regKeys =
        {
            @"SOFTWARE\PEAK-System\PCAN-Basic",
            @"SOFTWARE\WOW6432Node\PEAK-System\PCAN-Basic"
        };

        foreach (var keyPath in regKeys)
        {
            // Errors while opening or reading a key are swallowed, so a failing key only drops its
            // own paths.
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
                // Only a non-blank string InstallPath is used, and its x64 subfolder is yielded
                // before the folder itself.
                if (key?.GetValue("InstallPath") is string installPath
                    && !string.IsNullOrWhiteSpace(installPath))
                {
                    results.Add(Path.Combine(installPath, "x64", "PCANBasic.dll"));
                    results.Add(Path.Combine(installPath, "PCANBasic.dll"));
                }
            }
            catch { }
        }

        return results;
    }
}
