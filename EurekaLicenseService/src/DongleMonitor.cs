/*
 * Polls every two seconds for the Sentinel dongle matching the license serial. If the dongle is
 * missing while the Windows service reports Running, it locks the license pool. Once the check
 * passes again, or the service is no longer running, it unlocks the pool. The isAlarmRaised flag
 * makes each change of state write one event-log entry instead of one per poll. The loop has no
 * exit of its own and ends only when the thread is aborted.
 */
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using EurekaLicenseLibrary;

public sealed class DongleMonitor : MonitorBase
{
    public DongleMonitor(LicenseService host, LicenseServer eurekaService) : base(host, eurekaService)
    {
    }

    public override void Run()
    {
        // Stores the thread running the loop in the shared field, since the endless loop below can
        // only be ended by aborting this thread.
        monitorThread = Thread.CurrentThread;
        try
        {
            for (; ; )
            {
                // ServiceController caches Status, so without Refresh the Running test would keep
                // reading the value from the first query.
                serviceController.Refresh();
                if ( EurekaLicenseUtility.CheckSentinelDongle(license.Serial) == false &&
                    serviceController.Status == ServiceControllerStatus.Running)
                {
                    // The flag limits logging to the transition into error; later failing polls
                    // only retry the lock if the pool is still unlocked.
                    if (!isAlarmRaised)
                    {
                        LogEvent("eureka license pool state: in error", EventLogEntryType.Error);
                        isAlarmRaised = true;
                    }

                    if (license.Locked == false)
                    {
                        LockLicenses();
                    }
                }
                else
                {
                    if (isAlarmRaised)
                    {
                        LogEvent("eureka license pool state: in ok", EventLogEntryType.Information);
                        isAlarmRaised = false;
                    }

                    if (license.Locked == true)
                    {
                        UnlockLicenses();
                    }
                }

                Thread.Sleep(2000);
            }
        }
        catch (ThreadAbortException e)
        {
            Logger.Trace(StringCrypto.de(-128662549), e);
        }
    }

    /// <summary>
    /// Checks for a dongle without passing a serial, before license generation; when none is found
    /// it logs an error and returns false.
    /// </summary>
    public override bool CheckPrerequisites()
    {
        if (EurekaLicenseUtility.CheckSentinelDongle() == false)
        {
            LogEvent("Eureka license generation aborted, dongle is not present", EventLogEntryType.Error);
            return false;
        }

        return true;
    }
}
