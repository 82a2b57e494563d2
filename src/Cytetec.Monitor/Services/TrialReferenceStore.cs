/*
 * Stores one small JSON record per origin and scope under a root directory, in a subdirectory
 * named by a SHA-256 hash of the pair, and keeps a pending enrollment record beside it. ReadCore
 * is the shared strict parser for both files. Any unexpected size, shape, property set, value,
 * reparse point or leftover temp file yields Blocked instead of Missing. Every method that reads
 * or writes records takes one in-process lock, and writers also hold an exclusive .lock file next
 * to the record. Saving writes a flushed temp file and moves it into place without overwrite.
 * Listed I/O, JSON and argument exceptions become Blocked, false or a Blocked outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

/// <summary>
/// Missing needs both no record file and no leftover original-*.tmp in its directory. Conflict
/// comes only from saving a different original over an existing one, and Saved only after a
/// successful move.
/// </summary>
public enum TrialReferenceState { Missing, Found, Saved, Conflict, Blocked }

/// <summary>
/// Original is filled only for Found and Saved results.
/// </summary>
public sealed record TrialReferenceRead(
    TrialReferenceState State,
    ComputerTrialRequest? Original = null);

public sealed class MonitorTrialReferenceStore
{
    private const string Product = "Cytetec CAN Monitor";
    /// <summary>
    /// CamelCase makes the serialized names match the six property names ReadCore accepts, such as
    /// formatVersion and scopeRef.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private readonly string root;
    /// <summary>
    /// Optional hook called inside the lock with "Flushed" after the temp file is flushed and with
    /// "Moved" after it is moved into place.
    /// </summary>
    internal Action<string>? SaveCheckpoint { get; set; }
    /// <summary>
    /// Serializes the operations of this instance; exclusion across processes comes from the .lock
    /// file opened with FileShare.None.
    /// </summary>
    private readonly object gate = new();

    public MonitorTrialReferenceStore(string root)
    {
        // A relative or blank root is rejected before any path is built from it.
        if (string.IsNullOrWhiteSpace(root)
            || !Path.IsPathFullyQualified(root))
        { throw new ArgumentException("ABSOLUTE_TRIAL_REFERENCE_ROOT_REQUIRED"); }
        // Trailing separators are trimmed, e.g. "C:\data\" becomes "C:\data".
        this.root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // A volume root such as "C:\" has no parent directory and is rejected, so records always
        // live in a dedicated folder.
        if (Path.GetDirectoryName(this.root) is null)
        { throw new ArgumentException("DEDICATED_TRIAL_REFERENCE_ROOT_REQUIRED"); }
    }

    public static MonitorTrialReferenceStore ForCurrentUser() => new(
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "Cytetec", "TrialReferences"));

    /// <summary>
    /// Hashes origin.AbsoluteUri and scope joined by a newline and uses the 64-character uppercase
    /// hex digest as the directory name. Each origin and scope pair therefore gets its own
    /// directory, shared by the original and enrollment files.
    /// </summary>
    internal string RecordPath(Uri origin, string scope)
    {
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(
            origin.AbsoluteUri + "\n" + scope));
        return Path.Combine(root, Convert.ToHexString(key),
            "original-request.json");
    }

    private static bool Ref(string? value) =>
        ConfirmedComputerTrial.Reference(value!);

    /// <summary>
    /// Walks from the full path up to the filesystem root and throws IOException if any existing
    /// component is a reparse point, such as a symbolic link or junction. Components that do not
    /// exist yet are skipped, which is why callers run it both before and after creating
    /// directories.
    /// </summary>
    private static void Paths(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current)
                    & FileAttributes.ReparsePoint) != 0)
            { throw new IOException("TRIAL_REFERENCE_REPARSE_PATH"); }
        }
    }

    /// <summary>
    /// Throws for a bad origin or scope before the lock is taken; these exceptions reach the caller
    /// rather than being mapped to Blocked.
    /// </summary>
    private static void Context(Uri origin, string scope)
    {
        MonitorComputerTrialClient.ValidateOrigin(origin);
        if (!Ref(scope))
        { throw new ArgumentException("AUTHENTICATED_REFERENCE_SCOPE_REQUIRED"); }
    }

    /// <summary>
    /// The persisted shape. An enrollment record uses SessionRef "pending".
    /// </summary>
    private sealed record Record(int FormatVersion, string Product, string Origin,
        string ScopeRef, string RequestRef, string SessionRef);

#pragma warning disable CA1031 // every persistence failure persistently blocks trial re-obtainment

    private static TrialReferenceRead ReadCore(Uri origin, string scope,
        string path)
    {
        Paths(path);
        var directory = Path.GetDirectoryName(path)!;
        if (!File.Exists(path))
        {
            // A leftover temp file from an interrupted save reports Blocked, so callers cannot
            // treat the scope as empty.
            return Directory.Exists(directory)
                && Directory.EnumerateFiles(directory, "original-*.tmp").Any()
                ? new(TrialReferenceState.Blocked) : new(TrialReferenceState.Missing);
        }
        using var stream = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        // The copied length is checked again because the file can change size after Length is
        // read.
        if (stream.Length is < 2 or > 4096)
        { return new(TrialReferenceState.Blocked); }
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        if (memory.Length is < 2 or > 4096)
        { return new(TrialReferenceState.Blocked); }
        // MaxDepth 2 turns deeper nesting into a JsonException, which callers map to Blocked.
        using var document = JsonDocument.Parse(memory.ToArray(),
            new() { MaxDepth = 2 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        { return new(TrialReferenceState.Blocked); }
        // Each name may appear once and must be one of the six allowed names. The count check then
        // ensures all six are present.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Add(property.Name) || property.Name is not (
                "formatVersion" or "product" or "origin" or "scopeRef" or
                "requestRef" or "sessionRef"))
            { return new(TrialReferenceState.Blocked); }
        }
        if (names.Count != 6)
        { return new(TrialReferenceState.Blocked); }
        var record = root.Deserialize<Record>(Json);
        // The record must have version 1 and the product constant. Its stored origin and scope
        // must equal the requested ones exactly, and both refs must be non-null and pass Ref.
        if (record is not
            {
                FormatVersion: 1,
                Product: Product,
                Origin: var saved,
                ScopeRef: var savedScope,
                RequestRef: { } request,
                SessionRef: { } session
            }
            || saved != origin.AbsoluteUri || savedScope != scope
            || !Ref(request) || !Ref(session))
        { return new(TrialReferenceState.Blocked); }
        // The path is checked again after reading, so a reparse point introduced while reading is
        // still caught.
        Paths(path);
        return new(TrialReferenceState.Found, new(request, session));
    }

    public TrialReferenceRead Read(Uri origin, string scope)
    {
        Context(origin, scope);
        lock (gate)
        {
            try { return ReadCore(origin, scope, RecordPath(origin, scope)); }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or JsonException or
                InvalidOperationException or ArgumentException)
            { return new(TrialReferenceState.Blocked); }
        }
    }

    /// <summary>
    /// A Found enrollment is returned only while its SessionRef is still "pending"; otherwise the
    /// result is turned into Blocked.
    /// </summary>
    internal TrialReferenceRead ReadEnrollment(Uri origin, string scope)
    {
        Context(origin, scope);
        lock (gate)
        {
            try
            {
            var directory = Path.GetDirectoryName(RecordPath(origin, scope))!;
            var result = ReadCore(origin, scope,
                Path.Combine(directory, "enrollment-request.json"));
            return result.State is TrialReferenceState.Found && result.Original?.SessionRef != "pending"
                ? new(TrialReferenceState.Blocked) : result;
            }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or JsonException or
                InvalidOperationException or ArgumentException)
            { return new(TrialReferenceState.Blocked); }
        }
    }

    /// <summary>
    /// The hash must be exactly 64 uppercase hex characters, so lowercase input is Blocked. It is
    /// folded with the origin into a synthetic "bootstrap-" scope, which must still pass Context,
    /// and the enrollment file of that scope is read under the same pending rule.
    /// </summary>
    internal TrialReferenceRead ReadBootstrapOriginal(Uri origin,
        string? computerHash)
    {
        if (computerHash is not { Length: 64 } ||
            !computerHash.All(c => c is >= '0'
                and <= '9' or >= 'A' and <= 'F'))
        { return new(TrialReferenceState.Blocked); }
        var keyScope = "bootstrap-" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(origin.AbsoluteUri + "|" +
                computerHash)));
        Context(origin, keyScope);
        lock (gate)
        {
            try
            {
                var directory = Path.GetDirectoryName(
                    RecordPath(origin, keyScope))!;
                var result = ReadCore(origin, keyScope,
                    Path.Combine(directory, "enrollment-request.json"));
                return result.State is TrialReferenceState.Found &&
                    result.Original?.SessionRef != "pending"
                    ? new(TrialReferenceState.Blocked) : result;
            }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or JsonException or
                InvalidOperationException or ArgumentException)
            { return new(TrialReferenceState.Blocked); }
        }
    }

    /// <summary>
    /// Returns true only when both the original and the enrollment file read as Missing, which also
    /// requires no leftover temp file in the directory.
    /// </summary>
    internal bool ScopeCanTransition(Uri origin, string scope)
    {
        Context(origin, scope);
        lock (gate)
        {
            try
            {
                var destination = RecordPath(origin, scope);
                var existing = ReadCore(origin, scope, destination);
                if (existing.State is not TrialReferenceState.Missing)
                { return false; }
                var directory = Path.GetDirectoryName(destination)!;
                return ReadCore(origin, scope,
                    Path.Combine(directory, "enrollment-request.json"))
                    .State is TrialReferenceState.Missing;
            }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or JsonException or
                InvalidOperationException or ArgumentException)
            { return false; }
        }
    }

    /// <summary>
    /// Checks current() before touching files, when a pending record is found, and after writing.
    /// It returns "Existing" with the stored request ref, "New" with a fresh "monitor-" plus 32 hex
    /// digits ref, or "Blocked". If the final check fails, the pending file stays written.
    /// </summary>
    internal (string Outcome, string? Operation) BeginEnrollment(Uri origin,
        string scope, Func<bool> current)
    {
        Context(origin, scope);
        lock (gate)
        {
            try
            {
            if (!current())
            { return ("Blocked", null); }
            var destination = RecordPath(origin, scope);
            var directory = Path.GetDirectoryName(destination)!;
            var enrollment = Path.Combine(directory, "enrollment-request.json");
            Paths(enrollment);
            Directory.CreateDirectory(directory);
            Paths(enrollment);
            // Uses the same .lock name as SavePairedOriginal, so enrollment and saving exclude
            // each other across processes.
            using var enrollmentLock = new FileStream(
                destination + ".lock", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            var existing = ReadCore(origin, scope, enrollment);
            if (existing.State is TrialReferenceState.Found)
            {
                return current() && existing.Original?.SessionRef == "pending"
                    ? ("Existing", existing.Original.RequestRef) : ("Blocked", null);
            }
            if (existing.State is not TrialReferenceState.Missing)
            { return ("Blocked", null); }
            var candidate = "monitor-" + Guid.NewGuid().ToString("N");
            // CreateNew throws IOException if the file appeared since the read, which becomes
            // Blocked.
            using (var file = new FileStream(enrollment, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                file.Write(JsonSerializer.SerializeToUtf8Bytes(new Record(1,
                    Product, origin.AbsoluteUri, scope, candidate, "pending"), Json));
                file.Flush(true);
            }
            return current() ? ("New", candidate) : ("Blocked", null);
            }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or JsonException or
                InvalidOperationException or ArgumentException)
            { return ("Blocked", null); }
        }
    }

    /// <summary>
    /// Passes no context callback, so no currency checks are made.
    /// </summary>
    public TrialReferenceRead SavePairedOriginal(Uri origin, string scope,
        ComputerTrialRequest original) => SavePairedOriginal(origin, scope,
            original, null);

    internal TrialReferenceRead SavePairedOriginal(Uri origin, string scope,
        ComputerTrialRequest original, Func<bool>? contextCurrent)
    {
        Context(origin, scope);
        if (contextCurrent is not null && !contextCurrent())
        { return new(TrialReferenceState.Blocked); }
        if (original is null || !Ref(original.RequestRef)
            || !Ref(original.SessionRef))
        { return new(TrialReferenceState.Blocked); }
        lock (gate)
        {
            string? transaction = null;
            try
            {
                var destination = RecordPath(origin, scope);
                var directory = Path.GetDirectoryName(destination)!;
                Paths(destination);
                Directory.CreateDirectory(directory);
                Paths(destination);
                Paths(destination + ".lock");
                using var writerLock = new FileStream(
                    destination + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                // An existing record is compared with ==: a match returns the Found result, and a
                // difference returns Conflict, unless the context is no longer current.
                var existing = ReadCore(origin, scope, destination);
                if (existing.State is TrialReferenceState.Found)
                { return contextCurrent is not null && !contextCurrent()
                    ? new(TrialReferenceState.Blocked)
                    : existing.Original == original
                        ? existing : new(TrialReferenceState.Conflict); }
                if (existing.State is not TrialReferenceState.Missing)
                { return new(TrialReferenceState.Blocked); }
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new Record(1,
                    Product, origin.AbsoluteUri, scope, original.RequestRef,
                    original.SessionRef), Json);
                // Keeps writes within the 4096-byte limit that ReadCore enforces on reads.
                if (bytes.Length > 4096)
                { return new(TrialReferenceState.Blocked); }
                // The name matches the original-*.tmp pattern, so a crash before the move leaves
                // the scope Blocked on later reads.
                transaction = Path.Combine(directory,
                    "original-" + Guid.NewGuid().ToString("N") + ".tmp");
                Paths(transaction);
                using (var file = new FileStream(transaction, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    file.Write(bytes);
                    file.Flush(true);
                }
                SaveCheckpoint?.Invoke("Flushed");
                // The context is checked again after the flush and before the move. Returning here
                // leaves the temp file for the finally block to delete.
                if (contextCurrent is not null && !contextCurrent())
                { return new(TrialReferenceState.Blocked); }
                Paths(destination);
                // With overwrite false, a destination that appeared meanwhile throws IOException,
                // which becomes Blocked.
                File.Move(transaction, destination, overwrite: false);
                SaveCheckpoint?.Invoke("Moved");
                return new(TrialReferenceState.Saved, original);
            }
            catch (Exception ex) when (ex is IOException or
                UnauthorizedAccessException or JsonException or
                InvalidOperationException or ArgumentException)
            { return new(TrialReferenceState.Blocked); }
            finally
            {
                // After a successful move the temp file no longer exists. A failed delete is
                // swallowed, and the remaining temp file keeps later reads Blocked.
                if (transaction is not null)
                {
                    try
                    {
                        Paths(transaction);
                        if (File.Exists(transaction)) { File.Delete(transaction); }
                    }
                    catch (Exception ex) when (ex is IOException or
                        UnauthorizedAccessException)
                    { }
                }
            }
        }
    }

#pragma warning restore CA1031
}
