/*
 * Serves one monitor connection on its own thread. DoWork authenticates the stream as a TLS server
 * with the listener's certificate, then reads NUL-terminated ASCII commands. It answers MONITOR
 * and MNT_FLT with the tables built by EurekaServerMonitorListener and anything else with REQ_ERR.
 * An empty read or any error ends the session through StopWorker, which closes the connection,
 * removes the worker from the listener and aborts its thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using EurekaLicenseLibrary;
using System.Diagnostics;

namespace EurekaLicenseService
{
    public class EurekaServerMonitorWorker
    {
        public String Name
        {
            get;
            set;
        }
        protected TcpClient mClient;
        protected SslStream mSslStream;
        protected X509Certificate2 mServerCertificate;
        protected Thread mThread;
        protected String previousChar;
        protected EurekaServerMonitorListener mServer;
        protected bool mbRun = true;
       

        public EurekaServerMonitorWorker(TcpClient c, X509Certificate2 cert, EurekaServerMonitorListener s)
        {
            mClient = c;
            mServerCertificate = cert;
            mServer = s;
            mbRun = true;
            Name = NetUtility.GetClientIpAddress(c) + ":" + NetUtility.GetClientPort(c);
        }
        /// <summary>
        /// Stores its own thread first so that StopWorker, which StopServer may call from another
        /// thread, can abort it. The handshake asks for no client certificate, lets the system
        /// choose the protocol and checks revocation. Infinite timeouts keep the thread blocked in
        /// Read until data arrives or the stream is closed.
        /// </summary>
        public void DoWork()
        {
            mThread = Thread.CurrentThread;
            mSslStream = new SslStream(mClient.GetStream(), false);
            try
            {
                mSslStream.AuthenticateAsServer(mServerCertificate, false, System.Security.Authentication.SslProtocols.None, true);
                mSslStream.ReadTimeout = -1;
                mSslStream.WriteTimeout = -1;
                Logger.Info("service",Name + " : New Eureka License Monitor");

                while (mbRun)
                {
                    String request = ReceiveMessage();
                    String cmd = GetCmd(request);
                    String arg = GetArg(request);

                    Logger.Info("COMMAND FROM MONITOR", request);
                    switch (cmd)
                    {
                        // A single byte can arrive as its own read. It is ignored here, and
                        // ReceiveMessage puts it in front of the next read, so "M" followed by
                        // "ONITOR" is handled as MONITOR.
                        case "M":
                            break;
                            
                        case "MONITOR":
                            String mResult = mServer.GetLicensesInfo();
                            Logger.Info("MESSAGE FROM MONITOR", mResult);
                            SendMessage(mServer.GetLicensesInfo());
                            break;
                        case "MNT_FLT":
                            String mFltResult = mServer.GetFloatingModuleInfo();
                            Logger.Info("MESSAGE FROM MONITOR FLT", mFltResult);
                            SendMessage(mServer.GetFloatingModuleInfo());
                            break;
                        // ReceiveMessage returns empty when the peer closes the connection;
                        // throwing here routes the session to StopWorker.
                        case "":
                            throw new Exception("Empty message from client");
                        
                        default:
                            {
                                SendMessage("REQ_ERR");
                            }
                            break;
                    }
                }

            }
            catch (ThreadAbortException e)
            {

                // Reached when StopWorker aborts this thread. Only the stream and socket are
                // closed here; the worker is not removed or aborted again.
                Logger.Trace("service",e);
                mSslStream.Close();
                mClient.Close();
                
            }
            catch (Exception exc)
            {
                Logger.Trace("service",exc);
                StopWorker();
            }

        }

        /// <summary>
        /// Closes the stream and socket first so that a Read blocked on another thread returns.
        /// Removes the worker before Abort, because Abort stops execution at once when called on
        /// the worker's own thread. Needs DoWork to have set mSslStream and mThread.
        /// </summary>
        public void StopWorker()
        {

            Logger.Info("service", Name + " : Eureka License Monitor disconnected");
            mSslStream.Close();
            mClient.Close();
            mServer.RemoveWorker(this);
            mThread.Abort();
        }

        
        /// <summary>
        /// Reads once, up to 2048 bytes, decodes as ASCII and removes the first NUL. A read of more
        /// than one byte is returned with previousChar in front; a null previousChar adds nothing.
        /// A shorter read replaces previousChar and is returned alone. A closed connection reads 0
        /// bytes and returns empty.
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
            if (bytes > 1)
                return previousChar + messageData.ToString();
            previousChar = messageData.ToString();
            return messageData.ToString();

            

        }
        /// <summary>
        /// Ends every reply with a NUL terminator; characters outside ASCII are sent as '?'.
        /// </summary>
        protected void SendMessage(String msg)
        {
            byte[] message = Encoding.ASCII.GetBytes(msg + '\0');
            mSslStream.Write(message, 0, message.Length);
            mSslStream.Flush();
        }
        /// <summary>
        /// Commands are seven characters: "LIC_REQ CAD" yields LIC_REQ, while a seven-character
        /// message such as MONITOR is returned whole. A null input falls to the catch and gives
        /// empty.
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
        /// The argument starts at index 8, after the separator: "LIC_REQ CAD" gives "CAD", and
        /// eight characters or fewer give empty.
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

        

        

        
    }
}
