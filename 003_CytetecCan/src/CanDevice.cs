using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Cytetec.Can;

/// <summary>Complete identity metadata for a CAN hardware interface.</summary>
public sealed record CanDeviceDescriptor(
    string VendorId,
    string DisplayName,
    string DeviceInstanceId,
    string ClassGuid,
    int ChannelIndex,
    uint VendorDeviceType,
    string? FirmwareVersion,
    IReadOnlyDictionary<string, object?>? Metadata = null);

/// <summary>Feature support capability set exposed by decoupled vendor channels.</summary>
public sealed record CanCapabilities(
    bool RxLoopback100Percent = false,
    bool TxLoopback100Percent = false,
    bool ClassicalCan20 = false,
    bool CanFdIso = false,
    bool LogicalBusloadMonitoring = false,
    bool PhysicalBusloadGeneration = false);
