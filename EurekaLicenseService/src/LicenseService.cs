/*
 * Hosts the license server as a Windows service. OnStart registers the event log source, creates
 * the LicenseServer and opens a WCF ServiceHost bound to it, then validates the license file and
 * certificate path. After that it picks a checking worker by the configured serial type and starts
 * four named threads: that worker, a MaintenanceWorker, the TCP listener and a SessionListener on
 * the monitor port. A startup failure is logged and not rethrown, so the service keeps running
 * with whatever was started before the failure. OnStop stops the listeners and workers, aborts the
 * listener threads and begins closing the host. WriteLog is the logging path the connection and
 * worker classes use.
 */
using EurekaLicenseLibrary;
using EurekaWcfServiceLibrary;
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;

public sealed class LicenseService : ServiceBase
{
	private Thread mainThread;
	private Thread localClientThread;
	private Thread monitoringThread;
	private Thread watchdogThread;	

	private LicenseServer threadedListener;
	private MonitorBase localClientThreadBase;
	private MaintenanceWorker monitoringClientThread;
	private SessionListener sessionListener;
	private EurekaWcfService wcfService;
	/// <summary>
	/// Static, so a later OnStart in the same process closes the previous host before creating a
	/// new one.
	/// </summary>
	internal static ServiceHost serviceHost = null;
	private IContainer components;
	private EventLog eventLog;
	private EurekaLicense license = EurekaLicense.Instance;

	public LicenseService()
	{
		InitializeComponent();
	}

	private void InitializeComponent()
	{
		this.eventLog = new EventLog();
		((ISupportInitialize)this.eventLog).BeginInit();
		this.AutoLog = false;
		this.ServiceName = StringCrypto.de(-128662359);
		((ISupportInitialize)this.eventLog).EndInit();
	}

	public void WriteLog(string message, EventLogEntryType type)
	{
		// Each entry goes to both the Windows event log and Logger.
		eventLog.WriteEntry(message, type);
		Logger.Log(type.ToString(), StringCrypto.de(-128662549), message);
	}

	protected override void OnStart(string[] args)
	{
		// Creates the source when either the log or the source is missing; creating one needs
		// administrative rights.
		if (!EventLog.Exists(StringCrypto.de(-128661876)) || !EventLog.SourceExists(StringCrypto.de(-128661872)))
		{
			EventLog.CreateEventSource(StringCrypto.de(-128661872), StringCrypto.de(-128661876));
		}

		eventLog.Source = StringCrypto.de(-128661872);
		eventLog.Log = StringCrypto.de(-128661876);

		try
		{
			WriteLog("Service has started.", EventLogEntryType.Information);
			threadedListener = new LicenseServer(ServerSettings.Default.Address, ServerSettings.Default.Port, ServerSettings.Default.CertificateFile, this);

			if(serviceHost != null)
			{
				serviceHost.Close();
			}

			wcfService = new EurekaWcfService();
			// The host is opened before the license and certificate checks, so the WCF endpoints
			// stay open even if those checks throw.
			serviceHost = new ServiceHost(wcfService);
			wcfService.EurekaServerListener = threadedListener;

			if(serviceHost.State != CommunicationState.Opened)
			{
				serviceHost.Open();
			}
								
			WriteLog("Service endpoints initialized.", EventLogEntryType.Information);
			NetUtility.SetNetworkAddress();
			WriteLog("Listening on " + ServerSettings.Default.Address, EventLogEntryType.Information);

			if (string.IsNullOrEmpty(ServerSettings.Default.LicensePath))
			{
				// These exceptions land in the catch below, which logs them.
				throw new Exception("License path is not set in the configuration file.");
			}
			else if (!File.Exists(ServerSettings.Default.LicensePath))
			{
				throw new Exception("License file not found.");
			}

			WriteLog("Reading license \"" + ServerSettings.Default.LicensePath + "\"...", EventLogEntryType.Information);

			if (!license.LoadLicense(ServerSettings.Default.LicensePath))
			{
				WriteLog("License file could not be read.", EventLogEntryType.Error);
				throw new Exception(license.ErrorMessage);
			}

			WriteLog("License read \"" + license.Serial, EventLogEntryType.Information);
			WriteLog("Loading server certificate...", EventLogEntryType.Information);

			if (string.IsNullOrEmpty(ServerSettings.Default.CertificateFile) || !File.Exists(ServerSettings.Default.CertificateFile))
			{
				throw new Exception("Server certificate could not be loaded.");
			}

			// Any serial type other than these two values gets LicenseCheckWorker.
			if (ServerSettings.Default.SerialType == StringCrypto.de(-128662425))
			{
				localClientThreadBase = new DongleMonitor2(this, threadedListener);
			}
			else if (ServerSettings.Default.SerialType == StringCrypto.de(-128662408))
			{
				localClientThreadBase = new DongleMonitor(this, threadedListener);
			}
			else
			{
				localClientThreadBase = new LicenseCheckWorker(this, threadedListener);
			}

			// Each worker runs on its own named thread; LicenseCheckWorker.Run loops until its
			// thread is aborted.
			localClientThread = new Thread(new ThreadStart(localClientThreadBase.Run));
			localClientThread.Name = "LocalClientThread";
			localClientThread.Start();
			
			monitoringClientThread = new MaintenanceWorker(this, threadedListener);
			monitoringThread = new Thread(new ThreadStart(monitoringClientThread.dm));
			monitoringThread.Name = "MonitoringClientThread";
			monitoringThread.Start();

			mainThread = new Thread(new ThreadStart(threadedListener.Listen));
			mainThread.Name = "MainThread";
			mainThread.Start();

			sessionListener = new SessionListener(ServerSettings.Default.Address, ServerSettings.Default.MonitorPort, ServerSettings.Default.CertificateFile, threadedListener);
			watchdogThread = new Thread(new ThreadStart(sessionListener.Start));
			watchdogThread.Name = "WatchdogThread";
			watchdogThread.Start();

			WriteLog(StringCrypto.de(-128662527), EventLogEntryType.Information);
		}
		catch(Exception e)
		{
			// The outer message goes to both logs, the inner exception's message to Logger only,
			// and the full trace to Logger.Trace.
			WriteLog(e.Message, EventLogEntryType.Error);
			if (e.InnerException != null)
			{
				Logger.Log(EventLogEntryType.Error.ToString(), StringCrypto.de(-128662549), e.InnerException.Message);
			}				

			Logger.Trace(StringCrypto.de(-128662549), e);
		}

		return;
	}

	protected override void OnStop()
	{
		WriteLog("Service has stopped.", EventLogEntryType.Information);
		if (threadedListener != null)
		{
			try
			{
				// Stops the listeners first, so no new connections arrive while the workers stop.
				StopListeners();

				if (localClientThreadBase != null)
				{
					localClientThreadBase.StopMonitor();
				}

				if (monitoringClientThread != null)
				{
					monitoringClientThread.dq();
				}

				// KillThreads aborts only mainThread and watchdogThread; the worker objects
				// receive StopMonitor and dq calls instead.
				KillThreads();
			}
			catch (ThreadAbortException e)
			{
				Logger.Trace(StringCrypto.de(-128662549), e);
				StopListeners();
				Logger.Log(EventLogEntryType.Error.ToString(), StringCrypto.de(-128662549), e.Message + " ~ " + Thread.CurrentThread.Name);
			}
			catch (Exception e)
			{
				Logger.Trace(StringCrypto.de(-128662549), e);
				StopListeners();
				Logger.Log(EventLogEntryType.Error.ToString(), StringCrypto.de(-128662549), e.Message + " ~ " + Thread.CurrentThread.Name);
			}

			try
			{
				if (serviceHost != null)
				{
					if (serviceHost.State != CommunicationState.Closed)
					{
						// The empty callback means OnStop does not wait for the WCF host to finish
						// closing.
						serviceHost.BeginClose(delegate(IAsyncResult ar)
						{							
						}, null);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Trace(StringCrypto.de(-128662549), e);
				Logger.Log(EventLogEntryType.Error.ToString(), StringCrypto.de(-128662549), e.Message + " ~ " + Thread.CurrentThread.Name);
			}
		}

		WriteLog("Service shutdown.", EventLogEntryType.Information);
	}

	public void StopListeners()
	{
		if (threadedListener != null)
		{
			threadedListener.Stop();
		}

		if (sessionListener != null)
		{
			sessionListener.Stop();
		}
	}
	
	private void KillThreads()
	{
		if (mainThread != null)
		{
			mainThread.Abort();
		}

		if (watchdogThread != null)
		{
			watchdogThread.Abort();
		}			
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}

		base.Dispose(disposing);
	}

	public EurekaWcfService GetWcfService()
	{
		return wcfService;
	}

	public ServiceHost GetServiceHost()
	{
		return serviceHost;
	}

	/// <summary>
	/// Waits five seconds on a background thread and then calls Stop, which runs OnStop, so the
	/// caller returns before shutdown begins.
	/// </summary>
	public void RunAsyncShutdown()
	{
		BackgroundWorker backgroundWorker = new BackgroundWorker();
		backgroundWorker.DoWork += new DoWorkEventHandler(delegate(Object o, DoWorkEventArgs e)
		{
			Thread.Sleep(5000);
		});

		backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
			delegate(Object o, RunWorkerCompletedEventArgs e)
			{
				Stop();
			});

		backgroundWorker.RunWorkerAsync();
	}

	public void RunLicenseRefresh()
	{
		// A new worker on each call; the static syncRoot still serialises it with the running
		// worker's cache updates.
		LicenseCheckWorker licenseCheckWorker = new LicenseCheckWorker(this, threadedListener);
		licenseCheckWorker.RefreshLicense();
	}
}
