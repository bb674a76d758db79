using EurekaLicenseLibrary;
using EurekaWcfServiceLibrary;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

/// <summary>
/// Version-1 protocol. A client requests modules by name and holds them until it releases them, a
/// forced release arrives, or it disconnects.
/// </summary>
public class ClientSessionV1 : ClientConnectionBase
{
    private ArrayList mModules;                         // Lista dei moduli richiesti dal client
    private List<string> mReleaseQueue;                 // Coda dei rilasci di moduli da fare, usata per il rilascio forzato sincrono di tutti i moduli
    /// <summary>
    /// Returns the live list, so callers see later additions and removals.
    /// </summary>
    public ArrayList Modules
    {
        get
        {
            return mModules;
        }
    }

    public ClientSessionV1(TcpClient c, X509Certificate2 cert, LicenseServer s, LicenseService e) : base(c, cert, s, e)
    {
        mModules = new ArrayList();
        mReleaseQueue = new List<string>();
    }

    /// <summary>
    /// Matches the exact, case-sensitive module name.
    /// </summary>
    public override bool CompareLicense(string name)
    {
        foreach (EurekaModule module in mModules)
        {
            if (module.Name == name)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Create a separate thread in which the single Eureka Client Application will be managed by the Worker.
    /// The Worker will wait users requests to release or request the licenses and it will send messaged to the corresponding modules
    /// </summary>
    public override void Run()
    {
        // Kept so Disconnect can abort this thread.
        workerThread = Thread.CurrentThread;
        sslStream = new SslStream(tcpClient.GetStream(), false);
        try
        {
            // The server name must match the name on the server certificate
            sslStream.AuthenticateAsServer(certificate, false, SslProtocols.None, true);

            sslStream.ReadTimeout = -1;
            sslStream.WriteTimeout = -1;

            while (isActive)
            {
                string receivedMessage = ReadMessage();
                string cmd = GetCommand(receivedMessage);
                string arg = GetArgument(receivedMessage);

                switch (cmd)
                {
                    case "LIC_VER":
                        SendMessage(license.Version.ToString());
                        break;
                    // Mando la lista delle licenze disponibili
                    case "MOD_LST":
                        SendMessage(license.GetAvailableModules());
                        break;

                    // Il client richiede il modulo
                    case "MOD_REQ":
                        // After a module request, timeouts change from infinite to the Timeout
                        // setting in seconds. For example, "30" gives 30000 ms. A client silent
                        // for longer makes Read throw, and the catch then releases its modules. A
                        // non-numeric setting throws and ends the session.
                        sslStream.ReadTimeout = int.Parse(ServerSettings.Default.Timeout) * 1000;
                        sslStream.WriteTimeout = int.Parse(ServerSettings.Default.Timeout) * 1000;
                        OnMessageReceived(arg);
                        break;

                    // Il client rilascia il modulo
                    case "MOD_REL":
                        ManageModuleRelease(arg);
                        break;

                    // HeartBit pacchetto inviato di tanto in tanto per verificare se il client sta ancora lavorando
                    case "IAM_ALV":
                        // A forced release is delivered only in reply to a heartbeat, one queued
                        // entry per heartbeat. It therefore runs on this session's own thread.
                        if (mReleaseQueue.Count > 0)
                        {
                            ForceReleaseModuleExec(mReleaseQueue[0]);
                        }
                        else
                        {
                            SendMessage("OOK_ALV");
                        }
                        break;

                    case "":
                        // Stringa vuota ricevuta solo quando si verifica un problema di comunicazione, in tal caso termina il thread
                        throw new Exception("Empty message from client");
                    default:
                        SendMessage("REQ_ERR");
                        break;
                }
                // Se la chiamata non è un heartbeat allora notifica al WCF Server il cambiamento dello stato della licenza
                if (cmd != "IAM_ALV" && service != null && service.GetWcfService() != null)
                {
                    service.GetWcfService().NotifyStatus();
                }
            }//while
        }
        catch (ThreadAbortException threadEx)
        {
            Logger.Trace("service", threadEx);
            sslStream.Close();
            tcpClient.Close();
        }
        catch (Exception ex)
        {
            Logger.Trace("service", ex);
            Logger.Log("ERROR", "service", ex.Message + " on Thread " + Thread.CurrentThread.Name);
            if (ex.InnerException != null)
            {
                Logger.Log("ERROR", "service", ex.InnerException.Message + " on Thread " + Thread.CurrentThread.Name);
            }
            // Disconnect ends by aborting this thread, so the finally block runs while the abort
            // is in progress.
            Disconnect(false);
        }
        finally
        {
            // Runs on every exit, so the status view drops or refreshes this client.
            if (service != null && service.GetWcfService() != null)
            {
                service.GetWcfService().NotifyStatus();
            }
        }
    }

    protected override void OnMessageReceived(string arg)
    {
        // RequireModule codes are 0 for granted, -1 for in use and -2 for not found. Any other
        // value is answered as not available.
        int appGrant = license.RequireModule(arg);
        switch (appGrant)
        {
            case 0:     // Modulo disponibile
                SendMessage("MOD_AVL");
                EurekaModule eurekaModule;
                eurekaModule = license.GetModuleByName(arg);
                // The module is recorded in the session list used for releases and in the WCF
                // client list that observers read.
                mModules.Add(new EurekaModule(arg, 1, eurekaModule.Expiration));
                wcfClient.Modules.Add(new EurekaModuleWcf(arg, 1, 1, eurekaModule.Expiration));
                break;
            case -1:    // Modulo in uso
                SendMessage("MOD_NAV");
                break;
            case -2:    // Modulo non trovato
                SendMessage("MOD_NFD");
                break;
            default:
                SendMessage("MOD_NAV");
                break;
        }
    }

    /// <summary>
    /// The module must be held by this session. Otherwise the reply is MOD_ERR and the license pool
    /// is not touched.
    /// </summary>
    private void ManageModuleRelease(string arg)
    {
        EurekaModule module = ReleaseModule(arg);
        if (module == null)
        {
            SendMessage("MOD_ERR");
            return;
        }
        int appFree = license.ReleaseModule(arg);
        switch (appFree)
        {
            case 0:     // Rilascio avvenuto
                wcfClient.RemoveModule(arg);
                SendMessage("MOD_REL");
                break;
            case -1:    // Modulo in uso
                SendMessage("MOD_NAV");
                break;
            case -2:    // Modulo non trovato
                SendMessage("MOD_NFD");
                break;
        }

    }

    /// <summary>
    /// Removes only the first entry with that name and returns it. Returns null if none matches.
    /// </summary>
    private EurekaModule ReleaseModule(string name)
    {
        for (int i = 0; i < mModules.Count; i++)
        {
            EurekaModule module = (EurekaModule)mModules[i];
            if (module.Name == name)
            {
                mModules.RemoveAt(i);
                return module;
            }
        }
        return null;
    }

    private void ReleaseAllModules()
    {
        for (int i = 0; i < mModules.Count; i++)
        {
            EurekaModule module = (EurekaModule)mModules[i];
            license.ReleaseModule(module.Name);
            wcfClient.RemoveModule(module.Name);
        }
        mModules.Clear();
    }

    /// <summary>
    /// Only queues the name. The release happens at the next heartbeat.
    /// </summary>
    public void ForceReleaseFloatingModule(string name)
    {
        mReleaseQueue.Add(name);
    }

    /// <summary>
    /// For "ALL_MODULES" nothing is released here. Only the MOD_FRL notice is sent.
    /// </summary>
    private void ForceReleaseModuleExec(string name)
    {
        EurekaModule module = new EurekaModule("ALL_MODULES", 1, DateTime.Now);
        if (name != "ALL_MODULES")
        {
            module = ReleaseModule(name);
            license.ReleaseModule(module.Name);

            wcfClient.RemoveModule(name);
        }

        // Drops the head of the queue. Run always passes mReleaseQueue[0], so the head is the
        // entry just handled.
        if (mReleaseQueue.Count > 0)
        {
            mReleaseQueue.RemoveAt(0);
        }

        SendMessage("MOD_FRL " + name);
    }

    public void ForceReleaseAllModules()
    {
        mReleaseQueue.Add("ALL_MODULES");
    }

    private void ForceReleaseAllModulesExec()
    {
        while (mModules.Count > 0)
        {
            EurekaModule module = (EurekaModule)mModules[0];
            ForceReleaseFloatingModule(module.Name);
        }
        mModules.Clear();
    }

    /// <summary>
    /// A forced disconnect queues a release of everything and announces SRV_OFF. A normal
    /// disconnect returns every held module to the pool. In both cases the streams are then closed,
    /// the client is removed and the thread is aborted.
    /// </summary>
    public override void Disconnect(bool forced)
    {
        if (forced)
        {
            ForceReleaseAllModules();
            SendMessage("SRV_OFF");
        }
        else
        {
            ReleaseAllModules();
        }
        sslStream.Close();
        tcpClient.Close();

        listener.RemoveClient(this);
        workerThread.Abort();
    }

    public override void Start()
    {
        ForceReleaseAllModules();
    }
}
