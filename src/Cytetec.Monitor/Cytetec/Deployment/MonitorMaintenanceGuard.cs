/*
 * Enforces an order between starting the monitor and maintenance work, using two named system
 * mutexes. Enter briefly claims the maintenance gate and refuses to start if the gate is held or
 * an unfinished-maintenance marker file exists. It then returns a guard holding a separate named
 * activity mutex until disposal. The gate is released before Enter returns, whether it succeeds or
 * throws.
 */
namespace Cytetec.Deployment;

using System.Threading;

internal sealed class MonitorMaintenanceGuard : System.IDisposable
{
    internal const string GateName = "Global\\Cytetec.CanMonitor.Maintenance";

    private readonly Mutex _activity;

    private MonitorMaintenanceGuard(Mutex activity) => _activity = activity;

    internal static MonitorMaintenanceGuard Enter(string activityName, string installationDirectory, string maintenanceGate = GateName)
    {
        using Mutex gate = new(initiallyOwned: false, maintenanceGate);

        bool claimed;

        try
        {
            // Waiting 0 ms makes this a non-blocking try. An abandoned gate still transfers
            // ownership, so it counts as claimed.
            claimed = gate.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            claimed = true;
        }

        if (!claimed)
        {
            throw new System.InvalidOperationException("Monitor maintenance is in progress. Close Setup or Uninstall before starting.");
        }

        try
        {
            bool pending;

            try
            {
                // Any successful attribute read means the marker exists. A missing file or missing
                // directory means nothing is pending; other IO errors propagate.
                System.IO.File.GetAttributes(System.IO.Path.Combine(installationDirectory, ".cytetec-maintenance-pending"));
                pending = true;
            }
            catch (System.IO.FileNotFoundException)
            {
                pending = false;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                pending = false;
            }

            if (pending)
            {
                throw new System.InvalidOperationException("Monitor maintenance did not complete. Repair this version or contact support before starting.");
            }

            // The activity mutex is opened or created but not owned; its open handle lasts until
            // Dispose.
            return new MonitorMaintenanceGuard(new Mutex(initiallyOwned: false, activityName));
        }
        finally
        {
            gate.ReleaseMutex();
        }
    }

    public void Dispose() => _activity.Dispose();
}
