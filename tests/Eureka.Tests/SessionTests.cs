/*
 * Drives real TLS client sessions against the shared test host. It checks each protocol version's
 * commands, the monitor port's commands, the WCF admin interface and listener shutdown. Licences
 * builds a known pool: Alpha with two modules, Beta with one, a floating Scanner, and owner data,
 * at the version the sessions then report. ConnectionOf finds the server-side name of the session
 * holding a given license in the shared status list; many commands echo that name back. Replies
 * are compared as exact strings, with ']', ';', '}' and '|' as the server's field separators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.ServiceModel;
using System.Threading;
using EurekaLicenseLibrary;
using EurekaLicenseServer.EurekaServiceReference;
using Xunit;
using Status = EurekaWcfServiceLibrary.EurekaServiceStatus;

[Collection("Eureka")]
public class SessionTests
{
    static EurekaLicense Licences(int version)
    {
        EurekaLicense lic = Lic.Reset(version);
        Lic.AddLicense(0, "Alpha", new DateTime(2099, 12, 31), "EUREKA_PRO", "OCR");
        Lic.AddLicense(1, "Beta", new DateTime(2099, 12, 31), "GIS");
        lic.GetEurekaFloatingModuleList().Add(new EurekaFloatingModule(0, 7, "Scanner", new DateTime(2099, 12, 31), DateTime.MaxValue, true));
        lic.OEM = "Acme";
        lic.Reseller = "Res";
        lic.FinalUser = "User";
        lic.KeyDealer = "D1";
        lic.KeyCustomer = "C1";
        lic.Serial = "SER-1";
        return lic;
    }

    static string ConnectionOf(string licence)
    {
        // Sessions appear in the status list some time after the reply, hence the wait. ToArray
        // takes a snapshot because the list can change during the query.
        Wait.Until(() => Status.Instance.Clients.ToArray().Any(c => c.License != null && c.License.Name == licence), 25);
        return Status.Instance.Clients.ToArray().First(c => c.License != null && c.License.Name == licence).Name;
    }

    [Fact]
    public void Version_2_session_serves_a_licence_and_its_commands()
    {
        Host host = Host.Get();
        EurekaLicense lic = Licences(2);
        using (Client client = new Client(host.Port, SslProtocols.Tls))
        using (Client other = new Client(host.Port, SslProtocols.Tls12))
        {
            Assert.Equal("2", client.Ask("getversion"));
            // A session answers checkping with ServiceDisabled while no release has been forced on
            // it.
            Assert.Equal("ServiceDisabled", client.Ask("checkping"));
            Assert.Equal("Available licenses modules: EUREKA_PRO;OCR;}", client.Ask("getmodule Alpha"));
            // With Alpha held by the first client, requiremodule Alpha answers "LK not found", and
            // getmodule of an unknown name answers "LK busy".
            Assert.Equal("RMODULE: LK not found", other.Ask("requiremodule Alpha"));
            Assert.Equal("RMODULE: LK busy", other.Ask("getmodule Nope"));
            Assert.Equal("Available licenses modules: GIS;}", other.Ask("getmodule Beta"));
            string name = ConnectionOf("Alpha");

            // getexpire lists the license names; getdays and getmantdays give yyyyMMdd dates.
            Assert.Equal("Alpha;Beta;}", client.Ask("getexpire"));
            Assert.Equal("20991231", client.Ask("getdays"));
            Assert.Equal("20300101", client.Ask("getmantdays"));
            Assert.Equal("P0", client.Ask("getpanda"));
            // Yes/no answers come as TRUE/FALSE, and an unknown command answers REQ_ERR.
            Assert.Equal(new[] { "Acme", "Res", "User", "TRUE", "FALSE", "SER-1", "RALRARIO", "", "REQ_ERR" },
                new[] { "getoem", "getreseller", "getfinaluser", "getresalable", "geteducational", "getserial", "getpid", "getapistatus", "whatever" }.Select(client.Ask));
            // updatemodules sends no reply. In the hide reply that follows, the user part (bob)
            // appears in Alpha's entry after the holder's name; only the reply's start is
            // compared.
            client.Send("updatemodules Alpha%bob");
            Assert.Equal("10]Alpha]1]" + name + "]bob]1}11]Beta]1]", client.Ask("hide").Substring(0, ("10]Alpha]1]" + name + "]bob]1}11]Beta]1]").Length));
            Assert.True(Status.Instance.Clients.ToArray().Single(c => c.Name == name).Hidden);

            // Closing the second session frees Beta.
            other.Dispose();
            Wait.Until(() => lic.ModuleLicenses[1].Available, 25);

            // The forced release reaches the client at its next checkping. Alpha stays unavailable
            // until the dropped session's cleanup frees it.
            host.Server.ForceReleaseLicense(name);
            Assert.Equal("MOD_FRL ALL_MODULES", client.Ask("checkping"));
            Assert.False(lic.ModuleLicenses[0].Available);
            Wait.Until(() => client.Dropped(), 25);
            Wait.Until(() => lic.ModuleLicenses[0].Available, 25);
            Wait.Until(() => Status.Instance.Clients.ToArray().All(c => c.Name != name), 25);
        }
    }

    [Fact]
    public void Version_3_session_serves_a_licence_and_floating_modules()
    {
        Host host = Host.Get();
        EurekaLicense lic = Licences(3);
        using (Client client = new Client(host.Port, SslProtocols.Tls12))
        {
            Assert.Equal("Available licenses modules: EUREKA_PRO;OCR;}", client.Ask("getmodule Alpha"));
            // getmodule without a name gives the same reply here.
            Assert.Equal("Available licenses modules: EUREKA_PRO;OCR;}", client.Ask("getmodule"));
            // addmodule takes the floating Scanner. Asking again answers "not found" once it is
            // taken, and an unknown name answers "busy".
            Assert.Equal("AddModule: LK ok", client.Ask("addmodule Scanner"));
            Assert.Equal("AddModule: LK not found", client.Ask("addmodule Scanner"));
            Assert.Equal("AddModule: LK busy", client.Ask("addmodule Nope"));
            string name = ConnectionOf("Alpha");
            // checkdongle lists the held floating module with the holder's name and ends its reply
            // with '|'.
            Assert.Equal("7]Scanner]1]" + name + "]Unknown}|", client.Ask("checkdongle"));
            Assert.StartsWith("10]Alpha]1]" + name + "]Unknown]1}", client.Ask("getexpire"));
            Assert.Equal(new[] { "FALSE", "D1", "C1" }, new[] { "getadmin", "getendealer", "getencust" }.Select(client.Ask));
            // With a passwords file that maps guid-0 to an empty value, getserialstatus answers
            // empty both with and without an argument.
            using (new FileGuard(FileGuard.Passwords))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileGuard.Passwords));
                File.WriteAllText(FileGuard.Passwords, "guid-0=" + Environment.NewLine);
                Assert.Equal(new[] { "", "" }, new[] { "getserialstatus xyz", "getserialstatus" }.Select(client.Ask));
            }
            // loginformation has no reply, so it is only sent; the session still answers
            // getversion normally afterwards.
            client.Send("loginformation SERIAL-9");
            Assert.Equal("3", client.Ask("getversion"));

            // rmodule ends the session, and its cleanup frees both the license and the floating
            // module.
            client.Send("rmodule");
            Wait.Until(() => client.Dropped(), 25);
            Wait.Until(() => lic.ModuleLicenses[0].Available, 25);
            Assert.True(lic.GetEurekaFloatingModuleList()[0].Available);
        }
    }

    [Fact]
    public void Version_1_session_counts_modules_and_forwards_a_forced_release()
    {
        Host host = Host.Get();
        EurekaLicense lic = Lic.Reset(1);
        lic.GetEurekaModuleList().Add(new EurekaModule("CAD", 2, new DateTime(2099, 12, 31)));
        using (Client client = new Client(host.Port, SslProtocols.Tls))
        {
            // Version 1 has its own upper-case commands. CAD has two seats, so two MOD_REQ succeed
            // and the third answers MOD_NAV.
            Assert.Equal("1", client.Ask("LIC_VER"));
            Assert.Equal("CAD;}", client.Ask("MOD_LST"));
            Assert.Equal("MOD_AVL", client.Ask("MOD_REQ CAD"));
            Assert.Equal("MOD_AVL", client.Ask("MOD_REQ CAD"));
            Assert.Equal("MOD_NAV", client.Ask("MOD_REQ CAD"));
            Assert.Equal("MOD_NFD", client.Ask("MOD_REQ Nope"));
            Assert.Equal(0, lic.GetModuleByName("CAD").Count);
            Assert.Equal("MOD_REL", client.Ask("MOD_REL CAD"));
            Assert.Equal(1, lic.GetModuleByName("CAD").Count);
            Assert.Equal("OOK_ALV", client.Ask("IAM_ALV"));

            // The holder is found by its modules, since a version 1 session holds no license.
            string name = Status.Instance.Clients.ToArray().Single(c => c.Modules.Any(m => m.Name == "CAD")).Name;
            EurekaWcfServiceClient wcf = new EurekaWcfServiceClient(new InstanceContext(new EurekaCallbackHandler()));
            // The WCF forced release reaches the client at its next IAM_ALV and returns the seat,
            // bringing Count back to 2.
            wcf.ForceReleaseModule(name, "CAD");
            wcf.Abort();
            Assert.Equal("MOD_FRL CAD", client.Ask("IAM_ALV"));
            Assert.Equal(2, lic.GetModuleByName("CAD").Count);
        }
    }

    [Fact]
    public void Monitor_port_reports_licences_and_forces_a_release_with_the_master_password()
    {
        Host host = Host.Get();
        EurekaLicense lic = Licences(2);
        // With no floating modules, FMS answers Empty.
        lic.GetEurekaFloatingModuleList().Clear();
        using (Client client = new Client(host.Port, SslProtocols.Tls))
        using (Client monitor = new Client(host.MonitorPort, SslProtocols.Tls12, '|'))
        {
            client.Ask("getmodule Beta");
            string name = ConnectionOf("Beta");
            // In FLOATINGLICENSE the third field is 0 for the free Alpha and 1 for the held Beta,
            // and the holder is None when free. While the pool is locked that field reads Locked.
            Assert.Equal("10]Alpha]0]None]}11]Beta]1]" + name + "]}", monitor.Ask("FLOATINGLICENSE"));
            Assert.Equal("Empty", monitor.Ask("FMS"));
            // A wrong password answers Error and changes nothing for the client. The master
            // password from the settings makes the release succeed.
            Assert.Equal("Error", monitor.Ask("FORCERELEASE wrong " + name));
            Assert.Equal("ServiceDisabled", client.Ask("checkping"));
            Assert.Equal("succeed", monitor.Ask("FORCERELEASE master " + name));
            Assert.Equal("MOD_FRL ALL_MODULES", client.Ask("checkping"));
            lic.LockAllLicenses();
            Assert.Equal("10]Alpha]Locked]None]}11]Beta]Locked]" + name + "]}", monitor.Ask("FLOATINGLICENSE"));
            lic.UnlockAllLicenses();
        }
    }

    [Fact]
    public void Wcf_admin_reports_calls_back_and_commands_the_service()
    {
        Host host = Host.Get();
        EurekaLicense lic = Licences(3);
        List<EurekaLicenseServer.EurekaServiceReference.EurekaServiceStatus> notified = new List<EurekaLicenseServer.EurekaServiceReference.EurekaServiceStatus>();
        Action<EurekaLicenseServer.EurekaServiceReference.EurekaServiceStatus> previous = EurekaCallbackHandler.StatusChanged;
        // The static StatusChanged is swapped to collect pushed statuses and restored in finally,
        // since other tests share the handler.
        EurekaCallbackHandler.StatusChanged = s => { lock (notified) notified.Add(s); };
        EurekaWcfServiceClient wcf = new EurekaWcfServiceClient(new InstanceContext(new EurekaCallbackHandler()));
        try
        {
            wcf.SubscribeClient();
            using (Client client = new Client(host.Port, SslProtocols.Tls12))
            {
                client.Ask("getmodule Alpha");
                client.Ask("addmodule Scanner");
                // Waits for a push that shows the holder with its floating module, so the state
                // read next is settled.
                Wait.Until(() => { lock (notified) return notified.Any(s => s.Clients.Any(c => c.License != null && c.FloatingModules.Length == 1)); }, 25);

                var status = wcf.GetStatus();
                var holder = status.Clients.Single(c => c.License != null && c.License.Name == "Alpha");
                Assert.Equal(new[] { "EUREKA_PRO", "OCR" }, holder.License.Modules.Select(m => m.Name));
                Assert.Equal("Scanner", holder.FloatingModules.Single().Name);
                // Alpha is held and Beta is free, so availability reads false, then true.
                Assert.Equal(new[] { false, true }, status.ModuleLicenses.Select(l => l.Available));
                Assert.False(status.FloatingModules.Single().Available);

                int count;
                lock (notified) count = notified.Count;
                // KeepAlive also triggers a push, which the rising count detects.
                wcf.KeepAlive();
                Wait.Until(() => { lock (notified) return notified.Count > count; }, 25);

                using (new FileGuard(ServerSettings.Default.SettingsFile))
                {
                    wcf.ChangeLicenseName(1, "Front desk");
                    Assert.Equal("Front desk", lic.ModuleLicenses[1].Name);
                    ServerSettings saved = new ServerSettings();
                    saved.Load();
                    Assert.Contains("Front desk", saved.Aliases.Values);
                    ServerSettings.Default.Aliases.Clear();
                }

                // ForceReleaseAllModules shows up as LIC_FRL at the next checkping.
                // ForceReleaseLicense then drops the session, frees Alpha and Scanner, and the
                // last push no longer lists the holder.
                wcf.ForceReleaseAllModules(holder.Name);
                Assert.Equal("LIC_FRL", client.Ask("checkping"));
                wcf.ForceReleaseLicense(holder.Name);
                Wait.Until(() => client.Dropped(), 25);
                Wait.Until(() => lic.ModuleLicenses[0].Available && lic.GetEurekaFloatingModuleList()[0].Available, 25);
                Wait.Until(() => { lock (notified) return notified.Last().Clients.All(c => c.Name != holder.Name); }, 25);
            }
        }
        finally
        {
            wcf.Abort();
            EurekaCallbackHandler.StatusChanged = previous;
        }
    }

    [Fact]
    public void Stopping_the_listeners_drops_every_client_and_frees_its_licence()
    {
        Host host = Host.Get();
        EurekaLicense lic = Licences(2);
        // A separate pair of ports, away from the shared host's listeners, so stopping this pair
        // leaves the host running.
        int port = host.MonitorPort + 100;
        LicenseServer server = new LicenseServer("127.0.0.1", port.ToString(), Host.CertificateFile, host.Service);
        SessionListener monitors = new SessionListener("127.0.0.1", (port + 1).ToString(), Host.CertificateFile, server);
        Thread listening = new Thread(server.Listen) { IsBackground = true };
        Thread monitoring = new Thread(monitors.Start) { IsBackground = true };
        listening.Start();
        monitoring.Start();
        // Gives both listener threads time to bind before the first connection.
        Thread.Sleep(500);

        // The listener is held in its log line for a first client while a second one connects and drops at once.
        object logLock = typeof(Logger).GetField("_lock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        // The existing comment's hold uses the static _lock read from Logger by reflection; while
        // it is held, any thread that tries to log waits.
        int mark = EventLogReader.Count();
        using (System.Net.Sockets.TcpClient first = new System.Net.Sockets.TcpClient())
        {
            lock (logLock)
            {
                first.Connect("127.0.0.1", port);
                Assert.True(EventLogReader.WaitFor("client connected, waiting for authentication", mark));
                System.Net.Sockets.TcpClient dropped = new System.Net.Sockets.TcpClient("127.0.0.1", port);
                // A linger time of 0 makes Close send a reset, so the server's handshake on that
                // connection fails at once.
                dropped.LingerState = new System.Net.Sockets.LingerOption(true, 0);
                dropped.Close();
            }
        }
        // Once the lock is released and the first connection closes, the server must have kept
        // neither connection.
        Wait.Until(() => server.GetClients().Count == 0);

        using (Client client = new Client(port, SslProtocols.Tls))
        using (Client monitor = new Client(port + 1, SslProtocols.Tls, '|'))
        {
            client.Ask("getmodule Alpha");
            monitor.Ask("FMS");
            // The stop closes each session's stream and aborts its thread. The closed stream wakes the thread, which first
            // writes a trace line: with the trace on and the log's lock held while the threads end, each waits there until the
            // abort ends it. So no abort lands in the log file's write (Mono then leaves the file open and no later entry of the
            // run is written), and no session removes itself from the server's lists while the stop removes it. A thread that
            // the abort reached before it woke waits for the lock in its abort handler, with its abort already, and is let go.
            List<Thread> sessions = server.GetClients().Select(c => (Thread)Reflect.Get(c, "workerThread"))
                .Concat(monitors.GetSessions().Select(s => (Thread)Reflect.Get(s, "sessionThread"))).ToList();
            // Trace is forced on so that every woken session tries to write its trace line and
            // waits on the held lock, and it is restored in finally.
            bool trace = ServerSettings.Default.Trace;
            ServerSettings.Default.Trace = true;
            try
            {
                lock (logLock)
                {
                    server.Stop();
                    monitors.Stop();
                    // Short joins while still holding the lock give the aborts time to reach the
                    // threads parked in the logger.
                    sessions.ForEach(t => t.Join(1000));
                }
            }
            finally
            {
                ServerSettings.Default.Trace = trace;
            }
            // Once the lock is released, every session thread must end within ten seconds.
            Assert.True(sessions.All(t => t.Join(10000)));
            Assert.True(client.Dropped());
            Assert.True(monitor.Dropped());
            Assert.True(lic.ModuleLicenses[0].Available);
            // The listening socket is closed, so a new connection is refused.
            Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("127.0.0.1", port));
            // Both listen loops must return after Stop.
            Assert.True(listening.Join(10000) && monitoring.Join(10000));
        }
    }
}
