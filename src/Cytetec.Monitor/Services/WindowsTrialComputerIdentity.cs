using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

/// <summary>
/// Reads the firmware computer UUID and the mainboard serial, then delegates
/// to the platform-independent <see cref="TrialDeviceIdentityV2"/> policy for
/// normalisation and validation (it owns the untrusted-input boundary).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsTrialComputerIdentity
{
    /// <summary>
    /// Requires exactly one computer-system row (UUID and identifying number) and
    /// hands it, together with the board serials, to the licensing policy.
    /// </summary>
    internal static TrialDeviceIdentityV2? Evaluate(
        IEnumerable<string?[]> systems,
        IEnumerable<string?[]> boards)
    {
        // Exactly one instance of the singleton class. More than one would make
        // the source ambiguous, so refuse it.
        var rows = systems.Take(2).ToArray();
        // A row with other than two fields cannot supply both UUID and identifying number, so it
        // is refused like a missing or duplicate row.
        if (rows.Length != 1 || rows[0].Length != 2)
            return null;

        // Only the first column of each board row is passed, matching the single SerialNumber
        // field queried; an empty board sequence is left for the policy to judge.
        var binding = TrialDeviceIdentityV2.Evaluate(rows[0][0], boards.Select(row => row[0]), rows[0][1])
            .Identity;

        return binding;
    }

    /// <summary>
    /// Queries the local WMI repository through Windows' own COM object, loaded
    /// dynamically. A missing WMI provider or a refused query therefore returns
    /// null instead of compiling the whole Monitor against Windows-only COM
    /// reference assemblies.
    /// </summary>
    internal static TrialDeviceIdentityV2? Read()
    {
        try
        {
            var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            if (locatorType is null)
                return null;

            // Each COM object gets its own wrapper so it is released on every exit path, including
            // the filtered exceptions below.
            using var locator = new ComReference(Activator.CreateInstance(locatorType)!);
            using var services = new ComReference(locator.Dispatch
                .ConnectServer(".", @"root\cimv2"));
            // Evaluate enumerates the lazy queries, so WMI calls and their failures happen inside
            // this try block.
            return Evaluate(
                Query(services, "SELECT UUID, IdentifyingNumber FROM Win32_ComputerSystemProduct",
                    "UUID", "IdentifyingNumber"),
                Query(services,
                    "SELECT SerialNumber FROM Win32_BaseBoard WHERE HostingBoard = TRUE",
                    "SerialNumber"));
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or System.UnauthorizedAccessException or System.InvalidCastException or System.InvalidOperationException)
        {
            // Only these failure kinds mean "no identity"; any other exception still propagates to
            // the caller.
            return null;
        }
    }

    private sealed class ComReference(object instance) : IDisposable
    {
        internal dynamic Dispatch => instance ?? throw new InvalidOperationException("WMI_OBJECT_UNAVAILABLE");

        public void Dispose()
        {
            if (instance is not null && Marshal.IsComObject(instance))
                Marshal.ReleaseComObject(instance);
        }
    }

    private static IEnumerable<string?[]> Query(ComReference services, string query, params string[] fields)
    {
        // Flag 48 asks WMI for a forward-only, immediately returning enumerator.
        using var enumerator = new ComReference(services.Dispatch.ExecQuery(query, "WQL", 48));
        var values = (System.Collections.IEnumerable)enumerator.Dispatch;
        foreach (var instance in values)
        {
            // Every enumerated instance and its property objects are released before the next row
            // is produced.
            using var record = new ComReference(instance!);
            using var properties = new ComReference(record.Dispatch.Properties_);
            var row = new string?[fields.Length];
            for (var index = 0; index < fields.Length; index++)
            {
                using var property = new ComReference(properties.Dispatch.Item(fields[index], 0));
                // Non-string values, such as a null or numeric property, become null rather than
                // throwing.
                row[index] = property.Dispatch.Value as string;
            }
            yield return row;
        }
    }
}
