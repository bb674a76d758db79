using EurekaLicenseLibrary;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;

/// <summary>
/// Base for background monitors. The defaults do nothing and report prerequisites as met.
/// </summary>
public abstract class MonitorBase
{
    protected Thread monitorThread;
    protected LicenseService service;
    protected ServiceController serviceController;
    protected bool isAlarmRaised = false;
    protected LicenseServer server;
    protected EurekaLicense license = EurekaLicense.Instance;

    /// <summary>
    /// Initializes a new instance of the <see cref="MonitorBase"/> class.
    /// </summary>
    /// <param name="svc">The SVC.</param>
    /// <param name="svcobject">The license server.</param>
    public MonitorBase(LicenseService svc, LicenseServer svcobject)
    {
        service = svc;
        serviceController = new ServiceController(service.ServiceName);
        server = svcobject;
    }

    /// <summary>
    /// Progresses the check.
    /// </summary>
    public virtual void Run()
    {
    }

    /// <summary>
    /// Checks the environment.
    /// </summary>
    /// <returns></returns>
    public virtual bool CheckPrerequisites()
    {
        return true;
    }

    /// <summary>
    /// Stops the monitor thread.
    /// </summary>
    public virtual void StopMonitor()
    {
        // Requires a subclass to have assigned monitorThread before stopping.
        if(monitorThread.IsAlive) monitorThread.Abort();
    }

    /// <summary>
    /// Locks the all protect.
    /// </summary>
    protected void LockLicenses()
    {
        try
        {
            // Licenses are locked before connected clients are released. Failures are logged as
            // errors and never thrown to the caller.
            license.LockAllLicenses();
            server.ReleaseAllLicenses();
            LogEvent("All licenses have been locked.", EventLogEntryType.Error);
        }catch(Exception ex)
        {
            LogEvent(ex.Message, EventLogEntryType.Error);
        }
    }

    /// <summary>
    /// Unlocks the all protect.
    /// </summary>
    protected void UnlockLicenses()
    {
        try
        {
            license.UnlockAllLicenses();
            // Connected clients are told about the change only after the unlock succeeds.
            server.NotifyStatusChanged();
            LogEvent("All licenses have been unlocked.", EventLogEntryType.Information);
        }
        catch (Exception ex)
        {
            LogEvent(ex.Message, EventLogEntryType.Error);
        }

    }


    /// <summary>
    /// Logs the specified message.
    /// </summary>
    /// <param name="message">The message.</param>
    protected void LogInfo(string message)
    {
        service.WriteLog(message, EventLogEntryType.Information);
    }

    /// <summary>
    /// Logs the error.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="type">The type.</param>
    protected void LogEvent(string message, EventLogEntryType type)
    {
        service.WriteLog(message, type);
    }
}
