/*
 * Exercises the license library in-process, with no network service involved. It feeds license XML
 * to the parser, then requests and releases licenses, modules and floating modules on the shared
 * EurekaLicense.Instance. It also checks settings persistence, the serial, crypto and log helpers,
 * and the data-contract trip from the server's status type to the GUI's type. Every test works on
 * that one license singleton and on ServerSettings.Default, so each resets or re-applies them
 * first. The "Eureka" collection keeps xUnit from running these tests in parallel with the other
 * classes that touch the same state.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using EurekaLicenseLibrary;
using EurekaWcfServiceLibrary;
using Xunit;
using Gui = EurekaLicenseServer.EurekaServiceReference;

[Collection("Eureka")]
public class LibraryTests
{
    /// <summary>
    /// A version 2 license. Alpha has one live and one expired module, Old is expired as a whole,
    /// and Beta is live. The floating section has one live and one expired module. Dates are
    /// month/day/year, as the assertion on Alpha's maintenance date shows.
    /// </summary>
    const string LICENSE_XML = @"<root>
<license pk=""77"" version=""2"" lastEdit=""01/02/2020 10:00:00"" />
<modules name=""Alpha"" oem=""5"" expire=""12/31/2099"" maintExpire=""06/30/2030"">
  <module name=""EUREKA_PRO"" expire=""12/31/2099"" />
  <module name=""OCR"" expire=""01/01/2001"" />
</modules>
<modules name=""Old"" oem=""6"" expire=""01/01/2001""><module name=""X"" expire=""12/31/2099"" /></modules>
<modules name=""Beta"" oem=""8"" expire=""12/31/2099""><module name=""GIS"" expire=""12/31/2099"" /></modules>
<floatingModule>
  <module name=""Scanner"" oem=""7"" expire=""12/31/2099"" maintExpire=""12/31/2030"" />
  <module name=""Fax"" expire=""01/01/2001"" />
</floatingModule>
<handshake>HS-1</handshake><OEM>Acme</OEM><reseller>Res</reseller><finalUser>User</finalUser>
<educational enabled=""true"" /><resellable enabled=""false"" /><dealerId>D1</dealerId><customerId>C1</customerId>
</root>";

    /// <summary>
    /// Runs the parser on the shared instance through Reflect.Call, so tests can supply plain XML
    /// instead of an encrypted license file.
    /// </summary>
    static void Deserialize(string xml)
    {
        Reflect.Call(EurekaLicense.Instance, "DeserializeLicense", xml);
    }

    [Fact]
    public void LoadLicense_refuses_with_no_key_to_be_had()
    {
        // With an empty serial, the message depends on SerialType: "4Tune" asks for a DES key,
        // "Hardware" for a Sentinel key, and "nw" for the serial key itself.
        Host.ApplySettings();
        EurekaLicense lic = Lic.Reset(2);
        lic.Serial = string.Empty;
        ServerSettings.Default.SerialType = "4Tune";
        Assert.False(lic.LoadLicense("/tmp/eureka-none.lic"));
        Assert.StartsWith("DESkey not found.", lic.ErrorMessage);
        ServerSettings.Default.SerialType = "Hardware";
        Assert.False(lic.LoadLicense("/tmp/eureka-none.lic"));
        Assert.StartsWith("SafeNet/Gemalto Sentinel key not found.", lic.ErrorMessage);
        ServerSettings.Default.SerialType = "nw";
        Assert.False(lic.LoadLicense("/tmp/eureka-none.lic"));
        Assert.Equal("Eureka ECM Serial key required for license decryption.", lic.ErrorMessage);

        // With the "nw" serial type the serial is the loopback address that Host.ApplySettings
        // puts into the settings.
        lic.Serial = EurekaLicenseUtility.GetSerial();
        Assert.Equal("127.0.0.1", lic.Serial);
        // With the key check passed, the missing file is now what fails.
        Assert.False(lic.LoadLicense("/tmp/eureka-none.lic"));
        Assert.Equal("Eureka ECM license not found can't proceed correctly.", lic.ErrorMessage);
        // The parameterless overload returns an int instead of a bool; here it is non-zero and
        // Loaded stays false.
        Assert.NotEqual(0, lic.LoadLicense());
        Assert.False(lic.Loaded);
    }

    [Fact]
    public void Parser_reads_licences_modules_floating_modules_and_owner_data()
    {
        EurekaLicense lic = Lic.Reset(2);
        Deserialize(LICENSE_XML);

        Assert.Equal("77", lic.ID);
        // Old is left out because its whole modules element has expired, even though its one
        // module is live.
        Assert.Equal(new[] { "Alpha", "Beta" }, lic.ModuleLicenses.Select(l => l.Name));
        EurekaModuleLicense alpha = lic.ModuleLicenses[0];
        Assert.Equal(5, alpha.IDX);
        Assert.Equal(new DateTime(2030, 6, 30), alpha.Maintenance);
        // Inside a live license, an expired module stays listed with a count of 0, while a live
        // module counts 1.
        Assert.Equal(1, alpha.Modules.Single(m => m.Name == "EUREKA_PRO").Count);
        Assert.Equal(0, alpha.Modules.Single(m => m.Name == "OCR").Count);
        // Floating modules keep their expired entries too, but mark them unavailable instead of
        // dropping them.
        Assert.Equal(new[] { "Scanner", "Fax" }, lic.GetEurekaFloatingModuleList().Select(f => f.Name));
        Assert.True(lic.GetEurekaFloatingModuleList()[0].Available);
        Assert.False(lic.GetEurekaFloatingModuleList()[1].Available);
        Assert.Equal("HS-1", lic.Handshake);
        Assert.Equal("Acme", lic.OEM);
        Assert.Equal("Res", lic.Reseller);
        Assert.Equal("User", lic.FinalUser);
        Assert.Equal("D1", lic.KeyDealer);
        Assert.Equal("C1", lic.KeyCustomer);
        // These two flags are read from the enabled attribute of the educational and resellable
        // elements.
        Assert.True(lic.Educational);
        Assert.False(lic.Resalable);
    }

    [Fact]
    public void Parser_version_1_counts_modules_and_drops_expired_ones()
    {
        // In the version 1 layout, module elements sit directly under root with no modules
        // grouping.
        EurekaLicense lic = Lic.Reset(1);
        Deserialize(@"<root><license pk=""1"" version=""1"" />
<module name=""CAD"" expire=""12/31/2099"" /><module name=""CAD"" expire=""12/31/2099"" /><module name=""Old"" expire=""01/01/2001"" /></root>");

        EurekaModule cad = lic.GetModuleByName("CAD");
        // The two CAD entries merge into one module with Count and Max both 2. The expired Old
        // entry is not kept, and version 1 builds no module licenses.
        Assert.Equal(2, cad.Count);
        Assert.Equal(2, cad.Max);
        Assert.Null(lic.GetModuleByName("Old"));
        Assert.Empty(lic.ModuleLicenses);
    }

    [Fact]
    public void Require_and_release_answer_busy_and_not_found()
    {
        EurekaLicense lic = Lic.Reset(2);
        Lic.AddLicense(0, "Alpha", new DateTime(2099, 12, 31), "EUREKA_PRO", "OCR");
        // A count of 0 hides OCR from the available list. Lists are ';'-separated and closed by
        // '}'.
        lic.ModuleLicenses[0].Modules[1].Count = 0;
        Assert.Equal("Alpha;}", lic.GetAvailableLicenses());
        Assert.Equal("EUREKA_PRO;}", lic.GetAvailableLicenseModules("Alpha"));

        EurekaModuleLicense taken = null;
        // The return codes are 0 for granted, -1 for busy and -2 for an unknown name. A license
        // can be held once, so the second request is busy.
        Assert.Equal(0, lic.RequireModuleLicense("Alpha", ref taken));
        Assert.Equal(-1, lic.RequireModuleLicense("Alpha", ref taken));
        Assert.Equal(-2, lic.RequireModuleLicense("Nope", ref taken));
        // Release takes the license's index as text ("0" for Alpha). A second release of the same
        // index answers -2.
        Assert.Equal(0, lic.ReleaseModuleLicense("0"));
        Assert.True(lic.ModuleLicenses[0].Available);
        Assert.Equal(-2, lic.ReleaseModuleLicense("0"));

        // CAD has one seat: the first request takes it, the second is busy, and the release brings
        // Count back to 1.
        lic.GetEurekaModuleList().Add(new EurekaModule("CAD", 1, new DateTime(2099, 12, 31)));
        Assert.Equal(0, lic.RequireModule("CAD"));
        Assert.Equal(-1, lic.RequireModule("CAD"));
        Assert.Equal(-2, lic.RequireModule("Nope"));
        Assert.Equal(0, lic.ReleaseModule("CAD"));
        Assert.Equal(1, lic.GetModuleByName("CAD").Count);
        Assert.Equal(-2, lic.ReleaseModule("Nope"));

        // The floating module is released by the number passed as its second constructor argument
        // (7), given as text, not by its name.
        lic.GetEurekaFloatingModuleList().Add(new EurekaFloatingModule(0, 7, "Scanner", DateTime.MaxValue, DateTime.MaxValue, true));
        EurekaFloatingModule floating = null;
        Assert.Equal(0, lic.RequireFloatingModule("Scanner", ref floating));
        Assert.Equal(-1, lic.RequireFloatingModule("Scanner", ref floating));
        Assert.Equal(-2, lic.RequireFloatingModule("Nope", ref floating));
        lic.ReleaseFloatingModule("7");
        Assert.True(lic.GetEurekaFloatingModuleList()[0].Available);
    }

    [Fact]
    public void Locked_licences_stay_unavailable_when_released()
    {
        EurekaLicense lic = Lic.Reset(2);
        Lic.AddLicense(0, "Alpha", new DateTime(2099, 12, 31), "EUREKA_PRO");
        EurekaModuleLicense taken = null;
        lic.RequireModuleLicense("Alpha", ref taken);
        // Locking while Alpha is held means the release leaves it unavailable and a new request
        // answers -1. Unlocking makes it available again.
        lic.LockAllLicenses();
        Assert.True(lic.Locked);
        lic.ReleaseModuleLicense("0");
        Assert.False(lic.ModuleLicenses[0].Available);
        Assert.Equal(-1, lic.RequireModuleLicense("Alpha", ref taken));
        lic.UnlockAllLicenses();
        Assert.True(lic.ModuleLicenses[0].Available);
    }

    [Fact]
    public void ChangeLicenseName_saves_the_alias_the_parser_uses_again()
    {
        // ChangeLicenseName writes the settings file, so the test runs inside a FileGuard over
        // that file.
        using (new FileGuard(ServerSettings.Default.SettingsFile))
        {
            EurekaLicense lic = Lic.Reset(2);
            Deserialize(LICENSE_XML);
            // Index 1 is Beta, the second license kept once Old is dropped.
            lic.ChangeLicenseName(1, "Front desk");
            Assert.Equal("Front desk", lic.ModuleLicenses[1].Name);

            ServerSettings reloaded = new ServerSettings();
            reloaded.Load();
            Assert.Contains("Front desk", reloaded.Aliases.Values);

            // A fresh parse of the same XML takes the alias from ServerSettings.Default.Aliases,
            // overriding the name in the XML.
            Lic.Reset(2);
            Deserialize(LICENSE_XML);
            Assert.Equal(new[] { "Alpha", "Front desk" }, lic.ModuleLicenses.Select(l => l.Name));
            // Clears the in-memory aliases so later parses in other tests show Beta again.
            ServerSettings.Default.Aliases.Clear();
        }
    }

    [Fact]
    public void Settings_round_trip_with_encrypted_passwords()
    {
        using (new FileGuard(ServerSettings.Default.SettingsFile))
        {
            ServerSettings s = ServerSettings.Default;
            // Applied first so that the fields not set below have known values for the comparison
            // after reload.
            Host.ApplySettings();
            s.Port = "18030";
            s.MonitorPort = "18031";
            s.LicensePath = "/tmp/eureka.lic";
            s.UseProxy = true;
            s.ProxyAddress = "proxy.local";
            s.ProxyPort = "3128";
            s.ProxyUsername = "bob";
            s.ProxyPassword = "proxy-secret";
            s.EnableLog = false;
            s.Save();
            // Changed after Save, so the false read back after reload proves the value came from
            // disk and not from the shared instance.
            s.EnableLog = true;

            string text = File.ReadAllText(s.SettingsFile);
            // Neither the proxy password nor the master password may appear in plain text in the
            // saved file.
            Assert.DoesNotContain("proxy-secret", text);
            Assert.DoesNotContain(">master<", text);

            ServerSettings r = new ServerSettings();
            r.Load();
            // Timeout, TimeoutKA, SerialType and Language come back without being set here, from
            // Host.ApplySettings. Both passwords come back decrypted.
            Assert.Equal(new object[] { "lo", "127.0.0.1", "18030", "18031", Host.CertificateFile, "30", "30", "/tmp/eureka.lic", "nw", "English (US)", true, "proxy.local", "3128", "bob", "proxy-secret", "master", false },
                new object[] { r.NetworkInterface, r.Address, r.Port, r.MonitorPort, r.CertificateFile, r.Timeout, r.TimeoutKA, r.LicensePath, r.SerialType, r.Language, r.UseProxy, r.ProxyAddress, r.ProxyPort, r.ProxyUsername, r.ProxyPassword, r.EuMasterPassword, r.EnableLog });
            Assert.True(r.CheckSettings());
            // An empty LicensePath on its own is enough to make CheckSettings fail.
            r.LicensePath = string.Empty;
            Assert.False(r.CheckSettings());

            // A MonitorPort of "none" on disk loads as 4448.
            File.WriteAllText(s.SettingsFile, text.Replace("<MonitorPort>18031</MonitorPort>", "<MonitorPort>none</MonitorPort>"));
            r = new ServerSettings();
            r.Load();
            Assert.Equal("4448", r.MonitorPort);

            // Saving a fresh, unloaded instance writes empty values. These load back as empty
            // strings and fail the check.
            new ServerSettings().Save();
            r = new ServerSettings();
            r.Load();
            Assert.Equal(new[] { "", "", "" }, new[] { r.NetworkInterface, r.Language, r.LicensePath });
            Assert.False(r.CheckSettings());
        }
    }

    [Fact]
    public void Utility_serials_crypto_and_log()
    {
        Host.ApplySettings();
        Assert.Equal("127.0.0.1", EurekaLicenseUtility.GetSerial());
        // With SerialType "hd" the serial is the hard-disk serial number instead of the address.
        ServerSettings.Default.SerialType = "hd";
        Assert.Equal(EurekaLicenseUtility.GetHardDiskSerialNumber(), EurekaLicenseUtility.GetSerial());
        ServerSettings.Default.SerialType = "nw";

        // A handshake is Base64 text of "datetime\ncode". The extractors take the part before and
        // after the newline, and an empty handshake yields an empty code.
        string handshake = CryptoUtility.EncryptB64("2020-01-02 10:00:00\nCODE-9");
        Assert.Equal("2020-01-02 10:00:00\nCODE-9", CryptoUtility.DecryptB64(handshake));
        Assert.Equal("2020-01-02 10:00:00", CryptoUtility.ExtractHandshakeDatetime(handshake));
        Assert.Equal("CODE-9", CryptoUtility.ExtractHandshakeCode(handshake));
        Assert.Equal(string.Empty, CryptoUtility.ExtractHandshakeCode(string.Empty));

        // Compares the log's length before and after writing, because with EnableLog false Info
        // must not write at all.
        long before = File.Exists(Logger.LogFile) ? new FileInfo(Logger.LogFile).Length : 0;
        ServerSettings.Default.EnableLog = false;
        Logger.Info("test", "not written");
        Assert.Equal(before, File.Exists(Logger.LogFile) ? new FileInfo(Logger.LogFile).Length : 0);
        ServerSettings.Default.EnableLog = true;
        string line = "written line " + Guid.NewGuid();
        Logger.Info("test", line);
        Logger.Info("test", "next line");
        // Checks the line format: level TRACE, the source upper-cased, the message in brackets,
        // then CRLF before the next entry's opening bracket.
        Assert.Contains("[TRACE][TEST][" + line + "]\r\n[", File.ReadAllText(Logger.LogFile));
    }

    [Fact]
    public void ServiceStatus_goes_through_DataContractSerializer_to_the_gui_contract()
    {
        EurekaLicense lic = Lic.Reset(2);
        Lic.AddLicense(0, "Alpha", new DateTime(2099, 12, 31), "EUREKA_PRO");
        lic.GetEurekaFloatingModuleList().Add(new EurekaFloatingModule(0, 7, "Scanner", DateTime.MaxValue, DateTime.MaxValue, false));
        EurekaClientWcf client = new EurekaClientWcf("host (127.0.0.1:5000)", "127.0.0.1");
        client.License = new EurekaModuleLicenseWcf("0", "Alpha", DateTime.Now, DateTime.Now, "P0", "guid-0");
        EurekaServiceStatus.Instance.AddClient(client);
        try
        {
            MemoryStream stream = new MemoryStream();
            // Serializes the server's status singleton and reads it back as the GUI's contract
            // type, so both types must agree on data-contract names and namespaces.
            new DataContractSerializer(typeof(EurekaServiceStatus)).WriteObject(stream, EurekaServiceStatus.Instance);
            stream.Position = 0;
            Gui.EurekaServiceStatus status = (Gui.EurekaServiceStatus)new DataContractSerializer(typeof(Gui.EurekaServiceStatus)).ReadObject(stream);

            Assert.Equal(2, status.Version);
            Assert.Equal("Alpha", status.Clients.Single().License.Name);
            Assert.Equal("EUREKA_PRO", status.ModuleLicenses.Single().Modules.Single().Name);
            Assert.False(status.FloatingModules.Single().Available);
        }
        finally
        {
            // Removes the client again because EurekaServiceStatus.Instance is shared with later
            // tests.
            EurekaServiceStatus.Instance.RemoveClient(client);
        }
    }
}
