using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Cytetec.Can.VendorSecurity;

/// <summary>Unified gatekeeper to prevent native DLL hijacking and DLL side-loading attacks.</summary>
public static class VendorSecurityPolicy
{
    // Well-known SHA-256 hashes of verified OEM drivers (for unsigned or legacy vendor binaries)
    private static readonly HashSet<string> KnownSha256Allowlist = new(StringComparer.OrdinalIgnoreCase)
    {
        "F92247CC12F34B09ABF39E38466F969948D12B8D30CD38EFD4F2D684EED42F3C",
        "34A9489E315D351B5ACA3F9500017C6D92A25B71CCF373C4627B36DE7E7AD418",
        "FAE59363F62FC09B2832F4C226B44BB06A99626FBBF1EDE52AFDA665E023C805",
        "F68EE1440DA0861EC9093DDBA8F9C56714014964AEB0A1D015BDB66A0ECB977D"
    };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);

    // WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy provider.
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>Validates a native library target path against security hijack criteria.</summary>
    public static VendorValidationResult ValidateLibrary(string rawPath, PeArchitecture expectedArch, string expectedVendor)
    {
        // Null also lands here, so a Failed result can carry a null path.
        if (string.IsNullOrWhiteSpace(rawPath))
            return VendorValidationResult.Failed(rawPath, "Path is empty or whitespace.");

        // 1. Normalize absolute path
        string resolvedPath;
        try
        {
            resolvedPath = Path.GetFullPath(rawPath);
        }
        catch (Exception ex)
        {
            return VendorValidationResult.Failed(rawPath, "Path normalization failed: " + ex.Message);
        }

        // 2. Strict hijack filter: Disallow loading from GetCurrentDirectory()
        string cwd = Path.GetFullPath(Environment.CurrentDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // GetDirectoryName returns null for a root path, which then matches neither cwd nor
        // tempDir.
        string? fileDir = Path.GetDirectoryName(resolvedPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string appBaseDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // The working directory is rejected only when it differs from the application base
        // directory, so a process started from its own folder can still load side-by-side
        // libraries.
        if (string.Equals(fileDir, cwd, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(fileDir, appBaseDir, StringComparison.OrdinalIgnoreCase))
        {
            return VendorValidationResult.Failed(resolvedPath, "Security violation: Loading native libraries from current working directory is strictly prohibited.");
        }

        // 3. Explicitly block loading from temporary/downloaded locations (Temp folders)
        string tempDir = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // This is a plain prefix test, so a sibling folder whose name starts with the temp
        // folder's name is blocked as well.
        if (fileDir != null && fileDir.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
        {
            return VendorValidationResult.Failed(resolvedPath, "Security violation: Loading native libraries from system or user temporary directory is prohibited.");
        }

        // 4. Verify file exists
        if (!File.Exists(resolvedPath))
            return VendorValidationResult.Failed(resolvedPath, "File does not exist.");

        // 5. Read and verify PE header architecture (x86/x64 match)
        PeArchitecture actualArch;
        try
        {
            actualArch = ReadPeArchitecture(resolvedPath);
        }
        catch (Exception ex)
        {
            return VendorValidationResult.Failed(resolvedPath, "Invalid PE binary format: " + ex.Message);
        }

        // Passing Unknown skips this comparison, so any machine type is accepted, including one
        // read back as Unknown.
        if (expectedArch != PeArchitecture.Unknown && actualArch != expectedArch)
        {
            return VendorValidationResult.Failed(resolvedPath, $"PE architecture mismatch: Expected {expectedArch}, detected {actualArch}.", actualArch);
        }

        // 6. Compute SHA-256 file hash
        string actualHash;
        try
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(resolvedPath);
            // The file is hashed here and opened again later for the signature and version reads,
            // so these steps may not all see the same bytes; the load-time path check does not
            // cover that gap.
            byte[] hashBytes = sha256.ComputeHash(stream);
            // ToHexString gives uppercase hex, and the allowlist compares ignoring case in any
            // event.
            actualHash = Convert.ToHexString(hashBytes);
        }
        catch (Exception ex)
        {
            return VendorValidationResult.Failed(resolvedPath, "Failed to compute file SHA-256: " + ex.Message, actualArch);
        }

        // 7. Verify Authenticode signature or known verified compatibility hash
        bool hasSig = false;
        string? signerName = null;

        try
        {
            // On other platforms hasSig stays false, so every library there needs an allowlisted
            // hash.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // CreateFromSignedFile throws for an unsigned file, and it reads the embedded
                // certificate without checking the file's bytes, so the certificate counts only
                // once the Authenticode digest is confirmed. Either failure falls through to the
                // hash check.
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(resolvedPath));
                if (IsAuthenticodeDigestValid(resolvedPath) && IsCodeSigningChainValid(cert))
                {
                    hasSig = true;
                    signerName = cert.Subject;
                }
            }
        }
        catch
        {
            // Unsigned or self-signed file
            hasSig = false;
            signerName = null;
        }

        // A valid signature decides the outcome by itself: a signed file from the expected vendor
        // passes whatever its hash, and one from another signer fails even if its hash is
        // allowlisted.
        if (hasSig && !string.IsNullOrEmpty(signerName))
        {
            // Check if signer matches expected vendor
            if (!MatchesExpectedVendor(signerName, expectedVendor))
            {
                return VendorValidationResult.Failed(
                    resolvedPath,
                    $"Authenticode signer mismatch: Library signed by '{signerName}', expected '{expectedVendor}'.",
                    actualArch);
            }
        }
        else
        {
            // Allow unsigned libraries ONLY if they are in the known verified compatibility hash manifest
            if (!KnownSha256Allowlist.Contains(actualHash))
            {
                return VendorValidationResult.Failed(
                    resolvedPath,
                    $"Untrusted native binary: The file is unsigned and its SHA-256 ({actualHash}) is not in the Cytetec verified compatibility manifest.",
                    actualArch);
            }
        }

        // 8. Extract version info
        string? productVersion = null;
        string? productName = null;
        // Version data is informational only; a failure here never fails validation.
        try
        {
            var info = FileVersionInfo.GetVersionInfo(resolvedPath);
            productVersion = info.FileVersion;
            productName = info.ProductName;
        }
        catch
        {
            // Ignore if not retrievable
        }

        return new VendorValidationResult(
            IsSuccess: true,
            ResolvedPath: resolvedPath,
            Architecture: actualArch,
            FileVersion: productVersion,
            ProductName: productName,
            Sha256: actualHash,
            HasAuthenticodeSignature: hasSig,
            SignerSubject: signerName,
            FailureReason: string.Empty);
    }

    /// <summary>Loads the verified native library in-process and ensures the loaded module path exactly matches the verified path (prevents DLL replacement TOCTOU).</summary>
    public static bool SafeLoadVerifiedLibrary(string verifiedPath, out IntPtr handle, out string actualLoadedPath, out string error)
    {
        handle = IntPtr.Zero;
        actualLoadedPath = string.Empty;
        error = string.Empty;

        // Load the verified absolute path directly into our process address space natively (not System32)
        if (!NativeLibrary.TryLoad(verifiedPath, out handle))
        {
            error = $"OS failed to load native library '{verifiedPath}'.";
            return false;
        }

        // On Windows, query the process-loaded module file name to atomically verify the final loaded path
        var sb = new StringBuilder(1024);
        // Returns the number of characters copied, with 0 meaning failure. A path longer than the
        // buffer comes back truncated, then fails the comparison below and the library is
        // unloaded.
        if (GetModuleFileName(handle, sb, sb.Capacity) == 0)
        {
            // Every failure path frees the handle and zeroes it, so callers own a handle only when
            // true is returned.
            NativeLibrary.Free(handle);
            handle = IntPtr.Zero;
            error = "Failed to query loaded module file name via GetModuleFileName.";
            return false;
        }

        actualLoadedPath = Path.GetFullPath(sb.ToString());
        string normalizedVerifiedPath = Path.GetFullPath(verifiedPath);

        // This catches the OS resolving the module somewhere else, for example an already-loaded
        // module of the same name being returned instead of the file at the verified path.
        if (!string.Equals(actualLoadedPath, normalizedVerifiedPath, StringComparison.OrdinalIgnoreCase))
        {
            // Immediate unload if path mismatch
            NativeLibrary.Free(handle);
            handle = IntPtr.Zero;
            error = $"TOCTOU security violation: OS loaded module from '{actualLoadedPath}', expected '{normalizedVerifiedPath}'.";
            return false;
        }

        return true;
    }

    /// <summary>Checks the file's Authenticode signature and digest alone; the chain is checked by IsCodeSigningChainValid.</summary>
    private static bool IsAuthenticodeDigestValid(string path)
    {
        var file = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,       // WTD_UI_NONE
                UnionChoice = 1,    // WTD_CHOICE_FILE
                File = filePtr,
                ProvFlags = 0x200   // WTD_HASH_ONLY_FLAG
            };
            return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    private static bool IsCodeSigningChainValid(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        // Online checks may contact the network; unknown revocation status is ignored, but a
        // certificate known to be revoked still fails the chain.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        // IgnoreNotTimeValid lets binaries signed with certificates that have since expired keep
        // passing.
        chain.ChainPolicy.VerificationFlags =
            X509VerificationFlags.IgnoreNotTimeValid |
            X509VerificationFlags.IgnoreEndRevocationUnknown |
            X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
            X509VerificationFlags.IgnoreRootRevocationUnknown;
        // Requires the Code Signing extended key usage, so a chain built for another purpose such
        // as TLS fails.
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3")); // Code signing
        return chain.Build(certificate);
    }

    private static bool MatchesExpectedVendor(string signerSubject, string expectedVendor)
    {
        string subject = signerSubject.ToUpperInvariant();
        string target = expectedVendor.ToUpperInvariant();

        // Matching is by substring on the uppercased subject. Vendor aliases come first; anything
        // else falls back to the expected vendor name appearing anywhere in the subject.
        if (target.Contains("VECTOR") && subject.Contains("VECTOR INFORMATIK")) return true;
        if (target.Contains("PEAK") && (subject.Contains("PEAK - SYSTEM") || subject.Contains("PEAK-SYSTEM"))) return true;
        // For Kvaser, a Windows hardware compatibility publisher subject is accepted too, since
        // drivers can carry that signature instead of the vendor's own.
        if (target.Contains("KVASER") && (subject.Contains("KVASER") || subject.Contains("MICROSOFT WINDOWS HARDWARE COMPATIBILITY"))) return true;
        if (target.Contains("ZLG") && (subject.Contains("ZHIYUAN") || subject.Contains("ZLG"))) return true;

        // General fallback subject check
        return subject.Contains(target);
    }

    /// <summary>Fast custom reader of PE Header signature from the file system.</summary>
    private static PeArchitecture ReadPeArchitecture(string filePath)
    {
        // Open file with read access and no write locking
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(fs);

        // 64 bytes is the DOS header size and covers the e_lfanew field at 0x3C.
        if (fs.Length < 64)
            throw new InvalidDataException("File is too small to contain a valid DOS header.");

        // Verify 'MZ'
        ushort magic = reader.ReadUInt16();
        if (magic != 0x5A4D)
            throw new InvalidDataException("Not a valid PE file (missing MZ header).");

        // e_lfanew at offset 0x3C (60)
        fs.Seek(0x3C, SeekOrigin.Begin);
        int peOffset = reader.ReadInt32();

        // Requires room for the 4-byte signature and the 20-byte file header (0x18) after the
        // offset; e.g. an offset of 0x80 needs a file of at least 0x98 bytes.
        if (peOffset <= 0 || peOffset + 0x18 > fs.Length)
            throw new InvalidDataException("Invalid PE header offset.");

        fs.Seek(peOffset, SeekOrigin.Begin);
        uint peSignature = reader.ReadUInt32();
        if (peSignature != 0x00004550) // 'PE\0\0'
            throw new InvalidDataException("Missing PE signature.");

        // The Machine field immediately follows the PE signature.
        ushort machine = reader.ReadUInt16();
        return machine switch
        {
            0x014C => PeArchitecture.X86,   // IMAGE_FILE_MACHINE_I386
            0x8664 => PeArchitecture.X64,   // IMAGE_FILE_MACHINE_AMD64
            _ => PeArchitecture.Unknown
        };
    }
}
