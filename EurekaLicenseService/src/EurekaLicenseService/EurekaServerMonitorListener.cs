/*
 * Runs a TLS monitoring endpoint and builds the license tables it serves. RunServer loads the
 * server certificate, listens on the configured address and port, and starts one
 * EurekaServerMonitorWorker thread per connection; those workers call back into GetLicensesInfo
 * and GetFloatingModuleInfo. The tables come from the EurekaLicense singleton, and the holder of
 * each entry is found by scanning the client workers of the EurekaServerListener passed in.
 * StopServer stops the workers in mWorkerList and closes the listening socket, which ends the
 * accept loop in RunServer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using EurekaLicenseLibrary;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Diagnostics;


namespace EurekaLicenseService
{
    public class EurekaServerMonitorListener
    {
       

        /// <summary>
        /// Loaded in RunServer and shared by every monitor worker for its TLS handshake.
        /// </summary>
        private X509Certificate2 mServerCertificate = null;
        string mCertificateFile;
        string mAddress;
        string mPort;

        TcpListener mTCPListener;
        /// <summary>
        /// StopServer reads this under lock, and RemoveWorker changes it from worker threads.
        /// </summary>
        List<EurekaServerMonitorWorker> mWorkerList;
        EurekaServerListener mListener;
        EurekaLicense mLicense = EurekaLicense.Instance;

        public EurekaServerMonitorListener(String address, String port,string cert, EurekaServerListener listener)
        {
            mAddress = address;
            mPort = port;
            mCertificateFile = cert;
            mWorkerList = new List<EurekaServerMonitorWorker>();
            mListener = listener;
        }

        /// <summary>
        /// Blocks the calling thread for the life of the server. A bad address or port string makes
        /// Parse throw; the last catch logs it and the method returns without listening.
        /// </summary>
        public void RunServer()
        {
            try
            {
               
                mServerCertificate = new X509Certificate2(mCertificateFile, "<certificate-password>");
                mTCPListener = new  TcpListener(IPAddress.Parse(mAddress), int.Parse(mPort));
                mTCPListener.Start();
                int threadCounter = 0;
                Logger.Info("service","Monitor listener started on port "+ mPort);
                
                while (true)
                {
                    // Each accepted client gets its own worker and thread, named by a running
                    // counter ("0", "1", ...). A failure to start one is logged and the loop keeps
                    // accepting.
                    TcpClient c = mTCPListener.AcceptTcpClient();
                    try
                    {
                        EurekaServerMonitorWorker w = new EurekaServerMonitorWorker(c, mServerCertificate, this);
                        Thread t = new Thread(w.DoWork);
                        t.Name = (threadCounter++).ToString();
                        t.Start();
                    }
                    catch (Exception ex)
                    {
                        Logger.Trace("service",ex);
                    }
                }
            }
            catch (InvalidOperationException exc)
            {
                Logger.Trace("service",exc);
                
            }
            catch (SocketException sex)
            {
                Logger.Trace("service",sex);
               
            }
            catch (Exception ex)
            {
                Logger.Trace("service",ex);
               
            }
           
        }
        /// <summary>
        /// Copies the list under lock first, because each StopWorker calls RemoveWorker, and that
        /// would change the list during the foreach. Closing the listening socket afterwards makes
        /// the blocked AcceptTcpClient throw, which ends RunServer.
        /// </summary>
        public void StopServer()
        {
            List<EurekaServerMonitorWorker> list;
            lock (mWorkerList)
                list = new List<EurekaServerMonitorWorker>(mWorkerList);

            foreach (EurekaServerMonitorWorker w in list)
            {
               w.StopWorker();
            }
            if (mTCPListener != null && mTCPListener.Server !=null)
                mTCPListener.Server.Close();
        }
        public void RemoveWorker(EurekaServerMonitorWorker w)
        {
            lock (mWorkerList)
                mWorkerList.Remove(w);
        }

        /// <summary>
        /// Matches on the worker's "ip:port" Name and returns null when no worker matches. The list
        /// is read without the lock.
        /// </summary>
        private EurekaServerMonitorWorker FindWorker(string client)
        {
            foreach (EurekaServerMonitorWorker w in mWorkerList)
            {
                if (w.Name == client)
                    return w;
            }
            return null;
        }
        public List<EurekaServerMonitorWorker> Workers
        {
            get { return mWorkerList; }
        }

        /// <summary>
        /// Builds one line per module license as IDX;Name;status;host;user, each ending in a
        /// newline, and ends the text with a NUL even when the list is empty. While the whole
        /// license is locked, every status is "locked"; otherwise it is the module's availability.
        /// Example: free module 3 named CAD with no holder and an empty user gives
        /// "3;CAD;true;---;".
        /// </summary>
        public string GetLicensesInfo()
        {
            string result = "";

            foreach (EurekaModuleLicense l in mLicense.ModuleLicenses)
            {
                result += l.IDX.ToString();
                result += ";";
                result += l.Name;
                result += ";"; 
                result += mLicense.Locked ? "locked" : (l.Available ? "true" : "false"); 
                result += ";"; 
                result += GetUserClientHostname(l.IDX.ToString());
                result += ";";
                result += l.UserName;
                result += "\n";
            }
            result += "\0";
            return result;
        }

        /// <summary>
        /// Uses the same layout for floating modules, with no locked status. An empty user name is
        /// written as VUOTO. The NUL is added only when at least one module was listed, so an empty
        /// list returns an empty string.
        /// </summary>
        public string GetFloatingModuleInfo()
        {
            string result = "";

            foreach (EurekaFloatingModule fm in mLicense.GetEurekaFloatingModuleList())
            {
                result += fm.IDX.ToString();
                result += ";";
                result += fm.Name;
                result += ";";
                result += fm.Available ? "true" : "false";
                result += ";";
                result += this.GetUserClientHostnameFtm(fm.IDX.ToString());
                result += ";";
                if (fm.UserName.Length == 0)
                {
                    result += "VUOTO";
                }
                else
                {
                    result += fm.UserName;
                }
                result += "\n";
            }
            if (result != "")
            {
                result += "\0";
            }
            return result;
        }

        /// <summary>
        /// Collects the holder of every module license with this name, each followed by " ; ". For
        /// example, two such licenses, one held by hostA and one free, give "hostA ; --- ; ".
        /// Returns empty when no license has the name.
        /// </summary>
        public string GetLicenseInfo(string name)
        {
            string result = "";

            foreach (EurekaModuleLicense l in mLicense.ModuleLicenses)
            {
                if (name == l.Name)
                {
                    result += GetUserClientHostname(l.IDX.ToString());
                    result += " ; ";
                }
            }
            return result;
        }
        /// <summary>
        /// Scans the main listener's client workers for one whose recorded license Id equals idx
        /// and returns that client's Name. Returns "---" when none holds it.
        /// </summary>
        public string GetUserClientHostname(string idx)
        {
            string res = "---";
            foreach (EurekaServerWorker w in mListener.Workers)
            {
                if (w.EurekaClient != null && w.EurekaClient.License != null)
                {
                    if (w.EurekaClient.License.Id == idx)
                    {
                        res = w.EurekaClient.Name;
                        break;
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// The break leaves only the inner loop, so when several workers list the module the last
        /// one in Workers wins. Returns "---" when none lists it.
        /// </summary>
        public string GetUserClientHostnameFtm(string idx)
        {
            string res = "---";
            foreach (EurekaServerWorker w in mListener.Workers)
            {
                if (w.EurekaClient != null && w.EurekaClient.FloatingModules != null)
                {
                    foreach (EurekaWcfServiceLibrary.EurekaFloatingModuleWcf fm in w.EurekaClient.FloatingModules)
                    {
                        if (fm.Id == idx)
                        {
                            res = w.EurekaClient.Name;
                            break;
                        }  
                    }
                }
            }
            return res;
        }
    }
}
