using System;
using System.Threading;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services
{
    /// <summary>Product-owned purchased-license and confirmation state.</summary>
    public sealed record MonitorPaidAccess(
        string AccountRef,
        string SubjectRef,
        string DeviceRef,
        string PairingRef,
        string ComputerHash,
        string Bearer,
        DateTimeOffset ExpiresUtc,
        long Epoch,
        bool CanRead,
        bool CanActivate,
        bool CanClaim
    );
}
