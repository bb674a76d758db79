/*
 * Runs a second TLS command server for ClientSession connections. Start binds the listener; for
 * each accepted connection it creates a session, adds it to _clientList under a lock and runs it
 * on a new thread. Sessions remove themselves through RemoveSession. The report methods answer
 * session commands, taking module data from the EurekaLicense singleton and client names from the
 * LicenseServer's clients, not from this listener's sessions. ForceReleaseWithPassword checks a
 * password and passes the release on to the LicenseServer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using EurekaWcfServiceLibrary;
using EurekaLicenseLibrary;
using System.Net.Sockets;
using System.Threading;

public sealed class SessionListener
{

    #region [Member variables]

    private X509Certificate2 _serverCertificate;
    private string _certFile;
    private string _address;
    private string _port;
    private TcpListener _serverListener;
    /// <summary>
    /// Guarded by locking the list itself in Start, Stop and RemoveSession.
    /// </summary>
    private List<ClientSession> _clientList;
    /// <summary>
    /// Source of client names and target of forced releases; the sessions in _clientList are not
    /// consulted for either.
    /// </summary>
    private LicenseServer _server;

    EurekaLicense eulicense = EurekaLicense.Instance;

    #endregion

    #region [Constructor]

    public SessionListener(string address, string port, string certFile, LicenseServer server)
    {
        _address = address;
        _port = port;
        _certFile = certFile;
        _clientList = new List<ClientSession>();
        _server = server;
    }

    #endregion

    #region [Event driven methods]

    /// <summary>
    /// Blocks in the accept loop and returns only when the listener fails, for example after Stop
    /// closes its socket.
    /// </summary>
    public void Start()
    {
        try
        {
            _serverCertificate = new X509Certificate2(_certFile, "quavalio12#$");
            _serverListener = new TcpListener(System.Net.IPAddress.Parse(_address), Int32.Parse(_port));
            _serverListener.Start();

            EurekaLicenseLibrary.Logger.Info(Logger.LOG_GROUP_SYSTEM, "Server listener started at port : " + _port);

            int i = 0;
            while (true)
            {
                TcpClient client = _serverListener.AcceptTcpClient();
                try
                {
                    ClientSession clientSession = new ClientSession(client, _serverCertificate, this);
                    // The session is added before its thread starts, so a session that fails at
                    // once can still remove itself.
                    lock (_clientList)
                        _clientList.Add(clientSession);

                    Thread clientThread = new Thread(new ThreadStart(clientSession.Run));
                    // Thread names count up from "0" in accept order.
                    clientThread.Name = (i++).ToString();
                    clientThread.Start();
                }
                catch (Exception ex)
                {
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

    public void Stop()
    {
        List<ClientSession> lst;
        // The list is copied under the lock and disconnected outside it, because each Disconnect
        // calls RemoveSession, which would change the list during the loop.
        lock (_clientList)
            lst = new List<ClientSession>(_clientList);
        foreach (ClientSession cp in lst)
        {
            cp.Disconnect();
        }
        if (_serverListener != null && _serverListener.Server != null)
        {
            _serverListener.Server.Close();
        }
    }

    public void RemoveSession(ClientSession clientSession)
    {
        lock (_clientList)
            _clientList.Remove(clientSession);
    }

    public List<ClientSession> GetSessions()
    {
        // Returns the live list without taking the lock.
        return _clientList;
    }

    /// <summary>
    /// Get Floating License Holding Report
    /// </summary>
    /// <returns>fowarmatted report</returns>
    public string GetModuleStatus()
    {

        string returnValue = string.Empty;

        // Unlike LicenseServer.GetModuleStatus, lists every module license and writes the username
        // as it is, even when empty.
        foreach (EurekaModuleLicense eml in eulicense.ModuleLicenses)
        {
            returnValue += eml.IDX.ToString(); // floating license index
            returnValue += "]"; // split char
            returnValue += eml.Name; // floating license name
            returnValue += "]"; // split char
            // While the license is locked, every record says "Locked" in place of "0" or "1".
            returnValue += (eulicense.Locked ? "Locked" : (eml.Available ? "0" : "1")); // floating license availability, if locked by usb, all license unavailable
            returnValue += "]"; // split char
            returnValue += GetClientNameByLicenseId(eml.IDX.ToString()); // client hostname
            returnValue += "]"; // split char
            returnValue += eml.UserName;  // client username
            returnValue += "}"; // delimiter to list next floating license's info.
        }
        // Ends with "|" even when there are no records.
        returnValue += "|"; // ending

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

        if (returnValue != string.Empty)
        {
            returnValue += "|"; // ending
        }
        else
        {
            // With no floating modules the reply is "Empty" without "|"; Send still appends its
            // own "|".
            returnValue += "Empty";
        }

        return returnValue;
    }

    public string GetModuleIndexesByName(string name)
    {
        string returnValue = string.Empty;
        foreach (EurekaModuleLicense eml in eulicense.ModuleLicenses)
        {
            if (name == eml.Name)
            {
                // Gives one client name, or "None", plus a comma for each module license with this
                // name.
                returnValue += GetClientNameByLicenseId(eml.IDX.ToString());
                returnValue += ",";
            }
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
        foreach (ClientConnectionBase ep in _server.GetClients())
        {
            if (ep.GetWcfClient() != null && ep.GetWcfClient().License != null && ep.GetWcfClient().License.Id == license_id)
            {
                returnValue = ep.GetWcfClient().Name;
                break;
            }
        }
        return returnValue;
    }

    public string GetClientNameByFloatingModuleId(String fm_id)
    {
        string returnValue = "None";
        foreach (ClientConnectionBase ep in _server.GetClients())
        {
            if (ep.GetWcfClient() != null && ep.GetWcfClient().FloatingModules != null)
            {
                foreach (EurekaFloatingModuleWcf fm in ep.GetWcfClient().FloatingModules)
                {
                    if (fm.Id == fm_id)
                    {
                        returnValue = ep.GetWcfClient().Name;
                        break;
                    }
                }
            }
        }
        return returnValue;
    }

    /// <summary>
    /// Force license release
    /// </summary>
    /// <param name="commandString"></param>
    /// <returns>command result</returns>
    public string ForceReleaseWithPassword(string commandString)
    {
        string returnValue;
        try
        {
            // Splits at the first space, so "pw 5" gives password "pw" and index "5". With no
            // space, IndexOf returns -1 and Substring throws; the catch then returns "Internal
            // server error!", and a null argument ends the same way.
            int delimiterIDX = commandString.IndexOf(' ', 0, commandString.Length);
            string password = commandString.Substring(0, delimiterIDX);
            string index = commandString.Substring(delimiterIDX + 1);

            // Compared with the configured master password; the reply is "succeed" on a match and
            // "Error" otherwise.
            if (password == (ServerSettings.Default.EuMasterPassword))
            {   // verify passwd
                EurekaLicenseLibrary.Logger.Info(Logger.LOG_GROUP_SYSTEM, "Received force quit command with correct passwd");

                // Force release
                _server.ForceReleaseLicense(index);

                // ForceReleaseLicense matches the index against client connection text and does
                // nothing when none matches, so "succeed" only means the password matched.
                EurekaLicenseLibrary.Logger.Info(Logger.LOG_GROUP_SYSTEM, "Sent force quit command to EurekaLicenseProtocal, License index : " + index);
                returnValue = "succeed";
            }
            else
            {
                EurekaLicenseLibrary.Logger.Info(Logger.LOG_GROUP_SYSTEM, "Received force quit command with wrong passwd");
                returnValue = "Error";
            }

        }
        catch (Exception ex)
        {
            EurekaLicenseLibrary.Logger.Trace(Logger.LOG_GROUP_SYSTEM, ex);

            EurekaLicenseLibrary.Logger.Info(Logger.LOG_GROUP_SYSTEM, "Exception has occurred : " + ex.Message);
            returnValue = "Internal server error!";
        }

        return returnValue;
    }
    #endregion

}
