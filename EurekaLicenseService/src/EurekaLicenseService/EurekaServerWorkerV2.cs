/*
 * Runs one TLS session per license client. It answers text commands read in a loop, grants and
 * releases one module license, and reports state changes to the WCF service. DoWork authenticates
 * the stream, then dispatches each command; LIC_REQ/MOD_REQ go through ManageRequest, which stores
 * the granted license in mModuleLicense for later queries and release. A forced release
 * (ForceReleaseLicense) only raises a flag. The next heartbeat sends MOD_FRL and starts a one-shot
 * timer. When the timer fires, StopWorker releases the license, closes the connection, removes the
 * worker from the listener and aborts the worker thread.
 */
using EurekaLicenseLibrary;
using EurekaWcfServiceLibrary;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace EurekaLicenseService
{
    /// <summary>
    /// Worker for the V2 protocol: base members such as mClient, mSslStream, mLicense, mServer and
    /// mService come from EurekaServerWorker and are used here without being reassigned, except
    /// mThread and mSslStream, which DoWork sets.
    /// </summary>
    public class EurekaServerWorkerV2 : EurekaServerWorker
    {
        /// <summary>
        /// One-shot delay in milliseconds (15000 = 15 s) between the first heartbeat answered with
        /// MOD_FRL and the forced StopWorker.
        /// </summary>
        private const int RELEASE_TIMEOUT = 15000;  // Tempo di attesa entro cui il client inoltra la richiesta di rilascio licenza

        /// <summary>
        /// Filled through the out parameter of RequireModuleLicense on each license request; stays
        /// null until the first request and drives the LIC_EXP, LIC_MNT, LIC_PRJ and REQ_PWD
        /// replies and ReleaseLicense.
        /// </summary>
        private EurekaModuleLicense mModuleLicense;              // Licenza corrente richiesta dal client
        /// <summary>
        /// Set only by ForceReleaseLicense and never cleared, so once set every later heartbeat
        /// gets MOD_FRL.
        /// </summary>
        private bool mbForceRelease;                             // Flag che segnala al thread che è stato richiesto il rilascio forzato
        private Timer mReleaseTimer;                             // Timer che controlla il rilascio forzato della licenza

        public EurekaServerWorkerV2(TcpClient c, X509Certificate2 cert, EurekaServerListener s, EurekaLicenseService e) : base(c, cert, s, e)
        {
        }

        // Richiesta password per utente
        private string requestPassword(string guid)
        {
            // Looks for a line "guid=value" in the password file and answers "YES" when the value
            // after the first '=' is non-empty. It answers "" when the file is missing or empty or
            // no line matches.
            if (!System.IO.File.Exists(dataFilePath))
            {
                return "";
            }
            string[] data = System.IO.File.ReadAllLines(dataFilePath);
            if (data.Length == 0)
            {
                return "";
            }
            for (int i = 0; i < data.Length; i++)
            {
                // For a line such as "abc=xyz", splitted[0] is "abc" and splitted[1] is "xyz";
                // lines without '=' give one element and are skipped by the length check.
                string[] splitted = data[i].Split('=');
                if (splitted.Length > 1 && splitted[0] == guid && splitted[1] != "")
                {
                    return "YES";
                }
            }
            return "";
        }


        /// <summary>
        /// Create a separate thread in which the single Eureka Client Application will be managed by the Worker.
        /// The Worker will wait users requests to release or request the licenses and it will send messaged to the corresponding modules
        /// </summary>
        public override void DoWork()
        {
            // Saved so that StopWorker, which may run on the timer's thread-pool thread, can abort
            // this worker's thread.
            mThread = Thread.CurrentThread;
            // leaveInnerStreamOpen is false, so closing mSslStream also closes the network stream
            // of mClient.
            mSslStream = new SslStream(mClient.GetStream(), false);
            try
            {
                // The server name must match the name on the server certificate
                mSslStream.AuthenticateAsServer(mServerCertificate, false, SslProtocols.None, true);

                // Reads and writes wait without limit until a license is requested; a client may
                // stay idle before its first LIC_REQ.
                mSslStream.ReadTimeout = -1;
                mSslStream.WriteTimeout = -1;

                // Each pass reads one message, splits it into command and argument, replies (or
                // not) and then notifies the WCF service unless the command was a heartbeat.
                while (mbRun)
                {
                    string encryptedReceived = ReceiveMessage();
                    string cmd = GetCmd(encryptedReceived);
                    string arg = GetArg(encryptedReceived);

                    switch (cmd)
                    {
                        case "MONITOR":
                            // A monitoring connection is flagged on its client record before the
                            // license summary is sent back.
                            mEurekaClient.Hidden = true;
                            string info = mServer.GetLicensesInfo();
                            SendMessage(info);
                            break;

                        case "NEW_CMD":
                            SendMessage("YES_CMD");
                            break;

                        case "LIC_VER":
                            SendMessage(mLicense.Version.ToString());
                            break;

                        case "LIC_LST":
                        //backward compatibility
                        case "MOD_LST":
                            SendMessage(mLicense.GetAvailableLicenses());
                            break;

                        case "USR_LIC":
                            {
                                // Argument format is "LicenseName%UserName", e.g. "CAD%user1";
                                // anything without exactly one '%' is ignored. Only the first
                                // license with that name is updated, and no reply is sent in
                                // either case.
                                string[] nameUser = arg.Split('%');
                                if (nameUser.Length == 2)
                                {
                                    foreach (EurekaModuleLicense license in mLicense.ModuleLicenses)
                                    {
                                        if (license.Name == nameUser[0])
                                        {
                                            license.UserName = nameUser[1];
                                            break;
                                        }
                                    }
                                }
                                break;
                            }
                        case "LIC_REQ":
                        //backward compatibility
                        case "MOD_REQ":
                            // From the first license request on, reads and writes are bounded by
                            // the configured Timeout, read as seconds: "30" gives 30000 ms.
                            // int.Parse throws on a non-numeric setting, which ends the session
                            // through the generic catch.
                            mSslStream.ReadTimeout = int.Parse(ServerSettings.Default.Timeout) * 1000;
                            mSslStream.WriteTimeout = int.Parse(ServerSettings.Default.Timeout) * 1000;
                            ManageRequest(arg);
                            break;

                        // Il rilascio forzato viene notificato al client al successivo heartbeat
                        case "MOD_REL":
                            ForceReleaseLicense();
                            break;

                        // HeartBit pacchetto inviato di tanto in tanto per verificare se il client sta ancora lavorando
                        case "IAM_ALV":
                            // While a forced release is pending, the heartbeat reply changes to
                            // MOD_FRL. Only the first such heartbeat starts the timer, so repeated
                            // heartbeats don't reset the 15-second window.
                            if (mbForceRelease)
                            {
                                SendMessage("MOD_FRL ALL_MODULES");
                                if (mReleaseTimer == null)
                                    mReleaseTimer = new Timer(ReleaseLicenseTimer, null, RELEASE_TIMEOUT, Timeout.Infinite);
                                break;
                            }
                            SendMessage("OOK_ALV");
                            break;

                        case "LIC_EXP":
                            // Without a granted license no reply is written, so the client gets
                            // nothing for LIC_EXP, LIC_MNT or LIC_PRJ. Dates are sent as
                            // day/month/four-digit year.
                            if (mModuleLicense == null)
                                break;
                            SendMessage(mModuleLicense.Expiration.ToString("dd/MM/yyyy"));
                            break;
                        case "LIC_MNT":
                            if (mModuleLicense == null)
                                break;
                            SendMessage(mModuleLicense.Maintenance.ToString("dd/MM/yyyy"));
                            break;
                        case "LIC_PRJ":
                            if (mModuleLicense == null)
                                break;
                            SendMessage(mModuleLicense.ProjectId);
                            break;
                        case "LIC_OEM":
                            SendMessage(mLicense.OEM);
                            break;
                        case "LIC_RES":
                            SendMessage(mLicense.Reseller);
                            break;
                        case "LIC_USR":
                            SendMessage(mLicense.FinalUser);
                            break;
                        case "LIC_RSL":
                            // bool.ToString gives "True"/"False", sent upper-cased as
                            // "TRUE"/"FALSE"; LIC_EDU uses the same form.
                            SendMessage(mLicense.Resalable.ToString().ToUpper());
                            break;
                        case "LIC_EDU":
                            SendMessage(mLicense.Educational.ToString().ToUpper());
                            break;
                        case "LIC_SRL":
                            SendMessage(mLicense.Serial);
                            break;
                        // Richiesta password
                        case "REQ_PWD":
                            // A password lookup needs a granted license with a non-empty Guid;
                            // otherwise an empty string is sent so the client still gets a reply.
                            if (mModuleLicense != null && mModuleLicense.Guid != "")
                            {
                                string password;
                                password = requestPassword(mModuleLicense.Guid);
                                SendMessage(password);
                                break;
                            }
                            else
                            {
                                SendMessage("");
                                break;
                            }

                        // Throwing here skips the NotifyStatus after the switch and ends the
                        // session through the generic catch, which releases the license.
                        case "":
                            // Stringa vuota ricevuta solo quando si verifica un problema di comunicazione, in tal caso termina il thread
                            throw new Exception("Empty message from client");                          
                        default:
                            SendMessage("REQ_ERR");
                            break;
                    }
                    // Se la chiamata non è un heartbeat allora notifica al WCF Server il cambiamento dello stato della licenza
                    if (cmd != "IAM_ALV" && mService != null && mService.WcfServiceInstance != null)
                    {
                        // Sent after every non-heartbeat command, including queries and unknown
                        // commands, so the service refreshes its client list often.
                        mService.WcfServiceInstance.NotifyStatus();
                    }
                }//while
            }
            catch (ThreadAbortException threadEx)
            {
                // Reached when StopWorker aborts this thread. If the timer started StopWorker, it
                // has already released the license and removed the worker, so here only the stream
                // and socket are closed.
                Logger.Trace("service", threadEx);
                mSslStream.Close();
                mClient.Close();
            }
            catch (Exception ex)
            {
                Logger.Trace("service", ex);
                // Releases the license and cleans up. StopWorker then aborts this same thread, and
                // the finally block below still runs.
                StopWorker(false);
            }
            // Per aggiornare la lista dei client pilotati dal servizio alla chiusura della connessione da parte del client
            finally
            {
                // Runs on every exit path, including thread abort, so the WCF side sees the client
                // disappear.
                if(mService != null && mService.WcfServiceInstance != null)
                {
                    mService.WcfServiceInstance.NotifyStatus();
                }
            }
        }

        protected override void ManageRequest(string arg)
        {
            LogMessage(Name + " : Client requires license named " + arg.Trim());

            // The out parameter overwrites mModuleLicense on every request, whatever the result
            // code.
            int result = mLicense.RequireModuleLicense(arg.Trim(), out mModuleLicense);
            switch (result)
            {
                case 0:     // Licenza disponibile
                    LogMessage(Name + " : License " + arg.Trim() + " available");
                    string str = mLicense.GetAvailableLicenseModules(arg.Trim());
                    SendMessage("MOD_AVL " + str);

                    mEurekaClient.License = new EurekaModuleLicenseWcf(mModuleLicense.IDX.ToString(), mModuleLicense.Name, mModuleLicense.Expiration, mModuleLicense.Maintenance, mModuleLicense.ProjectId, mModuleLicense.Guid);
                    foreach (EurekaModule module in mModuleLicense.Modules)
                    {
                        mEurekaClient.License.Modules.Add(new EurekaModuleWcf(module.Name, module.Count, 1, module.Expiration));
                    }
                    
                    LogMessage(Name + " : License " + arg.Trim() + " obtained");

                    // The handshake is skipped for the Deskey and Sentinel serial types and runs
                    // for any other setting value.
                    if(ServerSettings.Default.SerialType != "Deskey" && ServerSettings.Default.SerialType != "Sentinel")
                        CallDoHandshake();
                    break;
                case -1:    // Licenza in uso
                    SendMessage("MOD_NAV");
                    LogMessage(Name + " : License " + arg.Trim() + " not available");
                    LogMessage(Name + " : License " + arg.Trim() + " used by " + mServer.GetLicenseInfo(arg.Trim()));
                    break;
                case -2:    // Licenza non trovata
                    SendMessage("MOD_NFD");
                    LogMessage(Name + " : License " + arg.Trim() + " not found");
                    break;
                // Any other result code sends no reply, so the client's read waits up to the
                // configured timeout.
                default:
                    break;
            }
        }

        private void ReleaseLicenseTimer(Object stateInfo)
        {
            // Runs on a thread-pool thread when the release window expires, so StopWorker aborts
            // the worker thread from outside.
            StopWorker(false);
        }

        private void ReleaseLicense()
        {
            // Releases by name through the shared license object; nothing happens if no license
            // was ever requested.
            if (mModuleLicense != null)
            {
                mLicense.ReleaseModuleLicense(mModuleLicense.Name);
            }
        }

        public override void ForceReleaseLicense()
        {
            mbForceRelease = true;
        }

        public override void StopWorker(bool forced)
        {
            // Disposing stops a timer that hasn't fired yet, so StopWorker isn't triggered a
            // second time for a worker already stopping.
            if (mReleaseTimer != null)
            {
                mReleaseTimer.Dispose();
            }
            ReleaseLicense();
            mSslStream.Close();
            mClient.Close();

            mServer.RemoveWorker(this);
            // Must be last: when called on the worker thread itself, the abort ends execution
            // here, so every cleanup step has to come before it.
            mThread.Abort();
        }

        public override bool HasModule(string name)
        {
            // Matches on the license name held by this worker, not on its individual modules.
            if (mModuleLicense != null && mModuleLicense.Name == name)
            {
                return true;
            }
            return false;
        }
        // Percorso del file di configurazione delle password
        private static string progDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Static initializers run in declaration order, so progDataFolder is already set when
        /// these two paths are combined into
        /// "&lt;CommonApplicationData&gt;\EurekaLicenseServer\password.config".
        /// </summary>
        private static string dataFileFolderPath = System.IO.Path.Combine(progDataFolder, "EurekaLicenseServer");
        private static string dataFilePath = System.IO.Path.Combine(dataFileFolderPath, "password.config");
    }
}
