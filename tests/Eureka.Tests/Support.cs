using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.ServiceModel;
using System.Text;
using System.Threading;
using EurekaLicenseLibrary;
using EurekaLicenseServer.EurekaServiceReference;
using Xunit;

/// <summary>
/// Every test shares one Host, the EurekaLicense singleton, the event log and the files FileGuard
/// keeps, so the tests in this collection must run one at a time.
/// </summary>
[CollectionDefinition("Eureka", DisableParallelization = true)]
public class EurekaCollection : ICollectionFixture<EurekaCollection.Shutdown>
{
    /// <summary>Once every test has run, stops the service the tests started, so that none of its threads is left when the run ends.</summary>
    public sealed class Shutdown : IDisposable
    {
        public void Dispose()
        {
            Host.Drop();
        }
    }
}

/// <summary>Behind the licence check: the licence is set through EurekaLicense's own members.</summary>
static class Lic
{
    public static EurekaLicense Reset(int version)
    {
        EurekaLicense lic = EurekaLicense.Instance;
        lic.UnlockAllLicenses();
        lic.Version = version;
        lic.ModuleLicenses = new List<EurekaModuleLicense>();
        lic.GetEurekaModuleList().Clear();
        lic.GetEurekaFloatingModuleList().Clear();
        return lic;
    }

    public static EurekaModuleLicense AddLicense(int id, string name, DateTime exp, params string[] modules)
    {
        List<EurekaModule> list = modules.Select(m => new EurekaModule(m, 1, exp)).ToList();
        EurekaModuleLicense license = new EurekaModuleLicense(id, 10 + id, name, exp, new DateTime(2030, 1, 1), "P" + id, "guid-" + id, list);
        EurekaLicense.Instance.ModuleLicenses.Add(license);
        return license;
    }
}

static class Reflect
{
    public static object Call(object target, string method, params object[] args)
    {
        try
        {
            // A missing method gives null and a NullReferenceException; an overloaded name throws
            // AmbiguousMatchException.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }
        catch (TargetInvocationException e)
        {
            // Rethrowing the inner exception lets a test assert on what the method threw rather
            // than on the reflection wrapper; its stack trace restarts here.
            throw e.InnerException;
        }
    }

    public static object Get(object target, string field)
    {
        return target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
    }
}

/// <summary>Keeps a file (client.cfg, the password file) as it was before a test that writes it.</summary>
sealed class FileGuard : IDisposable
{
    public static readonly string Passwords = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EurekaSip", "id.txt");

    private readonly string file;
    private readonly byte[] saved;

    public FileGuard(string file)
    {
        this.file = file;
        // Null marks a missing file, so Dispose deletes what the test created; an existing empty
        // file is restored empty.
        saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    public void Dispose()
    {
        if (saved != null) File.WriteAllBytes(file, saved); else File.Delete(file);
    }
}

static class Wait
{
    public static void Until(Func<bool> condition, int seconds = 20)
    {
        // Polls every 100 ms, 200 times for the default 20 s; the condition is checked once more
        // after the loop.
        for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    /// <summary>
    /// Stops a service loop with its own stop method, which aborts its thread, and waits for the thread to end. The abort
    /// is sent only while the loop waits: under Mono 6.8 on arm64 an abort that lands in running code can crash the process.
    /// </summary>
    public static void Stop(Thread thread, Action stop)
    {
        // The threads are background threads, so ThreadState also carries Background; masking
        // tests the WaitSleepJoin bit whatever other flags are set.
        Until(() => (thread.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0);
        stop();
        Assert.True(thread.Join(10000));
    }
}

static class EventLogReader
{
    public const string LOG = "Eureka License Event Log";

    public static int Count()
    {
        return new EventLog(LOG).Entries.Count;
    }

    /// <summary>The messages written from the index on, read one by one rather than the whole log.</summary>
    public static List<string> Messages(int fromIndex)
    {
        EventLogEntryCollection entries = new EventLog(LOG).Entries;
        List<string> messages = new List<string>();
        for (int i = fromIndex; i < entries.Count; i++)
        {
            EventLogEntry entry;
            try
            {
                // Stopping rather than skipping keeps the messages in order with no gap.
                entry = entries[i];
            }
            catch (Exception)
            {
                // Mono counts an entry once its file exists, before the writer has filled it: read it at the next poll.
                break;
            }
            messages.Add(entry.Message.Trim());
        }
        return messages;
    }

    public static bool WaitFor(string text, int fromIndex, int seconds = 10)
    {
        for (int i = 0; i < seconds * 10; i++)
        {
            if (Messages(fromIndex).Any(m => m.Contains(text))) return true;
            Thread.Sleep(100);
        }
        return false;
    }
}

/// <summary>The service as OnStart leaves it, with its listeners started as OnStart starts them after the check.</summary>
sealed class Host
{
    private static Host current;
    /// <summary>
    /// Each Host takes two new ports (18200 and 18201, then 18202 and 18203), so a Host built after
    /// Drop never binds the ports of the one before.
    /// </summary>
    private static int nextPort = 18200;

    public LicenseService Service;
    public LicenseServer Server;
    public SessionListener Monitor;
    public int Port;
    public int MonitorPort;
    private Thread listening;
    private Thread monitoring;
    private EurekaWcfServiceClient subscriber;

    public static string CertificateFile
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SerialMaster.bin"); }
    }

    public static void ApplySettings()
    {
        ServerSettings s = ServerSettings.Default;
        s.NetworkInterface = "lo";
        s.Address = "127.0.0.1";
        s.CertificateFile = CertificateFile;
        s.Language = "English (US)";
        s.SerialType = "nw";
        s.Timeout = "30";
        s.TimeoutKA = "30";
        s.EuMasterPassword = "master";
        s.LicensePath = string.Empty;
    }

    public static Host Get()
    {
        if (current == null)
        {
            current = new Host();
        }
        // Subscribing on every Get, not only on creation, replaces a channel that failed in an
        // earlier test.
        current.Subscribe();
        return current;
    }

    /// <summary>Stops the listeners and drops their clients, as OnStop does, and waits for the listeners' threads to end.</summary>
    public static void Drop()
    {
        // With no Host this does nothing; clearing current makes the next Get build a new service.
        if (current == null) return;
        current.Server.Stop();
        current.Monitor.Stop();
        Assert.True(current.listening.Join(10000) && current.monitoring.Join(10000));
        current.subscriber.Abort();
        current = null;
    }

    /// <summary>
    /// Keeps a subscriber on the service's WCF endpoint, as the manager GUI does while it runs. Without one, NotifyStatus
    /// throws a NullReferenceException (no OperationContext) on the session threads; a session thread that another thread
    /// aborts at that moment crashes Mono 6.8 (the exception is made while the abort is pending).
    /// </summary>
    private void Subscribe()
    {
        // A Created client has not opened yet and its first call opens it; a Faulted or Closed one
        // left by an earlier test is aborted and replaced.
        if (subscriber == null || subscriber.State != CommunicationState.Opened && subscriber.State != CommunicationState.Created)
        {
            if (subscriber != null) subscriber.Abort();
            subscriber = new EurekaWcfServiceClient(new InstanceContext(new EurekaCallbackHandler()));
        }
        subscriber.SubscribeClient();
    }

    private Host()
    {
        ApplySettings();
        Port = nextPort++;
        MonitorPort = nextPort++;
        ServerSettings.Default.Port = Port.ToString();
        ServerSettings.Default.MonitorPort = MonitorPort.ToString();
        Service = new LicenseService();
        // OnStart is called by reflection with its string[] wrapped in an object[], so it arrives
        // as one argument; passed bare it would be spread as the params array, giving zero
        // arguments.
        Reflect.Call(Service, "OnStart", new object[] { new string[0] });
        Server = (LicenseServer)Reflect.Get(Service, "threadedListener");
        Monitor = new SessionListener("127.0.0.1", MonitorPort.ToString(), CertificateFile, Server);
        listening = new Thread(Server.Listen) { IsBackground = true };
        monitoring = new Thread(Monitor.Start) { IsBackground = true };
        listening.Start();
        monitoring.Start();
        // No readiness signal is awaited: the pause gives the listeners time to bind before the
        // first client connects.
        Thread.Sleep(500);
    }
}

/// <summary>A client program: TLS over TCP on 127.0.0.1.</summary>
sealed class Client : IDisposable
{
    private readonly TcpClient tcp;
    private readonly SslStream ssl;
    private readonly char terminator;

    public Client(int port, SslProtocols protocol, char terminator = '\0')
    {
        this.terminator = terminator;
        tcp = new TcpClient("127.0.0.1", port);
        ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true);
        ssl.ReadTimeout = 30000;
        ssl.AuthenticateAsClient("EurekaLicenseServer", null, protocol, false);
    }

    public void Send(string message)
    {
        byte[] data = Encoding.ASCII.GetBytes(message);
        ssl.Write(data, 0, data.Length);
        ssl.Flush();
    }

    public string Read()
    {
        StringBuilder text = new StringBuilder();
        byte[] buffer = new byte[4096];
        do
        {
            // One read returns whatever has arrived, so a reply may span several reads; zero means
            // the service closed the connection.
            int n = ssl.Read(buffer, 0, buffer.Length);
            if (n <= 0) break;
            text.Append(Encoding.ASCII.GetString(buffer, 0, n));
        } while (text[text.Length - 1] != terminator);
        return text.ToString().TrimEnd(terminator);
    }

    public string Ask(string message)
    {
        Send(message);
        return Read();
    }

    /// <summary>True when the service has closed the connection.</summary>
    public bool Dropped()
    {
        try
        {
            // A timeout also counts as dropped, so a silent but open connection reports true only
            // after 30 s; any data read is discarded.
            return ssl.Read(new byte[16], 0, 16) <= 0;
        }
        catch (Exception)
        {
            return true;
        }
    }

    public void Dispose()
    {
        ssl.Dispose();
        tcp.Close();
    }
}
