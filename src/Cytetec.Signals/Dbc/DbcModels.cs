namespace Cytetec.Dbc.Models;

/// <summary>Bit layout of a signal: Motorola is DBC @0 (big endian), Intel is @1 (little endian).</summary>
public enum DbcByteOrder { Motorola, Intel }

/// <summary>A plain signal, the multiplexer (M) or a signal sent only for one multiplexer value (mN).</summary>
public enum DbcMultiplexerType { None, Multiplexer, MultiplexedSignal }

/// <summary>A parsed DBC file.</summary>
public sealed class DbcDatabase
{
    private readonly Dictionary<(uint Id, bool IsExtended), DbcMessage> _byId = new();

    internal DbcDatabase(IReadOnlyList<DbcMessage> messages, string? version, string? sha256, IReadOnlyList<string> diagnostics)
    {
        Messages = messages;
        Version = version;
        Sha256 = sha256;
        Diagnostics = diagnostics;
        foreach (var message in messages) _byId[(message.Id, message.IsExtended)] = message;
    }

    public IReadOnlyList<DbcMessage> Messages { get; }
    public int SignalCount => Messages.Sum(m => m.Signals.Count);
    /// <summary>SHA-256 of the DBC text, as hex.</summary>
    public string? Sha256 { get; }
    public string? Version { get; }
    /// <summary>What the parser skipped or warned about, one entry per line.</summary>
    public IReadOnlyList<string> Diagnostics { get; }

    public DbcMessage? FindMessage(uint id, bool isExtended) => _byId.GetValueOrDefault((id, isExtended));
}

public sealed class DbcMessage
{
    internal readonly List<DbcSignal> SignalList = new();

    /// <summary>The CAN id, without the DBC's extended flag (bit 31).</summary>
    public uint Id { get; init; }
    public bool IsExtended { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyList<DbcSignal> Signals => SignalList;
}

public sealed class DbcSignal
{
    internal readonly Dictionary<long, string> ValueDescriptions = new();

    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";
    public int StartBit { get; init; }
    public int Length { get; init; }
    public DbcByteOrder ByteOrder { get; init; }
    public bool IsSigned { get; init; }
    public double Factor { get; init; }
    public double Offset { get; init; }
    public double Minimum { get; init; }
    public double Maximum { get; init; }
    public string? Comment { get; internal set; }
    public DbcMultiplexerType MultiplexerType { get; init; }
    /// <summary>The multiplexer value a MultiplexedSignal is sent for.</summary>
    public long MultiplexerValue { get; init; }

    public double RawToPhysical(long raw) => raw * Factor + Offset;

    public string? GetValueDescription(long raw) => ValueDescriptions.GetValueOrDefault(raw);
}
