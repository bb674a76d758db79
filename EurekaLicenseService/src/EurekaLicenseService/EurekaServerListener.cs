/*
 * Accepts TCP clients on a configured address and port. While the shared license is unlocked, it
 * hands each connection to a version-specific worker that runs on its own thread. Workers are kept
 * in mWorkerList and registered with the EurekaServiceStatus singleton, and RemoveWorker reverses
 * both and notifies the WCF service. The other methods look up workers by name to force releases,
 * or build newline-separated, semicolon-delimited reports of module and floating-module licenses
 * with the host of the client holding each. RunServer stays in its accept loop until an accept
 * fails, as happens when StopServer closes the listening socket.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;
using System.Security.Authentication;
using EurekaLicenseLibrary;
using System.Globalization;
using EurekaWcfServiceLibrary;

namespace EurekaLicenseService
{
    public class EurekaServerListener : IEurekaServerListener
    {

        /// <summary>
        /// Loaded in RunServer from mCertificateFile and handed to every worker it creates.
        /// </summary>
        private X509Certificate2 mServerCertificate;
        private string mCertificateFile;
        private string mAddress;
        private string mPort;
        /// <summary>
        /// Null until RunServer creates it, which is why StopServer checks it before closing.
        /// </summary>
        private TcpListener mTCPListener;
        /// <summary>
        /// Live workers, added by the accept loop and removed by RemoveWorker; FindWorker and the
        /// report methods read it.
        /// </summary>
        private List<EurekaServerWorker> mWorkerList;
        private EurekaLicenseService mService;
		/// <summary>
		/// Singleton whose Locked flag decides whether new clients get a worker and whose Version
		/// picks the worker type.
		/// </summary>
		private EurekaLicense mLicense = EurekaLicense.Instance;

		private EurekaServiceStatus mEurekaServiceStatus = EurekaServiceStatus.Instance;


        public EurekaServerListener(string address, string port, string cert, EurekaLicenseService s)
        {
            mAddress = address;
            mPort = port;
            mCertificateFile = cert;
            mWorkerList = new List<EurekaServerWorker>();
            mService = s;

			// Changes the culture of the constructing thread only; other threads, including worker
			// threads started later, are not affected by these two lines.
			Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("it-IT");
			Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("it-IT");

        }

        public void RunServer()
        {
            try
            {
                // Any failure from here to Start, such as an unreadable certificate or an address
                // or port that does not parse, reaches the outer catches, which only trace it, so
                // RunServer returns without listening.
                mServerCertificate = new X509Certificate2(mCertificateFile, "CERTIFICATE_PASSWORD");
                mTCPListener = new TcpListener(IPAddress.Parse(mAddress), Int32.Parse(mPort));
                
                mTCPListener.Start();
                LogMessage("Listening on [" + mAddress + "] : [" + mPort + "]");

                // Counts clients given a worker and names their threads, so the third served
                // client runs on a thread named "3"; rejected clients do not advance it.
                int i = 0;
                while (true)
                {
                    // Blocks until a client connects; an exception here is outside the inner try,
                    // so it ends the loop and RunServer.
                    TcpClient client = mTCPListener.AcceptTcpClient();
                    // The inner try keeps one client's failure from stopping the accept loop; the
                    // error is traced and the next connection is awaited.
                    try
                    {
						if (!mLicense.Locked)
						{
							EurekaServerWorker worker = null;
						
							// Versions other than 1, 2 and 3 leave worker null, so no thread
							// starts and nothing more is done with this client.
							if (mLicense.Version == 1)
							{
								worker = new EurekaServerWorkerV1(client, mServerCertificate, this, mService);
							}
							else if (mLicense.Version == 2)
							{
								worker = new EurekaServerWorkerV2(client, mServerCertificate, this, mService);
							}
							else if (mLicense.Version == 3)
							{
								worker = new EurekaServerWorkerV3(client, mServerCertificate, this, mService);
							}
							if( worker != null) 
							{
								i++;
								LogMessage(worker.Name + " : New client");
								// The worker is added to both lists before its thread starts, so
								// it is already tracked when DoWork begins.
								mWorkerList.Add(worker);
								//add this client to wcf service list
                                mEurekaServiceStatus.AddClient(worker.EurekaClient);
                                Thread ts = new Thread(worker.DoWork);
                                ts.Name = i.ToString();
								ts.Start();


								//notify a service change in wcf service
								if (mService != null)
									if (mService.WcfServiceInstance != null)
										mService.WcfServiceInstance.NotifyStatus();

							}
						} 
						else
						{
							// Locked path: the client gets no worker, its name is logged as host
							// [ip : port], and the connection is closed, a close error only being
							// traced.
							if (client != null)
							{
								string clientName = NetUtility.GetClientHostName(client) + " [" + NetUtility.GetClientIpAddress(client) + 
									" : " + NetUtility.GetClientPort(client) + "]";

								LogMessage(clientName + " : Cannot obtain license because it is locked");

								try
								{
									client.Close();
								}
								catch (System.Exception e)
								{
									Logger.Trace("service", e);
								}
							}
						} 
                    }
                    catch (Exception ex)
                    {
                        Logger.Trace("service", ex);
                    }
                }
            }
            catch (System.InvalidOperationException e)
            {
                Logger.Trace("service", e);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Logger.Trace("service", e);
            }
            catch (Exception e)
            {
                Logger.Trace("service", e);
            }
        }


        /// <summary>
        /// Forwards to the WCF service only when both the service and its WCF instance exist;
        /// otherwise it does nothing.
        /// </summary>
        public void NotifyStatus()
        {
            if (mService != null)
                if (mService.WcfServiceInstance != null)
                    mService.WcfServiceInstance.NotifyStatus(); 
        }


        public void StopServer()
        {
            // Iterates over a copy, since changing mWorkerList while enumerating it directly would
            // throw.
            List<EurekaServerWorker> worklist = new List<EurekaServerWorker>(mWorkerList);
            foreach (EurekaServerWorker ew in worklist)
            {
                ew.StopWorker(true);
            }
            if (mTCPListener != null)
            {
                if (mTCPListener.Server != null)
                {
                    // Closing the socket makes the blocked AcceptTcpClient in RunServer throw,
                    // ending its loop through the outer catches.
                    mTCPListener.Server.Close();
                }
            }
        }

        public void RemoveWorker(EurekaServerWorker w)
        {
            // Only a worker still in the list is unregistered, notified and logged; removing the
            // same worker again does nothing.
            if (mWorkerList.Remove(w))
            {
                mEurekaServiceStatus.RemoveClient(w.EurekaClient);
                NotifyStatus();

                if (w != null)
                    if (w.EurekaClient != null)
                        if (w.EurekaClient.License != null)
                            LogMessage(w.Name + " : License " + w.EurekaClient.License.Name + " released");
                LogMessage(w.Name + " : Client disconnected");
            }
        }

        private void ClientMassageHandler(string msg)
        {
            LogMessage(msg);
        }

        private void LogMessage(string s)
        {
            // Requires mService to be non-null, unlike NotifyStatus, which checks it.
            mService.WriteLog(s, EventLogEntryType.Information);
        }

        private void LogMessage(string s, EventLogEntryType t)
        {
            mService.WriteLog(s, t);
        }

        private EurekaServerWorker FindWorker(string client)
        {
            // The first worker whose Name equals client wins; null when none matches, so the
            // force-release callers below then do nothing.
            foreach (EurekaServerWorker ew in mWorkerList)
                if (ew.Name == client)
                    return ew;
            return null;

        }

        public void ForceReleaseModule(string client, string module)
        {
            EurekaServerWorker ew = FindWorker(client);

            // The cast throws InvalidCastException unless the found worker is an
            // EurekaServerWorkerV1 or derives from it.
            if (ew != null)
                ((EurekaServerWorkerV1)ew).ForceReleaseModule(module);
        }

        public void ForceReleaseAllModules(string client)
        {
             EurekaServerWorker ew = FindWorker(client);

            // Makes the same ForceReleaseLicense call as ForceReleaseLicense(string) below.
            if (ew != null)
                ew.ForceReleaseLicense();
        }

        public void ForceReleaseLicense(string client)
        {
            EurekaServerWorker ew = FindWorker(client);

            if (ew != null)
                ew.ForceReleaseLicense();
        }

        public void ForceReleaseAllLicenses()
        {
            // Enumerates mWorkerList directly, not a copy as StopServer does.
            foreach (EurekaServerWorker ew in mWorkerList)  
                  ew.ForceReleaseLicense();
        }

        public List<EurekaServerWorker> Workers
        {
            // Returns the live list itself, so callers see and can change the same instance the
            // listener uses.
            get { return mWorkerList;}
        }

        /// <summary>
        /// Each shown module license becomes one line "IDX;Name;available;host;user;password",
        /// where both flags are true or false, "---" marks no holding client and "VUOTO" an empty
        /// user name; a '\0' always ends the string, even when there are no lines.
        /// </summary>
        public string GetLicensesInfo()
        {
            string info = "";
			Boolean hide = false;

            foreach (var licMod in mLicense.ModuleLicenses)
            {
				hide = false;

				//check if license license has a base module
				foreach (var module in licMod.Modules)
				{
					if (module.Name == "EUREKA_BASE")
					{
						hide = true;
						break;
					}
					//eureka_pro and eureka_standard must not be hidden
					if ((module.Name == "EUREKA_PRO") || (module.Name == "EUREKA_STANDARD"))
						break;
				}
				

				if (!hide)
				{
					info += licMod.IDX;
					info += ';';
					info += licMod.Name;
					info += ';';
					info += licMod.Available ? "true" : "false";
					info += ';';
					info += GetUserClientHostname(licMod.IDX.ToString());
					info += ';';
					info += (licMod.UserName.Length == 0) ? "VUOTO" : licMod.UserName;
                    info += ';';
                    // The flag is true only when requestPassword returns exactly "YES" for the
                    // license Guid.
                    info += (EurekaLicenseUtility.requestPassword(licMod.Guid.ToString()) == "YES") ? "true" : "false";
                    info += '\n';
				}
            }
            info += '\0';
            return info;
        }

        /// <summary>
        /// Collects the holding host of every module license named name, each followed by " ; "; an
        /// unmatched name yields an empty string, and a license no client holds contributes "---".
        /// </summary>
        public string GetLicenseInfo( string name )
        {
            string info = "";

            foreach (var licMod in mLicense.ModuleLicenses)
            {
                if( name == licMod.Name)
                {
                    info += GetUserClientHostname(licMod.IDX.ToString());
                    info += " ; ";
                }
            }
            return info;
        }

        /// <summary>
        /// Same line layout as GetLicensesInfo but without the password field and with no hiding;
        /// here '\0' is appended only when at least one line was written.
        /// </summary>
        public string GetFloatingModuleInfo()
        {
            string info = "";
			foreach (var fltMod in mLicense.GetEurekaFloatingModuleList())
            {
                info += fltMod.IDX;
                info += ';';
                info += fltMod.Name;
                info += ';';
                info += fltMod.Available ? "true" : "false";
                info += ';';
                info += GetUserClientHostnameFtm(fltMod.IDX.ToString());
                info += ';';
                info += (fltMod.UserName.Length == 0) ? "VUOTO" : fltMod.UserName;
                info += '\n';
            }
            if( info != "")
                info += '\0';
            return info;
        }

        /// <summary>
        /// Compares the holding client's License.Id with idx as strings and returns the first
        /// match's client name, or "---" when none matches.
        /// </summary>
        public string GetUserClientHostname( string idx )
        {
            string clientname = "---";
            foreach (EurekaServerWorker ew in Workers)
            {
                if (ew.EurekaClient != null)
                    if (ew.EurekaClient.License != null )
                        if (ew.EurekaClient.License.Id == idx)
                        {
                            clientname = ew.EurekaClient.Name;
                            break;
                        }
            }
            return clientname;
        }

        public string GetUserClientHostnameFtm(string idx )
        {
            string clientname = "---";
            foreach (EurekaServerWorker ew in Workers)
            {
                if (ew.EurekaClient != null)
                    if (ew.EurekaClient.FloatingModules != null)
                        foreach (EurekaFloatingModuleWcf ftm in ew.EurekaClient.FloatingModules)
                        {
                            // The break leaves only the inner loop, so the outer loop keeps going
                            // and the last worker holding idx supplies the name.
                            if (ftm.Id == idx)
                            {
                                clientname = ew.EurekaClient.Name;
                                break;
                            }
                        }
            }
            return clientname;
        }
    }
}
