/*
 * Serves one floating-license client over TLS 1.2 on its own worker thread. Run reads one text
 * command per loop pass and answers license and dongle queries. It acquires a module license on
 * getmodule and floating modules on addmodule, copying each acquisition into the WCF client
 * record. Disconnect releases the licenses, closes the stream and socket, removes the session from
 * the listener and aborts the worker thread, which lands in Run's ThreadAbortException handler.
 * After every command except checkping, the WCF service is asked to refresh its status.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Diagnostics;
using EurekaWcfServiceLibrary;
using EurekaLicenseLibrary;
using System.ServiceModel;

public sealed class FloatingLicenseSession : ClientConnectionBase
{
    /// <summary>
    /// Filled by RequireModuleLicense through ref on the first getmodule. While it is null,
    /// getdays, getmantdays and getpanda send no reply at all. Once it is set, later getmodule
    /// calls only report availability and do not acquire again.
    /// </summary>
    private EurekaModuleLicense acquiredLicense;
    /// <summary>
    /// Overwritten by each successful addmodule, so it only holds the latest one; the WCF client's
    /// FloatingModules list keeps every acquired module and is what ReleaseLicenses walks.
    /// </summary>
    private EurekaFloatingModule floatingModule;
    /// <summary>
    /// False until Start runs; until then checkping answers "ServiceDisabled" and no timer is
    /// created.
    /// </summary>
    private bool pingEnabled;
    /// <summary>
    /// One-shot timer created by the first checkping after Start; it fires Ping once, 15 seconds
    /// later, and is disposed in Disconnect.
    /// </summary>
    private System.Threading.Timer pingTimer;

    /// <summary>
    /// Reads id.txt as guid=serial lines and returns "WaitForStatus" when a line has the given guid
    /// and a non-empty serial; otherwise it returns an empty string. Example: with "abc=123" and
    /// guid "abc" the result is "WaitForStatus", while "abc=" gives empty. Each line must contain
    /// '=', because fields[1] is read unconditionally.
    /// </summary>
    private string GetApiStatus(string guid)
    {
        //Buscamos el Serial del API GUID
        if (File.Exists(apiStatusFile))
        {
            string[] strlines = File.ReadAllLines(apiStatusFile);

            if (strlines.Length == 0)
            {
                return string.Empty;
            }

            for (int i = 0; i < strlines.Length; i++)
            {
                string[] fields = strlines[i].Split('=');
                string apiGuid = fields[0];
                string apiSerial = fields[1];

                if (apiGuid == guid)
                {
                    if (apiSerial != string.Empty)
                    {
                        Logger.Info(StringCrypto.de(-128662549), "ApiGuid SerialValue found for: " + apiGuid);
                        return "WaitForStatus";
                    }
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Decrypts the serial sent by the client and returns "StatusLoaded" if some line has the
    /// session's guid and that exact serial. Otherwise it returns empty, logging a not-found line
    /// only when the file had lines to search.
    /// </summary>
    private string GetSerialStatus(string guid, string encryptedSerial)
    {
        if (!File.Exists(apiStatusFile))
        {
            return string.Empty;
        }

        string[] strlines = File.ReadAllLines(apiStatusFile);

        if (strlines.Length == 0)
        {
            return string.Empty;
        }

        string[] fields;
        // Decrypted once before the loop, so each stored plaintext serial is compared against the
        // same plaintext value.
        string decryptedSerial
        = EurekaLicenseUtility.DecryptPassword(encryptedSerial);

        for (int i = 0; i < strlines.Length; i++)
        {
            fields = strlines[i].Split('=');
            string apiGuid = fields[0];
            string apiSerial = fields[1];

            if (apiGuid == guid)
            {
                if (apiSerial == decryptedSerial)
                {
                    Logger.Info(StringCrypto.de(-128662549), "Serial found for: " + apiGuid);
                    return "StatusLoaded";
                }
            }
        }
        Logger.Info(StringCrypto.de(-128662549), "Serial not found for: " + guid);
        return string.Empty;
    }





    public FloatingLicenseSession(TcpClient client, X509Certificate2 serverCertificate, LicenseServer server, LicenseService host) :
        base(client, serverCertificate, server, host)
    {
    }
    /// <summary>
    /// These static paths resolve to CommonApplicationData\EurekaSip\id.txt and are shared by every
    /// session in the process.
    /// </summary>
    private static string commonDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    private static string companyFolder = Path.Combine(commonDataFolder, ("EurekaSip"));
    private static string apiStatusFile = Path.Combine(companyFolder, ("id.txt"));
    public override void Run()
    {
        workerThread = Thread.CurrentThread;
        // Passing false means closing the SslStream also closes the underlying network stream.
        sslStream = new SslStream(tcpClient.GetStream(), false);
        try
        {
            // The server does not require a client certificate, restricts the handshake to TLS 1.2
            // and checks certificate revocation.
            sslStream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, true);

            string argument;
            string[] values;

            //KeepAlive timeout
            int keepAliveTimeout = int.Parse(ServerSettings.Default.TimeoutKA) * 1000;
            while (isActive)
            {
                // Reset on every pass because getmodule switches both timeouts to the Timeout
                // setting; without the reset that value would stay for the rest of the session.
                sslStream.ReadTimeout = keepAliveTimeout;
                sslStream.WriteTimeout = keepAliveTimeout;

                // Read a message from the client.
                string clientMessage = ReadMessage();
                string command = GetCommand(clientMessage);
                argument = GetArgument(clientMessage);

                switch (command)
                {
                    case "hide":
                        wcfClient.Hidden = true;
                        // Marks the client hidden in the WCF view before replying with the module
                        // status.
                        SendMessage(listener.GetModuleStatus());
                        break;
                    case "getpid":
                        SendMessage("RALRARIO");
                        break;
                    case "getversion":
                        SendMessage(license.Version.ToString());
                        break;
                    case "getexpire":
                        SendMessage(listener.GetModuleStatus());
                        break;
                    case "checkdongle":
                        SendMessage(listener.GetFloatingModuleStatus());
                        break;
                    case "addmodule":
                        // RequireFloatingModule sends its own reply for each result code.
                        RequireFloatingModule(argument);
                        break;
                    case "getmodule":
                        // A license request uses the Timeout setting, in seconds, for this
                        // exchange only; the next loop pass restores the keep-alive value.
                        sslStream.ReadTimeout = int.Parse(ServerSettings.Default.Timeout) * 1000;
                        sslStream.WriteTimeout = int.Parse(ServerSettings.Default.Timeout) * 1000;
                        OnMessageReceived(argument);
                        break;
                    case "rmodule":
                        // Disconnect ends with Abort on this same thread, so the loop stops here
                        // and control passes to the ThreadAbortException handler.
                        Disconnect(false);
                        break;
                    case "updatemodules":
                        // Expects "name%user", for example "Module%user1". It sets UserName on the
                        // first module license with that name. With any other number of parts,
                        // nothing changes and no reply is sent.
                        values = argument.Split('%');
                        if (values.Length != 2)
                            break;
                        foreach (EurekaModuleLicense moduleLicense in license.ModuleLicenses)
                        {
                            if (moduleLicense.Name == values[0])
                            {
                                moduleLicense.UserName = values[1];
                                // This break only leaves the foreach; the one after the loop
                                // leaves the switch.
                                break;
                            }
                        }
                        break;
                    case "checkping":
                        if (!pingEnabled)
                        {
                            SendMessage("ServiceDisabled");
                        }
                        else
                        {
                            SendMessage(StringCrypto.de(-128660061));

                            // Only the first checkping creates the timer, and later ones do not
                            // restart it, so the session is closed 15 seconds after the first
                            // enabled checkping whatever traffic follows.
                            if (pingTimer == null)
                                pingTimer =
                                    new System.Threading.Timer(new System.Threading.TimerCallback(Ping),
                                    null, 15000, System.Threading.Timeout.Infinite);
                        }
                        break;
                    case "getdays":
                        if (acquiredLicense == null) break;
                        // Written as eight digits, year then month then day, with the culture
                        // fixed to en-US so the output does not depend on the server's locale.
                        SendMessage(acquiredLicense.Expiration.ToString("yyyyMMdd",
                            System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
                        break;
                    case "getmantdays":
                        if (acquiredLicense == null) break;
                        SendMessage(acquiredLicense.Maintenance.ToString("yyyyMMdd",
                            System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
                        break;
                    case "getpanda":
                        if (acquiredLicense == null) break;
                        SendMessage(acquiredLicense.ProjectId);
                        break;
                    case "getoem":
                        SendMessage(license.OEM);
                        break;
                    case "getreseller":
                        SendMessage(license.Reseller);
                        break;
                    case "getfinaluser":
                        SendMessage(license.FinalUser);
                        break;
                    case "getadmin":
                        // bool.ToString gives "True" or "False", so the client receives "TRUE" or
                        // "FALSE".
                        SendMessage(license.EncryptAdmin.ToString().ToUpper());
                        break;
                    case "getendealer":
                        SendMessage(license.KeyDealer);
                        break;
                    case "getencust":
                        SendMessage(license.KeyCustomer);
                        break;
                    case "getresalable":
                        SendMessage(license.Resalable.ToString().ToUpper());
                        break;
                    case "geteducational":
                        SendMessage(license.Educational.ToString().ToUpper());
                        break;
                    case "getserial":
                        SendMessage(license.Serial);
                        break;
                    case "getapistatus":
                        // Requires both an acquired license and a non-empty guid; otherwise an
                        // empty reply is sent so the client still gets an answer.
                        if (acquiredLicense != null && acquiredLicense.Guid != string.Empty)
                        {
                            SendMessage(GetApiStatus(acquiredLicense.Guid));
                        }
                        else
                        {
                            SendMessage("");
                        }
                        break;
                    case "getserialstatus":
                        if (acquiredLicense != null)
                        {
                            // Unlike getapistatus, this checks only for an acquired license and
                            // does not check whether the guid is empty.
                            SendMessage(GetSerialStatus(acquiredLicense.Guid, argument));
                        }
                        else
                        {
                            SendMessage("");
                        }
                        break;

                    case "loginformation":
                        // Writes the connection info and the trimmed argument to the "eventlog"
                        // target; no reply goes to the client.
                        string logLines = GetConnectionInfo() + "Serial Key recibida " + argument.Trim();
                        Logger.Log("eventlog", "eventlog", logLines);
                        break;

                    // An empty command is handled as a protocol error. It is traced and then
                    // thrown, so the general handler below disconnects the client.
                    case "":
                        Logger.Trace(StringCrypto.de(-128662549),
                            "Unknown command from a client " + GetConnectionInfo());
                        throw new Exception("EurekaLicenseService: Unknown command from a client.");
                    default:
                        // Any unrecognised non-empty command gets a fixed reply and the session
                        // continues.
                        SendMessage(StringCrypto.de(-128661427));
                        break;
                }
                // checkping is left out, so periodic pings do not cause status refreshes.
                if (command != "checkping" && service != null && service.GetWcfService() != null)
                {
                    service.GetWcfService().NotifyStatus();
                }
            }
        }
        catch (ThreadAbortException e)
        {
            // Reached when Disconnect aborts this thread, either from the rmodule or error path or
            // from Ping on the timer's thread. The runtime raises the abort again at the end of
            // this block, but the finally block below still runs.
            Logger.Trace(StringCrypto.de(-128662549), e);
            Logger.Trace(StringCrypto.de(-128662549), e.Message);
            sslStream.Close();
            tcpClient.Close();
        }
        catch (Exception e)
        {
            // Logs the error, then disconnects; because Disconnect aborts this same thread, the
            // finally block runs while the abort unwinds.
            Logger.Trace(StringCrypto.de(-128662549), e);
            Logger.Trace(StringCrypto.de(-128662549), e.Message);
            LogInfo("Error: " + e.Message);
            Disconnect(false);
        }
        finally
        {
            // A final notification so the WCF status reflects the released licenses and removed
            // session.
            if (service != null && service.GetWcfService() != null)
            {
                service.GetWcfService().NotifyStatus();
            }
        }
    }

    /// <summary>
    /// Handles getmodule. On the first call it acquires a module license and mirrors it and its
    /// modules into the WCF client. Later calls only report availability for the name already held.
    /// </summary>
    protected override void OnMessageReceived(string clientMessage)
    {

        string stringlicense;

        if (acquiredLicense == null)
        {
            LogInfo(GetConnectionInfo() + StringCrypto.de(-128659959) + clientMessage.Trim());

            // The result codes are handled as follows: 0 means acquired, -1 means no license of
            // that name, and -2 means all are busy; any other value sends no reply.
            int result = license.RequireModuleLicense(clientMessage.Trim(), ref acquiredLicense);
            switch (result)
            {
                case 0:
                    LogInfo(GetConnectionInfo() + StringCrypto.de(-128660579) + clientMessage.Trim() + " aquired");
                    stringlicense = license.GetAvailableLicenseModules(clientMessage.Trim());
                    SendMessage("Available licenses modules: " + stringlicense);

                    //Le enviamos la licencia solicitada
                    wcfClient.License = new EurekaModuleLicenseWcf(acquiredLicense.IDX.ToString(),
                        acquiredLicense.Name, acquiredLicense.Expiration, acquiredLicense.Maintenance, acquiredLicense.ProjectId, acquiredLicense.Guid);

                    foreach (EurekaModule module in acquiredLicense.Modules)
                    {
                        wcfClient.License.Modules.Add(new EurekaModuleWcf(module.Name, module.Count, 1, module.Expiration));
                    }

                    LogInfo(GetConnectionInfo() + StringCrypto.de(-128660579) + clientMessage.Trim() + " sent");

                    // The extra license check runs only when the SerialType setting is neither "0"
                    // nor "1".
                    if (ServerSettings.Default.SerialType != "0" && ServerSettings.Default.SerialType != "1")
                        RunLicenseCheck();

                    break;
                case -1:
                    // The client is told no license matched; the second log line lists the module
                    // indexes the listener knows under that name.
                    SendMessage("RMODULE: LK not found");

                    LogInfo(GetConnectionInfo() + StringCrypto.de(-128660579) + clientMessage.Trim() + " needed" +
                        " and not found, sending a random demo");

                    LogInfo(GetConnectionInfo() + StringCrypto.de(-128660579) + clientMessage.Trim() + " needed" +
                        " and not found, available license modules: " + listener.GetModuleIndexesByName(clientMessage.Trim()));
                    break;
                case -2:
                    SendMessage("RMODULE: LK busy");

                    LogInfo(GetConnectionInfo() + StringCrypto.de(-128660579) + clientMessage.Trim() + " needed" +
                        " and all licenses busy.");
                    break;
            }
        }
        else
        {
            // A license is already held, so nothing new is acquired. The reply lists availability
            // for the held license's name, not for the requested one.
            LogInfo(GetConnectionInfo() + StringCrypto.de(-128660428) + clientMessage.Trim());

            stringlicense = license.GetAvailableLicenseModules(acquiredLicense.Name);
            SendMessage("Available licenses modules: " + stringlicense);
        }

    }

    /// <summary>
    /// Acquires a floating module by name using the same 0, -1 and -2 result codes. Each success is
    /// appended to the WCF client's FloatingModules list, which is what ReleaseLicenses later
    /// iterates.
    /// </summary>
    public void RequireFloatingModule(string clientMessage)
    {

        LogInfo(GetConnectionInfo() + StringCrypto.de(-128660230) + clientMessage.Trim());

        int result = license.RequireFloatingModule(clientMessage.Trim(), ref floatingModule);
        switch (result)
        {
            case 0:
                LogInfo(GetConnectionInfo() + StringCrypto.de(-128660310) + clientMessage.Trim() + " aquired");
                SendMessage("AddModule: LK ok");

                wcfClient.FloatingModules.Add(new EurekaFloatingModuleWcf(floatingModule.IDX.ToString(), floatingModule.Name, floatingModule.Expiration, floatingModule.Maintenance));

                LogInfo(GetConnectionInfo() + StringCrypto.de(-128660310) + clientMessage.Trim() + " sent");
                break;
            case -1:
                SendMessage("AddModule: LK not found");

                LogInfo(GetConnectionInfo() + StringCrypto.de(-128660310) + clientMessage.Trim() + " needed" +
                    " and not found, sending a random demo");

                LogInfo(GetConnectionInfo() + StringCrypto.de(-128660310) + clientMessage.Trim() + " needed" +
                    " and not found, available license modules: " + listener.GetModuleIndexesByName(clientMessage.Trim()));
                break;
            case -2:
                SendMessage("AddModule: LK busy");

                LogInfo(GetConnectionInfo() + StringCrypto.de(-128660310) + clientMessage.Trim() + " needed" +
                    " and all licenses busy.");
                break;
        }
    }

    /// <summary>
    /// Returns the module license and every floating module listed for the WCF client. The floating
    /// modules are inside the acquiredLicense check, so they are returned only for a session that
    /// also holds a module license.
    /// </summary>
    private void ReleaseLicenses()
    {
        if (acquiredLicense != null)
        {
            license.ReleaseModuleLicense(acquiredLicense.ID.ToString());
            foreach (EurekaFloatingModuleWcf fm in wcfClient.FloatingModules)
            {
                license.ReleaseFloatingModule(fm.Id);
                LogInfo(GetConnectionInfo() + StringCrypto.de(-128660310) + fm.Name + " sent and released.");
            }
        }
    }
    /// <summary>
    /// Runs on a timer thread; Disconnect called from here aborts the worker thread blocked in Run.
    /// </summary>
    private void Ping(object sender)
    {
        Disconnect(false);
    }

    /// <summary>
    /// Enables checkping responses, so a ping timer can be created afterwards.
    /// </summary>
    public override void Start()
    {
        LogInfo("Serice ping enable");
        pingEnabled = true;
    }


    /// <summary>
    /// The order matters. The timer is disposed first so it cannot fire again. Licenses are
    /// returned before the socket closes and the listener forgets the session. Abort comes last
    /// because, when called on the worker thread, nothing after it would run.
    /// </summary>
    public override void Disconnect(bool forced)

    {
        if (pingTimer != null)
            pingTimer.Dispose();

        ReleaseLicenses();

        sslStream.Close();
        tcpClient.Close();

        listener.RemoveClient(this);

        workerThread.Abort();
    }

    /// <summary>
    /// Requires a license to have been acquired; acquiredLicense is dereferenced with no null
    /// check.
    /// </summary>
    public override bool CompareLicense(string licenseName)
    {
        if (acquiredLicense.Name == licenseName)
            return true;
        else
            return false;
    }

}
