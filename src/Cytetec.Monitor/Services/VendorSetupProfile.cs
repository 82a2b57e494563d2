/*
 * Maps three supported vendor IDs to fixed setup details and driver/API download links, and checks
 * whether a link points at one of the vendor hosts. DriverSetup pairs a device driver state with a
 * detail message.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace Cytetec.Monitor.Services;

// The vendor catalog: every URL on the allowlist must be https on a vendor host.
public sealed record VendorSetupProfile(
    string Id, string Name, string DriverName, string ApiName,
    string UsbVendor, string DriverUrl, string ApiUrl)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so any other ID, such as "peak", yields null.
    /// </summary>
    public static VendorSetupProfile? Find(string id) => id switch
    {
        "PEAK" => new(id, "PEAK PCAN", "PEAK device driver", "PCAN-Basic API (64-bit)", "VID_0C72",
            "https://www.peak-system.com/support/downloads/drivers/",
            "https://www.peak-system.com/support/downloads/drivers/"),
        "KVASER" => new(id, "Kvaser", "Kvaser device driver", "Kvaser CANlib API (64-bit)", "VID_0BFD",
            "https://kvaser.com/single-download/?download_id=1011691573",
            "https://kvaser.com/canlib-webhelp/section_install_windows.htm"),
        "VECTOR" => new(id, "Vector", "Vector device driver", "Vector XL Driver Library (64-bit)", "VID_1248",
            "https://www.vector.com/latest_drivers",
            "https://www.vector.com/en/business-unit/testing-validation-diagnostics/products/network-interfaces/xl-driver-library/"),
        _ => null,
    };

    public static bool IsAllowedLink(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https" && u.IsDefaultPort
           && string.IsNullOrEmpty(u.UserInfo) && u.Host is "www.peak-system.com" or "kvaser.com" or "www.vector.com";
}

public sealed record DriverSetup(DeviceDriverState State, string Details);
