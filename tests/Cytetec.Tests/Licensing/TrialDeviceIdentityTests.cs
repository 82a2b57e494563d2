/*
 * Checks how TrialDeviceIdentityV2 grades the hardware facts it is given, and how
 * TrialDeviceIdentityWire serializes the result. Placeholder or unparsable UUIDs and conflicting
 * board serials are refused. Board serials are trimmed, case-folded and de-duplicated before
 * hashing. The wire form carries only digests in a fixed property order, and Current reports the
 * SHA-256 of exactly those bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Cytetec.Licensing;

namespace Cytetec.Tests.Licensing;

public class TrialDeviceIdentityTests
{
    const string Uuid = "4c4c4544-0042-3510-8051-b2c04f4b3332";

    [Fact]
    public void Evaluate_RefusesPlaceholdersAndAmbiguityAndNormalisesSerials()
    {
        // An all-f UUID is treated as a placeholder, just like unparsable text.
        Assert.Equal(TrialDeviceQuality.InvalidUuid, TrialDeviceIdentityV2.Evaluate("ffffffff-ffff-ffff-ffff-ffffffffffff", ["BOARD-1"], null).Quality);
        Assert.Equal(TrialDeviceQuality.InvalidUuid, TrialDeviceIdentityV2.Evaluate("not-a-uuid", ["BOARD-1"], null).Quality);
        Assert.Equal(TrialDeviceQuality.AmbiguousBoard, TrialDeviceIdentityV2.Evaluate(Uuid, ["BOARD-1", "BOARD-2"], null).Quality);
        // Seventeen copies of one serial still count as ambiguous, so the number of entries is
        // limited as well as how many distinct values there are.
        Assert.Equal(TrialDeviceQuality.AmbiguousBoard, TrialDeviceIdentityV2.Evaluate(Uuid, Enumerable.Repeat("BOARD-1", 17), null).Quality);
        // An OEM filler board serial and an all-zero system number leave no usable auxiliary
        // value.
        Assert.Equal(TrialDeviceQuality.MissingAuxiliary, TrialDeviceIdentityV2.Evaluate(Uuid, ["To Be Filled By O.E.M."], "0000000").Quality);

        // Padding, lower case, a duplicate and a null entry collapse to the single serial BOARD-1.
        // The binding digest matches an upper-case UUID with one clean serial.
        var board = TrialDeviceIdentityV2.Evaluate(Uuid, [" board-1 ", "BOARD-1", null], "SYS-9");
        Assert.Equal(TrialDeviceQuality.ReliableCombination, board.Quality);
        Assert.Equal(TrialAuxiliaryKind.BoardSerial, board.Identity!.AuxiliaryKind);
        Assert.Equal(board.Identity.BindingDigest, TrialDeviceIdentityV2.Evaluate(Uuid.ToUpperInvariant(), ["BOARD-1"], null).Identity!.BindingDigest);
        // Without a usable board serial the system number is used, and the kind changes the binding.
        var system = TrialDeviceIdentityV2.Evaluate(Uuid, ["Default string"], "BOARD-1").Identity!;
        Assert.Equal(TrialAuxiliaryKind.SystemIdentifyingNumber, system.AuxiliaryKind);
        // The auxiliary kind changes the binding digest even though the text BOARD-1 is the same,
        // while the UUID digest stays the same.
        Assert.Equal(board.Identity.UuidDigest, system.UuidDigest);
        Assert.NotEqual(board.Identity.BindingDigest, system.BindingDigest);
    }

    [Fact]
    public void Wire_EncodesDigestsOnlyAndCurrentDescribesThatEncoding()
    {
        var identity = TrialDeviceIdentityV2.Evaluate(Uuid, ["BOARD-1"], null).Identity!;
        var encoded = TrialDeviceIdentityWire.Encode(identity);
        using var document = JsonDocument.Parse(encoded);
        var root = document.RootElement;
        // The property names and their order are fixed, so any reordering breaks this assertion
        // and changes the evidence digest.
        Assert.Equal(["schemaVersion", "product", "bindingScheme", "uuidDigest", "auxiliaryKind", "auxiliaryDigest", "bindingDigest"], root.EnumerateObject().Select(p => p.Name));
        Assert.Equal(2, root.GetProperty("schemaVersion").GetInt32());
        Assert.Equal("BoardSerial", root.GetProperty("auxiliaryKind").GetString());
        Assert.Equal(identity.BindingDigest, root.GetProperty("bindingDigest").GetString());
        // The raw serial text must not appear in the encoded bytes; only digests are carried.
        Assert.DoesNotContain("BOARD-1", System.Text.Encoding.UTF8.GetString(encoded));

        var evidence = TrialDeviceIdentityWire.Current(identity);
        Assert.NotNull(evidence);
        Assert.Equal(TrialDeviceIdentityWire.SchemaVersion, evidence.EvidenceVersion);
        // The evidence digest is the hex SHA-256 of the exact encoded bytes, so any change to the
        // encoding changes it.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(encoded)), evidence.EvidenceDigest);
        Assert.Equal(identity.BindingDigest, evidence.BindingDigest);
    }
}
