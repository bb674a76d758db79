/*
 * Polls the shared licence every ten seconds on the thread that calls dm, and retires what has
 * expired. For version 1 licences the expired module's count is set to zero; for version 2 and
 * later the expired licence is marked unavailable. CheckExpiration does the date test, writes the
 * service log entry, and asks the first connected client holding that name to give its modules
 * back through Start. dq ends the loop by aborting the thread that dm recorded, so dm must have
 * started before dq is called.
 */
using EurekaLicenseLibrary;
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;

public class MaintenanceWorker
{
    private LicenseService mService;
    private LicenseServer mListener;
    /// <summary>
    /// Read once at construction. The loop changes Count and Available on this shared object, and
    /// other code reading the licence sees those changes.
    /// </summary>
    private EurekaLicense mLicense = EurekaLicense.Instance;

    private Thread mThread;

    public MaintenanceWorker(LicenseService service, LicenseServer listener)
    {
        mService = service;
        mListener = listener;
    }

    /// <summary>
    /// Esegui la verifica della validità dei moduli e forza il rilascio di quelli scaduti.
    /// </summary>
    public void dm()
    {
        // Recorded so that dq, called from another thread, can abort this loop.
        mThread = Thread.CurrentThread;
        try
        {
            while (true)
            {
                if (mLicense.Version == 1)
                {
                    foreach (EurekaModule module in mLicense.ModulesList)
                    {
                        // Azzera i moduli scaduti e forza il rilascio
                        if (CheckExpiration(module.Name, module.Expiration))
                        {
                            module.Count = 0;
                        }
                    }
                }
                else if (mLicense.Version >= 2)
                {
                    foreach (EurekaModuleLicense lic in mLicense.ModuleLicenses)
                    {
                        if (CheckExpiration(lic.Name, lic.Expiration))
                        {
                            lic.Available = false;
                        }
                    }
                }
                Thread.Sleep(10000);
            }
        }
        catch (Exception e)
        {
            // An abort from dq also lands here and is logged, and the loop does not resume.
            Logger.Log("EXCEPTION", "SERVICE", e.Message);
            Logger.Trace("SERVICE", e);
        }
    }

    private bool CheckExpiration(string moduleName, DateTime exp)
    {
        // Se la data di scadenza è definita ed è scaduta allora forza il rilascio della licenza
        bool isExpired = false;
        // A year of 1970 marks an unset date, which is never expired. An expiration of 2020-05-01
        // counts once passed, and default(DateTime), year 0001, counts as expired too. An expired
        // entry keeps matching, so the log entry and the release request repeat every ten seconds.
        if (!exp.ToString("yyyy").Contains("1970") && exp < DateTime.Now)
        {
            mService.WriteLog("Module " + moduleName + " expired", EventLogEntryType.Error);
            if (mListener.GetClients() != null && mListener.GetClients().Count > 0)
            {
                foreach (ClientConnectionBase worker in mListener.GetClients())
                {
                    // Only the first client holding the name is asked. With ClientSessionV1, Start
                    // queues ALL_MODULES, and that release is delivered on the client's next
                    // heartbeat.
                    if (worker.CompareLicense(moduleName))
                    {
                        worker.Start();
                        break;
                    }
                }
            }
            isExpired = true;
        }
        return isExpired;
    }

    // Non utilizzato in quanto il servizio deve alzarsi in automatico anche se nessuno si è connesso
    private void StopServiceIfNeeded()
    {
        if (mLicense.Version == 1)
        {
            foreach (EurekaModule module in mLicense.ModulesList)
            {
                if (module.Count > 0)
                {
                    return;
                }
            }
            StopService();
        }
        else if (mLicense.Version >= 2)
        {
            foreach (EurekaModuleLicense license in mLicense.ModuleLicenses)
            {
                if (license.Available)
                {
                    return;
                }
            }
            StopService();
        }
    }

    private void StopService()
    {
        ServiceController sc = new ServiceController(mService.ServiceName);
        sc.WaitForStatus(ServiceControllerStatus.Running);
        // Busy-waits, without sleeping, until the service host is open, and only then stops the
        // service and the loop.
        do
        {
        } while (mService.GetServiceHost().State != CommunicationState.Opened);
        Thread.Sleep(1000);
        sc.Stop();
        dq();
    }

    public void dq()
    {
        // Aborts the loop thread; in dm the abort is caught and logged.
        if (mThread.IsAlive)
        {
            mThread.Abort();
        }
    }
}
