/*
 * EurekaServerWorker is the base for one license client connection. It keeps the socket, the TLS
 * stream, the license singleton and an EurekaClientWcf record of what the client holds, and it
 * provides NUL-terminated ASCII framing and command parsing. EurekaServerWorkerV3 runs the
 * protocol: DoWork authenticates, then dispatches each seven-character command (license and
 * floating module requests, license details, password checks, keep-alives) and pushes status
 * through the WCF service. Held licenses go back to the pool in StopWorker, which runs on LIC_REL,
 * on any error, or RELEASE_TIMEOUT after a force-released client was told LIC_FRL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using EurekaLicenseLibrary;
using System.Diagnostics;
using EurekaWcfServiceLibrary;
using System.Globalization;
using System.Net;
using System.IO;

namespace EurekaLicenseService
{

    public abstract class EurekaServerWorker
    {
        protected TcpClient mClient;
        protected Thread mThread;
        protected X509Certificate2 mServerCertificate;
        protected EurekaLicense mLicense;
        protected EurekaServerListener mServer;

        protected SslStream mSslStream;
        protected EurekaLicenseService mService;
        /// <summary>
        /// Record of what this client holds. The monitor listener's hostname lookups read it for
        /// both module licenses and floating modules.
        /// </summary>
        protected EurekaClientWcf mEurekaClient;
        /// <summary>
        /// Formatted as "host [ip : port]".
        /// </summary>
        protected String mName;
        protected String mHostname;
        protected EurekaServiceStatus mEurekaServiceStatus = EurekaServiceStatus.Instance;
        protected bool mbRun = true;

        

        public EurekaServerWorker(TcpClient c, X509Certificate2 cert, EurekaServerListener s, EurekaLicenseService e)
        {
            mClient = c;
            mServerCertificate = cert;
            mLicense = EurekaLicense.Instance;
            mServer = s;
            mHostname = NetUtility.GetClientHostName(c);
            mName = mHostname + " [" + NetUtility.GetClientIpAddress(c) + " : " + NetUtility.GetClientPort(c) + "]";
            mService = e;
            mEurekaClient = new EurekaClientWcf(mName,NetUtility.GetClientIpAddress(c));
            mbRun = true;
        }
        /// <summary>
        /// These are hooks for subclasses: the base versions do nothing, and HasModule returns
        /// false.
        /// </summary>
        public virtual void DoWork()
        {

            

        }
        protected virtual void ManageRequest(String arg)
        {
        }

        public virtual void ForceReleaseLicense()
        {
        }
        public virtual void StopWorker(bool forced)
        {
           
        }

        public virtual bool HasModule(string name)
        {
            return false;   
        }
       
        /// <summary>
        /// Unlike the monitor worker, each Read is treated as one whole message and short reads are
        /// not joined. Reads up to 2048 ASCII bytes, removes the first NUL, and returns empty when
        /// the client closes the connection.
        /// </summary>
        protected String ReceiveMessage()
        {

            
            byte[] buffer = new byte[2048];
            StringBuilder messageData = new StringBuilder();
            int bytes = mSslStream.Read(buffer, 0, buffer.Length);

            Decoder decoder = Encoding.ASCII.GetDecoder();
            Char[] chars = new Char[decoder.GetCharCount(buffer, 0, bytes)];
            decoder.GetChars(buffer, 0, bytes, chars, 0);
            messageData.Append(chars);
            
            // Check for EOF or an empty message.
            if (messageData.ToString().IndexOf('\0') != -1)
                messageData.Remove(messageData.ToString().IndexOf('\0'), 1);
            return messageData.ToString();

        }
        /// <summary>
        /// Appends a NUL terminator to every reply, so SendMessage("") sends a lone NUL.
        /// </summary>
        protected void SendMessage(String msg)
        {
            byte[] message = Encoding.ASCII.GetBytes(msg + '\0');
            mSslStream.Write(message, 0, message.Length);
            mSslStream.Flush();

        }
        /// <summary>
        /// Returns "ip:port" of the remote end; ToString uses it.
        /// </summary>
        protected String GetClientAddress()
        {
            return ((IPEndPoint)mClient.Client.RemoteEndPoint).Address.ToString() + ":" + ((IPEndPoint)mClient.Client.RemoteEndPoint).Port.ToString();
        }

        /// <summary>
        /// Parses like the monitor worker: returns the first seven characters when there are at
        /// least eight, else the whole string. So "LIC_REL" and "LIC_REQ CAD" both give their
        /// command.
        /// </summary>
        protected String GetCmd(String data)
        {
            try
            {
                if (data.Length >= 8)
                    return data.Substring(0, 7);
                else
                    return data;
            }
            catch (Exception e)
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the text from index 8: "USR_LIC CAD%user1" gives "CAD%user1".
        /// </summary>
        protected String GetArg(String data)
        {
            try
            {
                if (data.Length > 8)
                    return data.Substring(8, data.Length - 8);
                else
                    return "";
            }
            catch (Exception e)
            {
                return "";
            }
        }


        protected void LogMessage(string s)
        {
            mService.WriteLog(s, EventLogEntryType.Information);
        }

        /// <summary>
        /// Delegates to the service; ManageRequest calls it after a license is granted.
        /// </summary>
        protected void CallDoHandshake()
        {
            mService.CallDoHandshake();
        }

        private void LogMessage(string s, EventLogEntryType t)
        {
            mService.WriteLog(s, t);
        }

        public String Name
        {
            get
            {
                return mName;
            }
        }
        public String Hostname
        {
            get
            {
                return mHostname;
            }
            set
            {
                mHostname = value;
            }
        }
        public EurekaClientWcf EurekaClient
        {
            get
            {
                return mEurekaClient;
            }
        }

       

        public override string ToString()
        {
            return GetClientAddress();
        }
       
    }

    public class EurekaServerWorkerV3 : EurekaServerWorker
    {
        /// <summary>
        /// Grace period in milliseconds (15 s) between telling a force-released client LIC_FRL and
        /// closing it.
        /// </summary>
        const int RELEASE_TIMEOUT = 15000;
        EurekaModuleLicense mModuleLicense;
        EurekaFloatingModule mFloatingModule;
        /// <summary>
        /// Set by ForceReleaseLicense, possibly from another thread, and acted on at the client's
        /// next IAM_ALV.
        /// </summary>
        bool mbForceRelease;
        /// <summary>
        /// One-shot timer, created at most once per worker.
        /// </summary>
        Timer mReleaseTimer;

        public EurekaServerWorkerV3(TcpClient c, X509Certificate2 cert, EurekaServerListener s, EurekaLicenseService e)
            : base(c, cert, s, e)
        {
        }

        private static String progDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        private static String dataFileFolderPath = Path.Combine(progDataFolder, "EurekaLicenseServer");

        /// <summary>
        /// Holds lines of the form guid=value, in the EurekaLicenseServer folder under common
        /// application data.
        /// </summary>
        private static String dataFilePath = Path.Combine(dataFileFolderPath, "password.config");

        /// <summary>
        /// Answers "YES" when a line's part before the first '=' equals guid and the part after it
        /// is non-empty. A missing or empty file, or no such line, gives an empty reply.
        /// </summary>
        private String requestPassword(String guid)
        {
            if (File.Exists(dataFilePath))
            {
                String[] input = File.ReadAllLines(dataFilePath);

                if (input.Length == 0)
                {
                    return "";
                }

                for (int i = 0; i < input.Length; i++)
                {
                    String[] line = input[i].Split('=');
                    if ((line.Length > 1) && (line[0] == guid) && (line[1] != ""))
                    {
                        Logger.Info("service", "Password Required, GUID: " + guid);
                        return "YES";
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Passes the client's argument through EurekaLicenseUtility.DecryptPassword and compares
        /// the result with the stored value for guid: PWD_CONFIRMED on a match, empty otherwise.
        /// Splitting on '=' keeps only the text before any second '=' as the stored value.
        /// ReadAllLines throws if the file is missing, which ends the session in DoWork.
        /// </summary>
        private String checkPassword(String guid, String password)
        {
            String[] input = File.ReadAllLines(dataFilePath);
            if (input.Length == 0)
            {
                return "";
            }
            int i = 0;
            String encryptedPwd = EurekaLicenseUtility.DecryptPassword(password);

            while (i < input.Length)
            {
                String[] line = input[i].Split('=');
                if ((line.Length > 1) && (line[0] == guid) && (line[1] == encryptedPwd))
                {
                    Logger.Info("service", "Password OK, GUID: " + guid);
                    return "PWD_CONFIRMED";
                }
                i++;
            }

            Logger.Info("service", "Password ERROR, GUID: " + guid);
            return "";
        }

        /// <summary>
        /// Timeouts start infinite, so a client that has not asked for a license can stay idle
        /// without limit.
        /// </summary>
        public override void DoWork()
        {

            mThread = Thread.CurrentThread;
            mSslStream = new SslStream(mClient.GetStream(), false);
            try
            {
                mSslStream.AuthenticateAsServer(mServerCertificate, false, System.Security.Authentication.SslProtocols.None, true);
                mSslStream.ReadTimeout = -1;
                mSslStream.WriteTimeout = -1;

                while (mbRun)
                {
                    String request = ReceiveMessage();


                    String cmd = GetCmd(request);
                    String arg = GetArg(request);
                    switch (cmd)
                    {
                        
                        case "MONITOR":
                            mEurekaClient.Hidden = true;
                            SendMessage(mServer.GetLicensesInfo());
                            break;
                        case "NEW_CMD":
                            SendMessage("YES_CMD");
                            break;
                        case "LIC_VER":
                            SendMessage(mLicense.Version.ToString());
                            break;
                        case "LIC_LST":
                            SendMessage(mServer.GetLicensesInfo());
                            break;
                        case "FLT_LST":
                            SendMessage(mServer.GetFloatingModuleInfo());
                            break;
                        case "FLT_REQ":
                            FloatingModuleAvailable(arg);
                            break;
                        case "LIC_REQ":
                            // Once a license is requested, reads and writes time out after the
                            // configured Timeout in seconds; "30" gives 30000 ms. A client that
                            // then goes silent makes Read throw, and the catch releases its
                            // license through StopWorker. A non-numeric setting throws and ends
                            // the session.
                            mSslStream.ReadTimeout = int.Parse(ServerSettings.Default.Timeout)*1000;
                            mSslStream.WriteTimeout = int.Parse(ServerSettings.Default.Timeout)*1000;
                            ManageRequest(arg);
                            break;
                        case "LIC_REL":
                            StopWorker(false);
                            break;
                        case "USR_LIC":
                            // The argument is Name%User, e.g. "CAD%user1", which sets the user
                            // name on the first module license named CAD. It is ignored unless it
                            // contains exactly one '%'.
                            String[] info = arg.Split('%');
                            if (info.Length != 2)
                            {
                                break;
                            }
                            foreach (EurekaModuleLicense el in mLicense.ModuleLicenses)
                            {
                                if (el.Name == info[0])
                                {
                                    el.UserName = info[1];
                                    break;
                                }
                            }
                            break;
                        // Keep-alive. After ForceReleaseLicense the reply becomes LIC_FRL, and a
                        // 15 s timer calls StopWorker if the connection has not ended by then. The
                        // null check stops repeated keep-alives from starting more timers.
                        case "IAM_ALV":
                            if (!mbForceRelease)
                            {
                                SendMessage("OOK_ALV");
                            }
                            else
                            {
                                SendMessage("LIC_FRL");
                                if (mReleaseTimer == null)
                                    mReleaseTimer = new Timer(ReleaseLicenseTimer, null, RELEASE_TIMEOUT, Timeout.Infinite);
                            }
                            break;
                        case "LIC_EXP":
                            // These queries need a license from LIC_REQ; without one, no reply is
                            // sent at all. Dates use the day/month/year form of the it-IT culture.
                            if (mModuleLicense != null)
                            {
                                SendMessage(mModuleLicense.Expiration.ToString("dd/MM/yyyy", CultureInfo.CreateSpecificCulture("it-IT")));
                            }
                            break;
                        case "LIC_MNT":
                            if (mModuleLicense != null)
                            {
                                SendMessage(mModuleLicense.Maintenance.ToString("dd/MM/yyyy", CultureInfo.CreateSpecificCulture("it-IT")));
                            }
                            break;
                        case "LIC_PRJ":
                            if (mModuleLicense != null)
                            {
                                SendMessage(mModuleLicense.ProjectId);
                            }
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
                            // Booleans are sent as TRUE or FALSE.
                            SendMessage(mLicense.Resalable.ToString().ToUpper());
                            break;
                        case "LIC_EDU":
                            SendMessage(mLicense.Educational.ToString().ToUpper());
                            break;
                        case "LIC_SRL":
                            SendMessage(mLicense.Serial);
                            break;
                        case "REQ_PWD":
                            // An empty reply, a lone NUL, means no password is needed.
                            if ((mModuleLicense != null) && (mModuleLicense.Guid != ""))
                            {
                                SendMessage(requestPassword(mModuleLicense.Guid));
                            }
                            else
                            {
                                SendMessage("");
                            }
                            break;
                        case "CHK_PWD":
                            // Needs a license from LIC_REQ; with none, reading Guid throws and the
                            // session ends through the general catch.
                            SendMessage(checkPassword(mModuleLicense.Guid, arg));
                            break;
                        case "":
                            throw new Exception("Empty message from client");
                        
                        default:
                            {
                                SendMessage("REQ_ERR");
                            }
                            break;
                    }
                    // Status is pushed after every command except keep-alives.
                    if ((cmd != "IAM_ALV") && (mService != null) && (mService.WcfServiceInstance != null))
                        mService.WcfServiceInstance.NotifyStatus();

                }

            }
            catch (ThreadAbortException e)
            {

                // Reached when StopWorker aborts the thread. StopWorker has already released the
                // license and removed the worker, so only the stream and socket are closed here.
                Logger.Trace("service",e);
                mSslStream.Close();
                mClient.Close();

            }
            catch (Exception exc)
            {
                // Any other error, including a read timeout or an empty message, releases the
                // license through StopWorker.
                Logger.Trace("service",exc);
                Logger.Trace("service", exc.Message);
                StopWorker(false);
            }
            finally
            {
                // Runs on every exit, abort included, so the published status reflects the
                // release.
                if ((mService != null) && (mService.WcfServiceInstance != null))
                    mService.WcfServiceInstance.NotifyStatus();
            }

        }

        /// <summary>
        /// RequireModuleLicense fills mModuleLicense through ref. It returns 0 when the license is
        /// granted, -1 when it exists but is not available, and -2 when unknown; any other code
        /// sends no reply. On success the client gets "LIC_AVL " plus the available module options.
        /// mEurekaClient also gets a copy of the license and its modules, so lookups by license Id
        /// find this client.
        /// </summary>
        protected override void ManageRequest(String arg)
        {
            LogMessage(Name + " : Client requires license named " + arg.Trim());
            int retCode = mLicense.RequireModuleLicense(arg.Trim(), ref mModuleLicense);

            switch (retCode)
            {
                case 0:
                    LogMessage(Name + " : License " + arg.Trim() + " available");
                    String options = mLicense.GetAvailableLicenseModules(arg.Trim());
                    SendMessage("LIC_AVL " + options);
                    mEurekaClient.License = new EurekaModuleLicenseWcf(mModuleLicense.IDX.ToString(), mModuleLicense.Name,mModuleLicense.Expiration,mModuleLicense.Maintenance,mModuleLicense.ProjectId,mModuleLicense.Guid);
                    foreach (EurekaModule row in mModuleLicense.Modules)
                    {
                        mEurekaClient.License.Modules.Add(new EurekaModuleWcf(row.Name, row.Count,1,row.Expiration));
                    }
                    
                    LogMessage(Name + " : License " + arg.Trim() + " obtained");
                    //check license handshake
                    if ((ServerSettings.Default.SerialType != "Deskey") && (ServerSettings.Default.SerialType != "Sentinel"))
                    {
                        CallDoHandshake();
                        
                    }
                    break;
                case -1:
                    SendMessage("LIC_NAV");
                    LogMessage(Name + " : License " + arg.Trim() + " not available");
                    LogMessage(Name + " : License " + arg.Trim() + " used by " + mServer.GetLicenseInfo(arg.Trim()));
                    break;
                case -2:
                    SendMessage("LIC_NFD");
                    LogMessage(Name + " : License " + arg.Trim() + " not found");
                    break;

            }
        }

        /// <summary>
        /// Uses the same return codes as ManageRequest, answered with FLT_OK, FLT_NAV or FLT_NFD.
        /// Granted modules are appended to the client's FloatingModules, so one connection can hold
        /// several, and ReleaseLicense returns them.
        /// </summary>
        public void FloatingModuleAvailable(String arg)
        {
            LogMessage(Name + " : Client requires floating module named " + arg.Trim());
            int retCode = mLicense.RequireFloatingModule(arg.Trim(), ref mFloatingModule);

            switch (retCode)
            {
                case 0:
                    LogMessage(Name + " : Floating Module " + arg.Trim() + " available");
                    SendMessage("FLT_OK");
                    mEurekaClient.FloatingModules.Add(new EurekaFloatingModuleWcf(mFloatingModule.IDX.ToString(), mFloatingModule.Name,mFloatingModule.Expiration,mFloatingModule.Maintenance));
                    LogMessage(Name + " : Floating Module " + arg.Trim() + " obtained");
                    break;
                case -1:
                    SendMessage("FLT_NAV");
                    LogMessage(Name + " : Floating Module " + arg.Trim() + " not available");
                    LogMessage(Name + " : Floating Module " + arg.Trim() + " used by " + mServer.GetLicenseInfo(arg.Trim()));
                    break;
                case -2:
                    SendMessage("FLT_NFD");
                    LogMessage(Name + " : Floating Module " + arg.Trim() + " not found");
                    break;

            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread; StopWorker aborts the worker thread stored in
        /// mThread, not this one.
        /// </summary>
        private void ReleaseLicenseTimer(Object stateInfo)
        {
            StopWorker(false);
        }

        /// <summary>
        /// Returns the module license and every floating module listed for the client to the pool.
        /// Floating modules are released only when a module license is held.
        /// </summary>
        private void ReleaseLicense()
        {
            if (mModuleLicense != null)
            {
                LogMessage("ReleaseLicense");
                mLicense.ReleaseModuleLicense(mModuleLicense.IDX.ToString());
                foreach (EurekaFloatingModuleWcf fm in mEurekaClient.FloatingModules)
                {
                    mLicense.ReleaseFloatingModule(fm.Id);
                    LogMessage(Name + " : Floating Module " + fm.Name + " released");
                }
            }
        }

        /// <summary>
        /// Only sets the flag. The license is freed when the client then sends LIC_REL, or when the
        /// timer started at the next IAM_ALV fires.
        /// </summary>
        public override void ForceReleaseLicense()
        {
            LogMessage("ForceReleaseLicense");
            mbForceRelease = true;
        }
        /// <summary>
        /// Disposes the timer first so it cannot call back into a closed worker, and releases
        /// licenses before closing the connection. Then removes the worker from the listener and
        /// aborts mThread last, because on the worker's own thread Abort stops execution at once.
        /// </summary>
        public override void StopWorker(bool forced)
        {
            if (mReleaseTimer != null)
            {
                mReleaseTimer.Dispose();
            }
            ReleaseLicense();

            mSslStream.Close();
            mClient.Close();
                
            mServer.RemoveWorker(this);
            mThread.Abort();
        }
        /// <summary>
        /// Requires a license obtained by LIC_REQ; compares only the held license's name.
        /// </summary>
        public override bool HasModule(string name)
        {
            if (mModuleLicense.Name == name)
                return true;
            return false;
        }
    }

}
