/*
 * Runs the license TCP server. Listen loads the certificate and binds the listener. For each
 * connection accepted while the license is unlocked, it creates a session type chosen by the
 * license version, records it in _clientList and the shared service status, and runs it on its own
 * thread. Sessions leave through RemoveClient, which also updates the status and notifies the WCF
 * service. The other methods look clients up by connection text to force releases, and build
 * "|"-terminated status reports from the module licenses and the clients holding them.
 * SessionListener reads GetClients and calls ForceReleaseLicense.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using EurekaWcfServiceLibrary;
using EurekaLicenseLibrary;

public sealed class LicenseServer : IEurekaServerListener
{
    #region [Member variables]

    private X509Certificate2 _serverCertificate;
    private string _address;
    private string _port;
    private string _certFile;
    private TcpListener _serverListener;
    /// <summary>
    /// Filled by Listen and shrunk by RemoveClient; GetClients hands out this same list.
    /// </summary>
    private List<ClientConnectionBase> _clientList;
    private LicenseService _svc;
    /// <summary>
    /// The same EurekaLicense singleton the monitors lock and unlock, so Listen sees their Locked
    /// state at each accept.
    /// </summary>
    EurekaLicense eulicense = EurekaLicense.Instance;
    EurekaServiceStatus svcStatus = EurekaServiceStatus.Instance;
    #endregion

    #region [Constructor]

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseServer"/> class.
    /// </summary>
    /// <param name="address">The address.</param>
    /// <param name="port">The port.</param>
    /// <param name="certFile">The cert file.</param>
    /// <param name="svc">The windows service.</param>
    public LicenseServer(string address, string port, string certFile, LicenseService svc)
    {
        _address = address;
        _port = port;
        _certFile = certFile;
        _clientList = new List<ClientConnectionBase>();
        _svc = svc;

        // Sets the culture only for the thread running the constructor; it does not carry over to
        // the threads Listen starts.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
        Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
    }

    #endregion

    #region [Event driven methods]

    /// <summary>
    /// Start to listen eureka client connections. (Please invoke another thread, it will block the locked routine)
    /// </summary>
    public void Listen()
    {
        // Listen blocks in the accept loop, so it must run on its own thread. It returns only when
        // the listener fails, for example after Stop closes its socket.
        try
        {
            _serverCertificate = new X509Certificate2(_certFile, "quavalio12#$");
            // Int32.Parse throws FormatException on a non-numeric port; the last catch logs it and
            // Listen returns.
            _serverListener = new TcpListener(System.Net.IPAddress.Parse(_address), Int32.Parse(_port));
            _serverListener.Start();

            Log("Server listener started at ip : " + _address + ", port :" + _port + "]");

            int i = 0;
            while (true)
            {
                TcpClient client = _serverListener.AcceptTcpClient();
                try
                {
                    // Locked is read at each accept, so a lock set by a monitor takes effect for
                    // the next connection.
                    if (!eulicense.Locked)
                    {
                        ClientConnectionBase clientSession = null;
                        // Versions 1, 2 and 3 choose ClientSessionV1, LicenseSession and
                        // FloatingLicenseSession; any other version creates no session, and
                        // nothing more is done with the client.
                        if(eulicense.Version == 1)
                            clientSession = new ClientSessionV1(client, _serverCertificate, this, _svc);
                        else if(eulicense.Version == 2)
                            clientSession = new LicenseSession(client, _serverCertificate, this, _svc);
                        else if(eulicense.Version == 3)
                            clientSession = new FloatingLicenseSession(client, _serverCertificate, this, _svc);

                        if (clientSession != null)
                        {
                            // i counts the sessions created and names each thread "1", "2" and so
                            // on in accept order.
                            i++;
                            Log(clientSession.GetConnectionInfo() + " : client connected, waiting for authentication");
                            _clientList.Add(clientSession);

                            // The client's WCF view is registered before its thread starts, so it
                            // is listed while authentication is still pending.
                            svcStatus.AddClient(clientSession.GetWcfClient());

                            Thread thClient = new Thread(new ThreadStart(clientSession.Run));
                            thClient.Name = i.ToString();
                            thClient.Start();

                            // Notify to client list changed
                            if (_svc != null)
                            {
                                if (_svc.GetWcfService() != null)
                                {
                                    _svc.GetWcfService().NotifyStatus();
                                }
                            }
                        }
                    }else
                    {
                        // On the refusal path the connection is logged as "host [ip:port]" and
                        // closed without any reply.
                        if (client != null)
                        {
                            string clientInfo = NetUtility.GetClientHostName(client) + " [" + NetUtility.GetClientIpAddress(client) + ":" + NetUtility.GetClientPort(client) + "]";

                            Log(clientInfo + " : refused to client, license has been locked");

                            try
                            {
                                client.Close();
                            }
                            catch (Exception e)
                            {
                                Logger.Trace(Logger.LOG_GROUP_SYSTEM, e);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error while handling one connection is logged, and the loop keeps
                    // accepting.
                    Logger.Trace(Logger.LOG_GROUP_SYSTEM, ex);
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            Logger.Trace(Logger.LOG_GROUP_SYSTEM, ex);
        }
        catch (SocketException ex)
        {
            Logger.Trace(Logger.LOG_GROUP_SYSTEM, ex);
        }
        catch (Exception ex)
        {
            Logger.Trace(Logger.LOG_GROUP_SYSTEM, ex);
        }
    }

    /// <summary>
    /// Notifies the status.
    /// </summary>
    public void NotifyStatusChanged()
    {
        // Does nothing when there is no service or the service has no WCF service.
        if (_svc != null && _svc.GetWcfService() != null)
        {
            _svc.GetWcfService().NotifyStatus();
        }
    }

    /// <summary>
    /// Stops the listen.
    /// </summary>
    public void Stop()
    {
        // Disconnects from a copy, so _clientList may shrink during the loop without breaking the
        // enumeration.
        List<ClientConnectionBase> lst = new List<ClientConnectionBase>(_clientList);
        foreach (ClientConnectionBase ct in lst)
        {
            ct.Disconnect(true);
        }

        // Closing the socket makes the blocking accept in Listen fail, which ends Listen.
        if (_serverListener != null && _serverListener.Server != null)
        {
            _serverListener.Server.Close();
        }
    }

    public void RemoveClient(ClientConnectionBase me)
    {
        // Remove returns false for a client that is not in the list, so a repeated call for the
        // same client logs and notifies only once.
        if (_clientList.Remove(me))
        {
            svcStatus.RemoveClient(me.GetWcfClient());
            NotifyStatusChanged();

            if (me != null && me.GetWcfClient() != null && me.GetWcfClient().License != null)
            {
                Log(me.GetConnectionInfo() + " releases module [" + me.GetWcfClient().License.Name + "]");
            }

            Log(me.GetConnectionInfo() + " disconnected");
        }
    }

    void Log(string message)
    {
        _svc.WriteLog(message, EventLogEntryType.Information);
    }

    /// <summary>
    /// Matches the exact GetConnectionInfo text and returns the first hit, or null when nothing
    /// matches.
    /// </summary>
    private ClientConnectionBase FindClient(string client)
    {
        foreach (ClientConnectionBase ct in _clientList)
        {
            if (ct.GetConnectionInfo() == client)
            {
                return ct;
            }
        }
        return null;
    }

    public void ForceReleaseModule(string client, string module)
    {
        // The cast below assumes the session is a ClientSessionV1, which Listen creates only when
        // the license Version is 1.
        ClientConnectionBase ct = FindClient(client);
        if(ct != null)
        {
            ((ClientSessionV1)ct).ForceReleaseFloatingModule(module);
        }
    }

    public void ForceReleaseAllModules(string client)
    {
        ClientConnectionBase ct = FindClient(client);
        if (ct != null)
        {
            ct.Start();
        }
    }


    public void ForceReleaseLicense(string client)
    {
        ClientConnectionBase ct = FindClient(client);
        if (ct != null)
        {
            ct.Start();
        }
    }

    /// <summary>
    /// Forces the release all clients.
    /// </summary>
    public void ReleaseAllLicenses()
    {
        // Calls Start on every current session; MonitorBase.LockLicenses calls this right after
        // locking all licenses.
        foreach (ClientConnectionBase ct in _clientList)
        {
            ct.Start();
        }
    }

    public List<ClientConnectionBase> GetClients()
    {
        // Returns the live list itself, not a copy.
        return _clientList;
    }

    /// <summary>
    /// Get Floating License Holding Report
    /// </summary>
    /// <returns>fowarmatted report</returns>
    public string GetModuleStatus()
    {

        string returnValue = string.Empty;

        foreach (EurekaModuleLicense eml in eulicense.ModuleLicenses)
        {
            // Scans the modules in order: a CONN module seen before any BASE or GUI module marks
            // the license as connected and leaves it out of the report. For example, [CONN, BASE]
            // is skipped and [BASE, CONN] is listed.
            bool isConnected = false;
            foreach (EurekaModule em in eml.Modules)
            {
                if (em.Name == EurekaModule.CONN)
                {
                    isConnected = true;
                    break;
                }
                else if (em.Name == EurekaModule.BASE || em.Name == EurekaModule.GUI)
                {
                    break;
                }
            }
            if (!isConnected)
            {
                // Each record is IDX]Name]availability]client]user]flag}, with availability "0"
                // when Available and "1" otherwise; the report ends with "|", so no records gives
                // just "|".
                returnValue += eml.IDX.ToString(); // floating license index
                returnValue += "]"; // split char
                returnValue += eml.Name; // floating license name
                returnValue += "]"; // split char
                returnValue += (eml.Available ? "0" : "1"); // floating license availability
                returnValue += "]"; // split char
                // "None" when no client holds this license.
                returnValue += GetClientNameByLicenseId(eml.IDX.ToString()); // client hostname
                returnValue += "]"; // split char
                if (eml.UserName.Length == 0)
                {
                    returnValue += "Unknown"; // client username
                }
                else
                {
                    returnValue += eml.UserName; // client username
                }

                returnValue += "]"; // split char
                // The last field is "0" when requestPassword on the license Guid returns
                // KEY_NONTEMP_ANSWER, and "1" otherwise.
                returnValue += EurekaLicenseUtility.requestPassword(eml.Guid.ToString()) == EurekaLicenseUtility.KEY_NONTEMP_ANSWER ? "0" : "1";

                returnValue += "}"; // delimiter to list next floating license's info.
            }
        }
        returnValue += "|"; // ending

        return returnValue;
    }


    public string GetModuleIndexesByName(string name)
    {
        string returnValue = string.Empty;
        foreach (EurekaModuleLicense eml in eulicense.ModuleLicenses)
        {
            // For each module license with this name, appends the holding client's name, or
            // "None", plus a comma; two matches give, for example, "hostA,None,".
            if (name == eml.Name)
            {
                returnValue += GetClientNameByLicenseId(eml.IDX.ToString());
                returnValue += ",";
            }
        }

        return returnValue;
    }




    /// <summary>
    /// Get Floating Module Holding Report
    /// </summary>
    /// <returns>fowarmatted report</returns>
    public string GetFloatingModuleStatus()
    {

        string returnValue = string.Empty;

        foreach (EurekaFloatingModule efm in eulicense.GetEurekaFloatingModuleList())
        {
            // Records follow GetModuleStatus's layout without the final flag, and every floating
            // module is listed.
            returnValue += efm.IDX.ToString(); // floating module index
            returnValue += "]"; // split char

            returnValue += efm.Name; // floating module name
            returnValue += "]"; // split char

            returnValue += (efm.Available ? "0" : "1");
            returnValue += "]"; // split char

            returnValue += GetClientNameByFloatingModuleId(efm.IDX.ToString()); // client hostname
            returnValue += "]"; // split char
            if (efm.UserName.Length == 0)
            {
                returnValue += "Unknown"; // client username
            }
            else
            {
                returnValue += efm.UserName; // client username
            }

            returnValue += "}"; // delimiter to list next floating license's info.
        }

        // "|" is added only when at least one module was listed, so an empty module list returns
        // "".
        if (returnValue != string.Empty)
        {
            returnValue += "|"; // ending
        }

        return returnValue;
    }

    /// <summary>
    /// Get Client hostname by license id
    /// </summary>
    /// <param name="license_id"></param>
    /// <returns></returns>
    public string GetClientNameByLicenseId(String license_id)
    {
        string returnValue = "None";
        foreach (ClientConnectionBase ct in GetClients())
        {
            // License.Id is compared as text with the license IDX string, and the first matching
            // client wins.
            if (ct.GetWcfClient() != null && ct.GetWcfClient().License != null && ct.GetWcfClient().License.Id == license_id)
            {
                returnValue = ct.GetWcfClient().Name;
                break;
            }
        }
        return returnValue;
    }

    public string GetClientNameByFloatingModuleId(String fm_id)
    {
        string returnValue = "None";
        foreach (ClientConnectionBase ct in GetClients())
        {
            if (ct.GetWcfClient() != null && ct.GetWcfClient().FloatingModules != null)
            {
                // break leaves only the inner loop, so the outer scan goes on and the last client
                // holding the module wins.
                foreach (EurekaFloatingModuleWcf floatingModule in ct.GetWcfClient().FloatingModules)
                {
                    if (floatingModule.Id == fm_id)
                    {
                        returnValue = ct.GetWcfClient().Name;
                        break;
                    }
                }
            }
        }
        return returnValue;
    }



    #endregion
}
