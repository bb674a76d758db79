/*
 * Watches the dongle while the service runs. Run polls every two seconds; when the dongle check
 * for the license serial fails while the Windows service reports Running, it logs one alarm and
 * locks all licenses through the base class. Otherwise it clears the alarm and unlocks the
 * licenses if they are locked. CheckPrerequisites is a one-time presence check.
 */
using EurekaLicenseLibrary;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;

public sealed class DongleMonitor2
    : MonitorBase
{
    public DongleMonitor2(LicenseService svc, LicenseServer svcObj)
        :base(svc, svcObj)
    {
        
	}
    public override void Run()
    {
        monitorThread = Thread.CurrentThread;
        try
        {
            // Loops until the thread is aborted, for example by StopMonitor in the base class.
            while (true)
            {
                serviceController.Refresh();
                if (
                    
                !EurekaLicenseUtility.CheckDeskeyDongle(license.Serial) && 
                serviceController.Status == ServiceControllerStatus.Running
                    )
                {
                    // isAlarmRaised makes the alarm and recovery messages log once per change of
                    // state rather than on every poll.
                    if (!isAlarmRaised)
                    {
                        LogEvent("The execution of service has been blocked by unexpected reasons. (Dongle altered.)", EventLogEntryType.Error);
                        isAlarmRaised = true;
                    }
                    if (!license.Locked)
                    {
                        LockLicenses();
                    }
                }
                else
                {
                    // This branch is also taken when the dongle check fails but the service is not
                    // Running.
                    if (isAlarmRaised)
                    {
                        LogEvent("Dongle emulator has been disabled.", EventLogEntryType.Information);
                        isAlarmRaised = false;
                    }
                    if (license.Locked)
                    {
                        UnlockLicenses();
                    }
                }

                Thread.Sleep(2000);
            }
        }catch(ThreadAbortException ex)
        {
            Logger.Trace(Logger.LOG_GROUP_SYSTEM, ex);
        }
        
        
    }

    public override bool CheckPrerequisites()
    {
        // The parameterless check reports success as 0; any other value fails the prerequisite.
        if (EurekaLicenseUtility.CheckDeskeyDongle() != 0)
        {
            LogEvent("There is no access key-BM17(dongle). Please check your dongle.", EventLogEntryType.Error);
            return false;
        }

        return true;
    }
}
