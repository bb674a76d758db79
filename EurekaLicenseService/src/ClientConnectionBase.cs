/*
 * Serves as the base for one TLS client connection: the constructor captures the socket,
 * certificate, listener and owning service, and builds a display string and a WCF client record
 * from the remote host name, IP and port. The virtual Run, Start, Disconnect and OnMessageReceived
 * do nothing here, and UseCache and CompareLicense return false. The protected helpers read and
 * write ASCII messages on sslStream, split a message into command and argument at the first space,
 * and pass log lines and license refreshes to the LicenseService. sslStream is not assigned in
 * this class, so it must be set before ReadMessage or SendMessage runs.
 */
using EurekaLicenseLibrary;
using EurekaWcfServiceLibrary;
using System;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

public abstract class ClientConnectionBase
{
	#region Member fields

	protected TcpClient tcpClient;
	protected Thread workerThread;

	protected X509Certificate2 certificate;
	protected EurekaLicense license;

	protected LicenseServer listener;
	protected SslStream sslStream;
	protected EurekaWcfServiceLibrary.EurekaServiceStatus serviceStatus = EurekaWcfServiceLibrary.EurekaServiceStatus.Instance;

	protected LicenseService service;
	protected EurekaClientWcf wcfClient;
	protected string connectionInfo;
	protected string clientHostName;
	protected bool isActive = true;
	#endregion

	#region Constructor

	public ClientConnectionBase(TcpClient client, X509Certificate2 cert, LicenseServer listener, LicenseService service)
	{
		this.tcpClient = client;
		this.certificate = cert;
		this.license = EurekaLicense.Instance;
		this.listener = listener;			
		this.clientHostName = NetUtility.GetClientHostName(client);
		this.connectionInfo = clientHostName + " (" + NetUtility.GetClientIpAddress(client) + ":" + NetUtility.GetClientPort(client) + ")";
		this.service = service;
		this.wcfClient = new EurekaClientWcf(connectionInfo, NetUtility.GetClientIpAddress(client));
		this.isActive = true;
	}

	#endregion

	#region Virtual methods

	public virtual void Run()
	{
		
	}

	protected virtual void OnMessageReceived(string text)
	{

	}

	public virtual void Start()
	{

	}

	public virtual void Disconnect(bool forced)
	{

	}

	public virtual bool UseCache(string value)
	{
		return false;
	}

	public virtual bool CompareLicense(string licenseName)
	{
		return false;
	}

	#endregion

	#region Protected/Private methods

	protected string ReadMessage()
	{
		// Makes one Read call of up to 2048 bytes, so a longer message, or one split across reads,
		// comes back partial; a closed stream yields an empty string.
		byte[] buffer = new byte[2048];
		StringBuilder messageData = new StringBuilder();
		int bytes = sslStream.Read(buffer, 0, buffer.Length);
		Decoder decoder = Encoding.ASCII.GetDecoder();
		char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
		decoder.GetChars(buffer, 0, bytes, chars, 0);
		messageData.Append(chars);			
		// Removes only the first NUL character; any later ones stay in the text.
		int index = messageData.ToString().IndexOf('\0');
		if (index != -1)
		{
			messageData.Remove(index, 1);
		}

		return messageData.ToString();
	}

	protected void SendMessage(string message)
	{
		// Appends the suffix returned by StringCrypto.de before ASCII encoding, and Flush pushes
		// the bytes out at once.
		byte[] msg = Encoding.ASCII.GetBytes(message + StringCrypto.de(-128660786));
		sslStream.Write(msg, 0, msg.Length);
		sslStream.Flush();
	}

	protected string GetRemoteEndpoint()
	{
		return ((System.Net.IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString() + ":" + ((System.Net.IPEndPoint)tcpClient.Client.RemoteEndPoint).Port.ToString();
	}

	/// <summary>
	/// "LIC abc def" gives "LIC", text with no space comes back whole, and a null message throws
	/// inside the try and yields an empty string.
	/// </summary>
	protected string GetCommand(string messageSent)
	{
		try
		{
			if (messageSent.IndexOf(' ') != -1)
			{
				return messageSent.Substring(0, messageSent.IndexOf(' '));
			}
			else
			{
				return messageSent;
			}
		}
		catch (Exception)
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// "LIC abc def" gives "abc def"; "LIC " and text with no space both give an empty string.
	/// </summary>
	protected string GetArgument(string messageSent)
	{
		try
		{
			if (messageSent.IndexOf(' ') != -1)
			{
				return messageSent.Substring(messageSent.IndexOf(' ') + 1);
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

	protected void LogInfo(string message)
	{
		service.WriteLog(message, EventLogEntryType.Information);
	}

	/// <summary>
	/// Goes through LicenseService.RunLicenseRefresh, which acts only if 24 hours have passed since
	/// the last cached check.
	/// </summary>
	protected void RunLicenseCheck()
	{
		service.RunLicenseRefresh();
	}

	private void LogEvent(string message, EventLogEntryType type)
	{
		service.WriteLog(message, type);
	}		

	#endregion

	#region Getters/Setters

	public string GetConnectionInfo()
	{
		return connectionInfo;
	}

	public string GetClientHostName()
	{
		return clientHostName;
	}

	/// <summary>
	/// Changes only clientHostName; connectionInfo and wcfClient keep the name read in the
	/// constructor.
	/// </summary>
	public void SetClientHostName(string value)
	{
		clientHostName = value;
	}

	#endregion		

	public EurekaClientWcf GetWcfClient()
	{
		return wcfClient;
	}

	public override string ToString()
	{
		return GetRemoteEndpoint();
	}
}
