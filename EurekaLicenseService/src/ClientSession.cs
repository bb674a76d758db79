/*
 * Serves one TLS-wrapped TCP connection for SessionListener. The listener's accept loop builds a
 * ClientSession and starts Run on a new thread. Run authenticates as server, then keeps reading a
 * command, splitting it at the first space into name and argument, and answering through Send with
 * text built by the listener. Any exception in the loop, including the one raised when a read
 * yields an empty command, ends in Disconnect, which closes the stream and socket, removes the
 * session from the listener and aborts the session thread.
 */
using EurekaLicenseLibrary;
using EurekaWcfServiceLibrary;
using System;
using System.Text;

using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Security.Authentication;

public sealed class ClientSession
{

    #region[Member Variables]

    protected TcpClient client;
    protected SslStream sslStream;
    protected X509Certificate2 certificate;

    protected Thread sessionThread;

    protected string lastInput;

    protected SessionListener listener;

    private string _clientId;

    protected bool running = true;

    #endregion

    #region[Constructor]

    public ClientSession(TcpClient tcpClient, X509Certificate2 serverCertificate, SessionListener svc)
    {
        this.client = tcpClient;
        this.certificate = serverCertificate;
        this.listener = svc;

        running = true;

        // Names the session in log lines as the remote end's "ip:port".
        SetClientId(NetUtility.GetClientIpAddress(tcpClient) + ":" + NetUtility.GetClientPort(tcpClient));
    }

    #endregion

    public string GetClientId()
    {
        return _clientId;
    }

    public void SetClientId(string clientId)
    {
        _clientId = clientId;
    }

    #region[Data Receiving Method]

    public void Run()
    {
        // Disconnect aborts the thread recorded here, so it relies on Run having started on the
        // session's own thread.
        sessionThread = Thread.CurrentThread;

        sslStream = new SslStream(client.GetStream(), false);
        try
        {
            // No client certificate is requested, SslProtocols.None lets the operating system
            // choose the protocol, and certificate revocation is checked.
            sslStream.AuthenticateAsServer(certificate, false, SslProtocols.None, true);

            // -1 means no timeout, so ReadCommand blocks until the client sends data or the
            // connection closes.
            sslStream.ReadTimeout = -1;
            sslStream.WriteTimeout = -1;

            Logger.Info(Logger.LOG_GROUP_SYSTEM, GetClientId() + " has been connected and waiting for command.");

            while (running)
            {
                string process = ReadCommand();

                string command = GetCommandName(process);
                string contents = GetCommandArgument(process);

                switch (command)
                {
                    case "FLOATINGLICENSE":
                        Send(listener.GetModuleStatus());
                        break;
                    case "FMS":
                        Send(listener.GetFloatingModuleStatus());
                        break;
                    // A closed connection makes Read return 0 bytes, which ReadCommand turns into
                    // an empty command, so this throw sends it to the general catch and
                    // Disconnect.
                    case "":
                        throw new Exception("FMIDX not supported");
                    // Lock and unlock commands are accepted but get no reply.
                    case SimpleEurekaProtocol.CLIENT_COMMAND_LOCKALL:
                        break;
                    case SimpleEurekaProtocol.CLIENT_COMMAND_UNLOCKALL:
                        break;
                    case SimpleEurekaProtocol.SERVER_COMMAND_FORCERELEASE:
                        Send(listener.ForceReleaseWithPassword(contents));
                        break;
                    default:
                        Send("Unknown command");
                        break;
                }
            }
        }
        catch(ThreadAbortException ex)
        {
            // An abort from Disconnect or Stop lands here; the stream and socket are closed
            // without calling Disconnect, so no second RemoveSession or Abort is issued.
            Logger.Trace(Logger.LOG_GROUP_SYSTEM, ex);
            sslStream.Close();
            client.Close();
        }
        catch (Exception ex)
        {
            Logger.Trace(Logger.LOG_GROUP_SYSTEM, ex);
            Disconnect();
        }
    }

    #endregion

    #region[Close Socket]

    public void Disconnect()
    {
        Logger.Info(Logger.LOG_GROUP_SYSTEM, GetClientId() + " disconnected.");
        sslStream.Close();
        client.Close();
        listener.RemoveSession(this);
        // When Disconnect is called from Run's general catch, this raises ThreadAbortException on
        // the current thread and ends it.
        sessionThread.Abort();
    }

    #endregion

    #region [Communication]

    protected string ReadCommand()
    {
        // At most 2048 bytes are read per call, so a longer command arrives over several calls.
        byte[] buffer = new byte[1024 * 2];
        StringBuilder messageData = new StringBuilder();

        int bytes = sslStream.Read(buffer, 0, buffer.Length);

        // Use Decoder class to convert from bytes to ASCII
        Decoder decoder = System.Text.Encoding.ASCII.GetDecoder();
        char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
        decoder.GetChars(buffer, 0, bytes, chars, 0);
        messageData.Append(chars);

        // Remove the null terminator.
        int terminatorIDX = messageData.ToString().IndexOf('\0');
        if (terminatorIDX != -1)
        {
            messageData.Remove(terminatorIDX, 1);
        }

        // A read of one byte or less is stored in lastInput and returned alone; a longer read is
        // returned with lastInput in front. For example, reading "F" and then "MS" yields "F" and
        // then "FMS"; a zero-byte read stores and returns "".
        if (bytes > 1)
        {
            return lastInput + messageData.ToString();
        }else
        {
            lastInput = messageData.ToString();
            return messageData.ToString();
        }
    }

    protected void Send(string message)
    {
        // Every reply is encoded as ASCII, with "|" appended as its end marker; characters outside
        // ASCII become '?'.
        byte[] buf = Encoding.ASCII.GetBytes(message + "|");
        sslStream.Write(buf, 0, buf.Length);
        sslStream.Flush();
    }

    protected string GetCommandName(string process)
    {
        try
        {
            // Splits at the first space, so "CMD a b" gives the name "CMD"; text with no space is
            // the whole name, and a null input hits the catch and gives "".
            if (process.IndexOf(' ') != -1)
            {
                return process.Substring(0, process.IndexOf(' '));
            }
            else
            {
                return process;
            }
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    protected string GetCommandArgument(string process)
    {
        try
        {
            // The argument is everything after the first space, so "CMD a b" gives "a b"; text
            // with no space gives "".
            if (process.IndexOf(' ') != -1)
            {
                return process.Substring(process.IndexOf(' ') + 1);
            }
            else
            {
                return string.Empty;
            }
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    #endregion

}
