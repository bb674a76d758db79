/*
 * Runs the service class, its installer and its background workers inside the test process against
 * the shared license and settings. Results are checked through event-log messages and the state of
 * EurekaLicense.Instance. EventLogReader.Count is taken before each action so that only the
 * messages logged after that mark are examined. Each worker test starts a MonitorBase on a
 * background thread and waits until the license becomes Locked or an expected message appears. It
 * then stops the worker with Wait.Stop and unlocks the licenses, so later tests in the collection
 * can use them.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using EurekaLicenseLibrary;
using EurekaLicenseServer.EurekaServiceReference;
using Xunit;

[Collection("Eureka")]
public class ServiceTests
{
    static string LockFile
    {
        // A lock file named after the service executable in the temp directory. The dongle test
        // writes this process's id into it and deletes it afterwards.
        get { return Path.Combine(Path.GetTempPath(), "EurekaLicenseService.exe.lock"); }
    }

    [Fact]
    public void Service_starts_refuses_the_licence_and_stops()
    {
        Host.ApplySettings();
        // The file exists but is not a license, so loading fails when reading it rather than when
        // looking for it.
        File.WriteAllText("/tmp/eureka-test.lic", "not a licence");
        EurekaLicense.Instance.Serial = EurekaLicenseUtility.GetSerial();
        int mark = EventLogReader.Count();
        LicenseService service = new LicenseService();
        try
        {
            // OnStart is protected on ServiceBase, hence Reflect.Call. The first start has no
            // license path; the second has the path but fails to read the file.
            Reflect.Call(service, "OnStart", new object[] { new string[0] });
            ServerSettings.Default.LicensePath = "/tmp/eureka-test.lic";
            Reflect.Call(service, "OnStart", new object[] { new string[0] });

            // The WCF endpoint is up even though the license failed, and it reports the shared
            // instance's version.
            EurekaWcfServiceClient wcf = new EurekaWcfServiceClient(new InstanceContext(new EurekaCallbackHandler()));
            Assert.Equal(EurekaLicense.Instance.Version, wcf.GetStatus().Version);
            wcf.Abort();

            Reflect.Call(service, "OnStop");
            string[] log = EventLogReader.Messages(mark).ToArray();
            // The first four messages belong to the start without a path. The rest come from the
            // second start and the stop.
            Assert.Equal(new[] { "Service has started.", "Service endpoints initialized.", "Listening on 127.0.0.1", "License path is not set in the configuration file." }, log.Take(4));
            Assert.Equal(new[] { "Service has started.", "Service endpoints initialized.", "Listening on 127.0.0.1", "Reading license \"/tmp/eureka-test.lic\"...",
                "License file could not be read.", "Eureka ECM license not found can't proceed correctly.", "Service has stopped.", "Service shutdown." }, log.Skip(4));
        }
        finally
        {
            Host.Drop();
            Host.ApplySettings();
        }
    }

    [Fact]
    public void Installer_installs_the_name_the_service_runs_under()
    {
        // Compares the service name the installer registers with the one LicenseService sets.
        ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
        Assert.Equal(new LicenseService().ServiceName, installer.ServiceName);
    }

    [Fact]
    public void Dongle_monitors_lock_all_licences_while_the_service_runs_without_a_dongle()
    {
        Host host = Host.Get();
        EurekaLicense lic = Lic.Reset(2);
        Lic.AddLicense(0, "Alpha", new DateTime(2099, 12, 31), "EUREKA_PRO");
        File.WriteAllText(LockFile, Process.GetCurrentProcess().Id.ToString());
        try
        {
            int mark = EventLogReader.Count();
            // With no dongle present, DongleMonitor logs the pool error and locks every license,
            // which makes Alpha unavailable.
            MonitorBase sentinel = new DongleMonitor(host.Service, host.Server);
            Thread thread = new Thread(sentinel.Run) { IsBackground = true };
            thread.Start();
            Wait.Until(() => lic.Locked);
            Assert.False(lic.ModuleLicenses[0].Available);
            Assert.True(EventLogReader.WaitFor("eureka license pool state: in error", mark));
            Assert.True(EventLogReader.WaitFor("All licenses have been locked.", mark));
            Wait.Stop(thread, sentinel.StopMonitor);

            // Unlocked before the second monitor starts so that its own lock can be observed.
            lic.UnlockAllLicenses();
            // DongleMonitor2 reports its failure as an altered dongle.
            MonitorBase deskey = new DongleMonitor2(host.Service, host.Server);
            thread = new Thread(deskey.Run) { IsBackground = true };
            thread.Start();
            Wait.Until(() => lic.Locked);
            Assert.True(EventLogReader.WaitFor("(Dongle altered.)", mark));
            Wait.Stop(thread, deskey.StopMonitor);
        }
        finally
        {
            File.Delete(LockFile);
            lic.UnlockAllLicenses();
        }
    }

    [Fact]
    public void Licence_check_worker_locks_when_the_licence_server_cannot_be_reached()
    {
        Host host = Host.Get();
        EurekaLicense lic = Lic.Reset(2);
        Lic.AddLicense(0, "Alpha", new DateTime(2099, 12, 31), "EUREKA_PRO");
        int mark = EventLogReader.Count();
        // Validation gets no answer here, so the worker logs the failure and locks the pool.
        MonitorBase worker = new LicenseCheckWorker(host.Service, host.Server);
        Thread thread = new Thread(worker.Run) { IsBackground = true };
        thread.Start();
        Wait.Until(() => lic.Locked);
        Assert.True(EventLogReader.WaitFor("File could not be validated with Eureka License Server.", mark));
        Wait.Stop(thread, worker.StopMonitor);
        lic.UnlockAllLicenses();
    }

    [Fact]
    public void Maintenance_worker_expires_licences_and_modules_and_releases_the_holder()
    {
        Host host = Host.Get();
        EurekaLicense lic = Lic.Reset(2);
        EurekaModuleLicense alpha = Lic.AddLicense(0, "Alpha", new DateTime(2099, 12, 31), "EUREKA_PRO");
        // Beta has already expired when the worker starts. Alpha expires later, while a client
        // holds it.
        EurekaModuleLicense beta = Lic.AddLicense(1, "Beta", DateTime.Now.AddDays(-1), "EUREKA_PRO");
        using (Client client = new Client(host.Port, System.Security.Authentication.SslProtocols.Tls))
        {
            // This getmodule makes the client the holder of Alpha.
            Assert.StartsWith("Available licenses modules:", client.Ask("getmodule Alpha"));
            alpha.Expiration = DateTime.Now.AddDays(-1);
            int mark = EventLogReader.Count();
            MaintenanceWorker worker = new MaintenanceWorker(host.Service, host.Server);
            Thread thread = new Thread(worker.dm) { IsBackground = true };
            thread.Start();
            Assert.True(EventLogReader.WaitFor("Module Alpha expired", mark));
            // The expiry sends the holder a forced release of all modules, which arrives at its
            // next checkping; Beta stays unavailable and the session is then dropped.
            Assert.Equal("MOD_FRL ALL_MODULES", client.Ask("checkping"));
            Assert.False(beta.Available);
            Wait.Stop(thread, worker.dq);
            Wait.Until(() => client.Dropped());
        }

        // Under version 1 an expired module keeps its entry, but the worker sets its count to 0.
        lic = Lic.Reset(1);
        lic.GetEurekaModuleList().Add(new EurekaModule("CAD", 2, DateTime.Now.AddDays(-1)));
        MaintenanceWorker v1 = new MaintenanceWorker(host.Service, host.Server);
        Thread v1Thread = new Thread(v1.dm) { IsBackground = true };
        v1Thread.Start();
        Wait.Until(() => lic.GetModuleByName("CAD").Count == 0);
        Wait.Stop(v1Thread, v1.dq);
    }

    [Fact]
    public void Locked_licence_refuses_new_clients()
    {
        Host host = Host.Get();
        EurekaLicense lic = Lic.Reset(2);
        // While the pool is locked, the server logs the refusal and closes the socket, so the read
        // hits end of stream and returns 0 bytes.
        lic.LockAllLicenses();
        int mark = EventLogReader.Count();
        try
        {
            TcpClient tcp = new TcpClient("127.0.0.1", host.Port);
            Assert.True(EventLogReader.WaitFor("refused to client, license has been locked", mark));
            Assert.Equal(0, tcp.GetStream().Read(new byte[1], 0, 1));
            tcp.Close();
        }
        finally
        {
            lic.UnlockAllLicenses();
        }
    }
}
